/*
 * Runs smoke checks on the 3D model preview pipeline and throws InvalidDataException at the first
 * result that breaks an expected rule. Small fixtures built in code, and built-in primitive files
 * loaded through Model3DPreviewService, go through Model3DPbrMaterialPipeline.CreateScene. The
 * resulting HelixToolkit meshes are then checked for how vertices are split, for their per-vertex
 * tangent bases, and for UV ranges, overlaps and triangle counts. Other checks drive MainViewModel
 * and an ImageItemViewModel into and out of a live Wireframe inspection, using WaitUntil with
 * timeouts and a diagnostic message. The primitive UV check also renders checker captures and
 * writes a PNG contact sheet to the output directory.
 */
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using HxWpf = HelixToolkit.Wpf.SharpDX;
using HxDx = HelixToolkit.SharpDX;
using InRef.Controls;
using InRef.Models;
using InRef.ViewModels;
using SharpDX.Direct3D11;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    /// <summary>
    /// Builds a three-triangle fan around the origin where each neighbouring pair of faces bends by
    /// about 60 degrees, but the first and last faces differ by more than 90 degrees. The pipeline
    /// must still keep a single centre vertex, so the edge-connected faces form one smoothing group
    /// and are not split depending on triangle order.
    /// </summary>
    private static void ValidateConnectedSmoothFan()
    {
        // Converts spherical angles in degrees to a unit vector, with polar measured from +Z and
        // azimuth measured from +X towards +Y.
        static Vector3 Direction(double polarDegrees, double azimuthDegrees)
        {
            double polar = polarDegrees * Math.PI / 180;
            double azimuth = azimuthDegrees * Math.PI / 180;
            return Vector3.Normalize(new Vector3(
                (float)(Math.Sin(polar) * Math.Cos(azimuth)),
                (float)(Math.Sin(polar) * Math.Sin(azimuth)),
                (float)Math.Cos(polar)));
        }

        Vector3 axis = Vector3.UnitZ;
        Vector3 centre = Direction(60, 0);
        // Uses the spherical law of cosines to place next 60 degrees away from centre. With
        // cos(angle) = cos60·cos100 + sin60·sin100·cos(azimuth), choosing cos(azimuth) = (cos60 −
        // cos60·cos100)/(sin60·sin100) leaves cos(angle) = cos60.
        double azimuthSpan = Math.Acos(
            (Math.Cos(Math.PI / 3) - Math.Cos(Math.PI / 3) * Math.Cos(100 * Math.PI / 180))
            / (Math.Sin(Math.PI / 3) * Math.Sin(100 * Math.PI / 180)))
            * 180 / Math.PI;
        Vector3 next = Direction(100, azimuthSpan);
        Vector3 firstNormal = Vector3.Normalize(Vector3.Cross(axis, centre));
        Vector3 secondNormal = Vector3.Normalize(Vector3.Cross(centre, next));
        // Flips the second plane normal so the two face planes turn in the same sense about
        // centre; otherwise the rays would fold back on themselves.
        if (Vector3.Dot(Vector3.Cross(firstNormal, secondNormal), centre) < 0)
            secondNormal = -secondNormal;

        // The outer rays lie in the first and second planes, so the three faces between
        // consecutive rays meet along shared edges.
        Vector3 firstBoundary = Vector3.Normalize(Vector3.Cross(firstNormal, axis));
        Vector3 nextBoundary = Vector3.Normalize(Vector3.Cross(next, secondNormal));
        Vector3[] rays = [firstBoundary, firstNormal, secondNormal, nextBoundary];

        // Vertex 0 is the shared apex, and vertices 1 to 4 are the rays in order, so the index
        // triples build faces (ray1, ray2), (ray2, ray3) and (ray3, ray4).
        var positions = new Point3DCollection { new(0.0, 0.0, 0.0) };
        foreach (var ray in rays)
            positions.Add(new Point3D(ray.X, ray.Y, ray.Z));
        var indices = new Int32Collection { 0, 1, 2, 0, 2, 3, 0, 3, 4 };

        Vector3[] faceNormals = Enumerable.Range(0, 3)
            .Select(face => Vector3.Normalize(Vector3.Cross(rays[face], rays[face + 1])))
            .ToArray();
        // Guard on the fixture itself: adjacent faces must stay within about 60 degrees (dot ≥
        // 0.49), while the first and last faces must face away from each other (dot < 0), so only
        // the chain of neighbours links them.
        if (Vector3.Dot(faceNormals[0], faceNormals[1]) < 0.49f
            || Vector3.Dot(faceNormals[1], faceNormals[2]) < 0.49f
            || Vector3.Dot(faceNormals[0], faceNormals[2]) >= 0f)
        {
            throw new InvalidDataException("The connected smooth-fan regression fixture did not span the crease threshold.");
        }

        using var scene = Model3DPbrMaterialPipeline.CreateScene(
            new Model3DGroup { Children = { new GeometryModel3D { Geometry = new MeshGeometry3D { Positions = positions, TriangleIndices = indices } } } },
            new ModelMaterialSettings(), yawDegrees: 0, pitchDegrees: 0, zoom: 1,
            threePointLighting: true, orbitLightAngleDegrees: 0, wireframeOnly: false,
            materialShowcase: false, preparedMaterial: null);
        // Counts the output vertices at the origin in every PBR mesh. A squared length of 1E-8
        // allows only float noise, and exactly one such vertex means the apex was not duplicated.
        int centreVertices = scene.Meshes
            .SelectMany(mesh =>
            {
                var geometry = mesh.Geometry as HxDx.MeshGeometry3D;
                var positions = geometry?.Positions;
                return positions ?? throw new InvalidDataException("The connected smooth-fan probe did not contain PBR positions.");
            })
            .Count(position => position.LengthSquared() <= 1E-8f);
        if (centreVertices != 1)
            throw new InvalidDataException($"Edge-connected smooth faces acquired an order-dependent normal seam ({centreVertices} centre vertices).");
    }

    /// <summary>
    /// Builds a closed cylinder of radius 0.8 from y = −1 to y = 1 whose cap and side triangles
    /// share the same ring vertices. Index 0 is the bottom centre, 1–24 the bottom ring, 25–48 the
    /// top ring and 49 the top centre.
    /// </summary>
    private static Model3DGroup CreateLegacySharedCylinderModel()
    {
        var positions = new Point3DCollection { new(0, -1, 0) };
        for (int index = 0; index < 24; index++)
        {
            double angle = index * Math.PI * 2 / 24;
            positions.Add(new(Math.Cos(angle) * .8, -1, Math.Sin(angle) * .8));
        }
        for (int index = 0; index < 24; index++)
        {
            double angle = index * Math.PI * 2 / 24;
            positions.Add(new(Math.Cos(angle) * .8, 1, Math.Sin(angle) * .8));
        }
        int topCentre = positions.Count;
        positions.Add(new(0, 1, 0));
        var triangles = new Int32Collection();
        for (int index = 0; index < 24; index++)
        {
            // Wraps the last segment onto the first: at index 23, nextIndex is 0, so bottomB is 1
            // and topB is 25.
            int nextIndex = (index + 1) % 24;
            int bottomA = 1 + index, bottomB = 1 + nextIndex;
            int topA = 25 + index, topB = 25 + nextIndex;
            // Each of the 24 segments adds a bottom cap triangle, two side triangles and a top cap
            // triangle, for 96 triangles in total.
            triangles.Add(0); triangles.Add(bottomA); triangles.Add(bottomB);
            triangles.Add(bottomA); triangles.Add(topA); triangles.Add(topB);
            triangles.Add(bottomA); triangles.Add(topB); triangles.Add(bottomB);
            triangles.Add(topCentre); triangles.Add(topB); triangles.Add(topA);
        }
        return new Model3DGroup
        {
            Children = { new GeometryModel3D
            {
                Geometry = new MeshGeometry3D { Positions = positions, TriangleIndices = triangles }
            } }
        };
    }

    /// <summary>
    /// Switches the active render mode to Wireframe, then waits until the item reports that mode
    /// together with a ready live frame and selection outline.
    /// </summary>
    private static void ValidateLiveWireframeHandoff(MainViewModel viewModel, ImageItemViewModel item)
    {
        viewModel.ActiveModelRenderMode = Model3DRenderMode.Wireframe;
        static bool LiveWireframeReady(ImageItemViewModel value) =>
            value.ModelRenderMode == Model3DRenderMode.Wireframe
            && value.IsModelLiveFrameReady
            && value.IsModelLiveSelectionOutlineReady;
        WaitUntil(
            () => LiveWireframeReady(item),
            TimeSpan.FromSeconds(15),
            () => $"mode={item.ModelRenderMode}, ready={item.IsModelLiveFrameReady}, " +
                  $"outline={item.IsModelLiveSelectionOutlineReady}");
        // Pumps the dispatcher for a short fixed time after readiness so queued UI work runs
        // before the next check.
        PumpDispatcherFor(TimeSpan.FromMilliseconds(180));
    }

    /// <summary>
    /// Reopens an item as a live Wireframe model, then closes it by clearing the selection and
    /// waits for the inspection to end.
    /// </summary>
    private static void ValidateReopenedWireframeHandoff(
        MainViewModel viewModel,
        ImageItemViewModel item,
        BoardModelOverlayHost overlay)
    {
        // Makes the item the only selection before the inspect request, since the later close is
        // triggered by clearing that selection.
        viewModel.Board.ReplaceSelectionWithSingleItem(item);
        if (!viewModel.RequestInspectModel(item))
            throw new InvalidDataException("The refreshed Wireframe still could not reopen as a live model.");
        // Checks the cached preview handoff straight after the request and before the live frame
        // is awaited.
        ValidateCachedPreviewHandoffStart(item);
        WaitUntil(
            () => item.IsModelLiveFrameReady
                && item.IsModelLiveSelectionOutlineReady
                && viewModel.ActiveModelRenderMode == Model3DRenderMode.Wireframe,
            TimeSpan.FromSeconds(15),
            () => $"mode={viewModel.ActiveModelRenderMode}, ready={item.IsModelLiveFrameReady}, " +
                  $"outline={item.IsModelLiveSelectionOutlineReady}");

        viewModel.Board.ClearSelection();
        // Closing gets a longer 30-second timeout, and its diagnostic text includes the overlay's
        // pending-close state and close-slot count.
        WaitUntil(
            () => !viewModel.HasActiveModelInspection,
            TimeSpan.FromSeconds(30),
            () => $"active={viewModel.HasActiveModelInspection}, selected={item.IsSelected}, " +
                  $"closePending={overlay.ModelClosePendingForDiagnostics}, " +
                  $"closeSlots={overlay.ModelCloseSlotCountForDiagnostics}");
    }

    /// <summary>
    /// Confirms every authored textured mesh receives a finite, stable
    /// tangent/bitangent basis directly from its own UV derivatives. This keeps
    /// procedural artwork aligned and avoids screen-space normal-map instability
    /// while the turntable rotates.
    /// </summary>
    private static int ValidateStableTexturedMeshBasis(Model3DPbrScene scene)
    {
        int validatedVertices = 0;
        foreach (HxWpf.MeshGeometryModel3D mesh in scene.Meshes)
        {
            // Every per-vertex stream must be present and match the position count, because the
            // basis loop below indexes all of them by one vertex index.
            if (mesh.Geometry is not HxDx.MeshGeometry3D geometry
                || geometry.Positions is not { Count: > 0 } positions
                || geometry.Normals is not { } normals
                || geometry.TextureCoordinates is not { } uvs
                || geometry.Tangents is not { } tangents
                || geometry.BiTangents is not { } biTangents
                || normals.Count != positions.Count
                || uvs.Count != positions.Count
                || tangents.Count != positions.Count
                || biTangents.Count != positions.Count)
            {
                throw new InvalidDataException("A textured PBR mesh did not retain a complete per-vertex tangent basis.");
            }

            // Requires precomputed tangents (auto tangents off) and an anisotropic surface sampler
            // with at least 4x anisotropy and a positive maximum LOD, so mip levels stay
            // available.
            if (mesh.Material is not HxWpf.PBRMaterial { EnableAutoTangent: false } material
                || material.SurfaceMapSampler.Filter != Filter.Anisotropic
                || material.SurfaceMapSampler.MaximumAnisotropy < 4
                || material.SurfaceMapSampler.MaximumLod <= 0f)
            {
                throw new InvalidDataException("A textured PBR mesh retained a screen-derived tangent or discontinuous mip sampler.");
            }

            for (int index = 0; index < positions.Count; index++)
            {
                Vector3 normal = normals[index];
                Vector3 tangent = tangents[index];
                Vector3 bitangent = biTangents[index];
                // A basis passes when each vector has a squared length within 0.98–1.02, each pair
                // is nearly perpendicular (|dot| ≤ 0.02), and |(N×T)·B| ≥ 0.98. The absolute value
                // accepts both right- and left-handed bases, so mirrored UVs pass.
                if (!IsFiniteUnitDirection(normal) || !IsFiniteUnitDirection(tangent)
                    || !IsFiniteUnitDirection(bitangent)
                    || MathF.Abs(Vector3.Dot(normal, tangent)) > 0.02f
                    || MathF.Abs(Vector3.Dot(normal, bitangent)) > 0.02f
                    || MathF.Abs(Vector3.Dot(tangent, bitangent)) > 0.02f
                    || MathF.Abs(Vector3.Dot(Vector3.Cross(normal, tangent), bitangent)) < 0.98f)
                {
                    throw new InvalidDataException($"The PBR tangent basis was invalid at vertex {index}.");
                }
            }

            validatedVertices += positions.Count;
        }

        // An empty scene would otherwise pass without any check, so zero inspected vertices counts
        // as a failure.
        if (validatedVertices == 0)
            throw new InvalidDataException("The PBR tangent stability probe did not inspect any vertices.");

        // The returned count is all mesh vertices checked plus the six fixture vertices from the
        // edge-case check.
        return validatedVertices + ValidateTangentEdgeCases();
    }

    /// <summary>
    /// Exercises the tangent fallback and handedness preservation directly.
    /// The source is a bare triangle soup: a regular UV triangle, then a zero-area UV triangle,
    /// then a mirrored UV triangle; the expected bases are committed here.
    /// </summary>
    private static int ValidateTangentEdgeCases()
    {
        // Three separate triangles with their own vertices lie in the z = 0 plane with a +Z
        // normal. Only the second and third triangles are checked afterwards.
        Vector3 normal = Vector3.UnitZ;
        var degenerateUvs = new HxDx.MeshGeometry3D
        {
            Positions = new HelixToolkit.Vector3Collection
            {
                new(-1, -1, 0), new(0, -1, 0), new(-1, 0, 0),
                new(0, 0, 0), new(1, 0, 0), new(0, 1, 0),
                new(2, 0, 0), new(3, 0, 0), new(2, 1, 0)
            },
            Indices = new HelixToolkit.IntCollection { 0, 1, 2, 3, 4, 5, 6, 7, 8 },
            Normals = new HelixToolkit.Vector3Collection
            {
                normal, normal, normal,
                normal, normal, normal,
                normal, normal, normal
            },
            TextureCoordinates = new HelixToolkit.Vector2Collection
            {
                new(0, 0), new(1, 0), new(0, 1),
                new(.5f, .5f), new(.5f, .5f), new(.5f, .5f),
                new(1, 0), new(0, 0), new(1, 1)
            }
        };
        // Computes tangents and bitangents in place on the fixture, and the Tangents and
        // BiTangents collections are read back from it.
        Model3DPbrMaterialPipeline.PopulateStableTangents(degenerateUvs);

        var tangents = degenerateUvs.Tangents;
        var bitangents = degenerateUvs.BiTangents;
        if (tangents is not { Count: >= 9 } || bitangents is not { Count: >= 9 })
            throw new InvalidDataException("The tangent fallback probe did not create a complete basis.");

        // Vertices 3–5 all share UV (0.5, 0.5), so the UV triangle has zero area and the expected
        // result is the fixed fallback basis, tangent +X and bitangent +Y.
        for (int index = 3; index < 6; index++)
        {
            if (Vector3.Distance(tangents[index], Vector3.UnitX) > 0.0001f
                || Vector3.Distance(bitangents[index], Vector3.UnitY) > 0.0001f)
            {
                throw new InvalidDataException("A zero-area UV triangle did not receive the deterministic tangent fallback.");
            }
        }

        // On vertices 6–8, moving +X in position goes from u = 1 to u = 0, so the tangent is −X,
        // while v rises with +Y, so the bitangent is +Y. Then (Z × −X)·Y = −Y·Y = −1, which passes
        // the ≤ −0.999 test as a left-handed basis.
        for (int index = 6; index < 9; index++)
        {
            if (Vector3.Distance(tangents[index], -Vector3.UnitX) > 0.0001f
                || Vector3.Distance(bitangents[index], Vector3.UnitY) > 0.0001f
                || Vector3.Dot(Vector3.Cross(normal, tangents[index]), bitangents[index]) > -.999f)
            {
                throw new InvalidDataException("A mirrored UV triangle did not retain its tangent-space handedness.");
            }
        }

        // Six is the number of fixture vertices checked above.
        return 6;
    }

    /// <summary>
    /// A squared length in (0.98, 1.02) corresponds to a length of about 0.99 to 1.01, and
    /// non-finite components are rejected first.
    /// </summary>
    private static bool IsFiniteUnitDirection(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z)
        && value.LengthSquared() is > .98f and < 1.02f;

    /// <summary>
    /// Measures each built-in primitive's authored texture coordinates from its
    /// real triangle soup, renders each primitive with a checker texture, and
    /// saves and validates a contact sheet of the captures.
    /// </summary>
    private static PrimitiveUvProbe ValidateBuiltInPrimitiveUvs(
        Model3DPreviewService service,
        IReadOnlyDictionary<BuiltInModelPrimitive, string> primitivePaths,
        string outputDirectory,
        string checkerTexturePath)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(primitivePaths);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(checkerTexturePath);
        if (!File.Exists(checkerTexturePath))
            throw new FileNotFoundException("The built-in UV checker texture is unavailable.", checkerTexturePath);

        // Expected rendered triangle totals per primitive, summed across all of that primitive's
        // meshes. A different count means the pipeline added or dropped triangles.
        var expectedTriangleCounts = new Dictionary<BuiltInModelPrimitive, int>
        {
            [BuiltInModelPrimitive.Cube] = 12,
            [BuiltInModelPrimitive.Sphere] = 528,
            [BuiltInModelPrimitive.Plane] = 12,
            [BuiltInModelPrimitive.Cylinder] = 48 * 2,
            [BuiltInModelPrimitive.Cone] = 24 * 2,
            [BuiltInModelPrimitive.Capsule] = 576
        };
        // Yaw and pitch used for each primitive's capture.
        var primitiveAspects = new Dictionary<BuiltInModelPrimitive, (double Yaw, double Pitch)>
        {
            [BuiltInModelPrimitive.Cube] = (32, -22),
            [BuiltInModelPrimitive.Sphere] = (-65, -15),
            [BuiltInModelPrimitive.Plane] = (32, 58),
            [BuiltInModelPrimitive.Cylinder] = (32, 58),
            [BuiltInModelPrimitive.Cone] = (32, -42),
            [BuiltInModelPrimitive.Capsule] = (-65, -18)
        };
        Directory.CreateDirectory(outputDirectory);

        var captures = new List<(BuiltInModelPrimitive Primitive, BitmapSource Capture)>(expectedTriangleCounts.Count);
        int totalTriangles = 0, sourceMeshes = 0, checkerCaptures = 0, overlappedTriangles = 0;
        // Iterates over every enum value, so each value needs an entry in both dictionaries above
        // as well as an existing file path. A missing dictionary entry throws
        // KeyNotFoundException.
        foreach (BuiltInModelPrimitive primitive in Enum.GetValues<BuiltInModelPrimitive>())
        {
            if (!primitivePaths.TryGetValue(primitive, out string? modelPath)
                || string.IsNullOrWhiteSpace(modelPath)
                || !File.Exists(modelPath))
            {
                throw new FileNotFoundException(
                    $"The built-in {primitive} UV fixture is unavailable.", modelPath);
            }

            var source = service.LoadNormalizedModel(modelPath);
            (double yaw, double pitch) = primitiveAspects[primitive];
            // The checker image is bound as the emissive map, so the captured colour comes from
            // the texture coordinates and not from lighting.
            var material = new ModelMaterialSettings { EmissivePath = checkerTexturePath };
            using var scene = Model3DPbrMaterialPipeline.CreateScene(
                source, material, yaw, pitch,
                zoom: 1,
                threePointLighting: false,
                orbitLightAngleDegrees: 0,
                wireframeOnly: false,
                materialShowcase: false,
                preparedMaterial: null);
            // Exactly one active map and no meshes with generated texture coordinates prove that
            // the render uses the primitive's own authored UVs.
            if (scene.ActiveMapCount != 1)
                throw new InvalidDataException(
                    $"The built-in {primitive} UV probe did not bind exactly one checker map.");
            if (scene.GeneratedTextureCoordinateMeshes != 0)
                throw new InvalidDataException(
                    $"The built-in {primitive} reached PBR through generated planar UVs instead of authored coordinates.");

            // Isolate the authored material channels. Scene lighting affects
            // surface brightness, but not these baked emissive coordinates.
            scene.AmbientLight.Color = Colors.Black;
            scene.KeyLight.Color = Colors.Black;
            scene.FillLight.Color = Colors.Black;
            scene.RimLight.Color = Colors.Black;

            int primitiveTriangles = 0;
            var primitiveUvTriangles = new List<UvTriangle>(expectedTriangleCounts[primitive]);
            foreach (var mesh in scene.Meshes)
            {
                if (mesh.Geometry is not HxDx.MeshGeometry3D geometry
                    || geometry.Positions is not { } positions
                    || geometry.TextureCoordinates is not { } uvs
                    || geometry.Indices is not { } indices)
                {
                    throw new InvalidDataException(
                        $"The built-in {primitive} PBR mesh did not contain complete UV geometry.");
                }

                // UVs must line up one to one with positions, and the index list must hold whole
                // triangles.
                if (positions.Count == 0 || uvs.Count != positions.Count)
                    throw new InvalidDataException(
                        $"The built-in {primitive} UV count did not match its rendered vertex count " +
                        $"({uvs.Count}/{positions.Count}).");
                if (indices.Count == 0 || indices.Count % 3 != 0)
                    throw new InvalidDataException(
                        $"The built-in {primitive} PBR mesh did not contain complete triangles.");

                // Allows a 0.00001 tolerance outside [0, 1] for float rounding. Any larger
                // excursion, NaN or infinity fails.
                foreach (var uv in uvs)
                {
                    if (!float.IsFinite(uv.X) || !float.IsFinite(uv.Y)
                        || uv.X < -.00001 || uv.X > 1.00001
                        || uv.Y < -.00001 || uv.Y > 1.00001)
                    {
                        throw new InvalidDataException(
                            $"The built-in {primitive} contained a non-finite or out-of-range UV " +
                            $"({uv.X:0.######}, {uv.Y:0.######}).");
                    }
                }

                for (int index = 0; index < indices.Count; index += 3)
                {
                    int a = indices[index], b = indices[index + 1], c = indices[index + 2];
                    // Casting to uint also rejects negative indices; for example, −1 becomes
                    // 4294967295, which is never below the count.
                    if ((uint)a >= (uint)uvs.Count || (uint)b >= (uint)uvs.Count ||
                        (uint)c >= (uint)uvs.Count)
                    {
                        throw new InvalidDataException(
                            $"The built-in {primitive} contained an invalid PBR triangle index.");
                    }

                    var triangle = new UvTriangle(uvs[a], uvs[b], uvs[c]);
                    // Rejects triangles whose UV area is close to zero, because such a triangle
                    // would sample a single point of the texture.
                    if (Math.Abs(SignedUvAreaTwice(triangle)) <= UvAreaTolerance)
                    {
                        throw new InvalidDataException(
                            $"The built-in {primitive} contained a degenerate UV triangle " +
                            $"at rendered triangle {primitiveTriangles}.");
                    }
                    // UV triangles from every mesh of this primitive are gathered together, so
                    // overlaps are checked across the whole primitive's atlas.
                    primitiveUvTriangles.Add(triangle);
                    primitiveTriangles++;
                }

                sourceMeshes++;
            }

            if (primitiveTriangles != expectedTriangleCounts[primitive])
            {
                throw new InvalidDataException(
                    $"The built-in {primitive} triangle count changed during UV generation " +
                    $"({primitiveTriangles}/{expectedTriangleCounts[primitive]}). ");
            }
            totalTriangles += primitiveTriangles;
            // Overlaps are counted only within one primitive; different primitives may use the
            // same UV space.
            int primitiveOverlaps = CountPositiveAreaUvOverlaps(primitiveUvTriangles);
            overlappedTriangles += primitiveOverlaps;
            if (primitiveOverlaps != 0)
            {
                throw new InvalidDataException(
                    $"The built-in {primitive} UV atlas contained {primitiveOverlaps} positive-area triangle overlaps.");
            }

            var capture = Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                scene, UvCheckerRenderWidth, UvCheckerRenderHeight);
            // The capture must show at least 500 visible pixels and at least 20 red and 20 blue
            // pixels, so both checker colours appear.
            var sample = MeasureUvChecker(capture);
            if (sample.VisiblePixels < 500 || sample.RedPixels < 20 || sample.BluePixels < 20)
            {
                throw new InvalidDataException(
                    $"The built-in {primitive} checker capture was empty or lost one checker colour " +
                    $"(visible={sample.VisiblePixels}, red={sample.RedPixels}, blue={sample.BluePixels}).");
            }
            checkerCaptures++;
            captures.Add((primitive, capture));
        }

        // Confirms that one capture was taken per expected primitive and that the triangle total
        // equals the sum of all expected counts.
        if (captures.Count != expectedTriangleCounts.Count ||
            totalTriangles != expectedTriangleCounts.Values.Sum())
        {
            throw new InvalidDataException("The built-in UV probe did not validate all expected primitives.");
        }

        // Lays all captures out on a 960×520 sheet, saves it as a PNG and validates the file at
        // that path.
        const int contactSheetWidth = 960;
        const int contactSheetHeight = 520;
        var contactSheet = CreateUvCheckerContactSheet(captures, contactSheetWidth, contactSheetHeight);
        string contactSheetPath = Path.Combine(outputDirectory, "model-smoke-built-in-uv-checker.png");
        SavePng(contactSheet, contactSheetPath);
        ValidateUvCheckerContactSheet(contactSheetPath, contactSheetWidth, contactSheetHeight);
        // Returns the counters gathered above along with the path of the saved contact sheet.
        return new PrimitiveUvProbe(
            captures.Count,
            totalTriangles,
            sourceMeshes,
            checkerCaptures,
            overlappedTriangles,
            contactSheetPath);
    }
}
