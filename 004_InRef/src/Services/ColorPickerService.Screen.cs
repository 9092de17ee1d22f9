using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace InRef.Services;

public static partial class ColorPickerService
{
    /// <summary>
    /// Alpha of the desktop eyedropper's capture surface: the lowest that still takes the click,
    /// so the click never reaches the program underneath.
    /// </summary>
    public const byte ScreenEyedropperHitTestAlpha = 1;

    private const int GradientStopCount = 8;
    private const double MinimumGradientSpanPx = 4;
    private static TaskCompletionSource<ScreenColorSample?>? _pendingScreenSample;

    /// <summary>Drags shorter than four desktop pixels are not a gradient.</summary>
    public static bool HasMinimumGradientSpan(Point startScreen, Point endScreen)
        => (endScreen - startScreen).Length >= MinimumGradientSpanPx;

    /// <summary>Waits for the desktop compositor to finish its frame, so a sample shows what was just drawn.</summary>
    public static void FlushDesktopComposition()
    {
        try
        {
            DwmFlush();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
        }
    }

    /// <summary>The opaque colour of one desktop pixel (device coordinates).</summary>
    public static Color SampleScreenPixel(Point desktopPoint)
    {
        var dc = GetDC(IntPtr.Zero);
        if (dc == IntPtr.Zero) throw new InvalidOperationException("The desktop could not be read.");
        try
        {
            return ReadPixel(dc, (int)Math.Floor(desktopPoint.X), (int)Math.Floor(desktopPoint.Y));
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, dc);
        }
    }

    public static Color SampleScreenPixelForDiagnostics(Point desktopPoint) => SampleScreenPixel(desktopPoint);

    /// <summary>
    /// The mean of the desktop pixels within <paramref name="radiusPx"/> of the point (a disc,
    /// x² + y² ≤ r²), each channel rounded half up.
    /// </summary>
    public static Color SampleScreenAverage(Point desktopPoint, int radiusPx)
    {
        var radius = Math.Max(0, radiusPx);
        int cx = (int)Math.Floor(desktopPoint.X), cy = (int)Math.Floor(desktopPoint.Y);
        var dc = GetDC(IntPtr.Zero);
        if (dc == IntPtr.Zero) throw new InvalidOperationException("The desktop could not be read.");
        try
        {
            long red = 0, green = 0, blue = 0, count = 0;
            for (var y = -radius; y <= radius; y++)
            {
                for (var x = -radius; x <= radius; x++)
                {
                    if (x * x + y * y > radius * radius) continue;
                    var color = ReadPixel(dc, cx + x, cy + y);
                    red += color.R;
                    green += color.G;
                    blue += color.B;
                    count++;
                }
            }

            static byte Mean(long sum, long count) => (byte)((sum + count / 2) / count);
            return Color.FromRgb(Mean(red, count), Mean(green, count), Mean(blue, count));
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, dc);
        }
    }

    /// <summary>Eight opaque stops read at even steps from start to end, in drag order.</summary>
    public static IReadOnlyList<uint> SampleScreenGradient(Point startScreen, Point endScreen)
    {
        var stops = new List<uint>(GradientStopCount);
        for (var index = 0; index < GradientStopCount; index++)
        {
            var offset = index / (double)(GradientStopCount - 1);
            var color = SampleScreenPixel(startScreen + (endScreen - startScreen) * offset);
            stops.Add(0xFF000000u | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B);
        }

        return stops;
    }

    /// <summary>
    /// Covers the desktop with a nearly transparent surface and samples where the user clicks
    /// (or, in gradient mode, drags). Escape or a right click cancels with null, as does a request
    /// made while another one is open.
    /// </summary>
    public static Task<ScreenColorSample?> PickScreenSampleAsync(EyedropperSamplingMode mode, int radiusPx)
    {
        if (_pendingScreenSample is not null) return Task.FromResult<ScreenColorSample?>(null);
        var completion = new TaskCompletionSource<ScreenColorSample?>();
        _pendingScreenSample = completion;
        var overlay = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            Background = new SolidColorBrush(Color.FromArgb(ScreenEyedropperHitTestAlpha, 0, 0, 0)),
            Cursor = Cursors.Cross,
            Left = SystemParameters.VirtualScreenLeft,
            Top = SystemParameters.VirtualScreenTop,
            Width = SystemParameters.VirtualScreenWidth,
            Height = SystemParameters.VirtualScreenHeight
        };
        Point? dragStart = null;

        void Finish(ScreenColorSample? sample)
        {
            _pendingScreenSample = null;
            overlay.Close();
            completion.TrySetResult(sample);
        }

        async void SampleAt(Point start, Point end)
        {
            // The surface is hidden and the desktop re-composed first, so its faint tint is not sampled.
            overlay.Hide();
            await Dispatcher.Yield(DispatcherPriority.Render);
            FlushDesktopComposition();
            try
            {
                ScreenColorSample sample = mode switch
                {
                    EyedropperSamplingMode.Gradient => GradientSample(start, end),
                    EyedropperSamplingMode.Average => new(mode, SampleScreenAverage(start, radiusPx), [], start, start, radiusPx),
                    _ => new(mode, SampleScreenPixel(start), [], start, start, 0)
                };
                Finish(sample);
            }
            catch (Exception ex)
            {
                _pendingScreenSample = null;
                overlay.Close();
                completion.TrySetException(ex);
            }
        }

        overlay.KeyDown += (_, e) => { if (e.Key == Key.Escape) Finish(null); };
        overlay.MouseRightButtonDown += (_, _) => Finish(null);
        overlay.MouseLeftButtonDown += (_, e) =>
        {
            var point = overlay.PointToScreen(e.GetPosition(overlay));
            if (mode != EyedropperSamplingMode.Gradient) { SampleAt(point, point); return; }
            dragStart = point;
            overlay.CaptureMouse();
        };
        overlay.MouseLeftButtonUp += (_, e) =>
        {
            if (dragStart is not { } start) return;
            overlay.ReleaseMouseCapture();
            var end = overlay.PointToScreen(e.GetPosition(overlay));
            dragStart = null;
            if (HasMinimumGradientSpan(start, end)) SampleAt(start, end);
        };
        overlay.Closed += (_, _) =>
        {
            _pendingScreenSample = null;
            completion.TrySetResult(null);
        };
        overlay.Show();
        overlay.Activate();
        return completion.Task;
    }

    private static ScreenColorSample GradientSample(Point start, Point end)
    {
        var stops = SampleScreenGradient(start, end);
        var first = stops[0];
        return new ScreenColorSample(
            EyedropperSamplingMode.Gradient,
            Color.FromRgb((byte)(first >> 16), (byte)(first >> 8), (byte)first),
            stops, start, end, 0);
    }

    private static Color ReadPixel(IntPtr dc, int x, int y)
    {
        var colorRef = GetPixel(dc, x, y);
        if (colorRef == 0xFFFFFFFF) throw new InvalidOperationException($"The desktop pixel at {x},{y} could not be read.");
        return Color.FromRgb((byte)colorRef, (byte)(colorRef >> 8), (byte)(colorRef >> 16));
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(IntPtr dc, int x, int y);

    [DllImport("dwmapi.dll", PreserveSig = false)]
    private static extern void DwmFlush();
}
