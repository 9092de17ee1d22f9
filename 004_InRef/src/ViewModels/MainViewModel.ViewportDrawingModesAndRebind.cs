/*
 * Keeps the live board and its media loading in step with what the user sees and saves. After a
 * save into a package, it points each board item at its packed asset by item id, and deletes old
 * session-import files that nothing still references. It builds image and model items from
 * clipboard entries, preferring package-backed assets over plain files. It exposes the raster
 * paint sub-tool as bindable mode flags. It also drives viewport media requests: UpdateViewport
 * keeps a request generation, a sorted request order and a cursor in fields across calls, and
 * spreads a limited number of requests over successive calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// True when the zoom changes by more than about a quarter, meaning a scale ratio outside
        /// 0.75 to 1.333. It is also true when the visible centre moves more than 35% of the new
        /// rect's width or height. Example: going from scale 2 to scale 1.4 gives a ratio of 0.7,
        /// so it returns true. With a 1000-unit-wide view, a 300-unit pan stays under the 350
        /// threshold, so a pan that size alone returns false.
        /// </summary>
        private static bool RequestRegionChanged(ViewportState previous, ViewportState current)
        {
            // Both scales are clamped to 1e-6, so a zero or negative scale cannot divide by zero
            // or flip the ratio's sign.
            double previousScale = Math.Max(1e-6, previous.WorldToScreenScale);
            double scaleRatio = Math.Max(1e-6, current.WorldToScreenScale) / previousScale;
            if (scaleRatio is < 0.75 or > 1.333333) return true;
            var oldRect = previous.VisibleWorldRect;
            var newRect = current.VisibleWorldRect;
            double oldCenterX = oldRect.Left + oldRect.Width * 0.5;
            double oldCenterY = oldRect.Top + oldRect.Height * 0.5;
            double newCenterX = newRect.Left + newRect.Width * 0.5;
            double newCenterY = newRect.Top + newRect.Height * 0.5;
            // The floor of 1 world unit stops a tiny visible rect from treating every sub-unit
            // shift as a region change.
            double thresholdX = Math.Max(1, newRect.Width * 0.35);
            double thresholdY = Math.Max(1, newRect.Height * 0.35);
            return Math.Abs(oldCenterX - newCenterX) > thresholdX || Math.Abs(oldCenterY - newCenterY) > thresholdY;
        }

        /// <summary>
        /// Hands the download to the clipboard download service, using the shared HTTP client and
        /// the imports directory as the target.
        /// </summary>
        private Task<string> TryDownloadImageToLocalAsync(string url, CancellationToken ct)
            => Services.ClipboardImageDownloadService.TryDownloadAsync(_http, url, GetImportsDir(), ct);
        /// <summary>
        /// Runs after a save into a package, and does nothing if the board or document is null or
        /// the path is not a package path. Items are matched to the saved document by id and
        /// reconfigured per kind to read from packed assets. The paths they used before are
        /// collected, and only those not still referenced are deleted at the end.
        /// </summary>
        private void RebindBoardToSavedPackage(BoardViewModel board, string packagePath, BoardDocument document)
        {
            if (board == null || document == null || !InRefProjectFormat.IsPackagePath(packagePath)) return;
            var packedAssets = BuildPackedAssetMap(document);
            // GroupBy with First keeps the first saved entry when several items share an id; a
            // plain ToDictionary would throw on a duplicate key.
            var packedMediaByItemId = document.Items.Where(item => item?.PackedMedia != null)
                .GroupBy(item => item.Id)
                .ToDictionary(group => group.Key, group => group.First().PackedMedia);
            var rasterById = document.Items.Where(item => item?.RasterDocument != null)
                .GroupBy(item => item.Id)
                .ToDictionary(group => group.Key, group => group.First().RasterDocument);
            // The comparison ignores case, so one file path written in different cases is
            // collected and deleted only once.
            var oldSessionPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The saved asset catalog is registered for the package before fonts, the watermark
            // and items are rebound against it.
            Services.Package.InRefPackageResourceLifecycle.RegisterCatalog(board, packagePath, document.PackedAssets);
            RebindTextFontsToSavedPackage(board, packagePath, document);
            RebindBoardWatermarkToSavedPackage(board, packagePath, document, packedAssets);

            foreach (var item in board.Items)
            {
                // Live items with no packed reference in the saved document keep their current
                // sources untouched.
                if (!packedMediaByItemId.TryGetValue(item.Id, out var packedRef) || packedRef == null) continue;
                // A linked-folder item that has only a preview asset keeps its own file path as
                // its source. Only its preview moves into the package, and its session paths are
                // not collected for deletion.
                if (item.IsLinkedFolderItem && string.IsNullOrWhiteSpace(packedRef.PackedAssetId) && !string.IsNullOrWhiteSpace(packedRef.PreviewAssetId) && packedAssets.TryGetValue(packedRef.PreviewAssetId, out var linkedPreview))
                {
                    // Captured before ConfigurePackedImage replaces it, so the old materialized
                    // preview can be released afterwards.
                    var previousPreview = item.PackedPreviewMaterializedPath;
                    var linkedFileName = Path.GetFileName(item.Path);
                    var linkedExtension = Path.GetExtension(item.Path);
                    item.PackedPackagePath = packagePath;
                    item.ConfigurePackedImage(null, linkedPreview.PackedAssetId, linkedFileName, null, linkedExtension, null, item.Path);
                    item.SetPackedPreviewBytes(null);
                    _packedImageImportService.ReleaseLinkedFolderPreview(previousPreview);
                    continue;
                }
                // If the referenced asset id is absent from the saved catalog, the item is skipped
                // and none of its paths are queued for deletion.
                if (string.IsNullOrWhiteSpace(packedRef.PackedAssetId) || !packedAssets.TryGetValue(packedRef.PackedAssetId, out var asset)) continue;
                // Every path the item may have used is recorded before the kind-specific code
                // overwrites it. Whether each path is deleted is decided only after the loop.
                CollectSessionImportPath(oldSessionPaths, item.Path);
                CollectSessionImportPath(oldSessionPaths, item.PackedSourcePathHint);
                CollectSessionImportPath(oldSessionPaths, item.VideoUrl);
                CollectSessionImportPath(oldSessionPaths, item.VideoPosterPath);
                CollectSessionImportPath(oldSessionPaths, item.ModelPreviewPath);
                CollectSessionImportPath(oldSessionPaths, item.RasterDocument?.SourcePath);

                item.PackedPackagePath = packagePath;
                if (item.Kind == ImageItemViewModel.BoardObjectKind.Image)
                {
                    item.ConfigurePackedImage(asset.PackedAssetId, packedRef.PreviewAssetId ?? asset.PreviewAssetId, asset.OriginalName, asset.MimeType, asset.Extension, asset.ContentHash);
                    item.SetPackedOriginalBytes(null);
                    string source = item.GetPreferredImageSource();
                    // Positive asset dimensions win over the item's current pixel size. Tiling is
                    // chosen when the longer side exceeds the board threshold. Example: a
                    // 12000×3000 asset tiles under any threshold below 12000.
                    int width = asset.Width > 0 ? asset.Width : item.PixelWidth;
                    int height = asset.Height > 0 ? asset.Height : item.PixelHeight;
                    item.UpdateSource(
                        source,
                        Services.Package.InRefPackageMediaSource.CreateSourceStamp(packagePath, asset),
                        width,
                        height,
                        useTiles: Math.Max(width, height) > board.Settings.HugeImageThreshold);
                    // The raster document is rebound only for image items whose saved copy carried
                    // one.
                    if (rasterById.TryGetValue(item.Id, out var savedRaster)) RebindRasterDocumentToSavedPackage(item, savedRaster, packagePath, packedAssets);
                }
                else if (item.Kind == ImageItemViewModel.BoardObjectKind.Video)
                {
                    // The poster id in the item's packed reference takes priority over the poster
                    // id recorded on the asset.
                    item.ConfigurePackedVideo(asset.PackedAssetId, packedRef.PosterAssetId ?? asset.PosterAssetId, asset.OriginalName, asset.MimeType, asset.Extension, asset.ContentHash);
                    // For a local direct video, the URL and poster path are cleared once the
                    // packed video is configured. Their old values were already collected above as
                    // deletion candidates.
                    if (item.VideoProvider == Services.VideoProviderKind.DirectVideo && item.VideoSourceKind == Services.VideoSourceKind.LocalFile)
                    {
                        item.VideoUrl = string.Empty;
                        item.VideoPosterPath = string.Empty;
                    }
                }
                else if (item.Kind == ImageItemViewModel.BoardObjectKind.Model)
                {
                    // Either materialization may fail silently and leave an empty path; the item
                    // is still configured as packed with whatever paths were produced.
                    string modelPath = string.Empty;
                    string modelPreviewPath = string.Empty;
                    try { modelPath = _packedModelImportService.MaterializeAssetToCache(packagePath, asset); } catch { }
                    string? previewAssetId = packedRef.PreviewAssetId ?? asset.PreviewAssetId;
                    if (!string.IsNullOrWhiteSpace(previewAssetId) && packedAssets.TryGetValue(previewAssetId, out var previewAsset))
                    {
                        try { modelPreviewPath = _packedModelImportService.MaterializeAssetToCache(packagePath, previewAsset); } catch { }
                    }
                    item.ConfigurePackedModel(asset.PackedAssetId, previewAssetId, asset.OriginalName, asset.MimeType, asset.Extension, asset.ContentHash, null, modelPath, modelPreviewPath);
                    item.ModelPreviewPath = modelPreviewPath;
                    _packedModelImportService.RememberPackageMaterialTextureSources(item, packagePath, packedAssets);
                }
                else if (item.Kind == ImageItemViewModel.BoardObjectKind.Audio)
                {
                    item.ConfigurePackedAudio(asset.PackedAssetId, asset.OriginalName, asset.MimeType, asset.Extension, asset.ContentHash);
                    // The asset's duration fills in only when the item has no duration or one of
                    // zero or less.
                    if ((item.AudioDurationSeconds is null || item.AudioDurationSeconds.Value <= 0) && asset.Duration is double duration) item.AudioDurationSeconds = duration;
                    string source = item.GetPreferredAudioSource();
                    item.UpdateSource(source, Services.Package.InRefPackageMediaSource.CreateSourceStamp(packagePath, asset), item.PixelWidth, item.PixelHeight);
                }
            }

            // Collected paths still referenced elsewhere are kept; each remaining path goes to
            // TryDeleteOwnedFile.
            var referencedSessionPaths = FindReferencedSessionImports(oldSessionPaths);
            foreach (string oldPath in oldSessionPaths)
            {
                if (!referencedSessionPaths.Contains(oldPath))
                    _sessionImports.TryDeleteOwnedFile(oldPath);
            }
        }
        /// <summary>
        /// Returns without change when the document names no watermark asset or the catalog lacks
        /// it. A materialization or configuration failure is logged as a warning rather than
        /// thrown, so the rest of the rebind continues.
        /// </summary>
        private void RebindBoardWatermarkToSavedPackage(BoardViewModel board, string packagePath, BoardDocument document, IReadOnlyDictionary<string, Models.Assets.PackedAssetRecord> assets)
        {
            string? assetId = document.Security?.WatermarkPackedAssetId;
            if (string.IsNullOrWhiteSpace(assetId) || !assets.TryGetValue(assetId, out var asset) || asset == null) return;
            try
            {
                string logo = _packedImageImportService.MaterializeAssetToCache(packagePath, asset);
                board.Security.ConfigureWatermarkRuntimeAsset(logo, document.Security?.WatermarkOriginalFileName, assetId);
            }
            catch (Exception ex)
            {
                Services.AppLog.Warn("BoardSecurity", $"Could not rebind watermark logo asset '{assetId}' after save.", ex);
            }
        }
        /// <summary>
        /// A clipboard path that resolves to a packed asset counts as present without a disk check;
        /// any other path must exist on disk. The stamp comes from the package asset, else from the
        /// file, else is a zero stamp for a missing source.
        /// </summary>
        private ImageItemViewModel CreateClipboardImageItem(ClipboardItem source, double x, double y)
        {
            string requestedPath = source.Path ?? string.Empty;
            Models.Assets.PackedAssetRecord? asset = null;
            string packagePath = string.Empty;
            if (Services.Package.InRefPackageMediaSource.TryResolveAsset(requestedPath, out string resolvedPackagePath, out Models.Assets.PackedAssetRecord? resolvedAsset) && resolvedAsset != null)
            {
                packagePath = resolvedPackagePath;
                asset = resolvedAsset;
            }

            bool fileExists = asset != null || (!string.IsNullOrWhiteSpace(requestedPath) && File.Exists(requestedPath));
            var stamp = asset != null ? Services.Package.InRefPackageMediaSource.CreateSourceStamp(packagePath, asset) : fileExists ? FileStamp.FromPath(requestedPath) : new FileStamp(0L, 0L);
            // Size precedence is clipboard size, then asset size, then 512. Example: W = 0 with an
            // asset 800 wide gives 800; W = 0 with no asset gives 512.
            int width = source.W > 0 ? source.W : asset?.Width > 0 ? asset.Width : 512;
            int height = source.H > 0 ? source.H : asset?.Height > 0 ? asset.Height : 512;
            // The unsupported-format check applies only to plain file paths, not to packed assets.
            bool unsupported = asset == null && WicDecode.IsKnownUnsupported(requestedPath);
            // Tiling is chosen only for an existing, supported source whose longer side exceeds
            // the board threshold.
            bool huge = fileExists && !unsupported && Math.Max(width, height) > Board.Settings.HugeImageThreshold;

            var item = new ImageItemViewModel(requestedPath, stamp, width, height,
                useTiles: huge,
                isMissing: !fileExists,
                isUnsupported: unsupported,
                unsupportedReason: unsupported ? "Unsupported format" : string.Empty)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Image,
                X = x,
                Y = y,
            };
            item.SetVirtualPixelSize(width, height);
            if (asset != null)
            {
                item.PackedPackagePath = packagePath;
                item.ConfigurePackedImage(asset.PackedAssetId, asset.PreviewAssetId, asset.OriginalName, asset.MimeType, asset.Extension, asset.ContentHash);
            }
            else if (fileExists)
            {
                // Only plain files found on disk are handed to the file watcher; packed and
                // missing sources are not tracked.
                _watcher.Track(requestedPath);
            }
            return item;
        }
        /// <summary>
        /// A package-backed model path is materialized to a cache file, and its preview is resolved
        /// by building a package media source from the asset's preview id. A failed materialization
        /// empties the path, so the item is created as missing even though the asset resolved.
        /// </summary>
        private ImageItemViewModel CreateClipboardModelItem(ClipboardItem source, double x, double y)
        {
            string requestedModelPath = source.Path ?? string.Empty;
            string modelPath = requestedModelPath;
            string modelPreviewPath = source.ModelPreviewPath ?? string.Empty;
            Models.Assets.PackedAssetRecord? modelAsset = null;
            string packagePath = string.Empty;
            if (Services.Package.InRefPackageMediaSource.TryResolveAsset(requestedModelPath, out string resolvedPackagePath, out Models.Assets.PackedAssetRecord? resolvedModelAsset) && resolvedModelAsset != null)
            {
                packagePath = resolvedPackagePath;
                modelAsset = resolvedModelAsset;
                try { modelPath = _packedModelImportService.MaterializeAssetToCache(packagePath, modelAsset); }
                catch { modelPath = string.Empty; }
                string? previewId = modelAsset.PreviewAssetId;
                if (!string.IsNullOrWhiteSpace(previewId)
                    && Services.Package.InRefPackageMediaSource.TryResolveAsset(Services.Package.InRefPackageMediaSource.Create(packagePath, previewId, ".png", modelAsset.OriginalName), out _, out var previewAsset)
                    && previewAsset != null)
                {
                    try { modelPreviewPath = _packedModelImportService.MaterializeAssetToCache(packagePath, previewAsset); }
                    catch { modelPreviewPath = string.Empty; }
                }
            }

            // Existence is tested on the materialized or given path, not on the requested path.
            bool exists = !string.IsNullOrWhiteSpace(modelPath) && File.Exists(modelPath);
            var size = GetDefaultItemSizeForKind(ImageItemViewModel.BoardObjectKind.Model);
            // Clipboard size wins when positive, else the default model size is used. Absent view
            // settings take fixed defaults (yaw 28, pitch −18, zoom 1). A render-mode byte above 3
            // falls back to the default mode. The material is a clone, or a new default when the
            // clipboard carries none.
            var item = new ImageItemViewModel(modelPath, exists ? FileStamp.FromPath(modelPath) : new FileStamp(0L, 0L), source.W > 0 ? source.W : size.Width, source.H > 0 ? source.H : size.Height,
                useTiles: false,
                isMissing: !exists,
                isUnsupported: false,
                unsupportedReason: null)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Model,
                X = x,
                Y = y,
                ModelPreviewPath = modelPreviewPath,
                ModelYawDegrees = source.ModelYawDegrees ?? 28,
                ModelPitchDegrees = source.ModelPitchDegrees ?? -18,
                ModelZoom = source.ModelZoom ?? 1,
                ModelThreePointLightingEnabled = source.ModelThreePointLightingEnabled ?? true,
                ModelOrbitLightEnabled = source.ModelOrbitLightEnabled ?? false,
                ModelOrbitLightAngleDegrees = source.ModelOrbitLightAngleDegrees ?? 0,
                ModelKeepInFrameEnabled = source.ModelKeepInFrameEnabled ?? true,
                ModelRenderMode = source.ModelRenderMode is byte renderMode && renderMode <= 3 ? (Services.Model3DRenderMode)renderMode : default,
                ModelMaterial = source.ModelMaterial?.Clone() ?? new Models.ModelMaterialSettings(),
            };
            // A packed model is configured from its asset. A plain existing file is initialized
            // from disk and watched. A missing model gets neither.
            if (modelAsset != null)
            {
                item.PackedPackagePath = packagePath;
                item.ConfigurePackedModel(modelAsset.PackedAssetId, modelAsset.PreviewAssetId, modelAsset.OriginalName, modelAsset.MimeType, modelAsset.Extension, modelAsset.ContentHash, null, modelPath, modelPreviewPath);
            }
            else if (exists)
            {
                _packedModelImportService.InitializePackedModel(item, modelPath, modelPreviewPath);
                _watcher.Track(modelPath);
            }
            return item;
        }
        /// <summary>
        /// Unlike smudge, stamp and clone, this reads true only with the board brush tool on, not
        /// in raster image edit mode alone. Every mode setter ignores false, so switching a flag
        /// off leaves the sub-tool unchanged.
        /// </summary>
        public bool IsBoardBrushMode
        {
            get => BoardBrushToolEnabled && RasterPaintSubTool == RasterPaintSubToolKind.Brush;
            set { if (value) SelectDrawingMode(RasterPaintSubToolKind.Brush); }
        }
        public bool IsSmudgeMode
        {
            // Reads true in raster image edit mode as well as with the board brush tool on.
            get => IsDrawingMode(RasterPaintSubToolKind.Smudge);
            set { if (value) SelectDrawingMode(RasterPaintSubToolKind.Smudge); }
        }
        public bool IsStampMode
        {
            get => IsDrawingMode(RasterPaintSubToolKind.Stamp);
            set { if (value) SelectDrawingMode(RasterPaintSubToolKind.Stamp); }
        }
        public bool IsCloneMode
        {
            get => IsDrawingMode(RasterPaintSubToolKind.Clone);
            set { if (value) SelectDrawingMode(RasterPaintSubToolKind.Clone); }
        }
        public bool IsLaserMode
        {
            get => BoardBrushToolEnabled && RasterPaintSubTool == RasterPaintSubToolKind.Laser;
            set { if (value) SelectDrawingMode(RasterPaintSubToolKind.Laser); }
        }
        /// <summary>
        /// Example: switching from brush to laser drops the ceiling from 2048 to 24.
        /// </summary>
        public double RasterBrushMaximumSize => RasterPaintSubTool switch
        {
            RasterPaintSubToolKind.Laser => 24d,
            RasterPaintSubToolKind.Smudge or RasterPaintSubToolKind.Clone => 512d,
            _ => 2048d
        };
        /// <summary>
        /// Sub-tools not listed, brush included, show the brush icon.
        /// </summary>
        public System.Windows.Media.ImageSource DrawingModeIcon => RasterPaintSubTool switch
        {
            RasterPaintSubToolKind.Smudge => UI.Icons.ToolSmudge,
            RasterPaintSubToolKind.Stamp => UI.Icons.ToolStamp,
            RasterPaintSubToolKind.Clone => UI.Icons.ToolClone,
            RasterPaintSubToolKind.Laser => UI.Icons.ToolLaser,
            RasterPaintSubToolKind.Eraser => UI.Icons.ToolEraser,
            _ => UI.Icons.ToolBrush
        };
        public string DrawingModeName => RasterPaintSubTool.ToString();
        private bool IsDrawingMode(RasterPaintSubToolKind mode)
            => (BoardBrushToolEnabled || IsRasterImageEditMode) && RasterPaintSubTool == mode;
        /// <summary>
        /// Mode flags, name and size ceiling all derive from RasterPaintSubTool, so they are
        /// re-raised together after it changes.
        /// </summary>
        internal void RaiseDrawingModeBindings()
        {
            Raise(nameof(IsBoardBrushMode));
            Raise(nameof(IsSmudgeMode));
            Raise(nameof(IsStampMode));
            Raise(nameof(IsCloneMode));
            Raise(nameof(IsLaserMode));
            Raise(nameof(DrawingModeName));
            Raise(nameof(RasterBrushMaximumSize));
        }
        /// <summary>
        /// Laser reads true only with the board brush tool, so choosing it leaves raster image edit
        /// mode first. The board tool is switched on only outside edit mode.
        /// </summary>
        internal void SelectDrawingMode(RasterPaintSubToolKind mode)
        {
            if (mode == RasterPaintSubToolKind.Laser && IsRasterImageEditMode) ExitRasterImageEditMode();
            if (!IsRasterImageEditMode) BoardBrushToolEnabled = true;
            RasterPaintSubTool = mode;
            // The self-assignment sends the size through its setter again after the sub-tool
            // change. At that point RasterBrushMaximumSize already reflects the new mode, for
            // example 24 for laser.
            RasterBrushSizePx = RasterBrushSizePx;
            RaiseDrawingModeBindings();
            StatusText = mode switch
            {
                RasterPaintSubToolKind.Smudge => "Smudge · drag to blend the active image layer. Click an image to edit it.",
                RasterPaintSubToolKind.Clone => "Clone · Alt-click to set a source on the active layer, then paint. Click an image to edit it.",
                RasterPaintSubToolKind.Stamp => "Stamp · click to place the selected brush tip once.",
                RasterPaintSubToolKind.Laser => "Laser · drag to point; marks fade automatically and are never saved.",
                _ => "Brush · drag to paint.",
            };
        }

        /// <summary>
        /// The board is captured before the await. If the board changed, the tool was turned off,
        /// or another sub-tool was picked while the raster document was prepared, the stale request
        /// is dropped. Otherwise edit mode is entered, and the mode is reselected inside it so the
        /// board tool is not switched on.
        /// </summary>
        internal async Task OpenDrawingTargetAsync(ImageItemViewModel item, RasterPaintSubToolKind mode)
        {
            var board = Board;
            if (!await EnsureRasterDocumentAsync(item).ConfigureAwait(true)) return;
            if (!ReferenceEquals(board, Board) || !BoardBrushToolEnabled || RasterPaintSubTool != mode) return;
            EnterRasterImageEditCore(item);
            SelectDrawingMode(mode);
        }
        public void BeginFrame() => _streamer.BeginNewFrame();
        /// <summary>
        /// Called per view update. It may start a new request generation, rebuilds the sorted
        /// request order only when needed, then walks that order from a saved cursor. It asks items
        /// for content until the request budget, inspection budget or streamer capacity runs out,
        /// so successive calls cover the order in turns.
        /// </summary>
        public void UpdateViewport(ViewportState view, IEnumerable<ImageItemViewModel> candidateItems = null,
            bool requestMedia = true, bool overviewMediaOnly = false, bool interactionActive = false,
            Func<ImageItemViewModel, Rect, bool> hasCompleteOverview = null)
        {
            _lastViewport = view;

            // Overview mode applies when the caller forces it or the zoom is below the board's
            // cell overview threshold.
            bool overviewModeActive = overviewMediaOnly
                || view.WorldToScreenScale < Board.Settings.CellOverviewScaleThreshold;
            // A new generation starts on the first call, or when not interacting and either the
            // region changed enough or overview mode flipped. During interaction the generation
            // and the streamer frame are held.
            bool newGeneration = _requestGenerationViewport is null
                || (!interactionActive && (RequestRegionChanged(_requestGenerationViewport.Value, view)
                    || (_requestGenerationOverviewMode is bool previousOverview && previousOverview != overviewModeActive)));
            if (newGeneration)
            {
                _requestGenerationViewport = view;
                _requestGenerationOverviewMode = overviewModeActive;
                BeginFrame();
            }
            // With media requests off, the order state is reset so the next requesting call
            // rebuilds from scratch; generation tracking above still runs.
            if (!requestMedia)
            {
                _viewportRequestOrder.Clear();
                _viewportRequestOrderViewport = null;
                _viewportRequestOrderOverviewMode = null;
                _viewportRequestOrderBuiltDuringInteraction = false;
                _viewportRequestCursor = 0;
                return;
            }

            var required = view.VisibleWorldRect;
            // Inflates the visible rect by 500 screen pixels, expressed in world units. Example:
            // at scale 2, each side grows by 250 world units.
            required.Inflate(500 / Math.Max(0.0001, view.WorldToScreenScale), 500 / Math.Max(0.0001, view.WorldToScreenScale));

            bool orderChanged = _viewportRequestOrderViewport is null
                || RequestRegionChanged(_viewportRequestOrderViewport.Value, view);
            bool overviewOrderChanged = _viewportRequestOrderOverviewMode is bool previousOverviewOrder
                && previousOverviewOrder != overviewModeActive;
            // While interacting, the order is rebuilt only when the region or overview mode
            // changed. Once idle, an order built during interaction is rebuilt once, and the flag
            // set below then keeps it.
            bool rebuildOrder = newGeneration
                || (_viewportRequestOrder.Count == 0)
                || (interactionActive
                    ? (orderChanged || overviewOrderChanged)
                    : _viewportRequestOrderBuiltDuringInteraction);
            if (rebuildOrder)
            {
                var center = new Point(
                    view.VisibleWorldRect.Left + view.VisibleWorldRect.Width * .5,
                    view.VisibleWorldRect.Top + view.VisibleWorldRect.Height * .5);

                var source = candidateItems ?? Board.Items;
                // Collaboration asset materialization is queued from the unfiltered source and the
                // visible rect, before the media filters below.
                QueueVisibleCollaborationAssetMaterialization(source, view.VisibleWorldRect);

                // In overview with caller-supplied candidates, only missing items and non-media
                // kinds are dropped. Otherwise items must also touch the inflated rect and, unless
                // in overview or selected, be large enough on screen. Example: 40 world units at
                // scale 0.5 is 20 screen pixels.
                var viewportItems = overviewModeActive && candidateItems != null
                    ? source.Where(item => !item.IsMissing && (item.Kind is ImageItemViewModel.BoardObjectKind.Image
                        or ImageItemViewModel.BoardObjectKind.FrameSet or ImageItemViewModel.BoardObjectKind.Video)).ToList()
                    : source
                        .Where(item => !item.IsMissing && (item.Kind is ImageItemViewModel.BoardObjectKind.Image
                                or ImageItemViewModel.BoardObjectKind.FrameSet or ImageItemViewModel.BoardObjectKind.Video)
                            && item.RotatedWorldAabb.IntersectsWith(required)
                            && (overviewModeActive || item.IsSelected || Math.Max(item.RotatedWorldAabb.Width, item.RotatedWorldAabb.Height) * view.WorldToScreenScale
                                >= Board.Settings.MinMediaRequestScreenPixels)).ToList();
                // In overview with 1200 or more items, the list keeps source order. Otherwise
                // items touching the visible rect come first, then items by squared distance from
                // the view centre.
                _viewportRequestOrder = overviewModeActive && viewportItems.Count >= 1200
                    ? viewportItems
                    : viewportItems
                        .OrderBy(item => item.RotatedWorldAabb.IntersectsWith(view.VisibleWorldRect) ? 0 : 1)
                        .ThenBy(item =>
                        {
                            var r = item.RotatedWorldAabb;
                            double dx = r.Left + r.Width * .5 - center.X;
                            double dy = r.Top + r.Height * .5 - center.Y;
                            return dx * dx + dy * dy;
                        })
                        .ToList();
                _viewportRequestOrderViewport = view;
                _viewportRequestOrderOverviewMode = overviewModeActive;
                _viewportRequestOrderBuiltDuringInteraction = interactionActive;
                _viewportRequestCursor = 0;
            }

            int requestCount = 0, packedRequestCount = 0, expensiveRequestCount = 0;
            bool interactingOutsideOverview = interactionActive && !overviewModeActive;
            // Request budget: 44 in overview while interacting, the overview constant in overview
            // when idle, 4 when interacting at normal zoom, and the normal constant otherwise.
            int attempts = overviewModeActive
                ? (interactionActive ? 44 : MaxNewOverviewMediaRequestsPerUpdate)
                : (interactingOutsideOverview ? 4 : MaxNewMediaRequestsPerUpdate);
            // The packed-preview budget is nonzero only during interaction in overview mode.
            int packedPreviewRequestCount = overviewModeActive && interactionActive
                ? MaxNewPackedOverviewMediaRequestsPerUpdate : 0;
            const int maxExpensivePreviewRequestsDuringInteraction = MaxNewInteractiveExternalOverviewRequestsPerUpdate;
            // Example: at normal zoom while interacting, attempts is 4, so up to max(128, 32) =
            // 128 items are inspected, capped at the order's length.
            int attemptLimit = Math.Min(
                _viewportRequestOrder.Count,
                overviewModeActive ? Math.Max(64, attempts * 4) : Math.Max(128, attempts * 8));
            int inspected = 0;
            while (requestCount < attempts && inspected < attemptLimit && _streamer.CanAcceptViewportBitmapRequest)
            {
                const int maxQueuedOverviewPreviewResolves = MaxPendingOverviewBitmapRequests;
                if (overviewModeActive && !interactionActive
                    && _streamer.PendingPreviewBitmapCount >= maxQueuedOverviewPreviewResolves)
                    break;
                // While interacting at normal zoom, new requests stop once 16 preview bitmaps are
                // pending.
                if (interactingOutsideOverview && _streamer.PendingPreviewBitmapCount >= 16)
                    break;
                // During interaction in overview, the loop stops only when both lanes are
                // exhausted, packed previews and expensive previews alike; either full lane alone
                // just skips its items below.
                if (interactionActive && overviewModeActive && (packedRequestCount >= packedPreviewRequestCount
                        || _streamer.PendingCompactEmbeddedPreviewBitmapCount >= MaxPendingPackedOverviewBitmapRequests)
                    && (expensiveRequestCount >= maxExpensivePreviewRequestsDuringInteraction
                        || _streamer.PendingExpensivePreviewBitmapCount >= MaxPendingInteractiveExternalOverviewRequests))
                    break;
                // The cursor wraps to the start, so each call resumes where the last stopped and
                // items are visited in turn across calls.
                if (_viewportRequestCursor >= _viewportRequestOrder.Count) _viewportRequestCursor = 0;
                var item = _viewportRequestOrder[_viewportRequestCursor++];
                inspected++;
                // Items the caller reports as already fully covered for this view are skipped, but
                // still count as inspected.
                if (overviewModeActive && hasCompleteOverview?.Invoke(item, view.VisibleWorldRect) == true)
                    continue;
                ImageItemViewModel.ResolvedOverviewPreviewSource? overviewSource = overviewModeActive
                    ? item.ResolveOverviewPreviewSource(_videoThumbnailService)
                    : null;
                // During interaction in overview, each item is checked against its own lane's
                // budget and pending limit, and skipped if that lane is full.
                if (interactionActive && overviewModeActive)
                {
                    if (overviewSource?.IsCompactEmbeddedPackagePreview == true)
                    {
                        if (packedRequestCount >= packedPreviewRequestCount) continue;
                        if (_streamer.PendingCompactEmbeddedPreviewBitmapCount >= MaxPendingPackedOverviewBitmapRequests) continue;
                    }
                    else if (expensiveRequestCount >= maxExpensivePreviewRequestsDuringInteraction)
                        continue;
                    else if (_streamer.PendingExpensivePreviewBitmapCount >= MaxPendingInteractiveExternalOverviewRequests)
                        continue;
                }
                bool intersectsView = item.RotatedWorldAabb.IntersectsWith(view.VisibleWorldRect);
                // Items touching the visible rect get priority 1 and those only in the margin get
                // 3. Only previews are requested in overview or while interacting.
                bool admitted = item.RequestContent(_streamer, _videoThumbnailService, view,
                    Board.Settings, priority: intersectsView ? 1 : 3,
                    previewOnly: overviewModeActive || interactingOutsideOverview,
                    resolvedOverviewPreviewSource: overviewSource);
                // Only admitted requests count against the request and lane budgets; rejected
                // items still use up the inspection budget.
                if (admitted)
                {
                    requestCount++;
                    if (interactionActive && overviewModeActive)
                    {
                        if (overviewSource?.IsCompactEmbeddedPackagePreview == true) packedRequestCount++;
                        else expensiveRequestCount++;
                    }
                }
            }
        }
        /// <summary>
        /// Two viewports count as the same when their scales differ by at most a relative 1e-5 and
        /// every rect edge and size differs by at most a quarter screen pixel. That tolerance is
        /// converted to world units with a's scale. Example: at scale 4 the tolerance is 0.0625
        /// world units.
        /// </summary>
        private static bool SameViewport(ViewportState a, ViewportState b)
        {
            double aScale = a.WorldToScreenScale;
            double bScale = b.WorldToScreenScale;
            double scaleDelta = Math.Abs(aScale - bScale);
            double scaleBasis = Math.Max(1e-6, Math.Max(Math.Abs(aScale), Math.Abs(bScale)));
            if (scaleDelta > Math.Max(1e-6, scaleBasis * 1e-5))
                return false;
            double cursorTolerance = .25 / Math.Max(1e-6, aScale);
            Rect aRect = a.VisibleWorldRect, bRect = b.VisibleWorldRect;
            return Math.Abs(aRect.X - bRect.X) <= cursorTolerance
                && Math.Abs(aRect.Y - bRect.Y) <= cursorTolerance
                && Math.Abs(aRect.Width - bRect.Width) <= cursorTolerance
                && Math.Abs(aRect.Height - bRect.Height) <= cursorTolerance;
        }
    }
}
