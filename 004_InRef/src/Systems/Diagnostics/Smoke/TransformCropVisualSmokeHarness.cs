/*
 * Runs an automated WPF check of transform handles, skew/perspective warp, non-destructive crop,
 * crop-aware streaming and packed-board round-trip when the command-line switch is present.
 * TryRunFromArgs wraps Run, which creates a 480 by 300 fixture PNG and places it on a BoardCanvas
 * in an off-screen window. Run then drives it through crop math, hotkey-armed handle modes, theme
 * switches, warp gestures, saving and live crop. Most checks record a flag or count in a
 * TransformCropVisualSmokeReport and add a message through Check rather than throwing, so one run
 * can list several failures. Visual checks render the canvas with RenderCanvasAtZoom and look for
 * selection-coloured pixels near handle positions that AnalyzeMarkers predicts through
 * WorldToScreen. The report is written as JSON, and the result sets exit code 0 or 2.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.ViewModels;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;
using WpfApplication = System.Windows.Application;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Automated WPF evidence for pixel-visible transform handles plus image warp, non-destructive crop,
/// crop-aware streaming, and packed-document round-trip.
/// </summary>
public static class TransformCropVisualSmokeHarness
{
    /// <summary>
    /// The switch is matched case-insensitively; an argument directly after it that does not start
    /// with "--" is taken as the output directory.
    /// </summary>
    public const string CommandLineSwitch = "--transform-crop-visual-smoke";

    /// <summary>
    /// World origin where the fixture is placed and on which every test viewport is centred;
    /// WorldToScreen assumes this point maps to the viewport centre (450, 310).
    /// </summary>
    private static readonly WpfPoint FixtureCenter = new(0, 0);
    /// <summary>
    /// The three zoom levels at which Scale and Rotate handle sizes are compared;
    /// ValidateConstantScreenGeometry expects exactly one marker of each kind per entry.
    /// </summary>
    private static readonly double[] GeometryZooms = [0.45, 0.90, 1.40];
    /// <summary>
    /// Viewport size in device-independent units; with the 96 DPI render target one bitmap pixel
    /// equals one unit, so the halves 450 and 310 are the screen centre used by WorldToScreen.
    /// </summary>
    private const int ViewportWidth = 900;
    private const int ViewportHeight = 620;

    /// <summary>
    /// Returns false, leaving exitCode at 0, when the switch is absent so normal startup can
    /// continue; otherwise it runs the harness, writes the report and returns true with exitCode 0
    /// on pass or 2 on any failure.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is searched as empty, gives -1 and returns before the args!
        // dereference below, so that dereference runs only once the switch was found.
        var switchIndex = Array.FindIndex(args ?? Array.Empty<string>(),
            value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0) return false;

        // Example: "--transform-crop-visual-smoke out" writes into the full path of "out", while
        // "--transform-crop-visual-smoke --other" ignores "--other" and uses the generated
        // diagnostics folder.
        var outputDirectory = switchIndex + 1 < args!.Length && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(args[switchIndex + 1])
            : GeneratedArtifactPaths.Diagnostics("transform-crop-visual-smoke");
        var reportPath = Path.Combine(outputDirectory, "transform-crop-visual-smoke-report.json");
        Directory.CreateDirectory(outputDirectory);
        TransformCropVisualSmokeReport report;
        // The disposable scope spans both the run and the report write, so whatever it restores
        // happens only after the report is on disk and the method returns.
        using (UserPreferencesService.PreserveCurrentForDiagnostics())
        {
            try
            {
                // The run raises the S, R, K, P and C keys and requires the board to handle each
                // one, so key bindings are reset to defaults first.
                KeyBindingService.ResetAllToDefaults();
                // With explicit shutdown, closing the harness window during Run's cleanup does not
                // end the application before the report is written.
                WpfApplication.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                report = Run(outputDirectory, reportPath);
            }
            catch (Exception error)
            {
                // Any exception from Run, including render timeouts and unhandled hotkeys,
                // discards the partly filled report; this replacement holds only the exception
                // text and no capture paths.
                report = new TransformCropVisualSmokeReport
                {
                    CreatedUtc = DateTime.UtcNow,
                    ReportPath = reportPath,
                    Passed = false,
                    Failures = [error.ToString()],
                    HitGeometryCheck = "Not run: the harness failed before visual geometry evidence completed."
                };
            }
            // The report is written for both outcomes; an exception thrown while writing it is not
            // caught here.
            WriteReport(report);

            if (report.Passed)
            {
                // Reached only when Failures was empty at the end of Run; the message names both
                // theme captures, whether the packaged source decoded and how many geometry
                // markers were gathered (six when all three zooms ran).
                Console.WriteLine("TRANSFORM/CROP VISUAL SMOKE PASSED: " +
                                  $"{report.LightCapturePath}; {report.DarkCapturePath}; " +
                                  $"crop package={report.PackageSourceDecoded}; zooms={report.GeometryEvidence.Count}");
                exitCode = 0;
            }
            else
            {
                Console.Error.WriteLine("TRANSFORM/CROP VISUAL SMOKE FAILED: " + string.Join(" | ", report.Failures));
                exitCode = 2;
            }
            return true;
        }
    }

    /// <summary>
    /// Steps run in a fixed order because each one builds on the item state left by the one before.
    /// The authored crop set mid-run is what the streaming, warp-paint, persistence and live-crop
    /// checks read, and the warp set later is what gets saved. Soft checks go through Check, while
    /// timeouts and unhandled hotkeys throw out to the caller.
    /// </summary>
    private static TransformCropVisualSmokeReport Run(string outputDirectory, string reportPath)
    {
        // Every artifact path is set up front so the report names them even when a later step
        // fails before writing that file.
        var report = new TransformCropVisualSmokeReport
        {
            CreatedUtc = DateTime.UtcNow,
            ReportPath = reportPath,
            LightCapturePath = Path.Combine(outputDirectory, "transform-crop-light.png"),
            DarkCapturePath = Path.Combine(outputDirectory, "transform-crop-dark.png"),
            IdleCapturePath = Path.Combine(outputDirectory, "transform-idle-light.png"),
            RotateCapturePath = Path.Combine(outputDirectory, "transform-rotate-dark.png"),
            WarpCapturePath = Path.Combine(outputDirectory, "transform-warp-dark.png"),
            SkewHandleCapturePath = Path.Combine(outputDirectory, "transform-skew-handles-dark.png"),
            PerspectiveHandleCapturePath = Path.Combine(outputDirectory, "transform-perspective-handles-dark.png"),
            LiveCropCapturePath = Path.Combine(outputDirectory, "live-crop-board-dark.png"),
            FixturePath = Path.Combine(outputDirectory, "transform-crop-fixture.png"),
            PackedBoardPath = Path.Combine(outputDirectory, "transform-crop-fixture.inref"),
            HitGeometryCheck = "Idle, Scale, and Rotate rendering is compared at the handle locations; marker geometry is " +
                               "validated at 0.45x, 0.90x, and 1.40x."
        };

        // Read before any theme is applied so the finally block can put it back; a null result
        // skips that restore.
        var originalTheme = ThemeManager.TryLoadThemeById(ThemeManager.CurrentThemeId);
        Window? window = null;
        MainViewModel? viewModel = null;
        try
        {
            // The fixture is 480 by 300 pixels; the aspect, streaming width, paint probe and
            // decode size checks below use those same numbers.
            WriteFixtureImage(report.FixturePath);
            viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            var canvas = new BoardCanvas
            {
                ViewModel = viewModel,
                Width = ViewportWidth,
                Height = ViewportHeight,
                Focusable = true
            };
            // Placed far off-screen, not activated and kept out of the taskbar so the run does not
            // take focus; once shown it still gets a presentation source, which RaiseBoardHotkey
            // needs.
            window = new Window
            {
                Width = ViewportWidth,
                Height = ViewportHeight,
                Content = canvas,
                ShowActivated = false,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Left = -32000,
                Top = -32000,
                Title = "InRef Transform/Crop Visual Smoke Harness"
            };

            var item = viewModel.AddImage(report.FixturePath, FixtureCenter, null);
            item.Name = "Transform and crop fixture";
            // A non-zero rotation gives the crop-centre check something to test: the crop offset
            // has to be rotated into world space to land where expected.
            item.Rotation = 27;

            // The request sticks out on both sides horizontally and is only 0.001 tall. A passing
            // result spans the full width (left clamped to 0, right to 1, width at least 0.999)
            // and is raised to at least 1% height.
            var normalizedCropRequest = new Rect(-0.25, 0.3, 1.5, 0.001);
            var normalizedCrop = BoardCanvas.NormalizeCrop(normalizedCropRequest);
            report.CropClampPassed = IsNormalizedCropValid(normalizedCrop) &&
                                     normalizedCrop.Width >= 0.999 &&
                                     normalizedCrop.Height >= 0.0099;
            Check(report.CropClampPassed, "Crop normalization did not clamp bounds and preserve its 1% minimum extent.", report);

            var initialBounds = item.WorldBounds;
            var initialCenter = CenterOf(initialBounds);
            // The crop's centre in source space is (0.2 + 0.25, 0.15 + 0.3) = (0.45, 0.45), which
            // is 0.05 left of and above the middle. For a 480 by 300 frame that offset is (-24,
            // -15) before it is rotated by 27 degrees and added to the initial centre.
            var cropCenter = new Rect(0.2, 0.15, 0.5, 0.6);
            var expectedCroppedCenter = initialCenter + RotateVector(
                new Vector((cropCenter.X + cropCenter.Width * 0.5 - 0.5) * initialBounds.Width,
                    (cropCenter.Y + cropCenter.Height * 0.5 - 0.5) * initialBounds.Height),
                item.Rotation);
            // Returns whether the crop was applied; the frame aspect check requires it.
            var cropped = BoardCanvas.ApplyCropPreservingVisualScale(item, cropCenter);
            var croppedBounds = item.WorldBounds;
            var actualCroppedCenter = CenterOf(croppedBounds);
            // Visible source aspect is 480 x 0.5 over 300 x 0.6 = 240 / 180, about 1.333; the
            // cropped frame's width/height ratio must match it within 0.01.
            var expectedFrameAspect = 480d * cropCenter.Width / (300d * cropCenter.Height);
            report.CropFrameAspectPassed = cropped &&
                                           NearlyEqual(croppedBounds.Width / croppedBounds.Height, expectedFrameAspect, 0.01);
            // Dividing the cropped size by the crop fraction must give back the uncropped size
            // within 1.1 units. That means the visible pixels kept their on-board scale instead of
            // being stretched to fill the old frame.
            report.CropVisualDensityPassed = NearlyEqual(croppedBounds.Width / cropCenter.Width, initialBounds.Width, 1.1) &&
                                             NearlyEqual(croppedBounds.Height / cropCenter.Height, initialBounds.Height, 1.1) &&
                                             item.HasVirtualPixelSizeOverride &&
                                             item.PixelWidth > 0 &&
                                             item.PixelHeight > 0;
            // The centre tolerance is 0.01 world units, and cropping must leave the rotation
            // untouched.
            report.CropRotatedCenterPassed = Distance(actualCroppedCenter, expectedCroppedCenter) <= 0.01 &&
                                             NearlyEqual(item.Rotation, 27, 0.000001);
            Check(report.CropFrameAspectPassed, "Crop did not change the image frame to the visible source aspect.", report);
            Check(report.CropVisualDensityPassed, "Crop stretched the visible source or failed to create a positive size override.", report);
            Check(report.CropRotatedCenterPassed, "Crop centre drifted from its expected rotated source-space position.", report);

            // A full unit rect acts as a reset: the item must report no crop, keep the full rect
            // as its crop value, and return to its initial size and centre.
            var reset = BoardCanvas.ApplyCropPreservingVisualScale(item, new Rect(0, 0, 1, 1));
            var resetBounds = item.WorldBounds;
            report.CropResetPassed = reset &&
                                     !item.HasCrop &&
                                     RectClose(item.CropRectNormalized, new Rect(0, 0, 1, 1)) &&
                                     NearlyEqual(resetBounds.Width, initialBounds.Width, 1.1) &&
                                     NearlyEqual(resetBounds.Height, initialBounds.Height, 1.1) &&
                                     Distance(CenterOf(resetBounds), initialCenter) <= 0.01;
            Check(report.CropResetPassed, "Reset crop did not expand back to the full source frame and centre.", report);

            // Pure gesture math with no board involved. Moving from (0.5, 0.5) to (0.55, 0.53)
            // shifts the rect by (0.05, 0.03) to X 0.17, Y 0.13 at the same size. Dragging the
            // bottom-right corner from (0.88, 0.90) to (0.97, 0.94) with aspect lock must stay
            // inside the unit square and keep the ratio 0.76 / 0.80 = 0.95.
            var liveCropStart = new Rect(0.12, 0.10, 0.76, 0.80);
            var movedLiveCrop = InRef.Controls.LiveCropInteraction.Resize(
                liveCropStart,
                new WpfPoint(0.5, 0.5),
                new WpfPoint(0.55, 0.53),
                InRef.Controls.LiveCropHandle.Move,
                preserveAspect: false);
            var constrainedLiveCrop = InRef.Controls.LiveCropInteraction.Resize(
                liveCropStart,
                liveCropStart.BottomRight,
                new WpfPoint(0.97, 0.94),
                InRef.Controls.LiveCropHandle.BottomRight,
                preserveAspect: true);
            report.LiveCropGestureMathPassed =
                NearlyEqual(movedLiveCrop.X, 0.17, 0.000001) &&
                NearlyEqual(movedLiveCrop.Y, 0.13, 0.000001) &&
                NearlyEqual(movedLiveCrop.Width, liveCropStart.Width, 0.000001) &&
                NearlyEqual(movedLiveCrop.Height, liveCropStart.Height, 0.000001) &&
                constrainedLiveCrop.Right <= 1 &&
                constrainedLiveCrop.Bottom <= 1 &&
                NearlyEqual(constrainedLiveCrop.Width / constrainedLiveCrop.Height,
                    liveCropStart.Width / liveCropStart.Height, 0.000001);
            Check(report.LiveCropGestureMathPassed, "Live crop move/resize math did not preserve bounds or Shift-constrained aspect.", report);

            // Same rect as the live crop start. It stays applied for rendering, streaming, paint
            // mapping and saving, and the persistence and live-crop checks compare against it.
            var authoredCrop = new Rect(0.12, 0.1, 0.76, 0.8);
            Check(BoardCanvas.ApplyCropPreservingVisualScale(item, authoredCrop),
                "The authored crop used for rendering was not applied.", report);

            // Expects the source width to stay 480 and the desired decode maximum to be about 480
            // (within 1.1) at zoom 1 in a 900 by 620 viewport, even though only 76% of the width
            // is visible.
            var performanceViewport = new ViewportState(new Rect(0, 0, ViewportWidth, ViewportHeight), 1);
            report.CropStreamingResolutionPassed = CropStreamingMetrics.GetSourcePixelWidth(item) == 480 &&
                                                   NearlyEqual(CropStreamingMetrics.GetDesiredMax(item, performanceViewport), 480, 1.1);
            Check(report.CropStreamingResolutionPassed, "Crop-aware streaming did not retain the full source decode footprint.", report);

            report.CropGeometry = new CropGeometryEvidence
            {
                RotationDegrees = item.Rotation,
                InitialWidth = initialBounds.Width,
                InitialHeight = initialBounds.Height,
                CroppedWidth = croppedBounds.Width,
                CroppedHeight = croppedBounds.Height,
                ExpectedCroppedCenterX = expectedCroppedCenter.X,
                ExpectedCroppedCenterY = expectedCroppedCenter.Y,
                ActualCroppedCenterX = actualCroppedCenter.X,
                ActualCroppedCenterY = actualCroppedCenter.Y,
                ResetWidth = resetBounds.Width,
                ResetHeight = resetBounds.Height,
                PersistedPixelWidth = item.PixelWidth,
                PersistedPixelHeight = item.PixelHeight
            };

            // The item must be the single selection for the board hotkeys below to act on it and
            // for its handles to be drawn.
            viewModel.Board.ReplaceSelectionWithSingleItem(item);
            window.Show();
            FlushRender();
            // Sequence counts completed renders; waiting for it to leave zero confirms the canvas
            // has drawn at least once before any capture. A timeout here is recorded, not thrown.
            canvas.SetPerformanceTestViewport(0.90, FixtureCenter, new WpfSize(ViewportWidth, ViewportHeight), false);
            Check(PumpUntil(() => canvas.LastRenderPerformance.Sequence > 0, timeoutMs: 5000),
                "Initial board render timed out.", report);

            // Packaged themes are used so handle colours come from the shipped definitions rather
            // than any user edits.
            var lightTheme = LoadPackagedTheme(BuiltInThemeIds.Light);
            ThemeManager.ApplyTheme(lightTheme);
            // The idle capture, taken before S arms Scale mode, is the baseline that shows the
            // Scale handles appear only in that mode.
            var idleBitmap = RenderCanvasAtZoom(canvas, 0.90);
            SavePng(idleBitmap, report.IdleCapturePath);
            RaiseBoardHotkey(canvas, Key.S);
            var lightBitmap = RenderCanvasAtZoom(canvas, 0.90);
            SavePng(lightBitmap, report.LightCapturePath);
            report.LightTheme = CaptureThemeEvidence(lightTheme.Id);
            // The selection border colour is the target the marker search looks for near each
            // predicted handle centre.
            report.LightMarkers = AnalyzeMarkers(lightBitmap, item.WorldBounds, item.Rotation, 0.90, report.LightTheme.SelectionBorder);
            ValidateMarkerSet(report.LightMarkers.Where(marker => marker.Kind == "Scale").ToList(), "light Scale mode", report);
            // Counts pixels within 18 of the Scale marker centre whose summed channel change
            // between the idle and Scale captures is at least 36; at least 20 such pixels are
            // required.
            report.ScaleModeChangedPixels = CountChangedPixels(idleBitmap, lightBitmap,
                report.LightMarkers.Single(marker => marker.Kind == "Scale"), searchRadius: 18);
            Check(report.ScaleModeChangedPixels >= 20, "Scale handles were already visible before Scale mode or did not appear after it was armed.", report);

            var darkTheme = LoadPackagedTheme(BuiltInThemeIds.Dark);
            ThemeManager.ApplyTheme(darkTheme);
            var darkBitmap = RenderCanvasAtZoom(canvas, 0.90);
            SavePng(darkBitmap, report.DarkCapturePath);
            report.DarkTheme = CaptureThemeEvidence(darkTheme.Id);
            report.DarkMarkers = AnalyzeMarkers(darkBitmap, item.WorldBounds, item.Rotation, 0.90, report.DarkTheme.SelectionBorder);
            ValidateMarkerSet(report.DarkMarkers.Where(marker => marker.Kind == "Scale").ToList(), "dark Scale mode", report);

            // Switches from Scale to Rotate in the dark theme; the dark Scale capture is the
            // baseline for the rotate-handle change count.
            RaiseBoardHotkey(canvas, Key.R);
            var rotateBitmap = RenderCanvasAtZoom(canvas, 0.90);
            SavePng(rotateBitmap, report.RotateCapturePath);
            // Markers are predicted from the item's current bounds and rotation at zoom 0.90, the
            // same zoom as the capture.
            report.RotateMarkers = AnalyzeMarkers(rotateBitmap, item.WorldBounds, item.Rotation, 0.90, report.DarkTheme.SelectionBorder);
            ValidateMarkerSet(report.RotateMarkers.Where(marker => marker.Kind == "Rotate").ToList(), "dark Rotate mode", report);
            report.RotateModeChangedPixels = CountChangedPixels(darkBitmap, rotateBitmap,
                report.RotateMarkers.Single(marker => marker.Kind == "Rotate"), searchRadius: 20);
            report.ModeSpecificHandleVisibilityPassed = report.ScaleModeChangedPixels >= 20 &&
                                                        report.RotateModeChangedPixels >= 20;
            Check(report.RotateModeChangedPixels >= 20, "Rotate handle was already visible before Rotate mode or did not appear after it was armed.", report);
            // Fewer than 12 matching pixels at the predicted crop spot in each of the three
            // captures counts as no crop affordance being drawn.
            report.CropAffordanceHiddenPassed = report.LightMarkers.Single(marker => marker.Kind == "Crop").MatchingPixels < 12 &&
                                                report.DarkMarkers.Single(marker => marker.Kind == "Crop").MatchingPixels < 12 &&
                                                report.RotateMarkers.Single(marker => marker.Kind == "Crop").MatchingPixels < 12;
            Check(report.CropAffordanceHiddenPassed, "A persistent crop affordance was still visible above the selected image.", report);

            // Compared as #AARRGGBB strings ignoring case; both the selection border and the
            // Brush.ControlBg fill must differ between the two themes.
            report.ThemeColorsDiffer = !string.Equals(report.LightTheme.SelectionBorder, report.DarkTheme.SelectionBorder, StringComparison.OrdinalIgnoreCase) &&
                                       !string.Equals(report.LightTheme.HandleFill, report.DarkTheme.HandleFill, StringComparison.OrdinalIgnoreCase);
            Check(report.ThemeColorsDiffer, "Transform handle outline/fill resources did not differ between light and dark themes.", report);

            // The hashes are of the saved PNG files, so this compares encoded bytes rather than
            // decoded pixels.
            report.LightCaptureSha256 = HashFile(report.LightCapturePath);
            report.DarkCaptureSha256 = HashFile(report.DarkCapturePath);
            report.CapturesDiffer = !string.Equals(report.LightCaptureSha256, report.DarkCaptureSha256, StringComparison.Ordinal);
            Check(report.CapturesDiffer, "Light and dark transform captures were byte-identical.", report);

            // Each zoom adds one Scale marker from a Scale-mode render and one Rotate marker from
            // a Rotate-mode render, six entries in total for the three zooms.
            foreach (var zoom in GeometryZooms)
            {
                RaiseBoardHotkey(canvas, Key.S);
                // Predictions use the same zoom passed to the render, so marker centres move with
                // zoom while their pixel spans are expected to stay put.
                var scaleMarkers = AnalyzeMarkers(RenderCanvasAtZoom(canvas, zoom), item.WorldBounds,
                    item.Rotation, zoom, report.DarkTheme.SelectionBorder).Where(marker => marker.Kind == "Scale");
                foreach (var marker in scaleMarkers)
                {
                    marker.Zoom = zoom;
                    report.GeometryEvidence.Add(marker);
                }
                RaiseBoardHotkey(canvas, Key.R);
                var rotateMarker = AnalyzeMarkers(RenderCanvasAtZoom(canvas, zoom), item.WorldBounds,
                        item.Rotation, zoom, report.DarkTheme.SelectionBorder)
                    .Single(marker => marker.Kind == "Rotate");
                rotateMarker.Zoom = zoom;
                report.GeometryEvidence.Add(rotateMarker);
            }
            report.ConstantScreenGeometryPassed = ValidateConstantScreenGeometry(report.GeometryEvidence, report);

            // Baseline for the warp change count, rendered with the crop applied and no warp yet.
            var beforeWarpBitmap = RenderCanvasAtZoom(canvas, 0.90);
            // Arguments are skew X 18 degrees, skew Y -11 degrees, perspective X 36 percent and
            // perspective Y -24 percent, in the order the round-trip and gesture checks below read
            // them back.
            item.ImageWarp.Set(18, -11, 36, -24);
            // The four unit-square corners are mapped with the same values. Each must come out
            // finite and within [0, 1] (tolerance 0.0001), and the (0, 0) corner must move more
            // than 0.02 so the warp is not an identity.
            var normalizedWarp = new[]
            {
                InRef.Controls.ImageWarpRenderer.MapNormalizedPoint(new WpfPoint(0, 0), 18, -11, 36, -24),
                InRef.Controls.ImageWarpRenderer.MapNormalizedPoint(new WpfPoint(1, 0), 18, -11, 36, -24),
                InRef.Controls.ImageWarpRenderer.MapNormalizedPoint(new WpfPoint(1, 1), 18, -11, 36, -24),
                InRef.Controls.ImageWarpRenderer.MapNormalizedPoint(new WpfPoint(0, 1), 18, -11, 36, -24)
            };
            report.WarpGeometryPassed = item.ImageWarp.HasWarp &&
                                        normalizedWarp.All(point => double.IsFinite(point.X) && double.IsFinite(point.Y) &&
                                                                   point.X >= -0.0001 && point.X <= 1.0001 &&
                                                                   point.Y >= -0.0001 && point.Y <= 1.0001) &&
                                        Distance(normalizedWarp[0], new WpfPoint(0, 0)) > 0.02;
            Check(report.WarpGeometryPassed, "Skew/perspective mapping did not produce a finite bounded projective quad.", report);

            // Map a warped local point forward onto the board, then check that raster painting
            // maps that board point back to the same source pixel.
            var warpedLocalPoint = new WpfPoint(0.23, 0.71);
            var forwardWarpPoint = InRef.Controls.ImageWarpRenderer.MapNormalizedPoint(warpedLocalPoint, 18, -11, 36, -24);
            var hitBounds = item.WorldBounds;
            // The forward-mapped normalized point is scaled into the item's axis-aligned world
            // frame, then rotated about that frame's centre by the item's rotation, giving where
            // that pixel lands on the board.
            var worldHitPoint = new WpfPoint(
                hitBounds.X + forwardWarpPoint.X * hitBounds.Width,
                hitBounds.Y + forwardWarpPoint.Y * hitBounds.Height);
            worldHitPoint = RotateAround(worldHitPoint, CenterOf(hitBounds), item.Rotation);
            // The probe document is 480 by 300 with no layers, matching the fixture's pixel size.
            var paintDocument = new RasterDocumentViewModel(480, 300, Array.Empty<RasterLayerViewModel>(), "Warp paint probe", null, null);
            var mappedPaintPoint = InRef.Tools.Raster.RasterPaintTool.TryMapWorldToPixel(
                item, paintDocument, worldHitPoint, out var actualPaintPixel);
            var crop = item.CropRectNormalized;
            // The expected pixel goes through the crop, not the warp: x = (0.12 + 0.23 x 0.76) x
            // 480 = 141.504 and y = (0.1 + 0.71 x 0.8) x 300 = 200.4, to within 0.01 pixel.
            var expectedPaintPixel = new WpfPoint(
                (crop.X + warpedLocalPoint.X * crop.Width) * paintDocument.PixelWidth,
                (crop.Y + warpedLocalPoint.Y * crop.Height) * paintDocument.PixelHeight);
            report.WarpPaintMappingPassed = mappedPaintPoint &&
                                            Distance(actualPaintPixel, expectedPaintPixel) <= 0.01;
            Check(report.WarpPaintMappingPassed,
                "Raster painting did not reverse the committed skew/perspective warp before mapping the pointer to pixels.",
                report);

            var warpedBitmap = RenderCanvasAtZoom(canvas, 0.90);
            SavePng(warpedBitmap, report.WarpCapturePath);
            // Whole-frame count: at least 500 pixels must change by 36 or more summed channel
            // levels; a size mismatch returns 0 and fails.
            report.WarpChangedPixels = CountChangedPixels(beforeWarpBitmap, warpedBitmap);
            report.WarpRenderingPassed = report.WarpChangedPixels >= 500;
            Check(report.WarpRenderingPassed, "The authored skew/perspective transform did not visibly change the rendered image.", report);

            // K and P are raised in turn, and each capture is compared with the one before it, so
            // both skew edge handles and perspective corner handles must change at least 20
            // pixels.
            RaiseBoardHotkey(canvas, Key.K);
            var skewBitmap = RenderCanvasAtZoom(canvas, 0.90);
            SavePng(skewBitmap, report.SkewHandleCapturePath);
            RaiseBoardHotkey(canvas, Key.P);
            var perspectiveBitmap = RenderCanvasAtZoom(canvas, 0.90);
            SavePng(perspectiveBitmap, report.PerspectiveHandleCapturePath);
            report.SkewHandleChangedPixels = CountChangedPixels(warpedBitmap, skewBitmap);
            report.PerspectiveHandleChangedPixels = CountChangedPixels(skewBitmap, perspectiveBitmap);
            report.WarpHandleVisibilityPassed = report.SkewHandleChangedPixels >= 20 &&
                                                report.PerspectiveHandleChangedPixels >= 20;
            Check(report.WarpHandleVisibilityPassed, "Skew edge handles or perspective corner handles were not visibly mode-specific.", report);

            // Each gesture begins on a handle, updates with a world point, then cancels. The skew
            // drag 60 units right of the centre must move skew X away from 18, and cancelling must
            // restore 18 and -11.
            var warpInteraction = new InRef.Tools.Transform.ImageWarpInteraction();
            var gestureCenter = CenterOf(item.WorldBounds);
            warpInteraction.Begin(item, item.WorldBounds, gestureCenter, perspectiveMode: false,
                InRef.Tools.Transform.ImageWarpHandle.Bottom);
            warpInteraction.Update(gestureCenter + new Vector(60, 0), precision: false);
            var skewGestureTouchedOnlySkew = !NearlyEqual(item.ImageWarp.SkewXDegrees, 18, 0.000001);
            warpInteraction.Cancel();
            var skewRestored = NearlyEqual(item.ImageWarp.SkewXDegrees, 18, 0.000001) &&
                               NearlyEqual(item.ImageWarp.SkewYDegrees, -11, 0.000001);
            // The perspective drag on the bottom-right handle must move both perspective values,
            // and after cancelling they must read 36 and -24 again.
            warpInteraction.Begin(item, item.WorldBounds, gestureCenter, perspectiveMode: true,
                InRef.Tools.Transform.ImageWarpHandle.BottomRight);
            warpInteraction.Update(gestureCenter + new Vector(-45, -35), precision: false);
            var perspectiveGestureTouchedOnlyPerspective = !NearlyEqual(item.ImageWarp.PerspectiveXPercent, 36, 0.000001) &&
                                                           !NearlyEqual(item.ImageWarp.PerspectiveYPercent, -24, 0.000001);
            warpInteraction.Cancel();
            report.WarpHandleGesturePassed = skewGestureTouchedOnlySkew && skewRestored &&
                                             perspectiveGestureTouchedOnlyPerspective &&
                                             NearlyEqual(item.ImageWarp.PerspectiveXPercent, 36, 0.000001) &&
                                             NearlyEqual(item.ImageWarp.PerspectiveYPercent, -24, 0.000001);
            Check(report.WarpHandleGesturePassed, "Warp handle gestures did not update their intended axes or restore cleanly on cancel.", report);

            // Pointing the board at an .inref path makes SaveBoard write the packed document
            // there; the reload below reads that file apart from the live view model.
            viewModel.Board.FilePath = report.PackedBoardPath;
            viewModel.SaveBoard();
            Check(File.Exists(report.PackedBoardPath), "The crop persistence fixture was not saved as an .inref package.", report);
            if (File.Exists(report.PackedBoardPath))
            {
                var reloadedProject = InRefProjectFormat.Load(report.PackedBoardPath);
                var reloadedDto = reloadedProject.Items.SingleOrDefault(candidate => candidate.Id == item.Id);
                // The crop is stored as edges: expected u0 0.12, v0 0.1, u1 0.88 (0.12 + 0.76) and
                // v1 0.9 (0.1 + 0.8), each within 0.000001.
                report.CropPersistencePassed = reloadedDto?.CropU0 is { } u0 &&
                                               reloadedDto.CropV0 is { } v0 &&
                                               reloadedDto.CropU1 is { } u1 &&
                                               reloadedDto.CropV1 is { } v1 &&
                                               NearlyEqual(u0, authoredCrop.Left, 0.000001) &&
                                               NearlyEqual(v0, authoredCrop.Top, 0.000001) &&
                                               NearlyEqual(u1, authoredCrop.Right, 0.000001) &&
                                               NearlyEqual(v1, authoredCrop.Bottom, 0.000001);
                Check(report.CropPersistencePassed, "Normalized crop values did not round-trip through the packed board document.", report);
                // W and H must equal the live item's pixel size override and be positive.
                report.CropSizeOverridePersistencePassed = reloadedDto is not null &&
                                                            reloadedDto.W == item.PixelWidth &&
                                                            reloadedDto.H == item.PixelHeight &&
                                                            reloadedDto.W > 0 &&
                                                            reloadedDto.H > 0;
                Check(report.CropSizeOverridePersistencePassed, "The cropped image's positive width/height override did not persist with its crop.", report);
                report.WarpPersistencePassed = reloadedDto?.ImageWarp is { } reloadedWarp &&
                                               NearlyEqual(reloadedWarp.SkewXDegrees, 18, 0.000001) &&
                                               NearlyEqual(reloadedWarp.SkewYDegrees, -11, 0.000001) &&
                                               NearlyEqual(reloadedWarp.PerspectiveXPercent, 36, 0.000001) &&
                                               NearlyEqual(reloadedWarp.PerspectiveYPercent, -24, 0.000001);
                Check(report.WarpPersistencePassed, "Image warp values did not round-trip through the packed board document.", report);
            }

            // After saving, the live item's preferred source must point into the package. Decoding
            // it must give the full 480 by 300 source rather than the cropped size, because the
            // crop is non-destructive.
            report.PackageSource = item.GetPreferredImageSource();
            report.PackageSourceCreated = InRefPackageMediaSource.IsPackageMediaSource(report.PackageSource);
            Check(report.PackageSourceCreated, "Saving did not rebind the live image to an inrefpkg source.", report);
            if (report.PackageSourceCreated)
            {
                // Only the pixel size is read; any decode error is kept as text in the report.
                report.PackageSourceDecoded = WicDecode.TryReadPixelSize(report.PackageSource, out var packagedWidth, out var packagedHeight, out var decodeError);
                report.PackagePixelWidth = packagedWidth;
                report.PackagePixelHeight = packagedHeight;
                report.PackageDecodeError = decodeError?.ToString() ?? string.Empty;
                Check(report.PackageSourceDecoded && packagedWidth == 480 && packagedHeight == 300,
                    $"The packed crop source did not decode at its authored size: {packagedWidth}x{packagedHeight}; {decodeError}", report);

                try
                {
                    // Snapshot of the crop and bounds before pressing C, compared again after
                    // cancelling.
                    var pristineCrop = item.CropRectNormalized;
                    var pristineBounds = item.WorldBounds;
                    // While C's live crop edit is active, the draft must equal the authored crop,
                    // and the item must drop its crop and grow past its cropped bounds to show the
                    // whole packaged source.
                    RaiseBoardHotkey(canvas, Key.C);
                    report.CropHotkeyInvocationPassed = canvas.IsLiveCropActive;
                    Check(report.CropHotkeyInvocationPassed, "The C shortcut did not invoke crop mode for the selected image.", report);
                    report.LiveCropPackageSourcePassed = report.CropHotkeyInvocationPassed &&
                                                         RectClose(canvas.LiveCropDraftNormalized, authoredCrop) &&
                                                         !item.HasCrop &&
                                                         item.WorldBounds.Width > pristineBounds.Width &&
                                                         item.WorldBounds.Height > pristineBounds.Height;
                    Check(report.LiveCropPackageSourcePassed, "The live crop interaction did not reveal the full packaged source on the board while retaining its crop draft.", report);
                    // The live-crop capture is written only when that state was confirmed, so its
                    // report path may name no file.
                    if (report.LiveCropPackageSourcePassed)
                        SavePng(RenderCanvasAtZoom(canvas, 0.90), report.LiveCropCapturePath);

                    // Cancelling with true must end the edit and bring back the exact pre-edit
                    // crop rect and world bounds.
                    canvas.CancelLiveCropEdit(true);
                    report.LiveCropCancelRestorePassed = !canvas.IsLiveCropActive &&
                                                         RectClose(item.CropRectNormalized, pristineCrop) &&
                                                         RectClose(item.WorldBounds, pristineBounds);
                    Check(report.LiveCropCancelRestorePassed, "Cancelling the live crop interaction did not restore the authored crop and board geometry.", report);
                }
                finally
                {
                    // Keeps a failed check or an exception above from leaving the canvas in live
                    // crop edit for the rotation step or cleanup.
                    if (canvas.IsLiveCropActive)
                        canvas.CancelLiveCropEdit(true);
                }
            }

            // Any non-zero angle works here; the action must be registered and must bring the item
            // back to 0 within 0.000001.
            item.Rotation = 33;
            report.ResetRotationActionAvailable = canvas.HasShortcutAction("board.reset_rotation");
            report.ResetRotationActionPassed = canvas.TryExecuteShortcutAction("board.reset_rotation") &&
                                               NearlyEqual(item.Rotation, 0);
            Check(report.ResetRotationActionAvailable, "The board did not register the Reset Rotation shortcut action.", report);
            Check(report.ResetRotationActionPassed, "Reset Rotation did not return the selected item to zero degrees.", report);

            // Pass means no Check call anywhere in the run added a failure.
            report.Passed = report.Failures.Count == 0;
            return report;
        }
        finally
        {
            // Each cleanup step swallows its own exception so the remaining steps still run and an
            // exception already in flight is not replaced.
            try { window?.Close(); } catch { }
            try { viewModel?.Dispose(); } catch { }
            if (originalTheme is not null)
            {
                try { ThemeManager.ApplyTheme(originalTheme); } catch { }
            }
        }
    }

    /// <summary>
    /// The theme as the app ships it (AppThemeCatalog), not the user's edited copy. Throws when the
    /// id is not a built-in theme.
    /// </summary>
    private static ThemeDefinition LoadPackagedTheme(string themeId)
    {
        return AppThemeCatalog.TryGet(themeId) ?? throw new InvalidOperationException("Built-in theme was not found: " + themeId);
    }

    /// <summary>
    /// Records the render sequence, moves the viewport to the zoom around FixtureCenter, and waits
    /// up to 5 seconds for a newer render before capturing; a timeout throws. The 900 by 620
    /// capture at 96 DPI makes bitmap pixels match the screen coordinates from WorldToScreen, and
    /// freezing makes the bitmap read-only.
    /// </summary>
    private static RenderTargetBitmap RenderCanvasAtZoom(BoardCanvas canvas, double zoom)
    {
        var before = canvas.LastRenderPerformance.Sequence;
        canvas.SetPerformanceTestViewport(zoom, FixtureCenter, new WpfSize(ViewportWidth, ViewportHeight), false);
        canvas.InvalidateVisual();
        if (!PumpUntil(() => canvas.LastRenderPerformance.Sequence > before, timeoutMs: 5000))
            throw new TimeoutException($"Board render timed out at zoom {zoom:0.##}.");
        FlushRender();

        var bitmap = new RenderTargetBitmap(ViewportWidth, ViewportHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(canvas);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Raises KeyDown directly on the canvas rather than through the OS input queue, so it works
    /// without window focus. A key the canvas leaves unhandled throws and aborts the run.
    /// </summary>
    private static void RaiseBoardHotkey(BoardCanvas canvas, Key key)
    {
        var source = PresentationSource.FromVisual(canvas)
            ?? throw new InvalidOperationException("The transform canvas has no presentation source.");
        var args = new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key)
        {
            RoutedEvent = Keyboard.KeyDownEvent
        };
        canvas.RaiseEvent(args);
        if (!args.Handled)
            throw new InvalidOperationException($"Board hotkey '{key}' was not handled by the board canvas.");
        FlushRender();
    }

    /// <summary>
    /// Compares only a square of side 2 x searchRadius + 1 around the marker centre, clamped to the
    /// image. Inputs are converted to Bgra32 when needed, and bitmaps of different sizes throw.
    /// Alpha is ignored and the three colour differences are summed, so a pixel that moves by 12 in
    /// each channel (36 in total) just counts.
    /// </summary>
    private static int CountChangedPixels(BitmapSource before, BitmapSource after,
        MarkerEvidence marker, int searchRadius)
    {
        var beforeBgra = before.Format == PixelFormats.Bgra32 ? before : new FormatConvertedBitmap(before, PixelFormats.Bgra32, null, 0);
        var afterBgra = after.Format == PixelFormats.Bgra32 ? after : new FormatConvertedBitmap(after, PixelFormats.Bgra32, null, 0);
        if (beforeBgra.PixelWidth != afterBgra.PixelWidth || beforeBgra.PixelHeight != afterBgra.PixelHeight)
            throw new InvalidOperationException("Transform mode comparison bitmaps have different dimensions.");
        var stride = checked(beforeBgra.PixelWidth * 4);
        var beforeBuffer = new byte[checked(stride * beforeBgra.PixelHeight)];
        var afterBuffer = new byte[beforeBuffer.Length];
        beforeBgra.CopyPixels(beforeBuffer, stride, 0);
        afterBgra.CopyPixels(afterBuffer, stride, 0);

        var left = Math.Max(0, (int)Math.Floor(marker.CenterX) - searchRadius);
        var top = Math.Max(0, (int)Math.Floor(marker.CenterY) - searchRadius);
        var right = Math.Min(beforeBgra.PixelWidth - 1, (int)Math.Ceiling(marker.CenterX) + searchRadius);
        var bottom = Math.Min(beforeBgra.PixelHeight - 1, (int)Math.Ceiling(marker.CenterY) + searchRadius);
        const int threshold = 36;
        var changed = 0;
        for (var y = top; y <= bottom; y++)
            for (var x = left; x <= right; x++)
            {
                var offset = y * stride + x * 4;
                var delta = Math.Abs(beforeBuffer[offset] - afterBuffer[offset]) +
                            Math.Abs(beforeBuffer[offset + 1] - afterBuffer[offset + 1]) +
                            Math.Abs(beforeBuffer[offset + 2] - afterBuffer[offset + 2]);
                if (delta >= threshold) changed++;
            }
        return changed;
    }

    /// <summary>
    /// Uses the same per-pixel rule over the whole frame, but a size mismatch returns 0 instead of
    /// throwing, which fails every threshold this count feeds.
    /// </summary>
    private static int CountChangedPixels(BitmapSource before, BitmapSource after)
    {
        var beforeBgra = before.Format == PixelFormats.Bgra32 ? before : new FormatConvertedBitmap(before, PixelFormats.Bgra32, null, 0);
        var afterBgra = after.Format == PixelFormats.Bgra32 ? after : new FormatConvertedBitmap(after, PixelFormats.Bgra32, null, 0);
        if (beforeBgra.PixelWidth != afterBgra.PixelWidth || beforeBgra.PixelHeight != afterBgra.PixelHeight) return 0;

        var stride = checked(beforeBgra.PixelWidth * 4);
        var beforeBuffer = new byte[checked(stride * beforeBgra.PixelHeight)];
        var afterBuffer = new byte[beforeBuffer.Length];
        beforeBgra.CopyPixels(beforeBuffer, stride, 0);
        afterBgra.CopyPixels(afterBuffer, stride, 0);
        const int threshold = 36;
        var changed = 0;
        for (var offset = 0; offset < beforeBuffer.Length; offset += 4)
        {
            var delta = Math.Abs(beforeBuffer[offset] - afterBuffer[offset]) +
                        Math.Abs(beforeBuffer[offset + 1] - afterBuffer[offset + 1]) +
                        Math.Abs(beforeBuffer[offset + 2] - afterBuffer[offset + 2]);
            if (delta >= threshold) changed++;
        }
        return changed;
    }

    /// <summary>
    /// Reads the resources the just-applied theme put in the application dictionary, so it must run
    /// after ApplyTheme; HandleFill comes from Brush.ControlBg.
    /// </summary>
    private static ThemeEvidence CaptureThemeEvidence(string themeId) => new()
    {
        ThemeId = themeId,
        SelectionBorder = ToHex(GetThemeColor("Brush.SelectionBorder")),
        HandleFill = ToHex(GetThemeColor("Brush.ControlBg")),
        BoardBackground = ToHex(GetThemeColor("Brush.BoardBg"))
    };

    /// <summary>
    /// Predicts handle centres from the item's axis-aligned bounds, rotated about their centre.
    /// Scale sits on the top-left corner. Rotate sits 30 screen pixels above the top edge midpoint,
    /// that is 30 / zoom world units (33.3 at zoom 0.90). Crop sits 18 pixels in from the top-right
    /// corner and 30 above it when the frame is at least 90 pixels wide on screen, otherwise 24
    /// pixels right of the right edge midpoint.
    /// </summary>
    private static List<MarkerEvidence> AnalyzeMarkers(BitmapSource bitmap, Rect bounds,
        double rotationDegrees, double zoom, string selectionHex)
    {
        var target = (Color)ColorConverter.ConvertFromString(selectionHex);
        const int handleDistancePixels = 30;
        const int rotateDistancePixels = 30;
        var center = CenterOf(bounds);
        var scaleWorld = RotateAround(bounds.TopLeft, center, rotationDegrees);
        var rotateWorld = RotateAround(new WpfPoint(bounds.X + bounds.Width * 0.5,
            bounds.Top - rotateDistancePixels / zoom), center, rotationDegrees);
        var cropWorld = RotateAround(bounds.Width * zoom >= 90
                ? new WpfPoint(bounds.Right - 18 / zoom, bounds.Top - handleDistancePixels / zoom)
                : new WpfPoint(bounds.Right + 24 / zoom, bounds.Y + bounds.Height * 0.5), center,
            rotationDegrees);
        // Screen positions assume the viewport is centred on FixtureCenter, which is how
        // RenderCanvasAtZoom sets it.
        var scaleScreen = WorldToScreen(scaleWorld, zoom);
        var rotateScreen = WorldToScreen(rotateWorld, zoom);
        var cropScreen = WorldToScreen(cropWorld, zoom);
        // Search radii of 18, 20 and 22 pixels grow with the handle sizes expected in
        // ValidateMarkerSet.
        var markers = new List<MarkerEvidence>
        {
            AnalyzeMarker(bitmap, "Scale", scaleScreen, 18, target),
            AnalyzeMarker(bitmap, "Rotate", rotateScreen, 20, target),
            AnalyzeMarker(bitmap, "Crop", cropScreen, 22, target)
        };
        foreach (var marker in markers)
            marker.Zoom = zoom;
        return markers;
    }

    /// <summary>
    /// Counts pixels within the clamped square around center that lie close to the target colour
    /// and records the bounding box of those matches; the span is 0 by 0 when nothing matched.
    /// </summary>
    private static MarkerEvidence AnalyzeMarker(BitmapSource bitmap, string kind, WpfPoint center, int searchRadius, Color target)
    {
        var bgra = bitmap.Format == PixelFormats.Bgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var stride = checked(bgra.PixelWidth * 4);
        var buffer = new byte[checked(stride * bgra.PixelHeight)];
        bgra.CopyPixels(buffer, stride, 0);

        var left = Math.Max(0, (int)Math.Floor(center.X) - searchRadius);
        var top = Math.Max(0, (int)Math.Floor(center.Y) - searchRadius);
        var right = Math.Min(bgra.PixelWidth - 1, (int)Math.Ceiling(center.X) + searchRadius);
        var bottom = Math.Min(bgra.PixelHeight - 1, (int)Math.Ceiling(center.Y) + searchRadius);
        var matching = 0;
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = int.MinValue;
        var maxY = int.MinValue;
        // Anti-aliasing can shift rendered pixels a little from the authored theme color;
        // allow a small visual-equivalence tolerance.
        const int tolerance2 = 64 * 64;
        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                var offset = y * stride + x * 4;
                var blue = buffer[offset];
                var green = buffer[offset + 1];
                var red = buffer[offset + 2];
                var dr = red - target.R;
                var dg = green - target.G;
                var db = blue - target.B;
                // Squared RGB distance is compared with 4096, and the target's alpha is ignored. A
                // pixel off by 40 in red and green (3200) matches; one off by 40 in all three
                // channels (4800) does not.
                if (dr * dr + dg * dg + db * db > tolerance2) continue;
                matching++;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }

        // Centres are rounded to two decimals for the report; spans are inclusive pixel counts, so
        // a single matching pixel gives 1 by 1.
        return new MarkerEvidence
        {
            Kind = kind,
            CenterX = Math.Round(center.X, 2),
            CenterY = Math.Round(center.Y, 2),
            MatchingPixels = matching,
            MatchWidth = matching == 0 ? 0 : maxX - minX + 1,
            MatchHeight = matching == 0 ? 0 : maxY - minY + 1
        };
    }

    /// <summary>
    /// Each marker needs at least 12 matching pixels and a match span in both directions of at
    /// least 8 for Scale, 16 for Rotate, 18 for Crop, or 6 otherwise. The theme argument only
    /// labels the failure message, and callers pass lists already filtered to one kind.
    /// </summary>
    private static void ValidateMarkerSet(IReadOnlyList<MarkerEvidence> markers, string theme, TransformCropVisualSmokeReport report)
    {
        foreach (var marker in markers)
        {
            var expectedSize = marker.Kind switch
            {
                "Scale" => 8,
                "Rotate" => 16,
                "Crop" => 18,
                _ => 6
            };
            Check(marker.MatchingPixels >= 12 &&
                  marker.MatchWidth >= expectedSize &&
                  marker.MatchHeight >= expectedSize,
                $"The {theme} {marker.Kind.ToLowerInvariant()} handle was not visibly rendered at its expected size " +
                $"(pixels={marker.MatchingPixels}, span={marker.MatchWidth}x{marker.MatchHeight}).", report);
        }
    }

    /// <summary>
    /// Checks only Scale and Rotate markers. Each kind needs exactly one marker per geometry zoom,
    /// every one with at least 12 matches, and the spread of spans across zooms must stay within 4
    /// pixels. Widths of 10, 12 and 15 give a drift of 5 and fail.
    /// </summary>
    private static bool ValidateConstantScreenGeometry(IReadOnlyList<MarkerEvidence> evidence, TransformCropVisualSmokeReport report)
    {
        var passed = true;
        foreach (var kind in new[] { "Scale", "Rotate" })
        {
            var markers = evidence.Where(candidate => candidate.Kind == kind).ToList();
            if (markers.Count != GeometryZooms.Length || markers.Any(candidate => candidate.MatchingPixels < 12))
            {
                passed = false;
                continue;
            }
            var widthDrift = markers.Max(candidate => candidate.MatchWidth) - markers.Min(candidate => candidate.MatchWidth);
            var heightDrift = markers.Max(candidate => candidate.MatchHeight) - markers.Min(candidate => candidate.MatchHeight);
            if (widthDrift > 4 || heightDrift > 4) passed = false;
        }
        Check(passed, "Scale, rotate, or crop handle screen geometry drifted by more than four pixels across zoom levels.", report);
        return passed;
    }

    /// <summary>
    /// Example at zoom 0.90: world (100, -50) maps to (450 + 90, 310 - 45) = (540, 265).
    /// </summary>
    private static WpfPoint WorldToScreen(WpfPoint world, double zoom)
        => new(450 + (world.X - FixtureCenter.X) * zoom, 310 + (world.Y - FixtureCenter.Y) * zoom);

    private static WpfPoint CenterOf(Rect bounds) => new(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);

    /// <summary>
    /// Standard rotation in y-down coordinates, so positive degrees turn clockwise on screen: (10,
    /// 0) rotated 90 degrees about the origin gives (0, 10), directly below.
    /// </summary>
    private static WpfPoint RotateAround(WpfPoint point, WpfPoint center, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var dx = point.X - center.X;
        var dy = point.Y - center.Y;
        return new WpfPoint(center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
    }

    /// <summary>
    /// Same rotation as RotateAround without a centre, used for offsets such as the crop-centre
    /// displacement.
    /// </summary>
    private static Vector RotateVector(Vector vector, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return new Vector(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos);
    }

    private static double Distance(WpfPoint left, WpfPoint right) => (left - right).Length;

    /// <summary>
    /// The 0.009999 floor accepts a 1% minimum extent despite floating-point rounding.
    /// </summary>
    private static bool IsNormalizedCropValid(Rect crop) =>
        crop.Left >= 0 && crop.Top >= 0 && crop.Right <= 1 && crop.Bottom <= 1 &&
        crop.Width >= 0.009999 &&
        crop.Height >= 0.009999;

    private static bool RectClose(Rect left, Rect right) =>
        NearlyEqual(left.X, right.X, 0.000001) && NearlyEqual(left.Y, right.Y, 0.000001) &&
        NearlyEqual(left.Width, right.Width, 0.000001) && NearlyEqual(left.Height, right.Height, 0.000001);

    /// <summary>
    /// Default tolerance is 0.000001; callers pass 1.1 for world sizes and 0.01 for positions and
    /// aspect ratios.
    /// </summary>
    private static bool NearlyEqual(double left, double right, double tolerance = 0.000001) => Math.Abs(left - right) <= tolerance;

    /// <summary>
    /// Accepts a solid brush or a bare Color resource; a missing key or any other resource type
    /// throws.
    /// </summary>
    private static Color GetThemeColor(string key)
    {
        return WpfApplication.Current.Resources[key] switch
        {
            SolidColorBrush brush => brush.Color,
            Color color => color,
            _ => throw new InvalidOperationException($"Theme resource '{key}' is not a color brush.")
        };
    }

    /// <summary>
    /// Alpha comes first: opaque red gives #FFFF0000.
    /// </summary>
    private static string ToHex(Color color) => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// The gradient, translucent shapes and white text give varied pixels so warp and crop produce
    /// visible changes. The image is drawn at 96 DPI, so its pixel size is 480 by 300.
    /// </summary>
    private static void WriteFixtureImage(string path)
    {
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            var brush = new LinearGradientBrush(
                Color.FromRgb(22, 43, 72),
                Color.FromRgb(200, 105, 82),
                new WpfPoint(0, 0),
                new WpfPoint(1, 1));
            context.DrawRectangle(brush, null, new Rect(0, 0, 480, 300));
            context.DrawEllipse(
                new SolidColorBrush(Color.FromArgb(216, 247, 215, 112)),
                null,
                new WpfPoint(130, 132),
                78,
                78);
            context.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromArgb(216, 85, 200, 216)),
                new Pen(Brushes.White, 4),
                new Rect(250, 76, 150, 150),
                24,
                24);
            var label = new FormattedText(
                "TRANSFORM / CROP",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"),
                22,
                Brushes.White,
                1);
            context.DrawText(label, new WpfPoint(132, 252));
        }

        var bitmap = new RenderTargetBitmap(480, 300, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        bitmap.Freeze();
        SavePng(bitmap, path);
    }

    /// <summary>
    /// Creates the folder when needed and overwrites any file already at the path.
    /// </summary>
    private static void SavePng(BitmapSource bitmap, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Environment.CurrentDirectory);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the file bytes.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Each pass pushes a nested dispatcher frame that ends when a Background-priority callback
    /// runs, so higher-priority work such as layout and rendering runs first. The predicate is
    /// checked once more after the loop, so a condition met at the deadline still passes.
    /// </summary>
    private static bool PumpUntil(Func<bool> predicate, int timeoutMs)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (!predicate() && stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, () => frame.Continue = false);
            Dispatcher.PushFrame(frame);
        }
        return predicate();
    }

    /// <summary>
    /// The synchronous invokes return only after the dispatcher reaches Render and then
    /// ApplicationIdle priority, so pending layout and render work queued above them has been
    /// processed.
    /// </summary>
    private static void FlushRender()
    {
        WpfApplication.Current.Dispatcher.Invoke(DispatcherPriority.Render, () => { });
        WpfApplication.Current.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, () => { });
    }

    /// <summary>
    /// Records the failure instead of throwing, so later steps still run and the report lists every
    /// failed check.
    /// </summary>
    private static void Check(bool condition, string failure, TransformCropVisualSmokeReport report)
    {
        if (!condition) report.Failures.Add(failure);
    }

    /// <summary>
    /// Writes indented JSON with property names as declared, replacing any earlier report at the
    /// path.
    /// </summary>
    private static void WriteReport(TransformCropVisualSmokeReport report)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(report.ReportPath) ?? Environment.CurrentDirectory);
        File.WriteAllText(report.ReportPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Serialized as the harness report: pass flags, change counts, artifact paths, theme colours
    /// and marker evidence. Run sets Passed to true only when Failures is empty at its end.
    /// </summary>
    public sealed class TransformCropVisualSmokeReport
    {
        public DateTime CreatedUtc { get; set; }
        public bool Passed { get; set; }
        public bool CapturesDiffer { get; set; }
        public bool ThemeColorsDiffer { get; set; }
        /// <summary>
        /// Pixels near the predicted handle centre that changed between the mode-off and mode-on
        /// captures; 20 or more passes.
        /// </summary>
        public int ScaleModeChangedPixels { get; set; }
        public int RotateModeChangedPixels { get; set; }
        public bool ModeSpecificHandleVisibilityPassed { get; set; }
        public bool CropAffordanceHiddenPassed { get; set; }
        public bool ConstantScreenGeometryPassed { get; set; }
        public bool CropClampPassed { get; set; }
        public bool CropResetPassed { get; set; }
        public bool CropPersistencePassed { get; set; }
        public bool CropFrameAspectPassed { get; set; }
        public bool CropVisualDensityPassed { get; set; }
        public bool CropStreamingResolutionPassed { get; set; }
        public bool CropRotatedCenterPassed { get; set; }
        public bool CropSizeOverridePersistencePassed { get; set; }
        public bool PackageSourceCreated { get; set; }
        public bool PackageSourceDecoded { get; set; }
        public int PackagePixelWidth { get; set; }
        public int PackagePixelHeight { get; set; }
        public bool LiveCropPackageSourcePassed { get; set; }
        public bool LiveCropCancelRestorePassed { get; set; }
        public bool LiveCropGestureMathPassed { get; set; }
        public bool CropHotkeyInvocationPassed { get; set; }
        public bool ResetRotationActionAvailable { get; set; }
        public bool ResetRotationActionPassed { get; set; }
        public bool WarpGeometryPassed { get; set; }
        public bool WarpPaintMappingPassed { get; set; }
        public bool WarpRenderingPassed { get; set; }
        public bool WarpPersistencePassed { get; set; }
        /// <summary>
        /// Whole-frame changed-pixel counts: the warp needs 500 or more and each handle mode needs
        /// 20 or more.
        /// </summary>
        public int WarpChangedPixels { get; set; }
        public int SkewHandleChangedPixels { get; set; }
        public int PerspectiveHandleChangedPixels { get; set; }
        public bool WarpHandleVisibilityPassed { get; set; }
        public bool WarpHandleGesturePassed { get; set; }
        public string ReportPath { get; set; } = string.Empty;
        /// <summary>
        /// One message per failed check, in the order the checks ran; after an exception from Run
        /// it holds only the exception text.
        /// </summary>
        public List<string> Failures { get; set; } = [];
        public string FixturePath { get; set; } = string.Empty;
        public string LightCapturePath { get; set; } = string.Empty;
        public string DarkCapturePath { get; set; } = string.Empty;
        public string IdleCapturePath { get; set; } = string.Empty;
        public string RotateCapturePath { get; set; } = string.Empty;
        public string WarpCapturePath { get; set; } = string.Empty;
        public string SkewHandleCapturePath { get; set; } = string.Empty;
        public string PerspectiveHandleCapturePath { get; set; } = string.Empty;
        public string LiveCropCapturePath { get; set; } = string.Empty;
        /// <summary>
        /// Uppercase hex SHA-256 of the saved PNGs, compared ordinally.
        /// </summary>
        public string LightCaptureSha256 { get; set; } = string.Empty;
        public string DarkCaptureSha256 { get; set; } = string.Empty;
        public ThemeEvidence LightTheme { get; set; } = new();
        public ThemeEvidence DarkTheme { get; set; } = new();
        public List<MarkerEvidence> LightMarkers { get; set; } = [];
        public List<MarkerEvidence> DarkMarkers { get; set; } = [];
        public List<MarkerEvidence> RotateMarkers { get; set; } = [];
        /// <summary>
        /// One Scale and one Rotate marker per geometry zoom.
        /// </summary>
        public List<MarkerEvidence> GeometryEvidence { get; set; } = [];
        public string HitGeometryCheck { get; set; } = string.Empty;
        public CropGeometryEvidence CropGeometry { get; set; } = new();
        public string PackedBoardPath { get; set; } = string.Empty;
        public string PackageSource { get; set; } = string.Empty;
        public string PackageDecodeError { get; set; } = string.Empty;
    }

    /// <summary>
    /// Colours as #AARRGGBB strings read from the application resources after the theme was
    /// applied.
    /// </summary>
    public sealed class ThemeEvidence
    {
        public string ThemeId { get; set; } = string.Empty;
        public string SelectionBorder { get; set; } = string.Empty;
        public string HandleFill { get; set; } = string.Empty;
        public string BoardBackground { get; set; } = string.Empty;
    }

    /// <summary>
    /// Screen-space probe result: the centre in bitmap pixels rounded to two decimals, the count of
    /// pixels near the selection colour, and the inclusive bounding-box span of those pixels (0
    /// when none matched).
    /// </summary>
    public sealed class MarkerEvidence
    {
        public double Zoom { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public int MatchingPixels { get; set; }
        public int MatchWidth { get; set; }
        public int MatchHeight { get; set; }
        public string Kind { get; set; } = string.Empty;
    }

    /// <summary>
    /// Sizes and centres are in world units, taken before the crop, after the crop and after the
    /// reset crop; the pixel sizes are the item's override after the authored crop was applied.
    /// </summary>
    public sealed class CropGeometryEvidence
    {
        public double RotationDegrees { get; set; }
        public double InitialWidth { get; set; }
        public double InitialHeight { get; set; }
        public double CroppedWidth { get; set; }
        public double CroppedHeight { get; set; }
        public double ExpectedCroppedCenterX { get; set; }
        public double ExpectedCroppedCenterY { get; set; }
        public double ActualCroppedCenterX { get; set; }
        public double ActualCroppedCenterY { get; set; }
        public double ResetWidth { get; set; }
        public double ResetHeight { get; set; }
        public int PersistedPixelWidth { get; set; }
        public int PersistedPixelHeight { get; set; }
    }
}
