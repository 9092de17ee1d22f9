/*
 * Keyboard, text input and lost-capture handling for the board canvas, plus right-click target
 * selection. OnKeyDown runs a fixed priority chain: active drags and tools get the key first, then
 * cancel gestures, the pen, the transform modes and selection-specific keys, and finally the
 * rebindable board shortcuts. The first handler that claims the key returns. OnKeyUp and
 * OnTextInput use the same inline-edit, table-edit and tool flags, so plain typing on a selected
 * text-like item or table opens an editor instead of firing a hotkey. OnLostMouseCapture ends
 * every pointer gesture at once so nothing is left half-done when capture is taken away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.Tools;
using InRef.Tools.Arrow;
using InRef.Tools.Placement;
using InRef.Tools.Raster;
using InRef.Tools.Selection;
using InRef.Tools.Text;
using InRef.Systems.Outliner.Application;
using InRef.ViewModels;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;
using DrawingContext = System.Windows.Media.DrawingContext;
using Matrix = System.Windows.Media.Matrix;
using MenuItem = System.Windows.Controls.MenuItem;
using Image = System.Windows.Controls.Image;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using Vector = System.Windows.Vector;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using SystemPen = System.Drawing.Pen;
using TreeView = System.Windows.Controls.TreeView;
using Binding = System.Windows.Data.Binding;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    // BoardCanvas · Board viewport input shell.
    // This partial owns WPF mouse/key routing, mode state, gesture transitions,
    // and delegates world-space domain actions to focused systems.
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // An active gauge drag takes Escape before anything else, including the ViewModel null
        // check, so the drag can always be abandoned.
        if (_gaugeDragItem is not null && e.Key == Key.Escape)
        {
            EndGaugeDrag(false);
            e.Handled = true;
            return;
        }

        if (ViewModel is null)
        {
            return;
        }

        if (TryActivateEyedropperFromHotkey(e))
        {
            return;
        }

        // While a board item is waiting to be placed, the placement tool sees keys before any
        // other handler, so Escape and similar keys act on the placement.
        if (ViewModel.HasPendingBoardItemPlacement && TryDispatchBoardToolKeyDown(e))
        {
            return;
        }

        // Escape cancels model placement preparation only when there was something to cancel;
        // otherwise it falls through to the handlers below.
        if (e.Key == Key.Escape && ViewModel.CancelPendingModelPlacementPreparation(true))
        {
            RefreshBoardInteractionStatus();
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (TryHandleLiveCropKeyDown(e))
        {
            return;
        }

        if (TryCancelSnipFromKeyboard(e))
        {
            return;
        }

        // With the snip tool on, every key that was not a snip cancel is swallowed, so board
        // shortcuts cannot fire mid-snip.
        if (ViewModel.SnipToolEnabled)
        {
            e.Handled = true;
            return;
        }

        // An open inline or table editor owns the keyboard; the event is left unhandled so the
        // editor's own control processes it.
        if (IsInlineEditOpen || IsTableEditOpen)
        {
            return;
        }

        if (TryHandleEyedropperKeyDown(e))
        {
            return;
        }

        var key = NormalizeKey(e);
        // Alt does not return. It resets the transform state and the active tool, which may switch
        // to a temporary arrow cursor, and redraws the cursor. The same key still goes on through
        // the rest of the chain below.
        if (key is Key.LeftAlt or Key.RightAlt)
        {
            CancelTransformStateForActivatedBoardTool(IsTemporaryArrowCursorActive(ViewModel));
            SyncActiveBoardToolFromViewModel(ViewModel);
            RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, true);
            RefreshBoardInteractionStatus();
            InvalidateVisual();
        }

        // Tool dispatch order matters: raster edit, brush, parenting, then an arrow-tool or link
        // drag, then the text tool. Whichever mode is checked first wins when more than one flag
        // is set.
        if (ViewModel.IsRasterImageEditMode && TryDispatchBoardToolKeyDown(e))
        {
            return;
        }

        if (ViewModel.BoardBrushToolEnabled && TryDispatchBoardToolKeyDown(e))
        {
            return;
        }

        if (ViewModel.ParentingMode.IsActive && TryDispatchBoardToolKeyDown(e))
        {
            return;
        }

        if ((_draggingLink || ViewModel.ArrowToolEnabled) && TryDispatchBoardToolKeyDown(e))
        {
            return;
        }

        if (ViewModel.TextToolEnabled && TryDispatchBoardToolKeyDown(e))
        {
            return;
        }

        // The gesture is normalized once. GestureMatches compares it case-insensitively with both
        // the primary and the secondary binding of an action, and it never matches when the key
        // produced no gesture.
        var gesture = KeyBindingService.GestureFromKeyEvent(e);
        var normGesture = string.IsNullOrWhiteSpace(gesture)
            ? null
            : KeyBindingService.NormalizeGestureString(gesture);

        bool GestureMatches(string actionId)
        {
            if (string.IsNullOrWhiteSpace(normGesture))
            {
                return false;
            }

            var effective = KeyBindingService.GetEffectiveBinding(actionId);
            return string.Equals(normGesture, effective.Primary, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normGesture, effective.Secondary, StringComparison.OrdinalIgnoreCase);
        }

        // Gestures ending in Tab are excluded here, so a Tab-based binding never cycles bookmarks
        // from this point. A repeat keypress is claimed without cycling, so holding the key
        // advances one bookmark per press.
        if (!string.IsNullOrWhiteSpace(normGesture)
            && !normGesture.EndsWith("Tab", StringComparison.OrdinalIgnoreCase)
            && GestureMatches("board.cycle_view_bookmarks"))
        {
            var viewBookmarks = new OutlinerViewBookmarkController(this);
            if (viewBookmarks.CanCycleViewBookmarks && (e.IsRepeat || viewBookmarks.TryCycleViewBookmark(reverse: true)))
            {
                e.Handled = true;
                return;
            }
        }

        // Escape always counts as cancel, whatever the user has bound to board.transform_cancel.
        var escapeKey = e.Key == Key.Escape;
        var transformCancel = escapeKey || GestureMatches("board.transform_cancel");
        var isTransformMove = GestureMatches("board.transform_move_mode");
        var isTransformScale = GestureMatches("board.transform_scale_mode");
        var isTransformRotate = GestureMatches("board.transform_rotate_mode");
        var isTransformSkew = GestureMatches("board.transform_skew_mode");
        var isTransformPerspective = GestureMatches("board.transform_perspective_mode");

        // The cancel steps run from the most specific gesture outward. An in-progress gradient
        // capture, eraser stroke or pen stroke is cancelled first, then an idle pen tool is
        // switched off, and only then do the arrow, eraser or eyedropper tools fall back to
        // selection.
        if (_eyedropperGradientDragging && transformCancel)
        {
            CancelEyedropperGradientGesture(true);
            ViewModel.StatusText = "Gradient capture cancelled · Eyedropper remains active.";
            e.Handled = true;
            return;
        }

        if (_eraserDragging && transformCancel)
        {
            CancelEraserStroke();
            e.Handled = true;
            return;
        }

        if ((IsPenDrawing || IsPenPolylineActive) && transformCancel)
        {
            CancelPenStroke();
            CancelPenPolyline();
            e.Handled = true;
            return;
        }

        if (ViewModel.PenToolEnabled && transformCancel)
        {
            ViewModel.PenToolEnabled = false;
            _penHoverJoinCandidate = null;
            RefreshBoardInteractionStatus();
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Arrow/eraser/eyedropper: cancel returns to the plain selection cursor

        if (transformCancel && (ViewModel.ArrowToolEnabled || ViewModel.EraserToolEnabled || ViewModel.EyedropperToolEnabled))
        {
            ViewModel.ActivateSelectionTool();
            Mouse.OverrideCursor = null;
            RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, true);
            RefreshBoardInteractionStatus();
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Shift and Ctrl change pen snapping, so pressing them recomputes the snapped preview
        // point at the last mouse position without waiting for a mouse move.
        var penStepKey =
            e.Key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl;
        if (IsPenDrawing && penStepKey)
        {
            var snapped = ResolvePenPreviewSnap(ViewModel, _lastMouseWorld);
            UpdatePenPreviewPoint(snapped);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Pen tool is armed but not currently drawing: modifier keys only
        // refresh the hover feedback.
        if (!IsPenDrawing && ViewModel.PenToolEnabled && penStepKey)
        {
            RefreshPenHoverFeedback(ViewModel, _hasMousePos);
            e.Handled = true;
            return;
        }

        // Changing the brush width while drawing re-snaps the preview so it shows the new width at
        // once. While hovering, the hover feedback is redrawn instead, and only if the pointer
        // position is known.
        if (ViewModel.PenToolEnabled && IsPenBrushIncreaseKey(e))
        {
            ViewModel.AdjustPenWidthFromHotkey(increase: true);
            if (IsPenDrawing)
            {
                var snapped = ResolvePenPreviewSnap(ViewModel, _lastMouseWorld);
                UpdatePenPreviewPoint(snapped);
            }
            else if (_hasMousePos)
            {
                RefreshPenHoverFeedback(ViewModel, forceInvalidate: true);
            }

            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (ViewModel.PenToolEnabled && IsPenBrushDecreaseKey(e))
        {
            ViewModel.AdjustPenWidthFromHotkey(increase: false);
            if (IsPenDrawing)
            {
                var snapped = ResolvePenPreviewSnap(ViewModel, _lastMouseWorld);
                UpdatePenPreviewPoint(snapped);
            }
            else if (_hasMousePos)
            {
                RefreshPenHoverFeedback(ViewModel, forceInvalidate: true);
            }

            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // The commit key finishes the stroke at the snapped preview point when there is one,
        // otherwise at the raw last mouse position.
        if (IsPenDrawing && IsPenCommitKey(e.Key))
        {
            CommitPenStroke(ViewModel, _penHasPreviewPoint ? _penPreviewWorld : _lastMouseWorld);
            e.Handled = true;
            return;
        }

        // For a polyline, the same commit key ends the polyline through CancelPenPolyline rather
        // than committing a stroke.
        if (IsPenPolylineActive && IsPenCommitKey(e.Key))
        {
            CancelPenPolyline();
            e.Handled = true;
            return;
        }

        // While the pen is busy, only board shortcuts and Delete/Backspace do anything;
        // Delete/Backspace discard both the stroke and the polyline. Every other key is swallowed
        // so that no selection or transform handler below acts mid-stroke.
        if (IsPenDrawing || IsPenPolylineActive)
        {
            if (KeyBindingService.TryExecuteFromKeyDown(e, "board", _boardKeyHandlers))
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                CancelPenStroke();
                CancelPenPolyline();
                e.Handled = true;
                return;
            }

            e.Handled = true;
            return;
        }

        if (TryHandleTransformToolKeyDown(e, transformCancel, isTransformMove, isTransformScale, isTransformRotate, isTransformSkew, isTransformPerspective))
        {
            return;
        }

        // F2 renames the selection only when it is not locked in the outliner; a locked item lets
        // F2 fall through to the board shortcuts.
        if (e.Key == Key.F2)
        {
            var selected = ViewModel.Board.SelectedItem;
            if (selected is not null && !ViewModel.Board.IsOutlinerEffectivelyLocked(selected))
            {
                StartInlineEdit(selected, selected.RotatedWorldAabb, editName: true);
                e.Handled = true;
                return;
            }
        }

        var selectedItem = ViewModel.Board.SelectedItem;
        // Gauge keys apply only with no modifiers. Home and End jump to 0 and 1, and the arrow
        // keys step by 0.25 for the Steps style or 0.05 otherwise. For example, a Steps gauge at
        // 0.5 goes to 0.25 on Left. The next value is passed on without clamping here.
        if (selectedItem?.IsGauge == true && Keyboard.Modifiers == ModifierKeys.None
            && (e.Key is Key.Home or Key.End or Key.Left or Key.Right))
        {
            var current = ViewModel.CurrentGaugeValue(selectedItem);
            var step = selectedItem.GaugeStyle == ImageItemViewModel.GaugeStyleKind.Steps ? 0.25 : 0.05;
            var next = e.Key switch
            {
                Key.Home => 0.0,
                Key.End => 1.0,
                Key.Left => current - step,
                _ => current + step
            };
            ViewModel.SetGaugeValue(selectedItem, next);
            e.Handled = true;
            return;
        }

        if (selectedItem is not null
            && selectedItem.Kind == ImageItemViewModel.BoardObjectKind.Interactive
            && e.Key == Key.Enter
            && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Enter toggles an interactive item only on the first press; auto-repeats are claimed
            // but ignored, so holding Enter does not flip the state repeatedly.
            if (!e.IsRepeat)
            {
                ViewModel.ToggleInteractiveState(selectedItem);
            }
            e.Handled = true;
            return;
        }

        if (selectedItem?.Kind == ImageItemViewModel.BoardObjectKind.Table
            && !ViewModel.Board.IsOutlinerEffectivelyLocked(selectedItem))
        {
            // Enter opens the table editor with no seed text, while Backspace opens it seeded with
            // an empty string.
            if (e.Key == Key.Enter)
            {
                StartTableEditForKeyboard(selectedItem, null);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Back)
            {
                StartTableEditForKeyboard(selectedItem, string.Empty);
                e.Handled = true;
                return;
            }
        }

        // Text-like items: Backspace edits the name, Enter edits the content,
        // Delete removes the selection; plain typing falls through to text input.
        if (selectedItem is not null
            && (selectedItem.Kind == ImageItemViewModel.BoardObjectKind.Text
                || selectedItem.Kind == ImageItemViewModel.BoardObjectKind.Shape
                || selectedItem.Kind == ImageItemViewModel.BoardObjectKind.FlowBox
                || selectedItem.Kind == ImageItemViewModel.BoardObjectKind.Note)
            && !ViewModel.Board.IsOutlinerEffectivelyLocked(selectedItem)
            && !ViewModel.TextToolEnabled)
        {
            if (e.Key == Key.Back)
            {
                StartInlineEditForKeyboard(selectedItem, null, backspace: true);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                StartInlineEditForKeyboard(selectedItem, null, backspace: false);
                e.Handled = true;
                return;
            }
            
            if (e.Key == Key.Delete)
            {
                DeleteSelected();
                e.Handled = true;
                return;
            }

            // With no modifiers, unmapped keys on a text-like item return before the board
            // shortcuts, so a letter is not taken as a hotkey and reaches OnTextInput, which opens
            // the editor with that text.
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                // Preserve direct typing for unmapped text-like content.
                return;
            }
        }

        // Rebindable board shortcuts.
        if (KeyBindingService.TryExecuteFromKeyDown(e, "board", _boardKeyHandlers))
        {
            e.Handled = true;
            return;
        }

    }

    /// <summary>
    /// Key release only matters for Alt, which restores the normal tool after a temporary switch,
    /// and for Shift/Ctrl, which change pen snapping back. All other keys are ignored.
    /// </summary>
    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        if (IsInlineEditOpen || IsTableEditOpen)
        {
            return;
        }

        var key = NormalizeKey(e);
        if (key is Key.LeftAlt or Key.RightAlt)
        {
            SyncActiveBoardToolFromViewModel(ViewModel);
            RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, true);
            RefreshBoardInteractionStatus();
            InvalidateVisual();
            return;
        }

        if (e.Key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl))
        {
            return;
        }

        // Releasing a snapping modifier mid-stroke re-snaps the preview without the modifier,
        // mirroring what the key-down path did.
        if (IsPenDrawing)
        {
            var snapped = ResolvePenPreviewSnap(ViewModel, _lastMouseWorld);
            UpdatePenPreviewPoint(snapped);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (ViewModel.PenToolEnabled)
        {
            RefreshPenHoverFeedback(ViewModel, _hasMousePos);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Turns typed characters into inline or table editing on the selection, unless the snip tool,
    /// an open editor or the text tool owns the input.
    /// </summary>
    private void OnTextInput(object? sender, TextCompositionEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        if (ViewModel.SnipToolEnabled)
        {
            e.Handled = true;
            return;
        }

        if (IsInlineEditOpen || IsTableEditOpen)
        {
            return;
        }

        // Text tool typing is first-class and must not be treated as a hotkey.
        if (ViewModel.TextToolEnabled)
        {
            return;
        }

        // A letter key that started a transform mode also raises a text event. The character
        // matching that key is swallowed so it does not open an editor on the selection. For
        // example, Key.G gives "G", which matches a typed "g" ignoring case. Other characters
        // still pass.
        if (_transformMode != TransformMode.None && _transformInvokeKey is >= Key.A and <= Key.Z)
        {
            var triggerChar = _transformInvokeKey.ToString();
            if (!string.IsNullOrEmpty(triggerChar)
                && !string.IsNullOrEmpty(e.Text)
                && e.Text.Length == 1
                && string.Equals(e.Text, triggerChar, StringComparison.OrdinalIgnoreCase))
            {
                e.Handled = true;
                return;
            }
        }

        var selected = ViewModel.Board.SelectedItem;
        if (selected is not null
            && selected.Kind == ImageItemViewModel.BoardObjectKind.Table
            && !ViewModel.Board.IsOutlinerEffectivelyLocked(selected))
        {
            // Control characters such as Enter or Backspace arriving as text are not used to seed
            // the table editor; those keys are handled in OnKeyDown.
            if (string.IsNullOrEmpty(e.Text) || e.Text.Any(char.IsControl))
            {
                return;
            }

            StartTableEditForKeyboard(selected, e.Text);
            e.Handled = true;
            return;
        }

        // Only Text, Shape, FlowBox and Note items that are not outliner-locked accept typing;
        // anything else leaves the text unhandled.
        if (selected is null
            || (selected.Kind != ImageItemViewModel.BoardObjectKind.Text
                && selected.Kind != ImageItemViewModel.BoardObjectKind.Shape
                && selected.Kind != ImageItemViewModel.BoardObjectKind.FlowBox
            && selected.Kind != ImageItemViewModel.BoardObjectKind.Note)
            || ViewModel.Board.IsOutlinerEffectivelyLocked(selected))
        {
            return;
        }

        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        if (e.Text.Any(char.IsControl))
        {
            return;
        }

        StartInlineEditForKeyboard(selected, e.Text, backspace: false);
        e.Handled = true;
    }

    /// <summary>
    /// Resizes a Text or FlowBox item to fit its content, or to fit contentOverride when given.
    /// Notes, code blocks and shapes keep their size. Text items are set to exactly the required
    /// size, growing or shrinking around their centre. FlowBoxes only grow, so a 200×100 FlowBox
    /// needing 180×140 becomes 200×140. Any exception is swallowed so typing is never interrupted.
    /// </summary>
    private void AutoExpandTextBounds(ImageItemViewModel textItem, string? contentOverride = null)
    {
        try
        {
            if (textItem.Kind == ImageItemViewModel.BoardObjectKind.Note)
            {
                return;
            }

            if (textItem.IsCodeBlock)
            {
                return;
            }

            if (textItem.Kind == ImageItemViewModel.BoardObjectKind.Shape)
            {
                return;
            }

            if (textItem.Kind != ImageItemViewModel.BoardObjectKind.Text
                && textItem.Kind != ImageItemViewModel.BoardObjectKind.FlowBox)
            {
                return;
            }

            var (requiredWidth, requiredHeight) = ComputeRequiredVirtualTextSize(textItem, contentOverride);

            if (textItem.Kind == ImageItemViewModel.BoardObjectKind.Text)
            {
                // During auto-size inline editing of the body text (not the name), the size is
                // passed through the viewport policy along with the current size, so the box does
                // not jump while the user types.
                if (textItem.TextAutoSize
                    && _inlineEditItem?.Id == textItem.Id
                    && !_inlineEditIsName)
                {
                    (requiredWidth, requiredHeight) = InlineTextEditorViewportPolicy.Stabilize(
                        requiredWidth,
                        requiredHeight,
                        textItem.PixelWidth,
                        textItem.PixelHeight);
                }

                // The item is only touched when the size actually differs, which avoids property
                // changes and redraws on every keystroke.
                if (requiredWidth != textItem.PixelWidth || requiredHeight != textItem.PixelHeight)
                {
                    TextBoxLayoutPolicy.SetVirtualSizeKeepingCenter(textItem, requiredWidth, requiredHeight);
                }

                return;
            }

            var nextWidth = Math.Max(textItem.PixelWidth, requiredWidth);
            var nextHeight = Math.Max(textItem.PixelHeight, requiredHeight);
            if (nextWidth != textItem.PixelWidth || nextHeight != textItem.PixelHeight)
            {
                textItem.SetVirtualPixelSize(nextWidth, nextHeight);
            }
        }
        catch
        {
            // ignore sizing issues while typing
        }
    }

    /// <summary>
    /// Replays a left-button press from the welcome surface as a normal board mouse-down, but only
    /// once a board is open to receive it.
    /// </summary>
    internal void ContinueToolPointerDownFromWelcome(MouseButtonEventArgs e)
    {
        if (ViewModel?.HasOpenBoards == true && e.ChangedButton == MouseButton.Left)
        {
            OnMouseDown(this, e);
        }
    }

    /// <summary>
    /// Ends every pointer gesture that could still be running when capture is lost. Each flag is
    /// checked and cleared on its own, and stateChanged collects whether any cursor or status
    /// refresh is needed. Hover state is cleared in every case.
    /// </summary>
    private void OnLostMouseCapture(object? sender, MouseEventArgs e)
    {
        // Losing capture must never leave the board stuck in a gesture.
        EndGaugeDrag(false);
        var stateChanged = false;
        Point? refreshScreenPosition = null;

        if (_snipDragging)
        {
            CancelSnipGesture(false);
            stateChanged = true;
        }

        if (_eyedropperGradientDragging)
        {
            CancelEyedropperGradientGesture(false);
            stateChanged = true;
        }

        // The pan is kept at its final position rather than reverted: the pointer's total movement
        // is added to the start matrix. For example, a start offset of (100, 50) with the pointer
        // moved by (30, −10) ends at (130, 40).
        if (_panning)
        {
            var current = e.GetPosition(this);
            var delta = current - _panStartScreen;
            var restored = _panStartMatrix;
            restored.OffsetX += delta.X;
            restored.OffsetY += delta.Y;
            SetWorldToScreen(restored);
            _panning = false;
            _panOwnerButton = null;
            ClearPanRenderCache();
            refreshScreenPosition = current;
            stateChanged = true;
        }

        // An item drag keeps its moved positions. The batch is closed with publishFinalCoordinates
        // so listeners see the final coordinates, and the previews and caches tied to the drag are
        // dropped.
        if (_draggingItem)
        {
            FlushTransformSceneGeometry();
            _draggingItem = false;
            ClearAutoParentPreview(false);
            ClearSmartAlignmentPreview();
            ClearItemDragRenderCache();
            EndItemDragPositionBatch(publishFinalCoordinates: true);
            _dragStartPositions = null;
            _dragMovementRoots = null;
            _dragPrimaryItem = null;
            stateChanged = true;
        }

        if (_draggingFeedbackNote)
        {
            EndFeedbackNoteDrag(false);
            stateChanged = true;
        }

        // Box selection is only ended here when it is not the performance variant.
        if (_boxSelecting && !_performanceBoxSelectionActive)
        {
            _boxSelecting = false;
            EndBoxSelectionUpdateBatch();
            stateChanged = true;
        }

        if (_pendingItemDrag)
        {
            _pendingItemDrag = false;
            _pendingDragItem = null;
            _pendingCollapseSelectionOnClick = false;
            StopHoldToDragTimer();
            stateChanged = true;
        }

        if (_draggingGroupPolyPoint)
        {
            _draggingGroupPolyPoint = false;
            _dragGroupPolyItem = null;
            _dragGroupPolyIndex = -1;
            stateChanged = true;
        }

        if (_draggingLink)
        {
            CancelLinkDrag();
            stateChanged = true;
        }

        if (_arrowTransform.IsActive)
        {
            CancelSelectedLinkTransform(revert: true);
            stateChanged = true;
        }

        if (IsPenDrawing)
        {
            CancelPenStroke();
            stateChanged = true;
        }

        // A placement tool that was drawing a sized item, or a brush tool with a pending stroke,
        // reports whether it actually had something to cancel. The brush check needs a tool
        // context, so it is skipped when none can be created.
        if (_toolManager.ActiveTool is BoardItemPlacementTool activeCreationTool
            && activeCreationTool.CancelSizedItemDrawAfterCaptureLoss())
        {
            stateChanged = true;
        }

        var pointerCapture = CreateBoardToolContext();
        if (pointerCapture is not null)
        {
            if (_toolManager.ActiveTool is BoardBrushTool activeRasterTool && activeRasterTool.CancelPendingStroke(pointerCapture))
            {
                stateChanged = true;
            }
        }

        // A transform drag is cancelled outright. A transform mode with no drag in progress is
        // simply switched off.
        if (_transformDragging)
        {
            CancelTransform(true);
            stateChanged = true;
        }
        else if (_transformMode != TransformMode.None)
        {
            _transformMode = TransformMode.None;
            stateChanged = true;
        }

        if (stateChanged)
        {
            Mouse.OverrideCursor = null;
            // After a pan, the active tool's pointer is refreshed at the pan's end position.
            // Otherwise only the cursor is redrawn at the last known mouse position.
            if (refreshScreenPosition is { } screenPosition)
            {
                RefreshActiveToolPointerAfterPan(screenPosition, e);
            }
            else
            {
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, true);
            }

            RefreshBoardInteractionStatus();
            InvalidateVisual();
        }

        _hoverItem = null;
        CloseHoverTooltip();
        _hoverFlowPortValid = false;
        _hoverFlowPortItem = null;
        _penHoverJoinCandidate = null;
        _hoverSegmentValid = false;
        _hoverSegmentGroup = null;
    }

    /// <summary>
    /// Prepares <c>BoardViewModel</c> selection for a right-click context menu without changing pan or tool state.
    /// Hit order: feedback notes, flow ports, items (strokes and group shapes by their geometry), then links.
    /// </summary>
    public BoardContextTargetKind SelectUnderPointForContextMenu(Point screenPoint, bool ctrlToggle)
    {
        if (ViewModel is null)
        {
            return BoardContextTargetKind.Canvas;
        }

        var vm = ViewModel;
        var board = vm.Board;
        var pointer = ScreenToWorld(PointFromScreen(screenPoint));

        var hitNote = HitTestFeedbackNote(pointer);
        if (hitNote is not null)
        {
            vm.PreferFeedbackNoteDetails(hitNote);
            InvalidateVisual();
            return BoardContextTargetKind.FeedbackNote;
        }

        var nearby = QuerySceneItemsNearPoint(board, pointer, 64);
        var childrenByParent = GetSceneChildrenByParent(board);
        var hitAabbCache = new Dictionary<Guid, Rect>();
        if (TryHitFlowPort(
                nearby,
                pointer,
                childrenByParent,
                hitAabbCache,
                out var flowPortOwner,
                out _))
        {
            if (board.IsOutlinerEffectivelySelectable(flowPortOwner))
            {
                PrepareItemSelectionForContextMenu(board, flowPortOwner, ctrlToggle);
                vm.PreferSelectionDetails();
                InvalidateVisual();
                return BoardContextTargetKind.Item;
            }
        }

        ImageItemViewModel? hitItem = null;
        // Items are scanned from highest Z down, so the topmost selectable hit wins. Strokes are
        // tested by their geometry alone, before the bounding box, and a stroke that misses is
        // skipped.
        foreach (var item in nearby.OrderByDescending(static i => i.Z))
        {
            if (!board.IsOutlinerEffectivelySelectable(item))
            {
                continue;
            }

            var hitAabb = GetHitAabb(item, childrenByParent, hitAabbCache);
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Stroke)
            {
                if (!HitTestStroke(item, pointer, WorldScale))
                {
                    continue;
                }

                hitItem = item;
                break;
            }

            if (!hitAabb.Contains(pointer))
            {
                continue;
            }

            // A group whose box contains the point is still skipped unless the point hits the
            // group's drawn shape, so clicks in empty parts of a group reach items below.
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Group && !HitTestGroupShape(item, hitAabb, pointer))
            {
                continue;
            }

            hitItem = item;
            break;
        }

        if (hitItem is not null)
        {
            PrepareItemSelectionForContextMenu(board, hitItem, ctrlToggle);
            vm.PreferSelectionDetails();
            InvalidateVisual();
            return BoardContextTargetKind.Item;
        }

        // Links are only hit-tested when no item was hit, and a link becomes the primary link
        // selection.
        var link = HitTestLink(board, pointer);
        if (link is not null)
        {
            board.SetPrimaryLinkSelection(link);
            board.UpdateSelection();
            vm.PreferSelectionDetails();
            InvalidateVisual();
            return BoardContextTargetKind.Link;
        }

        return BoardContextTargetKind.Canvas;
    }

    /// <summary>
    /// Right-clicking an item that is already selected keeps the whole multi-selection and only
    /// makes that item primary. An unselected item replaces the selection, or is added to it when
    /// additive is true. Selection is updated before the primary is set.
    /// </summary>
    internal static void PrepareItemSelectionForContextMenu(BoardViewModel board, ImageItemViewModel item, bool additive)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(item);

        if (!item.IsSelected)
        {
            if (!additive)
            {
                board.ClearSelection();
            }

            item.IsSelected = true;
            board.UpdateSelection();
        }

        board.SetPrimarySelection(item);
    }
}
