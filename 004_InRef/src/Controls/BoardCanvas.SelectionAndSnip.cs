/*
 * Handles the selection tool's mouse release and live box selection, finishes item drags, drives
 * the smart alignment guides, runs the snip tool and opens the table cell editor. A snip starts in
 * TryBeginSnip, which clamps the start point, renders the board once into a backdrop bitmap and
 * captures the mouse. TryUpdateSnip moves the end point, and TryCompleteSnip crops that backdrop,
 * converts the captured pixels back to world space and adds them as a new image item. The fields
 * _snipDragging and _snipBackdrop hold the gesture state, and CancelSnipGesture or completion
 * resets them. Table editing snapshots the item's cells before a popup editor opens.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Runs on each mouse move during a box selection. It stores the pointer and reapplies the box
    /// to the board, reusing the frame bounds cache, which is cleared only when the box is
    /// released. Returns false when no box is active or no view model is attached, so other move
    /// handlers get a turn.
    /// </summary>
    private bool TryUpdateBoxSelection(MouseEventArgs e)
    {
        if (!_boxSelecting || ViewModel is null)
            return false;

        _boxNowScreen = e.GetPosition(this);
        var childrenByParent = GetSceneChildrenByParent(ViewModel.Board);
        ApplyBoxSelection(ViewModel.Board, childrenByParent, _boxSelectionFrameBoundsCache);
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Release cases are checked in a fixed order: a pending click on an item, an armed box that
    /// never started, an active item drag, then an active box selection. The first case that
    /// applies consumes the event. Returning false leaves the release to other handlers.
    /// </summary>
    private bool TryFinalizeSelectionToolMouseUp(MouseButtonEventArgs e)
    {
        if (_pendingItemDrag && e.ChangedButton == MouseButton.Left)
        {
            // The item is copied out before the pending fields are cleared, because the rest of
            // this branch still needs it.
            var pendingItem = _pendingDragItem;
            _pendingItemDrag = false;
            _pendingDragItem = null;
            StopHoldToDragTimer();

            if (pendingItem is not null && ViewModel is not null)
            {
                var board = ViewModel.Board;
                // Collapsing a multi-selection to the clicked item is decided only here, on a
                // release that never became a drag.
                if (_pendingCollapseSelectionOnClick && pendingItem.IsSelected)
                    board.ReplaceSelectionWithSingleItem(pendingItem);

                _pendingCollapseSelectionOnClick = false;
                // An interactive item toggles its state only on a real click. If the pointer moved
                // past the drag threshold between press and release, the toggle is skipped.
                if (pendingItem.Kind == ImageItemViewModel.BoardObjectKind.Interactive
                    && !HasExceededDragThreshold(_pendingDragStartScreen, e.GetPosition(this)))
                {
                    ViewModel.ToggleInteractiveState(pendingItem);
                }

                ViewModel.PreferSelectionDetails();
                InvalidateVisual();
                e.Handled = true;
                return true;
            }
        }

        // An armed box that never grew into a drag is a plain click on empty board. It clears the
        // selection only when _boxSelectionClearsOnClick was set; otherwise the release falls
        // through to the checks below.
        if (_boxSelectionArmed && e.ChangedButton == MouseButton.Left)
        {
            _boxSelectionArmed = false;
            _boxSelectionBaseIds = null;
            _boxSelectionCandidates.Clear();
            StopHoldToDragTimer();

            if (ViewModel is not null && _boxSelectionClearsOnClick)
            {
                ViewModel.Board.ClearSelection();
                ViewModel.PreferBoardDetails();
                InvalidateVisual();
                e.Handled = true;
                return true;
            }
        }

        if (_draggingItem)
        {
            // A non-left release during an item drag is not consumed, and the drag stays active.
            if (e.ChangedButton != MouseButton.Left)
                return false;

            CompleteItemDragAtScreen(e.GetPosition(this));
            e.Handled = true;
            return true;
        }

        // The box ends only when the button that owns the gesture is released, as decided by
        // BoardPointerGesturePolicy.
        if (_boxSelecting && BoardPointerGesturePolicy.IsOwnerRelease(MouseButton.Left, e.ChangedButton))
        {
            _boxSelecting = false;
            EndBoxSelectionUpdateBatch();
            _boxSelectionBaseIds = null;
            _boxSelectionCandidates.Clear();
            _boxSelectionFrameBoundsCache.Clear();
            StopHoldToDragTimer();

            ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            // The cursor refresh uses the last tracked pointer position, or null when no position
            // has been seen.
            RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, forceReset: true);

            InvalidateVisual();
            e.Handled = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The final position is applied once more at the release point, so the committed position
    /// matches the pointer even if the last move event was earlier. Items within 64 world units of
    /// that point are passed in as neighbours.
    /// </summary>
    private void CompleteItemDragAtScreen(Point finalScreen)
    {
        if (ViewModel is not null && _dragStartPositions is not null && _dragMovementRoots is not null)
        {
            var world = ScreenToWorld(finalScreen);
            var nearbyItems = QuerySceneItemsNearPoint(ViewModel.Board, world, 64.0);
            UpdateSelectionDragPosition(finalScreen, nearbyItems);
            // The auto-parent preview is forced to refresh at the final position before it is
            // committed, so the parent does not come from an earlier move.
            UpdateAutoParentPreview(force: true);
            CommitAutoParentPreview();
        }

        // This teardown runs even when the view model or drag state is missing, so the drag flag,
        // caches, mouse capture and cursor override are always reset.
        FlushTransformSceneGeometry();
        _draggingItem = false;
        ClearSmartAlignmentPreview();
        ClearItemDragRenderCache();
        EndItemDragPositionBatch(publishFinalCoordinates: true);
        _dragStartPositions = null;
        _dragMovementRoots = null;
        _dragPrimaryItem = null;
        StopHoldToDragTimer();
        if (IsMouseCaptured)
            ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, forceReset: true);
        RefreshBoardInteractionStatus();
        InvalidateBoardAndVideoForeground();
    }

    private void ClearSmartAlignmentPreview()
    {
        _smartAlignmentController.Clear();
    }

    private void UpdateSmartAlignmentPreviewAndSnap()
    {
        var board = ViewModel?.Board;
        // Holding Alt, an empty set of movement roots or a missing board turns snapping off for
        // this move. The guides are cleared so stale ones are not drawn.
        if (board is null || _dragMovementRoots is null || _dragMovementRoots.Count == 0 || (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
        {
            _smartAlignmentController.Clear();
            return;
        }

        _smartAlignmentController.UpdateAndSnap(this, board, _dragMovementRoots, WorldScale);
    }

    private void DrawSmartAlignmentGuides(DrawingContext dc)
    {
        // The fixed colour is used when the theme has no accent brush.
        var accent = GetThemeColor("Brush.Accent", Color.FromRgb(51, 170, 255));
        _smartAlignmentController.DrawGuides(dc, WorldScale, accent);
    }

    /// <summary>
    /// Keeps the canvas in step with the snip tool toggle. When the tool is off, a gesture in
    /// progress is cancelled without writing the flag again. When the tool is on, hover, tooltip
    /// and transform interactions are dropped so they cannot run under the snip overlay, and a
    /// transform drag in progress is reverted.
    /// </summary>
    private void SyncSnipToolAvailability(MainViewModel? vm)
    {
        if (vm?.SnipToolEnabled != true)
        {
            CancelSnipGesture(disarmTool: false);
        }
        else
        {
            _hoverItem = null;
            CloseHoverTooltip();

            if (_transformDragging)
                CancelTransform(revert: true);
            else if (_transformMode != TransformMode.None)
                DeactivateTransformTool(clearInvokeKey: true);
        }

        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, forceReset: true);
        RefreshBoardInteractionStatus();
        RequestInvalidate();
    }

    private bool TryBeginSnip(MouseButtonEventArgs e)
    {
        var vm = ViewModel;
        if (vm?.SnipToolEnabled != true)
            return false;

        // A right press while the tool is armed cancels the gesture and disarms the tool.
        if (e.ChangedButton == MouseButton.Right)
        {
            CancelSnipGesture(disarmTool: true);
            vm.StatusText = "Snip cancelled.";
            e.Handled = true;
            return true;
        }

        if (e.ChangedButton != MouseButton.Left)
            return false;

        // Stopping the zoom keeps the view still, because the backdrop is rendered in screen space
        // at press time and cropped at release.
        StopSmoothZoomAnimation();
        _hoverFlowPortValid = false;
        _hoverFlowPortItem = null;
        _snipStartScreen = ClampSnipScreenPoint(e.GetPosition(this));
        _snipNowScreen = _snipStartScreen;
        // The backdrop may be null here; TryCompleteSnip then tries to capture again at release.
        _snipBackdrop = CaptureSnipBoardSurface();
        _snipDragging = true;
        SetLiveVideoSnipGestureActive(_snipBackdrop != null);
        // Capturing the mouse keeps moves and the release coming to these handlers when the
        // pointer leaves the control. Points are clamped to the control bounds anyway.
        CaptureMouse();
        RefreshViewportCursor(_snipNowScreen, forceReset: true);
        RefreshBoardInteractionStatus();
        InvalidateVisual();
        NotifyVideoForegroundInvalidated();
        e.Handled = true;
        return true;
    }

    private bool TryUpdateSnip(MouseEventArgs e)
    {
        if (!_snipDragging)
            return false;

        _snipNowScreen = ClampSnipScreenPoint(e.GetPosition(this));
        InvalidateVisual();
        NotifyVideoForegroundInvalidated();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Gesture state is cleared and capture released before any check, so every return path below
    /// leaves the canvas out of the snip drag. A selection that is too small keeps the tool armed
    /// for another try. A capture failure or any attempt to stage the image disarms the tool.
    /// </summary>
    private bool TryCompleteSnip(MouseButtonEventArgs e)
    {
        if (!_snipDragging || e.ChangedButton != MouseButton.Left)
            return false;

        var vm = ViewModel;
        _snipNowScreen = ClampSnipScreenPoint(e.GetPosition(this));
        var selection = MakeScreenRect(_snipStartScreen, _snipNowScreen);
        var backdrop = _snipBackdrop;

        _snipDragging = false;
        _snipBackdrop = null;
        SetLiveVideoSnipGestureActive(false);
        if (IsMouseCaptured)
            ReleaseMouseCapture();

        RefreshViewportCursor(_snipNowScreen, forceReset: true);
        RefreshBoardInteractionStatus();
        InvalidateVisual();
        NotifyVideoForegroundInvalidated();

        if (vm is null)
        {
            e.Handled = true;
            return true;
        }

        // A selection below the minimum size in either width or height is rejected.
        if (selection.Width < MinimumSnipSelectionScreenSize || selection.Height < MinimumSnipSelectionScreenSize)
        {
            vm.StatusText = "Snip needs a larger area. Drag again or press Esc to cancel.";
            e.Handled = true;
            return true;
        }

        // Covers the case where rendering at press time produced no backdrop.
        backdrop ??= CaptureSnipBoardSurface();
        if (backdrop is null || !TryCropSnipBackdrop(backdrop, selection, out var croppedBitmap, out var capturedScreenBounds))
        {
            vm.SnipToolEnabled = false;
            vm.StatusText = "Snip could not capture that board area.";
            e.Handled = true;
            return true;
        }

        // World bounds come from the pixel-aligned captured rectangle, not the requested one, so
        // the new item covers exactly the area its pixels came from.
        var capturedWorldBounds = ScreenRectToWorldRect(capturedScreenBounds);
        ImageItemViewModel? snippedImage = null;
        Exception? stageFailure = null;
        // A staging exception is logged and reported in the status text instead of escaping the
        // mouse handler.
        try
        {
            snippedImage = CreateSnipImage(croppedBitmap, capturedWorldBounds);
        }
        catch (Exception ex)
        {
            stageFailure = ex;
            AppLog.Error("Snip", "Failed to stage the captured board area as an image.", ex);
        }
        vm.SnipToolEnabled = false;

        if (stageFailure is not null)
            vm.StatusText = "Snip could not save the captured image.";
        else if (snippedImage is not null)
            vm.StatusText = $"Snip created ({croppedBitmap.PixelWidth.ToString(CultureInfo.InvariantCulture)} x {croppedBitmap.PixelHeight.ToString(CultureInfo.InvariantCulture)} px).";
        else
            vm.StatusText = "Snip could not add an image to this board.";

        e.Handled = true;
        return true;
    }

    private bool TryCancelSnipFromKeyboard(KeyEventArgs e)
    {
        if (ViewModel?.SnipToolEnabled != true || e.Key != Key.Escape)
            return false;

        CancelSnipGesture(disarmTool: true);
        if (ViewModel is not null)
            ViewModel.StatusText = "Snip cancelled.";
        e.Handled = true;
        return true;
    }

    internal bool TryCancelSnipModeWithSecondaryButton()
    {
        if (ViewModel?.SnipToolEnabled != true)
            return false;

        CancelSnipGesture(disarmTool: true);
        if (ViewModel is not null)
            ViewModel.StatusText = "Snip cancelled.";
        return true;
    }

    private void CancelSnipGesture(bool disarmTool)
    {
        // This is computed before the fields are reset; it skips the redraw when no snip overlay
        // was shown.
        var changed = _snipDragging || _snipBackdrop is not null;
        _snipDragging = false;
        _snipBackdrop = null;
        SetLiveVideoSnipGestureActive(false);
        if (IsMouseCaptured)
            ReleaseMouseCapture();

        // The flag is written only when it is currently true.
        if (disarmTool && ViewModel?.SnipToolEnabled == true)
            ViewModel.SnipToolEnabled = false;

        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, forceReset: true);
        RefreshBoardInteractionStatus();

        if (changed)
        {
            InvalidateVisual();
            NotifyVideoForegroundInvalidated();
        }
    }

    /// <summary>
    /// Renders the board scene into a bitmap at the control's device pixel size. For example, an
    /// ActualWidth of 800 at DpiScaleX 1.25 gives 1000 pixels; fractions round up and the minimum
    /// is 1. Selection and transient overlays are suppressed during rendering so they do not appear
    /// in the snip. The finally block restores the previous flags even when rendering throws, and a
    /// throw returns null.
    /// </summary>
    private RenderTargetBitmap? CaptureSnipBoardSurface()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0)
            return null;

        var suppressedSelection = _suppressSelectionRendering;
        var suppressedTransient = _suppressTransientOverlayRendering;
        // This call is paired with ClearLiveVideoFrameForSnip in the finally block.
        PrepareLiveVideoFrameForSnip();

        try
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var pixelWidth = Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX));
            var pixelHeight = Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY));
            var target = new RenderTargetBitmap(
                pixelWidth,
                pixelHeight,
                dpi.PixelsPerInchX,
                dpi.PixelsPerInchY,
                PixelFormats.Pbgra32);

            _suppressSelectionRendering = true;
            _suppressTransientOverlayRendering = true;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                RenderBoardScene(dc);
            }

            target.Render(visual);
            // Freezing makes the bitmap immutable, so it can be kept as the backdrop and shared
            // across threads.
            target.Freeze();
            return target;
        }
        catch
        {
            return null;
        }
        finally
        {
            ClearLiveVideoFrameForSnip();
            _suppressSelectionRendering = suppressedSelection;
            _suppressTransientOverlayRendering = suppressedTransient;
        }
    }

    /// <summary>
    /// Maps a screen rectangle in device-independent units to backdrop pixels and grows it outward:
    /// left and top are floored, right and bottom are ceiled, and all four are clamped into the
    /// bitmap. At scale 1.25, Left 10.3 and Right 50.1 give pixels 12 to 63, a width of 51. The
    /// captured bounds convert back to a Left of 9.6 and a width of 40.8. A rectangle that
    /// collapses after clamping returns false.
    /// </summary>
    private bool TryCropSnipBackdrop(
        BitmapSource backdrop,
        Rect requestedScreenBounds,
        out BitmapSource bitmap,
        out Rect capturedScreenBounds)
    {
        bitmap = null!;
        capturedScreenBounds = Rect.Empty;
        if (backdrop.PixelWidth <= 0 || backdrop.PixelHeight <= 0 || ActualWidth <= 0 || ActualHeight <= 0)
            return false;

        // The scale is taken from the actual bitmap size rather than the DPI, so it includes the
        // rounding done during capture.
        var scaleX = backdrop.PixelWidth / ActualWidth;
        var scaleY = backdrop.PixelHeight / ActualHeight;
        var left = Math.Clamp((int)Math.Floor(requestedScreenBounds.Left * scaleX), 0, backdrop.PixelWidth);
        var top = Math.Clamp((int)Math.Floor(requestedScreenBounds.Top * scaleY), 0, backdrop.PixelHeight);
        var right = Math.Clamp((int)Math.Ceiling(requestedScreenBounds.Right * scaleX), 0, backdrop.PixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling(requestedScreenBounds.Bottom * scaleY), 0, backdrop.PixelHeight);

        if (right <= left || bottom <= top)
            return false;

        var cropped = new CroppedBitmap(backdrop, new Int32Rect(left, top, right - left, bottom - top));
        cropped.Freeze();
        bitmap = cropped;
        capturedScreenBounds = new Rect(
            left / scaleX,
            top / scaleY,
            (right - left) / scaleX,
            (bottom - top) / scaleY);
        return true;
    }

    /// <summary>
    /// Adds the bitmap as an image near the centre of the bounds, then moves it to the bounds'
    /// top-left and scales it to cover them, and makes it the only selected item. Returns null for
    /// empty or zero-size bounds, or when AddBitmapAsImage returns null.
    /// </summary>
    private ImageItemViewModel? CreateSnipImage(BitmapSource sourceBitmap, Rect worldBounds)
    {
        var vm = ViewModel;
        if (vm is null || worldBounds.IsEmpty || worldBounds.Width <= 0 || worldBounds.Height <= 0)
            return null;

        var bitmap = EnsureSnipBitmapSupportsItemScale(sourceBitmap, worldBounds, out var itemScale);

        var center = new Point(
            worldBounds.X + worldBounds.Width * 0.5,
            worldBounds.Y + worldBounds.Height * 0.5);

        var item = vm.AddBitmapAsImage(bitmap, center, "Snip");
        if (item is null)
            return null;

        // The position from the bounds overrides whatever placement AddBitmapAsImage chose around
        // the centre.
        item.X = worldBounds.X;
        item.Y = worldBounds.Y;
        item.Scale = itemScale;
        item.Rotation = 0;
        vm.Board.ReplaceSelectionWithSingleItem(item);
        vm.PreferSelectionDetails();
        return item;
    }

    /// <summary>
    /// Item scale is world width per bitmap pixel. If that ratio falls outside the allowed range,
    /// the bitmap is resampled by requested over clamped scale, so the clamped scale still covers
    /// the world width. Suppose the world width is 100 and the bitmap is 2000 px, giving 0.05, with
    /// a minimum of 0.1. The compensation is 0.5, the bitmap becomes 1000 px and the scale is 0.1.
    /// </summary>
    private static BitmapSource EnsureSnipBitmapSupportsItemScale(BitmapSource bitmap, Rect worldBounds, out double itemScale)
    {
        var requestedScale = worldBounds.Width / Math.Max(1, bitmap.PixelWidth);
        var safeScale = Math.Clamp(requestedScale, MinimumImageItemScale, MaximumImageItemScale);

        if (Math.Abs(safeScale - requestedScale) > 0.000001)
        {
            var compensation = requestedScale / safeScale;
            var transformed = new TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(compensation, compensation));
            transformed.Freeze();
            bitmap = transformed;
        }

        // The scale is recomputed from the resampled pixel width, which is a whole number, and
        // clamped again to stay in range.
        itemScale = Math.Clamp(
            worldBounds.Width / Math.Max(1, bitmap.PixelWidth),
            MinimumImageItemScale,
            MaximumImageItemScale);
        return bitmap;
    }

    /// <summary>
    /// Non-finite coordinates map to 0, and the rest are clamped into the control. Math.Max keeps
    /// the upper bound at zero or above, because Math.Clamp throws when min exceeds max.
    /// </summary>
    private Point ClampSnipScreenPoint(Point point)
    {
        var x = double.IsFinite(point.X) ? Math.Clamp(point.X, 0.0, Math.Max(0.0, ActualWidth)) : 0.0;
        var y = double.IsFinite(point.Y) ? Math.Clamp(point.Y, 0.0, Math.Max(0.0, ActualHeight)) : 0.0;
        return new Point(x, y);
    }

    /// <summary>
    /// The scrim is drawn as four bands that leave the selection clear: a full-width band above,
    /// left and right bands at the selection height, and a full-width band below. Math.Max keeps
    /// the sizes non-negative, because Rect rejects negative width or height.
    /// </summary>
    private void DrawSnipOverlay(DrawingContext dc)
    {
        if (!_snipDragging)
            return;

        var selection = MakeScreenRect(_snipStartScreen, _snipNowScreen);
        var bounds = new Rect(0, 0, Math.Max(0.0, ActualWidth), Math.Max(0.0, ActualHeight));
        var scrim = CreateFrozenBrush(Color.FromArgb(120, 0, 0, 0));

        dc.DrawRectangle(scrim, null, new Rect(bounds.Left, bounds.Top, bounds.Width, Math.Max(0, selection.Top)));
        dc.DrawRectangle(scrim, null, new Rect(bounds.Left, selection.Top, Math.Max(0, selection.Left), Math.Max(0, selection.Height)));
        dc.DrawRectangle(scrim, null, new Rect(selection.Right, selection.Top, Math.Max(0, bounds.Right - selection.Right), Math.Max(0, selection.Height)));
        dc.DrawRectangle(scrim, null, new Rect(bounds.Left, selection.Bottom, bounds.Width, Math.Max(0, bounds.Bottom - selection.Bottom)));

        var accent = GetThemeColor("Brush.Accent", Color.FromRgb(51, 170, 255));
        // The accent colour is used at full opacity whatever its alpha is.
        var pen = new Pen(CreateFrozenBrush(Color.FromArgb(255, accent.R, accent.G, accent.B)), 1.5)
        {
            DashStyle = DashStyles.Dash
        };
        pen.Freeze();
        dc.DrawRectangle(null, pen, selection);
    }

    /// <summary>
    /// Follows the same capture, crop and create path as a finished gesture, but without mouse
    /// state, status text or tool changes. It returns null wherever the gesture would report a
    /// failure.
    /// </summary>
    internal ImageItemViewModel? CreateSnipFromScreenRectForDiagnostics(Rect selectionScreenBounds)
    {
        if (selectionScreenBounds.Width < MinimumSnipSelectionScreenSize || selectionScreenBounds.Height < MinimumSnipSelectionScreenSize)
            return null;

        var backdrop = CaptureSnipBoardSurface();
        if (backdrop is null || !TryCropSnipBackdrop(backdrop, selectionScreenBounds, out var bitmap, out var capturedScreenBounds))
            return null;

        return CreateSnipImage(bitmap, ScreenRectToWorldRect(capturedScreenBounds));
    }

    internal ImageItemViewModel? CreateSnipFromScreenPointsForDiagnostics(Point startScreen, Point endScreen)
    {
        return CreateSnipFromScreenRectForDiagnostics(MakeScreenRect(startScreen, endScreen));
    }

    internal BitmapSource? CaptureSnipBoardSurfaceForDiagnostics()
    {
        return CaptureSnipBoardSurface();
    }

    #region BoardCanvas Table Cell Editor

    private bool IsTableEditOpen => _tableEditPopup?.IsOpen == true;

    /// <summary>
    /// Opens the popup editor on one table item. It does nothing for non-tables, when there is no
    /// view model or when the item is locked in the outliner. Any inline editor is closed and any
    /// open table edit is cancelled first, so only one editor is open. The backup is taken before
    /// any edit, so a cancel can restore size, cells, styles, header and pixel dimensions.
    /// </summary>
    private void StartTableEdit(ImageItemViewModel item, Point? worldPoint = null)
    {
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Table || ViewModel is not { } vm || vm.Board.IsOutlinerEffectivelyLocked(item))
            return;

        if (_inlineEditPopup?.IsOpen == true)
            _inlineEditPopup.IsOpen = false;

        if (_tableEditPopup?.IsOpen == true)
            CloseTableEditor(cancel: true);

        vm.ActivateSelectionTool();
        if (vm.Board.SelectionCount != 1 || !ReferenceEquals(vm.Board.SelectedItem, item))
            vm.Board.ReplaceSelectionWithSingleItem(item);

        _tableEditItem = item;
        _tableEditBoard = vm.Board;
        _tableEditBackup = new TableEditBackup(
            item.TableRowCount,
            item.TableColumnCount,
            item.CopyTableCells().ToArray(),
            item.CopyTableCellFillStyles().ToArray(),
            item.CopyTableCellTextStyles().ToArray(),
            item.TableHasHeaderRow,
            item.PixelWidth,
            item.PixelHeight);
        _tableEditCancel = false;
        _tableEditActiveRow = 0;
        _tableEditActiveColumn = 0;
        if (worldPoint.HasValue)
        {
            // The lookup writes straight into the active row and column fields, which start at 0,
            // 0.
            TryGetTableCellAtWorldPoint(item, worldPoint.Value, out _tableEditActiveRow, out _tableEditActiveColumn);
        }

        // The visual tree must exist before the popup is created, because the popup's child is
        // _tableEditHost.
        BuildTableEditorVisualTree();

        _tableEditPopup = new Popup
        {
            Placement = PlacementMode.Relative,
            PlacementTarget = this,
            AllowsTransparency = true,
            StaysOpen = true,
            Child = _tableEditHost
        };
        // The Closed handler is attached before the popup opens, so every close path is seen.
        _tableEditPopup.Closed += OnTableEditorClosed;
        _tableEditPopup.IsOpen = true;

        _tableEditOwner = vm;
        HookTableEditorLifetime(vm, vm.Board, item);
        vm.ShowTableEditorActionBar(item, _tableEditToolbar);
        LoadActiveTableCell(selectAll: true);
        InvalidateVisual();
    }

    /// <summary>
    /// When replacementText is given, a typed character replaces the cell text.
    /// </summary>
    private void StartTableEditForKeyboard(ImageItemViewModel item, string? replacementText = null)
    {
        StartTableEdit(item);
        if (replacementText is null)
            return;

        // Deferred at Input priority so it runs after StartTableEdit has loaded and selected the
        // active cell; writing sooner would be overwritten by that load. The caret goes to the end
        // of the new text.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (_tableEditCellTextBox is null)
                return;

            _tableEditCellTextBox.Text = replacementText;
            _tableEditCellTextBox.CaretIndex = replacementText.Length;
            _tableEditCellTextBox.Focus();
        });
    }

    #endregion
}
