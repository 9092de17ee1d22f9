/*
 * Runs three smoke checks on the material pipeline and reports each as an anonymous object. The
 * wood check renders a rounded cube twice per camera pose, once with a neutral copy of the
 * settings and once with the authored settings. It compares saturation, roughness spread, the
 * effect of flattening roughness and the highlights seen with reflectance off. The contract check
 * builds synthetic one-row probe PNGs and compares exact texture bytes across the PBR path, the
 * WPF fallback, board JSON and the collaboration helpers. The thumbnail check renders a 2048-pixel
 * sphere, recentres and rescales it into a 1024-pixel transparent PNG, then measures the result
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models.AssetLibrary;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    /// <summary>
    /// Failures from both poses are gathered into one list instead of stopping at the first. The
    /// JSON report is written before the final Require, so it exists even when the check fails.
    /// </summary>
    private static object ValidateWoodSurfaceResponse(
        LocalAssetMaterial material,
        string output)
    {
        // The clone keeps the authored values in a snapshot; the precondition expects the wood to
        // carry a saturation adjustment below 0.8.
        var before = material.Settings.Clone();
        Require(
            before.AlbedoSaturation < 0.8,
            "The wood did not retain its authored saturation adjustment.");

        // The neutral copy differs from the authored settings only in these five response fields,
        // so any difference between the two renders comes from the surface response alone.
        var identity = before.Clone();
        identity.AlbedoSaturation = 1d;
        identity.RoughnessInputMin = 0d;
        identity.RoughnessInputMax = 1d;
        identity.RoughnessOutputMin = 0d;
        identity.RoughnessOutputMax = 1d;
        var poses = new List<object>();
        var failures = new List<string>();
        // Each tuple is a named camera pose, and its azimuth and elevation are passed straight to
        // the scene builder.
        foreach (var pose in new (string Name, double Azimuth, double Elevation)[]
        {
            ("front", -32d, 22d),
            ("grazing", 62d, 18d)
        })
        {
            // Renders the scene at 960x720, saves the PNG under a pose- and label-specific name,
            // and returns the pixels converted to Bgra32. The bytes are therefore laid out as B,
            // G, R, A per pixel.
            byte[] Capture(Model3DPbrScene scene, string label)
            {
                var image = Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, 960, 720);
                SaveBitmap(image, Path.Combine(output, $"wood-response-{pose.Name}-{label}.png"));
                var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                    image,
                    System.Windows.Media.PixelFormats.Bgra32,
                    null,
                    0);
                // The buffer size and the stride of 960*4 must match the capture size; changing
                // one without the others breaks CopyPixels.
                var bytes = new byte[960 * 720 * 4];
                converted.CopyPixels(bytes, 960 * 4, 0);
                return bytes;
            }

            // Each scene gets its own cube geometry and is disposed at the end of the pose
            // iteration. The later texture swaps on afterScene therefore do not outlive the pose.
            using var beforeScene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
                MaterialPreviewGeometry.CreateRoundedCube(1d),
                identity,
                pose.Azimuth,
                pose.Elevation,
                960,
                720,
                1.0,
                null,
                false);
            using var afterScene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
                MaterialPreviewGeometry.CreateRoundedCube(1d),
                before,
                pose.Azimuth,
                pose.Elevation,
                960,
                720,
                1.0,
                null,
                false);
            var beforeBytes = Capture(beforeScene, "before");
            var afterBytes = Capture(afterScene, "after");
            var beforeSaturation = AverageVisibleSaturation(beforeBytes);
            var afterSaturation = AverageVisibleSaturation(afterBytes);
            // After must fall below 83% of before: a neutral saturation of 0.40 requires the
            // authored render to measure under 0.332.
            if (afterSaturation >= beforeSaturation * 0.83)
                failures.Add(pose.Name + ": wood saturation did not noticeably fall.");

            // Single requires exactly one distinct PBRMaterial across all meshes; zero or several
            // make it throw, because the following steps edit that one material in place.
            var pbrMaterial = afterScene.Meshes
                .Select(mesh => mesh.Material)
                .OfType<HelixToolkit.Wpf.SharpDX.PBRMaterial>()
                .Distinct()
                .Single();
            var textureModel = pbrMaterial.RoughnessMetallicMap
                ?? throw new InvalidDataException("Roughness map missing.");
            // This Load is paired with the Complete call near the end of the pose iteration.
            var textureInfo = textureModel.Load();
            // The loaded bytes are cloned, so flattening roughness below edits a private copy and
            // leaves the original texture model intact for restoring.
            var flat = (byte[])textureInfo.TextureRaw.Clone();
            // Takes byte 1 of every four-byte texel, the green channel of the R8G8B8A8 layout,
            // which this harness treats as roughness.
            var histogram = Enumerable.Range(0, flat.Length / 4)
                .Select(index => (int)flat[index * 4 + 1])
                .ToArray();
            var mean = histogram.Average();
            // Population standard deviation in 0-255 units; a spread under 30 levels counts as too
            // uniform.
            var stdDev = Math.Sqrt(histogram.Average(value => (value - mean) * (value - mean)));
            if (stdDev < 30)
            {
                failures.Add(pose.Name + ": the wood roughness distribution remains too narrow.");
            }

            // Isolate the scalar response by flattening roughness to its mean.
            for (var index = 1; index < flat.Length; index += 4)
                flat[index] = (byte)Math.Round(mean);
            // Swaps in a texture with the same size and format but with a constant green channel,
            // then re-renders the same scene. The only input that changes is the roughness
            // variation.
            pbrMaterial.RoughnessMetallicMap = new HelixToolkit.SharpDX.TextureModel(
                flat,
                SharpDX.DXGI.Format.R8G8B8A8_UNorm,
                textureInfo.Width,
                textureInfo.Height);
            var constantBytes = Capture(afterScene, "constant-roughness");
            // At least a quarter of opaque pixels must change and the mean channel delta must
            // reach 2.0. For example, 100000 opaque pixels need 25000 or more changed pixels.
            var scalarChange = MeasureRoughnessDifference(afterBytes, constantBytes);
            if (scalarChange.ChangedPixels < scalarChange.OpaquePixels * 0.25 ||
                scalarChange.MeanMaximumChannelDelta < 2.0)
            {
                failures.Add(
                    $"{pose.Name}: roughness is too subtle ({scalarChange.ChangedPixels}/{scalarChange.OpaquePixels} pixels; mean delta {scalarChange.MeanMaximumChannelDelta:F3}).");
            }

            // The original map is restored before the diffuse capture, so only the reflectance
            // change separates this render from afterBytes.
            pbrMaterial.RoughnessMetallicMap = textureModel;
            pbrMaterial.ReflectanceFactor = 0;
            var diffuseBytes = Capture(afterScene, "diffuse");
            // The check accepts no clipped pixels and no dark diffuse pixels turned white, as
            // counted by the highlight measurement.
            var highlights = MeasureRoughnessHighlights(afterBytes, diffuseBytes);
            if (highlights.ClippedPixels != 0 ||
                highlights.DarkDiffuseToWhitePixels != 0)
            {
                failures.Add(pose.Name + ": roughness introduced clipped or white crevice highlights.");
            }

            textureModel.Complete(textureInfo, true);
            // The ratio is the value compared with 0.83 above, and the record is kept for the JSON
            // report.
            poses.Add(new
            {
                pose = pose.Name,
                azimuth = pose.Azimuth,
                elevation = pose.Elevation,
                beforeSaturation,
                afterSaturation,
                ratio = afterSaturation / beforeSaturation,
                roughnessOutputMean = mean,
                roughnessOutputStdDev = stdDev,
                scalarChange,
                highlights
            });
        }

        // The report reads the live material settings, not the neutral copy used for the before
        // renders.
        var result = new
        {
            material.Settings.AlbedoSaturation,
            material.Settings.RoughnessInputMin,
            material.Settings.RoughnessInputMax,
            material.Settings.RoughnessOutputMin,
            material.Settings.RoughnessOutputMax,
            poses
        };
        File.WriteAllText(
            Path.Combine(output, "wood-surface-response.json"),
            System.Text.Json.JsonSerializer.Serialize(
                result,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // All pose failures are joined into one space-separated message.
        Require(failures.Count == 0, string.Join(" ", failures));
        return result;
    }

    /// <summary>
    /// Averages the HSV-style saturation (max-min)/max over visible pixels; channel order does not
    /// matter because only max and min are used. Pixels with alpha below 250 and pixels whose
    /// brightest channel is under 30 are skipped, since near-black saturation is unstable. For
    /// example, B=40, G=80, R=160 gives (160-40)/160 = 0.75. If no pixel qualifies, the divisor
    /// becomes 1 and the result is 0.
    /// </summary>
    private static double AverageVisibleSaturation(byte[] bytes)
    {
        double total = 0;
        var count = 0;
        for (var index = 0; index < bytes.Length; index += 4)
        {
            if (bytes[index + 3] < 250)
                continue;
            var max = Math.Max(bytes[index], Math.Max(bytes[index + 1], bytes[index + 2]));
            var min = Math.Min(bytes[index], Math.Min(bytes[index + 1], bytes[index + 2]));
            if (max < 30)
                continue;
            total += (max - min) / (double)max;
            count++;
        }

        return total / Math.Max(1, count);
    }

    /// <summary>
    /// Checks exact byte outcomes of the surface response on synthetic inputs. It covers an
    /// identity pass-through, authored saturation and roughness windows, preserved channels and
    /// ordering, cache isolation, the WPF fallback, persistence and collaboration round trips, and
    /// NaN rejection.
    /// </summary>
    private static object ValidateSurfaceResponseContract(string output)
    {
        // The colour probe holds constant blue 35 and green 94 with red ramping 0-255, and alpha
        // 64 on every fourth pixel. The gray probe is a fully opaque 0-255 ramp, so roughness at
        // pixel i starts at i.
        var bgra = new byte[256 * 4];
        var gray = new byte[256 * 4];
        for (var index = 0; index < 256; index++)
        {
            var offset = index * 4;
            bgra[offset + 0] = 35;
            bgra[offset + 1] = 94;
            bgra[offset + 2] = (byte)index;
            bgra[offset + 3] = index % 4 == 0 ? (byte)64 : (byte)255;
            gray[offset + 0] = gray[offset + 1] = gray[offset + 2] = (byte)index;
            gray[offset + 3] = 255;
        }

        // The probes are written to disk because the material settings reference textures by path.
        var colourPath = Path.Combine(output, "surface-response-colour-probe.png");
        var roughnessPath = Path.Combine(output, "surface-response-roughness-probe.png");
        SaveBitmap(BitmapSource.Create(
            256, 1, 96, 96, PixelFormats.Bgra32, null, bgra, 256 * 4), colourPath);
        SaveBitmap(BitmapSource.Create(
            256, 1, 96, 96, PixelFormats.Bgra32, null, gray, 256 * 4), roughnessPath);

        // The decoded colour probe becomes the reference bytes in Bgra32 order; the async decode
        // is waited on synchronously.
        var source = WicDecode.DecodeToWidthAsync(colourPath, 256, CancellationToken.None)
            .GetAwaiter().GetResult();
        var sourceBytes = new byte[256 * 4];
        new System.Windows.Media.Imaging.FormatConvertedBitmap(
                source, PixelFormats.Bgra32, null, 0)
            .CopyPixels(sourceBytes, 256 * 4, 0);

        // Only the two paths are set, so every response field keeps its constructor default. This
        // same object serves later as the identity-defaults reference.
        var material = new InRef.Models.ModelMaterialSettings
        {
            BaseColorPath = colourPath,
            RoughnessPath = roughnessPath
        };
        // The texture bytes come back in RGBA order, so albedo byte 0 is matched against source
        // byte 2, the red in BGRA. Roughness green must equal the gray ramp index.
        var identity = Model3DPbrMaterialPipeline.CreateMaterial(material).Material;
        var identityColour = SurfaceResponseTextureBytes(identity.AlbedoMap);
        var identityRoughness = SurfaceResponseTextureBytes(identity.RoughnessMetallicMap);
        for (var index = 0; index < 256; index++)
        {
            var offset = index * 4;
            Require(
                identityColour[offset + 0] == sourceBytes[offset + 2] &&
                identityColour[offset + 1] == sourceBytes[offset + 1] &&
                identityColour[offset + 2] == sourceBytes[offset + 0] &&
                identityColour[offset + 3] == sourceBytes[offset + 3] &&
                identityRoughness[offset + 1] == index,
                "An identity material profile changed decoded colour, alpha or roughness bytes.");
        }

        var authored = material.Clone();
        authored.AlbedoSaturation = 0.55;
        authored.RoughnessInputMin = 0.54;
        authored.RoughnessInputMax = 0.74;
        authored.RoughnessOutputMin = 0.28;
        authored.RoughnessOutputMax = 0.92;
        var changed = Model3DPbrMaterialPipeline.CreateMaterial(authored).Material;
        var changedColour = SurfaceResponseTextureBytes(changed.AlbedoMap);
        var changedRoughness = SurfaceResponseTextureBytes(changed.RoughnessMetallicMap);

        // Offset 760 is pixel 190, with source red 190, green 94, blue 35 and opaque alpha (190 %
        // 4 is 2). Saturation 0.55 must turn it into R164 G107 B87.
        Require(
            changedColour[760] == 164 &&
            changedColour[761] == 107 &&
            changedColour[762] == 87,
            "Albedo saturation did not preserve luminance in linear light before returning to sRGB.");
        // These are the green bytes of pixels 0, 163 and 255. The input window spans about 137.7
        // to 188.7 in byte units, and 163 sits near its middle. The ends clamp to the output
        // bounds: 0.28*255 ≈ 71 and 0.92*255 ≈ 235.
        Require(
            changedRoughness[1] == 71 &&
            changedRoughness[653] == 152 &&
            changedRoughness[1021] == 235,
            "The authored roughness window did not produce its bounded endpoints and midpoint.");
        // Alpha and the red and blue channels of the roughness map must match the identity build.
        // Each green value must not drop below the previous pixel's green, at offset-3.
        for (var index = 0; index < 256; index++)
        {
            var offset = index * 4;
            Require(
                changedColour[offset + 3] == identityColour[offset + 3] &&
                changedRoughness[offset + 0] == identityRoughness[offset + 0] &&
                changedRoughness[offset + 2] == identityRoughness[offset + 2],
                "Surface response changed opacity, ambient occlusion or metallic channels.");
            if (index > 0)
            {
                Require(
                    changedRoughness[offset + 1] >= changedRoughness[offset - 3],
                    "Roughness response inverted scalar ordering.");
            }
        }

        // The identity material is rebuilt after the authored one. Identical bytes show that
        // building the authored material did not rewrite source data shared with later builds.
        var cacheAfter = Model3DPbrMaterialPipeline.CreateMaterial(material).Material;
        Require(
            identityColour.SequenceEqual(SurfaceResponseTextureBytes(cacheAfter.AlbedoMap)) &&
            identityRoughness.SequenceEqual(
                SurfaceResponseTextureBytes(cacheAfter.RoughnessMetallicMap)),
            "Applying a response polluted the cached source textures for a later identity material.");

        // Saturation 0 must turn each pure primary into a gray equal to its linear luminance
        // re-encoded to sRGB. For example, red's 0.2126 weight encodes to about 127, green's
        // 0.7152 to about 220 and blue's 0.0722 to about 76.
        var neutral = new InRef.Services.ModelMaterialSurfaceResponse(
            new InRef.Models.ModelMaterialSettings { AlbedoSaturation = 0 });
        foreach (var (red, green, blue, expected) in new[]
        {
            ((byte)255, (byte)0, (byte)0, 127),
            ((byte)0, (byte)255, (byte)0, 220),
            ((byte)0, (byte)0, (byte)255, 76)
        })
        {
            // Copies are needed because ApplyAlbedo rewrites its ref arguments in place.
            var actualRed = red;
            var actualGreen = green;
            var actualBlue = blue;
            neutral.ApplyAlbedo(ref actualRed, ref actualGreen, ref actualBlue);
            Require(
                actualRed == expected &&
                actualRed == actualGreen &&
                actualGreen == actualBlue,
                "Neutral saturation used gamma-space brightness instead of linear luminance.");
        }

        // The WPF path works on the BGRA bitmap, so its pixel 190 bytes appear reversed relative
        // to the RGBA pipeline texture. Every pixel must match after that swap.
        var wpf = new InRef.Services.ModelMaterialSurfaceResponse(authored);
        var fallback = wpf.ApplyAlbedo(source);
        var fallbackBytes = new byte[256 * 4];
        fallback.CopyPixels(fallbackBytes, 256 * 4, 0);
        Require(
            fallbackBytes[762] == 164 &&
            fallbackBytes[761] == 107 &&
            fallbackBytes[760] == 87 &&
            Enumerable.Range(0, 256).All(index =>
                fallbackBytes[index * 4 + 3] == changedColour[index * 4 + 3] &&
                fallbackBytes[index * 4 + 0] == changedColour[index * 4 + 2] &&
                fallbackBytes[index * 4 + 1] == changedColour[index * 4 + 1] &&
                fallbackBytes[index * 4 + 2] == changedColour[index * 4 + 0]),
            "WPF fallback colour or opacity differs from the shared PBR response.");

        // Paths and packed asset ids are cleared before the round trip through the board item
        // JSON. The restored item must keep all five response values and carry no maps.
        var safe = authored.Clone();
        safe.ClearExternalPaths();
        safe.ClearPackedAssetIds();
        var board = System.Text.Json.JsonSerializer.Deserialize<
            InRef.Models.BoardDocument.BoardItemDto>(
            System.Text.Json.JsonSerializer.Serialize(
                new InRef.Models.BoardDocument.BoardItemDto { ModelMaterial = safe }))!;
        var authoredValues = SurfaceResponseValues(authored);
        var boardValues = SurfaceResponseValues(board.ModelMaterial);
        Require(
            authoredValues == boardValues && !board.ModelMaterial.HasAnyMap,
            "Clone/path sanitization or board JSON serialization lost authored response settings.");

        // Older catalogues and collaborators do not contain the newer JSON
        // properties. Use the ordinary shared constructor defaults as the
        // compatibility oracle rather than hand-copying their numeric literals.
        var older = System.Text.Json.JsonSerializer.Deserialize<
            InRef.Models.ModelMaterialSettings>(
            "{\"Name\":\"Older material\"}")!;
        var olderValues = SurfaceResponseValues(older);
        var identityValues = SurfaceResponseValues(material);
        Require(
            olderValues == identityValues,
            "Older material JSON did not retain identity defaults.");

        // The collaboration copy must drop every map and packed map while keeping the response
        // values unchanged.
        var collaborationSafe = InRef.ViewModels.MainViewModel
            .CreateCollaborationSafeModelMaterial(authored);
        Require(
            !collaborationSafe.HasAnyMap && !collaborationSafe.HasAnyPackedMap &&
            SurfaceResponseValues(collaborationSafe) == authoredValues,
            "Collaboration either leaked paths or dropped safe authored response values.");
        // Restores from the path-only older material with the authored material in the second
        // position and every flag false; the authored response must survive.
        var versionZeroCollaboration = InRef.ViewModels.MainViewModel
            .CreateCollaborationRestoredModelMaterial(
                older,
                authored,
                false,
                false,
                false,
                false,
                false,
                false,
                false,
                false);
        Require(
            SurfaceResponseValues(versionZeroCollaboration) == authoredValues,
            "An older collaborator reset the local surface response.");
        // The two-argument form gets the authored settings first and the identity settings second,
        // and the authored response must come out.
        var updatedCollaboration = InRef.ViewModels.MainViewModel
            .CreateCollaborationRestoredModelMaterial(authored, material);
        Require(
            SurfaceResponseValues(updatedCollaboration) == authoredValues,
            "An updated collaborator lost authored surface response.");
        // NaN saturation must fail validation on the settings themselves, while the
        // collaboration-safe copy of those settings must pass it.
        var invalid = authored.Clone();
        invalid.AlbedoSaturation = double.NaN;
        Require(
            !invalid.HasValidSurfaceResponse() &&
            InRef.ViewModels.MainViewModel.CreateCollaborationSafeModelMaterial(invalid)
                .HasValidSurfaceResponse(),
            "An invalid response escaped the shared numeric/collaboration bounds.");

        // Summarises the fixed expectations confirmed above; each Require call above tested one of
        // these facts.
        return new
        {
            identitySampleCount = 256,
            changedSample0 = new[] { 164, 107, 87 },
            changedSample128 = new[] { 71, 152, 235 },
            identityMigration = true,
            boardPersistence = true,
            collaboration = true,
            capabilityVersions = true,
            wpfFallback = true
        };
    }

    /// <summary>
    /// Load and Complete are paired in try/finally, so Complete runs even if copying fails. ToArray
    /// returns an independent copy that callers keep after Complete.
    /// </summary>
    private static byte[] SurfaceResponseTextureBytes(HelixToolkit.SharpDX.TextureModel model)
    {
        var info = model.Load();
        try
        {
            return info.TextureRaw.ToArray();
        }
        finally
        {
            model.Complete(info, true);
        }
    }

    /// <summary>
    /// Packs the five response fields into a tuple, so a single == compares them all by value.
    /// </summary>
    private static (double Saturation, double InputMin, double InputMax,
        double OutputMin, double OutputMax) SurfaceResponseValues(
        InRef.Models.ModelMaterialSettings settings) =>
        (settings.AlbedoSaturation,
            settings.RoughnessInputMin, settings.RoughnessInputMax,
            settings.RoughnessOutputMin, settings.RoughnessOutputMax);

    /// <summary>
    /// Renders a sphere at 2048x2048 and checks that every expected map is active. It crops to the
    /// opaque pixels and scales the largest side to 80% of a 1024 canvas, centred. The result is
    /// measured again before the PNG is saved.
    /// </summary>
    private static object CaptureStoreThumbnail(
        LocalAssetMaterial material,
        string assetId,
        string output)
    {
        // The validated geometry is used only for the vertex and triangle counts in the report;
        // the scene builds its own sphere.
        var geometry = ValidatePreviewShapeGeometry(MaterialPreviewShape.Sphere);
        var showcase = new InRef.Models.MaterialShowcaseSettings().Normalize();
        using var scene = Model3DPbrMaterialPipeline.CreateMaterialShowcaseScene(
            MaterialPreviewGeometry.Create(MaterialPreviewShape.Sphere, false),
            material.Settings,
            -32,
            22,
            2048,
            2048,
            1.0,
            showcase,
            false);
        Require(
            scene.ActiveMapCount == ExpectedMapCount(material.Settings),
            "Thumbnail capture lost a material map.");
        // A fully transparent render gives Rect.Empty, whose width is negative infinity, so the
        // emptiness check fails.
        var source = Model3DPbrMaterialPipeline.CaptureTransparentPreview(scene, 2048, 2048);
        var bounds = GetOpaqueThumbnailBounds(source);
        Require(
            bounds.Width > 0 && bounds.Height > 0,
            "Thumbnail specimen is empty.");

        // Crop by actual opaque coverage and scale the bounds by one uniform
        // factor, keeping transparency intact.
        var scale = 1024 * 0.80 / Math.Max(bounds.Width, bounds.Height);
        // The offset puts the bounds' centre at 512. For example, bounds X=524 and W=1000 give
        // scale 0.8192, and left = 512 - 1024*0.8192 ≈ -326.9, drawing the full source 2048*scale
        // wide from there.
        var left = 512 - (bounds.X + bounds.Width * 0.5) * scale;
        var top = 512 - (bounds.Y + bounds.Height * 0.5) * scale;
        // Fant scaling is used when the 2048 source is drawn scaled down.
        var drawing = new System.Windows.Media.DrawingVisual();
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(
            drawing,
            System.Windows.Media.BitmapScalingMode.Fant);
        using (var context = drawing.RenderOpen())
        {
            context.DrawImage(
                source,
                new System.Windows.Rect(
                    left,
                    top,
                    2048 * scale,
                    2048 * scale));
        }

        // At 96 DPI, device-independent units equal pixels, so the Rect above maps directly onto
        // the 1024 canvas.
        var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(
            1024,
            1024,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        rendered.Render(drawing);
        rendered.Freeze();

        // The crop is measured again on the output. The centre must lie within 1.5 px of 512, and
        // the largest side must span 0.79-0.81 of 1024, about 809 to 829 pixels.
        var finalBounds = GetOpaqueThumbnailBounds(rendered);
        var xOffset = Math.Abs(
            (finalBounds.X + finalBounds.Width * 0.5) - 512);
        var yOffset = Math.Abs(
            (finalBounds.Y + finalBounds.Height * 0.5) - 512);
        var coverage = Math.Max(finalBounds.Width, finalBounds.Height) / 1024;
        Require(
            xOffset <= 1.5 && yOffset <= 1.5 &&
            coverage is > 0.79 and < 0.81,
            "Store thumbnail is not centered with consistent specimen coverage.");

        // Every "asset-" occurrence is removed from the id to build the file name.
        var path = Path.Combine(
            output,
            assetId.Replace("asset-", string.Empty) + "-material-ball.png");
        SaveBitmap(rendered, path);
        return new
        {
            path,
            width = 1024,
            height = 1024,
            sourceSize = 2048,
            xOffset,
            yOffset,
            coverage,
            finalBoundsX = finalBounds.X,
            finalBoundsY = finalBounds.Y,
            finalBoundsWidth = finalBounds.Width,
            finalBoundsHeight = finalBounds.Height,
            shape = MaterialPreviewShape.Sphere.ToString().ToLowerInvariant(),
            displayVertices = geometry.Positions.Count,
            displayTriangles = geometry.TriangleIndices.Count / 3,
            showcase = new
            {
                room = showcase.EnvironmentId,
                roomIntensity = showcase.EnvironmentIntensity,
                roomRotation = showcase.EnvironmentRotation,
                keyIntensity = showcase.KeyIntensity,
                keyAzimuth = showcase.KeyAzimuth,
                keyElevation = showcase.KeyElevation,
                shadow = showcase.ShadowEnabled,
                shadowOpacity = showcase.ShadowOpacity
            },
            materialMapCount = scene.ActiveMapCount,
            transparentBackground = true,
            centerCropScale = true
        };
    }

    /// <summary>
    /// Returns the tight inclusive box of pixels whose alpha is at least 250, after converting to
    /// Bgra32. Opaque pixels only at x 10 through 19 give X=10 and Width=10. Rect.Empty is returned
    /// when none qualify.
    /// </summary>
    private static System.Windows.Rect GetOpaqueThumbnailBounds(
        System.Windows.Media.Imaging.BitmapSource bitmap)
    {
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            bitmap,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var bytes = new byte[width * height * 4];
        converted.CopyPixels(bytes, width * 4, 0);
        // The minimums start past the far edge and the maximums at -1, so an image with no opaque
        // pixel leaves max below min.
        var minX = width;
        var minY = height;
        var maxX = -1;
        var maxY = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (bytes[(y * width + x) * 4 + 3] < 250)
                    continue;
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
            }
        }

        return maxX < minX || maxY < minY ? System.Windows.Rect.Empty :
            new System.Windows.Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }
}
