/*
 * Handles the mouse-driven selection tool on the board canvas: hit-testing a press, choosing which
 * click action applies, and turning a held or dragged press into either an item drag or a
 * rubber-band box selection. A press over an item arms a pending drag, and a press over empty
 * space arms a box selection. Neither starts until the pointer passes the drag threshold, or, for
 * items, the hold-to-drag timer fires. While dragging, only the movement roots are repositioned,
 * with optional grid and segmentation snapping. Position and selection changes run inside batches
 * from the board, which are disposed when the gesture ends.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// Collects every item the drag will carry and records where each one started. It walks down
    /// from each selected, effectively unlocked item through its canvas children. If nothing
    /// qualifies, it falls back to the pressed item, as long as that item is not locked. The
    /// returned start points are the fixed origin that every later drag delta is added to.
    /// </summary>
    private Dictionary<ImageItemViewModel, Point> BuildDragStartPositions(BoardViewModel board, ImageItemViewModel rootItem, Dictionary<Guid, List<ImageItemViewModel>> childrenByParent)
    {
        HashSet<ImageItemViewModel> draggedItems = new();
        // Children pushed below are not checked for locks, so a locked child still travels with an
        // unlocked parent.
        Stack<ImageItemViewModel> itemsToMove = new(board.SelectedItems.Where(i => !board.IsOutlinerEffectivelyLocked(i)));
        while (itemsToMove.Count > 0)
        {
            ImageItemViewModel item = itemsToMove.Pop();
            // Add returns false for an item already reached, for example a child that is also
            // selected itself, so each item is recorded once and cycles cannot loop forever.
            if (!draggedItems.Add(item))
            {
                continue;
            }

            // Only kinds that support canvas parenting contribute descendants, so other kinds are
            // dragged alone even if the map lists children under their id.
            if (OutlinerItemKinds.SupportsCanvasParenting(item.Kind) &&
                childrenByParent.TryGetValue(item.Id, out List<ImageItemViewModel>? children))
            {
                foreach (ImageItemViewModel child in children)
                {
                    itemsToMove.Push(child);
                }
            }
        }

        // Reached when every selected item is locked or nothing is selected, such as a title-bar
        // drag on an unselected image.
        if (draggedItems.Count == 0 && !board.IsOutlinerEffectivelyLocked(rootItem))
        {
            draggedItems.Add(rootItem);
        }

        // Snapshots X and Y now, because the items will be moved while the gesture runs.
        return draggedItems.ToDictionary(i => i, i => new Point(i.X, i.Y));
    }

    /// <summary>
    /// Returns the dragged items whose parent is not also being dragged. For example, if a frame
    /// and its child are both dragged, only the frame is a root. A child whose parent was left out
    /// counts as a root of its own. The drag update sets positions only for these roots.
    /// </summary>
    private static HashSet<ImageItemViewModel> FindDragMovementRoots(
        Dictionary<ImageItemViewModel, Point> startPositions)
    {
        Dictionary<Guid, ImageItemViewModel> draggedById = startPositions.Keys.ToDictionary(item => item.Id);
        HashSet<ImageItemViewModel> roots = new();

        foreach (ImageItemViewModel item in startPositions.Keys)
        {
            if (item.ParentId is Guid parentId && draggedById.ContainsKey(parentId))
            {
                continue;
            }

            roots.Add(item);
        }

        return roots;
    }

    private void StopHoldToDragTimer() => _holdToDragTimer.Stop();

    /// <summary>
    /// Records a press on a selected item as a possible drag without moving anything yet. It
    /// cancels any armed box selection, because the same press cannot do both.
    /// </summary>
    private void ArmPendingItemDrag(ImageItemViewModel item, Point screen, Point world)
    {
        _boxSelectionArmed = false;
        _boxSelectionBaseIds = null;
        _boxSelectionCandidates.Clear();
        _pendingItemDrag = true;
        _pendingDragItem = item;
        _pendingDragStartScreen = screen;
        _pendingDragStartWorld = world;
        // Stopping before starting makes the hold-to-drag delay restart from this press instead of
        // carrying over time from an earlier one.
        StopHoldToDragTimer();
        _holdToDragTimer.Start();
    }

    /// <summary>
    /// Switches the canvas into item-drag mode from a pending press. It clears the pending state
    /// and stale previews, opens a fresh interactive position batch, snapshots the start positions,
    /// and captures the mouse so moves outside the control keep arriving.
    /// </summary>
    private void BeginItemDrag(BoardViewModel board, ImageItemViewModel rootItem, Point startWorld,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent)
    {
        StopSmoothZoomAnimation();
        StopHoldToDragTimer();
        _pendingItemDrag = false;
        _pendingDragItem = null;
        _pendingCollapseSelectionOnClick = false;
        ClearAutoParentPreview();
        ClearSmartAlignmentPreview();
        // Closes any batch left open by an earlier drag without publishing its coordinates, so a
        // new batch never overlaps an old one.
        EndItemDragPositionBatch(publishFinalCoordinates: false);
        _itemDragPositionBatch = board.BeginInteractivePositionBatch();
        _draggingItem = true;
        _dragStartWorld = startWorld;
        _dragPrimaryItem = rootItem;
        _dragStartPositions = BuildDragStartPositions(board, rootItem, childrenByParent);
        // Must run after the start positions are built, because the roots are picked from that
        // same dictionary.
        _dragMovementRoots = FindDragMovementRoots(_dragStartPositions);
        if (ViewModel != null)
        {
            TryBuildItemDragRenderCache(ViewModel, _dragStartPositions.Keys);
        }
        CaptureMouse();
        Mouse.OverrideCursor = Cursors.SizeAll;
    }

    /// <summary>
    /// Ends the interactive position batch. When publishFinalCoordinates is true, it first
    /// publishes the interaction position of every item in the drag snapshot, including non-root
    /// children. The field is cleared before Dispose so a nested call finds no batch and cannot
    /// dispose it twice.
    /// </summary>
    private void EndItemDragPositionBatch(bool publishFinalCoordinates = true)
    {
        if (publishFinalCoordinates && _dragStartPositions != null)
        {
            foreach (ImageItemViewModel item in _dragStartPositions.Keys)
            {
                item.PublishInteractionPosition();
            }
        }

        IDisposable? batch = _itemDragPositionBatch;
        _itemDragPositionBatch = null;
        batch?.Dispose();
    }

    /// <summary>
    /// Starts a drag when the press has been held without moving. It gives up if nothing is
    /// pending, the left button is already up, or the pointer has passed the drag threshold. In
    /// that last case the mouse-move path promotes the drag instead.
    /// </summary>
    private void TryBeginHoldToDrag()
    {
        if (!_pendingItemDrag || _pendingDragItem == null || ViewModel == null)
        {
            return;
        }

        if (Mouse.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point sp = Mouse.GetPosition(this);
        if (HasExceededDragThreshold(_pendingDragStartScreen, sp))
        {
            return;
        }

        BoardViewModel board = ViewModel.Board;
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent = GetSceneChildrenByParent(board);
        BeginItemDrag(board, _pendingDragItem, _pendingDragStartWorld, childrenByParent);
        // Unlike the mouse-move promotion, no position update runs here, because the pointer has
        // not moved past the threshold and the items stay at their start positions.
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    /// <summary>
    /// Turns an armed box selection into an active one. It opens a selection batch that stays open
    /// until EndBoxSelectionUpdateBatch, fixes the base set that an additive box must keep, and
    /// snapshots the canvas as a backdrop.
    /// </summary>
    private void BeginBoxSelection(BoardViewModel board, bool captureMouse = true)
    {
        StopSmoothZoomAnimation();
        EndBoxSelectionUpdateBatch();
        _boxSelectionUpdateBatch = board.BeginSelectionUpdateBatch();
        _boxSelectionArmed = false;
        // In additive mode the items selected at this moment form the base. ApplyBoxSelection
        // never deselects them, even when the box shrinks away from them.
        _boxSelectionBaseIds = _boxSelectionAdditive
            ? board.Items.Where(i => i.IsSelected).Select(i => i.Id).ToHashSet()
            : new HashSet<Guid>();
        _boxSelectionCandidates.Clear();
        _boxSelectionCandidateScratch.Clear();
        _boxSelectionFrameBoundsCache.Clear();
        if (!_boxSelectionAdditive)
        {
            board.SelectFeedbackNote(null);
            // Seeding the candidates with the current selection makes the first ApplyBoxSelection
            // deselect every selected item the box does not touch, so a non-additive box replaces
            // the selection.
            _boxSelectionCandidates.UnionWith(board.SelectedItems);
        }

        BeginFullUiSelectionTrace();
        CaptureBoxSelectionBackdrop();
        _boxSelecting = true;
        if (captureMouse)
        {
            CaptureMouse();
        }
    }

    /// <summary>
    /// Renders the control into a frozen bitmap at device resolution. For example, 800 by 600 DIPs
    /// at a 1.5 scale gives 1200 by 900 pixels, and sizes never drop below 1. Selection rendering
    /// is switched off during the render so the selection overlay is left out of the image. On a
    /// zero size or any render failure the backdrop is null.
    /// </summary>
    private void CaptureBoxSelectionBackdrop()
    {
        _boxSelectionBackdrop = null;
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        try
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            int pixelWidth = Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX));
            int pixelHeight = Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY));
            RenderTargetBitmap bitmap = new(
                pixelWidth,
                pixelHeight,
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                System.Windows.Media.PixelFormats.Pbgra32);
            _suppressSelectionRendering = true;
            bitmap.Render(this);
            // Freezing makes the bitmap read-only and lets it be shared across threads.
            bitmap.Freeze();
            _boxSelectionBackdrop = bitmap;
        }
        catch
        {
            _boxSelectionBackdrop = null;
        }
        finally
        {
            _suppressSelectionRendering = false;
        }
    }

    /// <summary>
    /// Ends the box selection: it drops the backdrop, commits the outer selection batch by
    /// disposing it, and reports how long the commit took to the selection trace. The trace is
    /// completed even when no batch was open.
    /// </summary>
    private void EndBoxSelectionUpdateBatch()
    {
        _boxSelectionBackdrop = null;
        IDisposable? batch = _boxSelectionUpdateBatch;
        _boxSelectionUpdateBatch = null;

        var commitStopwatch = Stopwatch.StartNew();
        batch?.Dispose();
        commitStopwatch.Stop();
        CompleteFullUiSelectionTrace(commitStopwatch.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Recomputes the box selection from the current rectangle. It works out which items are
    /// candidates now and changes IsSelected only where membership differs from the previous pass,
    /// so every change on this pass goes out as one batched update.
    /// </summary>
    private void ApplyBoxSelection(
        BoardViewModel board,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        Rect sr = MakeScreenRect(_boxStartScreen, _boxNowScreen);
        Rect wr = ScreenRectToWorldRect(sr);
        HashSet<Guid> baseIds = _boxSelectionBaseIds ?? new HashSet<Guid>();

        Rect queryBounds = wr;
        // The query rectangle is widened by 64 screen pixels converted to world units. At
        // WorldScale 2, each side grows by 32 world units. The Math.Max floor keeps a tiny or zero
        // scale from producing a huge or infinite margin. The exact intersection test below still
        // decides membership.
        queryBounds.Inflate(64.0 / Math.Max(SmoothZoomSnapLogScale, WorldScale), 64.0 / Math.Max(SmoothZoomSnapLogScale, WorldScale));

        IReadOnlyList<ImageItemViewModel> queriedItems = QuerySceneItems(board, queryBounds, false);
        HashSet<ImageItemViewModel> next = _boxSelectionCandidateScratch;
        next.Clear();
        foreach (ImageItemViewModel i in queriedItems)
        {
            if (!board.IsOutlinerEffectivelySelectable(i))
            {
                continue;
            }

            if (wr.IntersectsWith(GetHitAabb(i, childrenByParent, frameBoundsCache)))
            {
                next.Add(i);
            }
        }

        // Any selected link is deselected, since a box over items selects only items.
        using (board.BeginSelectionUpdateBatch())
        {
            foreach (BoardLinkViewModel link in board.Links)
            {
                if (link.IsSelected)
                {
                    link.IsSelected = false;
                }
            }

            foreach (ImageItemViewModel old in _boxSelectionCandidates)
            {
                // An item leaves the selection only if it was a candidate, is no longer touched,
                // and does not belong to the additive base.
                if (!next.Contains(old) && !baseIds.Contains(old.Id) && old.IsSelected)
                {
                    old.IsSelected = false;
                }
            }

            foreach (ImageItemViewModel item in next)
            {
                if (!_boxSelectionCandidates.Contains(item) && !item.IsSelected)
                {
                    item.IsSelected = true;
                }
            }
        }

        // The two sets swap roles so the next pass clears and reuses the old set instead of
        // allocating a new one. After the swap, _boxSelectionCandidates holds this pass's result.
        HashSet<ImageItemViewModel> previous = _boxSelectionCandidates;
        _boxSelectionCandidates = next;
        _boxSelectionCandidateScratch = previous;
    }

    /// <summary>
    /// Handles a left press with the selection tool and always reports the event as handled. Items
    /// are hit-tested from the highest Z down, so the topmost visible hit wins. The first matching
    /// action then consumes the press in this order: table cell, code copy, text hyperlink, gauge
    /// drag, selection update, audio, video, model, image, inline edit, table edit, and drag
    /// arming. A press on no item selects a link if one is hit, and otherwise arms a box selection.
    /// </summary>
    private bool TryHandleSelectionToolMouseDown(
        MouseButtonEventArgs e,
        BoardViewModel board,
        IReadOnlyList<ImageItemViewModel> canvasItems,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache,
        Point screen,
        Point world,
        bool additiveSelection)
    {
        ImageItemViewModel? hit = null;
        foreach (
            ImageItemViewModel i in canvasItems.OrderByDescending(i => i.Z))
        {
            if (!board.IsOutlinerEffectivelySelectable(i))
            {
                continue;
            }

            Rect r = GetHitAabb(i, childrenByParent, frameBoundsCache);
            // A stroke is accepted or rejected only by its own stroke hit test. Its bounding box
            // is never consulted, so a press in an empty corner of a stroke's box falls through to
            // items underneath.
            if (i.Kind == ImageItemViewModel.BoardObjectKind.Stroke)
            {
                if (!HitTestStroke(i, world, WorldScale))
                {
                    continue;
                }

                hit = i;
                break;
            }

            if (!r.Contains(world))
            {
                continue;
            }

            // A group needs its shape hit as well as its box, so empty areas inside the box let
            // the press reach items below.
            if (i.Kind == ImageItemViewModel.BoardObjectKind.Group && !HitTestGroupShape(i, r, world))
            {
                continue;
            }

            hit = i;
            break;
        }

        if (hit != null)
        {
            // A press while a table editor is open first tries to move to another cell. If that
            // fails, the editor closes and the press goes on as a normal click.
            if (IsTableEditOpen)
            {
                if (TryActivateOpenTableCell(hit, world))
                {
                    e.Handled = true;
                    return true;
                }

                CloseTableEditor();
            }

            if (!additiveSelection && e.ClickCount == 1 && hit.IsCodeBlock && CodeBlockRenderer.HitTestCopy(hit, world))
            {
                ViewModel?.CopyCodeBlockText(hit);
                InvalidateVisual();
                e.Handled = true;
                return true;
            }

            bool controlHeld = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // A hyperlink opens on a single click only when the text item is already selected or
            // Control is held. Otherwise the first click just selects the text.
            if (e.ClickCount == 1 && hit.Kind == ImageItemViewModel.BoardObjectKind.Text &&
                (hit.IsSelected || controlHeld) && TryGetTextHyperlinkAtWorldPoint(hit, world, out Models.TextHyperlinkSpan? hyperlinkSpan) &&
                hyperlinkSpan != null)
            {
                if (!hit.IsSelected)
                {
                    SelectSingleTextItem(board, hit);
                }

                ViewModel?.PreferSelectionDetails();
                TryOpenTextHyperlink(hyperlinkSpan);
                InvalidateVisual();
                e.Handled = true;
                return true;
            }

            bool hitLocked = board.IsOutlinerEffectivelyLocked(hit);

            if (!additiveSelection && !hitLocked &&
                e.ClickCount == 1 && TryBeginGaugeDrag(hit, world))
            {
                e.Handled = true;
                return true;
            }

            // Both values are taken before the selection changes, because the branches below need
            // the state as it was before the click.
            bool wasSelectedForClick = hit.IsSelected;
            int selectedCountBeforeClick = board.SelectedItems.Count;
            if (!additiveSelection)
            {
                if (!wasSelectedForClick)
                {
                    using (board.BeginSelectionUpdateBatch())
                    {
                        foreach (ImageItemViewModel i in board.SelectedItems.ToArray())
                        {
                            i.IsSelected = false;
                        }

                        foreach (BoardLinkViewModel link in board.Links)
                        {
                            link.IsSelected = false;
                        }

                        hit.IsSelected = true;
                    }

                    _pendingCollapseSelectionOnClick = false;
                }
                else
                {
                    // A plain press on an item that is already part of a multi-selection keeps the
                    // group, so the group can be dragged. The flag lets a later click with no drag
                    // collapse the selection down to this item, and BeginItemDrag clears the flag
                    // when a drag does start.
                    _pendingCollapseSelectionOnClick = selectedCountBeforeClick > 1;
                }
            }
            else
            {
                // The additive modifier toggles the item in or out and never collapses the
                // selection.
                hit.IsSelected = !hit.IsSelected;
                _pendingCollapseSelectionOnClick = false;
            }

            // The primary selection follows the hit when it ends up selected. If the hit was
            // toggled off, the primary falls back to any remaining selected item, or to null.
            ImageItemViewModel? selectionAnchor = hit.IsSelected
                ? hit
                : board.SelectedItems.FirstOrDefault();
            if (!ReferenceEquals(board.SelectedItem, selectionAnchor))
            {
                board.SetPrimarySelection(selectionAnchor);
            }

            ViewModel?.PreferSelectionDetails();

            if (!additiveSelection && !hitLocked &&
                hit.Kind == ImageItemViewModel.BoardObjectKind.Audio)
            {
                if (e.ClickCount == 1 &&
                    BoardAudioRenderer.TryHitSeekBar(hit, world, WorldScale, out double seekProgress))
                {
                    ViewModel?.SeekAudio(hit, seekProgress);
                    InvalidateVisual();
                    e.Handled = true;
                    return true;
                }

                // A double click anywhere on an audio item toggles playback, while a single click
                // does so only on the play button. A seek-bar hit is checked first and wins.
                if (e.ClickCount == 2 ||
                    (e.ClickCount == 1 && BoardAudioRenderer.HitTestPlayButton(hit, world, WorldScale)))
                {
                    ViewModel?.ToggleAudioPlayback(hit, announce: true);
                    InvalidateVisual();
                    e.Handled = true;
                    return true;
                }
            }

            if (!additiveSelection && e.ClickCount == 1 && !hitLocked &&
                hit.Kind == ImageItemViewModel.BoardObjectKind.Video &&
                TryHitVideoPlayBadge(hit, world))
            {
                if (ViewModel?.IsVideoPlayerOpenFor(hit) == true)
                {
                    ViewModel.StopActiveVideoPlayback(announce: true);
                }
                else
                {
                    ViewModel?.RequestPlayVideo(hit);
                }

                InvalidateVisual();
                e.Handled = true;
                return true;
            }

            if (!additiveSelection && !hitLocked &&
                hit.Kind == ImageItemViewModel.BoardObjectKind.Model &&
                e.ClickCount == 2)
            {
                if (ViewModel?.IsModelInspectorOpenFor(hit) == true)
                {
                    ViewModel.RequestCloseActiveModelInspection();
                }
                else
                {
                    ViewModel?.RequestInspectModel(hit);
                }

                InvalidateVisual();
                e.Handled = true;
                return true;
            }

            if (!additiveSelection && e.ClickCount == 2 && !hitLocked &&
                hit.Kind == ImageItemViewModel.BoardObjectKind.Image)
            {
                ViewModel?.RequestEnterRasterImageEdit(hit);
                InvalidateVisual();
                e.Handled = true;
                return true;
            }

            if (!additiveSelection && e.ClickCount == 1 && !hitLocked &&
                hit.Kind == ImageItemViewModel.BoardObjectKind.Image &&
                TryHitImageTitleBar(hit, world, out _))
            {
                // A title-bar press only records the press here. TryBeginImageTitleSelectionDrag
                // turns it into a drag if the pointer moves far enough.
                _pendingImageTitleEditItem = hit;
                _pendingImageTitleEditStartScreen = screen;
                _pendingImageTitleEditStartWorld = world;
                InvalidateVisual();
                e.Handled = true;
                return true;
            }

            if (e.ClickCount == 2 && !hitLocked &&
                hit.Kind is ImageItemViewModel.BoardObjectKind.FlowBox or ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape
                    or ImageItemViewModel.BoardObjectKind.Note)
            {
                // With Shift held, the editor is opened with rotateOrientation set and no screen
                // point. Without Shift, the press point is passed along.
                bool rotateOrientation = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                Rect r = GetHitAabb(hit, childrenByParent, frameBoundsCache);
                StartInlineEdit(hit, r, rotateOrientation, rotateOrientation ? null : screen);
                e.Handled = true;
                return true;
            }

            if (e.ClickCount == 2 && !hitLocked &&
                hit.Kind == ImageItemViewModel.BoardObjectKind.Table)
            {
                StartTableEdit(hit, world);
                e.Handled = true;
                return true;
            }

            // Only a single, non-additive press on an unlocked item that is selected after the
            // update arms a drag. Any other press cancels pending drag and box state, so a stale
            // press cannot be promoted later.
            if (!hitLocked && e.ClickCount == 1 && !additiveSelection && hit.IsSelected)
            {
                ArmPendingItemDrag(hit, screen, world);
                if (hit.Kind == ImageItemViewModel.BoardObjectKind.Interactive)
                {
                    // Interactive items get no hold-to-drag, so holding the press cannot start a
                    // drag. Only moving the pointer past the threshold can.
                    StopHoldToDragTimer();
                }
            }
            else
            {
                StopHoldToDragTimer();
                _pendingItemDrag = false;
                _pendingDragItem = null;
                _boxSelectionArmed = false;
            }

            InvalidateVisual();
            e.Handled = true;
            return true;
        }

        BoardLinkViewModel? linkHit = HitTestLink(board, world);
        if (linkHit != null)
        {
            board.SetPrimaryLinkSelection(linkHit);
            board.UpdateSelection();
            ViewModel?.PreferSelectionDetails();
            if (!additiveSelection && e.ClickCount == 1)
            {
                // Only a plain single click starts moving the link. An additive press or a double
                // click just selects it.
                BeginLinkMoveTransform(board, linkHit, world);
            }

            InvalidateVisual();
            e.Handled = true;
            return true;
        }

        if (IsTableEditOpen)
        {
            CloseTableEditor();
        }

        StopHoldToDragTimer();
        _pendingItemDrag = false;
        _pendingDragItem = null;
        _pendingCollapseSelectionOnClick = false;
        _boxSelectionArmed = true;
        _boxSelectionAdditive = additiveSelection;
        // A plain press on empty space arms a box selection and sets the flag that lets a click
        // with no drag clear the selection. An additive press keeps the current selection as its
        // base.
        _boxSelectionClearsOnClick = !additiveSelection;
        _boxStartScreen = screen;
        _boxNowScreen = screen;
        _boxSelectionBaseIds = additiveSelection
            ? board.Items.Where(i => i.IsSelected).Select(i => i.Id).ToHashSet()
            : null;
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Turns a press on an image title bar into an item drag once the pointer has moved away from
    /// the press. The squared movement is compared against RotateHandleGlyphSizePx. Once past that
    /// point, the pending title edit is dropped whether or not the drag can begin.
    /// </summary>
    private bool TryBeginImageTitleSelectionDrag(MouseEventArgs e, Point screenPos)
    {
        if (_pendingImageTitleEditItem == null || _draggingItem || e.LeftButton != MouseButtonState.Pressed)
        {
            return false;
        }

        double dx = screenPos.X - _pendingImageTitleEditStartScreen.X;
        double dy = screenPos.Y - _pendingImageTitleEditStartScreen.Y;
        if (dx * dx + dy * dy <= RotateHandleGlyphSizePx)
        {
            return false;
        }

        ImageItemViewModel? item = _pendingImageTitleEditItem;
        _pendingImageTitleEditItem = null;
        // This checks the item's own Locked flag rather than the effective outliner lock used
        // elsewhere.
        if (item == null || item.Locked || ViewModel == null)
        {
            return false;
        }

        BoardViewModel board = ViewModel.Board;
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent = GetSceneChildrenByParent(board);
        // The drag starts from the world point of the original press, not the current one, so the
        // item jumps straight to the full offset in the update that follows.
        BeginItemDrag(board, item, _pendingImageTitleEditStartWorld, childrenByParent);
        UpdateSelectionDragPosition(screenPos, QuerySceneItemsNearPoint(board, ScreenToWorld(screenPos)));
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Promotes a pending item press to a real drag once the pointer has passed the drag threshold
    /// while the left button is still down. It stops the hold timer so the drag cannot be started a
    /// second time, then applies the current position at once.
    /// </summary>
    private bool TryPromotePendingSelectionDrag(MouseEventArgs e, Point screenPos)
    {
        if (!_pendingItemDrag || _pendingDragItem == null || e.LeftButton != MouseButtonState.Pressed || ViewModel == null)
        {
            return false;
        }

        if (!HasExceededDragThreshold(_pendingDragStartScreen, screenPos))
        {
            return false;
        }

        StopHoldToDragTimer();
        BoardViewModel board = ViewModel.Board;
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent = GetSceneChildrenByParent(board);
        BeginItemDrag(board, _pendingDragItem, _pendingDragStartWorld, childrenByParent);
        UpdateSelectionDragPosition(screenPos, QuerySceneItemsNearPoint(board, ScreenToWorld(screenPos)));
        RefreshBoardInteractionStatus();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Promotes an armed box selection to an active one once the drag threshold is passed. The
    /// rectangle is updated to the current point before BeginBoxSelection runs, so the first apply
    /// already reflects the real box.
    /// </summary>
    private bool TryPromoteBoxSelection(MouseEventArgs e, Point screenPos)
    {
        if (!_boxSelectionArmed || e.LeftButton != MouseButtonState.Pressed || ViewModel == null)
        {
            return false;
        }

        if (!HasExceededDragThreshold(_boxStartScreen, screenPos))
        {
            return false;
        }

        BoardViewModel board = ViewModel.Board;
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent = GetSceneChildrenByParent(board);
        _boxNowScreen = screenPos;
        BeginBoxSelection(board);
        ApplyBoxSelection(board, childrenByParent, _boxSelectionFrameBoundsCache);
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Forwards each mouse move of an active drag to UpdateSelectionDragPosition. It returns false,
    /// leaving the event unhandled, when no drag is running or the left button has been released.
    /// </summary>
    private bool TryUpdateSelectionDrag(MouseEventArgs e, IReadOnlyList<ImageItemViewModel> items)
    {
        if (!_draggingItem || _dragStartPositions == null || _dragMovementRoots == null
            || e.LeftButton != MouseButtonState.Pressed || ViewModel == null)
        {
            return false;
        }

        UpdateSelectionDragPosition(e.GetPosition(this), items);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Moves each drag root to its start position plus the world delta since the press. For
    /// example, a start at X 100 with a delta of 23 gives 123. With snapping, each coordinate is
    /// rounded to a multiple of snapStep: with step 16, 123 / 16 = 7.6875, which rounds to 8,
    /// giving 128. Math.Round rounds exact halves to the even neighbour. A single segmentation
    /// offset may then be added to every root.
    /// </summary>
    private void UpdateSelectionDragPosition(Point screenPosition, IReadOnlyList<ImageItemViewModel> items)
    {
        if (_dragStartPositions == null || _dragMovementRoots == null || ViewModel == null)
        {
            return;
        }

        Point currentScreenPos = screenPosition;
        Point currentWorldPos = ScreenToWorld(currentScreenPos);
        Vector delta = currentWorldPos - _dragStartWorld;

        // Snapping applies when the board setting is on or while either Shift key is held.
        bool doSnap = ViewModel.Board.Settings.SnapEnabled ||
                      Keyboard.IsKeyDown(Key.LeftShift) ||
                      Keyboard.IsKeyDown(Key.RightShift);
        // The step is the grid step when the grid is shown and the snap step otherwise. Either one
        // is floored at SmoothZoomSnapLogScale, which keeps the divisions below off zero.
        double snapStep = ViewModel.Board.Settings.ShowGrid
            ? Math.Max(SmoothZoomSnapLogScale, ViewModel.Board.Settings.GridStep)
            : Math.Max(SmoothZoomSnapLogScale, ViewModel.Board.Settings.SnapStep);

        if (!doSnap)
        {
            ClearSmartAlignmentPreview();
            foreach (ImageItemViewModel item in _dragMovementRoots)
            {
                Point start = _dragStartPositions[item];
                item.SetInteractionPosition(start.X + delta.X, start.Y + delta.Y);
            }

            FlushTransformSceneGeometry();
            UpdateAutoParentPreview(force: false);
            if (!UpdateItemDragRetainedVisual())
            {
                InvalidateVisual();
            }

            NotifyVideoForegroundGeometryInvalidated();
            return;
        }

        // Stays zero unless the pointer is over a group with segmentation enabled and a snap point
        // lies close enough.
        Vector segmentationAdjustment = default;
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent = GetSceneChildrenByParent(ViewModel.Board);
        Dictionary<Guid, Rect> frameBoundsCache = new();
        if (TryGetDeepestGroupAtPoint(items, currentWorldPos, childrenByParent, frameBoundsCache,
                out ImageItemViewModel? segmentationGroup, out Rect segmentationGroupBounds) &&
            segmentationGroup!.GroupSegmentation is { Enabled: true } segmentation)
        {
            ImageItemViewModel? referenceItem = null;
            Point referenceStart = default;
            // The pressed item is the snapping reference when it is part of the drag. Otherwise
            // the first root found in set order is used instead.
            if (_dragPrimaryItem != null && _dragStartPositions.TryGetValue(_dragPrimaryItem, out referenceStart))
            {
                referenceItem = _dragPrimaryItem;
            }
            else
            {
                foreach (ImageItemViewModel root in _dragMovementRoots)
                {
                    referenceItem = root;
                    referenceStart = _dragStartPositions[root];
                    break;
                }
            }

            if (referenceItem != null)
            {
                Point proposed = new(
                    Math.Round((referenceStart.X + delta.X) / snapStep) * snapStep,
                    Math.Round((referenceStart.Y + delta.Y) / snapStep) * snapStep);
                Rect referenceBounds = referenceItem.WorldBounds;
                // The reference's snapped top-left is turned into its center using its current
                // world size, and that center is what is matched against the segmentation.
                Point anchor = new(
                    proposed.X + referenceBounds.Width * 0.5,
                    proposed.Y + referenceBounds.Height * 0.5);
                // The catch distance is the larger of 4 screen pixels in world units and half a
                // snap step. For example, at WorldScale 1 with step 16, that is max(4, 8) = 8.
                double maxDistance = Math.Max(4.0 / Math.Max(SmoothZoomSnapLogScale, WorldScale), snapStep * 0.5);
                if (TrySnapPointToGroupSegmentation(
                    segmentationGroup,
                    segmentationGroupBounds,
                    segmentation,
                    anchor,
                    maxDistance,
                    out Point snappedAnchor))
                {
                    // The same offset is added to every root, so the group keeps its relative
                    // layout while the reference's center lands on the segment.
                    segmentationAdjustment = snappedAnchor - anchor;
                }
            }
        }

        foreach (ImageItemViewModel item in _dragMovementRoots)
        {
            Point start = _dragStartPositions[item];
            double snappedX = Math.Round((start.X + delta.X) / snapStep) * snapStep + segmentationAdjustment.X;
            double snappedY = Math.Round((start.Y + delta.Y) / snapStep) * snapStep + segmentationAdjustment.Y;
            item.SetInteractionPosition(snappedX, snappedY);
        }

        FlushTransformSceneGeometry();
        // Geometry is flushed before smart alignment so it measures the snapped positions, and
        // flushed again afterwards because alignment may have moved items.
        UpdateSmartAlignmentPreviewAndSnap();
        FlushTransformSceneGeometry();
        UpdateAutoParentPreview(force: false);
        if (!UpdateItemDragRetainedVisual())
        {
            InvalidateVisual();
        }

        NotifyVideoForegroundGeometryInvalidated();
    }
}
