/*
 * Runs smoke checks on material preview meshes and on the studio lighting rig of the material
 * showcase scene. Each preview shape is checked for one frozen mesh with finite, unit-normal,
 * in-range attributes, outward winding and full-size bounds. The studio rig check renders one
 * showcase scene from several views with the shadow off, on and on again, then once per HDRI
 * preset with only image-based light, and finally with no environment. Pixel metrics and resource
 * hashes from these captures go into a JSON report, and one exception lists every failure. All
 * captures reuse that scene, and the appearance settings take effect only once
 * ApplyMaterialShowcaseSettings is called.
 */
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using HelixToolkit.Wpf.SharpDX;
using System.IO;
using HelixToolkit;
using GeometryModel3D = System.Windows.Media.Media3D.GeometryModel3D;
using MeshGeometry3D = System.Windows.Media.Media3D.MeshGeometry3D;
using Model3DGroup = System.Windows.Media.Media3D.Model3DGroup;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    private static MeshGeometry3D ValidatePreviewShapeGeometry(MaterialPreviewShape shape)
    {
        // Create must return a Model3DGroup; PreviewShapeMesh then requires exactly one WPF mesh
        // inside it, so a multi-part shape fails here and never reaches the attribute checks.
        var model = MaterialPreviewGeometry.Create(shape);
        var mesh = PreviewShapeMesh(model);
        // Minimum counts of 8 positions and 12 indices (four triangles) reject placeholder meshes;
        // per-vertex normals and UVs must match the position count one to one.
        Require(model.IsFrozen && mesh.IsFrozen &&
                mesh.Positions.Count >= 8 &&
                mesh.Normals.Count == mesh.Positions.Count &&
                mesh.TextureCoordinates.Count == mesh.Positions.Count &&
                mesh.TriangleIndices.Count >= 12 &&
                mesh.TriangleIndices.Count % 3 == 0,
            $"{shape} did not produce one frozen, fully attributed material mesh.");
        // Normals must be unit length within 1e-5, and UVs must lie in 0..1 with a 1e-7 margin, so
        // a mesh that relies on texture tiling (UV 2.0) fails.
        Require(mesh.Positions.All(point => double.IsFinite(point.X) &&
                                            double.IsFinite(point.Y) &&
                                            double.IsFinite(point.Z)) &&
                mesh.Normals.All(normal => double.IsFinite(normal.Length) &&
                                           Math.Abs(normal.Length - 1) < 0.00001) &&
                mesh.TextureCoordinates.All(uv => double.IsFinite(uv.X) &&
                                                  double.IsFinite(uv.Y) &&
                                                  uv.X >= -0.0000001 && uv.X <= 1.0000001 &&
                                                  uv.Y >= -0.0000001 && uv.Y <= 1.0000001),
            $"{shape} contains an invalid position, unit normal, or UV outside the untiled range.");
        // Walks the index buffer three at a time, which the earlier count % 3 check makes safe
        // from reading past the end.
        for (var index = 0; index < mesh.TriangleIndices.Count; index += 3)
        {
            int a = mesh.TriangleIndices[index], b = mesh.TriangleIndices[index + 1],
                c = mesh.TriangleIndices[index + 2];
            Require(a >= 0 && a < mesh.Positions.Count && b >= 0 && b < mesh.Positions.Count &&
                    c >= 0 && c < mesh.Positions.Count,
                $"{shape} contains an out-of-range triangle index.");
            // The geometric normal comes from the winding order (b−a)×(c−a); for a
            // counter-clockwise triangle seen from outside it points outward.
            var normal = Vector3D.CrossProduct(mesh.Positions[b] - mesh.Positions[a],
                mesh.Positions[c] - mesh.Positions[a]);
            var shadingNormal = mesh.Normals[a] + mesh.Normals[b] + mesh.Normals[c];
            // The squared-length floor rejects zero-area triangles, and a positive dot product
            // with the summed vertex normals requires the winding to agree with the shading
            // normals, so a flipped triangle fails.
            Require(normal.LengthSquared > 0.000000000001 &&
                    Vector3D.DotProduct(normal, shadingNormal) > 0.000000000001,
                $"{shape} contains a degenerate or inward-facing triangle.");
        }
        // Axis-aligned extents of the whole mesh, computed as max minus min per axis.
        var dimensions = (
            X: mesh.Positions.Max(point => point.X) - mesh.Positions.Min(point => point.X),
            Y: mesh.Positions.Max(point => point.Y) - mesh.Positions.Min(point => point.Y),
            Z: mesh.Positions.Max(point => point.Z) - mesh.Positions.Min(point => point.Z));
        // The plane must be flat in Y, wider than 1 in X and Z, sit in the band Y > −1.012 and Y <
        // −0.992, and have only ±Y normals; every other shape must span more than 1 on all three
        // axes.
        Require(shape == MaterialPreviewShape.Plane
            ? dimensions.X > 1 && dimensions.Y < 0.0000001 && dimensions.Z > 1 &&
              mesh.Positions.All(point => point.Y > -1.012f && point.Y - -1.012f < 0.02) &&
              mesh.Normals.All(normal => Math.Abs(normal.X) < 0.0000001 &&
                                         Math.Abs(Math.Abs(normal.Y) - 1) < 0.0000001 &&
                                         Math.Abs(normal.Z) < 0.0000001)
            : dimensions.X > 1 && dimensions.Y > 1 && dimensions.Z > 1,
            $"{shape} is not a bounded, full-size showcase specimen.");
        return mesh;
    }

    /// <summary>
    /// Throws InvalidDataException unless the group has exactly one child and that child is a
    /// GeometryModel3D whose geometry is a WPF MeshGeometry3D.
    /// </summary>
    private static MeshGeometry3D PreviewShapeMesh(Model3DGroup model)
    {
        if (model.Children.Count != 1 || model.Children[0] is not GeometryModel3D
                { Geometry: MeshGeometry3D mesh })
            throw new InvalidDataException(
                "A material preview shape did not contain exactly one WPF mesh.");
        return mesh;
    }

    private static System.Windows.Media.Imaging.BitmapSource CaptureLivePreviewScene(
        Controls.AssetLibraryMaterialPreview preview, int width, int height)
    {
        var scene = preview.PreviewScene
            ?? throw new InvalidDataException("The live material scene is missing.");
        // The orbit surface must be a Border whose child is this very viewport instance; a
        // different viewport or surface type is treated as an unattached scene.
        if (preview.OrbitSurface is not System.Windows.Controls.Border surface ||
            !ReferenceEquals(surface.Child, scene.Viewport))
            throw new InvalidDataException("The live material viewport is not attached to its orbit surface.");
        // The viewport is detached from the border only for the capture call; the finally block
        // reattaches it even when capture throws.
        surface.Child = null;
        try
        {
            return Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, width, height);
        }
        finally
        {
            // Reattaching and forcing a layout pass puts the live preview back in its measured,
            // arranged state before control returns.
            surface.Child = scene.Viewport;
            surface.UpdateLayout();
        }
    }

    /// <summary>
    /// Collects shadow and environment evidence and writes it, with the failures, to the report at
    /// reportPath, then throws once with all failures. The report path is included in the message,
    /// and the evidence is returned on success.
    /// </summary>
    private static object ValidateStudioRig(LocalAssetMaterial material, string output)
    {
        // Example: a base color path of "textures/brick.png" gives the prefix "brick-studio-rig"
        // and the report "brick-studio-rig.json" in the output folder.
        var prefix = Path.GetFileNameWithoutExtension(material.Settings.BaseColorPath) + "-studio-rig";
        var reportPath = Path.Combine(output, prefix + ".json");
        var appearance = new Models.MaterialShowcaseSettings();
        var shadowEvidence = new List<object>();
        var environmentEvidence = new List<object>();
        var failures = new List<string>();
        // The scene starts at yaw −32 and pitch 22, the same pose as the first shadow view and the
        // environment views.
        var scene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
            MaterialPreviewGeometry.CreateRoundedCube(), material.Settings.Clone(),
            -32, 22, 960, 720, 1, appearance);
        // The captures of the current view stay held until DisposeLiveCapture releases them.
        var liveCaptures = new List<byte[]>();
        // Every capture goes through this helper so its pixels are recorded in liveCaptures and
        // released together by DisposeLiveCapture.
        byte[] Capture(string label, int width, int height, out string path)
        {
            var pixels = CaptureInfiniteGridVariant(label, width, height, out path, scene, output, prefix);
            liveCaptures.Add(pixels);
            return pixels;
        }
        void DisposeLiveCapture() => liveCaptures.Clear();
        try
        {
            // Four landscape views 90 degrees apart in yaw, plus one portrait view, so the shadow
            // is checked from every side and at a narrow aspect ratio.
            foreach (var (width, height, yaw) in new[]
            {
                (960, 720, -32), (960, 720, 58), (960, 720, 148), (960, 720, 238), (360, 520, -32)
            })
            {
                // The rotation and fit are set before the shadow toggles, so all three captures of
                // a view share the same camera.
                scene.SetMaterialShowcaseRotation(yaw, 22);
                Model3DPbrMaterialPipeline.FitMaterialShowcaseScene(scene, width, height);
                appearance.ShadowEnabled = true;
                Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(scene, appearance);
                var viewLabel = $"{width}x{height}-yaw{yaw}";
                // Capture order matters: shadow, then no shadow, then shadow again. The no-shadow
                // image is the baseline, and the repeat checks that re-enabling the shadow
                // reproduces the first image.
                var shadow = Capture(viewLabel + "-shadow", width, height, out var shadowPath);
                appearance.ShadowEnabled = false;
                Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(scene, appearance);
                var noShadow = Capture(viewLabel + "-no-shadow", width, height,
                    out var noShadowPath);
                appearance.ShadowEnabled = true;
                Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(scene, appearance);
                var repeated = Capture(viewLabel + "-shadow-repeat", width, height,
                    out var repeatPath);

                // The shadow and no-shadow images must share one width and height, because
                // MeasureStudioShadow indexes all three buffers with the same offsets.
                var metrics = MeasureStudioShadow(shadow, noShadow, repeated, width, height);
                shadowEvidence.Add(new
                {
                    Width = width, Height = height, Yaw = yaw,
                    Pitch = 22, Metrics = metrics,
                    ShadowPath = shadowPath, NoShadowPath = noShadowPath,
                    RepeatedShadowPath = repeatPath
                });
                // A view fails when no opaque cube pixels were found, when the shadow covers under
                // 3% of the cube's pixel count, or when it reaches under 20% of the cube's width
                // past either side.
                if (metrics.CubePixels == 0 || metrics.ShadowAreaFraction < 0.03 ||
                    metrics.LateralReachFraction < 0.20)
                {
                    failures.Add($"{viewLabel}: visible shadow area {metrics.ShadowAreaFraction:P1}, lateral reach {metrics.LateralReachFraction:P1}; require 3% and 20%.");
                }
                // Example: 50,000 cube pixels allow 50 near-white pixels; 1,500 cube pixels give
                // 1, so the floor of 2 applies.
                var maximumClippedPixels = Math.Max(2, metrics.CubePixels / 1000);
                if (metrics.ChangedMaterialPixels >= 20 ||
                    metrics.RepeatedChangedComponents >= 20 ||
                    metrics.WhiteClippedPixels > maximumClippedPixels)
                {
                    failures.Add($"{viewLabel}: material changes {metrics.ChangedMaterialPixels}, repeated components {metrics.RepeatedChangedComponents}, white clipping {metrics.WhiteClippedPixels}/{maximumClippedPixels} allowed (0.1%).");
                }
                // Pixel buffers of this view are released before the next view is rendered.
                DisposeLiveCapture();
            }

            // The environment pass goes back to the first landscape pose with the key light at
            // zero and the shadow off, so the material is lit by the HDRI at full intensity.
            scene.SetMaterialShowcaseRotation(-32, 22);
            Model3DPbrMaterialPipeline.FitMaterialShowcaseScene(scene, 960, 720);
            appearance.KeyIntensity = 0;
            appearance.ShadowEnabled = false;
            appearance.EnvironmentIntensity = 1;

            // The "none" preset is excluded here and tested separately after the loop.
            var environments = MaterialShowcaseEnvironment.Presets
                .Where(preset => preset.Id != "none")
                .ToArray();
            if (environments.Length != 6)
                failures.Add($"Expected six HDRI presets; found {environments.Length}.");
            // Ordinal sets detect two presets that share the same radiance or irradiance file
            // content.
            var radianceHashes = new HashSet<string>(StringComparer.Ordinal);
            var irradianceHashes = new HashSet<string>(StringComparer.Ordinal);
            byte[]? previousEnvironmentPixels = null;
            string? previousEnvironmentId = null;
            foreach (var preset in environments)
            {
                appearance.EnvironmentId = preset.Id;
                var normalized = appearance.Normalize();
                var decoded = System.Text.Json.JsonSerializer.Deserialize<Models.MaterialShowcaseSettings>(
                    System.Text.Json.JsonSerializer.Serialize(normalized))!.Normalize();
                if (normalized.EnvironmentId != preset.Id || decoded.EnvironmentId != preset.Id)
                    failures.Add("HDRI " + preset.Id + " was lost during normalization or JSON round trip.");
                // Thumbnail and cube-map paths are resolved per preset id; missing files show up
                // as evidence values rather than exceptions.
                var thumbnail = ReadStudioEnvironmentThumbnail(preset.PreviewPath);
                var environmentDirectory = Path.Combine(AppContext.BaseDirectory,
                    "Assets", "Environments", preset.Id);
                var radianceHash = StudioResourceHash(Path.Combine(environmentDirectory,
                    "radiance.dds"));
                var irradianceHash = StudioResourceHash(Path.Combine(environmentDirectory,
                    "irradiance.dds"));
                // Ambient, fill and rim are blackened after the apply call in each iteration, so
                // the capture that follows holds only environment lighting.
                Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(scene, appearance);
                scene.AmbientLight.Color = System.Windows.Media.Colors.Black;
                scene.FillLight.Color = System.Windows.Media.Colors.Black;
                scene.RimLight.Color = System.Windows.Media.Colors.Black;
                var iblOnly = Capture("ibl-" + preset.Id, 960, 720, out var iblPath);
                // The first preset has no predecessor, so changed stays null; the "is <= 500"
                // pattern below does not match null, which exempts that preset.
                int? changed = previousEnvironmentPixels is null ? null :
                    CountEnvironmentPixelChanges(previousEnvironmentPixels, iblOnly);
                environmentEvidence.Add(new
                {
                    preset.Id, preset.Name, Thumbnail = thumbnail,
                    RadianceSha256 = radianceHash, IrradianceSha256 = irradianceHash,
                    MaterialImagePath = iblPath, PreviousEnvironmentId = previousEnvironmentId,
                    ChangedMaterialPixelsFromPrevious = changed
                });
                if (!thumbnail.Exists || thumbnail.Width != 256 ||
                    thumbnail.Height != 128 || thumbnail.Error is not null)
                    failures.Add($"HDRI {preset.Id} does not have a decodable 256x128 thumbnail ({thumbnail.Error}).");
                // A missing DDS file gives a null hash, and HashSet.Add returns false for a
                // repeat, so both cases land in the same failure.
                if (radianceHash is null || !radianceHashes.Add(radianceHash) ||
                    irradianceHash is null || !irradianceHashes.Add(irradianceHash))
                    failures.Add("HDRI " + preset.Id + " has missing or duplicated radiance/irradiance data.");
                // Example: presets A then B; if B's image-lit capture differs from A's in 400
                // pixels, B is reported as too similar to A.
                if (changed is <= 500)
                {
                    failures.Add($"HDRI {preset.Id} differs from {previousEnvironmentId} in only {changed} material pixels.");
                }
                // Each preset is compared only with the one before it in Presets order, not with
                // all earlier presets.
                previousEnvironmentPixels = iblOnly;
                previousEnvironmentId = preset.Id;
                DisposeLiveCapture();
            }
            appearance.EnvironmentId = "none";
            Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(scene, appearance);
            scene.AmbientLight.Color = System.Windows.Media.Colors.Black;
            scene.FillLight.Color = System.Windows.Media.Colors.Black;
            scene.RimLight.Color = System.Windows.Media.Colors.Black;
            // With no environment and the other lights black, every opaque pixel should be black.
            var noEnvironment = Capture("ibl-none", 960, 720, out var noEnvironmentPath);
            var noEnvironmentMax = 0;
            // Scans four-byte pixels and keeps the highest of the first three bytes where the
            // fourth is at least 250, so only opaque pixels count.
            for (var index = 0; index < noEnvironment.Length; index += 4)
            {
                if (noEnvironment[index + 3] >= 250)
                    noEnvironmentMax = Math.Max(noEnvironmentMax,
                        Math.Max(noEnvironment[index], Math.Max(noEnvironment[index + 1],
                            noEnvironment[index + 2])));
            }
            // Only PBRMaterial instances are inspected; other material types are skipped, and with
            // no PBR meshes at all All returns true.
            var bindingsLocal = scene.Meshes
                .Select(mesh => mesh.Material)
                .OfType<PBRMaterial>()
                .All(pbr => !pbr.RenderEnvironmentMap && !pbr.RenderIrradianceMap &&
                            pbr.IrradianceMap is null);
            // The "none" selection must survive Normalize, a JSON round trip and a second
            // Normalize.
            var decodedNone = System.Text.Json.JsonSerializer.Deserialize<Models.MaterialShowcaseSettings>(
                System.Text.Json.JsonSerializer.Serialize(appearance.Normalize()))!.Normalize();
            environmentEvidence.Add(new
            {
                Preset = "none",
                MaterialImagePath = noEnvironmentPath,
                MaxVisibleChannel = noEnvironmentMax,
                BindingsRemoved = bindingsLocal
            });
            // A maximum channel of 1 is allowed, so only a fully dark image (0 or 1 in every
            // channel) passes.
            if (noEnvironmentMax > 1 || !bindingsLocal ||
                decodedNone.EnvironmentId != "none")
                failures.Add("No HDRI retained illumination, bindings, or lost its persisted selection.");

            // The lighting changes must leave the active map count and the opaque state of every
            // mesh as they were before the rig ran.
            if (scene.ActiveMapCount != ExpectedMapCount(material.Settings) ||
                scene.Meshes.Any(mesh => mesh.IsTransparent))
                failures.Add("Studio lighting changed the validated-map opaque material contract.");

            // The report is written before Require, so a failing run still leaves the JSON
            // evidence on disk.
            DisposeLiveCapture();
            WriteLightingReport(reportPath, material, shadowEvidence, environmentEvidence, failures);
            Require(failures.Count == 0,
                "Studio rig regression: " + string.Join(" ", failures) + " Evidence: " + reportPath);
            return new
            {
                EvidenceReport = reportPath,
                ShadowCases = shadowEvidence,
                Environments = environmentEvidence,
                scene.ActiveMapCount,
                MaterialTransparencyUnchanged = true
            };
        }
        finally
        {
            // The scene is disposed whether the checks pass, Require throws or a capture fails.
            scene.Dispose();
        }
    }

    /// <summary>
    /// All three buffers are four bytes per pixel, row-major, width × height pixels; the no-shadow
    /// image defines where the cube is.
    /// </summary>
    private static StudioShadowMetrics MeasureStudioShadow(byte[] shadow, byte[] noShadow,
        byte[] repeated, int width, int height)
    {
        // Despite its name, this mask marks pixels within 3 pixels of the cube, which are excluded
        // from shadow counting in the second pass.
        var shadowLocation = new bool[width * height];
        var cubePixels = 0;
        var cubeLeft = width;
        var cubeRight = -1;
        var cubeTop = height;
        var cubeBottom = -1;
        var materialMask = 0;
        var shadowCover = 0;
        var repeatedComponentDifference = 0;

        // First pass: for each pixel, compare shadow with repeat on all four bytes, then, for
        // opaque no-shadow pixels only, update the cube bounds and material metrics.
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Byte offset of pixel (x, y): a 960-wide image puts (10, 2) at (2 × 960 + 10) × 4
                // = 7720.
                var offset = (y * width + x) * 4;
                for (var channel = 0; channel < 4; channel++)
                    if (Math.Abs(shadow[offset + channel] - repeated[offset + channel]) > 2)
                        repeatedComponentDifference++;
                // Pixels whose fourth byte is under 250 in the no-shadow image are not cube
                // pixels; the repeat difference was already counted above.
                if (noShadow[offset + 3] < 250) continue;
                cubePixels++;
                cubeLeft = Math.Min(cubeLeft, x); cubeRight = Math.Max(cubeRight, x);
                cubeTop = Math.Min(cubeTop, y); cubeBottom = Math.Max(cubeBottom, y);
                // Counts cube pixels that are near white (250 or more in all three colour bytes)
                // in the shadowed image.
                if (shadow[offset] >= 250 && shadow[offset + 1] >= 250 &&
                    shadow[offset + 2] >= 250)
                    shadowCover++;
                // A cube pixel whose colour shifts by more than 2 in any channel between shadow on
                // and off counts as material changed by the shadow.
                if (Math.Abs(shadow[offset] - noShadow[offset]) > 2 ||
                    Math.Abs(shadow[offset + 1] - noShadow[offset + 1]) > 2 ||
                    Math.Abs(shadow[offset + 2] - noShadow[offset + 2]) > 2)
                    materialMask++;
                // Marks a 7×7 block centred on the cube pixel, clamped at the image edges, so
                // anti-aliased silhouette pixels are not counted as shadow.
                for (var yy = Math.Max(0, y - 3); yy <= Math.Min(height - 1, y + 3); yy++)
                    for (var xx = Math.Max(0, x - 3); xx <= Math.Min(width - 1, x + 3); xx++)
                        shadowLocation[yy * width + xx] = true;
            }

        var shadowPixels = 0;
        var shadowLeft = width;
        var shadowRight = -1;
        var edgeLocated = 0;
        var maximumDifference = 0;
        // Second pass: outside the masked cube, a pixel is shadow when its fourth byte is more
        // than 5 higher with the shadow on than off.
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var pixel = y * width + x;
                if (shadowLocation[pixel]) continue;
                var difference = shadow[pixel * 4 + 3] - noShadow[pixel * 4 + 3];
                if (difference <= 5) continue;
                shadowPixels++;
                maximumDifference = Math.Max(maximumDifference, difference);
                shadowLeft = Math.Min(shadowLeft, x);
                shadowRight = Math.Max(shadowRight, x);
                // Shadow pixels within two pixels of any image border are counted separately.
                if (x <= 1 || x >= width - 2 || y <= 1 || y >= height - 2)
                    edgeLocated++;
            }
        // The floor of 1 keeps the reach ratio finite when no cube pixels were found (right −1,
        // left width).
        var cubeWidth = Math.Max(1, cubeRight - cubeLeft + 1);
        // Example: cube columns 400–599 (width 200) and shadow columns 350–680 give max(50, 81) =
        // 81, a ratio of 0.405.
        var lateralReach = shadowPixels == 0 ? 0
            : Math.Max(0, Math.Max(cubeLeft - shadowLeft, shadowRight - cubeRight));
        return new StudioShadowMetrics(cubePixels,
            new[] { cubeLeft, cubeTop, cubeWidth, Math.Max(0, cubeBottom - cubeTop + 1) },
            shadowPixels, (double)shadowPixels / Math.Max(1, cubePixels),
            lateralReach, (double)lateralReach / cubeWidth,
            edgeLocated, maximumDifference, materialMask,
            repeatedComponentDifference, shadowCover);
    }

    /// <summary>
    /// A missing file returns Exists false; a file that fails to decode returns Exists true with
    /// zero size and the exception message.
    /// </summary>
    private static StudioThumbnailEvidence ReadStudioEnvironmentThumbnail(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new StudioThumbnailEvidence(path, false, 0, 0, "Missing thumbnail");
        try
        {
            using var stream = File.OpenRead(path);
            // OnLoad caching decodes the pixels before the stream is closed at the end of the
            // using scope; only the first frame's size is read.
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            return new StudioThumbnailEvidence(path, true, frame.PixelWidth,
                frame.PixelHeight, null);
        }
        catch (Exception exception)
        {
            return new StudioThumbnailEvidence(path, true, 0, 0, exception.Message);
        }
    }

    /// <summary>
    /// Returns null for a missing file, otherwise the SHA-256 of the whole file as uppercase
    /// hexadecimal, which the caller compares with ordinal string equality.
    /// </summary>
    private static string? StudioResourceHash(string path)
    {
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
