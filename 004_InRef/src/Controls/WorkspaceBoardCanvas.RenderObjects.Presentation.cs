/*
 * Layout and drawing helpers for text objects and notes on the board canvas. An item's text
 * styling can be captured into an immutable snapshot and later written back onto an item. Note
 * layout takes the note size, removes padding and part of the corner fold, and binary-searches the
 * largest font size whose wrapped text fits that area; it then places the text vertically by
 * alignment. The text box policy works out content insets and widens paint bounds by effect
 * outsets. The effect renderer draws the drop shadow, then the outline, then the glyphs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using InRef.Models;
using InRef.ViewModels;
using SkiaSharp;

namespace InRef.Controls;

/// <summary>
/// Holds the text and box styling fields of an item by value, so Restore can write them back
/// unchanged.
/// </summary>
internal readonly record struct TextObjectStyleSnapshot(
    string FontFamilyName,
    uint TextColorArgb,
    bool Bold,
    bool Italic,
    bool Underline,
    bool BoxEnabled,
    ImageItemViewModel.ShapePresetKind BoxShape,
    TableCellFillKind FillKind,
    uint FillPrimaryArgb,
    uint FillSecondaryArgb)
{
    public static TextObjectStyleSnapshot Capture(ImageItemViewModel item)
        => new(
            item.TextFontFamilyName,
            item.TextColorArgb,
            item.TextBold,
            item.TextItalic,
            item.TextUnderline,
            item.TextBoxEnabled,
            item.TextBoxShape,
            item.TextBoxFillKind,
            item.TextBoxFillArgb,
            item.TextBoxFillSecondaryArgb);

    public void Restore(ImageItemViewModel item)
    {
        item.TextFontFamilyName = FontFamilyName;
        item.TextColorArgb = TextColorArgb;
        item.TextBold = Bold;
        item.TextItalic = Italic;
        item.TextUnderline = Underline;
        item.TextBoxEnabled = BoxEnabled;
        item.TextBoxShape = BoxShape;
        item.TextBoxFillKind = FillKind;
        item.TextBoxFillArgb = FillPrimaryArgb;
        item.TextBoxFillSecondaryArgb = FillSecondaryArgb;
    }
}

internal static class NoteTextLayout
{
    public const double Padding = 14.0;
    public const double MinimumFontSize = 8.0;

    public static double GetFoldSize(double width, double height)
    {
        // Uses 18% of the shorter side, clamped to the range 14 to 40; for example, 200x100 gives
        // 18, and 50x50 gives 9, which is raised to 14.
        return Math.Clamp(Math.Min(width, height) * 0.18, Padding, 40.0);
    }

    public static double GetAvailableTextWidth(double width, double height)
    {
        var foldSize = GetFoldSize(width, height);
        // Removes padding on both sides and a quarter of the fold; for example, 200x100 gives 200
        // - 28 - 4.5 = 167.5. The result is floored at 0.1, so it is never zero or negative.
        return Math.Max(0.1, width - Padding * 2.0 - foldSize * 0.25);
    }

    public static double GetAvailableTextHeight(double height)
    {
        return Math.Max(0.1, height - Padding * 2.0);
    }

    public static double ResolveFontSize(
        string text,
        Typeface typeface,
        double availableWidth,
        double availableHeight,
        double maximumFontSize,
        double pixelsPerDip)
    {
        availableWidth = Math.Max(0.1, availableWidth);
        availableHeight = Math.Max(0.1, availableHeight);
        maximumFontSize = Math.Max(1.0, maximumFontSize);
        // If the maximum is below 8, the minimum drops to the maximum; a maximum of 6 makes both
        // 6.
        var minimumFontSize = Math.Min(MinimumFontSize, maximumFontSize);
        if (Fits(text, typeface, availableWidth, availableHeight, maximumFontSize, pixelsPerDip))
            return maximumFontSize;
        // When even the minimum size overflows, the minimum is returned anyway and the text does
        // not fit.
        if (!Fits(text, typeface, availableWidth, availableHeight, minimumFontSize, pixelsPerDip))
            return minimumFontSize;

        var low = minimumFontSize;
        var high = maximumFontSize;
        // Twelve halvings keep low at a size that fits and high at one that does not, which
        // narrows the gap to about 1/4096 of the starting range.
        for (var iteration = 0; iteration < 12; iteration++)
        {
            var candidate = (low + high) * 0.5;
            if (Fits(text, typeface, availableWidth, availableHeight, candidate, pixelsPerDip))
                low = candidate;
            else
                high = candidate;
        }

        // Rounds down to a quarter point so the size stays a fitting one; for example, 13.37
        // becomes 13.25.
        return Math.Max(minimumFontSize, Math.Floor(low * 4.0) / 4.0);
    }

    public static FormattedText CreateFormattedText(
        string text,
        Typeface typeface,
        double fontSize,
        Brush brush,
        double pixelsPerDip,
        double maximumWidth)
    {
        // Null text becomes empty and the font size is at least 1; MaxTextWidth makes the text
        // wrap at the available width.
        return new FormattedText(
                text ?? string.Empty,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                Math.Max(1.0, fontSize),
                brush,
                pixelsPerDip)
            {
                MaxTextWidth = Math.Max(0.1, maximumWidth)
            };
    }

    public static double ResolveVerticalOrigin(
        VerticalAlignment alignment,
        double top,
        double availableHeight,
        double renderedHeight)
    {
        // Free space is never negative; with 100 available and 60 rendered, Center puts the origin
        // at top + 20, and text taller than the area stays at top.
        var freeSpace = Math.Max(0.0, availableHeight - Math.Min(renderedHeight, availableHeight));
        return alignment switch
        {
            VerticalAlignment.Center => top + freeSpace * 0.5,
            VerticalAlignment.Bottom => top + freeSpace,
            _ => top
        };
    }

    private static bool Fits(
        string text,
        Typeface typeface,
        double availableWidth,
        double availableHeight,
        double fontSize,
        double pixelsPerDip)
    {
        // Empty text is measured as a single space, so it still takes one line of height; the
        // brush does not affect the measurement.
        var formatted = CreateFormattedText(
            string.IsNullOrEmpty(text) ? " " : text,
            typeface,
            fontSize,
            Brushes.White,
            pixelsPerDip,
            availableWidth);
        // The MinWidth check rejects sizes where one unbreakable word is wider than the area even
        // after wrapping. The 0.25 tolerance absorbs rounding in the measurement.
        return formatted.Height <= availableHeight + 0.25 &&
            formatted.Width <= availableWidth + 0.25 &&
            formatted.MinWidth <= availableWidth + 0.25;
    }
}

internal static class TextBoxLayoutPolicy
{
    private const double PlainTextContentInsetPx = 12.0;

    internal static double GetContentInsetPx(ImageItemViewModel item)
    {
        return GetBaseContentInsetPx(item);
    }

    internal static double GetBaseContentInsetPx(ImageItemViewModel item)
    {
        // A boxed text item insets by padding plus border thickness, each floored at zero; plain
        // text uses 12, and any other kind uses 0.
        if (item.Kind == ImageItemViewModel.BoardObjectKind.Text && item.TextBoxEnabled)
        {
            return Math.Max(0.0, item.TextBoxPaddingPx) + Math.Max(0.0, item.TextBoxThicknessPx);
        }

        return item.Kind == ImageItemViewModel.BoardObjectKind.Text ? PlainTextContentInsetPx : 0.0;
    }

    internal static double GetEffectOutsetPx(ImageItemViewModel item)
    {
        // Only text items that are not code blocks contribute an effect outset.
        return item.Kind == ImageItemViewModel.BoardObjectKind.Text && !item.IsCodeBlock
            ? item.TextEffects.PaintOutsetPx
            : 0.0;
    }

    internal static Rect GetEffectPaintBounds(ImageItemViewModel item, Rect bounds, double objectScale)
    {
        // The outset scales with the object, and the scale is floored at 0.0001; an outset of 6 at
        // scale 2 widens each side by 12. The bounds are a copy, so the caller's value is
        // unchanged.
        var outset = GetEffectOutsetPx(item) * Math.Max(0.0001, objectScale);
        bounds.Inflate(outset, outset);
        return bounds;
    }

    internal static Geometry CreateEffectPaintClip(
        ImageItemViewModel item,
        Rect bounds,
        double objectScale)
    {
        var geometry = new RectangleGeometry(GetEffectPaintBounds(item, bounds, objectScale));
        geometry.Freeze();
        return geometry;
    }

    internal static void SetVirtualSizeKeepingCenter(ImageItemViewModel item, int width, int height)
    {
        var scale = item.Scale;
        // Reads the old PixelWidth before SetVirtualPixelSize changes it; shrinking from 100 to 80
        // at scale 2 moves X by 20, so the center stays put.
        item.X += (item.PixelWidth - width) * scale * 0.5;
        item.Y += (item.PixelHeight - height) * scale * 0.5;
        item.SetVirtualPixelSize(width, height);
    }
}

internal static class TextEffectRenderer
{
    internal static void Draw(
        DrawingContext drawingContext,
        FormattedText text,
        Point origin,
        TextEffectStyle effects,
        double objectScale)
    {
        Geometry? glyphGeometry = null;
        Pen? outlinePen = null;

        void DrawGlyphLayer()
        {
            if (glyphGeometry != null && outlinePen != null)
            {
                drawingContext.DrawGeometry(null, outlinePen, glyphGeometry);
            }

            drawingContext.DrawText(text, origin);
        }

        // Glyph geometry is built only when an outline or a shadow needs it; otherwise only plain
        // text is drawn.
        if (effects.OutlineEnabled || effects.DropShadowEnabled)
        {
            glyphGeometry = text.BuildGeometry(origin);
            glyphGeometry.Freeze();
        }

        if (effects.OutlineEnabled && effects.OutlineThicknessPx > 0)
        {
            // The pen is centered on the glyph edge, and the text is drawn over it, which hides
            // the inner half; the doubled width leaves the requested thickness visible outside.
            outlinePen = new Pen(effects.OutlineColorBrush, effects.OutlineThicknessPx * objectScale * 2.0);
            outlinePen.Freeze();
        }

        var shadowAlpha = (byte)(effects.DropShadowColorArgb >> 24);
        // The shadow alpha is the top byte of the ARGB value; a disabled or fully transparent
        // shadow skips straight to the outline and glyphs.
        if (!effects.DropShadowEnabled || shadowAlpha == 0 || glyphGeometry == null)
        {
            DrawGlyphLayer();
            return;
        }

        var offset = new Vector(
            effects.DropShadowOffsetXPx * objectScale,
            effects.DropShadowOffsetYPx * objectScale);

        // The translate is popped before the glyph layer, so only the shadow fill is offset and
        // the glyphs are painted on top of it.
        drawingContext.PushTransform(new TranslateTransform(offset.X, offset.Y));
        drawingContext.DrawGeometry(effects.DropShadowColorBrush, null, glyphGeometry);
        drawingContext.Pop();
        DrawGlyphLayer();
    }
}
