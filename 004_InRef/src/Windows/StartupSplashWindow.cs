/*
 * Builds the whole splash in the constructor: a borderless, transparent window outside the taskbar
 * holding a rounded card with the wordmark above one status line. Its brushes are looked up as
 * resources, and its size is applied only once the native window exists; callers then change the
 * line through SetStatus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using InRef.Services;

namespace InRef.Windows;

/// <summary>
/// The startup splash: the InRef wordmark on a themed card with one status line. Built in code,
/// sized like the other entry windows (920 x 452 design size times the UI scale, fitted to the
/// work area).
/// </summary>
public sealed class StartupSplashWindow : Window
{
    private const double DesignWidth = 920;
    private const double DesignHeight = 452;

    public StartupSplashWindow()
    {
        Title = "InRef";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brushes.Transparent;
        // WPF throws if transparency is allowed while the window style is anything but None, so
        // WindowStyle is set first. The transparent background lets the card's rounded corners and
        // its 8-pixel margin show what lies behind.
        AllowsTransparency = true;
        SplashWordmarkText = new TextBlock
        {
            Text = "InRef", FontSize = 56, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center
        };
        // The status is cut with an ellipsis rather than widening the fixed-size card.
        StatusText = new TextBlock
        {
            Margin = new Thickness(0, 24, 0, 0), FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Resource references are resolved dynamically, so a change of theme brushes recolours the
        // splash even while it is showing.
        SplashWordmarkText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
        CardBorder = new Border
        {
            Margin = new Thickness(8), CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, Children = { SplashWordmarkText, StatusText }
            }
        };
        CardBorder.SetResourceReference(Border.BackgroundProperty, "Brush.PanelBg");
        CardBorder.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
        Content = CardBorder;
        // Sizing waits for SourceInitialized, when the native window exists, so the work area and
        // UI scale in effect at that point are used.
        SourceInitialized += (_, _) => EntryWindowLayout.FitAndCenter(this, DesignWidth, DesignHeight, UiScaleService.Instance.UiScale);
    }

    public Border CardBorder { get; }
    public TextBlock SplashWordmarkText { get; }
    public TextBlock StatusText { get; }

    public void SetStatus(string status) => StatusText.Text = status;
}
