/*
 * Places warp handles on an image item in world space, hit-tests the pointer against them, draws
 * the warped outline with its handles, and chooses a drag cursor. Every position comes from
 * MapToWorld, which warps a normalized point by the item's current skew and perspective, scales it
 * into the bounds, reflects it for flips and rotates it about the bounds center. Because of this,
 * drawing and hit-testing land on the same spots as the rendered image. Pixel sizes are divided by
 * the world scale so they stay constant on screen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Tools.Transform;

// Owns the eight image warp handle placements: four side midpoints for skew and four corners for perspective.
internal static class ImageWarpHandleGeometry
{
    /// <summary>
    /// Both sizes are in screen pixels; the hit square is more than twice the drawn handle size.
    /// </summary>
    private const double HandleSizePixels = 11.0;
    private const double HitSizePixels = 24.0;

    public static bool TryHit(ImageItemViewModel item, Rect bounds, double worldScale, bool perspective, Point world, out ImageWarpHandle handle)
    {
        handle = ImageWarpHandle.None;
        // Dividing by the scale keeps the hit square fixed on screen; for example, at worldScale 2
        // it spans 12 world units. The 0.001 floor prevents division by zero or a negative.
        var size = HitSizePixels / System.Math.Max(0.001, worldScale);
        var best = double.PositiveInfinity;
        foreach (var candidate in GetLayout(item, bounds, perspective))
        {
            var rect = new Rect(candidate.Center.X - size * 0.5, candidate.Center.Y - size * 0.5, size, size);
            // Only candidates whose square contains the pointer count. Where squares overlap, the
            // nearest center wins, compared by squared distance so no square root is needed.
            if (!rect.Contains(world))
            {
                continue;
            }

            var delta = candidate.Center - world;
            var distance = delta.X * delta.X + delta.Y * delta.Y;
            if (distance < best)
            {
                best = distance;
                handle = candidate.Handle;
            }
        }

        // None here means no handle lay under the pointer.
        return handle != ImageWarpHandle.None;
    }

    public static void Draw(DrawingContext drawingContext, ImageItemViewModel item, Rect bounds, double worldScale, bool perspective, Brush normalFill, Brush activeFill, Pen pen, ImageWarpHandle hoverHandle, ImageWarpHandle activeHandle)
    {
        // The outline joins the four warped corners, and the modulo wraps the last corner back to
        // the first to close the loop.
        var corners = GetWarpedCorners(item, bounds);
        for (var index = 0; index < corners.Count; index++)
        {
            drawingContext.DrawLine(pen, corners[index], corners[(index + 1) % corners.Count]);
        }

        var size = HandleSizePixels / System.Math.Max(0.001, worldScale);
        foreach (var candidate in GetLayout(item, bounds, perspective))
        {
            var fill = candidate.Handle == hoverHandle || candidate.Handle == activeHandle ? activeFill : normalFill;
            var width = size;
            var height = size;
            // In skew mode, side handles are stretched 1.45 times along their edge: top and bottom
            // grow wider, left and right grow taller. Perspective corners stay square.
            if (!perspective && candidate.Handle is ImageWarpHandle.Top or ImageWarpHandle.Bottom)
            {
                width *= 1.45;
            }
            if (!perspective && candidate.Handle is ImageWarpHandle.Right or ImageWarpHandle.Left)
            {
                height *= 1.45;
            }
            var rect = new Rect(candidate.Center.X - width * 0.5, candidate.Center.Y - height * 0.5, width, height);
            // The 2.5-pixel corner radius is scaled the same way as the handle size.
            drawingContext.DrawRoundedRectangle(fill, pen, rect, 2.5 / System.Math.Max(0.001, worldScale), 2.5 / System.Math.Max(0.001, worldScale));
        }
    }

    public static Cursor CursorFor(ImageWarpHandle handle, bool perspective)
    {
        if (perspective)
        {
            return Cursors.SizeAll;
        }

        // Top and bottom handles change horizontal skew, so they get the west-east cursor, and
        // left and right get north-south. Every perspective corner uses the all-directions cursor.
        return handle is ImageWarpHandle.Top or ImageWarpHandle.Bottom ? Cursors.SizeWE : Cursors.SizeNS;
    }

    /// <summary>
    /// Normalized positions run from 0 to 1 across the bounds on each axis, listed clockwise from
    /// the top.
    /// </summary>
    private static readonly IReadOnlyList<(ImageWarpHandle Handle, Point Normalized)> SkewLayout =
    [
        (ImageWarpHandle.Top, new Point(0.5, 0)),
        (ImageWarpHandle.Right, new Point(1, 0.5)),
        (ImageWarpHandle.Bottom, new Point(0.5, 1)),
        (ImageWarpHandle.Left, new Point(0, 0.5))
    ];

    private static readonly IReadOnlyList<(ImageWarpHandle Handle, Point Normalized)> PerspectiveLayout =
    [
        (ImageWarpHandle.TopLeft, new Point(0, 0)),
        (ImageWarpHandle.TopRight, new Point(1, 0)),
        (ImageWarpHandle.BottomRight, new Point(1, 1)),
        (ImageWarpHandle.BottomLeft, new Point(0, 1))
    ];

    private static IReadOnlyList<(ImageWarpHandle Handle, Point Center)> GetLayout(ImageItemViewModel item, Rect bounds, bool perspective)
    {
        var source = perspective ? PerspectiveLayout : SkewLayout;
        var result = new (ImageWarpHandle, Point)[source.Count];
        for (var index = 0; index < source.Count; index++)
        {
            result[index] = (source[index].Handle, MapToWorld(item, bounds, source[index].Normalized));
        }

        return result;
    }

    private static IReadOnlyList<Point> GetWarpedCorners(ImageItemViewModel item, Rect bounds)
    {
        return
        [
            MapToWorld(item, bounds, new Point(0, 0)),
            MapToWorld(item, bounds, new Point(1, 0)),
            MapToWorld(item, bounds, new Point(1, 1)),
            MapToWorld(item, bounds, new Point(0, 1))
        ];
    }

    private static Point MapToWorld(ImageItemViewModel item, Rect bounds, Point normalized)
    {
        // The warp is applied in normalized space before scaling into the bounds; reflection and
        // then rotation follow, in that order.
        var warped = Controls.ImageWarpRenderer.MapNormalizedPoint(normalized, item.ImageWarp.SkewXDegrees, item.ImageWarp.SkewYDegrees, item.ImageWarp.PerspectiveXPercent, item.ImageWarp.PerspectiveYPercent);
        var point = new Point(bounds.X + warped.X * bounds.Width, bounds.Y + warped.Y * bounds.Height);
        point = item.ReflectContentPoint(point);
        // Near-zero rotation skips the trigonometry. Otherwise the point turns by Rotation degrees
        // about the bounds center; for example, 90 degrees maps an offset of (10, 0) to (0, 10).
        if (System.Math.Abs(item.Rotation) <= 0.0001)
        {
            return point;
        }

        var center = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
        var radians = item.Rotation * System.Math.PI / 180.0;
        var delta = point - center;
        return center + new Vector(delta.X * System.Math.Cos(radians) - delta.Y * System.Math.Sin(radians), delta.X * System.Math.Sin(radians) + delta.Y * System.Math.Cos(radians));
    }
}
