/*
 * Translates WPF mouse down, move and up events on the board canvas into gestures: panning,
 * per-tool dispatch, pen strokes and polylines, group-polygon handle drags, feedback-note drags,
 * hover feedback and, last of all, selection. Each handler tests gestures in a fixed priority
 * order and stops at the first one that claims the event, so where a branch sits in the chain
 * decides which gesture wins when several could apply. Gesture state lives in shared fields such
 * as _panning, _draggingFeedbackNote, _draggingGroupPolyPoint and the pending-drag fields. A press
 * sets them, later moves update them, and the release clears them. Gestures that capture the mouse
 * or override the cursor undo both when they end. The move handler also ends drags whose button is
 * no longer pressed, which covers releases the up handler never saw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using SkiaSharp;
using InRef.Collaboration.Protocol;
using InRef.Services;
using InRef.Tools;
using InRef.Tools.Arrow;
using InRef.ViewModels;

namespace InRef.Controls
{
    public sealed partial class BoardCanvas : FrameworkElement
    {
        /// <summary>
        /// Handles a press in priority order: panning first, then the modal tools, then gestures
        /// that only the left button starts. A press that no branch claims is left unhandled.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any press stops smooth zoom and clears hover state (hover item, tooltip, flow-port
            // highlight) before the gesture branches run. This way no stale hover visual survives
            // into a drag, even when the view model is null.
            StopSmoothZoomAnimation();
            CancelPendingPanRenderCachePrime();
            Focus();
            TraceFullUiPointerDown(e.GetPosition(this));
            _hoverItem = null;
            CloseHoverTooltip();
            _hoverFlowPortValid = false;
            _hoverFlowPortItem = null;

            // Hover state is still reset above even when there is no view model; only the gesture
            // handling is skipped.
            if (ViewModel == null)
            {
                return;
            }

            // The pan check comes before every tool, so a pan press works whatever tool is active
            // and never reaches the tool handlers.
            if (IsPanGesture(e))
            {
                // Drops any hold-to-drag, pending item drag or armed box selection left from an
                // earlier press, so the pan cannot later be promoted into a selection gesture.
                CancelPendingSelectionGestureForPan();
                CapturePanRenderSnapshot(ViewModel);
                MarkNavigationActivity();
                _panRenderCacheDirectionScreen = default;
                _panning = true;
                // The owner button, the start point and the matrix at press time are the reference
                // values. Each later move rebuilds the transform from them instead of adding up
                // per-move deltas.
                _panOwnerButton = e.ChangedButton;
                _panStartScreen = e.GetPosition(this);
                _panPreviousScreen = _panStartScreen;
                _panStartMatrix = _worldToScreen;
                // Capturing the mouse keeps move and up events arriving while the pointer leaves
                // the canvas, so the pan can still end on release.
                CaptureMouse();
                Mouse.OverrideCursor = Cursors.Hand;
                ClearPenCursorVisual();
                ClearActiveToolCursorVisual();
                NotifyLocalToolCursorOverlayInvalidated();
                // When the pan can be shown through a render transform, the scene is redrawn at
                // once without a layout pass. Otherwise a full scene redraw is queued.
                if (TryUpdatePanRenderTransform())
                {
                    RedrawBoardSceneWithoutLayout();
                }
                else
                {
                    QueueBoardSceneRedraw();
                }
                e.Handled = true;
                return;
            }

            // Each modal tool runs only while its mode is on, and claims the press only if its
            // dispatch returns true. A false result lets the press fall through to the next
            // candidate in this chain.
            if (ViewModel.HasPendingBoardItemPlacement
                && TryDispatchBoardToolMouseDown(
                    e,
                    BoardToolId.Placement))
            {
                return;
            }
            if (TryBeginLiveCropMouseDown(e))
            {
                return;
            }
            if (ViewModel.IsRasterImageEditMode
                && TryDispatchBoardToolMouseDown(
                    e,
                    BoardToolId.RasterPaint))
            {
                return;
            }
            if (ViewModel.BoardBrushToolEnabled
                && TryDispatchBoardToolMouseDown(
                    e,
                    BoardToolId.Brush))
            {
                return;
            }
            if (ViewModel.ParentingMode.IsActive
                && TryDispatchBoardToolMouseDown(
                    e,
                    BoardToolId.Parenting))
            {
                return;
            }
            if (TryBeginSnip(e))
            {
                return;
            }

            // Only left-button presses reach the gestures below. Other buttons not claimed above
            // end here with no effect.
            if (e.ChangedButton == MouseButton.Left)
            {
                // Clears a pending item drag left from an earlier press, so this press starts from
                // a clean state.
                StopHoldToDragTimer();
                _pendingItemDrag = false;
                _pendingDragItem = null;
                var screenPoint = e.GetPosition(this);
                var worldPoint = ScreenToWorld(screenPoint);
                var board = ViewModel!.Board;
                bool brushReparentGesture = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                var additiveModifier = IsSelectionAdditiveModifierActive();

                // Clear pending before any gesture paths handle MouseDown (eyedropper, links, text, …).
                _pendingImageTitleEditItem = null;

                // While the eyedropper is enabled it swallows every left press, whether or not a
                // sample could begin, so no selection or drag starts underneath it.
                if (ViewModel.EyedropperToolEnabled)
                {
                    TryBeginEyedropperSample(e, screenPoint);
                    e.Handled = true;
                    return;
                }

                if (ViewModel.TextToolEnabled
                    && TryDispatchBoardToolMouseDown(
                        e,
                        BoardToolId.Text))
                {
                    return;
                }

                // The eraser comes before the pen and selection, so a stroke it starts takes the
                // press.
                if (TryBeginEraserStroke(e))
                {
                    return;
                }

                // Holding Ctrl (brushReparentGesture) changes how the pen starts. With no polyline
                // active, it opens a polyline at the click and returns without drawing a stroke.
                // With Ctrl and no polyline, a normal stroke is never given a join candidate.
                if (CanBeginPenStroke(ViewModel, brushReparentGesture))
                {
                    _transformMode = TransformMode.None;
                    SyncPenToolAvailability(ViewModel);
                    // When a stroke is already being drawn, the press is still swallowed, but no
                    // second stroke is begun.
                    if (!IsPenDrawing)
                    {
                        if (brushReparentGesture && !IsPenPolylineActive)
                        {
                            // The join candidate found at the click (kickoff) is passed both to
                            // the start-point resolution and to the polyline, so the polyline can
                            // attach to that existing stroke.
                            var kickoff = FindPenJoinCandidate(worldPoint);
                            StartPenPolyline(ResolvePenStartPoint(ViewModel, worldPoint, kickoff), kickoff);
                            e.Handled = true;
                            return;
                        }

                        // While a polyline is open, the new stroke starts from the stored anchor
                        // and its join candidate, not from the click. Each click therefore adds a
                        // segment that continues from the previous point.
                        if (IsPenPolylineActive)
                        {
                            var anchorCandidate = _penPolylineAnchorJoinCandidate;
                            var anchorStart = ResolvePenStartPoint(ViewModel, _penPolylineAnchorWorld, anchorCandidate);
                            BeginPenStroke(ViewModel, anchorStart, anchorCandidate);
                        }
                        else
                        {
                            var candidate = brushReparentGesture
                                ? null
                                : FindPenJoinCandidate(worldPoint);
                            var startPoint = ResolvePenStartPoint(ViewModel, worldPoint, candidate);
                            BeginPenStroke(ViewModel, startPoint, candidate);
                        }
                    }
                    e.Handled = true;
                    return;
                }

                // The nearby candidates and the parent-to-children map are computed once here and
                // shared with the selection handler. The frame-bounds cache is new for each press,
                // so bounds from an earlier press are never reused.
                var candidates = QuerySceneItemsNearPoint(board, worldPoint);
                var childrenByParent = GetSceneChildrenByParent(board);
                var frameBoundsCache = new Dictionary<Guid, Rect>();
                var activeItem = board.SelectedItem;
                // Group-polygon handles are tested before the transform tool, so a handle under
                // the pointer wins over move or resize. This applies only to the selected item,
                // only when it is a selected group polygon, and only when the outliner does not
                // lock it.
                if (activeItem != null
                    && activeItem.IsGroupPolygon
                    && activeItem.IsSelected
                    && !board.IsOutlinerEffectivelyLocked(activeItem))
                {
                    var groupBounds = GetFrameBounds(activeItem, childrenByParent, frameBoundsCache);
                    if (TryHitGroupPolygonHandle(activeItem, groupBounds, worldPoint, out var polyHandleIndex))
                    {
                        ViewModel.PreferSelectionDetails();
                        _draggingGroupPolyPoint = true;
                        _dragGroupPolyItem = activeItem;
                        _dragGroupPolyIndex = polyHandleIndex;
                        // The group bounds are stored at press time. Moves then normalize the
                        // pointer against these fixed bounds, even though editing a point could
                        // change the group's frame.
                        _dragGroupPolyBoundsWorld = groupBounds;
                        CaptureMouse();
                        Mouse.OverrideCursor = Cursors.SizeAll;
                        InvalidateVisual();
                        e.Handled = true;
                        return;
                    }
                }

                if (TryBeginTransformToolMouseDown(
                        e,
                        board,
                        screenPoint,
                        worldPoint))
                {
                    return;
                }
                // An arrow drag can start only after the transform tool has declined the press,
                // and only when CanBeginArrowDrag allows it.
                if (CanBeginArrowDrag()
                    && TryDispatchBoardToolMouseDown(
                        e,
                        BoardToolId.Arrow))
                {
                    return;
                }
                // A feedback note under the pointer takes the press before selection. It starts a
                // captured drag and moves the details panel to that note.
                var feedbackHit = HitTestFeedbackNote(worldPoint);
                if (feedbackHit != null)
                {
                    ViewModel.PreferFeedbackNoteDetails(feedbackHit);
                    BeginFeedbackNoteDrag(feedbackHit, worldPoint, captureMouse: true);
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
                // Selection is the fallback for every left press that no earlier branch claimed,
                // and it reuses the candidates and caches built above.
                TryHandleSelectionToolMouseDown(
                    e,
                    board,
                    candidates,
                    childrenByParent,
                    frameBoundsCache,
                    screenPoint,
                    worldPoint,
                    additiveModifier);
                return;
            }
        }

        /// <summary>
        /// Handles a release with the same kind of priority chain. Each branch ends the gesture its
        /// matching press or move started, and whatever is left goes to the selection tool.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // A gauge drag is finished with one last update at the release point, then ended with
            // true. The move handler ends it with false when it notices the button has gone up.
            if (_gaugeDragItem != null && e.ChangedButton == MouseButton.Left)
            {
                UpdateGaugeDrag(ScreenToWorld(e.GetPosition(this)));
                EndGaugeDrag(true);
                e.Handled = true;
                return;
            }

            // Marks a left release that ends a stroke-like gesture (pen, raster stroke, link drag
            // or sized placement). The flag goes into the release-tracking scope, which the using
            // declaration disposes on every return path below.
            var leftStrokeMouseUp = e.ChangedButton == MouseButton.Left
                && (IsPenDrawing
                    || ViewModel?.IsRasterStrokeInProgress == true
                    || _draggingLink
                    || IsSizedItemPlacementDragActive);
            using var realMouseReleaseTracking = BeginRealMouseReleaseTracking(leftStrokeMouseUp);

            if (_panning)
            {
                var owner = _panOwnerButton;
                // Only the release of the button that started the pan ends it. A different
                // button's release falls through to the other handlers while the pan stays active.
                if (owner is not null
                    && BoardPointerGesturePolicy.IsOwnerRelease(owner.Value, e.ChangedButton))
                {
                    var releasePoint = e.GetPosition(this);
                    // The final transform is the press-time matrix offset by the total pointer
                    // travel. For example, a start offset of (10, 20), a press at (100, 100) and a
                    // release at (130, 90) give an offset of (40, 10).
                    var delta = releasePoint - _panStartScreen;
                    var matrix = _panStartMatrix;
                    matrix.OffsetX += delta.X;
                    matrix.OffsetY += delta.Y;
                    SetWorldToScreen(matrix);
                    _panning = false;
                    _panOwnerButton = null;
                    // When a link drag was in progress and the left button is still down, capture
                    // is kept and a cross cursor is shown, so the link drag carries on after the
                    // pan.
                    var continueLinkFromPan = _draggingLink && e.LeftButton == MouseButtonState.Pressed;
                    CompletePanRenderSnapshot();
                    StopHoldToDragTimer();
                    if (!continueLinkFromPan)
                    {
                        ReleaseMouseCapture();
                    }
                    Mouse.OverrideCursor = continueLinkFromPan ? Cursors.Cross : null;
                    // The pointer's world position has changed under a still pointer, so the
                    // active tool is refreshed to match the new view.
                    RefreshActiveToolPointerAfterPan(releasePoint, e);
                    QueueBoardSceneRedraw();
                    e.Handled = true;
                    return;
                }
            }

            if (ViewModel?.HasPendingBoardItemPlacement == true
                && TryDispatchBoardToolMouseUp(
                    e,
                    BoardToolId.Placement))
            {
                return;
            }
            if (TryFinalizeLiveCropMouseUp(e))
            {
                return;
            }
            if (ViewModel?.IsRasterImageEditMode == true
                && TryDispatchBoardToolMouseUp(
                    e,
                    BoardToolId.RasterPaint))
            {
                return;
            }
            if (ViewModel?.BoardBrushToolEnabled == true
                && TryDispatchBoardToolMouseUp(
                    e,
                    BoardToolId.Brush))
            {
                return;
            }
            if (TryCompleteSnip(e))
            {
                return;
            }
            if (TryCompleteEyedropperGradient(e))
            {
                return;
            }
            if (TryCommitEraserStroke(e))
            {
                return;
            }

            // A feedback-note drag ends only on release of the left button, its owner. Capture is
            // released and the cursor is recomputed at the last known pointer position, or with no
            // position if the pointer is gone.
            if (_draggingFeedbackNote
                && BoardPointerGesturePolicy.IsOwnerRelease(MouseButton.Left, e.ChangedButton))
            {
                EndFeedbackNoteDrag(releaseCapture: true);
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // This clears the group-polygon handle drag state set on press. The index goes back to
            // -1, the value the hover logic also uses for "no handle".
            if (_draggingGroupPolyPoint
                && BoardPointerGesturePolicy.IsOwnerRelease(MouseButton.Left, e.ChangedButton))
            {
                _draggingGroupPolyPoint = false;
                _dragGroupPolyItem = null;
                _dragGroupPolyIndex = -1;
                ReleaseMouseCapture();
                Mouse.OverrideCursor = null;
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
                InvalidateVisual();
                return;
            }

            if (TryFinalizeTransformToolMouseUp(e))
            {
                return;
            }

            // With a polyline open and no stroke being drawn, the left release is swallowed, so
            // the polyline stays open for the next click.
            if (IsPenPolylineActive
                && !IsPenDrawing
                && e.ChangedButton == MouseButton.Left)
            {
                e.Handled = true;
                return;
            }

            // A pen stroke is committed at the release point. If the view model is gone by now,
            // the stroke is cancelled instead of committed.
            if (IsPenDrawing
                && e.ChangedButton == MouseButton.Left)
            {
                var viewModel = ViewModel;
                if (viewModel != null)
                {
                    var endPoint = ScreenToWorld(e.GetPosition(this));
                    CommitPenStroke(viewModel, endPoint);
                }
                else
                {
                    CancelPenStroke();
                }
                e.Handled = true;
                return;
            }

            if (_draggingLink
                && TryDispatchBoardToolMouseUp(
                    e,
                    BoardToolId.Arrow))
            {
                return;
            }
            // A left release that follows an armed title-bar press can open inline editing of the
            // item's name, but only when the pointer barely moved.
            if (_pendingImageTitleEditItem != null
                && e.ChangedButton == MouseButton.Left)
            {
                // The pending item is cleared before the distance test, so it is used at most once
                // whatever the outcome.
                var pendingTitle = _pendingImageTitleEditItem;
                _pendingImageTitleEditItem = null;
                var endScreen = e.GetPosition(this);
                var downScreen = _pendingImageTitleEditStartScreen;
                var dx = endScreen.X - downScreen.X;
                var dy = endScreen.Y - downScreen.Y;
                if (dx * dx + dy * dy <= RotateHandleGlyphSizePx)
                {
                    if (pendingTitle is not null
                        && ViewModel?.Board.IsOutlinerEffectivelyLocked(pendingTitle) == false)
                    {
                        var worldPoint = ScreenToWorld(endScreen);
                        // The title bar is hit-tested again at the release point, and the item
                        // must not be locked. The edit box is placed over the axis-aligned bounds
                        // of the title bar rotated by the item's rotation.
                        if (TryHitImageTitleBar(pendingTitle, worldPoint, out var titleBarRect))
                        {
                            var aabb = ComputeRotatedAabb(titleBarRect, pendingTitle.Rotation);
                            StartInlineEdit(pendingTitle, aabb, editName: true);
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }
            // Every release that no branch above consumed ends up in the selection tool, including
            // a title-bar tap that moved too far.
            TryFinalizeSelectionToolMouseUp(e);
        }

        /// <summary>
        /// Resets everything a left press may have armed, such as hold-to-drag, a pending item
        /// drag, click-to-collapse, title-bar edit and box selection, so that a pan starting now
        /// leaves none of these to fire later.
        /// </summary>
        private void CancelPendingSelectionGestureForPan()
        {
            StopHoldToDragTimer();
            _pendingItemDrag = false;
            _pendingDragItem = null;
            _pendingCollapseSelectionOnClick = false;
            _pendingImageTitleEditItem = null;
            _boxSelectionArmed = false;
            _boxSelectionClearsOnClick = false;
            _boxSelectionBaseIds = null;
            _boxSelectionCandidates.Clear();
        }

        /// <summary>
        /// After a pan the world point under a still cursor has changed, so the stored pointer
        /// positions and the view model's pointer are resynced. The active tool is then re-run on
        /// the current event.
        /// </summary>
        private void RefreshActiveToolPointerAfterPan(
            Point screenPoint,
            MouseEventArgs e)
        {
            _lastMouseScreen = screenPoint;
            _lastMouseWorld = ScreenToWorld(screenPoint);
            // The release can happen outside the canvas while it still holds capture, so whether a
            // position exists comes from a bounds test rather than being assumed.
            _hasMousePos = IsScreenPointInsideCanvas(screenPoint);
            ViewModel?.UpdatePointerWorld(_lastMouseWorld);
            if (ViewModel != null)
            {
                TryDispatchBoardToolMouseMove(e);
            }
            RefreshViewportCursor(screenPoint, force: true);
            RefreshPenCursorVisual(ViewModel);
        }


        /// <summary>
        /// Processes pointer motion in priority order: gauge drags, panning, tool dispatch, pen
        /// hover and drawing, active drags, then hover feedback and tooltips. The release-tracking
        /// scope is disposed in the finally block on every path.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // When a gauge drag is active it consumes all movement. If the left button is already
            // up, the drag ends with false because no release event was seen.
            if (_gaugeDragItem != null)
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    UpdateGaugeDrag(ScreenToWorld(e.GetPosition(this)));
                }
                else
                {
                    EndGaugeDrag(false);
                }
                e.Handled = true;
                return;
            }

            // The raw input position is recorded before any early return, even when there is no
            // view model.
            var screenPoint = e.GetPosition(this);
            RecordRealMouseInputEvent(screenPosition: screenPoint);
            // Tracks a release that happens while a raster brush or image-edit stroke is still
            // marked in progress, that is, the left button is up with no up event seen. It is
            // disposed in the finally block, because this method has early returns inside the try.
            var realMouseReleaseTracking = BeginRealMouseReleaseTracking(
                ViewModel?.IsRasterStrokeInProgress == true
                && (ViewModel.BoardBrushToolEnabled || ViewModel.IsRasterImageEditMode)
                && e.LeftButton != MouseButtonState.Pressed);
            Dictionary<Guid, List<ImageItemViewModel>>? childrenByParent = null;
            Dictionary<Guid, Rect>? frameBoundsCache = null;

            // Builds the hierarchy map and bounds cache lazily, at most once per move, and only on
            // the paths that need them. Hover over empty space then skips the hierarchy work.
            void EnsureHierarchyCaches()
            {
                childrenByParent ??= GetSceneChildrenByParent(ViewModel!.Board);
                frameBoundsCache ??= new Dictionary<Guid, Rect>();
            }
            try
            {
                if (ViewModel == null)
                {
                    return;
                }

                _lastMouseScreen = screenPoint;
                _lastMouseWorld = ScreenToWorld(screenPoint);
                _hasMousePos = true;
                ViewModel.UpdatePointerWorld(_lastMouseWorld);
                IReadOnlyList<ImageItemViewModel> candidates;
                bool hadFlowPortValid;
                ImageItemViewModel? hadFlowPortItem;
                BoardLinkViewModel.Port hadFlowPort;

                if (_panning)
                {
                    MarkNavigationActivity();
                    // The transform comes from the total offset since the press. The per-frame
                    // delta is tracked only to orient the render-cache direction when the fast
                    // transform path is not available.
                    var delta = screenPoint - _panStartScreen;
                    var frameDelta = screenPoint - _panPreviousScreen;
                    _panPreviousScreen = screenPoint;
                    var matrix = _panStartMatrix;
                    matrix.OffsetX += delta.X;
                    matrix.OffsetY += delta.Y;
                    SetWorldToScreen(matrix);
                    if (!TryUpdatePanRenderTransform())
                    {
                        _panRenderCacheDirectionScreen = frameDelta.LengthSquared > MinimumImageItemScale
                            ? frameDelta
                            : delta;
                        QueueBoardSceneRedraw();
                    }
                    e.Handled = true;
                    return;
                }

                // A link drag has priority over placement, text and the other tools, so its
                // endpoint follows the pointer even when another tool mode is also enabled.
                if (_draggingLink
                    && !_panning
                    && TryDispatchBoardToolMouseMove(
                        e,
                        BoardToolId.Arrow)) return;

                // The cursor is not refreshed during a pen stroke. It is forced only when neither
                // a placement nor a link drag is under way.
                if (!IsPenDrawing)
                {
                    RefreshViewportCursor(
                        screenPoint,
                        force: !ViewModel.HasPendingBoardItemPlacement && !_draggingLink);
                }

                if (ViewModel.HasPendingBoardItemPlacement
                    && !_panning
                    && TryDispatchBoardToolMouseMove(
                        e,
                        BoardToolId.Placement)) return;

                if (ViewModel.TextToolEnabled
                    && !_panning
                    && TryDispatchBoardToolMouseMove(
                        e,
                        BoardToolId.Text)) return;

                if (ViewModel.IsRasterImageEditMode
                    && !_panning
                    && TryDispatchBoardToolMouseMove(
                        e,
                        BoardToolId.RasterPaint)) return;

                if (ViewModel.BoardBrushToolEnabled
                    && !_panning
                    && TryDispatchBoardToolMouseMove(
                        e,
                        BoardToolId.Brush)) return;

                if (ViewModel.ParentingMode.IsActive
                    && !_panning
                    && TryDispatchBoardToolMouseMove(
                        e,
                        BoardToolId.Parenting)) return;

                if (TryUpdateSnip(e)) return;
                // While the snip tool is enabled and no snip update took the move, the move only
                // refreshes the cursor and is swallowed, so no hover or selection feedback
                // appears.
                if (ViewModel.SnipToolEnabled && !_panning)
                {
                    RefreshViewportCursor(screenPoint, force: true);
                    e.Handled = true;
                    return;
                }

                if (TryUpdateEyedropperGradient(e)) return;
                if (TryUpdateEraserStroke(e)) return;

                // With the pen tool enabled and no drag or stroke under way, moves only update the
                // pen's hover feedback.
                if (ViewModel.PenToolEnabled
                    && !IsPenDrawing
                    && !_panning
                    && !_draggingItem
                    && !_draggingFeedbackNote
                    && !_boxSelecting
                    && !_draggingGroupPolyPoint
                    && !_draggingLink
                    && !_transformDragging)
                {
                    RefreshPenHoverFeedback(ViewModel);
                    e.Handled = true;
                    return;
                }
                // A join-candidate highlight left from pen hover is cleared, with a redraw, once
                // the pen hover branch no longer runs.
                if (_penHoverJoinCandidate != null)
                {
                    _penHoverJoinCandidate = null;
                    InvalidateBoardAndVideoForeground();
                }

                if (_arrowTransform.IsActive && TryUpdateSelectedLinkTransform(e)) return;

                if (_draggingFeedbackNote && _dragFeedbackNote != null)
                {
                    // If the left button is no longer pressed, the note drag ends here, which
                    // covers a release this control did not receive. Otherwise the note follows
                    // the pointer with its grab offset kept.
                    if (e.LeftButton != MouseButtonState.Pressed)
                    {
                        EndFeedbackNoteDrag(releaseCapture: true);
                        RefreshViewportCursor(screenPoint, force: true);
                    }
                    else
                    {
                        UpdateFeedbackNoteDragPosition(_lastMouseWorld);
                        Mouse.OverrideCursor = Cursors.SizeAll;
                    }
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }

                // These updates and promotions run in order: crop, title-bar drag, pending item
                // drag, then box selection. A pending press becomes a real drag only once one of
                // these reports that it began.
                if (TryUpdateLiveCropMouseMove(e)) return;
                if (TryBeginImageTitleSelectionDrag(e, screenPoint)) return;
                if (TryPromotePendingSelectionDrag(e, screenPoint)) return;
                if (TryPromoteBoxSelection(e, screenPoint)) return;

                // The candidates for an active item drag are queried around the current pointer,
                // so drop targets follow the cursor.
                if (_draggingItem)
                {
                    var dragCandidates = QuerySceneItemsNearPoint(ViewModel.Board, _lastMouseWorld);
                    if (TryUpdateSelectionDrag(e, dragCandidates))
                        return;
                }

                if (IsPenDrawing)
                {
                    var viewModel = ViewModel;
                    // A stroke whose button went up without an up event is committed at the last
                    // world point, inside a release-tracking scope, instead of being left open.
                    if (e.LeftButton != MouseButtonState.Pressed)
                    {
                        using var penMoveReleaseTracking = BeginRealMouseReleaseTracking(viewModel is not null, true);
                        if (viewModel != null)
                        {
                            CommitPenStroke(viewModel, _lastMouseWorld);
                        }
                        else
                        {
                            CancelPenStroke();
                        }
                        e.Handled = true;
                        return;
                    }

                    if (viewModel != null)
                    {
                        // The preview point is snapped first. It is appended as a stroke point
                        // only when the gesture is not a straight-line one, so a straight gesture
                        // keeps its start point and a moving end.
                        var previewPoint = ResolvePenPreviewSnap(viewModel, _lastMouseWorld);
                        UpdatePenPreviewPoint(previewPoint);
                        if (!IsPenStraightGesture())
                        {
                            TryAppendPenPoint(viewModel, previewPoint);
                        }
                        InvalidateBoardAndVideoForeground();
                        e.Handled = true;
                        return;
                    }
                }

                // With the arrow tool on, moves only update the connection-port highlight. A
                // redraw happens only if the highlighted item, port or validity changed.
                if (ViewModel.ArrowToolEnabled)
                {
                    var arrowCandidates = QuerySceneItemsNearPoint(ViewModel.Board, _lastMouseWorld);
                    var arrowChildrenByParent = GetSceneChildrenByParent(ViewModel.Board);
                    _arrowGestureFrameBoundsCache.Clear();
                    var hoverFlowPortValidBefore = _hoverFlowPortValid;
                    var hoverFlowPortItemBefore = _hoverFlowPortItem;
                    var hoverFlowPortBefore = _hoverFlowPort;
                    UpdateHoverFlowPort(
                        arrowCandidates,
                        _lastMouseWorld,
                        arrowChildrenByParent,
                        _arrowGestureFrameBoundsCache);
                    if (_hoverFlowPortValid != hoverFlowPortValidBefore
                        || !ReferenceEquals(_hoverFlowPortItem, hoverFlowPortItemBefore)
                        || _hoverFlowPort != hoverFlowPortBefore)
                    {
                        InvalidateVisual();
                    }
                    e.Handled = true;
                    return;
                }

                // During smooth zoom, hover work is skipped and the tooltip closed, as long as no
                // button or drag gesture is active.
                if (_smoothZoomActive
                    && e.LeftButton != MouseButtonState.Pressed
                    && !_transformDragging
                    && !_draggingGroupPolyPoint
                    && !_boxSelecting
                    && !_boxSelectionArmed
                    && !_pendingItemDrag)
                {
                    CloseHoverTooltip();
                    return;
                }
                childrenByParent = null;
                frameBoundsCache = null;

                candidates = QuerySceneItemsNearPoint(ViewModel.Board, _lastMouseWorld);
                hadFlowPortValid = _hoverFlowPortValid;
                hadFlowPortItem = _hoverFlowPortItem;
                hadFlowPort = _hoverFlowPort;

                // Connection pins are computed only in the states ShouldShowConnectionPinsForState
                // allows. In all other states the port highlight is cleared.
                if (InRef.Tools.Arrow.ArrowTool.ShouldShowConnectionPinsForState(
                    ViewModel.ArrowToolEnabled,
                    _draggingLink || IsLinkEndpointTransformActive,
                    IsArrowDragModifierActive()))
                {
                    EnsureHierarchyCaches();
                    UpdateHoverFlowPort(
                        candidates,
                        _lastMouseWorld,
                        childrenByParent!,
                        frameBoundsCache!);
                }
                else
                {
                    _hoverFlowPortValid = false;
                    _hoverFlowPortItem = null;
                }

                // A port-highlight change is redrawn only when no pan, item drag, box selection,
                // handle drag or link drag is running.
                if (!_panning
                    && !_draggingItem
                    && !_boxSelecting
                    && !_draggingGroupPolyPoint
                    && !_draggingLink)
                {
                    if (_hoverFlowPortValid != hadFlowPortValid
                        || !ReferenceEquals(_hoverFlowPortItem, hadFlowPortItem)
                        || _hoverFlowPort != hadFlowPort)
                    {
                        InvalidateVisual();
                    }
                }

                // Moves the dragged group-polygon point to a position normalized to the press-time
                // bounds. Because the item is rechecked, it stops once the item becomes locked.
                if (_draggingGroupPolyPoint
                    && _dragGroupPolyItem != null
                    && e.LeftButton == MouseButtonState.Pressed
                    && !ViewModel.Board.IsOutlinerEffectivelyLocked(_dragGroupPolyItem))
                {
                    EnsureHierarchyCaches();
                    var group = _dragGroupPolyItem;
                    var bounds = _dragGroupPolyBoundsWorld;
                    var world = ScreenToWorld(e.GetPosition(this));
                    // For example, bounds of X 100 and Width 200 with the pointer at X 150 give nx
                    // 0.25. A width of 0.0001 or less maps to 0.5, which avoids dividing by zero.
                    var nx = bounds.Width <= 0.0001 ? 0.5 : (world.X - bounds.X) / bounds.Width;
                    var ny = bounds.Height <= 0.0001 ? 0.5 : (world.Y - bounds.Y) / bounds.Height;
                    group.SetGroupPolygonPoint(_dragGroupPolyIndex, new Point(nx, ny));
                    ViewModel.Board.MarkDirtyAndEdited();
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }

                if (TryUpdateTransformToolMouseMove(e))
                {
                    return;
                }

                // Finds the group-polygon handle under the pointer, using -1 when there is none. A
                // redraw happens only when that index changes.
                var activeItem = ViewModel.Board.SelectedItem;
                var hoveredPolyHandle = -1;
                if (activeItem != null
                    && activeItem.IsGroupPolygon
                    && activeItem.IsSelected
                    && !ViewModel.Board.IsOutlinerEffectivelyLocked(activeItem))
                {
                    EnsureHierarchyCaches();
                    var groupBounds = GetFrameBounds(activeItem, childrenByParent!, frameBoundsCache!);
                    var worldPos = ScreenToWorld(e.GetPosition(this));
                    if (TryHitGroupPolygonHandle(activeItem, groupBounds, worldPos, out var hoverHandleIndex))
                    {
                        hoveredPolyHandle = hoverHandleIndex;
                    }
                }
                if (hoveredPolyHandle != _hoverGroupPolyIndex)
                {
                    _hoverGroupPolyIndex = hoveredPolyHandle;
                    InvalidateVisual();
                }

                // Selection dragging and box selection come before cursor and tooltip updates, so
                // no hover feedback shows while either runs.
                if (TryUpdateSelectionDrag(e, candidates))
                {
                    return;
                }

                if (TryUpdateBoxSelection(e))
                {
                    return;
                }

                RefreshTransformToolCursor(
                    candidates,
                    screenPoint);
                RefreshTextHyperlinkCursor(candidates, _lastMouseWorld, screenPoint);
                RefreshCodeBlockCopyCursor(candidates, _lastMouseWorld);

                // Everything below concerns tooltips. If tooltips are not allowed now, the cursor
                // refresh above is the last step of the move.
                if (!CanShowHoverTooltip())
                {
                    return;
                }

                var position = e.GetPosition(this);
                var worldPosition = ScreenToWorld(position);

                // With no candidates near the pointer, any current hover item is dropped and its
                // tooltip closed.
                if (candidates.Count == 0)
                {
                    if (_hoverItem != null)
                    {
                        _hoverItem = null;
                        CloseHoverTooltip();
                    }

                    return;
                }

                EnsureHierarchyCaches();
                UpdateHoverGroupSegmentation(candidates, worldPosition, childrenByParent!, frameBoundsCache!);
                ImageItemViewModel? directCandidate = null;
                var directCandidateBounds = default(Rect);
                // Walks the candidates from the end of the list and takes the first one whose hit
                // bounds contain the pointer. Candidates that are only near the pointer are
                // skipped.
                for (var candidateIndex = candidates.Count - 1; candidateIndex >= 0; candidateIndex--)
                {
                    var candidate = candidates[candidateIndex];
                    var candidateBounds = GetHitAabb(
                        candidate,
                        childrenByParent!,
                        frameBoundsCache!);
                    if (!candidateBounds.Contains(worldPosition))
                    {
                        continue;
                    }

                    directCandidate = candidate;
                    directCandidateBounds = candidateBounds;
                    break;
                }

                if (directCandidate == null)
                {
                    if (_hoverItem != null)
                    {
                        _hoverItem = null;
                        CloseHoverTooltip();
                    }

                    return;
                }

                // The layer count passed to the tooltip is the number of the candidate's direct
                // children in the scene map, or 0 if it has none.
                var sceneLayerCount = 0;
                if (childrenByParent!.TryGetValue(directCandidate.Id, out var directChildren))
                {
                    sceneLayerCount = directChildren.Count;
                }

                SetHoverCandidate(
                    directCandidate,
                    directCandidateBounds,
                    sceneLayerCount);
            }
            finally
            {
                realMouseReleaseTracking.Dispose();
            }
        }

        /// <summary>
        /// Starts dragging a feedback note. It stores the offset from the pointer to the note's
        /// position, so the note keeps its grab point instead of jumping to the cursor.
        /// </summary>
        private void BeginFeedbackNoteDrag(
            BoardFeedbackNoteViewModel note,
            Point pointerWorld,
            bool captureMouse)
        {
            _draggingFeedbackNote = true;
            _dragFeedbackNote = note;
            // For example, a note at (50, 50) grabbed at (60, 55) gets an offset of (-10, -5). A
            // pointer at (100, 100) then puts the note at (90, 95).
            _feedbackNoteDragOffsetWorld = new Vector(
                note.X - pointerWorld.X,
                note.Y - pointerWorld.Y);
            if (captureMouse)
            {
                CaptureMouse();
            }
            Mouse.OverrideCursor = Cursors.SizeAll;
        }

        /// <summary>
        /// Starts the same drag without capturing the mouse, for callers that drive it through
        /// UpdateFeedbackNoteDragPosition and EndFeedbackNoteDrag.
        /// </summary>
        internal void BeginFeedbackNoteDragForDiagnostics(
            BoardFeedbackNoteViewModel note,
            Point pointerWorld)
        {
            BeginFeedbackNoteDrag(note, pointerWorld, captureMouse: false);
        }

        /// <summary>
        /// Returns false, and changes nothing, unless a drag is active and has a note. Otherwise it
        /// places the note at the pointer plus the stored offset.
        /// </summary>
        internal bool UpdateFeedbackNoteDragPosition(Point pointerWorld)
        {
            if (!_draggingFeedbackNote || _dragFeedbackNote == null)
            {
                return false;
            }

            _dragFeedbackNote.X = pointerWorld.X + _feedbackNoteDragOffsetWorld.X;
            _dragFeedbackNote.Y = pointerWorld.Y + _feedbackNoteDragOffsetWorld.Y;
            return true;
        }

        /// <summary>
        /// Clears all drag state, including the offset. Capture is released only when asked and
        /// only if this element holds it, and the cursor override is always cleared.
        /// </summary>
        internal void EndFeedbackNoteDrag(bool releaseCapture)
        {
            _draggingFeedbackNote = false;
            _dragFeedbackNote = null;
            _feedbackNoteDragOffsetWorld = default;
            if (releaseCapture && IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
            Mouse.OverrideCursor = null;
        }
    }
}
