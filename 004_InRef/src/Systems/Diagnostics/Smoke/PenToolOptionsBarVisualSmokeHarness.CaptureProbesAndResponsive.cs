/*
 * Runs live-window smoke checks for the eyedropper and the pen options bar. The external capture
 * check shows a solid-colour topmost probe window and waits until the desktop shows that colour
 * across a whole circle. It then drives the view model's screen eyedropper in point mode and then
 * average mode, and requires the pen colour to match direct screen samples. The responsive check
 * resizes the main window across sizes and UI scales and asserts the pen bar chrome fits, centres
 * and shows the right controls without clipping or overlap, recording geometry and screenshots.
 * The application shutdown mode, UI scale and window size are global state that the finally blocks
 * put back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Services;
using InRef.ViewModels;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class PenToolOptionsBarVisualSmokeHarness
{
    /// <summary>
    /// Returns 0 on success and 1 on any failure. A passing run writes a JSON report and a failing
    /// run writes the exception text, both into the output directory.
    /// </summary>
    private static int RunExternalCaptureSmoke(string[] args, int switchIndex)
    {
        // The argument after the switch is taken as the output path only if it exists and does not
        // start with "--". So "--switch --other" falls back to the generated diagnostics folder.
        bool HasDiagnosticPath(int index) =>
            index < args.Length && !args[index].StartsWith("--", StringComparison.Ordinal);
        string outputDirectory = HasDiagnosticPath(switchIndex + 1)
            ? Path.GetFullPath(args[switchIndex + 1])
            : GeneratedArtifactPaths.Diagnostics("eyedropper-external-capture-smoke");
        // Created before the try block so the catch block can write its failure file into a
        // directory that already exists.
        Directory.CreateDirectory(outputDirectory);
        MainWindow? window = null;
        MainViewModel? viewModel = null;
        Window? probe = null;
        Application? application = Application.Current;
        // Captured before any change so the finally block can put the caller's value back.
        ShutdownMode? applicationShutdownMode = application?.ShutdownMode;
        using IDisposable preferenceState = UserPreferencesService.PreserveCurrentForDiagnostics();
        try
        {
            // Explicit shutdown keeps the application alive while the test windows are closed.
            if (application is not null)
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Placed far off-screen so the editor cannot cover the probe near the top-left of the
            // work area.
            window = new MainWindow(true)
            {
                Width = 900d,
                Height = 600d,
                Left = -10000d,
                Top = -10000d,
                ShowInTaskbar = false
            };
            window.Show();
            // Fails before any sampling if the window's DataContext is not a MainViewModel.
            viewModel = window.DataContext as MainViewModel
                        ?? throw new InvalidOperationException("MainWindow has no editor view model.");
            WaitForDispatcherIdle(window.Dispatcher);

            Color expected = Color.FromRgb(45, 134, 196);
            int probeClickCount = 0;
            // Use the real capture path against a known uniform desktop pixel.
            probe = CreateScreenSampleProbe(expected);
            // Counts clicks that reach the probe itself. The overlay clicks later must be taken by
            // the capture surface and not fall through, so this must stay 0.
            probe.PreviewMouseDown += (_, _) => probeClickCount++;
            probe.Show();
            // Uses the same radius of 7 that average mode uses later, so every pixel the average
            // reads is already known to equal the expected colour.
            Point desktopPoint = WaitForUniformDesktopProbe(probe, expected, 7);
            Color externalColour = ColorPickerService.SampleScreenPixelForDiagnostics(desktopPoint);
            Color externalAverage = ColorPickerService.SampleScreenAverage(desktopPoint, 7);
            Require(ColorPickerService.ScreenEyedropperHitTestAlpha > 0,
                "The desktop Eyedropper uses an alpha-zero click-through capture surface.");
            // A genuinely uniform probe must be exact, not merely similar.
            Require(externalAverage == externalColour,
                $"The uniform external probe produced different pixel and average colours ({externalColour} vs {externalAverage}).");

            viewModel.EyedropperToolEnabled = true;
            viewModel.EyedropperMode = EyedropperSamplingMode.Point;
            // The second request is issued while the first is still pending. It must complete at
            // once with false, because only one desktop overlay may run at a time.
            Task<bool> externalTask = viewModel.SampleEyedropperFromScreenAsync();
            Task<bool> overlappingTask = viewModel.SampleEyedropperFromScreenAsync();
            Require(overlappingTask.IsCompletedSuccessfully && !overlappingTask.GetAwaiter().GetResult(),
                "The shared capture coordinator allowed two desktop overlays at once.");
            PostDesktopOverlayClick(desktopPoint, window.Dispatcher, externalTask);
            // Read after the click only so the failure message can report what the pixel looked
            // like afterwards.
            Color afterClick = ColorPickerService.SampleScreenPixelForDiagnostics(desktopPoint);
            // Passes only if the capture task returned true, the pen took the opaque form of the
            // direct pixel sample, and no click reached the probe window.
            Require(externalTask.GetAwaiter().GetResult()
                    && viewModel.PenColorArgb == ToOpaqueArgb(externalColour)
                    && probeClickCount == 0,
                $"Pixel capture outside InRef failed (Pen=#{viewModel.PenColorArgb:X8}, " +
                $"Expected=#{ToOpaqueArgb(externalColour):X8}, After={afterClick}, " +
                $"ProbeClicks={probeClickCount}).");

            // Radius 7 matches the radius checked by WaitForUniformDesktopProbe, so the expected
            // average equals the single-pixel colour.
            viewModel.EyedropperMode = EyedropperSamplingMode.Average;
            viewModel.EyedropperAverageRadiusPx = 7;
            Task<bool> averageTask = viewModel.SampleEyedropperFromScreenAsync();
            PostDesktopOverlayClick(desktopPoint, window.Dispatcher, averageTask);
            Require(averageTask.GetAwaiter().GetResult()
                    && viewModel.PenColorArgb == ToOpaqueArgb(externalAverage)
                    && probeClickCount == 0,
                $"Average capture outside InRef failed (Pen=#{viewModel.PenColorArgb:X8}, " +
                $"Expected=#{ToOpaqueArgb(externalAverage):X8}, ProbeClicks={probeClickCount}).");

            // The boolean fields are fixed at true because this line runs only after every Require
            // above has passed.
            File.WriteAllText(
                Path.Combine(outputDirectory, "eyedropper-external-capture-smoke-report.json"),
                JsonSerializer.Serialize(new
                {
                    AlphaZeroCaptureSurface = true,
                    UniformPixelMatch = true,
                    CaptureCoordinatorBusy = true,
                    CompletionIdle = true,
                    probeClickCount,
                    hitTestAlpha = ColorPickerService.ScreenEyedropperHitTestAlpha,
                    colour = $"#{ToOpaqueArgb(externalColour):X8}"
                }, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"EYEDROPPER EXTERNAL CAPTURE SMOKE PASSED: {outputDirectory}");
            return 0;
        }
        catch (Exception exception)
        {
            // The full exception text, including the stack, goes to a separate file so a failure
            // is not mistaken for a report.
            File.WriteAllText(
                Path.Combine(outputDirectory, "eyedropper-external-capture-smoke-failure.txt"),
                exception.ToString());
            Console.Error.WriteLine($"EYEDROPPER EXTERNAL CAPTURE SMOKE FAILED: {exception}");
            return 1;
        }
        finally
        {
            // The probe is closed first, and each close is skipped if that window was never
            // created.
            probe?.Close();
            if (viewModel is not null)
                viewModel.Board.IsDirty = false;
            window?.Close();
            // Shutdown mode is restored only when an application existed and its mode was
            // captured.
            if (application is not null && applicationShutdownMode is not null)
                application.ShutdownMode = applicationShutdownMode.Value;
        }
    }

    /// <summary>
    /// Returns the screen point under probe-local (32, 32), the centre of the 64-DIP probe, once
    /// every pixel in the disk of radiusPx around it equals the expected colour. For radius 7,
    /// offset (7, 0) is checked but (5, 5) is skipped, since 50 &gt; 49.
    /// </summary>
    private static Point WaitForUniformDesktopProbe(Window probe, Color expectedColor, int radiusPx)
    {
        // Poll briefly on the UI dispatcher while pumping messages, then fail with the final
        // sample if the uniform fixture is not presented within two seconds.
        Stopwatch timeout = Stopwatch.StartNew();
        Color observed = default;
        Point observedPoint = default;
        do
        {
            // Layout, idle dispatch and composition flush happen on every attempt so the samples
            // reflect the latest presented frame, not a stale one.
            probe.UpdateLayout();
            WaitForDispatcherIdle(probe.Dispatcher);
            ColorPickerService.FlushDesktopComposition();
            Point candidatePoint = probe.PointToScreen(new Point(32d, 32d));
            bool matches = true;
            // The "&& matches" in the outer condition ends the scan of the whole disk once the
            // inner loop breaks on a mismatch.
            for (int yOffset = -radiusPx; yOffset <= radiusPx && matches; yOffset++)
            {
                for (int xOffset = -radiusPx; xOffset <= radiusPx; xOffset++)
                {
                    if (xOffset * xOffset + yOffset * yOffset > radiusPx * radiusPx)
                        continue;
                    observedPoint = new Point(candidatePoint.X + xOffset, candidatePoint.Y + yOffset);
                    observed = ColorPickerService.SampleScreenPixelForDiagnostics(observedPoint);
                    if (observed != expectedColor)
                    {
                        matches = false;
                        break;
                    }
                }
            }
            if (matches)
                return candidatePoint;

            // Waits about 16 ms in a nested dispatcher frame rather than sleeping, so the UI
            // thread keeps processing messages and rendering while it waits.
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer retryTimer = new DispatcherTimer(
                DispatcherPriority.Background, probe.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            retryTimer.Tick += (_, _) => frame.Continue = false;
            retryTimer.Start();
            // The timer is stopped in finally so no retry timer is left ticking if PushFrame
            // throws.
            try { Dispatcher.PushFrame(frame); }
            finally { retryTimer.Stop(); }
        } while (timeout.Elapsed < TimeSpan.FromSeconds(2));

        // The last sampled pixel and point are reported. After a failed attempt, these are the
        // first mismatching pixel of the final scan.
        throw new InvalidOperationException(
            $"The uniform desktop fixture was not presented within 2 seconds: expected {expectedColor} " +
            $"throughout radius {radiusPx}, observed {observed} at {observedPoint}.");
    }

    /// <summary>
    /// Builds a 64x64 borderless, topmost, non-activating window 24 DIPs inside the work area. Both
    /// the window background and its Border content use the same colour, so the whole client area
    /// is solid and its centre sits at work area + 56.
    /// </summary>
    private static Window CreateScreenSampleProbe(Color color)
    {
        return new Window
        {
            Width = 64d,
            Height = 64d,
            Left = SystemParameters.WorkArea.Left + 24d,
            Top = SystemParameters.WorkArea.Top + 24d,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Opacity = 1d,
            Background = new SolidColorBrush(color),
            Content = new Border { Background = new SolidColorBrush(color) }
        };
    }

    /// <summary>
    /// Two equal columns in an 80x64 window at offset 112. The uniform probe spans offsets 24 to
    /// 88, so this probe (112 to 192) does not overlap it.
    /// </summary>
    private static Window CreateSplitScreenSampleProbe(Color leftColor, Color rightColor)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new Border { Background = new SolidColorBrush(leftColor) };
        var right = new Border { Background = new SolidColorBrush(rightColor) };
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return CreateScreenSampleProbe(grid, 80d, 64d, 112d);
    }

    /// <summary>
    /// Builds eight solid bands in a single row of a 160-DIP-wide window, so each band is 20 DIPs
    /// wide. At offset 224 it spans 224 to 384, clear of the split probe.
    /// </summary>
    private static Window CreateGradientScreenSampleProbe()
    {
        Color[] colors =
        [
            Color.FromRgb(232, 32, 40), Color.FromRgb(240, 132, 32),
            Color.FromRgb(240, 216, 40), Color.FromRgb(56, 184, 84),
            Color.FromRgb(32, 184, 200), Color.FromRgb(40, 104, 224),
            Color.FromRgb(120, 60, 216), Color.FromRgb(216, 56, 160)
        ];
        var grid = new UniformGrid { Rows = 1, Columns = colors.Length };
        foreach (Color color in colors)
            grid.Children.Add(new Border { Background = new SolidColorBrush(color) });
        return CreateScreenSampleProbe(grid, 160d, 64d, 224d);
    }

    /// <summary>
    /// Shared factory for the composite probes. The top edge is fixed at 24 DIPs, and each caller
    /// picks its width and horizontal offset so the probes sit side by side.
    /// </summary>
    private static Window CreateScreenSampleProbe(
        FrameworkElement content,
        double width,
        double height,
        double leftOffset)
    {
        return new Window
        {
            Width = width,
            Height = height,
            Left = SystemParameters.WorkArea.Left + leftOffset,
            Top = SystemParameters.WorkArea.Top + 24d,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Opacity = 1d,
            Content = content
        };
    }

    /// <summary>
    /// Reads every screen pixel in the same disk shape that WaitForUniformDesktopProbe checks and
    /// returns the per-channel mean. Radius 7 covers 149 pixels and radius 0 covers one. A negative
    /// radius leaves the count at zero, and the long division then throws.
    /// </summary>
    private static Color ComputeExpectedCircularDesktopAverage(Point center, int radius)
    {
        // Rounds half up by adding half the count before dividing. For example, a sum of 10 over 4
        // pixels gives (10 + 2) / 4 = 3 rather than 2.
        static byte Average(long sum, long count) => (byte)((sum + count / 2) / count);

        long red = 0L;
        long green = 0L;
        long blue = 0L;
        long count = 0L;
        for (int y = -radius; y <= radius; y++)
        {
            for (int x = -radius; x <= radius; x++)
            {
                if (x * x + y * y > radius * radius)
                    continue;
                Color colour = ColorPickerService.SampleScreenPixelForDiagnostics(
                    new Point(center.X + x, center.Y + y));
                red += colour.R;
                green += colour.G;
                blue += colour.B;
                count++;
            }
        }
        return Color.FromRgb(Average(red, count), Average(green, count), Average(blue, count));
    }

    /// <summary>
    /// Sets the shared UI scale before creating the picker, so the picker lays out at that scale.
    /// The scale stays set after this method returns.
    /// </summary>
    private static Size MeasureResponsivePicker(double scale)
    {
        // Exercise the real picker rather than a static mockup.
        UiScaleService.Instance.SetUiScale(scale);
        var picker = new ColorPickerWindow(Color.FromRgb(45, 134, 196))
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -10000d,
            Top = -10000d,
            ShowInTaskbar = false
        };

        try
        {
            picker.Show();
            WaitForDispatcherIdle(picker.Dispatcher);
            picker.UpdateLayout();
            // The picker must size to its content in both dimensions and have a non-zero rendered
            // size. Otherwise its width would not follow the UI scale.
            Require(picker.SizeToContent == SizeToContent.WidthAndHeight
                    && picker.ActualWidth > 0d && picker.ActualHeight > 0d,
                $"The colour picker retained fixed or invalid geometry at {scale:P0} UI scale " +
                $"(SizeToContent={picker.SizeToContent}, Width={picker.Width}, Actual={picker.ActualWidth}x{picker.ActualHeight}).");
            return new Size(picker.ActualWidth, picker.ActualHeight);
        }
        finally
        {
            // Closed in finally so a failed Require does not leave the picker window open.
            picker.Close();
        }
    }

    /// <summary>
    /// Pen mode requires six controls, hides none, and caps the chrome at 500 DIPs when wide at
    /// 100% scale.
    /// </summary>
    private static IReadOnlyList<PenResponsiveGeometry> ValidateResponsiveExpandedPen(
        MainWindow window,
        FrameworkElement root,
        string outputDirectory)
    {
        return ValidateResponsiveExpandedPenMode(
            window,
            root,
            outputDirectory,
            "Pen",
            "pen-options-freehand-expanded",
            ["ToolOptions.Pen.Colour", "ToolOptions.Pen.Size",
             "ToolOptions.Pen.Opacity", "ToolOptions.Pen.Smoothing",
             "ToolOptions.Pen.JoinRadius", "ToolOptions.Pen.Expand"],
            Array.Empty<string>(),
            500d);
    }

    /// <summary>
    /// Highlighter mode drops opacity and smoothing, which must exist but be hidden. Its wide width
    /// cap at 100% is tighter, at 370 DIPs.
    /// </summary>
    private static IReadOnlyList<PenResponsiveGeometry> ValidateResponsiveExpandedHighlighter(
        MainWindow window,
        FrameworkElement root,
        string outputDirectory)
    {
        return ValidateResponsiveExpandedPenMode(
            window,
            root,
            outputDirectory,
            "Highlighter",
            "pen-options-highlighter-expanded",
            ["ToolOptions.Pen.Colour", "ToolOptions.Pen.Size",
             "ToolOptions.Pen.JoinRadius", "ToolOptions.Pen.Expand"],
            ["ToolOptions.Pen.Opacity", "ToolOptions.Pen.Smoothing"],
            370d);
    }

    /// <summary>
    /// Runs two window sizes times three scales, six layouts in all. Each layout is checked, adds
    /// one geometry record and writes one PNG named after the stem, size and scale.
    /// </summary>
    private static IReadOnlyList<PenResponsiveGeometry> ValidateResponsiveExpandedPenMode(
        MainWindow window,
        FrameworkElement root,
        string outputDirectory,
        string modeName,
        string screenshotStem,
        IReadOnlyList<string> requiredIds,
        IReadOnlyList<string> hiddenIds,
        double maximumWideWidth)
    {
        double originalScale = UiScaleService.Instance.UiScale;
        double originalWidth = window.Width;
        double originalHeight = window.Height;
        var geometry = new List<PenResponsiveGeometry>();
        // The narrow case uses the window's own minimum size, so it tests the smallest layout the
        // window allows.
        var widths = new[]
        {
            ("wide", originalWidth, originalHeight),
            ("narrow", window.MinWidth, window.MinHeight)
        };

        try
        {
            foreach ((string widthName, double width, double height) in widths)
            {
                window.Width = width;
                window.Height = height;
                foreach (double scale in new[] { 0.75d, 1d, 1.5d })
                {
                    UiScaleService.Instance.SetUiScale(scale);
                    WaitForDispatcherIdle(window.Dispatcher);
                    Layout(root, width, height);
                    var viewportHost = window.FindName("ViewportOverlayHost") as FrameworkElement
                        ?? throw new InvalidOperationException($"The responsive {modeName} probe could not find the viewport overlay.");
                    var chrome = FindSingle<Border>(window.ToolOptionsBarHost, "ToolOptions.Chrome");
                    var penView = FindSingle<PenToolOptionsBarView>(window.ToolOptionsBarHost, "ToolOptions.Pen");
                    var contentRoot = penView.Content as Grid
                        ?? throw new InvalidOperationException($"The responsive {modeName} probe could not inspect the integrated layout.");
                    var primarySurface = FindSingle<WrapPanel>(penView, "ToolOptions.Pen.PrimarySurface");
                    var expandedSurface = FindSingle<WrapPanel>(penView, "ToolOptions.Pen.ExpandedSurface");
                    // The width the bar may use is the viewport width minus the host margins,
                    // clamped at 0. For example, an 800 DIP viewport with 12 DIP margins on each
                    // side gives 776.
                    double availableWidth = Math.Max(0d,
                        viewportHost.ActualWidth
                        - window.ToolOptionsBarHost.Margin.Left
                        - window.ToolOptionsBarHost.Margin.Right);
                    Rect chromeInViewport = BoundsIn(chrome, viewportHost);
                    // Every geometry comparison allows a 1.5 DIP tolerance for layout rounding.
                    Require(chrome.ActualWidth <= availableWidth + 1.5d
                            && chromeInViewport.Left >= window.ToolOptionsBarHost.Margin.Left - 1.5d
                            && chromeInViewport.Right <= viewportHost.ActualWidth
                                - window.ToolOptionsBarHost.Margin.Right + 1.5d,
                        $"{modeName} action-bar chrome escaped the available viewport at {widthName} {scale:0.##}x.");
                    // Both centre errors are recorded, but only the expanded row must sit within
                    // 1.5 DIPs of the chrome centre.
                    double primaryCentreError = HorizontalCentreDelta(primarySurface, chrome);
                    double expandedCentreError = HorizontalCentreDelta(expandedSurface, chrome);
                    Require(Math.Abs(expandedCentreError) <= 1.5d,
                        $"The expanded {modeName} continuation row was not centred on the full action-bar chrome at {widthName} {scale:0.##}x " +
                        $"(primary={primaryCentreError:0.##} px, expanded={expandedCentreError:0.##} px).");
                    // Single throws if any required automation ID is missing or appears more than
                    // once under the pen view.
                    FrameworkElement[] expandedControls = requiredIds
                        .Select(id => FindVisualDescendants<FrameworkElement>(penView)
                            .Single(control => string.Equals(
                                AutomationProperties.GetAutomationId(control), id, StringComparison.Ordinal)))
                        .ToArray();
                    var visibility = requiredIds.Zip(expandedControls, (id, control) =>
                    {
                        Rect bounds = BoundsIn(control, chrome);
                        // A control counts as visible only if WPF reports it visible, it has
                        // non-zero size, and its bounds stay within the chrome, allowing 1.5 DIPs
                        // on each side.
                        bool visible = control.IsVisible
                                       && control.ActualWidth > 0d
                                       && control.ActualHeight > 0d
                                       && bounds.Left >= -1.5d
                                       && bounds.Top >= -1.5d
                                       && bounds.Right <= chrome.ActualWidth + 1.5d
                                       && bounds.Bottom <= chrome.ActualHeight + 1.5d;
                        return (id, bounds, visible);
                    }).Where(result => !result.visible).ToArray();
                    Require(visibility.Length == 0,
                        $"{modeName} controls clipped or disappeared at {widthName} {scale:0.##}x: " +
                        string.Join(", ", visibility.Select(result =>
                            $"{result.id}={result.bounds.Left:0.#},{result.bounds.Top:0.#},{result.bounds.Width:0.#}x{result.bounds.Height:0.#}")));
                    // Each hidden ID must still exist exactly once; only its IsVisible state is
                    // checked.
                    string[] unexpectedMutuallyExclusiveControls = hiddenIds
                        .Select(id => (id, control: FindVisualDescendants<FrameworkElement>(penView)
                            .Single(candidate => string.Equals(
                                AutomationProperties.GetAutomationId(candidate), id, StringComparison.Ordinal))))
                        .Where(result => result.control.IsVisible)
                        .Select(result => result.id)
                        .ToArray();
                    Require(unexpectedMutuallyExclusiveControls.Length == 0,
                        $"{modeName} exposed mode-inapplicable controls at {widthName} {scale:0.##}x: " +
                        string.Join(", ", unexpectedMutuallyExclusiveControls));
                    var controlBounds = requiredIds.Zip(expandedControls,
                        (id, control) => (id, BoundsIn(control, chrome))).ToArray();
                    // Checks every unordered pair, 15 pairs for six controls. Only an intersection
                    // wider and taller than 1.5 DIPs counts, so controls that merely touch edges
                    // pass.
                    var overlaps = controlBounds.SelectMany((left, index) =>
                            controlBounds.Skip(index + 1).Select(right => (left, right)))
                        .Select(pair => (pair.left.Item1, pair.right.Item1, Rect.Intersect(
                            pair.left.Item2, pair.right.Item2)))
                        .Where(pair => !pair.Item3.IsEmpty
                                       && pair.Item3.Width > 1.5d
                                       && pair.Item3.Height > 1.5d)
                        .ToArray();
                    Require(overlaps.Length == 0,
                        $"{modeName} controls overlapped at {widthName} {scale:0.##}x: " +
                        string.Join(", ", overlaps.Select(pair => pair.Item1 + "/" + pair.Item2)));
                    double chromeChrome = chrome.Padding.Left + chrome.Padding.Right
                                          + chrome.BorderThickness.Left + chrome.BorderThickness.Right;
                    // The intrinsic width is the pen view's left inset inside the chrome's content
                    // box, plus the content's desired width, plus the horizontal padding and
                    // border. With an inset of 0, content of 400 and chrome of 20, the intrinsic
                    // width is 420; with only 380 available, the expected width is 380, within 3
                    // DIPs.
                    double intrinsicRenderedWidth =
                        Math.Max(0d, BoundsIn(penView, chrome).Left - chrome.Padding.Left - chrome.BorderThickness.Left)
                        + contentRoot.DesiredSize.Width
                        + chromeChrome;
                    double expectedRenderedWidth =
                        Math.Min(intrinsicRenderedWidth, availableWidth);
                    Require(Math.Abs(chrome.ActualWidth - expectedRenderedWidth) <= 3d,
                        $"{modeName} chrome did not hug its intrinsic content or viewport cap at {widthName} {scale:0.##}x " +
                        $"(actual={chrome.ActualWidth:0.##}, expected={expectedRenderedWidth:0.##}).");
                    // The absolute width cap applies only to the wide window at 1x scale.
                    if (string.Equals(widthName, "wide", StringComparison.Ordinal)
                        && Math.Abs(scale - 1d) <= 0.001d)
                    {
                        Require(chrome.ActualWidth <= maximumWideWidth,
                            $"Expanded {modeName} remained needlessly wide at 100% UI scale ({chrome.ActualWidth:0.##} px).");
                    }
                    // Row counts treat 28 DIPs as one row, so a surface 60 DIPs tall records
                    // ceil(60 / 28) = 3 rows.
                    geometry.Add(new PenResponsiveGeometry(
                        scale,
                        widthName,
                        width,
                        viewportHost.ActualWidth,
                        availableWidth,
                        chrome.ActualWidth,
                        intrinsicRenderedWidth,
                        (int)Math.Ceiling(primarySurface.ActualHeight / 28d),
                        (int)Math.Ceiling(expandedSurface.ActualHeight / 28d),
                        primaryCentreError,
                        expandedCentreError));
                    // The scale is formatted with the invariant culture and its dot replaced by a
                    // dash: 0.75 becomes "0-75", 1 becomes "1" and 1.5 becomes "1-5".
                    string scaleName = scale.ToString(
                        "0.##", CultureInfo.InvariantCulture).Replace('.', '-');
                    Render(chrome, Path.Combine(outputDirectory,
                        $"{screenshotStem}-{widthName}-{scaleName}x.png"));
                }
            }
        }
        finally
        {
            // Restores the window size and UI scale, then lays out again, even when a check has
            // thrown.
            window.Width = originalWidth;
            window.Height = originalHeight;
            UiScaleService.Instance.SetUiScale(originalScale);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, originalWidth, originalHeight);
        }

        return geometry;
    }

    /// <summary>
    /// Raises only a routed left-button-up event directly on the target, with Source set to the
    /// target. No button-down or real input device state is involved.
    /// </summary>
    private static void RaiseLeftMouseButtonUp(UIElement target)
    {
        target.RaiseEvent(new MouseButtonEventArgs(
            Mouse.PrimaryDevice,
            Environment.TickCount,
            MouseButton.Left)
        {
            RoutedEvent = UIElement.MouseLeftButtonUpEvent,
            Source = target
        });
    }

    /// <summary>
    /// Sets and synchronises an ordinary two-way Pen option binding.
    /// </summary>
    private static void SetBoundValue(DependencyObject target, DependencyProperty property, object value)
    {
        // SetCurrentValue keeps any existing binding in place. UpdateSource then pushes the value
        // to the source at once instead of waiting for the binding's trigger, and if there is no
        // binding, only the local value is set.
        target.SetCurrentValue(property, value);
        System.Windows.Data.BindingOperations.GetBindingExpression(target, property)?.UpdateSource();
    }
}
