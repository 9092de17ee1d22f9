/*
 * Checks that a material's saved roughness and metallic maps survive loading and GPU upload
 * unchanged, and that they visibly affect the shaded preview. ValidateMaterialRoughness decodes
 * the source TGA maps itself and compares them pixel by pixel with the packed texture the pipeline
 * built. It then renders the same showcase scene with altered textures or reflectance and compares
 * the captures with MeasureRoughnessDifference and MeasureRoughnessHighlights.
 * ValidateMaterialSpecularResponse renders a specular-only scene and compares the centre
 * brightness with a closed-form value passed through ReferenceDisplayValue.
 * ValidateMaterialShading renders one capture per feature toggle and measures each against the
 * first capture.
 */
using System.IO;
using InRef.Services;
using InRef.Models;
using InRef.Models.AssetLibrary;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using HelixToolkit.Wpf.SharpDX;
using System.Windows.Media.Media3D;
using HelixToolkit.Maths;
using HelixToolkit.SharpDX;
using Colors = System.Windows.Media.Colors;
using GeometryModel3D = System.Windows.Media.Media3D.GeometryModel3D;
using MeshGeometry3D = System.Windows.Media.Media3D.MeshGeometry3D;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Inspects saved material maps after the renderer has uploaded and decoded them.
/// </summary>
internal static partial class MaterialStoreSmokeHarness
{
    /// <summary>
    /// Returns an anonymous summary of the roughness checks; any failed Require or missing texture
    /// throws instead. Every PNG written goes into the output folder.
    /// </summary>
    private static object ValidateMaterialRoughness(
        LocalAssetMaterial material,
        string output)
    {
        // The path checks and range remapping below read this clone, so the stored material
        // settings are not touched.
        ModelMaterialSettings settings = material.Settings.Clone();
        Require(Path.GetExtension(settings.RoughnessPath).Equals(".tga", StringComparison.OrdinalIgnoreCase),
            "The starter material did not use its TGA roughness map.");
        // This first pass builds the material outside any scene, only to confirm the packed map
        // keeps the 2048×2048 source size.
        TextureModel texture = Model3DPbrMaterialPipeline.CreateMaterial(settings, false).Material.RoughnessMetallicMap
            ?? throw new InvalidDataException("The board material did not create a packed roughness map.");
        TextureInfo info = texture.Load();
        Require(info.PixelFormat == SharpDX.DXGI.Format.R8G8B8A8_UNorm && info.Width == 2048 && info.Height == 2048,
            "Board/final roughness did not retain its 2K linear UNorm texture.");
        texture.Complete(info, true);
        string texturePath = settings.RoughnessPath;
        // The async decode is waited on synchronously, capped at width 1024, which matches the
        // showcase upload size checked later.
        BitmapSource source = WicDecode.DecodeToWidthAsync(texturePath, 1024, CancellationToken.None)
            .GetAwaiter().GetResult();
        Require(!WicDecode.IsFailurePlaceholder(source) && source.PixelWidth == 1024 && source.PixelHeight == 1024,
            "The TGA roughness map did not decode at the bounded showcase resolution.");
        // Converting to Bgra32 gives each pixel 4 bytes in B, G, R, A order, so offset i is blue
        // and i + 2 is red.
        FormatConvertedBitmap expected = new(source, PixelFormats.Bgra32, null, 0);
        byte[] expectedPixels = new byte[1024 * 1024 * 4];
        expected.CopyPixels(expectedPixels, 1024 * 4, 0);
        // Stays null when the material has no metallic map; the expected blue channel is then 0
        // for every pixel.
        byte[]? metallicPixels = null;
        if (!string.IsNullOrWhiteSpace(settings.MetallicPath))
        {
            Require(Path.GetExtension(settings.MetallicPath).Equals(".tga", StringComparison.OrdinalIgnoreCase),
                "The starter material did not use its TGA metallic map.");
            BitmapSource metallicSource = WicDecode.DecodeToWidthAsync(settings.MetallicPath, 1024, CancellationToken.None)
                .GetAwaiter().GetResult();
            Require(!WicDecode.IsFailurePlaceholder(metallicSource) && metallicSource.PixelWidth == 1024 && metallicSource.PixelHeight == 1024,
                "The TGA metallic map did not decode at the bounded showcase resolution.");
            FormatConvertedBitmap metallicExpectedBitmap = new(metallicSource, PixelFormats.Bgra32, null, 0);
            metallicPixels = new byte[metallicSource.PixelWidth * metallicSource.PixelHeight * 4];
            metallicExpectedBitmap.CopyPixels(metallicPixels, metallicSource.PixelWidth * 4, 0);
        }

        // Declared outside the try so the local Capture function can use them; both are assigned
        // before the first Capture call, which the compiler requires.
        string stem;
        List<string> captures;
        Model3DPbrScene specimenScene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
            MaterialPreviewGeometry.CreateRoundedCube(1), settings, -32, 22, 960, 720);
        try
        {
            // Single throws unless the showcase scene uses exactly one distinct PBR material.
            PBRMaterial specimenMaterial = specimenScene.Meshes.Select(mesh => mesh.Material).OfType<PBRMaterial>().Distinct().Single();
            Require(specimenScene.ActiveMapCount == ExpectedMapCount(settings)
                && specimenMaterial.RenderRoughnessMetallicMap && specimenMaterial.RenderAmbientOcclusionMap
                && specimenMaterial.RoughnessFactor == 1 && specimenMaterial.ReflectanceFactor == .5,
                "The material did not bind all maps with authored roughness and standard PBR reflectance.");
            TextureModel actualTexture = specimenMaterial.RoughnessMetallicMap ?? throw new InvalidDataException("Missing packed roughness map.");
            TextureInfo actualInfo = actualTexture.Load();
            Require(actualInfo.PixelFormat == SharpDX.DXGI.Format.R8G8B8A8_UNorm
                && actualInfo.Width == 1024 && actualInfo.Height == 1024,
                "Roughness was not uploaded at the bounded showcase resolution as a linear UNorm texture.");
            // The uploaded texture is R8G8B8A8, so here i + 1 is green and i + 2 is blue, while
            // the expected arrays are BGRA; both use 4 bytes per pixel at the same size, so one
            // offset indexes both.
            byte[] actualPixels = actualInfo.TextureRaw;
            Require(actualPixels.Length == expectedPixels.Length,
                "Packed roughness dimensions did not match the TGA.");
            // Histogram, sum and sum of squares of the GPU green channel give its minimum,
            // maximum, mean and standard deviation without a second pass.
            int[] histogram = new int[256];
            byte[] gpuChannel = new byte[1024 * 1024];
            long sum = 0;
            double sumSquares = 0;
            for (int i = 0; i < actualPixels.Length; i += 4)
            {
                // Fixed-point luminance: the weights sum to 256, so adding 128 and shifting by 8
                // rounds to nearest; pure white gives (255 × 256 + 128) >> 8 = 255.
                int value = (expectedPixels[i + 2] * 54 + expectedPixels[i + 1] * 183
                    + expectedPixels[i] * 19 + 128) >> 8;
                // The remap runs only when some range differs from 0..1. Example with input .2–.8
                // and output 0–1: a value of 153 is .6, normalises to (.6 − .2) / .6 ≈ .667, and
                // becomes round(255 × .667) = 170; 51 or less clamps to 0.
                if (settings.RoughnessInputMin != .0 || settings.RoughnessInputMax != 1
                    || settings.RoughnessOutputMin != .0 || settings.RoughnessOutputMax != 1)
                {
                    double normalised = Math.Clamp((value / 255.0 - settings.RoughnessInputMin)
                        / (settings.RoughnessInputMax - settings.RoughnessInputMin), .0, 1);
                    value = (int)Math.Round(255 * (settings.RoughnessOutputMin
                        + normalised * (settings.RoughnessOutputMax - settings.RoughnessOutputMin)));
                }
                byte actual = actualPixels[i + 1];
                // Expected metallic uses the same rounded luminance as roughness, but without any
                // range remapping.
                byte expectedMetallic = metallicPixels is null ? (byte)0
                    : (byte)((metallicPixels[i + 2] * 54 + metallicPixels[i + 1] * 183
                    + metallicPixels[i] * 19 + 128) >> 8);
                Require(actual == value,
                    "The saved roughness response did not reach the GPU green channel accurately.");
                Require(actualPixels[i + 2] == expectedMetallic,
                    "The saved metallic response did not reach the GPU blue channel accurately.");
                histogram[actual]++;
                sum += actual;
                sumSquares += (double)actual * actual;
                gpuChannel[i / 4] = actual;
            }
            int pixelCount = gpuChannel.Length;
            double gpuMean = (double)sum / pixelCount;
            // Variance is E[x²] − mean²; Math.Max keeps floating-point rounding from producing a
            // negative value before the square root.
            double gpuStandardDeviation = Math.Sqrt(Math.Max(
                .0, sumSquares / pixelCount - gpuMean * gpuMean));
            // A standard deviation of two levels or less means the map is close to a constant and
            // could not show texture in the render.
            Require(gpuStandardDeviation > 2, "The authored roughness map contains no useful scalar variation.");
            stem = Path.GetFileNameWithoutExtension(settings.BaseColorPath);
            string responsePath = Path.Combine(output, $"{stem}-roughness-gpu-channel.png");
            // Writes the uploaded green channel as an 8-bit greyscale image, one byte per pixel
            // with a 1024-byte stride.
            SaveBitmap(BitmapSource.Create(1024, 1024, 96, 96, PixelFormats.Gray8, null,
                gpuChannel, 1024), responsePath);
            actualTexture.Complete(actualInfo, true);
            // The highest histogram bin with any count is the GPU maximum; the minimum is found
            // the same way in the result.
            int gpuMaximum = Array.FindLastIndex(histogram, value => value > 0);

            captures = new();
            // The authored capture is the baseline that the constant-mean, previous-showcase and
            // diffuse-only captures are compared against.
            byte[] authored = Capture("authored");
            // Only the green bytes (offset 1 of each RGBA pixel) are replaced, so the metallic
            // channel stays as uploaded.
            byte[] constantMean = ((byte[])actualPixels.Clone());
            for (int i = 1; i < constantMean.Length; i += 4)
            {
                constantMean[i] = (byte)Math.Round(gpuMean);
            }
            specimenMaterial.RoughnessMetallicMap = new TextureModel(
                constantMean, SharpDX.DXGI.Format.R8G8B8A8_UNorm, 1024, 1024);
            byte[] flat = Capture("constant-mean");
            RoughnessDifference authoredDifference = MeasureRoughnessDifference(authored, flat);
            // More than 100 opaque pixels must differ by over one level, otherwise the map had no
            // visible effect on the shaded cube.
            Require(authoredDifference.ChangedPixels > 100,
                "The authored roughness map did not visibly affect the actual shaded cube compared with its constant mean.");

            specimenMaterial.RoughnessMetallicMap = actualTexture;
            specimenMaterial.ReflectanceFactor = 0.32f;
            // This texture raises every roughness value below 140 to 140, and together with
            // reflectance .32 it renders the older showcase response.
            byte[] previousSceneResponse = (byte[])actualPixels.Clone();
            for (int i = 1; i < previousSceneResponse.Length; i += 4)
            {
                previousSceneResponse[i] = Math.Max(previousSceneResponse[i], (byte)140);
            }
            specimenMaterial.RoughnessMetallicMap = new TextureModel(
                previousSceneResponse, SharpDX.DXGI.Format.R8G8B8A8_UNorm, 1024, 1024);
            byte[] previousShowcase = Capture("previous-showcase");
            RoughnessDifference reflectanceDifference = MeasureRoughnessDifference(authored, previousShowcase);
            Require(reflectanceDifference.ChangedPixels > 500,
                "Restoring physical dielectric reflectance did not change the preview response.");

            specimenMaterial.RoughnessMetallicMap = actualTexture;
            specimenMaterial.ReflectanceFactor = 0;
            byte[] diffuseOnly = Capture("diffuse-only");
            RoughnessHighlights highlights = MeasureRoughnessHighlights(authored, diffuseOnly);
            // Integer division sets the limit, so 40,000 opaque pixels allow at most 399 clipped
            // ones.
            Require(highlights.ClippedPixels < highlights.OpaquePixels / 100,
                "The restored roughness response clipped more than one percent of the specimen to display white.");
            // Restores the standard reflectance after the diffuse-only capture.
            specimenMaterial.ReflectanceFactor = .5f;

            // The 0.04 and 0.016384 values equal 0.16 times the square of the .5 and .32
            // reflectance factors used above.
            return new
            {
                roughnessMap = settings.RoughnessPath,
                width = 1024,
                height = 1024,
                fullWidth = 2048,
                fullHeight = 2048,
                minimum = Array.FindIndex(histogram, value => value > 0),
                maximum = gpuMaximum,
                mean = gpuMean,
                standardDeviation = gpuStandardDeviation,
                format = actualInfo.PixelFormat.ToString(),
                channel = "G",
                metallicMap = settings.MetallicPath,
                metallicChannel = "B",
                pixelCount,
                dielectricF0 = 0.04,
                previousDielectricF0 = 0.016384,
                uploadDifference = authoredDifference,
                reflectanceDifference,
                highlights,
                gpuChannelPng = responsePath,
                captures,
            };
        }
        finally { specimenScene.Dispose(); }

        // Renders the current state of the specimen scene at 960×720, saves it as
        // <stem>-roughness-<label>.png, records the path in captures, and returns its BGRA bytes
        // for comparison.
        byte[] Capture(string label)
        {
            BitmapSource capture = Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                    specimenScene, 960, 720);
            string captureFile = Path.Combine(output, $"{stem}-roughness-{label}.png");
            SaveBitmap(capture, captureFile);
            captures.Add(captureFile);
            FormatConvertedBitmap converted = new(capture, PixelFormats.Bgra32, null, 0);
            byte[] pixels = new byte[960 * 720 * 4];
            converted.CopyPixels(pixels, 960 * 4, 0);
            return pixels;
        }
    }

    /// <summary>
    /// Compares two same-sized BGRA captures and counts only pixels where both alphas are at least
    /// 250. The result holds the opaque count, the count whose largest channel difference exceeds
    /// 1, the mean difference and the maximum difference.
    /// </summary>
    private static RoughnessDifference MeasureRoughnessDifference(byte[] first, byte[] second)
    {
        int opaque = 0, changed = 0, maximum = 0;
        double total = 0;
        for (int i = 0; i < first.Length; i += 4)
        {
            // Pixels that are partly transparent in either capture are skipped, so silhouette
            // changes do not count as shading changes.
            if (first[i + 3] < 250 || second[i + 3] < 250) continue;
            opaque++;
            int difference = Math.Max(Math.Abs(first[i] - second[i]),
                Math.Max(Math.Abs(first[i + 1] - second[i + 1]), Math.Abs(first[i + 2] - second[i + 2])));
            // A difference of 1 is treated as rendering jitter and is not counted as changed.
            if (difference > 1) changed++;
            maximum = Math.Max(maximum, difference);
            total += difference;
        }
        // Math.Max(1, opaque) avoids dividing by zero, so captures with no opaque pixels report a
        // mean of 0.
        return new RoughnessDifference(opaque, changed, total / Math.Max(1, opaque), maximum);
    }

    /// <summary>
    /// Opacity is judged from the actual capture only; the diffuse capture must have the same
    /// length and is read at the same offsets.
    /// </summary>
    private static RoughnessHighlights MeasureRoughnessHighlights(byte[] actual, byte[] diffuse)
    {
        int opaque = 0, bright = 0, colourless = 0;
        for (int i = 0; i < actual.Length; i += 4)
        {
            if (actual[i + 3] < 250) continue;
            opaque++;
            byte minimum = Math.Min(actual[i], Math.Min(actual[i + 1], actual[i + 2]));
            // A pixel is counted as clipped when all three channels are at least 250, which is
            // effectively display white.
            if (minimum >= 250) bright++;
            // A pixel counts as colourless when it is bright and neutral (minimum at least 180)
            // but was dark (maximum under 100) in the diffuse-only render, so its brightness came
            // from specular light.
            if (Math.Max(diffuse[i], Math.Max(diffuse[i + 1], diffuse[i + 2])) < 100 && minimum >= 180) colourless++;
        }
        return new RoughnessHighlights(opaque, bright, colourless);
    }

    /// <summary>
    /// Each roughness must render within 3 display levels of the reference. Then a quad whose
    /// normals point away from the light must stay dark.
    /// </summary>
    private static object ValidateMaterialSpecularResponse(string output)
    {
        List<object> measurements = new();
        foreach (float roughness in new[] { .35F, .5F, .75F })
        {
            // Invariant culture keeps the file name as specular-response-0.35.png whatever the
            // machine's locale.
            string captureFile = Path.Combine(output, $"specular-response-{roughness.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}.png");
            double actual = RenderIsolatedSpecular(MaterialPreviewGeometry.CreateRoundedCube(1), roughness,
                new Vector3D(0, 0, -1), captureFile);
            // Example for roughness .5: r⁴ = .0625, so the linear value is .04 / (4π × .0625) ≈
            // .0509, and ReferenceDisplayValue turns that into about 60.
            double expected = ReferenceDisplayValue(.04 / (4 * Math.PI * Math.Pow(roughness, 4)));
            if (Math.Abs(actual - expected) > 3)
                throw new InvalidDataException(
                    $"Specular response at roughness {roughness} was {actual:F2}, expected {expected:F2}.");
            measurements.Add(new { roughness, expected, actual, capture = captureFile });
        }

        // All four vertex normals share this tilted direction, which the light direction chosen
        // below puts on the back of the surface.
        Vector3D behindNormal = new Vector3D(-Math.Sqrt(.5), 0, -Math.Sqrt(.5));
        Model3DGroup backFacingSpecimen = new Model3DGroup();
        backFacingSpecimen.Children.Add(new GeometryModel3D
        {
            Geometry = new MeshGeometry3D
            {
                Positions = new Point3DCollection
                {
                    new(-1, -1, 0), new(1, -1, 0), new(1, 1, 0), new(-1, 1, 0)
                },
                Normals = new Vector3DCollection(Enumerable.Repeat(behindNormal, 4)),
                TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
            }
        });
        string backFacingCapture = Path.Combine(output, "specular-back-facing-normal.png");
        double backFacing = RenderIsolatedSpecular(backFacingSpecimen, .5F, new Vector3D(.1, 0, 1), backFacingCapture);
        // The back-facing render must average no more than 1 display level at the centre.
        if (backFacing > 1)
            throw new InvalidDataException("A back-facing normal produced specular light toward the eye.");
        return new { samples = measurements, backFacing, backFacingCapture };
    }

    /// <summary>
    /// Renders the specimen with only a white key light and a black albedo, so the captured pixels
    /// hold specular light alone. It returns the mean grey value of the 3×3 pixels at the centre of
    /// a 256×256 capture.
    /// </summary>
    private static double RenderIsolatedSpecular(Model3DGroup specimen, float roughness,
        Vector3D lightDirection, string path)
    {
        Model3DPbrScene scene = Model3DPbrMaterialPipeline.CreateScene(specimen,
            new ModelMaterialSettings { ForceOpaque = true }, 0, 0, 1,
            true, 0, false, false, null);
        try
        {
            // Ambient, fill and rim lights are set to black so only the key light's specular term
            // reaches the sample.
            scene.AmbientLight.Color = Colors.Black;
            scene.KeyLight.Color = Colors.White;
            scene.KeyLight.Direction = lightDirection;
            scene.FillLight.Color = Colors.Black;
            scene.RimLight.Color = Colors.Black;
            // Every distinct PBR material is forced to black albedo, non-metallic, no clear coat,
            // standard reflectance and the requested roughness.
            foreach (PBRMaterial material in scene.Meshes.Select(mesh => mesh.Material).OfType<PBRMaterial>().Distinct())
            {
                material.AlbedoColor = new Color4(0, 0, 0, 1);
                material.ReflectanceFactor = .5f;
                material.RoughnessFactor = roughness;
                material.MetallicFactor = 0;
                material.ClearCoatStrength = 0;
            }
            BitmapSource capture = Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, 256, 256);
            SaveBitmap(capture, path);
            FormatConvertedBitmap converted = new(capture, PixelFormats.Bgra32, null, 0);
            byte[] pixels = new byte[256 * 256 * 4];
            converted.CopyPixels(pixels, 256 * 4, 0);
            double sum = 0;
            // Indices 127–129 are symmetric on both axes, so the same nine centre pixels are read
            // whichever index is the row.
            for (int x = 127; x <= 129; x++)
                for (int y = 127; y <= 129; y++)
                {
                    int offset = (x * 256 + y) * 4;
                    // Every sampled pixel must be opaque, otherwise the brightness would include
                    // background instead of the specimen face.
                    if (pixels[offset + 3] < 250)
                        throw new InvalidDataException("The specular reference face did not cover the sample.");
                    sum += (pixels[offset] + pixels[offset + 1] + pixels[offset + 2]) / 3.0;
                }
            return sum / 9;
        }
        finally { scene.Dispose(); }
    }

    /// <summary>
    /// Maps a linear value to a 0–255 display value. The tone-mapped value is clamped to 0..1
    /// before encoding.
    /// </summary>
    private static double ReferenceDisplayValue(double linear)
    {
        // ACES-style filmic tone mapping followed by sRGB encoding.
        double toneMapped = Math.Clamp((linear * (2.51 * linear + .03))
            / (linear * (2.43 * linear + .59) + .14), 0, 1);
        // The sRGB curve is linear (× 12.92) below .0031308 and a 1/2.4 power above it. Example:
        // tone-mapped .0456 gives 1.055 × .276 − .055 ≈ .236, or about 60 after scaling by 255.
        return (toneMapped <= .0031308 ? toneMapped * 12.92 : 1.055 * Math.Pow(toneMapped, 1 / 2.4) - .055) * 255;
    }

    /// <summary>
    /// Renders the specimen once per shading variant and returns one measurement object per
    /// variant, in array order.
    /// </summary>
    private static object[] ValidateMaterialShading(Model3DGroup specimen, LocalAssetMaterial material, string output)
    {
        // "full" must come first, because the first capture becomes the baseline that every later
        // variant is compared with.
        ShadingVariant[] variants =
        {
            new("full", true, true, true, true, true, true, true), new("normal-off", false, true, true, true, true, true, true),
            new("pom-off", true, false, true, true, true, true, true),
            new("zero-reflectance", true, true, false, true, true, true, true),
            new("clearcoat-off", true, true, true, true, true, true, false),
            new("fully-rough", true, true, true, false, true, true, true), new("rim-off", true, true, true, true, false, true, true),
            new("ao-off", true, true, true, true, true, false, true), new("normal-pom-off", false, false, true, true, true, true, true),
            new("flat-rough-zero-reflectance", false, false, false, false, true, true, true)
        };
        // Stays null until the first variant is captured, so that variant reports zero difference
        // from full.
        List<object> measurements = new();
        byte[]? full = null;
        foreach (ShadingVariant variant in variants)
        {
            // Each variant starts from a fresh clone, so a map removed for one variant does not
            // carry into the next.
            ModelMaterialSettings settings = material.Settings.Clone();
            if (!variant.Normal) settings.NormalPath = string.Empty;
            if (!variant.Parallax) settings.ParallaxOcclusionEnabled = false;
            if (!variant.Occlusion) settings.AmbientOcclusionPath = string.Empty;
            using Model3DPbrScene scene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
                specimen, settings, -36, 24, 960, 720);
            PBRMaterial[] materials = scene.Meshes.Select(mesh => mesh.Material).OfType<PBRMaterial>().Distinct().ToArray();
            foreach (PBRMaterial pbr in materials)
            {
                if (!variant.Reflectance) pbr.ReflectanceFactor = 0;
                if (!variant.Clearcoat) pbr.ClearCoatStrength = 0;
                // Turning roughness off disables the packed map and forces fully rough,
                // non-metallic factors.
                if (!variant.Roughness)
                {
                    pbr.RenderRoughnessMetallicMap = false;
                    pbr.RoughnessFactor = 1;
                    pbr.MetallicFactor = 0;
                }
            }
            if (!variant.Rim) scene.RimLight.Color = Colors.Black;
            BitmapSource capture = Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, 960, 720);
            string stem = Path.GetFileNameWithoutExtension(material.Settings.BaseColorPath);
            string captureFile = Path.Combine(output, $"{stem}-shading-{variant.Name}.png");
            SaveBitmap(capture, captureFile);
            FormatConvertedBitmap converted = new(capture, PixelFormats.Bgra32, null, 0);
            byte[] pixels = new byte[960 * 720 * 4];
            converted.CopyPixels(pixels, 960 * 4, 0);
            int opaque = 0, rimPixels = 0, changed = 0, brightest = 0;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                // This pass uses an alpha threshold of 240, looser than the 250 used by the
                // roughness measurements.
                if (pixels[i + 3] < 240) continue;
                opaque++;
                byte minimum = Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2]));
                byte maximum = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2]));
                brightest = Math.Max(brightest, maximum);
                // Bright pixels with channels within 24 levels of each other are counted as
                // near-white rim light.
                if (minimum >= 180 && maximum - minimum <= 24) rimPixels++;
                // A pixel counts as changed when any channel differs from the baseline by more
                // than 4 levels.
                if (full is not null && (Math.Abs(pixels[i] - full[i]) > 4
                    || Math.Abs(pixels[i + 1] - full[i + 1]) > 4
                    || Math.Abs(pixels[i + 2] - full[i + 2]) > 4)) changed++;
            }
            if (full is null) full = pixels;
            // The reported factors come from the first distinct material, so the scene must
            // contain at least one PBR material.
            PBRMaterial measured = materials[0];
            measurements.Add(new
            {
                variant = variant.Name,
                opaque,
                rimPixels,
                brightest,
                differenceFromFull = changed,
                capture = captureFile,
                measured.ClearCoatStrength,
                measured.ClearCoatRoughness,
                measured.ReflectanceFactor,
                measured.RoughnessFactor,
                measured.MetallicFactor,
                measured.RenderNormalMap,
                measured.RenderAmbientOcclusionMap,
                measured.RenderRoughnessMetallicMap,
                normalBound = variant.Normal,
                displacementEnabled = measured.DisplacementMapScaleMask.W > .5f,
                displacementScale = measured.DisplacementMapScaleMask.X
            });
        }
        return measurements.ToArray();
    }
}
