/*
 * Draws a bitmap with skew and perspective by cutting the unit source square into a grid,
 * splitting each cell into two triangles and painting each triangle with its own affine transform,
 * which approximates the nonlinear warp piece by piece. WarpMap holds the clamped warp parameters
 * and the bounding box of the warped unit square, so warped coordinates are rescaled to fill the
 * destination rectangle. MapNormalizedPoint and TryUnmapNormalizedPoint build a WarpMap the same
 * way Draw does, so their results match the drawn image.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace InRef.Controls;

internal static class ImageWarpRenderer
{
    /// <summary>
    /// Grid cells per side; 10 gives 100 cells and 200 triangles per Draw, each with its own
    /// transform, clip and rectangle.
    /// </summary>
    private const int MeshSubdivisions = 10;

    internal static void Draw(
        DrawingContext drawingContext,
        BitmapSource bitmap,
        Rect destination,
        Rect cropNormalized,
        double skewXDegrees,
        double skewYDegrees,
        double perspectiveXPercent,
        double perspectiveYPercent)
    {
        if (destination.IsEmpty || destination.Width <= 0 || destination.Height <= 0)
        {
            return;
        }

        var map = WarpMap.Create(skewXDegrees, skewYDegrees, perspectiveXPercent, perspectiveYPercent);
        // One brush serves every triangle; each triangle's transform and clip decide which part of
        // it appears and where.
        var brush = CreateImageBrush(bitmap, cropNormalized);
        for (var row = 0; row < MeshSubdivisions; row++)
        {
            var v0 = row / (double)MeshSubdivisions;
            var v1 = (row + 1) / (double)MeshSubdivisions;
            for (var column = 0; column < MeshSubdivisions; column++)
            {
                var u0 = column / (double)MeshSubdivisions;
                var u1 = (column + 1) / (double)MeshSubdivisions;

                // Source corners stay in unit coordinates, the same space as the unit rectangle
                // the brush fills in DrawTriangle.
                var source00 = new Point(u0, v0);
                var source10 = new Point(u1, v0);
                var source11 = new Point(u1, v1);
                var source01 = new Point(u0, v1);
                var destination00 = map.MapTo(destination, source00);
                var destination10 = map.MapTo(destination, source10);
                var destination11 = map.MapTo(destination, source11);
                var destination01 = map.MapTo(destination, source01);

                // The two triangles share the 00–11 diagonal, so together they cover the whole
                // cell.
                DrawTriangle(
                    drawingContext,
                    brush,
                    source00,
                    source10,
                    source11,
                    destination00,
                    destination10,
                    destination11);
                DrawTriangle(
                    drawingContext,
                    brush,
                    source00,
                    source11,
                    source01,
                    destination00,
                    destination11,
                    destination01);
            }
        }
    }

    /// <summary>
    /// Returns where a unit-square point lands within the warped image's 0..1 bounds.
    /// </summary>
    internal static Point MapNormalizedPoint(
        Point point,
        double skewXDegrees,
        double skewYDegrees,
        double perspectiveXPercent,
        double perspectiveYPercent)
    {
        var map = WarpMap.Create(skewXDegrees, skewYDegrees, perspectiveXPercent, perspectiveYPercent);
        return map.MapNormalized(point);
    }

    /// <summary>
    /// Inverse of MapNormalizedPoint; false when the point is not finite or the inverse system is
    /// singular.
    /// </summary>
    internal static bool TryUnmapNormalizedPoint(
        Point point,
        double skewXDegrees,
        double skewYDegrees,
        double perspectiveXPercent,
        double perspectiveYPercent,
        out Point sourcePoint)
    {
        var map = WarpMap.Create(skewXDegrees, skewYDegrees, perspectiveXPercent, perspectiveYPercent);
        return map.TryUnmapNormalized(point, out sourcePoint);
    }

    private static ImageBrush CreateImageBrush(BitmapSource bitmap, Rect cropNormalized)
    {
        var crop = NormalizeCrop(cropNormalized);
        // Stretch.Fill with a relative Viewbox fits the crop region onto the drawn rectangle, so
        // unit source coordinates address positions inside the crop, not the whole bitmap.
        var brush = new ImageBrush(bitmap)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = crop
        };
        // Checking IsFrozen first means freezing the brush never freezes the caller's bitmap as a
        // side effect.
        if (bitmap.IsFrozen && brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }

    private static Rect NormalizeCrop(Rect crop)
    {
        if (!double.IsFinite(crop.X) || !double.IsFinite(crop.Y)
            || !double.IsFinite(crop.Width) || !double.IsFinite(crop.Height))
        {
            return new Rect(0, 0, 1, 1);
        }

        // Keeps the crop inside the unit square with positive size, and the Math.Max bounds keep
        // each Clamp maximum at or above its minimum. For example, X 0.8 with Width 0.5 becomes
        // width 0.2, and any non-finite field yields the full image.
        var x = Math.Clamp(crop.X, 0.0, 1.0 - 0.00001);
        var y = Math.Clamp(crop.Y, 0.0, 1.0 - 0.00001);
        var width = Math.Clamp(crop.Width, 0.00001, Math.Max(0.00001, 1.0 - x));
        var height = Math.Clamp(crop.Height, 0.00001, Math.Max(0.00001, 1.0 - y));
        return new Rect(x, y, width, height);
    }

    private static void DrawTriangle(
        DrawingContext drawingContext,
        Brush brush,
        Point source0,
        Point source1,
        Point source2,
        Point destination0,
        Point destination1,
        Point destination2)
    {
        // A triangle whose source or destination corners are degenerate is not drawn at all.
        if (!TryCreateAffineMap(
            source0,
            source1,
            source2,
            destination0,
            destination1,
            destination2,
            out var transform))
        {
            return;
        }

        var center = new Point(
            (source0.X + source1.X + source2.X) / 3.0,
            (source0.Y + source1.Y + source2.Y) / 3.0);
        var clip = new StreamGeometry();
        using (var context = clip.Open())
        {
            // The clip is the source triangle enlarged 1.2× about its centroid, so neighbouring
            // triangles overlap along shared edges instead of meeting at an exact seam.
            var expanded0 = ExpandFrom(center, source0, 1.2);
            var expanded1 = ExpandFrom(center, source1, 1.2);
            var expanded2 = ExpandFrom(center, source2, 1.2);
            context.BeginFigure(expanded0, true, true);
            context.LineTo(expanded1, false, true);
            context.LineTo(expanded2, false, true);
        }

        clip.Freeze();
        // The transform is pushed before the clip, so both the clip and the unit rectangle are in
        // source coordinates; the two Pops remove the clip, then the transform.
        drawingContext.PushTransform(new MatrixTransform(transform));
        drawingContext.PushClip(clip);
        drawingContext.DrawRectangle(brush, null, new Rect(0, 0, 1, 1));
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private static Point ExpandFrom(Point center, Point point, double factor)
        => new(
            center.X + (point.X - center.X) * factor,
            center.Y + (point.Y - center.Y) * factor);

    private static bool TryCreateAffineMap(
        Point source0,
        Point source1,
        Point source2,
        Point destination0,
        Point destination1,
        Point destination2,
        out Matrix matrix)
    {
        var sourceX = source1.X - source0.X;
        var sourceY = source1.Y - source0.Y;
        var sourceU = source2.X - source0.X;
        var sourceV = source2.Y - source0.Y;
        // Cross product of the source edge vectors; near zero means the three source points are
        // collinear and no affine map exists.
        var determinant = sourceX * sourceV - sourceU * sourceY;
        if (Math.Abs(determinant) <= 1e-12)
        {
            matrix = Matrix.Identity;
            return false;
        }

        var destinationX = destination1.X - destination0.X;
        var destinationY = destination1.Y - destination0.Y;
        var destinationU = destination2.X - destination0.X;
        var destinationV = destination2.Y - destination0.Y;
        // Cramer's rule for the linear part, using WPF's convention x' = x·M11 + y·M21 + OffsetX:
        // it solves M11·sourceX + M21·sourceY = destinationX and M11·sourceU + M21·sourceV =
        // destinationU, and likewise for M12 and M22.
        var m11 = (destinationX * sourceV - destinationU * sourceY) / determinant;
        var m21 = (sourceX * destinationU - sourceU * destinationX) / determinant;
        var m12 = (destinationY * sourceV - destinationV * sourceY) / determinant;
        var m22 = (sourceX * destinationV - sourceU * destinationY) / determinant;
        // The offsets make source0 land exactly on destination0.
        var dx = destination0.X - source0.X * m11 - source0.Y * m21;
        var dy = destination0.Y - source0.X * m12 - source0.Y * m22;
        matrix = new Matrix(m11, m12, m21, m22, dx, dy);
        // Fails when the destination triangle is collapsed, since the matrix then has no inverse.
        return matrix.HasInverse;
    }

    /// <summary>
    /// Forward warp parameters plus the bounding box of the raw-mapped unit square, used to rescale
    /// raw output into 0..1.
    /// </summary>
    private readonly record struct WarpMap(
        double ShearX,
        double ShearY,
        double PerspectiveX,
        double PerspectiveY,
        double MinimumX,
        double MinimumY,
        double Width,
        double Height)
    {
        internal static WarpMap Create(
            double skewXDegrees,
            double skewYDegrees,
            double perspectiveXPercent,
            double perspectiveYPercent)
        {
            // Skew is clamped to ±60° before the tangent, so shear stays within about ±1.73;
            // perspective is clamped to ±80% and stored as a fraction.
            var shearX = Math.Tan(Math.Clamp(skewXDegrees, -60, 60) * Math.PI / 180.0);
            var shearY = Math.Tan(Math.Clamp(skewYDegrees, -60, 60) * Math.PI / 180.0);
            var perspectiveX = Math.Clamp(perspectiveXPercent, -80, 80) / 100.0;
            var perspectiveY = Math.Clamp(perspectiveYPercent, -80, 80) / 100.0;
            var corners = new[]
            {
                MapRaw(new Point(0, 0), shearX, shearY, perspectiveX, perspectiveY),
                MapRaw(new Point(1, 0), shearX, shearY, perspectiveX, perspectiveY),
                MapRaw(new Point(1, 1), shearX, shearY, perspectiveX, perspectiveY),
                MapRaw(new Point(0, 1), shearX, shearY, perspectiveX, perspectiveY)
            };
            // MapRaw is a projective map with a positive denominator on the unit square, so
            // straight edges stay straight and the four corners bound the whole warped image.
            var minimumX = Math.Min(Math.Min(corners[0].X, corners[1].X), Math.Min(corners[2].X, corners[3].X));
            var minimumY = Math.Min(Math.Min(corners[0].Y, corners[1].Y), Math.Min(corners[2].Y, corners[3].Y));
            var maximumX = Math.Max(Math.Max(corners[0].X, corners[1].X), Math.Max(corners[2].X, corners[3].X));
            var maximumY = Math.Max(Math.Max(corners[0].Y, corners[1].Y), Math.Max(corners[2].Y, corners[3].Y));
            // The 1e-9 floors keep MapNormalized from dividing by zero when the warped square
            // collapses on an axis.
            return new WarpMap(
                shearX,
                shearY,
                perspectiveX,
                perspectiveY,
                minimumX,
                minimumY,
                Math.Max(1e-9, maximumX - minimumX),
                Math.Max(1e-9, maximumY - minimumY));
        }

        /// <summary>
        /// Gives the point's position inside the warped bounding box; the extreme warped corners
        /// sit at 0 and 1 on each axis.
        /// </summary>
        internal Point MapNormalized(Point point)
        {
            var raw = MapRaw(point, ShearX, ShearY, PerspectiveX, PerspectiveY);
            return new Point(
                (raw.X - MinimumX) / Width,
                (raw.Y - MinimumY) / Height);
        }

        internal Point MapTo(Rect destination, Point point)
        {
            var normalized = MapNormalized(point);
            return new Point(
                destination.X + normalized.X * destination.Width,
                destination.Y + normalized.Y * destination.Height);
        }

        internal bool TryUnmapNormalized(Point point, out Point sourcePoint)
        {
            sourcePoint = default;
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
            {
                return false;
            }

            // Undoes the bounding-box scaling to get raw (u, v), then rearranges u·den = X +
            // ShearX·(Y−0.5) and v·den = Y + ShearY·(X−0.5), with den written as denominatorOffset
            // + PerspectiveX·X + PerspectiveY·Y, into a 2×2 linear system in source X and Y.
            var u = MinimumX + point.X * Width;
            var v = MinimumY + point.Y * Height;
            var denominatorOffset = 1.0 - PerspectiveX * 0.5 - PerspectiveY * 0.5;
            var a = 1.0 - u * PerspectiveX;
            var b = ShearX - u * PerspectiveY;
            var c = ShearY - v * PerspectiveX;
            var d = 1.0 - v * PerspectiveY;
            var rx = u * denominatorOffset + ShearX * 0.5;
            var ry = v * denominatorOffset + ShearY * 0.5;
            // Solved by Cramer's rule; a near-singular system or a non-finite result returns
            // false. The recovered point is not clamped and may lie outside the unit square.
            var determinant = a * d - b * c;
            if (!double.IsFinite(determinant) || Math.Abs(determinant) <= 1e-12)
            {
                return false;
            }

            var x = (rx * d - b * ry) / determinant;
            var y = (a * ry - rx * c) / determinant;
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                return false;
            }

            sourcePoint = new Point(x, y);
            return true;
        }

        /// <summary>
        /// Shear and perspective act around the 0.5 center, so zero parameters give the identity.
        /// Example: with PerspectiveX 0.2 and no shear, (1, 0.5) maps to about (0.909, 0.455) and
        /// (0, 0.5) to about (0, 0.556).
        /// </summary>
        private static Point MapRaw(
            Point point,
            double shearX,
            double shearY,
            double perspectiveX,
            double perspectiveY)
        {
            var x = point.X - 0.5;
            var y = point.Y - 0.5;
            // With perspective at most 0.8 per axis, points inside the unit square keep the
            // denominator at or above 0.2, so the 0.1 floor affects only points outside it.
            var denominator = Math.Max(0.1, 1.0 + perspectiveX * x + perspectiveY * y);
            return new Point(
                (point.X + shearX * y) / denominator,
                (point.Y + shearY * x) / denominator);
        }
    }
}
