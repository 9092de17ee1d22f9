/*
 * Moves video board items to and from clipboard records and fills in missing YouTube titles in the
 * background. Clipboard entries become new items that are tied either to a packed package asset of
 * kind Video or to an existing local file. The title step has three parts:
 * QueueYouTubeTitleResolution registers one pending entry per item in
 * _pendingVideoTitleResolutions and starts ResolveYouTubeTitleAsync, and
 * CleanupVideoTitleResolutionAsync then removes the entry, unhooks its board handler and disposes
 * its cancellation source. DisposeVideoTitleResolution sets a one-time flag that blocks new
 * entries and cancels all pending ones.
 */
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Interlocked.Exchange lets only the first call proceed. Entries are only cancelled here; each
    /// running task's cleanup removes its own entry.
    /// </summary>
    private void DisposeVideoTitleResolution()
    {
        if (Interlocked.Exchange(ref _videoTitleResolutionDisposed, 1) != 0)
            return;

        foreach (var pending in _pendingVideoTitleResolutions.Values)
        {
            try
            {
                // Cancel can throw if cleanup has already disposed this source at the same moment;
                // that is ignored.
                pending.Cancellation.Cancel();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Byte enum values are clamped into range, for example a source kind of 7 becomes 3 and a
    /// provider of 5 becomes 2. Missing values use the enum default or the item's default flags.
    /// </summary>
    private static void ApplyVideoClipboardToItem(ClipboardItem ci, ImageItemViewModel item)
    {
        if (ci == null || item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return;

        item.VideoSourceKind = ci.VideoSourceKind.HasValue
            ? (VideoSourceKind)(byte)Math.Clamp((int)ci.VideoSourceKind.Value, 0, 3)
            : default;
        item.VideoProvider = ci.VideoProvider.HasValue
            ? (VideoProviderKind)(byte)Math.Clamp((int)ci.VideoProvider.Value, 0, 2)
            : default;
        item.VideoPlaybackHostKind = ci.VideoPlaybackHostKind.HasValue
            ? (VideoPlaybackHostKind)(byte)Math.Clamp((int)ci.VideoPlaybackHostKind.Value, 0, 2)
            : default;
        item.VideoUrl = ci.VideoUrl ?? string.Empty;
        item.VideoEmbedUrl = ci.VideoEmbedUrl ?? string.Empty;
        item.VideoId = ci.VideoId ?? string.Empty;
        item.VideoPosterPath = ci.VideoPosterPath ?? string.Empty;
        item.VideoTitle = ci.VideoTitle ?? string.Empty;
        item.VideoDurationSeconds = ci.VideoDurationSeconds;
        item.VideoAllowAutoplay = ci.VideoAllowAutoplay ?? ImageItemViewModel.DefaultVideoAllowAutoplay;
        item.VideoMuted = ci.VideoMuted ?? ImageItemViewModel.DefaultVideoMuted;
        item.VideoLoop = ci.VideoLoop ?? ImageItemViewModel.DefaultVideoLoop;
        item.VideoLastPlaybackPositionSeconds = ci.VideoLastPlaybackPositionSeconds;
        item.LoadVideoTimestamps(ci.VideoTimestamps);
        // When no host kind was supplied, it is inferred from the first URL that VideoUrlParser
        // can parse.
        if (item.VideoPlaybackHostKind == default(VideoPlaybackHostKind)
            && VideoUrlParser.TryParseAny(out var descriptor, item.VideoUrl, item.VideoEmbedUrl))
        {
            item.VideoPlaybackHostKind = descriptor.PlaybackHostKind;
        }
    }

    /// <summary>
    /// Width and height of 0 or less fall back to the video default size. A path is treated as
    /// packed only if it resolves to a package asset of kind Video; otherwise it is treated as
    /// local only if the file exists.
    /// </summary>
    private ImageItemViewModel CreateClipboardVideoItem(ClipboardItem source, double x, double y)
    {
        var defaultSize = GetDefaultItemSizeForKind(ImageItemViewModel.BoardObjectKind.Video);
        var width = source.W > 0 ? source.W : defaultSize.Width;
        var height = source.H > 0 ? source.H : defaultSize.Height;
        var path = source.Path ?? string.Empty;
        var packagePath = string.Empty;
        PackedAssetRecord packedAsset = null;
        if (InRefPackageMediaSource.TryResolveAsset(path, out var parsedPackagePath, out var asset)
            && asset?.Kind == PackedAssetKind.Video)
        {
            packagePath = parsedPackagePath;
            packedAsset = asset;
        }

        var localPath = packedAsset == null && File.Exists(path) ? Path.GetFullPath(path) : string.Empty;
        // Non-local items get a stamp of zero plus the packed blob length, or 0 when there is no
        // asset.
        var fileStamp = string.IsNullOrWhiteSpace(localPath)
            ? new InRef.Models.FileStamp(0, packedAsset?.BlobLength ?? 0)
            : InRef.Models.FileStamp.FromPath(localPath);
        // The sixth argument is true only for a local-file video that has neither a packed asset
        // nor an existing file.
        var item = new ImageItemViewModel(
            localPath,
            fileStamp,
            width,
            height,
            false,
            packedAsset == null
                && source.VideoSourceKind == (byte)VideoSourceKind.LocalFile
                && string.IsNullOrWhiteSpace(localPath),
            false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Video,
            Name = source.Name ?? string.Empty,
            X = x,
            Y = y
        };
        ApplyVideoClipboardToItem(source, item);
        if (packedAsset != null)
        {
            item.PackedPackagePath = packagePath;
            item.ConfigurePackedVideo(
                packedAsset.PackedAssetId,
                packedAsset.PosterAssetId,
                packedAsset.OriginalName,
                packedAsset.MimeType,
                packedAsset.Extension,
                packedAsset.ContentHash);
            // A missing or non-positive duration from the clipboard is replaced by the asset's
            // recorded duration when it has one.
            if (!item.VideoDurationSeconds.HasValue || item.VideoDurationSeconds.Value <= 0)
                if (packedAsset.Duration.HasValue)
                    item.VideoDurationSeconds = packedAsset.Duration;
            if (item.VideoProvider == VideoProviderKind.DirectVideo
                && item.VideoSourceKind == VideoSourceKind.LocalFile)
            {
                item.VideoUrl = string.Empty;
            }
            // Builds a PNG poster reference from the asset's poster ID only when the clipboard
            // supplied no poster path.
            if (string.IsNullOrWhiteSpace(item.VideoPosterPath)
                && !string.IsNullOrWhiteSpace(packedAsset.PosterAssetId))
            {
                item.VideoPosterPath = InRefPackageMediaSource.Create(
                    packagePath,
                    packedAsset.PosterAssetId,
                    ".png",
                    packedAsset.OriginalName);
            }
        }
        else if (!string.IsNullOrWhiteSpace(localPath))
        {
            // A local video with no URL uses its full file path as the URL before local packing
            // starts.
            if (string.IsNullOrWhiteSpace(item.VideoUrl))
                item.VideoUrl = localPath;
            _packedVideoImportService.InitializePackedLocalVideo(item, localPath, 640, DefaultMaterialAssetCardSize);
        }

        // Runs for every created item, whether packed, local, or neither.
        _videoThumbnailService.EnsurePosterAvailable(item);
        return item;
    }

    /// <summary>
    /// The path prefers the packed package reference. Local-file videos fall back to the first
    /// existing file among the materialized path, the URL and the item path, and other videos leave
    /// ci.Path unchanged. Blank strings become null and timestamps are copied into new marker
    /// objects.
    /// </summary>
    private static void CopyVideoItemToClipboard(ImageItemViewModel item, ClipboardItem ci)
    {
        if (item == null || ci == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
            return;

        var packedSource = InRefPackageMediaSource.Create(
            item.PackedPackagePath,
            item.PackedAssetId,
            item.PackedExtension,
            item.PackedOriginalName);
        if (!string.IsNullOrWhiteSpace(packedSource))
        {
            ci.Path = packedSource;
        }
        else if (item.VideoSourceKind == VideoSourceKind.LocalFile)
        {
            ci.Path = new[]
                {
                    item.PackedVideoMaterializedPath,
                    item.VideoUrl,
                    item.Path
                }
                .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                    ?? string.Empty;
        }
        ci.VideoSourceKind = (byte)item.VideoSourceKind;
        ci.VideoProvider = (byte)item.VideoProvider;
        ci.VideoPlaybackHostKind = (byte)item.VideoPlaybackHostKind;
        ci.VideoUrl = string.IsNullOrWhiteSpace(item.VideoUrl) ? null : item.VideoUrl;
        ci.VideoEmbedUrl = string.IsNullOrWhiteSpace(item.VideoEmbedUrl) ? null : item.VideoEmbedUrl;
        ci.VideoId = string.IsNullOrWhiteSpace(item.VideoId) ? null : item.VideoId;
        ci.VideoPosterPath = string.IsNullOrWhiteSpace(item.VideoPosterPath) ? null : item.VideoPosterPath;
        ci.VideoTitle = string.IsNullOrWhiteSpace(item.VideoTitle) ? null : item.VideoTitle;
        ci.VideoDurationSeconds = item.VideoDurationSeconds;
        ci.VideoAllowAutoplay = item.VideoAllowAutoplay;
        ci.VideoMuted = item.VideoMuted;
        ci.VideoLoop = item.VideoLoop;
        ci.VideoLastPlaybackPositionSeconds = item.VideoLastPlaybackPositionSeconds;
        ci.VideoTimestamps = item.VideoTimestamps.Select(marker => new VideoTimestampMarker
        {
            Id = marker.Id,
            Seconds = marker.Seconds,
            Label = marker.Label
        }).ToList();
    }

    // Internal test seam: the live title task remains owned by MainViewModel, so this reads a
    // lightweight count rather than exposing the private cancellation/task state itself.
    internal int PendingVideoTitleResolutionCountForDiagnostics => _pendingVideoTitleResolutions.Count;

    /// <summary>
    /// A non-null resolver replaces the title service in ResolveYouTubeTitleAsync; setting null
    /// returns to the service.
    /// </summary>
    internal void SetYouTubeTitleResolverForDiagnostics(
        Func<string, CancellationToken, Task<string>> resolver)
    {
        _youtubeTitleResolverForDiagnostics = resolver;
    }

    /// <summary>
    /// Returns without work unless the item is a YouTube video with a valid ID and a blank title,
    /// and shutdown has not started. Each attempt is limited to 15 seconds and is cancelled when
    /// the item leaves the board's items.
    /// </summary>
    private void QueueYouTubeTitleResolution(BoardViewModel board, ImageItemViewModel item)
    {
        if (board == null
            || item == null
            || item.Kind != ImageItemViewModel.BoardObjectKind.Video
            || item.VideoProvider != VideoProviderKind.YouTube
            || !VideoUrlParser.IsValidYouTubeId(item.VideoId)
            || !string.IsNullOrWhiteSpace(item.VideoTitle)
            || Volatile.Read(ref _videoTitleResolutionDisposed) != 0)
        {
            return;
        }

        var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        NotifyCollectionChangedEventHandler boardItemsChanged = null;
        boardItemsChanged = (_, _) =>
        {
            if (!board.Items.Contains(item))
                cancellation.Cancel();
        };
        var pending = new PendingVideoTitleResolution
        {
            Board = board,
            Item = item,
            VideoId = item.VideoId,
            OriginalVideoTitle = item.VideoTitle,
            Cancellation = cancellation,
            BoardItemsChanged = boardItemsChanged
        };
        // Only one pending entry can exist per item; a second request disposes its own unused
        // source and returns before hooking the board.
        if (!_pendingVideoTitleResolutions.TryAdd(item, pending))
        {
            cancellation.Dispose();
            return;
        }

        board.Items.CollectionChanged += boardItemsChanged;
        // Not awaited; the task's finally block handles cleanup whatever the outcome.
        _ = ResolveYouTubeTitleAsync(pending);
    }

    private async Task ResolveYouTubeTitleAsync(PendingVideoTitleResolution pending)
    {
        try
        {
            // ConfigureAwait(false) keeps the resolver work off the WPF dispatcher. The
            // resulting property write is then marshaled explicitly onto the UI thread. It only runs
            // if the item still belongs to the same live board and its original YouTube ID is unchanged.
            var resolver = _youtubeTitleResolverForDiagnostics;
            var title = resolver != null
                ? await resolver(pending.VideoId, pending.Cancellation.Token).ConfigureAwait(false)
                : await _youtubeVideoTitleService
                    .TryResolveTitleAsync(pending.VideoId, pending.Cancellation.Token)
                    .ConfigureAwait(false);
            // An empty result or cancellation (from timeout, removal or shutdown) ends here, and
            // cleanup still runs.
            if (string.IsNullOrWhiteSpace(title) || pending.Cancellation.IsCancellationRequested)
                return;

            await _uiDispatcher.InvokeAsync(() =>
            {
                if (pending.Cancellation.IsCancellationRequested
                    || !pending.Board.Items.Contains(pending.Item)
                    || pending.Item.Kind != ImageItemViewModel.BoardObjectKind.Video
                    || pending.Item.VideoProvider != VideoProviderKind.YouTube
                    || !string.Equals(pending.Item.VideoId, pending.VideoId, StringComparison.Ordinal)
                    || !string.Equals(pending.Item.VideoTitle, pending.OriginalVideoTitle, StringComparison.Ordinal))
                {
                    return;
                }

                // The title is trimmed when written; no other field of the item changes.
                pending.Item.VideoTitle = title.Trim();
            }, DispatcherPriority.DataBind);
        }
        catch (OperationCanceledException)
        {
            // Expected on removal, application close, or the explicit 15s bound.
        }
        catch
        {
            // Resolver failures are intentionally silent; the extracted video ID remains usable.
        }
        finally
        {
            await CleanupVideoTitleResolutionAsync(pending).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs cleanup on the UI thread: inline when already on it, otherwise through the dispatcher
    /// at Send priority. If that dispatch throws, cleanup runs on the current thread.
    /// </summary>
    private async Task CleanupVideoTitleResolutionAsync(PendingVideoTitleResolution pending)
    {
        if (_uiDispatcher.CheckAccess())
        {
            Cleanup();
            return;
        }

        try
        {
            await _uiDispatcher.InvokeAsync(Cleanup, DispatcherPriority.Send);
        }
        catch
        {
            Cleanup();
        }

        void Cleanup()
        {
            try { pending.Board.Items.CollectionChanged -= pending.BoardItemsChanged; }
            catch { }
            // TryAdd allowed only one entry per item, so removing by item removes this entry
            // before its cancellation source is disposed.
            _pendingVideoTitleResolutions.TryRemove(pending.Item, out _);
            pending.Cancellation.Dispose();
        }
    }
}
