/*
 * Checks how the board canvas tracks video media and defers work during navigation, after first
 * running the hover tooltip check. It builds a view model whose board holds 512 shapes and one
 * video, then attaches a BoardCanvas. Three stages follow in order. The first stage checks which
 * items count as board videos and live foreground videos as kind, playback, visibility, opacity,
 * membership and the active board change. The second checks that an inline video host retires only
 * invalid players while the private _panning flag is set. The third checks that bitmap-available
 * notifications are deduplicated, held back during panning and drained afterwards. Private members
 * are reached through reflection, and the canvas is detached at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Linq;
using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Services;

internal static class BoardNavigationBackgroundRegressionChecks
{
    internal static void Run()
    {
        BoardHoverTooltipRegressionChecks.Run();
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var video = NewItem(ImageItemViewModel.BoardObjectKind.Video);
        // The 512 shapes give the video filters many non-video objects to exclude. Item
        // notifications are deferred until the bulk load is disposed.
        using (vm.Board.BeginBulkLoad(deferOutlinerRebuild: false, deferItemNotifications: true))
        {
            for (int i = 0; i < 512; i++)
                vm.Board.Add(NewItem(ImageItemViewModel.BoardObjectKind.Shape));
            vm.Board.Add(video);
        }
        // Assigning ViewModel attaches the canvas to the board. Setting it back to null in the
        // finally detaches it.
        var canvas = new BoardCanvas { ViewModel = vm };
        try
        {
            VerifyVideoMembership(canvas, vm, video);
            VerifyActivePlayerRetirement(canvas, vm);
            VerifyStreamingPublication(canvas);
        }
        finally
        {
            canvas.ViewModel = null;
        }
    }

    private static void VerifyVideoMembership(
        BoardCanvas canvas, MainViewModel vm, ImageItemViewModel video)
    {
        Require(canvas.GetBoardVideoItems(vm.Board).Single() == video,
            "Initial media admission included non-video board objects or omitted a video.");
        Require(!canvas.GetLiveVideoForegroundItems(vm).Any(),
            "A stopped video acquired foreground airspace.");

        // Each property flip below is undone before the next check, so every assertion isolates a
        // single cause.
        video.IsInlineVideoPlaying = true;
        Require(canvas.GetLiveVideoForegroundItems(vm).Single() == video,
            "Inline playback was not observed.");

        video.OutlinerVisible = false;
        Require(!canvas.GetLiveVideoForegroundItems(vm).Any(),
            "A hidden video retained foreground airspace.");
        video.OutlinerVisible = true;

        video.Opacity = 0;
        Require(!canvas.GetLiveVideoForegroundItems(vm).Any(),
            "A transparent video retained foreground airspace.");
        video.Opacity = 1;
        Require(canvas.GetLiveVideoForegroundItems(vm).Single() == video,
            "Restored video visibility was not observed.");

        // Changing kind must drop the item from both the media set and the live set. Switching
        // back requires playback to be set again before it counts as live.
        video.Kind = ImageItemViewModel.BoardObjectKind.Shape;
        Require(!canvas.GetBoardVideoItems(vm.Board).Any() &&
                !canvas.GetLiveVideoForegroundItems(vm).Any(),
            "Changing object kind retained stale video membership.");
        video.Kind = ImageItemViewModel.BoardObjectKind.Video;
        video.IsInlineVideoPlaying = true;
        Require(canvas.GetLiveVideoForegroundItems(vm).Single() == video,
            "Changing to video did not restore membership.");
        video.IsInlineVideoPlaying = false;
        Require(!canvas.GetLiveVideoForegroundItems(vm).Any(),
            "Stopping inline playback retained live membership.");
        video.IsInlineVideoPlaying = true;

        vm.Board.Remove(video);
        Require(!canvas.GetBoardVideoItems(vm.Board).Any() &&
                !canvas.GetLiveVideoForegroundItems(vm).Any(),
            "Removed video retained media or foreground membership.");
        vm.Board.Add(video);
        Require(canvas.GetLiveVideoForegroundItems(vm).Single() == video,
            "Re-added video was not observed.");

        // Clear raises a collection reset, which must empty both sets at once.
        vm.Board.Clear();
        Require(!canvas.GetBoardVideoItems(vm.Board).Any() &&
                !canvas.GetLiveVideoForegroundItems(vm).Any(),
            "Collection reset retained old media membership.");
        // The video is now off the board, so its playback change notifications must not re-admit
        // it.
        video.IsInlineVideoPlaying = false;
        video.IsInlineVideoPlaying = true;
        Require(!canvas.GetLiveVideoForegroundItems(vm).Any(),
            "Detached item notifications repopulated media membership.");
        vm.Board.Add(video);
        // A new board tab replaces vm.Board. The re-added video belongs to the previous board and
        // must no longer be reported.
        vm.NewBoardTabCommand.Execute(null);
        Require(!canvas.GetBoardVideoItems(vm.Board).Any() &&
                !canvas.GetLiveVideoForegroundItems(vm).Any(),
            "Switching boards retained the previous board's live videos.");
    }

    private static void VerifyActivePlayerRetirement(BoardCanvas canvas, MainViewModel vm)
    {
        var host = new BoardInlineVideoHost();
        var type = typeof(BoardInlineVideoHost);
        // The host's private player dictionary is keyed by item Id. The canvas's private _panning
        // flag stands in for an active navigation gesture.
        var players = (System.Collections.IDictionary)type.GetField("_players",
            BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(host)!;
        var retention = typeof(BoardCanvas).GetField("_panning",
            BindingFlags.Instance | BindingFlags.NonPublic)!;
        // Eight direct-media autoplay videos are added to the current board, each with a player
        // registered in the dictionary and a frame in the host's children.
        var videos = Enumerable.Range(0, 8).Select(_ =>
        {
            var item = NewItem(ImageItemViewModel.BoardObjectKind.Video);
            item.VideoPlaybackHostKind = VideoPlaybackHostKind.DirectMedia;
            item.VideoUrl = "https://example.test/navigation-lifecycle.mp4";
            item.VideoAllowAutoplay = true;
            vm.Board.Add(item);
            return item;
        }).ToArray();
        try
        {
            foreach (var video in videos)
            {
                // The callbacks are no-ops, so the test observes only the host's own bookkeeping.
                var player = new BoardInlineVideoPlayer(
                    video, static _ => { }, static _ => { },
                    static (_, _) => { });
                players.Add(video.Id, player);
                host.Children.Add(player.Frame);
                video.IsInlineVideoPlaying = true;
            }
            // With panning on, the first four videos are invalidated four different ways: hidden,
            // removed from the board, autoplay disabled, and fully transparent.
            retention.SetValue(canvas, true);
            videos[0].OutlinerVisible = false;
            vm.Board.Remove(videos[1]);
            videos[2].VideoAllowAutoplay = false;
            videos[3].Opacity = 0;
            type.GetMethod("PruneInactivePlayers", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(host, [vm, canvas]);
            // Of the eight players, the four invalidated ones must be retired and the four
            // untouched ones kept, leaving 8 - 4 = 4 players and frames.
            Require(canvas.IsNavigationInteractionActiveForMedia &&
                    host.ActivePlayerCount == 4 && host.Children.Count == 4,
                "Invalid live players survived retirement during retained navigation.");
            Require(videos.Take(4).All(static item => !item.IsInlineVideoPlaying) &&
                    videos.Skip(4).All(static item => item.IsInlineVideoPlaying),
                "Navigation retirement failed to dispose invalid players or stopped a valid player.");
        }
        finally
        {
            // ClearPlayers releases any remaining players before panning is reset and the videos
            // are removed from the board.
            type.GetMethod("ClearPlayers", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(host, null);
            retention.SetValue(canvas, false);
            foreach (var video in videos) vm.Board.Remove(video);
        }
    }

    private static void VerifyStreamingPublication(BoardCanvas canvas)
    {
        var type = typeof(BoardCanvas);
        var pending = (ConcurrentQueue<string>)type.GetField(
            "_pendingBitmapAvailableSources",
            BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(canvas)!;
        var retention = type.GetField("_panning",
            BindingFlags.Instance | BindingFlags.NonPublic)!;
        void Call(string name, params object[] args) => type.GetMethod(
            name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(canvas, args);

        // Resetting the pump first ensures no earlier deduplication state affects the counts.
        Call("ResetStreamingInvalidationPump");
        // The 2,048 calls alternate between two spellings that differ only in case. A queue length
        // of exactly one shows that publications are deduplicated without regard to case.
        for (int i = 0; i < 2_048; i++)
            Call("OnStreamerBitmapAvailable", i % 2 == 0 ? "preview-source" : "PREVIEW-SOURCE");
        Require(pending.Count == 1, "Repeated LOD publications accumulated redundant completion work.");
        try
        {
            // While _panning is true, flushing must leave the queued entry untouched.
            retention.SetValue(canvas, true);
            Call("FlushStreamingInvalidation");
            Require(pending.Count == 1, "Streaming bookkeeping ran during retained navigation.");
            // Once panning stops, the same flush must drain the queue.
            retention.SetValue(canvas, false);
            Call("FlushStreamingInvalidation");
            Require(pending.IsEmpty, "Deferred streaming publication was lost after navigation.");

            // After the pass has drained, the same source remains eligible for
            // a later LOD transition.
            Call("OnStreamerBitmapAvailable", "preview-source");
            Require(pending.Count == 1, "A later publication for a previously drained source was suppressed.");
            // A reset must also clear deduplication, so a fresh publication queues again instead
            // of being treated as a repeat.
            Call("ResetStreamingInvalidationPump");
            Call("OnStreamerBitmapAvailable", "preview-source");
            Require(pending.Count == 1, "Reset retained stale publication deduplication state.");
            Call("ResetStreamingInvalidationPump");
        }
        finally
        {
            retention.SetValue(canvas, false);
        }
    }

    /// <summary>
    /// Builds a bare 120 by 80 item of the given kind, with an empty first argument and default
    /// placement.
    /// </summary>
    private static ImageItemViewModel NewItem(ImageItemViewModel.BoardObjectKind kind) =>
        new("", default, 120, 80, false, false, false, null) { Kind = kind };

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
