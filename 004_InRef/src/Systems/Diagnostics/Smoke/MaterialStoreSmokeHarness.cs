/*
 * Runs a command-line smoke test of the bundled materials and the material preview control when
 * the argument list contains "--material-store-smoke", writing renders and a JSON report into an
 * output folder. TryRunFromArgs returns false when that flag is absent, so the caller can carry on
 * with normal startup. Otherwise it picks one narrower diagnostic mode by flag, or runs the full
 * suite: bundle regression checks, rounded cube geometry checks, then per-material metadata,
 * roughness, environment, studio rig and parallax render checks. ValidatePreviewControl hosts a
 * live preview in an off-screen window and drives orbit, drag, wheel, capture, resize, hide and
 * unload steps in a fixed order, each relying on the state the previous one left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using InRef.Controls;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Media;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    /// <summary>
    /// These two asset ids get special treatment in the full run. Both must report a source
    /// resolution of 1254 and be non-seamless. The wood id also feeds every flag-driven preview
    /// mode and the one-time preview, product page and ground plane checks.
    /// </summary>
    private const string WoodAssetId = "asset-fantasy-oak-planks";
    private const string CastleStoneAssetId = "asset-fantasy-castle-masonry";

    /// <summary>
    /// Returns false, with exitCode 0, only when the smoke flag is missing. Otherwise it returns
    /// true. exitCode stays 0 unless something inside the try throws, which sets it to 1.
    /// </summary>
    internal static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // The argument after the flag, if there is one, is taken as the output folder. Without it
        // the folder defaults to "material-store-smoke" under the current directory, and
        // GetFullPath makes either form absolute.
        var index = Array.FindIndex(args, value => value == "--material-store-smoke");
        if (index < 0) return false;
        var output = Path.GetFullPath(index + 1 < args.Length ? args[index + 1] : "material-store-smoke");
        // These steps run before the try, so a bad path or failed directory creation propagates to
        // the caller instead of producing a report.json.
        Directory.CreateDirectory(output);
        var results = new List<object>();
        try
        {
            var previewProfileRoot = Path.Combine(output, "preferences");
            // The using declaration keeps the isolated profile active until the method returns,
            // covering every mode and early return. The current preferences object is captured
            // after entering it so the wood fixtures can later prove they did not leave this
            // scope.
            using var isolatedPreferences = UserPreferencesService.UseIsolatedProfileForDiagnostics(previewProfileRoot);
            var outerPreferences = UserPreferencesService.Current;
            // The theme is applied before any preview control is built, so every render and hosted
            // control in the run uses it.
            if (args.Contains("--dark-theme"))
            {
                ThemeManager.ApplyTheme(AppThemeCatalog.TryGet(BuiltInThemeIds.Dark)!);
            }
            // The mode flags are tested in this order and the first one present wins. Each mode
            // returns early, skipping the full suite below.
            if (args.Contains("--material-preview-diagnostics"))
            {
                var previewMaterial = BundledMaterialCatalog.TryLoad(WoodAssetId)
                    ?? throw new InvalidDataException("Bundled wood material missing.");
                var diagnosticGeometry = MaterialPreviewGeometry.CreateRoundedCube();
                // passed is always written as true because an entry is only added after its
                // validator returns. A failure throws into the catch, which writes passed=false
                // along with the entries collected so far.
                results.Add(new { name = "material-preview-lifecycle", passed = true, result = ValidatePreviewControl(previewMaterial) });
                results.Add(new { name = "material-preview-close-zoom", passed = true, result = ValidatePreviewZoom(previewMaterial, output) });
                results.Add(new { name = "material-preview-shapes", passed = true, result = ValidatePreviewShapes(previewMaterial, output) });
                results.Add(new { name = "material-environment-controls", passed = true, result = ValidateEnvironmentControls(previewMaterial, output) });
                results.Add(new { name = "material-preview-framing", passed = true, result = ValidateFraming(diagnosticGeometry, previewMaterial, output) });
                File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new { passed = true, results }, new JsonSerializerOptions { WriteIndented = true }));
                Console.WriteLine($"Material preview smoke: {results.Count} passed, 0 failed.");
                return true;
            }
            // This mode writes its report but prints no console summary, unlike the preview and
            // full runs.
            if (args.Contains("--surface-response-diagnostics"))
            {
                results.Add(new { name = "surface-response-contract", passed = true, result = ValidateSurfaceResponseContract(output) });
                var diagnosticWood = BundledMaterialCatalog.TryLoad(WoodAssetId)
                    ?? throw new InvalidDataException("Bundled wood material missing.");
                results.Add(new { name = "wood-surface-response", passed = true, result = ValidateWoodSurfaceResponse(diagnosticWood, output) });
                File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new { passed = true, results }, new JsonSerializerOptions { WriteIndented = true }));
                return true;
            }
            // Any of these seven flags runs one validator over every bundled asset. The nested
            // conditional picks it by priority: studio rig, thumbnails, roughness, ground plane,
            // environment, lighting, then shading as the fallback. If several flags are given, the
            // earliest in that chain is used for all materials.
            if (args.Contains("--shading-diagnostics")
                || args.Contains("--lighting-diagnostics")
                || args.Contains("--environment-diagnostics")
                || args.Contains("--ground-plane-diagnostics")
                || args.Contains("--roughness-diagnostics")
                || args.Contains("--capture-material-thumbnails")
                || args.Contains("--studio-rig-diagnostics"))
            {
                foreach (var assetId in BundledMaterialCatalog.AssetIds)
                {
                    var material = BundledMaterialCatalog.TryLoad(assetId)
                        ?? throw new InvalidDataException($"Bundled material missing: {assetId}");
                    // The map count derived from the loaded settings must equal the catalogue
                    // count for the id, and the material must force opaque output.
                    Require(ExpectedMapCount(material.Settings) == ExpectedMapCount(assetId) && material.Settings.ForceOpaque,
                        $"The bundled material map count or opaque-surface contract does not match its catalogue entry: {assetId}");
                    results.Add(new
                    {
                        name = assetId,
                        passed = true,
                        result = args.Contains("--studio-rig-diagnostics")
                            ? ValidateStudioRig(material, output)
                            : args.Contains("--capture-material-thumbnails")
                                ? CaptureStoreThumbnail(material, assetId, output)
                                : args.Contains("--roughness-diagnostics")
                                    ? ValidateMaterialRoughness(material, output)
                                    : args.Contains("--ground-plane-diagnostics")
                                        ? ValidateMaterialGroundPlane(material, output)
                                        : args.Contains("--environment-diagnostics")
                                            ? ValidateMaterialEnvironment(material, output)
                                            : args.Contains("--lighting-diagnostics")
                                                ? ValidateMaterialLighting(MaterialPreviewGeometry.CreateRoundedCube(), material, output)
                                                : ValidateMaterialShading(MaterialPreviewGeometry.CreateRoundedCube(), material, output)
                    });
                }
                File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new { passed = true, results }, new JsonSerializerOptions { WriteIndented = true }));
                return true;
            }
            // Full suite. The async bundle checks are blocked on with GetAwaiter().GetResult(), so
            // a failure reaches the catch as its original exception rather than an
            // AggregateException. Each returned check name becomes its own passed entry.
            foreach (var bundleCheck in MaterialBundleRegressionChecks.RunAsync(Path.Combine(output, "bundle-checks")).GetAwaiter().GetResult()) results.Add(new { name = bundleCheck, passed = true });
            results.Add(new { name = "surface-response-contract", passed = true, result = ValidateSurfaceResponseContract(output) });
            var roundedCube = MaterialPreviewGeometry.CreateRoundedCube();
            // The first child of the model group is cast to GeometryModel3D and its geometry to
            // MeshGeometry3D. Any other shape throws an InvalidCastException, which is caught and
            // reported like a failed check.
            var cube = (MeshGeometry3D)((GeometryModel3D)roundedCube.Children[0]).Geometry;
            // The mesh must have exactly 6534 positions and 36864 indices, which is 12288
            // triangles, and one texture coordinate per position. Every normal must be finite and
            // of unit length within 0.00001.
            if (cube.Positions.Count != 6534 || cube.TriangleIndices.Count != 36864 || cube.TextureCoordinates.Count != cube.Positions.Count ||
                cube.Normals.Any(normal => !double.IsFinite(normal.Length) || Math.Abs(normal.Length - 1) > 0.00001))
            {
                throw new InvalidDataException("Rounded cube geometry or normal/UV contract failed.");
            }
            // For each triangle, (b−a)×(c−a) is the face normal. A squared length below 1e-12
            // counts as degenerate, and the normal must point away from the origin. Example:
            // a=(1,0,0), b=(1,1,0), c=(1,0,1) gives (1,0,0), and its dot with a is 1, which
            // passes. Swapping b and c gives (−1,0,0) and fails.
            for (var triangle = 0; triangle < cube.TriangleIndices.Count; triangle += 3)
            {
                var a = cube.Positions[cube.TriangleIndices[triangle]];
                var b = cube.Positions[cube.TriangleIndices[triangle + 1]];
                var c = cube.Positions[cube.TriangleIndices[triangle + 2]];
                var normal = Vector3D.CrossProduct(b - a, c - a);
                if (normal.LengthSquared < 0.000000000001 || Vector3D.DotProduct(normal, (Vector3D)a) <= 0)
                {
                    throw new InvalidDataException("Rounded cube contains a degenerate or inward-facing triangle.");
                }
            }
            results.Add(new { name = "rounded-cube-geometry", passed = true, positions = cube.Positions.Count });
            results.Add(new { name = "material-specular-response", passed = true, result = ValidateMaterialSpecularResponse(output) });

            foreach (var assetId in BundledMaterialCatalog.AssetIds)
            {
                var material = BundledMaterialCatalog.TryLoad(assetId)
                    ?? throw new InvalidDataException($"Bundled material missing: {assetId}");
                // Despite its name, oakExpectation is true for both the wood and the castle stone
                // assets.
                var expectedMaps = ExpectedMapCount(assetId);
                var oakExpectation = assetId == WoodAssetId || assetId == CastleStoneAssetId;
                // Because && binds tighter than ||, each line is one rejection term. Resolution
                // must be exactly 2048. The source resolution must be between 1 and 2048, and
                // exactly 1254 for the two special assets. The settings and the companion path
                // list must both match the catalogue map count, and every companion file must be
                // .tga, ignoring case. The special assets must be non-seamless and all others
                // seamless. Status must be "draft" and opacity forced.
                if (material.Resolution != 2048
                    || material.SourceResolution <= 0
                    || material.SourceResolution > material.Resolution
                    || oakExpectation && material.SourceResolution != 1254
                    || ExpectedMapCount(material.Settings) != expectedMaps || material.CompanionPaths.Count != expectedMaps
                    || material.CompanionPaths.Any(path => !Path.GetExtension(path).Equals(".tga", StringComparison.OrdinalIgnoreCase))
                    || material.IsSeamless != !oakExpectation || material.Status != "draft" || !material.Settings.ForceOpaque)
                {
                    throw new InvalidDataException($"The 2K TGA delivery, map count, opacity or source/draft metadata is incorrect: {assetId}");
                }
                results.Add(new
                {
                    name = $"{assetId}-roughness",
                    passed = true,
                    result = ValidateMaterialRoughness(material, output)
                });
                // The wood asset alone runs the preview control, zoom, shape, framing, product
                // page, environment control and ground plane checks, so these run once per full
                // run.
                if (assetId == WoodAssetId)
                {
                    results.Add(new { name = "wood-surface-response", passed = true, result = ValidateWoodSurfaceResponse(material, output) });
                    results.Add(new { name = "material-preview-lifecycle", passed = true, result = ValidatePreviewControl(material) });
                    results.Add(new { name = "material-preview-close-zoom", passed = true, result = ValidatePreviewZoom(material, output) });
                    results.Add(new { name = "material-preview-shapes", passed = true, result = ValidatePreviewShapes(material, output) });
                    results.Add(new { name = "material-preview-framing", passed = true, result = ValidateFraming(roundedCube, material, output) });
                    results.Add(new { name = "material-product-page", passed = true, result = ValidateProductPage(output) });
                    results.Add(new { name = "material-environment-controls", passed = true, result = ValidateEnvironmentControls(material, output) });
                    results.Add(new { name = "material-ground-plane", passed = true, result = ValidateMaterialGroundPlane(material, output) });
                    // After those nested fixtures, the current preferences object and root must
                    // still be the ones set up at the start of the run. The comparison ignores
                    // case, matching Windows path semantics.
                    Require(ReferenceEquals(outerPreferences, UserPreferencesService.Current)
                        && string.Equals(previewProfileRoot, UserPreferencesService.PreferencesRoot, StringComparison.OrdinalIgnoreCase),
                        "The nested lighting persistence fixture escaped the outer isolated preferences scope.");
                }

                results.Add(new
                {
                    name = $"{assetId}-environment-and-shadow",
                    passed = true,
                    result = ValidateMaterialEnvironment(material, output)
                });
                results.Add(new { name = $"{assetId}-studio-rig", passed = true, result = ValidateStudioRig(material, output) });

                // Both renders use this clone, so turning parallax off for the flat render leaves
                // material.Settings as loaded.
                var settings = material.Settings.Clone();
                var pomPixels = Render(roundedCube, settings, Path.Combine(output, $"{assetId}-pom.png"));
                settings.ParallaxOcclusionEnabled = false;
                var flatPixels = Render(roundedCube, settings, Path.Combine(output, $"{assetId}-flat.png"));
                // Zip pairs the two pixel sequences position by position and stops at the shorter
                // one. A pair counts as changed only when the values differ by more than 4: 120
                // against 125 counts, 120 against 124 does not. Fewer than 600 changed pixels
                // fails the material.
                var changedPixels = pomPixels.Zip(flatPixels).Count(pair => Math.Abs(pair.First - pair.Second) > 4);
                if (changedPixels < 600) throw new InvalidDataException($"POM did not visibly change the rendered surface: {assetId}");
                results.Add(new { name = assetId, passed = true, maps = expectedMaps, resolution = material.Resolution, pomChangedPixels = changedPixels });
            }
            // The summary count includes every entry: bundle check names, geometry, specular, and
            // the several entries per material.
            File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new { passed = true, results }, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"Material store smoke: {results.Count} passed, 0 failed.");
        }
        catch (Exception ex)
        {
            // The failure report keeps the results gathered before the exception, so it shows how
            // far the run got. The method still returns true, so the caller treats the run as
            // handled and uses exitCode 1.
            exitCode = 1;
            File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new { passed = false, results, error = ex.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
            Console.Error.WriteLine(ex);
        }
        return true;
    }

    /// <summary>
    /// Wraps the material in a library entry and hosts the preview in a borderless window at
    /// −20000,−20000 that is not activated and not shown in the taskbar, so it lays out and renders
    /// without taking focus. The steps below share one preview and scene. Each check relies on the
    /// yaw, orbit mode and drag state left by the step before it, so reordering them changes what
    /// is being tested.
    /// </summary>
    private static object ValidatePreviewControl(LocalAssetMaterial material)
    {
        var metadata = new LocalAssetLibraryEntry
        {
            Kind = LocalAssetLibraryContentKind.Material,
            Material = material,
            Title = material.Title
        };
        using var preview = new AssetLibraryMaterialPreview(metadata);
        var host = new Window
        {
            Content = preview,
            Width = 680,
            Height = 520,
            Left = -20000,
            Top = -20000,
            WindowStyle = WindowStyle.None,
            ShowActivated = false,
            ShowInTaskbar = false
        };
        try
        {
            host.Show();
            host.UpdateLayout();
            // The scene and orbit state are only read once the preview reports both a built scene
            // and a running orbit.
            WaitFor(() => preview.PreviewScene != null && preview.IsOrbitRunning, "loaded, animated material viewport");
            var surface = preview.OrbitSurface;
            var scene = preview.PreviewScene!;
            var generation = preview.SceneGeneration;
            // The scene's active map count must match the material settings, and the orbit surface
            // must hit-test at (8,8) near its top-left corner.
            if (scene.ActiveMapCount != ExpectedMapCount(material.Settings)
                || surface.InputHitTest(new Point(8, 8)) is null)
            {
                throw new InvalidDataException("Material preview did not create a live, hit-testable orbit surface.");
            }
            AssertNoMaterialEditingControls(preview);

            // Idle orbit: after 320 ms of pumping, yaw must have moved more than 0.02. A single
            // simulated 16 ms frame must then move it by more than 0 and less than 0.5.
            var start = preview.CurrentYaw;
            Pump(TimeSpan.FromMilliseconds(320));
            Require(Math.Abs(preview.CurrentYaw - start) > 0.02, "The material did not gently orbit while idle.");
            var beforeFrame = preview.CurrentYaw;
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(16));
            var idleStep = Math.Abs(preview.CurrentYaw - beforeFrame);
            Require(idleStep > 0 && idleStep < 0.5, "A normal orbit frame stalled or jumped abruptly.");
            // Unchecking the orbit button must stop rotation. After a 120 ms pump and a forced 100
            // ms frame, yaw stays within 0.001 and no frame callback runs.
            preview.OrbitButton.IsChecked = false;
            var stoppedYaw = preview.CurrentYaw;
            Pump(TimeSpan.FromMilliseconds(120));
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(100));
            Require(!preview.IsAutoOrbitEnabled && preview.OrbitButton.IsChecked == false
                && !preview.IsOrbitRunning && Math.Abs(preview.CurrentYaw - stoppedYaw) < 0.001,
                "The orbit icon did not stop automatic rotation and its idle frame callbacks.");

            // A manual drag of (32, 8) pixels without pointer capture must still turn yaw by more
            // than 1 while automatic orbit stays off.
            preview.BeginOrbitDrag(new Point(100, 100), capturePointer: false);
            preview.MoveOrbitDrag(new Point(132, 108));
            preview.EndOrbitDrag();
            Require(!preview.IsAutoOrbitEnabled && preview.OrbitButton.IsChecked == false
                && Math.Abs(preview.CurrentYaw - stoppedYaw) > 1,
                "Disabling automatic orbit also disabled manual dragging.");

            var yawBeforeZoom = preview.CurrentYaw;
            var scaleBeforeZoom = preview.CurrentViewScale;
            // A wheel delta of −120 while paused must lower CurrentViewScale without moving yaw or
            // re-enabling orbit.
            surface.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = surface
            });
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(100));
            Require(!preview.IsAutoOrbitEnabled && preview.OrbitButton.IsChecked == false
                && preview.CurrentViewScale < scaleBeforeZoom
                && Math.Abs(preview.CurrentYaw - yawBeforeZoom) < 0.001,
                "Zoom easing stopped working or resumed automatic orbit while paused.");
            // Twenty 100 ms frames, two simulated seconds, give the zoom easing time to settle,
            // after which the frame callback must be gone.
            for (var frame = 0; frame < 20; frame++)
            {
                preview.AdvanceOrbit(TimeSpan.FromMilliseconds(100));
            }
            Require(!preview.IsOrbitRunning, "A settled paused zoom retained its frame callback.");

            // Re-checking the button must resume on the same scene object with a first-frame yaw
            // increase under 0.5.
            preview.OrbitButton.IsChecked = true;
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(16));
            Require(preview.IsAutoOrbitEnabled && preview.CurrentYaw > yawBeforeZoom
                && preview.CurrentYaw - yawBeforeZoom < 0.5 && ReferenceEquals(preview.PreviewScene, scene),
                "The orbit icon did not resume smoothly on the same scene.");

            var beforeTransfer = preview.CurrentYaw;
            // The drag suspensions nest. Disposing the inner one must not resume animation, and a
            // forced frame inside the outer one must leave yaw unchanged. Only the outer dispose
            // resumes orbit, with the same scene and generation.
            using (preview.SuspendAnimationForAssetDrag())
            {
                using (preview.SuspendAnimationForAssetDrag())
                {
                    Require(!preview.IsOrbitRunning, "A Vault drag retained preview animation.");
                }
                preview.AdvanceOrbit(TimeSpan.FromMilliseconds(100));
                Require(!preview.IsOrbitRunning && preview.IsAutoOrbitEnabled
                    && preview.CurrentYaw == beforeTransfer && ReferenceEquals(preview.PreviewScene, scene),
                    "A nested Vault drag resumed animation early, changed orbit mode, or discarded the prepared scene.");
            }
            Require(preview.IsOrbitRunning && ReferenceEquals(preview.PreviewScene, scene) && preview.SceneGeneration == generation,
                "Completing a Vault drag did not resume its existing material preview.");

            // Dragging while automatic orbit is enabled keeps that mode. A 250 ms frame during the
            // drag must not move yaw. Ending the drag releases capture, and the next 16 ms frame
            // resumes rotation by less than 0.5.
            preview.BeginOrbitDrag(new Point(100, 100), capturePointer: false);
            Require(preview.IsDragging && preview.IsAutoOrbitEnabled && preview.OrbitButton.IsChecked == true,
                "Starting a material drag changed the enabled automatic-orbit mode.");
            var beforeDrag = preview.CurrentYaw;
            preview.MoveOrbitDrag(new Point(154, 118));
            Require(Math.Abs(preview.CurrentYaw - beforeDrag) > 1, "Dragging did not rotate the live material scene.");
            var afterDrag = preview.CurrentYaw;
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(250));
            Require(preview.IsAutoOrbitEnabled && preview.OrbitButton.IsChecked == true
                && Math.Abs(preview.CurrentYaw - afterDrag) < 0.001,
                "Automatic orbit moved during the gesture or lost its enabled mode.");
            preview.EndOrbitDrag();
            Require(!preview.IsDragging && !surface.IsMouseCaptured
                && preview.IsAutoOrbitEnabled && preview.OrbitButton.IsChecked == true,
                "Ending a drag retained capture or disabled orbit.");
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(16));
            Require(preview.CurrentYaw > afterDrag && preview.CurrentYaw - afterDrag < 0.5,
                "Automatic orbit did not resume on the first frame after viewport navigation.");

            var scaleBeforeWheel = preview.CurrentViewScale;
            var yawBeforeWheel = preview.CurrentYaw;
            // A positive delta of 120 must raise CurrentViewScale while enabled orbit keeps
            // increasing yaw in the same frame.
            surface.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, 120)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = surface
            });
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(16));
            Require(preview.IsAutoOrbitEnabled && preview.OrbitButton.IsChecked == true
                && preview.CurrentViewScale > scaleBeforeWheel && preview.CurrentYaw > yawBeforeWheel,
                "Wheel navigation paused or disabled automatic orbit.");

            // With the surface disabled, a drag that asks for pointer capture must return false
            // and leave no drag or capture. The surface is then re-enabled for the next fixture.
            surface.IsEnabled = false;
            Require(!preview.BeginOrbitDrag(new Point(120, 120), capturePointer: true)
                && !preview.IsDragging && !surface.IsMouseCaptured
                && preview.IsAutoOrbitEnabled && preview.OrbitButton.IsChecked == true,
                "Failed pointer capture left viewport navigation active or disabled orbit.");
            surface.IsEnabled = true;

            // The drag is started without capture so it does not depend on real mouse state. A
            // raised LostMouseCapture event alone must then end it.
            Require(preview.BeginOrbitDrag(new Point(120, 120), capturePointer: false), "The capture-loss fixture did not start its deterministic drag.");
            Require(preview.IsDragging, "The capture-loss fixture did not enter a drag.");
            surface.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount)
            {
                RoutedEvent = Mouse.LostMouseCaptureEvent,
                Source = surface
            });
            Require(!preview.IsDragging && !surface.IsMouseCaptured, "Capture loss left material dragging active.");
            // Routed left-button down and up events must both be marked handled. After a 20 ms
            // pump, no drag or capture may remain.
            var down = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonDownEvent,
                Source = surface
            };
            surface.RaiseEvent(down);
            Require(down.Handled, "Routed pointer-down was not handled by the material viewport.");

            var up = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonUpEvent,
                Source = surface
            };
            surface.RaiseEvent(up);
            Pump(TimeSpan.FromMilliseconds(20));
            Require(up.Handled && !preview.IsDragging && !surface.IsMouseCaptured, "Routed pointer-up was not handled or left an orbit drag/capture active.");
            // Resizing to 380×660 must keep the same scene instance and generation, and the
            // camera's Z position must stay finite and positive.
            host.Width = 380;
            host.Height = 660;
            host.UpdateLayout();
            Pump(TimeSpan.FromMilliseconds(120));
            Require(ReferenceEquals(preview.PreviewScene, scene) && preview.SceneGeneration == generation,
                "Orbit or resize rebuilt the material scene instead of updating the existing camera and transform.");
            var cameraDistance = scene.Camera.Position.Z;
            Require(double.IsFinite(cameraDistance) && cameraDistance > 0, "Resize produced an invalid showcase camera.");
            // Hiding must stop the animation within a 40 ms pump, and yaw must then stay within
            // 0.001 over a further 120 ms. Showing again must restart it.
            host.Hide();
            Pump(TimeSpan.FromMilliseconds(40));
            Require(!preview.IsOrbitRunning, "A hidden material viewport kept its animation active.");
            var hiddenYaw = preview.CurrentYaw;
            Pump(TimeSpan.FromMilliseconds(120));
            Require(Math.Abs(preview.CurrentYaw - hiddenYaw) < 0.001, "The hidden material continued rotating.");
            host.Show();
            host.UpdateLayout();
            WaitFor(() => preview.PreviewScene != null && preview.IsOrbitRunning, "material viewport after reshow");
            // Removing the preview from the window unloads it, clearing its scene, animation and
            // capture. After an explicit Dispose, a forced frame must not bring the scene or
            // animation back.
            host.Content = null;
            Pump(TimeSpan.FromMilliseconds(30));
            Require(preview.PreviewScene is null && !preview.IsOrbitRunning && !surface.IsMouseCaptured,
                "Unloading a material retained its scene, animation, or pointer capture.");
            preview.Dispose();
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(100));
            Require(preview.PreviewScene is null && !preview.IsOrbitRunning,
                "A disposed material preview restarted its viewport or animation.");
            // The boolean fields are constant true, since reaching this point means every check
            // above passed. activeMaps, idleFrameStep, reshownGeneration and cameraDistance are
            // the measured values.
            return new
            {
                activeMaps = scene.ActiveMapCount,
                noMaterialEditingControls = true,
                idleFrameStep = idleStep,
                pausedOrbitStoppedCleanly = true,
                zoomWhilePausedStopped = true,
                enabledOrbitResumed = true,
                drawerDragSuspendedWithoutSceneReset = true,
                orbitResumedAfterNavigation = true,
                wheelZoomKeptEnabledOrbit = true,
                failedCaptureLeftNoDrag = true,
                captureLossEndedDrag = true,
                pointerCaptured = true,
                reshownGeneration = generation,
                cameraDistance,
                hiddenOrbitStopped = true,
                disposalStoppedRendering = true
            };
        }
        finally
        {
            // The window is detached and closed on both success and failure, so a failed check
            // does not leave the off-screen host open for later checks.
            host.Content = null;
            host.Close();
        }
    }
}
