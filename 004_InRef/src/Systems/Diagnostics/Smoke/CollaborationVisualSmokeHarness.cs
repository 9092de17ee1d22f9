/*
 * When its command-line switch is present, TryRunFromArgs opens a MainWindow with fixed size and
 * position. It runs the presence zoom check and the remote motion checks first, then drives the
 * session window from the landing panel through the host and join panels. After that it seeds
 * participants in the active tab's collaboration session and checks follow mode. Every stage calls
 * FlushRender before looking up controls, checking visibility or capturing, so layout and
 * rendering have settled. Any failed check throws, and the single catch turns it into exit code 1.
 * In either case the finally block closes both windows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Services;
using InRef.Systems.Shell.Presentation;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Exercises the collaboration session controls and remote participant presence inside the real
/// editor shell, then writes PNG frames and a JSON report of the checks.
/// </summary>
public static class CollaborationVisualSmokeHarness
{
    /// <summary>
    /// The switch is matched case-insensitively at any position; the argument right after it is
    /// taken as the output directory unless it starts with "--".
    /// </summary>
    public const string CommandLineSwitch = "--collaboration-visual-smoke";
    /// <summary>
    /// Only the zoom regression uses this participant id, so its assertions on LastParticipantId
    /// and its cleanup touch no other participant.
    /// </summary>
    private const string ZoomParticipantId = "remote-zoom-regression";

    /// <summary>
    /// Returns false only when the switch is absent, so the caller can continue normal startup;
    /// otherwise returns true, with exitCode 0 for a pass and 1 for any thrown failure.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        var values = args ?? Array.Empty<string>();
        int index = Array.FindIndex(values, value =>
            string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;

        MainWindow? window = null;
        CollaborationSessionWindow? sessionWindow = null;
        try
        {
            // For example, arguments "--collaboration-visual-smoke out" give the full path of
            // "out", while "--collaboration-visual-smoke --other" or a trailing switch fall back
            // to the default diagnostics folder.
            string outputDirectory = index + 1 < values.Length && !values[index + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(values[index + 1])
                : GeneratedArtifactPaths.Diagnostics("collaboration-visual-smoke");
            Directory.CreateDirectory(outputDirectory);

            // Explicit shutdown mode keeps the application running when the smoke windows are
            // closed in the finally block.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The fixed size and manual position give every capture of this window the same
            // dimensions.
            window = new MainWindow(suppressUserWorkspaceState: true)
            {
                Width = 1180,
                Height = 760,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = 40,
                Top = 40,
                ShowInTaskbar = false
            };
            window.Show();
            FlushRender();

            if (window.DataContext is not MainViewModel viewModel)
                throw new InvalidOperationException("The editor did not expose its main view model.");

            // The zoom check clears all participants itself, so it must run before the
            // participants below are seeded.
            var zoomRegression = VerifyPresenceZoomRegression(window, viewModel);
            var remoteRegression = RemoteCollaborationRegressionChecks.VerifyMotion(window, viewModel);

            // The session window is owned by the main window and shown separately; its captures
            // cover only the session window.
            sessionWindow = new CollaborationSessionWindow(viewModel)
            {
                Owner = window,
                ShowInTaskbar = false
            };
            sessionWindow.Show();
            FlushRender();

            string landingPath = Path.Combine(outputDirectory, "collaboration-live-landing.png");
            Capture(sessionWindow, landingPath);

            // The path is landing, host options, back, join options, join form; each Click flushes
            // rendering, so RequireVisible sees the panel the click switched to.
            Click(sessionWindow, "HostChoiceButton");
            RequireVisible(sessionWindow, "HostOptionsPanel", "HostLocalButton", "HostCloudButton");
            string hostOptionsPath = Path.Combine(outputDirectory, "collaboration-live-host-options.png");
            Capture(sessionWindow, hostOptionsPath);

            Click(sessionWindow, "HostBackButton");
            Click(sessionWindow, "JoinChoiceButton");
            RequireVisible(sessionWindow, "JoinOptionsPanel", "JoinLocalButton", "JoinCloudButton");
            string joinOptionsPath = Path.Combine(outputDirectory, "collaboration-live-join-options.png");
            Capture(sessionWindow, joinOptionsPath);

            Click(sessionWindow, "JoinLocalButton");
            RequireVisible(sessionWindow, "JoinFormPanel", "InviteTextBox");
            string joinFormPath = Path.Combine(outputDirectory, "collaboration-live-join-form.png");
            Capture(sessionWindow, joinFormPath);

            // Nulling the reference after closing keeps the finally block from closing the session
            // window a second time.
            sessionWindow.Close();
            sessionWindow = null;
            var collaboration = viewModel.ActiveBoardTab.Collaboration;
            collaboration.IsConnected = true;
            collaboration.ConnectionStatusText = "Connected";
            // One local and two remote participants, each remote with a pointer and a camera, give
            // the presence bar and overlay content for the connected capture.
            collaboration.UpsertParticipant("local-smoke", "Robin", 0xff5ea4ffu, isLocal: true, isConnected: true);
            var alex = collaboration.UpsertParticipant("remote-alex", "Alex", 0xffff7a90u, isLocal: false, isConnected: true);
            var sam = collaboration.UpsertParticipant("remote-sam", "Sam", 0xff55cfa1u, isLocal: false, isConnected: true);
            alex.SetPointer(new CollaborationPoint(-120, -70));
            alex.SetCamera(new BoardCameraPresence(90, 45, 1.2));
            sam.SetPointer(new CollaborationPoint(180, 95));
            sam.SetCamera(new BoardCameraPresence(-80, 60, 0.85));
            FlushRender();

            var presenceBar = window.FindName("CollaborationPresenceBar") as CollaborationPresenceBar
                ?? throw new InvalidOperationException("The connected-client bar was not found.");
            if (presenceBar.Visibility != Visibility.Visible)
                throw new InvalidOperationException("The connected-client bar was not visible.");

            string path = Path.Combine(outputDirectory, "collaboration-connected.png");
            Capture(window, path);

            // FollowParticipant reports failure by returning false, which is turned into a thrown
            // failure here.
            if (!collaboration.FollowParticipant(alex))
                throw new InvalidOperationException("The remote participant could not be followed.");
            FlushRender();
            var followVeil = window.FindName("CollaborationFollowVeil") as FrameworkElement
                ?? throw new InvalidOperationException("The spectator veil was not found.");
            var boardViewport = window.FindName("BoardViewportBorder") as FrameworkElement
                ?? throw new InvalidOperationException("The board viewport was not found.");
            // Spectator mode must show the veil and set the board viewport cursor to none; either
            // condition missing fails the run.
            if (followVeil.Visibility != Visibility.Visible || boardViewport.Cursor != Cursors.None)
                throw new InvalidOperationException("Spectator mode did not grey the board and hide the local cursor.");
            string followingPath = Path.Combine(outputDirectory, "collaboration-spectator.png");
            Capture(window, followingPath);

            // Stopping with the local-pointer reason must both clear IsFollowing and collapse the
            // veil after rendering.
            collaboration.StopFollowing(CollaborationFollowChangeReason.LocalPointerMoved);
            FlushRender();
            if (collaboration.IsFollowing || followVeil.Visibility != Visibility.Collapsed)
                throw new InvalidOperationException("Local pointer movement did not leave spectator mode.");

            // Passed is written as true because this point is reached only when no earlier check
            // threw; the file names are relative to the report's folder.
            string report = JsonSerializer.Serialize(new
            {
                passed = true,
                connectedClients = collaboration.ConnectedParticipantCount,
                presenceZoomRegression = zoomRegression,
                remoteMotionRegression = remoteRegression,
                landingFrame = Path.GetFileName(landingPath),
                hostOptionsFrame = Path.GetFileName(hostOptionsPath),
                joinOptionsFrame = Path.GetFileName(joinOptionsPath),
                joinFormFrame = Path.GetFileName(joinFormPath),
                connectedFrame = Path.GetFileName(path),
                spectatorFrame = Path.GetFileName(followingPath)
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(outputDirectory, "collaboration-visual-report.json"), report);

            Console.WriteLine("COLLABORATION VISUAL SMOKE PASSED: " + outputDirectory);
            return true;
        }
        catch (Exception ex)
        {
            // The run still returns true after a failure, so the caller treats the switch as
            // handled and uses exitCode 1.
            Console.Error.WriteLine($"COLLABORATION VISUAL SMOKE FAILED: {ex}");
            exitCode = 1;
            return true;
        }
        finally
        {
            // Close errors are swallowed so cleanup cannot replace the run's result or its logged
            // exception.
            try { sessionWindow?.Close(); } catch { }
            try { window?.Close(); } catch { }
        }
    }

    private static void FlushRender()
    {
        // Each synchronous Invoke of an empty delegate returns only after the dispatcher reaches
        // that priority, so the Render call lets rendering work run and the ApplicationIdle call
        // waits for the queue to go idle.
        Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
    }

    private static void Click(Window window, string name)
    {
        var button = window.FindName(name) as Button
            ?? throw new InvalidOperationException($"The collaboration control '{name}' was not found.");
        // A disabled button is enabled first, and the Click routed event is raised directly, so no
        // mouse input or focus is needed.
        if (!button.IsEnabled) button.IsEnabled = true;
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        FlushRender();
    }

    private static void RequireVisible(Window window, params string[] names)
    {
        foreach (string name in names)
        {
            var element = window.FindName(name) as FrameworkElement
                ?? throw new InvalidOperationException($"The collaboration control '{name}' was not found.");
            // IsVisible is false if the element or any ancestor is hidden or not in a shown
            // window, which is stricter than its own Visibility setting.
            if (!element.IsVisible)
                throw new InvalidOperationException($"The collaboration control '{name}' was not visible.");
        }
    }

    private static void Capture(Window window, string outputPath)
    {
        // The size is rounded up and floored at one pixel; for example, an ActualWidth of 1180.4
        // gives 1181, and 0 gives 1.
        int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
        // At 96 DPI one bitmap pixel matches one device-independent unit, so the PNG matches the
        // window's layout size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        bitmap.Freeze();

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    /// <summary>
    /// Four phases, each bracketed by ResetDiagnostics and CaptureDiagnostics: viewport changes
    /// with no cursor, viewport changes with a fresh cursor, a stale pointer, and a removed
    /// participant.
    /// </summary>
    private static PresenceZoomRegressionResult VerifyPresenceZoomRegression(MainWindow window, MainViewModel viewModel)
    {
        var presenceOverlay = window.FindName("BoardPresenceOverlay") as BoardPresenceOverlayHost
            ?? throw new InvalidOperationException("The board presence overlay was not found.");
        var board = window.FindName("Board") as BoardCanvas
            ?? throw new InvalidOperationException("The board canvas was not found.");
        if (!presenceOverlay.IsLoaded || !board.IsLoaded ||
            !ReferenceEquals(presenceOverlay.Session, viewModel.ActiveBoardTab.Collaboration))
        {
            throw new InvalidOperationException("The full-shell presence overlay was not loaded and bound.");
        }

        var viewport = new Size(board.ActualWidth, board.ActualHeight);
        if (viewport.Width <= 0 || viewport.Height <= 0)
            throw new InvalidOperationException("The board viewport did not complete layout.");

        var collaboration = viewModel.ActiveBoardTab.Collaboration;
        // Clearing participants and resetting to scale 1 at the origin make the first phase start
        // with nothing the overlay could draw.
        collaboration.ClearParticipants(CollaborationFollowChangeReason.SessionDisconnected);
        board.SetPerformanceTestViewport(1, new Point(0, 0), viewport, false);
        FlushRender();

        try
        {
            presenceOverlay.ResetDiagnostics();
            // Six changes with scales 0.82 to 1.17 must each request invalidation, but with no
            // cursors there must be no visual invalidation, render pass or cursor draw.
            for (int i = 0; i < 6; i++)
            {
                board.SetPerformanceTestViewport(
                    0.82 + i * 0.07,
                    new Point(i * 8, i * -5),
                    viewport,
                    false);
            }
            FlushRender();
            var pointerFree = presenceOverlay.CaptureDiagnostics();
            if (pointerFree.InvalidationRequests < 6 ||
                pointerFree.VisualInvalidations != 0 ||
                pointerFree.RenderPasses != 0 ||
                pointerFree.CursorDraws != 0)
            {
                throw new InvalidOperationException(
                    $"Pointer-free zoom dirtied the presence overlay: {pointerFree}.");
            }

            var participant = collaboration.UpsertParticipant(
                ZoomParticipantId, "Zoom smoke", 0xff55cfa1u, isLocal: false, isConnected: true);
            // Stamping the pointer with the current time makes it count as fresh, so the overlay
            // must draw it at the board origin's projection.
            participant.SetPointer(new CollaborationPoint(0, 0), DateTime.UtcNow);
            FlushRender();
            AssertFreshCursorRendered(
                presenceOverlay.CaptureDiagnostics(), board, "initial cursor");

            presenceOverlay.ResetDiagnostics();
            // Five changes with scales 0.9 to 1.22 and offsets from (-70, 35) to (18, -17) are
            // made before a single flush.
            for (int i = 0; i < 5; i++)
            {
                board.SetPerformanceTestViewport(
                    0.9 + i * 0.08,
                    new Point(-70 + i * 22, 35 - i * 13),
                    viewport,
                    false);
            }
            // The expected screen point is projected from the final viewport, so the check proves
            // the one render used the last of the five changes.
            var expectedMovedCursor = board.ProjectCollaborationPoint(
                new CollaborationPoint(0, 0));
            FlushRender();
            var moving = presenceOverlay.CaptureDiagnostics();
            AssertFreshCursorRendered(moving, board, "moving cursor", expectedMovedCursor);
            // At least five invalidation requests but at most one render pass shows the changes
            // were coalesced into one presence render.
            if (moving.InvalidationRequests < 5 || moving.RenderPasses > 1)
            {
                throw new InvalidOperationException(
                    $"Viewport changes were not WPF-coalesced to one presence render: {moving}.");
            }

            presenceOverlay.ResetDiagnostics();
            // A timestamp one minute old must make the overlay clear the cursor in exactly one
            // render pass with no draw.
            participant.SetPointer(new CollaborationPoint(0, 0),
                                   DateTime.UtcNow - TimeSpan.FromMinutes(1));
            FlushRender();
            var staleCleared = presenceOverlay.CaptureDiagnostics();
            AssertCursorCleared(staleCleared, "stale cursor");

            // The pointer is made fresh again and rendered before the reset, so the next counters
            // reflect only the removal.
            participant.SetPointer(new CollaborationPoint(0, 0), DateTime.UtcNow);
            FlushRender();
            presenceOverlay.ResetDiagnostics();
            if (!collaboration.RemoveParticipant(ZoomParticipantId))
                throw new InvalidOperationException("The zoom-smoke participant could not be removed.");
            FlushRender();
            var removedCleared = presenceOverlay.CaptureDiagnostics();
            AssertCursorCleared(removedCleared, "removed cursor");

            // The counts returned here are written into the JSON report under
            // presenceZoomRegression.
            return new PresenceZoomRegressionResult(
                IdleViewportChanges: 6,
                IdleInvalidationRequests: pointerFree.InvalidationRequests,
                IdleVisualInvalidations: pointerFree.VisualInvalidations,
                IdleRenderPasses: pointerFree.RenderPasses,
                CoalescedViewportChanges: 5,
                MovingVisualInvalidations: moving.VisualInvalidations,
                MovingRenderPasses: moving.RenderPasses,
                StaleClearRenderPasses: staleCleared.RenderPasses,
                RemovedClearRenderPasses: removedCleared.RenderPasses);
        }
        finally
        {
            // Diagnostics are stopped and the participant removed even on failure; the removal
            // result is ignored because it may already be gone.
            presenceOverlay.StopDiagnostics();
            collaboration.RemoveParticipant(ZoomParticipantId);
        }
    }

    private static void AssertFreshCursorRendered(
        BoardPresenceOverlayDiagnostics diagnostics,
        BoardCanvas board,
        string stage,
        Point? expectedScreen = null)
    {
        // Passing needs at least one render pass and one cursor draw, possible content, the zoom
        // participant as the last drawn, and a recorded cursor position.
        if (diagnostics.RenderPasses < 1 ||
            diagnostics.CursorDraws < 1 ||
            !diagnostics.VisualMayContainContent ||
            diagnostics.LastParticipantId != ZoomParticipantId ||
            diagnostics.LastCursorScreen is not { } actual)
        {
            throw new InvalidOperationException($"The {stage} did not render: {diagnostics}.");
        }

        // Without an explicit expectation, the origin is projected at check time; a distance over
        // 0.01 units counts as failing to track the viewport.
        var expected = expectedScreen
                    ?? board.ProjectCollaborationPoint(new CollaborationPoint(0, 0));
        if ((actual - expected).Length > 0.01)
        {
            throw new InvalidOperationException(
                $"The {stage} did not track the viewport. Expected {expected}, observed {actual}.");
        }
    }

    private static void AssertCursorCleared(
        BoardPresenceOverlayDiagnostics diagnostics,
        string stage)
    {
        // The two RenderPasses bounds require exactly one render pass, which must draw no cursor
        // and leave no content or cursor position.
        if (diagnostics.VisualInvalidations < 1 ||
            diagnostics.RenderPasses < 1 ||
            diagnostics.RenderPasses > 1 ||
            diagnostics.CursorDraws != 0 ||
            diagnostics.VisualMayContainContent ||
            diagnostics.LastCursorScreen is not null)
        {
            throw new InvalidOperationException($"The {stage} was not cleared once: {diagnostics}.");
        }
    }

    /// <summary>
    /// Serialized as a nested object of the report; the two viewport-change counts are the loop
    /// sizes above, the rest are captured counters.
    /// </summary>
    private sealed record PresenceZoomRegressionResult(
        int IdleViewportChanges,
        int IdleInvalidationRequests,
        int IdleVisualInvalidations,
        int IdleRenderPasses,
        int CoalescedViewportChanges,
        int MovingVisualInvalidations,
        int MovingRenderPasses,
        int StaleClearRenderPasses,
        int RemovedClearRenderPasses);
}
