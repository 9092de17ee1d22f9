/*
 * Renders the board scene into a retained drawing, keeps a per-cell cache of overview bitmaps,
 * keeps the view camera in step with the board view model, and gathers timing data for performance
 * harnesses. OnRender and RedrawBoardSceneWithoutLayout both record the scene through
 * PaintBoardScene, and each recording passes the frame counters to RecordRenderPerformance. Cell
 * overview entries are keyed by grid cell and stamped with an access epoch. Membership changes
 * invalidate them, and the least recently used entries are evicted when the cache reaches its cap.
 * Real-mouse tracking has to be started with BeginRealMousePerformanceTracking before input,
 * render and release events are recorded, and EndRealMousePerformanceTracking snapshots those
 * lists and unhooks the CompositionTarget.Rendering handlers. Selection tracing is switched on by
 * an environment variable holding a file path, and it appends JSON lines that summarize gaps,
 * percentiles and input-to-render latency.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using InRef.Models;
using InRef.ViewModels;
using Shapes = System.Windows.Shapes;
using InRef.Tools.Placement;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using InRef.Tools.Selection;
using TextBox = System.Windows.Controls.TextBox;
using Brushes = System.Windows.Media.Brushes;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Fills result with the candidates worth painting this frame and returns how many of them are
    /// renderable content actually on screen. Inclusion uses the stroke-aware bounds, but the count
    /// uses the stricter RotatedWorldAabb test. So an item whose stroke padding alone reaches into
    /// view is painted but not counted.
    /// </summary>
    private int CollectFrameVisibleItems(
        IReadOnlyList<ImageItemViewModel> candidates,
        Rect visibleWorldRect,
        List<ImageItemViewModel> result)
    {
        // The caller's list is cleared first, so a shared scratch list can be passed in and will
        // hold only this frame's items.
        result.Clear();
        var visibleRenderable = 0;
        foreach (var candidate in candidates)
        {
            // Frames and groups are always included without any bounds test. Only images, text and
            // strokes that are not missing can add to the returned count.
            if (candidate.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group
                || GetStrokeAwareVisualWorldAabb(candidate, true).IntersectsWith(visibleWorldRect))
            {
                result.Add(candidate);
                if (!candidate.IsMissing && candidate.Kind is ImageItemViewModel.BoardObjectKind.Image
                        or ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Stroke)
                {
                    if (candidate.RotatedWorldAabb.IntersectsWith(visibleWorldRect))
                    {
                        visibleRenderable++;
                    }
                }
            }
        }

        return visibleRenderable;
    }

    private static Rect GetCellWorldRect((int X, int Y) key)
    {
        // Cells are 2048 world units wide and 1024 tall, so cell (2, 3) spans X 4096..6144 and
        // Y 3072..4096. Any change here must match how membership assigns cells.
        return new Rect(key.X * SceneCellLayout.CellWidth, key.Y * SceneCellLayout.CellHeight,
            SceneCellLayout.CellWidth, SceneCellLayout.CellHeight);
    }

    /// <summary>
    /// Only cells that already have a cache entry are touched. A cell with no entry is composed
    /// fresh whenever it is created, so it needs no invalidation.
    /// </summary>
    private void InvalidateCellOverviewMembership(SceneMembership membership)
    {
        // Coarse or overflow memberships have no precise cell list to walk, so the whole overview
        // cache is reset instead.
        if (membership.UsesCoarseCells || membership.IsOverflow)
        {
            // Kind or huge geometry rectangles change the item's placement
            // semantics. Fall back safely rather than guessing a partial set
            // of affected cells.
            ResetCellOverviews();
            return;
        }

        foreach (var key in membership.Cells)
        {
            if (_cellOverviewCache.TryGetValue(key, out var entry))
            {
                // Clearing both bitmaps and setting Dirty makes HasCompleteCellOverviewCoverage
                // answer false for this cell until a queued refresh produces a final composition
                // again.
                entry.ContentVersion++;
                entry.Bitmap = null;
                entry.FallbackBitmap = null;
                entry.LastCompositionWasFinal = false;
                entry.Dirty = true;
                QueueCellOverviewRefresh(key);
            }
        }
    }

    /// <summary>
    /// Answers true only when every cell that the item's rotated bounds overlap on screen holds a
    /// final, clean, non-pending bitmap. Any doubt gives false, whether from a dirty scene index, a
    /// missing or unsupported item, a non-canvas item, or a coarse or overflow membership.
    /// </summary>
    private bool HasCompleteCellOverviewCoverage(ImageItemViewModel item, Rect visibleRect)
    {
        if (_sceneIndexDirty || item.IsMissing || item.IsUnsupported || !IsCanvasItem(item)
            || !_sceneMembership.TryGetValue(item, out var membership)
            || membership.UsesCoarseCells || membership.IsOverflow)
        {
            return false;
        }

        var worldRect = item.RotatedWorldAabb;
        if (!IsFiniteUsableRect(worldRect) || worldRect.Width <= 0 || worldRect.Height <= 0)
        {
            return false;
        }

        // For example, an item spanning cells (0,0) and (1,0) with only (1,0) on screen counts one
        // visible cell. A stale bitmap in (0,0) does not affect the answer.
        var visibleCellCount = 0;
        foreach (var key in membership.Cells)
        {
            var cellRect = Rect.Intersect(GetCellWorldRect(key), worldRect);
            if (cellRect.IsEmpty || cellRect.Width <= 0 || cellRect.Height <= 0 || !cellRect.IntersectsWith(visibleRect))
            {
                continue;
            }

            visibleCellCount++;
            if (!_cellOverviewCache.TryGetValue(key, out var entry)
                || entry.Bitmap is null || !entry.LastCompositionWasFinal
                || entry.Dirty || entry.CompositionPending)
            {
                return false;
            }
        }

        // A count of zero returns false, so an item with no visible cell is never reported as
        // covered.
        return visibleCellCount > 0;
    }

    /// <summary>
    /// A hit refreshes the entry's access epoch for LRU ordering. A miss trims first when the cache
    /// is at its cap, then fails with a null entry if trimming could not free a slot.
    /// </summary>
    private bool TryGetOrCreateCellOverviewEntry(
        (int X, int Y) key,
        out CellOverviewEntry? entry)
    {
        if (_cellOverviewCache.TryGetValue(key, out entry))
        {
            entry.LastAccessEpoch = ++_cellOverviewAccessEpoch;
            return true;
        }

        if (_cellOverviewCache.Count >= MaxRetainedCellOverviewEntries)
        {
            TrimCellOverviewCache();
        }

        // Trimming skips entries that are visible this frame, so the cache can still be full here.
        // Returning false keeps the cap from being exceeded.
        if (_cellOverviewCache.Count >= MaxRetainedCellOverviewEntries)
        {
            entry = null;
            return false;
        }

        entry = new CellOverviewEntry { LastAccessEpoch = ++_cellOverviewAccessEpoch };
        _cellOverviewCache[key] = entry;
        return true;
    }

    /// <summary>
    /// Evicts the entries with the oldest LastAccessEpoch that are not in the visible-cell scratch
    /// map, aiming for TargetRetainedCellOverviewEntries. With a cap of 10 and a target of 8, a
    /// full cache with 3 protected cells sorts 7 candidates and removes the 2 oldest.
    /// </summary>
    private void TrimCellOverviewCache()
    {
        if (_cellOverviewCache.Count < MaxRetainedCellOverviewEntries)
        {
            return;
        }

        // A reused scratch list avoids allocating on each trim. It is cleared at the end so it
        // keeps no references to evicted entries.
        var candidates = _cellOverviewEvictionScratch;
        candidates.Clear();
        foreach (var pair in _cellOverviewCache)
        {
            // Snapshot render already captured these exact references before
            // building its dictionary, so it is safe to drop only the cache's
            // owning pointers. The next targeted refresh can decode inputs
            // again if a visible cell needs the overview.
            if (!_visibleCellOverviewByKeyScratch.ContainsKey(pair.Key))
            {
                candidates.Add(pair);
            }
        }

        candidates.Sort(static (left, right) =>
            left.Value.LastAccessEpoch.CompareTo(right.Value.LastAccessEpoch));

        // The clamp to candidates.Count means protected visible entries are never removed, even
        // when that leaves the cache above the target.
        var removeCount = Math.Min(
            _cellOverviewCache.Count - TargetRetainedCellOverviewEntries,
            candidates.Count);
        for (var i = 0; i < removeCount; i++)
        {
            var candidate = candidates[i];
            // Each evicted key is also dropped from the refresh queue set, so the queue and the
            // cache stay in step.
            UnregisterCellOverviewSources(candidate.Key, candidate.Value);
            _cellOverviewRefreshQueued.Remove(candidate.Key);
            _cellOverviewCache.Remove(candidate.Key);
        }

        candidates.Clear();
    }

    /// <summary>
    /// Rejects empty rectangles and any NaN or infinite coordinate or size. Zero width or height
    /// still passes, so callers that need positive area check that themselves, as
    /// HasCompleteCellOverviewCoverage does.
    /// </summary>
    private static bool IsFiniteUsableRect(Rect rect)
    {
        return !rect.IsEmpty
            && double.IsFinite(rect.X)
            && double.IsFinite(rect.Y)
            && double.IsFinite(rect.Width)
            && double.IsFinite(rect.Height)
            && rect.Width >= 0
            && rect.Height >= 0;
    }

    /// <summary>
    /// Any queued redraw is cancelled because this pass records the scene anyway. The retained
    /// drawing is then drawn into the visual, which lets RedrawBoardSceneWithoutLayout later
    /// re-record the same drawing without another OnRender. _boardSceneConnected records that this
    /// attachment has happened.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        CancelQueuedBoardSceneRedraw();
        _boardSceneLayoutRenderCount++;
        RecordBoardSceneDrawing();
        dc.DrawDrawing(_boardSceneDrawing);
        _boardSceneConnected = true;
    }

    /// <summary>
    /// Times only the painting, using Stopwatch timestamps. It then reports the counters that
    /// PaintBoardScene left in _boardSceneFrameCounters for this recording.
    /// </summary>
    private void RecordBoardSceneDrawing()
    {
        var startedAt = Stopwatch.GetTimestamp();
        using (var recorder = _boardSceneDrawing.Open())
        {
            PaintBoardScene(recorder, false);
        }
        var counters = _boardSceneFrameCounters;
        RecordRenderPerformance(
            Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
            counters.DrawableObjects,
            counters.DrawnObjects,
            counters.FullResolutionItems,
            counters.LightweightItems);
    }

    /// <summary>
    /// Re-recording is enough only when the drawing is already attached and layout is valid.
    /// Otherwise InvalidateVisual asks for a full layout and OnRender pass.
    /// </summary>
    private void RedrawBoardSceneWithoutLayout()
    {
        if (!_boardSceneConnected || !IsMeasureValid || !IsArrangeValid)
        {
            InvalidateVisual();
            return;
        }

        RecordBoardSceneDrawing();
    }

    /// <summary>
    /// Coalesces redraw requests so that at most one pending or executing operation exists at
    /// Render priority. The callback clears the field before redrawing, so a request made during
    /// the redraw can queue a new one.
    /// </summary>
    private void QueueBoardSceneRedraw()
    {
        if (_boardSceneRedrawOperation is { Status: DispatcherOperationStatus.Pending or DispatcherOperationStatus.Executing })
        {
            return;
        }

        _boardSceneRedrawOperation = Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            () =>
            {
                _boardSceneRedrawOperation = null;
                RedrawBoardSceneWithoutLayout();
            });
    }

    /// <summary>
    /// Called from OnRender so a queued re-record does not repeat the work that pass has just done.
    /// </summary>
    private void CancelQueuedBoardSceneRedraw()
    {
        _boardSceneRedrawOperation?.Abort();
        _boardSceneRedrawOperation = null;
    }

    private void RenderBoardScene(DrawingContext dc)
    {
        PaintBoardScene(dc, true);
    }

    /// <summary>
    /// Skipped while a restore is pending or while the canvas has no size, so a placeholder camera
    /// from an unsized or half-restored canvas is never stored on the board.
    /// </summary>
    private void RememberPresentedBoardViewCamera()
    {
        if (_boardViewCameraRestorePending || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        _hookedBoard?.RememberViewCamera(CaptureCollaborationCamera());
    }

    private void OnBoardViewCameraPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, _hookedBoard) || e.PropertyName != nameof(BoardViewModel.ViewCamera))
        {
            return;
        }

        RestorePresentedBoardViewCamera();
    }

    /// <summary>
    /// The pending flag is set first and stays set if there is no board or no size yet.
    /// OnRenderSizeChanged then retries the restore once the canvas is sized. Smooth zoom, pan
    /// caching and any pan capture are ended first so that none of them moves the camera after it
    /// is applied.
    /// </summary>
    private void RestorePresentedBoardViewCamera()
    {
        _boardViewCameraRestorePending = true;
        StopSmoothZoomAnimation();
        CancelPendingPanRenderCachePrime();

        var wasPanning = _panning;
        _panning = false;
        _panOwnerButton = null;
        ClearPanRenderCache();
        if (wasPanning && IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }

        if (_hookedBoard == null || ActualWidth <= 0.0 || ActualHeight <= 0.0)
        {
            return;
        }

        if (_hookedBoard.ViewCamera is { } camera)
        {
            ApplyCollaborationCamera(camera, false);
        }
        else
        {
            // Without a saved camera, the view resets to scale 1 with a fixed screen offset.
            SetWorldToScreen(new Matrix(1.0, 0.0, 0.0, 1.0, 200.0, 150.0));
        }

        // The flag is cleared before RememberPresentedBoardViewCamera, because that method does
        // nothing while a restore is pending.
        _boardViewCameraRestorePending = false;
        RememberPresentedBoardViewCamera();
        InvalidateVisual();
    }

    /// <summary>
    /// A resize either finishes a deferred restore or stores the camera as it is now presented at
    /// the new size.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        if (_boardViewCameraRestorePending)
        {
            RestorePresentedBoardViewCamera();
        }
        else
        {
            RememberPresentedBoardViewCamera();
        }
    }

    /// <summary>
    /// Read-only views of internal state for the performance harness. PerformancePanCacheReady is
    /// computed on every read from the current visible rectangle and scale.
    /// </summary>
    internal bool PerformanceReleaseObservedFromMouseMove { get; private set; }
    public RenderPerformanceSnapshot LastRenderPerformance { get; private set; }
    internal bool PerformancePendingItemDrag => _pendingItemDrag;
    internal Matrix PerformanceCameraTransform => _worldToScreen;
    internal bool PerformancePanCacheReady
    {
        get
        {
            var viewModel = ViewModel;
            return viewModel is not null && CanReusePanRenderCache(viewModel, new ViewportState(GetVisibleWorldRect(), WorldScale), true);
        }
    }
    internal Guid? PerformancePendingItemId => _pendingDragItem?.Id;
    internal bool PerformanceSmoothZoomActive => _smoothZoomActive;
    internal long PerformanceNavigationActivityEpoch => Interlocked.Read(ref _navigationActivityEpoch);
    internal long PerformanceNavigationSettledEpoch => Interlocked.Read(ref _navigationSettledEpoch);
    internal bool PerformanceReleaseFrameObserved => _realMouseReleasePresentedFrameTimeMs.HasValue;
    private bool IsSizedItemPlacementDragActive =>
        _toolManager.ActiveTool is BoardItemPlacementTool { IsDrawingSizedItem: true };
    /// <summary>
    /// True during a pan, an item drag or pending drag, a link drag, sized placement drawing, pen
    /// drawing or a raster stroke. activeGestureOnly tracking uses it to filter input events.
    /// </summary>
    private bool IsRealMouseTrackedGestureActive =>
        _panning ||
        _draggingItem ||
        _pendingItemDrag ||
        _draggingLink ||
        IsSizedItemPlacementDragActive ||
        IsPenDrawing ||
        ViewModel?.IsRasterStrokeInProgress == true;

    /// <summary>
    /// Resets every list and counter, seeds the minimum and maximum scale with the current scale,
    /// and restarts the timer so that all recorded times are relative to this call. In wheel-only
    /// mode the last wheel target is preset to the current scale, so a first wheel event that
    /// leaves the scale unchanged counts as a no-op.
    /// </summary>
    internal void BeginRealMousePerformanceTracking(
        bool wheelOnly = false,
        bool activeGestureOnly = false)
    {
        StopRealMouseZoomPresentationTracking();
        _realMouseInputEventTimesMs.Clear();
        _realMouseRenderEventTimesMs.Clear();
        _realMouseRenderDurationsMs.Clear();
        _realMouseZoomPresentationEventTimesMs.Clear();
        _realMouseDisplayedWorldScales.Clear();
        _realMouseZoomAnimationActiveStates.Clear();
        _realMouseMouseUpEventTimeMs = null;
        _realMouseMouseUpHandlerCompletedTimeMs = null;
        _realMouseReleasePresentedFrameTimeMs = null;
        _realMouseMouseUpEventCount = 0;
        PerformanceReleaseObservedFromMouseMove = false;
        _realMouseNoOpWheelInputEventCount = 0;
        _realMouseDraggingInputEventCount = 0;
        _realMouseDraggedItemId = null;
        _realMouseFullBoardRenderCountDuringGesture = 0;
        _panPerformanceCacheBuildCount = 0;
        _panPerformanceTransformHitCount = 0;
        _panPerformanceTransformMissCount = 0;
        _panPerformanceLastError = null;
        _realMouseMinimumWorldScale = WorldScale;
        _realMouseMaximumWorldScale = WorldScale;
        _realMouseTrackWheelOnly = wheelOnly;
        _realMouseTrackActiveGestureOnly = activeGestureOnly;
        _realMouseHasLastWheelTargetScale = wheelOnly;
        _realMouseLastWheelTargetScale = WorldScale;
        _realMouseLastTrackedScreenPosition = null;
        _realMousePerformanceTimer.Restart();
        _realMousePerformanceTracking = true;
    }

    /// <summary>
    /// Tracking is switched off and both Rendering handlers are unhooked before the lists are
    /// copied. Returning arrays means a later Begin, which clears the lists, cannot change this
    /// trace.
    /// </summary>
    internal RealMousePerformanceTrace EndRealMousePerformanceTracking()
    {
        _realMousePerformanceTracking = false;
        StopRealMouseZoomPresentationTracking();
        StopRetainedCompositorTracking();
        _realMousePerformanceTimer.Stop();
        return new RealMousePerformanceTrace(
            _realMouseInputEventTimesMs.ToArray(),
            _realMouseRenderEventTimesMs.ToArray(),
            _realMouseRenderDurationsMs.ToArray(),
            _realMouseZoomPresentationEventTimesMs.ToArray(),
            _realMouseDisplayedWorldScales.ToArray(),
            _realMouseZoomAnimationActiveStates.ToArray(),
            _realMouseMouseUpEventTimeMs,
            _realMouseMouseUpHandlerCompletedTimeMs,
            _realMouseReleasePresentedFrameTimeMs,
            _realMouseMouseUpEventCount,
            _realMouseNoOpWheelInputEventCount,
            _realMouseDraggingInputEventCount,
            _realMouseDraggedItemId,
            _realMouseFullBoardRenderCountDuringGesture,
            _panPerformanceCacheBuildCount,
            _panPerformanceTransformHitCount,
            _panPerformanceTransformMissCount,
            _panPerformanceLastError,
            _realMouseMinimumWorldScale,
            _realMouseMaximumWorldScale);
    }

    /// <summary>
    /// Removing before adding keeps the handler subscribed exactly once, however often wheel input
    /// calls this.
    /// </summary>
    private void EnsureRealMouseZoomPresentationTracking()
    {
        if (!_realMousePerformanceTracking || !_realMouseTrackWheelOnly)
        {
            return;
        }

        if (_realMouseZoomPresentationTrackingHooked)
        {
            CompositionTarget.Rendering -= OnRealMouseZoomPresentationRendering;
        }

        CompositionTarget.Rendering += OnRealMouseZoomPresentationRendering;
        _realMouseZoomPresentationTrackingHooked = true;
    }

    /// <summary>
    /// Appends a time, a scale and a smooth-zoom flag per composition frame as three parallel
    /// lists. A non-finite or non-positive scale is skipped for all three, so the lists stay
    /// aligned by index.
    /// </summary>
    private void OnRealMouseZoomPresentationRendering(object? sender, EventArgs e)
    {
        if (!_realMousePerformanceTracking || !_realMouseTrackWheelOnly)
        {
            return;
        }

        var scale = WorldScale;
        if (!double.IsFinite(scale) || scale <= 0.0)
        {
            return;
        }

        _realMouseZoomPresentationEventTimesMs.Add(
            _realMousePerformanceTimer.Elapsed.TotalMilliseconds);
        _realMouseDisplayedWorldScales.Add(scale);
        _realMouseZoomAnimationActiveStates.Add(_smoothZoomActive);
    }

    private void StopRealMouseZoomPresentationTracking()
    {
        if (!_realMouseZoomPresentationTrackingHooked)
        {
            return;
        }

        CompositionTarget.Rendering -= OnRealMouseZoomPresentationRendering;
        _realMouseZoomPresentationTrackingHooked = false;
    }

    /// <summary>
    /// Marks that the next composition frame should be logged as a render event. Several calls
    /// before that frame produce a single event, and the handler is hooked only once.
    /// </summary>
    private void TrackRetainedCompositorFrame()
    {
        if (!_realMousePerformanceTracking)
        {
            return;
        }

        _realMouseRetainedCompositorFramePending = true;
        if (_realMouseRetainedCompositorRenderingHooked)
        {
            return;
        }

        CompositionTarget.Rendering += OnRetainedCompositorRendering;
        _realMouseRetainedCompositorRenderingHooked = true;
    }

    private void OnRetainedCompositorRendering(object? sender, EventArgs e)
    {
        if (!_realMousePerformanceTracking || !_realMouseRetainedCompositorFramePending)
        {
            return;
        }

        // A duration of zero is added with each render time so the render times and durations
        // lists keep the same length.
        _realMouseRetainedCompositorFramePending = false;
        _realMouseRenderEventTimesMs.Add(_realMousePerformanceTimer.Elapsed.TotalMilliseconds);
        _realMouseRenderDurationsMs.Add(0.0);
    }

    private void StopRetainedCompositorTracking()
    {
        _realMouseRetainedCompositorFramePending = false;
        if (!_realMouseRetainedCompositorRenderingHooked)
        {
            return;
        }

        CompositionTarget.Rendering -= OnRetainedCompositorRendering;
        _realMouseRetainedCompositorRenderingHooked = false;
    }
    /// <summary>
    /// Runs only when the trace variable is set and no selection trace is active. It starts an
    /// unfiltered real-mouse session and logs the next sequence number without consuming it;
    /// CompleteFullUiSelectionTrace increments it.
    /// </summary>
    private void BeginFullUiSelectionTrace()
    {
        if (_fullUiSelectionTraceActive || string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("INREF_UI_SELECTION_TRACE")))
        {
            return;
        }

        BeginRealMousePerformanceTracking();
        _fullUiSelectionTraceActive = true;
        AppendFullUiSelectionTrace(new { @event = "selection-begin", sequence = _fullUiSelectionTraceSequence + 1 });
    }

    /// <summary>
    /// Logs pointer-down positions rounded to three decimals, whether or not a selection trace is
    /// active.
    /// </summary>
    private void TraceFullUiPointerDown(Point screen)
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("INREF_UI_SELECTION_TRACE")))
        {
            return;
        }

        AppendFullUiSelectionTrace(new
        {
            @event = "pointer-down",
            screenX = Math.Round(screen.X, 3),
            screenY = Math.Round(screen.Y, 3)
        });
    }

    /// <summary>
    /// The selection count and sequence are captured now. Ending the tracking is deferred to
    /// Background priority, so render passes queued by the selection change, which run at higher
    /// priority, are recorded before the trace stops.
    /// </summary>
    private void CompleteFullUiSelectionTrace(double outlinerSyncMilliseconds)
    {
        if (!_fullUiSelectionTraceActive)
        {
            return;
        }

        _fullUiSelectionTraceActive = false;
        var selectedItems = ViewModel?.Board.SelectedItems.Count ?? 0;
        var sequence = ++_fullUiSelectionTraceSequence;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            var trace = EndRealMousePerformanceTracking();
            // The trace has already ended at this point, and the variable is checked again in case
            // it was cleared in the meantime.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("INREF_UI_SELECTION_TRACE")))
            {
                return;
            }
            try
            {
                var inputGaps = ConsecutivePerformanceGaps(trace.InputEventTimesMs);
                var renderGaps = ConsecutivePerformanceGaps(trace.RenderEventTimesMs);
                var matchedLatencies = MatchPerformanceInputsToRender(trace.InputEventTimesMs, trace.RenderEventTimesMs);
                // The duration is the later of the last input and the last render time, or 0 when
                // both lists are empty.
                var lastInput = trace.InputEventTimesMs.Count == 0 ? 0.0 : trace.InputEventTimesMs[^1];
                var lastRender = trace.RenderEventTimesMs.Count == 0 ? 0.0 : trace.RenderEventTimesMs[^1];
                AppendFullUiSelectionTrace(new
                {
                    @event = "selection-complete",
                    sequence,
                    selectedItems,
                    outlinerSyncMilliseconds = Math.Round(outlinerSyncMilliseconds, 3),
                    inputEvents = trace.InputEventTimesMs.Count,
                    renderEvents = trace.RenderEventTimesMs.Count,
                    traceDurationMilliseconds = Math.Round(Math.Max(lastInput, lastRender), 3),
                    p95InputGapMilliseconds = Math.Round(PerformancePercentile(inputGaps, 0.95), 3),
                    maximumInputGapMilliseconds = Math.Round(inputGaps.Count == 0 ? 0.0 : inputGaps.Max(), 3),
                    p95RenderGapMilliseconds = Math.Round(PerformancePercentile(renderGaps, 0.95), 3),
                    maximumRenderGapMilliseconds = Math.Round(renderGaps.Count == 0 ? 0.0 : renderGaps.Max(), 3),
                    p95InputToRenderMilliseconds = Math.Round(PerformancePercentile(matchedLatencies, 0.95), 3),
                    maximumInputToRenderMilliseconds = Math.Round(matchedLatencies.Count == 0 ? 0.0 : matchedLatencies.Max(), 3),
                    p95RenderDurationMilliseconds = Math.Round(PerformancePercentile(trace.RenderDurationsMs, 0.95), 3),
                    maximumRenderDurationMilliseconds = Math.Round(trace.RenderDurationsMs.Count == 0 ? 0.0 : trace.RenderDurationsMs.Max(), 3)
                });
            }
            catch
            {
                // Tracing must never affect board interaction.
            }
        });
    }

    /// <summary>
    /// Writes one JSON object per line to the path in the variable and creates its directory if
    /// needed. Any I/O or serialization failure is swallowed.
    /// </summary>
    private static void AppendFullUiSelectionTrace(object record)
    {
        var path = Environment.GetEnvironmentVariable("INREF_UI_SELECTION_TRACE");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            var directory = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.AppendAllText(path, JsonSerializer.Serialize(record) + Environment.NewLine);
        }
        catch
        {
            // Tracing must never affect board interaction.
        }
    }

    /// <summary>
    /// Differences between neighbouring values. For example, [10, 25, 27] gives [15, 2], and fewer
    /// than two values give an empty list.
    /// </summary>
    private static List<double> ConsecutivePerformanceGaps(IReadOnlyList<double> values)
    {
        var gaps = new List<double>(Math.Max(0, values.Count - 1));
        for (var index = 1; index < values.Count; index++)
        {
            gaps.Add(values[index] - values[index - 1]);
        }

        return gaps;
    }

    /// <summary>
    /// Both lists are expected in ascending order, as the timer appends them. Each input is paired
    /// with the first render at or after it, and the render index never moves back, so the pass is
    /// linear. Inputs [5, 12] with renders [10, 20] give latencies [5, 8]. Inputs after the last
    /// render are dropped, and several inputs before one render all share it.
    /// </summary>
    private static List<double> MatchPerformanceInputsToRender(IReadOnlyList<double> inputs, IReadOnlyList<double> renders)
    {
        var latencies = new List<double>(inputs.Count);
        var renderIndex = 0;
        foreach (var input in inputs)
        {
            while (renderIndex < renders.Count && renders[renderIndex] < input)
            {
                renderIndex++;
            }
            if (renderIndex < renders.Count)
            {
                latencies.Add(renders[renderIndex] - input);
            }
        }
        return latencies;
    }

    /// <summary>
    /// Nearest-rank percentile on a sorted copy. With 10 values and 0.95, Ceiling(9.5) - 1 = 9,
    /// which selects the largest value. An empty list gives 0.
    /// </summary>
    private static double PerformancePercentile(IReadOnlyList<double> values, double percentile)
    {
        if (values.Count == 0)
        {
            return 0.0;
        }
        var ordered = values.OrderBy(value => value).ToArray();
        var index = (int)Math.Ceiling(percentile * ordered.Length) - 1;
        return ordered[Math.Clamp(index, 0, ordered.Length - 1)];
    }

    /// <summary>
    /// Events are dropped when tracking is off, when the session is wheel-only and this is not a
    /// wheel event, or when the session is gesture-only and no gesture is active.
    /// </summary>
    private void RecordRealMouseInputEvent(
        bool wheel = false,
        Point? screenPosition = null,
        double? worldScaleOverride = null)
    {
        if (!_realMousePerformanceTracking || _realMouseTrackWheelOnly && !wheel)
        {
            return;
        }
        if (_realMouseTrackActiveGestureOnly && !IsRealMouseTrackedGestureActive)
        {
            return;
        }

        // A pointer position that differs from the last recorded one by less than
        // MinimumImageItemScale on both axes is not recorded. Wheel events skip this check.
        if (!wheel && screenPosition is { } position)
        {
            if (_realMouseLastTrackedScreenPosition is { } lastPosition
                && Math.Abs(lastPosition.X - position.X) < MinimumImageItemScale
                && Math.Abs(lastPosition.Y - position.Y) < MinimumImageItemScale)
            {
                return;
            }

            _realMouseLastTrackedScreenPosition = position;
        }

        var worldScale = worldScaleOverride ?? WorldScale;
        _realMouseMinimumWorldScale = Math.Min(_realMouseMinimumWorldScale, worldScale);
        _realMouseMaximumWorldScale = Math.Max(_realMouseMaximumWorldScale, worldScale);
        if (wheel)
        {
            // Two wheel events reporting the same target scale, within a relative tolerance of
            // 1e-12 with an absolute floor of 1e-12, count as a no-op and get no timestamp. A real
            // change also hooks per-frame zoom presentation sampling.
            var tolerance = Math.Max(1e-12, Math.Abs(worldScale) * 1e-12);
            if (_realMouseHasLastWheelTargetScale
                && Math.Abs(worldScale - _realMouseLastWheelTargetScale) <= tolerance)
            {
                RecordRealMouseNoOpWheelInputEvent();
                return;
            }

            _realMouseHasLastWheelTargetScale = true;
            _realMouseLastWheelTargetScale = worldScale;
            EnsureRealMouseZoomPresentationTracking();
        }

        _realMouseInputEventTimesMs.Add(_realMousePerformanceTimer.Elapsed.TotalMilliseconds);
        // While an item is being dragged, each recorded event is counted. The ??= keeps the first
        // dragged item's id for the whole session.
        if (_draggingItem)
        {
            _realMouseDraggingInputEventCount++;
            _realMouseDraggedItemId ??= _dragPrimaryItem?.Id;
        }
    }

    /// <summary>
    /// Every eligible release while tracking is counted, but only the first one gets a timestamp
    /// and a scope bound to this canvas. Later releases get the default scope.
    /// </summary>
    private RealMouseReleaseTrackingScope BeginRealMouseReleaseTracking(bool eligible, bool releasedMove = false)
    {
        if (!eligible || !_realMousePerformanceTracking)
        {
            return default;
        }

        _realMouseMouseUpEventCount++;
        if (_realMouseMouseUpEventTimeMs is not null)
        {
            return default;
        }

        _realMouseMouseUpEventTimeMs = _realMousePerformanceTimer.Elapsed.TotalMilliseconds;
        PerformanceReleaseObservedFromMouseMove = releasedMove;
        return new RealMouseReleaseTrackingScope(this);
    }

    /// <summary>
    /// Overwritten on each call, so it holds the time the most recent call was made.
    /// </summary>
    private void CompleteRealMouseReleaseTracking()
    {
        if (!_realMousePerformanceTracking)
        {
            return;
        }

        _realMouseMouseUpHandlerCompletedTimeMs = _realMousePerformanceTimer.Elapsed.TotalMilliseconds;
    }

    private void RecordRealMouseNoOpWheelInputEvent()
    {
        if (_realMousePerformanceTracking && _realMouseTrackWheelOnly)
        {
            _realMouseNoOpWheelInputEventCount++;
        }
    }

    /// <summary>
    /// Builds a matrix that scales by the clamped scale and offsets it so worldCenter lands at the
    /// viewport centre. Scale 2, centre (100,50) and an 800x600 viewport give an offset of
    /// (200,200), which maps (100,50) to (400,300). The returned generation lets callers tell
    /// frames rendered after this change.
    /// </summary>
    internal long SetPerformanceTestViewport(
        double worldScale,
        Point worldCenter,
        Size viewportSize,
        bool navigationActive = false)
    {
        StopSmoothZoomAnimation();
        if (navigationActive)
        {
            MarkNavigationActivity();
        }

        // Clamping before the offsets are computed keeps the requested centre in the middle even
        // when the requested scale is out of range.
        worldScale = Math.Clamp(worldScale, MinWorldScale, MaxWorldScale);
        var matrix = Matrix.Identity;
        matrix.Scale(worldScale, worldScale);
        matrix.OffsetX = viewportSize.Width * 0.5 - worldCenter.X * worldScale;
        matrix.OffsetY = viewportSize.Height * 0.5 - worldCenter.Y * worldScale;
        SetWorldToScreen(matrix);
        _performanceTestViewportGeneration++;
        InvalidateVisual();
        return _performanceTestViewportGeneration;
    }

    /// <summary>
    /// The world anchor is converted with the current camera. Start and current corners begin
    /// equal, so the initial box is empty.
    /// </summary>
    internal void BeginPerformanceBoxSelection(Point anchorWorld, bool additive = false)
    {
        if (ViewModel is null)
        {
            throw new InvalidOperationException("A view model is required for the selection performance harness.");
        }

        _boxSelectionAdditive = additive;
        _boxStartScreen = WorldToScreen(anchorWorld);
        _boxNowScreen = _boxStartScreen;
        _performanceBoxSelectionActive = true;
        BeginBoxSelection(ViewModel.Board, false);
    }

    /// <summary>
    /// Only ApplyBoxSelection is timed. The snapshot reports how many selection revisions this one
    /// call produced and the scene-query metrics it left behind.
    /// </summary>
    internal SelectionPerformanceSnapshot ApplyPerformanceBoxSelection(Point currentWorld)
    {
        if (ViewModel is null || !_boxSelecting)
        {
            throw new InvalidOperationException("BeginPerformanceBoxSelection must be called first.");
        }

        var board = ViewModel.Board;
        _boxNowScreen = WorldToScreen(currentWorld);
        var revisionBefore = board.SelectionRevision;
        var stopwatch = Stopwatch.StartNew();
        ApplyBoxSelection(board, GetSceneChildrenByParent(board), _boxSelectionFrameBoundsCache);
        stopwatch.Stop();
        InvalidateVisual();
        return new SelectionPerformanceSnapshot(
            stopwatch.Elapsed.TotalMilliseconds,
            board.SelectedItems.Count,
            _boxSelectionCandidates.Count,
            board.SelectionRevision - revisionBefore,
            _lastSceneQueryMetrics.CacheHit,
            _lastSceneQueryMetrics.RawCandidateCount,
            _lastSceneQueryMetrics.ResultCount);
    }

    /// <summary>
    /// Clears all box-selection state and capture, then returns how many selection revisions the
    /// teardown produced. The result is 0 when there is no view model.
    /// </summary>
    internal int EndPerformanceBoxSelection()
    {
        var revisionBefore = ViewModel?.Board.SelectionRevision ?? 0;
        _performanceBoxSelectionActive = false;
        _boxSelecting = false;
        EndBoxSelectionUpdateBatch();
        _boxSelectionBaseIds = null;
        _boxSelectionCandidates.Clear();
        _boxSelectionCandidateScratch.Clear();
        _boxSelectionFrameBoundsCache.Clear();
        ReleaseMouseCapture();
        InvalidateVisual();
        return (ViewModel?.Board.SelectionRevision ?? revisionBefore) - revisionBefore;
    }
}
