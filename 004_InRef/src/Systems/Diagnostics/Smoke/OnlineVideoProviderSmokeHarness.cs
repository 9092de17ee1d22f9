/*
 * Runs a command-line smoke test of online video support and writes a JSON report plus PNG
 * captures to an output directory. TryRunFromArgs first checks URL parsing, navigation URL
 * building and clipboard paste against fixed inputs, then shows the online video dialog. With
 * --live it also opens a main window and drives a real embedded YouTube player through play, mute
 * and loop changes, zoom, drag, the Pen tool and the Snip tool. Each check throws on failure, so
 * one catch turns any failure into exit code 1 and a failure text file, and reaching the report
 * means every executed check passed. The helpers poll while pumping the WPF dispatcher, so the UI
 * thread keeps rendering and running player callbacks during waits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Windows;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Static entry point for the smoke run, driven only through TryRunFromArgs; all its helpers are
/// private and work on the windows and controls created there.
/// </summary>
public static class OnlineVideoProviderSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively anywhere in the argument list; the argument right after it may
    /// name the output directory.
    /// </summary>
    public const string CommandLineSwitch = "--online-video-provider-smoke";

    /// <summary>
    /// The id that every accepted YouTube URL form, the hand-built navigation item and the paste
    /// checks must resolve to.
    /// </summary>
    private const string VideoId = "dQw4w9WgXcQ";

    /// <summary>
    /// Returns false and leaves exitCode at 0 when the switch is absent. Once the switch is found
    /// it always returns true, with exitCode 0 on success and 1 after any failure.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // Default success code; only the catch block changes it.
        exitCode = 0;
        // A null argument array is treated as empty, so the switch search below simply finds
        // nothing.
        var arguments = args ?? Array.Empty<string>();
        // Finds the first occurrence of the switch; its index is needed to look at the following
        // argument for the output path.
        var switchIndex = Array.FindIndex(arguments, static arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            // The smoke run did not handle this launch, so exitCode carries no meaning here.
            return false;
        }

        // Declared outside the try so the finally block can close whichever windows are still open
        // and the catch can reuse an output directory that was already resolved.
        OnlineVideoWindow? dialog = null;
        MainWindow? mainWindow = null;
        string? outputDirectory = null;
        try
        {
            // Needs a current Application. Without explicit shutdown, closing the dialog or the
            // main window during the run could end the application before the report is written.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // A following argument that does not start with "--" is taken as the output path and
            // made absolute. For example, "--online-video-provider-smoke out" uses the full path
            // of "out", while "--online-video-provider-smoke --live" falls back to the diagnostics
            // artifact folder.
            outputDirectory = switchIndex + 1 < arguments.Length &&
                              !arguments[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(arguments[switchIndex + 1])
                : GeneratedArtifactPaths.Diagnostics("OnlineVideoProviderSmoke");
            // Creates the folder and any missing parents; it succeeds when the folder already
            // exists.
            Directory.CreateDirectory(outputDirectory);

            // Without --live only the offline checks and the dialog check run, and every live
            // field of the report keeps its false or empty default.
            bool performLiveNavigation = arguments.Any(static arg => string.Equals(arg, "--live", StringComparison.OrdinalIgnoreCase));

            // If these checks throw, the catch ends the run, so reaching the report implies they
            // returned; that is why PosterFetchSecurityPassed is written as a literal true.
            VideoPosterFetchRegressionChecks.Run();

            // Six URL forms (watch, short link with a tracking query, embed, shorts, live and the
            // music host) that must all collapse to one canonical watch URL.
            string[] acceptedUrls =
            {
                "https://www.youtube.com/watch?v=dQw4w9WgXcQ",
                "https://youtu.be/dQw4w9WgXcQ?si=test",
                "https://www.youtube.com/embed/dQw4w9WgXcQ",
                "https://www.youtube.com/shorts/dQw4w9WgXcQ",
                "https://www.youtube.com/live/dQw4w9WgXcQ",
                "https://music.youtube.com/watch?v=dQw4w9WgXcQ"
            };
            // Every form must give provider, source kind, playback host kind, id and canonical URL
            // exactly as listed; the first mismatch throws and names the offending URL.
            foreach (string accepted in acceptedUrls)
            {
                if (!VideoUrlParser.TryParse(accepted, out VideoSourceDescriptor descriptor) ||
                    descriptor.Provider != VideoProviderKind.YouTube ||
                    descriptor.SourceKind != VideoSourceKind.WebEmbed ||
                    descriptor.PlaybackHostKind != VideoPlaybackHostKind.WebViewEmbed ||
                    descriptor.VideoId != VideoId ||
                    descriptor.CanonicalUrl != "https://www.youtube.com/watch?v=dQw4w9WgXcQ")
                {
                    throw new InvalidOperationException("YouTube format was not normalized correctly: " + accepted);
                }
            }

            // The privacy-enhanced embed host is checked only for provider and id, not for the
            // canonical URL or the host kinds.
            bool privacyHostAccepted = VideoUrlParser.TryParse("https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ", out VideoSourceDescriptor privacyDescriptor) &&
                                       privacyDescriptor.Provider == VideoProviderKind.YouTube &&
                                       privacyDescriptor.VideoId == VideoId;
            if (!privacyHostAccepted)
            {
                throw new InvalidOperationException("The privacy-enhanced YouTube embed URL was rejected.");
            }

            // A direct media URL with a query string must be classed as a direct video played by
            // the direct media host rather than as a web embed.
            bool directAccepted = VideoUrlParser.TryParse(
                "https://cdn.example.test/reference/demo.webm?token=abc",
                out VideoSourceDescriptor directDescriptor) &&
                directDescriptor.Provider == VideoProviderKind.DirectVideo &&
                directDescriptor.SourceKind == VideoSourceKind.DirectUrl &&
                directDescriptor.PlaybackHostKind == VideoPlaybackHostKind.DirectMedia;
            if (!directAccepted)
            {
                throw new InvalidOperationException("A supported direct online video URL was rejected.");
            }

            // A host that only begins with the YouTube domain and continues under another domain
            // must fail parsing, as must a watch URL whose id is not a valid id.
            bool spoofRejected = !VideoUrlParser.TryParse(
                "https://youtube.com.evil.test/watch?v=dQw4w9WgXcQ",
                out _);
            bool malformedRejected = !VideoUrlParser.TryParse(
                "https://www.youtube.com/watch?v=too-short",
                out _);
            // Both rejection checks share one error message, so the message alone does not tell
            // which of them failed.
            if (!spoofRejected || !malformedRejected)
            {
                throw new InvalidOperationException("Unsafe or malformed YouTube input was accepted.");
            }

            // A hand-built video item that is never added to a board; it only carries the
            // provider, kinds, id and URLs that BuildNavigationUrl reads. The 560 by 315 size
            // reappears in the paste expectations below.
            var descriptorForEmbedUrl = new ImageItemViewModel(
                string.Empty,
                new FileStamp(0, 0),
                560,
                315,
                useTiles: false,
                isMissing: false,
                isUnsupported: false)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Video,
                VideoProvider = VideoProviderKind.YouTube,
                VideoSourceKind = VideoSourceKind.WebEmbed,
                VideoPlaybackHostKind = VideoPlaybackHostKind.WebViewEmbed,
                VideoId = VideoId,
                VideoUrl = "https://www.youtube.com/watch?v=dQw4w9WgXcQ",
                VideoEmbedUrl = "https://www.youtube.com/embed/dQw4w9WgXcQ"
            };
            // Autoplay is not requested, so the URL is built for a player that waits for an
            // explicit start.
            string embedUrl = VideoProviderRegistry.BuildNavigationUrl(descriptorForEmbedUrl, autoplayRequested: false);
            // Ordinal Contains checks on the percent-encoded origin and widget_referrer query
            // values, so any change in the encoding or the order of escaped characters fails the
            // check.
            bool clientIdentity = embedUrl.Contains("origin=https%3A%2F%2Finref.app", StringComparison.Ordinal) &&
                                  embedUrl.Contains("widget_referrer=https%3A%2F%2Finref.app%2F", StringComparison.Ordinal);
            if (!clientIdentity)
            {
                throw new InvalidOperationException("The YouTube navigation URL did not include stable embed client identity.");
            }

            // A separate view model with an initial board and no startup recovery; the using block
            // disposes it once both paste checks are done.
            using (var pasteModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
            {
                // Only UnicodeText is set, so the paste has to find the URL in plain text.
                var plainTextData = new DataObject();
                plainTextData.SetData(DataFormats.UnicodeText, acceptedUrls[0]);
                // Blocks the UI thread until the paste finishes; GetResult rethrows the original
                // exception rather than wrapping it in an AggregateException.
                pasteModel.PasteFromDataObjectAsync(plainTextData, new Point(100, 200)).GetAwaiter().GetResult();
                // SingleOrDefault throws if the paste created more than one item, and gives null
                // if it created none, which then fails the check below through the
                // null-conditional comparisons.
                var plainTextVideo = pasteModel.Board.Items.SingleOrDefault();
                // The expected position is the anchor minus half of a 560 by 315 card: 100 − 280 =
                // −180 and 200 − 157.5 = 42.5. The card is expected to be centred on the paste
                // point, within 0.01.
                if (plainTextVideo?.VideoProvider != VideoProviderKind.YouTube ||
                    plainTextVideo.VideoId != VideoId ||
                    Math.Abs(plainTextVideo.X + 180.0) > 0.01 ||
                    Math.Abs(plainTextVideo.Y - 42.5) > 0.01)
                {
                    throw new InvalidOperationException("Pasting a plain-text YouTube hyperlink did not create a video card at the requested anchor.");
                }

                var htmlPasteData = new DataObject();
                // The HTML payload is a bare anchor whose href is the short-link form with a
                // query, so the paste has to pull the URL out of markup.
                htmlPasteData.SetData(DataFormats.Html, "<a href=\"" + acceptedUrls[1] + "\">Reference video</a>");
                pasteModel.PasteFromDataObjectAsync(htmlPasteData, new Point(500, 200)).GetAwaiter().GetResult();
                // LastOrDefault takes the newest item on the assumption that items are appended,
                // so the count check below confirms exactly one new card beside the first.
                var htmlAnchorVideo = pasteModel.Board.Items.LastOrDefault();
                // Only X is checked for the HTML card: 500 − 280 = 220, the same centring as the
                // plain-text case.
                if (pasteModel.Board.Items.Count != 2 ||
                    htmlAnchorVideo?.VideoProvider != VideoProviderKind.YouTube ||
                    htmlAnchorVideo.VideoId != VideoId ||
                    Math.Abs(htmlAnchorVideo.X - 220.0) > 0.01)
                {
                    throw new InvalidOperationException("Pasting an HTML YouTube hyperlink did not immediately create a video card.");
                }
            }

            // Lists the display names of providers that can play on the board; the list goes into
            // the report and is not checked for expected values.
            string[] registeredProviders = VideoProviderRegistry.RegisteredCapabilities
                .Where(static capability => capability.SupportsBoardPlayback)
                .Select(static capability => capability.DisplayName)
                .ToArray();

            // Shown at a fixed position and kept off the taskbar so window captures are repeatable
            // from run to run.
            dialog = new OnlineVideoWindow
            {
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = 40,
                Top = 40
            };
            dialog.Show();
            // Drains the dispatcher down to idle so layout and first render finish before the URL
            // is set.
            FlushRender();

            // A second flush lets the dialog's detection state update before its diagnostics
            // properties are read.
            dialog.SetUrlForDiagnostics(acceptedUrls[0]);
            FlushRender();
            // The dialog must both allow accepting the URL and report the provider name "YouTube"
            // with exact case.
            if (!dialog.CanAcceptForDiagnostics ||
                !string.Equals(dialog.DetectedProviderForDiagnostics, "YouTube", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The embed dialog did not recognize a valid YouTube link.");
            }

            // Saved at 96 DPI by CaptureWindow whether or not the live section runs.
            string dialogCapturePath = Path.Combine(outputDirectory, "online-video-dialog.png");
            CaptureWindow(dialog, dialogCapturePath);

            // Live results start false, zero or empty so an offline run reports every live check
            // as not exercised instead of passed.
            bool liveLoaded = false;
            bool liveVisualSurfaceUsed = false;
            bool livePlayerViewportStableDuringZoom = false;
            bool livePlayerStayedPlayingDuringRepeatedZoom = false;
            bool livePlayerIdentityStableDuringRepeatedZoom = false;
            bool liveMutedSettingUpdated = false;
            bool liveLoopSettingUpdated = false;
            bool livePlayerMovedLikeBoardItem = false;
            bool livePlayerStayedPlayingDuringMove = false;
            bool livePlayerFollowedMoveWithoutReload = false;
            int livePlayerSizeChangesDuringZoom = 0;
            string liveViewportBefore = string.Empty;
            string liveViewportAfter = string.Empty;
            bool penInputPassedThroughLivePlayer = false;
            bool penInkRenderedAboveLivePlayer = false;
            bool penRestoredLivePlayerInteraction = false;
            bool snipPausedLivePlayer = false;
            bool snipCapturedLiveVideoFrame = false;
            bool snipCreatedStillImage = false;
            bool snipStillMatchedPausedFrame = false;
            bool snipRestoredPlayingState = false;
            bool snipRestoredLivePlayerInteraction = false;
            bool livePlayerRejectedError153 = false;
            bool zoomSuspendedPlayer = false;
            bool suspendedPlayerWasRetained = false;
            bool zoomReturnRestoredPlayingState = false;
            bool zoomReturnKeptPlayerIdentity = false;
            string livePlayerCapturePath = string.Empty;
            string penForegroundCapturePath = string.Empty;
            string snipSurfaceCapturePath = string.Empty;

            // Everything in this branch depends on a real network player; each step throws on its
            // first failed expectation, so the flags are set to true only after their check has
            // passed.
            if (performLiveNavigation)
            {
                // The dialog is closed and cleared here so the finally block does not try to close
                // it a second time.
                dialog.Close();
                dialog = null;

                // A fixed 1180 by 720 window at a fixed position gives the zoom, drag and pixel
                // probes a predictable layout.
                mainWindow = new MainWindow(suppressUserWorkspaceState: true)
                {
                    Width = 1180,
                    Height = 720,
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = 40,
                    Top = 40
                };
                mainWindow.Show();
                FlushRender();

                // The view model and the three named board elements are required; each missing one
                // throws its own message through a throw expression.
                var liveViewModel = mainWindow.DataContext as MainViewModel ??
                    throw new InvalidOperationException("The live YouTube smoke could not resolve MainViewModel.");
                var liveBoard = mainWindow.FindName("Board") as BoardCanvas ??
                    throw new InvalidOperationException("The live YouTube smoke could not resolve BoardCanvas.");
                var liveOverlay = mainWindow.FindName("BoardVideoOverlay") as BoardVideoOverlayHost ??
                    throw new InvalidOperationException("The live YouTube smoke could not resolve BoardVideoOverlayHost.");
                var liveVisualOverlay = mainWindow.FindName("BoardVideoForeground") as BoardVideoForegroundHost ??
                    throw new InvalidOperationException("The live YouTube smoke could not resolve BoardVideoForegroundHost.");
                // The card is added at the board origin and framed so it is on screen. Autoplay is
                // turned off so that playback begins only through the explicit start further down.
                var liveVideo = liveViewModel.AddVideo(acceptedUrls[0], new Point(0, 0));
                liveVideo.VideoAllowAutoplay = false;
                liveBoard.FrameAll();
                FlushRender();
                // RequestPlayVideo returning false means playback was refused before any
                // navigation happened.
                if (!liveViewModel.RequestPlayVideo(liveVideo))
                {
                    throw new InvalidOperationException("The live YouTube player request was rejected before navigation.");
                }

                // Waits up to 15 seconds for the embedded player to report ready; a timeout throws
                // TimeoutException into the catch.
                WaitUntil(
                    () => liveOverlay.IsWebPlayerReadyForDiagnostics,
                    TimeSpan.FromSeconds(15));
                // The live player must render through the composition surface, since the zoom, Pen
                // and Snip checks below read that surface's diagnostics.
                liveVisualSurfaceUsed = liveOverlay.UsesCompositionWebViewForDiagnostics;
                if (!liveVisualSurfaceUsed)
                {
                    throw new InvalidOperationException("The live YouTube player did not use the WPF composition surface.");
                }

                // Five seconds of pumping give the page time to settle before its state is
                // inspected.
                PumpFor(TimeSpan.FromSeconds(5));
                // The inspection result is treated as text: each check below is an exact substring
                // match against its serialized form, such as an empty error field.
                var inspectionTask = liveOverlay.InspectWebPlayerForDiagnosticsAsync();
                WaitUntil(() => inspectionTask.IsCompleted, TimeSpan.FromSeconds(10));
                string playbackInspection = inspectionTask.GetAwaiter().GetResult();
                // Despite its name, this flag is true when the inspection mentions neither error
                // 153 nor a configuration error and reports an empty error field.
                livePlayerRejectedError153 = !playbackInspection.Contains("Error 153", StringComparison.OrdinalIgnoreCase) &&
                                             !playbackInspection.Contains("configuration error", StringComparison.OrdinalIgnoreCase) &&
                                             playbackInspection.Contains("\"error\":\"\"", StringComparison.OrdinalIgnoreCase);
                // The inspection must report both a player object and a ready value of "true"
                // written as a string.
                liveLoaded = playbackInspection.Contains("\"player\":true", StringComparison.OrdinalIgnoreCase) &&
                             playbackInspection.Contains("\"ready\":\"true\"", StringComparison.OrdinalIgnoreCase);
                if (!livePlayerRejectedError153 || !liveLoaded)
                {
                    // The whole inspection text goes into the message so a failed run shows what
                    // the page reported.
                    throw new InvalidOperationException("The live YouTube embed was not healthy: " + playbackInspection);
                }

                // Kept as a reference for the identity checks; a different object afterwards means
                // the player was rebuilt.
                object playerInstance = liveOverlay.PlayerInstanceForDiagnostics ??
                    throw new InvalidOperationException("The live YouTube player had no stable instance for settings testing.");

                // Board-video Mute and Loop settings must update the live player
                // without replacing it.
                liveVideo.VideoMuted = true;
                // Both settings are changed before waiting, so one poll must see the muted and
                // loop values together.
                liveVideo.VideoLoop = true;
                string mutedInspection = WaitForWebPlayerSettings(
                    liveOverlay,
                    expectedMuted: true,
                    expectedLoop: true,
                    TimeSpan.FromSeconds(5));
                // Turns both settings back off and waits for the player to report false for each.
                liveVideo.VideoMuted = false;
                liveVideo.VideoLoop = false;
                string unmutedInspection = WaitForWebPlayerSettings(
                    liveOverlay,
                    expectedMuted: false,
                    expectedLoop: false,
                    TimeSpan.FromSeconds(5));
                // Compared only after both round trips, so a rebuild during either one is caught.
                if (!ReferenceEquals(playerInstance, liveOverlay.PlayerInstanceForDiagnostics))
                {
                    throw new InvalidOperationException(
                        "Changing live YouTube mute/loop settings replaced the player. " +
                        $"enabled={mutedInspection}; disabled={unmutedInspection}");
                }
                // Both flags become true together because a single identity check covers mute and
                // loop.
                liveMutedSettingUpdated = true;
                liveLoopSettingUpdated = true;

                // With autoplay disabled, the board video starts playing only
                // on an explicit play request.
                liveVideo.VideoMuted = true;
                // Loop stays false from the previous step; this waits until the player reports
                // muted before it is started.
                WaitForWebPlayerSettings(
                    liveOverlay,
                    expectedMuted: true,
                    expectedLoop: false,
                    TimeSpan.FromSeconds(5));
                // The start task is given 5 seconds to complete, then the player is polled for up
                // to 8 seconds until it reports state 1, the playing state in the player API. A
                // 3-second timeout on any single inspection is thrown straight out instead of
                // being retried.
                var autoplayStart = liveOverlay.StartWebPlayerForDiagnosticsAsync();
                WaitUntil(() => autoplayStart.IsCompleted, TimeSpan.FromSeconds(5));
                WaitUntil(
                    () =>
                    {
                        var inspect = liveOverlay.InspectWebPlayerForDiagnosticsAsync();
                        WaitUntil(() => inspect.IsCompleted, TimeSpan.FromSeconds(3));
                        return inspect.GetAwaiter().GetResult()
                            .Contains("\"state\":1", StringComparison.OrdinalIgnoreCase);
                    },
                    TimeSpan.FromSeconds(8));
                // 350 milliseconds of pumping let a playing frame reach the window before it is
                // captured.
                livePlayerCapturePath = Path.Combine(outputDirectory, "youtube-live-player.png");
                PumpFor(TimeSpan.FromMilliseconds(350));
                CaptureWindow(mainWindow, livePlayerCapturePath);

                // Camera zoom must neither reload nor pause the live provider
                // player. Exercise several controlled zoom cycles and compare
                // the retained provider instance, active item id and actual
                // playback state around each one.
                ProbeUninterruptedWebPlaybackDuringRepeatedZoom(
                    liveBoard,
                    liveOverlay,
                    liveViewModel,
                    liveVideo);
                // The probe throws on any failed cycle, so returning means playback and identity
                // held through every zoom step.
                livePlayerStayedPlayingDuringRepeatedZoom = true;
                livePlayerIdentityStableDuringRepeatedZoom = true;

                // Board zoom must transform the player frame while the browser
                // viewport keeps its size and raises no resize events.
                var stableWebSurface = ProbeStableWebSurfaceDuringZoom(
                    liveBoard,
                    liveOverlay,
                    liveVideo);
                // The size change count is copied into the report even though the probe has
                // already required it to be zero.
                livePlayerViewportStableDuringZoom = true;
                livePlayerSizeChangesDuringZoom = stableWebSurface.SizeChanges;
                liveViewportBefore = stableWebSurface.ViewportBefore;
                liveViewportAfter = stableWebSurface.ViewportAfter;

                // Moving a live card must go through the ordinary board drag
                // path, while playback neither pauses nor is rebuilt and the
                // player frame follows the moved placement.
                ProbeLiveVideoSelectionDrag(liveBoard, liveOverlay, liveViewModel, liveVideo);
                // Set only after the drag probe returned without throwing.
                livePlayerMovedLikeBoardItem = true;
                livePlayerStayedPlayingDuringMove = true;
                livePlayerFollowedMoveWithoutReload = true;

                // The foreground compositor must sit above the player without
                // taking input.
                if (!liveBoard.TryGetVideoOverlayPlacement(liveVideo, out Rect probeRect, out double probeZoom) ||
                    probeRect.IsEmpty ||
                    !liveViewModel.VideoOverlayState.IsVisible ||
                    liveViewModel.VideoOverlayState.IsSuspended ||
                    liveVisualOverlay.IsHitTestVisible ||
                    Panel.GetZIndex(liveVisualOverlay) <= Panel.GetZIndex(liveOverlay))
                {
                    // Reached when the card has no placement or an empty one, the overlay state is
                    // hidden or suspended, the foreground host takes hit tests, or the foreground
                    // host is not above the player host in z-order.
                    throw new InvalidOperationException("The live-video foreground compositor was not active above the player.");
                }

                // Maps the board origin into the foreground host's coordinates and adds the centre
                // of the card placement, so the probe point lands on the card centre in the
                // captured bitmap's space.
                var visualOffset = liveBoard.TranslatePoint(new Point(0, 0), liveVisualOverlay);
                var probePoint = new Point(
                    visualOffset.X + probeRect.X + probeRect.Width * 0.5,
                    visualOffset.Y + probeRect.Y + probeRect.Height * 0.5);
                // Read once and reused for both pixel counts, so the baseline and the ink count
                // scan the same pixel window.
                DpiScale capturedVisualDpi = VisualTreeHelper.GetDpi(liveVisualOverlay);
                // Before any stroke is added, no magenta may be found at the card centre; the
                // foreground check below requires a baseline of zero.
                int baselineProbePixels = CountMagentaProbePixels(
                    CaptureElement(liveVisualOverlay),
                    probePoint,
                    capturedVisualDpi);

                // The Pen tool must make the browser surface input-transparent.
                liveViewModel.PenToolEnabled = true;
                // 280 milliseconds of pumping give the overlay time to sync with the tool change
                // before input transparency is read.
                PumpFor(TimeSpan.FromMilliseconds(280));
                // The Pen tool must switch the host into board-tool pass-through and turn off its
                // hit testing.
                penInputPassedThroughLivePlayer =
                    liveOverlay.BoardToolInputPassThroughForDiagnostics &&
                    !liveOverlay.IsHitTestVisible;
                if (!penInputPassedThroughLivePlayer)
                {
                    throw new InvalidOperationException("The Pen tool did not make the live player input-transparent after more than two overlay sync ticks.");
                }

                // The stroke runs across the middle half of the card at its vertical centre. For
                // world bounds 0 to 560 by 0 to 315 it goes from (140, 157.5) to (420, 157.5),
                // crossing the probe point.
                Rect boardWorldBounds = liveVideo.WorldBounds;
                var strokeStart = new Point(
                    boardWorldBounds.Left + boardWorldBounds.Width * 0.25,
                    boardWorldBounds.Top + boardWorldBounds.Height * 0.50);
                var strokeEnd = new Point(
                    boardWorldBounds.Left + boardWorldBounds.Width * 0.75,
                    strokeStart.Y);
                // Sized to the horizontal span of the stroke, rounded up, at least 1 pixel wide
                // and 1 pixel high.
                var ordinaryItem = new ImageItemViewModel(
                    string.Empty,
                    new FileStamp(0, 0),
                    Math.Max(1, (int)Math.Ceiling(strokeEnd.X - strokeStart.X)),
                    1,
                    useTiles: false,
                    isMissing: false,
                    isUnsupported: false)
                {
                    // Opaque magenta matches the probe thresholds. The width is 6% of the card's
                    // shorter side with a floor of 8, so a 560 by 315 card gives 18.9. NextZ is
                    // meant to put the stroke above the video, which is checked just below.
                    Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                    Name = "Live video foreground smoke probe",
                    X = strokeStart.X,
                    Y = strokeStart.Y,
                    Z = liveViewModel.Board.NextZ(),
                    Scale = 1,
                    Opacity = 1,
                    StrokeColorArgb = 0xFFFF00FFu,
                    StrokeWidthPx = Math.Max(8, Math.Min(boardWorldBounds.Width, boardWorldBounds.Height) * 0.06),
                    StrokeStraightLine = true
                };
                // The points are local to X and Y, so the line starts at the item's position and
                // runs right along its own width.
                ordinaryItem.SetStrokeLocalPoints(new[] { new Point(0, 0), new Point(strokeEnd.X - strokeStart.X, 0) });
                // The stroke must be ordered above the active video, or the foreground check would
                // test the wrong layer.
                if (ordinaryItem.Z <= liveVideo.Z)
                {
                    throw new InvalidOperationException("The Pen foreground probe was not ordered above the active video.");
                }

                // Added as a committed board item; the pixel check below then needs the foreground
                // compositor to draw it above the player.
                liveViewModel.Board.Add(ordinaryItem, false, false);
                PumpFor(TimeSpan.FromMilliseconds(280));
                penForegroundCapturePath = Path.Combine(outputDirectory, "youtube-pen-foreground.png");
                int foregroundProbePixels = CountMagentaProbePixels(
                    CaptureElement(liveVisualOverlay, penForegroundCapturePath),
                    probePoint,
                    capturedVisualDpi);
                // Magenta must be absent before the stroke and appear in at least 4 pixels of the
                // scanned window after it.
                penInkRenderedAboveLivePlayer = baselineProbePixels == 0 && foregroundProbePixels >= 4;
                if (!penInkRenderedAboveLivePlayer)
                {
                    throw new InvalidOperationException(
                        $"A committed Pen stroke was not rendered by the foreground compositor above the live player: " +
                        $"baseline={baselineProbePixels}, ink={foregroundProbePixels}.");
                }

                // A full-window composite saved for inspection only; nothing in the run reads it
                // back.
                string penComposite = Path.Combine(outputDirectory, "youtube-pen-over-video.png");
                CaptureWindow(mainWindow, penComposite);

                // Leaving the Pen tool must undo both changes made when it was enabled.
                liveViewModel.PenToolEnabled = false;
                PumpFor(TimeSpan.FromMilliseconds(280));
                penRestoredLivePlayerInteraction =
                    !liveOverlay.BoardToolInputPassThroughForDiagnostics &&
                    liveOverlay.IsHitTestVisible;
                if (!penRestoredLivePlayerInteraction)
                {
                    throw new InvalidOperationException("Leaving the Pen tool did not restore live-player interaction.");
                }

                // Removes the probe stroke, then waits up to 8 seconds for state 1 to confirm the
                // player is playing before the Snip tool is enabled.
                liveViewModel.Board.Remove(ordinaryItem, false);
                PumpFor(TimeSpan.FromMilliseconds(120));
                string playingBeforeSnip = WaitForWebPlayerState(liveOverlay, 1, TimeSpan.FromSeconds(8));
                // Baseline for the live frame counter; the two Snip checks each require exactly
                // one more capture.
                int captureCountBeforeSnip = liveOverlay.LiveFrameCaptureCountForDiagnostics;

                // Snip requires the playing provider surface to be paused
                // before real captures, while the video model remains active
                // and the board stays interactive.
                liveViewModel.SnipToolEnabled = true;
                // Waits for state 2, the paused state in the player API. Snip must pause playback
                // while still routing input to the board.
                PumpFor(TimeSpan.FromMilliseconds(280));
                string pausedForSnip = WaitForWebPlayerState(liveOverlay, 2, TimeSpan.FromSeconds(8));
                // Combines pass-through, no hit testing on the host and the paused state from the
                // inspection.
                snipPausedLivePlayer =
                    liveOverlay.BoardToolInputPassThroughForDiagnostics &&
                    !liveOverlay.IsHitTestVisible &&
                    pausedForSnip.Contains("\"state\":2", StringComparison.OrdinalIgnoreCase);
                if (!snipPausedLivePlayer)
                {
                    throw new InvalidOperationException(
                        "The Snip tool did not pause the playing live player and pass input through to the board: " +
                        $"before={playingBeforeSnip}, after={pausedForSnip}");
                }

                // The board surface capture can be null; it is saved only when present, and a null
                // capture fails the check below.
                BitmapSource? snipBaseSurface = liveBoard.CaptureSnipBoardSurfaceForDiagnostics();
                snipSurfaceCapturePath = Path.Combine(outputDirectory, "youtube-snip-board-surface.png");
                if (snipBaseSurface is not null)
                {
                    SaveBitmap(snipBaseSurface, snipSurfaceCapturePath);
                }

                // The surface must exist, the board must report that it used a live video frame,
                // and the frame counter must have risen by exactly one.
                snipCapturedLiveVideoFrame =
                    snipBaseSurface is not null &&
                    liveBoard.LastSnipUsedLiveVideoFrameForDiagnostics &&
                    liveOverlay.LiveFrameCaptureCountForDiagnostics == captureCountBeforeSnip + 1;
                if (!snipCapturedLiveVideoFrame)
                {
                    throw new InvalidOperationException(
                        "The Snip board capture did not substitute exactly one real live-video frame.");
                }

                // An inner region inset by 15% on every side, covering 70% of each dimension. For
                // a 560 by 315 placement the inset is 84 and 47.25.
                Rect snipSelection = new(
                    probeRect.X + probeRect.Width * 0.15,
                    probeRect.Y + probeRect.Height * 0.15,
                    probeRect.Width * 0.70,
                    probeRect.Height * 0.70);
                // Creating the still must take exactly one more live frame capture.
                int captureCountBeforeCreation = liveOverlay.LiveFrameCaptureCountForDiagnostics;
                ImageItemViewModel? createdSnip = liveBoard.CreateSnipFromScreenRectForDiagnostics(snipSelection);
                // The still must be an image item above the video and larger than 8 pixels on both
                // sides.
                snipCreatedStillImage =
                    createdSnip is not null &&
                    createdSnip.Kind == ImageItemViewModel.BoardObjectKind.Image &&
                    createdSnip.Z > liveVideo.Z &&
                    createdSnip.PixelWidth > 8 &&
                    createdSnip.PixelHeight > 8 &&
                    liveOverlay.LiveFrameCaptureCountForDiagnostics == captureCountBeforeCreation + 1;
                if (!snipCreatedStillImage)
                {
                    throw new InvalidOperationException("Snip did not create a board image still from the paused live-video frame.");
                }

                // snipBaseSurface cannot be null here because the frame check above required it.
                // The crop of that surface is the reference the created still is compared with.
                BitmapSource expectedSnip = CropBitmapForSelection(
                    snipBaseSurface!,
                    liveBoard,
                    snipSelection);
                // The created still is read back from its file so the comparison uses the pixels
                // actually saved.
                BitmapSource actualSnip = LoadBitmapFromFile(createdSnip!.Path);
                // The value returned through the out parameter is measured on the created still,
                // the second argument, though it is stored in a variable named for the expected
                // crop.
                double snipMatchDifference = MeanNormalizedRgbDifference(
                    expectedSnip,
                    actualSnip,
                    out int expectedLumaRange);
                // A mean channel difference of at most 18 out of 255, plus a brightness spread of
                // at least 12, so a flat still cannot pass by matching a flat region.
                snipStillMatchedPausedFrame =
                    snipMatchDifference <= 18.0 &&
                    expectedLumaRange >= 12;
                if (!snipStillMatchedPausedFrame)
                {
                    throw new InvalidOperationException(
                        "The created Snip still did not match the paused video region: " +
                        $"meanDifference={snipMatchDifference:F2}, lumaRange={expectedLumaRange}.");
                }

                // Removes the still, turns Snip off and waits for state 1, so leaving the tool
                // must resume playback.
                liveViewModel.Board.Remove(createdSnip!, false);
                liveViewModel.SnipToolEnabled = false;
                PumpFor(TimeSpan.FromMilliseconds(280));
                string resumedAfterSnip = WaitForWebPlayerState(liveOverlay, 1, TimeSpan.FromSeconds(8));
                snipRestoredPlayingState = resumedAfterSnip.Contains("\"state\":1", StringComparison.OrdinalIgnoreCase);
                // Host input must be restored, the reverse of the pass-through state that Snip
                // set.
                snipRestoredLivePlayerInteraction =
                    !liveOverlay.BoardToolInputPassThroughForDiagnostics &&
                    liveOverlay.IsHitTestVisible;
                if (!snipRestoredPlayingState || !snipRestoredLivePlayerInteraction)
                {
                    throw new InvalidOperationException(
                        "Leaving the Snip tool did not restore playback and live-player interaction: " +
                        resumedAfterSnip);
                }

                // The player reference and active id are recorded before zooming away, so the
                // return check can demand the same player and the same item.
                object playerBeforeZoomSuspension = liveOverlay.PlayerInstanceForDiagnostics;
                System.Guid activeVideoIdBeforeZoomSuspension = liveViewModel.VideoPlayback.ActiveItem?.Id ?? Guid.Empty;
                // After the loop the counter equals the number of zoom-outs performed. If the
                // first zoom already suspends playback the loop ends with 1; it stops at 5 zooms
                // at most.
                int zoomOutCycles = 0;
                for (; zoomOutCycles < 5 && !liveViewModel.VideoPlayback.IsSuspended; zoomOutCycles++)
                {
                    // Each step is a −960 wheel delta at the board centre, followed by 650
                    // milliseconds of pumping.
                    liveBoard.ZoomAtScreenPoint(
                        -960,
                        new Point(liveBoard.ActualWidth * 0.5, liveBoard.ActualHeight * 0.5));
                    PumpFor(TimeSpan.FromMilliseconds(650));
                }

                // If five zoom-outs did not suspend playback, this waits 5 more seconds and then
                // times out.
                WaitUntil(
                    () => liveViewModel.VideoPlayback.IsSuspended,
                    TimeSpan.FromSeconds(5));

                // Pumps briefly, then runs one inspection that must report state 2, paused.
                PumpFor(TimeSpan.FromMilliseconds(350));
                var pausedInspectionTask = liveOverlay.InspectWebPlayerForDiagnosticsAsync();
                WaitUntil(() => pausedInspectionTask.IsCompleted, TimeSpan.FromSeconds(5));
                string suspendedPlaybackInspection = pausedInspectionTask.GetAwaiter().GetResult();
                zoomSuspendedPlayer =
                    suspendedPlaybackInspection.Contains("\"state\":2", StringComparison.OrdinalIgnoreCase);
                // A suspended player must stay ready rather than being torn down.
                suspendedPlayerWasRetained = liveOverlay.IsWebPlayerReadyForDiagnostics;
                if (!zoomSuspendedPlayer || !suspendedPlayerWasRetained)
                {
                    throw new InvalidOperationException(
                        "Zoom-away did not pause and retain the live player: " +
                        suspendedPlaybackInspection);
                }

                // Zooms back in by the same number of +960 steps at the same centre, returning the
                // camera to where suspension began.
                for (int zoomInCycle = 0; zoomInCycle < zoomOutCycles; zoomInCycle++)
                {
                    liveBoard.ZoomAtScreenPoint(
                        960,
                        new Point(liveBoard.ActualWidth * 0.5, liveBoard.ActualHeight * 0.5));
                    PumpFor(TimeSpan.FromMilliseconds(650));
                }

                // Suspension must lift within 5 seconds of the camera's return.
                WaitUntil(
                    () => !liveViewModel.VideoPlayback.IsSuspended,
                    TimeSpan.FromSeconds(5));

                // After resuming, the player must report state 1 within 8 seconds.
                string resumedPlaybackInspection = WaitForWebPlayerState(
                    liveOverlay,
                    1,
                    TimeSpan.FromSeconds(8));
                zoomReturnRestoredPlayingState =
                    resumedPlaybackInspection.Contains("\"state\":1", StringComparison.OrdinalIgnoreCase);
                // A Guid.Empty id recorded before the zoom means there was no active item and
                // fails the check even if later ids match.
                zoomReturnKeptPlayerIdentity =
                    activeVideoIdBeforeZoomSuspension != Guid.Empty &&
                    liveViewModel.VideoPlayback.ActiveItem?.Id == activeVideoIdBeforeZoomSuspension &&
                    ReferenceEquals(
                        playerBeforeZoomSuspension,
                        liveOverlay.PlayerInstanceForDiagnostics);
                if (!zoomReturnRestoredPlayingState || !zoomReturnKeptPlayerIdentity)
                {
                    throw new InvalidOperationException(
                        "Returning to a zoom-suspended YouTube video did not restore " +
                        "the retained player: " +
                        $"playing={zoomReturnRestoredPlayingState}, " +
                        $"samePlayer={zoomReturnKeptPlayerIdentity}, " +
                        $"inspection={resumedPlaybackInspection}");
                }

                // Playback is stopped without an announcement and the board's dirty flag is
                // cleared before the window closes.
                liveViewModel.StopActiveVideoPlayback(announce: false);
                liveViewModel.Board.IsDirty = false;
                // Cleared so the finally block skips a second Close.
                mainWindow.Close();
                mainWindow = null;
            }

            // The offline flags written as literal true are reached only when their checks did not
            // throw; the live fields hold either checked results or their untouched defaults.
            var report = new Report
            {
                RegisteredProviderCount = registeredProviders.Length,
                RegisteredProviders = registeredProviders,
                AcceptedYouTubeFormatCount = acceptedUrls.Length,
                PrivacyEnhancedEmbedPassed = privacyHostAccepted,
                DirectVideoUrlPassed = directAccepted,
                HostSpoofRejected = spoofRejected,
                InvalidIdRejected = malformedRejected,
                PosterFetchSecurityPassed = true,
                EmbedClientIdentityPassed = clientIdentity,
                DialogRecognizedYouTube = true,
                PlainTextPastePassed = true,
                HtmlHyperlinkPastePassed = true,
                LivePlayerLoaded = liveLoaded,
                LivePlayerUsedCompositionSurface = liveVisualSurfaceUsed,
                LivePlayerViewportStayedStableDuringZoom = livePlayerViewportStableDuringZoom,
                LivePlayerStayedPlayingDuringRepeatedZoom = livePlayerStayedPlayingDuringRepeatedZoom,
                LivePlayerIdentityStayedStableDuringRepeatedZoom = livePlayerIdentityStableDuringRepeatedZoom,
                LiveMuteSettingUpdatedWithoutReload = liveMutedSettingUpdated,
                LiveLoopSettingUpdatedWithoutReload = liveLoopSettingUpdated,
                LivePlayerMovedLikeBoardItem = livePlayerMovedLikeBoardItem,
                LivePlayerStayedPlayingDuringMove = livePlayerStayedPlayingDuringMove,
                LivePlayerFollowedMoveWithoutReload = livePlayerFollowedMoveWithoutReload,
                LivePlayerSizeChangesDuringZoom = livePlayerSizeChangesDuringZoom,
                LivePlayerViewportBeforeZoom = liveViewportBefore,
                LivePlayerViewportAfterZoom = liveViewportAfter,
                PenInputPassedThroughLivePlayer = penInputPassedThroughLivePlayer,
                PenInkRenderedAboveLivePlayer = penInkRenderedAboveLivePlayer,
                PenRestoredLivePlayerInteraction = penRestoredLivePlayerInteraction,
                SnipPausedLivePlayer = snipPausedLivePlayer,
                SnipCapturedLiveVideoFrame = snipCapturedLiveVideoFrame,
                SnipCreatedStillImage = snipCreatedStillImage,
                SnipStillMatchedPausedFrame = snipStillMatchedPausedFrame,
                SnipRestoredPlayingState = snipRestoredPlayingState,
                SnipRestoredLivePlayerInteraction = snipRestoredLivePlayerInteraction,
                LivePlayerRejectedError153 = livePlayerRejectedError153,
                ZoomAwayPausedPlayer = zoomSuspendedPlayer,
                SuspendedPlayerWasRetained = suspendedPlayerWasRetained,
                ZoomReturnRestoredPlayingState = zoomReturnRestoredPlayingState,
                ZoomReturnKeptPlayerIdentity = zoomReturnKeptPlayerIdentity,
                LivePlayerCapturePath = livePlayerCapturePath,
                PenForegroundCapturePath = penForegroundCapturePath,
                SnipSurfaceCapturePath = snipSurfaceCapturePath,
                DialogCapturePath = dialogCapturePath
            };
            // Indented JSON whose keys are the Report property names as written, since no naming
            // policy is set.
            File.WriteAllText(
                Path.Combine(outputDirectory, "online-video-provider-smoke-report.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            // The success line and the output folder go to standard output; the exit code still
            // comes from exitCode.
            Console.WriteLine("ONLINE VIDEO PROVIDER SMOKE PASSED: " + outputDirectory);
        }
        catch (Exception ex)
        {
            // The full exception, including its stack, goes to standard error.
            Console.Error.WriteLine($"ONLINE VIDEO PROVIDER SMOKE FAILED: {ex}");
            try
            {
                // Falls back to the default diagnostics folder when the failure came before the
                // output directory was resolved.
                string fallback = outputDirectory ?? GeneratedArtifactPaths.Diagnostics(
                    "OnlineVideoProviderSmoke");
                Directory.CreateDirectory(fallback);
                File.WriteAllText(
                    Path.Combine(fallback, "online-video-provider-smoke-failure.txt"),
                    ex.ToString());
            }
            catch
            {
                // Preserve the primary validation exception.
            }
            // Set after the failure file attempt, so the run ends with code 1 even if writing that
            // file failed.
            exitCode = 1;
        }
        finally
        {
            // Each window is closed in its own try so a failing close of one window does not skip
            // the other.
            try
            {
                dialog?.Close();
            }
            catch
            {
                // Ignore cleanup failures while preserving the primary exit.
            }
            try
            {
                mainWindow?.Close();
            }
            catch
            {
                // MainWindow may already be closed; preserve the primary exit.
            }
        }

        // Reached after success and after a handled failure alike; the caller learns which from
        // exitCode.
        return true;
    }
    /// <summary>
    /// Zooms in by 120 and back out by 120 at the card centre, pumping 220 milliseconds after each
    /// step. The positioned frame must change width by more than 1 DIP during the zoom-in. The
    /// browser's logical and actual sizes must stay within 0.01 of each other and of their starting
    /// values, no size-changed events may arrive, and the viewport text must read the same before,
    /// during and after. Any failure throws with every measurement; otherwise the event count and
    /// the viewport strings are returned.
    /// </summary>
    private static StableWebSurfaceProbe ProbeStableWebSurfaceDuringZoom(
        BoardCanvas boardCanvas,
        BoardVideoOverlayHost overlayHost,
        ImageItemViewModel item)
    {
        PumpFor(TimeSpan.FromMilliseconds(250));
        Size actualBefore = overlayHost.WebViewActualSizeForDiagnostics;
        Size logicalBefore = overlayHost.WebViewLogicalSizeForDiagnostics;
        Rect frameBefore = overlayHost.PositionedFrameBoundsForDiagnostics;
        int eventsBefore = overlayHost.WebViewSizeChangedCountForDiagnostics;
        string viewportBefore = ReadWebViewport(overlayHost);

        if (!boardCanvas.TryGetVideoOverlayPlacement(item, out Rect placement, out _))
        {
            throw new InvalidOperationException("The live YouTube card had no board placement for its stable-surface probe.");
        }

        var screenCenter = new Point(
            placement.X + placement.Width * 0.5,
            placement.Y + placement.Height * 0.5);
        if (!boardCanvas.ZoomAtScreenPoint(120, screenCenter))
        {
            throw new InvalidOperationException("The live YouTube stable-surface probe could not start zooming in.");
        }

        PumpFor(TimeSpan.FromMilliseconds(220));
        Rect frameDuringIn = overlayHost.PositionedFrameBoundsForDiagnostics;
        Size actualDuringIn = overlayHost.WebViewActualSizeForDiagnostics;
        string viewportDuringIn = ReadWebViewport(overlayHost);

        if (!boardCanvas.ZoomAtScreenPoint(-120, screenCenter))
        {
            throw new InvalidOperationException("The live YouTube stable-surface probe could not start zooming out.");
        }

        PumpFor(TimeSpan.FromMilliseconds(220));
        Size actualAfter = overlayHost.WebViewActualSizeForDiagnostics;
        int sizeChanges = overlayHost.WebViewSizeChangedCountForDiagnostics - eventsBefore;
        string viewportAfter = ReadWebViewport(overlayHost);

        bool transformingFrame = !frameBefore.IsEmpty && !frameDuringIn.IsEmpty &&
                                 Math.Abs(frameDuringIn.Width - frameBefore.Width) > 1d;
        bool logicalSurfaceStable = NearSize(logicalBefore, actualBefore) &&
                                    NearSize(actualBefore, actualDuringIn) &&
                                    NearSize(actualBefore, actualAfter);
        bool viewportStable = string.Equals(viewportBefore, viewportDuringIn, StringComparison.Ordinal) &&
                             string.Equals(viewportBefore, viewportAfter, StringComparison.Ordinal);
        if (!transformingFrame || !logicalSurfaceStable || sizeChanges != 0 || !viewportStable)
        {
            throw new InvalidOperationException(
                "The live YouTube browser viewport resized while the board zoomed: " +
                $"frameChanged={transformingFrame}, logical={logicalBefore}, before={actualBefore}, during={actualDuringIn}, after={actualAfter}, " +
                $"sizeChanges={sizeChanges}, viewportBefore={viewportBefore}, viewportDuring={viewportDuringIn}, viewportAfter={viewportAfter}.");
        }

        return new StableWebSurfaceProbe(sizeChanges, viewportBefore, viewportAfter);
    }

    /// <summary>
    /// Moves the active card by (54, 32) through the overlay's diagnostics drag, then waits up to 5
    /// seconds for state 1. The card's interaction position must move more than 1 DIP (the full
    /// offset is about 62.8), it must be selected, and the drag promotion counter must rise. The
    /// same active item and player must still be playing and not suspended. The positioned frame
    /// must match the new placement mapped into overlay coordinates within 1 DIP on every edge,
    /// after at least one geometry sync.
    /// </summary>
    private static void ProbeLiveVideoSelectionDrag(
        BoardCanvas boardCanvas,
        BoardVideoOverlayHost overlayHost,
        MainViewModel viewModel,
        ImageItemViewModel item)
    {
        object playerInstance = overlayHost.PlayerInstanceForDiagnostics ??
            throw new InvalidOperationException("The playing YouTube video had no player instance before movement.");
        Guid activeItemId = viewModel.VideoPlayback.ActiveItem?.Id ?? Guid.Empty;
        Point pointerBefore = item.InteractionPosition;
        int promotionsBefore = overlayHost.LiveVideoDragPromotionCountForDiagnostics;
        int syncsBefore = overlayHost.ItemGeometryPlacementSyncCountForDiagnostics;

        bool movementStarted = overlayHost.MoveActiveVideoByForDiagnostics(new Vector(54, 32));
        if (!movementStarted)
        {
            throw new InvalidOperationException("The playing YouTube video could not enter the ordinary board selection drag path.");
        }

        PumpFor(TimeSpan.FromMilliseconds(350));
        string inspection = WaitForWebPlayerState(overlayHost, expectedState: 1, TimeSpan.FromSeconds(5));
        bool movedByPointerDelta = (item.InteractionPosition - pointerBefore).Length > 1.0 &&
                                  item.IsSelected &&
                                  overlayHost.LiveVideoDragPromotionCountForDiagnostics > promotionsBefore;
        bool retainedPlayback = activeItemId != Guid.Empty &&
                               viewModel.VideoPlayback.ActiveItem?.Id == activeItemId &&
                               viewModel.VideoPlayback.IsActiveItem(item) &&
                               !viewModel.VideoPlayback.IsSuspended &&
                               ReferenceEquals(playerInstance, overlayHost.PlayerInstanceForDiagnostics) &&
                               inspection.Contains("\"state\":1", StringComparison.OrdinalIgnoreCase);

        if (!boardCanvas.TryGetVideoOverlayPlacement(item, out Rect movedPlacement, out _))
        {
            throw new InvalidOperationException("The moved YouTube card no longer had a board placement.");
        }

        Point visualOrigin = boardCanvas.TranslatePoint(new Point(0, 0), overlayHost);
        Rect expectedBounds = new(
            visualOrigin.X + movedPlacement.X,
            visualOrigin.Y + movedPlacement.Y,
            movedPlacement.Width,
            movedPlacement.Height);
        Rect actualBounds = overlayHost.PositionedFrameBoundsForDiagnostics;
        double edgeError = Math.Max(
            Math.Max(Math.Abs(expectedBounds.Left - actualBounds.Left), Math.Abs(expectedBounds.Top - actualBounds.Top)),
            Math.Max(Math.Abs(expectedBounds.Right - actualBounds.Right), Math.Abs(expectedBounds.Bottom - actualBounds.Bottom)));
        bool followedMovement = overlayHost.ItemGeometryPlacementSyncCountForDiagnostics > syncsBefore &&
                                !actualBounds.IsEmpty &&
                                edgeError <= 1.0;
        if (!movedByPointerDelta || !retainedPlayback || !followedMovement)
        {
            throw new InvalidOperationException(
                "The playing YouTube video did not behave like an ordinary board item while moving: " +
                $"moved={movedByPointerDelta}, retainedPlaying={retainedPlayback}, followed={followedMovement}, " +
                $"edgeError={edgeError:0.###}, inspection={inspection}");
        }
    }

    /// <summary>
    /// Runs three zoom-in and zoom-out pairs of ±960 around the card centre, checking after every
    /// step through AssertControlledZoomPreservesPlayback. The player reference, active id and
    /// suspend count are captured once before the first step, so a pause that resumed again before
    /// a check still shows up as a changed suspend count. The pivot is computed once from the
    /// starting placement and reused for all six steps.
    /// </summary>
    private static void ProbeUninterruptedWebPlaybackDuringRepeatedZoom(
        BoardCanvas boardCanvas,
        BoardVideoOverlayHost overlayHost,
        MainViewModel viewModel,
        ImageItemViewModel item)
    {
        if (!boardCanvas.TryGetVideoOverlayPlacement(item, out Rect placement, out _))
        {
            throw new InvalidOperationException("The playing YouTube video had no board placement for repeated zoom.");
        }

        object playerInstance = overlayHost.PlayerInstanceForDiagnostics ??
            throw new InvalidOperationException("The playing YouTube video had no live player instance before repeated zoom.");
        Guid activeItemId = viewModel.VideoPlayback.ActiveItem?.Id ?? Guid.Empty;
        int suspendCount = viewModel.VideoPlayback.SuspendCount;
        Point videoCenter = new Point(
            placement.X + placement.Width * 0.5,
            placement.Y + placement.Height * 0.5);

        for (int cycle = 0; cycle < 3; cycle++)
        {
            AssertControlledZoomPreservesPlayback(
                boardCanvas,
                overlayHost,
                viewModel,
                item,
                playerInstance,
                activeItemId,
                suspendCount,
                videoCenter,
                wheelDelta: 960,
                direction: "in",
                cycle);

            AssertControlledZoomPreservesPlayback(
                boardCanvas,
                overlayHost,
                viewModel,
                item,
                playerInstance,
                activeItemId,
                suspendCount,
                videoCenter,
                wheelDelta: -960,
                direction: "out",
                cycle);
        }
    }

    /// <summary>
    /// Waits up to 5 seconds for the viewport inspection while pumping, then returns its text; a
    /// timeout throws instead of returning partial data.
    /// </summary>
    private static string ReadWebViewport(BoardVideoOverlayHost overlayHost)
    {
        Task<string> inspection = overlayHost.InspectWebViewportForDiagnosticsAsync();
        WaitUntil(() => inspection.IsCompleted, TimeSpan.FromSeconds(5));
        return inspection.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Polls the player until its inspection contains the expected state marker, for example
    /// "state":1 for playing, and returns the last inspection text. Each poll may take up to 3
    /// seconds, and a poll that times out throws out of the outer wait rather than being retried.
    /// Missing the marker within the timeout throws TimeoutException.
    /// </summary>
    private static string WaitForWebPlayerState(
        BoardVideoOverlayHost overlayHost,
        int expectedState,
        TimeSpan timeout)
    {
        string expectedMarker = $"\"state\":{expectedState}";
        string inspection = string.Empty;
        WaitUntil(() =>
        {
            Task<string> inspectionTask = overlayHost.InspectWebPlayerForDiagnosticsAsync();
            WaitUntil(() => inspectionTask.IsCompleted, TimeSpan.FromSeconds(3));
            inspection = inspectionTask.GetAwaiter().GetResult();
            return inspection.Contains(expectedMarker, StringComparison.OrdinalIgnoreCase);
        }, timeout);
        return inspection;
    }

    /// <summary>
    /// Like WaitForWebPlayerState, but waits for the muted and loop values together. bool.ToString
    /// gives "True" or "False", so both are lowercased to match the JSON literals; the search
    /// ignores case anyway.
    /// </summary>
    private static string WaitForWebPlayerSettings(
        BoardVideoOverlayHost overlayHost,
        bool expectedMuted,
        bool expectedLoop,
        TimeSpan timeout)
    {
        string expectedMuted2 = "\"muted\":" + expectedMuted.ToString().ToLowerInvariant();
        string expectedLoop2 = "\"loop\":" + expectedLoop.ToString().ToLowerInvariant();
        string inspection = string.Empty;
        WaitUntil(() =>
        {
            Task<string> task = overlayHost.InspectWebPlayerForDiagnosticsAsync();
            WaitUntil(() => task.IsCompleted, TimeSpan.FromSeconds(3));
            inspection = task.GetAwaiter().GetResult();
            return inspection.Contains(expectedMuted2, StringComparison.OrdinalIgnoreCase) &&
                   inspection.Contains(expectedLoop2, StringComparison.OrdinalIgnoreCase);
        }, timeout);
        return inspection;
    }

    /// <summary>
    /// True when the sizes differ by at most 0.01 in each dimension and neither is Size.Empty; a
    /// zero size is not Size.Empty and can still match.
    /// </summary>
    private static bool NearSize(Size left, Size right) =>
        !left.IsEmpty && !right.IsEmpty &&
        Math.Abs(left.Width - right.Width) <= 0.01 &&
        Math.Abs(left.Height - right.Height) <= 0.01;

    /// <summary>
    /// Queues a callback at ApplicationIdle priority and runs a nested dispatcher frame until it
    /// fires, so all higher-priority work, including layout and render, is drained before
    /// returning.
    /// </summary>
    private static void FlushRender()
    {
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Checks the predicate, then pumps for about 40 milliseconds between tries until the deadline.
    /// A timeout of zero or less never runs the predicate and throws at once. The timeout message
    /// always names the live YouTube player, even for waits such as viewport reads.
    /// </summary>
    private static void WaitUntil(Func<bool> predicate, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (predicate())
            {
                return;
            }
            PumpFor(TimeSpan.FromMilliseconds(40));
        }
        throw new TimeoutException("Timed out waiting for the live YouTube player.");
    }

    /// <summary>
    /// Repeats a dispatcher flush followed by a 15 millisecond sleep until the duration has passed,
    /// so the UI keeps rendering and running callbacks while time elapses.
    /// </summary>
    private static void PumpFor(TimeSpan duration)
    {
        var deadline = DateTime.UtcNow + duration;
        while (DateTime.UtcNow < deadline)
        {
            FlushRender();
            Thread.Sleep(15);
        }
    }

    /// <summary>
    /// Carries the zoom probe's size-changed event count and the viewport text read before and
    /// after, for the report.
    /// </summary>
    private sealed record StableWebSurfaceProbe(
        int SizeChanges,
        string ViewportBefore,
        string ViewportAfter);

    /// <summary>
    /// Renders the element at its own DPI so the bitmap has physical pixel size; at a 1.5 scale a
    /// 400 DIP wide element gives 600 pixels. The bitmap is frozen after rendering and saved as PNG
    /// only when a non-blank path is given.
    /// </summary>
    private static RenderTargetBitmap CaptureElement(
        FrameworkElement element,
        string? outputPath = null)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(element);
        int pixelWidth = Math.Max(1, (int)Math.Ceiling(element.ActualWidth * dpi.DpiScaleX));
        int pixelHeight = Math.Max(1, (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY));
        var bitmap = new RenderTargetBitmap(
            pixelWidth,
            pixelHeight,
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        bitmap.Render(element);
        bitmap.Freeze();
        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            SaveBitmap(bitmap, outputPath);
        }
        return bitmap;
    }

    /// <summary>
    /// Counts near-magenta pixels in a window around a point given in DIPs, converted to pixels
    /// with the supplied DPI. The half-size is 12 DIPs scaled, never below 4 pixels, so at scale 1
    /// the window is 25 by 25. Bytes are read in Pbgra32 order (blue, green, red, alpha). A pixel
    /// counts when alpha, red and blue are at least 200 and green is at most 70. The window is
    /// clamped to the bitmap, so a point outside it gives 0.
    /// </summary>
    private static int CountMagentaProbePixels(
        BitmapSource bitmap,
        Point point,
        DpiScale dpi)
    {
        int stride = bitmap.PixelWidth * 4;
        byte[] pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);

        int centerX = (int)Math.Round(point.X * dpi.DpiScaleX);
        int centerY = (int)Math.Round(point.Y * dpi.DpiScaleY);
        int radiusX = Math.Max(4, (int)Math.Ceiling(12 * dpi.DpiScaleX));
        int radiusY = Math.Max(4, (int)Math.Ceiling(12 * dpi.DpiScaleY));
        int count = 0;
        for (int y = Math.Max(0, centerY - radiusY);
             y <= Math.Min(bitmap.PixelHeight - 1, centerY + radiusY);
             y++)
        {
            for (int x = Math.Max(0, centerX - radiusX);
                 x <= Math.Min(bitmap.PixelWidth - 1, centerX + radiusX);
                 x++)
            {
                int index = y * stride + x * 4;
                byte blue = pixels[index];
                byte green = pixels[index + 1];
                byte red = pixels[index + 2];
                byte alpha = pixels[index + 3];
                if (alpha >= 200 && red >= 200 && blue >= 200 && green <= 70)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Maps a selection in board DIPs onto the surface's pixels using the ratio of pixel size to
    /// board size. With a 1500 pixel surface over a 1000 DIP board the scale is 1.5, so left 100.3
    /// becomes floor 150 and right 300.1 becomes ceiling 451. The clamps keep the crop inside the
    /// surface and at least 1 by 1 pixel.
    /// </summary>
    private static BitmapSource CropBitmapForSelection(
        BitmapSource surface,
        FrameworkElement board,
        Rect selection)
    {
        double scaleX = surface.PixelWidth / board.ActualWidth;
        double scaleY = surface.PixelHeight / board.ActualHeight;
        int left = Math.Clamp((int)Math.Floor(selection.Left * scaleX), 0, surface.PixelWidth - 1);
        int top = Math.Clamp((int)Math.Floor(selection.Top * scaleY), 0, surface.PixelHeight - 1);
        int right = Math.Clamp((int)Math.Ceiling(selection.Right * scaleX), left + 1, surface.PixelWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(selection.Bottom * scaleY), top + 1, surface.PixelHeight);
        var crop = new CroppedBitmap(surface, new Int32Rect(left, top, right - left, bottom - top));
        crop.Freeze();
        return crop;
    }

    /// <summary>
    /// OnLoad caching decodes the pixels right away, so the stream can be disposed when the method
    /// returns; only the first frame is used.
    /// </summary>
    private static BitmapSource LoadBitmapFromFile(string path)
    {
        using var stream = File.OpenRead(path);
        BitmapFrame frame = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>
    /// Converts both images to Bgra32 so the byte layout is known. Each image is then sampled at
    /// the centres of its own 32 by 32 grid, so images of different sizes are compared cell by
    /// cell. The result is the mean absolute difference per colour channel over 1024 samples times
    /// 3 channels, on a 0 to 255 scale; a difference of 9 in every channel gives 9. The out value
    /// is the spread between the darkest and brightest sample of the actual image, using the plain
    /// average of its three channels.
    /// </summary>
    private static double MeanNormalizedRgbDifference(
        BitmapSource expected,
        BitmapSource actual,
        out int actualLumaRange)
    {
        BitmapSource expectedPixels = expected.Format == PixelFormats.Bgra32
            ? expected
            : new FormatConvertedBitmap(expected, PixelFormats.Bgra32, null, 0);
        BitmapSource actualPixels = actual.Format == PixelFormats.Bgra32
            ? actual
            : new FormatConvertedBitmap(actual, PixelFormats.Bgra32, null, 0);

        int expectedStride = expectedPixels.PixelWidth * 4;
        int actualStride = actualPixels.PixelWidth * 4;
        byte[] expectedBytes = new byte[expectedStride * expectedPixels.PixelHeight];
        byte[] actualBytes = new byte[actualStride * actualPixels.PixelHeight];
        expectedPixels.CopyPixels(expectedBytes, expectedStride, 0);
        actualPixels.CopyPixels(actualBytes, actualStride, 0);

        const int samples = 32;
        long difference = 0;
        int minLuma = 255;
        int maxLuma = 0;
        for (int sy = 0; sy < samples; sy++)
        {
            int expectedY = Math.Clamp((int)Math.Round((sy + 0.5) * expectedPixels.PixelHeight / samples), 0, expectedPixels.PixelHeight - 1);
            int actualY = Math.Clamp((int)Math.Round((sy + 0.5) * actualPixels.PixelHeight / samples), 0, actualPixels.PixelHeight - 1);
            for (int sx = 0; sx < samples; sx++)
            {
                int expectedX = Math.Clamp((int)Math.Round((sx + 0.5) * expectedPixels.PixelWidth / samples), 0, expectedPixels.PixelWidth - 1);
                int actualX = Math.Clamp((int)Math.Round((sx + 0.5) * actualPixels.PixelWidth / samples), 0, actualPixels.PixelWidth - 1);
                int expectedIndex = expectedY * expectedStride + expectedX * 4;
                int actualIndex = actualY * actualStride + actualX * 4;

                difference += Math.Abs(expectedBytes[expectedIndex] - actualBytes[actualIndex]);
                difference += Math.Abs(expectedBytes[expectedIndex + 1] - actualBytes[actualIndex + 1]);
                difference += Math.Abs(expectedBytes[expectedIndex + 2] - actualBytes[actualIndex + 2]);

                int actualLuma = (actualBytes[actualIndex] + actualBytes[actualIndex + 1] + actualBytes[actualIndex + 2]) / 3;
                minLuma = Math.Min(minLuma, actualLuma);
                maxLuma = Math.Max(maxLuma, actualLuma);
            }
        }

        actualLumaRange = maxLuma - minLuma;
        return difference / (double)(samples * samples * 3);
    }

    /// <summary>
    /// Encodes a single frame as PNG and creates or overwrites the file at the path.
    /// </summary>
    private static void SaveBitmap(BitmapSource bitmap, string outputPath)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    /// <summary>
    /// Unlike CaptureElement, this renders at 96 DPI using the window's DIP size, so on a scaled
    /// display the PNG has logical rather than physical resolution.
    /// </summary>
    private static void CaptureWindow(Window window, string outputPath)
    {
        int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }


    /// <summary>
    /// Applies one wheel zoom at the pivot; a false return means the camera did not move and
    /// throws. After 650 milliseconds of pumping it waits up to 5 seconds for state 1. It then
    /// requires the same active item id and item, the same player reference, no suspension and an
    /// unchanged suspend count. The cycle is reported counting from 1 in messages.
    /// </summary>
    private static void AssertControlledZoomPreservesPlayback(
        BoardCanvas boardCanvas,
        BoardVideoOverlayHost overlayHost,
        MainViewModel viewModel,
        ImageItemViewModel item,
        object playerInstance,
        Guid activeItemId,
        int suspendCount,
        Point pivot,
        int wheelDelta,
        string direction,
        int cycle)
    {
        if (!boardCanvas.ZoomAtScreenPoint(wheelDelta, pivot))
        {
            throw new InvalidOperationException(
                $"Repeated YouTube zoom-{direction} cycle {cycle + 1} did not move the board camera.");
        }

        PumpFor(TimeSpan.FromMilliseconds(650));
        string inspection = WaitForWebPlayerState(overlayHost, expectedState: 1, TimeSpan.FromSeconds(5));
        bool sameItem = activeItemId != Guid.Empty &&
                       viewModel.VideoPlayback.ActiveItem?.Id == activeItemId &&
                       viewModel.VideoPlayback.IsActiveItem(item);
        bool sameProvider = ReferenceEquals(playerInstance, overlayHost.PlayerInstanceForDiagnostics);
        bool stillPlaying = !viewModel.VideoPlayback.IsSuspended &&
                           viewModel.VideoPlayback.SuspendCount == suspendCount &&
                           inspection.Contains("\"state\":1", StringComparison.OrdinalIgnoreCase);
        if (!sameItem || !sameProvider || !stillPlaying)
        {
            throw new InvalidOperationException(
                $"Playing YouTube video changed or paused during repeated zoom-{direction} cycle {cycle + 1}: " +
                $"sameItem={sameItem}, samePlayer={sameProvider}, suspended={viewModel.VideoPlayback.IsSuspended}, " +
                $"suspends={viewModel.VideoPlayback.SuspendCount - suspendCount}, inspection={inspection}");
        }
    }

    /// <summary>
    /// Serialized once at the end of a successful run; each property maps to one check or artifact,
    /// and the string properties default to empty so unused captures serialize as empty text rather
    /// than null.
    /// </summary>
    private sealed class Report
    {
        public int RegisteredProviderCount { get; set; }
        public string[] RegisteredProviders { get; set; } = Array.Empty<string>();
        public int AcceptedYouTubeFormatCount { get; set; }
        public bool PrivacyEnhancedEmbedPassed { get; set; }
        public bool DirectVideoUrlPassed { get; set; }
        public bool HostSpoofRejected { get; set; }
        public bool InvalidIdRejected { get; set; }
        public bool PosterFetchSecurityPassed { get; set; }
        public bool EmbedClientIdentityPassed { get; set; }
        public bool DialogRecognizedYouTube { get; set; }
        public bool PlainTextPastePassed { get; set; }
        public bool HtmlHyperlinkPastePassed { get; set; }
        public bool LivePlayerLoaded { get; set; }
        public bool LivePlayerUsedCompositionSurface { get; set; }
        public bool LivePlayerViewportStayedStableDuringZoom { get; set; }
        public bool LivePlayerStayedPlayingDuringRepeatedZoom { get; set; }
        public bool LivePlayerIdentityStayedStableDuringRepeatedZoom { get; set; }
        public bool LiveMuteSettingUpdatedWithoutReload { get; set; }
        public bool LiveLoopSettingUpdatedWithoutReload { get; set; }
        public bool LivePlayerMovedLikeBoardItem { get; set; }
        public bool LivePlayerStayedPlayingDuringMove { get; set; }
        public bool LivePlayerFollowedMoveWithoutReload { get; set; }
        public int LivePlayerSizeChangesDuringZoom { get; set; }
        public string LivePlayerViewportBeforeZoom { get; set; } = string.Empty;
        public string LivePlayerViewportAfterZoom { get; set; } = string.Empty;
        public bool PenInputPassedThroughLivePlayer { get; set; }
        public bool PenInkRenderedAboveLivePlayer { get; set; }
        public bool PenRestoredLivePlayerInteraction { get; set; }
        public bool SnipPausedLivePlayer { get; set; }
        public bool SnipCapturedLiveVideoFrame { get; set; }
        public bool SnipCreatedStillImage { get; set; }
        public bool SnipStillMatchedPausedFrame { get; set; }
        public bool SnipRestoredPlayingState { get; set; }
        public bool SnipRestoredLivePlayerInteraction { get; set; }
        public bool LivePlayerRejectedError153 { get; set; }
        public bool ZoomAwayPausedPlayer { get; set; }
        public bool SuspendedPlayerWasRetained { get; set; }
        public bool ZoomReturnRestoredPlayingState { get; set; }
        public bool ZoomReturnKeptPlayerIdentity { get; set; }
        public string LivePlayerCapturePath { get; set; } = string.Empty;
        public string PenForegroundCapturePath { get; set; } = string.Empty;
        public string SnipSurfaceCapturePath { get; set; } = string.Empty;
        public string DialogCapturePath { get; set; } = string.Empty;
    }
}
