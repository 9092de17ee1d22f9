/*
 * Writes a one-brush store to a temporary folder, starts the collaboration server as a child
 * process pointed at it through an environment variable, and queries its asset endpoints over HTTP
 * on the loopback address. The checks run in order: catalogue contents, preview bytes, the
 * download grant's hash, size and file name, the package bytes fetched from the grant's URL, and a
 * 404 for each of three ids that must not resolve. The finally block restores the variable,
 * disposes the host and deletes the folder, ignoring delete errors.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using InRef.Collaboration.Infrastructure;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Starts the collaboration server that ships beside the app with a one-brush network-test asset
/// store, and checks its /v1/assets endpoints end to end: the catalogue lists the brush, the
/// preview and package bytes match what the store holds, the download grant names the package's
/// hash and size, and unknown or malformed ids are not found.
/// </summary>
internal static class NetworkTestAssetStoreRegressionChecks
{
    public const string CommandLineSwitch = "--network-test-asset-store-smoke";
    /// <summary>
    /// Names the environment variable the server reads its store root from; it is set only around
    /// the host start and then restored.
    /// </summary>
    private const string AssetStoreRootVariable = "NORVEDOR_ASSET_STORE_ROOT";
    private const string AssetId = "soft-round";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, _ => { RunAsync().GetAwaiter().GetResult(); return null; }, out exitCode);

    public static async Task RunAsync()
    {
        string root = Path.Combine(Path.GetTempPath(), "InRef-asset-store-check-" + Guid.NewGuid().ToString("N"));
        // The existing value is kept so the variable can be put back, including back to unset when
        // it was null.
        string? previousRoot = Environment.GetEnvironmentVariable(AssetStoreRootVariable);
        CollaborationHostProcess? host = null;
        try
        {
            var (preview, package) = WriteStore(Path.Combine(root, "store"));
            // The server reads the store root from its environment, which the child inherits.
            Environment.SetEnvironmentVariable(AssetStoreRootVariable, Path.Combine(root, "store"));
            // The 30 second token bounds only the host start; requests are bounded separately by
            // the HttpClient timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            host = await CollaborationHostProcess.StartAsync(
                "asset-store-check", Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
                "inref-local-pro-development-claim-v1", Path.Combine(root, "server"), timeout.Token).ConfigureAwait(false);
            // The variable is restored as soon as the child has started, so the store root does
            // not leak to later work in this process. The finally block restores it again in case
            // the start threw.
            Environment.SetEnvironmentVariable(AssetStoreRootVariable, previousRoot);

            using var http = new HttpClient { BaseAddress = new UriBuilder(host.BoundEndpoint) { Host = "127.0.0.1" }.Uri, Timeout = TimeSpan.FromSeconds(15) };
            using (JsonDocument catalog = JsonDocument.Parse(await http.GetStringAsync("/v1/assets/catalog").ConfigureAwait(false)))
            {
                JsonElement assets = catalog.RootElement.GetProperty("assets");
                Require(assets.GetArrayLength() == 1 && assets[0].GetProperty("id").GetString() == AssetId,
                    "The catalogue did not list the one network-test brush.");
            }

            byte[] servedPreview = await http.GetByteArrayAsync($"/v1/assets/previews/{AssetId}").ConfigureAwait(false);
            Require(servedPreview.AsSpan().SequenceEqual(preview), "The served preview differs from the stored one.");

            using HttpResponseMessage grantResponse = await http.PostAsync($"/v1/assets/{AssetId}/download-grant", null).ConfigureAwait(false);
            grantResponse.EnsureSuccessStatusCode();
            var grant = await grantResponse.Content.ReadFromJsonAsync<JsonElement>().ConfigureAwait(false);
            // The catalogue stores the hash as the uppercase hex from Convert.ToHexString, but the
            // grant is expected in lowercase, so the locally computed hash is lowercased before
            // comparing.
            string packageSha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
            Require(grant.GetProperty("sha256").GetString() == packageSha && grant.GetProperty("sizeBytes").GetInt64() == package.Length
                    && grant.GetProperty("fileName").GetString() == AssetId + ".zip",
                "The download grant did not name the package's hash, size and file name.");

            // The package URL is taken from the grant rather than built locally, so this also
            // checks that the grant points at the right file.
            byte[] servedPackage = await http.GetByteArrayAsync(grant.GetProperty("downloadUrl").GetString()).ConfigureAwait(false);
            Require(servedPackage.AsSpan().SequenceEqual(package), "The served package differs from the granted one.");

            // The three paths cover an unknown id, the known id in a different case, and an
            // encoded parent step toward catalog.json. Each must answer exactly 404, not just any
            // error.
            foreach (string missing in new[] { "/v1/assets/previews/unknown-brush", "/v1/assets/previews/Soft-Round", "/v1/assets/packages/..%2Fcatalog.json" })
            {
                using HttpResponseMessage response = await http.GetAsync(missing).ConfigureAwait(false);
                Require(response.StatusCode == HttpStatusCode.NotFound, $"'{missing}' answered {(int)response.StatusCode} instead of 404.");
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(AssetStoreRootVariable, previousRoot);
            if (host is not null) await host.DisposeAsync().ConfigureAwait(false);
            try { Directory.Delete(root, recursive: true); } catch { }
        }
    }

    /// <summary>Writes a store of one brush in the catalogue layout the server validates; returns the preview and package bytes.</summary>
    private static (byte[] Preview, byte[] Package) WriteStore(string store)
    {
        string previewPath = Path.Combine(store, "previews", AssetId + ".png");
        DiagnosticSmokeRun.WriteFixturePng(previewPath, 32, 32);
        byte[] preview = File.ReadAllBytes(previewPath);

        string packagePath = Path.Combine(store, "packages", AssetId + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(packagePath)!);
        using (var archive = ZipFile.Open(packagePath, ZipArchiveMode.Create))
        {
            // Each entry sits under a folder named for the asset id; the tip and thumbnail reuse
            // the preview bytes.
            foreach (var (name, bytes) in new[] { (AssetId + ".inrefbrush", "{\"name\":\"Soft round\"}"u8.ToArray()), ("tip.png", preview), ("thumbnail.png", preview) })
            {
                using Stream entry = archive.CreateEntry(AssetId + "/" + name).Open();
                entry.Write(bytes);
            }
        }
        // The package bytes are read back after the archive is disposed, so the hash and size in
        // the catalogue describe the finished zip.
        byte[] package = File.ReadAllBytes(packagePath);

        // Paths in the catalogue are relative to the store root, and sha256 and sizeBytes come
        // from the package bytes just read.
        File.WriteAllText(Path.Combine(store, "catalog.json"), JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            assets = new[]
            {
                new
                {
                    id = AssetId, title = "Soft round", description = "Network test brush", creator = "InRef diagnostics", kind = "brush",
                    tags = new[] { "soft" }, revision = 1, previewFile = "previews/" + AssetId + ".png", packageFile = "packages/" + AssetId + ".zip",
                    fileName = AssetId + ".zip", sha256 = Convert.ToHexString(SHA256.HashData(package)), sizeBytes = package.LongLength
                }
            }
        }));
        return (preview, package);
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
