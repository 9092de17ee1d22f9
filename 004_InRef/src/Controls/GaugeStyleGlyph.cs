/*
 * Non-interactive control that paints a small preview of a gauge style by handing its render
 * bounds and brushes to BoardGaugeRenderer.DrawStyleGlyph. Because GaugeStyle is registered with
 * AffectsRender, setting it causes a redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed class GaugeStyleGlyph : Control
{
    public static readonly DependencyProperty GaugeStyleProperty = DependencyProperty.Register(
        nameof(GaugeStyle),
        typeof(ImageItemViewModel.GaugeStyleKind),
        typeof(GaugeStyleGlyph),
        new FrameworkPropertyMetadata(
            ImageItemViewModel.GaugeStyleKind.Scale,
            FrameworkPropertyMetadataOptions.AffectsRender));

    public GaugeStyleGlyph()
    {
        Focusable = false;
        // It cannot take focus or be hit by the mouse, so clicks reach the element behind it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    public ImageItemViewModel.GaugeStyleKind GaugeStyle
    {
        get => (ImageItemViewModel.GaugeStyleKind)GetValue(GaugeStyleProperty);
        set => SetValue(GaugeStyleProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Draws within the full render size, falling back to system colours when Foreground is
        // null or the Brush.ControlBg resource cannot be found.
        BoardGaugeRenderer.DrawStyleGlyph(
            dc,
            GaugeStyle,
            new Rect(RenderSize),
            Foreground ?? SystemColors.ControlTextBrush,
            TryFindResource("Brush.ControlBg") as Brush ?? SystemColors.ControlBrush);
    }
}
