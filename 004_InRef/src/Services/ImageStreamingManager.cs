/*
 * Streams bitmaps for the viewer. Previews, level-of-detail images and pyramid tiles are decoded
 * on background priority schedulers, put into the shared UnifiedBitmapCache, and announced through
 * the Invalidated and BitmapAvailable events. Each request is first reserved in a pending map
 * keyed by cache key. The reservation stops duplicates, enforces queue capacity and a 30-second
 * back-off after failed decodes, and is released when the job finishes or is discarded. GIF
 * sources may get a GifPlayer instead of a static decode, and a per-path epoch, bumped by
 * InvalidateSourcePath and checked under one lock, keeps decodes of an older file from publishing.
 * Callers advance frames with BeginNewFrame, which cancels viewport-scoped work, while freshly
 * decoded previews are encoded to PNG and written to a disk cache on a separate scheduler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Services;

public sealed class ImageStreamingManager : IDisposable
{
    /// <summary>
    /// Tracks one reserved bitmap request: whether it counts as a compact embedded package preview
    /// and, for GIF paths, the epoch captured at reservation. GIF requests also get a token source
    /// that InvalidateSourcePath cancels to abort the in-flight decode.
    /// </summary>
    private sealed class PendingBitmapRequest : IDisposable
    {
        /// <summary>
        /// Created only when a GIF epoch is given. It is null for other requests and after Dispose,
        /// which is when the token getter falls back to CancellationToken.None.
        /// </summary>
        private CancellationTokenSource? _sourceInvalidationCts;
        /// <summary>
        /// Serializes token reads, cancellation and disposal so none of them runs against a source
        /// that Dispose is nulling at the same moment.
        /// </summary>
        private readonly object _sourceInvalidationGate = new();

        public PendingBitmapRequest(bool compactEmbeddedPackagePreview, long? gifSourceEpoch)
        {
            CompactEmbeddedPackagePreview = compactEmbeddedPackagePreview;
            GifSourceEpoch = gifSourceEpoch;
            if (gifSourceEpoch is not null)
                _sourceInvalidationCts = new CancellationTokenSource();
        }

        public bool CompactEmbeddedPackagePreview { get; }
        public long? GifSourceEpoch { get; }

        /// <summary>
        /// Callers check CanBeCanceled on this token to decide whether to link it into the job's
        /// token source.
        /// </summary>
        public CancellationToken SourceInvalidationToken
        {
            get
            {
                lock (_sourceInvalidationGate)
                    return _sourceInvalidationCts?.Token ?? CancellationToken.None;
            }
        }

        /// <summary>
        /// After Dispose the source is null, so this call does nothing.
        /// </summary>
        public void CancelForSourceInvalidation()
        {
            lock (_sourceInvalidationGate)
                _sourceInvalidationCts?.Cancel();
        }

        /// <summary>
        /// Nulling the field makes later token reads return None and later cancels do nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_sourceInvalidationGate)
            {
                _sourceInvalidationCts?.Dispose();
                _sourceInvalidationCts = null;
            }
        }
    }

    /// <summary>
    /// Main worker pool for preview, LOD and tile jobs, sized by the constructor's workerCount (6
    /// by default).
    /// </summary>
    private readonly PriorityJobScheduler _scheduler;
    /// <summary>
    /// Runs pyramid and level builds. It is constructed with a count of 1, where the main scheduler
    /// gets workerCount.
    /// </summary>
    private readonly PriorityJobScheduler _buildScheduler;
    /// <summary>
    /// Runs the PNG encode-and-write jobs for the disk preview cache. It is constructed with 2.
    /// </summary>
    private readonly PriorityJobScheduler _persistenceScheduler;
    /// <summary>
    /// Holds one entry per in-flight request. TryAdd on this map rejects a second request for the
    /// same key, and the preview counters move only when an add or remove on it succeeds.
    /// </summary>
    private readonly ConcurrentDictionary<UnifiedBitmapCache.Key, PendingBitmapRequest> _pendingBitmaps = new();
    /// <summary>
    /// Holds an absolute UTC tick deadline before which a failed key is refused.
    /// RecordBitmapDecodeFailure sets it 30 s ahead, and it is cleared on a successful publish or
    /// on source invalidation.
    /// </summary>
    private readonly ConcurrentDictionary<UnifiedBitmapCache.Key, long> _failedBitmapRetryAfterUtcTicks = new();
    /// <summary>
    /// Pyramid ids with a build job queued or running, used as a set; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pendingPyramids = new();
    /// <summary>
    /// Levels with a build job queued or running, keyed by pyramid id and downscale.
    /// </summary>
    private readonly ConcurrentDictionary<(string Id, int Downscale), byte> _pendingLevels = new();
    /// <summary>
    /// Levels believed to be on disk. IsLevelReady rechecks their files at most once every 5000 ms,
    /// using the ticks in the next map.
    /// </summary>
    private readonly ConcurrentDictionary<(string Id, int Downscale), byte> _readyLevels = new();
    /// <summary>
    /// Environment.TickCount64 value of the last mark or file check for each ready level.
    /// </summary>
    private readonly ConcurrentDictionary<(string Id, int Downscale), long> _readyLevelValidationTicks = new();
    /// <summary>
    /// Caps both the number of pending persistence keys and the persistence scheduler's queue
    /// length.
    /// </summary>
    private const int MaxQueuedPreviewPersistenceJobs = 512;
    /// <summary>
    /// Keys whose persistence job is queued or running, so the same preview is not queued twice.
    /// </summary>
    private readonly ConcurrentDictionary<PreviewPersistenceKey, byte> _pendingPreviewPersistence = new();
    /// <summary>
    /// Previews 64 px wide or less that should still be written. An entry stays until a job for it
    /// runs, so a write skipped because of the cap can be retried later.
    /// </summary>
    private readonly ConcurrentDictionary<PreviewPersistenceKey, PreviewPersistenceRetry> _previewPersistenceRetries = new();
    private readonly TilePyramidStore _tileStore;
    private readonly DiskCacheManager _diskCache;
    private readonly System.Windows.Threading.Dispatcher? _uiDispatcher;
    /// <summary>
    /// Active GIF players by cache key. Removals and additions happen under _gifLifecycleGate
    /// together with the epoch checks.
    /// </summary>
    private readonly ConcurrentDictionary<UnifiedBitmapCache.Key, GifPlayer> _gifPlayers = new();
    /// <summary>
    /// Maps viewport-scoped players to the generation in which they were started. The count of this
    /// map limits viewport players to 8, and BeginNewFrame disposes every entry whose generation
    /// differs from the new one.
    /// </summary>
    private readonly ConcurrentDictionary<UnifiedBitmapCache.Key, long> _viewportGifPlayers = new();
    /// <summary>
    /// Records, per path, whether a finished player decode found the GIF animated (true) or still
    /// (false). A known still skips the player path on later requests.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _gifAnimationKinds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths whose player reported StaticOnly; later requests for them also take the static decode
    /// path.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _staticOnlyGifPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-path counter bumped on each InvalidateSourcePath, and a missing entry reads as 0. Work
    /// captures the value at its start and publishes only if the value is unchanged.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _gifSourceEpochs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock guards the GIF player maps, the epochs and every epoch-checked publish, so a
    /// publish cannot interleave with an invalidation of the same path.
    /// </summary>
    private readonly object _gifLifecycleGate = new();
    /// <summary>
    /// Incremented once per BeginNewFrame. Viewport-scoped jobs carry the value current when they
    /// were queued, while 0 marks jobs tied to no frame, which the discard filter leaves alone.
    /// </summary>
    private long _viewportGeneration;
    private long _rejectedBitmapRequests;
    private long _persistentPreviewHits;
    private long _persistentPreviewWrites;
    private long _persistentPreviewDecodeErrors;
    private string? _lastPersistentPreviewDecodeError;
    /// <summary>
    /// Pending Preview-kind requests in total. The next two fields split the same requests into
    /// compact embedded and the rest.
    /// </summary>
    private int _pendingPreviewBitmapCount;
    private int _pendingCompactEmbeddedPreviewBitmapCount;
    private int _pendingExpensivePreviewBitmapCount;
    /// <summary>
    /// Replaced on every BeginNewFrame, so jobs capture FrameToken when they are queued. Cancelling
    /// this source stops all work tied to the previous frame.
    /// </summary>
    private CancellationTokenSource _viewCts = new();
    /// <summary>
    /// Cancelled only by Dispose; work that is not tied to a viewport runs under its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private const int MaxActiveViewportGifPlayers = 8;
    /// <summary>
    /// GIFs requested wider than this skip the player and get a static decode.
    /// </summary>
    private const int MaxAnimatedGifDecodeWidth = 512;
    /// <summary>
    /// Build requests are refused once the build scheduler's admissible queue reaches this count.
    /// </summary>
    private const int MaxQueuedBuildJobs = 16;
    /// <summary>
    /// Minimum gap between file-existence checks for a level already marked ready.
    /// </summary>
    private const int ReadyLevelValidationIntervalMilliseconds = 5000;

    public event Action? Invalidated;
    public event Action<string>? BitmapAvailable;
    public UnifiedBitmapCache Cache { get; }
    /// <summary>
    /// Requested capacity for queued bitmap jobs; CanAcceptViewportBitmapRequest never uses less
    /// than 32.
    /// </summary>
    public int MaxQueuedBitmapJobs { get; set; } = 512;
    public int QueueCount => _scheduler.QueueCount + _buildScheduler.QueueCount;
    public int PendingBitmapCount => _pendingBitmaps.Count;
    /// <summary>
    /// Each of these counters is clamped at zero when read.
    /// </summary>
    public int PendingPreviewBitmapCount => Math.Max(0, Volatile.Read(in _pendingPreviewBitmapCount));

    public int PendingCompactEmbeddedPreviewBitmapCount =>
        Math.Max(0, Volatile.Read(in _pendingCompactEmbeddedPreviewBitmapCount));

    public int PendingExpensivePreviewBitmapCount => Math.Max(0, Volatile.Read(in _pendingExpensivePreviewBitmapCount));
    public int PendingLevelCount => _pendingLevels.Count;
    public int PendingPyramidCount => _pendingPyramids.Count;

    public long DiscardedViewportJobCount =>
        _scheduler.DiscardedViewportJobCount + _buildScheduler.DiscardedViewportJobCount;

    public long RejectedBitmapRequestCount => Interlocked.Read(ref _rejectedBitmapRequests);
    public long PersistentPreviewHitCount => Interlocked.Read(ref _persistentPreviewHits);
    public long PersistentPreviewWriteCount => Interlocked.Read(ref _persistentPreviewWrites);
    public long PersistentPreviewDecodeErrorCount => Interlocked.Read(ref _persistentPreviewDecodeErrors);
    public string? LastPersistentPreviewDecodeError => Volatile.Read(ref _lastPersistentPreviewDecodeError);
    public long PersistentPreviewReadAttemptCount => _diskCache.PreviewReadAttempts;
    public long PersistentPreviewReadMissCount => _diskCache.PreviewReadMisses;
    public long PersistentPreviewReadErrorCount => _diskCache.PreviewReadErrors;
    public long PersistentPreviewExistingWriteCount => _diskCache.PreviewExistingWrites;

    /// <summary>
    /// Subscribes to disk-cache eviction so an evicted pyramid is also dropped here; Dispose
    /// unsubscribes.
    /// </summary>
    public ImageStreamingManager(UnifiedBitmapCache cache, TilePyramidStore tileStore, DiskCacheManager diskCache, int workerCount = 6, System.Windows.Threading.Dispatcher? uiDispatcher = null)
    {
        Cache = cache;
        _tileStore = tileStore;
        _diskCache = diskCache;
        _uiDispatcher = uiDispatcher;
        _diskCache.ManagedDirectoryEvicted += OnManagedDirectoryEvicted;
        _scheduler = new PriorityJobScheduler(workerCount);
        _buildScheduler = new PriorityJobScheduler(1);
        _persistenceScheduler = new PriorityJobScheduler(2);
    }

    /// <summary>
    /// Starts a new viewport frame. It bumps the generation, cancels the old frame token, disposes
    /// viewport GIF players from other generations, swaps in a fresh token source and passes the
    /// new generation to both bitmap schedulers. Cancel comes before Dispose so that running jobs
    /// linked to the old token see cancellation.
    /// </summary>
    public void BeginNewFrame()
    {
        var generation = Interlocked.Increment(ref _viewportGeneration);
        _viewCts.Cancel();
        foreach (var viewportPlayer in _viewportGifPlayers)
        {
            // Skips entries from the current generation and entries another thread removed first.
            // Only a player this loop takes out of both maps is disposed, so no player is disposed
            // twice.
            if (viewportPlayer.Value == generation ||
                !_viewportGifPlayers.TryRemove(viewportPlayer.Key, out _) ||
                !_gifPlayers.TryRemove(viewportPlayer.Key, out var player))
                continue;

            player.Dispose();
        }

        // FrameToken reads after this point come from the new source.
        _viewCts.Dispose();
        _viewCts = new CancellationTokenSource();
        _scheduler.SetViewportGeneration(generation);
        _buildScheduler.SetViewportGeneration(generation);
    }

    public CancellationToken FrameToken => _viewCts.Token;
    public CancellationToken LifetimeToken => _lifetimeCts.Token;

    /// <summary>
    /// Fired without a source path; TryPublishGifBitmap uses it for frames that need no
    /// announcement.
    /// </summary>
    internal void RaiseInvalidated() => Invalidated?.Invoke();

    /// <summary>
    /// Fires BitmapAvailable with the path and then Invalidated, so a listener on either event
    /// learns of the new bitmap.
    /// </summary>
    internal void RaiseBitmapAvailable(string source)
    {
        BitmapAvailable?.Invoke(source);
        Invalidated?.Invoke();
    }

    /// <summary>
    /// Drops everything derived from a changed source path. It bumps the path's GIF epoch, clears
    /// cached bitmaps and failure back-offs, removes pending GIF-epoch requests, and forgets the
    /// path's animation classification and players. Work is collected under the lock, and the
    /// cancel and dispose calls run after the lock is released.
    /// </summary>
    public void InvalidateSourcePath(string path)
    {
        List<GifPlayer>? disposableGifPlayers = null;
        List<PendingBitmapRequest>? disposableGifRequests = null;
        lock (_gifLifecycleGate)
        {
            // The first invalidation stores 1 and later ones add 1. Anything holding the previous
            // value, 0 by default, now fails its epoch check.
            _gifSourceEpochs.AddOrUpdate(path, 1, (_, epoch) => epoch + 1);
            Cache.InvalidateSource(path);
            foreach (var key in _failedBitmapRetryAfterUtcTicks.Keys)
                if (key.A.Equals(path, StringComparison.OrdinalIgnoreCase))
                    _failedBitmapRetryAfterUtcTicks.TryRemove(key, out _);

            // Only requests that carry a GIF epoch are removed; other pending requests for the
            // path stay reserved and run to completion. Removal by key and value leaves a newer
            // request under the same key alone.
            foreach (var pending in _pendingBitmaps)
                if (pending.Value.GifSourceEpoch is not null &&
                    pending.Key.A.Equals(path, StringComparison.OrdinalIgnoreCase) &&
                    TryRemoveBitmapRequest(pending.Key, pending.Value))
                    (disposableGifRequests ??= []).Add(pending.Value);

            _gifAnimationKinds.TryRemove(path, out _);
            _staticOnlyGifPaths.TryRemove(path, out _);
            foreach (var gifPlayer in _gifPlayers)
            {
                if (!gifPlayer.Key.A.Equals(path, StringComparison.OrdinalIgnoreCase))
                    continue;

                _viewportGifPlayers.TryRemove(gifPlayer.Key, out _);
                // A key-and-value remove, so only the exact player seen in this loop is disposed.
                if (_gifPlayers.TryRemove(new KeyValuePair<UnifiedBitmapCache.Key, GifPlayer>(gifPlayer.Key, gifPlayer.Value)))
                    (disposableGifPlayers ??= []).Add(gifPlayer.Value);
            }
        }

        if (disposableGifRequests is not null)
            foreach (var request in disposableGifRequests)
                request.CancelForSourceInvalidation();
        if (disposableGifPlayers is not null)
            foreach (var player in disposableGifPlayers)
                player.Dispose();
        // Runs outside the lock. Pending persistence retries for the path are dropped as well.
        foreach (var retry in _previewPersistenceRetries.Keys)
            if (retry.CacheKey.A.Equals(path, StringComparison.OrdinalIgnoreCase))
                _previewPersistenceRetries.TryRemove(retry, out _);
    }

    /// <summary>
    /// Clears a pyramid's tiles from the memory cache and the tile store and forgets the ready
    /// marks for all its levels. Ids are compared case-insensitively.
    /// </summary>
    public void InvalidatePyramid(string pyramidId)
    {
        Cache.InvalidatePyramid(pyramidId);
        _tileStore.InvalidatePyramid(pyramidId);
        foreach (var level in _readyLevels.Keys)
        {
            if (!level.Id.Equals(pyramidId, StringComparison.OrdinalIgnoreCase))
                continue;
            _readyLevels.TryRemove(level, out _);
            _readyLevelValidationTicks.TryRemove(level, out _);
        }
    }

    /// <summary>
    /// Returns the cached ready mark, rechecking the level's data and index files at most once per
    /// 5000 ms. Example: a level marked at 10000 ms and queried at 12000 ms gives 2000 &lt; 5000,
    /// so it returns true without I/O. At 16000 ms the files are checked, and if either is gone the
    /// mark is removed and false is returned.
    /// </summary>
    public bool IsLevelReady(string pyramidId, int downscale)
    {
        var key = (pyramidId, downscale);
        if (!_readyLevels.ContainsKey(key))
            return false;

        var now = Environment.TickCount64;
        // GetOrAdd covers a ready mark whose tick entry is missing, treating it as just checked.
        var observedAt = _readyLevelValidationTicks.GetOrAdd(key, now);
        // TryUpdate lets only one concurrent caller claim the file check; the others return true
        // from the existing mark.
        if (now - observedAt < ReadyLevelValidationIntervalMilliseconds ||
            !_readyLevelValidationTicks.TryUpdate(key, now, observedAt))
            return true;

        if (File.Exists(_tileStore.GetLevelDataPath(pyramidId, downscale)) &&
            File.Exists(_tileStore.GetLevelIndexPath(pyramidId, downscale)))
            return true;

        _readyLevels.TryRemove(key, out _);
        _readyLevelValidationTicks.TryRemove(key, out _);
        return false;
    }

    private void MarkLevelReady(string pyramidId, int downscale)
    {
        var key = (pyramidId, downscale);
        _readyLevels[key] = 0;
        _readyLevelValidationTicks[key] = Environment.TickCount64;
    }

    private void MarkLevelUnavailable(string pyramidId, int downscale)
    {
        var key = (pyramidId, downscale);
        _readyLevels.TryRemove(key, out _);
        _readyLevelValidationTicks.TryRemove(key, out _);
    }

    /// <summary>
    /// The disk cache passes the evicted directory's cache key, which is used here as a pyramid id.
    /// </summary>
    private void OnManagedDirectoryEvicted(string cacheKey)
    {
        InvalidatePyramid(cacheKey);
        Invalidated?.Invoke();
    }

    /// <summary>
    /// GIF handling applies only to paths whose logical extension is .gif. Package media sources
    /// are excluded, and blank paths return false.
    /// </summary>
    private static bool IsGifSource(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        return !InRefPackageMediaSource.IsPackageMediaSource(path) &&
               InRefPackageMediaSource.GetLogicalExtension(path)
                   .Equals(".gif", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts a GifPlayer for the key or reuses the existing one. It returns false only for non-GIF
    /// paths. True with created false means an existing player was touched, including one that won
    /// a race to TryAdd. The epoch is read under the lock so that it matches what the publish step
    /// later checks.
    /// </summary>
    private bool TryStartGifPlayer(
        UnifiedBitmapCache.Key key,
        string path,
        int decodeWidth,
        CancellationToken token,
        out bool created)
    {
        created = false;
        if (!IsGifSource(path))
            return false;

        lock (_gifLifecycleGate)
        {
            if (_gifPlayers.TryGetValue(key, out var existing))
            {
                existing.Touch();
                return true;
            }

            // Falls back to the calling thread's dispatcher when no WPF application is running.
            var dispatcher = System.Windows.Application.Current?.Dispatcher ??
                             System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var sourceEpoch = _gifSourceEpochs.GetOrAdd(path, 0);
            var player = new GifPlayer(this, key, path, sourceEpoch, decodeWidth, dispatcher);
            if (!_gifPlayers.TryAdd(key, player))
            {
                player.Dispose();
                if (_gifPlayers.TryGetValue(key, out var raced))
                    raced.Touch();
                return true;
            }

            created = true;
            // On completion the player calls CompleteGifDecode with this exact player and epoch,
            // so that method can verify the player is still current.
            player.StartIfNeeded(
                token,
                outcome => CompleteGifDecode(key, path, sourceEpoch, player, outcome));
            return true;
        }
    }

    /// <summary>
    /// A GifPlayer calls this to put a frame in the cache. The frame is rejected when the player is
    /// disposed, the path's epoch has moved on, or another player now owns the key. Events fire
    /// after the lock is released.
    /// </summary>
    internal bool TryPublishGifBitmap(
        UnifiedBitmapCache.Key key,
        string path,
        long sourceEpoch,
        GifPlayer player,
        BitmapSource bitmap,
        bool announceSource)
    {
        lock (_gifLifecycleGate)
        {
            if (player.IsDisposed ||
                _gifSourceEpochs.GetOrAdd(path, 0) != sourceEpoch ||
                !_gifPlayers.TryGetValue(key, out var activePlayer) ||
                !ReferenceEquals(activePlayer, player))
                return false;

            Cache.Add(key, bitmap);
        }

        if (announceSource)
            RaiseBitmapAvailable(path);
        else
            RaiseInvalidated();
        return true;
    }

    /// <summary>
    /// Non-GIF results go straight to the cache. Results for GIF paths carry their reservation
    /// epoch and are dropped if InvalidateSourcePath ran since then.
    /// </summary>
    private bool TryPublishStaticBitmap(
        UnifiedBitmapCache.Key key,
        string path,
        long? gifSourceEpoch,
        BitmapSource bitmap)
    {
        if (gifSourceEpoch is null)
        {
            Cache.Add(key, bitmap);
            return true;
        }

        lock (_gifLifecycleGate)
        {
            if (_gifSourceEpochs.GetOrAdd(path, 0) != gifSourceEpoch.Value)
                return false;
            Cache.Add(key, bitmap);
            return true;
        }
    }

    /// <summary>
    /// Applies the same epoch rule to failures, so a failed decode of the old file does not block
    /// the new file for 30 s.
    /// </summary>
    private void RecordBitmapDecodeFailureIfCurrent(UnifiedBitmapCache.Key key, string path, long? gifSourceEpoch)
    {
        if (gifSourceEpoch is null)
        {
            RecordBitmapDecodeFailure(key);
            return;
        }

        lock (_gifLifecycleGate)
        {
            if (_gifSourceEpochs.GetOrAdd(path, 0) == gifSourceEpoch.Value)
                RecordBitmapDecodeFailure(key);
        }
    }

    /// <summary>
    /// Capacity is MaxQueuedBitmapJobs but never below 32. If the admissible counts reach capacity,
    /// the request is refused at once. If only the total queue is over, jobs from older frames are
    /// discarded from both schedulers and both counts are checked again. Jobs with generation 0 are
    /// never discarded here. Example: with capacity 512, a queue of 600 and 300 admissible, stale
    /// jobs are dropped, and if that leaves 400 queued the request is accepted.
    /// </summary>
    public bool CanAcceptViewportBitmapRequest
    {
        get
        {
            var capacity = Math.Max(32, MaxQueuedBitmapJobs);
            if (_scheduler.AdmissibleQueueCount + _buildScheduler.AdmissibleQueueCount >= capacity)
                return false;
            if (QueueCount < capacity)
                return true;

            var generation = Interlocked.Read(ref _viewportGeneration);
            if (generation > 0)
            {
                _scheduler.DiscardWhere(job => job.ViewportGeneration > 0 && job.ViewportGeneration != generation);
                _buildScheduler.DiscardWhere(job => job.ViewportGeneration > 0 && job.ViewportGeneration != generation);
            }

            return QueueCount < capacity &&
                   _scheduler.AdmissibleQueueCount + _buildScheduler.AdmissibleQueueCount < capacity;
        }
    }

    /// <summary>
    /// Build requests need both a free build slot (fewer than 16 admissible jobs) and general
    /// bitmap capacity.
    /// </summary>
    private bool CanAcceptBackgroundBuildRequest =>
        _buildScheduler.AdmissibleQueueCount < MaxQueuedBuildJobs && CanAcceptViewportBitmapRequest;

    public bool IsPreviewPending(string path, int decodeWidth)
    {
        return _pendingBitmaps.ContainsKey(new UnifiedBitmapCache.Key(
            UnifiedBitmapCache.Kind.Preview,
            path,
            decodeWidth));
    }

    /// <summary>
    /// Reserves without a GIF epoch. GIF player requests and tile requests use this form.
    /// </summary>
    private bool TryReserveBitmapRequest(
        UnifiedBitmapCache.Key key,
        bool compactEmbeddedPackagePreview = false)
        => TryReserveBitmapRequestCore(key, compactEmbeddedPackagePreview, null, out _);

    /// <summary>
    /// For GIF paths the epoch is read and the request reserved under the GIF lock. An
    /// InvalidateSourcePath call therefore comes either before, so the new epoch is captured, or
    /// after, so it finds and cancels this pending request.
    /// </summary>
    private bool TryReserveStaticBitmapRequest(
        UnifiedBitmapCache.Key key,
        string path,
        bool compactEmbeddedPackagePreview,
        out PendingBitmapRequest? request,
        out long? gifSourceEpoch)
    {
        if (!IsGifSource(path))
        {
            gifSourceEpoch = null;
            return TryReserveBitmapRequestCore(key, compactEmbeddedPackagePreview, gifSourceEpoch, out request);
        }

        lock (_gifLifecycleGate)
        {
            gifSourceEpoch = _gifSourceEpochs.GetOrAdd(path, 0);
            return TryReserveBitmapRequestCore(key, compactEmbeddedPackagePreview, gifSourceEpoch, out request);
        }
    }

    /// <summary>
    /// Reservation runs in a fixed order. An unexpired failure back-off refuses the key, while an
    /// expired one is removed. The queue capacity is then checked, and a refusal at that point is
    /// counted. Last comes TryAdd, and losing it means the key is already in flight, so the spare
    /// request is disposed and false returned.
    /// </summary>
    private bool TryReserveBitmapRequestCore(
        UnifiedBitmapCache.Key key,
        bool compactEmbeddedPackagePreview,
        long? gifSourceEpoch,
        out PendingBitmapRequest? request)
    {
        request = null;
        if (_failedBitmapRetryAfterUtcTicks.TryGetValue(key, out var retryAfter))
        {
            var currentTicks = DateTime.UtcNow.Ticks;
            if (currentTicks < retryAfter)
                return false;

            _failedBitmapRetryAfterUtcTicks.TryRemove(key, out _);
        }

        if (!CanAcceptViewportBitmapRequest)
        {
            Interlocked.Increment(ref _rejectedBitmapRequests);
            return false;
        }

        var pending = new PendingBitmapRequest(compactEmbeddedPackagePreview, gifSourceEpoch);
        if (!_pendingBitmaps.TryAdd(key, pending))
        {
            pending.Dispose();
            return false;
        }

        request = pending;
        IncrementPendingBitmapCounters(key, pending);
        return true;
    }

    /// <summary>
    /// Removes whatever request holds the key. It is used where the request object was not
    /// captured.
    /// </summary>
    private void ReleaseBitmapRequest(UnifiedBitmapCache.Key key)
    {
        if (!_pendingBitmaps.TryRemove(key, out var request))
            return;

        DecrementPendingBitmapCounters(key, request);
        request.Dispose();
    }

    /// <summary>
    /// Removes the entry only if this same request still holds the key, then always disposes the
    /// request.
    /// </summary>
    private void ReleaseBitmapRequest(UnifiedBitmapCache.Key key, PendingBitmapRequest request)
    {
        TryRemoveBitmapRequest(key, request);
        request.Dispose();
    }

    /// <summary>
    /// The counters are decremented only when this call removed the entry, which keeps them paired
    /// with the increment done at reservation.
    /// </summary>
    private bool TryRemoveBitmapRequest(UnifiedBitmapCache.Key key, PendingBitmapRequest request)
    {
        if (!_pendingBitmaps.TryRemove(new KeyValuePair<UnifiedBitmapCache.Key, PendingBitmapRequest>(key, request)))
            return false;

        DecrementPendingBitmapCounters(key, request);
        return true;
    }

    /// <summary>
    /// Only Preview-kind keys are counted. Each one adds to the total and to exactly one of the
    /// compact or expensive counts.
    /// </summary>
    private void IncrementPendingBitmapCounters(UnifiedBitmapCache.Key key, PendingBitmapRequest request)
    {
        if (key.K != UnifiedBitmapCache.Kind.Preview)
            return;

        Interlocked.Increment(ref _pendingPreviewBitmapCount);
        if (request.CompactEmbeddedPackagePreview)
            Interlocked.Increment(ref _pendingCompactEmbeddedPreviewBitmapCount);
        else
            Interlocked.Increment(ref _pendingExpensivePreviewBitmapCount);
    }

    private void DecrementPendingBitmapCounters(UnifiedBitmapCache.Key key, PendingBitmapRequest request)
    {
        if (key.K != UnifiedBitmapCache.Kind.Preview)
            return;

        Interlocked.Decrement(ref _pendingPreviewBitmapCount);
        if (request.CompactEmbeddedPackagePreview)
            Interlocked.Decrement(ref _pendingCompactEmbeddedPreviewBitmapCount);
        else
            Interlocked.Decrement(ref _pendingExpensivePreviewBitmapCount);
    }

    /// <summary>
    /// The back-off expires 30 s from now, and TryReserveBitmapRequestCore refuses the key until
    /// then.
    /// </summary>
    private void RecordBitmapDecodeFailure(UnifiedBitmapCache.Key key)
    {
        _failedBitmapRetryAfterUtcTicks[key] = DateTime.UtcNow.AddSeconds(30).Ticks;
    }

    /// <summary>
    /// Non-package paths always use the disk preview cache. Package assets use it unless they
    /// resolve to a Model or Document asset.
    /// </summary>
    private static bool ShouldUsePersistentPreviewCache(string path)
    {
        if (!InRefPackageMediaSource.IsPackageMediaSource(path))
            return true;

        return !(InRefPackageMediaSource.TryResolveAsset(path, out _, out var asset) &&
                 asset is not null &&
                 asset.Kind is PackedAssetKind.Model or PackedAssetKind.Document);
    }

    /// <summary>
    /// Queues a background PNG encode and disk write for a decoded preview. Previews 64 px wide or
    /// less are first added to the retry list, so if the cap or an already pending key stops the
    /// write from queuing, a later retry can still persist them. Wider previews are simply skipped
    /// in that case.
    /// </summary>
    private void QueuePersistentPreviewWrite(
        UnifiedBitmapCache.Key key,
        string path,
        FileStamp stamp,
        int decodeWidth,
        BitmapSource bitmap)
    {
        var previewShouldPersist = decodeWidth <= 64;
        var persistenceKey = new PreviewPersistenceKey(key, stamp);
        if (previewShouldPersist)
            _previewPersistenceRetries[persistenceKey] = new(path, stamp, decodeWidth);

        if (_pendingPreviewPersistence.Count >= MaxQueuedPreviewPersistenceJobs ||
            !_pendingPreviewPersistence.TryAdd(persistenceKey, 0))
            return;
        // Clears the pending mark just added when the scheduler's own queue is full.
        if (_persistenceScheduler.QueueCount >= MaxQueuedPreviewPersistenceJobs)
        {
            _pendingPreviewPersistence.TryRemove(persistenceKey, out _);
            return;
        }

        // Priority 100 with generation 0, so the discard of stale frames never drops this job. The
        // discard callback clears only the pending mark, leaving any retry entry in place.
        _persistenceScheduler.Enqueue(new(100, persistToken =>
        {
            try
            {
                persistToken.ThrowIfCancellationRequested();
                var bytes = WicDecode.EncodePng(bitmap);
                persistToken.ThrowIfCancellationRequested();
                if (_diskCache.TryWritePreview(path, stamp, decodeWidth, bytes))
                {
                    Interlocked.Increment(ref _persistentPreviewWrites);
                }
                return Task.CompletedTask;
            }
            finally
            {
                // Runs whether the write succeeded, failed or was cancelled. It clears the retry
                // and pending marks, then tries to queue one more retry, so the retry list drains
                // one job at a time.
                _previewPersistenceRetries.TryRemove(persistenceKey, out _);
                _pendingPreviewPersistence.TryRemove(persistenceKey, out _);
                TryQueueOnePreviewPersistenceRetry();
            }
        },
        "preview_persist",
        0,
        OnDiscarded: () => _pendingPreviewPersistence.TryRemove(persistenceKey, out _)));
    }

    /// <summary>
    /// Takes the first retry that has no pending job. Entries whose bitmap has left the memory
    /// cache are dropped, since there is nothing left to write. At most one write is queued per
    /// call, and nothing is queued after Dispose or when either cap is reached.
    /// </summary>
    private void TryQueueOnePreviewPersistenceRetry()
    {
        if (_lifetimeCts.IsCancellationRequested || _pendingPreviewPersistence.Count >= MaxQueuedPreviewPersistenceJobs ||
            _persistenceScheduler.QueueCount >= MaxQueuedPreviewPersistenceJobs)
            return;

        foreach (var retry in _previewPersistenceRetries)
        {
            if (_pendingPreviewPersistence.ContainsKey(retry.Key))
                continue;
            if (!Cache.TryGet(retry.Key.CacheKey, out var bitmap))
            {
                _previewPersistenceRetries.TryRemove(retry.Key, out _);
                continue;
            }

            QueuePersistentPreviewWrite(
                retry.Key.CacheKey,
                retry.Value.Path,
                retry.Value.Stamp,
                retry.Value.DecodeWidth,
                bitmap);
            return;
        }
    }

    /// <summary>
    /// Called when a player's first decode finishes. If the player still owns the key under the
    /// current epoch, Animated keeps it running and records the path as animated. Still, StaticOnly
    /// and Failed remove and dispose the player and record the outcome, so later requests take the
    /// static path or wait out the back-off.
    /// </summary>
    private void CompleteGifDecode(
        UnifiedBitmapCache.Key key,
        string path,
        long sourceEpoch,
        GifPlayer completedPlayer,
        GifPlayer.DecodeOutcome outcome)
    {
        // The reservation is released before the ownership check, so it is freed even for a player
        // that is no longer current.
        ReleaseBitmapRequest(key);
        GifPlayer? disposablePlayer = null;
        lock (_gifLifecycleGate)
        {
            if (_gifSourceEpochs.GetOrAdd(path, 0) != sourceEpoch ||
                !_gifPlayers.TryGetValue(key, out var activePlayer) ||
                !ReferenceEquals(activePlayer, completedPlayer))
                return;

            if (outcome == GifPlayer.DecodeOutcome.Animated)
            {
                _gifAnimationKinds[path] = true;
                return;
            }

            _viewportGifPlayers.TryRemove(key, out _);
            if (_gifPlayers.TryRemove(new KeyValuePair<UnifiedBitmapCache.Key, GifPlayer>(key, completedPlayer)))
                disposablePlayer = completedPlayer;

            if (outcome == GifPlayer.DecodeOutcome.Still)
            {
                _gifAnimationKinds[path] = false;
            }
            else if (outcome == GifPlayer.DecodeOutcome.StaticOnly)
            {
                _staticOnlyGifPaths[path] = 0;
            }
            else if (outcome == GifPlayer.DecodeOutcome.Failed)
            {
                RecordBitmapDecodeFailure(key);
            }
        }
        // Disposed after the lock is released.
        disposablePlayer?.Dispose();
    }

    /// <summary>
    /// Cancels both tokens before disposing players and schedulers, so running jobs observe
    /// cancellation.
    /// </summary>
    public void Dispose()
    {
        _diskCache.ManagedDirectoryEvicted -= OnManagedDirectoryEvicted;
        _lifetimeCts.Cancel();
        _lifetimeCts.Dispose();
        _viewCts.Cancel();
        _viewCts.Dispose();
        foreach (var player in _gifPlayers)
        {
            player.Value.Dispose();
        }

        _gifPlayers.Clear();
        _viewportGifPlayers.Clear();
        _gifAnimationKinds.Clear();
        _staticOnlyGifPaths.Clear();
        _gifSourceEpochs.Clear();
        _scheduler.Dispose();
        _buildScheduler.Dispose();
        _persistenceScheduler.Dispose();
    }

    /// <summary>
    /// Requests a preview decode at decodeWidth and returns true only when new work was started. A
    /// GIF wider than 64 px and at most 512 px goes to a GifPlayer, unless it is known to be still
    /// or static-only, or a viewport-scoped request finds the 8-player budget full. Everything else
    /// takes the static path through the main scheduler.
    /// </summary>
    public bool RequestPreview(
        string path,
        FileStamp stamp,
        int decodeWidth,
        int priority = 1,
        bool viewportScoped = false,
        bool compactEmbeddedPackagePreview = false)
    {
        var key = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Preview, path, decodeWidth);
        // GIF previews 64 px wide or less are always decoded as static images.
        if (decodeWidth > 64 && IsGifSource(path))
        {
            if (_gifPlayers.TryGetValue(key, out var existingGif))
            {
                existingGif.Touch();
                return false;
            }

            var isKnownStill = _gifAnimationKinds.TryGetValue(path, out var isAnimated) && !isAnimated;
            var isKnownStaticOnly = _staticOnlyGifPaths.ContainsKey(path);
            var fitsGifPlayerBudget = decodeWidth <= MaxAnimatedGifDecodeWidth &&
                                      (!viewportScoped || _viewportGifPlayers.Count < MaxActiveViewportGifPlayers);
            if (!isKnownStill && !isKnownStaticOnly && fitsGifPlayerBudget)
            {
                if (!TryReserveBitmapRequest(key, compactEmbeddedPackagePreview))
                    return false;

                var gifToken = viewportScoped ? FrameToken : LifetimeToken;
                var viewportGeneration = viewportScoped ? Interlocked.Read(ref _viewportGeneration) : 0;
                var gifPlayerCreated = false;
                if (!TryStartGifPlayer(key, path, decodeWidth, gifToken, out gifPlayerCreated))
                {
                    ReleaseBitmapRequest(key);
                    return false;
                }

                // An existing player was reused, so the reservation is released and no new work is
                // reported.
                if (!gifPlayerCreated)
                {
                    ReleaseBitmapRequest(key);
                    return false;
                }

                // Registered with the generation read before the player started. The follow-up
                // check undoes the registration if CompleteGifDecode or an invalidation has
                // already removed the player.
                if (viewportScoped)
                {
                    _viewportGifPlayers[key] = viewportGeneration;
                    if (!_gifPlayers.ContainsKey(key))
                        _viewportGifPlayers.TryRemove(key, out _);
                }

                return true;
            }
        }

        // The cache is checked after the GIF branch, so GIF paths that fall through still reuse a
        // cached still.
        if (Cache.TryGet(key, out _))
            return false;

        if (!TryReserveStaticBitmapRequest(
                key,
                path,
                compactEmbeddedPackagePreview,
                out var pendingRequest,
                out var gifSourceEpoch))
            return false;
        // Tokens and generation are captured now, because FrameToken changes at the next
        // BeginNewFrame.
        var requestToken = viewportScoped ? FrameToken : LifetimeToken;
        var generation = viewportScoped ? Interlocked.Read(ref _viewportGeneration) : 0;
        var sourceInvalidationToken = pendingRequest!.SourceInvalidationToken;
        // Priority is floored at 0. The job carries the generation (0 when not viewport-scoped)
        // and a discard callback that releases the reservation if the scheduler drops the job.
        _scheduler.Enqueue(new(Math.Max(0, priority), async ct =>
        {
            try
            {
                // The source-invalidation token is linked only for requests that carry a GIF
                // epoch.
                using var linked = sourceInvalidationToken.CanBeCanceled
                    ? CancellationTokenSource.CreateLinkedTokenSource(
                        ct,
                        requestToken,
                        sourceInvalidationToken)
                    : CancellationTokenSource.CreateLinkedTokenSource(
                        ct,
                        requestToken);
                var loadedFromPersistentCache = false;
                // Compact embedded package previews never read or write the disk cache.
                var usePersistentPreviewCache = !pendingRequest.CompactEmbeddedPackagePreview &&
                                                 ShouldUsePersistentPreviewCache(path);
                BitmapSource bmp;
                if (usePersistentPreviewCache &&
                    _diskCache.TryReadPreview(path, stamp, decodeWidth, out var pngBytes))
                {
                    try
                    {
                        bmp = await WicDecode.DecodeFromBytesAsync(pngBytes, linked.Token);
                        // A failure placeholder decoded from cached bytes means the stored PNG is
                        // unusable.
                        if (WicDecode.IsFailurePlaceholder(bmp))
                        {
                            // Remove the corrupt cache entry before the normal
                            // source-backed decode below attempts to replace it.
                            _diskCache.DeletePreview(path, stamp, decodeWidth);
                            bmp = await WicDecode.DecodeToWidthAsync(path, decodeWidth, linked.Token);
                        }
                        else
                        {
                            loadedFromPersistentCache = true;
                            Interlocked.Increment(ref _persistentPreviewHits);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagates without being counted as a decode error and
                        // without deleting the entry.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref _persistentPreviewDecodeErrors);
                        Volatile.Write(ref _lastPersistentPreviewDecodeError, ex.ToString());
                        // Drop the corrupt entry so the source is decoded fresh on the next visit.
                        _diskCache.DeletePreview(path, stamp, decodeWidth);
                        bmp = await WicDecode.DecodeToWidthAsync(path, decodeWidth, linked.Token);
                    }
                }
                else
                {
                    bmp = await WicDecode.DecodeToWidthAsync(path, decodeWidth, linked.Token);
                    linked.Token.ThrowIfCancellationRequested();
                }

                // A placeholder from the source decode records a back-off, but only while the GIF
                // epoch is still current.
                if (WicDecode.IsFailurePlaceholder(bmp))
                {
                    RecordBitmapDecodeFailureIfCurrent(key, path, gifSourceEpoch);
                    return;
                }

                // A result for an outdated GIF epoch is dropped silently; the finally block still
                // releases the reservation.
                if (!TryPublishStaticBitmap(key, path, gifSourceEpoch, bmp))
                    return;
                _failedBitmapRetryAfterUtcTicks.TryRemove(key, out _);
                RaiseBitmapAvailable(path);
                // Only freshly decoded previews are persisted, since a disk hit is already stored.
                if (!loadedFromPersistentCache && usePersistentPreviewCache)
                    QueuePersistentPreviewWrite(key, path, stamp, decodeWidth, bmp);
            }
            finally
            {
                ReleaseBitmapRequest(key, pendingRequest);
            }
        }, "preview", generation, () => ReleaseBitmapRequest(key, pendingRequest)));
        return true;
    }

    /// <summary>
    /// Skips the request when the exact width is cached or when TryGetPreviewAtLeast reports a
    /// usable preview within maxPreviewWidth. An exact hit that still has a pending persistence
    /// retry re-queues its disk write.
    /// </summary>
    public bool EnsurePreview(
        string path,
        FileStamp stamp,
        int decodeWidth,
        int maxPreviewWidth,
        int priority = 1,
        bool viewportScoped = false,
        bool compactEmbeddedPackagePreview = false)
    {
        var exactKey = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Preview, path, decodeWidth);
        if (Cache.TryGet(exactKey, out var exactPreview))
        {
            if (_previewPersistenceRetries.ContainsKey(new PreviewPersistenceKey(exactKey, stamp)))
                QueuePersistentPreviewWrite(exactKey, path, stamp, decodeWidth, exactPreview);
            return false;
        }

        if (Cache.TryGetPreviewAtLeast(path, decodeWidth, maxPreviewWidth, out _))
            return false;

        return RequestPreview(
            path,
            stamp,
            decodeWidth,
            priority,
            viewportScoped,
            compactEmbeddedPackagePreview);
    }

    /// <summary>
    /// LOD variant of the preview request. Any GIF source, whatever its width up to 512, may get a
    /// player, which always runs on FrameToken and counts against the viewport budget. Static LOD
    /// decodes never use the disk preview cache, and their priority is floored at 1.
    /// </summary>
    public bool RequestLod(string path, int decodeWidth, int priority = 5)
    {
        var key = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Lod, path, decodeWidth);
        if (IsGifSource(path))
        {
            if (_gifPlayers.TryGetValue(key, out var existingGif))
            {
                existingGif.Touch();
                return false;
            }

            var isKnownStill = _gifAnimationKinds.TryGetValue(path, out var isAnimated) && !isAnimated;
            var isKnownStaticOnly = _staticOnlyGifPaths.ContainsKey(path);
            var fitsGifPlayerBudget = decodeWidth <= MaxAnimatedGifDecodeWidth &&
                                      _viewportGifPlayers.Count < MaxActiveViewportGifPlayers;
            if (!isKnownStill && !isKnownStaticOnly && fitsGifPlayerBudget)
            {
                if (!TryReserveBitmapRequest(key))
                    return false;

                var viewportGeneration = Interlocked.Read(ref _viewportGeneration);
                var gifPlayerCreated = false;
                if (!TryStartGifPlayer(key, path, decodeWidth, FrameToken, out gifPlayerCreated))
                {
                    ReleaseBitmapRequest(key);
                    return false;
                }

                if (!gifPlayerCreated)
                {
                    ReleaseBitmapRequest(key);
                    return false;
                }

                _viewportGifPlayers[key] = viewportGeneration;
                if (!_gifPlayers.ContainsKey(key))
                    _viewportGifPlayers.TryRemove(key, out _);
                return true;
            }
        }

        if (Cache.TryGet(key, out _))
            return false;

        if (!TryReserveStaticBitmapRequest(key, path, false, out var pendingRequest, out var gifSourceEpoch))
            return false;
        // The job links the frame and lifetime tokens and always carries the current generation.
        var view = FrameToken;
        var lifetime = LifetimeToken;
        var generation = Interlocked.Read(ref _viewportGeneration);
        var sourceInvalidationToken = pendingRequest!.SourceInvalidationToken;
        _scheduler.Enqueue(new(Math.Max(1, priority), async ct =>
        {
            try
            {
                using var linked = sourceInvalidationToken.CanBeCanceled
                    ? CancellationTokenSource.CreateLinkedTokenSource(
                        ct,
                        view,
                        lifetime,
                        sourceInvalidationToken)
                    : CancellationTokenSource.CreateLinkedTokenSource(
                        ct,
                        view,
                        lifetime);
                var bmp = await WicDecode.DecodeToWidthAsync(path, decodeWidth, linked.Token);
                if (WicDecode.IsFailurePlaceholder(bmp))
                {
                    RecordBitmapDecodeFailureIfCurrent(key, path, gifSourceEpoch);
                    return;
                }

                if (!TryPublishStaticBitmap(key, path, gifSourceEpoch, bmp))
                    return;
                _failedBitmapRetryAfterUtcTicks.TryRemove(key, out _);
                RaiseBitmapAvailable(path);
            }
            finally
            {
                ReleaseBitmapRequest(key, pendingRequest);
            }
        }, "lod", generation, () => ReleaseBitmapRequest(key, pendingRequest)));
        return true;
    }

    /// <summary>
    /// Makes sure a tile pyramid exists for an item. If the item's manifest matches the computed
    /// id, schema version 2, source path, stamp, tile size, normalized bootstrap detail and maximum
    /// detail, and its first level is ready or available, that level is marked ready and nothing is
    /// built. Otherwise the old pyramid is invalidated, the item takes the new id, and one build
    /// job per id is queued.
    /// </summary>
    public void EnsurePyramidAsync(
        ImageItemViewModel item,
        string sourcePath,
        int tileSize,
        int prebuildMaxDetail,
        int maximumDetail)
    {
        if (!CanAcceptBackgroundBuildRequest)
            return;

        var stamp = item.SourceStamp;
        var pid = item.GetPyramidId(sourcePath, tileSize, prebuildMaxDetail, maximumDetail);
        var manifest = item.Manifest;
        // The first manifest level serves as the bootstrap level.
        var bootstrapLevel = manifest?.Levels is { Count: > 0 } levels ? levels[0] : null;
        var hasReadyBootstrap = bootstrapLevel is not null && IsLevelReady(pid, bootstrapLevel.Downscale);
        if (manifest is not null &&
            item.PyramidId.Equals(pid, StringComparison.OrdinalIgnoreCase) &&
            manifest.SchemaVersion == 2 &&
            string.Equals(manifest.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase) &&
            manifest.SourceLastWriteTicks == stamp.LastWriteTicks &&
            manifest.FileSize == stamp.FileSize &&
            manifest.TileSize == tileSize &&
            manifest.BootstrapMaxDetail ==
            TilePyramidStore.NormalizeBootstrapDetail(tileSize, prebuildMaxDetail) &&
            manifest.MaximumDetail == Math.Max(1, maximumDetail) &&
            bootstrapLevel is not null &&
            (hasReadyBootstrap ||
             _tileStore.IsLevelAvailable(pid, bootstrapLevel, tileSize)))
        {
            if (!hasReadyBootstrap)
                MarkLevelReady(pid, bootstrapLevel.Downscale);
            return;
        }

        if (manifest is not null)
        {
            var oldPyramidId = item.PyramidId;
            item.InvalidatePyramid();
            if (!string.IsNullOrWhiteSpace(oldPyramidId))
                InvalidatePyramid(oldPyramidId);
        }

        item.PyramidId = pid;
        // Only one build per pyramid id can be pending.
        if (!_pendingPyramids.TryAdd(pid, 0)) return;

        // Priority 50 on the build scheduler.
        _buildScheduler.Enqueue(new(50, async ct =>
        {
            try
            {
                var m = await _tileStore.EnsurePyramidAsync(
                    sourcePath,
                    stamp.LastWriteTicks,
                    stamp.FileSize,
                    tileSize,
                    prebuildMaxDetail,
                    maximumDetail,
                    ct);
                // Only levels the store reports available are marked ready.
                foreach (var level in m.Levels)
                    if (_tileStore.IsLevelAvailable(pid, level, m.TileSize))
                        MarkLevelReady(pid, level.Downscale);
                await PublishPyramidManifestAsync(
                    item,
                    m,
                    pid,
                    sourcePath,
                    stamp,
                    ct).ConfigureAwait(false);
            }
            finally
            {
                // Invalidated fires on completion, failure or discard, so the view redraws and can
                // ask again.
                _pendingPyramids.TryRemove(pid, out _);
                Invalidated?.Invoke();
            }
        }, "pyramid",
        OnDiscarded: () =>
        {
            _pendingPyramids.TryRemove(pid, out _);
            Invalidated?.Invoke();
        }));
    }

    /// <summary>
    /// Applies the manifest to the item only if the item still points at the same pyramid id,
    /// preferred source and stamp, so a newer request always wins. The work runs inline when there
    /// is no dispatcher or the caller is already on it, and it is skipped once dispatcher shutdown
    /// has started.
    /// </summary>
    private async Task PublishPyramidManifestAsync(
        ImageItemViewModel item,
        TilePyramidManifest manifest,
        string pyramidId,
        string sourcePath,
        FileStamp sourceStamp,
        CancellationToken cancellationToken)
    {
        var dispatcher = _uiDispatcher;
        void Publish()
        {
            if (!item.PyramidId.Equals(pyramidId, StringComparison.OrdinalIgnoreCase) ||
                !item.GetPreferredImageSource().Equals(sourcePath, StringComparison.OrdinalIgnoreCase) ||
                item.SourceStamp != sourceStamp)
                return;
            item.SetPyramidManifest(manifest);
        }

        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Publish();
            return;
        }
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return;

        await dispatcher.InvokeAsync(
            Publish,
            System.Windows.Threading.DispatcherPriority.Background,
            cancellationToken).Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one level unless it is ready, already pending or build capacity is full. Afterwards
    /// the level is marked ready or unavailable from IsLevelAvailable with the given ow, oh and
    /// tile size, and the pending mark is cleared on every path.
    /// </summary>
    public void EnsureLevelAsync(
        string pyramidId,
        string path,
        long lastWriteTicks,
        long fileSize,
        int tileSize,
        int downscale,
        int ow,
        int oh,
        int priority = 20)
    {
        if (IsLevelReady(pyramidId, downscale))
            return;
        if (!CanAcceptBackgroundBuildRequest)
            return;
        if (!_pendingLevels.TryAdd((pyramidId, downscale), 0)) return;

        var lifetime = LifetimeToken;
        _buildScheduler.Enqueue(new(priority, async ct =>
        {
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
                await _tileStore.EnsureLevelAsync(
                    pyramidId,
                    path,
                    lastWriteTicks,
                    fileSize,
                    tileSize,
                    downscale,
                    ow,
                    oh,
                    linked.Token);
                if (_tileStore.IsLevelAvailable(pyramidId, downscale, ow, oh, tileSize))
                    MarkLevelReady(pyramidId, downscale);
                else
                    MarkLevelUnavailable(pyramidId, downscale);
            }
            finally
            {
                _pendingLevels.TryRemove((pyramidId, downscale), out _);
                Invalidated?.Invoke();
            }
        }, "build_level",
        OnDiscarded: () =>
        {
            _pendingLevels.TryRemove((pyramidId, downscale), out _);
            Invalidated?.Invoke();
        }));
    }

    /// <summary>
    /// Queues tile loads in the given order and stops at the first tile refused for capacity, so
    /// later tiles are not queued. Tiles already cached or already in flight are skipped. Each job
    /// rechecks readiness before loading, and a missing tile or an IO or access error marks the
    /// level unavailable and invalidates the pyramid in the tile store.
    /// </summary>
    public void RequestTiles(
        string pyramidId,
        TilePyramidManifest.Level level,
        IEnumerable<(int tx, int ty, int pri)> tiles)
    {
        var view = FrameToken;
        var lifetime = LifetimeToken;
        foreach (var (tx, ty, pri) in tiles)
        {
            if (!CanAcceptViewportBitmapRequest)
                break;

            var key = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Tile, pyramidId, level.Downscale, tx, ty);
            if (Cache.TryGet(key, out _))
                continue;
            if (!TryReserveBitmapRequest(key))
                continue;

            _scheduler.Enqueue(new(pri, async ct =>
            {
                try
                {
                    // The level may have been unmarked since the job was queued.
                    if (!IsLevelReady(pyramidId, level.Downscale))
                        return;
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, view, lifetime);
                    var bmp = await _tileStore.LoadTileAsync(
                        pyramidId,
                        level.Downscale,
                        tx,
                        ty,
                        linked.Token);
                    if (bmp is null)
                    {
                        MarkLevelUnavailable(pyramidId, level.Downscale);
                        _tileStore.InvalidatePyramid(pyramidId);
                        Invalidated?.Invoke();
                        return;
                    }

                    Cache.Add(key, bmp);
                    // Touches the pyramid's disk-cache entry after a successful load.
                    _diskCache.Touch(pyramidId);
                    Invalidated?.Invoke();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    MarkLevelUnavailable(pyramidId, level.Downscale);
                    _tileStore.InvalidatePyramid(pyramidId);
                    Invalidated?.Invoke();
                }
                finally
                {
                    ReleaseBitmapRequest(key);
                }
            }, "tile", Interlocked.Read(ref _viewportGeneration), () => ReleaseBitmapRequest(key)));
        }
    }

    /// <summary>
    /// Key for persistence bookkeeping: the cache key plus the file stamp, so a changed file gives
    /// a different key. Equality and hashing use both members.
    /// </summary>
    private readonly struct PreviewPersistenceKey : IEquatable<PreviewPersistenceKey>
    {
        public PreviewPersistenceKey(UnifiedBitmapCache.Key CacheKey, FileStamp Stamp)
        {
            this.CacheKey = CacheKey;
            this.Stamp = Stamp;
        }

        public UnifiedBitmapCache.Key CacheKey { get; init; }
        public FileStamp Stamp { get; init; }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("PreviewPersistenceKey");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("CacheKey = ");
            builder.Append(CacheKey.ToString());
            builder.Append(", Stamp = ");
            builder.Append(Stamp.ToString());
            return true;
        }

        public static bool operator !=(PreviewPersistenceKey left, PreviewPersistenceKey right) => !(left == right);

        public static bool operator ==(PreviewPersistenceKey left, PreviewPersistenceKey right) => left.Equals(right);

        public override int GetHashCode()
        {
            return EqualityComparer<UnifiedBitmapCache.Key>.Default.GetHashCode(CacheKey) * -1521134295 +
                   EqualityComparer<FileStamp>.Default.GetHashCode(Stamp);
        }

        public override bool Equals(object? obj) => obj is PreviewPersistenceKey key && Equals(key);

        public bool Equals(PreviewPersistenceKey other) =>
            EqualityComparer<UnifiedBitmapCache.Key>.Default.Equals(CacheKey, other.CacheKey) &&
            EqualityComparer<FileStamp>.Default.Equals(Stamp, other.Stamp);

        public void Deconstruct(out UnifiedBitmapCache.Key CacheKey, out FileStamp Stamp)
        {
            CacheKey = this.CacheKey;
            Stamp = this.Stamp;
        }
    }

    /// <summary>
    /// Data needed to queue a write again later: path, stamp and decode width, compared by value.
    /// </summary>
    private readonly struct PreviewPersistenceRetry : IEquatable<PreviewPersistenceRetry>
    {
        public PreviewPersistenceRetry(string Path, FileStamp Stamp, int DecodeWidth)
        {
            this.Path = Path;
            this.Stamp = Stamp;
            this.DecodeWidth = DecodeWidth;
        }

        public string Path { get; init; }
        public FileStamp Stamp { get; init; }
        public int DecodeWidth { get; init; }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("PreviewPersistenceRetry");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Path = ");
            builder.Append((object?) Path);
            builder.Append(", Stamp = ");
            builder.Append(Stamp.ToString());
            builder.Append(", DecodeWidth = ");
            builder.Append(DecodeWidth.ToString());
            return true;
        }

        public static bool operator !=(PreviewPersistenceRetry left, PreviewPersistenceRetry right) => !(left == right);

        public static bool operator ==(PreviewPersistenceRetry left, PreviewPersistenceRetry right) => left.Equals(right);

        public override int GetHashCode()
        {
            return (EqualityComparer<string>.Default.GetHashCode(Path) * -1521134295 +
                    EqualityComparer<FileStamp>.Default.GetHashCode(Stamp)) * -1521134295 +
                   EqualityComparer<int>.Default.GetHashCode(DecodeWidth);
        }

        public override bool Equals(object? obj) => obj is PreviewPersistenceRetry retry && Equals(retry);

        public bool Equals(PreviewPersistenceRetry other) =>
            EqualityComparer<string>.Default.Equals(Path, other.Path) &&
            EqualityComparer<FileStamp>.Default.Equals(Stamp, other.Stamp) &&
            EqualityComparer<int>.Default.Equals(DecodeWidth, other.DecodeWidth);

        public void Deconstruct(out string Path, out FileStamp Stamp, out int DecodeWidth)
        {
            Path = this.Path;
            Stamp = this.Stamp;
            DecodeWidth = this.DecodeWidth;
        }
    }
}
