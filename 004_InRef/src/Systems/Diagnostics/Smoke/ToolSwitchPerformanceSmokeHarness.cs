/*
 * Runs a tool-switching smoke check when the command line contains
 * "--tool-switch-performance-smoke". It opens the main window off-screen and runs six tool
 * activations five times each, timing every switch at dispatch and again once the dispatcher is
 * idle. After each switch it checks that the options bar content was replaced exactly once, that
 * an options view is reused per context type, and that a refresh keeps the same context. Timings
 * are written to a JSON file; any exception is written to failure.txt and sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

internal static class ToolSwitchPerformanceSmokeHarness
{
    /// <summary>
    /// Returns false only when the flag is absent, so the caller carries on normally. Otherwise it
    /// returns true, with exitCode 0 on success or 1 on failure.
    /// </summary>
    internal static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        int index = Array.IndexOf(args ?? Array.Empty<string>(), "--tool-switch-performance-smoke");
        if (index < 0)
        {
            return false;
        }

        // The argument after the flag is the output folder unless it starts with "--". For
        // example, "--tool-switch-performance-smoke out" uses the full path of out, while
        // "--tool-switch-performance-smoke --x" falls back to the generated diagnostics path.
        string output = index + 1 < args!.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(args[index + 1]) : GeneratedArtifactPaths.Diagnostics("tool-switch-performance-smoke");
        Directory.CreateDirectory(output);
        using IDisposable preserve = UserPreferencesService.PreserveCurrentForDiagnostics();
        Application application = Application.Current;
        ShutdownMode originalShutdownMode = application.ShutdownMode;
        MainWindow? window = null;
        try
        {
            // Explicit shutdown keeps the application alive when the test window closes. The
            // original mode is restored in finally.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The -10000 offsets keep the window off-screen while it still lays out and builds its
            // visual tree.
            window = new MainWindow(true) { Width = 1400, Height = 900, Left = -10000, Top = -10000, ShowInTaskbar = false };
            window.Show();
            var viewModel = (MainViewModel)window.DataContext;
            viewModel.IsAutoHideUiEnabled = false;
            viewModel.ActivateSelectionTool();
            Drain(window);
            var host = (ToolOptionsContentHost)window.ToolOptionsBarHost.FindName("OptionsContent");
            // Maps each options context type to the first rendered root seen for it, so later
            // visits to the same tool can prove the view was reused.
            var roots = new Dictionary<Type, DependencyObject>();
            int changes = 0;
            viewModel.ToolOptionsBar.PropertyChanged += (_, event_) => { if (event_.PropertyName == "Content") changes++; };
            var actions = new (string Name, Action Activate)[]
            {
                ("pen", () => viewModel.IsPenFreehandSubToolActive = true), ("eraser", () => viewModel.EraserToolEnabled = true), ("text", () => viewModel.TextToolEnabled = true),
                ("arrow", () => viewModel.ArrowToolEnabled = true), ("eyedropper", () => viewModel.EyedropperToolEnabled = true), ("select", viewModel.ActivateSelectionTool)
            };
            var samples = new List<object>();
            for (int cycle = 0; cycle < 5; cycle++)
            {
                foreach (var item in actions)
                {
                    int before = changes;
                    var retainedPresenter = host.Content as ContentPresenter;
                    var sw = Stopwatch.StartNew();
                    item.Activate();
                    // dispatchMs covers only the synchronous activation. settledMs also includes
                    // the layout and queued dispatcher work that Drain runs.
                    double dispatchMs = sw.Elapsed.TotalMilliseconds;
                    Drain(window);
                    double settledMs = sw.Elapsed.TotalMilliseconds;
                    if (changes - before != 1) throw new InvalidOperationException($"{item.Name} replaced options content {changes - before} times.");
                    // When the host has moved to a different presenter, the old presenter must
                    // have released its Content.
                    if (retainedPresenter is not null && !ReferenceEquals(retainedPresenter, host.Content) && retainedPresenter.Content is not null) throw new InvalidOperationException("An inactive view retained its editing target.");
                    var context = viewModel.ToolOptionsBar.Content;
                    if (context is not null)
                    {
                        if (host.Content is not ContentPresenter presenter || VisualTreeHelper.GetChildrenCount(presenter) == 0) throw new InvalidOperationException($"{item.Name} has no rendered options view.");
                        DependencyObject root = VisualTreeHelper.GetChild(presenter, 0);
                        if (roots.TryGetValue(context.GetType(), out DependencyObject? previousRoot) && !ReferenceEquals(root, previousRoot)) throw new InvalidOperationException($"{item.Name} rebuilt its options view.");
                        roots[context.GetType()] = root;
                        // With no tool change, a refresh must keep the existing context instance.
                        viewModel.ToolOptionsBar.Refresh();
                        if (!ReferenceEquals(context, viewModel.ToolOptionsBar.Content)) throw new InvalidOperationException($"{item.Name} replaced an unchanged editing context.");
                    }
                    // replacements is always 1 at this point, because any other count threw above.
                    samples.Add(new { cycle, tool = item.Name, dispatchMs, settledMs, replacements = changes - before });
                }
            }
            File.WriteAllText(Path.Combine(output,"tool-switch-performance.json"), JsonSerializer.Serialize(new { started = true, samples }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(output, "failure.txt"), exception.ToString());
            exitCode = 1;
        }
        finally
        {
            window?.Close();
            application.ShutdownMode = originalShutdownMode;
        }
        return true;
    }

    /// <summary>
    /// Lays out, then blocks on an empty ApplicationIdle invoke so that higher-priority queued work
    /// runs first. It lays out again for anything that work invalidated.
    /// </summary>
    private static void Drain(MainWindow window)
    {
        window.UpdateLayout();
        window.Dispatcher.Invoke(static () => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }
}
