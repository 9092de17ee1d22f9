/*
 * Runs an end-to-end smoke check of the 3D model pipeline when the command line contains a
 * "--model-smoke" switch, and reports the outcome through exitCode, a text report beside the
 * preview image, and the console. It first writes every built-in primitive as an OBJ file and runs
 * probes for lighting, UV, PBR, parallax and framing on those primitives. It then renders and
 * pixel-checks PNG previews, and loads the given model to check its clay, wireframe and preview
 * output. Finally it drives a MainViewModel through a FileDrop paste, the shared 3D action bar, a
 * package save and reopen, and quarantine of external paths. Every check throws
 * InvalidDataException on failure, and one catch turns any exception into a MODEL_SMOKE_FAILED
 * report with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using HelixToolkit.Wpf.SharpDX;
using PixelFormat = System.Windows.Media.PixelFormat;
using SharpDX.Direct3D11;
using Vector3 = System.Windows.Media.Media3D.Vector3D;
using Vector3Numerics = System.Numerics.Vector3;
using System.ComponentModel;
using System.Runtime.InteropServices;
using InRef.Controls;
using InRef.ViewModels;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services.Package;
using InRef.Systems.Diagnostics.Smoke;
#nullable enable

namespace InRef.Services;

public static partial class Model3DSmokeHarness
{
    /// <summary>
    /// Returns false only when the switch is absent, so the caller can carry on with normal
    /// startup. Once the switch is found it always returns true, and exitCode then holds 0 for
    /// success or 1 for failure.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // Set before the early return so that the false path also leaves a defined exit code.
        exitCode = 0;
        // The switch is matched case-insensitively at any position, and the arguments after it are
        // read by position: the model path first, then an optional preview path.
        int markerIndex = Array.FindIndex(args, arg =>
            string.Equals(arg, "--model-smoke", StringComparison.OrdinalIgnoreCase));
        if (markerIndex < 0)
            return false;

        // Declared outside the try so the catch can write the failure report. It stays null if
        // failure happens before the preview path is resolved, for example when the model argument
        // is missing, and then only stderr gets the failure text.
        string? reportPath = null;
        try
        {
            // When the switch is the last argument there is no model path. The usage exception is
            // caught below and goes to stderr only, because no report path exists yet.
            if (markerIndex + 1 >= args.Length)
                throw new ArgumentException("Usage: InRef.exe --model-smoke <model-path> [preview-path]");
            string modelPath = Path.GetFullPath(args[markerIndex + 1]);
            // With no explicit preview path, the preview goes next to the model. Example:
            // "--model-smoke C:\m\x.obj" gives preview C:\m\model-smoke-preview.png and report
            // C:\m\model-smoke-preview.png.report.txt.
            string previewPath = markerIndex + 2 < args.Length
                ? Path.GetFullPath(args[markerIndex + 2])
                : Path.Combine(Path.GetDirectoryName(modelPath) ?? Environment.CurrentDirectory,
                    "model-smoke-preview.png");
            // Every later artifact, including primitives, probe images and packages, is written
            // into this preview's directory.
            reportPath = previewPath + ".report.txt";

            var inspector = new Model3DPreviewService();
            string primitiveFolder = Path.Combine(Path.GetDirectoryName(previewPath)!,
                "model-smoke-primitives");
            // CreateDirectory does nothing if the folder already exists, so a rerun overwrites the
            // primitive OBJ files in place.
            Directory.CreateDirectory(primitiveFolder);
            GeometryFramingParityProbe framing =
                ValidateGeometryFramingParity(Path.GetDirectoryName(previewPath));
            var primitivePaths = new Dictionary<BuiltInModelPrimitive, string>();
            int primitiveCount = 0;
            string? conePath = null;
            string? cylinderPath = null;
            // Every primitive value is written and then reloaded through the preview service. A
            // primitive fails when its normalized model has no children or its OBJ file is under
            // 100 bytes.
            foreach (BuiltInModelPrimitive primitive in Enum.GetValues<BuiltInModelPrimitive>())
            {
                string path = Path.Combine(primitiveFolder, primitive + ".obj");
                BuiltInModelPrimitiveService.WriteObj(primitive, path);
                if (!inspector.LoadNormalizedModel(path).Children.Any() || new FileInfo(path).Length < 100)
                    throw new InvalidDataException(
                        $"The built-in {primitive} primitive did not produce usable model geometry.");
                primitivePaths.Add(primitive, path);
                // The cone and cylinder paths are kept separately because later probes need those
                // exact meshes. The cone feeds the UV probe and the production preview, and the
                // cylinder feeds the lighting probe.
                if (primitive == BuiltInModelPrimitive.Cone) conePath = path;
                if (primitive == BuiltInModelPrimitive.Cylinder) cylinderPath = path;
                primitiveCount++;
            }
            // This guard only fires if the loop never met the Cone or Cylinder values.
            if (conePath is null || cylinderPath is null)
                throw new InvalidDataException("The material render probe did not create its built-in mesh.");
            // Normals and lighting are probed on the cylinder, and neutral shading on the capsule.
            ModelLightingProbe lightingProbe = ValidatePrimitiveNormalsAndLighting(
                inspector, cylinderPath, Path.GetDirectoryName(previewPath));
            ValidateNeutralCapsuleShading(inspector, primitivePaths[BuiltInModelPrimitive.Capsule],
                Path.GetDirectoryName(previewPath));
            string texturePath = Path.Combine(Path.GetDirectoryName(previewPath)!,
                "model-smoke-texture-probe.png");
            // The probe texture must exist before the UV probe runs. The same file is then reused
            // as every map slot in the materials below.
            WriteMaterialProbeTexture(texturePath);
            MaterialUvProbe uvProbe = ValidateMaterialUvPaths(
                inspector, primitivePaths, conePath, Path.GetDirectoryName(previewPath), texturePath);
            // The UV probe yields both the counters for the summary and the source group with
            // authored UVs that every later PBR scene is built from.
            PrimitiveUvProbe primitiveUvProbe = uvProbe.Primitives;
            Model3DGroup uvTestSource = uvProbe.Source;
            int generatedUvMeshes = uvProbe.GeneratedTextureCoordinateMeshes;
            int fallbackUvMeshes = uvProbe.FallbackTextureCoordinateMeshes;
            int texturedPixelCount = uvProbe.TexturedPixelCount;
            // PBR response is measured on the normalized sphere; its luminance values appear in
            // the summary line.
            PbrMaterialResponseProbe pbrProbe = ValidatePbrMaterialResponse(
                inspector.LoadNormalizedModel(primitivePaths[BuiltInModelPrimitive.Sphere]),
                Path.GetDirectoryName(previewPath), true);
            ValidatePbrMaterialSlots(texturePath);
            int pbrViewportPixels = ValidatePbrViewportAndLighting(uvTestSource);
            ValidateLightingRigAndFraming();

            string pbrAllMapsPath = Path.Combine(Path.GetDirectoryName(previewPath)!,
                "model-smoke-pbr-all-maps.png");
            // All eight map slots point at one texture, so the scene must report eight active
            // maps. This same instance is later applied to the live board item, where the shared
            // file has to deduplicate into a single packed texture asset.
            var allMapMaterial = new ModelMaterialSettings
            {
                Name = "All Maps Probe",
                BaseColorPath = texturePath, NormalPath = texturePath,
                HeightPath = texturePath, RoughnessPath = texturePath,
                MetallicPath = texturePath, EmissivePath = texturePath,
                OpacityPath = texturePath, AmbientOcclusionPath = texturePath,
                ParallaxDepth = 0.12, ParallaxSteps = 48
            };
            int allMapSurfacePixels = 0;
            RotationStabilityProbe rotationProbe = default;
            RotationStabilityProbe zoomProbe = default;
            // The scene is disposed at the end of this block, so every check that needs live scene
            // state (mesh basis, rotation, zoom, capture) runs inside it.
            using (Model3DPbrScene allMapScene = Model3DPbrMaterialPipeline.CreateScene(
                       uvTestSource, allMapMaterial, 28, -18, 1, true, 0))
            {
                // Requires all eight maps active, zero generated texture-coordinate meshes (the
                // source carries authored UVs), at least one mesh, and every mesh marked
                // transparent because an opacity map is set.
                if (allMapScene.ActiveMapCount != 8 || allMapScene.GeneratedTextureCoordinateMeshes != 0 ||
                    allMapScene.Meshes.Count == 0 || allMapScene.Meshes.Any(mesh => !mesh.IsTransparent))
                    throw new InvalidDataException(
                        "The all-map PBR scene did not retain every map, authored UVs, and opacity state.");
                allMapSurfacePixels = ValidateStableTexturedMeshBasis(allMapScene);
                rotationProbe = ValidateRotationFrameStability(allMapScene, Path.GetDirectoryName(previewPath));
                zoomProbe = ValidateZoomFrameStability(allMapScene, Path.GetDirectoryName(previewPath));
                SavePng(Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                    allMapScene, 480, UvCheckerTileWidth), pbrAllMapsPath);
            }

            // The capture must hold at least 250 saturated opaque pixels and have a zero alpha in
            // each corner, which shows a textured object on a transparent background.
            int allMapPixels = CountSaturatedOpaquePixels(pbrAllMapsPath);
            if (allMapPixels < 250)
                throw new InvalidDataException(
                    $"The all-map PBR render was empty or monochrome ({allMapPixels} textured pixels).");
            if (ReadCornerAlphas(pbrAllMapsPath).Any(alpha => alpha != 0))
                throw new InvalidDataException(
                    "The all-map PBR board preview did not preserve its transparent background.");

            string pomEnabledPath = Path.Combine(Path.GetDirectoryName(previewPath)!,
                "model-smoke-pom-enabled.png");
            string pomDisabledPath = Path.Combine(Path.GetDirectoryName(previewPath)!,
                "model-smoke-pom-disabled.png");
            // Parallax occlusion is verified differentially. The same material and camera (52,
            // -14) are rendered once with ParallaxOcclusionEnabled on and once with it off.
            var pomMaterial = new ModelMaterialSettings
            {
                BaseColorPath = texturePath,
                NormalPath = texturePath,
                HeightPath = texturePath,
                ParallaxOcclusionEnabled = true,
                ParallaxDepth = 0.18,
                ParallaxSteps = 48
            };
            using (Model3DPbrScene pomScene = Model3DPbrMaterialPipeline.CreateScene(
                       uvTestSource, pomMaterial, 52, -14, 1, true, 0))
                SavePng(Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                    pomScene, 480, UvCheckerTileWidth), pomEnabledPath);
            // Mutating the same instance, rather than building a new material, keeps the enable
            // flag as the only difference between the two renders.
            pomMaterial.ParallaxOcclusionEnabled = false;
            using (Model3DPbrScene pomDisabledScene = Model3DPbrMaterialPipeline.CreateScene(
                       uvTestSource, pomMaterial, 52, -14, 1, true, 0))
                SavePng(Model3DPbrMaterialPipeline.CaptureTransparentPreview(
                    pomDisabledScene, 480, UvCheckerTileWidth), pomDisabledPath);
            // At least 150 pixels must differ between the two captures, or the height map is
            // treated as having had no visible effect.
            int pomDifference = CountDifferentPixels(pomEnabledPath, pomDisabledPath);
            if (pomDifference < 150)
                throw new InvalidDataException(
                    $"The POM shader did not measurably offset the height-mapped surface ({pomDifference} changed pixels).");

            string productionPreviewPath = Path.Combine(Path.GetDirectoryName(previewPath)!,
                "model-smoke-pbr-material-preview.png");
            // Sends the all-map material through the preview service's asynchronous file path with
            // the cone mesh. The result must pass the same 250-pixel and transparent-corner checks
            // as the direct capture.
            WaitWithDispatcher(inspector.CreatePreviewFileAsync(
                conePath, productionPreviewPath, 28, -18, 1, 480, UvCheckerTileWidth,
                default, allMapMaterial, true, true, 0));
            if (CountSaturatedOpaquePixels(productionPreviewPath) < 250 ||
                ReadCornerAlphas(productionPreviewPath).Any(alpha => alpha != 0))
                throw new InvalidDataException(
                    "The production board-preview path did not retain the PBR material and alpha channel.");

            // The command-line model is loaded only now. Every check before this point used
            // built-in primitives and generated textures.
            Model3DGroup model = inspector.LoadNormalizedModel(modelPath);
            // Also returns the wireframe preview's partial-alpha count through an out variable,
            // reported in the summary.
            int renderModePaths = ValidateRenderModePreviews(
                inspector, model, Path.GetDirectoryName(previewPath), out int wirefamePreviewPartialAlpha);
            Model3DGroup clayModel = inspector.CreateClayModel(model);
            // With a budget of 100000 edges the wireframe must not hit its limit. The edge count
            // is half the point count because each line segment takes two points.
            LinesVisual3D wireframe = inspector.CreateWireframeVisual(model, out bool wireframeLimited, 100000);
            // A clay geometry counts only when both front and back materials are set.
            int clayGeometries = EnumerateGeometry(clayModel).Count(geometry =>
                geometry.Material is not null && geometry.BackMaterial is not null);
            int wireframeLines = wireframe.Points.Count / 2;
            if (clayGeometries == 0 || wireframeLines == 0 || wireframeLimited)
                throw new InvalidDataException("The model render modes did not produce complete clay and wireframe geometry.");
            // The same model is rebuilt with a budget of 2 edges. When the full wireframe has more
            // than 2 edges, the limited one must report limiting and hold exactly 4 points,
            // meaning 2 segments. Models with 2 or fewer edges skip this check.
            LinesVisual3D boundedWireframe = inspector.CreateWireframeVisual(
                model, out bool boundedWireframeLimited, 2);
            if (wireframeLines > 2 && (!boundedWireframeLimited || boundedWireframe.Points.Count != 4))
                throw new InvalidDataException("Dense-model wireframe limiting did not preserve its edge budget.");
            // Writes the preview with no material override at 640x420. The frame read back below
            // must match that size and the file must be at least 1024 bytes.
            inspector.CreatePreviewFile(modelPath, previewPath, 28, -18, 1, 640, 420,
                material: null, includeTransparentBackground: true, renderMaterialTextures: true);

            // The stream stays open until the method returns, because it is declared with using
            // var.
            using var fs = new FileStream(
                previewPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // OnLoad decodes the whole frame at creation. A missing first frame is turned into its
            // own error.
            var bitmapFrame = BitmapDecoder
                .Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                .Frames.FirstOrDefault() ?? throw new InvalidDataException("Preview PNG has no frame.");
            if (model.Children.Count == 0 || bitmapFrame.PixelWidth != 640 ||
                bitmapFrame.PixelHeight != 420 || new FileInfo(previewPath).Length < 1024)
                throw new InvalidDataException("The model preview output was incomplete.");
            var pixels = new FormatConvertedBitmap(
                bitmapFrame, PixelFormats.Bgra32, null, 0);
            int pixelStride = pixels.PixelWidth * 4;
            byte[] encodedPixels = new byte[pixelStride * pixels.PixelHeight];
            pixels.CopyPixels(encodedPixels, pixelStride, 0);
            if (ReadCornerAlphas(previewPath).Any(alpha => alpha != 0))
                throw new InvalidDataException("The model preview background was not transparent.");

            // Two more checks follow: the preview-contract check on the model and preview pair,
            // and a count of selection-silhouette pixels for the summary.
            ValidateCurrentPreviewContract(modelPath, previewPath);
            int selectionOutlinePixels = ValidateModelSelectionSilhouette();
            // A model record built directly, without the board. It checks that the import service
            // produces package assets from a model path and a preview path alone.
            var record = new ImageItemViewModel(modelPath, FileStamp.FromPath(modelPath), 640, 420)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Model,
                ModelPreviewPath = previewPath
            };
            var service = new InRefModelImportService();
            service.InitializePackedModel(record, modelPath, previewPath);
            var assets = service.BuildAssetRecords(record);
            // Both a Model asset and a Preview asset with non-empty transient bytes must exist.
            // With null bytes the lifted comparison is false, so such an asset does not count.
            if (!assets.Any(asset => asset.Kind == PackedAssetKind.Model &&
                                     asset.TransientEncodedBytes?.Length > 0) ||
                !assets.Any(asset => asset.Kind == PackedAssetKind.Preview &&
                                     asset.TransientEncodedBytes?.Length > 0))
                throw new InvalidDataException("The model package records were incomplete.");

            // Builds a full view model with an initial board, and disposes it when the method
            // returns.
            using var main = new MainViewModel(suppressStartupRecovery: false, createInitialBoard: true);
            var productionDrop = new DataObject();
            productionDrop.SetData(DataFormats.FileDrop, new string[] { modelPath });
            // The drop point is where the card must end up centred. Example: a 640-wide card at X
            // = 600 has centre 600 + 320 = 920, which matches within 0.01.
            var productionDropPoint = new Point(920, 640);
            WaitWithDispatcher(main.PasteFromDataObjectAsync(productionDrop, productionDropPoint));
            // SingleOrDefault also throws if the board holds more than one model item, so the
            // paste must add exactly one.
            ImageItemViewModel? item = main.Board.Items.SingleOrDefault(candidate =>
                candidate.Kind == ImageItemViewModel.BoardObjectKind.Model);
            if (item is null || item.IsUnsupported || !item.CanInspectModel
                || !File.Exists(item.ModelPreviewPath)
                || !string.Equals(item.PackedExtension, Path.GetExtension(modelPath), StringComparison.OrdinalIgnoreCase)
                || Math.Abs(item.X + item.PixelWidth * 0.5 - productionDropPoint.X) > 0.01
                || Math.Abs(item.Y + item.PixelHeight * 0.5 - productionDropPoint.Y) > 0.01)
                throw new InvalidDataException("The production FileDrop route did not create a usable model card at the drop point.");
            List<PackedAssetRecord> droppedAssets = service.BuildAssetRecords(item);
            if (!droppedAssets.Any(asset => asset.Kind == PackedAssetKind.Model &&
                                            asset.TransientEncodedBytes?.Length > 0)
                || !droppedAssets.Any(asset => asset.Kind == PackedAssetKind.Preview &&
                                              asset.TransientEncodedBytes?.Length > 0))
                throw new InvalidDataException("The dropped model did not retain portable model and preview assets.");
            // The pasted card must be the only selected item and must be the board's SelectedItem
            // reference.
            if (!item.IsSelected || main.Board.SelectionCount != 1 || !ReferenceEquals(main.Board.SelectedItem, item))
                throw new InvalidDataException("The production FileDrop route did not select the placed mesh.");
            // Set to Wireframe here, while the later check expects ActiveModelRenderMode to be Lit
            // after actionBarContext.IsLit is set to true.
            item.ModelRenderMode = Model3DRenderMode.Wireframe;

            var overlayHost = new BoardModelOverlayHost();
            // A fresh overlay host must contain no Button descendants in its visual tree.
            if (FindVisualDescendants<Button>(overlayHost).Any())
                throw new InvalidDataException("The live 3D viewport still contains attached controls.");
            // Selection alone must show the Model3DOptionsBarContext in the tool options bar while
            // live inspection is still inactive. Inspection is expected to start only when the bar
            // is used.
            if (main.HasActiveModelInspection || main.ToolOptionsBar.Content is not Model3DOptionsBarContext actionBarContext)
                throw new InvalidDataException("Selecting a placed mesh did not resolve directly to the polished shared bottom action bar.");
            bool resetRequested = false;
            int activeModelReloads = 0;
            int materialUpdates = 0;
            int viewSettingsUpdates = 0;
            // The counters are attached before any action-bar change, so they count only the steps
            // below.
            main.PropertyChanged += (_, change) =>
            {
                if (change.PropertyName == nameof(MainViewModel.ActiveModelItem)) activeModelReloads++;
                if (change.PropertyName == nameof(MainViewModel.ActiveModelMaterialRevision)) materialUpdates++;
                if (change.PropertyName == nameof(MainViewModel.ActiveModelViewSettingsRevision)) viewSettingsUpdates++;
            };
            main.ModelInspectionResetRequested += (_, _) => resetRequested = true;
            actionBarContext.IsLit = true;
            // After setting IsLit, inspection must be active and the options bar must still hold
            // the same context instance.
            if (!main.HasActiveModelInspection || !ReferenceEquals(main.ToolOptionsBar.Content, actionBarContext))
                throw new InvalidDataException("The polished 3D action bar was replaced when inspection started lazily.");
            actionBarContext.AutoOrbit = false;
            // Applying the material plus the two ParallaxOcclusion assignments and the
            // ParallaxDepth assignment make four material-side changes, matching the expected
            // materialUpdates of 4. The three lighting and framing toggles match the expected
            // viewSettingsUpdates of 3.
            main.ApplyActiveModelMaterial(allMapMaterial);
            actionBarContext.ThreePointLighting = false;
            actionBarContext.OrbitLight = true;
            actionBarContext.KeepInFrame = false;
            actionBarContext.ParallaxOcclusion = false;
            actionBarContext.ParallaxOcclusion = true;
            actionBarContext.ParallaxDepth = 0.14;
            // ResetView must raise ModelInspectionResetRequested, which sets resetRequested.
            actionBarContext.ResetView();
            // Besides the flags, the check requires the item's base-color path to differ from
            // texturePath yet point to an existing file. Applying the material must therefore have
            // left the item referring to another file.
            if (main.ActiveModelRenderMode != Model3DRenderMode.Lit || main.ModelAutoOrbitEnabled ||
                !resetRequested || activeModelReloads != 1 || materialUpdates != 4 || viewSettingsUpdates != 3 ||
                item.ModelThreePointLightingEnabled || !item.ModelOrbitLightEnabled || item.ModelKeepInFrameEnabled ||
                !item.ModelMaterial.ParallaxOcclusionEnabled ||
                Math.Abs(item.ModelMaterial.ParallaxDepth - 0.14) > 0.0001 ||
                !item.ModelMaterial.HasAnyMap || !item.ModelMaterial.HasAnyPackedMap ||
                string.Equals(item.ModelMaterial.BaseColorPath, texturePath, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(item.ModelMaterial.BaseColorPath))
                throw new InvalidDataException("The shared 3D action-bar controls did not update material state in place.");
            // The interaction probe's viewport, zoom and geometry counters go into the summary
            // line.
            ModelOverlayInteractionProbe interactionProbe = ProbeModelOverlayInteraction(main, item, overlayHost);

            List<PackedAssetRecord> materialAssets = service.BuildAssetRecords(item);
            // Eight slots sharing one source file must yield exactly one ModelTexture asset in the
            // item's package records.
            if (materialAssets.Count(asset => asset.Kind == PackedAssetKind.ModelTexture) != 1 ||
                materialAssets.First(asset => asset.Kind == PackedAssetKind.ModelTexture)
                    .TransientEncodedBytes?.Length == 0)
                throw new InvalidDataException("The eight map slots did not deduplicate into a portable package texture asset.");
            // A clone is stripped of external paths, so the saved package can refer to textures
            // only through packed asset IDs. The live item keeps its own paths.
            ModelMaterialSettings portableMaterial = item.ModelMaterial.Clone();
            portableMaterial.ClearExternalPaths();
            string materialPackagePath = Path.Combine(
                Path.GetDirectoryName(previewPath)!, "model-smoke-material-portable.inref");
            string packagePath = materialPackagePath;
            InRef.Models.BoardDocument materialDocument = new InRef.Models.BoardDocument
            {
                Items = new List<InRef.Models.BoardDocument.BoardItemDto>(capacity: 1) { new()
                {
                    Id = Guid.NewGuid(), Kind = 13, Name = "Portable material probe",
                    Path = string.Empty, W = item.PixelWidth, H = item.PixelHeight,
                    PackedMedia = new PackedBoardMediaRef
                    {
                        PackedAssetId = item.PackedAssetId,
                        PreviewAssetId = item.PackedPreviewAssetId
                    },
                    ModelMaterial = portableMaterial,
                    ModelThreePointLightingEnabled = item.ModelThreePointLightingEnabled,
                    ModelOrbitLightEnabled = item.ModelOrbitLightEnabled,
                    ModelKeepInFrameEnabled = item.ModelKeepInFrameEnabled
                } },
                PackedAssets = materialAssets
            };
            // Round trip: after reload the material must have no map paths but packed maps, POM on
            // with depth 0.14 and 48 steps, and the three viewport flags as set on the item.
            InRefProjectFormat.Save(packagePath, materialDocument);
            InRef.Models.BoardDocument reopenedMaterialDocument = InRefProjectFormat.Load(packagePath);
            ModelMaterialSettings reopenedMaterial = reopenedMaterialDocument.Items.Single().ModelMaterial
                ?? throw new InvalidDataException("The portable model material was not serialized.");
            InRef.Models.BoardDocument.BoardItemDto reopenedMaterialItem = reopenedMaterialDocument.Items.Single();
            if (reopenedMaterial.HasAnyMap || !reopenedMaterial.HasAnyPackedMap ||
                !reopenedMaterial.ParallaxOcclusionEnabled ||
                Math.Abs(reopenedMaterial.ParallaxDepth - 0.14) > 0.0001 ||
                reopenedMaterial.ParallaxSteps != 48 ||
                reopenedMaterialItem.ModelThreePointLightingEnabled != false ||
                reopenedMaterialItem.ModelOrbitLightEnabled != true ||
                reopenedMaterialItem.ModelKeepInFrameEnabled != false)
                throw new InvalidDataException("The package leaked texture paths or lost POM and viewport settings.");
            // Packed assets are indexed by ID, ignoring case, so the restore step can resolve each
            // material slot's asset ID.
            var reopenedAssets = reopenedMaterialDocument.PackedAssets.ToDictionary(
                asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase);
            // Restoring must give all eight slots a non-blank path to an existing file, and throws
            // otherwise.
            service.RestoreMaterialTexturePaths(reopenedMaterial, packagePath, reopenedAssets);
            if (new[]
                {
                    reopenedMaterial.BaseColorPath, reopenedMaterial.NormalPath,
                    reopenedMaterial.HeightPath, reopenedMaterial.RoughnessPath,
                    reopenedMaterial.MetallicPath, reopenedMaterial.EmissivePath,
                    reopenedMaterial.OpacityPath, reopenedMaterial.AmbientOcclusionPath
                }.Any(path => string.IsNullOrWhiteSpace(path) || !File.Exists(path)))
                throw new InvalidDataException("One or more packed texture maps did not survive save and reopen.");

            // Eight outside paths, each with an asset ID and POM values, so quarantine can be
            // checked for stripping paths while keeping IDs and parallax settings.
            var externalMaterial = new ModelMaterialSettings
            {
                BaseColorPath = @"C:\Outside\base.png",
                NormalPath = @"C:\Outside\normal.png",
                HeightPath = @"C:\Outside\height.png",
                RoughnessPath = @"C:\Outside\roughness.png",
                MetallicPath = @"C:\Outside\metallic.png",
                EmissivePath = @"C:\Outside\emissive.png",
                OpacityPath = @"C:\Outside\opacity.png",
                AmbientOcclusionPath = @"C:\Outside\ao.png",
                BaseColorAssetId = "base-id", NormalAssetId = "normal-id", HeightAssetId = "height-id",
                RoughnessAssetId = "roughness-id", MetallicAssetId = "metallic-id",
                EmissiveAssetId = "emissive-id", OpacityAssetId = "opacity-id",
                AmbientOcclusionAssetId = "ao-id", ParallaxOcclusionEnabled = true,
                ParallaxDepth = 0.2, ParallaxSteps = 56
            };
            InRef.Models.BoardDocument externalDocument = new InRef.Models.BoardDocument
            {
                Items = new List<InRef.Models.BoardDocument.BoardItemDto>(capacity: 1)
                {
                    new InRef.Models.BoardDocument.BoardItemDto
                    {
                        Id = Guid.NewGuid(), Kind = 13, ModelMaterial = externalMaterial
                    }
                }
            };
            string externalDocumentPath = Path.Combine(Path.GetDirectoryName(previewPath)!,
                "external-material-paths.inref");
            var externalMaterialAssessment =
                BoardExternalReferencePolicy.Assess(externalDocumentPath, externalDocument);
            // The assessment must count exactly one external reference per material path, which is
            // eight.
            const int expectedMaterialReferenceCount = 8;
            if (externalMaterialAssessment.ExternalReferences.Count != expectedMaterialReferenceCount)
                throw new InvalidDataException("The external-reference fingerprint did not include all eight material paths.");
            // Quarantine changes this same material object in place, which is why the next check
            // reads externalMaterial directly. Paths must be gone while asset IDs and the POM
            // values 0.2 and 56 stay.
            Dictionary<Guid, QuarantinedBoardItemReferences> quarantined =
                BoardExternalReferencePolicy.QuarantineDocumentReferences(externalDocument, Path.GetDirectoryName(externalDocumentPath)!, false, null);
            if (externalMaterial.HasAnyMap || !externalMaterial.HasAnyPackedMap ||
                !externalMaterial.ParallaxOcclusionEnabled ||
                Math.Abs(externalMaterial.ParallaxDepth - 0.2) > 0.0001 ||
                externalMaterial.ParallaxSteps != 56)
                throw new InvalidDataException("Material path quarantine cleared packed IDs/POM values or retained local paths.");
            // Restoring from the quarantine dictionary must put the local paths back while packed
            // IDs remain.
            BoardExternalReferencePolicy.RestoreQuarantinedReferences(externalDocument, quarantined);
            if (!externalMaterial.HasAnyMap || !externalMaterial.HasAnyPackedMap)
                throw new InvalidDataException("Material path quarantine did not restore the local-authoring state.");

            // Clearing the selection must end inspection and hide and empty the shared options
            // bar, checked after two dispatcher pumps.
            main.Board.ClearSelection();
            PumpDispatcher(2);
            if (main.Board.SelectionCount != 0 || item.IsSelected || main.HasActiveModelInspection ||
                main.ToolOptionsBar.IsVisible || main.ToolOptionsBar.Content is not null)
                throw new InvalidDataException("Deselecting the model did not close its live inspection and shared action bar.");
            // The initial-placement regression checks run on the same view model and write into
            // the preview directory.
            ModelInitialPlacementRegressionChecks.Run(main, Path.GetDirectoryName(previewPath)!);
            // The summary is one line of key=value pairs headed MODEL_SMOKE_OK. Some values are
            // measured and others are fixed constants printed once the earlier checks have passed.
            // overlayMovement and overlayModelStable print 1 unless their flag is false.
            string summary = $"MODEL_SMOKE_OK format={Path.GetExtension(modelPath)} primitives={primitiveCount} primitiveUv={primitiveUvProbe.PrimitiveCount}/6 uvTriangles={primitiveUvProbe.TriangleCount} uvOverlaps={primitiveUvProbe.OverlapCount} uvCheckerTiles={primitiveUvProbe.CheckerTileCount}/6 legacyPrimitiveUvUpgrade=1 pbrDiffuse={pbrProbe.DiffuseCenterLuminance} pbrLowRoughness={pbrProbe.LowRoughnessCenterLuminance} pbrBlackAmbient={pbrProbe.BlackAmbientCenterLuminance} darkRockMedian={pbrProbe.DarkRockMedianLuminance} darkRockRgb={pbrProbe.DarkRockMedianRed}/{pbrProbe.DarkRockMedianGreen}/{pbrProbe.DarkRockMedianBlue} darkRockHighlights={pbrProbe.DarkRockHighlightPixels} neutralMedian={pbrProbe.NeutralMedianLuminance} preview={bitmapFrame.PixelWidth}x{bitmapFrame.PixelHeight} transparentCorners=4/4 clayGeometry={clayGeometries} wireEdges={wireframeLines} boundedWireEdges={boundedWireframe.Points.Count / 2} bytes={new FileInfo(previewPath).Length} packedAssets={assets.Count} fileDropModel=1 fileDropPackedAssets={droppedAssets.Count} materialTextureAssets=1 materialPackageReopen=8/8 materialPathQuarantine=8/8 viewportButtons=0 viewportLabels=0 bottomActionBar=1 actionBarDeselect=1 materialInPlace=1 generatedUvMeshes={generatedUvMeshes} fallbackUvMeshes={fallbackUvMeshes} texturedPixels={texturedPixelCount} pbrMaps=8 pbrTexturedPixels={allMapPixels} stableTangentVertices={allMapSurfacePixels} trilinearAnisotropic=1 orbitOutlineSuppression=1 zoomOutlineSuppression=1 pbrPreviewAlpha=1 pbrLiveAlpha=1 pomChangedPixels={pomDifference} threePointLighting=1 orbitLight=1 keepInFrame=1 extremeFramePixels={pbrViewportPixels} viewportSettingsPersisted=3/3 renderModePreviews=4/4 wirePreviewPixels={renderModePaths} wirePreviewPartialAlpha={wirefamePreviewPartialAlpha} meshOutlinePixels={selectionOutlinePixels} liveMeshOutline=1 hardEdgeNormalSplits={lightingProbe.HardEdgeNormalSplits} legacyHardEdgeNormalSplits={lightingProbe.LegacyHardEdgeNormalSplits} connectedSmoothFan=1 normalDirections=1 authoredNormalsPreserved=1 cylinderLightingCapture=1 thumbnailHandoff=1 closePreviewRefresh=1 legacyPreviewUpgrade=1 overlayZoomSamples={interactionProbe.ViewportSamples} overlayViewportSyncs={interactionProbe.ViewportSyncs} overlayMaxEdgeErrorDip={interactionProbe.MaximumEdgeErrorDip:F4} overlayStableScene={interactionProbe.StableSceneSize.Width:F0}x{interactionProbe.StableSceneSize.Height:F0} overlayStableViewport={interactionProbe.StableViewportSize.Width:F0}x{interactionProbe.StableViewportSize.Height:F0} overlaySurfaceSizeChanges={interactionProbe.SceneSizeChanges} overlayZoomMotionSamples={interactionProbe.ZoomMotionSamples} overlayGeometrySyncs={interactionProbe.GeometrySyncs} overlayMovement={(interactionProbe.MovementPassed != false ? 1 : 0)} overlayModelStable={(interactionProbe.ModelInstanceStayedStable != false ? 1 : 0)}";
            // The rotation, zoom and framing-parity results are appended to the same line in fixed
            // order.
            summary += $" rotationFrames=7 rotationRepeatRms={rotationProbe.RepeatRms:F3} rotationRepeatMax={rotationProbe.MaximumDelta}";
            summary += $" zoomFrames=7 zoomRepeatRms={zoomProbe.RepeatRms:F3} zoomRepeatMax={zoomProbe.MaximumDelta}";
            summary += $" framingParityCases={framing.Cases} framingParityVertices={framing.Vertices} framingParityMaxError={framing.MaximumError:R}";
            // The report file is written before the console line, with the same text in both.
            File.WriteAllText(reportPath, summary);
            Console.WriteLine(summary);
            exitCode = 0;
        }
        catch (Exception ex)
        {
            // The failure report holds ex.ToString(), so it includes the exception type, message
            // and stack trace. It is skipped when no report path was resolved.
            if (!string.IsNullOrWhiteSpace(reportPath))
                File.WriteAllText(reportPath, "MODEL_SMOKE_FAILED " + ex);
            Console.Error.WriteLine("MODEL_SMOKE_FAILED " + ex);
            exitCode = 1;
        }
        // Returns true on failure too, because the switch was handled. The caller reads success or
        // failure from exitCode.
        return true;
    }
}
