/*
 * Implements the arrow tool's link-drawing gesture and the selected-link transform controls on the
 * board canvas, along with the overlays that draw connection pins and link handles. An arrow drag
 * begins in TryBeginArrowToolDrag, which fixes a start point and its port. TryUpdateArrowToolDrag
 * then tracks the pointer and hover target, and TryCommitArrowToolDrag either adds a link or
 * cancels through CancelLinkDrag. While a drag runs, its preview is drawn into a retained visual
 * kept in world coordinates by a world-to-screen transform. Selected-link editing runs through the
 * _arrowTransform state object in the same begin, update, finish or cancel order. Pixel sizes are
 * turned into world units by dividing by the larger of SmoothZoomSnapLogScale and WorldScale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Tools;
using InRef.ViewModels;
using InRef.Tools.Arrow;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    private void DrawFlowPinsOverlay(
        DrawingContext dc,
        BoardViewModel board,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        // Pin visibility depends on whether the arrow tool is enabled, whether a link drag or
        // endpoint transform is in progress, and whether the drag modifier is held; if none of
        // these calls for pins, nothing is drawn.
        if (!ArrowTool.ShouldShowConnectionPinsForState(ViewModel?.ArrowToolEnabled == true, _draggingLink || IsLinkEndpointTransformActive, IsArrowDragModifierActive()))
        {
            return;
        }

        EnsureLinkResources();
        var itemsById = GetSceneItemsById(board);
        // Only items present in the current scene lookup count; a hover item that has left the
        // scene gets no pin.
        bool HasItem(ImageItemViewModel item) => itemsById.ContainsKey(item.Id);

        // During a link drag the retained visual normally draws the pins (it is rendered with
        // drawPins: true). Pins are drawn here only when that visual is not showing, so they are
        // never drawn twice.
        if (_draggingLink)
        {
            if (!_arrowDragRetainedVisualVisible)
            {
                DrawActiveArrowDragPins(dc, board, childrenByParent, frameBoundsCache);
            }
            return;
        }

        if (_hoverFlowPortValid && _hoverFlowPortItem is not null && SupportsFlowPins(_hoverFlowPortItem) && HasItem(_hoverFlowPortItem))
        {
            GetLinkBoundsAndPivot(_hoverFlowPortItem, childrenByParent, frameBoundsCache, out _, out var pivot, out var transformed);
            var p = GetPortPointWorld(_hoverFlowPortItem, GetNodeAabbWorld(_hoverFlowPortItem, childrenByParent, frameBoundsCache), pivot, _hoverFlowPort, transformed);
            // The hover dot has a 5 px screen radius. At a render scale of 2, it is 2.5 world
            // units.
            var invWorldScale = 1.0 / Math.Max(SmoothZoomSnapLogScale, WorldScale);
            dc.DrawEllipse(_brushPortHover, _penPort, p, 5.0 * invWorldScale, 5.0 * invWorldScale);
        }
    }

    /// <summary>
    /// Exposes retained-visual state for diagnostics only.
    /// </summary>
    internal bool ArrowDragRetainedVisualVisibleForDiagnostics => _arrowDragRetainedVisualVisible;

    internal long PerformanceArrowDragRetainedVisualUpdateCount => _arrowDragRetainedVisualUpdateCount;

    internal void ActivateArrowToolFromManager(BoardToolContext context)
    {
        // Activation needs no setup beyond refreshing the interaction status.
        RefreshBoardInteractionStatus();
    }

    internal void DeactivateArrowToolFromManager(BoardToolContext context)
    {
        // A drag left running would keep mouse capture and the cross cursor override, so it is
        // cancelled before the status refresh.
        if (_draggingLink)
        {
            CancelLinkDrag();
        }

        RefreshBoardInteractionStatus();
    }

    /// <summary>
    /// Starts an arrow drag on a left press. Returns false to let other handlers act when the
    /// button or state does not allow a drag.
    /// </summary>
    internal bool TryBeginArrowToolDrag(BoardToolContext context, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return false;
        }
        if (!CanBeginArrowDrag()) return false;

        var vm = context.ViewModel;
        var board = vm.Board;
        var world = ScreenToWorld(e.GetPosition(this));

        var items = QuerySceneItemsNearPoint(board, world, 64.0);
        var childrenByParent = GetSceneChildrenByParent(board);
        // The shared frame-bounds cache is cleared at each gesture step so bounds computed for an
        // earlier layout are not reused.
        _arrowGestureFrameBoundsCache.Clear();
        var frameBoundsCache = _arrowGestureFrameBoundsCache;

        ImageItemViewModel? fromItem = null;
        var fromPort = BoardLinkViewModel.Port.Right;
        Point fromWorld;

        // The start point is chosen in priority order: an exact flow-port hit uses that port;
        // otherwise the item under the cursor is used with its port nearest the pointer; otherwise
        // the arrow starts free at the pointer. fromPort stays Right only in the free case.
        if (TryHitFlowPort(items, world, childrenByParent, frameBoundsCache, out var portItem, out var port))
        {
            fromItem = portItem;
            fromPort = port;
            GetLinkBoundsAndPivot(fromItem, childrenByParent, frameBoundsCache, out var fromAabb, out var fromPivot, out var fromTransformed);
            fromWorld = GetPortPointWorld(fromItem, fromAabb, fromPivot, fromPort, fromTransformed);
        }
        else
        {
            var topItem = HitTestFlowTarget(items, world, childrenByParent, frameBoundsCache);
            if (topItem is not null)
            {
                fromItem = topItem;
                GetLinkBoundsAndPivot(topItem, childrenByParent, frameBoundsCache, out var aabb, out var pivot, out var transformed);
                fromPort = GetNearestPortByDistance(topItem, aabb, pivot, transformed, world);
                fromWorld = GetPortPointWorld(topItem, aabb, pivot, fromPort, transformed);
            }
            else
            {
                fromWorld = world;
            }
        }

        // Without the additive modifier, every item and link selection is cleared first, so only
        // the start item ends up selected. All changes sit in one selection batch.
        var additive = IsSelectionAdditiveModifierActive();
        using (board.BeginSelectionUpdateBatch())
        {
            if (!additive)
            {
                // ToArray takes a snapshot, because clearing IsSelected can change SelectedItems
                // while it is being enumerated.
                foreach (var image in board.SelectedItems.ToArray())
                {
                    image.IsSelected = false;
                }

                foreach (var existingLink in board.Links)
                {
                    existingLink.IsSelected = false;
                }
            }

            if (fromItem is not null)
            {
                fromItem.IsSelected = true;
                board.SetPrimarySelection(fromItem);
            }
            else
            {
                board.SetPrimarySelection(null);
            }
        }

        if (fromItem is not null)
        {
            vm.PreferSelectionDetails();
        }

        // The colour is fixed once, from the start point, and reused at commit, so it does not
        // change as the pointer moves.
        _arrowGestureColorArgb = ResolveSmartArrowColorArgb(vm, fromWorld);
        _draggingLink = true;
        _linkFromItem = fromItem;
        _linkFromPort = fromPort;
        _linkFromWorld = fromWorld;
        // The drag position starts at the start point, so the first preview has zero length until
        // a move arrives.
        _linkDragWorld = fromWorld;
        _linkHoverToItem = null;
        _linkHoverHasTarget = false;
        CancelPendingPanRenderCachePrime();
        // Mouse capture keeps move and up events coming to this canvas even when the pointer
        // leaves it. CancelLinkDrag releases it.
        CaptureMouse();
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Cross;
        ClearActiveToolCursorVisual();
        RefreshBoardInteractionStatus();
        RefreshArrowDragRetainedVisual(vm, childrenByParent, frameBoundsCache);
        e.Handled = true;
        return true;
    }

    internal bool TryUpdateArrowToolDrag(BoardToolContext context, MouseEventArgs e)
    {
        if (!_draggingLink) return false;
        // If the button was released without a commit, the move is not consumed here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return false;
        }

        var board = context.Board;
        var world = ScreenToWorld(e.GetPosition(this));
        var items = QuerySceneItemsNearPoint(board, world, 64.0);
        var childrenByParent = GetSceneChildrenByParent(board);
        _arrowGestureFrameBoundsCache.Clear();
        var frameBoundsCache = _arrowGestureFrameBoundsCache;
        // The raw pointer position is stored before hover resolution; the endpoint snapping to a
        // port is decided at commit from the hover state.
        _linkDragWorld = world;

        UpdateLinkHover(board, world, items, childrenByParent, frameBoundsCache);
        RefreshArrowDragRetainedVisual(context.ViewModel, childrenByParent, frameBoundsCache);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Ends the drag on left release. Every path that passes the first guard cancels the drag and
    /// reports the event handled, whether or not a link is created.
    /// </summary>
    internal bool TryCommitArrowToolDrag(BoardToolContext context, MouseButtonEventArgs e)
    {
        if (!_draggingLink || e.ChangedButton != MouseButton.Left) return false;

        var board = context.Board;
        var world = ScreenToWorld(e.GetPosition(this));
        // Hover is resolved again at the release point, so the target matches where the button
        // came up, not the last move.
        UpdateLinkHover(board, world);

        var createdLink = false;
        var hoverTargetItem = _linkHoverHasTarget ? _linkHoverToItem : null;
        // Dropping onto the start item itself makes no link.
        if (_linkFromItem is not null && hoverTargetItem is not null && hoverTargetItem.Id == _linkFromItem.Id)
        {
            CancelLinkDrag();
            e.Handled = true;
            return true;
        }

        // Fails when the hover target has left the scene, or when the free endpoint is not a
        // finite point.
        if (!TryGetCurrentArrowEndpointWorld(board, hoverTargetItem, _linkHoverToPort, world, out var toWorld))
        {
            CancelLinkDrag();
            e.Handled = true;
            return true;
        }

        // The start is recomputed from the start item's current geometry, in case it moved during
        // the drag.
        var currentFromWorld = ResolveCurrentArrowStartWorld(board);
        // Converts the world length to screen pixels. A 2-unit arrow at scale 2.5 is 5 px, which
        // is under the 6 px minimum and is discarded as a click.
        var committedLengthPx = (toWorld - currentFromWorld).Length * Math.Max(SmoothZoomSnapLogScale, WorldScale);
        // An attached link with the same items and ports on both ends already exists, so no
        // duplicate is added.
        if (_linkFromItem is not null && hoverTargetItem is not null && board.Links.Any(l =>
                l.FromEndpointKind == BoardLinkViewModel.EndpointKind.Attached &&
                l.ToEndpointKind == BoardLinkViewModel.EndpointKind.Attached &&
                l.FromId == _linkFromItem.Id &&
                l.ToId == hoverTargetItem.Id &&
                l.FromPort == _linkFromPort &&
                l.ToPort == _linkHoverToPort))
        {
            CancelLinkDrag();
            e.Handled = true;
            return true;
        }

        if (committedLengthPx < 6.0)
        {
            CancelLinkDrag();
            e.Handled = true;
            return true;
        }

        // Each end is Free with Guid.Empty when no item was involved, and Attached with the item's
        // Id otherwise. World points are stored for both kinds.
        var link = new BoardLinkViewModel
        {
            FromEndpointKind = _linkFromItem is null ? BoardLinkViewModel.EndpointKind.Free : BoardLinkViewModel.EndpointKind.Attached,
            ToEndpointKind = hoverTargetItem is null ? BoardLinkViewModel.EndpointKind.Free : BoardLinkViewModel.EndpointKind.Attached,
            FromId = _linkFromItem?.Id ?? Guid.Empty,
            ToId = hoverTargetItem?.Id ?? Guid.Empty,
            FromPort = _linkFromPort,
            ToPort = _linkHoverToPort,
            FromWorldPoint = currentFromWorld,
            ToWorldPoint = toWorld,
        };
        // Draft styles are applied first, then the colour captured at drag start overrides
        // whatever colour the style set.
        context.ViewModel.PlacementDrafts.ApplyArrowStyleTo(link);
        link.ColorArgb = _arrowGestureColorArgb;
        using (board.BeginSelectionUpdateBatch())
        {
            board.AddLink(link, true, false);
            board.SetPrimaryLinkSelection(link);
        }
        createdLink = true;

        // CancelLinkDrag here resets the drag state after a successful commit.
        CancelLinkDrag();
        if (createdLink)
        {
            CompleteArrowToolUiAfterPresentedFrame(context.ViewModel, board);
        }
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Waits for the next rendered frame, then queues the completion at Background priority, so the
    /// new link is shown before the placement UI finishes.
    /// </summary>
    private void CompleteArrowToolUiAfterPresentedFrame(MainViewModel viewModel, BoardViewModel committedBoard)
    {
        EventHandler? rendering = null;
        rendering = (_, _) =>
        {
            // The handler removes itself on its first call, so it runs exactly once.
            CompositionTarget.Rendering -= rendering;
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                // If the view model switched to another board in the meantime, the completion is
                // skipped.
                if (ReferenceEquals(viewModel.Board, committedBoard))
                {
                    viewModel.CompleteArrowPlacementPresentation();
                }
            });
        };
        CompositionTarget.Rendering += rendering;
    }

    internal bool TryHandleArrowToolKeyDown(BoardToolContext context, KeyEventArgs e)
    {
        // Only Escape during an active link drag is handled; any other key passes on.
        if (!_draggingLink) return false;
        if (e.Key != System.Windows.Input.Key.Escape) return false;

        CancelLinkDrag();
        e.Handled = true;
        return true;
    }

    private void CancelLinkDrag()
    {
        // The guard makes repeated calls harmless, since commit and cancel paths may both reach
        // here.
        if (!_draggingLink) return;
        ClearArrowDragRetainedVisual();
        _draggingLink = false;
        _linkFromItem = null;
        _linkFromWorld = default;
        _linkHoverToItem = null;
        _linkHoverHasTarget = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        System.Windows.Input.Mouse.OverrideCursor = null;
        // The cursor is restored from the last known screen position, or with null when the
        // pointer position is unknown.
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
        RefreshBoardInteractionStatus();
        RequestGestureCompletionInvalidate();
    }

    /// <summary>
    /// Redraws the whole drag preview, with pins, into a DrawingVisual. When no drag is active, the
    /// visual is cleared instead.
    /// </summary>
    private void RefreshArrowDragRetainedVisual(
        MainViewModel viewModel,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        if (!_draggingLink)
        {
            ClearArrowDragRetainedVisual();
            return;
        }

        // The overlay is drawn in world coordinates, and this transform maps it onto the screen
        // using the current view.
        _arrowDragVisual.Transform = new MatrixTransform(_worldToScreen);
        using (var dc = _arrowDragVisual.RenderOpen())
        {
            DrawArrowDragOverlay(
                dc,
                viewModel,
                childrenByParent,
                frameBoundsCache,
                drawPins: true);
        }

        _arrowDragRetainedVisualVisible = true;
        // Counts redraws for performance reporting.
        _arrowDragRetainedVisualUpdateCount++;
        TrackRetainedCompositorFrame();
        NotifyLocalToolCursorOverlayInvalidated();
        NotifyVideoForegroundGeometryInvalidated();
    }

    private void ClearArrowDragRetainedVisual()
    {
        // Clearing is skipped when nothing is shown, so repeated calls do no rendering work.
        if (!_arrowDragRetainedVisualVisible)
        {
            return;
        }

        _arrowDragRetainedVisualVisible = false;
        // Opening and closing the context with nothing drawn replaces the visual's content with an
        // empty drawing.
        using (_arrowDragVisual.RenderOpen())
        {
        }
        _arrowDragVisual.Transform = Transform.Identity;
        NotifyLocalToolCursorOverlayInvalidated();
        NotifyVideoForegroundGeometryInvalidated();
    }

    /// <summary>
    /// Redraws the preview after a viewport change, so the world-to-screen transform follows the
    /// new view.
    /// </summary>
    private void RefreshArrowDragRetainedVisualForViewport()
    {
        if (!_draggingLink || ViewModel is not { } viewModel)
        {
            return;
        }

        var childrenByParent = GetSceneChildrenByParent(viewModel.Board);
        _arrowGestureFrameBoundsCache.Clear();
        RefreshArrowDragRetainedVisual(viewModel, childrenByParent, _arrowGestureFrameBoundsCache);
    }

    private Point ResolveCurrentArrowStartWorld(BoardViewModel board)
    {
        // A free start, or a start item no longer in the scene, falls back to the point captured
        // when the drag began.
        if (_linkFromItem is null)
        {
            return _linkFromWorld;
        }

        if (!GetSceneItemsById(board).ContainsKey(_linkFromItem.Id))
        {
            return _linkFromWorld;
        }

        var childrenByParent = GetSceneChildrenByParent(board);
        _arrowGestureFrameBoundsCache.Clear();
        var frameBoundsCache = _arrowGestureFrameBoundsCache;
        GetLinkBoundsAndPivot(_linkFromItem, childrenByParent, frameBoundsCache, out var aabb, out var pivot, out var transformed);
        return GetPortPointWorld(_linkFromItem, aabb, pivot, _linkFromPort, transformed);
    }

    private bool TryGetCurrentArrowEndpointWorld(
        BoardViewModel board,
        ImageItemViewModel? item,
        BoardLinkViewModel.Port port,
        Point fallbackWorld,
        out Point endpointWorld)
    {
        // A free endpoint is the pointer itself and is valid only when both coordinates are
        // finite.
        if (item is null)
        {
            endpointWorld = fallbackWorld;
            return double.IsFinite(endpointWorld.X) && double.IsFinite(endpointWorld.Y);
        }

        // A target that has left the scene is reported as failed, which makes the commit cancel.
        if (!GetSceneItemsById(board).ContainsKey(item.Id))
        {
            endpointWorld = fallbackWorld;
            return false;
        }

        var childrenByParent = GetSceneChildrenByParent(board);
        _arrowGestureFrameBoundsCache.Clear();
        var frameBoundsCache = _arrowGestureFrameBoundsCache;
        GetLinkBoundsAndPivot(item, childrenByParent, frameBoundsCache, out var aabb, out var pivot, out var transformed);
        endpointWorld = GetPortPointWorld(item, aabb, pivot, port, transformed);
        return double.IsFinite(endpointWorld.X) && double.IsFinite(endpointWorld.Y);
    }

    /// <summary>
    /// Finds the single nearest flow port within the rotate-handle hit radius, across all nearby
    /// items, and stores it as the hover port.
    /// </summary>
    private void UpdateHoverFlowPort(
        IReadOnlyList<ImageItemViewModel> items,
        Point world,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        var renderScale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        // The hit radius is a fixed pixel size turned into world units. A 12 px radius at scale 3
        // becomes 4 world units.
        var rotateHandleHitRadiusWorld = RotateHandleHitRadiusPx / renderScale;
        var hitTol = rotateHandleHitRadiusWorld;
        var hit2 = hitTol * hitTol;

        var best = double.MaxValue;
        ImageItemViewModel? bestItem = null;
        var bestPort = BoardLinkViewModel.Port.Left;

        foreach (var it in items)
        {
            if (!SupportsFlowPins(it)) continue;
            GetLinkBoundsAndPivot(it, childrenByParent, frameBoundsCache, out var aabb, out var pivot, out var transformed);
            // Rotated items are tested against the axis-aligned box around their rotated shape, so
            // ports on rotated edges still fall inside.
            var hitBounds = transformed
                    ? ComputeRotatedAabbAroundPivot(aabb, pivot, it.Rotation)
                    : aabb;
            var pad = new Rect(hitBounds.X - rotateHandleHitRadiusWorld, hitBounds.Y - rotateHandleHitRadiusWorld, hitBounds.Width + rotateHandleHitRadiusWorld * 2, hitBounds.Height + rotateHandleHitRadiusWorld * 2);
            // The box is padded by the hit radius, which is a quick reject: a port on an edge can
            // be up to one radius outside the shape.
            if (!pad.Contains(world)) continue;

            foreach (var p in FlowPorts)
            {
                var pt = GetPortPointWorld(it, aabb, pivot, p, transformed);
                var dx = world.X - pt.X;
                var dy = world.Y - pt.Y;
                var d2 = (dx * dx) + (dy * dy);
                // Distances are compared squared to avoid a square root. The strict less-than
                // keeps the first item found on an exact tie.
                if (d2 > hit2) continue;
                if (d2 < best)
                {
                    best = d2;
                    bestItem = it;
                    bestPort = p;
                }
            }
        }

        if (bestItem is null)
        {
            _hoverFlowPortValid = false;
            _hoverFlowPortItem = null;
            return;
        }

        _hoverFlowPortValid = true;
        _hoverFlowPortItem = bestItem;
        _hoverFlowPort = bestPort;
    }

    private bool IsLinkEndpointTransformActive => _arrowTransform.IsEndpointActive;

    /// <summary>
    /// Resolves the selected link's endpoints and a control box around them. Returns false when the
    /// link's geometry cannot be resolved.
    /// </summary>
    private bool TryGetLinkControlGeometry(
        BoardViewModel board,
        BoardLinkViewModel link,
        out Point start,
        out Point end,
        out Rect bounds)
    {
        var itemsById = GetSceneItemsById(board);
        var childrenByParent = GetSceneChildrenByParent(board);
        // Uses a fresh cache rather than the shared gesture cache, so a running arrow drag's cache
        // is left untouched.
        var frameBoundsCache = new Dictionary<Guid, Rect>();
        if (!TryResolveLinkGeometry(link, itemsById, childrenByParent, frameBoundsCache, out start, out _, out end, out _))
        {
            bounds = Rect.Empty;
            return false;
        }

        bounds = new Rect(start, end);
        // A box thinner than the minimum drag size is widened evenly about its centre. A
        // horizontal arrow from (0,0) to (100,0) with a 12-unit minimum gets height 12, spanning y
        // -6 to 6.
        var minimumDragSize = RotateHandleOffsetPx / Math.Max(SmoothZoomSnapLogScale, WorldScale);
        if (bounds.Width < minimumDragSize)
        {
            bounds.Inflate((minimumDragSize - bounds.Width) * 0.5, 0.0);
        }

        if (bounds.Height < minimumDragSize)
        {
            bounds.Inflate(0.0, (minimumDragSize - bounds.Height) * 0.5);
        }

        return true;
    }

    /// <summary>
    /// Corner handles are listed in a fixed order. When handles overlap on a small box,
    /// TryHitLinkScaleHandle takes the first match in this order.
    /// </summary>
    private static IReadOnlyList<(TransformHandle Handle, Point Point)> GetLinkScaleHandleLayout(Rect bounds)
    {
        return
        [
            (TransformHandle.TopLeft, bounds.TopLeft),
            (TransformHandle.TopRight, bounds.TopRight),
            (TransformHandle.BottomRight, bounds.BottomRight),
            (TransformHandle.BottomLeft, bounds.BottomLeft)
        ];
    }

    /// <summary>
    /// Picks the closer endpoint, with ties going to the from end, and reports a hit only when that
    /// endpoint is within the hit radius.
    /// </summary>
    private bool TryHitLinkEndpoint(Point world, Point start, Point end, out bool fromEndpoint)
    {
        var radiusWorld = RotateHandleHitRadiusPx / Math.Max(SmoothZoomSnapLogScale, WorldScale);
        var fromDistance = (world - start).LengthSquared;
        var toDistance = (world - end).LengthSquared;
        fromEndpoint = fromDistance <= toDistance;
        return Math.Min(fromDistance, toDistance) <= radiusWorld * radiusWorld;
    }

    private bool TryHitLinkScaleHandle(Rect bounds, Point world, out TransformHandle handle)
    {
        var renderScale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        var handleSizeWorld = ResizeHandleHitSizePx / renderScale;
        foreach (var entry in GetLinkScaleHandleLayout(bounds))
        {
            // Each handle is a square of the hit size centred on its corner, in world units.
            var handleRect = new Rect(entry.Point.X - (handleSizeWorld * 0.5), entry.Point.Y - (handleSizeWorld * 0.5), handleSizeWorld, handleSizeWorld);
            if (handleRect.Contains(world))
            {
                handle = entry.Handle;
                return true;
            }
        }

        handle = TransformHandle.None;
        return false;
    }

    private bool TryHitLinkRotateHandle(Rect bounds, Point world)
    {
        var renderScale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        var radiusWorld = RotateHandleHitRadiusPx / renderScale;
        // The rotate handle is hit within a circle of the rotate hit radius around its point.
        var center = GetRotateHandlePoint(bounds);
        return (world - center).LengthSquared <= radiusWorld * radiusWorld;
    }

    /// <summary>
    /// An armed mode, set elsewhere, is used once and reset to None. With nothing armed, only an
    /// endpoint hit starts a transform; otherwise the press is left to other handlers.
    /// </summary>
    private bool TryBeginSelectedLinkTransform(BoardViewModel board, Point world)
    {
        var link = board.SelectedLink;
        if (link is null || !link.IsSelected || !TryGetLinkControlGeometry(board, link, out var start, out var end, out _))
        {
            return false;
        }

        var mode = _arrowTransform.ArmedMode;
        if (mode != ArrowTransformMode.None)
        {
            _arrowTransform.ArmedMode = ArrowTransformMode.None;
        }
        else if (TryHitLinkEndpoint(world, start, end, out var fromEndpoint))
        {
            mode = fromEndpoint ? ArrowTransformMode.FromEndpoint : ArrowTransformMode.ToEndpoint;
        }
        else
        {
            return false;
        }

        BeginLinkTransform(board, link, mode, world, start, end);
        return true;
    }

    private void BeginLinkMoveTransform(BoardViewModel board, BoardLinkViewModel link, Point world)
    {
        if (!TryGetLinkControlGeometry(board, link, out var start, out var end, out _))
        {
            return;
        }

        BeginLinkTransform(board, link, ArrowTransformMode.Move, world, start, end);
    }

    /// <summary>
    /// Starts the transform state, captures the mouse, and sets a cursor for the mode. Scale and
    /// any other mode use the diagonal resize cursor.
    /// </summary>
    private void BeginLinkTransform(
        BoardViewModel board,
        BoardLinkViewModel link,
        ArrowTransformMode mode,
        Point world,
        Point start,
        Point end)
    {
        _arrowTransform.Begin(board, link, mode, world, start, end);
        CaptureMouse();
        System.Windows.Input.Mouse.OverrideCursor = mode switch
        {
            ArrowTransformMode.Move => System.Windows.Input.Cursors.SizeAll,
            ArrowTransformMode.FromEndpoint or ArrowTransformMode.ToEndpoint => System.Windows.Input.Cursors.Cross,
            ArrowTransformMode.Rotate => System.Windows.Input.Cursors.Hand,
            _ => System.Windows.Input.Cursors.SizeNWSE
        };
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    /// <summary>
    /// Applies pointer movement to an active transform while the left button is held. Endpoint
    /// modes re-snap one end; other modes move the whole link, with the Shift state passed along.
    /// </summary>
    private bool TryUpdateSelectedLinkTransform(MouseEventArgs e)
    {
        if (!_arrowTransform.IsActive || e.LeftButton != MouseButtonState.Pressed || ViewModel is null)
        {
            return false;
        }

        var world = ScreenToWorld(e.GetPosition(this));
        if (_arrowTransform.IsEndpointActive)
        {
            UpdateLinkEndpoint(
                ViewModel.Board,
                _arrowTransform.Mode == ArrowTransformMode.FromEndpoint,
                world);
        }
        else
        {
            _arrowTransform.UpdateWhole(
                world,
                WorldScale,
                Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
        }
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Chooses the endpoint target the same way as an arrow drag start: a port hit first, then the
    /// nearest port of the item under the pointer, otherwise a free point at the pointer.
    /// </summary>
    private void UpdateLinkEndpoint(BoardViewModel board, bool fromEndpoint, Point world)
    {
        var items = QuerySceneItemsNearPoint(board, world, 64.0);
        var childrenByParent = GetSceneChildrenByParent(board);
        var frameBoundsCache = new Dictionary<Guid, Rect>();
        ImageItemViewModel? target = null;
        BoardLinkViewModel.Port port = BoardLinkViewModel.Port.Right;

        if (TryHitFlowPort(items, world, childrenByParent, frameBoundsCache, out var portItem, out var hitPort))
        {
            target = portItem;
            port = hitPort;
        }
        else if (HitTestFlowTarget(items, world, childrenByParent, frameBoundsCache) is { } topItem)
        {
            target = topItem;
            GetLinkBoundsAndPivot(target, childrenByParent, frameBoundsCache, out var aabb, out var pivot, out var transformed);
            port = GetNearestPortByDistance(target, aabb, pivot, transformed, world);
        }

        // An attached endpoint snaps to its port's world point; a free one stays exactly at the
        // pointer.
        var snappedWorld = world;
        if (target is not null)
        {
            GetLinkBoundsAndPivot(target, childrenByParent, frameBoundsCache, out var aabb, out var pivot, out var transformed);
            snappedWorld = GetPortPointWorld(target, aabb, pivot, port, transformed);
        }

        _arrowTransform.ApplyEndpoint(
            fromEndpoint,
            new ArrowEndpointTarget(
                target is null ? BoardLinkViewModel.EndpointKind.Free : BoardLinkViewModel.EndpointKind.Attached,
                target?.Id ?? Guid.Empty,
                port,
                snappedWorld));
    }

    private bool TryFinalizeSelectedLinkTransform(MouseButtonEventArgs e)
    {
        if (!_arrowTransform.IsActive || e.ChangedButton != MouseButton.Left)
        {
            return false;
        }

        // Finish runs before the UI cleanup, so the transform state is settled before the cursor
        // and status refresh.
        _arrowTransform.Finish();
        CompleteLinkTransformUi();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Cancellation passes the board (possibly null) and lets the transform decide whether to
    /// restore the link's earlier geometry.
    /// </summary>
    private void CancelSelectedLinkTransform(bool revert)
    {
        _arrowTransform.Cancel(ViewModel?.Board, revert);
        CompleteLinkTransformUi();
    }

    /// <summary>
    /// Shared cleanup after a transform finishes or is cancelled: releases capture, removes the
    /// cursor override, then refreshes the cursor, status and rendering.
    /// </summary>
    private void CompleteLinkTransformUi()
    {
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }

        System.Windows.Input.Mouse.OverrideCursor = null;
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    private void DrawSelectedLinkControls(DrawingContext dc, BoardViewModel board)
    {
        var link = board.SelectedLink;
        if (link is null || !link.IsSelected || !TryGetLinkControlGeometry(board, link, out var start, out var end, out var bounds))
        {
            return;
        }

        EnsureFrameResources();
        var renderScale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        dc.DrawRoundedRectangle(null, _penSelected, bounds, 4.0 / renderScale, 4.0 / renderScale);
        // While a transform runs, its mode decides which handles are drawn; otherwise the armed
        // mode does, so handles show before the drag starts.
        var displayedMode = _arrowTransform.IsActive
            ? _arrowTransform.Mode
            : _arrowTransform.ArmedMode;
        if (displayedMode == ArrowTransformMode.Scale)
        {
            var handleSizeWorld = ResizeHandleSizePx / renderScale;
            foreach (var entry in GetLinkScaleHandleLayout(bounds))
            {
                var handleRect = new Rect(entry.Point.X - (handleSizeWorld * 0.5), entry.Point.Y - (handleSizeWorld * 0.5), handleSizeWorld, handleSizeWorld);
                dc.DrawRoundedRectangle(_handleFill, _penHandle, handleRect, 2.0 / renderScale, 2.0 / renderScale);
            }
        }
        else if (displayedMode == ArrowTransformMode.Rotate)
        {
            DrawRotateHandle(dc, bounds, false);
        }
        // Both endpoint dots are always drawn, with a 7 px screen radius, whatever the mode.
        var endpointSize = 7.0 / renderScale;
        dc.DrawEllipse(_handleFillActive, _penHandle, start, endpointSize, endpointSize);
        dc.DrawEllipse(_handleFillActive, _penHandle, end, endpointSize, endpointSize);
    }
}
