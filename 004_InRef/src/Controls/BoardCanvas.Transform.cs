/*
 * Runs on-board cropping of one selected image and supplies the geometry helpers used by the
 * transform tool. BeginLiveCrop opens a session held in _liveCrop and shows the whole source under
 * a draft frame. The TryXxx mouse and key handlers then drive the session until CommitLiveCropEdit
 * or CancelLiveCropEdit hand off to FinishLiveCropEdit for teardown. A committed crop goes through
 * ApplyCropPreservingVisualScale, which keeps source pixels at the same world size and keeps the
 * kept region in place. The transform helpers derive handle points, hit tests and cursors from an
 * item's bounds, its rotation and WorldScale, and CancelTransform resets every piece of transform
 * state.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Tools.Transform;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Clears the crop of the single selected image. Returns false with nothing changed if there is
    /// no view model, the selection is not exactly one croppable image, or the image has no crop.
    /// An active live crop is first cancelled with its original restored, so the reset starts from
    /// the committed crop and not from a draft.
    /// </summary>
    public bool ResetCropForSelection()
    {
        MainViewModel? vm = ViewModel;
        if (vm is null) return false;
        if (_liveCrop.Active) CancelLiveCropEdit(restoreOriginal: true);
        BoardViewModel board = vm.Board;
        ImageItemViewModel? item = board.SelectedItem;
        if (board.SelectionCount != 1 || item is null || !CanCropImage(item) || !item.HasCrop)
        {
            return false;
        }

        // The size and position changes made by the apply are grouped inside one interactive
        // position batch, which is closed when the using block ends.
        using (board.BeginInteractivePositionBatch())
        {
            // (0,0,1,1) is the full source in normalized units, so applying it grows the item back
            // out to the whole image at the same pixel scale.
            ApplyCropPreservingVisualScale(item, new Rect(0, 0, 1, 1));
        }

        vm.StatusText = "Image crop reset.";
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Returns true when a session for item is active afterwards. Calling it again for the same
    /// item does nothing and returns true. An open session on a different item is committed first.
    /// </summary>
    private bool BeginLiveCrop(ImageItemViewModel item)
    {
        if (!CanCropImage(item) || ViewModel is not { } vm) return false;
        if (string.IsNullOrWhiteSpace(item.GetPreferredImageSource()))
        {
            vm.StatusText = "This image source is not available for cropping.";
            return false;
        }

        if (_liveCrop.Active)
        {
            if (ReferenceEquals(_liveCrop.Item, item)) return true;
            CommitLiveCropEdit();
        }

        // A transform drag in progress is reverted, and an armed transform tool is switched off,
        // so transform and crop input never run at the same time.
        if (_transformDragging) CancelTransform(revert: true);
        else if (_transformMode != TransformMode.None) DeactivateTransformTool(clearInvokeKey: true);

        _liveCrop.Begin(item, vm.Board);
        // The item is expanded to its full source after Begin, so the draft frame is drawn over
        // the whole image and can be dragged outward past the old crop.
        ApplyCropPreservingVisualScale(item, new Rect(0, 0, 1, 1));
        Mouse.OverrideCursor = Cursors.Cross;
        vm.StatusText = "Crop on board: drag the frame or move inside it. Enter applies; Esc cancels.";
        RefreshBoardInteractionStatus();
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Ends the session and keeps the draft. If the normalized draft nearly matches the original
    /// crop, the item is put back with RestoreOriginal instead of being re-applied, and the board's
    /// earlier clean state is restored. Returns false when no session is open.
    /// </summary>
    private bool CommitLiveCropEdit()
    {
        if (!_liveCrop.Active || _liveCrop.Item is null) return false;
        ImageItemViewModel item = _liveCrop.Item;
        Rect normalized = NormalizeCrop(_liveCrop.DraftNormalized);
        bool changed = !LiveCropInteraction.NearlySame(_liveCrop.OriginalNormalized, normalized);
        if (changed) ApplyCropPreservingVisualScale(item, normalized);
        else _liveCrop.RestoreOriginal();

        FinishLiveCropEdit(restoreOriginalDirtyState: !changed);
        if (ViewModel is { } vm)
            vm.StatusText = item.HasCrop
                ? "Image cropped on the board. Use Crop to refine it or Reset crop to restore the source."
                : "Image crop reset.";
        return true;
    }

    /// <summary>
    /// Ends the session without applying the draft. When restoreOriginal is true, the item goes
    /// back to its state before the session and the dirty flag may be restored. When it is false,
    /// the item keeps its current geometry and the flag is left alone.
    /// </summary>
    internal bool CancelLiveCropEdit(bool restoreOriginal)
    {
        if (!_liveCrop.Active || _liveCrop.Item is null) return false;
        if (restoreOriginal) _liveCrop.RestoreOriginal();
        FinishLiveCropEdit(restoreOriginalDirtyState: restoreOriginal);
        if (ViewModel is { } vm && restoreOriginal) vm.StatusText = "Crop cancelled.";
        return true;
    }

    /// <summary>
    /// Teardown shared by commit and cancel. The batch and the dirty flag are read before Clear
    /// wipes the session. The dirty flag is reset only when this is requested and the board was
    /// clean when the session began, so a board that was already dirty stays dirty.
    /// </summary>
    private void FinishLiveCropEdit(bool restoreOriginalDirtyState)
    {
        IDisposable? batch = _liveCrop.EditBatch;
        bool boardWasDirty = _liveCrop.BoardWasDirty;
        _liveCrop.Clear();
        if (IsMouseCaptured) ReleaseMouseCapture();
        batch?.Dispose();
        if (restoreOriginalDirtyState && ViewModel?.Board is { } board && !boardWasDirty)
            board.IsDirty = false;
        Mouse.OverrideCursor = null;
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    /// <summary>
    /// Returns true when the press is consumed by the crop session. A non-left button commits the
    /// crop and lets the press go on to normal handling. If the item has lost its selection or can
    /// no longer be cropped, the session is cancelled. A press off the frame commits, a
    /// double-click on the frame commits and is consumed, and any other press on it starts a
    /// captured drag.
    /// </summary>
    private bool TryBeginLiveCropMouseDown(MouseButtonEventArgs e)
    {
        if (!_liveCrop.Active || _liveCrop.Item is null) return false;
        if (e.ChangedButton != MouseButton.Left)
        {
            CommitLiveCropEdit();
            return false;
        }

        ImageItemViewModel item = _liveCrop.Item;
        if (!item.IsSelected || !ReferenceEquals(ViewModel?.Board.SelectedItem, item) || !CanCropImage(item))
        {
            CancelLiveCropEdit(restoreOriginal: true);
            return false;
        }

        Point world = ScreenToWorld(e.GetPosition(this));
        LiveCropHandle handle = LiveCropInteraction.Hit(item, _liveCrop.DraftNormalized, world, WorldScale);
        if (handle == LiveCropHandle.None)
        {
            CommitLiveCropEdit();
            return false;
        }

        if (e.ClickCount >= 2)
        {
            CommitLiveCropEdit();
            e.Handled = true;
            return true;
        }

        // The drag stores the grabbed handle and the press point in the item's normalized space.
        // Resize then works from these start values on every move, not from per-move deltas, so
        // rounding does not build up.
        _liveCrop.BeginDrag(handle, LiveCropInteraction.WorldToNormalized(item, world));
        CaptureMouse();
        Mouse.OverrideCursor = LiveCropInteraction.CursorFor(handle, item.Rotation);
        RefreshBoardInteractionStatus();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// While a session is open, every mouse move is consumed. Outside a drag, a move only updates
    /// the hover handle and the cursor.
    /// </summary>
    private bool TryUpdateLiveCropMouseMove(MouseEventArgs e)
    {
        if (!_liveCrop.Active || _liveCrop.Item is null) return false;
        ImageItemViewModel item = _liveCrop.Item;
        Point world = ScreenToWorld(e.GetPosition(this));
        if (_liveCrop.Dragging)
        {
            // The left button can be released without a MouseUp reaching this control, so the
            // button state is checked here and the drag is ended if it is no longer pressed.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                FinishLiveCropDrag();
                return true;
            }

            // Holding either Shift key passes square=true to Resize.
            bool square = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            _liveCrop.DraftNormalized = LiveCropInteraction.Resize(
                _liveCrop.DragStartNormalized,
                _liveCrop.DragStartPoint,
                LiveCropInteraction.WorldToNormalized(item, world),
                _liveCrop.DragHandle,
                square);
            InvalidateVisual();
            e.Handled = true;
            return true;
        }

        UpdateLiveCropHover(item, world);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Only a left-button release during a drag is handled here; it ends the drag but leaves the
    /// session open.
    /// </summary>
    private bool TryFinalizeLiveCropMouseUp(MouseButtonEventArgs e)
    {
        if (!_liveCrop.Active || !_liveCrop.Dragging || e.ChangedButton != MouseButton.Left) return false;
        FinishLiveCropDrag();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// After the drag ends, the last known mouse world point is hit-tested again, so the cursor
    /// matches the handle now under the pointer.
    /// </summary>
    private void FinishLiveCropDrag()
    {
        _liveCrop.EndDrag();
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (_liveCrop.Item is { } item && _hasMousePos) UpdateLiveCropHover(item, _lastMouseWorld);
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    /// <summary>
    /// While a session is open every key is consumed, including keys with no crop action, so board
    /// shortcuts cannot fire during a crop. R resets the draft to the full frame without ending the
    /// session.
    /// </summary>
    private bool TryHandleLiveCropKeyDown(KeyEventArgs e)
    {
        if (!_liveCrop.Active) return false;
        if (e.Key == Key.Escape) CancelLiveCropEdit(restoreOriginal: true);
        else if (e.Key == Key.Enter || e.Key == Key.Return) CommitLiveCropEdit();
        else if (e.Key == Key.R)
        {
            _liveCrop.DraftNormalized = new Rect(0, 0, 1, 1);
            InvalidateVisual();
        }
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// When no handle is hit the cursor becomes a cross. The canvas is repainted only when the
    /// hovered handle changes, because the overlay highlights that handle.
    /// </summary>
    private void UpdateLiveCropHover(ImageItemViewModel item, Point world)
    {
        LiveCropHandle before = _liveCrop.HoverHandle;
        _liveCrop.HoverHandle = LiveCropInteraction.Hit(item, _liveCrop.DraftNormalized, world, WorldScale);
        Mouse.OverrideCursor = _liveCrop.HoverHandle == LiveCropHandle.None
            ? Cursors.Cross
            : LiveCropInteraction.CursorFor(_liveCrop.HoverHandle, item.Rotation);
        if (before != _liveCrop.HoverHandle) InvalidateVisual();
    }

    /// <summary>
    /// For a reflected item, the overlay is drawn inside the item's reflection transform so the
    /// frame lines up with the flipped image. The Pop runs only when a transform was pushed.
    /// </summary>
    private void DrawLiveCropOverlay(DrawingContext dc, Rect fullBounds)
    {
        EnsureFrameResources();
        bool flippedDraw = _liveCrop.Item?.HasReflection == true;
        if (flippedDraw) dc.PushTransform(_liveCrop.Item!.CreateReflectionTransform());
        LiveCropInteraction.DrawOverlay(
            dc,
            fullBounds,
            _liveCrop.DraftNormalized,
            _liveCrop.HoverHandle,
            _liveCrop.Dragging ? _liveCrop.DragHandle : LiveCropHandle.None,
            WorldScale,
            _handleFill,
            _handleFillActive,
            _penHandle);
        if (flippedDraw) dc.Pop();
    }

    /// <summary>
    /// Returns false and leaves item unchanged when the old and new crops nearly match. Otherwise
    /// it resizes and moves item so each source pixel keeps its world size and the kept region
    /// stays where it was on the board.
    /// </summary>
    internal static bool ApplyCropPreservingVisualScale(ImageItemViewModel item, Rect requestedCrop)
    {
        ArgumentNullException.ThrowIfNull(item);
        Rect oldCrop = NormalizeCrop(item.CropRectNormalized);
        Rect newCrop = NormalizeCrop(requestedCrop);
        if (LiveCropInteraction.NearlySame(oldCrop, newCrop)) return false;

        Rect oldBounds = item.WorldBounds;
        double oldScale = Math.Max(0.0001, item.Scale);
        // This is the world size of the whole uncropped source at the current scale. For example,
        // bounds 200 wide with a crop 0.5 wide give a visibleWidth of 400.
        double visibleWidth = oldBounds.Width / Math.Max(MinimumImageItemScale, oldCrop.Width);
        double visibleHeight = oldBounds.Height / Math.Max(MinimumImageItemScale, oldCrop.Height);
        double oldCenterX = oldCrop.X + oldCrop.Width * 0.5;
        double oldCenterY = oldCrop.Y + oldCrop.Height * 0.5;
        double newCenterX = newCrop.X + newCrop.Width * 0.5;
        double newCenterY = newCrop.Y + newCrop.Height * 0.5;
        // This converts the move of the crop centre from normalized to world units, and a flip
        // negates that axis. For example, going from a full crop (centre 0.5) to x 0.5 with width
        // 0.5 (centre 0.75) at visibleWidth 400 moves the centre 100 units right, before rotation.
        Vector localOffset = new(
            (newCenterX - oldCenterX) * visibleWidth * (item.FlipHorizontal ? -1.0 : 1.0),
            (newCenterY - oldCenterY) * visibleHeight * (item.FlipVertical ? -1.0 : 1.0));
        // The offset is turned by the item's rotation so the shift follows the item's tilted axes.
        Vector worldOffset = RotateVector(localOffset, DegToRad(item.Rotation));
        Point oldCenter = new(oldBounds.X + oldBounds.Width * 0.5, oldBounds.Y + oldBounds.Height * 0.5);
        Point newCenter = oldCenter + worldOffset;
        // The new pixel size is the kept world size divided by the scale, rounded and at least 1.
        // For example, 400 × 0.5 / 2 gives 100 px, which becomes a world width of 200 at scale 2.
        int pixelWidth = Math.Max(1, (int)Math.Round(visibleWidth * newCrop.Width / oldScale));
        int pixelHeight = Math.Max(1, (int)Math.Round(visibleHeight * newCrop.Height / oldScale));
        item.SetVirtualPixelSize(pixelWidth, pixelHeight);
        double newWorldWidth = pixelWidth * oldScale;
        double newWorldHeight = pixelHeight * oldScale;
        // X and Y are the top-left corner, so half the new world size is subtracted to centre the
        // item on newCenter.
        item.X = newCenter.X - newWorldWidth * 0.5;
        item.Y = newCenter.Y - newWorldHeight * 0.5;
        item.SetCropNormalized(newCrop);
        return true;
    }

    internal static Rect NormalizeCrop(Rect crop) => LiveCropInteraction.Normalize(crop);
    /// <summary>
    /// When revert is true, the start values are restored for the first active target, checked in
    /// this order: the feedback note's marker, then the image warp, then the item. The cleanup
    /// after that always runs. Exceptions while restoring item properties are swallowed so that the
    /// reset still happens.
    /// </summary>
    private void CancelTransform(bool revert)
    {
        if (revert && _feedbackTransformNote is not null)
        {
            _feedbackTransformNote.MarkerScale = _feedbackTransformStartScale;
            _feedbackTransformNote.MarkerRotationDegrees = _feedbackTransformStartRotation;
        }
        else if (revert && _imageWarpInteraction.IsActive)
        {
            _imageWarpInteraction.Cancel();
        }
        else if (revert && _transformItem is not null)
        {
            try
            {
                _transformItem.X = _transformStartX;
                _transformItem.Y = _transformStartY;
                _transformItem.Scale = _transformStartScale;
                _transformItem.Rotation = _transformStartRotation;
                if (_transformItem.Kind == ImageItemViewModel.BoardObjectKind.Text)
                    _transformItem.TextAutoSize = _transformStartTextAutoSize;

                // Stroke paths are put back only when a snapshot was taken at the start.
                if (_transformItem.Kind == ImageItemViewModel.BoardObjectKind.Stroke && _transformStartStrokeLocalPaths is not null)
                    _transformItem.SetStrokeLocalPaths(_transformStartStrokeLocalPaths);

                _transformItem.RestoreVirtualPixelSizeState(_transformStartPixelW, _transformStartPixelH, _transformStartSizeOverride);
            }
            catch
            {

            }
        }

        FlushTransformSceneGeometry();
        ClearItemDragRenderCache();
        _transformDragging = false;
        _transformItem = null;
        _feedbackTransformNote = null;
        _transformHandle = TransformHandle.None;
        _hoverTransformHandle = TransformHandle.None;
        _imageWarpHandle = ImageWarpHandle.None;
        _hoverImageWarpHandle = ImageWarpHandle.None;
        _transformMode = TransformMode.None;
        _transformStartStrokeLocalPaths = null;
        _transformPointerGrabOffsetLocal = default;
        _imageWarpInteraction.Clear();
        // The dirty-flag restore is requested only on revert, so a cancelled edit on a board that
        // was clean leaves it clean again.
        EndTransformEditBatch(restoreOriginalDirtyState: revert);
        if (IsMouseCaptured) ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
        RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null, force: true);
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }


    /// <summary>
    /// Any open batch is closed first, without touching the dirty flag, so at most one transform
    /// batch exists at a time. The dirty flag is read before the batch opens.
    /// </summary>
    private void BeginTransformEditBatch()
    {
        EndTransformEditBatch(restoreOriginalDirtyState: false);
        BoardViewModel? board = ViewModel?.Board;
        if (board is null) return;
        _transformBoardWasDirty = board.IsDirty;
        _transformEditBatch = board.BeginInteractivePositionBatch();
    }

    private void EndTransformEditBatch(bool restoreOriginalDirtyState = false)
    {
        IDisposable? batch = _transformEditBatch;
        // The field is cleared before Dispose, so a nested call during Dispose finds no batch and
        // cannot dispose it twice.
        _transformEditBatch = null;
        batch?.Dispose();
        if (restoreOriginalDirtyState && ViewModel?.Board is { } board && !_transformBoardWasDirty)
            board.IsDirty = false;
    }

    private static double DegToRad(double deg) => deg * Math.PI / 180.0;
    /// <summary>
    /// This is a standard 2D rotation. In WPF's y-down space, positive angles turn clockwise on
    /// screen; for example, (1,0) rotated by 90° becomes (0,1), which points down.
    /// </summary>
    private static Vector RotateVector(Vector v, double radians)
    {
        double c = Math.Cos(radians);
        double s = Math.Sin(radians);
        return new Vector(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }

    /// <summary>
    /// UniformScale sits beyond the bottom-right corner, so it is anchored on TopLeft like
    /// BottomRight. Any other value maps to None.
    /// </summary>
    private static TransformHandle OppositeHandle(TransformHandle h) => h switch
    {
        TransformHandle.TopLeft => TransformHandle.BottomRight,
        TransformHandle.Top => TransformHandle.Bottom,
        TransformHandle.TopRight => TransformHandle.BottomLeft,
        TransformHandle.Right => TransformHandle.Left,
        TransformHandle.BottomRight => TransformHandle.TopLeft,
        TransformHandle.Bottom => TransformHandle.Top,
        TransformHandle.BottomLeft => TransformHandle.TopRight,
        TransformHandle.Left => TransformHandle.Right,
        TransformHandle.UniformScale => TransformHandle.TopLeft,
        _ => TransformHandle.None,
    };

    /// <summary>
    /// Gives the handle's point in an unrotated w×h local box. UniformScale uses the bottom-right
    /// corner, and any other handle falls back to the centre.
    /// </summary>
    private static Point HandleLocalPoint(TransformHandle handle, double w, double h) => handle switch
    {
        TransformHandle.TopLeft => new Point(0, 0),
        TransformHandle.Top => new Point(w * 0.5, 0),
        TransformHandle.TopRight => new Point(w, 0),
        TransformHandle.Right => new Point(w, h * 0.5),
        TransformHandle.BottomRight => new Point(w, h),
        TransformHandle.Bottom => new Point(w * 0.5, h),
        TransformHandle.BottomLeft => new Point(0, h),
        TransformHandle.Left => new Point(0, h * 0.5),
        TransformHandle.UniformScale => new Point(w, h),
        _ => new Point(w * 0.5, h * 0.5),
    };

    /// <summary>
    /// Adds the handle's axis angle to the item rotation and snaps the result to 45° steps. It then
    /// folds modulo 4, because opposite directions share one cursor. For example, Right at 100°
    /// gives 100/45 = 2.22, which rounds to 2 for SizeNS. Top at -135° gives -1, and since C# %
    /// keeps the sign of the dividend, the fix-up turns that into 3 for SizeNESW.
    /// </summary>
    private static Cursor CursorForScaleHandle(TransformHandle h, double rotationDegrees)
    {
        double baseAngle = h switch
        {
            TransformHandle.Right or TransformHandle.Left => 0.0,
            TransformHandle.TopLeft or TransformHandle.BottomRight or TransformHandle.UniformScale => 45.0,
            TransformHandle.Top or TransformHandle.Bottom => 90.0,
            TransformHandle.TopRight or TransformHandle.BottomLeft => 135.0,
            _ => double.NaN,
        };

        if (double.IsNaN(baseAngle)) return Cursors.Arrow;

        int octant = (int)Math.Round((baseAngle + rotationDegrees) / 45.0);
        octant %= 4;
        if (octant < 0) octant += 4;

        return octant switch
        {
            0 => Cursors.SizeWE,
            1 => Cursors.SizeNWSE,
            2 => Cursors.SizeNS,
            _ => Cursors.SizeNESW,
        };
    }

    /// <summary>
    /// Returns handle points in unrotated world coordinates, and callers rotate them. The four
    /// corners are always present. Edge handles are left out for a flow box without alt, or when
    /// the box is under 52×42 screen pixels. WorldScale is clamped from below, so dividing by it
    /// cannot blow up at extreme zoom-out.
    /// </summary>
    private IReadOnlyList<(TransformHandle Handle, Point Point)> GetScaleHandleLayout(
        ImageItemViewModel item, Rect bounds, bool alt, bool includeUniform)
    {
        double worldScale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        bool compactFlowBox = (item.Kind == ImageItemViewModel.BoardObjectKind.FlowBox && !alt) ||
                             bounds.Width * worldScale < 52 || bounds.Height * worldScale < 42;
        double midX = bounds.X + bounds.Width * 0.5;
        double midY = bounds.Y + bounds.Height * 0.5;

        var points = new List<(TransformHandle Handle, Point Point)>(9)
        {
            (TransformHandle.TopLeft, new Point(bounds.Left, bounds.Top)),
            (TransformHandle.TopRight, new Point(bounds.Right, bounds.Top)),
            (TransformHandle.BottomRight, new Point(bounds.Right, bounds.Bottom)),
            (TransformHandle.BottomLeft, new Point(bounds.Left, bounds.Bottom)),
        };

        if (!compactFlowBox)
        {

            points.Add((TransformHandle.Top, new Point(midX, bounds.Top)));
            points.Add((TransformHandle.Right, new Point(bounds.Right, midY)));
            points.Add((TransformHandle.Bottom, new Point(midX, bounds.Bottom)));
            points.Add((TransformHandle.Left, new Point(bounds.Left, midY)));
        }

        if (includeUniform)
        {

            // 22 screen pixels converted to world units, so the uniform handle keeps a fixed
            // on-screen gap from the corner at any zoom.
            double offset = 22 / worldScale;
            points.Add((TransformHandle.UniformScale, new Point(bounds.Right + offset, bounds.Bottom + offset)));
        }

        return points;
    }

    /// <summary>
    /// Corner handles are ResizeHandleSizePx squares. Edge handles are 15×8 screen-pixel bars laid
    /// along their edge. Every size is divided by the clamped scale so the handles keep a constant
    /// size on screen.
    /// </summary>
    private Rect GetScaleHandleVisualRect(TransformHandle handle, Point point)
    {
        double worldScale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        double edgeSlim = 8.0 / worldScale;
        double edgeLong = 15.0 / worldScale;
        double w = ResizeHandleSizePx / worldScale;
        double h = ResizeHandleSizePx / worldScale;
        if (handle is TransformHandle.Top or TransformHandle.Bottom)
        {
            w = edgeLong;
            h = edgeSlim;
        }
        else if (handle is TransformHandle.Right or TransformHandle.Left)
        {
            w = edgeSlim;
            h = edgeLong;
        }

        return new Rect(point.X - w * 0.5, point.Y - h * 0.5, w, h);
    }

    /// <summary>
    /// The point is centred above the unrotated top edge, RotateHandleOffsetPx screen pixels away;
    /// callers rotate it.
    /// </summary>
    private Point GetRotateHandlePoint(Rect bounds)
    {
        double top = bounds.Y - RotateHandleOffsetPx / Math.Max(SmoothZoomSnapLogScale, WorldScale);
        return new Point(bounds.X + bounds.Width * 0.5, top);
    }

    /// <summary>
    /// These are per-kind minimum world sizes, and any kind not listed gets 16×16.
    /// </summary>
    private (double Width, double Height) GetMinWorldSize(ImageItemViewModel item) => item.Kind switch
    {
        ImageItemViewModel.BoardObjectKind.Text => (80, 40),
        ImageItemViewModel.BoardObjectKind.Note => (140, 90),
        ImageItemViewModel.BoardObjectKind.FlowBox => (160, 70),
        ImageItemViewModel.BoardObjectKind.Video => (120, 68),
        ImageItemViewModel.BoardObjectKind.Model => (120, 80),
        ImageItemViewModel.BoardObjectKind.Audio => (240, 72),
        ImageItemViewModel.BoardObjectKind.Shape => (80, 60),
        ImageItemViewModel.BoardObjectKind.Table => (160, 60),
        ImageItemViewModel.BoardObjectKind.Empty => (40, 40),
        _ => (16, 16),
    };

    private static bool SupportsNonUniformVirtualResize(ImageItemViewModel item) => item.Kind
        is ImageItemViewModel.BoardObjectKind.Image or
        ImageItemViewModel.BoardObjectKind.Video or
        ImageItemViewModel.BoardObjectKind.Model or
        ImageItemViewModel.BoardObjectKind.Audio or
        ImageItemViewModel.BoardObjectKind.Text or
        ImageItemViewModel.BoardObjectKind.Note or
        ImageItemViewModel.BoardObjectKind.FlowBox or
        ImageItemViewModel.BoardObjectKind.Shape or
        ImageItemViewModel.BoardObjectKind.Table or
        ImageItemViewModel.BoardObjectKind.Empty or
        ImageItemViewModel.BoardObjectKind.Stroke;

    /// <summary>
    /// An item counts as locked if it is locked itself or the outliner reports it locked. With no
    /// view model, only item.Locked counts.
    /// </summary>
    private bool IsTransformEffectivelyLocked(ImageItemViewModel item)
        => item.Locked || ViewModel?.Board.IsOutlinerEffectivelyLocked(item) == true;
    private bool CanCropImage(ImageItemViewModel item) => item.Kind == ImageItemViewModel.BoardObjectKind.Image
        && !item.IsMissing
        && !item.IsUnsupported
        && !IsTransformEffectivelyLocked(item);

    /// <summary>
    /// Each hit box is a ResizeHandleHitSizePx square. The boxes stay axis-aligned in world space
    /// and only their centres are rotated about the bounds centre. When several boxes contain the
    /// point, as on a small item, the handle whose centre is nearest wins.
    /// </summary>
    private bool TryHitScaleHandle(ImageItemViewModel item, Rect bounds, Point world, bool alt, bool includeUniform,out TransformHandle handle)
    {
        handle = TransformHandle.None;
        if (IsTransformEffectivelyLocked(item)) return false;

        double worldScale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        double size = ResizeHandleHitSizePx / worldScale;
        double half = size * 0.5;
        var center = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);

        double bestDist = double.PositiveInfinity;
        TransformHandle bestHandle = TransformHandle.None;

        foreach (var (candidate, localPoint) in GetScaleHandleLayout(item, bounds, alt, includeUniform))
        {
            // Rotation is skipped for angles near zero so the point is used as it is.
            Point handlePoint = Math.Abs(item.Rotation) > 0.0001 ? RotateAround(localPoint, center, item.Rotation) : localPoint;
            var rect = new Rect(handlePoint.X - half, handlePoint.Y - half, size, size);
            if (!rect.Contains(world)) continue;

            Vector delta = handlePoint - world;
            double dist = delta.X * delta.X + delta.Y * delta.Y;
            if (dist < bestDist)
            {
                bestDist = dist;
                bestHandle = candidate;
            }
        }

        if (bestHandle == TransformHandle.None) return false;
        handle = bestHandle;
        return true;
    }

    /// <summary>
    /// A circular hit test around the rotated rotate-handle point. It compares squared distances,
    /// which avoids a square root.
    /// </summary>
    private bool TryHitRotateHandle(ImageItemViewModel item, Rect bounds, Point world)
    {
        if (IsTransformEffectivelyLocked(item)) return false;

        double worldScale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        double hit = RotateHandleHitRadiusPx / worldScale;
        var center = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
        Point localHandle = GetRotateHandlePoint(bounds);
        Point handlePoint = Math.Abs(item.Rotation) > 0.0001 ? RotateAround(localHandle, center, item.Rotation) : localHandle;

        Vector delta = handlePoint - world;
        return delta.X * delta.X + delta.Y * delta.Y <= hit * hit;
    }
}
