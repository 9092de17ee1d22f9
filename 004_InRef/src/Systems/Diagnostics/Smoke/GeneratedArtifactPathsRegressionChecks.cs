/*
 * Checks that GeneratedArtifactPaths.Diagnostics resolves output under artifacts/diagnostics in
 * the current directory and rejects parent-directory, rooted and empty segments with
 * ArgumentException.
 */
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>Confines diagnostic reports to the generated artifact directory.</summary>
internal static class GeneratedArtifactPathsRegressionChecks
{
    public static void Run()
    {
        string expected = Path.GetFullPath(Path.Combine(
            Environment.CurrentDirectory, "artifacts", "diagnostics", "path-policy",
            "report.json"));
        // Compared case-insensitively, since Windows paths ignore case.
        if (!string.Equals(GeneratedArtifactPaths.Diagnostics("path-policy", "report.json"),
            expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Diagnostic output did not resolve under artifacts/diagnostics.");
        }
        RequireRejected(["..", "outside"]);
        // Falls back to a drive root if GetPathRoot returns null.
        RequireRejected([Path.GetPathRoot(Environment.CurrentDirectory) ?? "C:\\", "outside"]);
        RequireRejected([string.Empty]);
    }

    /// <summary>
    /// Passes only on ArgumentException; other exception types propagate, and an accepted path
    /// fails the check.
    /// </summary>
    private static void RequireRejected(string[] segments)
    {
        try
        {
            GeneratedArtifactPaths.Diagnostics(segments);
        }
        catch (ArgumentException)
        {
            return;
        }
        throw new InvalidOperationException("An unsafe diagnostic output path was accepted.");
    }
}
