/*
 * Adds dropped images and parsed videos to the current board, rebuilds image, video and model
 * items from a saved board document, and runs video playback requests. AddImage measures the file,
 * centers the item on the drop point and tracks the file. For a local file that has not changed
 * since it was measured, it queues a background preparation job. That job waits on a shared gate,
 * runs the import service on the thread pool and applies its result on the UI dispatcher. A key of
 * item id, full path, write ticks and size stops a second job for the same item and file version
 * while one is pending. Packed local videos are resolved to a playable path asynchronously, and
 * starting a new request or stopping playback cancels the previous pending one. The restore
 * helpers look up packed assets by id, turn each saved item into a package media source, a
 * materialized copy or a board-relative path, and copy the saved fields onto new view models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The new item becomes the primary selection. A missing file still gets an item, flagged
    /// missing, with a zero stamp and the 512x512 fallback size. The item's center is placed on the
    /// drop point. For example, a 4000x3000 file dropped at (1000, 800) gets X = 1000 - 2000 =
    /// -1000 and Y = 800 - 1500 = -700.
    /// </summary>
    public ImageItemViewModel AddImage(string path, Point dropWorld, string? itemName = null)
    {
        // Board is read once, so the add, the selection and the queued preparation all use the
        // same board instance.
        var board = Board;
        var fileExists = File.Exists(path);
        // The stamp records the file version that was measured. QueuePackedImagePreparation later
        // compares it with the file and drops the job if the file has changed.
        var stamp = fileExists ? FileStamp.FromPath(path) : new FileStamp(0, 0);

        int w = 512, h = 512;
        var isHuge = false;
        var isUnsupported = false;
        var unsupportedReason = "";
        if (fileExists)
        {
            Exception? decodeEx;
            // A failed header read marks the item unsupported only if WicDecode already knows the
            // path as unsupported, or if the exception or its inner exception is
            // NotSupportedException. Any other failure leaves a normal image at the fallback size.
            if (!WicDecode.TryReadPixelSize(path, out w, out h, out decodeEx))
            {
                isUnsupported = WicDecode.IsKnownUnsupported(path)
                                || decodeEx is NotSupportedException
                                || decodeEx?.InnerException is NotSupportedException;
                unsupportedReason = isUnsupported
                    ? (decodeEx?.Message ?? "Unsupported format")
                    : "";
                AppLog.Warn("AddImage",
                    $"Failed to read pixel size for '{path}'. Using fallback size.",
                    decodeEx);
                // Whatever the failed read wrote to the out values is replaced by the 512
                // fallback.
                w = h = 512;
            }

            // Only the larger side is compared with HugeImageThreshold. Unsupported files are
            // never marked huge, and missing files keep the initial false.
            isHuge = !isUnsupported
                     && Math.Max(w, h) > board.Settings.HugeImageThreshold;
        }

        var item = new ImageItemViewModel(path, stamp, w, h, isHuge, isMissing: !fileExists, isUnsupported, unsupportedReason)
        {
            Name = itemName ?? string.Empty,
            X = dropWorld.X - w * 0.5,
            Y = dropWorld.Y - h * 0.5,
            Z = board.NextZ()
        };
        // Unsupported files are still added to the board; only the status line reports them.
        if (isUnsupported)
        {
            StatusText = $"Unsupported: {Path.GetFileName(path)}";
        }

        board.Add(item);
        board.SetPrimarySelection(item);

        if (fileExists)
            _watcher.Track(path);

        // Missing and unsupported files get no background preparation. The preview width comes
        // from the board settings.
        if (fileExists && !isUnsupported)
            QueuePackedImagePreparation(board, item, path, stamp, board.Settings.PreviewDecodeWidth);

        return item;
    }

    /// <summary>
    /// Returns without work for a blank path, for a path that already refers to package media, and
    /// for a file whose current stamp differs from the one measured when the item was created.
    /// </summary>
    private void QueuePackedImagePreparation(
        BoardViewModel targetBoard,
        ImageItemViewModel item,
        string sourcePath,
        FileStamp sourceStamp,
        int previewDecodeWidth)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) ||
            InRefPackageMediaSource.IsPackageMediaSource(sourcePath) ||
            !sourceStamp.Matches(sourcePath))
        {
            return;
        }

        string fullPath;
        try
        {
            // The path is made absolute so keys for the same file compare equal. If GetFullPath
            // throws, for example on invalid path characters, the request is dropped.
            fullPath = Path.GetFullPath(sourcePath);
        }
        catch
        {
            return;
        }

        var key = new PackedImagePreparationKey(
            item.Id,
            fullPath,
            sourceStamp.LastWriteTicks,
            sourceStamp.FileSize);
        // The dictionary acts as a set of keys in flight, with 0 as a dummy value. A second
        // request for the same item and file version returns here until PreparePackedImageAsync
        // removes the key in its finally block.
        if (!_pendingPackedImagePreparations.TryAdd(key, 0))
            return;

        // The item is flagged pending before the job starts. If preparation fails,
        // ClearPackedImagePreparationPending clears the flag.
        item.SetPackedPreviewPreparationPending(true);
        // The asset ids are read here and passed as values, so the background work does not read
        // them from the item.
        var packedAssetId = item.PackedAssetId;
        var packedPreviewAssetId = item.PackedPreviewAssetId;
        // A zero or negative preview width from settings is raised to 1, so -5 becomes 1.
        var safePreviewDecodeWidth = Math.Max(1, previewDecodeWidth);

        // The task is not awaited. PreparePackedImageAsync catches its own exceptions and always
        // removes its key.
        _ = PreparePackedImageAsync(
            key,
            targetBoard,
            item,
            packedAssetId,
            packedPreviewAssetId,
            safePreviewDecodeWidth);
    }

    /// <summary>
    /// Waits on the shared gate and runs the import service's preparation on the thread pool. The
    /// result is then handed to ApplyPreparedPackedImage on the application dispatcher at
    /// Background priority. Cancellation ends the job quietly. Any other exception is logged and
    /// clears the item's pending flag.
    /// </summary>
    private async Task PreparePackedImageAsync(
        PackedImagePreparationKey key,
        BoardViewModel targetBoard,
        ImageItemViewModel item,
        string? packedAssetId,
        string? packedPreviewAssetId,
        int previewDecodeWidth)
    {
        // One lifetime token serves every preparation, so cancelling it stops both jobs still
        // waiting at the gate and jobs already running.
        var token = _packedImagePreparationLifetime.Token;
        var enteredGate = false;
        try
        {
            await _packedImagePreparationGate.WaitAsync(token).ConfigureAwait(false);
            // The flag is set only after the gate is entered. A cancellation during WaitAsync
            // therefore skips Release in the finally block, and the gate count stays balanced.
            enteredGate = true;

            var initialization = await Task.Run(() => _packedImageImportService.PreparePackedImageInitialization(
                key.SourcePath,
                packedAssetId,
                packedPreviewAssetId,
                previewDecodeWidth,
                token,
                GetImportsDir()), token).ConfigureAwait(false);

            // Checking again after the work returns drops a result that finished just as
            // cancellation was requested.
            token.ThrowIfCancellationRequested();

            // If there is no application dispatcher, or it is shutting down, the result is
            // discarded and the pending flag is left as it is. The finally block still removes the
            // key.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            await dispatcher.InvokeAsync(
                () => ApplyPreparedPackedImage(targetBoard, item, key, initialization),
                DispatcherPriority.Background,
                token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Warn(
                "ImageImport",
                $"Background package preparation failed for '{key.SourcePath}'.",
                ex);
            // On failure the pending flag is cleared, so the item does not keep showing a
            // preparation that will never finish.
            ClearPackedImagePreparationPending(key, targetBoard, item);
        }
        finally
        {
            if (enteredGate)
            {
                try
                {
                    // If the gate has already been disposed, the release is skipped without error.
                    _packedImagePreparationGate.Release();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            // The key is removed in every outcome, including cancellation and the early dispatcher
            // return, so a later request for the same item and file can queue again.
            _pendingPackedImagePreparations.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Runs ClearCore at once when called on the UI thread. Otherwise it posts ClearCore at
    /// Background priority, unless the UI dispatcher is shutting down.
    /// </summary>
    private void ClearPackedImagePreparationPending(
        PackedImagePreparationKey key,
        BoardViewModel targetBoard,
        ImageItemViewModel item)
    {
        void ClearCore()
        {
            // Does nothing if the board was replaced after the job started.
            if (!ReferenceEquals(Board, targetBoard))
                return;

            // The item is looked up by id in the board's current items, so an item that was
            // removed in the meantime is ignored.
            var current = targetBoard.Items.FirstOrDefault(i => i.Id == item.Id);
            if (current == null)
                return;

            // A key is rebuilt from the item's current source. The flag is cleared only if this
            // key equals the failed job's key and no preview asset id has been assigned. A newer
            // job for a changed file therefore keeps its pending state.
            var currentKey = new PackedImagePreparationKey(
                current.Id,
                current.NormalizedSourcePath,
                current.SourceLastWriteTicks,
                current.SourceFileSize);
            if (currentKey == key && current.PackedPreviewAssetId == null)
                current.SetPackedPreviewPreparationPending(false);
        }

        if (_uiDispatcher.CheckAccess())
        {
            ClearCore();
            return;
        }

        if (!_uiDispatcher.HasShutdownStarted && !_uiDispatcher.HasShutdownFinished)
            _uiDispatcher.BeginInvoke(DispatcherPriority.Background, ClearCore);
    }

    /// <summary>
    /// Throws ArgumentException when VideoUrlParser cannot parse the URL.
    /// </summary>
    public ImageItemViewModel AddVideo(string sourceUrl, Point dropWorld)
    {
        if (!VideoUrlParser.TryParse(sourceUrl, out var src))
            throw new ArgumentException("Unsupported video URL.", nameof(sourceUrl));

        return AddVideoFromParsedSource(src, dropWorld);
    }

    /// <summary>
    /// Throws on a null source. Only a local-file source gives the item a path: the canonical URL,
    /// or the original URL when that is blank. The item gets a zero stamp and a size of
    /// DefaultModelCardWidth by 315, and is never huge, missing or unsupported.
    /// </summary>
    public ImageItemViewModel AddVideoFromParsedSource(
        VideoSourceDescriptor src,
        Point dropWorld,
        string? itemName = null)
    {
        if (src == null)
            throw new ArgumentNullException(nameof(src));

        var item = new ImageItemViewModel(
            src.SourceKind == VideoSourceKind.LocalFile
                ? (string.IsNullOrWhiteSpace(src.CanonicalUrl) ? src.OriginalUrl ?? string.Empty : src.CanonicalUrl)
                : string.Empty,
            new FileStamp(0, 0),
            DefaultModelCardWidth,
            315,
            false,
            false,
            false)
        {
            // Y is offset by 157.5, half of the 315 height, and X by a fixed 280. VideoUrl
            // likewise prefers the canonical URL over the original one.
            Kind = ImageItemViewModel.BoardObjectKind.Video,
            Name = itemName ?? string.Empty,
            X = dropWorld.X - 280,
            Y = dropWorld.Y - 157.5,
            Z = Board.NextZ(),
            VideoSourceKind = src.SourceKind,
            VideoProvider = src.Provider,
            VideoPlaybackHostKind = src.PlaybackHostKind,
            VideoUrl = string.IsNullOrWhiteSpace(src.CanonicalUrl) ? src.OriginalUrl ?? string.Empty : src.CanonicalUrl,
            VideoEmbedUrl = src.EmbedUrl ?? string.Empty,
            VideoId = src.VideoId ?? string.Empty,
            VideoPosterPath = src.PosterUrl ?? string.Empty,
            VideoTitle = src.SuggestedTitle ?? string.Empty,
            VideoAllowAutoplay = true,
            VideoMuted = true,
            VideoLoop = true
        };

        // The poster is ensured before the item is added to the board.
        _videoThumbnailService.EnsurePosterAvailable(item);

        var board = Board;
        board.Add(item);
        board.SetPrimarySelection(item);
        PreferSelectionDetails();
        // The board captured above is passed on with the item, so the title lookup stays tied to
        // this board.
        QueueYouTubeTitleResolution(board, item);
        return item;
    }

    /// <summary>
    /// Returns false for null, for a non-video item, and for an item not on the current board. For
    /// a packed local direct video, true means only that loading has started. Any later failure
    /// appears as a status message.
    /// </summary>
    public bool RequestPlayVideo(ImageItemViewModel? item)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return false;
        if (!Board.Items.Any(i => i.Id == item.Id))
            return false;

        if (item.VideoProvider == VideoProviderKind.DirectVideo &&
            item.VideoSourceKind == VideoSourceKind.LocalFile &&
            !string.IsNullOrWhiteSpace(item.PackedPackagePath) &&
            !string.IsNullOrWhiteSpace(item.PackedAssetId))
        {
            // The previous pending request is cancelled and disposed before the field takes the
            // new source.
            CancelPendingVideoPlaybackRequest();
            var cancellation = new CancellationTokenSource();
            _pendingVideoPlaybackCancellation = cancellation;
            _ = CompletePackedVideoPlaybackRequestAsync(item, cancellation);
            ShowTransientStatus($"Loading video: {item.VideoDisplayLabel}");
            return true;
        }

        // The synchronous path also cancels any pending request, so an older packed load cannot
        // open its video after this one.
        CancelPendingVideoPlaybackRequest();
        return OpenResolvedVideoPlayback(item);
    }

    /// <summary>
    /// Checks again that the item can play and is still on the board. The playback properties are
    /// raised and the performance state refreshed whenever Open has been called, even if Open
    /// returns false.
    /// </summary>
    private bool OpenResolvedVideoPlayback(ImageItemViewModel item)
    {
        if (!item.CanPlayVideo) return false;
        if (!Board.Items.Any(i => i.Id == item.Id))
            return false;
        var opened = _videoPlaybackCoordinator.Open(item);
        if (opened)
        {
            ShowTransientStatus($"Opened video player: {item.VideoDisplayLabel}");
        }
        Raise(nameof(VideoPlayback));
        Raise(nameof(VideoOverlayState));
        RefreshPerformanceState();
        return opened;
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context, so opening the player and showing
    /// status messages happen there. The method returns quietly if the request was cancelled or the
    /// item was removed while loading.
    /// </summary>
    private async Task CompletePackedVideoPlaybackRequestAsync(
        ImageItemViewModel item,
        CancellationTokenSource cancellation)
    {
        try
        {
            var playbackSource = await ResolveInlineVideoPlaybackSourceAsync(item, cancellation.Token).ConfigureAwait(true);
            if (cancellation.IsCancellationRequested ||
                !Board.Items.Any(boardItem => boardItem.Id == item.Id))
            {
                return;
            }

            // An empty result means no playable copy could be produced. On success the source is
            // not passed on, because the resolver has already stored it on the item.
            if (string.IsNullOrWhiteSpace(playbackSource))
            {
                ShowTransientStatus($"Could not load video: {item.VideoDisplayLabel}", durationMs: 1800);
                return;
            }

            if (!OpenResolvedVideoPlayback(item))
            {
                ShowTransientStatus($"Could not play video: {item.VideoDisplayLabel}", durationMs: 1800);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any other failure is reported only while the request is still current, that is, not
            // cancelled.
            if (!cancellation.IsCancellationRequested)
                ShowTransientStatus($"Could not load video: {item.VideoDisplayLabel}", durationMs: 1800);
        }
        finally
        {
            // The field is cleared only if it still holds this request's source, so a newer
            // request that replaced it is left alone. This request's own source is disposed in
            // every case.
            if (ReferenceEquals(_pendingVideoPlaybackCancellation, cancellation))
                _pendingVideoPlaybackCancellation = null;
            cancellation.Dispose();
        }
    }

    private void CancelPendingVideoPlaybackRequest()
    {
        // Interlocked.Exchange takes and clears the field in one step, so only one caller cancels
        // and disposes a given source.
        var cancellation = Interlocked.Exchange(ref _pendingVideoPlaybackCancellation, null);
        if (cancellation == null)
            return;

        try
        {
            // Exceptions from Cancel are swallowed, so stopping or replacing a request cannot
            // throw here.
            cancellation.Cancel();
        }
        catch
        {
        }

        cancellation.Dispose();
    }

    /// <summary>
    /// Returns empty for a non-video item or one not hosted as DirectMedia. Otherwise it tries, in
    /// order: materializing the packed asset from its package, with no fallback if that fails;
    /// revalidating a stored transient path against the content hash; the local direct path from
    /// VideoProviderRegistry; and finally a navigation URL with autoplay requested.
    /// </summary>
    internal async Task<string> ResolveInlineVideoPlaybackSourceAsync(
        ImageItemViewModel? item,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video ||
            item.VideoPlaybackHostKind != VideoPlaybackHostKind.DirectMedia)
        {
            return string.Empty;
        }

        if (item.VideoSourceKind == VideoSourceKind.LocalFile &&
            !string.IsNullOrWhiteSpace(item.PackedPackagePath) &&
            !string.IsNullOrWhiteSpace(item.PackedAssetId))
        {
            // The item's values are copied into locals before Task.Run, so the background work
            // does not read the item.
            var packagePath = item.PackedPackagePath!;
            var packedAssetId = item.PackedAssetId!;
            var originalName = item.PackedOriginalName;
            var materializedPath = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return _packedVideoPlaybackService.TryMaterializePlaybackPath(
                           packagePath,
                           packedAssetId,
                           originalName,
                           out var path,
                           cancellationToken)
                    ? path
                    : string.Empty;
            }, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            if (!string.IsNullOrWhiteSpace(materializedPath))
            {
                // The path is stored on the item. When no package path is set later, the second
                // branch revalidates this stored path instead of materializing again.
                item.PackedVideoMaterializedPath = materializedPath;
                VideoExternalLaunchService.TrustExplicitLocalFile(item, materializedPath);
                return materializedPath;
            }

            item.PackedVideoMaterializedPath = string.Empty;
            return string.Empty;
        }

        if (item.VideoSourceKind == VideoSourceKind.LocalFile &&
            !string.IsNullOrWhiteSpace(item.PackedVideoMaterializedPath) &&
            !string.IsNullOrWhiteSpace(item.PackedAssetId))
        {
            // A transient path is accepted only if InRefPackageVideoPlaybackService confirms it
            // matches the expected content hash.
            var transientHint = item.PackedVideoMaterializedPath;
            var expectedHash = item.PackedContentHash;
            var revalidatedTransientPath = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return InRefPackageVideoPlaybackService.TryValidateTransientPlaybackHint(
                           transientHint,
                           expectedHash,
                           out var path)
                    ? path
                    : string.Empty;
            }, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // A failed validation stores an empty path, so the stale path is not tried again.
            // Control then falls through to the registry lookups.
            item.PackedVideoMaterializedPath = revalidatedTransientPath;
            if (!string.IsNullOrWhiteSpace(revalidatedTransientPath))
            {
                VideoExternalLaunchService.TrustExplicitLocalFile(item, revalidatedTransientPath);
                return revalidatedTransientPath;
            }
        }

        if (VideoProviderRegistry.TryGetLocalDirectVideoPath(item, out var direct))
            return direct;

        return VideoProviderRegistry.BuildNavigationUrl(item, autoplayRequested: true);
    }

    /// <summary>
    /// Any pending packed load is cancelled even when no player is active. The label is read before
    /// Stop and Clear, so the announcement can name the video being closed.
    /// </summary>
    public void StopActiveVideoPlayback(bool announce = false, bool persistState = true)
    {
        CancelPendingVideoPlaybackRequest();

        if (!_videoPlaybackCoordinator.HasActiveItem)
            return;

        var label = _videoPlaybackCoordinator.ActiveDisplayLabel;
        // The reached position is kept on the item, so the next play resumes there.
        if (persistState && _videoPlaybackCoordinator.ActiveItem is { } video && _videoPlaybackCoordinator.PositionSeconds > 0)
            video.VideoLastPlaybackPositionSeconds = _videoPlaybackCoordinator.PositionSeconds;
        _videoPlaybackCoordinator.Stop();
        _videoOverlayState.Clear();

        if (announce)
        {
            ShowTransientStatus(string.IsNullOrWhiteSpace(label)
                ? "Closed video player"
                : $"Closed video player: {label}",
                durationMs: 1200);
        }

        Raise(nameof(VideoPlayback));
        Raise(nameof(VideoOverlayState));
        RefreshPerformanceState();
    }

    public bool IsVideoPlayerOpenFor(ImageItemViewModel? item)
    {
        // True only when this item is the coordinator's active item and a live player exists.
        return item != null && _videoPlaybackCoordinator.IsActiveItem(item) && _videoPlaybackCoordinator.HasLivePlayer;
    }

    /// <summary>
    /// Returns the default item dimensions for a board object kind.
    /// </summary>
    private static (int Width, int Height) GetDefaultItemSizeForKind(
        ImageItemViewModel.BoardObjectKind kind) => kind switch
    {
        ImageItemViewModel.BoardObjectKind.Icon      => (72,  72),
        ImageItemViewModel.BoardObjectKind.Text      => (320, 80),
        ImageItemViewModel.BoardObjectKind.FlowBox   => (260, 120),
        ImageItemViewModel.BoardObjectKind.Shape     => (220, 140),
        ImageItemViewModel.BoardObjectKind.Note      => (320, 220),
        ImageItemViewModel.BoardObjectKind.Table     => (450, 114),
        ImageItemViewModel.BoardObjectKind.Interactive =>
            ImageItemViewModel.GetInteractiveDefaultSize(ImageItemViewModel.InteractiveStyleKind.Checkbox),
        ImageItemViewModel.BoardObjectKind.Gauge     => (340, 180),
        ImageItemViewModel.BoardObjectKind.Audio     => (420, 112),
        ImageItemViewModel.BoardObjectKind.Frame     => (480, 280),
        ImageItemViewModel.BoardObjectKind.Group     => (480, 280),
        ImageItemViewModel.BoardObjectKind.Folder    => (1, 1),
        ImageItemViewModel.BoardObjectKind.Video     => (DefaultModelCardWidth, 315),
        ImageItemViewModel.BoardObjectKind.Model     => (DefaultModelCardWidth, DefaultModelCardHeight),
        _                                            => (256, 256),
    };

    /// <summary>
    /// Ids are compared case-insensitively. Null entries and blank ids are skipped, and when an id
    /// repeats, the first record wins. A null document or null asset list yields an empty map.
    /// </summary>
    private static Dictionary<string, PackedAssetRecord> BuildPackedAssetMap(BoardDocument? doc)
    {
        var assetsById = new Dictionary<string, Models.Assets.PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);
        if (doc?.PackedAssets == null)
            return assetsById;

        foreach (var asset in doc.PackedAssets)
        {
            if (asset != null && !string.IsNullOrWhiteSpace(asset.PackedAssetId) && !assetsById.ContainsKey(asset.PackedAssetId))
                assetsById.Add(asset.PackedAssetId, asset);
        }

        return assetsById;
    }

    /// <summary>
    /// A package media reference is used when the package file exists and Create returns a
    /// non-blank source. In every other case the asset's transient bytes are materialized instead.
    /// </summary>
    private string ResolvePackedAssetRuntimeSource(string? packagePath, PackedAssetRecord asset)
    {
        if (!string.IsNullOrWhiteSpace(packagePath) && File.Exists(packagePath))
        {
            var packageSource = InRefPackageMediaSource.Create(
                packagePath,
                asset.PackedAssetId,
                asset.Extension,
                asset.OriginalName);
            if (!string.IsNullOrWhiteSpace(packageSource))
                return packageSource;
        }

        return MaterializeTransientPackedAsset(asset);
    }

    private ImageItemViewModel CreateRestoredImageItem(
        BoardDocument.BoardItemDto dto,
        string? packagePath,
        string? boardDir,
        IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById,
        bool trackSourceChanges = true)
    {
        // An id that is not in the map leaves asset null, so the item is restored from dto.Path
        // instead.
        PackedAssetRecord? asset = null;
        if (dto.PackedMedia != null && !string.IsNullOrWhiteSpace(dto.PackedMedia.PackedAssetId))
            packedAssetsById.TryGetValue(dto.PackedMedia.PackedAssetId!, out asset);

        // An item counts as a linked folder item only when it has both a group id and a relative
        // path. Only such items look up a separate folder preview asset.
        var linkedFolderData = dto.LinkedFolderGroupId.HasValue && !string.IsNullOrWhiteSpace(dto.LinkedFolderRelativePath);
        Models.Assets.PackedAssetRecord? folderPreviewAsset = null;
        if (linkedFolderData)
        {
            if (!string.IsNullOrWhiteSpace(dto.PackedMedia?.PreviewAssetId))
                packedAssetsById.TryGetValue(dto.PackedMedia.PreviewAssetId!, out folderPreviewAsset);
        }
        var normalizedSourcePath = asset != null
            ? ResolvePackedAssetRuntimeSource(packagePath, asset)
            : ResolvePath(dto.Path, boardDir);
        var sourcePackage = packagePath;
        // A plain saved path that itself refers to package media is resolved back to its asset and
        // package, so the item is restored as packed.
        if (asset == null &&
            InRefPackageMediaSource.TryResolveAsset(
                normalizedSourcePath,
                out var inferredPackagePath,
                out var inferredAsset) &&
            inferredAsset != null)
        {
            asset = inferredAsset;
            sourcePackage = inferredPackagePath;
        }
        // A package media source counts as existing without a disk check. Any other source counts
        // only if the file exists on disk.
        var fileExists = !string.IsNullOrWhiteSpace(normalizedSourcePath) &&
                         (InRefPackageMediaSource.IsPackageMediaSource(normalizedSourcePath) ||
                          File.Exists(normalizedSourcePath));
        // Packed assets take a stamp built from the package (or, if none, the board's file path)
        // and the asset. Linked folder items keep the saved ticks and size. Existing plain files
        // are stamped from disk. Anything else keeps the saved values.
        var stamp = asset == null
            ? (linkedFolderData
                ? new FileStamp(dto.LastWriteTicks, dto.FileSize)
                : fileExists && !InRefPackageMediaSource.IsPackageMediaSource(normalizedSourcePath)
                    ? FileStamp.FromPath(normalizedSourcePath)
                    : new FileStamp(dto.LastWriteTicks, dto.FileSize))
            : InRefPackageMediaSource.CreateSourceStamp(
                !string.IsNullOrWhiteSpace(sourcePackage) ? sourcePackage : Board.FilePath ?? string.Empty,
                asset);
        // Width and height each prefer the asset's positive value, then the saved value for linked
        // folder items, then 512. For example, an asset of 0x0 on a linked folder item saved at
        // 300x200 gives 300x200.
        int w = asset?.Width > 0 ? asset!.Width : linkedFolderData && dto.W > 0 ? dto.W : 512, h = asset?.Height > 0 ? asset!.Height : linkedFolderData && dto.H > 0 ? dto.H : 512;
        var isHuge = false;
        var isUnsupported = false;
        var unsupportedReason = "";
        // The file header is decoded only when the file exists and neither the saved linked-folder
        // size nor the asset size is complete. An asset with width 800 and height 0 is decoded.
        if (fileExists && (!linkedFolderData || dto.W <= 0 || dto.H <= 0) && (asset == null || asset.Width <= 0 || asset.Height <= 0))
        {
            if (!WicDecode.TryReadPixelSize(normalizedSourcePath, out w, out h, out var decodeEx))
            {
                isUnsupported = WicDecode.IsKnownUnsupported(normalizedSourcePath)
                                || decodeEx is NotSupportedException
                                || decodeEx?.InnerException is NotSupportedException;
                unsupportedReason = isUnsupported
                    ? (decodeEx?.Message ?? "Unsupported format")
                    : "";
                // After a failed decode, the asset's positive dimensions are used, or 512. Saved
                // linked-folder dimensions are not reused here.
                w = asset?.Width > 0 ? asset.Width : 512;
                h = asset?.Height > 0 ? asset.Height : 512;
            }
        }

        isHuge = fileExists && !isUnsupported && Math.Max(w, h) > Board.Settings.HugeImageThreshold;
        // Only plain local files of non-linked items are watched, and only when the caller asks
        // for change tracking.
        if (trackSourceChanges && fileExists && !linkedFolderData && !InRefPackageMediaSource.IsPackageMediaSource(normalizedSourcePath))
            _watcher.Track(normalizedSourcePath);
        // A linked folder item with a packed preview is not marked missing, even when its source
        // cannot be found.
        var usePackedFolderIconPreview = linkedFolderData && folderPreviewAsset != null;

        var item = new ImageItemViewModel(normalizedSourcePath, stamp, w, h, isHuge, isMissing: !fileExists && !usePackedFolderIconPreview, isUnsupported, unsupportedReason)
        {
            Id = dto.Id == Guid.Empty ? Guid.NewGuid() : dto.Id,
            ParentId = dto.ParentId,
            FolderId = dto.FolderId,
            LinkedFolderGroupId = dto.LinkedFolderGroupId,
            LinkedFolderRelativePath = dto.LinkedFolderRelativePath ?? string.Empty,
            Name = dto.Name ?? string.Empty,
            Kind = ImageItemViewModel.BoardObjectKind.Image,
            X = dto.X,
            Y = dto.Y,
            Scale = dto.Scale,
            Rotation = dto.Rotation,
            FlipHorizontal = dto.FlipHorizontal,
            FlipVertical = dto.FlipVertical,
            Z = dto.Z,
            Locked = dto.Locked,
            Opacity = dto.Opacity
        };
        item.ImageWarp.CopyFrom(dto.ImageWarp);
        // The saved size becomes the virtual pixel size only for non-linked items, and only when
        // both dimensions are positive.
        if (!linkedFolderData && dto.W > 0 && dto.H > 0)
            item.SetVirtualPixelSize(dto.W, dto.H);

        if (asset != null)
        {
            item.PackedPackagePath = sourcePackage;
            // The preview id saved on the item takes precedence over the asset record's own
            // preview id.
            item.ConfigurePackedImage(
                asset.PackedAssetId,
                dto.PackedMedia?.PreviewAssetId ?? asset.PreviewAssetId,
                asset.OriginalName,
                asset.MimeType,
                asset.Extension,
                asset.ContentHash);
        }
        else if (folderPreviewAsset != null)
        {
            // The preview bytes are written to a transient file only when there is no package and
            // the preview asset carries encoded bytes.
            var previewSourcePath = string.IsNullOrWhiteSpace(sourcePackage) &&
                                    folderPreviewAsset.TransientEncodedBytes != null &&
                                    folderPreviewAsset.TransientEncodedBytes.Length > 0
                ? MaterializeTransientPackedAsset(folderPreviewAsset)
                : null;
            item.PackedPackagePath = sourcePackage;
            // A null main asset id configures the item with only the preview packed. The display
            // name comes from the saved path, or from the relative path when the saved path is
            // blank.
            item.ConfigurePackedImage(
                null,
                folderPreviewAsset.PackedAssetId,
                Path.GetFileName(string.IsNullOrWhiteSpace(dto.Path) ? dto.LinkedFolderRelativePath : dto.Path),
                null,
                Path.GetExtension(dto.Path),
                null,
                normalizedSourcePath,
                previewSourcePath);
            if (folderPreviewAsset.TransientEncodedBytes != null &&
                folderPreviewAsset.TransientEncodedBytes.Length > 0)
            {
                item.SetPackedPreviewBytes(folderPreviewAsset.TransientEncodedBytes);
            }
        }
        // The raster document is restored against sourcePackage, which may be the package inferred
        // from the source path above.
        item.RasterDocument = RestoreRasterDocument(dto.RasterDocument, sourcePackage, packedAssetsById);
        return item;
    }

    private void ApplyPackedMediaToVideoItem(
        BoardDocument.BoardItemDto dto,
        ImageItemViewModel item,
        string? packagePath,
        IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        // Leaves the item unchanged when packed media is absent, the item is not a video, the
        // asset id is blank, or the id is not in the map.
        if (dto?.PackedMedia == null || item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return;

        if (string.IsNullOrWhiteSpace(dto.PackedMedia.PackedAssetId))
            return;

        if (!packedAssetsById.TryGetValue(dto.PackedMedia.PackedAssetId!, out var videoAsset))
            return;

        var materializedVideoPath = string.Empty;
        // The video bytes are written to a transient file only when there is no package path to
        // read them from.
        if (string.IsNullOrWhiteSpace(packagePath) && videoAsset.TransientEncodedBytes != null && videoAsset.TransientEncodedBytes.Length > 0)
        {
            materializedVideoPath = MaterializeTransientPackedAsset(videoAsset);
        }

        item.PackedPackagePath = packagePath;
        item.ConfigurePackedVideo(
            videoAsset.PackedAssetId,
            dto.PackedMedia.PosterAssetId ?? videoAsset.PosterAssetId,
            videoAsset.OriginalName,
            videoAsset.MimeType,
            videoAsset.Extension,
            videoAsset.ContentHash,
            videoMaterializedPath: materializedVideoPath);

        // The asset's duration is used only when the item has no duration or a non-positive one.
        if ((item.VideoDurationSeconds ?? 0d) <= 0d && videoAsset.Duration.HasValue)
            item.VideoDurationSeconds = videoAsset.Duration;

        if (!string.IsNullOrWhiteSpace(item.PackedPosterAssetId))
        {
            packedAssetsById.TryGetValue(item.PackedPosterAssetId!, out var posterAsset);
            // If the poster id is not in the map, a placeholder record is used: .png extension and
            // a name taken from the video's file name, so clip.mp4 becomes clip.poster.png.
            item.VideoPosterPath = ResolvePackedAssetRuntimeSource(packagePath, posterAsset ?? new PackedAssetRecord
            {
                PackedAssetId = item.PackedPosterAssetId!,
                Extension = ".png",
                OriginalName = Path.GetFileNameWithoutExtension(videoAsset.OriginalName) + ".poster.png"
            });
        }

        // For a packed local direct video the URL is cleared, and an empty title is filled from
        // the original file name without its extension.
        if (item.VideoProvider == VideoProviderKind.DirectVideo &&
            item.VideoSourceKind == VideoSourceKind.LocalFile)
        {
            item.VideoUrl = string.Empty;
            if (string.IsNullOrWhiteSpace(item.VideoTitle))
                item.VideoTitle = Path.GetFileNameWithoutExtension(videoAsset.OriginalName) ?? string.Empty;
        }
    }

    private static void ApplyVideoDtoToItem(BoardDocument.BoardItemDto dto, ImageItemViewModel item)
    {
        if (dto == null || item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return;

        // Each saved enum value is clamped to its range before the cast, and a missing value
        // becomes 0. For example, a saved VideoProvider of 7 becomes 2.
        item.VideoSourceKind = (VideoSourceKind)(byte)Math.Clamp((int)(dto.VideoSourceKind ?? 0), 0, 3);
        item.VideoProvider = (VideoProviderKind)(byte)Math.Clamp((int)(dto.VideoProvider ?? 0), 0, 2);
        item.VideoPlaybackHostKind = (VideoPlaybackHostKind)(byte)Math.Clamp((int)(dto.VideoPlaybackHostKind ?? 0), 0, 2);
        item.VideoUrl = dto.VideoUrl ?? string.Empty;
        item.VideoEmbedUrl = dto.VideoEmbedUrl ?? string.Empty;
        item.VideoId = dto.VideoId ?? string.Empty;
        item.VideoPosterPath = dto.VideoPosterPath ?? string.Empty;
        item.VideoTitle = dto.VideoTitle ?? string.Empty;
        item.VideoDurationSeconds = dto.VideoDurationSeconds;
        // Missing autoplay, mute and loop values take the item class's defaults.
        item.VideoAllowAutoplay = dto.VideoAllowAutoplay ?? ImageItemViewModel.DefaultVideoAllowAutoplay;
        item.VideoMuted = dto.VideoMuted ?? ImageItemViewModel.DefaultVideoMuted;
        item.VideoLoop = dto.VideoLoop ?? ImageItemViewModel.DefaultVideoLoop;
        item.VideoLastPlaybackPositionSeconds = dto.VideoLastPlaybackPositionSeconds;
        item.LoadVideoTimestamps(dto.VideoTimestamps?.Select(marker => new VideoTimestampMarker
        {
            Id = marker.Id,
            Seconds = marker.Seconds,
            Label = marker.Label ?? string.Empty
        }));

        // If the host kind is None, it is derived again by parsing the saved URL or embed URL. If
        // neither parses, it stays None.
        if (item.VideoPlaybackHostKind == VideoPlaybackHostKind.None &&
            VideoUrlParser.TryParseAny(out var parsedDesc, item.VideoUrl, item.VideoEmbedUrl))
        {
            item.VideoPlaybackHostKind = parsedDesc.PlaybackHostKind;
        }
    }

    /// <summary>
    /// A packed model is materialized from its package entry. If that throws, or there is no
    /// matching asset, the saved path is resolved against the board directory instead.
    /// </summary>
    private string ResolveRestoredModelPath(
        BoardDocument.BoardItemDto dto,
        string? packagePath,
        string? boardDir,
        IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        if (dto?.PackedMedia != null &&
            !string.IsNullOrWhiteSpace(dto.PackedMedia.PackedAssetId) &&
            packedAssetsById.TryGetValue(dto.PackedMedia.PackedAssetId!, out var asset))
        {
            try
            {
                return MaterializeRestoredModelAsset(packagePath, asset);
            }
            catch
            {
            }
        }

        return ResolvePath(dto?.Path ?? string.Empty, boardDir);
    }
}
