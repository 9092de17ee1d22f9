/*
 * Publishes the launcher palette into a WPF resource dictionary under fixed Launcher.Brush.* keys,
 * picking a dark or light variant of each colour. Apply parses the base colours first, then
 * derives translucent tints and two gradients from them through the private helpers. Each key is
 * overwritten, so calling Apply again with the other flag swaps every brush for consumers that
 * resolve the keys dynamically.
 */
using System.Windows;
using System.Windows.Media;

namespace InRef.Launcher;

internal static class LauncherTheme
{
    public static void Apply(ResourceDictionary resources, bool dark)
    {
        // Checked up front so a null dictionary fails before any colour is parsed.
        ArgumentNullException.ThrowIfNull(resources);
        var window = Color(dark ? "#0B0D11" : "#F3F4F6");
        var cardTop = Color(dark ? "#20252D" : "#F7F8FA");
        var cardBottom = Color(dark ? "#171A20" : "#FFFFFF");
        var control = Color(dark ? "#2B3038" : "#FFFFFF");
        var controlHover = Color(dark ? "#333B47" : "#F0F2F5");
        var border = Color(dark ? "#464E5A" : "#C9CDD3");
        var borderSoft = Color(dark ? "#2D333D" : "#D7DAE0");
        var text = Color(dark ? "#F1F3F7" : "#111318");
        var textMuted = Color(dark ? "#AEB6C2" : "#5A616B");
        var accent = Color(dark ? "#579BFF" : "#2563EB");
        var success = Color(dark ? "#54D89A" : "#18794E");
        var warning = Color(dark ? "#F4C567" : "#9A6700");
        var danger = Color(dark ? "#FF8585" : "#B42318");

        resources["Launcher.Brush.Window"] = Solid(window);
        // Angle 90 runs the card gradient top to bottom, from cardTop to cardBottom.
        resources["Launcher.Brush.Card"] = new LinearGradientBrush(cardTop, cardBottom, 90);
        resources["Launcher.Brush.Control"] = Solid(control);
        resources["Launcher.Brush.ControlHover"] = Solid(controlHover);
        resources["Launcher.Brush.Border"] = Solid(border);
        resources["Launcher.Brush.BorderSoft"] = Solid(borderSoft);
        resources["Launcher.Brush.Text"] = Solid(text);
        resources["Launcher.Brush.TextMuted"] = Solid(textMuted);
        resources["Launcher.Brush.Accent"] = Solid(accent);
        // Foreground on an accent fill: white reads on both the luminous blue
        // (dark) and the deeper blue (light) accent.
        resources["Launcher.Brush.OnAccent"] = Solid(Colors.White);
        resources["Launcher.Brush.Success"] = Solid(success);
        resources["Launcher.Brush.Warning"] = Solid(warning);
        resources["Launcher.Brush.Danger"] = Solid(danger);
        // Soft tints keep the base RGB and lower only alpha: 40 of 255 (about 16%) in dark mode,
        // 28 (about 11%) in light mode.
        resources["Launcher.Brush.SuccessSoft"] = Solid(WithAlpha(success, dark ? (byte)40 : (byte)28));
        resources["Launcher.Brush.WarningSoft"] = Solid(WithAlpha(warning, dark ? (byte)40 : (byte)28));
        resources["Launcher.Brush.DangerSoft"] = Solid(WithAlpha(danger, dark ? (byte)40 : (byte)28));
        // The rule reuses borderSoft at higher opacity, 168 dark and 216 light.
        resources["Launcher.Brush.Rule"] = Solid(WithAlpha(borderSoft, dark ? (byte)168 : (byte)216));
        // Angle 0 runs left to right from a lightened to a darkened accent; in dark mode the start
        // is 18% toward white and the end 10% toward black.
        resources["Launcher.Brush.AccentGradient"] = new LinearGradientBrush(
            Mix(accent, Colors.White, dark ? 0.18 : 0.10),
            Mix(accent, Colors.Black, dark ? 0.10 : 0.04),
            0);
    }

    private static SolidColorBrush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so one instance can be shared across elements and
        // threads without change tracking.
        brush.Freeze();
        return brush;
    }

    private static Color Color(string value) => (Color)ColorConverter.ConvertFromString(value);
    private static Color WithAlpha(Color color, byte alpha) => System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B);

    private static Color Mix(Color first, Color second, double amount)
    {
        // Linear blend per channel: amount 0 returns first, 1 returns second; for example R 100 at
        // 0.2 toward 255 gives 100 + 155 × 0.2 = 131.
        amount = Math.Clamp(amount, 0, 1);
        return System.Windows.Media.Color.FromRgb(
            (byte)Math.Round(first.R + (second.R - first.R) * amount),
            (byte)Math.Round(first.G + (second.G - first.G) * amount),
            (byte)Math.Round(first.B + (second.B - first.B) * amount));
    }
}
