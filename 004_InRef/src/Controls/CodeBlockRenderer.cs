using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Draws a code-block text item as a card: a header strip with the language name and a copy
/// button, and a monospace body. Layout is in the item's content space (its unrotated world
/// bounds) and scales with the item, so hit tests map world points through the item's
/// rotation and mirroring first and then test the same rectangles that are drawn.
/// </summary>
internal static class CodeBlockRenderer
{
    private const double HeaderHeight = 26.0;
    private const double Padding = 10.0;
    private const double CopyButtonSize = 18.0;
    private const double CornerRadius = 6.0;
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas, Courier New");

    internal static void Draw(
        DrawingContext dc,
        ImageItemViewModel item,
        Rect bounds,
        double worldScale,
        double pixelsPerDip,
        bool isEditing,
        Func<string, Brush, Brush> getThemeBrush)
    {
        double scale = Math.Max(0.01, item.Scale);
        double radius = Math.Min(CornerRadius * scale, Math.Min(bounds.Width, bounds.Height) * 0.25);
        Brush background = getThemeBrush("Brush.PanelBg3", Brushes.Black);
        Brush header = getThemeBrush("Brush.PanelBg2", Brushes.DimGray);
        Brush textBrush = getThemeBrush("Brush.Code.Text", Brushes.Gainsboro);
        Brush mutedBrush = getThemeBrush("Brush.TextMuted", Brushes.Gray);
        var border = new Pen(getThemeBrush("Brush.Border", Brushes.Gray), 1.0 / Math.Max(0.001, worldScale));
        border.Freeze();

        dc.PushClip(new RectangleGeometry(bounds, radius, radius));
        dc.DrawRectangle(background, null, bounds);
        Rect headerRect = GetHeaderRect(item, bounds);
        dc.DrawRectangle(header, null, headerRect);

        var language = new FormattedText(
            item.CodeLanguageDisplayName,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            Math.Max(1.0, 11.0 * scale),
            mutedBrush,
            pixelsPerDip)
        {
            MaxTextWidth = Math.Max(1.0, headerRect.Width - (Padding * 2 + CopyButtonSize) * scale),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        dc.DrawText(language, new Point(headerRect.X + Padding * scale, headerRect.Y + (headerRect.Height - language.Height) / 2));
        DrawCopyGlyph(dc, GetCopyButtonRect(item, bounds), mutedBrush, scale);

        // While the text is edited in place, the editor draws the body text itself.
        if (!isEditing && !string.IsNullOrEmpty(item.TextContent))
        {
            Rect body = GetBodyRect(item, bounds);
            var code = new FormattedText(
                item.TextContent,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(CodeFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                Math.Max(1.0, item.TextSize * scale),
                textBrush,
                pixelsPerDip)
            {
                MaxTextWidth = Math.Max(1.0, body.Width),
                MaxTextHeight = Math.Max(1.0, body.Height),
                Trimming = TextTrimming.CharacterEllipsis
            };
            dc.PushClip(new RectangleGeometry(body));
            dc.DrawText(code, body.TopLeft);
            dc.Pop();
        }

        dc.Pop();
        dc.DrawRoundedRectangle(null, border, bounds, radius, radius);
    }

    /// <summary>The code text area in content-space world units.</summary>
    internal static Rect GetBodyWorldRect(ImageItemViewModel item) => GetBodyRect(item, item.WorldBounds);

    /// <summary>True when the world point falls on the copy button of a code block.</summary>
    internal static bool HitTestCopy(ImageItemViewModel item, Point worldPoint)
    {
        if (!item.IsCodeBlock)
            return false;
        return GetCodeBlockCopyButtonWorldRect(item).Contains(item.WorldToContentPoint(worldPoint));
    }

    private static Rect GetCodeBlockCopyButtonWorldRect(ImageItemViewModel item) =>
        GetCopyButtonRect(item, item.WorldBounds);

    private static Rect GetHeaderRect(ImageItemViewModel item, Rect bounds)
    {
        double scale = Math.Max(0.01, item.Scale);
        return new Rect(bounds.X, bounds.Y, bounds.Width, Math.Min(bounds.Height, HeaderHeight * scale));
    }

    private static Rect GetCopyButtonRect(ImageItemViewModel item, Rect bounds)
    {
        double scale = Math.Max(0.01, item.Scale);
        Rect header = GetHeaderRect(item, bounds);
        double size = Math.Min(CopyButtonSize * scale, header.Height);
        return new Rect(
            Math.Max(header.X, header.Right - size - (Padding * 0.6) * scale),
            header.Y + (header.Height - size) / 2,
            size,
            size);
    }

    private static Rect GetBodyRect(ImageItemViewModel item, Rect bounds)
    {
        double scale = Math.Max(0.01, item.Scale);
        Rect header = GetHeaderRect(item, bounds);
        double pad = Padding * scale;
        return new Rect(
            bounds.X + pad,
            header.Bottom + pad,
            Math.Max(0, bounds.Width - pad * 2),
            Math.Max(0, bounds.Bottom - header.Bottom - pad * 2));
    }

    /// <summary>Two overlapping page outlines, the usual copy symbol.</summary>
    private static void DrawCopyGlyph(DrawingContext dc, Rect button, Brush brush, double scale)
    {
        var pen = new Pen(brush, Math.Max(0.5, 1.2 * scale));
        pen.Freeze();
        double page = button.Width * 0.55;
        double corner = button.Width * 0.08;
        var back = new Rect(button.X + button.Width * 0.15, button.Y + button.Height * 0.15, page, page);
        var front = new Rect(button.X + button.Width * 0.32, button.Y + button.Height * 0.32, page, page);
        dc.DrawRoundedRectangle(null, pen, back, corner, corner);
        dc.DrawRoundedRectangle(Brushes.Transparent, pen, front, corner, corner);
    }
}
