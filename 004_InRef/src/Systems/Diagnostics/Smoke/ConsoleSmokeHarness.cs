/*
 * Runs an end-to-end self-check of the diagnostic console and FPS overlay when the program is
 * started with the console-smoke switch. It reports pass or fail through an exit code, a JSON
 * report and PNG captures written to an output directory. TryRunFromArgs drives a fixed sequence:
 * command-service checks with no UI, full MainWindow startups, then a standalone ConsoleView
 * window that is flooded, filtered, paused, typed into and captured in light and dark themes.
 * Every check reports failure by throwing from Require, and the single catch turns that into exit
 * code 1. The steps share the global AppLog, the user preferences and the application shutdown
 * mode, so later steps depend on log contents left by earlier ones; retention and shutdown mode
 * are put back in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Services;
using InRef.Systems.Shell.Presentation;
using InRef.ViewModels;
using InRef.Workspace;

namespace InRef.Systems.Diagnostics.Smoke;

public static class ConsoleSmokeHarness {
    /// <summary>
    /// Matched case-insensitively anywhere in the argument list. An optional following argument
    /// that does not start with "--" names the output directory.
    /// </summary>
    public const string CommandLineSwitch = "--console-smoke";
    /// <summary>
    /// Source name used for every log entry the harness writes directly.
    /// </summary>
    private const string ProbeSource = "ConsoleSmoke";

    /// <summary>
    /// Returns false with exitCode 0 when the switch is absent, so normal startup can continue.
    /// Once the switch is found it always returns true, with exitCode 0 on success and 1 when any
    /// check threw.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode) {
        exitCode = 0;
        // A null args array is treated as empty, so FindIndex yields -1 and the method returns
        // before args is dereferenced below.
        int switchIndex = Array.FindIndex(args ?? Array.Empty<string>(), value =>
            string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0) return false;

        // For example, "--console-smoke out" resolves "out" against the current directory.
        // "--console-smoke --verbose", or the switch as the last argument, falls back to the
        // generated diagnostics folder for console-smoke.
        string outputDirectory = switchIndex + 1 < args!.Length && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(args[switchIndex + 1])
            : GeneratedArtifactPaths.Diagnostics("console-smoke");

        // Created up front because the profile folder, captures, failure text and report all live
        // under it. The finally block writes the report even when an early step fails.
        Directory.CreateDirectory(outputDirectory);
        var report = new Dictionary<string, object?>();
        Application? application = Application.Current;
        // Captured before any change so the finally block can restore the shutdown mode and log
        // retention that are overridden below.
        ShutdownMode? previousShutdownMode = application?.ShutdownMode;
        int previousRetention = AppLog.MaxEntries;
        Window? window = null;
        // Points preferences at a profile folder inside the output directory. The using
        // declaration disposes this scope only at the end of the method, after the finally block
        // has written the report.
        using var profileScope = UserPreferencesService.UseIsolatedProfileForDiagnostics(
            Path.Combine(outputDirectory, "profile"));
        try {
            // With explicit shutdown, closing the MainWindow instances created by the startup
            // checks cannot end the WPF application mid-run.
            if (application != null) application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Runs inside the profile scope and before any MainWindow is built, since
            // VerifySavedStartup reads and changes UserPreferencesService.Current.
            UserPreferencesService.Initialize();
            VerifyStartup(report, outputDirectory);
            VerifySavedStartup();
            VerifyCommandFailureBoundaries();
            VerifyRollingFrameSampling();
            LocalIdleRegressionChecks.Run();
            // These two report entries are fixed text. Reaching this line means
            // LocalIdleRegressionChecks.Run and VerifyRollingFrameSampling returned without
            // throwing.
            report["idleMediaHosts"] = "inactive video/model polling stopped; image-only camera movement does not start model settling";
            report["fpsRollingWindow"] = "alternating cadence, sustained slowdown, stall, duplicate and reset passed";
            // VerifyHiddenFlood and VerifyVisibleFlood both expect exactly 5,000 retained entries.
            // Retention is therefore set here, and the log is cleared before the standalone
            // console is built.
            AppLog.MaxEntries = 5000;
            AppLog.Clear();

            // A standalone ConsoleView hosted in its own window, separate from the one mounted
            // inside MainWindow during the startup check.
            var console = new ConsoleView {
                VerticalAlignment = VerticalAlignment.Top
            };
            // The window is not activated and is kept off the taskbar. It is placed 32 units from
            // the work area's top-left corner.
            window = new Window {
                Title = "InRef Console Smoke",
                Content = console,
                Width = 1320,
                Height = 560,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = SystemParameters.WorkArea.Left + 32,
                Top = SystemParameters.WorkArea.Top + 32
            };
            // Runs before Show while the console is still unmounted. The flood must neither start
            // its refresh timer nor create rows.
            VerifyHiddenFlood(console, report);
            // The window is shown, the dispatcher is pumped to idle, and then a forced refresh and
            // layout pass run. This materializes and measures the 5,000 flooded entries before
            // virtualization is inspected.
            window.Show();
            Pump(console.Dispatcher);
            console.RefreshNow(force: true);
            console.UpdateLayout();

            // These checks share the log and must run in this order. The visible flood starts from
            // the hidden flood's full log, filtering clears it and adds four fixtures, pause and
            // follow append to them, and command input filters for the needle-event fixture that
            // remains.
            VerifyVirtualization(console, report);
            VerifyVisibleFlood(console, report);
            VerifyFilteringAndDetails(console);
            VerifyPauseAndFollow(console);
            VerifyCommandInput(console, window);

            // Fixed labels recorded for the report. Each one names a check above that would have
            // thrown had it failed.
            report["behavior"] = new[] {
                "startup hidden",
                "saved-open layout suppressed at startup",
                "manual open",
                "details search",
                "exact severity",
                "pause and resume",
                "follow and retain scroll",
                "Enter executes",
                "Tab completes",
                "Up/Down restore history and draft",
                "command error recovery",
                "common command schema",
                "FPS overlay defaults off",
                "FPS on/off lifecycle and frame-time sampling"
            };

            // Seeds a short, readable log and resets search, level, pause and follow to their
            // defaults. This way the captures show a known state rather than leftover fixtures.
            SeedVisibleExamples(console);
            console.ConsoleSearch.Text = string.Empty;
            console.ConsoleLevel.SelectedIndex = 0;
            console.ConsolePause.IsChecked = false;
            console.ConsoleFollow.IsChecked = true;
            ApplyPackagedTheme("light");
            // Leaves "help" typed but not executed, so the captures show text in the command
            // input.
            console.ConsoleCommandInput.Text = "help";
            console.RefreshNow(force: true);
            Pump(console.Dispatcher);
            console.UpdateLayout();
            SavePng(console, Path.Combine(outputDirectory, "console-wide.png"));

            // Narrowed to 680 by 460 so the command input can be checked to still fit before the
            // narrow capture.
            window.Width = 680;
            window.Height = 460;
            Pump(console.Dispatcher);
            console.UpdateLayout();
            VerifyInputFits(console);
            SavePng(console, Path.Combine(outputDirectory, "console-narrow.png"));

            // The dark pair is captured narrow first, reusing the current size, and then widened
            // back to 1320 by 560.
            ApplyPackagedTheme("dark");
            Pump(console.Dispatcher);
            SavePng(console, Path.Combine(outputDirectory, "console-dark-narrow.png"));
            window.Width = 1320;
            window.Height = 560;
            Pump(console.Dispatcher);
            SavePng(console, Path.Combine(outputDirectory, "console-dark-wide.png"));
            report["screenshots"] = new[] { "console-wide.png", "console-narrow.png", "console-dark-wide.png", "console-dark-narrow.png" };
            report["screenshotThemes"] = new[] { "Light Default", "Dark Default" };

            // Hiding the hosting window must stop the console's refresh timer. The report is
            // marked passed only after this last check.
            window.Hide();
            Pump(console.Dispatcher);
            Require(!console.IsRefreshing, "Hiding the console must stop its refresh timer.");
            report["hiddenRefreshStopped"] = true;
            report["passed"] = true;
            Console.WriteLine($"CONSOLE SMOKE PASSED: {outputDirectory}");
        } catch (Exception error) {
            report["passed"] = false;
            report["failure"] = error.ToString();
            File.WriteAllText(Path.Combine(outputDirectory, "console-smoke-failure.txt"), error.ToString());
            Console.Error.WriteLine($"CONSOLE SMOKE FAILED: {error}");
            exitCode = 1;
        } finally {
            // Runs on success and failure alike. It closes the console window, restores log
            // retention and shutdown mode, and writes the indented JSON report with whatever keys
            // were set before any failure.
            window?.Close();
            AppLog.MaxEntries = previousRetention;
            if (application != null && previousShutdownMode.HasValue) {
                application.ShutdownMode = previousShutdownMode.Value;
            }
            File.WriteAllText(
                Path.Combine(outputDirectory, "console-smoke-report.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        }

        return true;
    }

    /// <summary>
    /// Feeds synthetic timestamps to a standalone DebugPerformanceOverlay and reads its text
    /// readout. It checks smoothing, stall visibility, replacement by newer samples, and reset
    /// after a long gap or a backwards clock.
    /// </summary>
    private static void VerifyRollingFrameSampling() {
        var overlay = new DebugPerformanceOverlay();
        // Skips the first three characters of the first readout line, which the startup check
        // shows begin with "FPS". Parsing uses the invariant culture so a comma-decimal locale
        // cannot break it.
        double ReadFps() {
            string[] lines = overlay.ReadoutText.Split('\n');
            return double.Parse(
                lines[0][3..].Trim(),
                System.Globalization.CultureInfo.InvariantCulture);
        }
        overlay.SetActive(true);
        TimeSpan time = TimeSpan.Zero;
        // The first timestamp, at zero, starts the sample window before any interval is measured.
        overlay.RecordFrame(time);
        for (int second = 0; second < 8; second++) {
            // Each pass simulates half a second, alternating between two cadences. It is either 25
            // frames at a 50 fps step (200,000 ticks) or 35 frames at a 70 fps step (about 142,857
            // ticks), so the rate over each whole second is 60.
            int frames = second % 2 == 0 ? 25 : 35;
            for (int frame = 0; frame < frames; frame++) {
                time += TimeSpan.FromTicks((long)Math.Round(TimeSpan.TicksPerSecond / (frames * 2.0)));
                overlay.RecordFrame(time);
                // A duplicate presentation timestamp must not count as a
                // presented frame.
                overlay.RecordFrame(time);
            }
            // Checked only from the fifth half-second onward, after two seconds of simulated time.
            // The readout must then stay within 1.5 of 60.
            if (second >= 4) {
                Require(
                    Math.Abs(ReadFps() - 60) < 1.5,
                    "The rolling FPS window must smooth alternating half-second cadence.");
            }
        }

        // A 200 ms stall must show in the rolling average until newer
        // samples replace it.
        time += TimeSpan.FromMilliseconds(200);
        // After the 200 ms gap, 31 frames follow at 1/60 s (166,666 ticks each, about 0.52 s in
        // total). With the stall still counted, the average must read below 58.
        overlay.RecordFrame(time);
        for (int frame = 0; frame < 31; frame++) {
            time += TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
            overlay.RecordFrame(time);
        }
        Require(ReadFps() < 58, "A real 200 ms stall must remain visible in the rolling average.");

        // 100 frames at 1/30 s span about 3.3 s. The readout must settle within 0.1 of 30, which
        // requires every earlier 60 fps and stall sample to have left the window.
        for (int frame = 0; frame < 100; frame++) {
            time += TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 30);
            overlay.RecordFrame(time);
        }
        Require(Math.Abs(ReadFps() - 30) < 0.1, "A sustained slowdown must replace the old samples within the rolling window.");

        // A two-second jump counts as a suspension. The readout must fall back to the "--.-"
        // placeholder instead of averaging across the gap.
        overlay.RecordFrame(time + TimeSpan.FromSeconds(2));
        Require(overlay.ReadoutText.Contains("--.-", StringComparison.Ordinal), "A suspension must clear stale frame statistics.");
        // Going back to zero from a later time must also clear the statistics.
        overlay.RecordFrame(TimeSpan.Zero);
        Require(overlay.ReadoutText.Contains("--.-", StringComparison.Ordinal), "A backwards clock must reset frame statistics.");

        // Turned off at the end so this standalone overlay stops sampling.
        overlay.SetActive(false);
    }

    /// <summary>
    /// Drives a real MainWindow, with no user workspace state and no initial board, through console
    /// startup rules, the FPS overlay lifecycle and its command, and the priority of the board
    /// security heading. The window is closed in finally even when a check throws.
    /// </summary>
    private static void VerifyStartup(Dictionary<string, object?> report, string outputDirectory) {
        var window = new MainWindow(suppressUserWorkspaceState: true, createInitialBoard: false) {
            ShowInTaskbar = false,
            ShowActivated = false,
            Width = 1200,
            Height = 760
        };
        try {
            window.Show();
            Pump(window.Dispatcher);
            // A missing view model throws immediately rather than letting later checks fail on
            // null.
            var viewModel = window.DataContext as MainViewModel
                ?? throw new InvalidOperationException("MainWindow has no MainViewModel.");
            // Single throws unless exactly one overlay exists in the visual tree, so a missing or
            // duplicated overlay also fails the run.
            var overlay = Descendants<DebugPerformanceOverlay>(window).Single();
            Require(
                !overlay.IsActive
                    && !overlay.IsSampling
                    && overlay.Visibility == Visibility.Collapsed,
                "The FPS overlay must start hidden and must not subscribe to compositor frames.");

            // Calls the private command dispatcher by reflection with an unknown ID and a null
            // argument. It must return the boolean false, not null or another value.
            MethodInfo routing = typeof(MainWindow)
                .GetMethod("ExecuteWorkspaceCommandSurfaceAction", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new InvalidOperationException("The application command dispatcher is unavailable.");
            object? unsupportedRouting = routing.Invoke(window, new object?[] { "__console_unsupported__", null });
            Require(unsupportedRouting is bool && !(bool)unsupportedRouting, "The application command dispatcher must report unsupported IDs as unsuccessful.");

            Require(!viewModel.IsConsoleOpen, "The editor must start with the console closed.");
            // An error logged at startup must not open the console. The pump lets any dispatcher
            // work triggered by the log entry run before the check.
            AppLog.Error(ProbeSource, "Startup diagnostic must not open the console.");
            Pump(window.Dispatcher);
            Require(!viewModel.IsConsoleOpen, "Startup errors must remain logged without opening the console.");

            // Builds a preset layout with the console forced open in both the shell flag and the
            // console panel entry. This confirms the startup policy closes the console without
            // touching the sidebar.
            WorkspaceLayoutSnapshot saved = WorkspaceLayoutService.CreatePresetLayout("Review");
            saved.Shell.ConsoleOpen = true;
            WorkspacePanelLayoutState consolePanel = saved.Panels.Single(panel => panel.Id == "Panel.Console");
            consolePanel.IsOpen = true;
            consolePanel.IsVisible = true;
            bool sidebarBeforeStartupPolicy = saved.Shell.SidebarOpen;
            // consolePanel was taken from saved before this call, so the check requires the policy
            // to change that same panel object, not only the returned snapshot's shell flag.
            WorkspaceLayoutSnapshot startupLayout = WorkspaceStartupLayoutPolicy.PrepareForStartup(saved);
            Require(!startupLayout.Shell.ConsoleOpen && !consolePanel.IsOpen && !consolePanel.IsVisible,
                "A saved-open console must close before startup layout restoration.");
            Require(startupLayout.Shell.SidebarOpen == sidebarBeforeStartupPolicy,
                "The console startup policy changed unrelated sidebar visibility.");
            Require(viewModel.RestoreWorkspaceLayout(startupLayout), "The prepared saved-open layout must restore successfully.");
            Pump(window.Dispatcher);
            Require(!viewModel.IsConsoleOpen, "Restoring the prepared startup layout reopened the console.");
            WorkspacePanelState? workspacePanel = viewModel.Workspace.FindPanelState("Panel.Console");
            Require(workspacePanel != null && !workspacePanel.IsOpen && !workspacePanel.IsVisible,
                "The workspace console panel must also start hidden.");

            // Opening the console through the normal toggle must still work and mount a real
            // ConsoleView, which the later FPS command checks use.
            viewModel.ToggleConsolePanel();
            Pump(window.Dispatcher);
            Require(viewModel.IsConsoleOpen && workspacePanel!.IsOpen, "The console must remain available through its normal toggle.");
            var mountedConsole = Descendants<ConsoleView>(window).FirstOrDefault()
                ?? throw new InvalidOperationException("Opening the panel did not mount the real ConsoleView.");
            Require(mountedConsole.IsVisible, "Opening the panel must show the real ConsoleView.");
            // The help text is read from the suggestions tooltip. It must be the common usage line
            // and the description, joined by a newline.
            mountedConsole.ExecuteCommand("help fps");
            Require(mountedConsole.ConsoleSuggestions.ToolTip?.ToString() ==
                    "fps [on|off]\nShow or hide the FPS and frame-time overlay.",
                    "The FPS command must use the common switch usage and help format.");

            // Typing "fp" and pressing Tab must complete to "fps", so the window-registered
            // command takes part in the same completion as built-in ones.
            mountedConsole.ConsoleCommandInput.Text = "fp";
            RaiseKey(mountedConsole.ConsoleCommandInput, window, Key.Tab);
            Require(mountedConsole.ConsoleCommandInput.Text == "fps",
                "The host-registered FPS command must participate in standard command completion.");
            mountedConsole.ConsoleCommandInput.Clear();
            // The last sequence is recorded before the command and passed to GetSnapshot, so the
            // checks look at what the command wrote. That is its echo on the Command source and
            // its reply on the Console source.
            long fpsCommandBaseline = AppLog.GetSnapshot(0).LastSequence;
            mountedConsole.ExecuteCommand("fps on");
            IReadOnlyList<AppLog.Entry> fpsCommandEntries = AppLog.GetSnapshot(fpsCommandBaseline).Entries;
            Require(
                fpsCommandEntries.Any(entry => entry.Source == "Command"
                        && entry.Severity == AppLog.Level.Info
                        && entry.Message == "> fps on")
                    && fpsCommandEntries.Any(entry => entry.Source == "Console"
                        && entry.Severity == AppLog.Level.Info
                        && entry.Message == "FPS / frame-time overlay enabled."),
                "FPS command echo and success output must use the standard console channels.");
            Require(overlay.IsActive && overlay.IsSampling && overlay.Visibility == Visibility.Visible,
                "fps on must reveal the overlay and begin compositor-frame sampling.");
            // Hiding the window must stop compositor sampling but keep IsActive. Showing it again
            // must resume sampling.
            window.Hide();
            Pump(window.Dispatcher);
            Require(overlay.IsActive && !overlay.IsSampling,
                "A hidden window must stop diagnostic compositor polling without disabling the user's FPS preference.");
            window.Show();
            Pump(window.Dispatcher);
            Require(overlay.IsSampling, "Showing the window must resume FPS sampling.");

            // Records one frame, then raises Unloaded by hand. The overlay must stop sampling and
            // clear to the "--.-" placeholder while staying active, and Loaded must restart
            // sampling.
            overlay.RecordFrame(TimeSpan.FromMilliseconds(10));
            overlay.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
            Require(overlay.IsActive && !overlay.IsSampling && overlay.ReadoutText.Contains("--.-", StringComparison.Ordinal),
                "An active overlay must stop and reset sampling while unloaded.");
            overlay.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
            Require(overlay.IsSampling, "An active reloaded overlay must resume with a fresh sample window.");

            // Records 41 timestamps 1000/60 ms apart (about 16.667 ms), with frame 15 recorded
            // twice. The readout must show 60.0 FPS and 16.7 MS, so the duplicate must be ignored.
            for (int frame = 0; frame <= 40; frame++) {
                var time = TimeSpan.FromMilliseconds(frame * (1000.0 / 60.0));
                overlay.RecordFrame(time);
                // A duplicate timestamp must not inflate the sample window.
                if (frame == 15) {
                    overlay.RecordFrame(time);
                }
            }

            string[] readout = overlay.ReadoutText.Split('\n');
            Require(readout.Length == 2 && readout[0].StartsWith("FPS", StringComparison.Ordinal)
                    && readout[0].Contains("60.0", StringComparison.Ordinal)
                    && readout[1].StartsWith("MS", StringComparison.Ordinal)
                    && readout[1].Contains("16.7", StringComparison.Ordinal),
                $"The FPS overlay did not report deterministic 60 FPS / 16.7 ms samples: '{overlay.ReadoutText}'.");
            Pump(window.Dispatcher);
            SavePng(window, Path.Combine(outputDirectory, "fps-overlay.png"));

            // The security heading must sit above the overlay in z-order. While the heading is
            // shown, the overlay must be hidden and not sampling.
            var securityHeading = window.FindName("BoardSecurityHeadingOverlay") as Border
                ?? throw new InvalidOperationException("The board security heading overlay is unavailable.");
            Require(Panel.GetZIndex(overlay) < Panel.GetZIndex(securityHeading),
                "Board security warnings must render above the debug statistics overlay.");
            viewModel.Board.Security.HeadingText = "SECURITY HEADING HAS PRIORITY";
            viewModel.Board.Security.HeadingEnabled = true;
            Pump(window.Dispatcher);
            window.UpdateLayout();
            var toolRail = window.FindName("ToolRailHost") as FrameworkElement
                ?? throw new InvalidOperationException("The tool rail is unavailable.");
            // Both rectangles are mapped into window coordinates so the heading and the tool rail
            // can be compared for overlap.
            Point overlayPosition = securityHeading.TranslatePoint(new Point(), window);
            Point rainPosition = toolRail.TranslatePoint(new Point(), window);
            var overlayBounds = new Rect(overlayPosition, securityHeading.RenderSize);
            var rainBounds = new Rect(rainPosition, toolRail.RenderSize);
            Require(securityHeading.IsVisible
                    && !overlay.IsVisible
                    && !overlay.IsSampling,
                "Security overlays must temporarily suppress debug presentation and sampling.");
            Require(!overlayBounds.IntersectsWith(rainBounds),
                "The security heading must not intersect the higher-priority tool rail.");
            SavePng(window, Path.Combine(outputDirectory, "fps-overlay-security-priority.png"));
            // Turning the heading off must bring the still-active overlay back and resume
            // sampling.
            viewModel.Board.Security.HeadingEnabled = false;
            Pump(window.Dispatcher);
            Require(overlay.IsVisible && overlay.IsSampling,
                "The active FPS overlay must resume after a security overlay closes.");

            // Upper-case "FPS OFF" must still turn the overlay off, so command names and switch
            // values are matched without regard to case.
            mountedConsole.ExecuteCommand("FPS OFF");
            Require(!overlay.IsActive && !overlay.IsSampling && overlay.Visibility == Visibility.Collapsed,
                "fps off must hide the overlay and remove its compositor-frame subscription.");
            // An invalid switch value must leave the overlay off, show the usage text in the
            // suggestions line, and log that same text as a Console warning.
            long fpsInvalidBaseline = AppLog.GetSnapshot(0).LastSequence;
            mountedConsole.ExecuteCommand("fps invalid");
            IReadOnlyList<AppLog.Entry> fpsInvalidEntries = AppLog.GetSnapshot(fpsInvalidBaseline).Entries;
            Require(!overlay.IsActive && mountedConsole.ConsoleSuggestions.Text == "Usage: fps [on|off]",
                "An invalid FPS switch must use the common usage error without changing state.");
            Require(fpsInvalidEntries.Any(entry => entry.Source == "Console"
                    && entry.Severity == AppLog.Level.Warn
                    && entry.Message == "Usage: fps [on|off]"),
                "FPS command errors must use the standard warning output channel.");
            // A bare "fps" must turn the overlay on, and it is switched off again right after. The
            // report's active field is fixed text, and hiddenStopsSampling is read after that
            // final off.
            mountedConsole.ExecuteCommand("fps");
            Require(overlay.IsActive, "A switch command with no value must consistently mean on.");
            mountedConsole.ExecuteCommand("fps off");
            report["fpsOverlay"] = new {
                active = true,
                usage = "fps [on|off]",
                samples = string.Join(" / ", readout),
                hiddenStopsSampling = !overlay.IsSampling,
                screenshots = new[] { "fps-overlay.png", "fps-overlay-security-priority.png" }
            };

            // Toggling the console closed must stop the mounted view's refresh timer.
            viewModel.ToggleConsolePanel();
            Pump(window.Dispatcher);
            Require(!mountedConsole.IsRefreshing, "Closing the editor console must stop its timer.");
            report["startup"] = "Closed on new startup and saved-open Review layout; diagnostic errors stay closed; manual toggle works.";
        } finally {
            window.Close();
        }
    }

    /// <summary>
    /// Four parallel workers log 12,500 entries each, 50,000 in total, while the console is
    /// unmounted. The log must then hold exactly 5,000 entries within its character budget, with
    /// strictly rising sequence numbers and no rows shown.
    /// </summary>
    private static void VerifyHiddenFlood(ConsoleView console, Dictionary<string, object?> report) {
        Require(!console.IsRefreshing, "An unmounted console must not run a refresh timer.");
        AppLog.Snapshot before = AppLog.GetSnapshot(0);
        var stopwatch = Stopwatch.StartNew();
        Task.Run(() => Parallel.For(0, 4, worker => {
            for (int i = 0; i < 12_500; i++) {
                AppLog.Info(ProbeSource, $"Background worker {worker}: event {i:D5}");
            }
        })).GetAwaiter().GetResult();
        stopwatch.Stop();

        AppLog.Snapshot after = AppLog.GetSnapshot(0);
        Require(after.Count == after.Capacity && after.Count == 5_000,
            $"The background log flood must retain exactly its configured capacity; got {after.Count}/{after.Capacity}.");
        // Eviction accounting: entries present before, plus entries written since, minus entries
        // kept must equal the growth in evictions. With 0 before, 50,000 written and 5,000 kept,
        // 45,000 must have been evicted.
        Require(after.EvictedCount - before.EvictedCount == before.Count + after.LastSequence - before.LastSequence - after.Count,
            "The bounded log must account for every evicted flood entry.");
        Require(after.RetainedCharacterCount <= after.CharacterCapacity, "The retained log exceeded its character budget.");
        // Pairs each retained entry with the next one; any equal or falling sequence fails the
        // check.
        Require(after.Entries.Zip(after.Entries.Skip(1), (left, right) => left.Sequence < right.Sequence).All(value => value),
            "Concurrent writers produced duplicate or non-monotonic sequence numbers.");
        Require(console.DisplayedEntries.Count == 0, "A hidden console must not materialize log rows during a background flood.");
        // A 15-second ceiling for the producers. Exceeding it suggests logging calls block on each
        // other or on the UI thread.
        Require(stopwatch.Elapsed < TimeSpan.FromSeconds(15),
            $"Logging 50,000 short entries took {stopwatch.Elapsed.TotalSeconds:0.###}s; investigate producer blocking.");
        // sequenceSkipsOnly is the growth in sequence numbers beyond the 50,000 attempted writes.
        // Zero means no numbers were skipped.
        report["hiddenFlood"] = new {
            attempted = 50_000,
            workers = 4,
            producerMilliseconds = stopwatch.Elapsed.TotalMilliseconds,
            retained = after.Count,
            evicted = after.EvictedCount,
            retainedCharacters = after.RetainedCharacterCount,
            characterCapacity = after.CharacterCapacity,
            materializedWhileHidden = console.DisplayedEntries.Count,
            sequenceSkipsOnly = after.LastSequence - before.LastSequence - 50_000
        };
    }

    /// <summary>
    /// Saves the preset layout with the console open and enables restoring it, then opens a
    /// MainWindow that reads user workspace state. The real startup path must still begin with the
    /// console closed.
    /// </summary>
    private static void VerifySavedStartup() {
        WorkspaceLayoutSnapshot saved = WorkspaceLayoutService.CreatePresetLayout("Review");
        // Fails the probe itself if the preset does not save the console as open, since the check
        // would then prove nothing.
        Require(saved.Shell.ConsoleOpen, "The saved-layout probe requires an open console fixture.");
        // Window placement is set inside the work area so the restored layout puts the window on
        // screen.
        saved.Window = new WorkspaceWindowPlacement {
            Left = SystemParameters.WorkArea.Left + 32,
            Top = SystemParameters.WorkArea.Top + 32,
            Width = 1200,
            Height = 760
        };
        WorkspaceLayoutService.SaveLayout(saved);
        UserPreferencesService.Current.ActiveWorkspaceLayoutId = "Review";
        UserPreferencesService.Current.RestorePreviousWorkspaceLayout = true;
        UserPreferencesService.Current.WorkspaceStartupRecoveryEnabled = false;

        var window = new MainWindow(
            suppressUserWorkspaceState: false,
            createInitialBoard: false) {
            ShowInTaskbar = false,
            ShowActivated = false,
            Width = 1200,
            Height = 760
        };
        try {
            window.Show();
            Pump(window.Dispatcher);
            var viewModel = (MainViewModel)window.DataContext;
            Require(!viewModel.IsConsoleOpen,
                "The actual startup restoration path reopened a console saved as open on disk.");
            WorkspacePanelState? workspacePanel = viewModel.Workspace.FindPanelState("Panel.Console");
            Require(workspacePanel != null && !workspacePanel.IsOpen && !workspacePanel.IsVisible,
                "Actual saved-layout startup left the console workspace panel visible.");
        } finally {
            window.Close();
        }
    }

    /// <summary>
    /// Exercises ConsoleCommandService without any UI. The context's ExecuteAppCommand only records
    /// that it ran and SetLevel captures the chosen level, so each failure path can be checked
    /// without side effects.
    /// </summary>
    private static void VerifyCommandFailureBoundaries() {
        bool dispatched = false;
        string? selectedLevel = null;
        var commands = new ConsoleCommandService(new ConsoleCommandContext {
            GetAppCommands = () => new[] {
                new ConsoleAppCommand("probe.disabled", "Disabled action", "Unavailable fixture", false)
            },
            ExecuteAppCommand = _ => {
                dispatched = true;
                return true;
            },
            SetLevel = level => selectedLevel = level
        });
        // Running the app command marked unavailable must fail before the dispatcher delegate
        // runs.
        ConsoleCommandResult result = commands.Execute("run probe.disabled");
        Require(!result.Success && !dispatched, "An unavailable application command must fail without invoking its handler.");
        // A handler that throws must produce a failed result whose message carries the exception
        // text, rather than an exception escaping Execute.
        commands.Register(ConsoleCommandDefinition.NoArguments("probe_throw", "Failure fixture.", () => throw new InvalidOperationException("Expected command failure")));
        ConsoleCommandResult failure = commands.Execute("probe_throw");
        Require(!failure.Success && failure.Message.Contains("Expected command failure", StringComparison.Ordinal),
            "An extension command exception must become a readable command error.");

        bool? switchState = null;
        // OptionalSwitch derives usage, completion and parsing from one schema. No value means on,
        // "on" and "off" dispatch true and false, and anything else returns the usage error
        // without dispatching.
        ConsoleCommandDefinition switchCommand = ConsoleCommandDefinition.OptionalSwitch(
            "probe_switch",
            "Switch fixture.",
            enabled => {
                switchState = enabled;
                return ConsoleCommandResult.Ok(enabled ? "Probe enabled." : "Probe disabled.");
            });
        Require(switchCommand.Usage == "probe_switch [on|off]", "Switch usage must be derived from the common command schema.");
        commands.Register(switchCommand);
        // Completing "probe_switch o" must return both values sorted, off before on.
        Require(commands.Complete("probe_switch o").SequenceEqual(
                new[] { "probe_switch off", "probe_switch on" }),
            "Every switch command must expose the same sorted on/off completion.");
        result = commands.Execute("probe_switch");
        Require(result.Success && switchState == true, "An omitted switch value must consistently mean on.");
        result = commands.Execute("probe_switch off");
        Require(result.Success && switchState == false, "An explicit off switch must dispatch false.");
        result = commands.Execute("probe_switch maybe");
        Require(!result.Success && result.Message == "Usage: probe_switch [on|off]" && switchState == false,
            "Invalid switches must return the common usage error without dispatching.");
        result = commands.Execute("help probe_switch");
        Require(result.Message == "probe_switch [on|off]\nSwitch fixture.",
            "Command help must use the common usage and description layout.");

        // "warning" must reach SetLevel as "warn", and the help for level must still list only the
        // canonical levels.
        result = commands.Execute("level warning");
        Require(result.Success && selectedLevel == "warn", "The legacy warning severity alias must normalize to the canonical warn value.");
        result = commands.Execute("help level");
        Require(result.Message.StartsWith("level [all|trace|info|warn|error]\n", StringComparison.Ordinal),
            "Compatibility aliases must not change canonical command usage.");
        // GetConstructors returns only public constructors, so this requires definitions to be
        // built through the static factories.
        Require(typeof(ConsoleCommandDefinition).GetConstructors().Length == 0,
            "Console command definitions must be constructible only through the common schema factories.");
        // Each factory must throw ArgumentException for three bad inputs: an upper-case name, an
        // argument name containing a newline, and a description without a closing period.
        RequireFactoryRejected(() =>
            ConsoleCommandDefinition.NoArguments("Probe", "Invalid fixture.", () => ConsoleCommandResult.Ok("")),
            "Canonical command names must be lowercase.");
        RequireFactoryRejected(() =>
            ConsoleCommandDefinition.OptionalSingle("probe_argument", "bad\nvalue", "Invalid fixture.", _ => ConsoleCommandResult.Ok("")),
            "Command argument names must use the common token format.");
        RequireFactoryRejected(() =>
            ConsoleCommandDefinition.NoArguments("probe_description", "Invalid fixture", () => ConsoleCommandResult.Ok("")),
            "Command descriptions must use sentence punctuation.");
        // "clear" is expected to be registered already, so registering it again must throw
        // ArgumentException.
        RequireRegistrationRejected(
            commands,
            ConsoleCommandDefinition.NoArguments("clear", "Duplicate fixture.", () => ConsoleCommandResult.Ok("")),
            "Duplicate command names must be rejected.");
        // An unclosed quote and a 4,097-character input must each fail before reaching a handler.
        // Plain help must still succeed afterwards.
        result = commands.Execute("filter \"unclosed");
        Require(!result.Success, "An unclosed quoted argument must be rejected before dispatch.");
        result = commands.Execute(new string('x', 4097));
        Require(!result.Success, "Oversized command input must be rejected before dispatch.");
        result = commands.Execute("help");
        Require(result.Success, "Command handling must recover after malformed input and handler failures.");
        // Help roster lines are those containing the " — " separator. They must be sorted
        // case-insensitively, contain no duplicates, and each end with a period.
        string[] helpLines = result.Message.Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.Contains(" — ", StringComparison.Ordinal))
            .ToArray();
        Require(helpLines.SequenceEqual(helpLines.OrderBy(line => line, StringComparer.OrdinalIgnoreCase))
                && helpLines.Distinct(StringComparer.OrdinalIgnoreCase).Count() == helpLines.Length
                && helpLines.All(line => line.EndsWith(".", StringComparison.Ordinal)),
            "The help roster must remain unique, alphabetized and use sentence-form command descriptions.");
    }

    /// <summary>
    /// Checks that the entry list virtualizes with recycled containers and item scrolling. It then
    /// counts realized ListBoxItem containers, which with 5,000 rows must be between 1 and 199 and
    /// below a fifth of the rows.
    /// </summary>
    private static void VerifyVirtualization(ConsoleView console, Dictionary<string, object?> report) {
        ConsoleEntryListBox listBox = console.ConsoleEntries;
        Require(VirtualizingPanel.GetIsVirtualizing(listBox), "Console rows must use WPF virtualization.");
        Require(VirtualizingPanel.GetVirtualizationMode(listBox) == VirtualizationMode.Recycling, "Console rows must recycle their visual containers.");
        Require(ScrollViewer.GetCanContentScroll(listBox), "Console scrolling must preserve item virtualization.");
        int realized = Descendants<ListBoxItem>(listBox).Count();
        Require(realized > 0 && realized < 200 && realized < console.DisplayedEntries.Count / 5,
            $"The 5,000-row log realized {realized} containers; only viewport rows should be realized.");
        report["virtualization"] = new {
            rows = console.DisplayedEntries.Count,
            realizedContainers = realized,
            recycling = true
        };
    }

    /// <summary>
    /// Twelve batches of 1,000 entries are logged off the UI thread, each followed by a timed
    /// refresh, pump and layout pass. The view must stay at 5,000 rows and reach the last sequence
    /// written.
    /// </summary>
    private static void VerifyVisibleFlood(ConsoleView console, Dictionary<string, object?> report) {
        var refreshMilliseconds = new List<double>();
        long lastSequence = 0;
        for (int batch = 0; batch < 12; batch++) {
            // Each task is waited on before the loop advances, so the lambda always sees the
            // current batch number.
            Task.Run(() => {
                for (int i = 0; i < 1_000; i++) {
                    AppLog.Info(ProbeSource, $"Visible flood batch {batch}: event {i:D4}");
                }
            }).GetAwaiter().GetResult();
            lastSequence = AppLog.GetSnapshot(0).LastSequence;

            var stopwatch = Stopwatch.StartNew();
            console.RefreshNow(force: false);
            Pump(console.Dispatcher);
            console.UpdateLayout();
            stopwatch.Stop();
            refreshMilliseconds.Add(stopwatch.Elapsed.TotalMilliseconds);
        }

        Require(console.DisplayedEntries.Count == 5_000, "Visible log batches must not grow the displayed collection beyond the capture capacity.");
        Require(console.DisplayedEntries[^1].Sequence >= lastSequence, "The visible console must catch up to the final background message.");
        // The median is the element at index Count/2 of the sorted timings. That is index 6 of 12,
        // the upper of the two middle values.
        report["visibleFlood"] = new {
            attempted = 12_000,
            refreshes = refreshMilliseconds.Count,
            displayedAfter = console.DisplayedEntries.Count,
            medianMilliseconds = refreshMilliseconds.OrderBy(value => value).ElementAt(refreshMilliseconds.Count / 2),
            maximumMilliseconds = refreshMilliseconds.Max(),
            realizedContainers = Descendants<ListBoxItem>(console.ConsoleEntries).Count()
        };

        // With content scrolling on, VerticalOffset counts items, so casting it to int indexes the
        // first visible row in DisplayedEntries.
        var scrollViewer = Descendants<ScrollViewer>(console.ConsoleEntries).First();
        console.ConsoleFollow.IsChecked = false;
        scrollViewer.ScrollToVerticalOffset(1_000);
        Pump(console.Dispatcher);
        long firstVisibleBeforeExpiry = console.DisplayedEntries[(int)scrollViewer.VerticalOffset].Sequence;
        // At capacity, 50 new entries expire the 50 oldest rows. With Follow off, the same message
        // must still be first in view, so the offset must shift along with the removed rows.
        for (int i = 0; i < 50; i++) {
            AppLog.Info(ProbeSource, $"Retention scroll fixture {i:D3}");
        }
        console.RefreshNow(force: false);
        Pump(console.Dispatcher);
        console.UpdateLayout();
        Require(console.DisplayedEntries[(int)scrollViewer.VerticalOffset].Sequence == firstVisibleBeforeExpiry,
            "Expiring old rows at capacity must preserve the first visible message while Follow is off.");
        // With Follow on, the same kind of expiry must leave the view at the end, within one unit.
        console.ConsoleFollow.IsChecked = true;
        Pump(console.Dispatcher);
        for (int i = 0; i < 50; i++) {
            AppLog.Info(ProbeSource, $"Retention follow fixture {i:D3}");
        }
        console.RefreshNow(force: false);
        Pump(console.Dispatcher);
        console.UpdateLayout();
        Require(console.ConsoleFollow.IsChecked == true
                && scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset <= 1,
            "Following a full log must stay enabled and show the latest messages after old rows expire.");
    }

    /// <summary>
    /// Clears the log and writes one fixture per severity. The exception carries a term found in no
    /// message, so a single match proves search covers exception details.
    /// </summary>
    private static void VerifyFilteringAndDetails(ConsoleView console) {
        AppLog.Clear();
        AppLog.Trace(ProbeSource, "Trace fixture");
        AppLog.Info(ProbeSource, "needle-event Imported 12 reference images");
        AppLog.Warn(ProbeSource, "Warn fixture");
        AppLog.Error(ProbeSource, "Error fixture", new InvalidOperationException("needle-exception: reference file unavailable"));

        console.ConsoleSearch.Text = "needle-exception";
        console.RefreshNow(force: true);
        Require(console.DisplayedEntries.Count == 1 && console.DisplayedEntries[0].Severity == AppLog.Level.Error,
            "Console search must find exception details as well as row messages.");
        console.ConsoleEntries.SelectedIndex = 0;
        Require(console.ConsoleDetails.Text.Contains("needle-exception", StringComparison.Ordinal),
            "Selecting an error must expose its complete exception details.");

        console.ConsoleSearch.Text = string.Empty;
        // Level index 3 must show warnings only, and index 0 must show all four fixtures,
        // including trace.
        console.ConsoleLevel.SelectedIndex = 3;
        console.RefreshNow(force: true);
        Require(console.DisplayedEntries.Count == 1 && console.DisplayedEntries[0].Severity == AppLog.Level.Warn,
            "The Warn severity filter must show only warning entries.");
        console.ConsoleLevel.SelectedIndex = 0;
        console.RefreshNow(force: true);
        Require(console.DisplayedEntries.Count == 4, "Clearing filters must restore all fixture entries.");
        // The plain-text snapshot must also include the exception text.
        Require(AppLog.GetSnapshotText(2000).Contains("needle-exception", StringComparison.Ordinal),
            "A diagnostic text snapshot must retain exception details.");
    }

    /// <summary>
    /// Pausing must freeze the displayed sequences and stop the timer while logging continues, and
    /// resuming must show the held entry. The 240 entries logged afterwards make the list
    /// scrollable for the Follow checks.
    /// </summary>
    private static void VerifyPauseAndFollow(ConsoleView console) {
        console.ConsolePause.IsChecked = true;
        long[] pausedSequences = console.DisplayedEntries.Select(entry => entry.Sequence).ToArray();
        AppLog.Info(ProbeSource, "Arrived while paused");
        console.RefreshNow(force: false);
        Require(console.DisplayedEntries.Select(entry => entry.Sequence).SequenceEqual(pausedSequences),
            "Paused output must remain stable while new messages are still captured.");
        Require(!console.IsRefreshing, "Pausing must stop the console timer.");
        console.ConsolePause.IsChecked = false;
        console.RefreshNow(force: false);
        Require(console.DisplayedEntries.Any(entry => entry.Message == "Arrived while paused"),
            "Resuming must display messages captured during pause.");

        for (int i = 0; i < 240; i++) {
            AppLog.Info(ProbeSource, $"Scroll stability fixture {i:D3}");
        }
        console.RefreshNow(force: true);
        Pump(console.Dispatcher);
        console.UpdateLayout();
        var scrollViewer = Descendants<ScrollViewer>(console.ConsoleEntries).FirstOrDefault()
            ?? throw new InvalidOperationException("Console entries have no scroll viewer.");
        // With Follow off and the view at the top, an appended entry must not move the offset by a
        // unit or more.
        console.ConsoleFollow.IsChecked = false;
        scrollViewer.ScrollToTop();
        Pump(console.Dispatcher);
        double topOffset = scrollViewer.VerticalOffset;
        AppLog.Info(ProbeSource, "Follow disabled fixture");
        console.RefreshNow(force: false);
        Pump(console.Dispatcher);
        Require(Math.Abs(scrollViewer.VerticalOffset - topOffset) < 1,
            "Appending output while Follow is disabled must preserve the reading position.");

        console.ConsoleFollow.IsChecked = true;
        AppLog.Info(ProbeSource, "Follow enabled fixture");
        console.RefreshNow(force: false);
        Pump(console.Dispatcher);
        Require(scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset <= 1,
            "Follow must bring the most recent output into view.");
    }

    /// <summary>
    /// Sends keys through RaiseKey to check Tab completion, Enter execution, history recall with
    /// draft restore, recovery after an unknown command, and quoted filter arguments.
    /// </summary>
    private static void VerifyCommandInput(ConsoleView console, Window window) {
        TextBox input = console.ConsoleCommandInput;
        input.Text = "he";
        input.CaretIndex = input.Text.Length;
        RaiseKey(input, window, Key.Tab);
        Require(input.Text.Trim() == "help", "Tab must complete a unique command prefix.");
        RaiseKey(input, window, Key.Enter);
        Require(input.Text.Length == 0, "Executing a command must clear the input for the next command.");

        input.Text = "stats";
        RaiseKey(input, window, Key.Enter);
        input.Text = "unfinished draft";
        // History runs newest first: Up gives "stats", then "help". Down walks forward again, and
        // stepping past the newest entry brings back the typed draft.
        RaiseKey(input, window, Key.Up);
        Require(input.Text == "stats", "Up must recall the most recently executed command.");
        RaiseKey(input, window, Key.Up);
        Require(input.Text == "help", "A second Up must recall the previous command.");
        RaiseKey(input, window, Key.Down);
        Require(input.Text == "stats", "Down must advance command history.");
        RaiseKey(input, window, Key.Down);
        Require(input.Text == "unfinished draft", "Leaving command history must restore the unfinished draft.");

        // Only entries after the recorded sequence are checked, so the warning or error must come
        // from the unknown command.
        long before = AppLog.GetSnapshot(0).LastSequence;
        input.Text = "no_such_console_command";
        RaiseKey(input, window, Key.Enter);
        Require(AppLog.GetSnapshot(before).Entries.Any(entry => entry.Severity is AppLog.Level.Warn or AppLog.Level.Error),
            "An unknown command must report a visible diagnostic instead of silently succeeding.");
        // "needle-event" comes from the fixture logged by VerifyFilteringAndDetails. It is still
        // retained because far fewer than 5,000 entries have been logged since.
        input.Text = "filter \"needle-event\"";
        RaiseKey(input, window, Key.Enter);
        console.RefreshNow(force: true);
        Require(console.ConsoleSearch.Text == "needle-event",
            "The filter command must apply its quoted argument after an earlier command failure.");
        Require(console.DisplayedEntries.Any(entry => entry.Message.Contains("needle-event", StringComparison.Ordinal)),
            "The recovered command must produce usable filtered output.");
        // Empty quotes must parse as an empty argument and clear the search box.
        input.Text = "filter \"\"";
        RaiseKey(input, window, Key.Enter);
        console.RefreshNow(force: true);
        Require(console.ConsoleSearch.Text.Length == 0, "An empty quoted filter must clear the search.");
    }

    /// <summary>
    /// Replaces the log with a small fixed set covering each severity and an exception, plus the
    /// output of stats and help, for the captures.
    /// </summary>
    private static void SeedVisibleExamples(ConsoleView console) {
        AppLog.Clear();
        AppLog.Info("App", "Console ready. Type help to see available commands.");
        AppLog.Info("Workspace", "Restored workspace: Reference board");
        AppLog.Info("Import", "Imported material-study.png · 3840 × 2160");
        AppLog.Trace("Renderer", "Viewport resources refreshed in 2.8 ms");
        AppLog.Warn("Assets", "One linked image is unavailable. The saved preview remains visible.");
        AppLog.Error("Import", "Could not load reference-file.png", new IOException("The reference file could not be found at its linked location.\nRelink the image to restore its source."));
        console.ExecuteCommand("stats");
        console.ExecuteCommand("help");
    }

    /// <summary>
    /// Maps the command input's bounds into console coordinates. The input must be at least 180
    /// units wide and lie inside the console horizontally and at the bottom, with one unit of
    /// tolerance.
    /// </summary>
    private static void VerifyInputFits(ConsoleView console) {
        TextBox input = console.ConsoleCommandInput;
        Rect bounds = input.TransformToAncestor(console).TransformBounds(new Rect(input.RenderSize));
        Require(input.ActualWidth >= 180
                && bounds.Left >= -1
                && bounds.Right <= console.ActualWidth + 1,
            "The narrow console must retain a usable command input within its bounds.");
        Require(bounds.Bottom <= console.ActualHeight + 1,
            "The narrow console command input was clipped below the panel.");
    }

    /// <summary>
    /// Raises PreviewKeyDown directly on the target instead of through real keyboard input, so the
    /// window need not have focus. The root must be shown, because the event arguments need its
    /// presentation source.
    /// </summary>
    private static void RaiseKey(UIElement target, Visual root, Key key) {
        var source = PresentationSource.FromVisual(root) ?? throw new InvalidOperationException("Console keyboard smoke has no presentation source.");
        target.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key) {
            RoutedEvent = Keyboard.PreviewKeyDownEvent
        });
    }

    /// <summary>
    /// Invoke blocks until a no-op queued at ApplicationIdle runs. That happens only after pending
    /// higher-priority work such as layout, rendering and bindings.
    /// </summary>
    private static void Pump(Dispatcher dispatcher) {
        dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
    }

    /// <summary>
    /// Lazily walks the visual tree depth-first, each parent before its children. It yields every
    /// match below root but never root itself.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed) yield return typed;
            foreach (T descendant in Descendants<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Renders the control at 96 DPI, checks three edge pixels for visible background, and writes a
    /// PNG. A control with zero size still gets a 1 by 1 bitmap.
    /// </summary>
    private static void SavePng(FrameworkElement control, string path) {
        control.UpdateLayout();
        int width = Math.Max(1, (int)Math.Ceiling(control.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(control.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(control);

        // The control background must intersect the exported capture. Transparent
        // pixels above/below the command input indicate an offset or clipped raster.
        byte[] edge = new byte[4];
        // The alpha threshold comes from a solid background: color alpha times brush opacity times
        // control opacity, floored, minus one for rounding, and at least 1. An opaque background
        // gives 254; any other background requires only alpha 1.
        int minimumAlpha = control is Control panel && panel.Background is SolidColorBrush background
            ? Math.Max(1, (int)Math.Floor(background.Color.A * background.Opacity * control.Opacity) - 1)
            : 1;
        // Samples the top-center, bottom-center and right-middle pixels in turn. Each reuses the
        // same 4-byte buffer, whose fourth byte is alpha in Pbgra32.
        bitmap.CopyPixels(new Int32Rect(width / 2, 0, 1, 1), edge, 4, 0);
        Require(edge[3] >= minimumAlpha,
            $"The console capture has an offset or missing top edge (alpha {edge[3]}, expected at least {minimumAlpha}).");
        bitmap.CopyPixels(new Int32Rect(width / 2, height - 1, 1, 1), edge, 4, 0);
        Require(edge[3] >= minimumAlpha,
            $"The console capture clips the bottom command bar (alpha {edge[3]}, expected at least {minimumAlpha}).");
        bitmap.CopyPixels(new Int32Rect(width - 1, height / 2, 1, 1), edge, 4, 0);
        Require(edge[3] >= minimumAlpha,
            $"The console capture includes overflow bounds instead of the visible panel width (alpha {edge[3]}, expected at least {minimumAlpha}).");

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Selects the catalog entry named after the appearance plus "-arc", such as "light-arc". The
    /// null-forgiving operator assumes that entry exists.
    /// </summary>
    private static void ApplyPackagedTheme(string appearance) {
        ThemeManager.ApplyTheme(AppThemeCatalog.TryGet($"{appearance}-arc")!);
    }

    /// <summary>
    /// Passes only when Register throws ArgumentException. Other exception types propagate to the
    /// run's catch, and no exception at all fails with the given message.
    /// </summary>
    private static void RequireRegistrationRejected(
        ConsoleCommandService commands,
        ConsoleCommandDefinition command,
        string message) {
        try {
            commands.Register(command);
        } catch (ArgumentException) {
            return;
        }

        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Same contract as RequireRegistrationRejected, but for a factory call: only ArgumentException
    /// counts as the expected rejection.
    /// </summary>
    private static void RequireFactoryRejected(
        Func<ConsoleCommandDefinition> create,
        string message) {
        try {
            create();
        } catch (ArgumentException) {
            return;
        }

        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The single failure path for every check. The thrown message becomes the failure text in the
    /// report and in the failure file.
    /// </summary>
    private static void Require(bool condition, string message) {
        if (!condition) throw new InvalidOperationException(message);
    }

}
