/*
 * Runs RecentFileStore.NormalizeCandidates on three fixed inputs and adds one message to the
 * caller's failure collection for each expectation that does not hold, so every check runs even
 * after an earlier one fails. Paths are built with Path.GetFullPath under a relative folder, and
 * the existence callback is a stub, so no file has to exist on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

internal static class RecentFileStoreRegressionChecks
{
    public static void Run(ICollection<string> failures)
    {
        string firstPath = Path.GetFullPath(
            Path.Combine("recent-store-smoke", "First.inref"));
        string secondPath = Path.GetFullPath(
            Path.Combine("recent-store-smoke", "Second.inref"));
        // The upper-cased, space-padded copy of the first path and the NUL-only string are
        // expected to drop out, leaving two entries: the first path, then the second.
        var normalised = RecentFileStore.NormalizeCandidates(
            [
                firstPath,
                "  " + firstPath.ToUpperInvariant() + "  ",
                "\0",
                secondPath
            ],
            pruneMissing: false,
            pathExists: _ => true);
        Require(normalised.Count == 2,
            "Recent files must discard invalid and case-insensitive duplicate paths.",
            failures);
        Require(string.Equals(normalised[0], firstPath,
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(normalised[1], secondPath,
                    StringComparison.OrdinalIgnoreCase),
            "Recent files must preserve first-seen ordering.",
            failures);

        // Twenty-five distinct names, Board-00 through Board-24, give five more than the expected
        // cap of 20.
        var overflow = new List<string>();
        for (int index = 0; index < 25; index++)
        {
            overflow.Add(Path.GetFullPath(
                Path.Combine("recent-store-smoke", $"Board-{index:00}.inref")));
        }
        Require(RecentFileStore.NormalizeCandidates(
                        overflow, pruneMissing: false,
                        _ => true).Count == 20,
            "Recent files must retain the 20-entry cap.",
            failures);

        // With pruning on, the stub reports only the second path as existing, so it should be the
        // only entry left.
        var pruned = RecentFileStore.NormalizeCandidates(
            [firstPath, secondPath],
            pruneMissing: true,
            pathExists: candidate => string.Equals(
                candidate, secondPath, StringComparison.OrdinalIgnoreCase));
        Require(pruned.Count == 1 &&
                string.Equals(pruned[0], secondPath,
                    StringComparison.OrdinalIgnoreCase),
            "Recent-file pruning must remove paths rejected by the existence check.",
            failures);
    }

    /// <summary>
    /// Records the message instead of throwing, so the remaining checks in Run still execute.
    /// </summary>
    private static void Require(bool condition, string message,
        ICollection<string> failures)
    {
        if (!condition)
        {
            failures.Add(message);
        }
    }
}
