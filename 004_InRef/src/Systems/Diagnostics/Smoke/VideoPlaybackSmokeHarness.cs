/*
 * Runs an end-to-end video playback smoke check inside the real WPF shell when the process is
 * started with a specific switch, and writes either a JSON report or a failure text file to an
 * output directory. TryRunFromArgs drives everything on the UI thread: inline autoplay, looping
 * and higher-Z suppression, then a saved packed package checked by RunPackedVideoProbe and
 * reopened in a second window, direct overlay playback, bottom-bar transport, zoom probes and
 * teardown. WaitUntil and PumpDispatcher pump nested dispatcher frames instead of blocking, so
 * bindings, timers and media events keep running between checks. Every failed expectation throws,
 * and one catch turns it into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using InRef.ViewModels;
using BoardItemDto = InRef.Models.BoardDocument.BoardItemDto;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Renders the real first-party video-note path, including embedded inline
/// playback/overlay fallback and isolated packed-video package playback.
/// </summary>
public static class VideoPlaybackSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively against every argument. Its position decides where the video path
    /// and the optional output directory are read from.
    /// </summary>
    public const string CommandLineSwitch = "--video-playback-smoke";

    /// <summary>
    /// Returns false only when the switch is absent, so a normal launch can proceed. Otherwise it
    /// runs the whole smoke, leaves exitCode at 0 on success or sets it to 1 on any exception, and
    /// returns true either way. Example: args [--video-playback-smoke, clip.mp4] read clip.mp4 and
    /// use the default diagnostics folder; adding a third argument "out" writes the artifacts there
    /// instead.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is treated as empty, so FindIndex yields -1 and the method returns
        // false without touching the UI.
        string[] safeArgs = args ?? Array.Empty<string>();
        int switchIndex = Array.FindIndex(
            safeArgs,
            arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0) return false;

        // These are declared outside the try block. The finally block can then stop playback,
        // close whichever window is current, and restore the recent-file list even when a step
        // fails midway.
        MainWindow? window = null;
        MainViewModel? viewModel = null;
        BoardInlineVideoHost? inlineHost = null;
        string? outputDirectory = null;
        List<string>? recentFiles = null;
        try
        {
            // The argument after the switch must exist and must not look like another switch.
            // Otherwise the usage exception is caught below and the run ends with exit code 1.
            // Because outputDirectory is still null at that point, the failure file goes to the
            // default diagnostics folder.
            if (switchIndex + 1 >= safeArgs.Length || safeArgs[switchIndex + 1].StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("Usage: InRef.exe --video-playback-smoke <video-path> [output-directory]");
            }
            // The third argument counts as an output directory only when it is present and does
            // not start with a double dash. GetFullPath resolves a relative value against the
            // current directory.
            outputDirectory = switchIndex + 2 < safeArgs.Length
                && !safeArgs[switchIndex + 2].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(safeArgs[switchIndex + 2])
                : GeneratedArtifactPaths.Diagnostics("VideoPlaybackSmoke");
            Directory.CreateDirectory(outputDirectory);
            string failurePath
                = Path.Combine(outputDirectory, "video-playback-smoke-failure.txt");
            // A failure file left by an earlier run is removed, so a passing run does not leave an
            // old failure report beside the new one. Errors while deleting it are ignored.
            try { if (File.Exists(failurePath)) File.Delete(failurePath); } catch { }

            // Snapshot the recent files before the smoke runs and restore
            // them afterwards so the diagnostic boards do not stay in the
            // user's recent-file list.
            try
            {
                // ToList makes a separate list, so later changes to the preference object during
                // the smoke do not alter the snapshot. A null list becomes an empty one. Any
                // exception leaves recentFiles null, and the finally block then skips the restore.
                recentFiles = UserPreferencesService.Current.RecentFiles?.ToList()
                    ?? new List<string>();
            }
            catch { }

            // The input is made absolute before the existence check, so the not-found exception
            // and the report both carry the full path.
            string fullInput = Path.GetFullPath(safeArgs[switchIndex + 1]);
            if (!File.Exists(fullInput))
            {
                throw new FileNotFoundException("The video smoke fixture was not found.", fullInput);
            }
            // With explicit shutdown the application keeps running when the harness closes its
            // window, which lets a second MainWindow be opened later in the same process.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The fixed size, position and manual startup location keep the captured PNG and the
            // zoom geometry the same from run to run. The window is also kept out of the taskbar.
            window = new MainWindow(suppressUserWorkspaceState: true)
            {
                Width = 1180,
                Height = 720,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = 40,
                Top = 40,
                ShowInTaskbar = false,
            };
            window.Show();
            // FlushRender processes layout and rendering. Named elements and their ActualWidth and
            // ActualHeight are then valid before the lookups and the overlay layout check below.
            FlushRender();
            viewModel = window.DataContext as MainViewModel
                ?? throw new InvalidOperationException("The shell did not expose its MainViewModel.");
            var boardCanvas = window.FindName("Board") as BoardCanvas
                ?? throw new InvalidOperationException("The shell did not expose its board canvas.");
            inlineHost = window.FindName("BoardInlineVideo") as BoardInlineVideoHost
                ?? throw new InvalidOperationException("The shell did not expose its inline video host.");
            var overlayHost = window.FindName("BoardVideoOverlay") as BoardVideoOverlayHost
                ?? throw new InvalidOperationException("The shell did not expose its interactive video host.");
            var foregroundHost = window.FindName("BoardVideoForeground") as BoardVideoForegroundHost
                ?? throw new InvalidOperationException("The shell did not expose its video foreground host.");
            // Before any playback, the overlay host must be Hidden rather than Collapsed and must
            // still measure larger than 1x1. In other words, it keeps its layout slot while
            // inactive.
            if (overlayHost.Visibility != Visibility.Hidden
                || overlayHost.ActualWidth <= 1 || overlayHost.ActualHeight <= 1)
            {
                throw new InvalidOperationException(
                    "The inactive interactive host did not retain a usable layout slot.");
            }
            // Zoom is first probed on the empty board, so the idle foreground counters are
            // measured before any video exists.
            var idleForegroundProbe
                = ProbeIdleVideoForegroundZoom(boardCanvas, foregroundHost);

            // The same file is added twice, at -330 and +330 on the x axis. Two inline players
            // therefore open on identical content, and later the package holds two video items
            // with one content hash.
            ImageItemViewModel first = viewModel.AddVideo(
                fullInput, new Point(-330, 0));
            ImageItemViewModel second = viewModel.AddVideo(
                fullInput, new Point(330, 0));
            foreach (ImageItemViewModel imported in new[] { first, second })
            {
                // Each newly added video must come in autoplaying, muted and looping. The packed
                // probe later checks that these same three flags survive saving and reopening.
                if (!imported.VideoAllowAutoplay || !imported.VideoMuted || !imported.VideoLoop)
                {
                    throw new InvalidOperationException(
                        "A newly added video did not receive GIF-style autoplay, mute, and loop defaults.");
                }
            }
            // Framing both items brings both cards into view before the wait requires exactly two
            // opened inline players.
            boardCanvas.FrameAll();
            FlushRender();

            // Waits up to 10 seconds for both inline players to open. The detail lambda is
            // evaluated only on timeout, to report admission state and the last media failure.
            WaitUntil(() => inlineHost.OpenedPlayerCount == 2,
                TimeSpan.FromSeconds(10),
                () => $"{inlineHost.AdmissionDiagnostics}; opened={inlineHost.OpenedPlayerCount}; failure={inlineHost.LastMediaFailure}");
            // Even the slowest opened player must advance 0.12 s before the screenshot is taken,
            // so the capture shows running video.
            WaitUntil(() => inlineHost.SlowestOpenedPlaybackPositionSeconds >= 0.12,
                TimeSpan.FromSeconds(5),
                () => $"slowest position={inlineHost.SlowestOpenedPlaybackPositionSeconds:F3}; failure={inlineHost.LastMediaFailure}");
            string capturePath = Path.Combine(outputDirectory, "video-autoplay.png");
            CaptureWindow(window, capturePath);

            // Seeking near the end should make every opened player wrap around once. The wait
            // therefore expects the loop counter to grow by at least the number of players opened
            // before the seek; for example, baseline 0 with 2 opened players requires a count of
            // 2.
            int loopBaseline = inlineHost.MediaLoopCount;
            int openedBeforeSeek = inlineHost.OpenedPlayerCount;
            if (!inlineHost.SeekOpenedPlayersNearEndForDiagnostics())
            {
                throw new InvalidOperationException(
                    "The inline players did not expose a seekable natural duration.");
            }
            WaitUntil(
                () => inlineHost.MediaLoopCount >= loopBaseline + openedBeforeSeek,
                TimeSpan.FromSeconds(5),
                () => $"loop baseline={loopBaseline}; opened={openedBeforeSeek}; loop count={inlineHost.MediaLoopCount}; failure={inlineHost.LastMediaFailure}");

            // A note added at the right-hand video's position sits above it in Z order. Within 3
            // seconds the inline host must run exactly one player: the uncovered first video, with
            // the second one stopped.
            ImageItemViewModel higherZNote = viewModel.AddNoteAtWorld(new Point(330, 0));
            WaitUntil(
                () => inlineHost.ActivePlayerCount == 1
                    && first.IsInlineVideoPlaying
                    && !second.IsInlineVideoPlaying,
                TimeSpan.FromSeconds(3),
                () => $"higher-Z suppression active={inlineHost.ActivePlayerCount}; first={first.IsInlineVideoPlaying}; second={second.IsInlineVideoPlaying}");
            // Hiding the note through its outliner visibility removes the cover, and both inline
            // players must open again within 10 seconds.
            higherZNote.OutlinerVisible = false;
            WaitUntil(() => inlineHost.OpenedPlayerCount == 2,
                TimeSpan.FromSeconds(10),
                () => $"higher-Z recovery opened={inlineHost.OpenedPlayerCount}; failure={inlineHost.LastMediaFailure}");
            // Saves the current board as a packed package and verifies it separately. The returned
            // package path is reopened below in a fresh window.
            var packedProbe = RunPackedVideoProbe(
                viewModel,
                new[] { first, second },
                fullInput,
                outputDirectory);

            // Sample controller telemetry, then exercise the production editor
            // lifecycle: a window close tears all inline players down before
            // the explicit overlay probe and a subsequent file load.
            int firstOpenedCount = inlineHost.MediaOpenedCount;
            int firstLoopCount = inlineHost.MediaLoopCount;
            double firstSlowestPosition = inlineHost.SlowestOpenedPlaybackPositionSeconds;
            // The ids are kept because this window is about to close. After the package is
            // reopened, the items are looked up again by these ids.
            Guid packedFirstId = first.Id;
            Guid packedSecondId = second.Id;
            // The board is marked not dirty before Close, for the same reason as at the final
            // close below.
            viewModel.Board.IsDirty = false;
            window.Close();
            // Pumping for 250 ms lets the close and unload handlers run before the five teardown
            // conditions are checked.
            PumpDispatcher(TimeSpan.FromMilliseconds(250));
            if (inlineHost.ActivePlayerCount != 0 || overlayHost.IsDirectMediaReadyForDiagnostics
                || overlayHost.IsDirectMediaPlayingForDiagnostics || viewModel.VideoPlayback.HasActiveItem || window.IsLoaded)
            {
                throw new InvalidOperationException(
                    "A loose-file player survived the first diagnostic window teardown.");
            }

            // A second window with the same geometry is opened, and every named part is looked up
            // again. The references taken from the closed window no longer describe the live
            // shell.
            window = new MainWindow(suppressUserWorkspaceState: true)
            {
                Width = 1180,
                Height = 720,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = 40,
                Top = 40,
                ShowInTaskbar = false,
            };
            window.Show();
            FlushRender();
            viewModel = window.DataContext as MainViewModel
                ?? throw new InvalidOperationException("The reopened shell did not expose its MainViewModel.");
            boardCanvas = window.FindName("Board") as BoardCanvas
                ?? throw new InvalidOperationException("The reopened shell did not expose its board canvas.");
            inlineHost = window.FindName("BoardInlineVideo") as BoardInlineVideoHost
                ?? throw new InvalidOperationException("The reopened shell did not expose its inline video host.");
            overlayHost = window.FindName("BoardVideoOverlay") as BoardVideoOverlayHost
                ?? throw new InvalidOperationException("The reopened shell did not expose its interactive video host.");
            foregroundHost = window.FindName("BoardVideoForeground") as BoardVideoForegroundHost
                ?? throw new InvalidOperationException("The reopened shell did not expose its video foreground host.");
            // The package from the probe is opened in the new window. The wait accepts it once the
            // board path matches case-insensitively and both original ids are present, and allows
            // 15 seconds for loading.
            viewModel.OpenBoardFromPath(packedProbe.PackagePath);
            WaitUntil(() =>
                    string.Equals(viewModel.Board.FilePath, packedProbe.PackagePath, StringComparison.OrdinalIgnoreCase)
                    && viewModel.Board.Items.Any(item => item.Id == packedFirstId)
                    && viewModel.Board.Items.Any(item => item.Id == packedSecondId),
                TimeSpan.FromSeconds(15),
                () => $"packed board path={viewModel.Board.FilePath}; items={viewModel.Board.Items.Count}; status={viewModel.StatusText}");
            // Single throws if an id is missing or duplicated. The reloaded instances replace the
            // item objects from the first window.
            first = viewModel.Board.Items.Single(item => item.Id == packedFirstId);
            second = viewModel.Board.Items.Single(item => item.Id == packedSecondId);
            boardCanvas.FrameAll();
            FlushRender();
            // Packed items play from files extracted out of the package. Besides two opened
            // players, the wait therefore also requires both materialized paths to exist on disk.
            WaitUntil(() => inlineHost.OpenedPlayerCount == 2
                    && File.Exists(first.PackedVideoMaterializedPath)
                    && File.Exists(second.PackedVideoMaterializedPath),
                TimeSpan.FromSeconds(15),
                () => $"packed inline {inlineHost.AdmissionDiagnostics}; opened={inlineHost.OpenedPlayerCount}; first path={first.PackedVideoMaterializedPath}; second path={second.PackedVideoMaterializedPath}; failure={inlineHost.LastMediaFailure}");
            WaitUntil(() => inlineHost.SlowestOpenedPlaybackPositionSeconds >= 0.10,
                TimeSpan.FromSeconds(5),
                () => $"packed slowest position={inlineHost.SlowestOpenedPlaybackPositionSeconds:F3}; failure={inlineHost.LastMediaFailure}");

            // Disabling autoplay drops one inline player; an explicit
            // interactive request must still start direct playback.
            first.VideoAllowAutoplay = false;
            // After autoplay is turned off for the first item, only one inline player may remain
            // active.
            WaitUntil(() => inlineHost.ActivePlayerCount == 1,
                TimeSpan.FromSeconds(3),
                () => $"active inline players={inlineHost.ActivePlayerCount}");
            // The materialized path is cleared before the interactive request, so direct playback
            // starts without the item's current extracted file path.
            first.PackedVideoMaterializedPath = string.Empty;
            // A false return is treated as a rejection. Success is then judged by the overlay
            // becoming visible, ready and playing, and by its position advancing at least 0.10 s.
            if (!viewModel.RequestPlayVideo(first))
            {
                throw new InvalidOperationException("The interactive direct-video request was rejected.");
            }
            WaitUntil(() =>
                    overlayHost.Visibility == Visibility.Visible
                    && overlayHost.IsDirectMediaReadyForDiagnostics
                    && overlayHost.IsDirectMediaPlayingForDiagnostics,
                TimeSpan.FromSeconds(10),
                () => $"overlay visibility={overlayHost.Visibility}; ready={overlayHost.IsDirectMediaReadyForDiagnostics}; playing={overlayHost.IsDirectMediaPlayingForDiagnostics}");
            WaitUntil(() => overlayHost.DirectMediaPositionSecondsForDiagnostics >= 0.10,
                TimeSpan.FromSeconds(5),
                () => $"overlay position={overlayHost.DirectMediaPositionSecondsForDiagnostics:F3}");
            // The player object is captured so that later reference-equality checks can show that
            // mute changes, bottom-bar transport and zoom all act on this same instance.
            object? playerBeforeMuteChange = overlayHost.PlayerInstanceForDiagnostics;
            if (playerBeforeMuteChange == null)
            {
                throw new InvalidOperationException("The direct-video overlay had no player instance for settings testing.");
            }
            // The item still carries its muted default, so the overlay must start muted. Toggling
            // VideoMuted off and then on must reach the live player within 2 seconds in each
            // direction.
            if (!overlayHost.IsDirectMediaMutedForDiagnostics)
            {
                throw new InvalidOperationException("The direct-video overlay did not apply its initial muted setting.");
            }
            first.VideoMuted = false;
            WaitUntil(
                () => !overlayHost.IsDirectMediaMutedForDiagnostics,
                TimeSpan.FromSeconds(2),
                () => "direct player remained muted after the live setting changed");
            first.VideoMuted = true;
            WaitUntil(
                () => overlayHost.IsDirectMediaMutedForDiagnostics,
                TimeSpan.FromSeconds(2),
                () => "direct player did not restore mute after the live setting changed");
            if (!ReferenceEquals(
                    playerBeforeMuteChange,
                    overlayHost.PlayerInstanceForDiagnostics))
            {
                throw new InvalidOperationException("Changing direct-video mute replaced the active player.");
            }

            // Selecting only this video, with the selection tool active and details preferred, is
            // the state in which the lookups below expect the video transport controls. Refresh
            // and FlushRender build the bar's visual tree before the automation-id search.
            viewModel.ActivateSelectionTool();
            viewModel.Board.ReplaceSelectionWithSingleItem(first);
            viewModel.PreferSelectionDetails();
            viewModel.ToolOptionsBar.Refresh();
            FlushRender();
            // Each control is searched by automation id in the visual tree under
            // ToolOptionsBarHost. A missing id throws.
            var playButton = FindByAutomationId<Button>(window.ToolOptionsBarHost, "ContextBar.Video.Play")
                ?? throw new InvalidOperationException("The bottom-bar play control was not present.");
            var restartButton = FindByAutomationId<Button>(window.ToolOptionsBarHost, "ContextBar.Video.Restart")
                ?? throw new InvalidOperationException("The bottom-bar restart control was not present.");
            var timeline = FindByAutomationId<Slider>(window.ToolOptionsBarHost, "ContextBar.Video.Timeline")
                ?? throw new InvalidOperationException("The bottom-bar timeline was not present.");
            if (!playButton.IsVisible || !playButton.IsEnabled || !restartButton.IsVisible || !timeline.IsVisible)
            {
                throw new InvalidOperationException("The bottom-bar video transport controls were not interactive.");
            }

            // Raising Click directly invokes the button's handlers without mouse input. Because
            // the video is playing, this first click must pause both the overlay player and the
            // playback coordinator.
            playButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            WaitUntil(
                () => !overlayHost.IsDirectMediaPlayingForDiagnostics
                    && !viewModel.VideoPlayback.IsPlaying,
                TimeSpan.FromSeconds(2),
                () => $"bottom-bar pause playing={overlayHost.IsDirectMediaPlayingForDiagnostics}; coordinator={viewModel.VideoPlayback.IsPlaying}");
            // After 300 ms of pumping, a paused position may drift by at most 0.12 s. For example,
            // 1.40 s before and 1.55 s after fails.
            double pausedPosition = overlayHost.DirectMediaPositionSecondsForDiagnostics;
            PumpDispatcher(TimeSpan.FromMilliseconds(300));
            if (Math.Abs(overlayHost.DirectMediaPositionSecondsForDiagnostics - pausedPosition) > 0.12)
            {
                throw new InvalidOperationException(
                    "The video continued advancing after the bottom-bar pause click.");
            }

            // The duration must reach at least 1 s before a seek target is derived from it.
            WaitUntil(
                () => viewModel.VideoPlayback.DurationSeconds >= 1.0,
                TimeSpan.FromSeconds(2),
                () => $"bottom-bar duration={viewModel.VideoPlayback.DurationSeconds:F3}");
            // The target is half the duration, clamped to the range 0.75 to 2.0: 10 s gives 2.0, 3
            // s gives 1.5, and 1.2 s gives 0.75. Setting timeline.Value is the seek, and both the
            // overlay and the coordinator must land within 0.12 s of the target.
            double seekTargetSeconds = Math.Clamp(
                viewModel.VideoPlayback.DurationSeconds * 0.5,
                0.75,
                2.0);
            timeline.Value = seekTargetSeconds;
            WaitUntil(
                () => Math.Abs(
                        overlayHost.DirectMediaPositionSecondsForDiagnostics - seekTargetSeconds) <= 0.12
                    && Math.Abs(viewModel.VideoPlayback.PositionSeconds - seekTargetSeconds) <= 0.12,
                TimeSpan.FromSeconds(2),
                () => $"bottom-bar seek overlay={overlayHost.DirectMediaPositionSecondsForDiagnostics:F3}; coordinator={viewModel.VideoPlayback.PositionSeconds:F3}");

            // A second click on the same button resumes. The player must be playing and at least
            // 0.15 s past the seek target, which shows it continued from the seek point instead of
            // starting over.
            playButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            WaitUntil(
                () => overlayHost.IsDirectMediaPlayingForDiagnostics
                    && viewModel.VideoPlayback.IsPlaying
                    && overlayHost.DirectMediaPositionSecondsForDiagnostics >= seekTargetSeconds + 0.15,
                TimeSpan.FromSeconds(3),
                () => $"bottom-bar resume position={overlayHost.DirectMediaPositionSecondsForDiagnostics:F3}; playing={overlayHost.IsDirectMediaPlayingForDiagnostics}; coordinator={viewModel.VideoPlayback.IsPlaying}");

            // Restart must leave playback running and bring both positions to 0.20 s or less
            // within 2 seconds. The reference check after it confirms that no transport action
            // replaced the player.
            restartButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            WaitUntil(
                () => overlayHost.IsDirectMediaPlayingForDiagnostics
                    && viewModel.VideoPlayback.IsPlaying
                    && overlayHost.DirectMediaPositionSecondsForDiagnostics <= 0.20
                    && viewModel.VideoPlayback.PositionSeconds <= 0.20,
                TimeSpan.FromSeconds(2),
                () => $"bottom-bar restart overlay={overlayHost.DirectMediaPositionSecondsForDiagnostics:F3}; coordinator={viewModel.VideoPlayback.PositionSeconds:F3}; playing={overlayHost.IsDirectMediaPlayingForDiagnostics}");
            if (!ReferenceEquals(playerBeforeMuteChange, overlayHost.PlayerInstanceForDiagnostics))
            {
                throw new InvalidOperationException(
                    "Bottom-bar transport replaced the active direct-video player.");
            }
            // Foreground invalidations are counted across the active zoom probe. Each sampled
            // camera change must cause at least one, the opposite of the idle probe, which
            // requires zero.
            int foregroundInvalidationsBeforeZoom
                = foregroundHost.ViewportInvalidateCountForDiagnostics;
            OverlayZoomProbe zoomProbe = ProbeFrameSynchronousOverlayZoom(
                boardCanvas, overlayHost, first);
            int foregroundInvalidationsDuringZoom
                = foregroundHost.ViewportInvalidateCountForDiagnostics
                  - foregroundInvalidationsBeforeZoom;
            if (foregroundInvalidationsDuringZoom < zoomProbe.SampleCount)
            {
                throw new InvalidOperationException(
                    "Active video foreground did not follow every presented zoom camera change.");
            }

            // The pass flags set to true here hold because reaching this point means the matching
            // checks did not throw. The measured values come from the probes and from counters
            // sampled earlier, such as the first window's inline telemetry.
            var report = new Report
            {
                VideoPath = fullInput,
                InlineOpenedCount = firstOpenedCount,
                InlineLoopCount = firstLoopCount,
                InlineSlowestPositionSeconds = firstSlowestPosition,
                HigherZSuppressionPassed = true,
                ManualOverlayReady = overlayHost.IsDirectMediaReadyForDiagnostics,
                ManualOverlayPlaying = overlayHost.IsDirectMediaPlayingForDiagnostics,
                LiveDirectMuteSettingPassed = true,
                BottomBarPausePassed = true,
                BottomBarSeekPassed = true,
                BottomBarResumePassed = true,
                BottomBarRestartPassed = true,
                BottomBarTransportKeptPlayerIdentity = true,
                ManualOverlayPositionSeconds = overlayHost.DirectMediaPositionSecondsForDiagnostics,
                OverlayZoomPlacementPassed = true,
                OverlayZoomPlacementSamples = zoomProbe.SampleCount,
                OverlayViewportSyncCount = zoomProbe.ViewportSyncCount,
                OverlayZoomMaxEdgeErrorDip = zoomProbe.MaxEdgeErrorDip,
                IdleForegroundViewportChanges = idleForegroundProbe.ViewportChanges,
                IdleForegroundViewportInvalidations
                    = idleForegroundProbe.ViewportInvalidations,
                IdleForegroundRenders = idleForegroundProbe.ForegroundRenders,
                ActiveForegroundViewportInvalidations
                    = foregroundInvalidationsDuringZoom,
                OverlayPlaybackStayedActiveDuringRepeatedZoom
                    = zoomProbe.PlaybackStayedActive,
                OverlayPlayerIdentityStayedStableDuringRepeatedZoom
                    = zoomProbe.PlayerIdentityStayedStable,
                OverlayZoomAwayPausedPlayer
                    = zoomProbe.ZoomAwayPausedPlayer,
                OverlayZoomReturnRestoredPlayingState
                    = zoomProbe.ZoomReturnRestoredPlayingState,
                OverlayZoomReturnKeptPlayerIdentity
                    = zoomProbe.ZoomReturnKeptPlayerIdentity,
                CapturePath = capturePath,
                PackedBoardPath = packedProbe.PackagePath,
                PackedVideoAssetCount = packedProbe.VideoAssetCount,
                PackedDefaultsRoundTrip = true,
                PackedReopenPassed = true,
                PackedInlinePlaybackPassed = true,
                PackedCachePathContainmentPassed = packedProbe.CachePathContainmentPassed,
                PackedCacheIntegrityRecoveryPassed = packedProbe.CacheIntegrityRecoveryPassed,
                PackedTransientHintValidationPassed = packedProbe.TransientHintValidationPassed,
                PackedClipboardRoundTripPassed = packedProbe.ClipboardRoundTripPassed,
                DeferredVideoPayloadRecordsPassed = packedProbe.DeferredPayloadRecordsPassed,
                PackedVideoContentHash = packedProbe.ContentHash,
                MaterializedVideoPath = packedProbe.MaterializedPath,
                MaterializedVideoContentHash = packedProbe.MaterializedHash,
                MaterializedVideoLength = packedProbe.MaterializedLength,
            };
            // Clear the dirty flag so closing the window does not prompt to
            // save the diagnostic session.
            viewModel.Board.IsDirty = false;
            window.Close();
            PumpDispatcher(TimeSpan.FromMilliseconds(250));
            // TeardownPassed requires no active inline player, an idle overlay, no coordinator
            // item and an unloaded window, the same conditions as at the first close.
            report.TeardownPassed = inlineHost.ActivePlayerCount == 0
                && !overlayHost.IsDirectMediaReadyForDiagnostics
                && !overlayHost.IsDirectMediaPlayingForDiagnostics
                && !viewModel.VideoPlayback.HasActiveItem
                && !window.IsLoaded;
            if (!report.TeardownPassed)
            {
                throw new InvalidOperationException(
                    "A video player or coordinator session survived window teardown.");
            }
            // Clearing these references keeps the finally block from acting on the window and view
            // model that were just closed.
            window = null;
            viewModel = null;
            string reportPath = Path.Combine(outputDirectory, "video-playback-smoke-report.json");
            // The report is written only after teardown passes, so a report file together with the
            // PASSED console line marks a complete run.
            File.WriteAllText(
                reportPath,
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("VIDEO PLAYBACK SMOKE PASSED: " + reportPath);
        }
        catch (Exception exception)
        {
            // Every exception, including timeouts and argument errors, is logged to stderr and to
            // a timestamped failure file. Errors while writing that file are ignored, so exitCode
            // is still set to 1.
            Console.Error.WriteLine("VIDEO PLAYBACK SMOKE FAILED: " + exception);
            try
            {
                string directory = outputDirectory ?? GeneratedArtifactPaths.Diagnostics("VideoPlaybackSmoke");
                Directory.CreateDirectory(directory);
                File.WriteAllText(
                    Path.Combine(directory, "video-playback-smoke-failure.txt"),
                    "VIDEO PLAYBACK SMOKE FAILED" + Environment.NewLine
                    + DateTimeOffset.Now.ToString("O") + Environment.NewLine
                    + exception);
            }
            catch { }
            exitCode = 1;
        }
        finally
        {
            try
            {
                // This cleanup matters after a mid-run failure. It stops direct playback and
                // clears the dirty flag before closing, so no save prompt appears. Each step
                // swallows its own exceptions, so the preference restore still runs.
                if (window?.IsLoaded == true && viewModel != null)
                {
                    viewModel.StopActiveVideoPlayback(false);
                    viewModel.Board.IsDirty = false;
                }
            }
            catch { }
            try { window?.Close(); } catch { }
            // The snapshot is written back and preferences are saved whether the smoke passed or
            // failed, which replaces any recent-file entries added by opening and saving the
            // diagnostic packages.
            if (recentFiles != null)
            {
                try
                {
                    UserPreferencesService.Current.RecentFiles = recentFiles;
                    UserPreferencesService.Save();
                }
                catch { }
            }
        }

        return true;
    }

    /// <summary>
    /// Runs the production video importer and package reader against a copy
    /// of the same input in its own isolated board. Validates every video
    /// item's catalog entry, hash, and the persisted GIF-style defaults
    /// (<see cref="ImageItemViewModel.VideoAllowAutoplay"/>,
    /// <see cref="ImageItemViewModel.VideoMuted"/>, <see cref="ImageItemViewModel.VideoLoop"/>)
    /// through a fresh reopen, then materializes the embedded payload to a
    /// deterministic per-asset cache directory for subsequent playback.
    /// </summary>
    private static PackedVideoProbe RunPackedVideoProbe(
        MainViewModel viewModel,
        IReadOnlyList<ImageItemViewModel> sourceItems,
        string sourceVideoPath,
        string outputDirectory)
    {
        // At least one item is required because the first source item's asset records are
        // examined. The remaining items take part only in the item-count checks.
        if (sourceItems.Count < 1)
            throw new InvalidOperationException("The packed-video probe needs at least one source item.");

        // The package goes to a fixed name in the output directory. A leftover package from an
        // earlier run must be deletable, or the probe fails with an IOException that wraps the
        // cause.
        string packagePath = Path.Combine(outputDirectory, "video-playback-packed.inref");
        try { if (File.Exists(packagePath)) File.Delete(packagePath); }
        catch (Exception ex)
        {
            throw new IOException("The previous packed-video smoke artifact could not be replaced.", ex);
        }

        var importer = new InRefVideoImportService();
        // BuildAssetRecords at 640x360 must produce at most one video record, since
        // SingleOrDefault throws on several, and none throws too. For a loose local file, the
        // record must carry no encoded bytes and a source hint naming an existing file.
        PackedAssetRecord sourceRecord = importer.BuildAssetRecords(sourceItems[0], 640, 360)
            .SingleOrDefault(asset => asset.Kind == PackedAssetKind.Video)
            ?? throw new InvalidDataException("The video snapshot did not produce a deferred source record.");
        if (sourceRecord.TransientEncodedBytes != null
            || string.IsNullOrWhiteSpace(sourceRecord.SourcePathHint)
            || !File.Exists(sourceRecord.SourcePathHint))
        {
            throw new InvalidDataException("A local video snapshot eagerly loaded its full payload instead of retaining a file source.");
        }

        // Pointing the live board at the package path and marking it dirty makes SaveBoard write
        // there. IsPackedPackage then confirms the packed format.
        viewModel.Board.FilePath = packagePath;
        viewModel.Board.IsDirty = true;
        viewModel.SaveBoard();
        if (!File.Exists(packagePath) || !InRefPackageReader.IsPackedPackage(packagePath))
            throw new InvalidDataException("Saving the video board did not produce a packed .inref package.");

        // Only items whose ids match the source items are compared, so any other content on the
        // board does not affect the counts.
        var sourceIds = sourceItems.Select(item => item.Id).ToHashSet();
        BoardItemDto[] savedItems = InRefProjectFormat.Load(packagePath).Items
            .Where(item => sourceIds.Contains(item.Id))
            .ToArray();
        if (savedItems.Length != sourceItems.Count)
            throw new InvalidDataException("The packed package did not retain every video board item.");
        foreach (BoardItemDto saved in savedItems)
        {
            // The DTO flags are nullable, so != true rejects both false and null. Each saved video
            // must also reference a packed asset id and keep no URL or file path.
            if (saved.VideoAllowAutoplay != true || saved.VideoMuted != true || saved.VideoLoop != true)
            {
                throw new InvalidDataException(
                    "GIF-style autoplay, mute, and loop defaults did not survive package serialization.");
            }
            if (saved.PackedMedia == null || string.IsNullOrWhiteSpace(saved.PackedMedia.PackedAssetId))
                throw new InvalidDataException("A saved video item did not reference an embedded package asset.");
            if (!string.IsNullOrWhiteSpace(saved.VideoUrl) || !string.IsNullOrWhiteSpace(saved.Path))
                throw new InvalidDataException("A packed local video retained an external source path.");
        }

        // Each saved item's asset id must match exactly one video entry in the catalog, compared
        // case-insensitively. The array holds one entry per saved item, so VideoAssetCount counts
        // items even if both items map to the same catalog entry.
        InRefAssetCatalog packedCatalog = InRefPackageReader.ReadCatalog(packagePath);
        InRefAssetCatalogEntry[] packedEntries = savedItems
            .Select(item => packedCatalog.Assets.SingleOrDefault(asset =>
                asset.Kind == PackedAssetKind.Video
                && string.Equals(asset.PackedAssetId, item.PackedMedia!.PackedAssetId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("A saved video item referenced a missing package video asset."))
            .ToArray();
        // The expected hash is the SHA-256 of the source file as uppercase hex, and comparisons
        // ignore case. Both the catalog's recorded hash and a hash of the blob bytes read back
        // from the package must equal it.
        string expectedContentHash = ComputeSha256(sourceVideoPath);
        foreach (InRefAssetCatalogEntry entry in packedEntries)
        {
            if (!string.Equals(entry.ContentHash, expectedContentHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A packed video catalog hash did not match the supplied video.");
            string packedHash = Convert.ToHexString(
                SHA256.HashData(InRefBlobStore.ReadBlob(packagePath, entry)));
            if (!string.Equals(packedHash, expectedContentHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A packed video blob did not match the supplied video.");
        }

        // A separate MainViewModel with no window opens the package, and the using declaration
        // disposes it when the method returns. The wait also requires the status text to contain
        // "Opened".
        using var reopenedViewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        reopenedViewModel.OpenBoardFromPath(packagePath);
        WaitUntil(
            () => string.Equals(reopenedViewModel.Board.FilePath, packagePath, StringComparison.OrdinalIgnoreCase)
                && reopenedViewModel.Board.Items.Count(item => sourceIds.Contains(item.Id)) == sourceItems.Count
                && reopenedViewModel.StatusText.Contains("Opened", StringComparison.OrdinalIgnoreCase),
            TimeSpan.FromSeconds(15),
            () => $"reopen path={reopenedViewModel.Board.FilePath}; items={reopenedViewModel.Board.Items.Count}; status={reopenedViewModel.StatusText}");
        // Ordering by id makes reopened[0] the same item on every run with the same ids.
        ImageItemViewModel[] reopened = reopenedViewModel.Board.Items
            .Where(item => sourceIds.Contains(item.Id))
            .OrderBy(item => item.Id)
            .ToArray();
        foreach (ImageItemViewModel item in reopened)
        {
            if (!item.VideoAllowAutoplay || !item.VideoMuted || !item.VideoLoop)
                throw new InvalidDataException("GIF-style playback defaults did not survive a fresh package reopen.");
            // A freshly reopened item must point at this package and an asset id, have no
            // materialized path yet and no URL, and report CanPlayVideo.
            if (!string.Equals(item.PackedPackagePath, packagePath, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(item.PackedAssetId)
                || !string.IsNullOrWhiteSpace(item.PackedVideoMaterializedPath)
                || !string.IsNullOrWhiteSpace(item.VideoUrl)
                || !item.CanPlayVideo)
            {
                throw new InvalidDataException("A reopened packed video was not configured as a playable package asset.");
            }
        }

        // For a package-backed item, the record must keep a positive blob offset and length and a
        // package media source hint instead of encoded bytes.
        PackedAssetRecord reopenedSource = importer.BuildAssetRecords(reopened[0], 640, 360)
            .SingleOrDefault(asset => asset.Kind == PackedAssetKind.Video)
            ?? throw new InvalidDataException("The reopened video snapshot did not retain its packed source record.");
        if (reopenedSource.TransientEncodedBytes != null
            || reopenedSource.BlobOffset <= 0
            || reopenedSource.BlobLength <= 0
            || !InRefPackageMediaSource.IsPackageMediaSource(reopenedSource.SourcePathHint))
        {
            throw new InvalidDataException(
                "A reopened packed video snapshot allocated payload bytes instead of retaining its package blob reference.");
        }

        // The comparison root is made absolute with exactly one trailing separator. A sibling
        // folder such as packed-video-materialized2, whose name merely starts with the same text,
        // therefore fails the StartsWith containment check.
        string materializedRoot
            = Path.Combine(outputDirectory, "packed-video-materialized");
        string fullMaterializedRoot = Path.GetFullPath(materializedRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // Containment of crafted record paths is checked before any real materialization writes
        // into the same root.
        VerifyPlaybackCachePathContainment(
            materializedRoot, packagePath, expectedContentHash, fullMaterializedRoot);
        // Each reopened item must materialize to an existing file under the root whose hash equals
        // the source. Because both items share content, the second item must resolve to the same
        // full path as the first.
        using var playbackService = new InRefPackageVideoPlaybackService(materializedRoot);
        string? materializedPath = null;
        foreach (ImageItemViewModel item in reopened)
        {
            if (!playbackService.TryMaterializePlaybackPath(
                    item.PackedPackagePath, item.PackedAssetId,
                    item.PackedOriginalName, out string playbackPath))
            {
                throw new InvalidDataException("The packed-video playback service could not materialize a reopened video.");
            }
            if (!File.Exists(playbackPath))
                throw new FileNotFoundException("The packed-video playback service returned a missing file.", playbackPath);
            string fullPlaybackPath = Path.GetFullPath(playbackPath);
            if (!fullPlaybackPath.StartsWith(fullMaterializedRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The packed-video playback service bypassed the isolated smoke cache.");
            if (!string.Equals(ComputeSha256(playbackPath), expectedContentHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The materialized packed video did not match the package asset hash.");
            if (materializedPath != null
                && !string.Equals(materializedPath, fullPlaybackPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Duplicate packed video content did not reuse its content-addressed playback file.");
            }
            materializedPath = fullPlaybackPath;
        }
        // The file length is also compared with the source. materializedPath is non-null here
        // because reopened matched the source item count, which is at least one.
        var materialized = new FileInfo(materializedPath!);
        if (materialized.Length != new FileInfo(sourceVideoPath).Length)
            throw new InvalidDataException("The materialized packed video length did not match the supplied video.");

        // Each of these three checks throws on failure, so the true flags returned below reflect
        // that all of them completed. MaterializedHash is computed afterwards, on the file as it
        // stands after the integrity recovery check.
        VerifyPlaybackCacheIntegrityRecovery(
            playbackService, reopened[0], materializedPath!, expectedContentHash, outputDirectory);
        VerifyTransientPlaybackHintValidation(sourceVideoPath, expectedContentHash, outputDirectory);
        VerifyPackedVideoClipboardRoundTrip(packagePath, expectedContentHash, outputDirectory);

        return new PackedVideoProbe
        {
            PackagePath = packagePath,
            VideoAssetCount = packedEntries.Length,
            ContentHash = expectedContentHash,
            MaterializedPath = materializedPath!,
            MaterializedHash = ComputeSha256(materializedPath!),
            MaterializedLength = materialized.Length,
            CachePathContainmentPassed = true,
            CacheIntegrityRecoveryPassed = true,
            TransientHintValidationPassed = true,
            ClipboardRoundTripPassed = true,
            DeferredPayloadRecordsPassed = true,
        };
    }

    /// <summary>
    /// Exercises the real materialized playback service with values supplied
    /// through untrusted board DTOs/clipboard. Every path remains below the
    /// service's versioned root, while hostile hash/ID segments stay as data.
    /// </summary>
    private static void VerifyPlaybackCachePathContainment(
        string materializedRoot,
        string packagePath,
        string validContentHash,
        string fullMaterializedRoot)
    {
        // This record keeps a valid hash but puts parent-directory segments in the extension.
        // GetPlaybackPath must still produce a path under the root.
        var extensionEscape = new PackedAssetRecord
        {
            PackedAssetId = "malicious-extension",
            Kind = PackedAssetKind.Video,
            ContentHash = validContentHash,
            Extension = @".mp4\..\..\..\..\outside.cmd",
            OriginalName = "fixture.mp4",
        };
        RequireContainedPlaybackPath(
            InRefPackageVideoPlaybackService.GetPlaybackPath(
                materializedRoot, packagePath, extensionEscape),
            fullMaterializedRoot, "extension traversal");

        // The second record puts traversal segments in both the asset id and the content hash, and
        // again the full path must stay under the root. Only the returned path is examined here.
        var hashAndIdEscape = new PackedAssetRecord
        {
            PackedAssetId = @"..\..\malicious-hash",
            Kind = PackedAssetKind.Video,
            ContentHash = @"..\..\..\..\outside",
            Extension = ".mp4",
            OriginalName = "fixture.mp4",
        };
        RequireContainedPlaybackPath(
            InRefPackageVideoPlaybackService.GetPlaybackPath(
                materializedRoot, packagePath, hashAndIdEscape),
            fullMaterializedRoot, "hash and asset-id traversal");
    }

    /// <summary>
    /// GetFullPath resolves any dot-dot segments before the path is required to start with the
    /// separator-terminated root. scenario only labels the exception message.
    /// </summary>
    private static void RequireContainedPlaybackPath(
        string path, string fullMaterializedRoot, string scenario)
    {
        string fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(fullMaterializedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Packed-video {scenario} escaped the isolated playback cache.");
        }
    }

    /// <summary>
    /// Hashes the file as a stream and returns uppercase hex. Sharing ReadWrite and Delete allows
    /// reading a file that another handle still has open. The 1 MiB buffer and the sequential-scan
    /// hint suit a single forward pass.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 1024 * 1024,
            options: FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Zooms in and out three times each around the centre of the card's initial placement. A
    /// ViewportTransformChanged handler compares, on every camera change, the overlay's positioned
    /// frame with the card placement mapped into overlay coordinates. It then requires at least 4
    /// samples, a viewport sync per sample, edge error within 0.01 DIP and unchanged playback, and
    /// finally runs the suspension probe.
    /// </summary>
    private static OverlayZoomProbe ProbeFrameSynchronousOverlayZoom(
        BoardCanvas boardCanvas,
        BoardVideoOverlayHost overlayHost,
        ImageItemViewModel item)
    {
        if (!boardCanvas.TryGetVideoOverlayPlacement(
                item, out Rect initialBoardPlacement, out _))
        {
            throw new InvalidOperationException(
                "The active video did not expose initial board placement for the zoom probe.");
        }

        int sampleCount = 0;
        double maxEdgeError = 0;
        const int zoomCyclesPerDirection = 3;
        int syncCountBefore
            = overlayHost.ViewportPlacementSyncCountForDiagnostics;
        object playerInstance = overlayHost.PlayerInstanceForDiagnostics
            ?? throw new InvalidOperationException(
                "The direct-video overlay had no player instance before repeated zoom.");
        var viewModel = overlayHost.ViewModel
            ?? throw new InvalidOperationException(
                "The direct-video overlay had no view model before repeated zoom.");
        // The item id, suspend count and player object are captured before zooming, and every step
        // must leave all three unchanged. If no item is active, Guid.Empty makes playbackActive
        // false, so the first step fails.
        Guid activeItemId = viewModel.VideoPlayback.ActiveItem?.Id ?? Guid.Empty;
        int suspendCount = viewModel.VideoPlayback.SuspendCount;
        // Runs synchronously on each camera change. A sample whose placement is unavailable is
        // skipped and not counted. An empty frame rectangle sets the error to infinity, which
        // fails the finite check afterwards.
        void CheckSample(object? _, EventArgs __)
        {
            if (!boardCanvas.TryGetVideoOverlayPlacement(
                    item, out Rect boardPlacement, out double _))
            {
                return;
            }
            // The expected frame is the card placement offset by where the board origin falls in
            // overlay coordinates. For example, an origin at (10, 20) and a placement of (100, 50,
            // 320, 180) expect (110, 70, 320, 180).
            Point boardOrigin = boardCanvas.TranslatePoint(new Point(), overlayHost);
            var expected = new Rect(
                boardOrigin.X + boardPlacement.X,
                boardOrigin.Y + boardPlacement.Y,
                boardPlacement.Width,
                boardPlacement.Height);
            Rect actual = overlayHost.PositionedFrameBoundsForDiagnostics;
            sampleCount++;
            if (actual.IsEmpty)
            {
                maxEdgeError = double.PositiveInfinity;
            }
            else
            {
                maxEdgeError = Math.Max(
                    maxEdgeError,
                    MaxRectEdgeError(expected, actual));
            }
        }

        // The handler is held in a local so that the same delegate instance is removed in finally,
        // even when a step throws.
        EventHandler checker = CheckSample;
        boardCanvas.ViewportTransformChanged += checker;
        try
        {
            var pivot = new Point(
                initialBoardPlacement.X + initialBoardPlacement.Width * 0.5,
                initialBoardPlacement.Y + initialBoardPlacement.Height * 0.5);
            // Each cycle zooms in by 960 and then out by 960, so the camera returns toward its
            // start after three cycles. Each of the six steps must move the camera.
            for (int cycle = 0; cycle < zoomCyclesPerDirection; cycle++)
            {
                RunZoomStep(
                    wheelDelta: 960,
                    "in",
                    cycle);
                RunZoomStep(
                    wheelDelta: -960,
                    "out",
                    cycle);
            }

            void RunZoomStep(double wheelDelta, string direction, int cycle)
            {
                if (!boardCanvas.ZoomAtScreenPoint(wheelDelta, pivot))
                {
                    throw new InvalidOperationException(
                        $"Repeated direct-video zoom-{direction} cycle {cycle + 1} did not move the board camera.");
                }

                // After each step the same direct-media player must still be
                // active and playing.
                PumpDispatcher(TimeSpan.FromMilliseconds(650));
                bool playbackActive = activeItemId != Guid.Empty
                    && viewModel.VideoPlayback.ActiveItem?.Id == activeItemId
                    && viewModel.VideoPlayback.IsActiveItem(item);
                bool samePlayer = ReferenceEquals(
                    playerInstance,
                    overlayHost.PlayerInstanceForDiagnostics);
                // Playback must also not have been suspended. Both the flag and an unchanged
                // suspend count are checked, so a suspend followed by a resume within the 650 ms
                // pump is still caught.
                bool stillPlaying = overlayHost.IsDirectMediaReadyForDiagnostics
                    && overlayHost.IsDirectMediaPlayingForDiagnostics
                    && !viewModel.VideoPlayback.IsSuspended
                    && viewModel.VideoPlayback.SuspendCount == suspendCount;
                if (!playbackActive || !samePlayer || !stillPlaying)
                {
                    throw new InvalidOperationException(
                        $"Playing direct video changed or paused during repeated zoom-{direction} cycle {cycle + 1}: " +
                        $"sameItem={playbackActive}, samePlayer={samePlayer}, ready={overlayHost.IsDirectMediaReadyForDiagnostics}, " +
                        $"playing={overlayHost.IsDirectMediaPlayingForDiagnostics}, suspended={viewModel.VideoPlayback.IsSuspended}, " +
                        $"suspends={viewModel.VideoPlayback.SuspendCount - suspendCount}.");
                }
            }
        }
        finally
        {
            boardCanvas.ViewportTransformChanged -= checker;
        }
        int observedViewportSyncCount
            = overlayHost.ViewportPlacementSyncCountForDiagnostics - syncCountBefore;
        // Fewer than 4 observed camera frames across the six steps fails the probe.
        if (sampleCount < 4)
        {
            throw new InvalidOperationException(
                $"The video zoom probe observed only {sampleCount} camera frames.");
        }
        // Each sampled camera change needs a matching overlay placement sync, measured as the rise
        // in the overlay's sync counter.
        if (observedViewportSyncCount < sampleCount)
        {
            throw new InvalidOperationException(
                $"The live video frame synchronized {observedViewportSyncCount} times for {sampleCount} presented camera changes.");
        }
        // The tolerance is 0.01 DIP. For example, an expected left of 110.000 against an actual
        // 110.004 passes, while 110.02 fails; infinity from an empty frame also fails.
        if (!double.IsFinite(maxEdgeError) || maxEdgeError > 0.01)
        {
            throw new InvalidOperationException(
                $"The live video frame drifted by {maxEdgeError:F3} DIPs from its board card during zoom.");
        }
        if (!overlayHost.IsDirectMediaReadyForDiagnostics
            || !overlayHost.IsDirectMediaPlayingForDiagnostics)
        {
            throw new InvalidOperationException(
                "Frame-synchronous zoom recreated or stopped the active video player.");
        }
        // The suspension probe, which zooms away on purpose, runs only after the stable-zoom
        // checks. Its flags are copied into the result. The two stability flags are true because
        // any failure would already have thrown.
        DirectPolicyZoomProbe policyProbe = ProbeDirectPolicySuspensionResume(
            boardCanvas, overlayHost, viewModel, item,
            playerInstance, activeItemId);
        return new OverlayZoomProbe(
            sampleCount,
            observedViewportSyncCount,
            maxEdgeError,
            PlaybackStayedActive: true,
            PlayerIdentityStayedStable: true,
            ZoomAwayPausedPlayer: policyProbe.ZoomAwayPausedPlayer,
            ZoomReturnRestoredPlayingState: policyProbe.ZoomReturnRestoredPlayingState,
            ZoomReturnKeptPlayerIdentity: policyProbe.ZoomReturnKeptPlayerIdentity);
    }

    /// <summary>
    /// Exercises the direct-video policy suspension and resume path: zoom
    /// the board's camera out until playback is suspended, verify the player
    /// is paused but retained, then zoom back in, wait for playback to
    /// resume, and verify it is the identical player instance rather than a
    /// freshly recreated one.
    /// </summary>
    private static DirectPolicyZoomProbe ProbeDirectPolicySuspensionResume(
        BoardCanvas boardCanvas,
        BoardVideoOverlayHost overlayHost,
        MainViewModel viewModel,
        ImageItemViewModel item,
        object playerInstance,
        Guid activeItemId)
    {
        // Zooms out around the canvas centre in steps of -960, at most 5. It stops early once the
        // coordinator reports suspension or once the camera stops moving, and counts the steps
        // taken so that the same number of zoom-in steps can reverse them.
        var pivot = new Point(
            boardCanvas.ActualWidth * 0.5, boardCanvas.ActualHeight * 0.5);
        int zoomOutSteps = 0;
        while (zoomOutSteps < 5 && !viewModel.VideoPlayback.IsSuspended)
        {
            if (!boardCanvas.ZoomAtScreenPoint(-960, pivot)) break;
            PumpDispatcher(TimeSpan.FromMilliseconds(650));
            zoomOutSteps++;
        }
        // Suspension may arrive after the loop ends, so it is awaited for up to 5 seconds. The
        // player must then remain ready but not playing.
        WaitUntil(
            () => viewModel.VideoPlayback.IsSuspended,
            TimeSpan.FromSeconds(5),
            () => $"suspended={viewModel.VideoPlayback.IsSuspended}; overlay={overlayHost.Visibility}; playing={overlayHost.IsDirectMediaPlayingForDiagnostics}");
        if (!overlayHost.IsDirectMediaReadyForDiagnostics
            || overlayHost.IsDirectMediaPlayingForDiagnostics)
        {
            throw new InvalidOperationException(
                "Zoom-away did not pause and retain the direct-video player.");
        }

        // Each recorded zoom-out step is reversed with +960 about the same pivot. A step that
        // fails to move the camera throws, because the original view could not be restored.
        for (int step = 0; step < zoomOutSteps; step++)
        {
            if (!boardCanvas.ZoomAtScreenPoint(960, pivot))
                throw new InvalidOperationException(
                    "The direct-video return zoom could not restore the camera.");
            PumpDispatcher(TimeSpan.FromMilliseconds(650));
        }
        // Resume is judged by the coordinator no longer being suspended and the overlay being
        // visible, ready and playing, within 8 seconds. The identity checks follow.
        WaitUntil(
            () =>
            {
                if (viewModel.VideoPlayback.IsSuspended) return false;
                if (overlayHost.Visibility != Visibility.Visible) return false;
                return overlayHost.IsDirectMediaReadyForDiagnostics
                    && overlayHost.IsDirectMediaPlayingForDiagnostics;
            },
            TimeSpan.FromSeconds(8),
            () => $"suspended={viewModel.VideoPlayback.IsSuspended}; overlay={overlayHost.Visibility}; ready={overlayHost.IsDirectMediaReadyForDiagnostics}; playing={overlayHost.IsDirectMediaPlayingForDiagnostics}");

        bool samePlayer = ReferenceEquals(
            playerInstance, overlayHost.PlayerInstanceForDiagnostics);
        bool samePlaybackSlot = activeItemId != Guid.Empty
            && viewModel.VideoPlayback.ActiveItem?.Id == activeItemId
            && viewModel.VideoPlayback.IsActiveItem(item);
        if (!samePlaybackSlot || !samePlayer)
        {
            throw new InvalidOperationException(
                "Returning from zoom-away recreated or reassigned the direct-video player.");
        }
        // All three flags are true because every failing case above throws instead of returning.
        return new DirectPolicyZoomProbe(
            true, true, true);
    }

    /// <summary>
    /// Returns the largest absolute difference among the left, top, right and bottom edges. For
    /// example, expected (0, 0, 100, 50) against actual (0.5, 0, 100, 50) differs by 0.5 on left
    /// and on right, so the result is 0.5.
    /// </summary>
    private static double MaxRectEdgeError(Rect expected, Rect actual)
    {
        return new[]
        {
            Math.Abs(expected.Left - actual.Left),
            Math.Abs(expected.Top - actual.Top),
            Math.Abs(expected.Right - actual.Right),
            Math.Abs(expected.Bottom - actual.Bottom),
        }.Max();
    }

    /// <summary>
    /// Exercises the internal clipboard from a saved package source: select
    /// the video item, copy the internal payload, paste it through the same
    /// import path, save a new package, move and reopen it, verify the
    /// identity/package references, and materialize the duplicated video.
    /// </summary>
    private static void VerifyPackedVideoClipboardRoundTrip(
        string sourcePackagePath,
        string expectedHash,
        string outputDirectory)
    {
        // Fixed output names are used, so earlier files are deleted first; File.Move below also
        // overwrites its target.
        string pasteSavePath = Path.Combine(outputDirectory, "video-clipboard-packed.inref");
        string clipboardMovedRoot = Path.Combine(outputDirectory, "video-clipboard-moved");
        string movedPackagePath = Path.Combine(clipboardMovedRoot, "video-clipboard-packed-moved.inref");
        Directory.CreateDirectory(clipboardMovedRoot);
        if (File.Exists(pasteSavePath)) File.Delete(pasteSavePath);
        if (File.Exists(movedPackagePath)) File.Delete(movedPackagePath);

        Guid pastedId;
        string sourcePackageId;
        // A windowless view model opens the source package, and its first video item is selected
        // and copied.
        using (var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
        {
            viewModel.OpenBoardFromPath(sourcePackagePath);
            WaitUntil(
                () => string.Equals(viewModel.Board.FilePath, sourcePackagePath, StringComparison.OrdinalIgnoreCase)
                    && viewModel.Board.Items.Any(candidate => candidate.Kind == ImageItemViewModel.BoardObjectKind.Video),
                TimeSpan.FromSeconds(15),
                () => $"clipboard source open path={viewModel.Board.FilePath}; items={viewModel.Board.Items.Count}; status={viewModel.StatusText}");
            ImageItemViewModel source = viewModel.Board.Items.First(candidate =>
                candidate.Kind == ImageItemViewModel.BoardObjectKind.Video);
            sourcePackageId = source.PackedAssetId!;
            viewModel.Board.ReplaceSelectionWithSingleItem(source);
            viewModel.CopySelectionToClipboard();
            // The copied payload is read by reflection from the view model's private field rather
            // than from the system clipboard. If that field is renamed or its type changes, this
            // probe throws.
            var clipboardPayload = typeof(MainViewModel)
                .GetField("_internalClipboardData", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetValue(viewModel) as IDataObject
                ?? throw new InvalidOperationException("The packed-video clipboard probe could not read the internal clipboard payload.");
            // The async paste is waited on synchronously. The pasted item must be the single
            // selected item, be a playable video, have a non-empty package path, and keep the
            // source's asset id and content hash.
            viewModel.PasteFromDataObjectAsync(clipboardPayload, new Point(1100, 720))
                .GetAwaiter().GetResult();
            var pasted = viewModel.Board.SelectedItems.SingleOrDefault()
                ?? throw new InvalidOperationException("The packed-video clipboard probe did not select one pasted item.");
            if (pasted.Kind != ImageItemViewModel.BoardObjectKind.Video
                || !pasted.CanPlayVideo
                || string.IsNullOrWhiteSpace(pasted.PackedPackagePath)
                || !string.Equals(pasted.PackedAssetId, sourcePackageId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(pasted.PackedContentHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Copy/paste lost the packed local-video source or identity.");
            }
            // The pasted id is kept so the copy can be found after the board is saved to a new
            // package and reopened.
            pastedId = pasted.Id;
            viewModel.Board.FilePath = pasteSavePath;
            viewModel.Board.IsDirty = true;
            viewModel.SaveBoard();
            if (!File.Exists(pasteSavePath))
                throw new FileNotFoundException("The packed-video clipboard board was not saved.", pasteSavePath);
            viewModel.Board.IsDirty = false;
        }

        // Prove the saved duplicate is self-contained by playing it after the
        // package has been moved to a new location.
        File.Move(pasteSavePath, movedPackagePath, overwrite: true);
        // After the move, the reopened item must reference the moved package path rather than the
        // path it was saved at, and keep the original asset id and hash. It must also materialize
        // through a fresh cache into a file that hashes to the source.
        using (var reopened = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
        {
            reopened.OpenBoardFromPath(movedPackagePath);
            WaitUntil(
                () => string.Equals(reopened.Board.FilePath, movedPackagePath, StringComparison.OrdinalIgnoreCase)
                    && reopened.Board.FindItem(pastedId) != null,
                TimeSpan.FromSeconds(15),
                () => $"clipboard moved reopen path={reopened.Board.FilePath}; items={reopened.Board.Items.Count}; status={reopened.StatusText}");
            ImageItemViewModel pasted = reopened.Board.FindItem(pastedId)
                ?? throw new InvalidDataException("The moved clipboard package lost the pasted video.");
            if (!pasted.CanPlayVideo
                || !string.Equals(pasted.PackedPackagePath, movedPackagePath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(pasted.PackedAssetId, sourcePackageId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(pasted.PackedContentHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The moved clipboard package did not restore the pasted packed video.");
            }

            using var materializationService = new InRefPackageVideoPlaybackService(
                Path.Combine(outputDirectory, "video-clipboard-materialized"));
            if (!materializationService.TryEnsurePlaybackPath(pasted, out string materialized)
                || !string.Equals(ComputeSha256(materialized), expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The moved clipboard package could not materialize the pasted video.");
            }
            reopened.Board.IsDirty = false;
        }
    }

    /// <summary>
    /// Serialized as indented JSON at the end of a passing run. Property names become the JSON
    /// keys, so renaming a property changes the report format.
    /// </summary>
    private sealed class Report
    {
        public string VideoPath { get; set; } = string.Empty;
        public int InlineOpenedCount { get; set; }
        public int InlineLoopCount { get; set; }
        public double InlineSlowestPositionSeconds { get; set; }
        public bool HigherZSuppressionPassed { get; set; }
        public bool ManualOverlayReady { get; set; }
        public bool ManualOverlayPlaying { get; set; }
        public bool LiveDirectMuteSettingPassed { get; set; }
        public bool BottomBarPausePassed { get; set; }
        public bool BottomBarSeekPassed { get; set; }
        public bool BottomBarResumePassed { get; set; }
        public bool BottomBarRestartPassed { get; set; }
        public bool BottomBarTransportKeptPlayerIdentity { get; set; }
        public double ManualOverlayPositionSeconds { get; set; }
        public bool OverlayZoomPlacementPassed { get; set; }
        public bool OverlayPlaybackStayedActiveDuringRepeatedZoom { get; set; }
        public bool OverlayPlayerIdentityStayedStableDuringRepeatedZoom { get; set; }
        public bool OverlayZoomAwayPausedPlayer { get; set; }
        public bool OverlayZoomReturnRestoredPlayingState { get; set; }
        public bool OverlayZoomReturnKeptPlayerIdentity { get; set; }
        public int OverlayZoomPlacementSamples { get; set; }
        public int OverlayViewportSyncCount { get; set; }
        public double OverlayZoomMaxEdgeErrorDip { get; set; }
        public int IdleForegroundViewportChanges { get; set; }
        public int IdleForegroundViewportInvalidations { get; set; }
        public int IdleForegroundRenders { get; set; }
        public int ActiveForegroundViewportInvalidations { get; set; }
        public bool TeardownPassed { get; set; }
        public string CapturePath { get; set; } = string.Empty;
        public string PackedBoardPath { get; set; } = string.Empty;
        public int PackedVideoAssetCount { get; set; }
        public bool PackedDefaultsRoundTrip { get; set; }
        public bool PackedReopenPassed { get; set; }
        public bool PackedInlinePlaybackPassed { get; set; }
        public bool PackedCachePathContainmentPassed { get; set; }
        public bool PackedCacheIntegrityRecoveryPassed { get; set; }
        public bool PackedTransientHintValidationPassed { get; set; }
        public bool PackedClipboardRoundTripPassed { get; set; }
        public bool DeferredVideoPayloadRecordsPassed { get; set; }
        public string PackedVideoContentHash { get; set; } = string.Empty;
        public string MaterializedVideoPath { get; set; } = string.Empty;
        public string MaterializedVideoContentHash { get; set; } = string.Empty;
        public long MaterializedVideoLength { get; set; }
    }

    /// <summary>
    /// Results of RunPackedVideoProbe. The properties are init-only, so they are fixed once the
    /// probe returns.
    /// </summary>
    private sealed class PackedVideoProbe
    {
        public string PackagePath { get; init; } = string.Empty;
        public int VideoAssetCount { get; init; }
        public string ContentHash { get; init; } = string.Empty;
        public string MaterializedPath { get; init; } = string.Empty;
        public string MaterializedHash { get; init; } = string.Empty;
        public long MaterializedLength { get; init; }
        public bool CachePathContainmentPassed { get; init; }
        public bool CacheIntegrityRecoveryPassed { get; init; }
        public bool TransientHintValidationPassed { get; init; }
        public bool ClipboardRoundTripPassed { get; init; }
        public bool DeferredPayloadRecordsPassed { get; init; }
    }

    /// <summary>
    /// Returned by ProbeFrameSynchronousOverlayZoom. Its bool members are produced only on success,
    /// because every failure throws.
    /// </summary>
    private readonly record struct OverlayZoomProbe(
        int SampleCount,
        int ViewportSyncCount,
        double MaxEdgeErrorDip,
        bool PlaybackStayedActive,
        bool PlayerIdentityStayedStable,
        bool ZoomAwayPausedPlayer,
        bool ZoomReturnRestoredPlayingState,
        bool ZoomReturnKeptPlayerIdentity);

    private readonly record struct DirectPolicyZoomProbe(
        bool ZoomAwayPausedPlayer,
        bool ZoomReturnRestoredPlayingState,
        bool ZoomReturnKeptPlayerIdentity);

    /// <summary>
    /// Counter deltas measured over the empty-board zoom.
    /// </summary>
    private readonly record struct IdleForegroundZoomProbe(
        int ViewportChanges,
        int ViewportInvalidations,
        int ForegroundRenders);

    /// <summary>
    /// Depth-first search of the visual tree that checks the root itself first and then each child
    /// in order. It returns the first element of type T whose automation id matches exactly with
    /// ordinal comparison, or null. Only visual children are visited, so the tree must be built
    /// before searching.
    /// </summary>
    private static T? FindByAutomationId<T>(DependencyObject root, string automationId)
        where T : DependencyObject
    {
        if (root is T element
            && string.Equals(
                AutomationProperties.GetAutomationId(element),
                automationId,
                StringComparison.Ordinal))
        {
            return element;
        }

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < count; index++)
        {
            if (FindByAutomationId<T>(VisualTreeHelper.GetChild(root, index), automationId) is T match)
                return match;
        }
        return null;
    }

    /// <summary>
    /// Polls the predicate every 50 ms while pumping the dispatcher, so UI work continues during
    /// the wait. One last check after the timeout avoids failing when the condition became true
    /// during the final pump. details is evaluated only for the TimeoutException message.
    /// </summary>
    private static void WaitUntil(
        Func<bool> predicate, TimeSpan timeout, Func<string> details)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < timeout)
        {
            if (predicate()) return;
            PumpDispatcher(TimeSpan.FromMilliseconds(50));
        }
        if (predicate()) return;
        throw new TimeoutException("Timed out waiting for video playback: " + details());
    }

    /// <summary>
    /// Runs a nested dispatcher loop for the given duration, and queued work keeps executing
    /// meanwhile. The timer ticks at Background priority, so the frame ends only once that tick is
    /// dispatched after any higher-priority work queued ahead of it.
    /// </summary>
    private static void PumpDispatcher(TimeSpan duration)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = duration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Synchronously invokes empty callbacks at Render priority and then at ApplicationIdle
    /// priority. When it returns, pending layout and render work and everything queued above idle
    /// priority has been processed.
    /// </summary>
    private static void FlushRender()
    {
        Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Renders the window at 96 DPI into a bitmap sized to its ActualWidth and ActualHeight rounded
    /// up, at least 1x1, and writes it as PNG. For example, a width of 1179.6 becomes 1180 pixels.
    /// </summary>
    private static void CaptureWindow(Window window, string outputPath)
    {
        FlushRender();
        int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        bitmap.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    /// <summary>
    /// Requires an empty board with no live foreground content. A zoom-out of -120 at the canvas
    /// centre must then register at least 2 viewport changes but cause zero invalidations and zero
    /// foreground renders over 350 ms.
    /// </summary>
    private static IdleForegroundZoomProbe ProbeIdleVideoForegroundZoom(
        BoardCanvas boardCanvas, BoardVideoForegroundHost foregroundHost)
    {
        if (foregroundHost.HasLiveForegroundContentForDiagnostics)
        {
            throw new InvalidOperationException(
                "The empty board unexpectedly reported live video foreground content.");
        }

        int changesBefore = foregroundHost.ViewportChangeCountForDiagnostics;
        int invalidationsBefore
            = foregroundHost.ViewportInvalidateCountForDiagnostics;
        int rendersBefore = foregroundHost.ForegroundRenderCountForDiagnostics;
        if (!boardCanvas.ZoomAtScreenPoint(
                -120,
                new Point(
                    boardCanvas.ActualWidth * 0.5,
                    boardCanvas.ActualHeight * 0.5)))
        {
            throw new InvalidOperationException(
                "The empty-board foreground zoom probe did not move the camera.");
        }
        PumpDispatcher(TimeSpan.FromMilliseconds(350));
        var result = new IdleForegroundZoomProbe(
            foregroundHost.ViewportChangeCountForDiagnostics - changesBefore,
            foregroundHost.ViewportInvalidateCountForDiagnostics - invalidationsBefore,
            foregroundHost.ForegroundRenderCountForDiagnostics - rendersBefore);
        if (result.ViewportChanges < 2
            || result.ViewportInvalidations != 0
            || result.ForegroundRenders != 0)
        {
            throw new InvalidOperationException(
                $"Idle video foreground did work during zoom: changes={result.ViewportChanges}, " +
                $"invalidations={result.ViewportInvalidations}, renders={result.ForegroundRenders}.");
        }
        return result;
    }

    /// <summary>
    /// Corrupts a materialized packed-video cache byte without changing its
    /// length. The service must treat a same-length but wrong-hash cache as
    /// corrupt and replace it from the package. A separate decoy file with
    /// the wrong content is then offered as the runtime hint; it must never
    /// become trusted.
    /// </summary>
    private static void VerifyPlaybackCacheIntegrityRecovery(
        InRefPackageVideoPlaybackService playbackService,
        ImageItemViewModel item,
        string materializedPath,
        string expectedHash,
        string outputDirectory)
    {
        // An empty cache file is rejected first, because the middle-byte index would not exist.
        // Flipping bits in the middle byte of a copy keeps the length the same, and the hash check
        // confirms the content actually changed.
        byte[] original = File.ReadAllBytes(materializedPath);
        if (original.Length == 0)
            throw new InvalidDataException("The packed-video integrity probe received an empty cache file.");
        byte[] corrupt = [.. original];
        corrupt[corrupt.Length / 2] ^= 0x5A;
        File.WriteAllBytes(materializedPath, corrupt);
        if (string.Equals(ComputeSha256(materializedPath), expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The packed-video integrity probe did not alter the cache content.");

        // This item is board package-backed. A stale runtime hint cannot
        // legitimize the corrupt cache; the verified materialization path
        // must repair it from embedded package bytes.
        item.PackedVideoMaterializedPath = materializedPath;
        // TryEnsurePlaybackPath must return a file whose hash matches the source, even though the
        // item's hint names the corrupted cache.
        if (!playbackService.TryEnsurePlaybackPath(item, out string repairedPath)
            || !string.Equals(ComputeSha256(repairedPath), expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Same-length packed-video cache corruption was not repaired from the package.");

        // A file with the corrupted content at an unrelated path is then offered as the hint. The
        // result must be a different path and must hash to the expected value.
        string unrelatedPath = Path.Combine(outputDirectory, "packed-video-wrong-runtime-hint.mp4");
        File.WriteAllBytes(unrelatedPath, corrupt);
        item.PackedVideoMaterializedPath = unrelatedPath;
        if (!playbackService.TryEnsurePlaybackPath(item, out string packageReferenceResult)
            || string.Equals(
                Path.GetFullPath(packageReferenceResult),
                Path.GetFullPath(unrelatedPath),
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(ComputeSha256(packageReferenceResult), expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A package-backed video trusted an unrelated runtime materialization hint.");
        }
    }

    /// <summary>
    /// A package-less copied/imported video has no package to repair it, so
    /// its advertised runtime file must still pass hash validation before
    /// any playback host may use it.
    /// </summary>
    private static void VerifyTransientPlaybackHintValidation(
        string sourceVideoPath,
        string expectedHash,
        string outputDirectory)
    {
        // A copy of the source is used, so corrupting it later does not touch the input video.
        string transientPath = Path.Combine(outputDirectory, "packed-video-transient-hint.mp4");
        File.Copy(sourceVideoPath, transientPath, overwrite: true);
        // The item has an empty path and a file stamp carrying the copy's length, and it is
        // configured as a local-file video played through direct media.
        var transientItem = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, new FileInfo(transientPath).Length),
            pixelW: 560,
            pixelH: 315,
            useTiles: false,
            isMissing: false,
            isUnsupported: false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Video,
            VideoProvider = VideoProviderKind.DirectVideo,
            VideoSourceKind = VideoSourceKind.LocalFile,
            VideoPlaybackHostKind = VideoPlaybackHostKind.DirectMedia,
        };
        // Configured with the expected hash and the copy's path as its runtime file, with no
        // package path, so only the hash is available to validate the hint.
        transientItem.ConfigurePackedVideo(
            "transient-video-integrity-probe",
            null,
            Path.GetFileName(transientPath),
            "video/mp4",
            ".mp4",
            expectedHash,
            null,
            transientPath);
        using var transientService = new InRefPackageVideoPlaybackService(
            Path.Combine(outputDirectory, "packed-video-transient-hint-cache"));
        // The untouched copy must be accepted and returned under the same full path rather than
        // extracted into the service's cache folder.
        if (!transientService.TryEnsurePlaybackPath(transientItem, out string transientResult)
            || !string.Equals(
                Path.GetFullPath(transientResult), Path.GetFullPath(transientPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A valid package-less transient video hint was rejected.");
        }
        // After the copy is corrupted in place, the service must refuse it, and the item's
        // materialized path must be left empty.
        byte[] corruptedBytes = File.ReadAllBytes(transientPath);
        corruptedBytes[corruptedBytes.Length / 2] ^= 0x33;
        File.WriteAllBytes(transientPath, corruptedBytes);
        if (transientService.TryEnsurePlaybackPath(transientItem, out _)
            || !string.IsNullOrWhiteSpace(transientItem.PackedVideoMaterializedPath))
        {
            throw new InvalidDataException("A corrupt package-less transient video hint remained playable.");
        }
    }
}
