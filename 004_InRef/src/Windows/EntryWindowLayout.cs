using System.Windows;
using System.Windows.Media;

namespace InRef.Windows;

/// <summary>
/// Sizes the entry windows (sign-in, splash, small dialogs): their design size times the UI scale,
/// shrunk when needed so the window fits the work area less a margin, keeping the design ratio.
/// </summary>
public static class EntryWindowLayout
{
    public readonly record struct FittedSize(double Width, double Height, double Scale);

    public static FittedSize CalculateFittedSize(
        double designWidth, double designHeight, double workWidth, double workHeight, double uiScale, double margin)
    {
        var scale = double.IsFinite(uiScale) && uiScale > 0 ? uiScale : 1.0;
        var availableWidth = Math.Max(1, workWidth - 2 * margin);
        var availableHeight = Math.Max(1, workHeight - 2 * margin);
        scale = Math.Min(scale, Math.Min(availableWidth / designWidth, availableHeight / designHeight));
        return new FittedSize(designWidth * scale, designHeight * scale, scale);
    }

    /// <summary>
    /// Gives the window its fitted size, scales its content to match and centres it on the work area.
    /// </summary>
    public static void FitAndCenter(Window window, double designWidth, double designHeight, double uiScale, double margin = 16)
    {
        var workArea = SystemParameters.WorkArea;
        var fitted = CalculateFittedSize(designWidth, designHeight, workArea.Width, workArea.Height, uiScale, margin);
        if (window.Content is FrameworkElement content)
            content.LayoutTransform = new ScaleTransform(fitted.Scale, fitted.Scale);
        window.Width = fitted.Width;
        window.Height = fitted.Height;
        window.Left = workArea.Left + (workArea.Width - fitted.Width) / 2;
        window.Top = workArea.Top + (workArea.Height - fitted.Height) / 2;
    }
}
