/*
 * Keeps, for each video item, the set of local file paths the user explicitly chose, and uses it
 * to decide which video target may be opened outside the app. TryGetTarget first looks for a
 * remote candidate that resolves to a web target, and only then looks at local candidates, each of
 * which must already be in the item's trusted set. TrustExplicitLocalFile must run before a local
 * path can ever be returned. The TryLaunch overloads resolve a target this way and pass it to
 * ExternalLaunchPolicy, allowing local files only when the target itself is a trusted local path.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Explicit user video trust registry. Remote URLs go through the shared external
/// launch policy; local paths must have been explicitly trusted for the item.
/// </summary>
internal static class VideoExternalLaunchService
{
    /// <summary>
    /// ConditionalWeakTable ties each trusted set to its item without keeping the item alive, so
    /// the set is dropped along with the item.
    /// </summary>
    private static readonly ConditionalWeakTable<ImageItemViewModel, TrustedLocalPaths> TrustedPathsByItem = new();

    /// <summary>
    /// HashSet is not thread-safe, so every read and write of Paths takes a lock on SyncRoot.
    /// </summary>
    private sealed class TrustedLocalPaths
    {
        public object SyncRoot { get; } = new();
        /// <summary>
        /// Case-insensitive ordinal matching, so "C:\A.mp4" and "c:\a.mp4" count as the same
        /// trusted path.
        /// </summary>
        public HashSet<string> Paths { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns silently when the item is not a video or the candidate does not resolve to a local
    /// file. It stores the resolved target.Value rather than the raw text, so IsExplicitlyTrusted,
    /// which resolves the same way, compares like with like.
    /// </summary>
    internal static void TrustExplicitLocalFile(ImageItemViewModel item, string? candidate)
    {
        if (item is null ||
            item.Kind != ImageItemViewModel.BoardObjectKind.Video ||
            !ExternalLaunchPolicy.TryResolve(candidate, ExternalLaunchPurpose.Video, allowLocalFile: true, out var target, out _) ||
            target.Kind != ExternalLaunchTargetKind.LocalFile)
        {
            return;
        }

        // GetValue creates the per-item set on first use; the static lambda captures nothing.
        var trusted = TrustedPathsByItem.GetValue(item, static _ => new TrustedLocalPaths());
        lock (trusted.SyncRoot)
        {
            trusted.Paths.Add(target.Value);
        }
    }

    internal static bool TryGetTarget(ImageItemViewModel? item, bool preferEmbed, out string target)
    {
        target = string.Empty;
        if (item is null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
        {
            return false;
        }

        ExternalLaunchTarget launchTarget;
        string error;
        // preferEmbed only swaps the first two remote candidates; the primary URL is always tried
        // last.
        var remoteCandidates = preferEmbed
            ? new[] { item.VideoEmbedUrl, item.VideoUrl, item.VideoPrimaryUrl }
            : new[] { item.VideoUrl, item.VideoEmbedUrl, item.VideoPrimaryUrl };
        foreach (var candidate in DistinctCandidates(remoteCandidates))
        {
            // allowLocalFile is false in this pass, so a local path here cannot win. Any web
            // target is chosen ahead of every local file.
            if (ExternalLaunchPolicy.TryResolve(
                    candidate,
                    ExternalLaunchPurpose.Video,
                    allowLocalFile: false,
                    out launchTarget,
                    out error) &&
                launchTarget.Kind == ExternalLaunchTargetKind.Web)
            {
                target = launchTarget.Value;
                return true;
            }
        }

        // The local pass orders candidates differently: the materialized packed path comes first
        // unless preferEmbed is set.
        var localCandidates = preferEmbed
            ? new[] { item.VideoUrl, item.PackedVideoMaterializedPath, item.VideoPrimaryUrl }
            : new[] { item.PackedVideoMaterializedPath, item.VideoUrl, item.VideoPrimaryUrl };
        foreach (var candidate in DistinctCandidates(localCandidates))
        {
            // Untrusted candidates are skipped before being resolved for launch.
            if (!IsExplicitlyTrusted(item, candidate))
            {
                continue;
            }

            if (ExternalLaunchPolicy.TryResolve(
                    candidate,
                    ExternalLaunchPurpose.Video,
                    allowLocalFile: true,
                    out launchTarget,
                    out error) &&
                launchTarget.Kind == ExternalLaunchTargetKind.LocalFile)
            {
                target = launchTarget.Value;
                return true;
            }
        }

        return false;
    }

    internal static bool TryLaunch(ImageItemViewModel item, bool preferEmbed, out string message)
    {
        if (!TryGetTarget(item, preferEmbed, out var target))
        {
            message = "No safe external video target is available.";
            return false;
        }

        // Local launching is allowed only when the chosen target is itself a trusted local path; a
        // web target is launched with local files disallowed.
        return ExternalLaunchPolicy.TryLaunch(
            target,
            ExternalLaunchPurpose.Video,
            IsExplicitlyTrusted(item, target),
            out message);
    }

    /// <summary>
    /// Same flow as the overload above, but the launcher delegate is handed to ExternalLaunchPolicy
    /// instead of its own launch.
    /// </summary>
    internal static bool TryLaunch(
        ImageItemViewModel item,
        bool preferEmbed,
        System.Func<string, bool> launcher,
        out string message)
    {
        if (!TryGetTarget(item, preferEmbed, out var target))
        {
            message = "No safe external video target is available.";
            return false;
        }

        var allowLocalFile = IsExplicitlyTrusted(item, target);
        return ExternalLaunchPolicy.TryLaunch(
            target,
            ExternalLaunchPurpose.Video,
            allowLocalFile,
            launcher,
            out message);
    }

    /// <summary>
    /// Returns false when no trusted set exists for the item, when the candidate fails to resolve,
    /// or when it resolves to something other than a local file. Otherwise it checks the resolved
    /// value against the set.
    /// </summary>
    private static bool IsExplicitlyTrusted(ImageItemViewModel item, string? candidate)
    {
        if (!TrustedPathsByItem.TryGetValue(item, out var trusted) ||
            !ExternalLaunchPolicy.TryResolve(
                candidate,
                ExternalLaunchPurpose.Video,
                allowLocalFile: true,
                out var target,
                out _) ||
            target.Kind != ExternalLaunchTargetKind.LocalFile)
        {
            return false;
        }

        lock (trusted.SyncRoot)
        {
            return trusted.Paths.Contains(target.Value);
        }
    }

    /// <summary>
    /// Lazily trims each candidate, drops null or blank entries, and skips case-insensitive repeats
    /// while keeping first-seen order. For example, ["  a.mp4", "A.MP4", null] yields only "a.mp4".
    /// </summary>
    private static IEnumerable<string> DistinctCandidates(IEnumerable<string?> candidates)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            var value = candidate?.Trim();
            if (!string.IsNullOrWhiteSpace(value) && seen.Add(value))
            {
                yield return value;
            }
        }
    }
}
