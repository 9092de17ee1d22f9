/*
 * Draws the face of an interactive image item into a WPF DrawingContext. Draw checks its arguments
 * and then sends gauge items to DrawGauge, using the preview value when one is given, and every
 * other style to DrawBooleanStyle. DrawBooleanStyle fits the style's native size into the bounds
 * and insets it. It then works out one stroke thickness and one contrast ink and hands them to the
 * drawing method for that style. Those methods share helpers for tick and cross marks, centred
 * squares, contrast brushes, insets and frozen round-capped pens, and every size is a fraction of
 * the bounds.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Draws interactive control styles (tick boxes, radios, sliders, lights and gauges) for image items.
/// </summary>
internal static class BoardInteractiveRenderer
{
    /// <summary>
    /// Throws ArgumentNullException for a null context, item, brush or brush factory, and draws
    /// nothing for bounds without area. A non-null gaugePreview is drawn in place of the item's
    /// stored gauge value, and the stored value is left unchanged.
    /// </summary>
    internal static void Draw(
        DrawingContext drawingContext,
        ImageItemViewModel item,
        Rect bounds,
        double worldScale,
        Brush surfaceBrush,
        Brush borderBrush,
        Brush foregroundBrush,
        Brush accentBrush,
        Func<uint, Brush> getBrush,
        double? gaugePreview = null)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(surfaceBrush);
        ArgumentNullException.ThrowIfNull(borderBrush);
        ArgumentNullException.ThrowIfNull(foregroundBrush);
        ArgumentNullException.ThrowIfNull(accentBrush);
        ArgumentNullException.ThrowIfNull(getBrush);

        // With no width or height there is nothing to fit, so the method returns before any
        // drawing.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        if (item.InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Gauge)
        {
            DrawGauge(
                drawingContext,
                bounds,
                gaugePreview ?? item.InteractiveGaugeValue,
                surfaceBrush,
                borderBrush,
                foregroundBrush,
                accentBrush);
            return;
        }

        DrawBooleanStyle(
            drawingContext,
            item.InteractiveStyle,
            item.InteractiveIsOn,
            bounds,
            worldScale,
            surfaceBrush,
            borderBrush,
            foregroundBrush,
            accentBrush,
            getBrush);
    }

    /// <summary>
    /// Draws every non-gauge style from a style and on/off state passed in as values, so it can be
    /// called without an item.
    /// </summary>
    internal static void DrawBooleanStyle(
        DrawingContext drawingContext,
        ImageItemViewModel.InteractiveStyleKind style,
        bool isOn,
        Rect bounds,
        double worldScale,
        Brush surfaceBrush,
        Brush borderBrush,
        Brush foregroundBrush,
        Brush accentBrush,
        Func<uint, Brush> getBrush)
    {
        // Repeats Draw's check because this method is internal and can be reached directly.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // Preserve the style's native aspect ratio while filling the requested bounds.
        var (nativeWidth, nativeHeight) = ImageItemViewModel.GetInteractiveDefaultSize(style);
        // Example: a native size of 40 by 20 in bounds of 100 by 100 gives fitScale = min(2.5, 5)
        // = 2.5, so the drawing is 100 by 50 and moves down by 25 to sit in the vertical centre.
        double fitScale = Math.Min(bounds.Width / nativeWidth, bounds.Height / nativeHeight);
        bounds = new Rect(
            bounds.X + (bounds.Width - nativeWidth * fitScale) * 0.5,
            bounds.Y + (bounds.Height - nativeHeight * fitScale) * 0.5,
            nativeWidth * fitScale,
            nativeHeight * fitScale);

        // A non-finite scale becomes 1; any other scale is made positive and floored at 0.001, so
        // the 1.35 / safeScale and 1.45 / scale stroke limits never divide by zero.
        double safeScale = double.IsFinite(worldScale) ? Math.Max(0.001, Math.Abs(worldScale)) : 1.0;
        // Asks for a margin of 12% of the shorter side; Inset caps margins at 20%, so this request
        // is used unchanged.
        var content = Inset(bounds, Math.Min(bounds.Width, bounds.Height) * 0.12);
        double pixelSide = Math.Min(content.Width, content.Height);
        // The stroke stays between 6% and 11% of the content side, and within that range it grows
        // toward 1.35 / safeScale. Example: a side of 50 at scale 1 gives min(5.5, max(1.35, 3)) =
        // 3. At scale 0.1 it gives max(13.5, 3) = 13.5, which the 5.5 cap then limits.
        double thickness = Math.Min(pixelSide * 0.11, Math.Max(1.35 / safeScale, pixelSide * 0.06));
        var borderPen = CreatePen(borderBrush, thickness);
        var accentPen = CreatePen(accentBrush, thickness);
        // One ink chosen for contrast against the accent fill; it draws the tick on a filled box
        // and the capsule thumb when on.
        var accentInk = ContrastBrush(accentBrush, foregroundBrush, getBrush);
        switch (style)
        {
            case ImageItemViewModel.InteractiveStyleKind.TickBox:
                DrawCheckbox(drawingContext, content, safeScale, isOn, filled: true, surfaceBrush, accentInk, accentBrush, borderPen, accentPen);
                break;
            case ImageItemViewModel.InteractiveStyleKind.Radio:
                DrawRadio(drawingContext, content, isOn, surfaceBrush, borderPen, accentBrush, accentPen);
                break;
            case ImageItemViewModel.InteractiveStyleKind.Slider:
                DrawSlider(drawingContext, content, isOn, surfaceBrush, borderBrush, accentBrush, borderPen, accentPen);
                break;
            case ImageItemViewModel.InteractiveStyleKind.CapsuleSlider:
                DrawCapsuleSlider(drawingContext, content, isOn, surfaceBrush, accentBrush, foregroundBrush, accentInk, borderPen, accentPen);
                break;
            case ImageItemViewModel.InteractiveStyleKind.TrafficLight:
                DrawTrafficLight(drawingContext, content, isOn, surfaceBrush, borderBrush, borderPen, getBrush);
                break;
            case ImageItemViewModel.InteractiveStyleKind.RedGreen:
                DrawRedGreen(drawingContext, content, safeScale, isOn, surfaceBrush, foregroundBrush, borderBrush, borderPen, getBrush);
                break;
            // Draw handles gauges itself; a gauge that reaches this switch is drawn as an unfilled
            // tick box, as is any value not listed here.
            case ImageItemViewModel.InteractiveStyleKind.Gauge:
            default:
                DrawCheckbox(drawingContext, content, safeScale, isOn, filled: false, surfaceBrush, accentInk, accentBrush, borderPen, accentPen);
                break;
        }
    }

    /// <summary>
    /// The gauge track spans the middle 80% of the width, in a band from 46% to 54% of the height.
    /// </summary>
    internal static Rect GaugeTrack(Rect bounds) =>
        new(
            bounds.Left + bounds.Width * 0.10,
            bounds.Top + bounds.Height * 0.46,
            bounds.Width * 0.80,
            bounds.Height * 0.08);

    private static void DrawGauge(
        DrawingContext dc,
        Rect bounds,
        double value,
        Brush surface,
        Brush border,
        Brush foreground,
        Brush accent)
    {
        // Values outside 0 to 1 are clamped, and NaN or infinity becomes 0.5, so the thumb stays
        // on the track.
        value = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0.5;
        var track = GaugeTrack(bounds);
        // The thumb radius is 9.5% of the height, and the tick marks below are placed 1.5 to 1.9
        // radii under the track centre.
        double indicatorRadius = bounds.Height * 0.095;
        double thumbX = track.Left + track.Width * value;
        double thumbY = track.Top + track.Height / 2.0;
        // Labels use the current culture, the foreground brush and a fixed pixelsPerDip of 1.0.
        void Label(string text, double left, double top, double size)
        {
            var formatted = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                size,
                foreground,
                pixelsPerDip: 1.0);
            dc.DrawText(formatted, new Point(left, top));
        }
        dc.DrawRoundedRectangle(surface, CreatePen(border, bounds.Height * 0.022), bounds, bounds.Height * 0.18, bounds.Height * 0.18);
        dc.DrawRoundedRectangle(border, null, track, track.Height / 2, track.Height / 2);
        // The filled part of the track is track.Width times value, so a value of 0 gives a
        // zero-width fill.
        dc.DrawRoundedRectangle(accent, null, new Rect(track.Left, track.Top, track.Width * value, track.Height), track.Height / 2, track.Height / 2);
        // Five ticks, at 0, 25, 50, 75 and 100% of the track width.
        for (int tick = 0; tick <= 4; tick++)
        {
            double x = track.Left + track.Width * tick / 4.0;
            dc.DrawLine(CreatePen(border, bounds.Height * 0.022), new Point(x, thumbY + indicatorRadius * 1.5), new Point(x, thumbY + indicatorRadius * 1.9));
        }
        dc.DrawEllipse(surface, CreatePen(accent, bounds.Height * 0.035), new Point(thumbX, thumbY), indicatorRadius, indicatorRadius);
        // Shows the clamped value as a whole percent; for example 0.42 gives "42%" in en-US
        // formatting.
        Label(value.ToString("P0"), bounds.Left + bounds.Width * 0.43, bounds.Top + bounds.Height * 0.06, bounds.Height * 0.17);
        Label("Less", track.Left, bounds.Top + bounds.Height * 0.76, bounds.Height * 0.13);
        // Starts the "More" label 0.32 of the height before the track's right end so the text ends
        // near the end of the track.
        Label("More", track.Right - bounds.Height * 0.32, bounds.Top + bounds.Height * 0.76, bounds.Height * 0.13);
    }

    /// <summary>
    /// When on and filled: accent fill, accent outline and a tick in contrast ink. When on and not
    /// filled: surface fill, accent outline and an accent tick. When off: surface fill, border
    /// outline and no tick. Corners are rounded by 22% of the side.
    /// </summary>
    private static void DrawCheckbox(DrawingContext drawingContext, Rect content, double scale, bool isOn, bool filled, Brush surfaceBrush, Brush accentInk, Brush accentBrush, Pen borderPen, Pen accentPen)
    {
        var square = CenteredSquare(content);
        double radius = square.Width * 0.22;
        drawingContext.DrawRoundedRectangle(
            isOn && filled ? accentBrush : surfaceBrush,
            isOn ? accentPen : borderPen,
            square,
            radius,
            radius);
        if (isOn)
        {
            DrawCheck(drawingContext, square, filled ? accentInk : accentBrush, scale);
        }
    }

    /// <summary>
    /// A circle fills the centred square; when on, the outline uses the accent pen and an accent
    /// dot of 43% of the radius is added.
    /// </summary>
    private static void DrawRadio(DrawingContext drawingContext, Rect content, bool isOn, Brush surfaceBrush, Pen borderPen, Brush accentBrush, Pen accentPen)
    {
        var square = CenteredSquare(content);
        var center = new Point(square.X + square.Width * 0.5, square.Y + square.Height * 0.5);
        double radius = square.Width * 0.5;
        drawingContext.DrawEllipse(surfaceBrush, isOn ? accentPen : borderPen, center, radius, radius);
        if (isOn)
        {
            drawingContext.DrawEllipse(accentBrush, null, center, radius * 0.43, radius * 0.43);
        }
    }

    /// <summary>
    /// thumbSize is used as the thumb's radius, and the track is inset by that amount on each side
    /// so the thumb stays inside the content at either end. Example: content of 100 by 40 gives
    /// thumbSize = min(12.8, 14) = 12.8, a track height of min(5.6, 6.4) = 5.6 and a track width of
    /// 74.4.
    /// </summary>
    private static void DrawSlider(DrawingContext drawingContext, Rect content, bool isOn, Brush surfaceBrush, Brush borderBrush, Brush accentBrush, Pen borderPen, Pen accentPen)
    {
        double thumbSize = Math.Min(content.Height * 0.32, content.Width * 0.14);
        double trackHeight = Math.Min(content.Height * 0.14, thumbSize * 0.5);
        var track = new Rect(
            content.X + thumbSize,
            content.Y + (content.Height - trackHeight) * 0.5,
            Math.Max(0.1, content.Width - thumbSize * 2),
            trackHeight);
        drawingContext.DrawRoundedRectangle(borderBrush, null, track, trackHeight * 0.5, trackHeight * 0.5);
        // When on, the accent fill covers the whole track, and the thumb moves from the track's
        // left end to its right end.
        if (isOn)
        {
            drawingContext.DrawRoundedRectangle(accentBrush, null, track, trackHeight * 0.5, trackHeight * 0.5);
        }
        double thumbX = isOn ? track.Right : track.Left;
        var thumbCenter = new Point(thumbX, content.Y + content.Height * 0.5);
        drawingContext.DrawEllipse(surfaceBrush, isOn ? accentPen : borderPen, thumbCenter, thumbSize, thumbSize);
    }

    /// <summary>
    /// The capsule's height is at most 48% of its width, so it is always about twice as wide as it
    /// is tall. The thumb sits in the centre of one rounded end and has 70% of the end's radius;
    /// when on, it moves right and is filled with contrast ink on the accent fill.
    /// </summary>
    private static void DrawCapsuleSlider(DrawingContext drawingContext, Rect content, bool isOn, Brush surfaceBrush, Brush accentBrush, Brush foregroundBrush, Brush accentInk, Pen borderPen, Pen accentPen)
    {
        double capsuleHeight = Math.Min(content.Height * 0.76, content.Width * 0.48);
        var capsule = new Rect(
            content.X,
            content.Y + (content.Height - capsuleHeight) * 0.5,
            content.Width,
            capsuleHeight);
        double capsuleRadius = capsuleHeight * 0.5;
        drawingContext.DrawRoundedRectangle(
            isOn ? accentBrush : surfaceBrush,
            isOn ? accentPen : borderPen,
            capsule,
            capsuleRadius,
            capsuleRadius);

        double thumbRadius = capsuleRadius * 0.7;
        double thumbCenterX = isOn
            ? capsule.Right - capsuleRadius
            : capsule.Left + capsuleRadius;
        var thumbCenter = new Point(thumbCenterX, capsule.Y + capsuleRadius);
        drawingContext.DrawEllipse(
            isOn ? accentInk : foregroundBrush,
            null,
            thumbCenter,
            thumbRadius,
            thumbRadius);
    }

    /// <summary>
    /// The housing is at most 58% of the content height wide and at most twice its width tall.
    /// Three lamps sit at 22%, 50% and 78% of the housing height, with a radius kept inside both
    /// the width and the height.
    /// </summary>
    private static void DrawTrafficLight(DrawingContext drawingContext, Rect content, bool isOn, Brush surfaceBrush, Brush borderBrush, Pen borderPen, Func<uint, Brush> getBrush)
    {
        double boxSide = Math.Min(content.Width, content.Height * 0.58);
        double boxHeight = Math.Min(content.Height, boxSide * 2.0);
        var box = new Rect(
            content.X + (content.Width - boxSide) * 0.5,
            content.Y + (content.Height - boxHeight) * 0.5,
            boxSide,
            boxHeight);
        double boxRadius = boxSide * 0.35;
        drawingContext.DrawRoundedRectangle(surfaceBrush, borderPen, box, boxRadius, boxRadius);

        double lampRadius = Math.Min(boxSide * 0.27, boxHeight * 0.13);
        double centerX = box.X + box.Width * 0.5;
        var topCenter = new Point(centerX, box.Y + box.Height * 0.22);
        var tlCenter = new Point(centerX, box.Y + box.Height * 0.5);
        var lowerCenter = new Point(centerX, box.Y + box.Height * 0.78);

        // The top lamp lights red while off; the bottom lamp lights green while on.
        drawingContext.DrawEllipse(isOn ? borderBrush : getBrush(0xFFD85C62), null, topCenter, lampRadius, lampRadius);
        // The middle lamp is always drawn in the border brush, whatever the state.
        drawingContext.DrawEllipse(borderBrush, null, tlCenter, lampRadius, lampRadius);
        drawingContext.DrawEllipse(isOn ? getBrush(0xFF3D9F73) : borderBrush, null, lowerCenter, lampRadius, lampRadius);
    }

    /// <summary>
    /// The capsule is split into two halves. A thumb, inset by 10% of the capsule height, covers
    /// the left half when off and the right half when on. Its fill comes from getBrush for the
    /// state, and a contrast ink is chosen for the symbol under it. The other symbol uses
    /// inactiveSymbolBrush.
    /// </summary>
    private static void DrawRedGreen(DrawingContext drawingContext, Rect content, double scale, bool isOn, Brush surfaceBrush, Brush foregroundBrush, Brush inactiveSymbolBrush, Pen borderPen, Func<uint, Brush> getBrush)
    {
        double capsuleHeight = Math.Min(content.Height * 0.8, content.Width * 0.42);
        var capsule = new Rect(
            content.X,
            content.Y + (content.Height - capsuleHeight) * 0.5,
            content.Width,
            capsuleHeight);
        double capsuleRadius = capsuleHeight * 0.5;
        drawingContext.DrawRoundedRectangle(surfaceBrush, borderPen, capsule, capsuleRadius, capsuleRadius);

        double lampWidth = capsule.Width * 0.5;
        double thumbInset = capsuleHeight * 0.1;
        var thumb = new Rect(
            capsule.X + (isOn ? lampWidth : 0) + thumbInset,
            capsule.Y + thumbInset,
            Math.Max(0.1, lampWidth - thumbInset * 2),
            capsule.Height - thumbInset * 2);
        var activeBrush = getBrush(isOn ? 0xFF3D9F73u : 0xFFD85C62u);
        var activeSymbolBrush = ContrastBrush(activeBrush, foregroundBrush, getBrush);
        drawingContext.DrawRoundedRectangle(activeBrush, null, thumb, thumb.Height * 0.5, thumb.Height * 0.5);

        // Place both symbols in square icon areas centred on each half of the capsule.
        double iconSide = capsule.Height * 0.76;
        var redIconArea = new Rect(
            capsule.X + (lampWidth - iconSide) * 0.5,
            capsule.Y + (capsule.Height - iconSide) * 0.5,
            iconSide,
            iconSide);
        // The second icon area is the first one moved right by half the capsule width.
        var greenIconArea = new Rect(
            redIconArea.X + lampWidth,
            redIconArea.Y,
            iconSide,
            iconSide);
        // The cross sits in the left half and the tick in the right half; only the symbol under
        // the thumb gets the contrast ink.
        DrawCross(drawingContext, redIconArea, isOn ? inactiveSymbolBrush : activeSymbolBrush, scale);
        DrawCheck(drawingContext, greenIconArea, isOn ? activeSymbolBrush : inactiveSymbolBrush, scale);
    }

    /// <summary>
    /// Strokes an open, unfilled path through three points given as fractions of the bounds. Its
    /// thickness is kept between 7.5% and 11% of the side and grows toward 1.45 / scale.
    /// </summary>
    private static void DrawCheck(DrawingContext drawingContext, Rect bounds, Brush brush, double scale)
    {
        double side = Math.Min(bounds.Width, bounds.Height);
        var pen = CreatePen(brush, Math.Min(side * 0.11, Math.Max(1.45 / scale, side * 0.075)));
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(
                new Point(bounds.X + bounds.Width * 0.23, bounds.Y + bounds.Height * 0.50),
                false,
                false);
            context.LineTo(
                new Point(bounds.X + bounds.Width * 0.43, bounds.Y + bounds.Height * 0.69),
                isStroked: true,
                isSmoothJoin: false);
            context.LineTo(
                new Point(bounds.X + bounds.Width * 0.78, bounds.Y + bounds.Height * 0.31),
                isStroked: true,
                isSmoothJoin: false);
        }
        // Freezing makes the geometry read-only, as WPF allows for frozen Freezable objects.
        geometry.Freeze();
        drawingContext.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Draws two diagonals between points inset 24% from each corner, using the same thickness rule
    /// as DrawCheck.
    /// </summary>
    private static void DrawCross(DrawingContext drawingContext, Rect bounds, Brush brush, double scale)
    {
        double side = Math.Min(bounds.Width, bounds.Height);
        var pen = CreatePen(brush, Math.Min(side * 0.11, Math.Max(1.45 / scale, side * 0.075)));
        drawingContext.DrawLine(
            pen,
            new Point(bounds.X + bounds.Width * 0.24, bounds.Y + bounds.Height * 0.24),
            new Point(bounds.Right - bounds.Width * 0.24, bounds.Bottom - bounds.Height * 0.24));
        drawingContext.DrawLine(
            pen,
            new Point(bounds.Right - bounds.Width * 0.24, bounds.Y + bounds.Height * 0.24),
            new Point(bounds.X + bounds.Width * 0.24, bounds.Bottom - bounds.Height * 0.24));
    }

    /// <summary>
    /// Returns the largest square centred in the bounds; for example, 100 by 40 gives a 40 by 40
    /// square moved 30 to the right.
    /// </summary>
    private static Rect CenteredSquare(Rect bounds)
    {
        var side = Math.Min(bounds.Width, bounds.Height);
        return new Rect(
            bounds.X + (bounds.Width - side) * 0.5,
            bounds.Y + (bounds.Height - side) * 0.5,
            side,
            side);
    }

    /// <summary>
    /// Computes the relative luminance of a solid fill with the sRGB transfer curve and Rec. 709
    /// weights, then picks one of two fixed ARGB values at a threshold of 0.179. Example: R = G = B
    /// = 255 gives luminance 1, which picks the first value; all zeros give 0, which picks the
    /// second.
    /// </summary>
    private static Brush ContrastBrush(Brush fill, Brush fallback, Func<uint, Brush> getBrush)
    {
        static double Linear(byte value)
        {
            double channel = value / 255.0;
            return channel <= 0.04045
                ? channel / 12.92
                : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }

        // Brushes that are not solid have no single colour to measure, so the fallback brush is
        // returned.
        if (fill is not SolidColorBrush solid)
        {
            return fallback;
        }

        double luminance =
            0.2126 * Linear(solid.Color.R) +
            0.7152 * Linear(solid.Color.G) +
            0.0722 * Linear(solid.Color.B);
        return getBrush(luminance > 0.179 ? 0xFF101820u : 0xFFFFFFFFu);
    }

    /// <summary>
    /// The margin is clamped between 0 and 20% of the shorter side, and the result is never
    /// narrower or shorter than 0.1. Example: 100 by 50 with a request of 20 gives a margin of 10.
    /// </summary>
    private static Rect Inset(Rect bounds, double requestedInset)
    {
        double inset = Math.Max(0, Math.Min(requestedInset, Math.Min(bounds.Width, bounds.Height) * 0.20));
        return new Rect(
            bounds.X + inset,
            bounds.Y + inset,
            Math.Max(0.1, bounds.Width - inset * 2),
            Math.Max(0.1, bounds.Height - inset * 2));
    }

    /// <summary>
    /// Thickness is floored at 0.1. The pen has round caps and joins and is frozen before it is
    /// returned, so it cannot be changed afterwards.
    /// </summary>
    private static Pen CreatePen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, Math.Max(0.1, thickness))
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        return pen;
    }
}
