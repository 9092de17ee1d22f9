/*
 * Works out how far the camera must back off for a model to fit a perspective viewport at a given
 * yaw and pitch, and expresses that as a zoom factor. It also supplies the matching camera
 * distance and clip-plane values. The Rect3D overload tests the eight corners of a box. The
 * Model3D overload flattens every mesh position into world space once and caches it per model
 * instance in a weak table. It indexes those points in a median-split box tree, so each call makes
 * four support queries instead of scanning every point. Both overloads turn the required distance
 * into a zoom of 3 divided by the distance, clamped to [0.001, 3].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;

namespace InRef.Services;

internal static class Model3DFraming
{
    /// <summary>
    /// Distance at zoom 1, and also the upper zoom clamp, so the camera never comes closer than
    /// distance 1 (3 / 3).
    /// </summary>
    private const double CameraDistanceAtUnitZoom = 3.0;
    /// <summary>
    /// Full vertical field of view; it is halved in radians below, giving tan(21°) ≈ 0.384 as the
    /// half-extent per unit of depth.
    /// </summary>
    private const double FieldOfViewDegrees = 42.0;
    /// <summary>
    /// Shrinks the usable half-extents to 90% so the fitted model keeps a border.
    /// </summary>
    private const double FramingMargin = 0.9;
    /// <summary>
    /// Keyed weakly by model instance, so an entry lives only while that model is reachable. Points
    /// are captured on first use, and later edits to the same instance's meshes or transforms do
    /// not rebuild the entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Model3D, FramingGeometry> FramingPointCache = new();

    /// <summary>
    /// Holds the point set and a bounding-box tree that answers support queries: the largest dot
    /// product of any point with a given direction.
    /// </summary>
    private sealed class FramingGeometry
    {
        /// <summary>
        /// Ranges of at most this many points are scanned linearly instead of being split.
        /// </summary>
        private const int LeafSize = 32;
        private static readonly IComparer<Point3D>[] Comparers =
        [
            Comparer<Point3D>.Create((a, b) => a.X.CompareTo(b.X)),
            Comparer<Point3D>.Create((a, b) => a.Y.CompareTo(b.Y)),
            Comparer<Point3D>.Create((a, b) => a.Z.CompareTo(b.Z))
        ];

        /// <summary>
        /// Covers Points[Start .. Start+Count) with that range's bounds; Build sets both children
        /// together, so either child being null marks a leaf.
        /// </summary>
        private sealed class Node
        {
            public Node(Rect3D bounds, int start, int count)
            {
                Bounds = bounds;
                Start = start;
                Count = count;
            }

            internal Rect3D Bounds { get; }
            internal int Start { get; }
            internal int Count { get; }
            internal Node? Left { get; set; }
            internal Node? Right { get; set; }
        }

        private readonly Node? _root;

        /// <summary>
        /// Build reorders the passed array in place, so the original order is lost; an empty array
        /// leaves the root null.
        /// </summary>
        internal FramingGeometry(Point3D[] points)
        {
            Points = points;
            if (points.Length != 0)
            {
                _root = Build(0, points.Length);
            }
        }

        internal Point3D[] Points { get; }

        /// <summary>
        /// Returns negative infinity for an empty set; in the code shown, MaximumZoom checks the
        /// point count before querying.
        /// </summary>
        internal double Support(Vector3D direction)
        {
            return _root is null
                ? double.NegativeInfinity
                : Search(_root, direction, double.NegativeInfinity);
        }

        /// <summary>
        /// Bounds are gathered before sorting, and the sort only permutes points within this range,
        /// so the node's box stays valid. The split is along the longest box side, with ties
        /// favoring X and then Y.
        /// </summary>
        private Node Build(int start, int count)
        {
            var bounds = Rect3D.Empty;
            for (var i = start; i < start + count; i++)
            {
                bounds.Union(Points[i]);
            }

            var node = new Node(bounds, start, count);
            if (count <= LeafSize)
            {
                return node;
            }

            var axis = bounds.SizeX >= bounds.SizeY && bounds.SizeX >= bounds.SizeZ
                ? 0
                : bounds.SizeY >= bounds.SizeZ ? 1 : 2;
            Array.Sort(Points, start, count, Comparers[axis]);
            // Halving by count rounds down, so 100 points become 50/50 and then 25/25 leaves,
            // while 65 splits 32/33.
            var leftCount = count / 2;
            node.Left = Build(start, leftCount);
            node.Right = Build(start + leftCount, count - leftCount);
            return node;
        }

        /// <summary>
        /// Branch and bound: a subtree whose best possible dot product is already below the best
        /// found is skipped, and the strict comparison still visits ties.
        /// </summary>
        private double Search(Node node, Vector3D direction, double best)
        {
            if (UpperBound(node.Bounds, direction) < best)
            {
                return best;
            }

            if (node.Left is null || node.Right is null)
            {
                for (var i = node.Start; i < node.Start + node.Count; i++)
                {
                    var point = Points[i];
                    best = Math.Max(best, point.X * direction.X + point.Y * direction.Y + point.Z * direction.Z);
                }

                return best;
            }

            var first = node.Left;
            var second = node.Right;
            // Visiting the child with the higher bound first raises best early, making the other
            // child more likely to be pruned on entry.
            if (UpperBound(first.Bounds, direction) < UpperBound(second.Bounds, direction))
            {
                (first, second) = (second, first);
            }

            return Search(second, direction, Search(first, direction, best));
        }

        /// <summary>
        /// Picks, per axis, the box face farthest along the direction, which gives the largest dot
        /// product any point in the box can reach. For direction (1, -1, 0) and a box with x 0..2
        /// and y 1..3, this yields 2·1 + 1·(-1) = 1.
        /// </summary>
        private static double UpperBound(Rect3D bounds, Vector3D direction)
        {
            return (direction.X >= 0 ? bounds.X + bounds.SizeX : bounds.X) * direction.X +
                (direction.Y >= 0 ? bounds.Y + bounds.SizeY : bounds.Y) * direction.Y +
                (direction.Z >= 0 ? bounds.Z + bounds.SizeZ : bounds.Z) * direction.Z;
        }
    }

    /// <summary>
    /// Zoom 1 gives distance 3, zoom 3 gives 1 and zoom 0.001 gives 3000; the clamp keeps the
    /// divisor away from zero.
    /// </summary>
    internal static double CameraDistance(double zoom)
    {
        return CameraDistanceAtUnitZoom / Math.Clamp(zoom, 0.001, CameraDistanceAtUnitZoom);
    }

    /// <summary>
    /// Scales with camera distance, with 0.01 as both the floor and the fallback for non-finite or
    /// non-positive input; the far plane below does the same at twice the distance, with a minimum
    /// of 20.
    /// </summary>
    internal static double NearPlaneDistance(double cameraDistance)
    {
        return double.IsFinite(cameraDistance) && cameraDistance > 0
            ? Math.Max(0.01, cameraDistance * 0.1)
            : 0.01;
    }

    internal static double FarPlaneDistance(double cameraDistance)
    {
        return double.IsFinite(cameraDistance) && cameraDistance > 0
            ? Math.Max(20.0, cameraDistance * 2)
            : 20.0;
    }

    /// <summary>
    /// A rotated corner at (x, y, z) fits once the distance reaches z + |x| / halfWidth and z + |y|
    /// / halfHeight, which puts the camera on +Z looking toward -Z. The largest such value over all
    /// eight corners is the distance needed.
    /// </summary>
    internal static double MaximumZoom(Rect3D bounds, double yawDegrees, double pitchDegrees, double viewportWidth, double viewportHeight)
    {
        if (bounds.IsEmpty || !IsFinite(bounds) ||
            !double.IsFinite(viewportWidth) || !double.IsFinite(viewportHeight) ||
            viewportWidth <= 1 || viewportHeight <= 1)
        {
            return CameraDistanceAtUnitZoom;
        }

        var halfVertical = Math.Tan(FieldOfViewDegrees * Math.PI / 360.0);
        var aspect = viewportWidth / viewportHeight;
        // The wider viewport side gets the full tangent times the margin, and the other side
        // shrinks by the aspect ratio. At aspect 2, halfWidth ≈ 0.345 and halfHeight ≈ 0.173.
        var halfWidth = halfVertical * Math.Min(1.0, aspect) * FramingMargin;
        var halfHeight = halfVertical * Math.Min(1.0, 1.0 / aspect) * FramingMargin;
        var rotation = CreateRotation(yawDegrees, pitchDegrees);
        var cameraDistance = 0.01;

        foreach (var corner in GetCorners(bounds))
        {
            var cameraCorner = rotation.Transform(corner);
            var horizontalDistance = Math.Abs(cameraCorner.X) / Math.Max(1e-6, halfWidth);
            var verticalDistance = Math.Abs(cameraCorner.Y) / Math.Max(1e-6, halfHeight);
            // For a unit cube centred at the origin, with yaw 0, pitch 0 and a square viewport,
            // corner (0.5, 0.5, 0.5) needs 0.5 + 0.5 / 0.345 ≈ 1.95, giving a zoom of 3 / 1.95 ≈
            // 1.54.
            cameraDistance = Math.Max(cameraDistance, cameraCorner.Z + Math.Max(horizontalDistance, verticalDistance));
        }

        var maxZoom = CameraDistanceAtUnitZoom / Math.Max(0.01, cameraDistance);
        return double.IsFinite(maxZoom) ? Math.Clamp(maxZoom, 0.001, CameraDistanceAtUnitZoom) : CameraDistanceAtUnitZoom;
    }

    /// <summary>
    /// Computes the framing zoom for an actual model from its transformed mesh points,
    /// including parent transforms, so missing normals/UVs cannot widen the framing.
    /// Geometry without mesh points falls back to its AABB.
    /// </summary>
    internal static double MaximumZoom(Model3D model, double yawDegrees, double pitchDegrees, double viewportWidth, double viewportHeight)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!double.IsFinite(viewportWidth) || !double.IsFinite(viewportHeight) ||
            viewportWidth <= 1 || viewportHeight <= 1)
        {
            return CameraDistanceAtUnitZoom;
        }

        var geometry = GetFramingGeometry(model);
        if (geometry.Points.Length == 0)
        {
            // When no MeshGeometry3D positions were gathered, the model's box framing is used
            // instead.
            return MaximumZoom(model.Bounds, yawDegrees, pitchDegrees, viewportWidth, viewportHeight);
        }

        var halfVertical = Math.Tan(FieldOfViewDegrees * Math.PI / 360.0);
        var aspect = viewportWidth / viewportHeight;
        var halfWidth = halfVertical * Math.Min(1.0, aspect) * FramingMargin;
        var halfHeight = halfVertical * Math.Min(1.0, 1.0 / aspect) * FramingMargin;
        var rotation = CreateRotation(yawDegrees, pitchDegrees).Value;
        var horizontalScale = 1.0 / Math.Max(1e-6, halfWidth);
        var verticalScale = 1.0 / Math.Max(1e-6, halfHeight);
        // Each direction dotted with a world point equals that point's camera z plus its camera x
        // or y times the matching scale. The largest of the four supports therefore applies the
        // corner formula above to every mesh point without rotating any of them.
        var cameraDistance = Math.Max(0.01, Math.Max(
            Math.Max(geometry.Support(RotateDirection(horizontalScale, 0, rotation)), geometry.Support(RotateDirection(-horizontalScale, 0, rotation))),
            Math.Max(geometry.Support(RotateDirection(0, verticalScale, rotation)), geometry.Support(RotateDirection(0, -verticalScale, rotation)))));
        var maxZoom = CameraDistanceAtUnitZoom / Math.Max(0.01, cameraDistance);
        return double.IsFinite(maxZoom) ? Math.Clamp(maxZoom, 0.001, CameraDistanceAtUnitZoom) : CameraDistanceAtUnitZoom;
    }

    /// <summary>Caches the model's framing geometry ahead of use.</summary>
    internal static void Prepare(Model3D model) => GetFramingGeometry(model);

    /// <summary>
    /// Model points can be O(million), so traverse once and cache by the viewport's imported model.
    /// After eviction, the next call rebuilds the cache.
    /// </summary>
    private static FramingGeometry GetFramingGeometry(Model3D model)
    {
        // The factory runs only when no entry exists for this instance, walking the whole model
        // tree and building the index before returning.
        return FramingPointCache.GetValue(model, static source => new FramingGeometry(CollectGeometryPoints(source)));
    }

    /// <summary>
    /// Reads the matrix column-wise; under WPF's row-vector convention, a point's dot product with
    /// the result is x·(camera X) + y·(camera Y) + (camera Z).
    /// </summary>
    private static Vector3D RotateDirection(double x, double y, Matrix3D rotation)
    {
        return new Vector3D(
            rotation.M11 * x + rotation.M12 * y + rotation.M13,
            rotation.M21 * x + rotation.M22 * y + rotation.M23,
            rotation.M31 * x + rotation.M32 * y + rotation.M33);
    }

    private static Point3D[] CollectGeometryPoints(Model3D source)
    {
        var points = new List<Point3D>();
        CollectGeometryPoints(source, Matrix3D.Identity, points);
        return points.ToArray();
    }

    private static void CollectGeometryPoints(Model3D source, Matrix3D parentTransform, List<Point3D> points)
    {
        // Append multiplies on the right, so the child's own transform is applied before the
        // accumulated parent transform; starting from identity makes the root's Transform the
        // outermost one.
        var worldTransform = source.Transform?.Value ?? Matrix3D.Identity;
        worldTransform.Append(parentTransform);

        // Only MeshGeometry3D positions contribute; lights and other geometry types add nothing,
        // and groups recurse with the combined transform.
        if (source is GeometryModel3D geometryModel && geometryModel.Geometry is MeshGeometry3D mesh)
        {
            foreach (var position in mesh.Positions)
            {
                points.Add(worldTransform.Transform(position));
            }
        }
        else if (source is Model3DGroup group)
        {
            foreach (var child in group.Children)
            {
                CollectGeometryPoints(child, worldTransform, points);
            }
        }
    }

    /// <summary>
    /// Pitch about X is clamped to ±89° and applied before yaw about Y, because a Transform3DGroup
    /// applies its children in order; a non-finite yaw becomes 0.
    /// </summary>
    private static Transform3D CreateRotation(double yawDegrees, double pitchDegrees)
    {
        var rotation = new Transform3DGroup();
        rotation.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), Math.Clamp(pitchDegrees, -89, 89))));
        rotation.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(
            new Vector3D(0, 1, 0), double.IsFinite(yawDegrees) ? yawDegrees : 0)));
        return rotation;
    }

    private static Point3D[] GetCorners(Rect3D bounds)
    {
        var minX = bounds.X;
        var maxX = bounds.X + bounds.SizeX;
        var minY = bounds.Y;
        var maxY = bounds.Y + bounds.SizeY;
        var minZ = bounds.Z;
        var maxZ = bounds.Z + bounds.SizeZ;
        return
        [
            new Point3D(minX, minY, minZ), new Point3D(maxX, minY, minZ),
            new Point3D(minX, maxY, minZ), new Point3D(maxX, maxY, minZ),
            new Point3D(minX, minY, maxZ), new Point3D(maxX, minY, maxZ),
            new Point3D(minX, maxY, maxZ), new Point3D(maxX, maxY, maxZ)
        ];
    }

    /// <summary>
    /// Rejects boxes with any infinite or NaN coordinate or size, because any of these would make
    /// the corner projections non-finite.
    /// </summary>
    private static bool IsFinite(Rect3D bounds)
    {
        return double.IsFinite(bounds.X) && double.IsFinite(bounds.Y) && double.IsFinite(bounds.Z) &&
            double.IsFinite(bounds.SizeX) && double.IsFinite(bounds.SizeY) && double.IsFinite(bounds.SizeZ);
    }
}
