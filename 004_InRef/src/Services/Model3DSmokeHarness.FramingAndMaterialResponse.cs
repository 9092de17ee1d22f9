/*
 * Two smoke checks run here, each throwing InvalidDataException on failure and leaving its
 * evidence in the output directory. Framing parity builds two fixed-seed sphere meshes nested
 * under three layers of scale, rotate and translate transforms. It compares
 * Model3DFraming.MaximumZoom against a per-vertex brute-force camera distance across every pairing
 * of 56 views and 7 viewport sizes, then writes a JSON report with error maxima and timings. The
 * PBR check renders solid-colour textures through Model3DPbrMaterialPipeline on a front-facing
 * quad and on the supplied sphere. It reads back centre-pixel or median luminance and rejects
 * results outside fixed energy bounds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using InRef.Models;

namespace InRef.Services;

// ── Framing regression ------------------------------------------------
// Model3DFraming's exact dual-angle solve is mathematics, not interface
// state. Generate many mesh shapes, views, and viewport dimensions
// deterministically and prove it against the physical perspective ray
// budget. The brute-force reference intentionally covers nested
// nonuniformly scaled, rotated, and translated groups so author-space
// bounds never leak back into the math.
public static partial class Model3DSmokeHarness
{
    /// <summary>
    /// Runs 2 fixtures × 56 views × 7 sizes = 784 cases and fails on the first case whose zoom or
    /// required camera distance differs from the brute-force answer by 1e-10 or more.
    /// </summary>
    private static GeometryFramingParityProbe ValidateGeometryFramingParity(
        string outputDirectory)
    {
        // A fixed seed keeps the 50 random views identical on every run, so a failure message can
        // be reproduced.
        var random = new System.Random(710328);
        // Sizes run from square to aspect ratios near 170:1 (2048×12), which pushes the
        // brute-force half-tangents toward their 1e-6 floor.
        var sizes = new[]
        {
            new Size(480, 480), new Size(1920, 1080), new Size(1080, 1920),
            new Size(1200, 80), new Size(80, 1200), new Size(2048, 12), new Size(12, 2048),
        };
        // These views include pitches past ±89 and yaws past one full turn, so both paths must
        // clamp pitch and wrap yaw the same way.
        var views = new List<(double Yaw, double Pitch)>
        {
            (0, 0), (90, 0), (180, 89), (-90, -89), (360, 120), (-720, -120),
        };
        for (var index = 0; index < 50; index++)
        {
            // Random yaw falls in [-1440, 1440) degrees and pitch in [-120, 120).
            views.Add((random.NextDouble() * 2880 - 1440, random.NextDouble() * 240 - 120));
        }

        var cases = 0;
        long caseVertices = 0;
        double maximumError = 0, maximumClippedDistanceError = 0;
        long exactTicks = 0, bruteTicks = 0;

        foreach (var irregular in new[] { false, true })
        {
            var (model, points) = CreateFramingParityFixture(irregular);
            caseVertices += points.Count;

            // A second call exercises the immutable silhouette cache through
            // the same public entry point as generation and transforms.
            Model3DFraming.Prepare(model);
            Model3DFraming.MaximumZoom(model, 21, 18, 480, 480);

            // The result is discarded; this only runs the brute path once before any of its time
            // is counted.
            _ = BruteForceFramingZoom(
                points, 21, 18, new Size(480, 480), out _);
            foreach (var view in views)
            {
                foreach (var size in sizes)
                {
                    var exactStart = Stopwatch.GetTimestamp();
                    var exact = Model3DFraming.MaximumZoom(
                        model, view.Yaw, view.Pitch, size.Width, size.Height);
                    exactTicks += Stopwatch.GetTimestamp() - exactStart;
                    var bruteStart = Stopwatch.GetTimestamp();
                    var brute = BruteForceFramingZoom(
                        points, view.Yaw, view.Pitch, size, out var clippedDistance);
                    bruteTicks += Stopwatch.GetTimestamp() - bruteStart;
                    var error = Math.Abs(exact - brute);
                    maximumError = Math.Max(maximumError, error);
                    // The sign matters: a positive value means the exact zoom puts the camera
                    // nearer than some vertex needs, so only that direction fails. A clamped zoom
                    // leaves the camera farther away and yields a negative value.
                    var clippedDistanceError = clippedDistance
                        - Model3DFraming.CameraDistance(exact);
                    maximumClippedDistanceError = Math.Max(
                        maximumClippedDistanceError, clippedDistanceError);
                    if (!double.IsFinite(exact) || error >= 1e-10 ||
                        clippedDistanceError >= 1e-10)
                    {
                        throw new InvalidDataException(
                            $"Dense geometry framing diverged at {view.Yaw:F3}/{view.Pitch:F3}, " +
                            $"{size.Width}x{size.Height}: expected={brute:R}, actual={exact:R}, " +
                            $"error={error:R}, clippedDistance={clippedDistanceError:R}.");
                    }
                    cases++;
                }
            }
        }

        // Each fixture contributes 2 branches × 65 × 128 = 16,640 world points, so the total is
        // 33,280, well within int.
        var probe = new GeometryFramingParityProbe(cases, (int)caseVertices, maximumError);
        Directory.CreateDirectory(outputDirectory);
        File.WriteAllText(Path.Combine(outputDirectory, "model-smoke-framing-parity.json"),
            System.Text.Json.JsonSerializer.Serialize(new
            {
                passed = true,
                cases = probe.Cases,
                uniqueVertices = probe.Vertices,
                maximumError = probe.MaximumError,
                maximumClippedDistanceError = maximumClippedDistanceError,
                exactMilliseconds = exactTicks * 1000.0 / Stopwatch.Frequency,
                bruteForceMilliseconds = bruteTicks * 1000.0 / Stopwatch.Frequency,
                note = "Dense curved and irregular meshes in nested nonuniformly scaled, rotated, translated groups"
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return probe;
    }

    /// <summary>
    /// Returns the frozen model and, in parallel, every mesh position already carried into world
    /// space. Model, then child, then root transforms are applied in that order, matching how
    /// nested Model3D transforms compose.
    /// </summary>
    private static (Model3D Model, List<Point3D> Points) CreateFramingParityFixture(bool irregular)
    {
        var root = new Model3DGroup
        {
            Transform = FramingFixtureTransform(
                0.92, 0.88, 0.91, new Vector3D(1, 3, 2), 17, 0.04, -0.02, 0.03),
        };
        var points = new List<Point3D>();
        // Different seeds give the smooth and irregular fixtures independent random streams. The
        // smooth one never draws from its stream.
        var random = new System.Random(irregular ? 92341 : 82732);
        for (var branch = 0; branch < 2; branch++)
        {
            var child = new Model3DGroup
            {
                Transform = FramingFixtureTransform(
                    0.76, 1.04, 0.86, new Vector3D(3, 1, 2), branch * 39 - 14,
                    branch * 0.09 - 0.045, 0.035, -0.05),
            };
            var mesh = new MeshGeometry3D();
            var model = new GeometryModel3D
            {
                Geometry = mesh,
                Transform = FramingFixtureTransform(
                    0.85, 0.77, 0.92, new Vector3D(2, 3, 1), branch * 19 + 8,
                    -0.02, branch * 0.04 - 0.02, 0.025),
            };
            // 65 latitude rings (both poles included) × 128 longitudes give 8,320 positions per
            // branch, and each pole position is repeated 128 times.
            for (var latitude = 0; latitude <= 64; latitude++)
            {
                for (var longitude = 0; longitude < 128; longitude++)
                {
                    var theta = latitude * Math.PI / 64.0;
                    var phi = longitude * Math.PI * 2 / 128.0;
                    // The irregular radius lies in [0.5, 1.0), so the silhouette is no longer a
                    // transformed sphere.
                    var radius = irregular ? 0.50 + random.NextDouble() * 0.50 : 1.0;
                    // Y is the polar axis: theta 0 gives (0, r, 0) and theta π gives (0, -r, 0).
                    var local = new Point3D(
                        radius * Math.Sin(theta) * Math.Cos(phi),
                        radius * Math.Cos(theta),
                        radius * Math.Sin(theta) * Math.Sin(phi));
                    mesh.Positions.Add(local);
                    points.Add(
                        root.Transform.Transform(
                            child.Transform.Transform(model.Transform.Transform(local))));
                }
            }
            child.Children.Add(model);
            root.Children.Add(child);
        }
        // The group is frozen before Model3DFraming sees it, so it and its transforms can no
        // longer change after the world points were derived.
        root.Freeze();
        return (root, points);
    }

    /// <summary>
    /// Transform3DGroup applies its children in order, so each point is scaled, then rotated by
    /// angle degrees about axis, then translated.
    /// </summary>
    private static Transform3D FramingFixtureTransform(
        double x, double y, double z, Vector3D axis, double angle,
        double offsetX, double offsetY, double offsetZ)
    {
        var group = new Transform3DGroup();
        group.Children.Add(new ScaleTransform3D(x, y, z));
        group.Children.Add(new RotateTransform3D(
            new AxisAngleRotation3D(axis, angle)));
        group.Children.Add(new TranslateTransform3D(offsetX, offsetY, offsetZ));
        return group;
    }

    /// <summary>
    /// For each world point, this finds how far back the camera must sit to keep it inside a
    /// margin-shrunk perspective frustum. The farthest requirement is returned through
    /// requiredDistance and also converted to a zoom.
    /// </summary>
    private static double BruteForceFramingZoom(
        IReadOnlyList<Point3D> points, double yaw, double pitch, Size size,
        out double requiredDistance)
    {
        // This is the tangent of 21°, used as the full half-extent before the aspect ratio splits
        // it.
        var half = Math.Tan(21 * Math.PI / 180);
        // This is the aspect ratio: 1920×1080 gives 1.778.
        var width = size.Width / size.Height;
        // The longer axis keeps the full tangent and the shorter is divided by the aspect, both
        // scaled by 0.9 for a 10% margin. For 1920×1080, halfX ≈ 0.3839 × 0.9 ≈ 0.3455 and halfY ≈
        // 0.3455 / 1.778 ≈ 0.1943.
        var halfX = Math.Max(1e-6, half * Math.Min(1, width) * 0.9);
        var halfY = Math.Max(1e-6, half * Math.Min(1, 1 / width) * 0.9);
        var pitchTransform = new RotateTransform3D(new AxisAngleRotation3D(
            new Vector3D(1, 0, 0), Math.Clamp(pitch, -89, 89)));
        var yawTransform = new RotateTransform3D(new AxisAngleRotation3D(
            new Vector3D(0, 1, 0), yaw));
        // Starting at 0.01 gives the distance a floor even when every point sits behind the view
        // origin.
        requiredDistance = 0.01;
        foreach (var point in points)
        {
            var ray = yawTransform.Transform(pitchTransform.Transform(point));
            // A point at depth z with lateral offset x stays in view while |x| ≤ halfX·(d − z), so
            // the camera needs d ≥ z + |x|/halfX. The same holds for y, and the larger of the two
            // requirements wins.
            requiredDistance = Math.Max(requiredDistance,
                ray.Z + Math.Max(Math.Abs(ray.X) / halfX, Math.Abs(ray.Y) / halfY));
        }
        // CameraDistance = 3 / zoom, clamped at both product limits.
        return Math.Clamp(3 / Math.Max(.01, requiredDistance), .001, 3);
    }

    /// <summary>
    /// Writes probe textures and five captures, then measures them. When enforceEnergyBounds is
    /// false the measurements are still returned, but nothing is rejected.
    /// </summary>
    private static PbrMaterialResponseProbe ValidatePbrMaterialResponse(
        Model3DGroup sphere,
        string outputDirectory,
        bool enforceEnergyBounds = true)
    {
        ArgumentNullException.ThrowIfNull(sphere);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        Directory.CreateDirectory(outputDirectory);

        // Each probe texture is an 8×8 solid colour. Grey 128 serves as base colour, 235 as high
        // roughness, 32 as low roughness, and 62/52/44 as the dark albedo.
        var gray8 = Path.Combine(outputDirectory, "model-smoke-pbr-mid-grey.png");
        var black = Path.Combine(outputDirectory, "model-smoke-pbr-black.png");
        var dark = Path.Combine(outputDirectory, "model-smoke-pbr-dark-rock-albedo.png");
        var rough = Path.Combine(outputDirectory, "model-smoke-pbr-roughness.png");
        var lowRough = Path.Combine(outputDirectory, "model-smoke-pbr-low-roughness.png");
        WriteSolidPbrProbeTexture(gray8, Color.FromRgb(128, 128, 128));
        WriteSolidPbrProbeTexture(black, Colors.Black);
        WriteSolidPbrProbeTexture(dark, Color.FromRgb(62, 52, 44));
        WriteSolidPbrProbeTexture(rough, Color.FromRgb(235, 235, 235));
        WriteSolidPbrProbeTexture(lowRough, Color.FromRgb(32, 32, 32));

        // The quad faces +Z and the key light direction below is (0, 0, -1), so the key light
        // strikes it head-on.
        var unit = CreateFrontFacingPbrProbeModel();
        var unitDiffuse = Path.Combine(outputDirectory, "model-smoke-pbr-unit-diffuse.png");
        using (var scene = Model3DPbrMaterialPipeline.CreateScene(unit, new ModelMaterialSettings
               {
                   BaseColorPath = gray8,
                   RoughnessPath = rough,
               }, 0, 0, 1, false))
        {
            // All lights except the key are blackened, so the centre pixel measures only the key
            // light's response to grey albedo at high roughness.
            scene.AmbientLight.Color = Colors.Black;
            scene.FillLight.Color = Colors.Black;
            scene.RimLight.Color = Colors.Black;
            scene.KeyLight.Color = Colors.White;
            scene.KeyLight.Direction = new Vector3D(0, 0, -1);
            SavePng(Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                scene, UvCheckerTileWidth, 240), unitDiffuse);
        }
        // This scene matches the previous one except for the low-roughness map, so the luminance
        // difference isolates the roughness response.
        var unitLow = Path.Combine(outputDirectory, "model-smoke-pbr-unit-low-roughness.png");
        using (var scene = Model3DPbrMaterialPipeline.CreateScene(unit, new ModelMaterialSettings
               {
                   BaseColorPath = gray8,
                   RoughnessPath = lowRough,
               }, 0, 0, 1, false))
        {
            scene.AmbientLight.Color = Colors.Black;
            scene.FillLight.Color = Colors.Black;
            scene.RimLight.Color = Colors.Black;
            scene.KeyLight.Color = Colors.White;
            scene.KeyLight.Direction = new Vector3D(0, 0, -1);
            SavePng(Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                scene, UvCheckerTileWidth, 240), unitLow);
        }
        var unitBlackAmbient = Path.Combine(outputDirectory, "model-smoke-pbr-unit-ambient-black.png");
        using (var scene = Model3DPbrMaterialPipeline.CreateScene(unit, new ModelMaterialSettings
               {
                   BaseColorPath = black,
                   RoughnessPath = rough,
               }, 0, 0, 1, true))
        {
            // Key, fill and rim are blackened and ambient keeps its scene default. With black
            // albedo, any brightness here comes from light added despite zero albedo.
            scene.KeyLight.Color = Colors.Black;
            scene.FillLight.Color = Colors.Black;
            scene.RimLight.Color = Colors.Black;
            SavePng(Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                scene, UvCheckerTileWidth, 240), unitBlackAmbient);
        }

        // The supplied sphere with dark albedo is rendered under three-point lighting and captured
        // at 1.5 tile widths by one tile width.
        var darkRock = Path.Combine(outputDirectory, "model-smoke-pbr-dark-rock.png");
        using (var scene = Model3DPbrMaterialPipeline.CreateScene(sphere, new ModelMaterialSettings
               {
                   BaseColorPath = dark,
                   RoughnessPath = rough,
               }, 28, -18, 1, threePointLighting: true))
        {
            SavePng(Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                scene, UvCheckerTileWidth * 3 / 2, UvCheckerTileWidth), darkRock);
        }
        // A material-free clone with default settings measures the pipeline's neutral fallback
        // under the same lighting.
        var neutral = Path.Combine(outputDirectory, "model-smoke-pbr-neutral.png");
        using (var scene = Model3DPbrMaterialPipeline.CreateScene(
                   CreateMaterialFreeProbeModel(sphere), new ModelMaterialSettings(),
                   28, -18, 1, threePointLighting: true))
        {
            SavePng(Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                scene, UvCheckerTileWidth * 3 / 2, UvCheckerTileWidth), neutral);
        }

        var diffuse = ReadCenterLuminance(unitDiffuse);
        var lowRoughness = ReadCenterLuminance(unitLow);
        var blackAmbient = ReadCenterLuminance(unitBlackAmbient);
        var stone = MeasureOpaqueLuminance(darkRock);
        var grey = MeasureOpaqueLuminance(neutral);
        if (enforceEnergyBounds)
        {
            // Diffuse must lie in 42–105. Low roughness must reach 220 and beat diffuse by at
            // least 110. Black-ambient must stay at or under 48. For the rock, the median must be
            // at most 105 and there must be at most 180 near-white pixels, and the median channels
            // must keep red ≥ green + 2 and green ≥ blue + 1, the ordering of its 62/52/44 albedo.
            // The neutral median must lie in 60–180, with at most 180 highlights.
            var energyRejected =
                diffuse < 42 || diffuse > 105 ||
                lowRoughness < 220 ||
                lowRoughness - diffuse < 110 ||
                blackAmbient > 48 ||
                stone.Median > 105 || stone.Highlights > 180 ||
                stone.R < stone.G + 2 || stone.G < stone.B + 1 ||
                (grey.Median < 60 || grey.Median > 180) || grey.Highlights > 180;
            if (energyRejected)
            {
                throw new InvalidDataException(
                    "The PBR response lifted dark albedo or clipped a high-roughness material " +
                    $"(diffuse={diffuse}, lowRoughness={lowRoughness}, blackAmbient={blackAmbient}, " +
                    $"rockMedian={stone.Median}, " +
                    $"rockRgb={stone.R}/{stone.G}/{stone.B}, " +
                    $"rockHighlights={stone.Highlights}, neutralMedian={grey.Median}).");
            }
        }
        return new PbrMaterialResponseProbe(
            diffuse, lowRoughness, blackAmbient,
            stone.Median, stone.Highlights,
            stone.R, stone.G, stone.B,
            grey.Median);
    }

    /// <summary>
    /// Clone gives an unfrozen copy, so materials can be cleared even if the source is frozen.
    /// </summary>
    private static Model3DGroup CreateMaterialFreeProbeModel(Model3DGroup source)
    {
        // Both front and back materials are cleared on each GeometryModel3D, and Model3DGroup
        // children are recursed into. Any other Model3D kind is left unchanged.
        static void ClearMaterials(Model3D model)
        {
            if (model is GeometryModel3D geometry)
            {
                geometry.Material = null;
                geometry.BackMaterial = null;
                return;
            }
            if (model is Model3DGroup group)
            {
                foreach (var child in group.Children)
                {
                    ClearMaterials(child);
                }
            }
        }

        var clone = source.Clone();
        ClearMaterials(clone);
        return clone;
    }

    /// <summary>
    /// Builds a 2×2 quad at z = 0 with no material of its own. Both triangles wind
    /// counter-clockwise seen from +Z, matching the +Z normals. V runs top-down, so the corner at
    /// (-1, 1) takes UV (0, 0).
    /// </summary>
    private static Model3DGroup CreateFrontFacingPbrProbeModel()
    {
        var normal = new Vector3D(0, 0, 1);
        var mesh = new MeshGeometry3D
        {
            Positions = new Point3DCollection
            {
                new(-1, -1, 0), new(1, -1, 0), new(1, 1, 0), new(-1, 1, 0),
            },
            TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 },
            Normals = new Vector3DCollection { normal, normal, normal, normal },
            TextureCoordinates = new PointCollection
            {
                new(0, 1), new(1, 1), new(1, 0), new(0, 0),
            },
        };
        return new Model3DGroup
        {
            Children = { new GeometryModel3D { Geometry = mesh } },
        };
    }

    /// <summary>
    /// Bgra32 stores bytes as blue, green, red, alpha, so each pixel is written in that order.
    /// Alpha is fully opaque, and the stride is 8 pixels × 4 bytes.
    /// </summary>
    private static void WriteSolidPbrProbeTexture(string path, Color color)
    {
        var pixels = new byte[8 * 8 * 4];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = color.B;
            pixels[i + 1] = color.G;
            pixels[i + 2] = color.R;
            pixels[i + 3] = 255;
        }
        var bitmap = BitmapSource.Create(
            8, 8, 96, 96, PixelFormats.Bgra32, null, pixels, 8 * 4);
        bitmap.Freeze();
        SavePng(bitmap, path);
    }

    /// <summary>
    /// Returns the luminance of the single centre pixel and fails if that pixel is not nearly
    /// opaque, since that means the quad did not cover it.
    /// </summary>
    private static int ReadCenterLuminance(string path)
    {
        var bitmap = LoadBgraBitmap(path);
        var stride = bitmap.PixelWidth * 4;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);
        // For width W and height H the byte offset is ((H/2)·W + W/2)·4. For a 480×240 image that
        // is (120·480 + 240)·4 = 231,360.
        var offset = ((bitmap.PixelHeight / 2) * bitmap.PixelWidth +
                      (bitmap.PixelWidth / 2)) * 4;
        if (pixels[offset + 3] < 240)
        {
            throw new InvalidDataException(
                "The PBR unit-response capture did not cover its centre pixel.");
        }
        // Bytes sit in B, G, R order, so red is offset + 2 and blue is offset.
        return PixelLuminance(pixels[offset + 2], pixels[offset + 1], pixels[offset]);
    }

    /// <summary>
    /// Only pixels with alpha of at least 240 are considered. The method returns median luminance,
    /// the count of pixels at 235 or above, and the median of each colour channel.
    /// </summary>
    private static (int Median, int Highlights, int R, int G, int B) MeasureOpaqueLuminance(
        string path)
    {
        var bitmap = LoadBgraBitmap(path);
        var stride = bitmap.PixelWidth * 4;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);
        var luminances = new List<int>();
        var rs = new List<int>();
        var gs = new List<int>();
        var bs = new List<int>();
        var highlights = 0;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            if (pixels[i + 3] < 240)
            {
                continue;
            }
            var value = PixelLuminance(pixels[i + 2], pixels[i + 1], pixels[i]);
            luminances.Add(value);
            bs.Add(pixels[i]);
            gs.Add(pixels[i + 1]);
            rs.Add(pixels[i + 2]);
            if (value >= 235)
            {
                highlights++;
            }
        }
        // Fewer than 1,000 opaque pixels means too little of the model reached the capture for a
        // median to mean anything. The same rule applies to the neutral capture.
        if (luminances.Count < 1000)
        {
            throw new InvalidDataException(
                "The dark-rock PBR response capture contained too little opaque geometry.");
        }
        // Each list is sorted on its own, so the returned R, G and B are per-channel medians, not
        // the colour of any one pixel.
        luminances.Sort();
        rs.Sort();
        gs.Sort();
        bs.Sort();
        // For an even count this picks the upper of the two middle values.
        var middle = luminances.Count / 2;
        return (luminances[middle], highlights, rs[middle], gs[middle], bs[middle]);
    }

    /// <summary>
    /// The file is opened with FileShare.ReadWrite, and OnLoad decodes fully before the stream is
    /// disposed. Converting to Bgra32 keeps the fixed 4-byte offsets valid whatever pixel format
    /// the PNG was saved in.
    /// </summary>
    private static BitmapSource LoadBgraBitmap(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var decoded = BitmapDecoder.Create(
            stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames.FirstOrDefault()
                ?? throw new InvalidDataException("The PBR material-response capture did not contain a bitmap frame.");
        var converted = new FormatConvertedBitmap(decoded, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        return converted;
    }

    /// <summary>
    /// The weights 54/183/19 sum to 256 and approximate the Rec. 709 luma coefficients. Adding 128
    /// before the shift rounds to nearest, so grey 128 maps to 128 and white 255 maps to (65280 +
    /// 128) &gt;&gt; 8 = 255.
    /// </summary>
    private static int PixelLuminance(byte red, byte green, byte blue) =>

        (54 * red + 183 * green + 19 * blue + 128) >> 8;
}
