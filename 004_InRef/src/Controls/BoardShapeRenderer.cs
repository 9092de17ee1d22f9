/*
 * Draws board items into a WPF DrawingContext: preset shapes, text frames, shape items with
 * centred text, and flow boxes with a header and body text. Fixed polygon presets drawn without a
 * pen reuse unit-square geometries that are built once and scaled by a pushed transform. Stroked
 * polygon presets are rebuilt at the target size, so the stroke is not scaled with the shape.
 * DrawShape and DrawFlowBox draw their fills with a null pen and then lay text inside padded
 * bounds. DrawTransientPreview fills first and then strokes separately, tracing polygon outlines
 * as individual line segments.
 */
using System;
using System.Windows;
using System.Windows.Media;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

internal static class BoardShapeRenderer
{
    /// <summary>
    /// Each unit geometry lies in the 0..1 square and is built on first use.
    /// DrawCachedOrDynamicGeometry scales it onto the real bounds whenever no pen is given. Lazy's
    /// default mode runs the factory only once, even under concurrent first access.
    /// </summary>
    private static readonly Lazy<Geometry> UnitTriangle = new(static () => BoardCanvas.BuildRegularPolygonGeometry(new Rect(0, 0, 1, 1), 3, 0));

    /// <summary>
    /// The 0.45 inner radius ratio matches both the dynamic star builder in DrawPreset and the
    /// inner vertices in DrawStarOutline. Cached, stroked and preview stars only agree while all
    /// three use the same value.
    /// </summary>
    private static readonly Lazy<Geometry> UnitStar = new(static () => BoardCanvas.BuildStarGeometry(new Rect(0, 0, 1, 1), 5, 0.45));
    private static readonly Lazy<Geometry> UnitDiamond = new(static () => BoardCanvas.BuildRegularPolygonGeometry(new Rect(0, 0, 1, 1), 4, 0));
    private static readonly Lazy<Geometry> UnitHexagon = new(static () => BoardCanvas.BuildRegularPolygonGeometry(new Rect(0, 0, 1, 1), 6, 0));
    /// <summary>
    /// The 0.18 skew is the same fraction of width used by the dynamic parallelogram and
    /// DrawParallelogramOutline. In the unit square, 0.18 is that fraction of a width of 1.
    /// </summary>
    private static readonly Lazy<Geometry> UnitParallelogram = new(static () => BoardCanvas.BuildPolygonGeometry(new[]
    {
        new Point(0.18, 0),
        new Point(1, 0),
        new Point(0.82, 1),
        new Point(0, 1)
    }));
    private static readonly Lazy<Geometry> UnitPentagon = new(static () => BoardCanvas.BuildRegularPolygonGeometry(new Rect(0, 0, 1, 1), 5, 0));
    private static readonly Lazy<Geometry> UnitOctagon = new(static () => BoardCanvas.BuildRegularPolygonGeometry(new Rect(0, 0, 1, 1), 8, 0));

    /// <summary>
    /// Builds a frozen pen from the item's packed ARGB border colour and width. It returns null
    /// when the colour is fully transparent or the width is not positive, so callers must accept a
    /// null pen. opacityScale is clamped to 0..1 and multiplies only the alpha.
    /// </summary>
    internal static Pen? GetBorderPen(ImageItemViewModel item, double opacityScale = 1)
    {
        // Shift binds tighter than the mask, so this tests the top byte, which is the alpha.
        if ((item.ShapeBorderArgb >> 24 & 0xFF) == 0 || item.ShapeBorderWidthPx <= 0)
        {
            return null;
        }

        var alpha = (byte)((item.ShapeBorderArgb >> 24) & 0xFF);
        var red = (byte)((item.ShapeBorderArgb >> 16) & 0xFF);
        var green = (byte)((item.ShapeBorderArgb >> 8) & 0xFF);
        var blue = (byte)(item.ShapeBorderArgb & 0xFF);
        // The scaled alpha is truncated by the int cast. For example, a border of 0x80FF0000
        // (alpha 128) with opacityScale 0.5 gives alpha 64 and keeps red 255. An opacityScale of 3
        // is treated as 1.
        var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp((int)(alpha * Math.Clamp(opacityScale, 0, 1)), 0, 255), red, green, blue));
        // Freezing makes the brush immutable, so WPF skips change tracking and the pen can be
        // frozen in turn.
        brush.Freeze();

        var pen = new Pen(brush, Math.Max(0, item.ShapeBorderWidthPx))
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            MiterLimit = 1.2
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Dispatches on the preset kind. Rectangles, ellipses and pills map directly to DrawingContext
    /// primitives. The fixed polygons go through DrawCachedOrDynamicGeometry. Custom draws the
    /// supplied geometry stretched to the bounds and falls back to a plain rectangle when that
    /// geometry is null or degenerate. Any unlisted kind also draws a rectangle.
    /// </summary>
    internal static void DrawPreset(
        DrawingContext drawingContext,
        Rect bounds,
        Brush? fill,
        Pen? pen,
        ImageItemViewModel.ShapePresetKind preset,
        Geometry? customGeometry = null)
    {
        switch (preset)
        {
            case ImageItemViewModel.ShapePresetKind.Rectangle:
                drawingContext.DrawRectangle(fill, pen, bounds);
                return;
            case ImageItemViewModel.ShapePresetKind.RoundedRectangle:
                // The corner radius is a fixed 16 units whatever the bounds. DrawTextFrame
                // substitutes its own radius for this kind.
                drawingContext.DrawRoundedRectangle(fill, pen, bounds, 16, 16);
                return;
            case ImageItemViewModel.ShapePresetKind.Circle:
                // Separate X and Y radii make the circle an ellipse inscribed in non-square
                // bounds.
                drawingContext.DrawEllipse(fill, pen,
                    new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5),
                    bounds.Width * 0.5,
                    bounds.Height * 0.5);
                return;
            case ImageItemViewModel.ShapePresetKind.Triangle:
                DrawCachedOrDynamicGeometry(
                    drawingContext,
                    bounds,
                    fill,
                    pen,
                    UnitTriangle,
                    static value => BoardCanvas.BuildRegularPolygonGeometry(value, 3, 0));
                return;
            case ImageItemViewModel.ShapePresetKind.Star:
                DrawCachedOrDynamicGeometry(
                    drawingContext,
                    bounds,
                    fill,
                    pen,
                    UnitStar,
                    static value => BoardCanvas.BuildStarGeometry(value, 5, 0.45));
                return;
            case ImageItemViewModel.ShapePresetKind.Diamond:
                DrawCachedOrDynamicGeometry(
                    drawingContext,
                    bounds,
                    fill,
                    pen,
                    UnitDiamond,
                    static value => BoardCanvas.BuildRegularPolygonGeometry(value, 4, 0));
                return;
            case ImageItemViewModel.ShapePresetKind.Hexagon:
                DrawCachedOrDynamicGeometry(
                    drawingContext,
                    bounds,
                    fill,
                    pen,
                    UnitHexagon,
                    static value => BoardCanvas.BuildRegularPolygonGeometry(value, 6, 0));
                return;
            case ImageItemViewModel.ShapePresetKind.Pill:
                // A radius of half the height gives semicircular ends when the bounds are wider
                // than tall.
                drawingContext.DrawRoundedRectangle(fill, pen, bounds, bounds.Height * 0.5, bounds.Height * 0.5);
                return;
            case ImageItemViewModel.ShapePresetKind.Parallelogram:
                DrawCachedOrDynamicGeometry(
                    drawingContext,
                    bounds,
                    fill,
                    pen,
                    UnitParallelogram,
                    static value =>
                    {
                        var skew = value.Width * 0.18;
                        return BoardCanvas.BuildPolygonGeometry(new[]
                        {
                            new Point(value.Left + skew, value.Top),
                            new Point(value.Right, value.Top),
                            new Point(value.Right - skew, value.Bottom),
                            new Point(value.Left, value.Bottom)
                        });
                    });
                return;
            case ImageItemViewModel.ShapePresetKind.Document:
                // The document outline depends on the bounds, so it is rebuilt on every call
                // rather than cached.
                drawingContext.DrawGeometry(fill, pen, BoardCanvas.BuildDocumentGeometry(bounds));
                return;
            case ImageItemViewModel.ShapePresetKind.Pentagon:
                DrawCachedOrDynamicGeometry(
                    drawingContext,
                    bounds,
                    fill,
                    pen,
                    UnitPentagon,
                    static value => BoardCanvas.BuildRegularPolygonGeometry(value, 5, 0));
                return;
            case ImageItemViewModel.ShapePresetKind.Octagon:
                DrawCachedOrDynamicGeometry(
                    drawingContext,
                    bounds,
                    fill,
                    pen,
                    UnitOctagon,
                    static value => BoardCanvas.BuildRegularPolygonGeometry(value, 8, 0));
                return;
            case ImageItemViewModel.ShapePresetKind.Custom:
                // DrawCustomGeometry returns false for a null source or one with near-zero width
                // or height. In that case a rectangle is drawn instead.
                if (!DrawCustomGeometry(drawingContext, bounds, fill, pen, customGeometry))
                {
                    drawingContext.DrawRectangle(fill, pen, bounds);
                }
                return;
            default:
                drawingContext.DrawRectangle(fill, pen, bounds);
                return;
        }
    }

    /// <summary>
    /// Fills first through DrawPreset with a null pen, so fixed polygons take the cached
    /// unit-geometry path. It then strokes on top. Polygon, star and parallelogram outlines are
    /// traced as separate DrawLine segments, so each corner is shaped by the pen's line caps rather
    /// than its line join.
    /// </summary>
    internal static void DrawTransientPreview(
        DrawingContext drawingContext,
        Rect bounds,
        Brush? fill,
        Pen? pen,
        ImageItemViewModel.ShapePresetKind preset,
        Geometry? customGeometry = null)
    {
        DrawPreset(drawingContext, bounds, fill, null, preset, customGeometry);
        if (pen is null)
        {
            return;
        }

        switch (preset)
        {
            case ImageItemViewModel.ShapePresetKind.Triangle:
                DrawRegularPolygonOutline(drawingContext, bounds, pen, 3);
                return;
            case ImageItemViewModel.ShapePresetKind.Star:
                DrawStarOutline(drawingContext, bounds, pen);
                return;
            case ImageItemViewModel.ShapePresetKind.Diamond:
                DrawRegularPolygonOutline(drawingContext, bounds, pen, 4);
                return;
            case ImageItemViewModel.ShapePresetKind.Pentagon:
                DrawRegularPolygonOutline(drawingContext, bounds, pen, 5);
                return;
            case ImageItemViewModel.ShapePresetKind.Hexagon:
                DrawRegularPolygonOutline(drawingContext, bounds, pen, 6);
                return;
            case ImageItemViewModel.ShapePresetKind.Octagon:
                DrawRegularPolygonOutline(drawingContext, bounds, pen, 8);
                return;
            case ImageItemViewModel.ShapePresetKind.Parallelogram:
                DrawParallelogramOutline(drawingContext, bounds, pen);
                return;
            default:
                // Every other kind (rectangle, rounded rectangle, circle, pill, document, custom)
                // is stroked by a second DrawPreset with no fill.
                DrawPreset(drawingContext, bounds, null, pen, preset, customGeometry);
                return;
        }
    }

    /// <summary>
    /// Places vertices on the ellipse inscribed in the bounds. The first vertex is at top centre,
    /// and the rest step by 2π/sides clockwise on screen. For sides = 4 the angles are -90°, 0°,
    /// 90° and 180°, giving top, right, bottom and left, which is a diamond. Fewer than 3 sides are
    /// raised to 3.
    /// </summary>
    private static void DrawRegularPolygonOutline(DrawingContext drawingContext, Rect bounds, Pen pen, int sides)
    {
        sides = Math.Max(3, sides);
        var centerX = bounds.Left + bounds.Width * 0.5;
        var centerY = bounds.Top + bounds.Height * 0.5;
        // The tiny radius floor keeps zero-sized bounds from collapsing the radii to zero.
        var radiusX = Math.Max(0.0001, bounds.Width * 0.5);
        var radiusY = Math.Max(0.0001, bounds.Height * 0.5);
        var first = new Point(centerX, centerY - radiusY);
        var previous = first;
        // The loop draws sides - 1 edges. The line after it closes the shape back to the first
        // vertex.
        for (var index = 1; index < sides; index++)
        {
            var angle = -Math.PI / 2 + Math.PI * 2 * index / sides;
            var next = new Point(centerX + Math.Cos(angle) * radiusX, centerY + Math.Sin(angle) * radiusY);
            drawingContext.DrawLine(pen, previous, next);
            previous = next;
        }

        drawingContext.DrawLine(pen, previous, first);
    }

    /// <summary>
    /// Walks 10 vertices at 36° steps starting from the top. Even indices lie on the outer ellipse
    /// and odd ones on the inner ellipse at 0.45 of its radii. Index 1 is therefore an inner point
    /// at -54°, and index 2 is an outer point at -18°.
    /// </summary>
    private static void DrawStarOutline(DrawingContext drawingContext, Rect bounds, Pen pen)
    {
        const int points = 5;
        var centerX = bounds.Left + bounds.Width * 0.5;
        var centerY = bounds.Top + bounds.Height * 0.5;
        var outerX = Math.Max(0.0001, bounds.Width * 0.5);
        var outerY = Math.Max(0.0001, bounds.Height * 0.5);
        var first = new Point(centerX, centerY - outerY);
        var previous = first;
        for (var index = 1; index < points * 2; index++)
        {
            var outer = (index & 1) == 0;
            var angle = -Math.PI / 2 + Math.PI * index / points;
            var next = new Point(
                centerX + Math.Cos(angle) * (outer ? outerX : outerX * 0.45),
                centerY + Math.Sin(angle) * (outer ? outerY : outerY * 0.45));
            drawingContext.DrawLine(pen, previous, next);
            previous = next;
        }

        drawingContext.DrawLine(pen, previous, first);
    }

    private static void DrawParallelogramOutline(DrawingContext drawingContext, Rect bounds, Pen pen)
    {
        // For example, bounds 100 wide give a skew of 18. The top edge then runs from Left+18 to
        // Right, and the bottom edge from Left to Right-18.
        var skew = bounds.Width * 0.18;
        var topLeft = new Point(bounds.Left + skew, bounds.Top);
        var topRight = bounds.TopRight;
        var bottomRight = new Point(bounds.Right - skew, bounds.Bottom);
        var bottomLeft = bounds.BottomLeft;
        drawingContext.DrawLine(pen, topLeft, topRight);
        drawingContext.DrawLine(pen, topRight, bottomRight);
        drawingContext.DrawLine(pen, bottomRight, bottomLeft);
        drawingContext.DrawLine(pen, bottomLeft, topLeft);
    }

    /// <summary>
    /// With a pen, the geometry is built at the real bounds so the stroke keeps its pen width.
    /// Drawing it through a scaling transform would stretch the stroke unevenly on non-square
    /// bounds. Without a pen, only a fill is drawn, so the cached unit geometry can be scaled
    /// instead.
    /// </summary>
    private static void DrawCachedOrDynamicGeometry(
        DrawingContext drawingContext,
        Rect bounds,
        Brush? fill,
        Pen? pen,
        Lazy<Geometry> unitGeometry,
        Func<Rect, Geometry> createDynamicGeometry)
    {
        if (pen is not null)
        {
            drawingContext.DrawGeometry(fill, pen, createDynamicGeometry(bounds));
            return;
        }

        // The matrix scales by Width and Height and then translates to Left and Top. The unit
        // corner (0,0) lands on (Left,Top) and (1,1) lands on (Right,Bottom). The Pop below must
        // pair with this Push.
        drawingContext.PushTransform(new MatrixTransform(bounds.Width, 0, 0, bounds.Height, bounds.Left, bounds.Top));
        drawingContext.DrawGeometry(fill, null, unitGeometry.Value);
        drawingContext.Pop();
    }

    /// <summary>
    /// For RoundedRectangle, the caller's corner radius, floored at 0, replaces DrawPreset's fixed
    /// 16. Other shapes defer to DrawPreset with no custom geometry, so a Custom frame draws as a
    /// plain rectangle.
    /// </summary>
    internal static void DrawTextFrame(
        DrawingContext drawingContext,
        Rect bounds,
        Brush? fill,
        Pen? pen,
        ImageItemViewModel.ShapePresetKind shape,
        double cornerRadius)
    {
        if (shape == ImageItemViewModel.ShapePresetKind.RoundedRectangle)
        {
            var radius = Math.Max(0, cornerRadius);
            drawingContext.DrawRoundedRectangle(fill, pen, bounds, radius, radius);
            return;
        }

        DrawPreset(drawingContext, bounds, fill, pen, shape);
    }

    internal static void DrawShape(DrawingContext drawingContext, ImageItemViewModel item, Rect bounds, bool isEditingText, double pixelsPerDip)
    {
        // Transparency is read from the packed ARGB value, not from the brush. A zero alpha passes
        // a null fill.
        var fill = (item.ShapeFillArgb >> 24 & 0xFF) == 0 ? null : item.ShapeFillBrush;
        // No pen is passed, so this method never strokes the shape.
        DrawPreset(drawingContext, bounds, fill, null, item.ShapePreset, item.ShapeGeometry);

        // Text is skipped when it is blank or while it is being edited.
        if (string.IsNullOrWhiteSpace(item.TextContent) || isEditingText)
        {
            return;
        }

        var scale = Math.Max(0.01, item.Scale);
        // The padding is 14 scaled units, capped at a quarter of the shorter side. For example, at
        // scale 1 with bounds 40×200, the padding is min(14, 10) = 10, leaving a 20×180 text area.
        var textPadding = Math.Min(14 * scale, Math.Min(bounds.Width, bounds.Height) * 0.25);
        var textBounds = new Rect(
            bounds.Left + textPadding,
            bounds.Top + textPadding,
            Math.Max(0, bounds.Width - textPadding * 2),
            Math.Max(0, bounds.Height - textPadding * 2));
        // The text is skipped when the padded area has essentially no width or height.
        if (textBounds.Width <= 0.001 || textBounds.Height <= 0.001)
        {
            return;
        }

        // The font size is the item's size times its scale, never below 1. Text that overflows
        // MaxTextWidth or MaxTextHeight is cut with a character ellipsis.
        var formattedText = new FormattedText(
            item.TextContent ?? string.Empty,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            FontFamilyCatalog.ResolveTypeface(item.TextFontFamilyName, item.TextFontSourcePath, item.TextFontAssetId),
            Math.Max(1, item.TextSize * scale),
            item.TextColorBrush,
            pixelsPerDip)
        {
            MaxTextWidth = textBounds.Width,
            MaxTextHeight = textBounds.Height,
            TextAlignment = item.TextAlignment,
            Trimming = TextTrimming.CharacterEllipsis
        };

        // The clip keeps any glyph overhang inside the padded area. It is frozen before use, and
        // the Pop after DrawText removes it.
        var textClip = new RectangleGeometry(textBounds);
        textClip.Freeze();
        drawingContext.PushClip(textClip);
        // The text is centred vertically when it fits. When it is taller than the area the offset
        // clamps to 0, so it starts at the top.
        drawingContext.DrawText(
            formattedText,
            new Point(
                textBounds.Left,
                textBounds.Top + Math.Max(0, (textBounds.Height - formattedText.Height) * 0.5)));
        drawingContext.Pop();
    }

    /// <summary>
    /// Fills the flow shape without a pen, then lays out text with fixed 14-unit margins that are
    /// not scaled by the item. An optional header shows the item name at 0.6 of the text size (at
    /// least 7), limited to the top 35% of the height less 14. The body uses the text size (at
    /// least 8), centred in the space that remains.
    /// </summary>
    internal static void DrawFlowBox(DrawingContext drawingContext, ImageItemViewModel item, Rect bounds, double pixelsPerDip)
    {
        var fill = (item.FlowFillArgb >> 24 & 0xFF) == 0 ? null : item.FlowFillBrush;
        DrawFlowShape(drawingContext, bounds, fill, null, item.FlowShape);

        var textTop = bounds.Top + 14;
        var textBottom = bounds.Bottom - 14;
        // The header is drawn only when a name exists and the 35% band exceeds the margin. For
        // example, a height of 100 gives 35 - 14 = 21 units for the header.
        if (!string.IsNullOrWhiteSpace(item.Name) && bounds.Height * 0.35 - 14 > 0)
        {
            var headerText = new FormattedText(item.Name, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), Math.Max(7, item.TextSize * 0.6), item.FlowTextBrush, pixelsPerDip)
            {
                MaxTextWidth = Math.Max(0, bounds.Width - 28),
                MaxTextHeight = Math.Max(0, bounds.Height * 0.35 - 14),
                TextAlignment = TextAlignment.Left
            };
            drawingContext.DrawText(headerText, new Point(bounds.Left + 14, textTop));
            // The body area starts 6 units below the header's measured height.
            textTop += headerText.Height + 6;
        }

        // With no room left for the body text, nothing more is drawn.
        if (textBottom - textTop <= 0)
        {
            return;
        }

        var formattedText = new FormattedText(item.TextContent ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), Math.Max(8, item.TextSize), item.FlowTextBrush, pixelsPerDip)
        {
            MaxTextWidth = Math.Max(0, bounds.Width - 28),
            MaxTextHeight = Math.Max(0, textBottom - textTop),
            TextAlignment = item.TextAlignment
        };
        var textHeight = Math.Max(0, textBottom - textTop);
        // This centres the body vertically within the remaining band, or top-aligns it when the
        // text is taller than the band.
        var textY = textTop + Math.Max(0, (textHeight - formattedText.Height) * 0.5);
        drawingContext.DrawText(formattedText, new Point(bounds.Left + 14, textY));
    }

    /// <summary>
    /// Stretches the source geometry so its bounds exactly cover the target, scaling X and Y
    /// independently. For example, source bounds (10,20,50,25) onto target (0,0,100,100) give scale
    /// 2 by 4 and offsets -20 and -80, which map (10,20) to (0,0). It returns false so the caller
    /// can fall back.
    /// </summary>
    private static bool DrawCustomGeometry(DrawingContext drawingContext, Rect targetBounds, Brush? fill, Pen? pen, Geometry? source)
    {
        if (source is null)
        {
            return false;
        }

        var sourceBounds = source.Bounds;
        // Near-zero source sizes are rejected before they are used as divisors in the scale
        // factors.
        if (sourceBounds.IsEmpty || sourceBounds.Width <= 0.000001 || sourceBounds.Height <= 0.000001)
        {
            return false;
        }

        var scaleX = targetBounds.Width / sourceBounds.Width;
        var scaleY = targetBounds.Height / sourceBounds.Height;
        var transform = new Matrix(
            scaleX,
            0,
            0,
            scaleY,
            targetBounds.Left - sourceBounds.Left * scaleX,
            targetBounds.Top - sourceBounds.Top * scaleY);

        // With no pen, pushing the transform is enough, because only a fill is drawn.
        if (pen is null)
        {
            drawingContext.PushTransform(new MatrixTransform(transform));
            drawingContext.DrawGeometry(fill, null, source);
            drawingContext.Pop();
            return true;
        }

        // With a pen, the transform is set on a wrapping geometry group rather than pushed. This
        // transforms the outline while the stroke keeps its own width.
        var transformed = new GeometryGroup
        {
            Transform = new MatrixTransform(transform)
        };
        transformed.Children.Add(source);
        // Freeze throws when CanFreeze is false, for example if the wrapped source cannot be
        // frozen, so the check comes first.
        if (transformed.CanFreeze)
        {
            transformed.Freeze();
        }

        drawingContext.DrawGeometry(fill, pen, transformed);
        return true;
    }

    /// <summary>
    /// Flow-box outlines are built from explicit points scaled to the bounds, not from regular
    /// polygons. For example, the hexagon insets its top and bottom edges by 20% of the width, so
    /// bounds 100 wide give a top edge from Left+20 to Right-20. Unlisted kinds draw a rectangle.
    /// </summary>
    internal static void DrawFlowShape(DrawingContext drawingContext, Rect bounds, Brush? fill, Pen? pen, ImageItemViewModel.FlowBoxShapeKind shape)
    {
        switch (shape)
        {
            case ImageItemViewModel.FlowBoxShapeKind.Rectangle:
                drawingContext.DrawRectangle(fill, pen, bounds);
                return;
            case ImageItemViewModel.FlowBoxShapeKind.Rounded:
                // The corner radius is a fixed 12 units, smaller than the preset rounded
                // rectangle's 16.
                drawingContext.DrawRoundedRectangle(fill, pen, bounds, 12, 12);
                return;
            case ImageItemViewModel.FlowBoxShapeKind.Pill:
                drawingContext.DrawRoundedRectangle(fill, pen, bounds, bounds.Height * 0.5, bounds.Height * 0.5);
                return;
            case ImageItemViewModel.FlowBoxShapeKind.Circle:
                drawingContext.DrawEllipse(fill, pen, new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5), bounds.Width * 0.5, bounds.Height * 0.5);
                return;
            case ImageItemViewModel.FlowBoxShapeKind.Diamond:
                drawingContext.DrawGeometry(fill, pen, BoardCanvas.BuildPolygonGeometry(new[]
                {
                    new Point(bounds.Left + bounds.Width * 0.5, bounds.Top),
                    new Point(bounds.Right, bounds.Top + bounds.Height * 0.5),
                    new Point(bounds.Left + bounds.Width * 0.5, bounds.Bottom),
                    new Point(bounds.Left, bounds.Top + bounds.Height * 0.5)
                }));
                return;
            case ImageItemViewModel.FlowBoxShapeKind.Parallelogram:
            {
                var skew = bounds.Width * 0.18;
                drawingContext.DrawGeometry(fill, pen, BoardCanvas.BuildPolygonGeometry(new[]
                {
                    new Point(bounds.Left + skew, bounds.Top),
                    new Point(bounds.Right, bounds.Top),
                    new Point(bounds.Right - skew, bounds.Bottom),
                    new Point(bounds.Left, bounds.Bottom)
                }));
                return;
            }
            case ImageItemViewModel.FlowBoxShapeKind.Hexagon:
            {
                var inset = bounds.Width * 0.2;
                drawingContext.DrawGeometry(fill, pen, BoardCanvas.BuildPolygonGeometry(new[]
                {
                    new Point(bounds.Left + inset, bounds.Top),
                    new Point(bounds.Right - inset, bounds.Top),
                    new Point(bounds.Right, bounds.Top + bounds.Height * 0.5),
                    new Point(bounds.Right - inset, bounds.Bottom),
                    new Point(bounds.Left + inset, bounds.Bottom),
                    new Point(bounds.Left, bounds.Top + bounds.Height * 0.5)
                }));
                return;
            }
            case ImageItemViewModel.FlowBoxShapeKind.Document:
                drawingContext.DrawGeometry(fill, pen, BoardCanvas.BuildDocumentGeometry(bounds));
                return;
            default:
                drawingContext.DrawRectangle(fill, pen, bounds);
                return;
        }
    }
}
