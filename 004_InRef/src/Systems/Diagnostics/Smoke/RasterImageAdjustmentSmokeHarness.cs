/*
 * Runs a command-line smoke check of raster image adjustments on a two-pixel document, then exits
 * with a pass or fail code. Each check reads the composite bitmap back as BGRA bytes and compares
 * channels of the first pixel, which starts as pure red. It then calls MainViewModel's non-public
 * static persistence and clipboard builders through reflection to confirm that filter and HSL
 * values survive both paths.
 */
using System.Reflection;
using System.Windows.Media.Imaging;
using static InRef.Models.BoardDocument;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

public static class RasterImageAdjustmentSmokeHarness
{
    public const string CommandLineSwitch = "--image-adjustment-smoke";

    /// <summary>
    /// Returns false with exit code 0 when the switch is absent; the match ignores case. Otherwise
    /// returns true, with exit code 1 if any check or call throws.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args is null || !args.Any(arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase))) return false;
        try { Run(); Console.WriteLine("IMAGE ADJUSTMENT SMOKE PASSED"); }
        catch (Exception exception) { exitCode = 1; Console.Error.WriteLine($"IMAGE ADJUSTMENT SMOKE FAILED: {exception}"); }
        return true;
    }

    public static void Run()
    {
        // The bytes are in Bgra32 order, so pixel 0 is opaque pure red (R=255) and pixel 1 has
        // B=32, G=128, R=224.
        var pixels = new byte[] { 0, 0, 255, 255, 32, 128, 224, 255 };
        var document = RasterDocumentViewModel.FromBitmap(
            BitmapSource.Create(2, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 2 * 4),
            "Background",
            "adjustment-fixture.png", null);
        var originalComposite = CopyComposite(document);
        var committedChanges = 0;
        // Counts only the changes flagged as document commits. Five adjustment calls follow before
        // the count is checked, so the check needs at least four of them to commit.
        document.Changed += (_, change) =>
        {
            if (change.CommitsDocument) committedChanges++;
        };

        document.HueDegrees = 120d;
        var shifted = CopyComposite(document);
        // Byte 1 is green, byte 2 is red and byte 0 is blue, so red rotated by 120 degrees should
        // land near pure green.
        Require(shifted[1] >= 250 && shifted[2] <= 5 && shifted[0] <= 5, "A 120-degree hue shift did not rotate red to green.");

        document.ResetImageAdjustments();
        Require(originalComposite.AsSpan().SequenceEqual(CopyComposite(document)), "Reset did not restore the original composite.");

        document.FilterPreset = RasterImageFilterPreset.Monochrome;
        var mono = CopyComposite(document);
        Require(mono[0] == mono[1] && mono[1] == mono[2], "Monochrome did not produce neutral RGB channels.");

        document.SetImageAdjustments(RasterImageFilterPreset.Sepia, 0d, 0d, 0d);
        var sepia = CopyComposite(document);
        // In BGRA order this requires R >= G >= B for the first pixel.
        Require(sepia[2] >= sepia[1] && sepia[1] >= sepia[0], "Sepia did not produce the expected warm channel ordering.");

        document.SetImageAdjustments(RasterImageFilterPreset.Original, 0d, -100d, 0d);
        var desaturated = CopyComposite(document);
        // A tolerance of 1 per channel absorbs rounding error.
        Require(Math.Abs(desaturated[0] - desaturated[1]) <= 1 && Math.Abs(desaturated[1] - desaturated[2]) <= 1, "A -100 saturation adjustment did not remove colour.");
        Require(committedChanges >= 4, "Image adjustment changes were not published as document commits.");

        document.SetImageAdjustments(RasterImageFilterPreset.Cool, -24d, 17d, -9d);
        document.Layers[0].PixelAssetId = "fixture-layer";
        // Uses distinct nonzero values on all three sliders, so a swapped or dropped field fails
        // the check.
        var dto = InvokePrivateStatic<RasterDocumentDto>("BuildRasterDocumentDto", document);
        Require(dto.Version == 2 && dto.FilterPreset == (int)RasterImageFilterPreset.Cool
            && Nearly(dto.HueDegrees, -24d) && Nearly(dto.Saturation, 17d) && Nearly(dto.Lightness, -9d),
            "Board raster persistence did not retain the filter and HSL state.");

        var clipboard = InvokePrivateStatic<object>("BuildClipboardRasterDocument", document);
        // Feeds the clipboard object straight back into the restore method, so the pair is tested
        // as a round trip.
        var restored = InvokePrivateStatic<RasterDocumentViewModel>("RestoreClipboardRasterDocument", clipboard);
        Require(restored.FilterPreset == RasterImageFilterPreset.Cool
            && Nearly(restored.HueDegrees, -24d)
            && Nearly(restored.Saturation, 17d)
            && Nearly(restored.Lightness, -9d),
            "Clipboard raster round-trip did not retain the filter and HSL state.");
    }

    private static byte[] CopyComposite(RasterDocumentViewModel document)
    {
        // checked makes an oversized width times height throw OverflowException instead of
        // wrapping. The stride is 4 bytes per pixel.
        var pixels = new byte[checked(document.PixelWidth * document.PixelHeight * 4)];
        document.CompositeBitmap.CopyPixels(pixels, document.PixelWidth * 4, 0);
        return pixels;
    }

    /// <summary>
    /// Calls a one-argument non-public static method on MainViewModel. Throws
    /// MissingMethodException if the name is not found, and InvalidOperationException if the result
    /// is null or of another type.
    /// </summary>
    private static T InvokePrivateStatic<T>(string methodName, object argument)
    {
        var method = typeof(MainViewModel).GetMethod(methodName, BindingFlags.Static | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(typeof(MainViewModel).FullName, methodName);
        var result = method.Invoke(null, new[] { argument });
        return result is T typed ? typed : throw new InvalidOperationException(methodName + " did not return " + typeof(T).Name + ".");
    }

    private static bool Nearly(double left, double right) => Math.Abs(left - right) < 0.001;

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
