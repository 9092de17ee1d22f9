/*
 * Runs an end-to-end regression check of the desktop terms-and-invitation signup flow when the
 * command line carries "--eula-signup-smoke", and writes a JSON report and screenshots to an
 * output folder. Run drives a real CreateAccountViewModel and AccountServerAuthService against
 * RegistrationHandler, an in-process HTTP fixture whose public toggles are flipped between steps
 * to simulate stale, unavailable or hash-mismatched terms. Each step calls Require, so the first
 * broken expectation aborts the run with its message. After the fixture steps, CaptureUi renders
 * the real WPF windows off screen. RunLiveIfConfigured then optionally repeats signup against a
 * loopback server named in the environment.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using InRef.Models.Auth;
using InRef.Services;
using InRef.Services.Auth;
using InRef.Systems.Authentication.Presentation;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>Exercises the isolated commercial-alpha consent user journey.</summary>
/// <remarks>Uses a local fixture by default. A developer may additionally point in the host
/// environment at an isolated loopback account server; no default user, credential, email,
/// or production endpoint is created.</remarks>
public static class EulaSignupRegressionChecks
{
    private const string OriginEnvironmentVariable = "INREF_ACCOUNT_API_ORIGIN";

    /// <summary>
    /// Returns false only when the flag is absent, so the caller can continue normal startup.
    /// Otherwise it returns true whether the checks pass or fail, and exitCode (0 or 1) carries the
    /// outcome. The report file is written only on success; a failure only prints the exception to
    /// standard error.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        var option = Array.IndexOf(args, "--eula-signup-smoke");
        if (option < 0) return false;
        // The argument after the flag, if any, is taken as the output directory. Without one, a
        // fresh temp folder is named with a dashless GUID so repeated runs don't collide.
        var output = option + 1 < args.Length
            ? Path.GetFullPath(args[option + 1])
            : Path.Combine(Path.GetTempPath(), "inref-eula-signup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(output);
        try
        {
            var checks = Run(output);
            File.WriteAllText(Path.Combine(output, "eula-signup-report.json"),
                JsonSerializer.Serialize(new { ok = true, checks, output },
                    new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"PASS: desktop EULA/invitation signup ({checks.Count} checks): {output}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("FAIL: desktop EULA/invitation signup: " + ex);
            exitCode = 1;
        }
        return true;
    }

    private static List<string> Run(string output)
    {
        // The previous origin is saved so the finally block can restore it. This also undoes the
        // loopback origin that RunLiveIfConfigured sets, because that call runs inside this try.
        var oldOrigin = Environment.GetEnvironmentVariable(OriginEnvironmentVariable);
        var checks = new List<string>();
        try
        {
            // The configuration is loaded from this variable. The client is given
            // RegistrationHandler, which answers the fixture routes in process.
            Environment.SetEnvironmentVariable(OriginEnvironmentVariable,
                "http://localhost:32590/");
            Require(AccountServerClientConfiguration.TryLoad(out var configuration, out _),
                "Fixture origin rejected.");
            var handler = new RegistrationHandler();
            var credentials = new MemoryCredentials();
            var service = new AccountServerAuthService(
                new AccountServerHttpClient(configuration, handler), credentials);
            var model = CreateModel(service);
            using var password = new SecureString();
            const string passwordText = "Fixture-only-long-password-19";
            foreach (var character in passwordText) password.AppendChar(character);
            password.MakeReadOnly();

            // Each Require below checks both the model's state and handler.Registrations. A
            // blocked case must fail without sending any register request at all.
            Require(!model.AcceptedEula && !model.CanCreateAccount, "New signup inferred acceptance.");
            model.LoadEulaAsync().GetAwaiter().GetResult();
            Require(model.HasEula && !model.AcceptedEula && model.InvitationRequired,
                "Terms loading inferred consent or removed invite requirement.");
            // Password and confirmation are the same SecureString, so only the empty invitation
            // can be what blocks this attempt.
            Require(!model.TryRegisterAsync(password, password).GetAwaiter().GetResult()
                && handler.Registrations == 0 && model.ValidationField == CreateAccountValidationField.InvitationCode,
                "Empty invitation reached registration.");
            checks.Add("invitation-required-no-request-with-empty-code");

            model.InvitationCode = " inref_fixture_invitation ";
            Require(!model.TryRegisterAsync(password, password).GetAwaiter().GetResult()
                && handler.Registrations == 0, "Unchecked EULA reached registration.");
            // Calls the service directly with null acceptance, bypassing the view model, to prove
            // the service itself refuses signup without acceptance.
            Require(!service.Register("Alpha", "alpha@example.invalid", password, null, "").Success
                && handler.Registrations == 0, "Direct service signup bypassed explicit acceptance.");
            checks.Add("unchecked-and-missing-acceptance-never-register");

            model.AcceptedEula = true;
            // The next register request reaches the handler and is counted, then the handler bumps
            // its version to 2 and answers eula_version_changed. The model must reload to
            // "fixture-2" and clear the checkbox.
            handler.StaleNext = true;
            Require(!model.TryRegisterAsync(password, password).GetAwaiter().GetResult()
                && model.Eula?.Version == "fixture-2" && !model.AcceptedEula && !model.CanCreateAccount,
                "Changed terms did not reload and clear explicit acceptance.");
            // Snapshot after the stale attempt (1 so far); the following attempt must not add a
            // request, because acceptance was cleared.
            var stale = handler.Registrations;
            Require(!model.TryRegisterAsync(password, password).GetAwaiter().GetResult()
                && handler.Registrations == stale, "Stale acceptance was automatically retried.");
            checks.Add("stale-version-reloads-and-unchecks-without-retry");

            model.AcceptedEula = true;
            Require(model.TryRegisterAsync(password, password).GetAwaiter().GetResult()
                && credentials.Writes == 1, "Accepted current terms and invitation could not create a session.");
            // The handler joins the acceptance property names in ordinal order. Exactly
            // "accepted,sha256,source,version" means no timestamp field was sent.
            Require(handler.LastVersion == "fixture-2" && handler.LastSource == "desktop"
                && handler.LastInvitation == "inref_fixture_invitation"
                && handler.LastAcceptanceFields == "accepted,sha256,source,version",
                "Signup did not send the exact displayed version/hash/source and trimmed invitation, or invented a client acceptance date.");
            checks.Add("accepted-current-document-request-includes-invitation-with-server-owned-time");

            model.LoadEulaAsync().GetAwaiter().GetResult();
            Require(!model.AcceptedEula, "Reloading terms kept acceptance checked.");
            checks.Add("manual-reload-never-infers-consent");

            // While Unavailable is set, the terms route answers 503. Setting AcceptedEula
            // afterwards must still leave signup disabled.
            handler.Unavailable = true;
            model.LoadEulaAsync().GetAwaiter().GetResult();
            model.AcceptedEula = true;
            Require(!model.HasEula && !model.AcceptedEula && !model.CanCreateAccount,
                "Unavailable terms allowed signup.");
            handler.Unavailable = false;
            // BadHash swaps a fixed 64-character value in for the computed digest, so the
            // published hash no longer matches the text.
            handler.BadHash = true;
            model.LoadEulaAsync().GetAwaiter().GetResult();
            Require(!model.HasEula && !model.CanCreateAccount, "Tampered legal text passed hash validation.");
            handler.BadHash = false;
            checks.Add("unavailable-and-unverified-terms-disable-signup");

            // A fresh model is used so the UI starts from an unaccepted state, independent of the
            // acceptance set above.
            CaptureUi(CreateModel(service), output);
            checks.Add("real-wpf-checkbox-default-viewer-no-consent-and-submit-binding");
            RunLiveIfConfigured(checks);
            return checks;
        }
        finally
        {
            Environment.SetEnvironmentVariable(OriginEnvironmentVariable,
                oldOrigin);
        }
    }

    /// <summary>
    /// Adapts the synchronous service calls to the view model's async delegates by wrapping each
    /// result in an already-completed task. Registration results are reduced to success, message
    /// and error code.
    /// </summary>
    private static CreateAccountViewModel CreateModel(AccountServerAuthService service) =>
        new("alpha@example.invalid",
            () => Task.FromResult(service.GetRegistrationEula()),
            (name, email, password, accepted, invitation) =>
            {
                var result = service.Register(name, email, password, accepted, invitation);
                return Task.FromResult(new AccountRegistrationAttempt(result.Success, result.ErrorMessage, result.ErrorCode));
            })
        {
            DisplayName = "Alpha Tester"
        };

    /// <summary>
    /// Does nothing unless INREF_TEST_SIGNUP_ORIGIN is set, and refuses any origin that is not an
    /// absolute loopback URI.
    /// </summary>
    private static void RunLiveIfConfigured(List<string> checks)
    {
        var loopbackOrigin = Environment.GetEnvironmentVariable("INREF_TEST_SIGNUP_ORIGIN");
        if (string.IsNullOrWhiteSpace(loopbackOrigin)) return;
        Require(Uri.TryCreate(loopbackOrigin, UriKind.Absolute, out var parsed) && parsed.IsLoopback,
            "Live signup diagnostics require an isolated loopback account server.");
        Environment.SetEnvironmentVariable(OriginEnvironmentVariable,
            loopbackOrigin);
        Require(AccountServerClientConfiguration.TryLoad(out var configuration, out _),
            "Live account origin rejected.");
        // Passes null in place of the fixture handler, so requests go to the configured loopback
        // origin rather than RegistrationHandler.
        var client = new AccountServerHttpClient(configuration, null);
        var credentials = new MemoryCredentials();
        var service = new AccountServerAuthService(client, credentials);
        var document = service.GetRegistrationEula();
        Require(document.Success && document.Document?.InvitationRequired == true,
            "Live closed-alpha terms unavailable or unverified.");
        var terms = document.Document!;
        using var password = new SecureString();
        const string clientPassword = "Desktop-Registration-Fixture-937!";
        foreach (var character in clientPassword) password.AppendChar(character);
        password.MakeReadOnly();
        var email = "desktop-registration@inref.invalid";
        var invitation = Environment.GetEnvironmentVariable("INREF_TEST_SIGNUP_INVITATION") ?? "";
        var acceptance = new RegistrationEulaAcceptance(true, terms.Version, terms.Sha256, "desktop");
        // The acceptance here is built from the server's own version and hash. This makes the
        // missing invitation the only reason the server can give for the invitation_required
        // refusal.
        Require(service.Register("Desktop Alpha", email, password, acceptance, "").ErrorCode == "invitation_required",
            "Live account authority accepted signup without an invitation.");
        // Taken before registering, so the server's acceptedAt must fall between this instant and
        // the check below. A client-supplied or earlier time would fail.
        var acceptedAfter = DateTimeOffset.UtcNow;
        var result = service.Register("Desktop Alpha", email, password, acceptance, invitation);
        Require(result.Success && result.Session?.IsAuthenticated == true && credentials.Writes == 1,
            "Live desktop registration failed: " + result.ErrorMessage);
        // Reads the new account's profile with the issued session token to confirm the server
        // stored the consent record.
        var profile = client.Send<JsonElement>(HttpMethod.Get, "/v1/me", null, result.Session!.SessionToken);
        Require(profile.Success, "Live new account lookup failed.");
        var consent = profile.Value.GetProperty("eulaAcceptance");
        var serverTime = consent.GetProperty("acceptedAt").GetDateTimeOffset();
        Require(consent.GetProperty("version").GetString() == terms.Version
            && consent.GetProperty("sha256").GetString() == terms.Sha256
            && consent.GetProperty("source").GetString() == "desktop"
            && serverTime >= acceptedAfter && serverTime <= DateTimeOffset.UtcNow,
            "Live authority did not retain exact desktop consent with its server timestamp.");
        // Signing in with the same email and password proves the account persisted, not just the
        // session returned by registration.
        Require(service.SignIn(email, password).Success, "The newly registered desktop account could not sign in.");
        checks.Add("live-canonical-invitation-signup-login-and-server-consent-record");
    }

    private static void CaptureUi(CreateAccountViewModel model, string output)
    {
        ThemeManager.ApplyThemeById("light-arc");
        var window = new CreateAccountWindow("alpha@example.invalid", model)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000,
            Top = -20000
        };
        try
        {
            window.Show();
            // An empty Invoke at ApplicationIdle priority returns only after higher-priority
            // dispatcher work, such as layout and data binding, has run.
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            window.UpdateLayout();
            var checkBox = window.EulaAcceptanceBox;
            Require(checkBox.IsChecked == false && checkBox.IsEnabled,
                "Rendered EULA checkbox was prechecked or disabled with valid terms.");
            var viewer = new RegistrationEulaWindow(model.Eula!)
            {
                Owner = window,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000
            };
            try
            {
                viewer.Show();
                viewer.UpdateLayout();
                // Expects the viewer's content to be a Grid with exactly one TextBox; Single
                // throws if there are none or several.
                var text = ((Grid)viewer.Content).Children.OfType<System.Windows.Controls.TextBox>().Single();
                Require(text.IsReadOnly && text.Text == model.Eula!.Text
                    && text.VerticalScrollBarVisibility == ScrollBarVisibility.Auto,
                    "The legal viewer did not show the complete readable server document.");
                Capture(viewer, System.IO.Path.Combine(output, "eula-full-document.png"));
            }
            finally
            {
                viewer.Close();
            }
            // Opening and closing the full terms must leave both the checkbox and the model
            // unaccepted.
            Require(checkBox.IsChecked == false && !model.AcceptedEula,
                "Reading/closing terms inferred acceptance.");
            Capture(window, System.IO.Path.Combine(output, "signup-unchecked.png"));
            model.InvitationCode = "inref_fixture_invitation";
            checkBox.IsChecked = true;
            // Flushing at DataBind priority lets the checkbox binding push IsChecked into the
            // model before the assertion reads it.
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.DataBind);
            Require(model.AcceptedEula && model.CanCreateAccount, "Explicit checkbox action failed to enable accepted signup.");
            Capture(window, System.IO.Path.Combine(output, "signup-accepted.png"));
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// Renders at 96 DPI, so pixel size equals the window's device-independent size, truncated to
    /// whole pixels.
    /// </summary>
    private static void Capture(Window window, string path)
    {
        window.UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)window.ActualWidth, (int)window.ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Read always returns null and Write only counts calls, so Writes == 1 proves exactly one
    /// session was stored.
    /// </summary>
    private sealed class MemoryCredentials : IWindowsCredentialStore
    {
        public int Writes { get; private set; }
        public string? Read(string target) => null;
        public void Write(string target, string secret) => Writes++;
        public void Delete(string target) { }
    }

    /// <summary>
    /// Public fields are toggled by Run between steps; the Last* fields record the most recent
    /// register request for later assertions.
    /// </summary>
    private sealed class RegistrationHandler : HttpMessageHandler
    {
        public bool StaleNext;
        public bool Unavailable;
        public bool BadHash;
        public int Registrations;
        public string LastVersion = "";
        public string LastSource = "";
        public string LastInvitation = "";
        public string LastAcceptanceFields = "";
        /// <summary>
        /// Starts at 1, giving "fixture-1"; the stale-response path increments it once.
        /// </summary>
        private int _version = 1;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken) => Task.FromResult(Send(request, cancellationToken));

        /// <summary>
        /// The version number is embedded in the text, so each version gets a different SHA-256
        /// over the UTF-8 text.
        /// </summary>
        private RegistrationEulaDocument Document()
        {
            var raw = "InRef Alpha 0.01 — Closed Alpha\n\nPrisavan Studios\n\nEULA test document, version " + _version + ".\n\nThis complete fixture checks readable terms and explicit consent.\n\nEnglish law; courts of England and Wales.\n\nEnd of document.";
            return new RegistrationEulaDocument(
                "fixture-" + _version,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant(),
                "2026-09-06",
                "Prisavan Studios",
                "InRef Alpha 0.01 — Closed Alpha EULA",
                raw,
                true);
        }

        protected override HttpResponseMessage Send(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            if (request.RequestUri!.AbsolutePath == "/v1/legal/eula")
            {
                if (Unavailable) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                // Only the published hash changes; the text still hashes to the real value.
                var eula = BadHash ? Document() with { Sha256 = new string('a', 64) } : Document();
                return Json(eula);
            }
            Require(request.RequestUri.AbsolutePath == "/v1/auth/register", "Unexpected fixture route.");
            // Counted before the body is inspected, so every request that reaches this route
            // counts, including the stale one that is refused.
            Registrations++;
            using var document = JsonDocument.Parse(request.Content!.ReadAsByteArrayAsync(cancellationToken).GetAwaiter().GetResult());
            var acceptance = document.RootElement.GetProperty("eulaAcceptance");
            Require(acceptance.GetProperty("accepted").GetBoolean(), "Registration acceptance was not true.");
            LastVersion = acceptance.GetProperty("version").GetString()!;
            LastSource = acceptance.GetProperty("source").GetString()!;
            LastInvitation = document.RootElement.GetProperty("invitationCode").GetString()!;
            LastAcceptanceFields = string.Join(',', acceptance.EnumerateObject()
                .Select(static property => property.Name).OrderBy(static name => name, StringComparer.Ordinal));
            // Compared against the current version's hash before any bump below. The stale request
            // carries the version-1 hash and still passes this check.
            Require(acceptance.GetProperty("sha256").GetString() == Document().Sha256,
                "Displayed legal hash was not sent.");
            // StaleNext is one-shot: it is cleared here, so only the next request sees the version
            // change.
            if (StaleNext)
            {
                StaleNext = false;
                _version++;
                return Json(new { error = new { code = "eula_version_changed", message = "EULA changed." } },
                    HttpStatusCode.BadRequest);
            }
            return Json(new
            {
                accessToken = "fixture-access-token-only-123456",
                refreshToken = "fixture-refresh-token-only-123456",
                accessExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10),
                refreshExpiresAt = DateTimeOffset.UtcNow.AddDays(1),
                user = new { id = "fixture-user", email = "alpha@example.invalid", displayName = "Alpha Tester" },
                account = new { id = "fixture-account", role = "Basic" }
            });
        }

        /// <summary>
        /// The camelCase policy turns record properties such as Sha256 and Version into the sha256
        /// and version names the client reads.
        /// </summary>
        private static HttpResponseMessage Json(object value,
            HttpStatusCode status = HttpStatusCode.OK) => new(status)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            }))
        };
    }
}
