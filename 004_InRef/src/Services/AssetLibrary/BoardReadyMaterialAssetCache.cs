/*
 * Caches the two inputs needed to place a material-ball asset on a board: a generated sphere OBJ
 * shared by all callers, and PNG thumbnail previews keyed by full path, file length and last-write
 * time. GetAsync fingerprints the path on a pool thread, gets or starts a preview load through an
 * LRU dictionary guarded by PreviewGate, awaits the shared sphere task and combines both results
 * into one template. QueuePrewarm runs the same steps in the background and only logs failures.
 * Faulted or canceled tasks are removed from their cache, so a later call retries. Before each
 * reuse, the sphere file on disk is checked against recorded metadata and a hash, and it is
 * rewritten when it differs.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace InRef.Services.AssetLibrary;

internal static class BoardReadyMaterialAssetCache
{
    /// <summary>
    /// Besides the path, holds the portable payload, a hash of that payload, and the hash, length
    /// and write ticks of the published file. EnsureSphereSource updates the length and ticks under
    /// SphereFileGate after it verifies or rewrites the file.
    /// </summary>
    private sealed class SphereTemplate
    {
        public SphereTemplate(
            string sourcePath,
            byte[] sourceBytes,
            string contentHash,
            string sourceFileHash,
            long sourceFileLength,
            long sourceLastWriteTicks)
        {
            SourcePath = sourcePath;
            SourceBytes = sourceBytes;
            ContentHash = contentHash;
            SourceFileHash = sourceFileHash;
            SourceFileLength = sourceFileLength;
            SourceLastWriteTicks = sourceLastWriteTicks;
        }

        internal string SourcePath { get; }
        internal byte[] SourceBytes { get; }
        internal string ContentHash { get; }
        internal string SourceFileHash { get; }
        internal long SourceFileLength { get; set; }
        internal long SourceLastWriteTicks { get; set; }
    }

    /// <summary>
    /// One LRU slot. Node is this key's position in PreviewOrder. MemoryBytes stays zero while the
    /// load runs, and ObservePreviewAsync sets it once the preview completes.
    /// </summary>
    private sealed class PreviewCacheEntry
    {
        public PreviewCacheEntry(
            string key,
            Task<PreviewTemplate> task,
            LinkedListNode<string> node)
        {
            Key = key;
            Task = task;
            Node = node;
        }

        internal string Key { get; }
        internal Task<PreviewTemplate> Task { get; }
        internal LinkedListNode<string> Node { get; }
        internal long MemoryBytes { get; set; }
    }

    private sealed record PreviewTemplate(
        string Path,
        byte[] Bytes,
        string ContentHash,
        int PixelWidth,
        int PixelHeight,
        BitmapSource Bitmap,
        long MemoryBytes);

    /// <summary>
    /// The count cap and the 64 MiB byte cap apply together, and exceeding either one triggers
    /// eviction in TrimPreviewCache.
    /// </summary>
    private const int MaximumCachedPreviews = 64;
    private const long MaximumPreviewBytes = 16L * 1024 * 1024;
    private const long MaximumCachedPreviewBytes = 64L * 1024 * 1024;
    private const int MaximumPreviewDimension = 4096;
    private const string SphereFileName = "inref-material-ball-sphere-v1.obj";
    /// <summary>
    /// SphereGate guards _sphereTask, SphereFileGate serializes checks and rewrites of the sphere
    /// file, and PreviewGate guards Previews, PreviewOrder and _cachedPreviewBytes.
    /// </summary>
    private static readonly object SphereGate = new();
    private static readonly object SphereFileGate = new();
    private static readonly object PreviewGate = new();
    /// <summary>
    /// Maps a fingerprint key to its entry. PreviewOrder holds the same keys from least to most
    /// recently used, so both must change together under PreviewGate.
    /// </summary>
    private static readonly Dictionary<string, PreviewCacheEntry> Previews =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly LinkedList<string> PreviewOrder = new();
    private static Task<SphereTemplate>? _sphereTask;
    /// <summary>
    /// Sum of MemoryBytes over the entries in Previews; entries still loading add nothing.
    /// </summary>
    private static long _cachedPreviewBytes;
    /// <summary>
    /// These three counters are updated with Interlocked and read only by GetDiagnostics.
    /// </summary>
    private static int _sphereBuilds;
    private static int _previewLoads;
    private static int _cacheHits;

    /// <summary>
    /// Fire-and-forget: the task is discarded because PrewarmAsync catches and logs every exception
    /// itself.
    /// </summary>
    internal static void QueuePrewarm(string? previewPath)
    {
        if (string.IsNullOrWhiteSpace(previewPath))
        {
            return;
        }

        _ = Task.Run(() => PrewarmAsync(previewPath));
    }

    internal static async Task<BoardReadyMaterialAssetTemplate> GetAsync(
        string? previewPath,
        CancellationToken cancellationToken = default)
    {
        (bool created, string normalized, string cacheKey) = await Task.Run(
            () => (TryCreatePreviewFingerprint(previewPath, out string fullPath, out string key),
                fullPath,
                key),
            cancellationToken).ConfigureAwait(false);
        // A missing, empty, unreadable or malformed path all return false and end up as this
        // exception.
        if (!created)
        {
            throw new FileNotFoundException(
                "The published material-ball thumbnail is unavailable.",
                previewPath);
        }

        // cacheHit is also true when the cached load is still running; this caller then joins that
        // in-flight task.
        Task<PreviewTemplate> previewTask = GetPreviewTask(cacheKey, normalized, out bool cacheHit);
        if (cacheHit)
        {
            Interlocked.Increment(ref _cacheHits);
        }

        try
        {
            // The preview task was already started, so the sphere build and the preview load run
            // concurrently while the sphere is awaited.
            SphereTemplate sphere = await GetSphereAsync(cancellationToken).ConfigureAwait(false);
            // WaitAsync cancels only this caller's wait, and the shared load keeps running for
            // other callers.
            PreviewTemplate preview = await previewTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new BoardReadyMaterialAssetTemplate(
                sphere.SourcePath,
                sphere.SourceBytes,
                sphere.ContentHash,
                preview.Path,
                preview.Bytes,
                preview.ContentHash,
                preview.PixelWidth,
                preview.PixelHeight,
                preview.Bitmap);
        }
        catch
        {
            // The entry is dropped only when the preview task itself failed. A canceled wait or a
            // sphere failure leaves a healthy preview cached, and RemovePreview's identity check
            // spares any newer entry for the same key.
            if (previewTask.IsFaulted || previewTask.IsCanceled)
            {
                RemovePreview(cacheKey, previewTask);
            }

            throw;
        }
    }

    internal static BoardReadyMaterialAssetCacheDiagnostics GetDiagnostics()
    {
        // The lock gives a consistent count and byte total; the counters change outside the lock,
        // so they are read with Volatile.
        lock (PreviewGate)
        {
            return new BoardReadyMaterialAssetCacheDiagnostics(
                Volatile.Read(ref _sphereBuilds),
                Volatile.Read(ref _previewLoads),
                Volatile.Read(ref _cacheHits),
                Previews.Count,
                _cachedPreviewBytes);
        }
    }

    private static async Task PrewarmAsync(string previewPath)
    {
        try
        {
            // Already on a pool thread, so the fingerprint runs synchronously here.
            if (!TryCreatePreviewFingerprint(previewPath, out string normalized, out string cacheKey))
            {
                return;
            }

            Task<PreviewTemplate> previewTask = GetPreviewTask(cacheKey, normalized, out _);
            // No token is passed, so a prewarm always waits for both loads to finish or fail.
            await Task.WhenAll(GetSphereAsync(CancellationToken.None), previewTask)
                .ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // User-initiated import performs the authoritative validation and
            // surfaces failures.
            AppLog.Warn("MaterialAsset", "Could not prewarm a material-ball board asset.", error);
        }
    }

    private static Task<PreviewTemplate> GetPreviewTask(
        string cacheKey,
        string normalized,
        out bool cacheHit)
    {
        // Lookup and insert happen under one lock, so concurrent requests for the same key share a
        // single load.
        lock (PreviewGate)
        {
            if (Previews.TryGetValue(cacheKey, out PreviewCacheEntry? cached))
            {
                cacheHit = true;
                TouchPreview(cached);
                return cached.Task;
            }

            cacheHit = false;
            // A new key goes to the tail as the most recently used.
            LinkedListNode<string> node = PreviewOrder.AddLast(cacheKey);
            // The load is only scheduled while the lock is held and runs on the pool.
            Task<PreviewTemplate> task = Task.Run(() => LoadPreview(normalized));
            var entry = new PreviewCacheEntry(cacheKey, task, node);
            Previews.Add(cacheKey, entry);
            // Not awaited: the observer records the real memory size on success and removes the
            // entry on failure.
            _ = ObservePreviewAsync(entry);
            // The new entry is protected from eviction even though its size still counts as zero.
            TrimPreviewCache(entry);
            return task;
        }
    }

    /// <summary>
    /// Completes the bookkeeping for an entry after its load ends, independently of any caller
    /// awaiting the same task.
    /// </summary>
    private static async Task ObservePreviewAsync(PreviewCacheEntry entry)
    {
        try
        {
            PreviewTemplate preview = await entry.Task.ConfigureAwait(false);
            lock (PreviewGate)
            {
                if (!Previews.TryGetValue(entry.Key, out PreviewCacheEntry? current) ||
                    !ReferenceEquals(current, entry))
                {
                    // The cache was cleared or another thread won a duplicate
                    // race. Do not resurrect a removed external-file template.
                    return;
                }

                // Subtracting the old value before adding the new one keeps the total exact even
                // if this entry was already counted.
                _cachedPreviewBytes -= entry.MemoryBytes;
                entry.MemoryBytes = preview.MemoryBytes;
                _cachedPreviewBytes += entry.MemoryBytes;
                TouchPreview(entry);
                // Trimming again once the real size is known. Example: a 4096x4096 thumbnail with
                // 10 MiB encoded counts 10 MiB + 64 MiB = 74 MiB. That is over the cap on its own,
                // so every other entry is evicted but this one stays.
                TrimPreviewCache(entry);
            }
        }
        catch
        {
            // Any load failure removes the entry so the next request reloads the file instead of
            // rethrowing a cached fault.
            RemovePreview(entry.Key, entry.Task);
        }
    }

    /// <summary>
    /// The caller must hold PreviewGate. Re-adding the same node keeps entry.Node valid while
    /// moving it to the most-recent end.
    /// </summary>
    private static void TouchPreview(PreviewCacheEntry entry)
    {
        PreviewOrder.Remove(entry.Node);
        PreviewOrder.AddLast(entry.Node);
    }

    /// <summary>
    /// Evicts from the head until both caps hold. Count &gt; 1 keeps at least one entry, and
    /// attempts (count + 1) ends the loop even though the retained node rotates. Example: with 65
    /// entries and the retained node at the head, the first pass rotates it to the tail, the second
    /// evicts the next oldest, and at 64 the loop stops.
    /// </summary>
    private static void TrimPreviewCache(PreviewCacheEntry retained)
    {
        int attempts = PreviewOrder.Count + 1;
        while ((Previews.Count > MaximumCachedPreviews ||
                _cachedPreviewBytes > MaximumCachedPreviewBytes) &&
               PreviewOrder.Count > 1 &&
               attempts-- > 0)
        {
            LinkedListNode<string> oldest = PreviewOrder.First!;

            if (ReferenceEquals(oldest, retained.Node))
            {
                PreviewOrder.Remove(oldest);
                PreviewOrder.AddLast(oldest);
                continue;
            }

            // Eviction only forgets the entry, and callers already holding its task still receive
            // the result.
            if (Previews.Remove(oldest.Value, out PreviewCacheEntry? evicted))
            {
                _cachedPreviewBytes -= evicted.MemoryBytes;
            }

            PreviewOrder.Remove(oldest);
        }
    }

    /// <summary>
    /// Removes the entry only if it still holds this exact task, so a failed old load never deletes
    /// a newer replacement.
    /// </summary>
    private static void RemovePreview(string cacheKey, Task<PreviewTemplate> task)
    {
        lock (PreviewGate)
        {
            if (!Previews.TryGetValue(cacheKey, out PreviewCacheEntry? current) ||
                !ReferenceEquals(current.Task, task))
            {
                return;
            }

            Previews.Remove(cacheKey);
            PreviewOrder.Remove(current.Node);
            _cachedPreviewBytes -= current.MemoryBytes;
        }
    }

    private static Task<SphereTemplate> GetSphereTask()
    {
        lock (SphereGate)
        {
            // A running or completed task is reused, so the sphere is built once per process
            // unless a build fails or is canceled.
            if (_sphereTask is null || _sphereTask.IsFaulted || _sphereTask.IsCanceled)
            {
                _sphereTask = Task.Run(BuildSphereTemplate);
            }

            return _sphereTask;
        }
    }

    private static async Task<SphereTemplate> GetSphereAsync(CancellationToken cancellationToken)
    {
        Task<SphereTemplate> task = GetSphereTask();
        try
        {
            SphereTemplate template = await task.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Runs on every call because the file on disk can be changed or deleted after the
            // build.
            return await Task.Run(() => EnsureSphereSource(template), cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // The shared task is cleared only when the build itself failed. ReferenceEquals keeps
            // a replacement started by another caller, and a failure in EnsureSphereSource leaves
            // the completed build in place.
            if (task.IsFaulted || task.IsCanceled)
            {
                lock (SphereGate)
                {
                    if (ReferenceEquals(_sphereTask, task))
                    {
                        _sphereTask = null;
                    }
                }
            }

            throw;
        }
    }

    private static SphereTemplate BuildSphereTemplate()
    {
        // Counted at the start, so failed builds are included.
        Interlocked.Increment(ref _sphereBuilds);
        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "AssetCache",
            "MaterialBall",
            "v1");
        Directory.CreateDirectory(directory);
        string path = Path.GetFullPath(Path.Combine(directory, SphereFileName));
        // A unique staging name keeps concurrent builds from writing the same temporary file, and
        // only a fully written file is moved onto the published path.
        string stagingPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp.obj";
        try
        {
            BuiltInModelPrimitiveService.WriteObj(BuiltInModelPrimitive.Sphere, stagingPath);
            File.Move(stagingPath, path, overwrite: true);
        }
        finally
        {
            // The staging file still exists only if writing or moving failed.
            try
            {
                if (File.Exists(stagingPath))
                {
                    File.Delete(stagingPath);
                }
            }
            catch
            {
                // The published file is already valid or the next caller will
                // repair it.
            }
        }

        // ContentHash covers the portable payload the template carries. SourceFileHash covers the
        // published bytes that EnsureSphereSource later compares against.
        byte[] publishedBytes = File.ReadAllBytes(path);
        byte[] portablePayload = Model3DIngressPolicy.CreatePortableModelPayload(path);
        var info = new FileInfo(path);
        return new SphereTemplate(
            path,
            portablePayload,
            Convert.ToHexString(SHA256.HashData(portablePayload)),
            Convert.ToHexString(SHA256.HashData(publishedBytes)),
            info.Length,
            info.LastWriteTimeUtc.Ticks);
    }

    /// <summary>
    /// Fast path: when the length and write ticks match the recorded ones, the file is accepted
    /// without reading it.
    /// </summary>
    private static SphereTemplate EnsureSphereSource(SphereTemplate template)
    {
        lock (SphereFileGate)
        {
            var info = new FileInfo(template.SourcePath);
            info.Refresh();
            long expectedLength = template.SourceFileLength;
            long expectedTicks = template.SourceLastWriteTicks;
            if (info.Exists &&
                info.Length == expectedLength &&
                info.LastWriteTimeUtc.Ticks == expectedTicks)
            {
                return template;
            }

            // Only opt into a full hash when metadata has changed. Rewrite the
            // generated source whenever it is missing or its content no longer
            // matches this process-local template.
            const long MaximumForegroundSphereFileHashBytes = 128L * 1024 * 1024;
            // Files that are empty or over 128 MiB skip hashing and are rewritten directly.
            if (info.Exists &&
                info.Length > 0 &&
                info.Length <= MaximumForegroundSphereFileHashBytes)
            {
                string currentHash = Convert.ToHexString(SHA256.HashData(
                    File.ReadAllBytes(template.SourcePath)));
                if (string.Equals(currentHash, template.SourceFileHash, StringComparison.OrdinalIgnoreCase))
                {
                    // The content is unchanged but the metadata moved, so the new values are
                    // recorded and later calls take the fast path.
                    template.SourceFileLength = info.Length;
                    template.SourceLastWriteTicks = info.LastWriteTimeUtc.Ticks;
                    return template;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(template.SourcePath)!);
            string materializedPath = Model3DIngressPolicy.MaterializePortableModelPayload(
                template.SourceBytes,
                template.SourcePath);
            // The payload must land exactly on the shared path, compared case-insensitively after
            // normalization, or later metadata checks would point at the wrong file.
            if (!string.Equals(
                    Path.GetFullPath(materializedPath),
                    Path.GetFullPath(template.SourcePath),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The shared material-ball sphere materialized at an unexpected path.");
            }

            info.Refresh();
            if (!info.Exists || info.Length <= 0)
            {
                throw new InvalidDataException(
                    "The shared material-ball sphere could not be rematerialized.");
            }

            // Validate the just-produced file instead of rehashing the verified
            // payload on every later placement.
            string publishedHash = Convert.ToHexString(SHA256.HashData(
                File.ReadAllBytes(template.SourcePath)));
            if (!string.Equals(publishedHash, template.SourceFileHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The rematerialized material-ball sphere failed its content check.");
            }

            // Recording the fresh metadata lets later placements skip the hash.
            template.SourceFileLength = info.Length;
            template.SourceLastWriteTicks = info.LastWriteTimeUtc.Ticks;
            return template;
        }
    }

    private static PreviewTemplate LoadPreview(string path)
    {
        Interlocked.Increment(ref _previewLoads);
        // The extension is checked before the file is opened.
        if (!string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Material-ball board thumbnails must be PNG files.");
        }

        byte[] bytes;
        int width;
        int height;
        // FileShare.Read lets other readers open the file but refuses writers while it is being
        // read.
        using (var stream = new FileStream(
                   path,
                   FileMode.Open,
                   FileAccess.Read,
                   FileShare.Read))
        {
            // Bounding the length first caps the buffer allocated below at 16 MiB.
            if (stream.Length <= 0 || stream.Length > MaximumPreviewBytes)
            {
                throw new InvalidDataException(
                    "The material-ball thumbnail is empty or exceeds 16 MiB.");
            }

            // Read a lightweight header before allocating the full encoded file,
            // then decode a copied private buffer (not the mutable cached-file
            // stream) into a frozen BitmapImage.
            if (!WicDecode.TryReadPixelSize(
                    path,
                    out width,
                    out height,
                    out _))
            {
                throw new InvalidDataException(
                    "The material-ball thumbnail could not be decoded.");
            }

            // The local 4096-pixel limit applies after the shared dimension policy.
            Model3DIngressPolicy.ValidatePreviewDimensions(width, height);
            if (width > MaximumPreviewDimension || height > MaximumPreviewDimension)
            {
                throw new InvalidDataException(
                    "The material-ball thumbnail exceeds 4096 pixels on one axis.");
            }

            // The cast is checked, and the 16 MiB bound keeps it within int range.
            bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
        }

        BitmapSource bitmap = DecodePreview(bytes);
        // The decoded size must match the header read earlier, or the preview is rejected.
        if (bitmap.PixelWidth != width || bitmap.PixelHeight != height)
        {
            throw new InvalidDataException(
                "The material-ball thumbnail metadata changed while it was being prepared.");
        }

        // Count the retained encoded bytes plus BGRA32 working/render memory.
        // The LRU also permits one in-flight template to miss the total cap so
        // a fresh high-resolution selection can still retain exactly one.
        long memoryBytes = checked(
            bytes.LongLength + ((long)bitmap.PixelWidth * bitmap.PixelHeight * 4L));
        return new PreviewTemplate(
            path,
            bytes,
            Convert.ToHexString(SHA256.HashData(bytes)),
            width,
            height,
            bitmap,
            memoryBytes);
    }

    /// <summary>
    /// OnLoad reads all pixels during EndInit, so the memory stream can be disposed on return.
    /// Freeze lets a bitmap decoded on a pool thread be shared from the cache.
    /// </summary>
    private static BitmapSource DecodePreview(byte[] bytes)
    {
        using var memory = new MemoryStream(bytes, writable: false);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
        image.StreamSource = memory;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The key joins the uppercased full path, the length and the write ticks with newlines, e.g.
    /// "C:\A.PNG\n500\n&lt;ticks&gt;". A rewritten file gets a new key, so its stale entry is never
    /// returned and simply ages out of the LRU.
    /// </summary>
    private static bool TryCreatePreviewFingerprint(
        string? path,
        out string normalized,
        out string cacheKey)
    {
        normalized = string.Empty;
        cacheKey = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            normalized = Path.GetFullPath(path);
            var info = new FileInfo(normalized);
            info.Refresh();
            if (!info.Exists || info.Length <= 0)
            {
                return false;
            }

            cacheKey = string.Concat(
                normalized.ToUpperInvariant(),
                "\n",
                info.Length,
                "\n",
                info.LastWriteTimeUtc.Ticks);
            return true;
        }
        catch (Exception error) when (error is ArgumentException or IOException
            or NotSupportedException or UnauthorizedAccessException)
        {
            // Resetting normalized keeps callers from receiving a half-filled result, and cacheKey
            // is still empty at this point.
            normalized = string.Empty;
            return false;
        }
    }
}
