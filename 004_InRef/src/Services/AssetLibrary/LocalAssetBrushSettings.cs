using InRef.Models;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// Personal values a user keeps for one brush, stored in the preferences under a key made from
/// the preset identity and the selection (source file) key. A preset without remembered values
/// keeps its authored settings.
/// </summary>
public static class LocalAssetBrushSettings
{
    public static string Key(LocalAssetBrushPreset preset, string selectionKey = "")
    {
        ArgumentNullException.ThrowIfNull(preset);
        string identity = !string.IsNullOrWhiteSpace(preset.PresetId)
            ? preset.PresetId.Trim().ToLowerInvariant()
            : "name:" + (preset.Name ?? string.Empty).Trim().ToLowerInvariant();
        return string.IsNullOrWhiteSpace(selectionKey) ? identity : identity + "|" + selectionKey.Trim();
    }

    /// <summary>The preset with the values remembered under key, or the preset itself.</summary>
    public static LocalAssetBrushPreset Restore(LocalAssetBrushPreset preset, string key)
    {
        ArgumentNullException.ThrowIfNull(preset);
        var stored = UserPreferencesService.Current.BrushSettings;
        return !string.IsNullOrEmpty(key) && stored is not null && stored.TryGetValue(key, out var settings) && settings is not null
            ? Apply(preset, settings)
            : preset;
    }

    /// <summary>Keeps a copy, so later edits of the caller's object are not remembered.</summary>
    public static void Remember(string key, BrushSettingsPreferences settings)
    {
        if (string.IsNullOrEmpty(key) || settings is null) return;
        var preferences = UserPreferencesService.Current;
        preferences.BrushSettings ??= new Dictionary<string, BrushSettingsPreferences>();
        preferences.BrushSettings[key] = settings.Copy();
    }

    public static BrushSettingsPreferences Capture(LocalAssetBrushPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        return new BrushSettingsPreferences
        {
            ColorArgb = preset.ColorArgb,
            WidthPx = preset.WidthPx,
            Opacity = preset.Opacity,
            Hardness = preset.Hardness,
            Flow = preset.Flow,
            Spacing = preset.Spacing,
            Smoothing = preset.Smoothing,
            AngleDegrees = preset.AngleDegrees,
            Scatter = preset.Scatter,
            AngleJitterDegrees = preset.AngleJitterDegrees,
            SizeJitter = preset.SizeJitter,
            FollowStroke = preset.FollowStroke,
            PressureOpacity = preset.PressureOpacity,
            PressureSize = preset.PressureSize,
        };
    }

    /// <summary>A copy of the preset (identity, tip and thumbnail kept) with the given values.</summary>
    public static LocalAssetBrushPreset Apply(LocalAssetBrushPreset preset, BrushSettingsPreferences settings)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (settings is null) return preset;
        return new LocalAssetBrushPreset
        {
            SchemaVersion = preset.SchemaVersion,
            PresetId = preset.PresetId,
            Name = preset.Name,
            Description = preset.Description,
            PublisherId = preset.PublisherId,
            CollectionId = preset.CollectionId,
            AssetVersion = preset.AssetVersion,
            ThumbnailSourcePath = preset.ThumbnailSourcePath,
            TipSourcePath = preset.TipSourcePath,
            SourceManifestPath = preset.SourceManifestPath,
            Highlighter = preset.Highlighter,
            RemoteTipUrl = preset.RemoteTipUrl,
            ColorArgb = settings.ColorArgb,
            WidthPx = settings.WidthPx,
            Opacity = settings.Opacity,
            Hardness = settings.Hardness,
            Flow = settings.Flow,
            Spacing = settings.Spacing,
            Smoothing = settings.Smoothing,
            AngleDegrees = settings.AngleDegrees,
            Scatter = settings.Scatter,
            AngleJitterDegrees = settings.AngleJitterDegrees,
            SizeJitter = settings.SizeJitter,
            FollowStroke = settings.FollowStroke,
            PressureOpacity = settings.PressureOpacity,
            PressureSize = settings.PressureSize,
        };
    }
}
