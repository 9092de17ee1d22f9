/*
 * Runs an end-to-end regression check of the package media cache and blob read handles against
 * real package files in a temporary directory. Run saves 24 one-asset packages, registers each
 * catalog and reads each asset back, then checks that the diagnostic counters grew by at least the
 * number of fixtures. It then runs three narrower checks on the first two fixtures: shared tabs, a
 * recovered board, and save and compact status. Last, it invalidates every package and requires
 * the counters to return exactly to the baselines captured at the start. The finally block
 * invalidates and deletes again, so fixtures are released even when a check throws.
 */
using System.IO;
using InRef.Models;
using InRef.Models.Assets;
using InRef.ViewModels;

namespace InRef.Services.Package;

internal static class PackageCacheLifecycleRegressionChecks
{
    internal static void Run()
    {
        // The "N" format GUID gives each run its own directory, so fixtures from earlier runs
        // never share paths.
        string root = Path.Combine(Path.GetTempPath(), "inref-package-cache-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);

        List<string> paths = [];
        // Baselines are taken before any fixture exists because these counters are static and may
        // already hold other entries; later checks compare against them rather than against zero.
        var baseline = InRefPackageMediaSource.CacheCountsForDiagnostics;
        int readBaseline = InRefBlobStore.ReadContextCountForDiagnostics;
        int handleBaseline = InRefBlobStore.OpenHandleCountForDiagnostics;

        try
        {
            for (int index = 0; index < 24; index++)
            {
                string path = Path.Combine(root, $"cache-{index:D2}.inref");
                // The last byte is the index, so each fixture's content differs; for example,
                // index 5 stores [1, 2, 3, 5].
                byte[] bytes = [1, 2, 3, (byte)index];

                InRefProjectFormat.Save(path, CreateDocument(index, bytes));
                var metadata = InRefPackageReader.ReadMetadata(path);
                // The first save to a new path must report Full with one checkpoint. Saving again
                // over the same path (see VerifyFreshAppendAndCompactedStatus) must report an
                // appended second checkpoint instead.
                Require(metadata.SaveKind == InRefPackageSaveKind.Full && metadata.CheckpointCount == 1, "A fresh package did not report one full checkpoint.");

                var catalog = InRefPackageReader.ReadCatalog(path);
                InRefPackageMediaSource.RegisterCatalog(path, catalog.Assets);

                // Reading through Create and TryReadBytes both checks the round-tripped content
                // and opens the read context and handle that the counter checks below expect.
                Require(
                    InRefPackageMediaSource.TryReadBytes(
                        InRefPackageMediaSource.Create(path, catalog.Assets[0]),
                        out byte[] readBytes,
                        out _) && readBytes.SequenceEqual(bytes),
                    "A package cache fixture could not be materialized.");

                paths.Add(path);
            }

            // These checks use "at least" and tolerate extra entries; an exact match with the
            // baseline is required only after invalidation.
            Require(
                InRefPackageMediaSource.CacheCountsForDiagnostics.Catalogs >= baseline.Catalogs + paths.Count,
                "Catalog cache fixtures were not registered.");
            Require(
                InRefBlobStore.ReadContextCountForDiagnostics >= readBaseline + paths.Count,
                "Blob read-context fixtures were not opened.");
            Require(
                InRefBlobStore.OpenHandleCountForDiagnostics >= handleBaseline + paths.Count,
                "Blob read handles were not opened for all unique package fixtures.");

            // The compaction check runs last because it rewrites paths[0] in place; the tab check
            // before it only reads that package's catalog.
            VerifySamePathTabLifetime(paths[0]);
            VerifyTrackedAutosaveLifetime(paths[1]);
            VerifyFreshAppendAndCompactedStatus(paths[0]);

            // Exercise the actual close/delete lifecycle and cache accounting.
            foreach (string path in paths)
            {
                // Each invalidation must drop the catalog, record set, read context and physical
                // handle for that path, as the exact baseline checks below require.
                InRefPackageMediaSource.InvalidatePackage(path);
            }

            var afterInvalidation = InRefPackageMediaSource.CacheCountsForDiagnostics;
            Require(
                afterInvalidation.Catalogs == baseline.Catalogs &&
                    afterInvalidation.RecordSets == baseline.RecordSets,
                $"Package cache counts did not return to baseline ({baseline} -> {afterInvalidation}).");
            Require(
                InRefBlobStore.ReadContextCountForDiagnostics == readBaseline,
                "Package read handles did not return to baseline after invalidation.");
            Require(
                InRefBlobStore.OpenHandleCountForDiagnostics == handleBaseline,
                "Physical package handles did not return to baseline after invalidation.");

            // If a package file were still held open, the recursive delete could throw or leave
            // files behind; the Require then confirms the directory is gone.
            Directory.Delete(root, recursive: true);
            Require(!Directory.Exists(root), "Package cache fixtures remained locked after invalidation.");
        }
        finally
        {
            // Cleanup repeats after success as well as failure. The empty catch swallows any
            // delete error, including the directory already being gone after a successful run.
            foreach (string path in paths)
            {
                InRefPackageMediaSource.InvalidatePackage(path);
            }

            try
            {
                Directory.Delete(root, recursive: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Two boards reach one package through different spellings of its path. Resources must stay
    /// held while either tab remains, and closing the last tab must report exactly the normalized
    /// full path, compared case-insensitively.
    /// </summary>
    private static void VerifySamePathTabLifetime(string packagePath)
    {
        var first = new BoardViewModel { FilePath = packagePath };
        // The "." segment makes the path string differ while Path.GetFullPath resolves both
        // spellings to the same file.
        string dotted = Path.Combine(Path.GetDirectoryName(packagePath)!, ".", Path.GetFileName(packagePath));
        var second = new BoardViewModel { FilePath = dotted };

        var tabs = new List<BoardTabViewModel>
        {
            new(first, "first"),
            new(second, "second"),
        };

        var catalog = InRefPackageReader.ReadCatalog(packagePath);
        InRefPackageResourceLifecycle.RegisterCatalog(first, packagePath, catalog.Assets);
        InRefPackageResourceLifecycle.RegisterCatalog(second, dotted, catalog.Assets);

        Require(
            InRefPackageResourceLifecycle.GetUnreferencedPaths(first, tabs).Count == 0,
            "Closing one of two tabs for the same package released shared resources.");

        // The first tab is removed from the list to model it being closed before the second tab
        // asks for unreferenced paths.
        tabs.RemoveAt(0);
        IReadOnlyList<string> closed = InRefPackageResourceLifecycle.GetUnreferencedPaths(second, tabs);
        Require(
            closed.Count == 1 && string.Equals(closed[0], Path.GetFullPath(packagePath), StringComparison.OrdinalIgnoreCase),
            "Closing the final same-package tab did not release its normalized package path.");
    }

    /// <summary>
    /// The board's FilePath names a file that is never created, while its catalog is registered
    /// from the real package. Cleanup must report the registered package path, not the board's
    /// FilePath.
    /// </summary>
    private static void VerifyTrackedAutosaveLifetime(string packagePath)
    {
        string indexPath = Path.Combine(Path.GetDirectoryName(packagePath)!, "recovered-base.inref");
        var board = new BoardViewModel { FilePath = indexPath };
        var recoveredTab = new BoardTabViewModel(board, "recovered");

        var catalog = InRefPackageReader.ReadCatalog(packagePath);
        InRefPackageResourceLifecycle.RegisterCatalog(board, packagePath, catalog.Assets);

        Require(
            InRefPackageResourceLifecycle.GetUnreferencedPaths(board, [recoveredTab])
                .Contains(Path.GetFullPath(packagePath), StringComparer.OrdinalIgnoreCase),
            "A recovered board did not retain its actual autosave package source for cleanup.");
    }

    /// <summary>
    /// Saving over an existing package must append a second checkpoint. CompactPackage must then
    /// rewrite it as a single Compact checkpoint that the policy does not flag. Re-registering and
    /// reading must then return [9, 8, 7, 6], not the fixture's original [1, 2, 3, 0].
    /// </summary>
    private static void VerifyFreshAppendAndCompactedStatus(string packagePath)
    {
        byte[] compactedBytes = [9, 8, 7, 6];
        InRefProjectFormat.Save(packagePath, CreateDocument(0, compactedBytes));

        var appended = InRefPackageReader.ReadMetadata(packagePath);
        Require(appended.SaveKind == InRefPackageSaveKind.AppendCheckpoint && appended.CheckpointCount == 2, "A normal save over a package did not report an appended second checkpoint.");

        InRefProjectFormat.CompactPackage(packagePath);

        var compacted = InRefPackageReader.ReadMetadata(packagePath);
        Require(compacted.SaveKind == InRefPackageSaveKind.Compact && compacted.CheckpointCount == 1, "A compacted package did not report one compact checkpoint.");
        Require(!InRefPackageMaintenancePolicy.ShouldRecommendCompaction(compacted, validatorRecommendsMaintenance: false), "A freshly compacted package still recommended compaction.");

        // Exercise the same cache invalidation/registration path that follows
        // an in-place package mutation, not only its status metadata.
        var catalog = InRefPackageReader.ReadCatalog(packagePath);
        InRefPackageMediaSource.RegisterCatalog(packagePath, catalog.Assets);
        Require(
            InRefPackageMediaSource.TryReadBytes(
                InRefPackageMediaSource.Create(packagePath, catalog.Assets[0]),
                out byte[] bytes,
                out _) && bytes.SequenceEqual(compactedBytes),
            "Package media remained stale after append and in-place compaction.");
    }

    /// <summary>
    /// Builds a document with one image-kind packed asset whose id pads the index to two digits,
    /// for example "asset-07". Its bytes are passed through TransientEncodedBytes.
    /// </summary>
    private static BoardDocument CreateDocument(int index, byte[] bytes)
    {
        return new BoardDocument
        {
            PackedAssets =
            [
                new PackedAssetRecord
                {
                    PackedAssetId = $"asset-{index:D2}",
                    Kind = PackedAssetKind.Image,
                    OriginalName = "fixture.bin",
                    Extension = ".bin",
                    MimeType = "application/octet-stream",
                    TransientEncodedBytes = bytes,
                },
            ],
        };
    }

    /// <summary>
    /// The first failed condition throws InvalidOperationException with the message, which stops
    /// Run.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
