/*
 * Turns mouse, keyboard and drag-and-drop input on the outliner list into board actions:
 * selection, reordering and parenting moves, per-row column toggles, search, filter and rename. A
 * left press on an already-selected row with no modifiers arms a row drag; any other press arms a
 * rubber band. Mouse move promotes either one once the system drag threshold is crossed, and mouse
 * up either finishes the band or collapses the selection to the clicked row. Dragged items travel
 * as a List<Guid> of ids. Drag-over derives a placement from the cursor height and asks the board
 * whether that drop is allowed, and drop applies it. ListBox selection changes are written back to
 * the items under a suppression flag, then RefreshOutlinerSelectionState recomputes the anchor
 * row, status text and details panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using InRef.ViewModels;
using InRef.Systems.Outliner.Application;
using InRef.Controls;
using InRef.Services;

namespace InRef;

public partial class MainWindow
{
    /// <summary>
    /// Picks an anchor row in this order: the preferred row if it is still selected, else the
    /// board's current outliner row if still selected, else the last selected row in outliner
    /// order, else null. Example: rows A and C are selected and neither candidate is selected, so
    /// the anchor is C.
    /// </summary>
    private void RefreshOutlinerSelectionState(OutlinerRowViewModel? preferredRow = null)
    {
        // The selected rows are read from the items' flags before the board recomputes its
        // selection, so the count and names below reflect the state at call time.
        var selectedRows = _vm.Board.OutlinerRows
            .Where(row => row.Item.IsSelected)
            .ToList();
        var anchorRow = preferredRow != null && preferredRow.Item.IsSelected
            ? preferredRow
            : _vm.Board.SelectedOutlinerRow != null && _vm.Board.SelectedOutlinerRow.Item.IsSelected
                ? _vm.Board.SelectedOutlinerRow
                : null;
        anchorRow ??= selectedRows.LastOrDefault();

        // Order matters: the board refreshes its selection first, then takes the anchor as its row
        // and primary item, and only then is the ListBox synced back and scrolled to it.
        _vm.Board.UpdateSelection();
        _vm.Board.SelectedOutlinerRow = anchorRow;
        _vm.Board.SetPrimarySelectionOnly(anchorRow?.Item);
        SyncOutlinerSelectionFromBoard(ensureVisible: true);

        if (selectedRows.Count > 0)
        {
            // For one item the anchor's name is preferred, falling back to the first selected row
            // when there is no anchor.
            _vm.StatusText = selectedRows.Count == 1
                ? $"Outliner selected: {anchorRow?.Item.DisplayName ?? selectedRows[0].Item.DisplayName}"
                : $"Outliner selected: {selectedRows.Count} items";
            _vm.PreferSelectionDetails();
        }
        else
        {
            _vm.PreferBoardDetails();
        }
    }

    /// <summary>
    /// When the row fails the board's selectability check this does nothing, and the existing
    /// selection is kept.
    /// </summary>
    private void CollapseOutlinerSelectionToRow(OutlinerRowViewModel row)
    {
        if (!_vm.Board.IsOutlinerEffectivelySelectable(row.Item))
            return;

        _vm.Board.ReplaceSelectionWithSingleItem(row.Item);
        RefreshOutlinerSelectionState(row);
    }

    /// <summary>
    /// The middle band, from 28% to 72% of the row height, means "drop inside" for folders and for
    /// kinds that support canvas parenting; everywhere else the top half gives Before and the
    /// bottom half gives After. A zero or negative height is treated as 1 to avoid dividing by
    /// zero, and the clamp maps points outside the row to its edges. Example: height 20 and Y 8
    /// give 0.4, so IntoFolder for a folder and Before for a kind that is not a container; Y 15
    /// gives 0.75, so After.
    /// </summary>
    private OutlinerDropPlacement GetOutlinerDropPlacement(OutlinerRowViewModel targetRow, Point positionInRow, double rowHeight)
    {
        var effectiveHeight = rowHeight <= 0 ? 1 : rowHeight;
        var verticalRatio = Math.Clamp(positionInRow.Y / effectiveHeight, 0, 1);

        if (verticalRatio >= 0.28 && verticalRatio <= 0.72)
        {
            if (OutlinerItemKinds.IsFolder(targetRow.Item.Kind))
                return OutlinerDropPlacement.IntoFolder;
            if (OutlinerItemKinds.SupportsCanvasParenting(targetRow.Item.Kind))
                return OutlinerDropPlacement.IntoParent;
        }

        return verticalRatio < 0.5 ? OutlinerDropPlacement.Before : OutlinerDropPlacement.After;
    }

    /// <summary>
    /// Resets the preview visual on the tracked row and forgets both tracking fields, so at most
    /// one row shows a preview.
    /// </summary>
    private void ClearOutlinerDropPreview()
    {
        if (_outlinerDropPreviewRow != null)
            _outlinerDropPreviewRow.ClearDropPreview();
        _outlinerDropPreviewRow = null;
        _outlinerDropPreviewPlacement = null;
    }

    /// <summary>
    /// Drag-over fires many times per second, so an unchanged row and placement return early
    /// without clearing and redrawing the same preview.
    /// </summary>
    private void UpdateOutlinerDropPreview(OutlinerRowViewModel? row, OutlinerDropPlacement? placement)
    {
        if (ReferenceEquals(_outlinerDropPreviewRow, row)
            && _outlinerDropPreviewPlacement == placement)
        {
            return;
        }

        // The old row is cleared before the new one is marked; a null row or placement just leaves
        // everything cleared.
        ClearOutlinerDropPreview();
        if (row == null || placement == null)
            return;

        // IntoFolder and IntoParent share the single "inside" visual; RootAppend sets none of the
        // three flags.
        row.SetDropPreview(
            before: placement == OutlinerDropPlacement.Before,
            after: placement == OutlinerDropPlacement.After,
            inside: placement == OutlinerDropPlacement.IntoFolder || placement == OutlinerDropPlacement.IntoParent);
        _outlinerDropPreviewRow = row;
        _outlinerDropPreviewPlacement = placement;
    }

    /// <summary>
    /// After the search is cleared, focus returns to the box with the caret at the start and no
    /// selected text.
    /// </summary>
    private void OnOutlinerSearchClearClicked(object sender, RoutedEventArgs e)
    {
        _vm.Board.ClearOutlinerSearch();
        if (OutlinerSearchBox != null)
        {
            OutlinerSearchBox.Focus();
            OutlinerSearchBox.CaretIndex = 0;
            OutlinerSearchBox.SelectionLength = 0;
        }
    }

    // When the magnifying-glass toggle opens in the header, land focus in the
    // search textbox. Unchecking the toggle clears the search.
    private void OnOutlinerSearchToggleChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle)
            return;
        if (!toggle.IsChecked.GetValueOrDefault())
        {
            _vm.Board.ClearOutlinerSearch();
            return;
        }

        // Focus is queued at Input priority so it runs after the toggle's current click has been
        // processed; the caret goes after any text already in the box.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (OutlinerSearchBox == null)
                return;
            OutlinerSearchBox.Focus();
            OutlinerSearchBox.CaretIndex = OutlinerSearchBox.Text?.Length ?? 0;
            OutlinerSearchBox.SelectionLength = 0;
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnOutlinerSearchBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape closes the search popup — same flow as clicking the X.
        if (e.Key != Key.Escape || OutlinerSearchButton == null)
            return;
        // Unchecks the search toggle and moves focus to it; marking the key handled stops Escape
        // from travelling further.
        _vm.Board.ClearOutlinerSearch();
        OutlinerSearchButton.IsChecked = false;
        OutlinerSearchButton.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// A press on the filter button while its window is open closes the window and handles the
    /// press, so the button's Click never fires to reopen it, which makes the button act as a
    /// toggle.
    /// </summary>
    private void OnOutlinerFilterButtonPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_outlinerFilterWindow != null && _outlinerFilterWindow.IsLoaded)
        {
            _outlinerFilterWindow.Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only one filter window exists at a time; the Closed handler clears the field so the next
    /// click builds a new one.
    /// </summary>
    private void OnOutlinerFilterButtonClicked(object sender, RoutedEventArgs e)
    {
        if (_outlinerFilterWindow != null && _outlinerFilterWindow.IsLoaded)
            return;

        _outlinerFilterWindow = new Windows.OutlinerFilterWindow(_vm)
        {
            Owner = this,
        };

        _outlinerFilterWindow.Closed += (_, _) => _outlinerFilterWindow = null;
        PositionOutlinerFilterWindow(_outlinerFilterWindow);
        _outlinerFilterWindow.Show();
        _outlinerFilterWindow.Activate();
    }

    /// <summary>
    /// The anchor is 6 px below the button's bottom-left corner. PointToScreen returns device
    /// pixels, so they are converted to device-independent units, which window Left and Top use.
    /// The window's right edge lines up with the button's right edge. Example: button width 24 and
    /// window width 300 put the window 276 units left of the button's left edge. Both coordinates
    /// are clamped at 0.
    /// </summary>
    private void PositionOutlinerFilterWindow(Window window)
    {
        if (OutlinerFilterButton == null)
            return;

        var anchor = OutlinerFilterButton.PointToScreen(new Point(0, OutlinerFilterButton.ActualHeight + 6));
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget != null)
            anchor = source.CompositionTarget.TransformFromDevice.Transform(anchor);

        var desiredLeft = anchor.X - Math.Max(0, window.Width - OutlinerFilterButton.ActualWidth);

        window.Left = Math.Max(0, desiredLeft);
        window.Top = Math.Max(0, anchor.Y);
    }

    private void OnOutlinerColumnVisibilityButtonClicked(object sender, RoutedEventArgs e)
    {
        // A left click opens the button's own column menu below it, as a right click does.
        if (sender is not FrameworkElement { ContextMenu: ContextMenu menu } button)
            return;
        // The menu gets the button's DataContext so its bindings resolve against the same object
        // the button shows.
        menu.PlacementTarget = button;
        menu.DataContext = button.DataContext;
        menu.IsOpen = true;
    }

    private void OnOutlinerUtilityButtonPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicking a utility button (visibility, search, filter, lock) must
        // not arm a row drag.
        _outlinerDragArmed = false;
    }

    /// <summary>
    /// A column state of null is treated as false, so the first click on an undetermined row sets
    /// it to true; otherwise the value is flipped. The selectability and lock handlers below use
    /// the same pattern. Marking the click handled stops it from bubbling further.
    /// </summary>
    private void OnOutlinerVisibilityToggleClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not OutlinerRowViewModel row)
            return;

        var currentState = _vm.Board.GetOutlinerVisibilityColumnState(row.Item);
        var nextVisible = !(currentState ?? false);
        _vm.Board.SetOutlinerVisibilityState(row.Item, nextVisible);
        _vm.StatusText = $"Outliner visibility updated: {row.Item.DisplayName}";
        e.Handled = true;
    }

    private void OnOutlinerSelectabilityToggleClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not OutlinerRowViewModel row)
            return;

        var currentState = _vm.Board.GetOutlinerSelectabilityColumnState(row.Item);
        var nextSelectable = !(currentState ?? false);
        _vm.Board.SetOutlinerSelectabilityState(row.Item, nextSelectable);
        _vm.StatusText = $"Outliner selectability updated: {row.Item.DisplayName}";
        e.Handled = true;
    }

    private void OnOutlinerLockToggleClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not OutlinerRowViewModel row)
            return;

        var currentState = _vm.Board.GetOutlinerLockColumnState(row.Item);
        var nextLocked = !(currentState ?? false);
        _vm.Board.SetOutlinerLockState(row.Item, nextLocked);
        _vm.StatusText = $"Outliner lock updated: {row.Item.DisplayName}";
        e.Handled = true;
    }

    /// <summary>
    /// Every press clears any stale drop preview, activates the outliner panel and resets the
    /// deferred-collapse flag before deciding what the press means.
    /// </summary>
    private void OnOutlinerPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ClearOutlinerDropPreview();
        _vm.ActivateWorkspaceItem("Panel.Outliner");
        _outlinerDragShouldCollapseSelectionOnClick = false;
        // Presses on interactive parts of a row, or with no list, disarm dragging and cancel any
        // rubber band silently, so the control under the cursor handles the press itself.
        if (OutlinerList == null || IsOutlinerInteractiveHit(e.OriginalSource))
        {
            _outlinerDragArmed = false;
            EndOutlinerRubberBand(notify: false);
            return;
        }

        // A double click goes straight to the focus-on-board action and arms nothing.
        if (e.ClickCount == 2)
        {
            OnOutlinerDoubleClick(sender, e);
            return;
        }

        _outlinerDragStart = e.GetPosition(OutlinerList);
        _outlinerDragRow = GetOutlinerRowFromSource(e.OriginalSource);

        // Only Shift and Control count as modifiers here; Alt is ignored.
        var modifiers = Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control);
        // Pressing an already-selected, selectable row with no modifiers arms a drag and defers
        // collapsing the selection until mouse up, so a multi-selection survives long enough to be
        // dragged. Handling the press stops the ListBox from changing its selection now.
        if (_outlinerDragRow?.Item != null &&
            _outlinerDragRow.Item.IsSelected &&
            _vm.Board.IsOutlinerEffectivelySelectable(_outlinerDragRow.Item) &&
            modifiers == ModifierKeys.None)
        {
            _outlinerDragArmed = true;
            _outlinerDragShouldCollapseSelectionOnClick = true;
            EndOutlinerRubberBand(notify: false);
            e.Handled = true;
            return;
        }

        _outlinerDragArmed = false;
        // Any other press arms a rubber band, which adds to the selection when Shift or Control is
        // held.
        ArmOutlinerRubberBand(_outlinerDragStart, _outlinerDragRow, modifiers != ModifierKeys.None);
    }

    private void OnOutlinerPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The flags are copied before being reset, so each press gets at most one chance to
        // collapse the selection.
        var shouldCollapseSelection = _outlinerDragArmed && _outlinerDragShouldCollapseSelectionOnClick;
        var clickedRow = _outlinerDragRow;
        _outlinerDragArmed = false;
        _outlinerDragShouldCollapseSelectionOnClick = false;
        _outlinerDragRow = null;

        // A band that became active gets a final rectangle update and selection pass at the
        // release point before it ends with notification.
        if (_outlinerRubberBandActive)
        {
            if (OutlinerList != null)
            {
                var currentPoint = e.GetPosition(OutlinerList);
                UpdateOutlinerSelectionRect(currentPoint);
                ApplyOutlinerRubberBandSelection(currentPoint);
            }

            EndOutlinerRubberBand(notify: true);
            e.Handled = true;
            return;
        }

        if (_outlinerRubberBandArmed)
        {
            // No actual rubber-band drag happened; release the armed state
            // without handling the event.
            EndOutlinerRubberBand(notify: false);
        }

        // Collapses only when a drag was armed and never started; starting a real drag clears both
        // flags. Example: with three rows selected, a click on one of them without moving leaves
        // only that row selected.
        if (!shouldCollapseSelection || clickedRow?.Item == null)
            return;

        CollapseOutlinerSelectionToRow(clickedRow);
        e.Handled = true;
    }

    private void OnOutlinerMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if ((_outlinerRubberBandArmed || _outlinerRubberBandActive) && OutlinerList != null)
        {
            // If the button was released where no mouse up was seen, the band ends here, and it
            // notifies only if the band had already become active.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndOutlinerRubberBand(notify: _outlinerRubberBandActive);
                return;
            }

            var current = e.GetPosition(OutlinerList);
            var deltaX = Math.Abs(current.X - _outlinerRubberBandStart.X);
            var deltaY = Math.Abs(current.Y - _outlinerRubberBandStart.Y);
            // The band starts only after the pointer moves past the system minimum drag distance
            // on either axis. If both minimums were 4, a move of (3, 2) stays armed, while (5, 0)
            // starts the band.
            if (!_outlinerRubberBandActive)
            {
                if (deltaX < SystemParameters.MinimumHorizontalDragDistance &&
                    deltaY < SystemParameters.MinimumVerticalDragDistance)
                {
                    return;
                }

                BeginOutlinerRubberBand();
            }

            UpdateOutlinerSelectionRect(current);
            ApplyOutlinerRubberBandSelection(current);
            return;
        }

        if (!_outlinerDragArmed)
            return;
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        var position = e.GetPosition(OutlinerList);
        var dx = Math.Abs(position.X - _outlinerDragStart.X);
        var dy = Math.Abs(position.Y - _outlinerDragStart.Y);
        if (dx < SystemParameters.MinimumHorizontalDragDistance &&
            dy < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The drag state is cleared before DoDragDrop, so later moves cannot start a second drag
        // and the following mouse up cannot collapse the selection.
        var dragRow = _outlinerDragRow;
        _outlinerDragArmed = false;
        _outlinerDragShouldCollapseSelectionOnClick = false;
        if (dragRow?.Item == null)
            return;

        // The payload is every selected item id, unless the dragged row is not among them, in
        // which case only that row's id is dragged.
        var selected = _vm?.Board?.Items?.Where(i => i.IsSelected).Select(i => i.Id).ToList() ?? new List<Guid>();
        if (selected.Count == 0 || !selected.Contains(dragRow.Item.Id))
            selected = new List<Guid> { dragRow.Item.Id };
        if (selected.Count == 0)
            return;

        try
        {
            var payload = new DataObject(typeof(List<Guid>), selected);
            // DoDragDrop blocks until the drop completes or is cancelled. The finally clears the
            // preview on every outcome, including failures that are logged.
            DragDrop.DoDragDrop(OutlinerList, payload, DragDropEffects.Move);
        }
        catch (Exception ex)
        {
            AppLog.Warn("UI", $"Outliner drag failed: {ex.Message}");
        }
        finally
        {
            ClearOutlinerDropPreview();
        }
    }

    private void OnOutlinerDragOver(object sender, DragEventArgs e)
    {
        // Data that is not an outliner id list gets no preview; external file drops are left
        // unhandled so other handlers can take them, and any other foreign data is refused.
        if (e.Data.GetData(typeof(List<Guid>)) is not List<Guid> ids)
        {
            ClearOutlinerDropPreview();
            if (IsExternalFileDrop(e))
            {
                e.Handled = false;
                return;
            }

            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var targetRow = GetOutlinerRowFromSource(e.OriginalSource);
        var targetContainer = GetOutlinerContainerFromSource(e.OriginalSource);
        // Hovering over one of the dragged rows is refused, so items cannot be dropped onto
        // themselves.
        if (targetRow?.Item != null && ids.Contains(targetRow.Item.Id))
        {
            ClearOutlinerDropPreview();
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // Empty space, or a point with no row container, means appending at the root, if the board
        // allows it for these ids.
        if (targetRow?.Item == null || targetContainer == null)
        {
            ClearOutlinerDropPreview();
            e.Effects = _vm.Board.CanApplyOutlinerManualDrop(ids, null, OutlinerDropPlacement.RootAppend)
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // Placement uses the cursor position inside the row container, together with the
        // container's rendered height.
        var placement = GetOutlinerDropPlacement(targetRow, e.GetPosition(targetContainer), targetContainer.ActualHeight);
        var canDrop = _vm.Board.CanApplyOutlinerManualDrop(ids, targetRow.Item, placement);
        if (!canDrop)
        {
            ClearOutlinerDropPreview();
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        UpdateOutlinerDropPreview(targetRow, placement);
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void OnOutlinerDragLeave(object sender, DragEventArgs e)
    {
        ClearOutlinerDropPreview();
    }

    private void OnOutlinerDrop(object sender, DragEventArgs e)
    {
        // The target is resolved before the preview is cleared, using the same rules as drag-over,
        // so the drop lands where the preview showed it.
        var targetRow = GetOutlinerRowFromSource(e.OriginalSource);
        var targetContainer = GetOutlinerContainerFromSource(e.OriginalSource);
        ClearOutlinerDropPreview();
        if (e.Data.GetData(typeof(List<Guid>)) is not List<Guid> ids)
        {
            if (IsExternalFileDrop(e))
            {
                e.Handled = false;
                return;
            }
            return;
        }

        try
        {
            OutlinerDropPlacement placement;
            ImageItemViewModel? target = null;
            if (targetRow?.Item != null && targetContainer != null)
            {
                placement = GetOutlinerDropPlacement(targetRow, e.GetPosition(targetContainer), targetContainer.ActualHeight);
                target = targetRow.Item;
            }
            else
            {
                placement = OutlinerDropPlacement.RootAppend;
            }

            // The board reports whether anything changed; when nothing changed the effect is None
            // and the status text is left as it was.
            var changed = _vm.Board.ApplyOutlinerManualDrop(ids, target, placement);
            if (changed)
            {
                e.Effects = DragDropEffects.Move;
                // RootAppend, or a missing target, falls through to the generic message.
                _vm.StatusText = placement switch
                {
                    OutlinerDropPlacement.IntoFolder when target != null => $"Moved to folder: {target.DisplayName}",
                    OutlinerDropPlacement.IntoParent when target != null => $"Parented to: {target.DisplayName}",
                    OutlinerDropPlacement.Before when target != null => $"Reordered before: {target.DisplayName}",
                    OutlinerDropPlacement.After when target != null => $"Reordered after: {target.DisplayName}",
                    _ => "Moved items in outliner"
                };
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }
        catch (Exception ex)
        {
            e.Effects = DragDropEffects.None;
            AppLog.Warn("UI", $"Outliner drop failed: {ex.Message}");
        }
        finally
        {
            // Every drop that reaches the try is marked handled, whether it succeeded, changed
            // nothing or threw.
            e.Handled = true;
        }
    }

    private static bool IsExternalFileDrop(DragEventArgs e)
    {
        // A drop counts as external only when it carries file paths and no outliner id list.
        return !e.Data.GetDataPresent(typeof(List<Guid>)) && e.Data.GetDataPresent(DataFormats.FileDrop);
    }

    private void OnOutlinerSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Writes made by this handler, and changes made while the board is rebuilding the
        // outliner, are ignored so they do not feed back into the selection.
        if (_suppressOutlinerSelectionChanged || _vm.Board.IsRebuildingOutliner)
            return;

        // Read the live ListBox selection as the source of truth.
        var selectedRows = OutlinerList?.SelectedItems
            .OfType<OutlinerRowViewModel>()
            .ToList() ?? new List<OutlinerRowViewModel>();
        // Rows in the live selection that fail the selectability check; the status names one only
        // when there is exactly one.
        var blockedRows = selectedRows
            .Where(row => !_vm.Board.IsOutlinerEffectivelySelectable(row.Item))
            .ToList();
        // With Control held, the event's deltas are applied as toggles; without it, the board
        // selection is rebuilt from the whole ListBox selection.
        var addToSelection = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        // The suppression flag stays set while items change, including the ListBox removal below,
        // which raises this event again.
        _suppressOutlinerSelectionChanged = true;
        try
        {
            using (_vm.Board.BeginSelectionUpdateBatch())
            {
                if (addToSelection)
                {
                    foreach (var removed in e.RemovedItems.OfType<OutlinerRowViewModel>())
                        removed.Item.IsSelected = false;

                    // A row that arrives as added while its item is already selected is toggled
                    // off and dropped from the ListBox selection. Other added rows are selected
                    // only if selectable, so a blocked row can appear highlighted in the list
                    // while its item stays unselected.
                    foreach (var added in e.AddedItems.OfType<OutlinerRowViewModel>().ToList())
                    {
                        if (added.Item.IsSelected)
                        {
                            added.Item.IsSelected = false;
                            OutlinerList?.SelectedItems.Remove(added);
                            continue;
                        }

                        added.Item.IsSelected = _vm.Board.IsOutlinerEffectivelySelectable(added.Item);
                    }
                }
                else
                {
                    // Every board item is cleared first, so items that are no longer in the
                    // ListBox selection, such as those outside a new Shift range, end up
                    // unselected.
                    foreach (var item in _vm.Board.Items)
                        item.IsSelected = false;

                    foreach (var row in selectedRows)
                        row.Item.IsSelected = _vm.Board.IsOutlinerEffectivelySelectable(row.Item);
                }
            }
        }
        finally
        {
            _suppressOutlinerSelectionChanged = false;
        }

        if (blockedRows.Count == 1)
            _vm.StatusText = $"Outliner item is not selectable: {blockedRows[0].Item.DisplayName}";

        // The anchor is the last row added by this change, falling back to the last selected row.
        var anchorRow = e.AddedItems.OfType<OutlinerRowViewModel>().LastOrDefault()
                        ?? selectedRows.LastOrDefault();

        RefreshOutlinerSelectionState(anchorRow);
    }

    /// <summary>
    /// When a rename box becomes visible, work is queued at Input priority to reload its text from
    /// the item's display name (null becomes empty), focus the box and select all its text.
    /// Exceptions at each step are swallowed.
    /// </summary>
    private void OnOutlinerRenameTextBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            if (sender is not System.Windows.Controls.TextBox tb)
                return;

            if (tb.Visibility != System.Windows.Visibility.Visible)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (tb.DataContext is OutlinerRowViewModel row && row.Item != null)
                    {
                        try
                        {
                            tb.Text = row.Item.DisplayName ?? "";
                        }
                        catch
                        {
                            // ignore
                        }
                    }

                    tb.Focus();
                    tb.SelectAll();
                }
                catch
                {
                    // ignore
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        catch
        {
            // ignore
        }
    }

    private void OnOutlinerRenameTextBoxLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        try
        {
            if (sender is not System.Windows.Controls.TextBox tb)
                return;

            if (tb.DataContext is not OutlinerRowViewModel row)
                return;

            // Commits only for the row whose item is currently being renamed; losing focus in any
            // other row's box does nothing.
            if (_vm.Board.OutlinerRenamingItemId == null || _vm.Board.OutlinerRenamingItemId != row.Item.Id)
                return;

            _vm.Board.CommitOutlinerRename(tb.Text);
        }
        catch
        {
            // ignore
        }
    }

    private void OnOutlinerRenameTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        try
        {
            if (sender is not System.Windows.Controls.TextBox tb)
                return;

            if (tb.DataContext is not OutlinerRowViewModel)
                return;

            // Enter commits and Escape cancels; both mark the key handled so it goes no further.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                _vm.Board.CommitOutlinerRename(tb.Text);
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _vm.Board.CancelOutlinerRename();
                return;
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Double-clicking a folder does nothing and leaves the event unhandled. An item that fails the
    /// selectability check only reports that in the status. Otherwise the item becomes the sole
    /// selection and the board surface is focused.
    /// </summary>
    private void OnOutlinerDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var row = ResolveOutlinerRowFromSource(e.OriginalSource);
        if (row?.Item == null)
            return;

        var item = row.Item;

        if (OutlinerItemKinds.IsFolder(item.Kind))
            return;

        if (!_vm.Board.IsOutlinerEffectivelySelectable(item))
        {
            _vm.StatusText = $"Outliner item is not selectable: {item.DisplayName}";
            e.Handled = true;
            return;
        }

        _vm.Board.ReplaceSelectionWithSingleItem(item);
        _vm.Board.SelectedOutlinerRow = row;
        _vm.PreferSelectionDetails();
        FocusWorkspaceSurface("Document.Board");

        // A bookmark controller is built over the board for each double click; if it focuses the
        // item's bookmark, framing is skipped.
        var viewSelection = new InRef.Systems.Outliner.Application.OutlinerViewBookmarkController(Board);
        if (viewSelection.TryFocusBookmarkObject(item))
        {
            Board.Focus();
            e.Handled = true;
            return;
        }

        // Framing is queued at Input priority, after the focus change; the status is updated only
        // when FrameItem returns true, and failures are swallowed.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                Board.Focus();
                if (Board.FrameItem(item, 72))
                    _vm.StatusText = $"Focused: {item.DisplayName}";
            }
            catch
            {
            }
        }), System.Windows.Threading.DispatcherPriority.Input);

        e.Handled = true;
    }
}
