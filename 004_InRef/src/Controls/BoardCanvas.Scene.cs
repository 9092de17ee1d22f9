using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// The board scene: background, grid, links, the visible items (or the cell overviews when zoomed
/// far out), feedback notes and the transient overlays of the current gesture, recorded into the
/// retained scene drawing on every redraw.
/// </summary>
public sealed partial class BoardCanvas
{
    private Point _lastFirstQueryItemPosition = new(double.NaN, double.NaN);

    /// <summary>
    /// Paints the whole scene in screen coordinates. The displayed scene passes
    /// <paramref name="recordPerformance"/> false because its caller times the recording and
    /// records the frame itself; an independent recording (a snapshot, a harness frame) records
    /// its own frame here.
    /// </summary>
    private void PaintBoardScene(DrawingContext dc, bool recordPerformance)
    {
        long started = Stopwatch.GetTimestamp();
        _boardSceneFrameCounters = default;
        var screenRect = new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight));
        try
        {
            // The background is drawn even when transparent, so empty board space takes input.
            dc.DrawRectangle(ResolveBoardBackgroundBrush(), null, screenRect);
            var vm = ViewModel;
            if (vm is null)
            {
                _lastRenderPerformanceError = null;
                return;
            }

            var view = new ViewportState(GetVisibleWorldRect(), WorldScale);
            if (_boxSelecting && _boxSelectionBackdrop is not null)
            {
                // The frozen snapshot stands in for the board while the selection box is dragged.
                dc.DrawImage(_boxSelectionBackdrop, screenRect);
                DrawBoxSelectionFeedback(dc, vm);
                _lastRenderPerformanceError = null;
                return;
            }

            if (_panning)
            {
                // While the retained snapshot shows the board, the scene under it is only the
                // background. A pan with no snapshot covering the view builds one complete
                // snapshot now, reaching further in the direction the pan is heading.
                if (!TryUpdatePanRenderTransform())
                {
                    BuildPanRenderCache(vm, view);
                    _panGestureNeedsRenderCache = false;
                    _panGestureHasRetainedSnapshot = true;
                }

                if (_panRenderDrawing is not null && TryUpdatePanRenderTransform())
                {
                    _lastRenderPerformanceError = null;
                    return;
                }

                HideRetainedNavigationVisual();
            }

            EnsureFrameResources();
            dc.PushTransform(new MatrixTransform(_worldToScreen));
            if (!IsReferenceOverlayMode)
                DrawGrid(dc, vm, view);
            DrawLinks(dc, vm, null, view.VisibleWorldRect);

            var candidates = QuerySceneItems(vm.Board, view.VisibleWorldRect, true);
            bool navigationActive = IsNavigationInteractionActive();
            bool overview = ShouldUseCellOverview(vm, view, candidates.Count);
            _lastRenderedCellOverviewMode = overview;
            vm.UpdateViewport(view, candidates, true, overview, navigationActive, overview ? HasCompleteCellOverviewCoverage : null);
            var childrenByParent = GetSceneChildrenByParent(vm.Board);
            var frameBounds = _frameBoundsCacheScratch;
            frameBounds.Clear();

            int drawn;
            int mediaItems;
            int lightweight = 0;
            if (overview)
            {
                lightweight = DrawCellOverviews(dc, vm, view);
                DrawPreciseOverviewSelection(dc, vm, view, childrenByParent, frameBounds);
                drawn = lightweight;
                mediaItems = CountOverviewMediaItems(candidates);
            }
            else
            {
                _lastCellOverviewVisibleCellCount = 0;
                _lastCellOverviewBuildCount = 0;
                var visible = _frameVisibleItemsScratch;
                mediaItems = CollectFrameVisibleItems(candidates, view.VisibleWorldRect, visible);
                foreach (var item in visible)
                    DrawItem(dc, vm, item, view, childrenByParent, frameBounds);
                drawn = visible.Count;
                visible.Clear();
            }

            vm.ReportRenderedVisibleMediaCount(mediaItems);
            DrawFeedbackNotes(dc, vm.Board, view);
            if (!_suppressTransientOverlayRendering)
            {
                DrawSelectedLinkControls(dc, vm.Board);
                DrawFlowPinsOverlay(dc, vm.Board, childrenByParent, frameBounds);
                DrawAutoParentPreview(dc);
                DrawSmartAlignmentGuides(dc);
                DrawPenOverlay(dc, vm, view);
                DrawEraserOverlay(dc, vm, view);
                if (CreateBoardToolContext() is { } toolContext)
                    _toolManager.OnRender(toolContext, dc);
            }

            dc.Pop();
            if (!_suppressTransientOverlayRendering)
            {
                DrawSegmentationHoverLabel(dc, vm);
                DrawEyedropperGradientOverlay(dc);
                DrawSnipOverlay(dc);
            }

            _boardSceneFrameCounters = (candidates.Count, drawn, mediaItems, lightweight);
            _lastFirstQueryItemPosition = candidates.Count > 0
                ? new Point(candidates[0].X, candidates[0].Y)
                : new Point(double.NaN, double.NaN);
            _lastRenderPerformanceError = null;
            // Once the view rests, a snapshot for the next pan is prepared in idle time.
            if (!navigationActive && !recordPerformance)
                RequestPanRenderCachePrime(vm);
        }
        catch (Exception exception)
        {
            _lastRenderPerformanceError = exception.Message;
            if (!_renderErrorLogged)
            {
                _renderErrorLogged = true;
                AppLog.Error("Render", "The board scene could not be drawn.", exception);
            }
        }
        finally
        {
            if (recordPerformance)
            {
                var counters = _boardSceneFrameCounters;
                RecordRenderPerformance(
                    Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    counters.DrawableObjects,
                    counters.DrawnObjects,
                    counters.FullResolutionItems,
                    counters.LightweightItems);
            }
        }
    }

    /// <summary>
    /// The board background: transparent in reference overlay mode, otherwise the chosen board
    /// background (a moving tiled brush follows the camera) over the theme's board colour.
    /// </summary>
    private Brush ResolveBoardBackgroundBrush()
    {
        if (IsReferenceOverlayMode)
            return Brushes.Transparent;
        var fallback = GetThemeBrush("Brush.BoardBg", GetThemeBrush("Brush.WindowBg", _fallbackBoardBg));
        return _boardBackgroundPresenter.ResolveBrush(
            BoardBackgroundService.GetPresentation(fallback),
            _worldToScreen,
            new Size(Math.Max(0, ActualWidth), Math.Max(0, ActualHeight))) ?? fallback;
    }

    private void ResetPresentedBoardBackground() => _boardBackgroundPresenter.Reset();

    private void UpdatePresentedBoardBackgroundCamera() =>
        _boardBackgroundPresenter.UpdateCamera(_worldToScreen, new Size(Math.Max(0, ActualWidth), Math.Max(0, ActualHeight)));

    /// <summary>
    /// While the box is dragged: the selection each candidate would get, and the box itself.
    /// </summary>
    private void DrawBoxSelectionFeedback(DrawingContext dc, MainViewModel vm)
    {
        EnsureFrameResources();
        dc.PushTransform(new MatrixTransform(_worldToScreen));
        foreach (var item in vm.Board.SelectedItems)
        {
            if (!IsCanvasItem(item))
                continue;
            var bounds = GetSelectionFrameBounds(item, item.WorldBounds);
            bool rotated = Math.Abs(item.Rotation) > 0.0001;
            if (rotated)
                dc.PushTransform(new RotateTransform(item.Rotation, bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5));
            dc.DrawRectangle(null, _penSelected, bounds);
            if (rotated)
                dc.Pop();
        }

        dc.Pop();
        var accent = GetThemeColor("Brush.Accent", Color.FromRgb(51, 170, 255));
        var pen = new Pen(CreateFrozenBrush(accent), 1.0);
        pen.Freeze();
        dc.DrawRectangle(CreateFrozenBrush(Color.FromArgb(0x22, accent.R, accent.G, accent.B)), pen, MakeScreenRect(_boxStartScreen, _boxNowScreen));
    }

    /// <summary>
    /// Grid lines (or dots) at the board's grid step, coarsened by powers of two so lines stay at
    /// least MinimumGridSpacingPixels apart; the lines that vanish at the next coarser level fade
    /// out as they close in. The axes are drawn in the accent colour, every eighth line as major.
    /// </summary>
    private void DrawGrid(DrawingContext dc, MainViewModel vm, ViewportState view)
    {
        var settings = vm.Board.Settings;
        if (!settings.ShowGrid)
            return;

        EnsureGridResources();
        var rect = view.VisibleWorldRect;
        if (!IsFiniteUsableRect(rect) || rect.Width <= 0 || rect.Height <= 0)
            return;

        double step = CalculateGridRenderStep(settings.GridStep, rect, view.WorldToScreenScale);
        if (!double.IsFinite(step) || step >= double.MaxValue)
            return;

        if (settings.GridStyle == BoardGridStyle.Dots)
        {
            DrawDotGrid(dc, rect, step, view.WorldToScreenScale);
            return;
        }

        double detailOpacity = SmoothGridDetailOpacity(step * view.WorldToScreenScale);
        double majorStep = step * 8;
        for (double x = Math.Floor(rect.Left / step) * step; x <= rect.Right; x += step)
        {
            var pen = Math.Abs(x) < step * 0.5 ? _penGridAxis! : IsOnGridMultiple(x, majorStep) ? _penGridMajor! : _penGridMinor!;
            DrawGridLine(dc, pen, new Point(x, rect.Top), new Point(x, rect.Bottom), IsGridLodDetail(x, step), detailOpacity);
        }

        for (double y = Math.Floor(rect.Top / step) * step; y <= rect.Bottom; y += step)
        {
            var pen = Math.Abs(y) < step * 0.5 ? _penGridAxis! : IsOnGridMultiple(y, majorStep) ? _penGridMajor! : _penGridMinor!;
            DrawGridLine(dc, pen, new Point(rect.Left, y), new Point(rect.Right, y), IsGridLodDetail(y, step), detailOpacity);
        }
    }

    private static bool IsOnGridMultiple(double coordinate, double multiple) =>
        Math.Abs(coordinate / multiple - Math.Round(coordinate / multiple)) < 1e-6;

    /// <summary>
    /// Cell overviews show selected items only as part of a composite bitmap, so their selection
    /// frames are drawn here exactly, over the overview.
    /// </summary>
    private void DrawPreciseOverviewSelection(
        DrawingContext dc,
        MainViewModel vm,
        ViewportState view,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBounds)
    {
        if (IsReferenceOverlayMode || _suppressSelectionRendering || _boxSelecting)
            return;

        foreach (var item in vm.Board.SelectedItems)
        {
            if (!IsCanvasItem(item))
                continue;
            var worldAabb = item.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group
                ? GetFrameBounds(item, childrenByParent, frameBounds)
                : item.WorldBounds;
            if (!GetHitAabb(item, childrenByParent, frameBounds).IntersectsWith(view.VisibleWorldRect))
                continue;
            var selectionBounds = item.Kind is ImageItemViewModel.BoardObjectKind.Image
                or ImageItemViewModel.BoardObjectKind.Video or ImageItemViewModel.BoardObjectKind.Model
                ? worldAabb
                : GetSelectionFrameBounds(item, worldAabb);
            bool rotated = Math.Abs(item.Rotation) > 0.0001;
            if (rotated)
                dc.PushTransform(new RotateTransform(item.Rotation, worldAabb.X + worldAabb.Width * 0.5, worldAabb.Y + worldAabb.Height * 0.5));
            DrawSelectionFrame(dc, item, selectionBounds, ReferenceEquals(vm.Board.SelectedItem, item));
            if (rotated)
                dc.Pop();
        }
    }

    /// <summary>The box links attach to: the same bounds the link geometry uses.</summary>
    private Rect GetNodeAabbWorld(
        ImageItemViewModel item,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        GetLinkBoundsAndPivot(item, childrenByParent, frameBoundsCache, out var bounds, out _, out _);
        return bounds;
    }

    /// <summary>
    /// Publishes one frame's figures as LastRenderPerformance (each frame gets the next sequence
    /// number) and, while a real-mouse trace runs, its time and duration.
    /// </summary>
    private void RecordRenderPerformance(
        double renderMilliseconds,
        int drawableObjects,
        int drawnObjects,
        int fullResolutionItems,
        int lightweightItems)
    {
        var vm = ViewModel;
        var visible = GetVisibleWorldRect();
        var query = _lastSceneQueryMetrics;
        LastRenderPerformance = new RenderPerformanceSnapshot(
            ++_renderPerformanceSequence,
            _performanceTestViewportGeneration,
            renderMilliseconds,
            vm?.Board.Items.Count ?? 0,
            drawableObjects,
            drawnObjects,
            fullResolutionItems,
            query.CacheHit,
            query.FineCoordinatesVisited,
            query.FineOccupiedCellsVisited,
            query.FineSparseScan,
            query.CoarseCoordinatesVisited,
            query.CoarseOccupiedCellsVisited,
            query.CoarseSparseScan,
            query.OverflowItemsScanned,
            query.RawCandidateCount,
            vm?.CacheBytes ?? 0,
            vm?.Streamer.QueueCount ?? 0,
            vm?.Streamer.PendingBitmapCount ?? 0)
        {
            VisibleWorldLeft = visible.IsEmpty ? 0 : visible.Left,
            VisibleWorldTop = visible.IsEmpty ? 0 : visible.Top,
            VisibleWorldWidth = visible.IsEmpty ? 0 : visible.Width,
            VisibleWorldHeight = visible.IsEmpty ? 0 : visible.Height,
            SceneQueryResultCount = query.ResultCount,
            DirectVisibleItemCount = drawnObjects - lightweightItems,
            FirstQueryItemLeft = _lastFirstQueryItemPosition.X,
            FirstQueryItemTop = _lastFirstQueryItemPosition.Y,
            RenderError = _lastRenderPerformanceError!,
            BenchmarkStage = string.Empty,
            CellOverviewVisibleCells = _lastCellOverviewVisibleCellCount,
            CellOverviewCellsBuilt = _lastCellOverviewBuildCount,
            CellOverviewBitmapDraws = _lastCellOverviewBitmapDrawCount,
            CellOverviewFallbackDraws = _lastCellOverviewFallbackDrawCount,
            CellOverviewCacheEntries = _cellOverviewCache.Count,
            DiscardedViewportJobs = vm?.Streamer.DiscardedViewportJobCount ?? 0,
            RejectedBitmapRequests = vm?.Streamer.RejectedBitmapRequestCount ?? 0,
            PersistentPreviewHits = vm?.Streamer.PersistentPreviewHitCount ?? 0,
            PersistentPreviewWrites = vm?.Streamer.PersistentPreviewWriteCount ?? 0
        };

        if (!_realMousePerformanceTracking)
            return;

        double now = _realMousePerformanceTimer.Elapsed.TotalMilliseconds;
        _realMouseRenderEventTimesMs.Add(now);
        _realMouseRenderDurationsMs.Add(renderMilliseconds);
        if (IsRealMouseTrackedGestureActive)
            _realMouseFullBoardRenderCountDuringGesture++;
        // The first frame presented after the tracked mouse-up marks the release as shown.
        if (_realMouseMouseUpEventTimeMs.HasValue && !_realMouseReleasePresentedFrameTimeMs.HasValue)
            _realMouseReleasePresentedFrameTimeMs = now;
    }
}
