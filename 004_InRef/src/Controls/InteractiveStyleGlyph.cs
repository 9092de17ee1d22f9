/*
 * Draws a square, centred icon for an interactive style by passing a rect and brushes to the board
 * renderers. Gauge goes to BoardGaugeRenderer with the Scale style fixed; every other style goes
 * to BoardInteractiveRenderer, drawn in its on state. Setting InteractiveStyle re-renders through
 * AffectsRender. Colours the renderer requests by ARGB value become frozen brushes held in a
 * static cache shared by all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Renders one interactive-item presentation style as a semantic glyph, drawn with the same
/// renderer as the on-board item.
/// </summary>
public sealed class InteractiveStyleGlyph : Control
{
    /// <summary>
    /// Keyed by packed ARGB value. Nothing in this class removes entries, so the cache grows by one
    /// entry per distinct colour requested.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, Brush> ColorBrushes = new();

    public static readonly DependencyProperty InteractiveStyleProperty =
        DependencyProperty.Register(nameof(InteractiveStyle),
            typeof(ImageItemViewModel.InteractiveStyleKind),
            typeof(InteractiveStyleGlyph),
            new FrameworkPropertyMetadata(
                ImageItemViewModel.InteractiveStyleKind.Checkbox,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public InteractiveStyleGlyph()
    {
        Focusable = false;
        // With hit testing off, clicks pass through the glyph to the hosting button.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    public ImageItemViewModel.InteractiveStyleKind InteractiveStyle
    {
        get => (ImageItemViewModel.InteractiveStyleKind)GetValue(InteractiveStyleProperty);
        set => SetValue(InteractiveStyleProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // The icon is the largest centred square, e.g. a 40×24 size gives side 24, left (40−24)/2
        // = 8 and top 0; a zero or negative size draws nothing.
        double side = Math.Min(RenderSize.Width, RenderSize.Height);
        if (side <= 0)
            return;

        double left = (RenderSize.Width - side) * 0.5d;
        double top = (RenderSize.Height - side) * 0.5d;
        // Foreground falls back to the system text brush, and the track brush falls back to the
        // system control brush when "Brush.ControlBg" is not found.
        var liveBrush = Foreground ?? SystemColors.ControlTextBrush;
        var trackBrush = TryFindResource("Brush.ControlBg") as Brush ?? SystemColors.ControlBrush;

        if (InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Gauge)
        {
            // Style identity, not a live position.
            BoardGaugeRenderer.DrawStyleGlyph(
                drawingContext, ImageItemViewModel.GaugeStyleKind.Scale,
                new Rect(left, top, side, side),
                liveBrush, trackBrush);
            return;
        }

        BoardInteractiveRenderer.DrawBooleanStyle(
            drawingContext,
            InteractiveStyle,
            isOn: true,
            new Rect(left, top, side, side),
            worldScale: 1d,
            surfaceBrush: trackBrush,
            borderBrush: liveBrush,
            foregroundBrush: liveBrush,
            accentBrush: liveBrush,
            ResolveBrush);
    }

    /// <summary>
    /// Unpacks the value high byte first, e.g. 0xFF336699 gives A 0xFF, R 0x33, G 0x66, B 0x99.
    /// Each brush is frozen, which makes it immutable and usable from any thread, as a static
    /// shared cache needs.
    /// </summary>
    private static Brush ResolveBrush(uint argb) => ColorBrushes.GetOrAdd(argb, value =>
    {
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)(value >> 24),
            (byte)(value >> 16),
            (byte)(value >> 8),
            (byte)value));
        brush.Freeze();
        return brush;
    });
}
