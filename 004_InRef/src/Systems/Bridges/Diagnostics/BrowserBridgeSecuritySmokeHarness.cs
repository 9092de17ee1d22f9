/*
 * Runs a self-contained regression check of the Browser Bridge when a command-line switch is
 * present, then reports PASS or FAIL and sets the process exit code. RunAsync first pins the
 * production security constants, then runs three synchronous checks: legacy pairing-token
 * migration into the credential store, the text of the packaged extension, and the offline
 * extension installer. It then runs the image ingress checks, followed by two live-server probes
 * that talk raw HTTP/1.1 over TCP sockets. Every check fails by throwing through Require, so the
 * first unmet condition stops the run. Each live probe builds its own server on an OS-chosen port,
 * so the probes share no server state.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using InRef.Models;
using InRef.Services;

using InRef.Services.Bridges;

namespace InRef.Systems.Bridges.Diagnostics;

/// <summary>
/// Browser Bridge regression checks for private browser handoff.
/// Verifies pairing-token migration, CORS hardening, header/image bounds, client limits,
/// request timeouts, endpoint pinning in the packaged extension, image ingress checks, and
/// repair of a locally installed extension from InRef's bundled copy.
/// </summary>
public static class BrowserBridgeSecuritySmokeHarness
{
    /// <summary>
    /// Compared case-insensitively against every argument, and it may appear at any position in
    /// args.
    /// </summary>
    public const string CommandLineSwitch = "--browser-bridge-security-smoke";

    /// <summary>
    /// The pairing token both live servers are built with, and the value the legacy-preference
    /// migration must carry unchanged into the credential store.
    /// </summary>
    private const string TestToken = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
    /// <summary>
    /// A token that differs from TestToken; requests carrying it must be answered with 401 and must
    /// not reach the board provider.
    /// </summary>
    private const string RejectedToken = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
    /// <summary>
    /// Sent as the Origin of the requests the server must accept; accepted responses must echo it
    /// back verbatim in Access-Control-Allow-Origin.
    /// </summary>
    private const string ChromiumExtensionOrigin = "chrome-extension://abcdefghijklmnopabcdefghijklmnop";
    /// <summary>
    /// Bounds each raw-socket connect, write and read, so a server that never answers ends the run
    /// with a cancellation instead of hanging it.
    /// </summary>
    private static readonly TimeSpan NetworkTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns false without running anything when the switch is absent, so the caller can carry on
    /// with normal startup. Whenever the checks ran it returns true, with exitCode 0 on a pass and
    /// 1 on any failure.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is treated as empty, so the method returns false.
        if (!Array.Exists(args ?? Array.Empty<string>(), static value =>
                string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        try
        {
            // Blocks on the async run because this entry point is synchronous and must produce an
            // exit code before it returns.
            RunAsync().GetAwaiter().GetResult();
            Console.WriteLine("PASS: BrowserBridgeSecuritySmoke");
        }
        catch (Exception exception)
        {
            // Any exception counts as a failure, not only Require failures, and the full exception
            // text including its stack trace goes to standard error.
            Console.Error.WriteLine($"FAIL: BrowserBridgeSecuritySmoke - {exception}");
            exitCode = 1;
        }

        return true;
    }

    internal static async Task RunAsync()
    {
        // Pins each production limit to an exact value, so changing one fails the run until the
        // harness is updated. The HTTP probes later derive their oversized inputs from these same
        // constants.
        Require(BrowserBridgeHttpSecurity.MaxConcurrentClients == 4, "The production client limit changed unexpectedly.");
        Require(BrowserBridgeHttpSecurity.DefaultRequestTimeout == TimeSpan.FromSeconds(15), "The production request timeout changed unexpectedly.");
        Require(BrowserBridgeHttpSecurity.MaxHeaderBytes == 32 * 1024, "The production header bound changed unexpectedly.");
        Require(BrowserBridgeHttpSecurity.MaxImageBytes == 50 * 1024 * 1024, "The production image bound changed unexpectedly.");

        // The checks run in this order; because the first failure throws, later checks are
        // skipped.
        VerifyCredentialMigrationAndPreferenceRedaction();
        VerifyPackagedExtensionIsPinned();
        VerifyOfflineBrowserInstaller();
        await BrowserBridgeImageIngressRegressionChecks.RunAsync().ConfigureAwait(false);
        await VerifyHttpSecurityBoundaryAsync().ConfigureAwait(false);
        await VerifyClientLimitAndTimeoutAsync().ConfigureAwait(false);
    }

    private static void VerifyCredentialMigrationAndPreferenceRedaction()
    {
        // The process id plus a fresh Guid gives a unique credential name, so concurrent runs do
        // not collide with each other or with a real pairing credential.
        string resource = $"InRef/Diagnostics/BrowserBridge/{Environment.ProcessId}/{Guid.NewGuid():N}";
        WindowsCredentialSecretStore store = new WindowsCredentialSecretStore();
        // Tells the finally block whether a credential may still exist and needs deleting if an
        // assertion throws partway through.
        bool credentialCreated = false;
        try
        {
            // Deserializes JSON in the legacy shape, with the token stored as a preference, to
            // stand for settings saved before the migration.
            UserPreferences preferences = JsonSerializer.Deserialize<UserPreferences>(
                "{\"browserBridgeEnabled\":true,\"browserBridgeToken\":\"" + TestToken + "\"}")
                ?? throw new InvalidOperationException("Legacy preference deserialization returned no model.");
            Require(string.Equals(preferences.BrowserBridgeToken, TestToken, StringComparison.Ordinal),
                "The legacy Browser Bridge preference was not accepted for migration.");
            // Serialization must already omit the token before Resolve runs, so saving preferences
            // at any moment never writes the token to disk.
            string beforeMigration = UserPreferencesService.SerializeForPersistence(preferences);
            Require(!beforeMigration.Contains("browserBridgeToken", StringComparison.OrdinalIgnoreCase)
                && !beforeMigration.Contains(TestToken, StringComparison.Ordinal),
                "Preference serialization exposed the legacy pairing token before migration completed.");

            // The token-generator delegate throws, so if Resolve creates a fresh token instead of
            // moving the legacy one, the run fails at that point.
            BrowserBridgeCredentialTokenStore tokenStore = new BrowserBridgeCredentialTokenStore(
                store,
                resource,
                delegate { throw new InvalidOperationException("Migration unexpectedly generated a replacement token."); });
            BrowserBridgeTokenResolution resolution = tokenStore.Resolve(preferences);
            // Recorded before the following assertions, so the finally block still removes the
            // credential if one of them throws.
            credentialCreated = resolution.Persisted;
            Require(resolution.Persisted, "The legacy pairing token was not persisted in Windows Credential Manager.");
            Require(resolution.PreferencesChanged, "The legacy pairing token was not cleared from the preference model.");
            Require(string.IsNullOrEmpty(preferences.BrowserBridgeToken), "The migrated preference model retained pairing-token material.");
            Require(string.Equals(store.Read(resource), TestToken, StringComparison.Ordinal),
                "Windows Credential Manager did not return the migrated pairing token.");

            string afterMigration = UserPreferencesService.SerializeForPersistence(preferences);
            Require(!afterMigration.Contains("browserBridgeToken", StringComparison.OrdinalIgnoreCase),
                "A subsequent preference save serialized the legacy Browser Bridge token property.");
            Require(!afterMigration.Contains(TestToken, StringComparison.Ordinal),
                "A subsequent preference save contained pairing-token material.");

            // Deletes explicitly and then reads back null to prove deletion works. The flag is
            // cleared right after the delete so the finally block does not delete a second time.
            store.Delete(resource);
            credentialCreated = false;
            Require(store.Read(resource) == null, "The diagnostic credential was not removed.");
        }
        finally
        {
            if (credentialCreated)
            {
                store.Delete(resource);
            }
        }
    }

    private static void VerifyPackagedExtensionIsPinned()
    {
        // Reads the extension sources from the copy placed next to the executable;
        // ReadRequiredFile throws if any of the four files is absent.
        string root = Path.Combine(AppContext.BaseDirectory, "BrowserExtensions", "Chrome");
        string background = ReadRequiredFile(root, "background.js");
        string options = ReadRequiredFile(root, "options.js");
        string page = ReadRequiredFile(root, "options.html");
        string manifest = ReadRequiredFile(root, "manifest.json");
        // Exact ordinal match on the whole declaration, quotes and semicolon included, so even
        // reformatting the line fails the check.
        Require(background.Contains("const BRIDGE_ENDPOINT = \"http://127.0.0.1:32182\";", StringComparison.Ordinal),
            "The service worker endpoint is not pinned to IPv4 loopback.");
        Require(options.Contains("const BRIDGE_ENDPOINT = \"http://127.0.0.1:32182\";", StringComparison.Ordinal),
            "The options-page endpoint is not pinned to IPv4 loopback.");
        Require(!background.Contains("DEFAULT_ENDPOINT", StringComparison.Ordinal),
            "The service worker retained the obsolete endpoint variable.");
        Require(!options.Contains("DEFAULT_ENDPOINT", StringComparison.Ordinal),
            "The options page retained the obsolete endpoint variable.");
        // Matches an input or select tag whose id or name attribute is endpoint in either quote
        // style. Such a control would let the user edit the bridge address.
        Require(!Regex.IsMatch(page, "<(input|select)[^>]+(id|name)=[\\\"']endpoint[\\\"']",
            RegexOptions.IgnoreCase), "The extension exposes an editable endpoint control.");
        // Searches both scripts together for a storage.local.get call whose argument text, up to
        // its first closing parenthesis, mentions endpoint.
        Require(!Regex.IsMatch(background + options, "storage\\.local\\.get\\([^)]*endpoint",
            RegexOptions.IgnoreCase | RegexOptions.Singleline),
            "The extension still reads a stored endpoint override.");
        // Both scripts must actively remove a previously stored endpoint value, so an older
        // install cannot keep a leftover override.
        Require(background.Contains("remove(\"endpoint\")", StringComparison.Ordinal),
            "The service worker does not remove obsolete endpoint overrides.");
        Require(options.Contains("remove(\"endpoint\")", StringComparison.Ordinal),
            "The options page does not remove obsolete endpoint overrides.");
        // The service worker must keep its menu state in session storage and derive the board id
        // from the menu id, so menu clicks still work after the worker is suspended and restarted.
        Require(background.Contains("chrome.storage.session", StringComparison.Ordinal),
            "The service worker does not retain board-menu state across suspension.");
        Require(background.Contains("boardIdFromMenuId", StringComparison.Ordinal),
            "Board menu clicks still depend on volatile service-worker memory.");
        Require(!background.Contains("boardIdsByMenuId", StringComparison.Ordinal),
            "The obsolete volatile board-menu map is still packaged.");
        // Checks for registration of both install-time and browser-startup initialisation in the
        // service worker.
        Require(background.Contains("chrome.runtime.onInstalled", StringComparison.Ordinal),
            "A newly loaded extension will not initialise its menu or pairing page.");
        Require(background.Contains("chrome.runtime.onStartup", StringComparison.Ordinal),
            "The extension does not rebuild its menu at browser startup.");
        using JsonDocument document = JsonDocument.Parse(manifest);
        // GetProperty throws when a key is missing, which also fails the run, though with a
        // KeyNotFoundException instead of the Require message.
        Require(document.RootElement.GetProperty("manifest_version").GetInt32() == 3,
            "The packaged extension is not Manifest V3.");
        Require(document.RootElement.GetProperty("version").GetString() == "1.3.0",
            "The packaged Chrome/Brave extension version changed unexpectedly.");
        // A missing or null description becomes empty, so the Contains checks below fail with
        // their own message rather than throwing.
        string description = document.RootElement.GetProperty("description").GetString() ?? string.Empty;
        Require(description.Contains("Chrome", StringComparison.OrdinalIgnoreCase)
            && description.Contains("Brave", StringComparison.OrdinalIgnoreCase),
            "The packaged extension does not declare Chrome and Brave support.");
    }

    private static void VerifyOfflineBrowserInstaller()
    {
        // Installs from the same bundle the previous check inspected, into a unique temporary
        // directory that the finally block removes.
        string bundleRoot = Path.Combine(AppContext.BaseDirectory, "BrowserExtensions", "Chrome");
        string destination = Path.Combine(
            Path.GetTempPath(),
            "InRef-BrowserExtensionSmoke",
            $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        try
        {
            // The bundle version must match the manifest version asserted in
            // VerifyPackagedExtensionIsPinned.
            BrowserExtensionBundleInfo bundle = BrowserExtensionInstaller.InspectBundle(bundleRoot);
            Require(bundle.IsAvailable && bundle.Version == "1.3.0",
                "The InRef-carried browser extension bundle was not available to the installer.");
            BrowserExtensionInstallResult result = BrowserExtensionInstaller.PrepareExtension(
                bundleRoot,
                destination);
            // The installer's own message becomes the failure text.
            Require(result.Succeeded, result.Message);
            // Compared case-insensitively against the fully qualified destination, so a relative
            // or differently cased form of the same path still passes.
            Require(string.Equals(
                    result.ExtensionPath,
                    Path.GetFullPath(destination),
                    StringComparison.OrdinalIgnoreCase),
                "The browser installer did not use its stable caller-supplied InRef destination.");
            // Byte-for-byte comparison of every file the installer lists as required, not just the
            // four read earlier.
            foreach (string requiredFile in BrowserExtensionInstaller.RequiredFiles)
            {
                Require(File.ReadAllBytes(Path.Combine(bundleRoot, requiredFile))
                        .AsSpan()
                        .SequenceEqual(File.ReadAllBytes(Path.Combine(destination, requiredFile))),
                    "The locally installed " + requiredFile + " did not match InRef's bundled copy.");
            }

            // Corrupts one installed file, then reinstalls into the same destination. Getting the
            // bundled bytes back shows that reinstalling overwrites changed files rather than
            // skipping files that already exist.
            File.WriteAllText(Path.Combine(destination, "background.js"), "tampered");
            BrowserExtensionInstallResult repaired = BrowserExtensionInstaller.PrepareExtension(
                bundleRoot,
                destination);
            Require(repaired.Succeeded, repaired.Message);
            Require(File.ReadAllBytes(Path.Combine(bundleRoot, "background.js"))
                    .AsSpan()
                    .SequenceEqual(File.ReadAllBytes(Path.Combine(destination, "background.js"))),
                "Reinstalling did not repair a changed local extension file from InRef's bundle.");
            // Each browser kind must map to its own built-in extensions page.
            Require(BrowserExtensionInstaller.ExtensionsPage(ChromiumBrowserKind.Chrome)
                    == "chrome://extensions/"
                && BrowserExtensionInstaller.ExtensionsPage(ChromiumBrowserKind.Brave)
                    == "brave://extensions/",
                "The browser installer does not route Chrome and Brave to their native extension managers.");
        }
        finally
        {
            // Cleanup errors are swallowed so they neither hide the real result nor fail a run
            // whose checks passed.
            try
            {
                if (Directory.Exists(destination))
                {
                    Directory.Delete(destination, recursive: true);
                }
            }
            catch
            {
            }
        }
    }

    private static async Task VerifyHttpSecurityBoundaryAsync()
    {
        // Incremented by the provider callbacks on server threads and read with Volatile.Read;
        // they prove that rejected requests never reached the board or import providers.
        int boardCallCount = 0;
        int importCallCount = 0;
        using BrowserBridgeServer server = new BrowserBridgeServer(
            TestToken,
            () =>
            {
                Interlocked.Increment(ref boardCallCount);
                return new[] { new BrowserBridgeBoard("board-smoke", "Security Smoke", true) };
            },
            _ =>
            {
                Interlocked.Increment(ref importCallCount);
                return Task.FromResult(new BrowserBridgeImportResult(true, "Imported."));
            },
            port: 0,
            clientLimit: BrowserBridgeHttpSecurity.MaxConcurrentClients);

        try
        {
            // Port 0 lets the OS choose a free port, which is then read back from LocalEndpoint.
            server.Start();
            IPEndPoint endpoint = server.LocalEndpoint
                ?? throw new InvalidOperationException("The Browser Bridge did not expose its bound endpoint.");
            // The listener must be bound to IPv4 loopback, and the advertised endpoint string must
            // carry that address and the real port.
            Require(endpoint.Address.Equals(IPAddress.Loopback),
                "The Browser Bridge listener was not bound to 127.0.0.1.");
            Require(server.Endpoint == $"http://127.0.0.1:{endpoint.Port}",
                "The Browser Bridge advertised a non-loopback endpoint.");
            Require(server.ClientLimit == BrowserBridgeHttpSecurity.MaxConcurrentClients,
                "The default server did not apply the production client limit.");
            Require(server.RequestTimeout == BrowserBridgeHttpSecurity.DefaultRequestTimeout,
                "The default server did not apply the production timeout.");

            // The preflight carries no token, because browsers send the requested header names
            // without their values; it must still get 204 and the exact origin echo.
            RawHttpResponse preflight = await SendRequestAsync(
                endpoint.Port,
                BuildRequest(
                    endpoint.Port,
                    "OPTIONS",
                    "/v1/boards",
                    ("Origin", ChromiumExtensionOrigin),
                    ("Access-Control-Request-Method", "GET"),
                    ("Access-Control-Request-Headers", "x-inref-bridge-token"))).ConfigureAwait(false);
            Require(preflight.StatusCode == 204, "A valid Chrome/Brave extension preflight was rejected.");
            RequireOriginEcho(preflight, ChromiumExtensionOrigin);

            // The token is valid but the origin is foreign, so the 403, the missing CORS header
            // and the untouched provider show that the origin check stands independently of the
            // token.
            RawHttpResponse hostileRead = await SendRequestAsync(
                endpoint.Port,
                BuildRequest(
                    endpoint.Port,
                    "GET",
                    "/v1/boards",
                    ("Origin", "https://hostile.example"),
                    ("X-InRef-Bridge-Token", TestToken))).ConfigureAwait(false);
            Require(hostileRead.StatusCode == 403, "A hostile web origin was not rejected with 403.");
            Require(!hostileRead.Headers.ContainsKey("access-control-allow-origin"), "A hostile origin received a CORS grant.");
            RequireNoWildcardCors(hostileRead);
            Require(Volatile.Read(ref boardCallCount) == 0, "A hostile origin reached the board provider.");

            // Declares a 1024-byte body but sends none, so the 403 has to be decided from the
            // headers alone.
            RawHttpResponse hostileUpload = await SendRequestAsync(
                endpoint.Port,
                BuildRequest(
                    endpoint.Port,
                    "POST",
                    "/v1/images",
                    ("Origin", "https://hostile.example"),
                    ("X-InRef-Bridge-Token", TestToken),
                    ("Content-Type", "image/png"),
                    ("Content-Length", "1024"))).ConfigureAwait(false);
            Require(hostileUpload.StatusCode == 403, "A hostile upload was not rejected before its body was read.");
            RequireNoWildcardCors(hostileUpload);

            // Allowed origin with the wrong token gives 401. The origin is still echoed so the
            // extension can read the error response.
            RawHttpResponse invalidTokenRead = await SendRequestAsync(
                endpoint.Port,
                BuildRequest(
                    endpoint.Port,
                    "GET",
                    "/v1/boards",
                    ("Origin", ChromiumExtensionOrigin),
                    ("X-InRef-Bridge-Token", RejectedToken))).ConfigureAwait(false);
            Require(invalidTokenRead.StatusCode == 401, "An invalid pairing token was not rejected with 401.");
            RequireOriginEcho(invalidTokenRead, ChromiumExtensionOrigin);
            Require(Volatile.Read(ref boardCallCount) == 0, "An invalid token reached the board provider.");

            // Same as the read case, for an upload that declares a body it never sends; the 401
            // must come from the headers alone.
            RawHttpResponse invalidTokenUpload = await SendRequestAsync(
                endpoint.Port,
                BuildRequest(
                    endpoint.Port,
                    "POST",
                    "/v1/images",
                    ("Origin", ChromiumExtensionOrigin),
                    ("X-InRef-Bridge-Token", RejectedToken),
                    ("Content-Type", "image/png"),
                    ("Content-Length", "1024"))).ConfigureAwait(false);
            Require(invalidTokenUpload.StatusCode == 401,
                "An unauthenticated upload was not rejected before its body was read.");
            RequireOriginEcho(invalidTokenUpload, ChromiumExtensionOrigin);

            // The board count moving from 0 to exactly 1 confirms that none of the earlier
            // rejected requests invoked the provider.
            RawHttpResponse authenticatedRead = await SendRequestAsync(
                endpoint.Port,
                BuildRequest(
                    endpoint.Port,
                    "GET",
                    "/v1/boards",
                    ("Origin", ChromiumExtensionOrigin),
                    ("X-InRef-Bridge-Token", TestToken))).ConfigureAwait(false);
            Require(authenticatedRead.StatusCode == 200, "An authenticated boards request did not succeed.");
            RequireOriginEcho(authenticatedRead, ChromiumExtensionOrigin);
            Require(Volatile.Read(ref boardCallCount) == 1,
                "The authenticated boards request did not invoke the provider exactly once.");
            using JsonDocument boardsDocument = JsonDocument.Parse(authenticatedRead.Body);
            Require(boardsDocument.RootElement.GetProperty("boards")[0].GetProperty("id").GetString() == "board-smoke",
                "The boards response did not contain the expected board.");

            // One character over MaxTokenHeaderLength and with no Origin header, so the 400 comes
            // from the length bound and not from an origin or token comparison.
            RawHttpResponse oversizedToken = await SendRequestAsync(
                endpoint.Port,
                BuildRequest(
                    endpoint.Port,
                    "GET",
                    "/v1/boards",
                    ("X-InRef-Bridge-Token", new string('A', BrowserBridgeHttpSecurity.MaxTokenHeaderLength + 1)))).ConfigureAwait(false);
            Require(oversizedToken.StatusCode == 400, "An oversized token header was not rejected.");

            // Declares MaxImageBytes + 1 bytes, that is 52,428,801, and expects 413 with the
            // import callback never reached.
            RawHttpResponse oversizedContentLength = await SendRequestAsync(
                endpoint.Port,
                BuildRequest(
                    endpoint.Port,
                    "POST",
                    "/v1/images",
                    ("X-InRef-Bridge-Token", TestToken),
                    ("Content-Type", "image/png"),
                    ("Content-Length", (BrowserBridgeHttpSecurity.MaxImageBytes + 1).ToString()))).ConfigureAwait(false);
            Require(oversizedContentLength.StatusCode == 413, "An oversized image declaration was not rejected with 413.");
            Require(Volatile.Read(ref importCallCount) == 0,
                "An oversized compressed image reached Browser Bridge import or the UI boundary.");

            // A chunked transfer encoding is refused with 400, even though it comes with a valid
            // token.
            RawHttpResponse chunkedUpload = await SendRequestAsync(
                endpoint.Port,
                BuildRequest(
                    endpoint.Port,
                    "POST",
                    "/v1/images",
                    ("X-InRef-Bridge-Token", TestToken),
                    ("Transfer-Encoding", "chunked"))).ConfigureAwait(false);
            Require(chunkedUpload.StatusCode == 400, "An unsupported chunked request was not rejected.");

            // Hand-built so the headers never end with a blank line. X-Fill pads the request to
            // exactly MaxHeaderBytes: with port 5000 the prefix is 55 bytes, so 32,713 filler
            // bytes bring the total to 32,768.
            string headerPrefix = $"GET /v1/boards HTTP/1.1\r\nHost: 127.0.0.1:{endpoint.Port}\r\nX-Fill: ";
            string oversizedHeader = headerPrefix + new string('A', BrowserBridgeHttpSecurity.MaxHeaderBytes - Encoding.ASCII.GetByteCount(headerPrefix));
            RawHttpResponse oversized = await SendRequestAsync(endpoint.Port, oversizedHeader).ConfigureAwait(false);
            Require(oversized.StatusCode == 431, "Oversized request headers were not rejected with 431.");
            RequireNoWildcardCors(oversized);
        }
        finally
        {
        }
    }

    private static async Task VerifyClientLimitAndTimeoutAsync()
    {
            // A one-client limit and a short 800 ms timeout let a single stalled connection block
            // the server briefly and then be dropped.
            TimeSpan configuredTimeout = TimeSpan.FromMilliseconds(800);
        using BrowserBridgeServer server = new BrowserBridgeServer(
            TestToken,
            () => Array.Empty<BrowserBridgeBoard>(),
            _ => Task.FromResult(new BrowserBridgeImportResult(true, "Imported.")),
            port: 0,
            clientLimit: 1,
            requestTimeout: configuredTimeout);

        try
        {
            server.Start();
            IPEndPoint endpoint = server.LocalEndpoint
                ?? throw new InvalidOperationException("The concurrency probe server did not bind.");
            using TcpClient stalledClient = new TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            using CancellationTokenSource connectTimeout = new CancellationTokenSource(NetworkTimeout);
            // Sends the request line and Host but never the blank line, so the server holds its
            // only slot waiting for headers until the timeout.
            await stalledClient.ConnectAsync(IPAddress.Loopback, endpoint.Port, connectTimeout.Token).ConfigureAwait(false);
            await stalledClient.GetStream().WriteAsync(
                Encoding.ASCII.GetBytes($"GET /v1/boards HTTP/1.1\r\nHost: 127.0.0.1:{endpoint.Port}\r\n"),
                connectTimeout.Token).ConfigureAwait(false);

            // Waits up to one second for the server to count the stalled client as active, so the
            // second request cannot grab the slot first.
            await WaitForConditionAsync(() => server.ActiveClientCount == 1, TimeSpan.FromSeconds(1))
                .ConfigureAwait(false);
            // Deliberately not awaited, so this request is pending while the only slot is taken.
            Task<RawHttpResponse> queuedRequest = SendRequestAsync(
                endpoint.Port,
                BuildRequest(endpoint.Port, "GET", "/v1/boards", ("X-InRef-Bridge-Token", TestToken)));
            // Still incomplete after 150 ms, well under the 800 ms timeout, which means the
            // request is waiting rather than being served alongside the stalled client.
            await Task.Delay(150).ConfigureAwait(false);
            Require(!queuedRequest.IsCompleted, "The configured one-client limit allowed a second request to execute concurrently.");

            // Completes only after the stalled client times out and frees the slot; that has to
            // happen within the five-second NetworkTimeout or the read is cancelled.
            RawHttpResponse response = await queuedRequest.ConfigureAwait(false);
            Require(response.StatusCode == 200, "The queued request did not run after the stalled client timed out.");
            // A peak of 1 confirms that at no point were two clients active together.
            Require(server.PeakActiveClientCount == 1, "The server exceeded its configured client limit.");
            Require(server.RequestTimeout == configuredTimeout, "The server did not apply its configured request timeout.");
        }
        finally
        {
        }
    }

    /// <summary>
    /// Builds the request text with a loopback Host, the given headers and Connection: close,
    /// ending in a blank line. No body is ever added, so any Content-Length header declares bytes
    /// that are never sent.
    /// </summary>
    private static string BuildRequest(
        int port,
        string method,
        string path,
        params (string Name, string Value)[] headers)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
        builder.Append("Host: 127.0.0.1:").Append(port).Append("\r\n");
        foreach ((string name, string value) in headers)
        {
            builder.Append(name).Append(": ").Append(value).Append("\r\n");
        }
        builder.Append("Connection: close\r\n\r\n");
        return builder.ToString();
    }

    /// <summary>
    /// Sends one raw request and parses the status line, the headers and the body; a malformed
    /// response throws InvalidOperationException.
    /// </summary>
    private static async Task<RawHttpResponse> SendRequestAsync(int port, string request)
    {
        using CancellationTokenSource timeout = new CancellationTokenSource(NetworkTimeout);
        using TcpClient client = new TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
        await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token).ConfigureAwait(false);
        using NetworkStream stream = client.GetStream();

        byte[] requestBytes = Encoding.ASCII.GetBytes(request);
        await stream.WriteAsync(requestBytes, timeout.Token).ConfigureAwait(false);
        // Half-closes the sending side so the server sees end of input. CopyToAsync then reads
        // until the server closes its side, which is what ends the read.
        client.Client.Shutdown(SocketShutdown.Send);

        using MemoryStream responseBytes = new MemoryStream();
        await stream.CopyToAsync(responseBytes, timeout.Token).ConfigureAwait(false);
        // The whole response is decoded as text, so binary bodies are not kept exactly; only JSON
        // bodies are parsed by the callers.
        string raw = Encoding.UTF8.GetString(responseBytes.ToArray());
        int headerEnd = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (headerEnd < 0)
        {
            throw new InvalidOperationException("The Browser Bridge returned an invalid HTTP response.");
        }

        string[] metaLines = raw[..headerEnd].Split("\r\n", StringSplitOptions.None);
        // Splits into at most three parts, so a reason phrase with spaces stays in the third part.
        // For example, "HTTP/1.1 431 Request Header Fields Too Large" yields status 431.
        string[] statusParts = metaLines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (statusParts.Length < 2 || !int.TryParse(statusParts[1], out int statusCode))
        {
            throw new InvalidOperationException("The Browser Bridge returned an invalid HTTP status line.");
        }

        // Case-insensitive keys let the callers look up lowercase names whatever casing the server
        // used. A repeated header keeps its last value.
        Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in metaLines.Skip(1))
        {
            int separator = line.IndexOf(':');
            // Skips lines with no colon and lines that start with one.
            if (separator > 0)
            {
                responseHeaders[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }
        }

        // The body is everything after the four-byte blank-line separator.
        return new RawHttpResponse(statusCode, responseHeaders, raw[(headerEnd + 4)..]);
    }

    /// <summary>
    /// Polls every 10 ms until the condition holds, and throws TimeoutException once the elapsed
    /// time reaches the limit.
    /// </summary>
    private static async Task WaitForConditionAsync(Func<bool> condition, TimeSpan timeout)
    {
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (stopwatch.Elapsed >= timeout)
            {
                throw new TimeoutException("The Browser Bridge did not reach the expected client state.");
            }

            await Task.Delay(10).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Throws with the missing file's name instead of letting File.ReadAllText raise a less
    /// specific error.
    /// </summary>
    private static string ReadRequiredFile(string root, string name)
    {
        string path = Path.Combine(root, name);
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("The packaged Browser Bridge extension is missing " + name + ".");
        }

        return File.ReadAllText(path);
    }

    /// <summary>
    /// Requires Access-Control-Allow-Origin to be present and equal to the expected origin by
    /// ordinal comparison; a wildcard can never pass.
    /// </summary>
    private static void RequireOriginEcho(RawHttpResponse response, string expectedOrigin)
    {
        Require(response.Headers.TryGetValue("access-control-allow-origin", out string? origin)
                && string.Equals(origin, expectedOrigin, StringComparison.Ordinal),
            "A valid Chrome/Brave extension origin was not echoed exactly.");
        RequireNoWildcardCors(response);
    }

    /// <summary>
    /// Passes when the header is absent or holds any value other than a single asterisk.
    /// </summary>
    private static void RequireNoWildcardCors(RawHttpResponse response)
    {
        Require(!response.Headers.TryGetValue("access-control-allow-origin", out string? origin) || origin != "*",
            "The Browser Bridge emitted wildcard CORS.");
    }

    /// <summary>
    /// Every check goes through here, and TryRunFromArgs reports the thrown message as the failure.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Parsed response; Headers is the case-insensitive map built in SendRequestAsync.
    /// </summary>
    private sealed record RawHttpResponse(int StatusCode, IReadOnlyDictionary<string, string> Headers, string Body);
}
