using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Retained drawings shown instead of full redraws during gestures. A pan shows the published pan
/// snapshot (drawn in world coordinates) through the retained navigation visual, moved by the
/// camera transform alone. An item drag or transform records everything that does not move once,
/// as a backdrop, and redraws only the moving items over it. Both use the backdrop visual below
/// them to cover the stale scene with the board background.
/// </summary>
public sealed partial class BoardCanvas
{
    /// <summary>Drops the published pan snapshot and hides it if it is showing.</summary>
    private void ClearPanRenderCache()
    {
        CancelPanRenderCacheBuild();
        HideRetainedNavigationVisual();
        _panRenderCacheItems = null;
        _panRenderDrawing = null;
        _panRenderCacheViewModel = null;
        _panRenderCacheBoard = null;
        _panRenderCacheView = null;
        _panRenderCacheChildrenByParent = null;
        _panRenderCacheWorldRect = Rect.Empty;
        _panRenderCacheScale = double.NaN;
        _panRenderCacheContentEpoch = -1L;
        _panRenderCachePrefetchCandidates = 0;
        _panRenderCacheVisibleCandidates = 0;
        _panRenderCacheVisibleMediaItems = 0;
        _panGestureHasRetainedSnapshot = false;
    }

    /// <summary>
    /// During a pan, shows the snapshot at the current camera when it covers the view at the
    /// current scale. Returns false (and counts a miss) when the view needs a fresh scene.
    /// </summary>
    private bool TryUpdatePanRenderTransform()
    {
        var vm = ViewModel;
        if (!_panning || vm is null || _panRenderDrawing is null
            || !CanReusePanRenderCache(vm, new ViewportState(GetVisibleWorldRect(), WorldScale)))
        {
            _panPerformanceTransformMissCount++;
            return false;
        }

        if (!_retainedNavigationVisualActive)
            ShowRetainedNavigationVisual();
        else
            _retainedNavigationVisual.Transform = CreateCameraTransform();

        _panPerformanceTransformHitCount++;
        TrackRetainedCompositorFrame();
        NotifyVideoForegroundGeometryInvalidated();
        return true;
    }

    private void ShowRetainedNavigationVisual()
    {
        if (_panRenderDrawing is null)
            return;

        DrawRetainedBackdrop();
        using (var dc = _retainedNavigationVisual.RenderOpen())
        {
            dc.DrawDrawing(_panRenderDrawing);
        }

        _retainedNavigationVisual.Transform = CreateCameraTransform();
        _retainedNavigationVisualActive = true;
        TrackRetainedCompositorFrame();
    }

    private void HideRetainedNavigationVisual()
    {
        if (!_retainedNavigationVisualActive)
            return;

        // Opening and closing a render context with nothing drawn empties a retained visual.
        using (_retainedNavigationBackdropVisual.RenderOpen())
        {
        }

        using (_retainedNavigationVisual.RenderOpen())
        {
        }

        _retainedNavigationVisual.Transform = null;
        _retainedNavigationVisualActive = false;
    }

    /// <summary>The board background over the whole canvas, hiding the scene beneath.</summary>
    private void DrawRetainedBackdrop()
    {
        using var dc = _retainedNavigationBackdropVisual.RenderOpen();
        dc.DrawRectangle(ResolveBoardBackgroundBrush(), null, new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight)));
    }

    private MatrixTransform CreateCameraTransform()
    {
        var transform = new MatrixTransform(_worldToScreen);
        transform.Freeze();
        return transform;
    }

    /// <summary>
    /// Records the still part of the board for a drag of <paramref name="movingRoots"/>: everything
    /// visible except the moving items and their descendants. Returns false when there is nothing
    /// to show, leaving the drag to full redraws.
    /// </summary>
    private bool TryBuildItemDragRenderCache(MainViewModel vm, IEnumerable<ImageItemViewModel> movingRoots)
    {
        ClearItemDragRenderCache();
        try
        {
            var board = vm.Board;
            var childrenByParent = GetSceneChildrenByParent(board);
            var moving = new HashSet<ImageItemViewModel>();
            var pending = new Stack<ImageItemViewModel>(movingRoots);
            while (pending.Count > 0)
            {
                var item = pending.Pop();
                if (!moving.Add(item))
                    continue;
                if (childrenByParent.TryGetValue(item.Id, out var children))
                {
                    foreach (var child in children)
                        pending.Push(child);
                }
            }

            if (moving.Count == 0)
                return false;

            var view = new ViewportState(GetVisibleWorldRect(), WorldScale);
            var candidates = QuerySceneItems(board, view.VisibleWorldRect, true);
            var frameBounds = new Dictionary<Guid, Rect>();
            EnsureFrameResources();
            var backdrop = new DrawingGroup();
            using (var dc = backdrop.Open())
            {
                if (!IsReferenceOverlayMode)
                    DrawGrid(dc, vm, view);
                DrawLinks(dc, vm, null, view.VisibleWorldRect);
                foreach (var item in candidates)
                {
                    // Frames and groups bound their moving children, so they move with them.
                    if (moving.Contains(item) || item.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group)
                        continue;
                    DrawItem(dc, vm, item, view, childrenByParent, frameBounds);
                }
            }

            backdrop.Freeze();
            _itemDragBackdropDrawing = backdrop;
            _itemDragRenderItems = candidates
                .Where(item => moving.Contains(item) || item.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group)
                .Concat(moving.Where(item => !candidates.Contains(item)))
                .OrderBy(item => item.Z)
                .ToList();
            _itemDragChildrenByParent = childrenByParent;
            _itemDragRenderView = view;
            _itemDragPrefetchCandidates = candidates.Count;
            _itemDragVisibleCandidates = _itemDragRenderItems.Count;
            _itemDragVisibleMediaItems = _itemDragRenderItems.Count(item => item.Kind is ImageItemViewModel.BoardObjectKind.Image
                or ImageItemViewModel.BoardObjectKind.Video or ImageItemViewModel.BoardObjectKind.Model);
            return true;
        }
        catch (Exception exception)
        {
            ClearItemDragRenderCache();
            AppLog.Warn("Render", "The item drag backdrop could not be prepared.", exception);
            return false;
        }
    }

    /// <summary>
    /// Draws the drag frame: the backdrop and the moving items at their current positions, with
    /// the drag's guides. Returns false when no backdrop was built or the camera moved since, so
    /// the caller redraws the whole board instead.
    /// </summary>
    private bool UpdateItemDragRetainedVisual()
    {
        var vm = ViewModel;
        if (vm is null || _itemDragBackdropDrawing is null || _itemDragRenderItems is null
            || _itemDragChildrenByParent is null || _itemDragRenderView is not { } cachedView)
        {
            return false;
        }

        if (!cachedView.Equals(new ViewportState(GetVisibleWorldRect(), WorldScale)))
        {
            // The camera moved during the drag: the backdrop no longer matches the view, so it is
            // dropped and the drag continues with full redraws.
            HideRetainedNavigationVisual();
            _itemDragBackdropDrawing = null;
            _itemDragRenderItems = null;
            _itemDragChildrenByParent = null;
            _itemDragRenderView = null;
            return false;
        }

        if (!_retainedNavigationVisualActive)
            DrawRetainedBackdrop();

        _itemDragFrameBoundsCache.Clear();
        using (var dc = _retainedNavigationVisual.RenderOpen())
        {
            dc.DrawDrawing(_itemDragBackdropDrawing);
            foreach (var item in _itemDragRenderItems)
                DrawItem(dc, vm, item, cachedView, _itemDragChildrenByParent, _itemDragFrameBoundsCache);
            DrawFeedbackNotes(dc, vm.Board, cachedView);
            DrawAutoParentPreview(dc);
            DrawSmartAlignmentGuides(dc);
        }

        _retainedNavigationVisual.Transform = CreateCameraTransform();
        _retainedNavigationVisualActive = true;
        TrackRetainedCompositorFrame();
        return true;
    }

    /// <summary>Ends the drag presentation and lets the next redraw show the real scene.</summary>
    private void ClearItemDragRenderCache()
    {
        bool wasShowing = _itemDragBackdropDrawing is not null;
        if (wasShowing && _retainedNavigationVisualActive && !_panning)
            HideRetainedNavigationVisual();
        _itemDragBackdropDrawing = null;
        _itemDragRenderItems = null;
        _itemDragChildrenByParent = null;
        _itemDragRenderView = null;
        _itemDragFrameBoundsCache.Clear();
        _itemDragPrefetchCandidates = 0;
        _itemDragVisibleCandidates = 0;
        _itemDragVisibleMediaItems = 0;
        if (wasShowing)
            RequestGestureCompletionInvalidate();
    }
}
