/*
 * Builds frozen WPF meshes for the material preview in six shapes, each fitting within -1 to 1 on
 * every axis, with per-vertex normals and texture coordinates. Create picks a builder by shape.
 * The sphere and capsule describe a 2D profile of radius, height and normal that CreateRevolved
 * spins around the Y axis, while the cube, plane, cylinder and cone write their vertices directly.
 * All builders append through AddVertex and AddTriangle, which keep the Positions, Normals and
 * TextureCoordinates collections index-aligned. Each builder ends in CreateModel, which freezes
 * the mesh and wraps it with a white diffuse material.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace InRef.Services;

internal static class MaterialPreviewGeometry
{
    /// <summary>
    /// Number of slices around the Y axis for the cylinder, cone, caps and revolved shapes. Side
    /// rings store RadialSegments + 1 vertices, so the seam gets a duplicate at u = 1 instead of
    /// wrapping back to u = 0.
    /// </summary>
    private const int RadialSegments = 48;

    /// <summary>
    /// tiledPlane only matters for Plane; an enum value outside the six handled cases throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static Model3DGroup Create(MaterialPreviewShape shape,
        bool tiledPlane = false) => shape switch
        {
            MaterialPreviewShape.RoundedCube => CreateRoundedCube(),
            MaterialPreviewShape.Sphere => CreateSphere(),
            MaterialPreviewShape.Plane => CreatePlane(tiledPlane),
            MaterialPreviewShape.Cylinder => CreateCylinder(),
            MaterialPreviewShape.Cone => CreateCone(),
            MaterialPreviewShape.Capsule => CreateCapsule(),
            _ => throw new ArgumentOutOfRangeException(nameof(shape), shape,
                null)
        };

    internal static Model3DGroup CreateRoundedCube(double repeat = 1)
    {
        // NaN or infinite repeat falls back to 1, and finite values are held to 1..4, so texture
        // coordinates run from 0 up to at most 4 on each face.
        repeat = double.IsFinite(repeat)
            ? Math.Clamp(repeat, 1, 4)
            : 1;
        var mesh = new MeshGeometry3D();
        // Each tuple is (outward face normal, u direction, v direction); for every face u × v
        // equals the normal, so the triangles below are counterclockwise when seen from outside.
        var faces = new[]
        {
            (new Vector3D(0, 0, 1), new Vector3D(1, 0, 0), new Vector3D(0, 1, 0)),
            (new Vector3D(0, 0, -1), new Vector3D(-1, 0, 0), new Vector3D(0, 1, 0)),
            (new Vector3D(1, 0, 0), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0)),
            (new Vector3D(-1, 0, 0), new Vector3D(0, 0, 1), new Vector3D(0, 1, 0)),
            (new Vector3D(0, 1, 0), new Vector3D(1, 0, 0), new Vector3D(0, 0, -1)),
            (new Vector3D(0, -1, 0), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1))
        };
        // 32 segments give a 33 by 33 vertex grid per face, which is 1089 vertices and 2048
        // triangles.
        const int segments = 32;
        foreach (var face in faces)
        {
            var firstIndex = mesh.Positions.Count;
            for (var row = 0; row <= segments; row++)
            {
                for (var column = 0; column <= segments; column++)
                {
                    var u = column / (double)segments;
                    var v = row / (double)segments;
                    var surface = face.Item1
                        + face.Item2 * ((u * 2) - 1)
                        + face.Item3 * ((v * 2) - 1);
                    // Rounding clamps the flat-cube point into an inner box of half-size 0.82,
                    // then pushes it out 0.18 along the offset. Face interiors stay flat: (0, 0,
                    // 1) clamps to (0, 0, 0.82) and returns to (0, 0, 1) with normal (0, 0, 1).
                    // The corner (1, 1, 1) becomes about (0.924, 0.924, 0.924) with normal (1, 1,
                    // 1)/√3.
                    const double cornerOffset = 1 - 0.18;
                    var core = new Vector3D(
                        Math.Clamp(surface.X, -cornerOffset, cornerOffset),
                        Math.Clamp(surface.Y, -cornerOffset, cornerOffset),
                        Math.Clamp(surface.Z, -cornerOffset, cornerOffset));
                    // The offset is never zero, because the component along the face normal is ±1
                    // and clamps to ±0.82, which leaves at least 0.18.
                    var normal = surface - core;
                    normal.Normalize();
                    var position = core + normal * 0.18;
                    mesh.Positions.Add(new Point3D(position.X, position.Y,
                        position.Z));
                    mesh.Normals.Add(normal);
                    // v is flipped because texture y grows downward, so row 0 at the -v edge maps
                    // to the bottom of the image.
                    mesh.TextureCoordinates.Add(new Point(u * repeat,
                        (1 - v) * repeat));
                }
            }

            for (var row = 0; row < segments; row++)
            {
                for (var column = 0; column < segments; column++)
                {
                    // Each grid row holds segments + 1 vertices, so the vertex below quad lies
                    // segments + 1 further on; each cell splits into two triangles.
                    var quad = firstIndex + row * (segments + 1) + column;
                    var right = quad + 1;
                    var below = quad + segments + 1;
                    AddTriangle(mesh, quad, right, below);
                    AddTriangle(mesh, right, below + 1, below);
                }
            }
        }

        return CreateModel(mesh);
    }

    internal static Model3DGroup CreateSphere()
    {
        // 24 latitude bands give 25 profile points from the bottom pole to the top pole.
        const int latitudeSegments = 24;
        var profile = new List<ProfilePoint>(latitudeSegments + 1);
        for (var latitude = 0; latitude <= latitudeSegments; latitude++)
        {
            var angle = -Math.PI / 2
                + Math.PI * latitude / latitudeSegments;
            // On a unit sphere the normal equals the position. At the poles cos(±π/2) is about
            // 6e-17, below CreateRevolved's 1e-9 threshold, so the poles become apex fans.
            profile.Add(new ProfilePoint(Math.Cos(angle),
                Math.Sin(angle), Math.Cos(angle), Math.Sin(angle)));
        }

        return CreateRevolved(profile);
    }

    internal static Model3DGroup CreatePlane(bool tiled = false)
    {
        var repeat = tiled ? 4 : 1;
        var mesh = new MeshGeometry3D();
        // Both faces use the same four corners at y = -1. The upward face and the reversed
        // downward face let the plane be seen and lit from above and from below.
        AddPlaneFace(mesh, new Vector3D(0, 1, 0), repeat,
            reverseWinding: false);
        AddPlaneFace(mesh, new Vector3D(0, -1, 0), repeat,
            reverseWinding: true);
        return CreateModel(mesh);
    }

    internal static Model3DGroup CreateCylinder()
    {
        var mesh = new MeshGeometry3D();
        // These arrays keep each slice's vertex indices, so the side quads can be stitched once
        // all the vertices exist.
        var bottom = new int[RadialSegments + 1];
        var top = new int[RadialSegments + 1];
        for (var slice = 0; slice <= RadialSegments; slice++)
        {
            var u = slice / (double)RadialSegments;
            var angle = 2 * Math.PI * u;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            // Side normals are horizontal, and the caps get their own vertices, so the rims shade
            // as hard edges and are not smoothed.
            var side = new Vector3D(cos, 0, sin);
            bottom[slice] = AddVertex(mesh,
                new Point3D(0.82 * cos, -1, 0.82 * sin), side,
                new Point(u, 1));
            top[slice] = AddVertex(mesh,
                new Point3D(0.82 * cos, 1, 0.82 * sin), side,
                new Point(u, 0));
        }

        for (var slice = 0; slice < RadialSegments; slice++)
        {
            AddTriangle(mesh, bottom[slice], top[slice], top[slice + 1]);
            AddTriangle(mesh, bottom[slice], top[slice + 1],
                bottom[slice + 1]);
        }

        // The sign of the last argument picks both the cap's facing direction and its winding.
        AddCircularCap(mesh, 0.82, -1, -1);
        AddCircularCap(mesh, 0.82, 1, 1);
        return CreateModel(mesh);
    }

    internal static Model3DGroup CreateCone()
    {
        var mesh = new MeshGeometry3D();
        var ring = new int[RadialSegments + 1];
        const double radius = 0.9;
        // slope equals the cone's height, from -1 to 1. (height·cos, radius, height·sin) is
        // perpendicular to the slanted side, so with radius 0.9 the normal tilts about 24° above
        // horizontal.
        const double slope = 2;
        for (var slice = 0; slice <= RadialSegments; slice++)
        {
            var u = slice / (double)RadialSegments;
            var angle = 2 * Math.PI * u;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            ring[slice] = AddVertex(mesh,
                new Point3D(radius * cos, -1, radius * sin),
                Normalize(slope * cos, radius, slope * sin),
                new Point(u, 1));
        }

        for (var slice = 0; slice < RadialSegments; slice++)
        {
            // The apex is duplicated for each slice. Each copy carries the normal at the slice's
            // middle angle and a u at its midpoint, which one shared vertex could not hold.
            var midpointAngle = 2 * Math.PI * (slice + 0.5)
                / RadialSegments;
            var apex = AddVertex(mesh, new Point3D(0, 1, 0),
                Normalize(slope * Math.Cos(midpointAngle), radius,
                    slope * Math.Sin(midpointAngle)),
                new Point((slice + 0.5) / RadialSegments, 0));
            AddTriangle(mesh, ring[slice], apex, ring[slice + 1]);
        }

        // Only a bottom cap is needed, because the side closes at the apex.
        AddCircularCap(mesh, radius, -1, -1);
        return CreateModel(mesh);
    }

    internal static Model3DGroup CreateCapsule()
    {
        // The profile goes from the pole (0, -1) over a hemisphere of radius 0.72 centred at y =
        // -0.28, up a straight side to y = 0.28, then over a second hemisphere to (0, 1). -0.28 -
        // 0.72 and 0.28 + 0.72 land exactly on ±1.
        const double radius = 0.72;
        const double halfHeight = 0.28;
        const int hemisphereSegments = 8;
        var profile = new List<ProfilePoint>(hemisphereSegments * 2 + 2)
        {
            new(0, -1, 0, -1)
        };
        // Step 0 would be the pole, which is already added with an exact zero radius. Step 8
        // reaches angle 0, giving (0.72, -0.28) with normal (1, 0). The capacity is 1 + 8 + 1 + 7
        // + 1 = 18.
        for (var step = 1; step <= hemisphereSegments; step++)
        {
            var angle = -Math.PI / 2
                + (Math.PI / 2) * (step / (double)hemisphereSegments);
            profile.Add(new ProfilePoint(
                radius * Math.Cos(angle),
                -halfHeight + radius * Math.Sin(angle),
                Math.Cos(angle), Math.Sin(angle)));
        }

        profile.Add(new ProfilePoint(radius, halfHeight, 1, 0));
        // The steps stop before 8, so the top pole is added separately with a radius of exactly 0.
        for (var step = 1; step < hemisphereSegments; step++)
        {
            var angle = (Math.PI / 2)
                * (step / (double)hemisphereSegments);
            profile.Add(new ProfilePoint(
                radius * Math.Cos(angle),
                halfHeight + radius * Math.Sin(angle),
                Math.Cos(angle), Math.Sin(angle)));
        }

        profile.Add(new ProfilePoint(0, 1, 0, 1));
        return CreateRevolved(profile);
    }

    /// <summary>
    /// A profile point holds its distance from the Y axis, its height, and the horizontal and
    /// vertical parts of its normal. The normal is normalized later, so it need not have unit
    /// length.
    /// </summary>
    private readonly record struct ProfilePoint(double Radius, double Y,
        double NormalRadius, double NormalY);

    /// <summary>
    /// One vertex ring is made per off-axis profile point, then consecutive rings are stitched into
    /// triangles.
    /// </summary>
    private static Model3DGroup CreateRevolved(
        IReadOnlyList<ProfilePoint> profile)
    {
        if (profile.Count < 2)
            throw new ArgumentException(
                "A revolved preview requires a usable profile.",
                nameof(profile));

        var mesh = new MeshGeometry3D();
        // V follows the authored surface length rather than radius so a
        // texture does not compress or stretch around a round profile.
        var cumulativeLengths = new double[profile.Count];
        // For example, the capsule's straight side from (0.72, -0.28) to (0.72, 0.28) adds 0.56 to
        // the running length.
        for (var index = 1; index < profile.Count; index++)
        {
            var radialDistance = profile[index].Radius
                - profile[index - 1].Radius;
            var heightDistance = profile[index].Y - profile[index - 1].Y;
            cumulativeLengths[index] = cumulativeLengths[index - 1]
                + Math.Sqrt(radialDistance * radialDistance
                    + heightDistance * heightDistance);
        }

        // The 1e-9 floor keeps the v divisions from dividing by zero when all profile points
        // coincide.
        var totalLength = Math.Max(1e-9,
            cumulativeLengths[^1]);
        var rings = new int[profile.Count][];
        for (var profileIndex = 0; profileIndex < profile.Count;
            profileIndex++)
        {
            var point = profile[profileIndex];
            // A point on the axis gets an empty ring, which tells the stitching loop to build a
            // fan to an apex there.
            if (Math.Abs(point.Radius) < 1e-9)
            {
                rings[profileIndex] = [];
                continue;
            }

            // v runs from 1 at the first profile point to 0 at the last, matching the cylinder,
            // whose bottom has v = 1.
            var v = 1 - cumulativeLengths[profileIndex] / totalLength;
            var ring = new int[RadialSegments + 1];
            for (var slice = 0; slice <= RadialSegments; slice++)
            {
                var u = slice / (double)RadialSegments;
                var angle = 2 * Math.PI * u;
                var cos = Math.Cos(angle);
                var sin = Math.Sin(angle);
                ring[slice] = AddVertex(mesh,
                    new Point3D(point.Radius * cos, point.Y,
                        point.Radius * sin),
                    Normalize(point.NormalRadius * cos, point.NormalY,
                        point.NormalRadius * sin),
                    new Point(u, v));
            }

            rings[profileIndex] = ring;
        }

        for (var segment = 0; segment + 1 < profile.Count; segment++)
        {
            var lower = rings[segment];
            var upper = rings[segment + 1];
            var lowerV = 1 - cumulativeLengths[segment] / totalLength;
            var upperV = 1 - cumulativeLengths[segment + 1] / totalLength;
            // The two ring lengths pick a fan from a lower pole, a fan to an upper pole, or a band
            // of two triangles per slice.
            switch (lower.Length, upper.Length)
            {
                case (0, _):
                    for (var slice = 0; slice < RadialSegments; slice++)
                    {
                        // As on the cone, each fan triangle gets its own apex vertex with u at the
                        // slice midpoint. Normalize returns (0, 1, 0) if the pole's NormalY is
                        // zero.
                        var apex = AddVertex(mesh,
                            new Point3D(0, profile[segment].Y, 0),
                            Normalize(0, profile[segment].NormalY, 0),
                            new Point((slice + 0.5) / RadialSegments, lowerV));
                        AddTriangle(mesh, apex, upper[slice],
                            upper[slice + 1]);
                    }
                    break;
                case (_, 0):
                    for (var slice = 0; slice < RadialSegments; slice++)
                    {
                        var apex = AddVertex(mesh,
                            new Point3D(0, profile[segment + 1].Y, 0),
                            Normalize(0, profile[segment + 1].NormalY, 0),
                            new Point((slice + 0.5) / RadialSegments, upperV));
                        AddTriangle(mesh, lower[slice], apex,
                            lower[slice + 1]);
                    }
                    break;
                default:
                    for (var slice = 0; slice < RadialSegments; slice++)
                    {
                        AddTriangle(mesh, lower[slice], upper[slice],
                            upper[slice + 1]);
                        AddTriangle(mesh, lower[slice], upper[slice + 1],
                            lower[slice + 1]);
                    }
                    break;
            }
        }

        return CreateModel(mesh);
    }

    private static void AddPlaneFace(MeshGeometry3D mesh, Vector3D normal,
        double repeat, bool reverseWinding)
    {
        // first is the index the four new corners will take, because another face may already be
        // in the mesh. Corners at z = -1 get v = repeat.
        var first = mesh.Positions.Count;
        AddVertex(mesh, new Point3D(-1, -1, -1), normal, new Point(0, repeat));
        AddVertex(mesh, new Point3D(-1, -1, 1), normal, new Point(0, 0));
        AddVertex(mesh, new Point3D(1, -1, 1), normal, new Point(repeat, 0));
        AddVertex(mesh, new Point3D(1, -1, -1), normal,
            new Point(repeat, repeat));
        // Reversing the order turns the front side toward -Y, to match the downward normal.
        if (reverseWinding)
        {
            AddTriangle(mesh, first, first + 2, first + 1);
            AddTriangle(mesh, first, first + 3, first + 2);
        }
        else
        {
            AddTriangle(mesh, first, first + 1, first + 2);
            AddTriangle(mesh, first, first + 2, first + 3);
        }
    }

    private static void AddCircularCap(MeshGeometry3D mesh, double radius,
        double y, double normalY)
    {
        // The cap is a fan of 48 triangles around a center vertex. Its ring has no seam duplicate
        // and wraps through the modulo below.
        var normal = new Vector3D(0, normalY, 0);
        var center = AddVertex(mesh, new Point3D(0, y, 0), normal,
            new Point(0.5, 0.5));
        var ring = new int[RadialSegments];
        for (var slice = 0; slice < RadialSegments; slice++)
        {
            var u = slice / (double)RadialSegments;
            var angle = 2 * Math.PI * u;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            // The disk maps onto the unit square centred at (0.5, 0.5), and multiplying by normalY
            // mirrors v between the top and bottom caps.
            ring[slice] = AddVertex(mesh,
                new Point3D(radius * cos, y, radius * sin), normal,
                new Point(0.5 + cos * 0.5, 0.5 - sin * 0.5 * normalY));
        }

        for (var slice = 0; slice < RadialSegments; slice++)
        {
            var next = (slice + 1) % RadialSegments;
            // Downward caps wind center, slice, next, and upward caps swap the first two, so each
            // cap is counterclockwise when seen from outside.
            if (normalY < 0)
                AddTriangle(mesh, center, ring[slice], ring[next]);
            else
                AddTriangle(mesh, ring[slice], center, ring[next]);
        }
    }

    private static int AddVertex(MeshGeometry3D mesh, Point3D position,
        Vector3D normal, Point uv)
    {
        // The new index is the count before adding. All three collections must grow together, so
        // that one index addresses a matching position, normal and uv.
        var index = mesh.Positions.Count;
        mesh.Positions.Add(position);
        mesh.Normals.Add(normal);
        mesh.TextureCoordinates.Add(uv);
        return index;
    }

    private static void AddTriangle(MeshGeometry3D mesh, int first,
        int second, int third)
    {
        mesh.TriangleIndices.Add(first);
        mesh.TriangleIndices.Add(second);
        mesh.TriangleIndices.Add(third);
    }

    private static Vector3D Normalize(double x, double y, double z)
    {
        var value = new Vector3D(x, y, z);
        // A vector shorter than 1e-9 has no usable direction, so it falls back to straight up.
        if (value.LengthSquared < 1e-18)
            return new Vector3D(0, 1, 0);
        value.Normalize();
        return value;
    }

    private static Model3DGroup CreateModel(MeshGeometry3D mesh)
    {
        // Freezing makes the mesh, material and group read-only. Changing a frozen object throws,
        // so a different material must be set on a copy.
        mesh.Freeze();
        var material = new DiffuseMaterial(Brushes.White);
        material.Freeze();
        var group = new Model3DGroup
        {
            Children = { new GeometryModel3D(mesh, material) }
        };
        group.Freeze();
        return group;
    }
}
