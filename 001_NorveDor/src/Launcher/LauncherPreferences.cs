/*
 * Loads display preferences from a JSON file in the user's roaming application-data folder. A
 * missing file, malformed JSON or a wrongly typed theme id yields the defaults: light theme, scale
 * 1.0, motion not reduced.
 */
using System.IO;
using System.Text.Json;

namespace InRef.Launcher;

/// <summary>
/// Persisted launcher preferences. Preferences are read locally and never
/// change a signed release.
/// </summary>
internal sealed record LauncherPreferences(bool UseDarkTheme, double UiScale, bool ReduceMotion)
{
    public static LauncherPreferences Read()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "InRef",
                "preferences.json");
            if (!File.Exists(path))
            {
                return new(false, 1.0, false);
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            // Only the theme id "dark-arc", in any letter case, turns dark mode on.
            var themeId = root.TryGetProperty("themeId", out var theme) ? theme.GetString() : string.Empty;
            // Out-of-range scales are clamped, not rejected, so 2.0 becomes 1.5 and 0.5 becomes
            // 0.75; a missing or non-numeric value gives 1.0.
            var scale = root.TryGetProperty("uiScale", out var scaleElement)
                && scaleElement.TryGetDouble(out var value)
                ? Math.Clamp(value, 0.75, 1.5)
                : 1.0;
            // Only a JSON true counts; the string "true" or the number 1 leaves it off.
            var reduceMotion = root.TryGetProperty("reduceMotion", out var motionElement)
                && motionElement.ValueKind == JsonValueKind.True;
            return new(string.Equals(themeId, "dark-arc", StringComparison.OrdinalIgnoreCase), scale, reduceMotion);
        }
        catch
        {
            return new(false, 1.0, false);
        }
    }
}
