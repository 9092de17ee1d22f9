/*
 * Holds the app's persisted settings and related model types, most of them mapped to JSON with
 * System.Text.Json through explicit camelCase member names. UserPreferences is a flat bag of
 * defaults that a settings file overrides member by member, with nested objects for auth and the
 * material showcase. MaterialShowcaseSettings and ModelMaterialSettings carry rendering parameters
 * and offer copy, range-check and clear helpers that return or mutate instances rather than share
 * them. TextEffectStyle is a change-notifying view model whose setters raise dependent property
 * names and invalidate cached frozen brushes, so bindings re-read derived values after every real
 * change.
 */
using InRef.Models.Auth;
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace InRef.Models;

/// <summary>
/// Every member has a property initializer, so a settings file that omits a member leaves that
/// member at the default shown here when the serializer builds the object through the parameterless
/// constructor.
/// </summary>
public sealed class UserPreferences
{
    /// <summary>
    /// Nothing in this class applies the Min/Max bounds to ParentingBreakThresholdPx; a loaded
    /// value outside 8 to 160 stays as read.
    /// </summary>
    public const double DefaultParentingBreakThresholdPx = 48d;
    public const double MinParentingBreakThresholdPx = 8d;
    public const double MaxParentingBreakThresholdPx = 160d;

    /// <summary>
    /// BuiltInThemeIds.Default must be a compile-time constant string for this const to compile,
    /// and it is copied into callers at build time.
    /// </summary>
    public const string DefaultThemeId = BuiltInThemeIds.Default;

    [JsonPropertyName("themeId")]
    public string ThemeId { get; set; } = DefaultThemeId;

    /// <summary>
    /// Stored as a free-form string with no validation here; any spelling in the file is kept
    /// verbatim.
    /// </summary>
    [JsonPropertyName("boardBackgroundMode")]
    public string BoardBackgroundMode { get; set; } = "Theme";

    [JsonPropertyName("boardBackgroundId")]
    public string BoardBackgroundId { get; set; } = string.Empty;

    [JsonPropertyName("boardBackgroundCustomPath")]
    public string BoardBackgroundCustomPath { get; set; } = string.Empty;

    [JsonPropertyName("boardBackgroundGradientEnabled")]
    public bool BoardBackgroundGradientEnabled { get; set; } = true;

    [JsonPropertyName("sidebarOpen")]
    public bool SidebarOpen { get; set; } = true;

    [JsonPropertyName("autoHideToolRail")]
    public bool AutoHideToolRail { get; set; } = true;

    [JsonPropertyName("autoHideOutliner")]
    public bool AutoHideOutliner { get; set; } = true;

    [JsonPropertyName("autoHideOutlinerWhileVaultOpen")]
    public bool AutoHideOutlinerWhileVaultOpen { get; set; } = true;

    [JsonPropertyName("autoHideStatusBar")]
    public bool AutoHideStatusBar { get; set; } = true;

    [JsonPropertyName("autoHideTopBar")]
    public bool AutoHideTopBar { get; set; } = true;

    [JsonPropertyName("autoHideDocumentTabs")]
    public bool AutoHideDocumentTabs { get; set; } = true;

    [JsonPropertyName("showStatusBar")]
    public bool ShowStatusBar { get; set; } = true;

    [JsonPropertyName("autoHideUi")]
    public bool AutoHideUi { get; set; }

    [JsonPropertyName("outlinerSortAlphabetically")]
    public bool OutlinerSortAlphabetically { get; set; }

    [JsonPropertyName("reduceMotion")]
    public bool ReduceMotion { get; set; }

    [JsonPropertyName("imageLabelShowExtensions")]
    public bool ImageLabelShowExtensions { get; set; }

    [JsonPropertyName("showTransformPaneInDetails")]
    public bool ShowTransformPaneInDetails { get; set; }

    [JsonPropertyName("outlinerExpanded")]
    public bool OutlinerExpanded { get; set; } = true;

    [JsonPropertyName("outlinerShowVisibilityColumn")]
    public bool OutlinerShowVisibilityColumn { get; set; } = true;

    [JsonPropertyName("outlinerShowSelectabilityColumn")]
    public bool OutlinerShowSelectabilityColumn { get; set; } = true;

    [JsonPropertyName("outlinerShowLockColumn")]
    public bool OutlinerShowLockColumn { get; set; } = true;

    [JsonPropertyName("outlinerShowStatusBadges")]
    public bool OutlinerShowStatusBadges { get; set; } = true;

    [JsonPropertyName("outlinerShowImages")]
    public bool OutlinerShowImages { get; set; } = true;

    [JsonPropertyName("outlinerShowAudio")]
    public bool OutlinerShowAudio { get; set; } = true;

    [JsonPropertyName("outlinerShowText")]
    public bool OutlinerShowText { get; set; } = true;

    [JsonPropertyName("outlinerShowEmpty")]
    public bool OutlinerShowEmpty { get; set; } = true;

    [JsonPropertyName("outlinerShowFlow")]
    public bool OutlinerShowFlow { get; set; } = true;

    [JsonPropertyName("outlinerShowGroups")]
    public bool OutlinerShowGroups { get; set; } = true;

    [JsonPropertyName("outlinerShowNotes")]
    public bool OutlinerShowNotes { get; set; } = true;

    [JsonPropertyName("outlinerShowStrokes")]
    public bool OutlinerShowStrokes { get; set; } = true;

    [JsonPropertyName("outlinerShowIcons")]
    public bool OutlinerShowIcons { get; set; } = true;

    [JsonPropertyName("outlinerShowFolders")]
    public bool OutlinerShowFolders { get; set; } = true;

    /// <summary>
    /// No range is enforced on UiScale in this class, so a zero or negative value from the file is
    /// kept as read.
    /// </summary>
    [JsonPropertyName("uiScale")]
    public double UiScale { get; set; } = 1.0;

    [JsonPropertyName("parentingBreakThresholdPx")]
    public double ParentingBreakThresholdPx { get; set; } = DefaultParentingBreakThresholdPx;

    [JsonPropertyName("recentFiles")]
    public List<string> RecentFiles { get; set; } = new();

    [JsonPropertyName("recentIconCatalogIds")]
    public List<string> RecentIconCatalogIds { get; set; } = new();

    /// <summary>
    /// Created with the default string comparer, so icon ids that differ only in case count as
    /// separate keys.
    /// </summary>
    [JsonPropertyName("iconCatalogUseCounts")]
    public Dictionary<string, int> IconCatalogUseCounts { get; set; } = new();

    [JsonPropertyName("imageRoundedCorners")]
    public bool ImageRoundedCorners { get; set; } = true;

    [JsonPropertyName("imageFramesEnabled")]
    public bool ImageFramesEnabled { get; set; } = true;

    [JsonPropertyName("blenderExecutablePath")]
    public string BlenderExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("browserBridgeEnabled")]
    public bool BrowserBridgeEnabled { get; set; }

    [JsonPropertyName("blenderBridgeEnabled")]
    public bool BlenderBridgeEnabled { get; set; }

    /// <summary>
    /// Reads a legacy <c>"browserBridgeToken"</c> member from a settings file
    /// and uses it to seed <see cref="BrowserBridgeToken"/>.
    /// The getter always returns null, so the member is never written back out.
    /// </summary>
    [JsonPropertyName("browserBridgeToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyBrowserBridgeTokenForMigration
    {
        get => null;
        // A null legacy value becomes an empty token, so BrowserBridgeToken stays non-null after
        // loading an old file.
        set => BrowserBridgeToken = value ?? string.Empty;
    }

    /// <summary>
    /// The browser bridge plugin's unlock token. Not written to
    /// settings.json.
    /// </summary>
    [JsonIgnore]
    public string BrowserBridgeToken { get; set; } = string.Empty;

    /// <summary>
    /// Colours are packed into a uint in ARGB order, so the JSON holds them as plain numbers rather
    /// than hex strings.
    /// </summary>
    [JsonPropertyName("penColorArgb")]
    public uint PenColorArgb { get; set; } = 0xFFF2F2F2u;

    /// <summary>
    /// Pen stroke colour gradient. When empty the pen uses the flat
    /// <see cref="PenColorArgb"/>.
    /// </summary>
    [JsonPropertyName("penGradientArgb")]
    public List<uint> PenGradientArgb { get; set; } = new();

    /// <summary>Pen stroke smoothing.</summary>
    [JsonPropertyName("penSmoothing")]
    public double PenSmoothing { get; set; } = 0.35;

    /// <summary>Straight-line pen mode.</summary>
    [JsonPropertyName("penStraightLine")]
    public bool PenStraightLine { get; set; }

    /// <summary>
    /// Highlighter mode for the pen tool, using
    /// <see cref="PenHighlighterColorArgb"/> / <see cref="PenHighlighterWidthPx"/>.
    /// </summary>
    [JsonPropertyName("penHighlighter")]
    public bool PenHighlighter { get; set; }

    [JsonPropertyName("penHighlighterColorArgb")]
    public uint PenHighlighterColorArgb { get; set; } = 0x66FFE34Du;

    [JsonPropertyName("penHighlighterWidthPx")]
    public double PenHighlighterWidthPx { get; set; } = 18.0;

    /// <summary>When enabled, highlighter width follows the size of hovered geometry.</summary>
    [JsonPropertyName("penHighlighterSmartSizing")]
    public bool PenHighlighterSmartSizing { get; set; } = true;

    /// <summary>Max screen distance for the pen's join snapping.</summary>
    [JsonPropertyName("penJoinTolerancePx")]
    public double PenJoinTolerancePx { get; set; } = 14.0;

    /// <summary>Create pen joins on stroke end-point release.</summary>
    [JsonPropertyName("penAutoJoinOnEndpointRelease")]
    public bool PenAutoJoinOnEndpointRelease { get; set; } = true;

    /// <summary>Keep overlapping originals on as the default for new pen joins.</summary>
    [JsonPropertyName("penKeepOriginalsOnJoin")]
    public bool PenKeepOriginalsOnJoin { get; set; }

    /// <summary>
    /// The active raster brush preset key.
    /// </summary>
    [JsonPropertyName("rasterBrushSelectionKey")]
    public string RasterBrushSelectionKey { get; set; } = string.Empty;

    /// <summary>
    /// Last-used parameter set per raster brush type, keyed by type key.
    /// </summary>
    public Dictionary<string, BrushSettingsPreferences> BrushSettings { get; set; } = new();

    /// <summary>Raster brush colour.</summary>
    [JsonPropertyName("rasterBrushColorArgb")]
    public uint RasterBrushColorArgb { get; set; } = 0xFFF2F2F2u;

    /// <summary>Raster brush size in board px.</summary>
    [JsonPropertyName("rasterBrushSizePx")]
    public double RasterBrushSizePx { get; set; } = 28.0;

    /// <summary>
    /// Opacity, hardness and flow are plain doubles here; no clamping happens in this class.
    /// </summary>
    [JsonPropertyName("rasterBrushOpacity")]
    public double RasterBrushOpacity { get; set; } = 1.0;

    [JsonPropertyName("rasterBrushHardness")]
    public double RasterBrushHardness { get; set; } = 0.8;

    [JsonPropertyName("rasterBrushFlow")]
    public double RasterBrushFlow { get; set; } = 1.0;

    /// <summary>Raster brush gradient;
    /// empty = flat <see cref="RasterBrushColorArgb"/>.</summary>
    [JsonPropertyName("rasterBrushGradientArgb")]
    public List<uint> RasterBrushGradientArgb { get; set; } = new();

    [JsonPropertyName("rasterBrushSmoothing")]
    public double RasterBrushSmoothing { get; set; } = 0.2;

    [JsonPropertyName("penWidthPx")]
    public double PenWidthPx { get; set; } = 4.0;

    [JsonPropertyName("eraserDiameterPx")]
    public double EraserDiameterPx { get; set; } = 22.0;

    [JsonPropertyName("keyBindings")]
    public Dictionary<string, KeyBindingPair> KeyBindings { get; set; } = new();

    /// <summary>
    /// Defaults are 1536 MB of memory cache, that is 1.5 GB, and 20 GB on disk.
    /// </summary>
    [JsonPropertyName("cacheMemoryMB")]
    public int CacheMemoryMB { get; set; } = 1536;

    [JsonPropertyName("cacheDiskGB")]
    public int CacheDiskGB { get; set; } = 20;

    /// <summary>
    /// Undo and redo depths are separate settings, each defaulting to 64 steps.
    /// </summary>
    [JsonPropertyName("undoSteps")]
    public int UndoSteps { get; set; } = 64;

    [JsonPropertyName("redoSteps")]
    public int RedoSteps { get; set; } = 64;

    [JsonPropertyName("autoSaveEnabled")]
    public bool AutoSaveEnabled { get; set; } = true;

    /// <summary>
    /// 10000 ms gives a ten-second autosave delay whenever AutoSaveEnabled is true.
    /// </summary>
    [JsonPropertyName("autoSaveDelayMs")]
    public int AutoSaveDelayMs { get; set; } = 10000;

    [JsonPropertyName("activeWorkspaceLayoutId")]
    public string ActiveWorkspaceLayoutId { get; set; } = "Default";

    [JsonPropertyName("restorePreviousWorkspaceLayout")]
    public bool RestorePreviousWorkspaceLayout { get; set; } = true;

    [JsonPropertyName("workspaceStartupRecoveryEnabled")]
    public bool WorkspaceStartupRecoveryEnabled { get; set; } = true;

    /// <summary>
    /// Sampling mode is stored as a string; the radius next to it is an int in pixels.
    /// </summary>
    [JsonPropertyName("eyedropperSamplingMode")]
    public string EyedropperSamplingMode { get; set; } = "Point";

    [JsonPropertyName("eyedropperAverageRadiusPx")]
    public int EyedropperAverageRadiusPx { get; set; } = 5;

    [JsonPropertyName("penSmartColor")]
    public bool PenSmartColor { get; set; } = true;

    [JsonPropertyName("arrowSmartColor")]
    public bool ArrowSmartColor { get; set; } = true;

    /// <summary>
    /// Validating autosaves is off by default while validation after a write is on by default.
    /// </summary>
    [JsonPropertyName("packageValidateAutosaves")]
    public bool PackageValidateAutosaves { get; set; }

    /// <summary>
    /// When validating a package already in place, additionally recompute
    /// every blob's SHA-256 and compare with the recorded hash.
    /// </summary>
    [JsonPropertyName("packageVerifyBlobHashesOnWriteValidation")]
    public bool PackageVerifyBlobHashesOnWriteValidation { get; set; }

    [JsonPropertyName("packageValidateAfterWrite")]
    public bool PackageValidateAfterWrite { get; set; } = true;

    [JsonPropertyName("auth")]
    public AuthPreferences Auth { get; set; } = new();

    [JsonPropertyName("debugSegmentationDrawClip")]
    public bool DebugSegmentationDrawClip { get; set; }

    [JsonPropertyName("debugSegmentationShowHoverLabel")]
    public bool DebugSegmentationShowHoverLabel { get; set; }

    /// <summary>
    /// Stored as read from the file; MaterialShowcaseSettings.Normalize yields a range-checked copy
    /// and leaves this instance unchanged.
    /// </summary>
    [JsonPropertyName("materialShowcase")]
    public MaterialShowcaseSettings MaterialShowcase { get; set; } = new();

    /// <summary>
    /// Public parameterless constructor that System.Text.Json uses to create the object before
    /// applying the members found in the file.
    /// </summary>
    public UserPreferences()
    {
    }
}

/// <summary>
/// Theme file model: string-to-string colour and token maps plus identity and metadata, with
/// Version defaulting to 2.
/// </summary>
public sealed class ThemeDefinition
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = 2;

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("appearance")]
    public string Appearance { get; set; } = "custom";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("defaultBoardBackgroundId")]
    public string DefaultBoardBackgroundId { get; set; } = "";

    /// <summary>
    /// A dictionary made by this initializer matches keys ignoring case, so "Accent" and "accent"
    /// resolve to the same entry.
    /// </summary>
    [JsonPropertyName("colors")]
    public Dictionary<string, string> Colors { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("tokens")]
    public Dictionary<string, string> Tokens { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Immutable after construction thanks to init-only setters; it pairs a theme's identity with the
/// file path it came from.
/// </summary>
public sealed class ThemeInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string Appearance { get; init; } = "custom";
    public int Version { get; init; } = 1;

    /// <summary>
    /// Returning Name means anything that renders the object as text shows the theme's display
    /// name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Preview-scene parameters; values may be out of range when loaded, and Normalize is the step that
/// brings them into range.
/// </summary>
public sealed class MaterialShowcaseSettings
{
    [JsonPropertyName("previewShape")]
    public string PreviewShape { get; set; } = "sphere";

    [JsonPropertyName("environmentId")]
    public string EnvironmentId { get; set; } = "studio_small_01";

    [JsonPropertyName("environmentIntensity")]
    public double EnvironmentIntensity { get; set; } = 0.22;

    [JsonPropertyName("tilePlane")]
    public bool TilePlane { get; set; }

    [JsonPropertyName("environmentRotation")]
    public double EnvironmentRotation { get; set; }

    [JsonPropertyName("keyIntensity")]
    public double KeyIntensity { get; set; } = 1.8;

    [JsonPropertyName("keyAzimuth")]
    public double KeyAzimuth { get; set; } = -50;

    [JsonPropertyName("keyElevation")]
    public double KeyElevation { get; set; } = 42;

    [JsonPropertyName("shadowEnabled")]
    public bool ShadowEnabled { get; set; } = true;

    [JsonPropertyName("shadowOpacity")]
    public double ShadowOpacity { get; set; } = 0.4;

    /// <summary>
    /// MemberwiseClone is enough here because every member is a string, double or bool, so the copy
    /// shares nothing mutable with the original.
    /// </summary>
    public MaterialShowcaseSettings Clone()
        => (MaterialShowcaseSettings)MemberwiseClone();

    /// <summary>
    /// Builds a new instance and leaves this one unchanged. Strings are trimmed and lowercased,
    /// then unknown ones, or null, fall back to the default, so " Courtyard " becomes "courtyard"
    /// and "foo" becomes "sphere" or "studio_small_01". Numbers go through FiniteClamp, so
    /// KeyElevation 10 becomes 15 and NaN becomes 42.
    /// </summary>
    public MaterialShowcaseSettings Normalize()
        => new()
        {
            PreviewShape = PreviewShape?.Trim().ToLowerInvariant() switch
            {
                "rounded_cube" => "rounded_cube",
                "sphere" => "sphere",
                "plane" => "plane",
                "cylinder" => "cylinder",
                "cone" => "cone",
                "capsule" => "capsule",
                _ => "sphere"
            },
            EnvironmentId = EnvironmentId?.Trim().ToLowerInvariant() switch
            {
                "studio_small_08" => "studio_small_08",
                "courtyard" => "courtyard",
                "ninomaru_teien" => "ninomaru_teien",
                "venice_sunset" => "venice_sunset",
                "overcast_soil" => "overcast_soil",
                "none" => "none",
                _ => "studio_small_01"
            },
            EnvironmentIntensity = FiniteClamp(EnvironmentIntensity, 0, 2, 0.22),
            TilePlane = TilePlane,
            EnvironmentRotation = FiniteClamp(EnvironmentRotation, -180, 180, 0),
            KeyIntensity = FiniteClamp(KeyIntensity, 0, 4, 1.8),
            KeyAzimuth = FiniteClamp(KeyAzimuth, -180, 180, -50),
            KeyElevation = FiniteClamp(KeyElevation, 15, 80, 42),
            ShadowEnabled = ShadowEnabled,
            ShadowOpacity = FiniteClamp(ShadowOpacity, 0, 0.8, 0.4)
        };

    /// <summary>
    /// NaN and infinities return the fallback instead of being clamped; finite values are forced
    /// into [min, max], for example 3.5 with bounds 0 to 2 gives 2.
    /// </summary>
    private static double FiniteClamp(double value, double min, double max, double fallback)
        => !double.IsFinite(value) ? fallback : Math.Clamp(value, min, max);
}

/// <summary>
/// Texture maps can be referenced in two parallel ways, by external file path or by packed asset
/// id, and each set has its own presence check and clear method.
/// </summary>
public sealed class ModelMaterialSettings
{
    public string Name { get; set; } = "Material";
    public string SourceAssetId { get; set; } = string.Empty;
    public int SourceAssetRevision { get; set; }
    public string SourceProviderId { get; set; } = string.Empty;
    public bool IsMaterialAssetSpecimen { get; set; }
    public string BaseColorPath { get; set; } = string.Empty;
    public string NormalPath { get; set; } = string.Empty;
    public string HeightPath { get; set; } = string.Empty;
    public string RoughnessPath { get; set; } = string.Empty;
    public string MetallicPath { get; set; } = string.Empty;
    public string EmissivePath { get; set; } = string.Empty;
    public string OpacityPath { get; set; } = string.Empty;
    public string AmbientOcclusionPath { get; set; } = string.Empty;
    /// <summary>
    /// Considers only the external path fields; null, empty or whitespace-only paths count as
    /// absent.
    /// </summary>
    public bool HasAnyMap =>
        !string.IsNullOrWhiteSpace(BaseColorPath) ||
        !string.IsNullOrWhiteSpace(NormalPath) ||
        !string.IsNullOrWhiteSpace(HeightPath) ||
        !string.IsNullOrWhiteSpace(RoughnessPath) ||
        !string.IsNullOrWhiteSpace(MetallicPath) ||
        !string.IsNullOrWhiteSpace(EmissivePath) ||
        !string.IsNullOrWhiteSpace(OpacityPath) ||
        !string.IsNullOrWhiteSpace(AmbientOcclusionPath);

    /// <summary>
    /// Same check as HasAnyMap but over the packed asset ids, so a material with only asset ids has
    /// HasAnyMap false and this true.
    /// </summary>
    public bool HasAnyPackedMap =>
        !string.IsNullOrWhiteSpace(BaseColorAssetId) ||
        !string.IsNullOrWhiteSpace(NormalAssetId) ||
        !string.IsNullOrWhiteSpace(HeightAssetId) ||
        !string.IsNullOrWhiteSpace(RoughnessAssetId) ||
        !string.IsNullOrWhiteSpace(MetallicAssetId) ||
        !string.IsNullOrWhiteSpace(EmissiveAssetId) ||
        !string.IsNullOrWhiteSpace(OpacityAssetId) ||
        !string.IsNullOrWhiteSpace(AmbientOcclusionAssetId);
    public bool ParallaxOcclusionEnabled { get; set; } = true;
    public double ParallaxDepth { get; set; } = 0.08;
    public int ParallaxSteps { get; set; } = 32;
    public double AlbedoSaturation { get; set; } = 1.0;
    public bool ForceOpaque { get; set; }
    /// <summary>
    /// With the defaults, both roughness ranges run from 0 to 1, which passes
    /// HasValidSurfaceResponse.
    /// </summary>
    public double RoughnessInputMin { get; set; }
    public double RoughnessInputMax { get; set; } = 1.0;
    public double RoughnessOutputMin { get; set; }
    public double RoughnessOutputMax { get; set; } = 1.0;

    /// <summary>
    /// Every value must be finite and inside its range, with saturation in 0 to 2 and the roughness
    /// bounds in 0 to 1. The input range must span at least 0.001, so min 0.5 with max 0.5005
    /// fails, while the output range only needs max at or above min, so 0.3 and 0.3 passes.
    /// </summary>
    public bool HasValidSurfaceResponse() =>
        double.IsFinite(AlbedoSaturation) && AlbedoSaturation is >= 0 and <= 2 &&
        double.IsFinite(RoughnessInputMin) && RoughnessInputMin is >= 0 and <= 1 &&
        double.IsFinite(RoughnessInputMax) && RoughnessInputMax is >= 0 and <= 1 &&
        RoughnessInputMax - RoughnessInputMin >= 0.001 &&
        double.IsFinite(RoughnessOutputMin) && RoughnessOutputMin is >= 0 and <= 1 &&
        double.IsFinite(RoughnessOutputMax) && RoughnessOutputMax is >= 0 and <= 1 &&
        RoughnessOutputMax >= RoughnessOutputMin;
    public string BaseColorAssetId { get; set; } = string.Empty;
    public string NormalAssetId { get; set; } = string.Empty;
    public string HeightAssetId { get; set; } = string.Empty;
    public string RoughnessAssetId { get; set; } = string.Empty;
    public string MetallicAssetId { get; set; } = string.Empty;
    public string EmissiveAssetId { get; set; } = string.Empty;
    public string OpacityAssetId { get; set; } = string.Empty;
    public string AmbientOcclusionAssetId { get; set; } = string.Empty;

    /// <summary>
    /// Copies every settable property by value; a property added to the class is not copied unless
    /// it is also listed here.
    /// </summary>
    public ModelMaterialSettings Clone() => new()
    {
        Name = Name,
        SourceAssetId = SourceAssetId,
        SourceAssetRevision = SourceAssetRevision,
        SourceProviderId = SourceProviderId,
        IsMaterialAssetSpecimen = IsMaterialAssetSpecimen,
        BaseColorPath = BaseColorPath,
        NormalPath = NormalPath,
        HeightPath = HeightPath,
        RoughnessPath = RoughnessPath,
        MetallicPath = MetallicPath,
        EmissivePath = EmissivePath,
        OpacityPath = OpacityPath,
        AmbientOcclusionPath = AmbientOcclusionPath,
        ForceOpaque = ForceOpaque,
        ParallaxOcclusionEnabled = ParallaxOcclusionEnabled,
        ParallaxDepth = ParallaxDepth,
        ParallaxSteps = ParallaxSteps,
        AlbedoSaturation = AlbedoSaturation,
        RoughnessInputMin = RoughnessInputMin,
        RoughnessInputMax = RoughnessInputMax,
        RoughnessOutputMin = RoughnessOutputMin,
        RoughnessOutputMax = RoughnessOutputMax,
        BaseColorAssetId = BaseColorAssetId,
        NormalAssetId = NormalAssetId,
        HeightAssetId = HeightAssetId,
        RoughnessAssetId = RoughnessAssetId,
        MetallicAssetId = MetallicAssetId,
        EmissiveAssetId = EmissiveAssetId,
        OpacityAssetId = OpacityAssetId,
        AmbientOcclusionAssetId = AmbientOcclusionAssetId
    };

    /// <summary>
    /// Clears only the path family, leaving packed asset ids intact, so HasAnyMap becomes false
    /// while HasAnyPackedMap keeps its value.
    /// </summary>
    public void ClearExternalPaths()
    {
        BaseColorPath = string.Empty;
        NormalPath = string.Empty;
        HeightPath = string.Empty;
        RoughnessPath = string.Empty;
        MetallicPath = string.Empty;
        EmissivePath = string.Empty;
        OpacityPath = string.Empty;
        AmbientOcclusionPath = string.Empty;
    }

    /// <summary>
    /// Mirror of ClearExternalPaths for the asset id family; the external paths are left untouched.
    /// </summary>
    public void ClearPackedAssetIds()
    {
        BaseColorAssetId = string.Empty;
        NormalAssetId = string.Empty;
        HeightAssetId = string.Empty;
        RoughnessAssetId = string.Empty;
        MetallicAssetId = string.Empty;
        EmissiveAssetId = string.Empty;
        OpacityAssetId = string.Empty;
        AmbientOcclusionAssetId = string.Empty;
    }
}

/// <summary>
/// Each setter goes through SetField, which raises the changed property and PaintOutsetPx only when
/// the value actually differs. Colour setters also drop their cached brush and raise the brush
/// property, so a binding reads a freshly built brush.
/// </summary>
public sealed class TextEffectStyle : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private bool _outlineEnabled;
    private uint _outlineColorArgb = 0xFF000000;
    private double _outlineThicknessPx = 2;
    private bool _dropShadowEnabled;
    private uint _dropShadowColorArgb = 0x99000000;
    /// <summary>
    /// Lazily built brush caches; null means stale or not yet built.
    /// </summary>
    private System.Windows.Media.Brush? _outlineColorBrush;
    private System.Windows.Media.Brush? _dropShadowColorBrush;

    /// <summary>
    /// Reads true if either effect is on. Setting it turns both effects on or off together, then
    /// raises Enabled again even when neither effect changed.
    /// </summary>
    public bool Enabled
    {
        get => OutlineEnabled || DropShadowEnabled;
        set
        {
            OutlineEnabled = value;
            DropShadowEnabled = value;
            Raise(nameof(Enabled));
        }
    }

    /// <summary>
    /// Raises Enabled as well, because the combined getter depends on this flag.
    /// </summary>
    public bool OutlineEnabled
    {
        get => _outlineEnabled;
        set
        {
            if (SetField(ref _outlineEnabled, value))
                Raise(nameof(Enabled));
        }
    }

    /// <summary>
    /// An unchanged colour returns early, so the cached brush survives and no brush notification is
    /// raised.
    /// </summary>
    public uint OutlineColorArgb
    {
        get => _outlineColorArgb;
        set
        {
            if (!SetField(ref _outlineColorArgb, value)) return;
            _outlineColorBrush = null;
            Raise(nameof(OutlineColorBrush));
        }
    }

    /// <summary>
    /// Built on first read after a colour change and then reused until OutlineColorArgb changes
    /// again.
    /// </summary>
    public System.Windows.Media.Brush OutlineColorBrush =>
        _outlineColorBrush ??= CreateBrush(OutlineColorArgb);

    public double OutlineThicknessPx
    {
        get => _outlineThicknessPx;
        // The value is clamped before the equality check, so 100 is stored as 64 and setting 100
        // again raises nothing.
        set => SetField(ref _outlineThicknessPx, Math.Clamp(value, 0, 64d));
    }

    public bool DropShadowEnabled
    {
        get => _dropShadowEnabled;
        set
        {
            if (SetField(ref _dropShadowEnabled, value))
                Raise(nameof(Enabled));
        }
    }

    public uint DropShadowColorArgb
    {
        get => _dropShadowColorArgb;
        set
        {
            if (!SetField(ref _dropShadowColorArgb, value)) return;
            _dropShadowColorBrush = null;
            Raise(nameof(DropShadowColorBrush));
        }
    }

    public System.Windows.Media.Brush DropShadowColorBrush =>
        _dropShadowColorBrush ??= CreateBrush(DropShadowColorArgb);

    /// <summary>
    /// Shadow geometry is fixed, so only the enabled flag and colour of the shadow can change.
    /// </summary>
    public double DropShadowOffsetXPx => 1d;
    public double DropShadowOffsetYPx => 1d;
    public double DropShadowBlurRadiusPx => 0d;

    /// <summary>
    /// Inverts the RGB channels and forces full alpha, dropping the input's alpha.
    /// </summary>
    internal static uint CreateNegativeOutlineArgb(uint baseColorArgb)
    {
        const uint alphaMask = 0xFF000000;
        const uint rgbMask = 0x00FFFFFF;
        // For example 0x80123456 gives 0xFF000000 | 0x00EDCBA9, which is 0xFFEDCBA9.
        return alphaMask | (~baseColorArgb & rgbMask);
    }

    /// <summary>
    /// The colour is set before Enabled, and Enabled = true switches on the drop shadow as well as
    /// the outline.
    /// </summary>
    internal void EnableWithNegativeOutline(uint baseColorArgb)
    {
        OutlineColorArgb = CreateNegativeOutlineArgb(baseColorArgb);
        Enabled = true;
    }

    /// <summary>
    /// How far painting extends past the text: the outline thickness when the outline is on,
    /// otherwise 0, and with the shadow on it is raised to at least the larger offset.
    /// </summary>
    public double PaintOutsetPx
    {
        get
        {
            var outline = OutlineEnabled ? OutlineThicknessPx : 0.0;
            if (!DropShadowEnabled) return outline;
            // With the fixed offsets this is 1, so outline 2 with shadow gives max(2, 1) = 2, and
            // with the outline off and shadow on it gives 1.
            var offset = Math.Max(Math.Abs(DropShadowOffsetXPx), Math.Abs(DropShadowOffsetYPx));
            return Math.Max(outline, offset);
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name. The method returns false and raises
    /// nothing when the value is equal, which lets callers skip their extra work.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(propertyName);
        // Raised on every real change, including colour changes that do not affect the outset.
        Raise(nameof(PaintOutsetPx));
        return true;
    }

    /// <summary>
    /// A null name passes through to PropertyChangedEventArgs as is.
    /// </summary>
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new(propertyName));

    /// <summary>
    /// The shifts and byte casts pull out alpha, red, green and blue from the top byte down.
    /// </summary>
    private static System.Windows.Media.Brush CreateBrush(uint argb)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        // Freezing makes the brush immutable, so one cached instance can be shared and used across
        // threads in WPF.
        brush.Freeze();
        return brush;
    }
}
