/*
 * Connects the active board to the main window and holds the geometry helpers for stroke joining.
 * Switching tabs unhooks the old board's events and hooks the new board's. Item changes clean up
 * previews, edit mode, audio and viewport request order. Board property changes set flags and are
 * folded into one dispatcher callback, which keeps deferring itself while pen, brush or mouse-drag
 * input is recent. The static helpers turn stroke-local points into world coordinates through
 * scale, reflection and rotation. They also normalize raw paths to an origin, build document DTOs
 * and drop near-duplicate points using a join tolerance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using InRef.Services;
using InRef.Foundation;
using InRef.Models;
using Microsoft.Web.WebView2.Wpf;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Nonzero only when the last drawing interaction was on the current Board, raster edit mode is
    /// off and the pen or brush tool is on. While a stroke is in progress the full idle delay
    /// applies. Otherwise the delay is the rest of the idle delay since the last interaction tick,
    /// clamped at zero. For example, with an idle delay of 200 ms and the last tick 150 ms ago the
    /// result is 50 ms; at 250 ms ago it is zero.
    /// </summary>
    internal TimeSpan BoardDrawingPresentationDelay =>
        ReferenceEquals(_lastBoardDrawingInteractionBoard, Board) &&
        !IsRasterImageEditMode &&
        (PenToolEnabled || BoardBrushToolEnabled)
            ? IsPenDrawingActive || IsRasterStrokeInProgress
            ? BoardDrawingPresentationIdleDelay
            : TimeSpan.FromMilliseconds(Math.Max(
                0d,
                BoardDrawingPresentationIdleDelay.TotalMilliseconds -
                (Environment.TickCount64 - _lastBoardDrawingInteractionTick)))
            : TimeSpan.Zero;

    internal TimeSpan BoardInteractionPresentationDelay
    {
        get
        {
            // A pending drawing delay takes priority over the short gesture delay below.
            var drawingDelay = BoardDrawingPresentationDelay;
            if (drawingDelay > TimeSpan.Zero)
                return drawingDelay;
            // Gives a fixed 32 ms while a latency-sensitive gesture runs or the left mouse button
            // is held, so refreshes wait for a pause in input.
            return IsLatencySensitiveBoardGestureActive ||
                Mouse.LeftButton == MouseButtonState.Pressed
                ? TimeSpan.FromMilliseconds(32)
                : TimeSpan.Zero;
        }
    }

    private void OnSourceFileChanged(string path)
    {
        // Runs on the UI dispatcher and discards the returned operation. Nothing happens if there
        // is no current Application or dispatcher.
        _ = Application.Current?.Dispatcher?.InvokeAsync(async () =>
        {
            var current = Board.FilePath;
            // Reloads only when the changed file is still the active board's file, compared
            // case-insensitively, because the tab may have switched before the callback ran.
            if (!string.Equals(current, path, StringComparison.OrdinalIgnoreCase))
                return;

            await OpenSpecificFileAsync(current);
        });
    }

    private void HookBoardVm(BoardViewModel board)
    {
        // History and autosave state are set up before Edited is subscribed, and each edit then
        // feeds both history capture and autosave. Every subscription here is removed again in
        // UnhookBoardVm.
        EnsureHistoryState(board);
        EnsureAutosaveState(board);
        board.Items.CollectionChanged += OnActiveBoardItemsChanged;
        board.Edited += ScheduleHistoryCapture;
        board.Edited += ScheduleAutosave;
        board.PropertyChanged += OnBoardPropertyChanged;
        board.SelectionPresentationChanged += OnBoardSelectionPresentationChanged;
        HookFeedbackNoteDetails(board);
    }

    private void UnhookBoardVm(BoardViewModel board)
    {
        // Drops any refresh queued for this board first, so a pending callback does not run for a
        // board that is no longer active.
        CancelQueuedBoardPropertyRefresh(board);
        board.Items.CollectionChanged -= OnActiveBoardItemsChanged;
        board.Edited -= ScheduleHistoryCapture;
        board.Edited -= ScheduleAutosave;
        board.PropertyChanged -= OnBoardPropertyChanged;
        board.SelectionPresentationChanged -= OnBoardSelectionPresentationChanged;
        UnhookFeedbackNoteDetails(board);
    }

    private void OnActiveBoardItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The outliner flag is raised first and timed on its own; the rest of the cleanup is timed
        // as one block.
        using (ColdStrokeTiming.Measure("BoardItems.HasOutlinerItems"))
            Raise(nameof(HasOutlinerItems));
        using var timing = ColdStrokeTiming.Measure("BoardItems.RemainingRefresh");
        // Removed linked-folder items give back their materialized preview. On Reset, OldItems is
        // null, so nothing is released here.
        foreach (var item in e.OldItems?.OfType<ImageItemViewModel>() ?? [])
        {
            if (item.IsLinkedFolderItem)
                _packedImageImportService.ReleaseLinkedFolderPreview(item.PackedPreviewMaterializedPath);
        }

        // Leaves raster edit mode if the image being edited is no longer on the board.
        if (_activeRasterImageItem is not null && !Board.Items.Contains(_activeRasterImageItem))
            ExitRasterImageEditMode();

        var activeAudio = _audioPlaybackCoordinator.ActiveItem;
        // Audio is matched by Id, so playback stops only when no board item has that Id any more.
        if (activeAudio is not null && !Board.Items.Any(item => item.Id == activeAudio.Id))
            StopActiveAudioPlayback(persistState: false);

        InvalidateViewportMediaRequestOrder();
        RefreshPerformanceState();

        // Folder watchers are rebuilt only on a Reset or when a linked-folder group is added or
        // removed, not on every item change.
        if (e.Action == NotifyCollectionChangedAction.Reset ||
            e.OldItems?.OfType<ImageItemViewModel>().Any(static item => item.IsLinkedFolderGroup) == true ||
            e.NewItems?.OfType<ImageItemViewModel>().Any(static item => item.IsLinkedFolderGroup) == true)
        {
            RefreshLinkedFolderWatchers();
        }
    }

    private void OnBoardSelectionPresentationChanged()
    {
        RefreshStatusBarState();
    }

    private void OnActiveBoardTabChanged(BoardTabViewModel? oldTab, BoardTabViewModel? newTab)
    {
        // Pending parenting, collaboration state, raster editing and viewport request state are
        // all cleared while the old board is still the target.
        ParentingMode.Cancel(this);
        OnCollaborationActiveBoardChanged(oldTab, newTab);
        ExitRasterImageEditMode();
        ResetViewportRequestStateForActiveBoardChange();

        // The old board is unhooked before the new one is hooked, so the old board's events stop
        // reaching this view model.
        if (oldTab is not null)
            UnhookBoardVm(oldTab.Board);

        if (newTab is not null)
            HookBoardVm(newTab.Board);

        StopActiveVideoPlayback(persistState: false);
        StopActiveAudioPlayback(persistState: false);
        StopActiveModelInspection();
        _preferBoardDetails = true;

        // Every binding that reads Board-derived values is raised again, because the whole board
        // object has changed.
        Raise(nameof(Board));
        Raise(nameof(HasOutlinerItems));
        Raise(nameof(ShowGrid));
        Raise(nameof(GridStyle));
        Raise(nameof(GridStyleIndex));
        Raise(nameof(SnapEnabled));
        Raise(nameof(GridStep));
        Raise(nameof(SnapStep));
        RaiseDetailsInspectorBindings();
        RaiseOutlinerBindings();
        RefreshBoardDependentCommands();
        NotifyActiveBoardTabChanged();
        RefreshWorkspaceCommandSurface(true);
        RefreshPerformanceState(true);
        RefreshStatusBarState();
        Raise(nameof(WorkspaceCommandContextTitle));
        Raise(nameof(WorkspaceCommandContextSubtitle));
        Raise(nameof(ActiveWorkspaceCommandActions));
        ActivateLinkedFolderMonitoring(true);
    }

    private void ResetViewportRequestStateForActiveBoardChange()
    {
        // Clearing the last viewport and request generation makes the next frame treat the new
        // board's viewport as unseen.
        _lastViewport = null;
        _requestGenerationViewport = null;
        _requestGenerationOverviewMode = null;
        InvalidateViewportMediaRequestOrder();
        BeginFrame();
    }

    private void InvalidateViewportMediaRequestOrder()
    {
        // Drops the cached media request order and resets its cursor, so the order is rebuilt on
        // the next viewport pass.
        _viewportRequestOrderViewport = null;
        _viewportRequestOrder.Clear();
        _viewportRequestOrderOverviewMode = null;
        _viewportRequestOrderBuiltDuringInteraction = false;
        _viewportRequestCursor = 0;
    }

    private void OnBoardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A model inspection closes once its item is no longer selected.
        if (e.PropertyName is nameof(BoardViewModel.SelectionCount) or nameof(BoardViewModel.SelectedItem))
        {
            var modelItem = ActiveModelItem;
            if (modelItem is not null && !modelItem.IsSelected)
                RequestCloseActiveModelInspection();
        }

        // The tab title follows the file path only for the active board's own changes.
        if (e.PropertyName == nameof(BoardViewModel.FilePath) && sender == Board)
            SyncActiveTabTitleToFilePath();

        if (e.PropertyName == nameof(BoardViewModel.SelectionCount))
        {
            // An empty selection resets the details preference to the board. Every
            // selection-related change marks the inspector for refresh in the next drain.
            if (Board.SelectionCount == 0)
                _preferBoardDetails = true;
            _boardPropertyRefreshNeedsSelectionInspector = true;
        }
        else if (e.PropertyName is nameof(BoardViewModel.SelectedItem)
            or nameof(BoardViewModel.SelectedLink)
            or nameof(BoardViewModel.SelectedFeedbackNote))
        {
            _boardPropertyRefreshNeedsSelectionInspector = true;
        }

        // Every property change queues a refresh. The board comes from the sender, or the active
        // Board if the sender is not a BoardViewModel.
        QueueBoardPropertyDependentRefresh(sender as BoardViewModel ?? Board);
    }

    private void QueueBoardPropertyDependentRefresh(BoardViewModel board)
    {
        if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
            return;

        // The latest board always overwrites the stored one. A pending operation or debouncer then
        // absorbs this call, so a burst of changes leads to a single drain.
        _boardPropertyRefreshBoard = board;
        var operation = _boardPropertyRefreshOperation;
        if ((operation is not null && operation.Status == DispatcherOperationStatus.Pending) ||
            _boardPropertyRefreshDebouncer?.IsPending == true)
        {
            return;
        }

        try
        {
            // Posted at Background priority so it runs after pending input and layout work. If
            // posting throws, all queued state is cleared so a later change can queue again.
            _boardPropertyRefreshOperation = _uiDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(DrainBoardPropertyDependentRefresh));
        }
        catch (InvalidOperationException)
        {
            _boardPropertyRefreshBoard = null;
            _boardPropertyRefreshNeedsSelectionInspector = false;
            _boardPropertyRefreshOperation = null;
        }
    }

    private void DrainBoardPropertyDependentRefresh()
    {
        using var total = ColdStrokeTiming.Measure("BoardProperties.Callback");
        // Cleared first so property changes raised during this drain can queue a new operation.
        _boardPropertyRefreshOperation = null;
        var board = _boardPropertyRefreshBoard;
        // The refresh is dropped when the active board changed after queuing or the dispatcher is
        // shutting down. The debouncer is disposed along with it.
        if (board is null ||
            !ReferenceEquals(board, Board) ||
            _uiDispatcher.HasShutdownStarted ||
            _uiDispatcher.HasShutdownFinished)
        {
            _boardPropertyRefreshBoard = null;
            _boardPropertyRefreshNeedsSelectionInspector = false;
            _boardPropertyRefreshDebouncer?.Dispose();
            _boardPropertyRefreshDebouncer = null;
            return;
        }

        // While drawing or dragging is recent, this method reschedules itself through a debouncer
        // at ContextIdle with the current delay. The stored flags are kept, so a pending inspector
        // refresh survives the wait.
        var presentationDelay = BoardInteractionPresentationDelay;
        if (presentationDelay > TimeSpan.Zero)
        {
            _boardPropertyRefreshDebouncer ??= new DispatcherDebouncer(
                presentationDelay,
                DispatcherPriority.ContextIdle,
                _uiDispatcher);
            _boardPropertyRefreshDebouncer.Delay = presentationDelay;
            _boardPropertyRefreshDebouncer.Debounce(DrainBoardPropertyDependentRefresh);
            return;
        }

        _boardPropertyRefreshDebouncer?.Dispose();
        _boardPropertyRefreshDebouncer = null;

        // The flag is read before it is cleared, so changes raised during the refresh below set it
        // anew for the next pass.
        var refreshSelection = _boardPropertyRefreshNeedsSelectionInspector;
        _boardPropertyRefreshBoard = null;
        _boardPropertyRefreshNeedsSelectionInspector = false;

        if (refreshSelection)
        {
            using var inspectorTiming = ColdStrokeTiming.Measure("BoardProperties.Inspector");
            RaiseDetailsInspectorBindings();
            RaiseBrushDetailsStateBindings();
        }

        using (ColdStrokeTiming.Measure("BoardProperties.Commands"))
            RefreshBoardDependentCommands();
        using (ColdStrokeTiming.Measure("BoardProperties.Outliner"))
            RaiseOutlinerBindings();
        using (ColdStrokeTiming.Measure("BoardProperties.Workspace"))
        {
            RefreshWorkspaceCommandSurface(true);
            PerformanceCoordinator.RefreshTelemetry();
            Raise(nameof(WorkspaceCommandContextTitle));
            Raise(nameof(WorkspaceCommandContextSubtitle));
            Raise(nameof(ActiveWorkspaceCommandActions));
        }
        using (ColdStrokeTiming.Measure("BoardProperties.Status"))
            RefreshStatusBarState();
    }

    private void CancelQueuedBoardPropertyRefresh(BoardViewModel board)
    {
        // Forgets a drawing interaction recorded on this board, so its delay does not carry over
        // to the next board.
        if (ReferenceEquals(_lastBoardDrawingInteractionBoard, board))
        {
            _lastBoardDrawingInteractionBoard = null;
            _lastBoardDrawingInteractionTick = 0;
        }

        // Only a refresh queued for this same board is cancelled.
        if (!ReferenceEquals(_boardPropertyRefreshBoard, board))
            return;

        var operation = _boardPropertyRefreshOperation;
        _boardPropertyRefreshDebouncer?.Dispose();
        _boardPropertyRefreshDebouncer = null;
        _boardPropertyRefreshBoard = null;
        _boardPropertyRefreshNeedsSelectionInspector = false;
        _boardPropertyRefreshOperation = null;
        // Only a still-pending operation is aborted. An abort that throws
        // InvalidOperationException is ignored, since all state was already cleared.
        if (operation is null || operation.Status != DispatcherOperationStatus.Pending)
            return;

        try
        {
            operation.Abort();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void RefreshBoardDependentCommands()
    {
        // Makes each command re-query CanExecute after a board-level change, and raises the usage
        // and edition properties that depend on the board's contents.
        SaveCommand.RaiseCanExecuteChanged();
        SaveAsCommand.RaiseCanExecuteChanged();
        AppendBoardCommand.RaiseCanExecuteChanged();
        PackProjectCommand.RaiseCanExecuteChanged();
        DeleteSelectedCommand.RaiseCanExecuteChanged();
        CopyCommand.RaiseCanExecuteChanged();
        NormalizeSizeCommand.RaiseCanExecuteChanged();
        ArrangeSelectionCommand.RaiseCanExecuteChanged();
        JoinSelectedStrokesCommand.RaiseCanExecuteChanged();
        BringToFrontCommand.RaiseCanExecuteChanged();
        SendToBackCommand.RaiseCanExecuteChanged();
        BringForwardCommand.RaiseCanExecuteChanged();
        SendBackwardCommand.RaiseCanExecuteChanged();
        ParentToActiveCommand.RaiseCanExecuteChanged();
        ClearParentCommand.RaiseCanExecuteChanged();
        AddTextCommand.RaiseCanExecuteChanged();
        AddNoteCommand.RaiseCanExecuteChanged();
        AddTableCommand.RaiseCanExecuteChanged();
        AddFlowBoxCommand.RaiseCanExecuteChanged();
        AddShapeCommand.RaiseCanExecuteChanged();
        AddIconCommand.RaiseCanExecuteChanged();
        PickEmojiCommand.RaiseCanExecuteChanged();
        CreateGroupCommand.RaiseCanExecuteChanged();
        SetTextAlignmentCommand.RaiseCanExecuteChanged();
        ResetSelectedGroupPolygonCommand.RaiseCanExecuteChanged();
        ResetSelectedGroupSegmentationCommand.RaiseCanExecuteChanged();
        Raise(nameof(CurrentBoardItemUsageSummary));
        Raise(nameof(CurrentBoardItemLimit));
        Raise(nameof(CurrentEditionName));
        Raise(nameof(CanAddIcon));
        RaiseBoardDocumentCommandsChanged();
        RaiseOutlinerCommandsChanged();
        RaiseInspectorCommandsChanged();
    }

    private void SyncActiveTabTitleToFilePath()
    {
        // A blank path leaves the title unchanged. Otherwise the title is the file name without
        // its extension, so "plan.board" becomes "plan".
        if (string.IsNullOrWhiteSpace(Board.FilePath))
            return;
        ActiveBoardTab.Title = Path.GetFileNameWithoutExtension(Board.FilePath)!;
    }

    private bool CanJoinSelectedStrokes()
    {
        // Needs at least two selected items. SelectedItems must also agree with SelectionCount,
        // and every item must be a stroke that is unlocked and visible in the outliner.
        var selected = Board.SelectedItems;
        if (selected.Count < 2 || selected.Count != Board.SelectionCount)
            return false;
        return selected.All(i =>
            i.Kind == ImageItemViewModel.BoardObjectKind.Stroke &&
            !Board.IsCanvasHierarchyEffectivelyLocked(i) &&
            Board.IsOutlinerEffectivelyVisible(i));
    }

    private static double DistanceSquared(Point a, Point b)
    {
        // The square root is skipped; callers compare this against a squared threshold.
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    private static bool TryNormalizeStrokeLocalPaths(
        List<List<Point>> rawPaths,
        out List<List<Point>> normalizedPaths,
        out double offsetX,
        out double offsetY,
        out int virtualWidth,
        out int virtualHeight)
    {
        // On a false return, the out values stay at a zero offset and an 8×8 size.
        normalizedPaths = new List<List<Point>>();
        offsetX = 0;
        offsetY = 0;
        virtualWidth = 8;
        virtualHeight = 8;
        if (rawPaths == null || rawPaths.Count == 0)
            return false;

        // Empty paths and points with NaN or infinite coordinates are dropped. A path left with no
        // points is removed.
        var paths = rawPaths
            .Where(path => path is { Count: > 0 })
            .Select(path => path.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToList())
            .Where(path => path.Count > 0)
            .ToList();
        if (paths.Count == 0)
            return false;

        var minX = paths.Min(path => path.Min(p => p.X));
        var minY = paths.Min(path => path.Min(p => p.Y));
        var maxX = paths.Max(path => path.Max(p => p.X));
        var maxY = paths.Max(path => path.Max(p => p.Y));
        // Paths are shifted so the bounding box minimum becomes the origin. For example, (10,20)
        // and (15.5,60) become (0,0) and (5.5,40) with offset (10,20). Width is ceil(5.5)=6 raised
        // to 8, and height is 40.
        offsetX = minX;
        offsetY = minY;
        normalizedPaths = paths
            .Select(path => path.Select(p => new Point(p.X - minX, p.Y - minY)).ToList())
            .ToList();
        virtualWidth = Math.Max(8, (int)Math.Ceiling(Math.Max(1d, maxX - minX)));
        virtualHeight = Math.Max(8, (int)Math.Ceiling(Math.Max(1d, maxY - minY)));
        return true;
    }

    private bool TryGetStrokeWorldPaths(ImageItemViewModel stroke, out List<List<Point>> pathsWorld)
    {
        pathsWorld = [];
        if (stroke.Kind != ImageItemViewModel.BoardObjectKind.Stroke)
            return false;

        var sourcePaths = stroke.EnumerateStrokeLocalPaths().ToList();
        if (sourcePaths.Count == 0)
            return false;

        // Scale is floored at 0.0001 so a zero or negative scale cannot collapse points. Rotations
        // of 0.0001 degrees or less are treated as none.
        var scale = Math.Max(0.0001, stroke.Scale);
        var hasRotation = Math.Abs(stroke.Rotation) > 0.0001;
        var pivot = default(Point);
        if (hasRotation)
        {
            var bounds = stroke.WorldBounds;
            // Rotation pivots on the center of the stroke's world bounds.
            pivot = new Point(bounds.X + (bounds.Width * 0.5), bounds.Y + (bounds.Height * 0.5));
        }

        foreach (var source in sourcePaths)
        {
            if (source is not { Count: > 0 })
                continue;

            var transformed = new List<Point>(source.Count);
            foreach (var rawPoint in source)
            {
                // Each point is scaled and offset, then reflected, then rotated. For example,
                // X=100, Y=50, scale 2 and local point (3,4) give (106,58) before reflection.
                var world = stroke.ReflectContentPoint(new Point(
                    stroke.X + (rawPoint.X * scale),
                    stroke.Y + (rawPoint.Y * scale)));
                if (hasRotation)
                    world = RotateAround(world, pivot, stroke.Rotation);
                transformed.Add(world);
            }

            if (transformed.Count > 0)
                pathsWorld.Add(transformed);
        }

        return pathsWorld.Count > 0;
    }

    private static List<InRef.Models.BoardDocument.Vec2Dto>? BuildBoardStrokePointsDto(ImageItemViewModel item)
    {
        // Only the first path is written, as the flat point list. A stroke with no paths yields
        // null.
        var paths = item.GetStrokeLocalPaths();
        if (paths is not { Count: > 0 })
            return null;

        return paths[0].Select(p => new InRef.Models.BoardDocument.Vec2Dto { X = p.X, Y = p.Y }).ToList();
    }

    private static List<InRef.Models.BoardDocument.StrokePathDto>? BuildBoardStrokePathsDto(ImageItemViewModel item)
    {
        // Writes every path as its own point list, or null when the stroke has no paths.
        var paths = item.GetStrokeLocalPaths();
        if (paths is not { Count: > 0 })
            return null;

        return paths.Select(path => new InRef.Models.BoardDocument.StrokePathDto
        {
            Points = path.Select(p => new InRef.Models.BoardDocument.Vec2Dto { X = p.X, Y = p.Y }).ToList()
        }).ToList();
    }

    private double GetStrokeJoinToleranceWorld(ImageItemViewModel? styleSource)
    {
        // Falls back to 14 if reading the preference throws. Otherwise the preference is clamped
        // to 4..AssetPackTitleHeight.
        var userDefault = 14d;
        try
        {
            userDefault = Math.Clamp(UserPreferencesService.Current.PenJoinTolerancePx, 4, AssetPackTitleHeight);
        }
        catch
        {
        }

        // The result is the larger of the preference and stroke width plus 4, clamped to
        // 6..AssetPackTitleHeight. For example, a width of 3 gives 7, so a preference of 14 wins.
        var widthBased = Math.Clamp((styleSource?.StrokeWidthPx ?? PenWidthPx) + 4, 6, AssetPackTitleHeight);
        return Math.Max(userDefault, widthBased);
    }

    private static void AppendStrokePointDistinct(List<Point> dst, Point point, double tolWorld)
    {
        // The minimum step is 5% of the tolerance, with a tiny floor. With tolerance 14 it is 0.7,
        // so a point 0.5 from the last appended point is skipped. Points are compared only with
        // the last point kept.
        var minStep = Math.Max(0.000001, tolWorld * 0.05);
        if (dst.Count > 0 && DistanceSquared(dst[^1], point) <= minStep * minStep)
            return;
        dst.Add(point);
    }

    private static void AppendStrokePolylineDistinct(List<Point> dst, IReadOnlyList<Point> src, double tolWorld)
    {
        foreach (var p in src)
            AppendStrokePointDistinct(dst, p, tolWorld);
    }

    private static Point RotateAround(Point p, Point center, double degrees)
    {
        // Angle is in degrees. In WPF's y-down coordinates a positive angle turns clockwise on
        // screen; rotating (1,0) by 90 degrees about the origin gives (0,1).
        var radians = degrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var dx = p.X - center.X;
        var dy = p.Y - center.Y;
        return new Point(
            center.X + (dx * cos) - (dy * sin),
            center.Y + (dx * sin) + (dy * cos));
    }

    private bool TryGetStrokeWorldPoints(ImageItemViewModel stroke, out List<Point> ptsWorld)
    {
        ptsWorld = [];
        if (stroke.Kind != ImageItemViewModel.BoardObjectKind.Stroke)
            return false;
        var local = stroke.StrokeLocalPoints;
        if (local is not { Count: > 0 })
            return false;

        var scale = Math.Max(0.0001, stroke.Scale);
        var hasRotation = Math.Abs(stroke.Rotation) > 0.0001;
        var pivot = default(Point);
        if (hasRotation)
        {
            var b = stroke.WorldBounds;
            pivot = new Point(b.X + (b.Width * 0.5), b.Y + (b.Height * 0.5));
        }

        foreach (var lp in local)
        {
            var world = stroke.ReflectContentPoint(new Point(
                stroke.X + (lp.X * scale),
                stroke.Y + (lp.Y * scale)));

            if (hasRotation)
                world = RotateAround(world, pivot, stroke.Rotation);
            ptsWorld.Add(world);
        }

        return ptsWorld.Count > 0;
    }

    /// <summary>
    /// Looks up cached world points by item Id. A missing entry returns an empty array instead of
    /// throwing.
    /// </summary>
    private static IReadOnlyList<Point> GetStrokeWorldPointsOrEmpty(
        Dictionary<Guid, List<Point>> cache,
        ImageItemViewModel item) =>
        cache.TryGetValue(item.Id, out var points)
            ? points
            : Array.Empty<Point>();

    /// <summary>
    /// Always returns a new list and reverses it on request, so the caller's list is left
    /// unchanged.
    /// </summary>
    private static List<Point> OrientStrokePoints(IReadOnlyList<Point> pts, bool reverse)
    {
        var seq = pts.ToList();
        if (reverse)
            seq.Reverse();
        return seq;
    }
}
