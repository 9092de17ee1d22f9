using System.Windows;
using System.Windows.Threading;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Opens Preferences from the editor twice, once on the board page and once on the bridges page,
/// captures each, and checks that both pages were drawn, differ, and close cleanly.
/// </summary>
public static class PreferencesVisualSmokeHarness
{
    public const string CommandLineSwitch = "--preferences-visual-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object Run(string outputDirectory)
    {
        var (window, viewModel) = DiagnosticSmokeRun.OpenMainWindow();
        try
        {
            byte[] board = CapturePage(window, viewModel, Path.Combine(outputDirectory, "preferences-board.png"), selectBoard: true, selectBridges: false);
            byte[] bridges = CapturePage(window, viewModel, Path.Combine(outputDirectory, "preferences-bridges.png"), selectBoard: false, selectBridges: true);
            int changed = board.Length == bridges.Length ? DiagnosticSmokeRun.CountChangedPixels(board, bridges) : int.MaxValue;
            Require(changed > 500, "The board and bridges pages of Preferences look the same.");
            return new { changedPixels = changed };
        }
        finally { DiagnosticSmokeRun.Close(window); }
    }

    /// <summary>
    /// The capture is queued before Preferences opens, so it runs whether the window is shown
    /// modally (inside its own loop) or not.
    /// </summary>
    private static byte[] CapturePage(MainWindow owner, ViewModels.MainViewModel viewModel, string path, bool selectBoard, bool selectBridges)
    {
        byte[]? pixels = null;
        Exception? failure = null;
        owner.Dispatcher.BeginInvoke(() =>
        {
            var preferences = Application.Current.Windows.OfType<PreferencesWindow>().FirstOrDefault();
            try
            {
                Require(preferences is not null, "Preferences did not open.");
                pixels = DiagnosticSmokeRun.Capture(preferences!, path);
            }
            catch (Exception exception) { failure = exception; }
            finally { preferences?.Close(); }
        }, DispatcherPriority.ContextIdle);
        PreferencesWindow.ShowForOwner(owner, viewModel, selectBoard, selectBridges);
        DiagnosticSmokeRun.FlushRender();
        if (failure is not null) throw new InvalidOperationException("Capturing Preferences failed.", failure);
        Require(pixels is not null && pixels.Where((_, index) => index % 4 == 3).Any(static alpha => alpha > 0), "Preferences was captured blank.");
        Require(!Application.Current.Windows.OfType<PreferencesWindow>().Any(), "Preferences stayed open after closing.");
        return pixels!;
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
