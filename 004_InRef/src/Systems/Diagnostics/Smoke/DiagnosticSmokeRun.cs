using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// The switch handling and reporting the small harnesses share, as their siblings do it: the
/// switch is matched case-insensitively, the next argument is the output folder unless it starts
/// with "--" (else artifacts/diagnostics/&lt;switch name&gt;), a PASS or FAIL line is printed, a
/// &lt;name&gt;-report.json is written, and the exit code is 0 on pass and 1 on failure.
/// </summary>
internal static partial class DiagnosticSmokeRun
{
    internal static bool TryRun(string[] args, string commandLineSwitch, Func<string, object?> run, out int exitCode)
    {
        exitCode = 0;
        args ??= [];
        int index = Array.FindIndex(args, arg => string.Equals(arg, commandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;

        string name = commandLineSwitch.TrimStart('-');
        object? details = null;
        string? error = null;
        string? output = null;
        try
        {
            output = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[index + 1])
                : GeneratedArtifactPaths.Diagnostics(name);
            Directory.CreateDirectory(output);
            details = run(output);
            Console.WriteLine($"PASS: {name} ({output})");
        }
        catch (Exception exception)
        {
            error = exception.ToString();
            exitCode = 1;
            Console.Error.WriteLine($"FAIL: {name} - {exception}");
        }

        // The report is written on failure too, so a failed run leaves its reason beside any
        // captures it made.
        if (output is not null)
        {
            try
            {
                File.WriteAllText(Path.Combine(output, name + "-report.json"), JsonSerializer.Serialize(
                    new { name, passed = exitCode == 0, error, details }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"FAIL: {name} report could not be written - {exception.Message}");
                exitCode = 1;
            }
        }
        return true;
    }

    internal static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>Lets pending layout, binding and render work finish before visuals are read.</summary>
    internal static void FlushRender()
    {
        Dispatcher dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        dispatcher.Invoke(static () => { }, DispatcherPriority.Render);
        dispatcher.Invoke(static () => { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Pumps the dispatcher until the condition holds; false when the time runs out first.</summary>
    internal static bool WaitFor(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            FlushRender();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>Renders the element to a PNG at <paramref name="path"/> and returns its Pbgra32 pixels.</summary>
    internal static byte[] Capture(FrameworkElement element, string path)
    {
        element.UpdateLayout();
        FlushRender();
        int width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        bitmap.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) encoder.Save(stream);
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        return pixels;
    }

    /// <summary>Pixels whose colour differs by more than a rounding step between two equal-sized captures.</summary>
    internal static int CountChangedPixels(byte[] before, byte[] after)
    {
        Require(before.Length == after.Length, "The two captures differ in size.");
        int changed = 0;
        for (int index = 0; index < before.Length; index += 4)
        {
            if (Math.Abs(before[index] - after[index]) > 2 || Math.Abs(before[index + 1] - after[index + 1]) > 2
                || Math.Abs(before[index + 2] - after[index + 2]) > 2 || Math.Abs(before[index + 3] - after[index + 3]) > 2)
                changed++;
        }
        return changed;
    }

    /// <summary>Pixels of the capture close to the fixture image's constant red channel, to tell it was drawn.</summary>
    internal static int CountFixturePixels(byte[] pixels, byte red = 200)
    {
        int count = 0;
        for (int index = 0; index < pixels.Length; index += 4)
            if (pixels[index + 3] == 255 && Math.Abs(pixels[index + 2] - red) <= 6 && pixels[index] > 40 && pixels[index + 1] > 40) count++;
        return count;
    }

    /// <summary>A small opaque PNG with a colour gradient, for fixtures that need a real image file.</summary>
    internal static BitmapSource WriteFixturePng(string path, int width = 64, int height = 64, byte red = 200)
    {
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int offset = (y * width + x) * 4;
            pixels[offset] = (byte)(x * 255 / Math.Max(1, width - 1));
            pixels[offset + 1] = (byte)(y * 255 / Math.Max(1, height - 1));
            pixels[offset + 2] = red;
            pixels[offset + 3] = 255;
        }
        BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        bitmap.Freeze();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) encoder.Save(stream);
        return bitmap;
    }
}
