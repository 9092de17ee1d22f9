/*
 * Resolves a path under artifacts/diagnostics in the current working directory from
 * caller-supplied relative segments. It throws ArgumentException if the result would land outside
 * that folder, and it only computes the path without creating anything on disk.
 */
using System;
using System.IO;

namespace InRef.Services;

internal static class GeneratedArtifactPaths
{
    private const string ArtifactsDirectoryName = "artifacts";
    private const string DiagnosticsDirectoryName = "diagnostics";

    public static string Diagnostics(params string[] relativeSegments)
    {
        ArgumentNullException.ThrowIfNull(relativeSegments);

        var root = Path.GetFullPath(Path.Combine(
            Environment.CurrentDirectory,
            ArtifactsDirectoryName,
            DiagnosticsDirectoryName));
        var candidate = root;
        foreach (var segment in relativeSegments)
        {
            // A rooted segment that is not fully qualified, such as "\x" on Windows, passes this
            // check. Path.Combine then restarts at that segment, and the containment check below
            // rejects the result.
            if (string.IsNullOrWhiteSpace(segment) || Path.IsPathFullyQualified(segment))
            {
                throw new ArgumentException(
                    "Diagnostic output path segments must be non-empty and relative.",
                    nameof(relativeSegments));
            }

            candidate = Path.Combine(candidate, segment);
        }

        candidate = Path.GetFullPath(candidate);
        // The trailing separator keeps a sibling such as "diagnostics2" from matching by prefix.
        // For example, the segments ("..", "x") normalize to artifacts/x and throw. With no
        // segments, the root itself is returned.
        var rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase) &&
            !candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Diagnostic output must remain inside artifacts/diagnostics.",
                nameof(relativeSegments));
        }

        return candidate;
    }
}
