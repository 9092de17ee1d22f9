using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using InRef.Models;
using InRef.Theming;

namespace InRef.Services;

/// <summary>
/// Applies a theme to the application's resources: one frozen SolidColorBrush per Brush.* key and
/// one value per design token. Theme files live in the Themes folder of the preferences root, one
/// JSON ThemeDefinition each; the built-in ones are written there by EnsureBuiltInThemes.
/// </summary>
public static class ThemeManager
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Raised after a theme's resources are in place.</summary>
    public static event EventHandler? ThemeApplied;

    public static string CurrentThemeId { get; private set; } = string.Empty;

    public static string CurrentDefaultBoardBackgroundId { get; private set; } = string.Empty;

    public static IReadOnlyList<string> RequiredBrushKeys => AppThemeCatalog.BrushKeys;

    public static IReadOnlyList<string> RequiredTokenKeys => EditorDesignTokens.RequiredKeys;

    private static string ThemesDirectory => Path.Combine(UserPreferencesService.PreferencesRoot, "Themes");

    /// <summary>Writes each built-in theme's file when it is missing; existing files are left as they are.</summary>
    public static void EnsureBuiltInThemes()
    {
        try
        {
            Directory.CreateDirectory(ThemesDirectory);
            foreach (var theme in AppThemeCatalog.BuiltInThemes)
            {
                var path = Path.Combine(ThemesDirectory, FileNameFor(theme.Id));
                if (!File.Exists(path)) File.WriteAllText(path, JsonSerializer.Serialize(theme, JsonOptions));
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Theme", "Built-in theme files could not be written.", ex);
        }
    }

    /// <summary>Reads a theme file; throws when it is missing or not a theme.</summary>
    public static ThemeDefinition LoadTheme(string path)
    {
        var theme = JsonSerializer.Deserialize<ThemeDefinition>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("The theme file is empty: " + path);
        if (string.IsNullOrWhiteSpace(theme.Id))
            throw new InvalidDataException("The theme file has no id: " + path);
        return theme;
    }

    /// <summary>
    /// The theme with this id from the Themes folder, else the built-in one; null when there is
    /// neither or the id is blank.
    /// </summary>
    public static ThemeDefinition? TryLoadThemeById(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        try
        {
            if (Directory.Exists(ThemesDirectory))
            {
                foreach (var path in Directory.EnumerateFiles(ThemesDirectory, "*.json"))
                {
                    try
                    {
                        var theme = LoadTheme(path);
                        if (string.Equals(theme.Id, id, StringComparison.OrdinalIgnoreCase)) return theme;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn("Theme", "Skipped unreadable theme file " + path, ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Theme", "The themes folder could not be read.", ex);
        }

        return AppThemeCatalog.TryGet(id);
    }

    /// <summary>Applies the theme with this id; a blank or unknown id applies the default theme.</summary>
    public static void ApplyThemeById(string? id)
    {
        var theme = TryLoadThemeById(id);
        if (theme is null)
        {
            if (!string.IsNullOrWhiteSpace(id)) AppLog.Warn("Theme", $"Theme '{id}' is not available; the default theme is used.");
            theme = TryLoadThemeById(AppThemeCatalog.DefaultThemeId)!;
        }

        ApplyTheme(theme);
    }

    /// <summary>
    /// Sets every brush and token resource from the theme. A colour or token the theme lacks, or
    /// gives in a form that does not parse, takes the default theme's value.
    /// </summary>
    public static void ApplyTheme(ThemeDefinition theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        var resources = Application.Current?.Resources;
        if (resources is not null)
        {
            var fallback = AppThemeCatalog.TryGet(AppThemeCatalog.DefaultThemeId)!;
            foreach (var key in RequiredBrushKeys)
            {
                var color = TryParseColor(theme.Colors, key) ?? TryParseColor(fallback.Colors, key) ?? Colors.Magenta;
                var brush = new SolidColorBrush(color);
                brush.Freeze();
                resources[key] = brush;
            }

            foreach (var definition in EditorDesignTokens.Definitions)
            {
                theme.Tokens.TryGetValue(definition.Key, out var raw);
                if (!EditorDesignTokens.TryCreateResourceValue(definition, raw, out var value, out _, out var error))
                {
                    AppLog.Warn("Theme", $"Theme '{theme.Id}' token {definition.Key}: {error}");
                    EditorDesignTokens.TryCreateResourceValue(definition, null, out value, out _, out _);
                }

                resources[definition.Key] = value;
            }
        }

        CurrentThemeId = theme.Id;
        CurrentDefaultBoardBackgroundId = theme.DefaultBoardBackgroundId ?? string.Empty;
        ThemeApplied?.Invoke(null, EventArgs.Empty);
    }

    private static Color? TryParseColor(Dictionary<string, string>? colors, string key)
    {
        if (colors is null || !colors.TryGetValue(key, out var text) || string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            return (Color)ColorConverter.ConvertFromString(text.Trim());
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string FileNameFor(string id) => "theme_" + id.Replace('-', '_') + ".json";
}
