using InRef.Services.Bridges;
using InRef.Systems.Diagnostics.Smoke;

namespace InRef.Systems.Bridges.Diagnostics;

/// <summary>
/// Checks the gate browser images pass before import: empty, oversized and non-image payloads are
/// refused before a file is made, undecodable bytes are refused after staging, a staged file is
/// kept only when the import succeeds, and the browser's file name cannot leave the staging folder.
/// </summary>
internal static class BrowserBridgeImageIngressRegressionChecks
{
    internal static async Task RunAsync()
    {
        // A fresh folder per run keeps leftovers from earlier runs out of the file counts. Staging
        // sits one level down so the checks can test whether it exists.
        string root = Path.Combine(Path.GetTempPath(), "InRef-browser-ingress-check-" + Guid.NewGuid().ToString("N"));
        string staging = Path.Combine(root, "staging");
        try
        {
            byte[] png = EncodePng(Path.Combine(root, "fixture.png"));
            int imports = 0;
            // Counts its calls so later checks can prove undecodable bytes never reached the
            // import. It returns the staged path as the message for the path checks.
            Task<BrowserBridgeImportResult> Accept(BrowserBridgeImport _, string path)
            {
                imports++;
                return Task.FromResult(new BrowserBridgeImportResult(true, path));
            }
            static Task<BrowserBridgeImportResult> Refuse(BrowserBridgeImport _, string path)
                => Task.FromResult(new BrowserBridgeImportResult(false, "refused"));

            // Each payload must be refused before the staging folder is created. The large one is
            // 52,428,801 bytes, one byte over 50 MiB.
            foreach (var refused in new[]
                     {
                         Request("empty.png", "image/png", []),
                         Request("large.png", "image/png", new byte[50 * 1024 * 1024 + 1]),
                         Request("page.html", "text/html", png),
                     })
            {
                var result = await Ingest(refused, staging, Accept).ConfigureAwait(false);
                Require(!result.Succeeded && !Directory.Exists(staging), $"'{refused.FileName}' was not refused before staging.");
            }

            var garbage = await Ingest(Request("garbage.png", "image/png", [1, 2, 3, 4, 5, 6, 7, 8]), staging, Accept).ConfigureAwait(false);
            Require(!garbage.Succeeded && imports == 0 && StagedFiles(staging) == 0, "Undecodable bytes reached the import or stayed staged.");

            // Refuse makes the import fail, so the staged file must be gone afterwards.
            var failed = await Ingest(Request("refused.png", "image/png", png), staging, Refuse).ConfigureAwait(false);
            Require(!failed.Succeeded && StagedFiles(staging) == 0, "A failed import left its staged file behind.");

            // The name carries parent segments, backslashes and a colon, and the content type
            // carries a parameter. imports must be 1 because the garbage request never counted.
            var accepted = await Ingest(Request(@"..\..\evil:name.png", "image/png; charset=binary", png), staging, Accept).ConfigureAwait(false);
            string stagedPath = accepted.Message;
            Require(accepted.Succeeded && imports == 1 && File.Exists(stagedPath), "A valid image was not staged and imported.");
            Require(string.Equals(Path.GetDirectoryName(Path.GetFullPath(stagedPath)), Path.GetFullPath(staging), StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(stagedPath).EndsWith(".png", StringComparison.Ordinal)
                    && File.ReadAllBytes(stagedPath).AsSpan().SequenceEqual(png),
                "The staged image left its folder, lost its extension or changed its bytes.");

            // The token is cancelled before the call, so the call must throw without staging. The
            // one file left is the earlier accepted import.
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            bool threw = false;
            try { await BrowserBridgeImageIngress.ValidateStageAndImportAsync(Request("late.png", "image/png", png), () => staging, Accept, cancelled.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { threw = true; }
            Require(threw && StagedFiles(staging) == 1, "A cancelled request was staged.");
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the check's own result.
            try { Directory.Delete(root, recursive: true); } catch { }
        }
    }

    private static BrowserBridgeImport Request(string fileName, string contentType, byte[] bytes)
        => new("board", fileName, contentType, "https://example.com/image", bytes);

    private static Task<BrowserBridgeImportResult> Ingest(
        BrowserBridgeImport request, string staging, Func<BrowserBridgeImport, string, Task<BrowserBridgeImportResult>> import)
        => BrowserBridgeImageIngress.ValidateStageAndImportAsync(request, () => staging, import, CancellationToken.None);

    private static int StagedFiles(string staging) => Directory.Exists(staging) ? Directory.GetFiles(staging).Length : 0;

    private static byte[] EncodePng(string path)
    {
        DiagnosticSmokeRun.WriteFixturePng(path, 16, 16);
        return File.ReadAllBytes(path);
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
