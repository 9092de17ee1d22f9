/*
 * Builds simple 3D meshes in memory (cube, thin plane slab, sphere, cylinder, cone and capsule),
 * each with a laid-out UV atlas, and writes them as Wavefront OBJ text. WriteObj picks a builder,
 * and each builder fills a Mesh through AddFace, AddCircularCap or Revolve. All of these add
 * vertices through AddVertex, which always appends and returns the new index, so no vertex is
 * shared between calls. Because every vertex carries its own position, normal and UV, the writer
 * emits v, vt and vn in the same order and each face corner can use one index for all three.
 * TryReadLegacyPrimitive works separately: it maps an existing .obj file back to a primitive using
 * its byte length and then its SHA-256 hash.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace InRef.Services;

public static class BuiltInModelPrimitiveService
{
    /// <summary>
    /// Number of sectors around the Y axis. The sphere profile uses half of it (12 latitude steps
    /// of 15°) and the capsule uses a quarter per hemisphere arc (6 steps), both computed with
    /// integer division.
    /// </summary>
    private const int RadialSegments = 24;
    /// <summary>
    /// UV border kept on each side of the unit square, so 1 - 2·0.02 = 0.96 of each axis is usable.
    /// </summary>
    private const double AtlasMargin = 0.02;
    /// <summary>
    /// Empty V space left between separate UV islands: the cylinder side and its caps, and the cone
    /// fan and its base.
    /// </summary>
    private const double AtlasGap = 0.02;
    /// <summary>
    /// Written as the first line of every generated file, followed by "; schema=uv-1".
    /// </summary>
    private const string PrimitiveMarker = "# InRef built-in 3D primitive";

    /// <summary>
    /// SHA-256 fingerprints of primitive files written by earlier versions;
    /// used to recognize an untouched legacy primitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, BuiltInModelPrimitive> LegacyPrimitiveHashes =
        new Dictionary<string, BuiltInModelPrimitive>(StringComparer.Ordinal)
        {
            ["9792337AA9DE36DA669F8482803A87BC749E8179D65233DB93D5D214EE8244DE"] = BuiltInModelPrimitive.Cube,
            ["FAEA640FB897017D9DFAADFB6BB8E5D9CEA322B162D44229D1ADFFDB6DDF6970"] = BuiltInModelPrimitive.Cube,
            ["DD467334B9EC81D586C831F01DDB72842A8C300D52690C311EA96EEF963DD3CC"] = BuiltInModelPrimitive.Sphere,
            ["6FB27F8399D236A6568073D37034D4E5124C0A53863B98363D36E14B344CF677"] = BuiltInModelPrimitive.Plane,
            ["2D36708C89988C07384F09FABFEFA17C2B782EA5F3E50EA95876E494524BB3AB"] = BuiltInModelPrimitive.Plane,
            ["1F691059816E7B92A90A91B0B68F06C7BEF3FC538EFF5DC38D9A8EA803048AB5"] = BuiltInModelPrimitive.Cylinder,
            ["3DA5CDD70BA747722F0E75ABD545A600AEEE67C2E9023E2F0642B4F9D53901CD"] = BuiltInModelPrimitive.Cylinder,
            ["E6B0BE540CE5F6068D28F62400EE2711F2F424F61C59D18BE9FDB5EB1C2952B0"] = BuiltInModelPrimitive.Cone,
            ["8A2DD039273C4A1DE3048C05A33A72E47AFE7955C643567B92B00FFBE6B0045D"] = BuiltInModelPrimitive.Cone,
            ["B914DC4DA2D279AD3D33A1785622BE62C77DDAA71A9E1A54B726F59138E91608"] = BuiltInModelPrimitive.Capsule
        };

    /// <summary>
    /// Checked before any hashing, so a file whose byte length is not in this set is rejected
    /// without reading its contents.
    /// </summary>
    private static readonly IReadOnlySet<long> LegacyPrimitiveLengths = new HashSet<long>
    {
        237, 246, 516, 541, 1097, 1839, 1924, 2922, 11969, 13151
    };

    /// <summary>
    /// The result is also written as the OBJ object name ("o" line). An undefined enum value
    /// throws.
    /// </summary>
    public static string GetDisplayName(BuiltInModelPrimitive primitive) => primitive switch
    {
        BuiltInModelPrimitive.Cube => "Cube",
        BuiltInModelPrimitive.Sphere => "Sphere",
        BuiltInModelPrimitive.Plane => "Plane",
        BuiltInModelPrimitive.Cylinder => "Cylinder",
        BuiltInModelPrimitive.Cone => "Cone",
        BuiltInModelPrimitive.Capsule => "Capsule",
        _ => throw new ArgumentOutOfRangeException(nameof(primitive))
    };

    /// <summary>
    /// The Plane is a 2.2 × 0.04 × 2.2 box, so it has thickness and six faces like the cube. The
    /// path is validated before any mesh is built, and an existing file at that path is
    /// overwritten.
    /// </summary>
    public static void WriteObj(BuiltInModelPrimitive primitive, string outputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        var mesh = primitive switch
        {
            BuiltInModelPrimitive.Cube => CreateBox(1.6d, 1.6d, 1.6d),
            BuiltInModelPrimitive.Sphere => CreateSphere(),
            BuiltInModelPrimitive.Plane => CreateBox(2.2d, 0.04d, 2.2d),
            BuiltInModelPrimitive.Cylinder => CreateCylinder(),
            BuiltInModelPrimitive.Cone => CreateCone(),
            BuiltInModelPrimitive.Capsule => CreateCapsule(),
            _ => throw new ArgumentOutOfRangeException(nameof(primitive))
        };

        // GetFullPath makes sure a bare file name still has a directory part to create.
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        var builder = new StringBuilder(72_000);
        builder.Append(PrimitiveMarker).AppendLine("; schema=uv-1");
        builder.Append("o ").AppendLine(GetDisplayName(primitive));
        // The three passes walk the vertices in the same order, so line k of the v, vt and vn
        // blocks all describe vertex k.
        foreach (var vertex in mesh.Vertices)
            builder.Append("v ").Append(Format(vertex.Position.X)).Append(' ').Append(Format(vertex.Position.Y)).Append(' ').Append(Format(vertex.Position.Z)).AppendLine();
        foreach (var vertex in mesh.Vertices)
            builder.Append("vt ").Append(Format(vertex.Uv.U)).Append(' ').Append(Format(vertex.Uv.V)).AppendLine();
        foreach (var vertex in mesh.Vertices)
            builder.Append("vn ").Append(Format(vertex.Normal.X)).Append(' ').Append(Format(vertex.Normal.Y)).Append(' ').Append(Format(vertex.Normal.Z)).AppendLine();
        // Puts every face in smoothing group 1; the explicit per-vertex normals still decide the
        // shading.
        builder.AppendLine("s 1");
        foreach (var face in mesh.Faces)
        {
            builder.Append('f');
            foreach (var index in face)
            {
                // OBJ indices are 1-based, so vertex 0 is written as "1/1/1". The same number is
                // used for position, texture and normal because the three lists line up.
                var oneBased = index + 1;
                builder.Append(' ').Append(oneBased).Append('/').Append(oneBased).Append('/').Append(oneBased);
            }
            builder.AppendLine();
        }

        // UTF8Encoding(false) writes no byte-order mark, so the marker text is the first bytes of
        // the file.
        File.WriteAllText(outputPath, builder.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// The out value defaults to Cube and is meaningful only when the method returns true. Only
    /// files with a .obj extension (matched case-insensitively) are opened. The hash covers the
    /// whole file from position 0. Convert.ToHexString yields uppercase hex, which matches the
    /// uppercase keys under the ordinal comparer. Only IO and access errors, including a missing
    /// file, are turned into false; any other exception propagates.
    /// </summary>
    internal static bool TryReadLegacyPrimitive(string path, out BuiltInModelPrimitive primitive)
    {
        primitive = BuiltInModelPrimitive.Cube;
        if (!string.Equals(Path.GetExtension(path), ".obj", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!LegacyPrimitiveLengths.Contains(stream.Length))
                return false;
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            return LegacyPrimitiveHashes.TryGetValue(hash, out primitive);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lays out a cross-shaped atlas: the four side faces sit in one horizontal strip (x-, z+, x+,
    /// z-), with the bottom face below z+ and the top face above it. The atlas is 2(w+d) wide and
    /// h+2d tall, and it is scaled so that its larger dimension fills 0.96 and then centered. For
    /// the 1.6 cube: width 6.4, height 4.8, scale = min(0.15, 0.2) = 0.15, left = 0.02, bottom =
    /// 0.14, and the side strip starts at v = 0.38.
    /// </summary>
    private static Mesh CreateBox(double width, double height, double depth)
    {
        var x = width * 0.5d;
        var y = height * 0.5d;
        var z = depth * 0.5d;
        var mesh = new Mesh();
        var atlasWidth = 2d * (width + depth);
        var atlasHeight = height + 2d * depth;
        var atlasScale = Math.Min(
            (1d - AtlasMargin * 2d) / atlasWidth,
            (1d - AtlasMargin * 2d) / atlasHeight);
        var atlasLeft = (1d - atlasWidth * atlasScale) * 0.5d;
        var atlasBottom = (1d - atlasHeight * atlasScale) * 0.5d;
        // V of the side strip's lower edge, which lies one scaled depth above the atlas bottom,
        // leaving room for the bottom face underneath.
        var lateralTop = atlasBottom + depth * atlasScale;
        var xFront = new UvRect(atlasLeft, lateralTop, depth * atlasScale, height * atlasScale);
        var zFront = new UvRect(xFront.Right, lateralTop, width * atlasScale, height * atlasScale);
        var xBack = new UvRect(zFront.Right, lateralTop, depth * atlasScale, height * atlasScale);
        var zBack = new UvRect(xBack.Right, lateralTop, width * atlasScale, height * atlasScale);
        var bottom = new UvRect(zFront.Left, atlasBottom, width * atlasScale, depth * atlasScale);
        var top = new UvRect(zFront.Left, zFront.Top, width * atlasScale, depth * atlasScale);
        // Corners of each face are listed counter-clockwise as seen from outside the box. Each
        // AddFace creates four new vertices, so edges stay hard with per-face normals and UVs.
        AddFace(mesh, new Normal(0d, 0d, -1d),
            (new Position(-x, -y, -z), zBack.BottomRight),
            (new Position(-x, y, -z), zBack.TopRight),
            (new Position(x, y, -z), zBack.TopLeft),
            (new Position(x, -y, -z), zBack.BottomLeft));
        AddFace(mesh, new Normal(0d, 0d, 1d),
            (new Position(-x, -y, z), zFront.BottomLeft),
            (new Position(x, -y, z), zFront.BottomRight),
            (new Position(x, y, z), zFront.TopRight),
            (new Position(-x, y, z), zFront.TopLeft));
        AddFace(mesh, new Normal(-1d, 0d, 0d),
            (new Position(-x, -y, -z), xFront.BottomLeft),
            (new Position(-x, -y, z), xFront.BottomRight),
            (new Position(-x, y, z), xFront.TopRight),
            (new Position(-x, y, -z), xFront.TopLeft));
        AddFace(mesh, new Normal(1d, 0d, 0d),
            (new Position(x, -y, -z), xBack.BottomRight),
            (new Position(x, y, -z), xBack.TopRight),
            (new Position(x, y, z), xBack.TopLeft),
            (new Position(x, -y, z), xBack.BottomLeft));
        AddFace(mesh, new Normal(0d, -1d, 0d),
            (new Position(-x, -y, -z), bottom.BottomLeft),
            (new Position(x, -y, -z), bottom.BottomRight),
            (new Position(x, -y, z), bottom.TopRight),
            (new Position(-x, -y, z), bottom.TopLeft));
        AddFace(mesh, new Normal(0d, 1d, 0d),
            (new Position(-x, y, -z), top.TopLeft),
            (new Position(-x, y, z), top.BottomLeft),
            (new Position(x, y, z), top.BottomRight),
            (new Position(x, y, -z), top.TopRight));
        return mesh;
    }

    /// <summary>
    /// Unit sphere whose profile runs from -90° to +90° in 15° steps. On a unit sphere the normal
    /// equals the position. At the poles cos(±π/2) is about 6e-17, below Revolve's 1e-6 threshold,
    /// so those rings become triangle fans.
    /// </summary>
    private static Mesh CreateSphere()
    {
        // The capacity of 13 equals samples + 1 profile points.
        var profile = new List<ProfilePoint>(RadialSegments / 2 + 1);
        const int samples = RadialSegments / 2;
        for (var index = 0; index <= samples; index++)
        {
            var angle = -Math.PI * 0.5d + Math.PI * index / samples;
            profile.Add(new ProfilePoint(Math.Cos(angle), Math.Sin(angle), Math.Cos(angle), Math.Sin(angle)));
        }
        return Revolve(profile);
    }

    /// <summary>
    /// Cylinder of radius 0.8 spanning y -1..1. One scale (unit) is used for the side and the caps
    /// so their texel density matches. The side strip's width of 0.96 covers the circumference
    /// 2π·0.8 ≈ 5.027, so unit ≈ 0.191 and sideTop ≈ 0.402. The caps have UV radius ≈ 0.153 and are
    /// centered at v ≈ 0.575, at u ≈ 0.173 and u ≈ 0.827.
    /// </summary>
    private static Mesh CreateCylinder()
    {
        var mesh = new Mesh();
        const double radius = 0.8d;
        var circumference = 2d * Math.PI * radius;
        var unit = (1d - AtlasMargin * 2d) / circumference;
        var sideBottom = AtlasMargin;
        var sideTop = sideBottom + 2d * unit;
        var capRadius = radius * unit;
        var capCenterV = sideTop + AtlasGap + capRadius;

        AddCircularCap(
            mesh,
            radius,
            -1d,
            -1d,
            AtlasMargin + capRadius,
            capCenterV,
            capRadius);

        // 25 entries per ring. Sector 24 repeats sector 0's position with u = 1 instead of 0, so
        // the texture wraps across the seam without running backwards.
        var lowerRing = new int[RadialSegments + 1];
        var upperRing = new int[RadialSegments + 1];
        for (var sector = 0; sector <= RadialSegments; sector++)
        {
            var u = sector / (double)RadialSegments;
            var angle = 2d * Math.PI * u;
            var cosine = Math.Cos(angle);
            var sine = Math.Sin(angle);
            var normal = new Normal(cosine, 0d, sine);
            var atlasU = AtlasMargin + u * (1d - AtlasMargin * 2d);
            lowerRing[sector] = AddVertex(
                mesh,
                new Position(radius * cosine, -1d, radius * sine),
                normal,
                new Uv(atlasU, sideBottom));
            upperRing[sector] = AddVertex(
                mesh,
                new Position(radius * cosine, 1d, radius * sine),
                normal,
                new Uv(atlasU, sideTop));
        }

        // Quads go lower, upper, upper-next, lower-next, which is the same winding Revolve uses.
        for (var sector = 0; sector < RadialSegments; sector++)
            mesh.Faces.Add(new[] { lowerRing[sector], upperRing[sector], upperRing[sector + 1], lowerRing[sector + 1] });

        AddCircularCap(
            mesh,
            radius,
            1d,
            1d,
            1d - AtlasMargin - capRadius,
            capCenterV,
            capRadius);
        return mesh;
    }

    /// <summary>
    /// Cone with base radius 0.9 at y = -1 and apex at y = 1. The side unrolls into a circular
    /// sector of radius slant = √4.81 ≈ 2.193, whose arc must equal the base circumference 1.8π, so
    /// halfAngle = 0.9π/slant ≈ 1.289 rad. The fan's chord width is ≈ 4.213 and its height with the
    /// base disk is ≈ 3.993, giving scale = min(0.228, 0.235) ≈ 0.228. The 0.94 vertical budget
    /// leaves room for the apex margin, the gap and the top margin.
    /// </summary>
    private static Mesh CreateCone()
    {
        var mesh = new Mesh();
        const double height = 2d;
        var slantHeight = Math.Sqrt(height * height + 0.81d);
        var halfAngle = Math.PI * 0.9d / slantHeight;
        var rawMinWidth = 2d * slantHeight * Math.Sin(halfAngle);
        var rawHeight = slantHeight + 1.8d;
        var scale = Math.Min(0.96d / rawMinWidth, 0.94d / rawHeight);
        var sideUvRadius = slantHeight * scale;
        var baseRadius = 0.9d * scale;

        const double apexU = 0.5d;
        const double apexV = 0.02d;
        var rim = new int[RadialSegments + 1];
        for (var sector = 0; sector <= RadialSegments; sector++)
        {
            var u = sector / (double)RadialSegments;
            var angle = 2d * Math.PI * u;
            // (2cos, 0.9, 2sin) is perpendicular to the slant direction (-0.9cos, 2, -0.9sin),
            // since -1.8 + 1.8 = 0.
            var normal = Normalize(height * Math.Cos(angle), 0.9d, height * Math.Sin(angle));
            // Spreads the rim across the unrolled sector from -halfAngle to +halfAngle, so the fan
            // opens upward from the apex UV at (0.5, 0.02).
            var angularPosition = -halfAngle + 2d * halfAngle * u;
            rim[sector] = AddVertex(
                mesh,
                new Position(0.9d * Math.Cos(angle), -1d, 0.9d * Math.Sin(angle)),
                normal,
                new Uv(
                    apexU + Math.Sin(angularPosition) * sideUvRadius,
                    apexV + Math.Cos(angularPosition) * sideUvRadius));
        }

        // Each triangle gets its own apex vertex, with the normal taken at the sector's mid-angle,
        // so shading near the tip follows each face. All of these apex vertices share the same UV
        // point.
        for (var sector = 0; sector < RadialSegments; sector++)
        {
            var angle = 2d * Math.PI * (sector + 0.5d) / RadialSegments;
            var apex = AddVertex(
                mesh,
                new Position(0d, 1d, 0d),
                Normalize(height * Math.Cos(angle), 0.9d, height * Math.Sin(angle)),
                new Uv(apexU, apexV));
            mesh.Faces.Add(new[] { rim[sector], apex, rim[sector + 1] });
        }

        // Places the base disk above the fan: about 0.02 + 0.500 + 0.02 + 0.205 ≈ 0.745.
        var baseCenterV = apexV + sideUvRadius + AtlasGap + baseRadius;
        AddCircularCap(
            mesh,
            0.9d,
            -1d,
            -1d,
            0.5d,
            baseCenterV,
            baseRadius);
        return mesh;
    }

    /// <summary>
    /// Two hemispheres of radius 0.72 centered at y = ±0.62 are joined by a straight band, reaching
    /// y = ±1.34. The profile has 14 points: the bottom pole, 6 lower-arc points ending at (0.72,
    /// -0.62), the explicit point (0.72, 0.62), 5 upper-arc points and the top pole. Each loop
    /// skips the endpoint that is added explicitly, so no point is repeated.
    /// </summary>
    private static Mesh CreateCapsule()
    {
        var profile = new List<ProfilePoint> { new(0d, -1.34d, 0d, -1d) };
        const double radius = 0.72d;
        for (var index = 1; index <= RadialSegments / 4; index++)
        {
            var angle = -Math.PI * 0.5d + Math.PI * 0.5d * index / (RadialSegments / 4);
            profile.Add(new ProfilePoint(radius * Math.Cos(angle),
                -0.62d + radius * Math.Sin(angle),
                Math.Cos(angle), Math.Sin(angle)));
        }
        profile.Add(new ProfilePoint(radius, 0.62d, 1d, 0d));
        for (var index = 1; index < RadialSegments / 4; index++)
        {
            var angle = Math.PI * 0.5d * index / (RadialSegments / 4);
            profile.Add(new ProfilePoint(radius * Math.Cos(angle),
                0.62d + radius * Math.Sin(angle),
                Math.Cos(angle), Math.Sin(angle)));
        }
        profile.Add(new ProfilePoint(0d, 1.34d, 0d, 1d));
        return Revolve(profile);
    }

    /// <summary>
    /// Expects profile points ordered bottom to top. V is the cumulative arc length along the
    /// profile divided by its total, so texture spacing follows the surface rather than the height.
    /// Points with near-zero radius become empty rings that mark a pole, and the stack next to a
    /// pole is built as a triangle fan instead of quads. For the sphere this gives 11 rings × 25 =
    /// 275 vertices plus 48 apex vertices, and 240 quads plus 48 triangles.
    /// </summary>
    private static Mesh Revolve(IReadOnlyList<ProfilePoint> profile)
    {
        var mesh = new Mesh();
        var arcLengths = new double[profile.Count];
        for (var index = 1; index < profile.Count; index++)
        {
            var deltaR = profile[index].Radius - profile[index - 1].Radius;
            var deltaY = profile[index].Y - profile[index - 1].Y;
            arcLengths[index] = arcLengths[index - 1] + Math.Sqrt(deltaR * deltaR + deltaY * deltaY);
        }

        // The clamp prevents division by zero for a profile of coincident points.
        var totalArc = Math.Max(1e-9, arcLengths[^1]);
        var rings = new int[profile.Count][];
        for (var ringIndex = 0; ringIndex < profile.Count; ringIndex++)
        {
            var point = profile[ringIndex];
            if (Math.Abs(point.Radius) < 1e-6)
            {
                rings[ringIndex] = Array.Empty<int>();
                continue;
            }

            var v = arcLengths[ringIndex] / totalArc;
            var ring = new int[RadialSegments + 1];
            for (var sector = 0; sector <= RadialSegments; sector++)
            {
                var u = sector / (double)RadialSegments;
                var angle = 2d * Math.PI * u;
                var cosine = Math.Cos(angle);
                var sine = Math.Sin(angle);
                ring[sector] = AddVertex(mesh,
                    new Position(point.Radius * cosine, point.Y, point.Radius * sine),
                    Normalize(point.NormalRadius * cosine, point.NormalY, point.NormalRadius * sine),
                    new Uv(u, v));
            }

            rings[ringIndex] = ring;
        }

        for (var stackIndex = 0; stackIndex + 1 < profile.Count; stackIndex++)
        {
            var lower = rings[stackIndex];
            var upper = rings[stackIndex + 1];
            if (lower.Length == 0)
            {
                for (var sector = 0; sector < RadialSegments; sector++)
                {
                    // One apex per sector at the sector's mid-U, so each fan triangle gets a UV
                    // that does not collapse the texture to one column.
                    var apex = AddVertex(mesh,
                        new Position(0d, profile[stackIndex].Y, 0d),
                        Normalize(0d, profile[stackIndex].NormalY, 0d),
                        new Uv((sector + 0.5d) / RadialSegments, arcLengths[stackIndex] / totalArc));
                    // Apex, upper, upper-next follows the same cyclic direction as the quads'
                    // lower, upper, upper-next.
                    mesh.Faces.Add(new[] { apex, upper[sector], upper[sector + 1] });
                }
            }
            else if (upper.Length == 0)
            {
                for (var sector = 0; sector < RadialSegments; sector++)
                {
                    var apex = AddVertex(mesh,
                        new Position(0d, profile[stackIndex + 1].Y, 0d),
                        Normalize(0d, profile[stackIndex + 1].NormalY, 0d),
                        new Uv((sector + 0.5d) / RadialSegments, arcLengths[stackIndex + 1] / totalArc));
                    mesh.Faces.Add(new[] { lower[sector], apex, lower[sector + 1] });
                }
            }
            else
            {
                for (var sector = 0; sector < RadialSegments; sector++)
                    mesh.Faces.Add(new[] { lower[sector], upper[sector], upper[sector + 1], lower[sector + 1] });
            }
        }

        return mesh;
    }

    /// <summary>
    /// Builds a flat disk at height y with a center vertex and 24 rim vertices. The rim needs no
    /// seam duplicate because the UVs form a disk, so the last triangle wraps to rim[0] through the
    /// modulo. Multiplying by -normalY flips the V direction between the bottom and top caps.
    /// </summary>
    private static void AddCircularCap(Mesh mesh, double radius, double y, double normalY, double centerU, double centerV, double uvRadius)
    {
        var normal = new Normal(0d, normalY, 0d);
        var center = AddVertex(mesh, new Position(0d, y, 0d), normal, new Uv(centerU, centerV));
        var rim = new int[RadialSegments];
        for (var sector = 0; sector < RadialSegments; sector++)
        {
            var angle = 2d * Math.PI * sector / RadialSegments;
            rim[sector] = AddVertex(mesh, new Position(radius * Math.Cos(angle), y, radius * Math.Sin(angle)), normal,
                new Uv(centerU + Math.Cos(angle) * uvRadius, centerV + Math.Sin(angle) * uvRadius * -normalY));
        }
        for (var sector = 0; sector < RadialSegments; sector++)
        {
            var next = (sector + 1) % RadialSegments;
            // The two orders give the triangle normal (0, -1, 0) and (0, 1, 0) respectively, so
            // each triangle's counter-clockwise side faces along normalY.
            mesh.Faces.Add(normalY < 0d ? new[] { center, rim[sector], rim[next] } : new[] { rim[sector], center, rim[next] });
        }
    }

    /// <summary>
    /// Every corner becomes a new vertex with the same normal, which gives flat shading and lets
    /// each face carry its own UVs.
    /// </summary>
    private static void AddFace(Mesh mesh, Normal normal, params (Position Position, Uv Uv)[] corners)
    {
        var indices = new int[corners.Length];
        for (var index = 0; index < corners.Length; index++)
            indices[index] = AddVertex(mesh, corners[index].Position, normal, corners[index].Uv);
        mesh.Faces.Add(indices);
    }

    /// <summary>
    /// The index returned is the vertex's 0-based slot, which faces store. Vertices are never
    /// deduplicated.
    /// </summary>
    private static int AddVertex(Mesh mesh, Position position, Normal normal, Uv uv)
    {
        var index = mesh.Vertices.Count;
        mesh.Vertices.Add(new MeshVertex(position, normal, uv));
        return index;
    }

    /// <summary>
    /// A zero-length input falls back to +Y instead of dividing by zero.
    /// </summary>
    private static Normal Normalize(double x, double y, double z)
    {
        var length = Math.Sqrt(x * x + y * y + z * z);
        return length > 1e-12 ? new Normal(x / length, y / length, z / length) : new Normal(0d, 1d, 0d);
    }

    /// <summary>
    /// Keeps at most six decimals and drops trailing zeros, with '.' as the separator in any
    /// culture. For example, 1.0 becomes "1" and 0.19098593 becomes "0.190986".
    /// </summary>
    private static string Format(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    private sealed class Mesh
    {
        internal List<MeshVertex> Vertices { get; } = new();
        /// <summary>
        /// Each entry is a triangle or quad of 0-based indices into Vertices.
        /// </summary>
        internal List<int[]> Faces { get; } = new();
    }

    private readonly record struct Position(double X, double Y, double Z);
    private readonly record struct Normal(double X, double Y, double Z);
    private readonly record struct Uv(double U, double V);
    private readonly record struct MeshVertex(Position Position, Normal Normal, Uv Uv);
    /// <summary>
    /// Radius is the distance from the Y axis. NormalRadius and NormalY are the normal's components
    /// in that radius-Y plane, and Revolve rotates them with the position.
    /// </summary>
    private readonly record struct ProfilePoint(double Radius, double Y, double NormalRadius, double NormalY);
    /// <summary>
    /// V increases upward, so Top is Bottom + Height.
    /// </summary>
    private readonly record struct UvRect(double Left, double Bottom, double Width, double Height)
    {
        internal double Right => Left + Width;
        internal double Top => Bottom + Height;
        internal Uv BottomLeft => new(Left, Bottom);
        internal Uv BottomRight => new(Right, Bottom);
        internal Uv TopLeft => new(Left, Top);
        internal Uv TopRight => new(Right, Top);
    }
}
