/*
 * Cleans up a bridge directory tree in two passes. Under "library", it deletes aged staging
 * directories, then deletes job payload directories whose manifest sits in "failed" or "processed"
 * or that have outlived the orphan lifetime; a payload is kept while a manifest for it exists in
 * "queue". It then trims the JSON manifests in "failed" and "processed" by age, count and total
 * size. Each deletion first checks that the target is a direct child of an existing parent with no
 * reparse point on its path, and trees are emptied without following links. Most failures are
 * swallowed and show up as zero counts or false, while a negative policy limit throws.
 */
using System.IO;

namespace InRef.Services.Bridges;

/// <summary>
/// Totals reported by Prune. PreservedActiveJobs counts library payloads that were skipped because
/// a queue manifest with the same job id exists.
/// </summary>
internal sealed record BlenderBridgeQueuePruneResult(
    int DeletedPayloadDirectories,
    int DeletedStagingDirectories,
    int DeletedArchiveManifests,
    int PreservedActiveJobs);

internal static class BlenderBridgeQueueLifecycle
{
    /// <summary>
    /// Returns all zeros when the root is blank, cannot be resolved, does not exist, or has a
    /// reparse point anywhere on its path. Passing utcNow fixes the clock used for every age test
    /// in one run.
    /// </summary>
    internal static BlenderBridgeQueuePruneResult Prune(
        string bridgeRoot,
        DateTime? utcNow = null,
        BlenderBridgeQueueRetentionPolicy? policy = null)
    {
        if (string.IsNullOrWhiteSpace(bridgeRoot))
            return new BlenderBridgeQueuePruneResult(0, 0, 0, 0);

        policy ??= BlenderBridgeQueueRetentionPolicy.Default;
        // The policy is checked after the blank-root exit but before the path checks, so a
        // negative limit throws even when the root turns out to be missing.
        ValidatePolicy(policy);

        string safeRoot;
        try
        {
            safeRoot = Path.GetFullPath(bridgeRoot);
        }
        catch
        {
            return new BlenderBridgeQueuePruneResult(0, 0, 0, 0);
        }

        if (!Directory.Exists(safeRoot))
            return new BlenderBridgeQueuePruneResult(0, 0, 0, 0);

        // A reparse point is not a trusted owned parent. Never traverse or mutate
        // through it during cleanup maintenance.
        if (HasReparsePointInExistingPath(safeRoot))
            return new BlenderBridgeQueuePruneResult(0, 0, 0, 0);

        var now = utcNow ?? DateTime.UtcNow;
        var queueRoot = Path.Combine(safeRoot, "queue");
        var libraryRoot = Path.Combine(safeRoot, "library");
        var failedRoot = Path.Combine(safeRoot, "failed");
        var processedRoot = Path.Combine(safeRoot, "processed");

        var deletedPayloads = 0;
        var deletedStaging = 0;
        var preservedActive = 0;

        // A missing queue folder counts as trusted, because then no job can be active. A queue
        // folder that exists but fails the ownership check limits the library pass to staging
        // cleanup only.
        var queueIsTrusted = !Directory.Exists(queueRoot) || IsSafeOwnedDirectory(queueRoot, safeRoot);
        if (IsSafeOwnedDirectory(libraryRoot, safeRoot))
        {
            foreach (var candidate in EnumerateDirectoriesSafely(libraryRoot))
            {
                var jobId = Path.GetFileName(candidate);
                if (string.IsNullOrWhiteSpace(jobId))
                    continue;

                // Staging directories are matched by this marker anywhere in the name. They are
                // only aged out and are never tested as active or archived jobs.
                if (jobId.Contains(".staging-", StringComparison.Ordinal))
                {
                    if (IsOlderThan(candidate, now, policy.StagingLifetime) &&
                        TryDeleteOwnedDirectory(candidate, libraryRoot))
                    {
                        deletedStaging++;
                    }

                    continue;
                }

                if (!queueIsTrusted)
                    continue;
                if (IsActiveJob(queueRoot, jobId))
                {
                    // The queue document owns the lifetime of its payload,
                    // regardless of the wall-clock age.
                    preservedActive++;
                    continue;
                }

                // The active check runs first, so a job with manifests in both queue and processed
                // is kept. For example, payload "abc" with processed/abc.json is deleted whatever
                // its age. With no manifest at all, it goes only once its last-write time is older
                // than OrphanLifetime.
                if ((IsArchivedJob(failedRoot, jobId) ||
                     IsArchivedJob(processedRoot, jobId) ||
                     IsOlderThan(candidate, now, policy.OrphanLifetime)) &&
                    TryDeleteOwnedDirectory(candidate, libraryRoot))
                {
                    deletedPayloads++;
                }
            }
        }

        // Archive pruning runs even when the library folder is missing or fails the ownership
        // check.
        var deletedArchives = PruneArchives(
            safeRoot,
            now,
            policy,
            failedRoot,
            processedRoot);
        return new BlenderBridgeQueuePruneResult(
            deletedPayloads,
            deletedStaging,
            deletedArchives,
            preservedActive);
    }

    /// <summary>
    /// Success means the directory is gone afterwards. Any exception, including the containment
    /// IOException from the tree walk, becomes false, possibly after part of the tree was already
    /// removed.
    /// </summary>
    internal static bool TryDeleteOwnedDirectory(string path, string expectedParent)
    {
        try
        {
            var safeParent = Path.GetFullPath(expectedParent);
            var candidate = Path.GetFullPath(path);
            if (!IsDirectChild(candidate, safeParent) ||
                !Directory.Exists(safeParent) ||
                HasReparsePointInExistingPath(safeParent) ||
                !Directory.Exists(candidate))
            {
                return false;
            }

            // Delete only the owned leaf, removing links inside it without
            // following them.
            DeleteTreeWithoutFollowingReparsePoints(candidate, safeParent);
            return !Directory.Exists(candidate);
        }
        catch
        {
            return false;
        }
    }

    private sealed record ArchiveManifest(string Path, DateTime LastWriteUtc, long Length);

    // Archived manifests are pruned by age, count, and aggregate-size limits.
    private static int PruneArchives(
        string bridgeRoot,
        DateTime now,
        BlenderBridgeQueueRetentionPolicy policy,
        params string[] archiveRoots)
    {
        var archives = new List<ArchiveManifest>();
        foreach (var archiveRoot in archiveRoots)
        {
            if (!IsSafeOwnedDirectory(archiveRoot, bridgeRoot))
                continue;

            foreach (var path in EnumerateFilesSafely(archiveRoot, "*.json"))
            {
                try
                {
                    // A manifest that is itself a reparse point is recorded as zero bytes, so it
                    // never counts toward the byte limit.
                    var length = (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
                        ? 0L
                        : new FileInfo(path).Length;
                    archives.Add(new ArchiveManifest(path, File.GetLastWriteTimeUtc(path), Math.Max(0, length)));
                }
                catch { }
            }
        }

        var kept = 0;
        var keptBytes = 0L;
        var deleted = 0;
        // Newest first, with the path as a tie-break so the order is stable. The count and size
        // limits therefore keep the newest manifests.
        foreach (var archive in archives
                     .OrderByDescending(static item => item.LastWriteUtc)
                     .ThenBy(static item => item.Path, StringComparer.OrdinalIgnoreCase))
        {
            var tooOld = now - archive.LastWriteUtc > policy.ArchiveLifetime;
            // A maximum of zero deletes every manifest.
            var overCount = kept >= policy.MaximumArchiveManifests;
            // Written as a subtraction so that keptBytes plus Length cannot overflow. For example,
            // with a limit of 100 and 70 bytes kept, a 40-byte manifest is deleted (40 > 30), but
            // a later 20-byte one is still kept.
            var overSize = archive.Length > policy.MaximumArchiveBytes - keptBytes;
            if (tooOld || overCount || overSize)
            {
                // The manifest's own folder is passed as the parent, so the direct-child check
                // holds. A manifest that cannot be deleted is neither counted as deleted nor as
                // kept.
                if (TryDeleteOwnedFile(
                        archive.Path,
                        Path.GetDirectoryName(archive.Path)!))
                {
                    deleted++;
                }

                continue;
            }

            kept++;
            keptBytes += archive.Length;
        }

        return deleted;
    }

    private static bool TryDeleteOwnedFile(string path, string expectedParent)
    {
        try
        {
            var safeParent = Path.GetFullPath(expectedParent);
            var candidate = Path.GetFullPath(path);
            if (!IsDirectChild(candidate, safeParent) ||
                !Directory.Exists(safeParent) ||
                HasReparsePointInExistingPath(safeParent) ||
                !File.Exists(candidate))
            {
                return false;
            }

            File.Delete(candidate);
            return !File.Exists(candidate);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Recurses into subdirectories, always checking containment against the original owned root
    /// rather than the immediate parent.
    /// </summary>
    private static void DeleteTreeWithoutFollowingReparsePoints(string target, string containmentRoot)
    {
        if (!IsWithin(target, containmentRoot))
            throw new IOException("The Blender bridge cleanup target escaped its owned root.");

        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
        {
            // Defensive leaf handling; callers normally pass a regular directory.
            Directory.Delete(target, false);
            return;
        }

        foreach (var child in Directory.EnumerateFileSystemEntries(target, "*", SearchOption.TopDirectoryOnly))
        {
            // Re-checks every entry after resolution, so an entry that resolves outside the
            // directory being emptied aborts the walk.
            if (!IsDirectChild(Path.GetFullPath(child), target))
                throw new IOException("The Blender bridge cleanup found an unexpected descendant path.");

            var attributes = File.GetAttributes(child);
            // A link is removed as an entry on its own, with a non-recursive delete for directory
            // links, so whatever it points to is left untouched.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                if ((attributes & FileAttributes.Directory) != 0)
                    Directory.Delete(child, false);
                else
                    File.Delete(child);
                continue;
            }

            if ((attributes & FileAttributes.Directory) != 0)
            {
                DeleteTreeWithoutFollowingReparsePoints(child, containmentRoot);
                continue;
            }

            File.Delete(child);
        }

        // By now the directory should be empty. The non-recursive delete throws if new entries
        // appeared in the meantime.
        Directory.Delete(target, false);
    }

    /// <summary>
    /// Requires a direct child that exists and has no reparse point on itself or any ancestor.
    /// Resolution errors give false.
    /// </summary>
    private static bool IsSafeOwnedDirectory(string path, string expectedParent)
    {
        try
        {
            var safeParent = Path.GetFullPath(expectedParent);
            var candidate = Path.GetFullPath(path);
            return IsDirectChild(candidate, safeParent) &&
                   Directory.Exists(candidate) &&
                   !HasReparsePointInExistingPath(candidate);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks from the path up through every ancestor to the volume root. Levels that do not exist
    /// are skipped, so a path not created yet can still pass.
    /// </summary>
    private static bool HasReparsePointInExistingPath(string path)
    {
        for (var current = new DirectoryInfo(Path.GetFullPath(path));
             current is not null;
             current = current.Parent)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// With parent /a: "/a/b" gives "b" (true), "/a/b/c" gives "b/c" (false), "/a" gives "."
    /// (false), and "/x" gives "../x" (false).
    /// </summary>
    private static bool IsDirectChild(string candidate, string parent)
    {
        var relative = Path.GetRelativePath(parent, candidate);
        return !Path.IsPathRooted(relative) &&
               !string.Equals(relative, ".", StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !string.Equals(relative, "..", StringComparison.Ordinal) &&
               relative.IndexOf(Path.DirectorySeparatorChar) < 0 &&
               relative.IndexOf(Path.AltDirectorySeparatorChar) < 0;
    }

    /// <summary>
    /// Unlike IsDirectChild, this accepts the root itself (".") and descendants at any depth.
    /// </summary>
    private static bool IsWithin(string candidate, string root)
    {
        var relative = Path.GetRelativePath(root, candidate);
        return !Path.IsPathRooted(relative) &&
               !string.Equals(relative, "..", StringComparison.Ordinal) &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// If the timestamp cannot be read, the result is false, so the directory is not deleted.
    /// </summary>
    private static bool IsOlderThan(string path, DateTime now, TimeSpan lifetime)
    {
        try
        {
            return now - Directory.GetLastWriteTimeUtc(path) > lifetime;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The queue folder is re-verified on every call. The active manifest is named after the
    /// payload directory, so a job "abc" is active when queue/abc.json exists.
    /// </summary>
    private static bool IsActiveJob(string queueRoot, string jobId)
    {
        if (!IsSafeOwnedDirectory(queueRoot, Path.GetDirectoryName(queueRoot)!))
            return false;
        try
        {
            return File.Exists(Path.Combine(queueRoot, jobId + ".json"));
        }
        catch
        {
            return false;
        }
    }

    private static bool IsArchivedJob(string archiveRoot, string jobId)
    {
        if (!IsSafeOwnedDirectory(archiveRoot, Path.GetDirectoryName(archiveRoot)!))
            return false;
        try
        {
            return File.Exists(Path.Combine(archiveRoot, jobId + ".json"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// ToArray forces enumeration inside the try, so listing errors give an empty result and later
    /// deletions cannot disturb the loop.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectoriesSafely(string root)
    {
        try
        {
            return Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> EnumerateFilesSafely(string root, string pattern)
    {
        try
        {
            return Directory.EnumerateFiles(root, pattern, SearchOption.TopDirectoryOnly).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Zero is allowed. A zero lifetime makes anything with a past timestamp eligible, and a zero
    /// byte limit keeps only zero-length manifests.
    /// </summary>
    private static void ValidatePolicy(BlenderBridgeQueueRetentionPolicy policy)
    {
        if (policy.StagingLifetime < TimeSpan.Zero ||
            policy.OrphanLifetime < TimeSpan.Zero ||
            policy.ArchiveLifetime < TimeSpan.Zero ||
            policy.MaximumArchiveManifests < 0 ||
            policy.MaximumArchiveBytes < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(policy),
                "Blender bridge retention limits cannot be negative.");
        }
    }
}
