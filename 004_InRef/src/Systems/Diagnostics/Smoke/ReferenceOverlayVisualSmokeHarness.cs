/*
 * Runs a one-shot visual check of the main window's reference overlay when its command-line switch
 * is present. It opens a MainWindow, hides the status bar, adds a note and a text item, enters the
 * overlay, and renders the window to a bitmap. It then checks the bitmap's alpha channel before
 * saving it as a PNG. After leaving the overlay it checks that the status bar is still collapsed,
 * then shows it again to prove the binding is still live. Any exception sets exit code 1, and the
 * finally block tries each cleanup step separately.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Captures the real keyed window in Reference Overlay as a nonblank
/// transparent PNG under an explicit diagnostic output directory.
/// </summary>
public static class ReferenceOverlayVisualSmokeHarness
{
    public const string CommandLineSwitch = "--reference-overlay-visual-smoke";

    /// <summary>
    /// Returns false only when the switch is absent, so the caller can go on with normal startup.
    /// Once the switch is found it always returns true, and pass or fail is reported through
    /// exitCode.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        int switchIndex = Array.FindIndex(args ?? [],
            arg => string.Equals(arg, CommandLineSwitch,
                StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }

        MainWindow? window = null;
        ViewModels.MainViewModel? viewModel = null;
        // Stays null until the real preference has been read, so the finally block restores it
        // only if the run got that far.
        bool? initialStatusBarVisible = null;
        try
        {
            // The token after the switch is used as the output directory unless there is none or
            // it starts with "--"; otherwise a default diagnostics path is used. Because this sits
            // inside the try, a bad path is reported as a failure rather than escaping.
            var outputDirectory =
                switchIndex + 1 < args!.Length &&
                    !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                    ? Path.GetFullPath(args[switchIndex + 1])
                    : Services.GeneratedArtifactPaths.Diagnostics(
                        "reference-overlay-visual-smoke");
            Directory.CreateDirectory(outputDirectory);

            // With explicit shutdown, closing this diagnostic window does not end the application.
            System.Windows.Application.Current.ShutdownMode =
                System.Windows.ShutdownMode.OnExplicitShutdown;
            window = new MainWindow
            {
                Width = 900,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = 40,
                Top = 40,
                ShowInTaskbar = false
            };
            window.Show();
            FlushRender();

            if (window.DataContext is not ViewModels.MainViewModel main)
            {
                throw new InvalidOperationException(
                    "The shell did not expose its MainViewModel.");
            }
            viewModel = main;

            if (window.FindName("MainStatusBar") is not FrameworkElement statusBar)
            {
                throw new InvalidOperationException(
                    "The shell did not expose its status bar.");
            }

            // Capture the lifecycle with the preference hidden to prove
            // overlay entry commits the backdrop before capture and exit
            // restores the exact pre-overlay chrome state.
            initialStatusBarVisible = main.IsStatusBarVisible;
            main.IsStatusBarVisible = false;
            FlushRender();
            if (statusBar.Visibility != Visibility.Collapsed)
            {
                throw new InvalidOperationException(
                    "The status-bar visibility binding did not honour the hidden state before overlay entry.");
            }

            // The note is moved 180 units left, and the text 120 right and 150 up, so the two
            // items sit apart; framing then brings both into view for the capture.
            var note = main.AddNoteAtWorld(new Point(0, 0));
            note.TextContent = "Overlay content stays visible";
            note.X -= 180;
            var text = main.AddTextAtWorld(new Point(0, 0));
            text.TextContent = "BLENDER REFERENCE OVERLAY";
            text.X += 120;
            text.Y -= 150;
            text.TextSize = 28;
            window.Board.FrameAll();
            FlushRender();

            window.EnterReferenceOverlayForDiagnostics();
            FlushRender();
            if (!window.IsReferenceOverlayActiveForDiagnostics)
            {
                throw new InvalidOperationException(
                    "The shell did not enter the complete reference-overlay state.");
            }

            // Ceiling and the minimum of 1 give whole, nonzero bitmap dimensions; for example, an
            // actual width of 899.5 becomes 900.
            int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
            int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
            // At 96 DPI one bitmap pixel matches one device-independent unit. Pbgra32 stores four
            // bytes per pixel, with alpha last.
            var bitmap = new RenderTargetBitmap(
                width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            bitmap.Freeze();

            var pixels = new byte[width * height * 4];
            bitmap.CopyPixels(pixels, width * 4, 0);
            int transparent = 0;
            int visible = 0;
            // Starting at index 3 and stepping by 4 reads only the alpha byte of each pixel. Alpha
            // of 2 or less counts as transparent and 32 or more as visible; values in between
            // count as neither.
            for (int index = 3; index < pixels.Length; index += 4)
            {
                if (pixels[index] <= 2) transparent++;
                if (pixels[index] >= 32) visible++;
            }
            int totalPixels = width * height;
            // For a 900 by 600 capture, at least 270000 of the 540000 pixels must be transparent,
            // and separately at least 500 must be visible.
            if (transparent < totalPixels / 2)
            {
                throw new InvalidOperationException(
                    $"Expected a mostly transparent overlay, but only {transparent} of {totalPixels} pixels were transparent.");
            }
            if (visible < 500)
            {
                throw new InvalidOperationException(
                    "The overlay capture did not contain enough visible board content.");
            }

            // The PNG is written only after both alpha checks have passed.
            var outputPath = Path.Combine(outputDirectory,
                "reference-overlay.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(outputPath))
            {
                encoder.Save(stream);
            }

            // The status bar was hidden before entry, so after exit it must still be collapsed
            // rather than forced visible.
            window.ExitReferenceOverlayForDiagnostics();
            FlushRender();
            if (statusBar.Visibility != Visibility.Collapsed)
            {
                throw new InvalidOperationException(
                    "Reference Overlay did not restore the pre-overlay hidden status-bar state.");
            }

            // Exercise the live shell-to-overlay toggle path while the real
            // overlay is still torn down, then restore the captured shell's
            // visible preference before normal shutdown diagnostics inspect it.
            main.IsStatusBarVisible = true;
            FlushRender();
            if (statusBar.Visibility != Visibility.Visible)
            {
                throw new InvalidOperationException(
                    "Reference Overlay replaced the live status-bar visibility binding.");
            }

            Console.WriteLine(
                $"REFERENCE OVERLAY VISUAL SMOKE PASSED: {outputPath}; transparent={transparent}; visible={visible}");
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(
                $"REFERENCE OVERLAY VISUAL SMOKE FAILED: {exception}");
            exitCode = 1;
        }
        finally
        {
            // Each cleanup step has its own try so that a throw in one does not skip the
            // preference restore or the window close.
            try { window?.ExitReferenceOverlayForDiagnostics(); } catch { }
            try
            {
                if (viewModel is not null && initialStatusBarVisible is { } visibility)
                {
                    viewModel.IsStatusBarVisible = visibility;
                }
            }
            catch { }
            try { window?.Close(); } catch { }
        }

        return true;
    }

    /// <summary>
    /// Makes two synchronous, empty dispatcher calls at Render and then ApplicationIdle priority.
    /// Each call returns only after the higher-priority layout, binding and render work already
    /// queued has run, so the following assertions see the settled visual state.
    /// </summary>
    private static void FlushRender()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(
            static () => { },
            System.Windows.Threading.DispatcherPriority.Render);
        System.Windows.Application.Current.Dispatcher.Invoke(
            static () => { },
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
