/*
 * Keeps the 3D model view state and decides what pixel content the streamer should load for a
 * board item. The model properties clamp or normalise their input, then raise change notifications
 * for the labels that depend on them. RequestContent is the per-frame entry point. It resolves a
 * preview source once, then branches by Kind: models get a preview, videos get a poster plus one
 * LOD, and images get a preview followed by either a single LOD decode or tiled pyramid loading.
 * Tiled loading only goes past EnsurePyramidAsync once SetPyramidManifest has stored a manifest.
 * UpdateSource and MarkUnsupported drop that manifest through InvalidatePyramid.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using InRef.Foundation;
using InRef.Services;
using InRef.Services.Package;
using InRef.Models;
using Level = InRef.Services.TilePyramidManifest.Level;

namespace InRef.ViewModels;

public sealed partial class ImageItemViewModel : ObservableObject
{
    /// <summary>
    /// These accessors store and return the array reference exactly as given, with no copy and no
    /// null check.
    /// </summary>
    public void SetPackedOriginalBytes(byte[] bytes) => _packedOriginalBytes = bytes;
    public byte[] GetPackedOriginalBytes() => _packedOriginalBytes;
    public void SetPackedPosterBytes(byte[] bytes) => _packedPosterBytes = bytes;
    public byte[] GetPackedPosterBytes() => _packedPosterBytes;

    /// <summary>
    /// Null becomes empty. When the path changes, any bitmap override is cleared, because it came
    /// from the previous path. Listeners are then told that the preview-related properties may have
    /// changed.
    /// </summary>
    public string ModelPreviewPath
    {
        get => _modelPreviewPath;
        set
        {
            value ??= string.Empty;
            if (SetField(ref _modelPreviewPath, value))
            {
                _modelPreviewBitmapOverride = null;
                Raise(nameof(ModelPreviewBitmapOverride));
                Raise(nameof(HasModelPreview));
                Raise(nameof(ModelStatusLabel));
            }
        }
    }

    /// <summary>
    /// The value is wrapped into [-180, 180] by NormalizeAngle. For example, 370 is stored as 10
    /// and 190 as -170.
    /// </summary>
    public double ModelYawDegrees
    {
        get => _modelYawDegrees;
        set => SetField(ref _modelYawDegrees, NormalizeAngle(value));
    }

    /// <summary>
    /// Pitch is clamped to ±89 degrees, so the view never reaches straight up or straight down.
    /// </summary>
    public double ModelPitchDegrees
    {
        get => _modelPitchDegrees;
        set => SetField(ref _modelPitchDegrees, Math.Clamp(value, -89, 89));
    }

    /// <summary>
    /// Zoom is clamped to 0.25–3. A request of 5 is stored as 3.
    /// </summary>
    public double ModelZoom
    {
        get => _modelZoom;
        set => SetField(ref _modelZoom, Math.Clamp(value, 0.25, 3));
    }

    /// <summary>
    /// ModelStatusLabel is re-raised because its text differs while the inspector is open.
    /// </summary>
    public bool IsModelInspectorOpen
    {
        get => _isModelInspectorOpen;
        set
        {
            if (SetField(ref _isModelInspectorOpen, value))
                Raise(nameof(ModelStatusLabel));
        }
    }

    /// <summary>
    /// Only code inside the assembly can set this, so the renderer controls when a live frame
    /// counts as ready.
    /// </summary>
    public bool IsModelLiveFrameReady
    {
        get => _isModelLiveFrameReady;
        internal set => SetField(ref _isModelLiveFrameReady, value);
    }

    public bool IsModelLiveSelectionOutlineReady
    {
        get => _isModelLiveSelectionOutlineReady;
        internal set => SetField(ref _isModelLiveSelectionOutlineReady, value);
    }

    /// <summary>
    /// While this is non-null and the item is a model, RequestContent skips non-preview-only
    /// requests.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource? ModelPreviewBitmapOverride
    {
        get => _modelPreviewBitmapOverride;
        internal set => SetField(ref _modelPreviewBitmapOverride, value);
    }

    public bool ModelThreePointLightingEnabled
    {
        get => _modelThreePointLightingEnabled;
        set => SetField(ref _modelThreePointLightingEnabled, value);
    }

    public bool ModelOrbitLightEnabled
    {
        get => _modelOrbitLightEnabled;
        set => SetField(ref _modelOrbitLightEnabled, value);
    }

    /// <summary>
    /// This uses the same [-180, 180] wrapping as yaw.
    /// </summary>
    public double ModelOrbitLightAngleDegrees
    {
        get => _modelOrbitLightAngleDegrees;
        set => SetField(ref _modelOrbitLightAngleDegrees, NormalizeAngle(value));
    }

    public bool ModelKeepInFrameEnabled
    {
        get => _modelKeepInFrameEnabled;
        set => SetField(ref _modelKeepInFrameEnabled, value);
    }

    public Model3DRenderMode ModelRenderMode
    {
        get => _modelRenderMode;
        // Values outside the enum fall back to Lit.
        set => SetField(ref _modelRenderMode, Enum.IsDefined(typeof(Model3DRenderMode), value) ? value : Model3DRenderMode.Lit);
    }

    /// <summary>
    /// Null is replaced with default settings, so ModelMaterial is never null for IsMaterialAsset.
    /// Dependent labels are raised only when SetField reports an actual change.
    /// </summary>
    public ModelMaterialSettings ModelMaterial
    {
        get => _modelMaterial;
        set
        {
            if (!SetField(ref _modelMaterial, value ?? new ModelMaterialSettings()))
                return;

            Raise(nameof(IsMaterialAsset));
            Raise(nameof(KindLabel));
            Raise(nameof(ModelStatusLabel));
        }
    }

    /// <summary>
    /// All three conditions must hold: the item is a model, the material is marked as an asset
    /// specimen, and a source asset id is present.
    /// </summary>
    public bool IsMaterialAsset =>
        Kind == BoardObjectKind.Model &&
        ModelMaterial.IsMaterialAssetSpecimen &&
        !string.IsNullOrWhiteSpace(ModelMaterial.SourceAssetId);

    /// <summary>
    /// Path and the materialized path both point at the new file, and PackedPackagePath is cleared.
    /// The packed asset id, extension and name are left unchanged.
    /// </summary>
    public void ReplaceModelSource(string sourcePath)
    {
        Path = sourcePath ?? string.Empty;
        PackedPackagePath = string.Empty;
        PackedModelMaterializedPath = sourcePath ?? string.Empty;
        Raise(nameof(ModelFormatLabel));
        Raise(nameof(ModelDisplayLabel));
        Raise(nameof(CanInspectModel));
    }

    /// <summary>
    /// This depends entirely on GetPreferredModelPreviewSource returning a non-blank string.
    /// </summary>
    public bool HasModelPreview => !string.IsNullOrWhiteSpace(GetPreferredModelPreviewSource());

    /// <summary>
    /// A model can be inspected only when it is neither missing nor unsupported and some source
    /// resolves through GetPreferredModelSource.
    /// </summary>
    public bool CanInspectModel =>
        Kind == BoardObjectKind.Model &&
        !IsMissing &&
        !IsUnsupported &&
        !string.IsNullOrWhiteSpace(GetPreferredModelSource());

    public string ModelFormatLabel
    {
        get
        {
            // PackedExtension takes precedence over Path. For example, ".glb" gives "GLB", while
            // an empty Path with no extension falls back to "3D".
            string format = System.IO.Path.GetExtension(!string.IsNullOrWhiteSpace(PackedExtension) ? PackedExtension : Path ?? string.Empty).TrimStart('.');
            return !string.IsNullOrWhiteSpace(format)
                ? format.ToUpperInvariant()
                : "3D";
        }
    }

    /// <summary>
    /// An explicit Name wins. Otherwise a label is derived from the display source name, honouring
    /// the user's show-extensions preference.
    /// </summary>
    public string ModelDisplayLabel =>
        string.IsNullOrWhiteSpace(Name)
            ? GetDefaultImageLabel(GetPreferredDisplaySourceName(), UserPreferencesService.Current.ImageLabelShowExtensions)
            : Name;

    /// <summary>
    /// Checks run in a fixed precedence: unsupported, then missing, then live inspection, then
    /// material asset, then preview availability. The first match decides the text.
    /// </summary>
    public string ModelStatusLabel =>
        IsUnsupported
            ? "Unsupported model"
            : IsMissing
                ? "Missing source"
                : IsModelInspectorOpen
                    ? IsMaterialAsset
                        ? "Live material inspection"
                        : "Live inspection"
                    : IsMaterialAsset
                        ? "Material asset"
                        : HasModelPreview
                            ? "Static preview"
                            : "Preview unavailable";

    /// <summary>
    /// Sources are tried in order: the package member source from InRefPackageMediaSource.Create,
    /// then the materialized file, then Path. Empty is returned if all three are blank.
    /// </summary>
    public string GetPreferredModelSource()
    {
        string memberSource = InRefPackageMediaSource.Create(PackedPackagePath, PackedAssetId, PackedExtension, PackedOriginalName);
        if (!string.IsNullOrWhiteSpace(memberSource))
            return memberSource;
        if (!string.IsNullOrWhiteSpace(PackedModelMaterializedPath))
            return PackedModelMaterializedPath;
        return Path ?? string.Empty;
    }

    /// <summary>
    /// Every argument is stored with null turned into empty, so later IsNullOrWhiteSpace checks
    /// never see null. No change notifications are raised here.
    /// </summary>
    public void ConfigurePackedModel(
        string packedAssetId,
        string packedPreviewAssetId,
        string originalName,
        string mimeType,
        string extension,
        string contentHash,
        string sourcePathHint,
        string modelMaterializedPath,
        string previewMaterializedPath)
    {
        PackedAssetId = packedAssetId ?? string.Empty;
        PackedPreviewAssetId = packedPreviewAssetId ?? string.Empty;
        PackedOriginalName = originalName ?? string.Empty;
        PackedMimeType = mimeType ?? string.Empty;
        PackedExtension = extension ?? string.Empty;
        PackedContentHash = contentHash ?? string.Empty;
        PackedSourcePathHint = sourcePathHint ?? string.Empty;
        PackedModelMaterializedPath = modelMaterializedPath ?? string.Empty;
        PackedPreviewMaterializedPath = previewMaterializedPath ?? string.Empty;
    }

    /// <summary>
    /// Non-finite input (NaN or infinity) becomes 0. The C# remainder keeps the sign of the input.
    /// Only values strictly beyond ±180 are shifted, so -540 gives -180 and 540 gives 180, and both
    /// stay as they are.
    /// </summary>
    private static double NormalizeAngle(double value)
    {
        if (!double.IsFinite(value))
            return 0;

        value %= 360;
        return value switch
        {
            < -180 => value + 360,
            > 180 => value - 360,
            _ => value
        };
    }

    /// <summary>
    /// This is set only by UpdateSource and MarkUnsupported. It is forced false whenever the item
    /// is unsupported.
    /// </summary>
    public bool UseTiles { get; private set; }
    public bool PyramidReady => _manifest is not null;
    public TilePyramidManifest? Manifest => _manifest;

    /// <summary>
    /// The id is memoised against a tuple of path, file stamp, tile size, normalised bootstrap
    /// detail and the maximum detail (at least 1). ComputePyramidId runs again only when one of
    /// these changes.
    /// </summary>
    internal string GetPyramidId(string sourcePath, int tileSize, int prebuildMaxDetail, int maximumDetail)
    {
        FileStamp stamp = SourceStamp;
        var identity = (sourcePath, stamp, tileSize, TilePyramidStore.NormalizeBootstrapDetail(tileSize, prebuildMaxDetail), Math.Max(1, maximumDetail));
        // A record-style equality check on the whole tuple. A change to the file's write time or
        // size alone therefore yields a new id.
        if (_cachedPyramidIdentity is { } cached && cached.Identity == identity)
            return cached.Id;

        string id = TilePyramidStore.ComputePyramidId(
            sourcePath,
            stamp.LastWriteTicks,
            stamp.FileSize,
            tileSize,
            prebuildMaxDetail,
            maximumDetail);
        _cachedPyramidIdentity = new PyramidIdentityCache(identity, id);
        return id;
    }

    /// <summary>
    /// The manifest's original dimensions replace the pixel size, except for images that carry a
    /// virtual size override. Those keep their explicit size.
    /// </summary>
    internal void SetPyramidManifest(TilePyramidManifest manifest)
    {
        _manifest = manifest;
        if (Kind != BoardObjectKind.Image || !HasVirtualPixelSizeOverride)
        {
            PixelWidth = manifest.OriginalWidth;
            PixelHeight = manifest.OriginalHeight;
            Raise(nameof(PixelWidth));
            Raise(nameof(PixelHeight));
            Raise(nameof(WorldBounds));
            Raise(nameof(RotatedWorldAabb));
        }
        Raise(nameof(Manifest));
    }

    /// <summary>
    /// Called whenever the source changes, so stale tiles are not looked up under the old
    /// PyramidId. PyramidReady becomes false until SetPyramidManifest runs again.
    /// </summary>
    public void InvalidatePyramid()
    {
        _manifest = null;
        PyramidId = "";
        Raise(nameof(Manifest));
    }

    public void UpdateSource(string newPath, FileStamp newStamp, int newW, int newH, bool useTiles = false, bool missing = false, bool unsupported = false, string? unsupportedReason = null)
    {
        Path = newPath;
        SourceStamp = newStamp;
        // The same override rule as SetPyramidManifest applies: only images with a virtual pixel
        // size keep their current dimensions.
        bool applyPixelSize = Kind != BoardObjectKind.Image || !HasVirtualPixelSizeOverride;
        if (applyPixelSize)
        {
            PixelWidth = newW;
            PixelHeight = newH;
        }
        // An unsupported source never uses tiles, whatever useTiles says. The reason text is kept
        // only while the item is unsupported.
        UseTiles = !unsupported && useTiles;
        IsMissing = missing;
        IsUnsupported = unsupported;
        UnsupportedReason = unsupported ? unsupportedReason ?? "" : "";
        // The pyramid is dropped before the notifications, so listeners reacting to Path or
        // SourceStamp already see Manifest as null.
        InvalidatePyramid();
        Raise(nameof(Path));
        Raise(nameof(DisplayName));
        Raise(nameof(ImageLabel));
        Raise(nameof(SourceStamp));

        if (applyPixelSize)
        {
            Raise(nameof(PixelWidth));
            Raise(nameof(PixelHeight));
        }

        Raise(nameof(UseTiles));
        Raise(nameof(IsMissing));
        Raise(nameof(IsUnsupported));
        Raise(nameof(UnsupportedReason));
        if (Kind == BoardObjectKind.Audio)
        {
            Raise(nameof(CanPlayAudio));
            Raise(nameof(AudioDisplayLabel));
            Raise(nameof(AudioFormatLabel));
            Raise(nameof(AudioStatusLabel));
        }

        if (applyPixelSize)
        {
            Raise(nameof(WorldBounds));
            Raise(nameof(RotatedWorldAabb));
        }
    }

    /// <summary>
    /// Unlike UpdateSource, this leaves Path, IsMissing and the pixel size untouched. It only
    /// disables tiling and clears the pyramid.
    /// </summary>
    public void MarkUnsupported(string reason)
    {
        IsUnsupported = true;
        UnsupportedReason = reason ?? "";
        UseTiles = false;
        InvalidatePyramid();
        Raise(nameof(IsUnsupported));
        Raise(nameof(UnsupportedReason));
        Raise(nameof(UseTiles));
        if (Kind == BoardObjectKind.Audio)
        {
            Raise(nameof(CanPlayAudio));
            Raise(nameof(AudioStatusLabel));
        }
    }

    /// <summary>
    /// When true on an image, manifest dimensions and source updates no longer overwrite PixelWidth
    /// and PixelHeight.
    /// </summary>
    public bool HasVirtualPixelSizeOverride { get; private set; }

    /// <summary>
    /// Sizes are clamped to at least 1, so 0×0 becomes 1×1. The override flag is set for images
    /// even when the size is unchanged and no notifications fire.
    /// </summary>
    public void SetVirtualPixelSize(int w, int h)
    {
        w = Math.Max(1, w);
        h = Math.Max(1, h);
        if (Kind == BoardObjectKind.Image)
            HasVirtualPixelSizeOverride = true;

        if (PixelWidth == w && PixelHeight == h)
            return;

        PixelWidth = w;
        PixelHeight = h;
        Raise(nameof(PixelWidth));
        Raise(nameof(PixelHeight));
        Raise(nameof(WorldBounds));
        Raise(nameof(RotatedWorldAabb));
    }

    /// <summary>
    /// Unlike SetVirtualPixelSize, the flag is taken exactly as passed, for any Kind. The size is
    /// applied with the same minimum of 1.
    /// </summary>
    internal void RestoreVirtualPixelSizeState(int w, int h, bool hasOverride)
    {
        HasVirtualPixelSizeOverride = hasOverride;
        w = Math.Max(1, w);
        h = Math.Max(1, h);

        if (PixelWidth == w && PixelHeight == h)
            return;

        PixelWidth = w;
        PixelHeight = h;
        Raise(nameof(PixelWidth));
        Raise(nameof(PixelHeight));
        Raise(nameof(WorldBounds));
        Raise(nameof(RotatedWorldAabb));
    }

    /// <param name="resolvedOverviewPreviewSource">
    /// When set, used instead of calling
    /// <see cref="ResolveOverviewPreviewSource"/>.
    /// </param>
    public bool RequestContent(ImageStreamingManager streamer, VideoThumbnailService videoThumbnails, ViewportState view, BoardSettings settings, int priority = 1, int? forcedPreviewWidth = null, bool previewOnly = false, ResolvedOverviewPreviewSource? resolvedOverviewPreviewSource = null)
    {
        // Models whose live renderer supplies a bitmap override need no streamed preview unless
        // the caller asks only for a preview.
        if (Kind == BoardObjectKind.Model &&
            ModelPreviewBitmapOverride is not null &&
            !previewOnly)
        {
            return false;
        }

        // Only forced widths on preview-only requests are remapped through the overview decode
        // width.
        if (previewOnly && forcedPreviewWidth is not null)
            forcedPreviewWidth = GetOverviewPreviewDecodeWidth(forcedPreviewWidth.Value);

        // A resolved source passed in by the caller avoids resolving it a second time.
        var resolvedPreview = resolvedOverviewPreviewSource
            ?? ResolveOverviewPreviewSource(videoThumbnails);

        // A model gets just one adaptive preview decode. Its width is the adaptive or forced width
        // capped by the maximum preview width; for example, forced 4000 with a maximum of 2048
        // decodes at 2048.
        if (Kind == BoardObjectKind.Model)
        {
            string modelPreviewSource = resolvedPreview.Source;
            if (string.IsNullOrWhiteSpace(modelPreviewSource))
                return false;

            int maximumModelPreviewWidth = GetMaximumPreviewWidth(settings);
            int modelDecodeWidth = Math.Min(maximumModelPreviewWidth, forcedPreviewWidth ?? GetAdaptivePreviewWidth(settings, view));
            return EnsureAdaptivePreview(
                streamer,
                modelPreviewSource,
                FileStamp.FromPath(modelPreviewSource),
                modelDecodeWidth,
                maximumModelPreviewWidth,
                priority,
                resolvedPreview.IsCompactEmbeddedPackagePreview);
        }

        if (Kind == BoardObjectKind.Video)
        {
            string videoSource = resolvedPreview.Source;
            // With no poster yet, the thumbnail service is asked to produce one and nothing is
            // requested this time.
            if (string.IsNullOrWhiteSpace(videoSource))
            {
                videoThumbnails.EnsurePosterAvailable(this);
                return false;
            }

            int maximumVideoPosterWidth = GetMaximumPreviewWidth(settings);
            int videoPosterDecodeWidth = Math.Min(maximumVideoPosterWidth, forcedPreviewWidth ?? GetAdaptivePreviewWidth(settings, view));
            FileStamp videoStamp = FileStamp.FromPath(videoSource);
            bool requested = EnsureAdaptivePreview(
                streamer,
                videoSource,
                videoStamp,
                videoPosterDecodeWidth,
                maximumVideoPosterWidth,
                priority,
                resolvedPreview.IsCompactEmbeddedPackagePreview);
            if (previewOnly)
                return requested;

            // The detail width comes from the crop-aware desired width, limited by
            // ClampLodDecodeWidth against the video's PixelWidth.
            double videoTargetDecodeWidth = CropStreamingMetrics.GetDesiredDecodeWidth(this, view);
            int videoDetailDecodeWidth = ClampLodDecodeWidth(settings, videoTargetDecodeWidth, PixelWidth);
            // An LOD is requested only when it would be wider than the preview, at priority + 4.
            // The result is OR-ed in, so any successful request makes the method return true.
            if (videoDetailDecodeWidth > settings.PreviewDecodeWidth)
                requested |= streamer.RequestLod(videoSource, videoDetailDecodeWidth, priority + 4);
            return requested;
        }

        // Any kind other than model, video or image streams nothing.
        if (Kind != BoardObjectKind.Image)
            return false;

        if (IsMissing || IsUnsupported)
            return false;

        string preferredPath = resolvedPreview.Source;
        string originalPath = GetPreferredImageSource();
        int maximumPreviewWidth = GetMaximumPreviewWidth(settings);
        int previewDecodeWidth = Math.Min(maximumPreviewWidth, forcedPreviewWidth ?? GetAdaptivePreviewWidth(settings, view));

        bool anyRequested = !string.IsNullOrWhiteSpace(preferredPath) &&
            EnsureAdaptivePreview(
                streamer,
                preferredPath,
                SourceStamp,
                previewDecodeWidth,
                maximumPreviewWidth,
                priority,
                resolvedPreview.IsCompactEmbeddedPackagePreview);
        if (previewOnly)
            return anyRequested;

        // Without tiling, the image uses at most one extra LOD decode of the original. Its width
        // is capped using the crop-aware source pixel width.
        if (!UseTiles)
        {
            double targetSourceDecodeWidth = CropStreamingMetrics.GetDesiredDecodeWidth(this, view);
            int sourcePixelWidth = CropStreamingMetrics.GetSourcePixelWidth(this);
            int sourceDetailDecodeWidth = ClampLodDecodeWidth(settings, targetSourceDecodeWidth, sourcePixelWidth);
            if (sourceDetailDecodeWidth > settings.PreviewDecodeWidth)
                anyRequested |= streamer.RequestLod(originalPath, sourceDetailDecodeWidth, priority + 4);

            return anyRequested;
        }

        // Called on every request. Until a manifest is stored through SetPyramidManifest, the
        // method returns after the preview step.
        streamer.EnsurePyramidAsync(this, originalPath, settings.TileSize,
                                    settings.PyramidPrebuildMaxDetail, settings.MaxLodDecodeWidth);

        if (_manifest is null)
            return anyRequested;

        // The drawable level is what can be shown now, and the ideal level is what the zoom calls
        // for.
        Level drawable = ChooseDrawableLevel(streamer, view.WorldToScreenScale * Scale, out Level ideal);

        // This picks the coarsest level that is strictly finer than the drawable level and
        // strictly coarser than the ideal. For example, with levels 1, 2, 4, 8 and 16, ideal 1 and
        // drawable 8, the candidates are 2 and 4, and 4 is chosen. Detail therefore steps toward
        // the ideal one level at a time.
        Level? better = null;
        foreach (var l in _manifest.Levels)
            if (l.Downscale < drawable.Downscale && l.Downscale > ideal.Downscale)
                if (better is null || l.Downscale > better.Downscale)
                    better = l;
        // The intermediate level is requested at priority 10, and the ideal level at 20 when there
        // is no intermediate. When the drawable level is already finer than or equal to the ideal,
        // no candidate exists and the ideal is requested.
        if (better is not null)
            streamer.EnsureLevelAsync(PyramidId, originalPath, SourceStamp.LastWriteTicks, SourceStamp.FileSize,
                                      settings.TileSize, better.Downscale, _manifest.OriginalWidth, _manifest.OriginalHeight, priority: 10);
        else
            streamer.EnsureLevelAsync(PyramidId, originalPath, SourceStamp.LastWriteTicks, SourceStamp.FileSize,
                                      settings.TileSize, ideal.Downscale, _manifest.OriginalWidth, _manifest.OriginalHeight, priority: 20);

        // Tiles are requested for every ready level at or coarser than the ideal, coarsest first.
        // Only the first level gets visible-first ordering, and each later level adds 125 to its
        // priority bias.
        var drawableLevels = GetReadyRenderLevels(streamer, view.WorldToScreenScale * Scale, out _);
        for (int i = 0; i < drawableLevels.Count; i++)
        {
            var lvl = drawableLevels[i];
            var needed = ComputeVisibleTiles(_manifest, lvl, view.VisibleWorldRect,
                                             prefetchRing: settings.PrefetchTileRing,
                                             view: view,
                                             prioritizeVisible: i == 0,
                                             priorityBias: i * 125);
            streamer.RequestTiles(PyramidId, lvl, needed);
        }
        // The tiled path reports true even when no new tiles were requested.
        return true;
    }

    /// <summary>
    /// Returns ready levels whose downscale is at least the ideal, ordered coarsest first. The
    /// result is empty when PyramidId is blank. It throws if no manifest has been stored.
    /// </summary>
    internal IReadOnlyList<Level> GetReadyRenderLevels(
        ImageStreamingManager streamer,
        double effectiveScale,
        out Level ideal)
    {
        if (_manifest is null)
            throw new InvalidOperationException("Manifest not ready.");

        ideal = ChooseIdealLevel(_manifest, effectiveScale);
        int idealDownscale = ideal.Downscale;

        return _manifest.Levels
            .Where(level =>
                level.Downscale >= idealDownscale &&
                !string.IsNullOrWhiteSpace(PyramidId) && streamer.IsLevelReady(PyramidId, level.Downscale))
            .OrderByDescending(level => level.Downscale)
            .ToList();
    }

    /// <summary>
    /// A blank PyramidId returns the ideal level without checking readiness.
    /// </summary>
    public Level ChooseDrawableLevel(ImageStreamingManager streamer, double effectiveScale, out Level ideal)
    {
        if (_manifest is null)
            throw new InvalidOperationException("Manifest not ready.");

        ideal = ChooseIdealLevel(_manifest, effectiveScale);
        int idealDownscale = ideal.Downscale;
        Level? readyCoarserFallback = null;
        bool idealReady = false;

        if (string.IsNullOrWhiteSpace(PyramidId))
            return ideal;

        // In one pass, the method notes whether the ideal is ready and finds the finest ready
        // level that is still coarser than it.
        foreach (var l in _manifest.Levels)
        {
            if (streamer.IsLevelReady(PyramidId, l.Downscale))
            {
                if (l.Downscale > idealDownscale)
                    if (readyCoarserFallback is null || l.Downscale < readyCoarserFallback.Downscale)
                        readyCoarserFallback = l;

                if (l.Downscale == idealDownscale)
                    idealReady = true;
            }
        }

        // The ideal level is returned when it is ready. Otherwise the nearest ready coarser level
        // is returned.
        if (readyCoarserFallback is not null || idealReady)
            return idealReady ? ideal : readyCoarserFallback!;

        //Otherwise use the ready level whose scale comes closest to the ideal
        Level? bestReady = null;
        // This is reached only when every ready level is finer than the ideal, or none is ready.
        // If none is ready, the ideal is returned.
        double bestScore = double.PositiveInfinity;

        foreach (var level in _manifest.Levels)
        {
            if(streamer.IsLevelReady(PyramidId, level.Downscale))
            {
                double score = LevelScore(level, effectiveScale);
                if(bestReady is null || score.CompareTo(bestScore) < 0)
                {
                    bestReady = level;
                    bestScore = score;
                }
            }
            
        }
        return bestReady ?? ideal;
    }

    private static double LevelScore(Level l, double effectiveScale)
    {
        // lower score = better approximation
        double approx = l.Downscale * effectiveScale;
        // The score is the distance in octaves from a 1:1 mapping. For example, downscale 2 at
        // scale 0.25 gives approx 0.5 and a score of 1, and downscale 4 gives approx 1 and a score
        // of 0.
        return Math.Abs(Math.Log(approx, 2.0));
    }

    /// <summary>
    /// Scales at or below zero are raised to 1e-6, so every level then qualifies and the coarsest
    /// is chosen.
    /// </summary>
    internal static Level ChooseIdealLevel(TilePyramidManifest manifest, double effectiveScale)
    {
        // if you need more resolution than native (effectiveScale>1), clamp to level0
        double scale = Math.Max(1e-6, effectiveScale);

        Level? best = null;
        Level? byResolution = null;
        foreach (var level in manifest.Levels)
        {
            // choose the largest downscale such that downscale*scale <= 1
            // evaluated worldToScreenScale * Scale against the image's effective screen size
            if (byResolution is null || level.Downscale < byResolution.Downscale)
                byResolution = level;

            // For example, with levels 1, 2, 4 and 8 at scale 0.3, the products are 0.3, 0.6, 1.2
            // and 2.4, so 2 is chosen. At scale 2 nothing qualifies and the finest level (1) is
            // used. The small tolerance absorbs rounding at exact powers of two.
            if ((level.Downscale * scale) <= 1.000001)
                if (best is null || level.Downscale > best.Downscale)
                    best = level;
        }
        // if nothing qualified, fall back to max available resolution
        return best ?? byResolution ?? throw new InvalidOperationException("The pyramid contains no levels.");
    }

    /// <summary>
    /// Maps the viewport into the item's unrotated content space by rotating its corners by
    /// -Rotation about the content centre, then passing them through ReflectContentPoint. The
    /// bounding box of the four mapped corners is clipped to WorldBounds. With rotation, this box
    /// can be larger than the truly visible area.
    /// </summary>
    internal Rect GetVisibleUnrotatedImageWorldRect(Rect viewportWorld)
    {
        // An empty viewport, or one that misses the rotated bounds, yields Rect.Empty, so
        // ComputeVisibleTiles yields nothing.
        if (viewportWorld.IsEmpty || !RotatedWorldAabb.IntersectsWith(viewportWorld))
            return Rect.Empty;

        const double epsilon = 0.0001;
        bool hasRotation = Math.Abs(Rotation) > epsilon;
        Rect contentWorld = WorldBounds;
        // With no rotation and no reflection, a plain intersection is exact.
        if (!hasRotation && !HasReflection)
            return Rect.Intersect(contentWorld, viewportWorld);

        double radians = -Rotation * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double px = contentWorld.X + contentWorld.Width * 0.5;
        double py = contentWorld.Y + contentWorld.Height * 0.5;

        Point[] corners =
        {
            new(viewportWorld.Left, viewportWorld.Top),
            new(viewportWorld.Right, viewportWorld.Top),
            new(viewportWorld.Right, viewportWorld.Bottom),
            new(viewportWorld.Left, viewportWorld.Bottom)
        };

        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;

        foreach (Point p in corners)
        {
            double lx = p.X - px;
            double ly = p.Y - py;
            double x = px + lx * cos - ly * sin;
            double y = py + lx * sin + ly * cos;

            Point reflected = ReflectContentPoint(new Point(x, y));
            x = reflected.X;
            y = reflected.Y;

            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        // The intersection with the content bounds keeps tile indices derived from this rect
        // inside the image.
        return Rect.Intersect(contentWorld, new Rect(new Point(minX, minY), new Point(maxX, maxY)));
    }

    /// <summary>
    /// Yields tile coordinates with a priority for one level. The result is computed lazily, so the
    /// work happens only while the streamer enumerates it.
    /// </summary>
    private IEnumerable<(int tx, int ty, int priority)> ComputeVisibleTiles(
        TilePyramidManifest manifest, Level level, Rect viewportWorld, int prefetchRing,
        ViewportState view, bool prioritizeVisible, int priorityBias = 0)
    {
        Rect visibleContent = GetVisibleUnrotatedImageWorldRect(viewportWorld);
        if (visibleContent.IsEmpty)
            yield break;

        // A tile spans TileSize * Downscale source pixels, each Scale world units wide.
        double tileWorld = manifest.TileSize * level.Downscale * this.Scale;
        // EPS stops a right or bottom edge lying exactly on a tile boundary from pulling in the
        // next tile. For example, with tileWorld 512 and a visible span of 1024, floor((1024 -
        // EPS) / 512) is 1, not 2.
        double EPS = Math.Max(1e-9, tileWorld * 1e-9);

        // For example, with TileSize 256, Downscale 4 and Scale 0.5, tileWorld is 512. A visible
        // span from X+100 to X+1100 covers columns 0 to 2.
        int tx0 = (int)Math.Floor((visibleContent.X - this.X) / tileWorld);
        int ty0 = (int)Math.Floor((visibleContent.Y - this.Y) / tileWorld);
        int tx1 = (int)Math.Floor((visibleContent.Right - this.X - EPS) / tileWorld);
        int ty1 = (int)Math.Floor((visibleContent.Bottom - this.Y - EPS) / tileWorld);
        // The unexpanded range is kept so that tiles actually on screen can be told apart from
        // prefetch-ring tiles.
        int baseTx0 = tx0, baseTy0 = ty0, baseTx1 = tx1, baseTy1 = ty1;
        tx0 -= prefetchRing; ty0 -= prefetchRing;
        tx1 += prefetchRing; ty1 += prefetchRing;
        // The ring-expanded range is clamped to the level's tile grid. A ring of 1 around columns
        // 0 to 2 becomes -1 to 3 and is then cut back to 0 and TilesX-1.
        tx0 = Math.Max(0, tx0); ty0 = Math.Max(0, ty0);
        tx1 = Math.Min(level.TilesX - 1, tx1); ty1 = Math.Min(level.TilesY - 1, ty1);
        baseTx0 = Math.Clamp(baseTx0, 0, level.TilesX - 1);
        baseTy0 = Math.Clamp(baseTy0, 0, level.TilesY - 1);
        baseTx1 = Math.Clamp(baseTx1, 0, level.TilesX - 1);
        baseTy1 = Math.Clamp(baseTy1, 0, level.TilesY - 1);

        // Priority grows with the distance of the tile's world centre from the
        // viewport centre.
        double cx = view.VisibleWorldRect.X + view.VisibleWorldRect.Width * 0.5;
        double cy = view.VisibleWorldRect.Y + view.VisibleWorldRect.Height * 0.5;

        for (int ty = ty0; ty <= ty1; ty++)
            for (int tx = tx0; tx <= tx1; tx++)
            {
                // The tile centre starts in unrotated content space. It is reflected and then
                // rotated by +Rotation, the inverse of the mapping in
                // GetVisibleUnrotatedImageWorldRect, so its distance from the viewport centre is
                // measured in world space.
                double x = this.X + tx * tileWorld + tileWorld * 0.5;
                double y = this.Y + ty * tileWorld + tileWorld * 0.5;
                Point reflected = ReflectContentPoint(new Point(x, y));
                x = reflected.X;
                y = reflected.Y;

                if (Math.Abs(Rotation) > 0.0001)
                {
                    Rect b = this.WorldBounds;
                    double radians = this.Rotation * (Math.PI / 180.0);
                    double cos = Math.Cos(radians);
                    double sin = Math.Sin(radians);
                    double px = b.X + b.Width * 0.5;
                    double py = b.Y + b.Height * 0.5;
                    double lx = x - px;
                    double ly = y - py;
                    x = px + (lx * cos - ly * sin);
                    y = py + (lx * sin + ly * cos);
                }

                double dx = x - cx;
                double dy = y - cy;
                double d2 = dx * dx + dy * dy;

                // The squared distance is scaled down and capped at 1500. For example, a centre
                // 500 units away gives 250000 / 10000 = 25, so pri is 28.
                int pri = 3 + (int)Math.Min(1500, d2 / 10000.0);

                // Tiles inside the unexpanded range get a fixed +500, which separates them from
                // ring-only tiles.
                if (tx >= baseTx0 && tx <= baseTx1 && ty >= baseTy0 && ty <= baseTy1)
                    pri += 500; // visible

                if (!prioritizeVisible)
                    pri += MaxTableRows; // non-visible pass pushes all tiles to high end

                // The bias set by RequestContent shifts each later level's tiles by a further 125
                // per level index.
                pri += priorityBias;

                yield return (tx, ty, pri);
            }
    }
}
