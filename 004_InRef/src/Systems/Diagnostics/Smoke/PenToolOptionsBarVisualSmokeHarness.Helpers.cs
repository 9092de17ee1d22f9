/*
 * Shared helpers for the Pen options bar visual smoke harness. They find elements in the visual
 * tree by automation id, measure bounds and horizontal centring, force layout, render elements to
 * PNG, pump the dispatcher, send a real native click for the desktop Eyedropper, and write the
 * JSON report. Layout and rendering run synchronously on the calling thread, which must own the
 * elements' dispatcher. Require raises failures as InvalidOperationException, and
 * TryWriteFailureReport records a failure without hiding the original exception.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class PenToolOptionsBarVisualSmokeHarness
{
    public const string CommandLineSwitch = "--pen-options-bar-visual-smoke";
    public const string ExternalCaptureCommandLineSwitch = "--eyedropper-external-capture-smoke";

    /// <summary>One responsive layout sample of the expanded Pen or Highlighter bar.</summary>
    private sealed record PenResponsiveGeometry(
        double UiScale,
        string WidthName,
        double WindowWidth,
        double ViewportWidth,
        double AvailableWidth,
        double ChromeWidth,
        double IntrinsicWidth,
        int PrimaryRows,
        int ExpandedRows,
        double PrimaryCentreError,
        double ExpandedCentreError);

    /// <summary>
    /// A half-pixel tolerance absorbs layout rounding: 10.3 and 10.8 compare as close, while 10.3
    /// and 10.9 do not.
    /// </summary>
    private static bool AreClose(double first, double second) => Math.Abs(first - second) <= 0.5d;

    /// <summary>
    /// Single throws unless exactly one descendant carries the id, so a duplicate id fails as
    /// loudly as a missing one.
    /// </summary>
    private static T FindSingle<T>(DependencyObject root, string automationId) where T : FrameworkElement
        => FindVisualDescendants<T>(root).Single(element => HasId(element, automationId));

    private static bool HasAutomationId(DependencyObject root, string automationId)
        => FindVisualDescendants<FrameworkElement>(root).Any(element => HasId(element, automationId));

    private static bool HasId(DependencyObject element, string automationId)
        => string.Equals(AutomationProperties.GetAutomationId(element), automationId, StringComparison.Ordinal);

    /// <summary>
    /// Walks the visual tree depth-first in pre-order; the root itself is never included, only its
    /// descendants, and only elements already in the visual tree can be found.
    /// </summary>
    private static List<T> FindVisualDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        var matches = new List<T>();
        Collect(root, matches);
        return matches;

        static void Collect(DependencyObject current, List<T> matches)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(current, i);
                if (child is T typed)
                    matches.Add(typed);
                Collect(child, matches);
            }
        }
    }

    private static Rect BoundsIn(FrameworkElement element, FrameworkElement ancestor)
        => element.TransformToAncestor(ancestor).TransformBounds(new Rect(element.RenderSize));

    /// <summary>Distance between the element's horizontal centre and its container's, in px.</summary>
    private static double HorizontalCentreDelta(FrameworkElement element, FrameworkElement container)
    {
        Rect bounds = BoundsIn(element, container);
        // Compares the element's centre in container coordinates with half the container's
        // ActualWidth. For example, an element 100 wide at left 50 in a 200-wide container gives
        // 50 + 50 - 100 = 0.
        return Math.Abs(bounds.Left + bounds.Width * 0.5 - container.ActualWidth * 0.5);
    }

    private static void Layout(FrameworkElement root, double width, double height)
    {
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        WaitForDispatcherIdle(root.Dispatcher);
        // A second UpdateLayout after the dispatcher goes idle picks up any layout that was
        // invalidated by work run during the wait.
        root.UpdateLayout();
    }

    private static void Render(FrameworkElement root, string outputPath)
    {
        // Sizes round up and are at least 1, because a RenderTargetBitmap needs positive
        // dimensions; at 96 DPI one device-independent unit maps to one pixel.
        int width = Math.Max(1, (int)Math.Ceiling(root.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(root.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    /// <summary>The pen keeps no captured alpha, so a sample compares as its opaque ARGB.</summary>
    private static uint ToOpaqueArgb(Color color)
        => 0xFF000000u | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;

    private static void WaitForDispatcherIdle(Dispatcher dispatcher)
    {
        // The ApplicationIdle callback ends this nested frame, so the call returns only after the
        // dispatcher has run all queued work of higher priority.
        var frame = new DispatcherFrame();
        dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => frame.Continue = false);
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Clicks the desktop Eyedropper overlay at a screen point with real native input, and pumps
    /// the dispatcher until the sample task completes (5 s at most).
    /// </summary>
    private static void PostDesktopOverlayClick(Point screenPoint, Dispatcher dispatcher, Task sampleTask)
    {
        WaitForDispatcherIdle(dispatcher);
        // The cursor is moved to the rounded screen point first, then the two mouse_event calls
        // send the click there as native input.
        SetCursorPos((int)Math.Round(screenPoint.X), (int)Math.Round(screenPoint.Y));
        mouse_event(0x0002, 0, 0, 0, UIntPtr.Zero);
        mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero);
        // Polls every 10 ms, pumping the dispatcher each time so the overlay can process the
        // click, until the task completes or 5 seconds pass.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!sampleTask.IsCompleted && DateTime.UtcNow < deadline)
        {
            WaitForDispatcherIdle(dispatcher);
            Thread.Sleep(10);
        }
        Require(sampleTask.IsCompleted, "The desktop Eyedropper overlay did not complete after the click.");
    }

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extraInfo);

    private static void WriteReport(string outputDirectory, object report)
        => File.WriteAllText(
            Path.Combine(outputDirectory, "pen-options-bar-visual-smoke-report.json"),
            JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));

    private static void TryWriteFailureReport(string outputDirectory, Exception exception)
    {
        try
        {
            // The folder is created first because the failure may have happened before anything
            // else created it.
            Directory.CreateDirectory(outputDirectory);
            WriteReport(outputDirectory, new { Passed = false, Failure = exception.ToString() });
        }
        catch
        {
            // The primary failure must remain stderr-visible without masking its cause.
        }
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
