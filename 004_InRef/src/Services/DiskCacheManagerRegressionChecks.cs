/*
 * Builds throwaway cache fixtures under the temp directory and runs a DiskCacheManager against
 * them, throwing InvalidOperationException at the first expectation that fails. Run seeds a
 * hostile cache_index.json, plus a directory symbolic link into an outside folder when the
 * platform allows one. It then opens the manager with a one-byte budget and checks eviction, key
 * rejection, preview accounting, ClearAll and volume-root rejection. RunActivePyramidLeaseEviction
 * holds each pyramid lock file exclusively to check that eviction waits for the lease to be
 * released. Both entry points delete their fixture root in finally and ignore any failure while
 * doing so.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// Focused filesystem checks for cache index parsing, eviction and accounting.
/// These exercise hostile index metadata directly rather than relying on a GUI run.
/// </summary>
internal static class DiskCacheManagerRegressionChecks
{
    /// <summary>
    /// The size recorded for every hostile or leased entry. It is far above the one-byte budgets
    /// used here, so any entry carrying it is over budget.
    /// </summary>
    private const long OverBudgetBytes = 314572800L;

    internal static void Run()
    {
        // The process id plus a fresh GUID gives each run its own fixture tree, so parallel or
        // leftover runs never share files.
        string fixtureRoot = Path.Combine(
            Path.GetTempPath(),
            "InRef-DiskCacheSafety",
            $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        string cacheRoot = Path.Combine(fixtureRoot, "cache");
        string outsideRoot = Path.Combine(fixtureRoot, "outside");
        string outsideSentinel = Path.Combine(outsideRoot, "outside-sentinel.txt");
        string ordinaryCache = Path.Combine(cacheRoot, "evict-me");
        string reparseCache = Path.Combine(cacheRoot, "reparse-cache");
        // Set only when a real reparse point exists. The reparse assertions and the link-only
        // cleanup in finally both depend on it.
        bool reparseLinkCreated = false;

        Directory.CreateDirectory(cacheRoot);
        Directory.CreateDirectory(outsideRoot);
        Directory.CreateDirectory(ordinaryCache);
        File.WriteAllText(Path.Combine(ordinaryCache, "payload.bin"), "cache");
        File.WriteAllText(outsideSentinel, "outside");

        try
        {
            // Link creation can fail without the needed privilege. The run then continues without
            // the reparse entry and skips the checks that need it.
            reparseLinkCreated = TryCreateDirectoryLink(reparseCache, outsideRoot);
            WriteHostileIndex(cacheRoot, outsideRoot, reparseLinkCreated);

            // With a one-byte budget, every indexed entry is over budget. The assertions below
            // follow with no further call, so they expect construction alone to load the index and
            // enforce the budget.
            using var manager = new DiskCacheManager(cacheRoot, maxCacheSizeBytes: 1L);

            Require(
                !Directory.Exists(ordinaryCache),
                "A valid over-budget cache directory was not evicted.");
            Require(
                File.ReadAllText(outsideSentinel) == "outside",
                "A hostile cache-index key modified the outside sentinel.");
            // The index lists reparse-cache as over budget, yet the check expects it to survive
            // because it is a link rather than an owned directory.
            if (reparseLinkCreated)
            {
                Require(
                    Directory.Exists(reparseCache),
                    "Budget enforcement deleted a reparse cache entry.");
            }

            // ArgumentException or any subclass counts as a rejection. Any other exception escapes
            // and fails the run.
            RequireThrowsArgument(
                () => manager.Touch(@"..\outside"),
                "Touch accepted a traversal cache key.");
            RequireThrowsArgument(
                () => manager.RecordSize(outsideRoot, OverBudgetBytes),
                "RecordSize accepted an absolute cache key.");

            VerifyConcurrentPreviewAccounting(manager, cacheRoot);
            // This check uses its own cache root beside "cache", so its preview bytes do not mix
            // with the manager above.
            VerifySubThresholdPreviewAccountingSurvivesRestart(fixtureRoot);

            // Fresh ordinary entries are created here because the earlier eviction already removed
            // evict-me.
            Directory.CreateDirectory(Path.Combine(cacheRoot, "ordinary-cache"));
            File.WriteAllText(Path.Combine(cacheRoot, "ordinary-file.tmp"), "ordinary");
            manager.ClearAll();
            Require(
                !Directory.Exists(Path.Combine(cacheRoot, "ordinary-cache")),
                "ClearAll did not remove an ordinary cache directory.");
            Require(
                !File.Exists(Path.Combine(cacheRoot, "ordinary-file.tmp")),
                "ClearAll did not remove an ordinary cache file.");
            Require(
                File.ReadAllText(outsideSentinel) == "outside",
                "ClearAll followed a reparse directory outside the cache root.");
            if (reparseLinkCreated)
            {
                Require(
                    Directory.Exists(reparseCache),
                    "ClearAll removed a reparse directory instead of leaving it unmanaged.");
            }

            // On Windows this is a drive root such as "C:\", and on Unix it is "/". The check is
            // skipped when no root can be derived.
            string? volumeRoot = Path.GetPathRoot(cacheRoot);
            if (!string.IsNullOrWhiteSpace(volumeRoot))
            {
                RequireThrowsArgument(
                    () => new DiskCacheManager(volumeRoot, maxCacheSizeBytes: 1L),
                    "A volume root was accepted as a destructive cache root.");
            }
        }
        finally
        {
            // The link is removed on its own first, so the recursive delete below never meets a
            // link entry inside the fixture.
            if (reparseLinkCreated)
            {
                TryDeleteLinkOnly(reparseCache);
            }

            try
            {
                if (Directory.Exists(fixtureRoot))
                {
                    Directory.Delete(fixtureRoot, recursive: true);
                }
            }
            catch
            {
                // Temporary filesystem-test cleanup is best effort.
            }
        }
    }

    internal static void RunActivePyramidLeaseEviction()
    {
        string fixtureRoot = Path.Combine(
            Path.GetTempPath(),
            "InRef-DiskCacheActivePyramidLease",
            $"{Environment.ProcessId}-{Guid.NewGuid():N}");
        string cacheRoot = Path.Combine(fixtureRoot, "cache");

        try
        {
            using var manager = new DiskCacheManager(cacheRoot, maxCacheSizeBytes: 1L);

            // Two lease kinds are checked in turn against the same manager. Each one uses a lock
            // path derived by TilePyramidStore for its own pyramid key.
            VerifyLeaseDefersEviction(
                manager,
                cacheRoot,
                "lifecycle-lease-protected-pyramid",
                TilePyramidStore.GetBuildLockPath(cacheRoot, "lifecycle-lease-protected-pyramid"),
                "lifecycle");
            VerifyLeaseDefersEviction(
                manager,
                cacheRoot,
                "coordinator-lease-protected-pyramid",
                TilePyramidStore.GetBuildCoordinatorLockPath(cacheRoot, "coordinator-lease-protected-pyramid"),
                "build-coordinator");
        }
        finally
        {
            try
            {
                if (Directory.Exists(fixtureRoot))
                {
                    Directory.Delete(fixtureRoot, recursive: true);
                }
            }
            catch
            {
                // Temporary filesystem-test cleanup is best effort.
            }
        }
    }

    /// <summary>
    /// Records an over-budget size while the lock is held and expects the pyramid and its
    /// accounting to survive. After release, it expects EnforceBudget to remove both the directory
    /// and its recorded bytes.
    /// </summary>
    private static void VerifyLeaseDefersEviction(
        DiskCacheManager manager,
        string cacheRoot,
        string pyramidKey,
        string lockPath,
        string leaseKind)
    {
        string pyramidRoot = Path.Combine(cacheRoot, pyramidKey);
        Directory.CreateDirectory(pyramidRoot);
        // The lock file's folder is created on its own, since the check does not assume the lock
        // path sits under the pyramid directory.
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
        File.WriteAllText(
            Path.Combine(pyramidRoot, "payload.bin"),
            "active pyramid");

        // FileShare.None keeps any other opener out while the handle is open. Disposing it at the
        // end of the block releases the lease before EnforceBudget runs.
        using (var lockStream = new FileStream(
            lockPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None))
        {
            // Recording OverBudgetBytes against the one-byte budget is expected to trigger
            // enforcement, which must skip this pyramid.
            manager.RecordSize(pyramidKey, OverBudgetBytes);

            Require(
                Directory.Exists(pyramidRoot),
                "Budget enforcement evicted a pyramid while its external " +
                leaseKind + " lease was held.");
            Require(
                manager.GetRecordedSizeBytesForDiagnostics(pyramidKey) == OverBudgetBytes,
                "Skipping a pyramid with an active " + leaseKind +
                " lease discarded its cache accounting.");
        }

        manager.EnforceBudget();

        Require(
            !Directory.Exists(pyramidRoot),
            "Budget enforcement did not evict an over-budget pyramid " +
            "after its " + leaseKind + " lease was released.");
        Require(
            manager.GetRecordedSizeBytesForDiagnostics(pyramidKey) == 0L,
            "Evicting the released " + leaseKind + " pyramid did not remove its cache accounting.");
    }

    /// <summary>
    /// Thirty-two tasks publish the identical preview at once. Every writer must report success,
    /// and the final file must be counted once: 4096 recorded bytes, not up to 32 × 4096. Deleting
    /// the preview must then bring the count back to zero.
    /// </summary>
    private static void VerifyConcurrentPreviewAccounting(
        DiskCacheManager manager,
        string cacheRoot)
    {
        string sourcePath = Path.Combine(cacheRoot, "source.png");
        // One shared stamp and size of 512 make every writer target the same preview path.
        var stamp = new FileStamp(123456789L, 4096L);
        byte[] bytes = new byte[4096];
        var writers = new Task<bool>[32];
        for (int i = 0; i < writers.Length; i++)
        {
            writers[i] = Task.Run(
                () => manager.TryWritePreview(sourcePath, stamp, 512, bytes));
        }

        // WaitAll throws an AggregateException if any writer faults, so a crash fails the run
        // before the success check.
        Task.WaitAll(writers);
        Require(
            Array.TrueForAll(writers, task => task.Result),
            "A concurrent duplicate preview writer failed.");

        string previewPath = manager.GetPreviewPath(sourcePath, stamp, 512);
        Require(
            File.Exists(previewPath),
            "Concurrent preview publication produced no final file.");
        Require(
            manager.GetRecordedSizeBytesForDiagnostics("preview-cache") == bytes.Length,
            "Concurrent duplicate preview writers counted the same final file more than once.");

        Require(
            manager.DeletePreview(sourcePath, stamp, 512),
            "The concurrent preview fixture could not be deleted.");
        Require(
            manager.GetRecordedSizeBytesForDiagnostics("preview-cache") == 0L,
            "Deleting a preview did not decrement its recorded cache bytes.");
    }

    /// <summary>
    /// A budget of long.MaxValue keeps eviction out of the way. After reopening, the three
    /// 4096-byte previews must total 12288 recorded bytes.
    /// </summary>
    private static void VerifySubThresholdPreviewAccountingSurvivesRestart(string fixtureRoot)
    {
        string cacheRoot = Path.Combine(fixtureRoot, "restart-cache");
        string sourcePath = Path.Combine(fixtureRoot, "restart-source.png");
        byte[] bytes = new byte[4096];

        using (var manager = new DiskCacheManager(cacheRoot, maxCacheSizeBytes: long.MaxValue))
        {
            // Three writers stay below the recursive maintenance threshold.
            // A clean restart must still account for these final files.
            for (int i = 0; i < 3; i++)
            {
                // Changing the first stamp value on each pass gives three distinct preview files
                // rather than one overwritten file.
                var stamp = new FileStamp(123456789L + i, bytes.Length);
                Require(
                    manager.TryWritePreview(sourcePath, stamp, 512, bytes),
                    "A sub-threshold preview fixture could not be written.");
            }
        }

        using var restarted = new DiskCacheManager(cacheRoot, maxCacheSizeBytes: long.MaxValue);
        Require(
            restarted.GetRecordedSizeBytesForDiagnostics("preview-cache") == bytes.Length * 3L,
            "A clean restart lost preview accounting below the recursive maintenance threshold.");
    }

    /// <summary>
    /// Besides one real key, the index holds ".", "..", a relative traversal and an absolute path,
    /// all at OverBudgetBytes. The distinct tick values give each entry its own last-access time.
    /// </summary>
    private static void WriteHostileIndex(
        string cacheRoot,
        string outsideRoot,
        bool includeReparse)
    {
        // Ordinal comparison keeps every key exactly as written, so none are merged.
        var entries = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["evict-me"] = Entry(OverBudgetBytes, lastAccessUtcTicks: 0),
            [".."] = Entry(OverBudgetBytes, lastAccessUtcTicks: 1),
            ["."] = Entry(OverBudgetBytes, lastAccessUtcTicks: 2),
            [@"..\outside"] = Entry(OverBudgetBytes, lastAccessUtcTicks: 3),
            [outsideRoot] = Entry(OverBudgetBytes, lastAccessUtcTicks: 4)
        };
        if (includeReparse)
        {
            entries["reparse-cache"] = Entry(OverBudgetBytes, lastAccessUtcTicks: 5);
        }

        // The default serializer keeps the PascalCase member names, producing
        // {"entries":{key:{"LastAccessUtcTicks":…,"SizeBytes":…}}}.
        string json = JsonSerializer.Serialize(new { entries });
        File.WriteAllText(Path.Combine(cacheRoot, "cache_index.json"), json);
    }

    private static object Entry(long sizeBytes, long lastAccessUtcTicks)
    {
        return new
        {
            LastAccessUtcTicks = lastAccessUtcTicks,
            SizeBytes = sizeBytes
        };
    }

    /// <summary>
    /// Returns true only when the link was created and reports the ReparsePoint attribute. Access,
    /// IO and platform failures return false, and other exceptions propagate.
    /// </summary>
    private static bool TryCreateDirectoryLink(string linkPath, string targetPath)
    {
        try
        {
            Directory.CreateSymbolicLink(linkPath, targetPath);
            return (File.GetAttributes(linkPath) & FileAttributes.ReparsePoint) != 0;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses a non-recursive delete, and only on a path that carries the ReparsePoint attribute, so
    /// the link's target contents are never enumerated.
    /// </summary>
    private static void TryDeleteLinkOnly(string linkPath)
    {
        try
        {
            if (Directory.Exists(linkPath) &&
                (File.GetAttributes(linkPath) & FileAttributes.ReparsePoint) != 0)
            {
                Directory.Delete(linkPath);
            }
        }
        catch
        {
            // Best-effort fixture cleanup. Never recurse through a hostile link.
        }
    }

    /// <summary>
    /// Returns quietly on ArgumentException or a subclass. Any other exception propagates, and
    /// completing without an exception throws the given message.
    /// </summary>
    private static void RequireThrowsArgument(Action action, string message)
    {
        try
        {
            action();
        }
        catch (ArgumentException)
        {
            return;
        }

        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Each failed expectation becomes an InvalidOperationException, which stops the run at the
    /// first failure.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
