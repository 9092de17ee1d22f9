using InRef.Services;
using InRef.UI;

namespace InRef.Systems.Foundation;

/// <summary>
/// Cross-cutting application services: preferences, UI scaling,
/// key bindings, and theming.
/// </summary>
public sealed class FoundationSystem : IInRefSystem
{
    public string Id => "foundation";

    public void Initialize()
    {
        // Set before any themed icon is resolved, so icons built during theme application already
        // use it.
        TintedIcon.FantasyArtworkResolver = FantasyActionBarArtwork.ResolveIcon;

        // Preferences load first; the key binding, scale and theme steps below all read from them.
        UserPreferencesService.Initialize();
        // Built-in themes must exist before the preferred theme id is looked up.
        ThemeManager.EnsureBuiltInThemes();
        KeyBindingService.Initialize();
        UiScaleService.Instance.RefreshFromPreferences();
        ThemeManager.ApplyThemeById(UserPreferencesService.Current.ThemeId);
    }

    public void Shutdown()
    {
        // Save preferences before the process exits.
        UserPreferencesService.Save();
    }
}
