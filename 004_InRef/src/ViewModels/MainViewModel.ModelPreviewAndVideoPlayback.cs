/*
 * Places prepared 3D model items on the active board, keeps the 3D inspection state and
 * regenerated model preview images, and drives video playback, timestamps, external links and
 * posters for video items on the board. Model placement runs in two steps:
 * BeginPreparedModelPlacement hands a BoardModelPlacementPayload to the placement controller, and
 * the same payload later comes back to CommitPreparedModelPlacement or
 * DiscardPreparedModelPlacement. Board restores use three calls in order:
 * PrepareForVideoBoardRestore before the load, ReconcileVideoItemsAfterBoardRestore on the loaded
 * board, then ApplyVideoRestoreSummary to report. Most methods act on the active Board and raise
 * BoardCanvasInvalidateRequested after changing something visible.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using InRef.Foundation;
using InRef.Services;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using InRef.Systems.Boards.Application;
namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Starts an interactive model placement and returns whether it began. It refuses the
        /// request when the destination is not the active board, is no longer open in any tab, or
        /// the item is not a model. On refusal, and when the controller will not start, it deletes
        /// the prepared files and calls the completion with false before returning false. On
        /// success the completion is not called here.
        /// </summary>
        internal bool BeginPreparedModelPlacement(
            ImageItemViewModel item,
            BoardViewModel destinationBoard,
            bool deleteSourceOnCancel,
            Action<bool> completion)
        {
            ArgumentNullException.ThrowIfNull(item);
            ArgumentNullException.ThrowIfNull(destinationBoard);

            // The payload is built before validation so that each failure path can pass it to
            // DiscardPreparedModelPlacement and Complete.
            var payload = new BoardModelPlacementPayload(item, destinationBoard, deleteSourceOnCancel, completion);
            if (!ReferenceEquals(Board, destinationBoard)
                || !BoardTabs.Any(tab => ReferenceEquals(tab.Board, destinationBoard))
                || item.Kind != ImageItemViewModel.BoardObjectKind.Model)
            {
                DiscardPreparedModelPlacement(payload);
                payload.Complete(false);
                return false;
            }

            // A packed preview is decoded only when no override bitmap exists yet. A decode
            // failure is logged and placement still goes ahead, just without that bitmap.
            if (item.ModelPreviewBitmapOverride == null)
            {
                var previewBytes = item.GetPackedPreviewBytes();
                if (previewBytes is { Length: > 0 })
                    try
                    {
                        item.ModelPreviewBitmapOverride = DecodeModelPreview(previewBytes);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn("ModelPlacement", "Could not decode the prepared model placement preview.", ex);
                    }
            }

            var started = BoardItemPlacementController.Begin(new BoardItemPlacementRequest(
                BoardItemPlacementKind.Model,
                ImageItemViewModel.ShapePresetKind.Custom,
                ModelPlacement: payload));
            if (!started)
            {
                DiscardPreparedModelPlacement(payload);
                payload.Complete(false);
            }
            return started;
        }

        /// <summary>
        /// Finishes a placement started by BeginPreparedModelPlacement and returns the added item.
        /// It returns null, without discarding or completing the payload, when the active board has
        /// changed, its tab is gone, or an item with the same Id is already on the board, which
        /// stops a double commit. The item gets the default card size and a viewport-aware scale,
        /// and is centred on centerWorld. If bounds are supplied, they replace that scale and
        /// position.
        /// </summary>
        internal ImageItemViewModel? CommitPreparedModelPlacement(
            BoardModelPlacementPayload payload,
            Point centerWorld,
            Rect? placementBoundsWorld)
        {
            ArgumentNullException.ThrowIfNull(payload);
            var destinationBoard = payload.DestinationBoard;
            var item = payload.Item;
            if (!ReferenceEquals(Board, destinationBoard)
                || !BoardTabs.Any(tab => ReferenceEquals(tab.Board, destinationBoard))
                || destinationBoard.Items.Any(candidate => candidate.Id == item.Id))
                return null;

            // The card size is set before positioning, because PositionPreparedModel reads the
            // item's pixel size to centre it.
            item.SetVirtualPixelSize(DefaultModelCardWidth, DefaultModelCardHeight);
            var viewportAwareScale = GetViewportAwarePlacementScale(1, .5, 2);
            PositionPreparedModel(item, centerWorld, viewportAwareScale);
            // When bounds are given they win over the centred placement computed just above.
            if (placementBoundsWorld is { } model3DBounds)
                ApplyModelPlacementBounds(item, model3DBounds);

            // NextZ puts the new model above the existing items in stacking order.
            item.Z = destinationBoard.NextZ();
            AddPreparedModelToBoard(destinationBoard, item);
            return item;
        }

        internal void DiscardPreparedModelPlacement(BoardModelPlacementPayload payload)
        {
            ArgumentNullException.ThrowIfNull(payload);
            DiscardPreparedModelItem(payload.Item, payload.DeleteSourceOnCancel);
        }

        /// <summary>
        /// Clears the decoded override and deletes the preview file. The model source file is
        /// deleted only when the caller asked for that on cancel.
        /// </summary>
        private static void DiscardPreparedModelItem(ImageItemViewModel item, bool deleteSourceOnCancel)
        {
            item.ModelPreviewBitmapOverride = null;
            TryDeleteModelPreview(item.ModelPreviewPath);
            if (deleteSourceOnCancel)
                TryDeleteModelSource(item.Path);
        }

        /// <summary>
        /// Adds the item and marks the board dirty, makes it the only selection, and starts
        /// watching its file only if that file exists on disk. The selection details panel is
        /// preferred only when the destination is still the active board.
        /// </summary>
        private void AddPreparedModelToBoard(BoardViewModel destinationBoard, ImageItemViewModel item)
        {
            destinationBoard.Add(item, markDirty: true);
            destinationBoard.ReplaceSelectionWithSingleItem(item);
            if (!string.IsNullOrWhiteSpace(item.Path) && File.Exists(item.Path))
                _watcher.Track(item.Path);
            if (ReferenceEquals(Board, destinationBoard))
                PreferSelectionDetails();
        }

        /// <summary>
        /// A non-finite scale falls back to 1, and the result is clamped to [0.01, 100]. X and Y
        /// are the top-left corner, so half the scaled size is subtracted. For example, a 400-wide
        /// item at scale 0.5 is 200 wide, and a centre X of 1000 gives X = 900.
        /// </summary>
        private static void PositionPreparedModel(ImageItemViewModel item, Point centerWorld, double scale)
        {
            item.Scale = Math.Clamp(double.IsFinite(scale) ? scale : 1, 0.01, 100);
            item.X = centerWorld.X - item.PixelWidth * item.Scale * .5;
            item.Y = centerWorld.Y - item.PixelHeight * item.Scale * .5;
        }

        /// <summary>
        /// Fits the default card inside worldBounds. The bounds are ignored when empty, non-finite
        /// or not positive in size. The smaller of the two axis ratios is used, so the card never
        /// overflows either side. For a 400 by 300 card and 200 by 300 bounds, the ratios are 0.5
        /// and 1, so the scale is 0.5. The card is anchored at the top-left corner of the bounds,
        /// not centred, so the slack on the longer axis is left on the right or bottom.
        /// </summary>
        private static void ApplyModelPlacementBounds(ImageItemViewModel item, Rect worldBounds)
        {
            if (worldBounds.IsEmpty
                || !double.IsFinite(worldBounds.X) || !double.IsFinite(worldBounds.Y)
                || !double.IsFinite(worldBounds.Width) || !double.IsFinite(worldBounds.Height)
                || worldBounds.Width <= 0 || worldBounds.Height <= 0)
                return;

            var requestedScale = Math.Min(worldBounds.Width / DefaultModelCardWidth, worldBounds.Height / DefaultModelCardHeight);
            var scale = Math.Clamp(requestedScale, 0.01, 100);
            item.SetVirtualPixelSize(DefaultModelCardWidth, DefaultModelCardHeight);
            item.Scale = scale;
            item.X = worldBounds.X;
            item.Y = worldBounds.Y;
        }

        /// <summary>
        /// Best-effort delete: a missing file does nothing, and any exception is swallowed.
        /// </summary>
        private static void TryDeleteModelPreview(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same best-effort delete, used for the model source file.
        /// </summary>
        private static void TryDeleteModelSource(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the inspector for a model item that is inspectable and present on the active
        /// board, and returns false otherwise. Video playback is stopped first. Asking again for
        /// the item already being inspected keeps that inspection rather than closing it.
        /// </summary>
        public bool RequestInspectModel(ImageItemViewModel item)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Model || !item.CanInspectModel)
                return false;
            if (!Board.Items.Any(candidate => candidate.Id == item.Id))
                return false;
            StopActiveVideoPlayback(announce: false);

            var previousInspectedItem = ActiveModelItem;
            if (previousInspectedItem != null && previousInspectedItem.Id != item.Id)
                RequestCloseActiveModelInspection();

            // The property change is raised only when the render mode actually differs, so that
            // bound views are not refreshed for nothing.
            if (_activeModelRenderMode != item.ModelRenderMode)
            {
                _activeModelRenderMode = item.ModelRenderMode;
                Raise(nameof(ActiveModelRenderMode));
            }

            ActiveModelItem = item;
            ShowTransientStatus("Inspecting 3D model: " + item.ModelDisplayLabel, 1400);
            return true;
        }

        /// <summary>
        /// Does nothing when nothing is being inspected. The label is read before ActiveModelItem
        /// is cleared because the status message needs it.
        /// </summary>
        public void StopActiveModelInspection(bool announce = false)
        {
            if (ActiveModelItem == null)
                return;
            var label = ActiveModelItem.ModelDisplayLabel;
            ActiveModelItem = null;
            if (announce)
                ShowTransientStatus("Closed 3D inspection: " + label, 1200);
        }

        /// <summary>
        /// Compares by Id, so a different view-model instance with the same Id also counts as open.
        /// </summary>
        public bool IsModelInspectorOpenFor(ImageItemViewModel item)
            => item != null && ActiveModelItem?.Id == item.Id;

        /// <summary>
        /// Stores the inspector's camera and lighting values on a model item. The preview path is
        /// replaced only when a non-blank one is given. The active Board, not looked up from the
        /// item, is marked dirty, and the canvas is asked to redraw.
        /// </summary>
        public void CommitModelInspection(ImageItemViewModel item, double yawDegrees, double pitchDegrees, double zoom, double orbitLightAngleDegrees, string previewPath)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Model)
                return;
            item.ModelYawDegrees = yawDegrees;
            item.ModelPitchDegrees = pitchDegrees;
            item.ModelZoom = zoom;
            item.ModelOrbitLightAngleDegrees = orbitLightAngleDegrees;
            if (!string.IsNullOrWhiteSpace(previewPath))
                item.ModelPreviewPath = previewPath;
            Board.MarkDirtyAndEdited();
            BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-renders a model's preview from a file on disk. A materialized packed model file is
        /// preferred over the item's own source. It returns false when that file does not exist.
        /// The render uses the item's current camera, size, material, lighting and render mode.
        /// </summary>
        public async Task<bool> RefreshModelPreviewAsync(ImageItemViewModel item, CancellationToken cancellationToken = default)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Model)
                return false;

            var source = !string.IsNullOrWhiteSpace(item.PackedModelMaterializedPath)
                ? item.PackedModelMaterializedPath
                : item.GetPreferredModelSource();
            if (!File.Exists(source))
                return false;

            return await RefreshModelPreviewCoreAsync(
                item,
                Path.GetFileNameWithoutExtension(source),
                temporaryPath => _model3DPreviewService.CreatePreviewFileAsync(
                    source,
                    temporaryPath,
                    item.ModelYawDegrees,
                    item.ModelPitchDegrees,
                    item.ModelZoom,
                    item.PixelWidth,
                    item.PixelHeight,
                    cancellationToken,
                    material: item.ModelMaterial,
                    threePointLightingEnabled: item.ModelThreePointLightingEnabled,
                    keepInFrameEnabled: item.ModelKeepInFrameEnabled,
                    orbitLightAngleDegrees: item.ModelOrbitLightAngleDegrees,
                    renderMode: item.ModelRenderMode),
                cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// Re-renders from an already loaded, normalized model rather than a file. The preview file
        /// name stem comes from the item name, or "Model" when the name is blank.
        /// </summary>
        internal async Task<bool> RefreshModelPreviewAsync(
            ImageItemViewModel item,
            Model3DGroup normalizedModel,
            CancellationToken cancellationToken = default)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Model || normalizedModel == null)
                return false;

            return await RefreshModelPreviewCoreAsync(
                item,
                string.IsNullOrWhiteSpace(item.Name) ? "Model" : item.Name,
                temporaryPath => _model3DPreviewService.CreatePreviewFileAsync(
                    normalizedModel,
                    temporaryPath,
                    item.ModelYawDegrees,
                    item.ModelPitchDegrees,
                    item.ModelZoom,
                    item.PixelWidth,
                    item.PixelHeight,
                    cancellationToken,
                    material: item.ModelMaterial,
                    threePointLightingEnabled: item.ModelThreePointLightingEnabled,
                    keepInFrameEnabled: item.ModelKeepInFrameEnabled,
                    orbitLightAngleDegrees: item.ModelOrbitLightAngleDegrees,
                    renderMode: item.ModelRenderMode),
                cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// Regenerates previews for model items whose preview path fails the current preview
        /// contract check. Material assets and items that cannot be inspected are skipped. The list
        /// is copied with ToArray before any refresh changes the items. It returns how many
        /// refreshes succeeded.
        /// </summary>
        internal async Task<int> RefreshLegacyModelPreviewsAsync(
            BoardViewModel board,
            Func<bool>? canContinue = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(board);
            var legacyItems = board.Items
                .Where(item => item.Kind == ImageItemViewModel.BoardObjectKind.Model
                    && item.CanInspectModel
                    && !item.IsMaterialAsset
                    && !Model3DPreviewService.HasCurrentPreviewContract(item.ModelPreviewPath))
                .ToArray();
            var refreshed = 0;
            foreach (var item in legacyItems)
            {
                // Cancellation throws and ends the whole batch. A canContinue that returns false
                // instead stops quietly and returns the count so far.
                cancellationToken.ThrowIfCancellationRequested();
                if (canContinue?.Invoke() == false)
                    break;
                if (await RefreshModelPreviewAsync(item, cancellationToken).ConfigureAwait(true))
                    refreshed++;
            }
            return refreshed;
        }

        /// <summary>
        /// Shared render-and-publish step. It renders into a uniquely named temporary PNG beside
        /// the target, reads the bytes, and decodes and hashes them off the calling thread. If
        /// cancellation and canPublish both allow it, it moves the file over the target and then
        /// updates the item. It returns true on success and false on any failure except
        /// cancellation, which is rethrown. The finally block deletes any temporary file that was
        /// not published.
        /// </summary>
        private async Task<bool> RefreshModelPreviewCoreAsync(
            ImageItemViewModel item,
            string previewStem,
            Func<string, Task> renderPreviewAsync,
            CancellationToken cancellationToken,
            Func<bool>? canPublish = null,
            Action? commitContent = null)
        {
            previewStem = string.IsNullOrWhiteSpace(previewStem) ? "Model" : previewStem;
            var previewPath = item.ModelPreviewPath;
            // Material assets, items with no preview path, and package media sources get a fresh
            // unique PNG in the imports directory instead of reusing their current preview path.
            if (item.IsMaterialAsset || string.IsNullOrWhiteSpace(previewPath) || InRef.Services.Package.InRefPackageMediaSource.IsPackageMediaSource(previewPath))
                previewPath = UniquePath(GetImportsDir(), (item.IsMaterialAsset ? "MaterialPreview_" : "ModelPreview_") + previewStem, ".png");
            var previewDirectory = Path.GetDirectoryName(previewPath) ?? GetImportsDir();
            Directory.CreateDirectory(previewDirectory);
            // The temporary file sits in the same directory as the target, for example
            // "ModelPreview_Chair.refresh-" plus 32 hex digits plus ".png", so every refresh
            // writes to a new name.
            var temporaryPath = Path.Combine(previewDirectory, Path.GetFileNameWithoutExtension(previewPath) + ".refresh-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                await renderPreviewAsync(temporaryPath).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                var previewBytes = await File.ReadAllBytesAsync(temporaryPath, cancellationToken).ConfigureAwait(true);
                // ConfigureAwait(true) brings execution back to the captured context after
                // decoding, so the item is updated there. The bitmap is frozen, which makes it
                // usable off the thread that created it.
                var preview = await Task.Run(() =>
                {
                    var bitmap = DecodeModelPreview(previewBytes);
                    var hash = Convert.ToHexString(SHA256.HashData(previewBytes));
                    return (Bitmap: bitmap, Hash: hash);
                }, cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                // A canPublish veto returns false before anything is moved, and the finally block
                // then deletes the rendered file.
                if (canPublish?.Invoke() == false)
                    return false;
                var publishedPreviewPath = previewPath;
                try
                {
                    File.Move(temporaryPath, previewPath, overwrite: true);
                    // Clearing the temporary path tells the finally block that the file is now
                    // published and must not be deleted.
                    temporaryPath = string.Empty;
                }
                catch (IOException ex)
                {
                    // If the target cannot be replaced, the complete temporary image becomes the
                    // published preview at its own path instead.
                    publishedPreviewPath = temporaryPath;
                    temporaryPath = string.Empty;
                    AppLog.Warn("ModelPreview", "The existing preview was busy; publishing the complete refreshed image at a new path.", ex);
                }
                // The cached source for the original target path is invalidated even when the
                // image was published under the temporary name.
                _streamer.InvalidateSourcePath(previewPath);
                item.ModelPreviewPath = publishedPreviewPath;
                item.ModelPreviewBitmapOverride = preview.Bitmap;
                item.SetPackedPreviewBytes(previewBytes);
                if (item.IsMaterialAsset)
                {
                    // The asset id is derived from the image content, for example
                    // "material-ball-preview-" followed by 64 lowercase hex characters of the
                    // SHA-256 hash.
                    item.PackedPreviewAssetId = "material-ball-preview-" + preview.Hash.ToLowerInvariant();
                    item.PackedPreviewMaterializedPath = publishedPreviewPath;
                }
                commitContent?.Invoke();
                BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Warn("ModelPreview", $"Could not refresh the preview for '{previewStem}'.", ex);
                return false;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(temporaryPath))
                    TryDeleteModelPreview(temporaryPath);
            }
        }

        /// <summary>
        /// OnLoad reads every byte during EndInit, so the memory stream can be disposed as soon as
        /// this returns. Freeze makes the bitmap usable from other threads, which is needed because
        /// the caller decodes inside Task.Run.
        /// </summary>
        private static BitmapSource DecodeModelPreview(byte[] bytes)
        {
            using var stream = new MemoryStream(bytes, writable: false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Chooses the video to act on, in this order: the board's primary selected item if it is a
        /// video, then the item currently playing if it is still selected, then the first selected
        /// video. It returns null when none qualify.
        /// </summary>
        public ImageItemViewModel? GetPrimarySelectedVideoItem()
        {
            if (Board.SelectedItem is { Kind: ImageItemViewModel.BoardObjectKind.Video } selected)
                return selected;

            var active = VideoPlayback.ActiveItem;
            if (active != null && Board.Items.Any(item => item.Id == active.Id && item.IsSelected))
                return active;

            return Board.Items.FirstOrDefault(item => item.IsSelected && item.Kind == ImageItemViewModel.BoardObjectKind.Video);
        }

        /// <summary>
        /// If the item is already open or active, this toggles play and pause. Otherwise it starts
        /// playback. The announce parameter is not used here.
        /// </summary>
        public bool ToggleVideoPlayback(ImageItemViewModel item, bool announce = true)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
                return false;

            if (IsVideoPlayerOpenFor(item) || VideoPlayback.IsActiveItem(item))
            {
                VideoPlayback.RequestTogglePlayPause();
                return true;
            }

            return RequestPlayVideo(item);
        }

        /// <summary>
        /// An item that is not active has its saved position reset to 0 and is started. The active
        /// item is restarted in place.
        /// </summary>
        public bool RestartVideoPlayback(ImageItemViewModel item)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
                return false;

            if (!VideoPlayback.IsActiveItem(item))
            {
                item.VideoLastPlaybackPositionSeconds = 0d;
                return RequestPlayVideo(item);
            }

            VideoPlayback.RequestRestart();
            return true;
        }

        /// <summary>
        /// Non-finite times are rejected and negative ones clamp to 0. The position is saved on the
        /// item before seeking, so an item that is not active starts playing from that point.
        /// </summary>
        public bool SeekVideoPlayback(ImageItemViewModel item, double seconds)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video || !double.IsFinite(seconds))
                return false;

            var target = Math.Max(0, seconds);
            item.VideoLastPlaybackPositionSeconds = target;
            if (!VideoPlayback.IsActiveItem(item))
                return RequestPlayVideo(item);

            VideoPlayback.RequestSeek(target);
            return true;
        }

        /// <summary>
        /// Uses the live playback position for the active item, otherwise the last saved position,
        /// or 0 when there is none.
        /// </summary>
        public VideoTimestampMarker? AddVideoTimestamp(ImageItemViewModel item)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
                return null;

            var seconds = VideoPlayback.IsActiveItem(item)
                ? VideoPlayback.PositionSeconds
                : (item.VideoLastPlaybackPositionSeconds ?? 0d);
            var marker = item.AddVideoTimestamp(seconds);
            ShowTransientStatus("Added timestamp " + marker.DisplayLabel, 1200);
            return marker;
        }

        /// <summary>
        /// Fails without a status message when the item is not a video or the marker was not on it.
        /// </summary>
        public bool RemoveVideoTimestamp(ImageItemViewModel item, VideoTimestampMarker marker)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video || !item.RemoveVideoTimestamp(marker))
                return false;

            ShowTransientStatus("Removed timestamp " + marker.DisplayLabel, 1200);
            return true;
        }

        /// <summary>
        /// Availability is checked against the non-embed target only.
        /// </summary>
        public bool CanOpenVideoExternally(ImageItemViewModel item)
            => !string.IsNullOrWhiteSpace(GetVideoLaunchUrl(item, false));

        public string GetVideoLaunchUrl(ImageItemViewModel item, bool preferEmbed)
            => VideoExternalLaunchService.TryGetTarget(item, preferEmbed, out var target)
                ? target
                : string.Empty;

        /// <summary>
        /// The item may be null here. Any check happens inside the launch service, and the status
        /// label falls back to "Video".
        /// </summary>
        public bool OpenVideoExternally(ImageItemViewModel item, bool preferEmbed = false)
        {
            if (!VideoExternalLaunchService.TryLaunch(item, preferEmbed, out _))
                return false;

            ShowTransientStatus("Opened video link: " + (item?.VideoDisplayLabel ?? "Video"), 1200);
            return true;
        }

        /// <summary>
        /// Registers a user-chosen local file with the launch service so that it can later be
        /// opened externally.
        /// </summary>
        internal void TrustVideoForExternalOpen(ImageItemViewModel item, string localPath)
            => VideoExternalLaunchService.TrustExplicitLocalFile(item, localPath);

        public bool CanCopyVideoUrl(ImageItemViewModel item)
            => !string.IsNullOrWhiteSpace(GetVideoLaunchUrl(item, false));

        /// <summary>
        /// Returns false when there is no target, or when writing to the clipboard throws.
        /// </summary>
        public bool CopyVideoUrlToClipboard(ImageItemViewModel item, bool preferEmbed = false)
        {
            var target = GetVideoLaunchUrl(item, preferEmbed);
            if (string.IsNullOrWhiteSpace(target))
                return false;

            try
            {
                Clipboard.SetText(target);
                ShowTransientStatus("Copied video link: " + (item?.VideoDisplayLabel ?? "Video"), 1200);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A poster can be refreshed when a poster path is already set, or for a YouTube item that
        /// has a video id.
        /// </summary>
        public bool CanRefreshVideoPoster(ImageItemViewModel item)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
                return false;
            if (!string.IsNullOrWhiteSpace(item.VideoPosterPath))
                return true;
            return item.VideoProvider == VideoProviderKind.YouTube && !string.IsNullOrWhiteSpace(item.VideoId);
        }

        /// <summary>
        /// Redraws and announces only when the thumbnail service reports that the refresh was
        /// started.
        /// </summary>
        public bool RefreshVideoPoster(ImageItemViewModel item, bool announce = false)
        {
            if (!CanRefreshVideoPoster(item))
                return false;

            var refreshed = VideoThumbnails.RefreshPoster(item!);
            if (!refreshed)
                return false;

            if (announce)
                ShowTransientStatus("Refreshing poster: " + item!.VideoDisplayLabel, 1200);
            BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Raised whenever model previews, inspection values or posters change what the board
        /// canvas should draw.
        /// </summary>
        public event EventHandler? BoardCanvasInvalidateRequested;

        /// <summary>
        /// Stops audio, model inspection and video before a board is replaced. When no video is
        /// active, only the overlay state is cleared. Both properties are raised in either case so
        /// that bindings pick up the reset.
        /// </summary>
        private void PrepareForVideoBoardRestore()
        {
            StopActiveAudioPlayback(announce: false);
            StopActiveModelInspection(announce: false);
            if (VideoPlayback.HasActiveItem)
                StopActiveVideoPlayback(announce: false);
            else
                _videoOverlayState.Clear();
            Raise(nameof(VideoPlayback));
            Raise(nameof(VideoOverlayState));
        }

        /// <summary>
        /// Walks the restored board's video items and counts the totals, closed player sessions,
        /// field repairs, and playable and unplayable items. It queues title resolution for every
        /// video item and asks for posters for playable items that lack one. A null board gives an
        /// all-zero summary.
        /// </summary>
        private VideoRestoreSummary ReconcileVideoItemsAfterBoardRestore(BoardViewModel board)
        {
            var summary = new VideoRestoreSummary();
            if (board == null)
                return summary;

            foreach (var item in board.Items.Where(i => i.Kind == ImageItemViewModel.BoardObjectKind.Video))
            {
                summary.Total++;

                // The open flag is checked and cleared here, before normalizing, so that a stale
                // session is counted as a reset rather than as a repair.
                if (item.IsVideoPlayerOpen)
                {
                    item.IsVideoPlayerOpen = false;
                    summary.ResetSessions++;
                }

                var repairCount = NormalizeRestoredVideoItem(item);
                if (repairCount > 0)
                    summary.Repaired += repairCount;

                QueueYouTubeTitleResolution(board, item);

                if (item.CanPlayVideo)
                {
                    summary.Playable++;
                    if (!item.HasVideoPoster)
                    {
                        summary.PosterPending++;
                        _videoThumbnailService.EnsurePosterAvailable(item);
                    }
                }
                else
                {
                    summary.Unplayable++;
                }
            }

            return summary;
        }

        /// <summary>
        /// Fills only empty or Unknown video fields from the descriptor parsed from the item's URL
        /// or embed URL, and never overwrites values that are already set. It then fixes missing
        /// local posters and blanks malformed URLs. It returns the number of fields changed.
        /// </summary>
        private int NormalizeRestoredVideoItem(ImageItemViewModel item)
        {
            if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Video)
                return 0;

            var repaired = 0;
            item.IsVideoPlayerOpen = false;

            if (VideoUrlParser.TryParseAny(out VideoSourceDescriptor descriptor, item.VideoUrl, item.VideoEmbedUrl))
            {
                if (item.VideoSourceKind == VideoSourceKind.Unknown)
                {
                    item.VideoSourceKind = descriptor.SourceKind;
                    repaired++;
                }

                if (item.VideoProvider == VideoProviderKind.Unknown)
                {
                    item.VideoProvider = descriptor.Provider;
                    repaired++;
                }

                if (item.VideoPlaybackHostKind == VideoPlaybackHostKind.None)
                {
                    item.VideoPlaybackHostKind = descriptor.PlaybackHostKind;
                    repaired++;
                }

                if (string.IsNullOrWhiteSpace(item.VideoId) && !string.IsNullOrWhiteSpace(descriptor.VideoId))
                {
                    item.VideoId = descriptor.VideoId;
                    repaired++;
                }

                if (string.IsNullOrWhiteSpace(item.VideoUrl) && !string.IsNullOrWhiteSpace(descriptor.CanonicalUrl))
                {
                    item.VideoUrl = descriptor.CanonicalUrl;
                    repaired++;
                }

                if (string.IsNullOrWhiteSpace(item.VideoEmbedUrl) && !string.IsNullOrWhiteSpace(descriptor.EmbedUrl))
                {
                    item.VideoEmbedUrl = descriptor.EmbedUrl;
                    repaired++;
                }

                if (string.IsNullOrWhiteSpace(item.VideoPosterPath) && !string.IsNullOrWhiteSpace(descriptor.PosterUrl))
                {
                    item.VideoPosterPath = descriptor.PosterUrl;
                    repaired++;
                }
            }

            // A local poster file that no longer exists is replaced by the preferred poster source
            // when that source is usable, and cleared otherwise. It is left as is when the
            // fallback matches it ignoring case.
            if (!string.IsNullOrWhiteSpace(item.VideoPosterPath) && IsMissingLocalPosterPath(item.VideoPosterPath))
            {
                var fallback = item.GetPreferredVideoPosterSource();
                if (string.IsNullOrWhiteSpace(fallback) || IsMissingLocalPosterPath(fallback))
                {
                    item.VideoPosterPath = string.Empty;
                    repaired++;
                }
                else if (!string.Equals(item.VideoPosterPath, fallback, StringComparison.OrdinalIgnoreCase))
                {
                    item.VideoPosterPath = fallback;
                    repaired++;
                }
            }

            // Malformed URLs are cleared only while the item is not playable. The playability
            // check is repeated before the second URL because clearing the embed URL may change
            // it.
            if (!item.CanPlayVideo && !string.IsNullOrWhiteSpace(item.VideoEmbedUrl) && !LooksLikeValidAbsoluteUrl(item.VideoEmbedUrl))
            {
                item.VideoEmbedUrl = string.Empty;
                repaired++;
            }

            if (!item.CanPlayVideo && !string.IsNullOrWhiteSpace(item.VideoUrl) && !LooksLikeValidAbsoluteUrl(item.VideoUrl))
            {
                item.VideoUrl = string.Empty;
                repaired++;
            }

            return repaired;
        }

        /// <summary>
        /// Builds the status line after a restore and does nothing when the board had no videos.
        /// For example, "Opened · video 3/4 ready · links 1 · repaired 2". Pending posters are
        /// reported only when there are no unplayable links.
        /// </summary>
        private void ApplyVideoRestoreSummary(VideoRestoreSummary summary, string contextLabel)
        {
            if (summary == null || summary.Total <= 0)
                return;

            var suffix = $"{contextLabel} · video {summary.Playable}/{summary.Total} ready";
            if (summary.Unplayable > 0)
                suffix += $" · links {summary.Unplayable}";
            else if (summary.PosterPending > 0)
                suffix += $" · posters {summary.PosterPending}";
            if (summary.Repaired > 0)
                suffix += $" · repaired {summary.Repaired}";

            StatusText = suffix;
            AppLog.Info("VideoRestore", suffix);
        }

        /// <summary>
        /// Returns true only for a poster given as a local file, either a file URI or a plain path,
        /// that does not exist. Blank values, package media sources, non-file absolute URIs and any
        /// exception all return false. A relative path is checked against the process's current
        /// directory.
        /// </summary>
        private static bool IsMissingLocalPosterPath(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            if (InRef.Services.Package.InRefPackageMediaSource.IsPackageMediaSource(value))
                return false;

            try
            {
                if (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
                {
                    if (!uri.IsFile)
                        return false;
                    return !File.Exists(uri.LocalPath);
                }
            }
            catch
            {
            }

            try
            {
                if (LooksLikeValidAbsoluteUrl(value))
                    return false;
                return !File.Exists(value.Trim());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts only absolute file, http and https URIs. Other schemes and relative values
        /// return false.
        /// </summary>
        private static bool LooksLikeValidAbsoluteUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            try
            {
                if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
                    return false;
                if (uri.IsFile)
                    return true;
                return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

    #region Commands
        /// <summary>
        /// Each command is created on first access and cached in its backing field. Its can-execute
        /// reads the active Board's current state.
        /// </summary>
        public RelayCommand ClearOutlinerFiltersCommand => _clearOutlinerFiltersCommand ??= new RelayCommand(
            () => Board.ClearOutlinerFilters(),
            () => Board.HasOutlinerActiveFilter);

        public RelayCommand ToggleOutlinerSelectionOnlyCommand => _toggleOutlinerSelectionOnlyCommand ??= new RelayCommand(
            () => Board.OutlinerShowSelectionOnly = !Board.OutlinerShowSelectionOnly,
            () => Board.Items.Count > 0);

        public RelayCommand ToggleOutlinerLockedOnlyCommand => _toggleOutlinerLockedOnlyCommand ??= new RelayCommand(
            () => Board.OutlinerShowLockedOnly = !Board.OutlinerShowLockedOnly,
            () => Board.Items.Count > 0);

        public RelayCommand ToggleOutlinerIssuesOnlyCommand => _toggleOutlinerIssuesOnlyCommand ??= new RelayCommand(
            () => Board.OutlinerShowIssuesOnly = !Board.OutlinerShowIssuesOnly,
            () => Board.Items.Count > 0);

        public RelayCommand ExpandAllOutlinerCommand => _expandAllOutlinerCommand ??= new RelayCommand(
            () => Board.SetAllOutlinerExpanded(true),
            () => Board.Items.Count > 0);

        public RelayCommand CollapseAllOutlinerCommand => _collapseAllOutlinerCommand ??= new RelayCommand(
            () => Board.SetAllOutlinerExpanded(false),
            () => Board.Items.Count > 0);
        #endregion
    }
}
