using System.Windows;
using InRef.Controls;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>The shared helpers of the harnesses that need the editor: its window or its board.</summary>
internal static partial class DiagnosticSmokeRun
{
    /// <summary>
    /// An off-screen MainWindow that leaves the user's workspace state alone. Shutdown is made
    /// explicit for the run, so closing it does not end the application before the caller reads
    /// the exit code.
    /// </summary>
    internal static (MainWindow Window, MainViewModel ViewModel) OpenMainWindow(double width = 1280, double height = 800)
    {
        if (Application.Current is { } application) application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var window = new MainWindow(suppressUserWorkspaceState: true)
        {
            Width = width,
            Height = height,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -10000,
            Top = -10000,
            ShowInTaskbar = false
        };
        window.Show();
        FlushRender();
        window.UpdateLayout();
        if (window.DataContext is not MainViewModel viewModel)
        {
            window.Close();
            throw new InvalidOperationException("The shell did not expose its MainViewModel.");
        }
        return (window, viewModel);
    }

    /// <summary>Closes the window without an unsaved-board prompt.</summary>
    internal static void Close(Window? window)
    {
        if (window is null) return;
        using (BoardCloseGuard.SuppressConfirmedPrompts())
        {
            try { window.Close(); } catch { }
        }
    }

    /// <summary>
    /// Renders the view model's board in a BoardCanvas of its own, framed on all items, for the
    /// harnesses that run before the shell exists.
    /// </summary>
    internal static byte[] CaptureBoard(MainViewModel viewModel, string path, double width = 1280, double height = 720)
    {
        var canvas = new BoardCanvas { ViewModel = viewModel, Width = width, Height = height };
        canvas.Measure(new Size(width, height));
        canvas.Arrange(new Rect(0, 0, width, height));
        canvas.FrameAll();
        return Capture(canvas, path);
    }
}
