/*
 * Drives the board canvas's transform tool: keyboard arming of move, scale, rotate, skew and
 * perspective modes, hover cursors for the selected item, link or feedback note, and the drag
 * lifecycle for feedback note markers. A key press sets either _transformMode for items and notes
 * or the arrow transform's armed mode for links, then activates the Transform board tool in the
 * tool manager. Pointer moves read those modes to pick the hovered handle and
 * Mouse.OverrideCursor, which applies to the whole application. Finishing, cancelling or switching
 * to another board tool clears the mode, the invoke key and the override cursor, then deactivates
 * the Transform tool. Static frozen brushes, port and font-size tables, and a bitmap-keyed outline
 * cache are shared by every canvas instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Systems.Boards.Application;
using InRef.Tools;
using InRef.Tools.Arrow;
using InRef.Tools.Transform;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// Registered with AffectsRender so assigning a new view model repaints the canvas, and
    /// OnVmChanged runs on each change.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(MainViewModel),
        typeof(BoardCanvas),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnVmChanged));

    /// <summary>
    /// Defaults to false; AffectsRender makes every toggle trigger a repaint.
    /// </summary>
    public static readonly DependencyProperty IsReferenceOverlayModeProperty = DependencyProperty.Register(
        nameof(IsReferenceOverlayMode),
        typeof(bool),
        typeof(BoardCanvas),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Static brushes shared by all canvases, built once through CreateFrozenBrush.
    /// </summary>
    private static readonly SolidColorBrush _fallbackBoardBg = CreateFrozenBrush(Color.FromRgb(30, 30, 30));
    private static readonly SolidColorBrush _fallbackImageTitleBg = CreateFrozenBrush(Color.FromArgb(160, 0, 0, 0));
    private static readonly SolidColorBrush _fallbackImageTitleText = CreateFrozenBrush(Color.FromArgb(255, 255, 255, 255));
    private static readonly Brush _cellOverviewPlaceholderBrush = CreateFrozenBrush(Color.FromArgb(24, 150, 160, 175));
    private static readonly Pen _cellOverviewPlaceholderPen = CreateCellOverviewPen();

    /// <summary>
    /// Builds 32 semi-transparent (alpha 210) colours; masking with 95 keeps each channel in
    /// 72..167. For index 1: r = 72 + (47 &amp; 95) = 87, g = 72 + (73 &amp; 95) = 145, b = 72 +
    /// (29 &amp; 95) = 101.
    /// </summary>
    private static readonly Brush[] CellItemFallbackBrushes = Enumerable.Range(0, 32)
        .Select(index =>
        {
            byte r = (byte)(72 + ((index * 47) & 95));
            byte g = (byte)(72 + ((index * 73) & 95));
            byte b = (byte)(72 + ((index * 29) & 95));
            return (Brush)CreateFrozenBrush(Color.FromArgb(210, r, g, b));
        })
        .ToArray();

    /// <summary>
    /// The four link ports in a fixed order: left, right, top, bottom.
    /// </summary>
    private static readonly BoardLinkViewModel.Port[] FlowPorts =
    [
        BoardLinkViewModel.Port.Left,
        BoardLinkViewModel.Port.Right,
        BoardLinkViewModel.Port.Top,
        BoardLinkViewModel.Port.Bottom,
    ];

    /// <summary>
    /// Text placement request with every optional field null and both enum styles at their default
    /// values.
    /// </summary>
    private static readonly BoardItemPlacementRequest TextCursorPlacementRequest = new(
        BoardItemPlacementKind.Text,
        default(ImageItemViewModel.ShapePresetKind),
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        default(ImageItemViewModel.InteractiveStyleKind),
        default(ImageItemViewModel.GaugeStyleKind));

    /// <summary>
    /// Keys on the bitmap through a ConditionalWeakTable, so an entry stays alive only as long as
    /// its BitmapSource does.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, ModelOutlineCacheEntry> ModelOutlineCache = new();
    /// <summary>
    /// Initial and maximum count of 2, so at most two holders of this semaphore run at once.
    /// </summary>
    private static readonly SemaphoreSlim ModelOutlineWorkers = new(2, 2);
    private static readonly Brush _flowFill = FrozenBrush(Color.FromArgb(90, 0, 0, 0));
    private static readonly Brush _flowTextBrush = FrozenBrush(Color.FromArgb(235, 235, 235, 235));

    /// <summary>
    /// Font size choices offered for table cells; "Auto" comes first, followed by numeric sizes as
    /// strings.
    /// </summary>
    private static readonly string[] CommonTableCellFontSizes =
    [
        "Auto", "8", "9", "10", "11", "12", "14", "16", "18", "20", "24", "28", "32", "36", "48", "64"
    ];

    /// <summary>
    /// Chooses the cursor and hovered handle in precedence order: no change during a drag, cleared
    /// when another board tool owns the cursor, then the selected feedback note, the selected link,
    /// move mode, and finally a single selected unlocked item that is neither a frame nor a group.
    /// </summary>
    private void RefreshTransformToolCursor(IReadOnlyList<ImageItemViewModel> items, Point screenPos)
    {
        if (_transformDragging || ViewModel == null) return;

        // Both hover handles are reset on every call; the previous values let the method repaint
        // only when a handle actually changed.
        TransformHandle previousHandle = _hoverTransformHandle;
        ImageWarpHandle previousWarpHandle = _hoverImageWarpHandle;
        _hoverTransformHandle = TransformHandle.None;
        _hoverImageWarpHandle = ImageWarpHandle.None;
        // Another tool owns the cursor only when no item mode is armed, no link is being dragged
        // and no arrow transform is running; otherwise the transform cursors below still apply.
        if (ActiveBoardToolOwnsCursor(ViewModel) &&
            _transformMode == TransformMode.None &&
            !_draggingLink &&
            !_arrowTransform.IsActive)
        {
            Mouse.OverrideCursor = null;
            if (previousHandle != TransformHandle.None || previousWarpHandle != ImageWarpHandle.None) InvalidateVisual();
            RefreshViewportCursor(screenPos, clearIfOutside: true);
            return;
        }

        ImageItemViewModel selected = ViewModel.Board.SelectedItem;
        BoardLinkViewModel selectedLink = ViewModel.Board.SelectedLink;
        Point world = ScreenToWorld(screenPos);
        BoardFeedbackNoteViewModel selectedFeedback = ViewModel.Board.SelectedFeedbackNote;
        // A selected feedback note takes priority over links and items, and only shows a cursor in
        // scale or rotate mode while the pointer is over that note.
        if (selectedFeedback != null && selectedFeedback.IsSelected)
        {
            Cursor? cursor = _transformMode switch
            {
                TransformMode.Scale when ReferenceEquals(HitTestFeedbackNote(world), selectedFeedback) =>
                    Cursors.SizeNWSE,
                TransformMode.Rotate when ReferenceEquals(HitTestFeedbackNote(world), selectedFeedback) =>
                    Cursors.Hand,
                _ => null,
            };
            Mouse.OverrideCursor = cursor;
            RefreshViewportCursor(screenPos, clearIfOutside: true);
            return;
        }
        // Runs only when control geometry can be computed for the link; otherwise the item
        // branches below run.
        if (selectedLink != null &&
            selectedLink.IsSelected &&
            TryGetLinkControlGeometry(ViewModel.Board, selectedLink, out Point from, out Point to, out Rect linkBounds))
        {
            // A running arrow drag reports its own mode; otherwise the mode armed by the key press
            // decides.
            ArrowTransformMode linkTransformMode = _arrowTransform.IsActive
                ? _arrowTransform.Mode
                : _arrowTransform.ArmedMode;
            // Endpoints show the cross cursor only when no link mode is armed, so an armed scale
            // or rotate takes over the pointer instead.
            if (linkTransformMode == ArrowTransformMode.None &&
                TryHitLinkEndpoint(world, from, to, out _))
            {
                Mouse.OverrideCursor = Cursors.Cross;
            }
            else if (linkTransformMode == ArrowTransformMode.Scale &&
                     TryHitLinkScaleHandle(linkBounds, world, out _))
            {
                Mouse.OverrideCursor = Cursors.SizeNWSE;
            }
            else if (linkTransformMode == ArrowTransformMode.Rotate &&
                     TryHitLinkRotateHandle(linkBounds, world))
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
            else if (ReferenceEquals(HitTestLink(ViewModel.Board, world), selectedLink))
            {
                Mouse.OverrideCursor = Cursors.SizeAll;
            }
            else
            {
                Mouse.OverrideCursor = null;
            }

            RefreshViewportCursor(screenPos, clearIfOutside: true);
            return;
        }
        // Move mode shows SizeAll when any selected, unlocked item is under the pointer. Strokes
        // use their own path hit test, groups are checked against their shape inside the box, and
        // all other kinds use the hit box alone.
        if (_transformMode == TransformMode.Move)
        {
            // Both lookups are built once per call and reused for every candidate item's hit box.
            Dictionary<Guid, List<ImageItemViewModel>> childrenByParent = BuildChildrenByParent(items);
            Dictionary<Guid, Rect> frameBoundsCache = [];
            Mouse.OverrideCursor = items
                .Where(i => i.IsSelected && !IsTransformEffectivelyLocked(i))
                .OrderByDescending(i => i.Z)
                .Any(i =>
                {
                    Rect hitAabb = GetHitAabb(i, childrenByParent, frameBoundsCache);
                    if (i.Kind == ImageItemViewModel.BoardObjectKind.Stroke)
                        return HitTestStroke(i, world, WorldScale);
                    if (!hitAabb.Contains(world)) return false;
                    return i.Kind != ImageItemViewModel.BoardObjectKind.Group
                        || HitTestGroupShape(i, hitAabb, world);
                })
                ? Cursors.SizeAll
                : null;
        }
        else if (selected != null &&
                 selected.IsSelected &&
                 !IsTransformEffectivelyLocked(selected) &&
                 selected.Kind != ImageItemViewModel.BoardObjectKind.Frame &&
                 selected.Kind != ImageItemViewModel.BoardObjectKind.Group)
        {
            // Handle hit tests use the selection frame bounds, not the raw world bounds.
            Rect selectionAabb = GetSelectionFrameBounds(selected, selected.WorldBounds);
            // Either Alt key changes how scale handles are hit, and the result is passed through
            // as altForScale.
            bool altForScale = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
            if (_transformMode == TransformMode.Scale &&
                TryHitScaleHandle(selected, selectionAabb, world, altForScale, includeUniform: true, out TransformHandle h) &&
                h != TransformHandle.None)
            {
                _hoverTransformHandle = h;
                Mouse.OverrideCursor = CursorForScaleHandle(h, selected.Rotation);
            }
            else if (_transformMode == TransformMode.Rotate &&
                     TryHitRotateHandle(selected, selectionAabb, world))
            {
                _hoverTransformHandle = TransformHandle.Rotate;
                Mouse.OverrideCursor = Cursors.Hand;
            }
            else if (_transformMode is TransformMode.Skew or TransformMode.Perspective)
            {
                bool perspectiveMode = _transformMode == TransformMode.Perspective;
                // Warp handles exist only for images; any other kind in skew or perspective mode
                // gets the default cursor.
                if (selected.IsImage &&
                    ImageWarpHandleGeometry.TryHit(
                        selected,
                        selected.WorldBounds,
                        WorldScale,
                        perspectiveMode,
                        world,
                        out ImageWarpHandle hitWarpHandle))
                {
                    _hoverImageWarpHandle = hitWarpHandle;
                    Mouse.OverrideCursor = ImageWarpHandleGeometry.CursorFor(hitWarpHandle, perspectiveMode);
                }
                else
                {
                    Mouse.OverrideCursor = null;
                }
            }
            else
            {
                // With no handle hit, SizeAll appears over the selection (stroke path or rotated
                // box) unless a board tool owns the cursor.
                bool hit = selected.Kind == ImageItemViewModel.BoardObjectKind.Stroke
                    ? HitTestStroke(selected, world, WorldScale)
                    : selected.RotatedWorldAabb.Contains(world);
                Mouse.OverrideCursor = !ActiveBoardToolOwnsCursor(ViewModel) && hit ? Cursors.SizeAll : null;
            }
        }
        else
        {
            Mouse.OverrideCursor = null;
        }

        // Repaints only when the hovered handle changed, so the handle highlight follows the
        // pointer without redrawing on every move.
        if (previousHandle != _hoverTransformHandle || previousWarpHandle != _hoverImageWarpHandle)
            InvalidateVisual();
        RefreshViewportCursor(screenPos, clearIfOutside: true);
    }

    /// <summary>
    /// Returns true and marks the key handled only when it armed, cancelled or disarmed something;
    /// false lets other handlers see the key.
    /// </summary>
    private bool TryHandleTransformToolKeyDown(
        KeyEventArgs e,
        bool wantsCancel,
        bool wantsMove,
        bool wantsScale,
        bool wantsRotate,
        bool wantsSkew,
        bool wantsPerspective)
    {
        if (ViewModel == null) return false;
        if (wantsCancel)
        {
            // Cancel unwinds the innermost state first: a running link drag (reverted), an armed
            // link mode, a running item drag (reverted), then an armed item mode. Each press
            // clears one level.
            if (_arrowTransform.IsActive)
            {
                CancelSelectedLinkTransform(revert: true);
                _arrowTransform.ArmedMode = ArrowTransformMode.None;
                e.Handled = true;
                return true;
            }
            if (_arrowTransform.ArmedMode != ArrowTransformMode.None)
            {
                _arrowTransform.ArmedMode = ArrowTransformMode.None;
                Mouse.OverrideCursor = null;
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, clearIfOutside: true);
                RefreshBoardInteractionStatus();
                InvalidateVisual();
                e.Handled = true;
                return true;
            }
            if (_transformDragging)
            {
                CancelTransform(revert: true);
                _transformInvokeKey = Key.None;
                DeactivateBoardTransformTool();
                e.Handled = true;
                return true;
            }
            if (_transformMode != TransformMode.None)
            {
                DeactivateTransformTool(clearInvokeKey: true);
                e.Handled = true;
                return true;
            }
            return false;
        }

        // Any key that asks for no transform mode is left to other handlers.
        if (!wantsMove && !wantsScale && !wantsRotate && !wantsSkew && !wantsPerspective) return false;
        BoardFeedbackNoteViewModel? selectedFeedback = ViewModel.Board.SelectedFeedbackNote;
        // Feedback notes accept only scale and rotate; a move, skew or perspective key falls
        // through to the link and item checks.
        if (selectedFeedback != null && selectedFeedback.IsSelected && (wantsScale || wantsRotate))
        {
            _transformMode = wantsScale ? TransformMode.Scale : TransformMode.Rotate;
            _transformInvokeKey = e.Key;
            ActivateBoardTransformTool();
            RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, clearIfOutside: true);
            RefreshBoardInteractionStatus();
            InvalidateVisual();
            e.Handled = true;
            return true;
        }
        ImageItemViewModel? selected = ViewModel.Board.SelectedItem;
        BoardLinkViewModel? selectedLink = ViewModel.Board.SelectedLink;

        // Links arm the arrow transform instead of _transformMode and refuse skew and perspective,
        // leaving those keys unhandled.
        if (selectedLink != null && selectedLink.IsSelected)
        {
            if (wantsSkew || wantsPerspective) return false;
            _arrowTransform.ArmedMode = wantsMove
                ? ArrowTransformMode.Move
                : wantsScale ? ArrowTransformMode.Scale : ArrowTransformMode.Rotate;
            Mouse.OverrideCursor = wantsMove ? Cursors.SizeAll : null;
            RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, clearIfOutside: true);
            RefreshBoardInteractionStatus();
            InvalidateVisual();
            e.Handled = true;
            return true;
        }

        // Every capability requires a selected, unlocked item. Scaling and rotating also exclude
        // frames and groups, and warping needs an image that is neither missing nor unsupported.
        bool canMove = selected != null && selected.IsSelected && !IsTransformEffectivelyLocked(selected);
        bool canScale = selected != null && selected.IsSelected && !IsTransformEffectivelyLocked(selected)
                        && selected.Kind != ImageItemViewModel.BoardObjectKind.Frame
                        && selected.Kind != ImageItemViewModel.BoardObjectKind.Group;
        bool canWarp = selected != null && selected.IsSelected && selected.IsImage
                       && !selected.IsMissing
                       && !selected.IsUnsupported
                       && !IsTransformEffectivelyLocked(selected);

        // The key is refused when no requested mode fits the selection; for example pressing scale
        // with a frame selected gives canScale false, so the key goes unhandled.
        if (!(wantsMove && canMove) &&
            !((wantsScale || wantsRotate) && canScale) &&
            !((wantsSkew || wantsPerspective) && canWarp))
            return false;

        // When several flags are set, move wins, then scale, rotate, skew and perspective.
        _transformMode = wantsMove
            ? TransformMode.Move
            : wantsScale ? TransformMode.Scale : wantsRotate ? TransformMode.Rotate : wantsSkew ? TransformMode.Skew : TransformMode.Perspective;
        // The invoke key is remembered so later handling can tell which key armed the mode.
        _transformInvokeKey = e.Key;
        // Transform tools change the intended pointer affordance immediately,
        // not just after the next pointer move or canvas leave event.
        Mouse.OverrideCursor = wantsMove ? Cursors.SizeAll : null;
        ActivateBoardTransformTool();
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, clearIfOutside: true);
        RefreshBoardInteractionStatus();
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Starts a drag only when a note is selected, scale or rotate is armed and the press lands on
    /// that same note. It records the start pointer, scale, rotation and angle that
    /// ApplyFeedbackNoteTransform measures from.
    /// </summary>
    private bool TryBeginSelectedFeedbackNoteTransform(BoardViewModel board, Point world)
    {
        BoardFeedbackNoteViewModel? note = board.SelectedFeedbackNote;
        if (note == null || !note.IsSelected ||
            _transformMode is not (TransformMode.Scale or TransformMode.Rotate) ||
            !ReferenceEquals(HitTestFeedbackNote(world), note))
            return false;

        _transformDragging = true;
        _feedbackTransformNote = note;
        _feedbackTransformStartPointerWorld = world;
        _feedbackTransformStartScale = note.MarkerScale;
        _feedbackTransformStartRotation = note.MarkerRotationDegrees;
        // Angle in radians from the note's position to the pointer; rotation later adds the change
        // in this angle.
        _feedbackTransformStartAngleRad = Math.Atan2(world.Y - note.Y, world.X - note.X);
        // Opens an edit batch for the whole drag; TryFinalizeSelectedFeedbackNoteTransform closes
        // it.
        BeginTransformEditBatch();
        // Capturing the mouse keeps move and release events coming even when the pointer leaves
        // the canvas.
        CaptureMouse();
        Mouse.OverrideCursor = _transformMode == TransformMode.Scale
            ? Cursors.SizeNWSE
            : Cursors.Hand;
        RefreshBoardInteractionStatus();
        return true;
    }

    /// <summary>
    /// Handles the move only while a note drag is running and the left button is still pressed.
    /// </summary>
    private bool TryUpdateSelectedFeedbackNoteTransform(MouseEventArgs e)
    {
        if (!_transformDragging || _feedbackTransformNote == null ||
            e.LeftButton != MouseButtonState.Pressed)
            return false;
        Point world = ScreenToWorld(e.GetPosition(this));
        ApplyFeedbackNoteTransform(world);
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Scale grows exponentially with horizontal drag in screen pixels (world distance times zoom):
    /// 120 px to the right multiplies the start scale by e (about 2.72), and 120 px to the left
    /// divides it by e. Rotation adds the angle swept around the note; moving from straight right
    /// of the note to straight below it adds 90 degrees.
    /// </summary>
    private void ApplyFeedbackNoteTransform(Point world)
    {
        if (_feedbackTransformNote == null) return;
        if (_transformMode == TransformMode.Scale)
        {
            double distance = world.X - _feedbackTransformStartPointerWorld.X;
            // Zoom is clamped to a tiny positive value so a zero scale cannot cancel all movement.
            double zoom = Math.Max(0.0001, WorldScale);
            _feedbackTransformNote.MarkerScale = _feedbackTransformStartScale *
                Math.Exp((distance * zoom) / 120d);
        }
        else if (_transformMode == TransformMode.Rotate)
        {
            double angle = Math.Atan2(world.Y - _feedbackTransformNote.Y,
                world.X - _feedbackTransformNote.X);
            _feedbackTransformNote.MarkerRotationDegrees =
                _feedbackTransformStartRotation +
                ((angle - _feedbackTransformStartAngleRad) * 180d / Math.PI);
        }
    }

    /// <summary>
    /// Ends the note drag only on a left-button release. It releases capture, closes the edit batch
    /// and fully disarms the tool, so each gesture needs a new key press.
    /// </summary>
    private bool TryFinalizeSelectedFeedbackNoteTransform(MouseButtonEventArgs e)
    {
        if (!_transformDragging || _feedbackTransformNote == null ||
            e.ChangedButton != MouseButton.Left)
            return false;
        _transformDragging = false;
        _feedbackTransformNote = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        EndTransformEditBatch(restoreOriginalDirtyState: false);
        _transformMode = TransformMode.None;
        _transformInvokeKey = Key.None;
        Mouse.OverrideCursor = null;
        DeactivateBoardTransformTool();
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, clearIfOutside: true);
        RefreshBoardInteractionStatus();
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Reports the armed mode only while a feedback note is selected; otherwise "None".
    /// </summary>
    internal string FeedbackTransformModeForDiagnostics =>
        ViewModel?.Board.SelectedFeedbackNote?.IsSelected == true
            ? _transformMode.ToString()
            : TransformMode.None.ToString();

    /// <summary>
    /// Applies one scale or rotate step from startWorld to endWorld with no pointer capture or edit
    /// batch, then disarms the tool the same way a finished drag does.
    /// </summary>
    internal bool ApplyArmedFeedbackNoteTransformForDiagnostics(
        Point startWorld,
        Point endWorld)
    {
        BoardFeedbackNoteViewModel? note = ViewModel?.Board.SelectedFeedbackNote;
        if (note == null || !note.IsSelected ||
            _transformMode is not (TransformMode.Scale or TransformMode.Rotate))
            return false;
        _feedbackTransformNote = note;
        _feedbackTransformStartPointerWorld = startWorld;
        _feedbackTransformStartScale = note.MarkerScale;
        _feedbackTransformStartRotation = note.MarkerRotationDegrees;
        _feedbackTransformStartAngleRad = Math.Atan2(
            startWorld.Y - note.Y,
            startWorld.X - note.X);
        ApplyFeedbackNoteTransform(endWorld);
        _feedbackTransformNote = null;
        _transformMode = TransformMode.None;
        _transformInvokeKey = Key.None;
        DeactivateBoardTransformTool();
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Clears both the item mode and the armed link mode, so it disarms whichever kind of transform
    /// was pending.
    /// </summary>
    private void DeactivateTransformTool(bool clearInvokeKey)
    {
        _transformMode = TransformMode.None;
        _arrowTransform.ArmedMode = ArrowTransformMode.None;
        _hoverImageWarpHandle = ImageWarpHandle.None;
        if (clearInvokeKey) _transformInvokeKey = Key.None;
        Mouse.OverrideCursor = null;
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, clearIfOutside: true);
        DeactivateBoardTransformTool();
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    /// <summary>
    /// Maps a changed view-model property to whether its tool is now on; unrelated properties give
    /// null and leave transform state untouched.
    /// </summary>
    private void CancelTransformStateForActivatedBoardTool(string? propertyName, MainViewModel? vm)
    {
        if (vm == null)
            return;

        bool? activated = propertyName switch
        {
            nameof(MainViewModel.PendingBoardItemPlacement) => vm.HasPendingBoardItemPlacement,
            nameof(MainViewModel.IsRasterImageEditMode) => vm.IsRasterImageEditMode,
            nameof(MainViewModel.RasterPaintSubTool) => vm.IsRasterImageEditMode
                && vm.RasterPaintSubTool != RasterPaintSubToolKind.Selection,
            nameof(MainViewModel.BoardBrushToolEnabled) => vm.BoardBrushToolEnabled,
            nameof(MainViewModel.TextToolEnabled) => vm.TextToolEnabled,
            nameof(MainViewModel.PenToolEnabled) => vm.PenToolEnabled,
            nameof(MainViewModel.ArrowToolEnabled) => vm.ArrowToolEnabled,
            nameof(MainViewModel.EraserToolEnabled) => vm.EraserToolEnabled,
            nameof(MainViewModel.SnipToolEnabled) => vm.SnipToolEnabled,
            nameof(MainViewModel.EyedropperToolEnabled) => vm.EyedropperToolEnabled,
            _ => null
        };

        if (activated is bool activatedValue)
            CancelTransformStateForActivatedBoardTool(activatedValue);
    }

    /// <summary>
    /// A deactivated tool only clears the override cursor, and only when no pan, drag, box
    /// selection, eraser, snip or live crop gesture still needs it. An activated tool first cancels
    /// live crop and any link or item transform, reverting their changes.
    /// </summary>
    private void CancelTransformStateForActivatedBoardTool(bool activated)
    {
        if (!activated)
        {
            if (!_panning && !_draggingItem && !_boxSelecting && !_draggingGroupPolyPoint && !_draggingLink &&
                !_eraserDragging && !_snipDragging && !_liveCrop.Active)
                Mouse.OverrideCursor = null;
            return;
        }

        if (_liveCrop.Active)
            CancelLiveCropEdit(restoreOriginal: true);
        if (_arrowTransform.IsActive)
            CancelSelectedLinkTransform(revert: true);
        _arrowTransform.ArmedMode = ArrowTransformMode.None;
        // A running drag is reverted rather than committed, since the newly activated tool takes
        // over the pointer.
        if (_transformDragging)
        {
            CancelTransform(revert: true);
            _transformInvokeKey = Key.None;
            DeactivateBoardTransformTool();
        }
        else if (_transformMode != TransformMode.None)
        {
            DeactivateTransformTool(clearInvokeKey: true);
        }
        else
        {
            // Even with nothing armed, the invoke key and the Transform tool are cleared so no
            // stale transform state survives the tool switch.
            _transformInvokeKey = Key.None;
            DeactivateBoardTransformTool();
        }

        if (!_panning && !_draggingItem && !_boxSelecting && !_draggingGroupPolyPoint && !_draggingLink &&
            !_eraserDragging && !_snipDragging && !_liveCrop.Active)
            Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Arms move mode with the SizeAll cursor without checking the selection.
    /// </summary>
    internal void ArmTransformCursorForDiagnostics()
    {
        _transformMode = TransformMode.Move;
        Mouse.OverrideCursor = Cursors.SizeAll;
        ActivateBoardTransformTool();
    }

    /// <summary>
    /// True while any trace of transform state remains: a drag, an armed item or link mode, a
    /// running arrow drag, or the Transform tool being active.
    /// </summary>
    internal bool HasTransformCursorStateForDiagnostics =>
        _transformDragging ||
        _transformMode != TransformMode.None ||
        _arrowTransform.IsActive ||
        _arrowTransform.ArmedMode != ArrowTransformMode.None ||
        _toolManager.ActiveTool?.Id == BoardToolId.Transform;

    /// <summary>
    /// Activation is skipped when no tool context can be created.
    /// </summary>
    private void ActivateBoardTransformTool()
    {
        BoardToolContext? context = CreateBoardToolContext();
        if (context != null) _toolManager.Activate(BoardToolId.Transform, context);
    }

    /// <summary>
    /// Deactivates only when Transform is the current tool, so another tool that has taken over is
    /// left alone.
    /// </summary>
    private void DeactivateBoardTransformTool()
    {
        if (_toolManager.ActiveTool?.Id != BoardToolId.Transform)
            return;

        BoardToolContext? context = CreateBoardToolContext();
        if (context != null) _toolManager.DeactivateCurrent(context);
    }

    /// <summary>
    /// Clears the queued operation and pending flag first so a new invalidate can be scheduled. It
    /// then skips the repaint while panning, while a transform drag draws from a backdrop, or while
    /// a retained tool overlay gesture runs.
    /// </summary>
    private void ProcessPendingInvalidate()
    {
        _invalidateOperation = null;
        // Interlocked resets the pending flag atomically.
        Interlocked.Exchange(ref _invalidatePending, 0);
        if (_panning || (_transformDragging && _itemDragBackdropDrawing != null) || IsRetainedToolOverlayGestureActive)
            return;

        // Open inline and table editors are repositioned before the repaint so they follow the
        // board.
        if (IsInlineEditOpen)
            UpdateInlineEditorPlacement();
        if (IsTableEditOpen)
            UpdateTableEditorPlacement();
        InvalidateVisual();
        NotifyVideoForegroundInvalidated();
    }

    /// <summary>
    /// Clears the queued operation marker first so a later request can schedule another redraw.
    /// </summary>
    private void ProcessBoardSceneRedraw()
    {
        _boardSceneRedrawOperation = null;
        RedrawBoardSceneWithoutLayout();
    }
}
