/*
 * Drives an off-screen hosted material preview through simulated mouse-wheel zoom in and out, and
 * checks camera distance, field of view, clipping planes and scene identity after each phase. It
 * also captures PNG images and requires the rendered pixels to fill the viewport for every preview
 * shape at maximum zoom. ValidatePreviewZoom starts on the preview's current shape and records it
 * as the sphere result, then switches to each other shape and repeats the zoom-in checks. All
 * measurements and image paths are gathered into anonymous objects for a report. Further helpers
 * write a JSON lighting report and render transparent infinite-grid captures as raw BGRA bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using InRef.Controls;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using AppWindow = System.Windows.Window;

namespace InRef.Systems.Diagnostics.Smoke;

internal static partial class MaterialStoreSmokeHarness
{
    /// <summary>Verifies close-zoom framing and maximum-detail relief on every supported material shape.</summary>
#pragma warning disable CA1502
    private static object ValidatePreviewZoom(LocalAssetMaterial material, string output)
    {
        // Diagnostics role vs. mutation seam: this hosted preview owns its scene
        // and is intentionally disposed when display and mouse proof complete.
        using var preview = new AssetLibraryMaterialPreview(new LocalAssetLibraryEntry
        {
            Kind = LocalAssetLibraryContentKind.Material,
            Material = material,
            Title = material.Title
        });
        // Holds the auto-orbit state read before the test, so the finally block can pass it back
        // to SetAutoOrbitEnabled.
        bool manualControl = preview.IsAutoOrbitEnabled;
        // The window sits far off every screen, has no chrome, and is neither activated nor shown
        // in the taskbar. WPF can still lay out and render the preview without taking focus from
        // anything the user is doing.
        var window = new AppWindow
        {
            Content = preview,
            Width = 720,
            Height = 560,
            Left = -20000,
            Top = -20000,
            WindowStyle = WindowStyle.None,
            ShowActivated = false,
            ShowInTaskbar = false
        };

        // The previous mode is saved here and restored in the finally block.
        var previousShutdownMode = System.Windows.Application.Current.ShutdownMode;
        // With explicit shutdown, closing this temporary window cannot end the application,
        // whatever mode was set before.
        System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            window.Show();
            window.UpdateLayout();
            // Later checks compare against exactly five active maps, so the test does not proceed
            // until the scene reports all five.
            WaitFor(() => preview.PreviewScene is { ActiveMapCount: 5 },
                "five-map material close-zoom preview");

            // The orbit toggle is turned off before any camera values are read, so the
            // measurements below are taken with it unchecked.
            preview.OrbitButton.IsChecked = false;
            var orbitSurface = preview.OrbitSurface;
            var cameraScene = preview.PreviewScene;
            // The generation, and the scene reference taken just above, later prove that zooming
            // changed the camera without rebuilding the scene.
            var generation = preview.SceneGeneration;
            double minimumScale = preview.CurrentViewScale;
            double standardDistance = cameraScene.Camera.Position.Z;
            // The start must be the canonical framed view for the current shape, within 0.000001,
            // with a positive finite camera distance. Later distance checks treat that distance as
            // the far reference.
            Require(
                double.IsFinite(minimumScale)
                && Math.Abs(minimumScale - Model3DPbrMaterialPipeline.MaterialShowcaseCanonicalViewScale(preview.CurrentPreviewShape)) < 0.000_001
                && double.IsFinite(standardDistance)
                && standardDistance > 0.0,
                "The material close-zoom fixture did not start from the finite default framed view.");

            for (int step = 0; step < 20; step++)
            {
                // A delta of 120 is one standard wheel notch. The event is raised directly on the
                // orbit surface, so no real mouse input is needed.
                var wheelUp = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, 120)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = orbitSurface
                };
                orbitSurface.RaiseEvent(wheelUp);
                Require(wheelUp.Handled, "A wheel-up zoom event was not handled by the material viewport.");
            }

            // Twelve 100 ms ticks advance 1.2 seconds of simulated time, so the zoom can settle
            // before values are read.
            for (int tick = 0; tick < 12; tick++)
            {
                preview.AdvanceOrbit(TimeSpan.FromMilliseconds(100));
            }

            double previousScale = preview.CurrentViewScale;
            double previousDistance = cameraScene.Camera.Position.Z;
            double previousFieldOfView = cameraScene.Camera.FieldOfView;
            // Expected lens at the maximum scale of 24, computed by the same pipeline function the
            // preview uses.
            double narrowFieldOfView = Model3DPbrMaterialPipeline.MaterialShowcaseFieldOfViewDegrees(24.0);
            // Twenty notches must be enough to reach the ceiling. The scale must then sit at 24
            // within 0.001, not just above 1.
            Require(
                previousScale > 1.0
                && Math.Abs(previousScale - 24.0) < 0.001,
                $"Repeated wheel-up input did not reach the {24.0:0.##} close material-preview scale.");
            Require(
                Math.Abs(previousFieldOfView - narrowFieldOfView) < 0.01,
                "Maximum material zoom did not continue into the narrow close-inspection lens.");
            // The clipping planes must bracket the whole showcase volume. For example, at distance
            // 3 with radius 1, the near plane must be below 2 and the far plane above 4, and the
            // camera must be closer than at the start.
            Require(
                double.IsFinite(previousScale)
                && double.IsFinite(previousDistance)
                && previousDistance > 0.0
                && previousDistance < standardDistance
                && double.IsFinite(cameraScene.Camera.NearPlaneDistance)
                && cameraScene.Camera.NearPlaneDistance > 0.0
                && cameraScene.Camera.NearPlaneDistance < previousDistance - cameraScene.ShowcaseRadius
                && double.IsFinite(cameraScene.Camera.FarPlaneDistance)
                && cameraScene.Camera.FarPlaneDistance > previousDistance + cameraScene.ShowcaseRadius,
                "Close material zoom did not move the camera nearer while preserving finite camera planes.");
            // Zooming must reuse the same scene object and generation, with all five maps still
            // active.
            Require(
                ReferenceEquals(preview.PreviewScene, cameraScene)
                && preview.SceneGeneration == generation
                && cameraScene.ActiveMapCount == 5,
                "Close material zoom rebuilt the scene, changed its generation, or lost a material map.");

            // The preview waits for environment frames, then captures the whole element as a
            // screenshot of the standard viewport.
            WaitForEnvironmentFrames(preview, window);
            string standardPath = Path.Combine(output, "material-close-zoom.png");
            CaptureElement(preview, standardPath);

            // Capture size follows the orbit surface's rendered size, rounded and clamped to at
            // least 64 pixels per side.
            int width = Math.Max(64, (int)Math.Round(orbitSurface.ActualWidth));
            int height = Math.Max(64, (int)Math.Round(orbitSurface.ActualHeight));
            // The live scene is rendered separately from the element capture. Its coverage is
            // checked here as the sphere case.
            var spherePreview = CaptureLivePreviewScene(preview, width, height);
            string spherePath = Path.Combine(output, "material-close-zoom-sphere.png");
            SaveBitmap(spherePreview, spherePath);
            object sphereCoverage = ValidateMaximumZoomCoverage(
                spherePreview,
                MaterialPreviewShape.Sphere);

            // Evidence starts with the starting shape's entry. The loop below appends one entry
            // for each other shape.
            var shapeEvidence = new List<object>
            {
                new
                {
                    shape = preview.CurrentPreviewShape.ToString(),
                    viewScale = previousScale,
                    cameraDistance = previousDistance,
                    fieldOfView = previousFieldOfView,
                    nearPlane = cameraScene.Camera.NearPlaneDistance,
                    farPlane = cameraScene.Camera.FarPlaneDistance,
                    generation,
                    coverage = sphereCoverage,
                    assetEvidence = spherePath,
                    standardViewportEvidence = standardPath
                }
            };

            // A stationary wheel-up after maximum zoom must remain inert.
            double settledScale = preview.CurrentViewScale;
            // Baseline values for the inert-limit check below.
            double settledDistance = cameraScene.Camera.Position.Z;
            double settledFieldOfView = cameraScene.Camera.FieldOfView;
            var wheelLimit = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, 120)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = orbitSurface
            };
            // One more notch plus one tick must leave scale, distance and field of view each
            // within 0.001 of the settled values.
            orbitSurface.RaiseEvent(wheelLimit);
            preview.AdvanceOrbit(TimeSpan.FromMilliseconds(100));
            Require(
                Math.Abs(preview.CurrentViewScale - settledScale) < 0.001
                && Math.Abs(cameraScene.Camera.Position.Z - settledDistance) < 0.001
                && Math.Abs(cameraScene.Camera.FieldOfView - settledFieldOfView) < 0.001,
                "Additional wheel-up input moved the material preview beyond its safe maximum zoom.");

            for (int step = 0; step < 16; step++)
            {
                // Sixteen downward notches, fewer than the twenty used to zoom in. They still have
                // to bring the scale back below 3.
                var wheelDown = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = orbitSurface
                };
                orbitSurface.RaiseEvent(wheelDown);
                Require(wheelDown.Handled, "A wheel-down zoom event was not handled by the material viewport.");
            }

            for (int tick = 0; tick < 12; tick++)
            {
                preview.AdvanceOrbit(TimeSpan.FromMilliseconds(100));
            }

            double currentScale = preview.CurrentViewScale;
            double currentDistance = cameraScene.Camera.Position.Z;
            double currentFieldOfView = cameraScene.Camera.FieldOfView;
            // Backing away must give a smaller scale and a greater distance than at maximum. It
            // must also restore the 42-degree lens, still on the same scene, generation and five
            // maps.
            Require(
                double.IsFinite(currentScale)
                && currentScale < previousScale
                && currentScale < 3.0
                && double.IsFinite(currentDistance)
                && currentDistance > previousDistance
                && Math.Abs(currentFieldOfView - 42.0) < 0.01
                && ReferenceEquals(preview.PreviewScene, cameraScene)
                && preview.SceneGeneration == generation
                && cameraScene.ActiveMapCount == 5,
                "Wheel-down did not back away from close material zoom on the same finite five-map scene.");

            foreach (var shape in Enum.GetValues<MaterialPreviewShape>())
            {
                // The sphere was measured above from the starting shape, so the loop covers only
                // the remaining enum values.
                if (shape == MaterialPreviewShape.Sphere)
                {
                    continue;
                }

                // Changing shape rebuilds the scene. The wait requires the generation to rise by
                // exactly one, so a missed or doubled rebuild stalls the wait.
                int previousGeneration = preview.SceneGeneration;
                preview.SetPreviewShape(shape);
                WaitFor(
                    () => preview.PreviewScene is { ActiveMapCount: 5 }
                        && preview.CurrentPreviewShape == shape
                        && preview.SceneGeneration == previousGeneration + 1,
                    shape + " maximum material zoom scene");

                // After the wait, PreviewScene is known to be non-null, and this instance is the
                // one every check for the shape refers to.
                var scene = preview.PreviewScene!;
                // Each shape gets the same twenty notches and 1.2 seconds of ticks as the first
                // zoom-in.
                for (int step = 0; step < 20; step++)
                {
                    var wheelUp = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, 120)
                    {
                        RoutedEvent = UIElement.MouseWheelEvent,
                        Source = orbitSurface
                    };
                    orbitSurface.RaiseEvent(wheelUp);
                    Require(wheelUp.Handled, shape + " did not handle a wheel-up event while approaching maximum zoom.");
                }

                for (int tick = 0; tick < 12; tick++)
                {
                    preview.AdvanceOrbit(TimeSpan.FromMilliseconds(100));
                }

                double shapeScale = preview.CurrentViewScale;
                double shapeDistance = scene.Camera.Position.Z;
                double shapeFieldOfView = scene.Camera.FieldOfView;
                // Every shape must hit the same scale of 24 and the same narrow lens as the first
                // one.
                Require(
                    Math.Abs(shapeScale - 24.0) < 0.001
                    && Math.Abs(shapeFieldOfView - narrowFieldOfView) < 0.01,
                    shape + " did not reach the full material-detail zoom and narrow lens.");
                // The same plane-bracketing rule applies with this shape's radius. The scene must
                // also stay the one built by this shape switch.
                Require(
                    double.IsFinite(shapeDistance)
                    && shapeDistance > 0.0
                    && double.IsFinite(scene.Camera.NearPlaneDistance)
                    && scene.Camera.NearPlaneDistance > 0.0
                    && scene.Camera.NearPlaneDistance < shapeDistance - scene.ShowcaseRadius
                    && double.IsFinite(scene.Camera.FarPlaneDistance)
                    && scene.Camera.FarPlaneDistance > shapeDistance + scene.ShowcaseRadius
                    && ReferenceEquals(preview.PreviewScene, scene)
                    && preview.SceneGeneration == previousGeneration + 1
                    && scene.ActiveMapCount == 5,
                    shape + " maximum zoom crossed its orbit volume or produced invalid clipping planes.");

                // Capture, save and coverage steps repeat those used for the first shape. The file
                // name uses the lower-case shape name, such as "material-close-zoom-cube.png" for
                // a Cube value.
                WaitForEnvironmentFrames(preview, window);
                int shapeWidth = Math.Max(64, (int)Math.Round(orbitSurface.ActualWidth));
                int shapeHeight = Math.Max(64, (int)Math.Round(orbitSurface.ActualHeight));
                var bitmap = CaptureLivePreviewScene(preview, shapeWidth, shapeHeight);
                string shapePath = Path.Combine(
                    output,
                    "material-close-zoom-" + shape.ToString().ToLowerInvariant() + ".png");
                SaveBitmap(bitmap, shapePath);
                var coverage = ValidateMaximumZoomCoverage(bitmap, shape);
                shapeEvidence.Add(new
                {
                    shape = shape.ToString(),
                    viewScale = shapeScale,
                    cameraDistance = shapeDistance,
                    fieldOfView = shapeFieldOfView,
                    nearPlane = scene.Camera.NearPlaneDistance,
                    farPlane = scene.Camera.FarPlaneDistance,
                    generation = preview.SceneGeneration,
                    coverage,
                    assetEvidence = shapePath
                });
            }

            // The summary combines the start, maximum and backed-away measurements with the
            // per-shape evidence list.
            return new
            {
                minimumViewScale = minimumScale,
                previousViewScale = previousScale,
                currentViewScale = currentScale,
                standardCameraDistance = standardDistance,
                previousCameraDistance = previousDistance,
                currentCameraDistance = currentDistance,
                previousFieldOfView,
                currentFieldOfView,
                generation,
                canonicalViewScale = Model3DPbrMaterialPipeline.MaterialShowcaseCanonicalViewScale(
                    MaterialPreviewShape.Sphere),
                maximumViewScale = 24.0,
                narrowFieldOfView,
                cameraScene.ActiveMapCount,
                standardViewportEvidence = standardPath,
                sphereAssetEvidence = spherePath,
                shapesAtMaximumZoom = shapeEvidence
            };
        }
        finally
        {
            // Cleanup runs even when a Require fails: auto-orbit is restored, the preview is
            // detached from the window, and the window is closed. The shutdown mode is reset
            // before the using declaration disposes the preview.
            preview.SetAutoOrbitEnabled(manualControl);
            window.Content = null;
            window.Close();
            System.Windows.Application.Current.ShutdownMode = previousShutdownMode;
        }
    }
#pragma warning restore CA1502

    /// <summary>Requires maximum close inspection to fill every shape's asset view.</summary>
    private static object ValidateMaximumZoomCoverage(BitmapSource bitmap, MaterialPreviewShape shape)
    {
        // Conversion to Bgra32 fixes the layout at four bytes per pixel, with alpha at offset 3,
        // whatever the source format.
        var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        byte[] pixels = new byte[width * height * 4];
        // The stride is width times 4, with no padding, matching the array size above.
        converted.CopyPixels(pixels, width * 4, 0);

        // The edge band is 5% of the smaller side, at least 2 pixels wide. A 720x560 capture gives
        // 560 / 20 = 28 pixels.
        int edge = Math.Max(2, Math.Min(width, height) / 20);
        long opaque = 0;
        int left = 0, right = 0, top = 0, bottom = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Only alpha of 250 or more counts as opaque. Transparent and partly transparent
                // pixels are skipped.
                if (pixels[((y * width) + x) * 4 + 3] < 250)
                {
                    continue;
                }

                opaque++;
                // Each edge counter records opaque pixels inside its band. A pixel in a corner
                // counts toward two edges.
                if (x < edge) left++;
                if (x >= width - edge) right++;
                if (y < edge) top++;
                if (y >= height - edge) bottom++;
            }
        }

        // The fraction uses all pixels. A 700x500 capture, 350,000 pixels, needs at least 343,000
        // opaque to pass 0.98.
        double coverage = opaque / (double)(width * height);
        // Besides 98% coverage, each edge band needs at least one opaque pixel, so an image that
        // leaves a whole side transparent fails.
        Require(
            coverage >= 0.98 && left > 0 && right > 0 && top > 0 && bottom > 0,
            $"{shape} did not fill the material viewport at maximum zoom " +
            $"({coverage:P1} opaque; edges {left}/{right}/{top}/{bottom}).");
        return new
        {
            width,
            height,
            opaqueFraction = coverage,
            edgePixels = new { left, right, top, bottom }
        };
    }

    private static void WriteLightingReport(
        string reportPath,
        LocalAssetMaterial material,
        List<object> shadowEvidence,
        List<object> environmentEvidence,
        List<string> failures)
    {
        // The file at reportPath is overwritten with indented JSON. The JSON holds the material
        // title, a freshly constructed MaterialShowcaseSettings as the default transform, both
        // evidence lists and the failure messages.
        File.WriteAllText(
            reportPath,
            JsonSerializer.Serialize(new
            {
                material = material.Title,
                defaultTransform = new MaterialShowcaseSettings(),
                shadowEvidence,
                environmentEvidence,
                failures
            }, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static byte[] CaptureInfiniteGridVariant(
        string label,
        int width,
        int height,
        out string path,
        Model3DPbrScene scene,
        string output,
        string prefix)
    {
        // Renders the given scene at the requested size through the pipeline's transparent-preview
        // capture.
        var bitmap = Model3DPbrMaterialPipeline.CaptureTransparentPreview(
            scene,
            width,
            height);
        // Files are named prefix-label.png inside the output folder, and the path is returned
        // through the out parameter.
        path = Path.Combine(output, prefix + "-" + label + ".png");
        SaveBitmap(bitmap, path);
        // The checked multiplication throws OverflowException for sizes too large to address,
        // instead of allocating a wrong-sized buffer.
        byte[] pixels = new byte[checked(width * height * 4)];
        // Pixels are converted to Bgra32 and copied with a stride of width times 4, so callers can
        // index alpha at offset 3 of each pixel.
        new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0)
            .CopyPixels(pixels, width * 4, 0);
        return pixels;
    }

    /// <summary>
    /// Positional record of sample counts, mean alphas, spacings and depth span; record equality
    /// compares all seven values.
    /// </summary>
    private sealed record GroundProjectionEvidence(
        int Samples,
        int Matched,
        double MeanLineAlpha,
        double MeanCellAlpha,
        double NearSpacing,
        double FarSpacing,
        double DepthSpan);

    private sealed partial record LightingCandidate(
        string Name,
        Color Ambient,
        Color Key,
        Vector3D KeyDirection,
        Color Fill,
        Vector3D FillDirection,
        Color Rim,
        Vector3D RimDirection,
        float KeyEnergy,
        bool Baseline = false);
}
