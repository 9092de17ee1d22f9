/*
 * Runs smoke regression checks on a `MainViewModel` for placing 3D model items on its board. The
 * checks cover click placement at several zoom levels, drag-drawn scale bounds, cancellation
 * cleanup, a gesture made while a built-in model is still being prepared, and a preparation that
 * finishes after the user has picked something else. Every check uses the same view model and
 * board in a fixed order, so each one takes its own item count at the start and compares later
 * counts against it. Any failed assertion throws `InvalidOperationException` through `Require`,
 * and asynchronous preparation is waited on by pumping the current WPF dispatcher.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.Systems.Boards.Application;
using InRef.Tools.Placement;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

internal static class ModelInitialPlacementRegressionChecks
{
    /// <summary>
    /// Only `vm` is null-checked; `outputDirectory` is used as given by the cancellation check.
    /// </summary>
    internal static void Run(MainViewModel vm, string outputDirectory)
    {
        ArgumentNullException.ThrowIfNull(vm);
        // The zoom values run from far zoomed out to far zoomed in, so the projected-size check is
        // tried at both extremes.
        foreach (var zoom in new[] { 0.005, 0.25, 1.0, 2.0, 32.0 })
        {
            vm.UpdateViewport(new ViewportState(new Rect(-4000, -3000, 8000, 6000), zoom), null, false, false);
            // The click point moves with zoom, so each pass places at a different spot; at zoom
            // 2.0 it is (-1560, 1170).
            var center = new Point(-1600 + (zoom * 20), 1200 - (zoom * 15));
            var model = CreatePreparedModel($"Click model {zoom:0.###}");
            // The completion callback writes into `completed`, and the later check requires it to
            // be true, which proves the callback ran with a successful result.
            bool? completed = null;
            var before = vm.Board.Items.Count;
            Require(vm.BeginPreparedModelPlacement(model, vm.Board, false, placed => completed = placed), $"3D model placement did not arm at {zoom:0.###}x zoom.");
            // Arming must only record a pending placement; the board may not grow until the commit
            // gesture.
            Require(vm.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.Model && vm.Board.Items.Count == before, $"3D model was added before its placement gesture at {zoom:0.###}x zoom.");
            var committed = vm.CommitBoardItemPlacement(center, null, null);
            Require(ReferenceEquals(committed, model) && ReferenceEquals(vm.Board.SelectedItem, model) && completed == true, $"3D model placement did not commit and select its prepared item at {zoom:0.###}x zoom.");
            RequireCentered(committed, center, $"3D model at {zoom:0.###}x");
            // The prepared model is 560 by 368, so its on-screen size must fall between half and
            // all of 560 by 368 pixels at every zoom.
            RequireProjectedSizeWithin(committed, zoom, 560, 368, $"3D model at {zoom:0.###}x");
        }

        ValidateDrawPlacement(vm);
        ValidateCancellation(vm, outputDirectory);
        ValidateFirstGestureDuringPreparation(vm);
        ValidateStalePreparationCannotRearm(vm);
    }

    private static void ValidateDrawPlacement(MainViewModel vm)
    {
        // The drag goes up and left from the first corner, so the result must stay anchored to the
        // first point's right and bottom edges and keep the drag's top.
        var first = new Point(300, 190);
        var drag = new Point(-500, -400);
        var bounds = BoardItemPlacementTool.ResolveModelScaleDrawBounds(
            first,
            drag,
            0.25,
            560,
            368,
            5,
            fitWithinDragBounds: false)
            ?? throw new InvalidOperationException("A visible 3D model scale drag did not produce placement bounds.");
        // Width over height must equal 560/368 within 1e-6, so a drawn model keeps its card shape.
        Require(Math.Abs((bounds.Width / bounds.Height) - (560.0 / 368.0)) < 0.000001, $"3D model placement changed the card aspect ratio: {bounds}.");
        Require(Math.Abs(bounds.Top - drag.Y) < 0.000001 && Math.Abs(bounds.Right - first.X) < 0.000001 && Math.Abs(bounds.Bottom - first.Y) < 0.000001,
            $"Reverse-direction 3D model placement did not stay anchored to the initial corner: {bounds}.");
        // A drag from the origin to (19, 19) at zoom 0.25 must return null, so small jitter is not
        // taken as a scale gesture.
        Require(BoardItemPlacementTool.ResolveModelScaleDrawBounds(new Point(0, 0), new Point(19, 19), 0.25, 560, 368, 5, false) is null,
            "A sub-threshold 3D model drag was accepted as an initial scale gesture.");
        // A drag along one axis in either direction must still give bounds larger than 100 in both
        // width and height.
        foreach (var singleAxisDrag in new[] { new Point(800, 0), new Point(0, 590), new Point(-800, 0), new Point(0, -590) })
        {
            var singleAxis = BoardItemPlacementTool.ResolveModelScaleDrawBounds(new Point(0, 0), singleAxisDrag, 0.25, 560, 368, 5, false);
            Require(singleAxis is { Width: > 100, Height: > 100 }, $"A single-axis model scale drag disappeared: {singleAxisDrag}.");
        }
        var safeLargeDrag = BoardItemPlacementTool.ResolveModelScaleDrawBounds(new Point(0, 0), new Point(1000000, 1000000), 1.0, 560, 368, 5, false);
        Require(safeLargeDrag is not null, "A large 3D model scale drag produced no bounds.");
        var cappedBounds = safeLargeDrag.Value;
        // At zoom 1.0 a drag of a million units must be capped at exactly 56000 by 36800, which is
        // 100 times the 560 by 368 card.
        Require(cappedBounds.Width == 56000 && cappedBounds.Height == 36800, $"3D model placement exceeded the safe 100x display scale: {cappedBounds}.");

        // The viewport zoom is set to 0.25, the same zoom that was passed to the resolver for
        // `bounds`.
        vm.UpdateViewport(new ViewportState(new Rect(-4000, -3000, 8000, 6000), 0.25), null, false, false);
        var drawn = CreatePreparedModel("Drawn model");
        Require(vm.BeginPreparedModelPlacement(drawn, vm.Board, false, null), "Drawn 3D model placement did not arm.");
        var center = new Point(bounds.Left + (bounds.Width * 0.5), bounds.Top + (bounds.Height * 0.5));
        // The drawn bounds go in as the third argument, and the committed item's world bounds must
        // match them within 0.001.
        Require(ReferenceEquals(vm.CommitBoardItemPlacement(center, null, bounds), drawn), "Drawn 3D model placement did not commit its prepared model.");
        RequireBoundsNear(drawn.WorldBounds, bounds, "Drawn 3D model");
    }

    private static void ValidateCancellation(MainViewModel vm, string outputDirectory)
    {
        // Both fixture files are written to disk first so the check can prove that cancelling
        // deletes them.
        var obj = Path.Combine(outputDirectory, "cancelled-model-placement.obj");
        var png = Path.Combine(outputDirectory, "cancelled-model-placement.png");
        File.WriteAllText(obj, "# cancellation fixture");
        File.WriteAllBytes(png, [137, 80, 78, 71]);
        var model = CreatePreparedModel("Cancelled model", obj, png);
        bool? cancelledCompletion = null;
        var before = vm.Board.Items.Count;
        // The `true` argument arms this placement in the cancellable form that the check below
        // requires to clean up its files.
        Require(vm.BeginPreparedModelPlacement(model, vm.Board, true, placed => cancelledCompletion = placed), "Cancellable 3D model placement did not arm.");
        Require(vm.CancelBoardItemPlacement(false), "Cancellable 3D model placement did not cancel.");
        // A cancel must report false through the callback, leave the item count unchanged and
        // remove both fixture files.
        Require(cancelledCompletion == false && vm.Board.Items.Count == before && !File.Exists(obj) && !File.Exists(png), "Cancelling 3D model placement added an item or left its generated source/preview behind.");
    }

    /// <summary>
    /// A gesture made while a model's packed source and preview are still being produced must survive
    /// the asynchronous preparation and produce exactly one model.
    /// </summary>
    private static void ValidateFirstGestureDuringPreparation(MainViewModel vm)
    {
        var before = vm.Board.Items.Count;
        // The task is started but not awaited, so the placement can be inspected and committed
        // while preparation is still running.
        var preparation = vm.BeginBuiltInModelPlacementAsync(BuiltInModelPrimitive.Sphere);
        var pending = vm.PendingBoardItemPlacement?.ModelPlacement;
        Require(pending is { IsPrepared: false }, "Built-in model placement was not armed before asynchronous preparation began.");

        var initial = new Rect(-400, 250, 280, 184);
        var center = new Point(initial.X + (initial.Width / 2), initial.Y + (initial.Height / 2));
        // A commit made before preparation finishes must return null and add nothing; the
        // gesture's bounds are expected to be applied once preparation completes.
        Require(vm.CommitBoardItemPlacement(center, null, initial) is null && vm.Board.Items.Count == before,
            "An incomplete model entered the board before its source and preview were packed.");
        // The task's result is the success flag; the wait itself throws on timeout.
        Require(WaitForTask(preparation, TimeSpan.FromSeconds(30), "first-gesture model preparation"), "The first model gesture was lost while preparing the preview.");
        // After preparation, the new model must be selected, have a preview bitmap and non-empty
        // packed preview bytes, and leave no pending placement.
        var model = vm.Board.SelectedItem;
        Require(model is
            {
                Kind: ImageItemViewModel.BoardObjectKind.Model,
                ModelPreviewBitmapOverride: not null
            }
            && model.GetPackedPreviewBytes() is { Length: > 0 }
            && vm.Board.Items.Count == before + 1
            && vm.PendingBoardItemPlacement is null,
            "First-gesture placement did not produce exactly one fully prepared model.");
        RequireBoundsNear(model.WorldBounds, initial, "First-gesture model");
    }

    /// <summary>
    /// A model preparation that finishes after the user switched to another placement must never re-arm
    /// its stale placement over the newer choice.
    /// </summary>
    private static void ValidateStalePreparationCannotRearm(MainViewModel vm)
    {
        var before = vm.Board.Items.Count;
        var preparation = vm.BeginBuiltInModelPlacementAsync(BuiltInModelPrimitive.Sphere);
        // Either the intent is registered or the task has already completed, which avoids a false
        // failure when preparation ends before this line.
        Require(vm.HasActiveModelPlacementIntent || preparation.IsCompleted, "Built-in model preparation did not register its current placement intent.");
        // The commit result is ignored here; the check is about what happens when a newer
        // placement replaces this one.
        vm.CommitBoardItemPlacement(new Point(123, 456), null);
        Require(vm.BeginBoardItemPlacement(BoardItemPlacementKind.Note), "A newer Note placement could not supersede model preparation.");
        // The returned value is discarded, and only a timeout makes this wait fail.
        WaitForTask(preparation, TimeSpan.FromSeconds(20), "stale built-in model preparation");
        Require(vm.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.Note && vm.Board.Items.Count == before,
            "Completed stale model preparation replaced the user's newer placement choice.");
        Require(!vm.HasActiveModelPlacementIntent, "Superseded model preparation left an active placement intent behind.");
        // Cancelling the Note placement leaves the view model with no pending placement when the
        // checks end.
        vm.CancelBoardItemPlacement(false);
    }

    /// <summary>
    /// Each pass pushes a nested dispatcher frame that ends once a Background-priority callback
    /// runs, so queued work at higher priority, such as task continuations on this thread, gets to
    /// run first. The deadline is checked once per pass and throws `TimeoutException`. `GetResult`
    /// rethrows a faulted task's own exception rather than an `AggregateException`.
    /// </summary>
    private static T WaitForTask<T>(Task<T> task, TimeSpan timeout, string description)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!task.IsCompleted)
        {
            if (DateTime.UtcNow >= deadline) throw new TimeoutException($"Timed out waiting for {description}.");
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds a 560 by 368 model item with a zero file stamp; callers that give no paths get an
    /// item with no source or preview file.
    /// </summary>
    private static ImageItemViewModel CreatePreparedModel(string name, string path = "", string previewPath = "") =>
        new(path, new FileStamp(0, 0), 560, 368)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Model,
            Name = name,
            ModelPreviewPath = previewPath
        };

    /// <summary>
    /// The item's world-space centre must match `center` within 0.001 on each axis.
    /// </summary>
    private static void RequireCentered(ImageItemViewModel? item, Point center, string label)
    {
        Require(item is not null, $"{label} placement returned no item.");
        var bounds = item.WorldBounds;
        var actual = new Point(bounds.Left + (bounds.Width * 0.5), bounds.Top + (bounds.Height * 0.5));
        Require(Math.Abs(actual.X - center.X) < 0.001 && Math.Abs(actual.Y - center.Y) < 0.001, $"{label} was centred at {actual}; expected {center}.");
    }

    /// <summary>
    /// The size is compared in screen pixels, found by multiplying world size by zoom. At zoom 0.25
    /// with an expected width of 560, the world width must be between 1120 and 2240, and a
    /// tolerance of 0.01 pixels is allowed at both ends.
    /// </summary>
    private static void RequireProjectedSizeWithin(
        ImageItemViewModel? item,
        double zoom,
        double expectedWidthPixels,
        double expectedHeightPixels,
        string label)
    {
        Require(item is not null, $"{label} placement returned no item.");
        var bounds = item.WorldBounds;
        var projectedWidth = bounds.Width * zoom;
        var projectedHeight = bounds.Height * zoom;
        var minimumWidth = expectedWidthPixels * 0.5;
        var minimumHeight = expectedHeightPixels * 0.5;
        Require(
            projectedWidth >= minimumWidth - 0.01
            && projectedHeight >= minimumHeight - 0.01
            && projectedWidth <= expectedWidthPixels + 0.01
            && projectedHeight <= expectedHeightPixels + 0.01,
            $"{label} projected to {projectedWidth:0.##}x{projectedHeight:0.##}px; expected readable bounds of {minimumWidth:0.##}..{expectedWidthPixels:0.##} by {minimumHeight:0.##}..{expectedHeightPixels:0.##}px.");
    }

    /// <summary>
    /// All four rectangle values must match within 0.001.
    /// </summary>
    private static void RequireBoundsNear(Rect actual, Rect expected, string label) =>
        Require(Math.Abs(actual.X - expected.X) < 0.001 && Math.Abs(actual.Y - expected.Y) < 0.001
            && Math.Abs(actual.Width - expected.Width) < 0.001 && Math.Abs(actual.Height - expected.Height) < 0.001,
            $"{label} bounds were {actual}; expected {expected}.");

    private static void Require(bool condition, string message)
    {
        // Every failed check ends the run here with the given message.
        if (!condition) throw new InvalidOperationException(message);
    }
}
