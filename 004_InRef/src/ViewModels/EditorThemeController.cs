using InRef.Foundation;
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// The editor's view of the theme choice kept in user preferences. Its property changes are
/// forwarded by MainViewModel under the same names.
/// </summary>
public sealed class EditorThemeController : ObservableObject
{
    private string _themeId = UserPreferences.DefaultThemeId;

    public string ThemeId
    {
        get => _themeId;
        private set => SetField(ref _themeId, value);
    }

    /// <summary>Reads the theme id from the preferences; a blank one reads as the default theme.</summary>
    public void RefreshFromPreferences()
    {
        var themeId = UserPreferencesService.Current.ThemeId;
        ThemeId = string.IsNullOrWhiteSpace(themeId) ? UserPreferences.DefaultThemeId : themeId;
    }
}
