/*
 * Runs smoke checks on the material showcase by rendering specimens through
 * Model3DPbrMaterialPipeline, saving each capture as a PNG in the output folder and reading it
 * back as BGRA bytes for pixel measurements. Framing checks measure the opaque silhouette at four
 * pane sizes and camera angles. Render checks map counts, authored UVs, opacity and the tangent
 * basis before capturing. The environment check mutates one MaterialShowcaseSettings object
 * through a fixed sequence of shadow, key, HDRI, rotation and intensity states, and each step
 * compares its capture against a buffer from an earlier step, so reordering the steps changes what
 * is being compared.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf.SharpDX;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    /// <summary>
    /// Validates the showcase framing at several pane sizes: the opaque
    /// silhouette must fill enough of the frame without touching its edges.
    /// </summary>
    private static object[] ValidateFraming(
        Model3DGroup specimen,
        LocalAssetMaterial material,
        string output)
    {
        (int Width, int Height, double Yaw, double Pitch)[] cases =
        [
            (640, 480, -32d, 22d),
            (320, 480, 90d, 70d),
            (720, 360, 225d, -25d),
            (360, 720, 315d, -65d)
        ];

        // Holds one anonymous measurement record per camera case; the records are returned as an
        // array for the harness report.
        var captures = new List<object>();
        foreach (var camera in cases)
        {
            // The scene is disposed at the end of each iteration. The settings are cloned so the
            // showcase cannot alter the caller's material, and the floor shadow is disabled so it
            // stays out of the captured alpha.
            using var scene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
                specimen,
                material.Settings.Clone(),
                camera.Yaw,
                camera.Pitch,
                camera.Width,
                camera.Height,
                1,
                new MaterialShowcaseSettings { ShadowEnabled = false });

            Require(scene.ActiveMapCount == ExpectedMapCount(material.Settings),
                "Showcase framing lost a material map.");
            // ValidateUprightOrbit leaves the model at yaw 270 and pitch 22, so the next line
            // restores this case's angles before capturing.
            ValidateUprightOrbit(scene);
            scene.SetMaterialShowcaseRotation(camera.Yaw, camera.Pitch);
            var source = Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                scene, camera.Width, camera.Height);
            var path = Path.Combine(output, $"material-framing-{camera.Width}x{camera.Height}.png");
            SaveBitmap(source, path);

            // Converting to Bgra32 fixes the layout at four bytes per pixel, with alpha at offset
            // 3 and a stride of width * 4; a 640x480 capture fills 1,228,800 bytes.
            var bitmap = new FormatConvertedBitmap(
                source, PixelFormats.Bgra32, null, 0);
            var pixels = new byte[camera.Width * camera.Height * 4];
            bitmap.CopyPixels(pixels, camera.Width * 4, 0);
            // The bounds start inverted, with the minimum at the full size and the maximum at -1.
            // If no pixel is opaque, maxX stays below minX and the extent check below fails
            // instead of reporting a bogus box.
            var minX = camera.Width;
            var maxX = -1;
            var minY = camera.Height;
            var maxY = -1;
            for (var y = 0; y < camera.Height; y++)
                for (var x = 0; x < camera.Width; x++)
                {
                    // Only nearly opaque pixels, with alpha of 250 or more, count toward the
                    // silhouette, so antialiased edges are ignored.
                    if (pixels[(y * camera.Width + x) * 4 + 3] < 250) continue;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }

            // The silhouette also preserves the exact transparent background
            // around the specimen while the complete material remains opaque.
            var widthFill = (maxX - minX + 1d) / camera.Width;
            // Fill is the bounding-box span over the pane size. For example, minX 100 and maxX 499
            // in a 640-wide pane give 400 / 640 = 0.625.
            var heightFill = (maxY - minY + 1d) / camera.Height;
            var rightInset = camera.Width - 1 - maxX;
            var bottomInset = camera.Height - 1 - maxY;
            // This is the smallest gap between the silhouette and any of the four edges. It must
            // be at least 2.5% of the shorter side: 12 pixels for 640x480 and 8 pixels for
            // 320x480.
            var minimumInset = Math.Min(
                Math.Min(minX, minY),
                Math.Min(rightInset, bottomInset));
            Require(maxX > minX && maxY > minY
                    && minimumInset >= Math.Min(camera.Width, camera.Height) * 0.025,
                $"The {camera.Width}x{camera.Height} material frame clipped its rotated cube (bounds {minX},{minY}..{maxX},{maxY}).");

            // Only one axis has to reach 46% fill, so narrow or wide panes, where the cube is
            // limited by the short side, can still pass.
            Require(Math.Max(widthFill, heightFill) >= 0.46,
                $"The {camera.Width}x{camera.Height} material is too small in its showcase ({widthFill:P0}, {heightFill:P0}).");
            captures.Add(new
            {
                camera.Width,
                camera.Height,
                camera.Yaw,
                camera.Pitch,
                minX,
                minY,
                maxX,
                maxY,
                widthFill,
                heightFill,
                minimumInset,
                WysiwygSilhouette = true,
                Image = path
            });
        }
        return [.. captures];
    }

    /// <summary>
    /// Yawing the showcase must preserve the model's fixed pitch in its local
    /// up direction while the camera stays still.
    /// </summary>
    private static void ValidateUprightOrbit(Model3DPbrScene scene)
    {
        // At a fixed pitch of 22 degrees, the rotated local up must be (0, cos 22°, sin 22°),
        // about (0, 0.927, 0.375), for every yaw. This shows that yaw spins the model about the
        // vertical axis without tilting it.
        var expectedUpZ = Math.Cos(22d * Math.PI / 180d);
        var expectedDepthY = Math.Sin(22d * Math.PI / 180d);
        // The camera position is taken once before the loop, and every yaw must leave it within
        // 1e-9 of that position.
        var cameraPosition = scene.Camera.Position;
        foreach (var yaw in new[] { 0d, 90d, 180d, 270d })
        {
            scene.SetMaterialShowcaseRotation(yaw, 22);
            var up = scene.ModelGroup.Transform.Transform(new Vector3D(0, 1, 0));

            Require(Math.Abs(up.X) < 1e-5
                    && Math.Abs(up.Y - expectedUpZ) < 1e-5
                    && up.Z > 0
                    && Math.Abs(up.Z - expectedDepthY) < 1e-5,
                $"Showcase yaw {yaw} tumbled the cube's up direction instead of preserving its fixed pitch.");
            Require((scene.Camera.Position - cameraPosition).Length < 1e-9,
                "Orbiting the material changed camera distance and introduced a dolly motion.");
        }
    }

    /// <summary>
    /// Builds a 640x480 scene at yaw -36 and pitch 24. It rejects the specimen if the scene lost
    /// maps, generated any UVs, or marked a mesh transparent. It then verifies each vertex's
    /// tangent basis, writes the PNG, and returns the BGRA bytes.
    /// </summary>
    private static byte[] Render(Model3DGroup specimen, ModelMaterialSettings settings, string path)
    {
        using var scene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
            specimen, settings, -36, 24, 640, 480);
        if (scene.ActiveMapCount != ExpectedMapCount(settings)
            || scene.GeneratedTextureCoordinateMeshes != 0
            || scene.Meshes.Any(mesh => mesh.IsTransparent))
            throw new InvalidDataException("PBR did not retain all validated maps, authored UVs and opaque surface state.");
        foreach (var mesh in scene.Meshes)
        {
            // Every mesh must be a SharpDX MeshGeometry3D whose normals, tangents and bitangents
            // exist and have exactly one entry per position, so the per-vertex indexing below
            // stays in range.
            if (mesh.Geometry is not HelixToolkit.SharpDX.MeshGeometry3D geometry
                || geometry.Positions is null
                || geometry.Normals is null || geometry.Normals.Count != geometry.Positions.Count
                || geometry.Tangents is null || geometry.BiTangents is null
                || geometry.Tangents.Count != geometry.Positions.Count
                || geometry.BiTangents.Count != geometry.Positions.Count)
                throw new InvalidDataException("The material specimen is missing its tangent basis.");
            for (var vertex = 0; vertex < geometry.Positions.Count; vertex++)
            {
                var tangent = geometry.Tangents[vertex];
                var bitangent = geometry.BiTangents[vertex];
                // Tangent and bitangent squared lengths must be finite and within 0.001 of 1, and
                // the tangent's dot product with the normal must be within 0.001 of zero. The
                // bitangent is not tested against the normal.
                if (!float.IsFinite(tangent.LengthSquared())
                    || Math.Abs(tangent.LengthSquared() - 1f) > 0.001
                    || !float.IsFinite(bitangent.LengthSquared())
                    || Math.Abs(bitangent.LengthSquared() - 1f) > 0.001
                    || Math.Abs(Vector3.Dot(geometry.Normals[vertex], tangent)) > 0.001)
                    throw new InvalidDataException("The material specimen has an invalid tangent basis.");
            }
        }

        var bitmap = Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, 640, 480);
        // The PNG stream is closed before the pixels are read back.
        using (var stream = File.Create(path))
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }

        var pixelBitmap = new FormatConvertedBitmap(
            bitmap, PixelFormats.Bgra32, null, 0);
        var bytes = new byte[pixelBitmap.PixelWidth * pixelBitmap.PixelHeight * 4];
        pixelBitmap.CopyPixels(bytes, pixelBitmap.PixelWidth * 4, 0);
        // At least 10,000 pixels must have alpha above 240, which is about 3.3% of the 307,200
        // pixels in the frame.
        if (Enumerable.Range(0, bytes.Length / 4).Count(index => bytes[index * 4 + 3] > 240) < 10_000)
            throw new InvalidDataException("PBR material render is empty.");
        return bytes;
    }

    /// <summary>
    /// Map count by asset id: 5 for the wood and castle stone ids, 6 for any other id.
    /// </summary>
    private static int ExpectedMapCount(string assetId) =>
        assetId is WoodAssetId or CastleStoneAssetId ? 5 : 6;

    /// <summary>
    /// Map count by settings: 6 when a metallic path is set, 5 when it is null, empty or
    /// whitespace.
    /// </summary>
    private static int ExpectedMapCount(ModelMaterialSettings settings) =>
        string.IsNullOrWhiteSpace(settings.MetallicPath) ? 5 : 6;

    /// <summary>
    /// Renders a unit rounded cube at 960x720 and returns a summary of pixel counts and capture
    /// paths. Settings changes reach the scene only when Apply runs.
    /// </summary>
    private static object ValidateMaterialEnvironment(
        LocalAssetMaterial material, string output)
    {
        var title = Path.GetFileNameWithoutExtension(material.Settings.BaseColorPath);
        var showcaseSettings = new MaterialShowcaseSettings();
        using var scene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
            MaterialPreviewGeometry.CreateRoundedCube(1),
            material.Settings.Clone(),
            -36, 24, 960, 720, 1, showcaseSettings);
        var captures = new List<string>();
        // Saves a PNG named after the base-color file and the label, records its path, and returns
        // 960 * 720 * 4 = 2,764,800 BGRA bytes.
        byte[] Capture(string label)
        {
            var source = Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                scene, 960, 720);
            var path = Path.Combine(output, $"{title}-environment-{label}.png");
            SaveBitmap(source, path);
            captures.Add(path);
            var converted = new FormatConvertedBitmap(
                source, PixelFormats.Bgra32, null, 0);
            var bytes = new byte[960 * 720 * 4];
            converted.CopyPixels(bytes, 960 * 4, 0);
            return bytes;
        }
        void Apply() => Model3DPbrMaterialPipeline.ApplyMaterialShowcaseSettings(
            scene, showcaseSettings);

        // Compare captures with and without the floor shadow: the shadow must
        // stay translucent and leave the material's own shading unchanged.
        var withShadow = Capture("studio-shadow");
        // The first capture used the default settings; this switches the shadow off to get the
        // reference buffer.
        showcaseSettings.ShadowEnabled = false;
        Apply();
        var withoutShadow = Capture("studio-no-shadow");
        var translucentShadowPixels = 0;
        var opaqueShadowPixels = 0;
        var maximumShadowAlpha = 0;
        var changedPbrPixels = 0;
        for (var index = 0; index < withShadow.Length; index += 4)
        {
            // A shadow pixel is background in the reference (alpha below 2) that gains alpha above
            // 5 with the shadow on. The requirement below allows a peak alpha of at most 105,
            // about 41% of 255, and no pixel above 240.
            if (withoutShadow[index + 3] < 2 && withShadow[index + 3] > 5)
            {
                translucentShadowPixels++;
                maximumShadowAlpha = Math.Max(maximumShadowAlpha, withShadow[index + 3]);
                if (withShadow[index + 3] > 240) opaqueShadowPixels++;
            }
            // A pixel counts as changed shading if it is opaque without the shadow and any of its
            // B, G or R channels moved by more than 2.
            if (withoutShadow[index + 3] >= 250
                && (Math.Abs(withoutShadow[index] - withShadow[index]) > 2
                    || Math.Abs(withoutShadow[index + 1] - withShadow[index + 1]) > 2
                    || Math.Abs(withoutShadow[index + 2] - withShadow[index + 2]) > 2))
                changedPbrPixels++;
        }
        Require(translucentShadowPixels > 100
                && opaqueShadowPixels == 0
                && maximumShadowAlpha <= 105,
            $"The floor did not catch a translucent cast shadow ({translucentShadowPixels} pixels, max alpha {maximumShadowAlpha}, opaque {opaqueShadowPixels}).");
        Require(changedPbrPixels < 20,
            $"The floor shadow changed the material's own shading ({changedPbrPixels} pixels).");
        showcaseSettings.ShadowEnabled = true;
        Apply();
        var repeatedShadow = Capture("studio-shadow-repeat");
        // Zip compares every byte, alpha included, so this counts changed components rather than
        // pixels. Fewer than 20 means the first shadow render matches a repeat.
        var firstShadowRenderChangedPixels = withShadow.Zip(repeatedShadow)
            .Count(pair => Math.Abs(pair.First - pair.Second) > 2);
        Require(firstShadowRenderChangedPixels < 20,
            $"The initial HDRI/shadow capture was not stable ({firstShadowRenderChangedPixels} changed components).");

        // Turning the studio key must move its floor shadow.
        showcaseSettings.ShadowEnabled = true;
        showcaseSettings.KeyAzimuth = 115;
        Apply();
        var turnedKeyShadow = Capture("turned-key-shadow");
        var turnedKeyShadowPixels = 0;
        // Counts background pixels whose shadow alpha differs by more than 5 between the turned
        // key and the original shadow capture.
        for (var index = 0; index < withoutShadow.Length; index += 4)
            if (withoutShadow[index + 3] < 2
                && Math.Abs(turnedKeyShadow[index + 3] - withShadow[index + 3]) > 5)
                turnedKeyShadowPixels++;
        Require(turnedKeyShadowPixels > 100,
            "Changing key direction did not move the cast floor shadow.");
        // This reset takes effect only at the next Apply.
        showcaseSettings.KeyAzimuth = 0;

        // Turn off the key light, its shadow and the remaining ordinary lights
        // so that the captures differ only by the selected HDRI.
        showcaseSettings.ShadowEnabled = false;
        showcaseSettings.KeyIntensity = 0;
        showcaseSettings.EnvironmentIntensity = 1;
        Apply();
        // The ambient, fill and rim lights are blacked out after every Apply in the following
        // steps, so each image-based-only capture excludes them whatever Apply sets.
        scene.AmbientLight.Color = Colors.Black;
        scene.FillLight.Color = Colors.Black;
        scene.RimLight.Color = Colors.Black;
        var studioNoLights = Capture("studio-ibl-only");

        showcaseSettings.EnvironmentId = "overcast_soil";
        Apply();
        scene.AmbientLight.Color = Colors.Black;
        scene.FillLight.Color = Colors.Black;
        scene.RimLight.Color = Colors.Black;
        var overcastNoLights = Capture("overcast-ibl-only");
        // The studio-only buffer is compared with the overcast environment under identical
        // lighting, so changes come from the HDRI alone.
        var hdriLightChanges = CountEnvironmentPixelChanges(studioNoLights, overcastNoLights);
        Require(hdriLightChanges > 500,
            "Changing HDRI did not change image-based material illumination.");

        showcaseSettings.EnvironmentRotation = 90;
        Apply();
        scene.AmbientLight.Color = Colors.Black;
        scene.FillLight.Color = Colors.Black;
        scene.RimLight.Color = Colors.Black;
        var rotatedOvercast = Capture("overcast-rotated");
        var rotationChanges = CountEnvironmentPixelChanges(overcastNoLights, rotatedOvercast);
        Require(rotationChanges > 300,
            "HDRI rotation did not change sampled environment lighting.");

        showcaseSettings.EnvironmentIntensity = 0;
        Apply();
        scene.AmbientLight.Color = Colors.Black;
        scene.FillLight.Color = Colors.Black;
        scene.RimLight.Color = Colors.Black;
        var zeroEnvironment = Capture("ibl-zero");
        var zeroChanges = CountEnvironmentPixelChanges(rotatedOvercast, zeroEnvironment);
        Require(zeroChanges > 500,
            "HDRI intensity did not change material illumination.");
        // Takes the largest color channel among opaque pixels. With zero environment intensity and
        // black lights, this must not exceed 1.
        var zeroMaximum = 0;
        for (var index = 0; index < zeroEnvironment.Length; index += 4)
        {
            if (zeroEnvironment[index + 3] >= 250)
                zeroMaximum = Math.Max(zeroMaximum,
                    Math.Max(zeroEnvironment[index],
                        Math.Max(zeroEnvironment[index + 1], zeroEnvironment[index + 2])));
        }
        Require(zeroMaximum <= 1,
            "A disabled HDRI retained lighting or a background overlay.");

        // With no HDRI at intensity 1, the capture must match the zero-intensity one exactly under
        // the comparison threshold, and every PBR material must drop its environment and
        // irradiance bindings.
        showcaseSettings.EnvironmentId = "none";
        showcaseSettings.EnvironmentIntensity = 1;
        Apply();
        scene.AmbientLight.Color = Colors.Black;
        scene.FillLight.Color = Colors.Black;
        scene.RimLight.Color = Colors.Black;
        var noEnvironmentNoLights = Capture("no-hdri");
        Require(CountEnvironmentPixelChanges(zeroEnvironment, noEnvironmentNoLights) == 0
                && scene.Meshes.Select(mesh => mesh.Material).OfType<PBRMaterial>()
                    .All(pbr => !pbr.RenderEnvironmentMap
                        && !pbr.RenderIrradianceMap
                        && pbr.IrradianceMap is null),
            "No HDRI did not remove the environment lighting and its texture bindings.");
        Require(scene.ActiveMapCount == ExpectedMapCount(material.Settings)
                && scene.Meshes.All(mesh => !mesh.IsTransparent),
            "Environment changes lost material maps or opacity.");

        // Reset the showcase settings and capture the cube from several orbit
        // angles.
        showcaseSettings = new MaterialShowcaseSettings();
        Apply();
        var orbitFiles = new List<string>();
        foreach (var yaw in new[] { 0d, 45, 135, 225 })
        {
            scene.SetMaterialShowcaseRotation(yaw, 24);
            // captures[^1] is the path that Capture just appended for this yaw.
            Capture("orbit-" + yaw.ToString("0", CultureInfo.InvariantCulture));
            orbitFiles.Add(captures[^1]);
        }

        return new
        {
            StudioShadowChangedPixels = translucentShadowPixels,
            MaximumShadowAlpha = maximumShadowAlpha,
            OpaqueShadowPixels = opaqueShadowPixels,
            PbrShadingChangedPixels = changedPbrPixels,
            RenderRepeatabilityChangedPixels = firstShadowRenderChangedPixels,
            IndependentKeyShadowChangedPixels = turnedKeyShadowPixels,
            HdriStudioVersusOvercastChangedPixels = hdriLightChanges,
            HdriRotationChangedPixels = rotationChanges,
            HdriZeroChangedPixelsComparedWithOne = zeroChanges,
            HdriZeroMaximumRgb = zeroMaximum,
            ActiveMapCount = scene.ActiveMapCount,
            Captures = captures,
            OrbitCaptures = orbitFiles
        };
    }

    /// <summary>
    /// Counts pixels that are opaque (alpha 250 or more) in both buffers and have any color channel
    /// differing by more than 3. Silhouette edges and background are skipped, so only lit surface
    /// changes count. The loop walks the length of the first buffer.
    /// </summary>
    private static int CountEnvironmentPixelChanges(byte[] first, byte[] second)
    {
        var count = 0;
        for (var index = 0; index < first.Length; index += 4)
        {
            if (first[index + 3] < 250 || second[index + 3] < 250) continue;
            if (Math.Abs(first[index] - second[index]) > 3
                || Math.Abs(first[index + 1] - second[index + 1]) > 3
                || Math.Abs(first[index + 2] - second[index + 2]) > 3)
                count++;
        }
        return count;
    }
}
