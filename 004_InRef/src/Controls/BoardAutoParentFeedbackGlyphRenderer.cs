/*
 * Draws the on-canvas feedback shown while an item is dragged onto a new parent. It draws a dotted
 * line between the dragged and target centres and a link or unlink glyph, painted by pushing a
 * frozen image mask as an opacity mask over a filled square. TrackDraggedBounds keeps the cached
 * dragged rectangle in step with the pointer between draws. DrawTargetOutline picks an outline
 * shape from the target's kind, and DrawCheckerOutline uses it twice to make a two-colour dashed
 * border. Sizes are given in screen pixels and divided by the world scale, so the feedback keeps
 * the same on-screen size at any zoom.
 */
using System.Windows;
using System.Windows.Media;
using InRef.UI;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Draws automatic parenting feedback with rasterized mask glyphs.
/// </summary>
internal static class BoardAutoParentFeedbackGlyphRenderer
{
    /// <summary>
    /// Each mask is built once, frozen and shared by every draw call; UnlinkGlyphMask below works
    /// the same way.
    /// </summary>
    private static readonly ImageBrush LinkGlyphMask =
        CreateGlyphMask(Icons.Link);

    private static readonly ImageBrush UnlinkGlyphMask =
        CreateGlyphMask(Icons.Unlink);

    public static void DrawFeedback(
        DrawingContext drawingContext,
        Rect draggedBounds,
        Rect targetBounds,
        Brush feedbackBrush,
        bool isDetach,
        double worldScale,
        Matrix worldToScreen)
    {
        // An empty dragged rectangle draws nothing at all, neither the line nor the glyph.
        if (draggedBounds.IsEmpty)
            return;

        // The scale is clamped to 0.001 so that the pixel-to-world divisions below stay finite; at
        // zoom 2, an offset of 18 becomes 9 world units, which is 18 screen pixels.
        double scale = Math.Max(0.001, worldScale);
        DrawRelationshipLine(
            drawingContext,
            draggedBounds,
            targetBounds,
            feedbackBrush,
            scale);

        // The glyph centre sits 18 screen pixels right of and above the dragged rectangle's
        // top-right corner, and the glyph is a 32-pixel square.
        double offset = 18.0 / scale;
        Point glyphCentre = SnapToDevicePixel(
            new Point(
                draggedBounds.Right + offset,
                draggedBounds.Top - offset),
            worldToScreen);
        // Detaching shows the unlink glyph and attaching shows the link glyph; both are tinted
        // with the same feedback brush.
        ImageBrush mask = isDetach ? UnlinkGlyphMask : LinkGlyphMask;

        DrawRasterGlyph(drawingContext, mask, glyphCentre, 32.0 / scale, feedbackBrush);
    }

    public static void TrackDraggedBounds(
        ref Rect draggedBounds,
        ref Point previousAnchor,
        Point nextAnchor)
    {
        // With empty bounds the anchor is not advanced either, so the caller's state stays
        // untouched.
        if (draggedBounds.IsEmpty)
            return;

        double dx = nextAnchor.X - previousAnchor.X;
        double dy = nextAnchor.Y - previousAnchor.Y;
        // Non-finite deltas leave both values unchanged, so the next call measures again from the
        // last good anchor.
        if (!double.IsFinite(dx) || !double.IsFinite(dy))
            return;

        // Both arguments are ref structs, so the caller's rectangle moves, and the anchor advances
        // only after the shift so no delta is applied twice; an anchor moving from (10,10) to
        // (13,8) shifts the rectangle by (3,-2).
        draggedBounds.Offset(dx, dy);
        previousAnchor = nextAnchor;
    }

    public static void DrawTargetOutline(
        DrawingContext drawingContext,
        ImageItemViewModel target,
        Rect bounds,
        Brush? fill,
        Pen pen,
        double scale)
    {
        // Group circles get an ellipse inscribed in the bounds, and group polygons use the built
        // world geometry when BuildWorld returns one. Any other group case falls through to the
        // rounded rectangle at the end.
        if (target.Kind == ImageItemViewModel.BoardObjectKind.Group)
        {
            switch (target.GroupShape)
            {
                case ImageItemViewModel.GroupShapeKind.Circle:
                    drawingContext.DrawEllipse(fill, pen, Centre(bounds), bounds.Width * .5, bounds.Height * .5);
                    return;
                case ImageItemViewModel.GroupShapeKind.Polygon when Geom.GroupBoundaryGeometry.BuildWorld(target, bounds, true) is { } polygon:
                    drawingContext.DrawGeometry(fill, pen, polygon);
                    return;
            }
        }

        if (target.Kind == ImageItemViewModel.BoardObjectKind.FlowBox)
        {
            BoardShapeRenderer.DrawFlowShape(
                drawingContext,
                bounds,
                fill,
                pen,
                target.FlowShape);
            return;
        }

        if (target.Kind == ImageItemViewModel.BoardObjectKind.Shape)
        {
            BoardShapeRenderer.DrawPreset(
                drawingContext,
                bounds,
                fill,
                pen,
                target.ShapePreset,
                target.ShapeGeometry);
            return;
        }

        // The corner radius is 10 screen pixels, capped at 15% of the shorter side; at scale 1 a
        // 40×200 box gets min(10, 6) = 6. The Max calls keep the radius from going negative.
        double radius = Math.Min(10.0 / scale, Math.Min(bounds.Width, bounds.Height) * 0.15);
        drawingContext.DrawRoundedRectangle(
            fill,
            pen,
            bounds,
            Math.Max(0.0, radius),
            Math.Max(0.0, radius));
    }

    public static void DrawCheckerOutline(
        DrawingContext drawingContext,
        ImageItemViewModel item,
        Rect bounds,
        double worldScale,
        bool isValid)
    {
        // Empty bounds draw no outline.
        if (bounds.IsEmpty)
            return;

        double scale = Math.Max(0.001, worldScale);
        // Valid targets use the theme accent brush, or RoyalBlue if the resource is missing;
        // invalid targets are always IndianRed. The counter colour comes from the panel
        // background, or white.
        Brush stroke = isValid
            ? (Application.Current?.TryFindResource("Brush.Accent") as Brush ?? Brushes.RoyalBlue)
            : Brushes.IndianRed;
        Brush counterStroke =
            Application.Current?.TryFindResource("Brush.PanelBg") as Brush ?? Brushes.White;

        // Both pens dash 3 on and 3 off, in pen-width units. The counter pen's dash offset of 3
        // places its dashes in the accent pen's gaps, so the two colours alternate along one
        // outline.
        Pen accentPen = new Pen(stroke, 2.5 / scale)
        {
            DashStyle = new DashStyle(new double[] { 3, 3 }, 0),
            DashCap = PenLineCap.Flat
        };
        Pen counterPen = new Pen(counterStroke, 2.5 / scale)
        {
            DashStyle = new DashStyle(new double[] { 3, 3 }, 3),
            DashCap = PenLineCap.Flat
        };
        accentPen.Freeze();
        counterPen.Freeze();

        // The counter pen is drawn first so that the accent dashes lie on top where the two meet.
        DrawTargetOutline(drawingContext, item, bounds, null, counterPen, scale);
        DrawTargetOutline(drawingContext, item, bounds, null, accentPen, scale);
    }

    /// <summary>
    /// This public overload takes the accent brush from resources, or RoyalBlue, clamps the scale,
    /// and hands both to the private overload.
    /// </summary>
    public static void DrawRelationshipLine(
        DrawingContext drawingContext,
        Rect sourceBounds,
        Rect targetBounds,
        double worldScale)
    {
        Brush feedbackBrush =
            Application.Current?.TryFindResource("Brush.Accent") as Brush ?? Brushes.RoyalBlue;
        DrawRelationshipLine(
            drawingContext,
            sourceBounds,
            targetBounds,
            feedbackBrush,
            Math.Max(0.001, worldScale));
    }

    /// <summary>
    /// A 24-screen-pixel link glyph is drawn with its top-left corner at the pointer rather than
    /// centred on it; invalid links are tinted IndianRed.
    /// </summary>
    public static void DrawLinkCursor(
        DrawingContext drawingContext,
        Point pointerWorld,
        double worldScale,
        bool isValid)
    {
        double scale = Math.Max(0.001, worldScale);
        Brush brush = isValid
            ? Application.Current?.TryFindResource("Brush.Icon") as Brush ?? Brushes.Black
            : Brushes.IndianRed;
        double worldSize = 24.0 / scale;
        Rect bounds = new(
            pointerWorld.X,
            pointerWorld.Y,
            worldSize,
            worldSize);

        // Each PushOpacityMask must be matched by the Pop after the draw, or later drawing on this
        // context would stay masked.
        drawingContext.PushOpacityMask(LinkGlyphMask);
        drawingContext.DrawRectangle(brush, null, bounds);
        drawingContext.Pop();
    }

    private static void DrawRelationshipLine(
        DrawingContext drawingContext,
        Rect draggedBounds,
        Rect targetBounds,
        Brush feedbackBrush,
        double scale)
    {
        // An empty target skips only the line; DrawFeedback still draws the glyph afterwards.
        if (targetBounds.IsEmpty)
            return;

        Point source = Centre(draggedBounds);
        Point destination = Centre(targetBounds);
        Vector distance = destination - source;
        // Centres less than one screen pixel apart draw no line, because the squared length is
        // compared with (1/scale)².
        if (distance.LengthSquared <= 1.0 / (scale * scale))
            return;

        // Zero-length dashes with round caps show as round dots 1.75 screen pixels wide, spaced
        // three pen widths apart.
        Pen pen = new Pen(feedbackBrush, 1.75 / scale)
        {
            DashStyle = new DashStyle(new double[] { 0, 3 }, 0),
            DashCap = PenLineCap.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        pen.Freeze();
        drawingContext.DrawLine(pen, source, destination);
    }

    private static Point Centre(Rect bounds)
        => new(bounds.Left + bounds.Width * .5, bounds.Top + bounds.Height * .5);

    private static void DrawRasterGlyph(
        DrawingContext drawingContext,
        ImageBrush mask,
        Point centre,
        double size,
        Brush brush)
    {
        // The square of side size is centred on the given point and filled through the mask.
        Rect bounds = new(
            centre.X - size * .5,
            centre.Y - size * .5,
            size,
            size);
        drawingContext.PushOpacityMask(mask);
        drawingContext.DrawRectangle(brush, null, bounds);
        drawingContext.Pop();
    }

    private static ImageBrush CreateGlyphMask(ImageSource source)
    {
        // Uniform stretch with centre alignment keeps the icon's aspect ratio inside the square
        // area.
        ImageBrush mask = new(source)
        {
            Stretch = Stretch.Uniform,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center
        };
        mask.Freeze();
        return mask;
    }

    /// <summary>
    /// The point is mapped to screen space, rounded to whole pixels and mapped back, so a screen x
    /// of 101.6 lands on 102. A matrix with no inverse returns the point unsnapped. Invert changes
    /// only this by-value copy of the matrix.
    /// </summary>
    private static Point SnapToDevicePixel(Point worldPoint, Matrix worldToScreen)
    {
        if (!worldToScreen.HasInverse)
            return worldPoint;

        Point devicePoint = worldToScreen.Transform(worldPoint);
        devicePoint.X = Math.Round(devicePoint.X);
        devicePoint.Y = Math.Round(devicePoint.Y);
        worldToScreen.Invert();
        return worldToScreen.Transform(devicePoint);
    }
}
