/*
 * Keeps an image crop as a rectangle in 0..1 fractions of the image's world bounds, and handles
 * the on-canvas editing of it. Hit turns a pointer into a handle. Resize turns a drag between two
 * normalized points into a new crop, and CursorFor picks a cursor for a handle. DrawOverlay paints
 * the shading, the thirds grid and the handles. Hit and DrawOverlay both take handle positions
 * from HandleLayout, so the hit targets sit where the handles are drawn. Normalize is the common
 * gate that every crop passes through, and the only shared state is two frozen brushes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

internal static class LiveCropInteraction
{
    /// <summary>
    /// Smallest crop width or height, as a fraction of the image: 1%.
    /// </summary>
    private const double MinimumExtent = 0.01;
    /// <summary>
    /// Side of the square hit target around each handle, in screen pixels; it is divided by the
    /// world scale to get world units.
    /// </summary>
    private const double HandleHitSizePx = 24;
    private const double HandleSizePx = 11;

    private static readonly Brush ShadeBrush = FrozenBrush(Color.FromArgb(152, 8, 10, 13));
    private static readonly Brush GridBrush = FrozenBrush(Color.FromArgb(114, 255, 255, 255));

    public static Rect Normalize(Rect crop)
    {
        // Empty or non-finite input falls back to the whole image rather than propagating NaN into
        // drawing or clamping.
        if (crop.IsEmpty ||
            !double.IsFinite(crop.X) || !double.IsFinite(crop.Y) ||
            !double.IsFinite(crop.Width) || !double.IsFinite(crop.Height))
            return new Rect(0, 0, 1, 1);

        double left = Math.Clamp(crop.X, 0, 1);
        double top = Math.Clamp(crop.Y, 0, 1);
        double right = Math.Clamp(crop.X + crop.Width, 0, 1);
        double bottom = Math.Clamp(crop.Y + crop.Height, 0, 1);
        if (right < left) (left, right) = (right, left);
        if (bottom < top) (top, bottom) = (bottom, top);

        // A sliver is widened about its centre and shifted back inside. For example, left 0.995
        // and right 0.997 give a centre of 0.996, so left becomes 0.991, is clamped to 0.99, and
        // right becomes 1.0.
        if (right - left < MinimumExtent)
        {
            left = Math.Clamp((left + right) * .5 - MinimumExtent * .5, 0, 1 - MinimumExtent);
            right = left + MinimumExtent;
        }
        if (bottom - top < MinimumExtent)
        {
            top = Math.Clamp((top + bottom) * .5 - MinimumExtent * .5, 0, 1 - MinimumExtent);
            bottom = top + MinimumExtent;
        }
        return new Rect(left, top, right - left, bottom - top);
    }

    public static bool NearlySame(Rect left, Rect right)
    {
        // Each of the four components must differ by less than one millionth.
        const double epsilon = .000001;
        return Math.Abs(left.X - right.X) < epsilon &&
               Math.Abs(left.Y - right.Y) < epsilon &&
               Math.Abs(left.Width - right.Width) < epsilon &&
               Math.Abs(left.Height - right.Height) < epsilon;
    }

    public static Point WorldToNormalized(ImageItemViewModel item, Point world)
    {
        var bounds = item.WorldBounds;
        var content = item.WorldToContentPoint(world);
        // The max guards against zero-size bounds. The result is not clamped, so points off the
        // image give values outside 0..1; Resize clamps them.
        return new Point(
            (content.X - bounds.Left) / Math.Max(.0001, bounds.Width),
            (content.Y - bounds.Top) / Math.Max(.0001, bounds.Height));
    }

    public static LiveCropHandle Hit(ImageItemViewModel item, Rect draft, Point world, double worldScale)
    {
        var content = item.WorldToContentPoint(world);
        var bounds = CropBounds(item.WorldBounds, draft);
        // At worldScale 2, the 24 px target becomes 12 world units, a half-width of 6 around each
        // handle centre.
        double hitSize = HandleHitSizePx / Math.Max(.001, worldScale);
        double half = hitSize * .5;
        double bestDistance = double.PositiveInfinity;
        var hit = LiveCropHandle.None;

        foreach (var (handle, point) in HandleLayout(bounds, worldScale))
        {
            var hitRect = new Rect(point.X - half, point.Y - half, hitSize, hitSize);
            if (!hitRect.Contains(content)) continue;
            var diff = point - content;
            double distance = diff.X * diff.X + diff.Y * diff.Y;
            // On small crops the hit squares overlap, so the handle whose centre is nearest wins.
            // The strict comparison keeps the earlier handle in layout order on a tie.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                hit = handle;
            }
        }
        if (hit != LiveCropHandle.None) return hit;
        // A point on no handle still moves the crop if it is inside the crop rectangle.
        return bounds.Contains(content) ? LiveCropHandle.Move : LiveCropHandle.None;
    }

    public static Rect Resize(
        Rect start,
        Point dragStart,
        Point now,
        LiveCropHandle handle,
        bool preserveAspect)
    {
        start = Normalize(start);
        if (handle == LiveCropHandle.Move)
        {
            // Moving keeps the size and clamps the origin so the crop stays in the unit square.
            // For example, X 0.6 with width 0.3 dragged by +0.2 stops at 0.7.
            double x = Math.Clamp(start.X + now.X - dragStart.X, 0, 1 - start.Width);
            double y = Math.Clamp(start.Y + now.Y - dragStart.Y, 0, 1 - start.Height);
            return new Rect(x, y, start.Width, start.Height);
        }

        double left = start.Left;
        double top = start.Top;
        double right = start.Right;
        double bottom = start.Bottom;
        bool movesLeft = handle is LiveCropHandle.TopLeft or LiveCropHandle.Left or LiveCropHandle.BottomLeft;
        bool movesRight = handle is LiveCropHandle.TopRight or LiveCropHandle.Right or LiveCropHandle.BottomRight;
        bool movesTop = handle is LiveCropHandle.TopLeft or LiveCropHandle.Top or LiveCropHandle.TopRight;
        bool movesBottom = handle is LiveCropHandle.BottomLeft or LiveCropHandle.Bottom or LiveCropHandle.BottomRight;

        // Each moved edge stays at least MinimumExtent from the opposite edge, so dragging past it
        // pins the crop instead of flipping it.
        if (movesLeft) left = Math.Clamp(now.X, 0, right - MinimumExtent);
        if (movesRight) right = Math.Clamp(now.X, left + MinimumExtent, 1);
        if (movesTop) top = Math.Clamp(now.Y, 0, bottom - MinimumExtent);
        if (movesBottom) bottom = Math.Clamp(now.Y, top + MinimumExtent, 1);

        bool corner = (movesLeft || movesRight) && (movesTop || movesBottom);
        if (preserveAspect && corner)
        {
            // The anchor is the corner opposite the dragged one and stays fixed.
            double anchorX = movesLeft ? start.Right : start.Left;
            double anchorY = movesTop ? start.Bottom : start.Top;
            double width = Math.Max(MinimumExtent, Math.Abs((movesLeft ? left : right) - anchorX));
            double height = Math.Max(MinimumExtent, Math.Abs((movesTop ? top : bottom) - anchorY));
            // The larger ratio lets the axis dragged further drive the size. Widths are then
            // capped by the room between the anchor and the image edge, and the smaller resulting
            // ratio is applied to both axes so the aspect holds. Example: start 0.2..0.6 by
            // 0.3..0.5, with BottomRight dragged to (0.9, 0.6). The ratios are 0.7/0.4 = 1.75 and
            // 0.3/0.2 = 1.5, so the result is 0.7 by 0.35.
            double scale = Math.Max(width / start.Width, height / start.Height);
            width = Math.Min(start.Width * scale, movesLeft ? anchorX : 1 - anchorX);
            height = Math.Min(start.Height * scale, movesTop ? anchorY : 1 - anchorY);
            scale = Math.Min(width / start.Width, height / start.Height);
            width = Math.Max(MinimumExtent, start.Width * scale);
            height = Math.Max(MinimumExtent, start.Height * scale);
            left = movesLeft ? anchorX - width : anchorX;
            right = movesRight ? anchorX + width : anchorX;
            top = movesTop ? anchorY - height : anchorY;
            bottom = movesBottom ? anchorY + height : anchorY;
        }

        return Normalize(new Rect(left, top, right - left, bottom - top));
    }

    public static Cursor CursorFor(LiveCropHandle handle, double rotationDegrees)
    {
        if (handle == LiveCropHandle.Move) return Cursors.SizeAll;
        double? baseAngle = handle switch
        {
            LiveCropHandle.Left or LiveCropHandle.Right => 0,
            LiveCropHandle.TopLeft or LiveCropHandle.BottomRight => 45,
            LiveCropHandle.Top or LiveCropHandle.Bottom => 90,
            LiveCropHandle.TopRight or LiveCropHandle.BottomLeft => 135,
            _ => null
        };
        if (baseAngle is null) return Cursors.Cross;

        // The handle's edge angle plus rotation is snapped to 45-degree steps and wrapped into
        // 0..3, and the double modulo fixes negative remainders. For example, Top at rotation 30
        // gives 120/45 = 2.67, which rounds to 3: SizeNESW. Left at rotation -100 gives a step of
        // -2, which wraps to 2: SizeNS.
        int sector = ((int)Math.Round((baseAngle.Value + rotationDegrees) / 45.0) % 4 + 4) % 4;
        return sector switch
        {
            0 => Cursors.SizeWE,
            1 => Cursors.SizeNWSE,
            2 => Cursors.SizeNS,
            _ => Cursors.SizeNESW
        };
    }

    public static void DrawOverlay(
        DrawingContext dc,
        Rect fullBounds,
        Rect draft,
        LiveCropHandle hover,
        LiveCropHandle drag,
        double worldScale,
        Brush handleFill,
        Brush activeFill,
        Pen handlePen)
    {
        var bounds = CropBounds(fullBounds, draft);
        double strokeScale = Math.Max(.001, worldScale);

        // The top and bottom strips span the full width, while the side strips cover only the
        // crop's height. This keeps the translucent shade from overlapping, and so darkening, at
        // the corners.
        Shade(dc, new Rect(fullBounds.Left, fullBounds.Top, fullBounds.Width,
            Math.Max(0, bounds.Top - fullBounds.Top)));
        Shade(dc, new Rect(fullBounds.Left, bounds.Bottom, fullBounds.Width,
            Math.Max(0, fullBounds.Bottom - bounds.Bottom)));
        Shade(dc, new Rect(fullBounds.Left, bounds.Top,
            Math.Max(0, bounds.Left - fullBounds.Left), bounds.Height));
        Shade(dc, new Rect(bounds.Right, bounds.Top,
            Math.Max(0, fullBounds.Right - bounds.Right), bounds.Height));

        // Pen widths and corner radii are divided by the scale so they keep a constant on-screen
        // size at any zoom.
        var edge = new Pen(activeFill, 2 / strokeScale);
        edge.Freeze();
        dc.DrawRectangle(null, edge, bounds);

        var grid = new Pen(GridBrush, 1 / strokeScale);
        grid.Freeze();
        dc.DrawLine(grid, new Point(bounds.Left + bounds.Width / 3, bounds.Top),
            new Point(bounds.Left + bounds.Width / 3, bounds.Bottom));
        dc.DrawLine(grid, new Point(bounds.Left + bounds.Width * 2 / 3, bounds.Top),
            new Point(bounds.Left + bounds.Width * 2 / 3, bounds.Bottom));
        dc.DrawLine(grid, new Point(bounds.Left, bounds.Top + bounds.Height / 3),
            new Point(bounds.Right, bounds.Top + bounds.Height / 3));
        dc.DrawLine(grid, new Point(bounds.Left, bounds.Top + bounds.Height * 2 / 3),
            new Point(bounds.Right, bounds.Top + bounds.Height * 2 / 3));

        // Handles are filled with the active brush while hovered or being dragged.
        foreach (var (handle, point) in HandleLayout(bounds, strokeScale))
        {
            var handleRect = HandleVisualRect(handle, point, strokeScale);
            dc.DrawRoundedRectangle(
                handle == hover || handle == drag ? activeFill : handleFill,
                handlePen,
                handleRect,
                2 / strokeScale,
                2 / strokeScale);
        }
    }

    /// <summary>
    /// The crop is normalized again here before being scaled onto the full bounds. For example,
    /// full bounds (100,50,400,200) with crop (0.25,0.5,0.5,0.25) give (200,150,200,50).
    /// </summary>
    private static Rect CropBounds(Rect fullBounds, Rect normalized)
    {
        normalized = Normalize(normalized);
        return new Rect(
            fullBounds.Left + fullBounds.Width * normalized.X,
            fullBounds.Top + fullBounds.Height * normalized.Y,
            fullBounds.Width * normalized.Width,
            fullBounds.Height * normalized.Height);
    }

    private static Point Unrotate(ImageItemViewModel item, Point world)
    {
        if (Math.Abs(item.Rotation) < .0001) return world;
        var bounds = item.WorldBounds;
        var center = new Point(
            bounds.X + bounds.Width * .5,
            bounds.Y + bounds.Height * .5);
        double radians = -item.Rotation * Math.PI / 180;
        var offset = world - center;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return center + new Vector(
            offset.X * cos - offset.Y * sin,
            offset.X * sin + offset.Y * cos);
    }

    private static IReadOnlyList<(LiveCropHandle Handle, Point Point)> HandleLayout(
        Rect bounds, double scale)
    {
        // When the crop is under 52 px wide or 42 px tall on screen, the edge-midpoint handles are
        // left out and only the four corners remain. This keeps the handles from crowding and
        // stealing hits from each other.
        bool tiny = bounds.Width * scale < 52 || bounds.Height * scale < 42;
        var points = new List<(LiveCropHandle, Point)>
        {
            (LiveCropHandle.TopLeft, bounds.TopLeft),
            (LiveCropHandle.TopRight, bounds.TopRight),
            (LiveCropHandle.BottomRight, bounds.BottomRight),
            (LiveCropHandle.BottomLeft, bounds.BottomLeft)
        };
        if (!tiny)
        {
            points.Add((LiveCropHandle.Top, new Point(bounds.Left + bounds.Width * .5, bounds.Top)));
            points.Add((LiveCropHandle.Right, new Point(bounds.Right, bounds.Top + bounds.Height * .5)));
            points.Add((LiveCropHandle.Bottom, new Point(bounds.Left + bounds.Width * .5, bounds.Bottom)));
            points.Add((LiveCropHandle.Left, new Point(bounds.Left, bounds.Top + bounds.Height * .5)));
        }
        return points;
    }

    private static Rect HandleVisualRect(LiveCropHandle handle, Point point, double scale)
    {
        // Corner handles are 11 px squares. Edge handles are 15 by 8 px bars laid along their
        // edge. All sizes are in screen pixels converted to world units.
        double edgeThickness = 8 / scale;
        double edgeLength = 15 / scale;
        double cornerSize = HandleSizePx / scale;
        double width = cornerSize;
        double height = cornerSize;
        if (handle is LiveCropHandle.Top or LiveCropHandle.Bottom)
        {
            width = edgeLength;
            height = edgeThickness;
        }
        else if (handle is LiveCropHandle.Right or LiveCropHandle.Left)
        {
            width = edgeThickness;
            height = edgeLength;
        }
        return new Rect(point.X - width * .5, point.Y - height * .5, width, height);
    }

    private static void Shade(DrawingContext dc, Rect rect)
    {
        // Strips that collapse to nothing, such as when the crop touches an image edge, are
        // skipped.
        if (rect.Width > .0001 && rect.Height > .0001)
            dc.DrawRectangle(ShadeBrush, null, rect);
    }

    private static Brush FrozenBrush(Color color)
    {
        // Freezing makes the brush immutable, so one instance can be shared by every draw call.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
