/*
 * Smoke checks for the 3D model feature: the selection outline in live scenes, the cached
 * silhouette outline around still previews, the preview images for each render mode, and the
 * normals used for lighting on primitives and authored meshes. Each method builds or loads a scene
 * or bitmap, measures it, and throws InvalidDataException with a diagnostic message when a rule
 * fails. Some of them also return counts for the caller. BoardCanvas keeps a silhouette cache that
 * lasts across calls, so the order of requests in ValidateModelSelectionSilhouette matters. Each
 * scene is created in a using block so that it is disposed once it has been measured.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using HelixToolkit.Wpf.SharpDX;
using InRef.Controls;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    /// <summary>
    /// Clearing the board selection is what ends live inspection here. The method waits for the
    /// live view to close and for a still preview bitmap to be published. It then requires that no
    /// live state remains, that the tool options bar is hidden and empty, and that the preview file
    /// exists. The bitmap must be frozen, the packed bytes must reach 1024, and the render mode
    /// must still be Wireframe, so the caller has to select that mode before calling.
    /// </summary>
    private static void ValidateClosedModelHandoff(MainViewModel viewModel, ImageItemViewModel item)
    {
        viewModel.Board.ClearSelection();
        // The third delegate builds the status text used in the message if the 30-second wait
        // times out.
        WaitUntil(
            () => !viewModel.HasActiveModelInspection && item.ModelPreviewBitmapOverride is not null,
            TimeSpan.FromSeconds(30),
            () => $"active={viewModel.HasActiveModelInspection}, ready={item.IsModelLiveFrameReady}, " +
                  $"preview={item.ModelPreviewBitmapOverride is not null}");
        if (item.IsModelLiveFrameReady ||
            item.IsModelLiveSelectionOutlineReady ||
            viewModel.ToolOptionsBar.IsVisible ||
            viewModel.ToolOptionsBar.Content is not null ||
            !File.Exists(item.ModelPreviewPath) ||
            item.ModelPreviewBitmapOverride?.IsFrozen != true ||
            item.GetPackedPreviewBytes()?.Length < 1_024 ||
            item.ModelRenderMode != Model3DRenderMode.Wireframe)
        {
            throw new InvalidDataException(
                "Closing live inspection did not atomically publish its refreshed still preview.");
        }
    }

    /// <summary>
    /// Leaves the wireframe overlay on but restores full opacity, so callers that use the scene
    /// afterwards see opacity 1.0.
    /// </summary>
    private static void ValidateLiveModelSelectionOutline(Model3DPbrScene scene)
    {
        scene.SetSelectionOutline(
            true,
            Color.FromRgb(0x33, 0xAA, 0xFF));
        // SingleOrDefault throws if more than one border highlight effect is present, so a
        // duplicated effect also fails this check.
        var outline = scene.Viewport.Items
            .OfType<PostEffectMeshBorderHighlight>()
            .SingleOrDefault();
        if (outline is null ||
            !outline.IsRendering ||
            outline.EffectName != "InRefModelSelectionOutline" ||
            scene.Meshes.Any(mesh => mesh.PostEffects != "InRefModelSelectionOutline"))
        {
            throw new InvalidDataException(
                "The live selection highlight was not attached to the rendered mesh.");
        }

        // After the outline is turned off, every mesh must have a null or empty PostEffects name,
        // not just a different one.
        scene.SetSelectionOutline(false, Colors.Transparent);
        if (outline.IsRendering || scene.Meshes.Any(
                mesh => !string.IsNullOrEmpty(mesh.PostEffects)))
        {
            throw new InvalidDataException(
                "The live mesh highlight remained active after deselection.");
        }

        scene.SetWireframeOverlay(true);
        scene.SetContentOpacity(0.25);
        // A quarter of 255 is 63.75, so both 63 and 64 are accepted to allow rounding or
        // truncation of the wire color alpha.
        if (scene.Meshes.Any(mesh => mesh.WireframeColor.A is < 63 or > 64))
        {
            throw new InvalidDataException(
                "The live wire overlay did not inherit the model opacity used by its cached preview.");
        }

        scene.SetContentOpacity(1.0);
    }

    /// <summary>
    /// Returns the number of visible outline pixels, which is 24 when every check passes.
    /// </summary>
    private static int ValidateModelSelectionSilhouette()
    {
        var source = new byte[9 * 9 * 4];
        // Only the centre pixel (4,4) is opaque: (4*9+4)*4+3 = 163 is its alpha byte. All other
        // pixels stay fully transparent.
        source[(4 * 9 + 4) * 4 + 3] = 255;
        var sourceBitmap = BitmapSource.Create(
            9, 9, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, source, 9 * 4);
        sourceBitmap.Freeze();
        var color = Color.FromArgb(220, 0x33, 0xAA, 0xFF);
        var outline = BoardCanvas.CreateModelSilhouetteOutline(
            sourceBitmap, 2, color);
        var stride = outline.PixelWidth * 4;
        var outlinePixels = new byte[stride * outline.PixelHeight];
        outline.CopyPixels(outlinePixels, stride, 0);

        var visibleOutlinePixels = 0;
        // Every pixel with any alpha must carry the exact selection BGRA, so the outline has no
        // soft edges or faded pixels.
        for (var i = 0; i < outlinePixels.Length; i += 4)
        {
            if (outlinePixels[i + 3] == 0)
                continue;
            visibleOutlinePixels++;
            if (outlinePixels[i] != color.B ||
                outlinePixels[i + 1] != color.G ||
                outlinePixels[i + 2] != color.R ||
                outlinePixels[i + 3] != color.A)
            {
                throw new InvalidDataException(
                    "The model silhouette outline lost its selection color or opacity.");
            }
        }
        // With a width of 2 the outline grows by 2 on each side (9+2+2 = 13). Pixel (6,6) is the
        // source centre shifted by 2 on both axes, and it must stay empty so only the ring is
        // drawn. Byte 3 is the alpha of the top-left corner.
        var outlineCenterOffset = (6 * stride) + (6 * 4) + 3;
        if (outline.PixelWidth is not 13
            || outline.PixelHeight is not 13
            || visibleOutlinePixels is not 24
            || outlinePixels[outlineCenterOffset] is not 0
            || outlinePixels[3] is not 0)
        {
            throw new InvalidDataException(
                "The model selection highlight did not follow the preview alpha silhouette.");
        }

        // Two requests with the same bitmap, width and color made while the work is still pending
        // must return the same task instance.
        var pendingOutline = BoardCanvas.RequestModelSilhouetteOutline(
            sourceBitmap, 2, color);
        if (!ReferenceEquals(
                pendingOutline,
                BoardCanvas.RequestModelSilhouetteOutline(sourceBitmap, 2, color)))
        {
            throw new InvalidDataException(
                "Concurrent silhouette requests did not share their pending work.");
        }
        // The worker result must be frozen and byte-for-byte equal to the synchronous
        // CreateModelSilhouetteOutline output above.
        WaitWithDispatcher(pendingOutline);
        var workerOutline = pendingOutline.Result;
        var workerOutlinePixels = new byte[outlinePixels.Length];
        workerOutline?.CopyPixels(workerOutlinePixels, stride, 0);
        if (workerOutline is null ||
            !workerOutline.IsFrozen ||
            !outlinePixels.AsSpan().SequenceEqual(workerOutlinePixels))
        {
            throw new InvalidDataException(
                "Worker-generated silhouette pixels differ from the established selection outline.");
        }

        // This order tests the cache limit of two. First, width 3 completes. Then width 2 is
        // requested again, which makes it recent. Then width 4 completes. Widths 2 and 4 must come
        // back as the same instances, and width 3 must have been dropped and give a new task.
        // Without the re-request of width 2, width 3 would be more recent than width 2.
        var newerOutline = BoardCanvas.RequestModelSilhouetteOutline(
            sourceBitmap, 3, color);
        WaitWithDispatcher(newerOutline);
        BoardCanvas.RequestModelSilhouetteOutline(sourceBitmap, 2, color);
        var thirdOutline = BoardCanvas.RequestModelSilhouetteOutline(
            sourceBitmap, 4, color);
        WaitWithDispatcher(thirdOutline);
        if (!ReferenceEquals(
                pendingOutline,
                BoardCanvas.RequestModelSilhouetteOutline(sourceBitmap, 2, color)) ||
            !ReferenceEquals(
                thirdOutline,
                BoardCanvas.RequestModelSilhouetteOutline(sourceBitmap, 4, color)) ||
            ReferenceEquals(
                newerOutline,
                BoardCanvas.RequestModelSilhouetteOutline(sourceBitmap, 3, color)))
        {
            throw new InvalidDataException(
                "The silhouette cache did not retain only its two most recently used completed variants.");
        }

        const int denseWidth = 768, denseHeight = 512;
        var denseSource = new byte[denseWidth * denseHeight * 4];
        // The alpha pattern varies across the whole image, for example (1*19 + 1*31) % 256 = 50 at
        // (1,1), so nearly every pixel is partly opaque and the width-12 outline is costly to
        // build.
        for (var y = 0; y < denseHeight; y++)
        {
            for (var x = 0; x < denseWidth; x++)
                denseSource[(y * denseWidth + x) * 4 + 3] = (byte)((x * 19 + y * 31) % 256);
        }
        var denseBitmap = BitmapSource.Create(
            denseWidth,
            denseHeight,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            denseSource,
            denseWidth * 4);
        denseBitmap.Freeze();
        var denseOutline = BoardCanvas.RequestModelSilhouetteOutline(
            denseBitmap, 12, color);
        var inputRanDuringPreparation = false;
        // The Input-priority callback is queued before the wait. It records whether the outline
        // was still incomplete when it ran. If the work finished on the UI thread first, or before
        // input got a turn, the flag stays false and the check fails.
        Dispatcher.CurrentDispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => inputRanDuringPreparation = !denseOutline.IsCompleted));
        WaitWithDispatcher(denseOutline);
        if (!inputRanDuringPreparation || denseOutline.Result?.IsFrozen != true)
        {
            throw new InvalidDataException(
                "Dense selection-outline preparation blocked the UI input dispatcher.");
        }

        return visibleOutlinePixels;
    }

    /// <summary>
    /// Renders every Model3DRenderMode with the same camera, size and lighting arguments, so the
    /// modes can be compared with each other. Each mode needs at least 20 visible pixels. Wireframe
    /// must cover less than 90% of the alpha that Clay covers, and it must have at least 100 partly
    /// transparent pixels. The wireframe image is saved as a PNG, and its visible pixel count is
    /// returned.
    /// </summary>
    private static int ValidateRenderModePreviews(
        Model3DPreviewService service,
        System.Windows.Media.Media3D.Model3DGroup model,
        string outputDirectory,
        out int wireframePartialAlphaPixels)
    {
        var previews = Enum.GetValues<Model3DRenderMode>().ToDictionary(
            mode => mode,
            mode => service.CreatePreviewBitmap(
                model, yaw: 37, pitch: -21, 1d,
                UvCheckerTileWidth, 240, new ModelMaterialSettings(),
                true, true, 73d, mode, null));
        var renderedPixels = previews.ToDictionary(
            pair => pair.Key,
            pair => CountVisiblePixels(pair.Value));
        var alphaByMode = previews.ToDictionary(
            pair => pair.Key,
            pair => MeasureAlphaCoverage(pair.Value));

        var wirePath = Path.Combine(outputDirectory, "model-smoke-wireframe.png");
        SavePng(previews[Model3DRenderMode.Wireframe], wirePath);
        // The Solid field of MeasureAlphaCoverage counts pixels whose alpha is strictly between 0
        // and 255, so this out value is the number of partly transparent wire pixels.
        wireframePartialAlphaPixels = alphaByMode[Model3DRenderMode.Wireframe].Solid;
        if (renderedPixels.Any(pair => pair.Value < 20) ||
            alphaByMode[Model3DRenderMode.Wireframe].Covered >=
            alphaByMode[Model3DRenderMode.Clay].Covered * 0.9 ||
            wireframePartialAlphaPixels < 100)
        {
            throw new InvalidDataException(
                "The cached render modes did not produce a visible solid/wire-compatible model: " +
                string.Join(", ", renderedPixels.Select(
                    pair => $"{pair.Key}={pair.Value}/" +
                            $"{alphaByMode[pair.Key].Covered:F1}")) +
                $", wirePartialAlpha={wireframePartialAlphaPixels}");
        }

        return renderedPixels[Model3DRenderMode.Wireframe];
    }

    /// <summary>
    /// The source is converted to Bgra32 so that every fourth byte, starting at offset 3, is alpha.
    /// Covered adds up alpha/255, so an opaque pixel and a pixel with alpha 128 give 1 + 0.502 =
    /// 1.502 equivalent opaque pixels.
    /// </summary>
    private static (int Solid, double Covered) MeasureAlphaCoverage(BitmapSource source)
    {
        var bgra = new FormatConvertedBitmap(
            source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var stride = bgra.PixelWidth * 4;
        var pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);

        var solid = 0;
        long covered = 0;
        for (var offset = 3; offset < pixels.Length; offset += 4)
        {
            var alpha = pixels[offset];
            if (alpha is > 0 and < 255)
                solid++;
            covered += alpha;
        }

        return (solid, covered / 255d);
    }

    /// <summary>
    /// Checks the built-in cylinder, a legacy shared-vertex cylinder, a connected smooth fan, the
    /// built-in cube, and a scaled triangle with authored normals. The result holds the cap/wall
    /// split counts of the two cylinders.
    /// </summary>
    private static ModelLightingProbe ValidatePrimitiveNormalsAndLighting(
        Model3DPreviewService service,
        string cylinderPath,
        string outputDirectory)
    {
        const double viewWidth = 640;
        const double viewHeight = 420;

        var cylinderModel = service.LoadNormalizedModel(cylinderPath);
        var lightingPath = Path.Combine(outputDirectory, "model-smoke-cylinder-lighting.png");
        int capWallSplits;
        int legacyCapWallSplits;
        using (var scene = Model3DPbrMaterialPipeline.CreateScene(
                   cylinderModel,
                   new ModelMaterialSettings(),
                   yawDegrees: 28,
                   pitchDegrees: 62,
                   zoom: 1.0,
                   threePointLighting: true,
                   orbitLightAngleDegrees: 0,
                   wireframeOnly: false,
                   materialShowcase: false,
                   preparedMaterial: null))
        {
            // The default ModelMaterialSettings are expected to bind no texture map, so the
            // capture shows lighting alone.
            if (scene.ActiveMapCount != 0)
                throw new InvalidDataException(
                    "The neutral lighting probe unexpectedly bound a texture map.");
            capWallSplits = CountCapWallNormalSplits(
                scene, "built-in cylinder");
            if (capWallSplits < 40)
                throw new InvalidDataException(
                    $"The built-in cylinder blended its cap and wall normals " +
                    $"({capWallSplits} hard-edge splits).");
            SavePng(Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                scene, (int)viewWidth, (int)viewHeight), lightingPath);
        }

        // The capture must have a transparent background, so each corner alpha read back from the
        // PNG must be 0.
        if (!File.Exists(lightingPath) ||
            new FileInfo(lightingPath).Length < 1024 ||
            ReadCornerAlphas(lightingPath).Any(alpha => alpha != 0))
        {
            throw new InvalidDataException(
                "The corrected neutral cylinder lighting capture was incomplete.");
        }
        using (var legacyScene = Model3DPbrMaterialPipeline.CreateScene(
                   CreateLegacySharedCylinderModel(),
                   new ModelMaterialSettings(),
                   yawDegrees: 0,
                   pitchDegrees: 0,
                   zoom: 1.0,
                   threePointLighting: true,
                   orbitLightAngleDegrees: 0,
                   wireframeOnly: false,
                   materialShowcase: false,
                   preparedMaterial: null))
        {
            legacyCapWallSplits = CountCapWallNormalSplits(
                legacyScene, "legacy shared-vertex cylinder");
            if (legacyCapWallSplits < 40)
                throw new InvalidDataException(
                    $"The missing-normal compatibility path blended legacy cap " +
                    $"and wall normals ({legacyCapWallSplits} hard-edge splits).");
        }
        ValidateConnectedSmoothFan();

        // The cube .obj is expected to sit in the same directory as the cylinder file.
        var cubePath = Path.Combine(
            Path.GetDirectoryName(cylinderPath)!, BuiltInModelPrimitive.Cube + ".obj");
        using (var cubeScene = Model3DPbrMaterialPipeline.CreateScene(
                   service.LoadNormalizedModel(cubePath), new ModelMaterialSettings(),
                   yawDegrees: 0, pitchDegrees: 0, zoom: 1, threePointLighting: true,
                   orbitLightAngleDegrees: 0, wireframeOnly: false,
                   materialShowcase: false, preparedMaterial: null))
        {
            var cubeNormals = cubeScene.Meshes.SelectMany(mesh => mesh.Geometry switch
            {
                HelixToolkit.SharpDX.MeshGeometry3D { Normals: { } normals } => normals,
                _ => throw new InvalidDataException("The cube lighting probe did not contain PBR normals.")
            }).ToArray();
            // Each normal must point along one axis: its largest component is at least 0.999 and
            // the sum of absolute values is at most 1.001. A blended corner normal such as (0.577,
            // 0.577, 0.577) has a largest component of only 0.577 and fails.
            if (cubeNormals.Length == 0 ||
                cubeNormals.Any(normal =>
                    Math.Max(Math.Abs(normal.X), Math.Max(Math.Abs(normal.Y), Math.Abs(normal.Z))) < 0.999f ||
                    Math.Abs(normal.X) + Math.Abs(normal.Y) + Math.Abs(normal.Z) > 1.001f))
            {
                throw new InvalidDataException(
                    "The built-in cube blended normals across its hard face corners.");
            }
        }
        // Normals are transformed by the inverse transpose of the model transform. For
        // ScaleTransform3D(2, 1, 0.5) that is a scale by (0.5, 1, 2), so (1,1,1) should become the
        // normalized (0.5, 1, 2).
        var authoredNormal = new System.Windows.Media.Media3D.Vector3D(1, 1, 1);
        authoredNormal.Normalize();
        var authoredTriangle = new System.Windows.Media.Media3D.MeshGeometry3D
        {
            Positions =
            [
                new(0, 0, 0), new(1, 0, 0), new(0, 1, 0)
            ],
            TriangleIndices = [0, 1, 2],
            Normals = [authoredNormal, authoredNormal, authoredNormal]
        };
        using (var authoredScene = Model3DPbrMaterialPipeline.CreateScene(
                   new System.Windows.Media.Media3D.Model3DGroup
                   {
                       Children =
                       {
                           new System.Windows.Media.Media3D.GeometryModel3D
                           {
                               Geometry = authoredTriangle,
                               Transform = new System.Windows.Media.Media3D.ScaleTransform3D(2, 1, 0.5)
                           }
                       }
                   },
                   new ModelMaterialSettings(), yawDegrees: 0, pitchDegrees: 0, zoom: 1,
                   threePointLighting: true, orbitLightAngleDegrees: 0,
                   wireframeOnly: false, materialShowcase: false,
                   preparedMaterial: null))
        {
            // Single requires the one GeometryModel3D to produce exactly one PBR mesh.
            var normals = authoredScene.Meshes.Single().Geometry
                is HelixToolkit.SharpDX.MeshGeometry3D { Normals: { } values }
                ? values
                : throw new InvalidDataException("The authored-normal probe did not contain PBR normals.");
            var expectedNormal = Vector3.Normalize(new Vector3(0.5f, 1f, 2f));
            // An empty list would make Min throw, so negative infinity is used instead, and that
            // fails the alignment test.
            var alignment = normals.Count == 0
                ? float.NegativeInfinity
                : normals.Min(normal => Vector3.Dot(normal, expectedNormal));
            if (normals.Count != 3 || alignment < 0.999f)
            {
                throw new InvalidDataException(
                    "The PBR boundary discarded or incorrectly transformed authored normals " +
                    $"(alignment={alignment:0.####}).");
            }
        }

        return new ModelLightingProbe(capWallSplits, legacyCapWallSplits);
    }

    /// <summary>
    /// First, every vertex must be either a cap vertex or a wall vertex. A cap vertex has
    /// |normal.Y| of at least 0.98, lies at the top or bottom Y with a matching sign, and points up
    /// at the top and down at the bottom. A wall vertex has |normal.Y| of at most 0.05 and a normal
    /// that points outward along its radius. Any normal in between throws. The method then returns
    /// how many distinct positions carry both kinds of normal, meaning duplicated vertices that
    /// give a hard edge.
    /// </summary>
    private static int CountCapWallNormalSplits(
        Model3DPbrScene scene,
        string probeName)
    {
        // Zip pairs each position with the normal at the same index and stops at the shorter list.
        // A mesh without normals or positions throws.
        var vertices = scene.Meshes.SelectMany(mesh => mesh.Geometry switch
        {
            HelixToolkit.SharpDX.MeshGeometry3D { Positions: { } positions, Normals: { } normals } =>
                positions.Zip(normals, (position, normal) => (Position: position, Normal: normal)),
            _ => throw new InvalidDataException(
                $"The {probeName} probe did not contain complete PBR geometry.")
        }).ToArray();
        var minimumY = vertices.Min(entry => entry.Position.Y);
        var maximumY = vertices.Max(entry => entry.Position.Y);
        // The tolerance is 0.1% of the height but never below 0.0001, so a height of 2 gives
        // 0.002.
        var tolerance = Math.Max(0.0001f, (maximumY - minimumY) * 0.001f);

        foreach (var entry in vertices)
        {
            var position = entry.Position;
            var normal = entry.Normal;
            if (Math.Abs(normal.Y) >= 0.98f)
            {
                var atTopCap = Math.Abs(position.Y - maximumY) <= tolerance && normal.Y >= 0.98f;
                var atBottomCap = Math.Abs(position.Y - minimumY) <= tolerance && normal.Y <= -0.98f;
                if (!atTopCap && !atBottomCap)
                    throw new InvalidDataException(
                        $"The {probeName} cap normal was not signed along its cap axis.");
                continue;
            }

            if (Math.Abs(normal.Y) > 0.05f)
                throw new InvalidDataException(
                    $"The {probeName} wall retained a blended axial normal.");
            var radial = new Vector3(position.X, 0, position.Z);
            // A wall vertex on the Y axis has no radial direction, so it is rejected rather than
            // normalized.
            if (radial.LengthSquared() <= 0.00000001f ||
                Vector3.Dot(Vector3.Normalize(radial), normal) < 0.98f)
            {
                throw new InvalidDataException(
                    $"The {probeName} wall normal was not outward and radial.");
            }
        }

        // Positions are rounded to 1e-4 before grouping. For example, a rim point stored once with
        // normal (0,1,0) and once with (1,0,0) forms one group and counts as one split.
        return vertices
            .GroupBy(entry => (
                X: (int)Math.Round(entry.Position.X * 10000f),
                Y: (int)Math.Round(entry.Position.Y * 10000f),
                Z: (int)Math.Round(entry.Position.Z * 10000f)))
            .Count(group =>
                group.Any(entry => Math.Abs(entry.Normal.Y) >= 0.98f) &&
                group.Any(entry => Math.Abs(entry.Normal.Y) <= 0.05f));
    }
}
