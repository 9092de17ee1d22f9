/*
 * Caches large source images on disk as tile pyramids: each level is a downscaled copy cut into
 * PNG tiles and stored as one data file of back-to-back payloads plus a fixed-layout binary index.
 * EnsurePyramidAsync plans the levels, builds the coarsest one and then publishes a JSON manifest;
 * EnsureLevelAsync adds finer levels on demand, and LoadTileAsync reads a single tile back through
 * a cached parsed index. Concurrency across processes relies on two lock files per pyramid: a
 * build-coordinator lock that serializes generation, and a lifecycle lock held shared by readers
 * and exclusively only for the final renames. Every build writes nonce-named temporary files,
 * validates them, and renames them into place, so readers see either the old complete level or the
 * new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using InRef.Services.Package;

namespace InRef.Services;

/// <summary>
/// One instance is bound to a single cache root; the parsed-index cache is per instance, while the
/// file locks also coordinate with other instances and processes.
/// </summary>
public sealed class TilePyramidStore
{
    /// <summary>
    /// Mixed into every pyramid id and checked in manifests, so changing it sends all callers to
    /// fresh directories instead of reading older layouts.
    /// </summary>
    internal const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Lock files live in this subdirectory of the root, outside the pyramid directories
    /// themselves.
    /// </summary>
    internal const string BuildLockDirectoryName = ".pyramid-locks";
    private readonly string _root;
    private readonly DiskCacheManager _diskCache;
    /// <summary>
    /// Parsed indexes keyed by "pyramidId|downscale", each stored with the file length and write
    /// time it was parsed from.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedLevelIndex> _levelIndexCache = new();
    /// <summary>
    /// Appended to the pyramid id for the coordinator lock file, keeping it apart from the
    /// "&lt;id&gt;.lock" lifecycle lock.
    /// </summary>
    private const string BuildCoordinatorSuffix = ".build.lock";
    /// <summary>
    /// Written as the first int of every index file; ValidateLevelFiles rejects any index whose
    /// first int differs.
    /// </summary>
    private const int IndexMagic = 0x49525831;
    /// <summary>
    /// Header: magic, tile size, downscale, width, height, tiles across, tiles down, so 28 bytes.
    /// </summary>
    private const int IndexHeaderBytes = sizeof(int) * 7;
    /// <summary>
    /// Entry: tx, ty, length, width, height as ints plus a long offset, so 28 bytes; a 3x2 tile
    /// level has a 28 + 6*28 = 196-byte index.
    /// </summary>
    private const int IndexEntryBytes = (sizeof(int) * 5) + sizeof(long);
    /// <summary>
    /// Upper bound on the coarsest level's longest side; see NormalizeBootstrapDetail.
    /// </summary>
    private const int MaximumBootstrapDetail = 1024;
    /// <summary>
    /// Poll interval used by all three lock loops while another holder keeps the lock file open.
    /// </summary>
    private const int BuildLockRetryMilliseconds = 75;

    /// <summary>
    /// Length and LastWriteTicks let GetOrLoadLevelIndex detect that the index file was replaced
    /// since it was parsed.
    /// </summary>
    private sealed record CachedLevelIndex(long Length, long LastWriteTicks,
        TileLevelIndex Index);

    public TilePyramidStore(string rootDir, DiskCacheManager diskCache)
    {
        _root = rootDir;
        _diskCache = diskCache;
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Builds the content address from the schema version, the upper-cased source path, its write
    /// time and size, the tile size, the normalized bootstrap detail and the maximum detail clamped
    /// to at least 1, then SHA-1 hashes it into 40 lowercase hex characters. Changing any of these
    /// inputs yields a different directory; paths differing only in case map to the same id,
    /// matching the case-insensitive path check in TryReadCompatibleManifest.
    /// </summary>
    public static string ComputePyramidId(string sourcePath, long lastWriteTicks, long fileSize,
        int tileSize = 256, int prebuildMaxDetail = 4096, int maximumDetail = 8192)
    {
        using var sha1 = SHA1.Create();
        int detail = NormalizeBootstrapDetail(tileSize, prebuildMaxDetail);
        var bytes = Encoding.UTF8.GetBytes(
            $"v{CurrentSchemaVersion}|{sourcePath.ToUpperInvariant()}|{lastWriteTicks}|" +
            $"{fileSize}|{tileSize}|{detail}|{Math.Max(1, maximumDetail)}");
        return Convert.ToHexString(sha1.ComputeHash(bytes)).ToLowerInvariant();
    }

    /// <summary>Returns the content-addressed directory for a pyramid without creating it.</summary>
    public string GetPyramidDir(string pyramidId) => Path.Combine(_root, pyramidId);

    public string GetManifestPath(string pyramidId)
        => Path.Combine(GetPyramidDir(pyramidId), "manifest.json");

    public string GetLevelDataPath(string pyramidId, int downscale)
        => Path.Combine(GetPyramidDir(pyramidId), $"D{downscale}.bin");

    public string GetLevelIndexPath(string pyramidId, int downscale)
        => Path.Combine(GetPyramidDir(pyramidId), $"D{downscale}.idx");

    internal static string GetBuildLockPath(string rootDirectory, string pyramidId)
        => Path.Combine(rootDirectory, BuildLockDirectoryName, pyramidId + ".lock");

    internal static string GetBuildCoordinatorLockPath(string rootDirectory, string pyramidId)
        => Path.Combine(rootDirectory, BuildLockDirectoryName, pyramidId + BuildCoordinatorSuffix);

    /// <summary>
    /// Double-checked build: a fast check under the shared lifecycle lock, then the coordinator
    /// lock, a second check, and only if still missing a full decode plan, bootstrap level and
    /// manifest write. Only Levels[0], the coarsest level, is built here; finer levels come later
    /// through EnsureLevelAsync.
    /// </summary>
    public async Task<TilePyramidManifest> EnsurePyramidAsync(string sourcePath, long lastWriteTicks, long fileSize,
        int tileSize, int prebuildMaxDetail, int maximumDetail, CancellationToken token,
        IProgress<double>? progress = null)
    {
        string pyramidId = ComputePyramidId(sourcePath, lastWriteTicks, fileSize, tileSize,
            prebuildMaxDetail, maximumDetail);
        string dir = GetPyramidDir(pyramidId);
        Directory.CreateDirectory(dir);
        token.ThrowIfCancellationRequested();

        // Fails before any locking if the source file was modified or removed since the caller
        // read its write time and size.
        ValidateSourceIdentity(sourcePath, lastWriteTicks, fileSize);

        using (FileStream readLock = await AcquireReadLockAsync(pyramidId, token).ConfigureAwait(false))
        {
            // A manifest alone is not enough: the bootstrap level files must also pass validation
            // against the expected tile size, otherwise the pyramid is rebuilt.
            if (TryReadCompatibleManifest(pyramidId, sourcePath, lastWriteTicks, fileSize,
                    tileSize, prebuildMaxDetail, maximumDetail, out var existing)
                && IsLevelAvailable(pyramidId, existing!.Levels[0], tileSize))
            {
                _diskCache.Touch(pyramidId);
                return existing; // bootstrap level is already published
            }
        }

        // Do all of the expensive source decode and tile encoding before taking
        // the lifecycle lock. The lock is held only for cheap/atomic publication.
        TilePyramidManifest? manifest = null;
        // Holding the coordinator lock means at most one builder per pyramid, across processes,
        // reaches the decode below; later callers wait here and then normally take the recheck
        // path.
        using (FileStream buildLockStream = await AcquireBuildCoordinatorLockAsync(pyramidId,
            token).ConfigureAwait(false))
        {
            Directory.CreateDirectory(dir);
            token.ThrowIfCancellationRequested();
            ValidateSourceIdentity(sourcePath, lastWriteTicks, fileSize);
            // Rechecks after winning the coordinator lock, because the previous holder may have
            // just published this same pyramid.
            using (FileStream recheckLock = await AcquireReadLockAsync(pyramidId, token).ConfigureAwait(false))
            {
                if (TryReadCompatibleManifest(pyramidId, sourcePath, lastWriteTicks, fileSize,
                        tileSize, prebuildMaxDetail, maximumDetail,
                        out var existingAfterBuildLock)
                    && IsLevelAvailable(pyramidId, existingAfterBuildLock!.Levels[0], tileSize))
                {
                    manifest = existingAfterBuildLock;
                }
            }

            if (manifest is null)
            {
                // Only the pixel size is read here; the actual decode for the bootstrap level
                // happens inside EnsureLevelUnderLockAsync.
                var (originalWidth, originalHeight) = WicDecode.ReadPixelSize(sourcePath);
                // For example a 10000x6000 source with tile size 256, prebuild 4096 and maximum
                // 8192 plans downscales 16, 8, 4 and 2.
                var levels = PlanLevels(originalWidth, originalHeight, tileSize,
                    prebuildMaxDetail, maximumDetail);
                if (levels.Count == 0)
                    throw new InvalidDataException("The image did not produce a usable tile-pyramid level plan.");

                manifest = new TilePyramidManifest
                {
                    SchemaVersion = CurrentSchemaVersion,
                    SourcePath = sourcePath,
                    SourceLastWriteTicks = lastWriteTicks,
                    FileSize = fileSize,
                    OriginalWidth = originalWidth,
                    OriginalHeight = originalHeight,
                    TileSize = tileSize,
                    BootstrapMaxDetail = NormalizeBootstrapDetail(tileSize, prebuildMaxDetail),
                    MaximumDetail = Math.Max(1, maximumDetail),
                    Levels = new List<TilePyramidManifest.Level>(levels)
                };

                // Build the coarse bootstrap level outside the shared manifest lock. No
                // temporary artifact can satisfy the cache cleanly until the lifecycle
                // lock publishes the manifest atomically after this returns.
                await EnsureLevelUnderLockAsync(pyramidId, sourcePath, lastWriteTicks, fileSize,
                    tileSize, manifest.Levels[0], token).ConfigureAwait(false);
                // Checks the source once more so that a manifest is never written for a level
                // built from a file that changed mid-build.
                ValidateSourceIdentity(sourcePath, lastWriteTicks, fileSize);
                // The manifest is written only after the bootstrap level is published, so a
                // compatible manifest found later refers to a level that was already on disk when
                // it was written.
                await WriteManifestAtomicallyAsync(pyramidId, manifest, token).ConfigureAwait(false);
            }
        }

        progress?.Report(1d);
        // The directory size is recomputed and recorded only on this path; the early return above
        // just touches the entry.
        long size = _diskCache.ComputeDirSizeBytes(dir);
        _diskCache.RecordSize(pyramidId, size);
        return manifest;
    }

    /// <summary>Builds one missing image pyramid level without copying tiles between levels.</summary>
    public async Task EnsureLevelAsync(string pyramidId, string sourcePath, long lastWriteTicks,
        long fileSize, int tileSize, int downscale, int originalW, int originalH,
        CancellationToken token)
    {
        ValidateSourceIdentity(sourcePath, lastWriteTicks, fileSize);
        // Level geometry is derived from the caller's original dimensions rather than read from
        // the manifest.
        var level = BuildLevelInfo(originalW, originalH, tileSize, downscale);
        using (FileStream readLock = await AcquireReadLockAsync(pyramidId, token).ConfigureAwait(false))
        {
            // This overload passes no tile size, so the stored tile size must only be positive;
            // the build path below validates against tileSize.
            if (IsLevelAvailable(pyramidId, level))
            {
                _diskCache.Touch(pyramidId);
                return;
            }
        }

        Directory.CreateDirectory(GetPyramidDir(pyramidId));
        // Same coordinator lock as EnsurePyramidAsync, so on-demand level builds and bootstrap
        // builds for one pyramid never overlap.
        using (FileStream exclusiveLock = await AcquireBuildCoordinatorLockAsync(pyramidId, token).ConfigureAwait(false))
        {
            Directory.CreateDirectory(GetPyramidDir(pyramidId));
            ValidateSourceIdentity(sourcePath, lastWriteTicks, fileSize);
            await EnsureLevelUnderLockAsync(pyramidId, sourcePath, lastWriteTicks, fileSize,
                tileSize, level, token).ConfigureAwait(false);
        }
        _diskCache.Touch(pyramidId);
        string levelDir = GetPyramidDir(pyramidId);
        // Refreshes the recorded size after a level is added, since each level adds its own data
        // and index files.
        _diskCache.RecordSize(pyramidId, _diskCache.ComputeDirSizeBytes(levelDir));
    }

    /// <summary>
    /// Chooses the coarsest power-of-two downscale whose longest side fits the normalized bootstrap
    /// detail, then walks toward downscale 1, halving each step. The first candidate is always
    /// kept; finer ones are kept only if their longest side is within maxDetail and they have at
    /// most 64 Mi (67,108,864) pixels.
    /// </summary>
    internal static IReadOnlyList<TilePyramidManifest.Level> PlanLevels(int originalWidth, int originalHeight,
        int tileSize, int prebuildMaxDetail, int maximumDetail)
    {
        if (originalWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(originalWidth));
        if (originalHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(originalHeight));
        if (tileSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(tileSize));

        int prebuildMax = NormalizeBootstrapDetail(tileSize, prebuildMaxDetail);
        // maxDetail is never below the bootstrap size, so a small maximumDetail cannot reject
        // levels the bootstrap limit allows.
        int maxDetail = Math.Max(prebuildMax, maximumDetail);
        int longestSide = Math.Max(originalWidth, originalHeight);
        int bootstrapDownscale = 1;
        // Stops doubling once the downscale passes 2^29, which keeps the shift from overflowing
        // int.
        while (longestSide / bootstrapDownscale > prebuildMax &&
               bootstrapDownscale <= (1 << 29))
        {
            bootstrapDownscale <<= 1;
        }

        var levels = new List<TilePyramidManifest.Level>();
        for (int downscale = bootstrapDownscale; downscale >= 1; downscale >>= 1)
        {
            var candidate = BuildLevelInfo(originalWidth, originalHeight, tileSize, downscale);
            long decodePixels = (long)candidate.Width * candidate.Height;
            // Finer candidates are always larger, so once one is rejected the rest are rejected
            // too, but the loop still runs to downscale 1.
            if (levels.Count == 0 ||
                Math.Max(candidate.Width, candidate.Height) <= maxDetail &&
                decodePixels <= 64L * 1024 * 1024)
            {
                levels.Add(candidate);
            }

            // Explicit exit at 1, since halving 1 gives 0, which would otherwise end the loop only
            // through the >= 1 test.
            if (downscale == 1) break;
        }

        return levels;
    }

    public bool IsLevelAvailable(string pyramidId, TilePyramidManifest.Level level)
        => IsLevelAvailable(pyramidId, level, expectedTileSize: null);

    /// <summary>
    /// On failed validation the cached parsed index for that level is dropped, so a later
    /// GetOrLoadLevelIndex cannot serve entries for files that no longer match.
    /// </summary>
    public bool IsLevelAvailable(string pyramidId, TilePyramidManifest.Level level,
        int? expectedTileSize)
    {
        string dataPath = GetLevelDataPath(pyramidId, level.Downscale);
        string indexPath = GetLevelIndexPath(pyramidId, level.Downscale);
        bool valid = ValidateLevelFiles(dataPath, indexPath, level, expectedTileSize);
        if (!valid)
            InvalidateLevelIndex(pyramidId, level.Downscale);
        return valid;
    }

    /// <summary>
    /// Convenience overload that derives the level geometry itself and checks the stored tile size
    /// too.
    /// </summary>
    public bool IsLevelAvailable(string pyramidId, int downscale, int originalWidth,
        int originalHeight, int tileSize)
        => IsLevelAvailable(pyramidId,
            BuildLevelInfo(originalWidth, originalHeight, tileSize, downscale), tileSize);

    /// <summary>
    /// Callers hold the coordinator lock. Decoding and encoding run under the shared lifecycle lock
    /// into nonce-named temporary files; only the delete-and-rename step takes the exclusive
    /// lifecycle lock, so tile readers are blocked just for that step.
    /// </summary>
    private async Task EnsureLevelUnderLockAsync(string pyramidId, string sourcePath,
        long lastWriteTicks, long fileSize, int tileSize, TilePyramidManifest.Level expected,
        CancellationToken token)
    {
        string dataPath = GetLevelDataPath(pyramidId, expected.Downscale);
        string idxPath = GetLevelIndexPath(pyramidId, expected.Downscale);
        // The per-call nonce keeps temporary names unique, and CreateNew below throws instead of
        // writing into an existing file.
        string nonce = Guid.NewGuid().ToString("N");
        string temporaryDataPath = dataPath + "." + nonce + ".tmp";
        string temporaryIndexPath = idxPath + "." + nonce + ".tmp";

        try
        {
            // Keep any currently-cached tile readers on the old, fully-published
            // level until the new level is ready. Heavy work holds only a shared
            // lifecycle lock; the exclusive rename occurs after it is released.
            using (FileStream readLock = await AcquireReadLockAsync(pyramidId, token).ConfigureAwait(false))
            {
                // Returns early if valid files are already in place; the finally block then finds
                // no temporaries to delete.
                if (ValidateLevelFiles(dataPath, idxPath, expected, tileSize))
                    return; // another process published an identical validated level

                // Clears leftovers such as "D4.<nonce>.tmp" from an earlier interrupted build of
                // this level.
                DeleteStaleTemporaryLevelFiles(pyramidId, expected.Downscale);

                ValidateSourceIdentity(sourcePath, lastWriteTicks, fileSize);
                // Decodes straight to the level width; the dimension check below requires the
                // decoder's height to equal the rounded height BuildLevelInfo computed.
                var decoded = await WicDecode.DecodeToWidthAsync(sourcePath, expected.Width, token)
                    .ConfigureAwait(false);
                if (WicDecode.IsFailurePlaceholder(decoded) ||
                    decoded.PixelWidth != expected.Width || decoded.PixelHeight != expected.Height)
                {
                    throw new InvalidDataException($"Decoded tile level D{expected.Downscale} was " +
                        $"{decoded.PixelWidth}x{decoded.PixelHeight}; expected " +
                        $"{expected.Width}x{expected.Height} after EXIF orientation.");
                }

                using (FileStream dataOut = new FileStream(temporaryDataPath, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                using (FileStream indexOut = new FileStream(temporaryIndexPath, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                using (var writer = new BinaryWriter(indexOut, Encoding.UTF8, leaveOpen: true))
                {
                    // Header order must match the reads in ValidateLevelFiles and the fixed
                    // IndexHeaderBytes size.
                    writer.Write(IndexMagic);
                    writer.Write(tileSize);
                    writer.Write(expected.Downscale);
                    writer.Write(expected.Width);
                    writer.Write(expected.Height);
                    writer.Write(expected.TilesX);
                    writer.Write(expected.TilesY);

                    // Tiles are emitted row-major, so entry i is tile (i % TilesX, i / TilesX),
                    // which ValidateLevelFiles enforces.
                    for (int ty = 0; ty < expected.TilesY; ty++)
                    {
                        token.ThrowIfCancellationRequested();
                        for (int tx = 0; tx < expected.TilesX; tx++)
                        {
                            token.ThrowIfCancellationRequested();
                            int x = tx * tileSize;
                            int y = ty * tileSize;
                            // Edge tiles are clipped: a 600-pixel-wide level with 256-pixel tiles
                            // yields widths 256, 256 and 88.
                            int width = Math.Min(tileSize, expected.Width - x);
                            int height = Math.Min(tileSize, expected.Height - y);

                            // Freezing makes the crop immutable before it is handed to the PNG
                            // encoder.
                            var crop = new CroppedBitmap(decoded, new Int32Rect(x, y, width, height));
                            crop.Freeze();
                            byte[] png = WicDecode.EncodePng(crop);
                            if (png.Length == 0)
                                throw new InvalidDataException("A tile encoded to an empty PNG payload.");

                            // Offsets come from the data stream position, so payloads sit back to
                            // back starting at 0 with no gaps.
                            long offset = dataOut.Position;
                            dataOut.Write(png, 0, png.Length);
                            writer.Write(tx);
                            writer.Write(ty);
                            writer.Write(offset);
                            writer.Write(png.Length);
                            writer.Write(width);
                            writer.Write(height);
                        }
                    }

                    // The BinaryWriter flush pushes buffered entries into indexOut before both
                    // files are flushed to disk, ahead of validation and rename.
                    writer.Flush();
                    indexOut.Flush(flushToDisk: true);
                    dataOut.Flush(flushToDisk: true);
                }

                // Validates the temporary pair with the same rules used for published levels
                // before anything visible is replaced.
                if (!ValidateLevelFiles(temporaryDataPath, temporaryIndexPath, expected, tileSize))
                    throw new InvalidDataException($"Tile level D{expected.Downscale} failed validation before publication.");
            }

            // Acquired after the shared lock above is released; this handle is exclusive, so it
            // waits for tile readers to let go of the lifecycle lock.
            using var lifecycleLock = await AcquireExclusiveLifecycleLockAsync(pyramidId, token)
                .ConfigureAwait(false);
            // Final source check under the exclusive lock; if the source changed, the temporaries
            // are deleted in finally and the old level stays published.
            ValidateSourceIdentity(sourcePath, lastWriteTicks, fileSize);
            Directory.CreateDirectory(GetPyramidDir(pyramidId));
            TryDelete(dataPath);
            TryDelete(idxPath);
            // Data is moved before the index; both moves happen under the exclusive lifecycle
            // lock, so readers taking the shared lock never see one file replaced without the
            // other.
            File.Move(temporaryDataPath, dataPath, overwrite: true);
            File.Move(temporaryIndexPath, idxPath, overwrite: true);
            // Drops the parsed index cached for the previous files of this level.
            InvalidateLevelIndex(pyramidId, expected.Downscale);
            if (!ValidateLevelFiles(dataPath, idxPath, expected, tileSize))
                throw new InvalidDataException($"Tile level D{expected.Downscale} failed validation after publication.");
        }
        finally
        {
            // On success the renames have already moved the temporary files away.
            TryDelete(temporaryDataPath);
            TryDelete(temporaryIndexPath);
        }
    }

    /// <summary>
    /// Serves a parsed index from the cache when the file's length and write time still match,
    /// otherwise parses it again. After parsing, the file is stat'ed a second time and the result
    /// is cached only if nothing changed during the load; after three changed attempts it gives up
    /// with an IOException.
    /// </summary>
    public TileLevelIndex GetOrLoadLevelIndex(string pyramidId, int downscale)
    {
        // Key format must match InvalidateLevelIndex and the "pyramidId|" prefix used by
        // InvalidatePyramid.
        string key = $"{pyramidId}|{downscale}";
        string idxPath = GetLevelIndexPath(pyramidId, downscale);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var info = new FileInfo(idxPath);
            // A missing index throws rather than returning empty, so callers can tell an unbuilt
            // level from an empty result.
            if (!info.Exists)
                throw new FileNotFoundException("The tile index is not available.", idxPath);

            if (_levelIndexCache.TryGetValue(key, out var cached) &&
                cached.Length == info.Length &&
                cached.LastWriteTicks == info.LastWriteTimeUtc.Ticks)
            {
                return cached.Index;
            }

            var loaded = TileLevelIndex.Load(idxPath);
            // Compared against the stat taken before loading, not the cached entry, to catch a
            // replacement that happened while parsing.
            var loadedInfo = new FileInfo(idxPath);
            if (loadedInfo.Exists && loadedInfo.Length == info.Length &&
                loadedInfo.LastWriteTimeUtc.Ticks == info.LastWriteTimeUtc.Ticks)
            {
                _levelIndexCache[key] = new CachedLevelIndex(
                    loadedInfo.Length, loadedInfo.LastWriteTimeUtc.Ticks, loaded);
                return loaded;
            }
        }

        throw new IOException("The tile index changed repeatedly while it was being loaded.");
    }

    /// <summary>
    /// Drops every cached level index for one pyramid; ConcurrentDictionary.Keys returns a
    /// snapshot, so removing inside the loop does not disturb the enumeration.
    /// </summary>
    public void InvalidatePyramid(string pyramidId)
    {
        string prefix = pyramidId + "|";
        foreach (var key in _levelIndexCache.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                _levelIndexCache.TryRemove(key, out _);
        }
    }

    private void InvalidateLevelIndex(string pyramidId, int downscale)
        => _levelIndexCache.TryRemove($"{pyramidId}|{downscale}", out _);

    /// <summary>
    /// Reads one tile's PNG bytes while holding the shared lifecycle lock, so publication renames
    /// cannot swap the files mid-read; decoding runs after the lock is released.
    /// </summary>
    public async Task<BitmapSource?> LoadTileAsync(string pyramidId, int downscale, int tx, int ty, CancellationToken token)
    {
        byte[] bytes;
        using (await AcquireReadLockAsync(pyramidId, token).ConfigureAwait(false))
        {
            // Returns null when the index has no entry for (tx, ty).
            if (!GetOrLoadLevelIndex(pyramidId, downscale).TryGet(tx, ty, out var entry))
                return null;

            string dataPath = GetLevelDataPath(pyramidId, downscale);
            if (!File.Exists(dataPath))
                return null;

            bytes = new byte[entry.Length];
            using var fs = new FileStream(dataPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            fs.Position = entry.Offset;
            int read = 0;
            // ReadAsync may return fewer bytes than requested, so reading loops until the whole
            // payload is in.
            while (read < bytes.Length)
            {
                token.ThrowIfCancellationRequested();
                int n = await fs.ReadAsync(bytes, read, bytes.Length - read, token).ConfigureAwait(false);
                // A zero-byte read before the payload is complete means the data file is shorter
                // than the index claims; this returns null.
                if (n <= 0)
                    return null;
                read += n;
            }
        }

        token.ThrowIfCancellationRequested();
        return await WicDecode.DecodeFromBytesAsync(bytes, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Clamps the requested bootstrap detail between min(tileSize, 1024) and 1024: with tile size
    /// 256, 4096 becomes 1024 and 100 becomes 256.
    /// </summary>
    internal static int NormalizeBootstrapDetail(int tileSize, int prebuildMaxDetail)
        => Math.Clamp(prebuildMaxDetail, Math.Min(tileSize, MaximumBootstrapDetail),
            MaximumBootstrapDetail);

    /// <summary>
    /// Compares the live file's UTC write ticks and length with the values the build started from;
    /// a mismatch or a missing file throws, which aborts publication.
    /// </summary>
    private static void ValidateSourceIdentity(string sourcePath, long lastWriteTicks, long fileSize)
    {
        // Package-backed images have no on-disk FileInfo to compare.
        if (InRefPackageMediaSource.IsPackageMediaSource(sourcePath)) return;

        var info = new FileInfo(sourcePath);
        if (!info.Exists)
            throw new FileNotFoundException("The tile-pyramid source is no longer available.", sourcePath);

        if (info.LastWriteTimeUtc.Ticks != lastWriteTicks || info.Length != fileSize)
            throw new IOException("The tile-pyramid source changed while its cache level was being built. " +
                "The stale level was not published.");
    }

    /// <summary>
    /// Width is floor(ow / downscale), and height keeps the aspect ratio from that width, both at
    /// least 1. For example 1000x333 at downscale 4 gives 250x83 (333 * 0.25 = 83.25 rounded), and
    /// with 256-pixel tiles that is 1 tile each way.
    /// </summary>
    private static TilePyramidManifest.Level BuildLevelInfo(int ow, int oh, int tileSize, int downscale)
    {
        int w = Math.Max(1, ow / downscale);
        int h = Math.Max(1, (int)Math.Round(oh * ((double)w / ow)));
        return new TilePyramidManifest.Level
        {
            Downscale = downscale, Width = w, Height = h,
            TilesX = (int)Math.Ceiling((double)w / tileSize),
            TilesY = (int)Math.Ceiling((double)h / tileSize)
        };
    }

    /// <summary>
    /// Accepts an on-disk manifest only if every input baked into the pyramid id matches and at
    /// least one level is listed. I/O, permission and JSON errors count as "not compatible", so an
    /// unreadable or corrupt manifest leads to a rebuild instead of an exception.
    /// </summary>
    private bool TryReadCompatibleManifest(string pyramidId, string sourcePath, long lastWriteTicks,
        long fileSize, int tileSize, int prebuildMaxDetail, int maximumDetail,
        out TilePyramidManifest? manifest)
    {
        manifest = null;
        try
        {
            string manifestPath = GetManifestPath(pyramidId);
            if (!File.Exists(manifestPath)) return false;
            var existing = JsonSerializer.Deserialize<TilePyramidManifest>(File.ReadAllText(manifestPath));
            bool compatible = existing is not null &&
                existing.SchemaVersion == CurrentSchemaVersion &&
                string.Equals(existing.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase) &&
                existing.SourceLastWriteTicks == lastWriteTicks &&
                existing.FileSize == fileSize &&
                existing.TileSize == tileSize &&
                existing.BootstrapMaxDetail == NormalizeBootstrapDetail(tileSize, prebuildMaxDetail) &&
                existing.MaximumDetail == Math.Max(1, maximumDetail) &&
                existing.Levels is { Count: > 0 };
            if (!compatible) return false;
            manifest = existing!;
            return true;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        return false;
    }

    /// <summary>
    /// Exclusive ReadWrite handle on "&lt;id&gt;.build.lock"; the open fails with an IOException
    /// while another holder has it open, and the loop retries every 75 ms until the token is
    /// cancelled.
    /// </summary>
    private async Task<FileStream> AcquireBuildCoordinatorLockAsync(string pyramidId,
        CancellationToken token)
    {
        // One sidecar lock serializes pyramid generation before any heavy
        // decode/tile encoding. It is intentionally distinct from the short,
        // lifecycle locks below so validated renderer readers do not block.
        string directory = GetPyramidDir(pyramidId);
        string lockPath = GetBuildCoordinatorLockPath(_root, pyramidId);
        string lockDirectory = Path.GetDirectoryName(lockPath)!;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Recreates the pyramid and lock directories on each attempt in case they were removed
            // between retries.
            Directory.CreateDirectory(directory);
            Directory.CreateDirectory(lockDirectory);
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                await Task.Delay(BuildLockRetryMilliseconds, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Shared handle on the lifecycle lock file: any number of readers can hold it together, but it
    /// cannot be opened while an exclusive holder has the file.
    /// </summary>
    private async Task<FileStream> AcquireReadLockAsync(string pyramidId, CancellationToken token)
    {
        string lockPath = GetBuildLockPath(_root, pyramidId);
        string lockDirectory = Path.GetDirectoryName(lockPath)!;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(lockDirectory);
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.Read, FileShare.Read);
            }
            catch (IOException)
            {
                await Task.Delay(BuildLockRetryMilliseconds, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Same file as AcquireReadLockAsync but with FileShare.None, so it waits until all shared
    /// readers release and blocks new ones while held.
    /// </summary>
    private async Task<FileStream> AcquireExclusiveLifecycleLockAsync(string pyramidId,
        CancellationToken token)
    {
        string lockPath = GetBuildLockPath(_root, pyramidId);
        string lockDirectory = Path.GetDirectoryName(lockPath)!;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(lockDirectory);
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                await Task.Delay(BuildLockRetryMilliseconds, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Serializes the manifest to a nonce-named temporary file, flushes it to disk and renames it
    /// over manifest.json under the exclusive lifecycle lock, so readers see either the old
    /// manifest or the complete new one.
    /// </summary>
    private async Task WriteManifestAtomicallyAsync(string pyramidId, TilePyramidManifest manifest,
        CancellationToken token)
    {
        string path = GetManifestPath(pyramidId);
        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using var lifecycleLock = await AcquireExclusiveLifecycleLockAsync(pyramidId, token)
                .ConfigureAwait(false);
            Directory.CreateDirectory(GetPyramidDir(pyramidId));
            string json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(tempPath, json, token).ConfigureAwait(false);
            // Reopened only to force the written text to disk before the rename.
            using (var stream = new FileStream(tempPath, FileMode.Open, FileAccess.Write, FileShare.None))
                stream.Flush(flushToDisk: true);
            File.Move(tempPath, path, overwrite: true);
        }
        finally { TryDelete(tempPath); }
    }

    /// <summary>
    /// Checks a data/index pair against the expected level: index size, magic, header fields, then
    /// every entry in row-major order with its exact tile size, contiguous offsets starting at 0,
    /// and a payload inside the data file. Any read or arithmetic failure, including
    /// EndOfStreamException, which is an IOException, returns false rather than throwing.
    /// </summary>
    private static bool ValidateLevelFiles(string dataPath, string indexPath,
        TilePyramidManifest.Level expected, int? expectedTileSize)
    {
        try
        {
            if (!File.Exists(dataPath) || !File.Exists(indexPath))
                return false;

            long dataLength = new FileInfo(dataPath).Length;
            // checked turns an overflowing tile count into an OverflowException, which the catch
            // maps to false.
            int entryCount = checked(expected.TilesX * expected.TilesY);
            long indexLength = checked(IndexHeaderBytes + ((long)entryCount * IndexEntryBytes));

            using var index = new FileStream(indexPath, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            // An exact length match means the loop below can read every entry without hitting end
            // of file.
            if (index.Length != indexLength) return false;
            using var reader = new BinaryReader(index, Encoding.UTF8, leaveOpen: true);
            if (reader.ReadInt32() != IndexMagic) return false;
            int tileSize = reader.ReadInt32();
            // A null expectedTileSize only requires a positive stored tile size.
            if (tileSize <= 0 || (expectedTileSize.HasValue && tileSize != expectedTileSize.Value))
                return false;
            if (reader.ReadInt32() != expected.Downscale ||
                reader.ReadInt32() != expected.Width ||
                reader.ReadInt32() != expected.Height ||
                reader.ReadInt32() != expected.TilesX ||
                reader.ReadInt32() != expected.TilesY)
            {
                return false;
            }

            long nextOffset = 0;
            for (int index0 = 0; index0 < entryCount; index0++)
            {
                int tx = reader.ReadInt32();
                int ty = reader.ReadInt32();
                long offset = reader.ReadInt64();
                int length = reader.ReadInt32();
                int actualWidth = reader.ReadInt32();
                int actualHeight = reader.ReadInt32();
                int column = index0 % expected.TilesX;
                int row = index0 / expected.TilesX;
                // Expected clip size for this position, for example 88 for the last column of a
                // 600-wide level with 256-pixel tiles.
                int expectedWidth = Math.Min(tileSize, expected.Width - (column * tileSize));
                int expectedHeight = Math.Min(tileSize, expected.Height - (row * tileSize));
                // Tiles are written strictly in order, with no padding between
                // PNG payloads. Therefore an entry overlapping another entry
                // or leaving a gap is corruption, not merely a suboptimal layout.
                if (tx != column || ty != row ||
                    offset != nextOffset || length <= 0 ||
                    actualWidth != expectedWidth || actualHeight != expectedHeight ||
                    offset > dataLength - length)
                {
                    return false;
                }
                // The next entry must start exactly where this one ends.
                nextOffset = checked(offset + length);
            }

            // The payloads must cover the whole data file, with no trailing bytes.
            return nextOffset == dataLength && index.Position == index.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            OverflowException or ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// The pattern "D&lt;n&gt;.*.tmp" matches both data and index temporaries of this level from
    /// any earlier build.
    /// </summary>
    private void DeleteStaleTemporaryLevelFiles(string pyramidId, int downscale)
    {
        string dir = GetPyramidDir(pyramidId);
        if (!Directory.Exists(dir)) return;
        foreach (string tempPath in Directory.EnumerateFiles(dir,
                     $"D{downscale}.*.tmp", SearchOption.TopDirectoryOnly))
        {
            TryDelete(tempPath);
        }
    }

    /// <summary>
    /// Best-effort delete: a missing file and any delete error are both ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
