/*
 * Runs an off-screen visual check of the board grid when the process is started with a
 * command-line switch, and reports the result through an exit code. TryRunFromArgs builds a view
 * model and a 720x520 canvas in a hidden window. It renders the grid as lines, as dots and hidden,
 * saves each frame as a PNG, and compares pixel counts between the frames. Every wait goes through
 * PumpUntil, which pumps the dispatcher until the canvas render sequence rises past a value read
 * before the change, so each capture shows a frame drawn after that change. It also checks the
 * adaptive grid steps at a set of zoom scales, times repeated dot-grid renders and writes a JSON
 * report next to the images, and any failed Require ends the run with exit code 1.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Services;
using InRef.ViewModels;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace InRef.Systems.Diagnostics.Smoke;

public static class GridVisualSmokeHarness
{
    public const string CommandLineSwitch = "--grid-visual-smoke";

    /// <summary>
    /// Returns false with exitCode 0 when the switch is absent, so the caller can continue
    /// normally. Otherwise it returns true after the run, with exitCode 0 on a pass and 1 on any
    /// exception.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is treated as empty, and the switch matches regardless of case.
        var switchIndex = Array.FindIndex(args ?? [], arg =>
            string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }

        Window? window = null;
        try
        {
            // The argument after the switch is used as the output directory unless it starts with
            // "--". For example, "--grid-visual-smoke out" resolves "out" against the current
            // directory.
            var outputDirectory = switchIndex + 1 < args.Length &&
                !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                    ? Path.GetFullPath(args[switchIndex + 1])
                    : GeneratedArtifactPaths.Diagnostics("grid-visual-smoke");
            Directory.CreateDirectory(outputDirectory);
            // With explicit shutdown mode, closing the harness window does not end the
            // application.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            var canvas = new BoardCanvas { ViewModel = viewModel, Width = 720, Height = 520 };
            // The window sits far off-screen, is not activated and has no taskbar entry, so it can
            // render without being visible.
            window = new Window
            {
                Width = 720,
                Height = 520,
                Content = canvas,
                ShowActivated = false,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Left = -32000,
                Top = -32000,
                Title = "InRef Grid Visual Smoke"
            };
            viewModel.GridStep = 32;
            viewModel.ShowGrid = true;
            viewModel.GridStyle = BoardGridStyle.Lines;
            // VerifyStableZoomLevels works only on the static step calculation, so it runs before
            // the window is shown. The scales go from 1 down to 0.05 to mimic zooming out.
            var zoomScales = new[] { 1.0, 0.82, 0.68, 0.51, 0.34, 0.20, 0.10, 0.05 };
            var observedRenderSteps = VerifyStableZoomLevels(zoomScales);
            window.Show();
            // Sets zoom 1 with the top-left corner at the world origin, and a viewport the size of
            // the canvas.
            canvas.SetPerformanceTestViewport(
                1,
                new WpfPoint(0, 0),
                new WpfSize(720, 520));
            // A sequence above 0 means at least one render has finished.
            Require(PumpUntil(() => canvas.LastRenderPerformance.Sequence > 0, 5000),
                "The initial line-grid render timed out.");
            var linesCapture = Capture(canvas);
            var linesPath = Path.Combine(outputDirectory, "grid-lines.png");
            SavePng(linesCapture, linesPath);

            // The sequence is read before each change, so the wait ends only after a frame
            // rendered after that change.
            var beforeDots = canvas.LastRenderPerformance.Sequence;
            viewModel.GridStyle = BoardGridStyle.Dots;
            Require(PumpUntil(() => canvas.LastRenderPerformance.Sequence > beforeDots, 5000),
                "Switching to the dot grid did not render a new frame.");
            var dotsCapture = Capture(canvas);
            var dotsPath = Path.Combine(outputDirectory, "grid-dots.png");
            SavePng(dotsCapture, dotsPath);

            var beforeHidden = canvas.LastRenderPerformance.Sequence;
            viewModel.ShowGrid = false;
            Require(PumpUntil(() => canvas.LastRenderPerformance.Sequence > beforeHidden, 5000),
                "Hiding the grid did not render a new frame.");
            var hiddenCapture = Capture(canvas);
            var hiddenPath = Path.Combine(outputDirectory, "grid-hidden.png");
            SavePng(hiddenCapture, hiddenPath);

            // The hidden-grid capture is the baseline, so the difference against it counts the
            // pixels drawn by each grid. Lines must change more than 3000 pixels and dots more
            // than 400, lines must change more than twice as many pixels as dots, and lines and
            // dots must differ from each other by more than 3000 pixels.
            var lineDifference = CountDifferentPixels(linesCapture, hiddenCapture);
            var dotDifference = CountDifferentPixels(dotsCapture, hiddenCapture);
            var styleDifference = CountDifferentPixels(linesCapture, dotsCapture);
            Require(lineDifference > 3000, $"The line grid changed too few pixels ({lineDifference}).");
            Require(dotDifference > 400, $"The dot grid changed too few pixels ({dotDifference}).");
            Require(lineDifference > dotDifference * 2,
                $"The dot grid was not materially sparser than lines ({dotDifference} vs {lineDifference} pixels).");
            Require(styleDifference > 3000, $"Switching grid styles produced too little visual change ({styleDifference} pixels).");

            // The style is set to Dots while the grid is hidden, so showing it produces one dot
            // render that warms up the canvas before sampling starts.
            viewModel.GridStyle = BoardGridStyle.Dots;
            var beforeDotWarmup = canvas.LastRenderPerformance.Sequence;
            viewModel.ShowGrid = true;
            Require(PumpUntil(() => canvas.LastRenderPerformance.Sequence > beforeDotWarmup, 5000),
                "Showing the dot grid timed out before performance sampling.");
            var dotRenderSamples = MeasureDotRenderSamples(canvas, viewModel, 12);

            // The two captures use step 10 at scales on either side of 0.60. They are only saved
            // as files, and nothing compares them.
            viewModel.GridStep = 10;
            viewModel.GridStyle = BoardGridStyle.Lines;
            viewModel.ShowGrid = true;
            var beforeLodPath = CaptureAtScale(canvas, 0.61, outputDirectory, "grid-zoom-before-lod.png");
            var afterLodPath = CaptureAtScale(canvas, 0.59, outputDirectory, "grid-zoom-after-lod.png");

            var reportPath = Path.Combine(outputDirectory, "grid-visual-smoke-report.json");
            // The report serializes an anonymous object with indentation, and its property names
            // appear exactly as written here.
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new
            {
                deterministic = true,
                styles = new[] { "Lines", "Dots" },
                lineDifferentPixels = lineDifference,
                dotDifferentPixels = dotDifference,
                styleDifferentPixels = styleDifference,
                dotRenderMilliseconds = new
                {
                    median = Percentile(dotRenderSamples, 0.5),
                    p95 = Percentile(dotRenderSamples, 0.95),
                    peak = dotRenderSamples.Max(),
                    samples = dotRenderSamples
                },
                zoomScales,
                renderedGridSteps = observedRenderSteps,
                beforeLodPath,
                afterLodPath,
                linesPath,
                dotsPath,
                hiddenPath
            }, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine(
                $"GRID VISUAL SMOKE PASSED: lines={lineDifference}; dots={dotDifference}; style-diff={styleDifference}; {reportPath}");
        }
        catch (Exception ex)
        {
            // The exception text includes the stack trace.
            Console.Error.WriteLine($"GRID VISUAL SMOKE FAILED: {ex}");
            exitCode = 1;
        }
        finally
        {
            // Errors from Close are swallowed so they cannot replace the exit code or escape the
            // method.
            try
            {
                window?.Close();
            }
            catch
            {
            }
        }

        // Returns true even on failure, because the switch was handled.
        return true;
    }

    /// <summary>
    /// Reads the sequence, sets the zoom, waits for a newer frame, then saves the capture and
    /// returns its path.
    /// </summary>
    private static string CaptureAtScale(
        BoardCanvas canvas,
        double scale,
        string outputDirectory,
        string fileName)
    {
        var beforeSample = canvas.LastRenderPerformance.Sequence;
        canvas.SetPerformanceTestViewport(
            scale,
            new WpfPoint(0, 0),
            new WpfSize(720, 520));
        Require(PumpUntil(() => canvas.LastRenderPerformance.Sequence > beforeSample, 5000),
            $"The grid render timed out at zoom scale {scale:0.00}.");
        var path = Path.Combine(outputDirectory, fileName);
        SavePng(Capture(canvas), path);
        return path;
    }

    /// <summary>
    /// For each scale it builds a world viewport, centred on the origin, that covers 720x520 screen
    /// pixels. For example, scale 0.5 gives Rect(-720,-520,1440,1040), and the canvas then computes
    /// the render step for a base step of 10. Each step must be 10 times a power of two, must not
    /// shrink as the zoom drops, and each adjacent ratio must be a power of two. At least four
    /// distinct steps must appear.
    /// </summary>
    private static double[] VerifyStableZoomLevels(double[] zoomScales)
    {
        var observed = new double[zoomScales.Length];
        for (var index = 0; index < zoomScales.Length; index++)
        {
            var scale = zoomScales[index];
            var viewport = new Rect(-360 / scale, -260 / scale, 720 / scale, 520 / scale);
            var renderStep = BoardCanvas.CalculateGridRenderStep(10, viewport, scale);
            // For example, step 40 gives exponent 2 and passes, while step 30 gives about 1.58 and
            // fails. The 1e-9 tolerance absorbs floating-point error.
            var exponent = Math.Log2(renderStep / 10);
            Require(Math.Abs(exponent - Math.Round(exponent)) < 1e-9,
                $"Grid zoom level {renderStep} was not a power-of-two multiple of {10d}.");
            if (index > 0)
            {
                Require(renderStep >= observed[index - 1],
                    $"Zooming out made the grid denser ({observed[index - 1]} to {renderStep}).");
                // For example, going from 20 to 80 gives ratio 4, so log2 is 2 and the check
                // passes.
                var ratio = renderStep / observed[index - 1];
                Require(Math.Abs(Math.Log2(ratio) - Math.Round(Math.Log2(ratio))) < 1e-9,
                    $"Adjacent grid zoom levels were not nested ({observed[index - 1]} to {renderStep}).");
            }

            observed[index] = renderStep;
        }

        Require(observed.Distinct().Count() >= 4,
            "The grid zoom smoke did not exercise enough adaptive detail levels.");
        return observed;
    }

    private static double[] MeasureDotRenderSamples(
        BoardCanvas canvas,
        MainViewModel viewModel,
        int sampleCount)
    {
        // Math.Max guarantees at least one sample, so Max and Percentile never receive an empty
        // array.
        var samples = new double[Math.Max(1, sampleCount)];
        for (var index = 0; index < samples.Length; index++)
        {
            // Each sample hides the grid and then shows it, so every measured frame draws the dot
            // grid from the hidden state.
            var beforeHidden = canvas.LastRenderPerformance.Sequence;
            viewModel.ShowGrid = false;
            Require(PumpUntil(() => canvas.LastRenderPerformance.Sequence > beforeHidden, 5000),
                $"Hiding the dot grid timed out for performance sample {index + 1}.");
            var beforeDots = canvas.LastRenderPerformance.Sequence;
            viewModel.ShowGrid = true;
            Require(PumpUntil(() => canvas.LastRenderPerformance.Sequence > beforeDots, 5000),
                $"Showing the dot grid timed out for performance sample {index + 1}.");
            // Records the render time of the frame drawn after the grid became visible.
            samples[index] = canvas.LastRenderPerformance.RenderMilliseconds;
            Require(double.IsFinite(samples[index]),
                $"Dot-grid performance sample {index + 1} was not finite.");
        }

        return samples;
    }

    /// <summary>
    /// Uses the nearest-rank method, taking index ceil(n·p) − 1 after sorting. With 12 samples the
    /// median is index 5 (the sixth smallest) and p95 is ceil(11.4) − 1 = 11, the largest. The
    /// clamp keeps p = 0 from producing −1.
    /// </summary>
    private static double Percentile(double[] samples, double percentile)
    {
        var ordered = samples.OrderBy(value => value).ToArray();
        var index = Math.Clamp((int)Math.Ceiling(ordered.Length * percentile) - 1,
            0,
            ordered.Length - 1);
        return ordered[index];
    }

    /// <summary>
    /// The render is flushed first so pending layout and render work is done before the surface is
    /// read. A null bitmap throws.
    /// </summary>
    private static BitmapSource Capture(BoardCanvas canvas)
    {
        FlushRender(canvas);
        return canvas.CaptureSnipBoardSurfaceForDiagnostics()
            ?? throw new InvalidOperationException("The board grid capture returned no bitmap.");
    }

    /// <summary>
    /// Both images are converted to Bgra32, so each pixel is four bytes and a row is width × 4
    /// bytes. A pixel counts as different if any channel, alpha included, differs. Checked
    /// arithmetic throws on overflow instead of wrapping, and mismatched dimensions throw through
    /// Require.
    /// </summary>
    private static int CountDifferentPixels(BitmapSource left, BitmapSource right)
    {
        Require(left.PixelWidth == right.PixelWidth && left.PixelHeight == right.PixelHeight,
            "Grid captures did not have matching dimensions.");
        var leftPixels = ConvertToBgra32(left);
        var rightPixels = ConvertToBgra32(right);
        var stride = checked(leftPixels.PixelWidth * 4);
        var leftData = new byte[checked(stride * leftPixels.PixelHeight)];
        var rightData = new byte[leftData.Length];
        leftPixels.CopyPixels(leftData, stride, 0);
        rightPixels.CopyPixels(rightData, stride, 0);

        var differences = 0;
        for (var index = 0; index < leftData.Length; index += 4)
        {
            if (leftData[index] != rightData[index]
                || leftData[index + 1] != rightData[index + 1]
                || leftData[index + 2] != rightData[index + 2]
                || leftData[index + 3] != rightData[index + 3])
            {
                differences++;
            }
        }

        return differences;
    }

    /// <summary>
    /// A Bgra32 source is returned as is. Any other format is converted and then frozen.
    /// </summary>
    private static BitmapSource ConvertToBgra32(BitmapSource source)
    {
        if (source.Format == System.Windows.Media.PixelFormats.Bgra32)
        {
            return source;
        }

        var converted = new FormatConvertedBitmap(source,
            System.Windows.Media.PixelFormats.Bgra32,
            destinationPalette: null,
            alphaThreshold: 0);
        converted.Freeze();
        return converted;
    }

    private static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Each loop pass pushes a nested dispatcher frame that a 16 ms Background-priority timer ends,
    /// so render work queued at higher priority runs meanwhile. The condition is evaluated once
    /// more at the end, so it still counts if it becomes true exactly as the timeout expires.
    /// </summary>
    private static bool PumpUntil(Func<bool> condition, int timeoutMilliseconds)
    {
        var clock = Stopwatch.StartNew();
        while (!condition() && clock.ElapsedMilliseconds < timeoutMilliseconds)
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            // The timer stops itself on its first tick, and each pass creates a new timer and
            // frame.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                frame.Continue = false;
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        return condition();
    }

    private static void FlushRender(FrameworkElement element)
    {
        element.UpdateLayout();
        // The synchronous Invoke at Render priority returns only after queued work at that
        // priority or higher has run. The layout passes on either side pick up changes before and
        // after it.
        element.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
        element.UpdateLayout();
    }

    /// <summary>
    /// Failures throw InvalidOperationException, which the catch in TryRunFromArgs writes to
    /// stderr.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
