using InRef.Foundation;

namespace InRef.Services;

/// <summary>
/// The app-wide UI scale (1.0 = 100 %), kept in UserPreferences.UiScale. Windows bind their scale
/// transform to <see cref="UiScale"/>.
/// </summary>
public sealed class UiScaleService : ObservableObject
{
    private const double MinScale = 0.75;
    private const double MaxScale = 2.0;

    public static UiScaleService Instance { get; } = new();

    private double _uiScale = 1.0;

    private UiScaleService()
    {
    }

    public double UiScale
    {
        get => _uiScale;
        private set => SetField(ref _uiScale, value);
    }

    /// <summary>
    /// Sets the scale, clamped to 0.75..2. With persist, it becomes the user's saved choice;
    /// without, it lasts until the next change (diagnostics and previews).
    /// </summary>
    public void SetUiScale(double scale, bool persist = true)
    {
        UiScale = Normalize(scale);
        if (!persist) return;
        UserPreferencesService.Current.UiScale = UiScale;
        UserPreferencesService.Save();
    }

    /// <summary>Takes the saved scale from the preferences, without saving.</summary>
    public void RefreshFromPreferences() => UiScale = Normalize(UserPreferencesService.Current.UiScale);

    private static double Normalize(double scale)
        => double.IsFinite(scale) ? Math.Clamp(scale, MinScale, MaxScale) : 1.0;
}
