/*
 * Runs a headless WPF check of video title resolution when the process is started with a given
 * switch, then writes a JSON report or an error text file and sets an exit code. TryRunFromArgs
 * reads the arguments and calls RunDeterministicChecks. That method first feeds
 * YouTubeVideoTitleService scripted HTTP replies from SequenceHttpMessageHandler, then swaps the
 * view model's title resolver for TaskCompletionSource-backed stubs so the harness decides when
 * each title arrives. Each check throws at its first failure, so later checks and the report are
 * skipped. WaitUntil pumps the current dispatcher so queued UI-thread work can finish while the
 * thread polls. An optional --live flag adds one real network lookup.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Non-interactive WPF proof for parsing/resolving a video <c>&lt;title&gt;</c> and flowing it
/// through the shared BoardService label. Run the built exe with the explicit switch.
/// </summary>
public static class YouTubeTitleSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively anywhere in the arguments. The argument right after it, unless it
    /// starts with "--", is taken as the output folder.
    /// </summary>
    public const string CommandLineSwitch = "--youtube-title-smoke";

    // These public video ids are stable YouTube smoke fixtures.
    private const string PrimaryVideoId = "dQw4w9WgXcQ";
    private const string DeletedVideoId = "M7lc1UVf-VE";

    /// <summary>
    /// Returns false when the switch is absent, letting normal startup continue; otherwise it
    /// returns true. exitCode is 0 on success and 1 after any exception, and null args are treated
    /// as an empty list.
    /// </summary>
    public static bool TryRunFromArgs(string[]? args, out int exitCode)
    {
        exitCode = 0;
        string[] argv = args ?? Array.Empty<string>();
        int switchIndex = Array.FindIndex(argv,
            arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }

        // For example, "--youtube-title-smoke out --live" writes to the full path of "out", while
        // "--youtube-title-smoke --live" falls back to the generated diagnostics folder.
        string outDir = switchIndex + 1 < argv.Length && !argv[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(argv[switchIndex + 1])
            : InRef.Services.GeneratedArtifactPaths.Diagnostics("YouTubeTitleSmoke");
        bool live = argv.Any(arg => string.Equals(arg, "--live", StringComparison.OrdinalIgnoreCase));
        try
        {
            // Keeps the application running while view models are created and disposed during the
            // checks. If Application.Current is null, this throws and the run ends in the error
            // path.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Directory.CreateDirectory(outDir);
            // The deterministic checks throw on any failure, so the live probe runs only after all
            // of them pass.
            Report report = RunDeterministicChecks();
            if (live)
            {
                // Uses the view model's own resolver, so this path makes a real network request.
                using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
                ImageItemViewModel liveItem = viewModel.AddVideo("https://www.youtube.com/watch?v=dQw4w9WgXcQ", new Point(0, 0));
                // If no title arrives within 16 seconds, WaitUntil throws, and the run ends with
                // the error file and exit code 1.
                WaitUntil(() => !string.IsNullOrWhiteSpace(liveItem.VideoTitle), TimeSpan.FromSeconds(16));
                report.LiveYouTubeTitle = liveItem.VideoTitle;
                // Passes only with a nonblank title, no user Name, and a DisplayName equal to that
                // title.
                report.LiveYouTubeTitleResolved = !string.IsNullOrWhiteSpace(liveItem.VideoTitle) &&
                                                  string.IsNullOrWhiteSpace(liveItem.Name) &&
                                                  string.Equals(liveItem.DisplayName, liveItem.VideoTitle, StringComparison.Ordinal);
                if (!report.LiveYouTubeTitleResolved)
                {
                    throw new InvalidOperationException("The live YouTube title did not become the board/outliner display name.");
                }
            }

            // Written only after every check has passed. Without --live, LiveYouTubeTitleResolved
            // stays false and LiveYouTubeTitle stays empty.
            File.WriteAllText(Path.Combine(outDir, "youtube-title-smoke-report.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            exitCode = 0;
        }
        catch (Exception error)
        {
            try
            {
                // Creates the folder again, since the exception may have come before or from the
                // first CreateDirectory.
                Directory.CreateDirectory(outDir);
                File.WriteAllText(Path.Combine(outDir, "youtube-title-smoke-error.txt"), error.ToString());
            }
            catch
            {
                // Preserve the smoke exit code even when its private error artifact cannot be written.
            }
            exitCode = 1;
        }
        return true;
    }

    /// <summary>
    /// Runs eight checks in a fixed order and throws InvalidOperationException at the first
    /// failure, so a returned report has all eight flags true. The first three call the service
    /// directly; the rest drive a MainViewModel through injected resolvers.
    /// </summary>
    private static Report RunDeterministicChecks()
    {
        // Scripts exactly two replies: the first request gets a 200 JSON body and the second gets
        // 502. A third request throws inside the handler, which lets the invalid-id check detect a
        // stray request.
        var metadataMessageHandler = new SequenceHttpMessageHandler(_ =>
            JsonResponse("{\"title\":\"  Reference &amp; Demo\\nVideo  \"}"), _ =>
            new HttpResponseMessage(HttpStatusCode.BadGateway));
        using var metadataHttpClient = new HttpClient(metadataMessageHandler)
        {
            Timeout = TimeSpan.FromSeconds(2)
        };
        var metadataService = new YouTubeVideoTitleService(metadataHttpClient);

        // The expected result shows the normalization: trimmed, "&amp;" decoded, and the inner
        // newline collapsed to one space.
        bool metadataParsed = string.Equals(
            metadataService.TryResolveTitleAsync(PrimaryVideoId).GetAwaiter().GetResult(),
            "Reference & Demo Video",
            StringComparison.Ordinal);
        if (!metadataParsed)
        {
            throw new InvalidOperationException("YouTube title metadata was not parsed and normalized correctly.");
        }

        // If the service sent "not-an-id" to the network, the count would rise and this check
        // would fail even though null came back.
        int requestBeforeInvalidId = metadataMessageHandler.RequestCount;
        bool invalidIdRejected = metadataService.TryResolveTitleAsync("not-an-id").GetAwaiter().GetResult() is null &&
                                 metadataMessageHandler.RequestCount == requestBeforeInvalidId;
        if (!invalidIdRejected)
        {
            throw new InvalidOperationException("An invalid YouTube id reached the metadata endpoint.");
        }

        // Consumes the second scripted reply, the 502. It passes only if the service turns that
        // into null; an exception would propagate out of this method instead.
        bool providerErrorNonFatal = metadataService.TryResolveTitleAsync(DeletedVideoId).GetAwaiter().GetResult() is null;
        if (!providerErrorNonFatal)
        {
            throw new InvalidOperationException("A provider error unexpectedly produced title metadata.");
        }

        var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        ImageItemViewModel? item = null;
        try
        {
            // RunContinuationsAsynchronously stops SetResult from running the view model's
            // continuation inline, so the result is observed only once WaitUntil pumps the
            // dispatcher.
            var titleCompletion = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Injected before AddVideo so the new item's lookup waits on this task.
            viewModel.SetYouTubeTitleResolverForDiagnostics((_, _) => titleCompletion.Task);
            item = viewModel.AddVideo("https://www.youtube.com/watch?v=dQw4w9WgXcQ", new Point(100, 100));
            // Before any title arrives, the item has no Name and its DisplayName falls back to the
            // provider-and-id label. Single() also requires the outliner to hold exactly one row,
            // this item.
            bool initialLabelUsedVideoMetadata = string.IsNullOrWhiteSpace(item.Name) &&
                                                 string.Equals(item.DisplayName, "YouTube: dQw4w9WgXcQ", StringComparison.Ordinal) &&
                                                 ReferenceEquals(viewModel.Board.OutlinerRows.Single().Item, item);
            if (!initialLabelUsedVideoMetadata)
            {
                throw new InvalidOperationException("A generated scene name still masked the YouTube metadata label.");
            }

            // Renaming before the title completes tests ordering: a title arriving after a rename
            // must set VideoTitle but leave DisplayName on the Name.
            item.Name = "My renamed reference";
            titleCompletion.SetResult("Resolved provider title");
            WaitUntil(() => string.Equals(item.VideoTitle, "Resolved provider title", StringComparison.Ordinal), TimeSpan.FromSeconds(2));
            bool userRenameWasPreserved = string.Equals(item.DisplayName, "My renamed reference", StringComparison.Ordinal);
            if (!userRenameWasPreserved)
            {
                throw new InvalidOperationException("Resolved YouTube metadata overwrote a user rename.");
            }

            var existingMetadataCompletion = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            viewModel.SetYouTubeTitleResolverForDiagnostics((_, _) => existingMetadataCompletion.Task);
            ImageItemViewModel preservedMetadataItem = viewModel.AddVideo("https://www.youtube.com/watch?v=M7lc1UVf-VE", new Point(200, 100));
            // A title set while the lookup is pending must win over the late result. The wait
            // below watches the pending count rather than the title, because the title is expected
            // to stay unchanged.
            preservedMetadataItem.VideoTitle = "Manually supplied title";
            existingMetadataCompletion.SetResult("Late provider title");
            WaitUntil(() => viewModel.PendingVideoTitleResolutionCountForDiagnostics == 0, TimeSpan.FromSeconds(2));
            bool existingMetadataWasPreserved = string.Equals(
                preservedMetadataItem.VideoTitle,
                "Manually supplied title",
                StringComparison.Ordinal);
            if (!existingMetadataWasPreserved)
            {
                throw new InvalidOperationException("Late provider metadata overwrote an existing title.");
            }

            var deletionCancellationObserved = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // This resolver never finishes on its own; it ends only through its token, and the
            // registration signals when that token is cancelled. Removing the item is expected to
            // cancel it.
            viewModel.SetYouTubeTitleResolverForDiagnostics(async (_, cancellationToken) =>
            {
                using CancellationTokenRegistration registration = cancellationToken.Register(() =>
                    deletionCancellationObserved.TrySetResult(true));
                await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
                return "Deleted item title";
            });
            ImageItemViewModel deletedItem = viewModel.AddVideo("https://www.youtube.com/watch?v=M7lc1UVf-VE", new Point(300, 100));
            viewModel.Board.Remove(deletedItem, true);
            // Waits for both the cancellation signal and the pending count to return to zero, so
            // the assertions below see the queue fully settled.
            WaitUntil(() => deletionCancellationObserved.Task.IsCompleted &&
                            viewModel.PendingVideoTitleResolutionCountForDiagnostics == 0,
                TimeSpan.FromSeconds(2));
            // Requires the cancellation to have been seen, the item to be gone from Board.Items,
            // and no title to have been written.
            bool deletedItemCancelled = deletionCancellationObserved.Task.IsCompletedSuccessfully &&
                                        !viewModel.Board.Items.Contains(deletedItem) &&
                                        string.IsNullOrWhiteSpace(deletedItem.VideoTitle);
            if (!deletedItemCancelled)
            {
                throw new InvalidOperationException("Deleting a YouTube item did not cancel its pending title resolution.");
            }

            bool restoredBlankTitleResolved = VerifyRestoredBlankTitleResolution();
            if (!restoredBlankTitleResolved)
            {
                throw new InvalidOperationException("A restored YouTube item's resolved title did not become its display name.");
            }

            return new Report
            {
                MetadataResponseParsed = metadataParsed,
                InvalidIdRejectedBeforeRequest = invalidIdRejected,
                ProviderErrorStayedNonFatal = providerErrorNonFatal,
                InitialOutlinerLabelUsedVideoMetadata = initialLabelUsedVideoMetadata,
                UserRenameWasPreserved = userRenameWasPreserved,
                ExistingMetadataWasPreserved = existingMetadataWasPreserved,
                DeletedItemCancelledResolution = deletedItemCancelled,
                RestoredBlankTitleResolved = restoredBlankTitleResolved
            };
        }
        finally
        {
            // Disposes the view model even when a check throws, so its pending resolutions do not
            // outlive the harness.
            viewModel?.Dispose();
        }
    }

    /// <summary>
    /// Proves the restore edge: a YouTube document without a stored title still participates in
    /// the same async metadata queue. The resolver is injected before applying the document.
    /// </summary>
    private static bool VerifyRestoredBlankTitleResolution()
    {
        using var restored = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        restored.SetYouTubeTitleResolverForDiagnostics((_, _) => completion.Task);
        Guid restoredItemId = Guid.NewGuid();
        // A single video item with a null VideoTitle, applied through the history path instead of
        // AddVideo.
        restored.ApplyHistoryDocument(new BoardDocument
        {
            Version = 57,
            Items =
            {
                new BoardDocument.BoardItemDto
                {
                    Id = restoredItemId,
                    Kind = (byte)ImageItemViewModel.BoardObjectKind.Video,
                    W = 560,
                    H = 315,
                    VideoSourceKind = (byte)VideoSourceKind.WebEmbed,
                    VideoProvider = (byte)VideoProviderKind.YouTube,
                    VideoPlaybackHostKind = (byte)VideoPlaybackHostKind.WebViewEmbed,
                    VideoUrl = "https://www.youtube.com/watch?v=dQw4w9WgXcQ",
                    VideoEmbedUrl = "https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ",
                    VideoId = PrimaryVideoId,
                    VideoTitle = null
                }
            }
        }, string.Empty);
        // Throws rather than returning false when the item is missing, so the caller's error text
        // does not apply in that case.
        ImageItemViewModel restoredItem = restored.Board.FindItem(restoredItemId) ??
            throw new InvalidOperationException("The YouTube title restore probe did not recreate its video item.");
        // Exactly one pending resolution right after applying, before any result is set, shows
        // that restoring a blank title queued a lookup.
        if (restored.PendingVideoTitleResolutionCountForDiagnostics != 1)
        {
            throw new InvalidOperationException("A restored YouTube item with a blank title did not queue metadata resolution.");
        }

        completion.SetResult("Restored provider title");
        WaitUntil(() => string.Equals(restoredItem.VideoTitle, "Restored provider title", StringComparison.Ordinal) &&
                        restored.PendingVideoTitleResolutionCountForDiagnostics == 0,
            TimeSpan.FromSeconds(2));
        // Requires the resolved title to become the display name while Name stays blank.
        return string.IsNullOrWhiteSpace(restoredItem.Name) &&
               string.Equals(restoredItem.DisplayName, "Restored provider title", StringComparison.Ordinal);
    }

    private static HttpResponseMessage JsonResponse(string json) =>
        new(HttpStatusCode.OK)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };

    /// <summary>
    /// Polls the condition on the calling thread. Between polls it pushes a nested dispatcher frame
    /// that exits once a Background-priority callback runs, so work queued at higher priority gets
    /// to finish first. A condition that is already true returns without pumping, and the wait
    /// throws TimeoutException once the deadline passes.
    /// </summary>
    private static void WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException("Timed out waiting for YouTube title smoke state.");
            }

            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(_ =>
                {
                    frame.Continue = false;
                    return null;
                }), null);
            Dispatcher.PushFrame(frame);
        }
    }

    /// <summary>
    /// Returns scripted replies in call order, one per request. The interlocked counter gives each
    /// concurrent send a unique slot, and RequestCount can be read safely from another thread.
    /// </summary>
    private sealed class SequenceHttpMessageHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage>[] _responses;
        private int _requestCount;

        public SequenceHttpMessageHandler(params Func<HttpRequestMessage, HttpResponseMessage>[] responses)
        {
            _responses = responses;
        }

        public int RequestCount => Volatile.Read(ref _requestCount);

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For example, the first call raises the count from 0 to 1 and uses slot 0. A third
            // call against two replies gets slot 2 and throws, though the count still rises to 3.
            int index = Interlocked.Increment(ref _requestCount) - 1;
            if (index < 0 || index >= _responses.Length)
            {
                throw new InvalidOperationException("The title smoke made an unexpected HTTP request.");
            }
            return Task.FromResult(_responses[index](request));
        }
    }

    /// <summary>
    /// Serialized as indented JSON into the report file. Its property names become the JSON keys.
    /// </summary>
    private sealed class Report
    {
        public bool MetadataResponseParsed { get; set; }
        public bool InvalidIdRejectedBeforeRequest { get; set; }
        public bool ProviderErrorStayedNonFatal { get; set; }
        public bool InitialOutlinerLabelUsedVideoMetadata { get; set; }
        public bool UserRenameWasPreserved { get; set; }
        public bool ExistingMetadataWasPreserved { get; set; }
        public bool DeletedItemCancelledResolution { get; set; }
        public bool RestoredBlankTitleResolved { get; set; }
        public bool LiveYouTubeTitleResolved { get; set; }
        public string LiveYouTubeTitle { get; set; } = string.Empty;
    }
}
