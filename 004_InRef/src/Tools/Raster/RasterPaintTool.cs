/*
 * Paints mouse or stylus input onto the active layer of the active raster document while the board
 * is in image edit mode, using the Brush, Eraser, Stamp, Smudge or Clone sub-tool. OnMouseDown
 * checks the pointer, layer and clone source, opens a stroke capture and paints the first dab.
 * OnMouseMove smooths and spaces further segments, and OnMouseUp paints the last segment and
 * commits through FinishStroke. The per-stroke fields are shared by these handlers and cleared
 * only by ResetStroke. TryMapWorldToPixel turns world points into document pixels, and a left
 * click outside the image leaves edit mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Controls;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Tools.Raster;

public sealed class RasterPaintTool : BoardToolBase
{
    /// <summary>
    /// These timing and end-reason values are static, so all instances share them and each stroke
    /// overwrites them. The preparation time covers the handler up to the first paint call.
    /// </summary>
    internal static double LastMouseDownPreparationMilliseconds { get; private set; }
    internal static double LastMouseDownPaintMilliseconds { get; private set; }
    internal static double LastMouseDownHandlerMilliseconds { get; private set; }
    /// <summary>
    /// Set to "active" when a stroke starts and to a short reason such as "mouse up", "cancelled"
    /// or "layer changed" when it ends.
    /// </summary>
    internal static string LastStrokeEndReasonForDiagnostics { get; private set; } = "none";
    /// <summary>
    /// Copied from the input event Timestamp. The end stamp is set only on mouse-up or on a move
    /// that sees the button released, not on cancel, mode change or layer change.
    /// </summary>
    internal static int LastStrokeStartTimestampForDiagnostics { get; private set; }
    internal static int LastStrokeEndTimestampForDiagnostics { get; private set; }

    /// <summary>
    /// True from a successful BeginStrokeCapture in OnMouseDown until ResetStroke. The stroke
    /// fields below mean something only while it is set.
    /// </summary>
    private bool _painting;
    /// <summary>
    /// _lastPixel is the smoothed position from the previous move and anchors the next smoothing
    /// step. _lastPaintedPixel is where the last painted segment ended and is used for spacing.
    /// Both flags are cleared when the pointer leaves the image, so the next point inside starts a
    /// new segment instead of joining across the gap.
    /// </summary>
    private bool _hasLastPixel;
    private bool _hasLastPaintedPixel;
    /// <summary>
    /// _cursorWorld is where the brush outline is drawn. _hasCursor is true only when that point
    /// maps to a document pixel.
    /// </summary>
    private bool _hasCursor;
    private Point _lastPixel;
    private Point _lastPaintedPixel;
    private Point _cursorWorld;
    /// <summary>
    /// The document, layer and capture the current stroke writes into. OnMouseMove ends the stroke
    /// once the document's active layer id no longer matches _strokeLayerId.
    /// </summary>
    private Guid _strokeLayerId;
    private RasterStrokeCapture? _strokeCapture;
    private RasterDocumentViewModel? _strokeDocument;
    /// <summary>
    /// Normalized once at stroke start for Brush and Stamp, and null for the other modes. Every
    /// Paint call in the stroke receives the same list.
    /// </summary>
    private List<uint>? _strokeGradientArgb;
    /// <summary>
    /// Sub-tool taken at mouse-down, so every segment of a stroke uses one mode. If the view
    /// model's sub-tool changes mid-stroke, OnMouseMove ends the stroke.
    /// </summary>
    private RasterPaintSubToolKind _strokeMode;
    /// <summary>
    /// Clone source in document pixels, with the document and layer it was picked on. It outlives
    /// strokes and is cleared only by Deactivate, and it is used only while both the document and
    /// the layer still match.
    /// </summary>
    private Point? _cloneSource;
    /// <summary>
    /// Source minus the stroke's first pixel, recomputed at each Clone mouse-down. Example: source
    /// (100,50) and first pixel (30,20) give (70,30), so a dab at (40,20) reads from (110,50).
    /// </summary>
    private Vector _cloneOffset;
    private RasterDocumentViewModel? _cloneDocument;
    private Guid _cloneLayerId;

    /// <summary>
    /// Frozen, so all instances and render passes can share them.
    /// </summary>
    private static readonly Brush AccentBrush = CreateBrush(Color.FromRgb(80, 183, 255));
    private static readonly Brush EraserBrush = CreateBrush(Color.FromArgb(40, 255, 103, 103));

    public RasterPaintTool() : base(BoardToolId.RasterPaint, "Image Brush")
    {
    }

    public override void Activate(BoardToolContext context)
    {
        base.Activate(context);
        // Shows the outline at the last known pointer position straight away, without waiting for
        // a mouse move.
        RefreshCursorFromCachedPointer(context);
    }

    /// <summary>
    /// Recomputes _hasCursor from the canvas's cached pointer. It stays false in Selection mode,
    /// when no pointer is cached, or when the point falls outside the active image. It invalidates
    /// in every case, so a stale outline is cleared.
    /// </summary>
    internal void RefreshCursorFromCachedPointer(BoardToolContext context)
    {
        _hasCursor = false;
        if (context.ViewModel.RasterPaintSubTool != RasterPaintSubToolKind.Selection &&
            context.Canvas.TryGetCachedToolPointerWorld(out _cursorWorld))
        {
            ImageItemViewModel? item = context.ViewModel.ActiveRasterImageItem;
            if (item is not null)
            {
                RasterDocumentViewModel? document = context.ViewModel.ActiveRasterDocument;
                if (document is not null)
                {
                    _hasCursor = TryMapWorldToPixel(item, document, _cursorWorld, out _);
                }
            }
        }

        context.RequestInvalidate();
    }

    internal bool HasCursorForDiagnostics => _hasCursor;

    public override void Deactivate(BoardToolContext context)
    {
        // A stroke still open at deactivation is cancelled, not committed. The clone source is
        // dropped so it does not carry over to a later activation.
        CancelStroke(context);
        _cloneSource = null;
        _cloneDocument = null;
        _hasCursor = false;
        base.Deactivate(context);
    }

    /// <summary>
    /// Returns false only outside edit mode or in Selection mode, which lets other handlers see the
    /// event. Otherwise the event is consumed even when no stroke starts.
    /// </summary>
    public override bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e)
    {
        var handlerTimer = Stopwatch.StartNew();
        if (!context.ViewModel.IsRasterImageEditMode)
        {
            return false;
        }

        // A left click that does not map onto the image leaves edit mode instead of painting.
        if (e.ChangedButton == MouseButton.Left &&
            TryExitRasterImageEditForOutsidePointer(context, context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas))))
        {
            e.Handled = true;
            return true;
        }

        if (context.ViewModel.RasterPaintSubTool == RasterPaintSubToolKind.Selection)
        {
            _hasCursor = false;
            return false;
        }

        UpdateCursor(context, e.GetPosition(context.Canvas));
        e.Handled = true;
        // Buttons other than left only move the brush outline.
        if (e.ChangedButton != MouseButton.Left)
        {
            return true;
        }

        RasterDocumentViewModel? document = context.ViewModel.ActiveRasterDocument;
        ImageItemViewModel? item = context.ViewModel.ActiveRasterImageItem;
        if (document is null || item is null)
        {
            return true;
        }

        Point world = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
        // Also yields the document pixel used as the stroke's first point. If mapping fails, edit
        // mode has already been left.
        if (!TryResolvePaintPixelOrExit(context, item, document, world, out Point pixel))
        {
            return true;
        }

        RasterLayerViewModel? layer = document.ActiveLayer;
        // Locked or hidden layers refuse paint. The message tells a locked layer apart from a
        // missing or hidden one.
        if (layer is null || layer.IsLocked || !layer.IsVisible)
        {
            context.ViewModel.StatusText = layer?.IsLocked == true
                ? "Unlock the current layer before painting."
                : "Select a visible layer before painting.";
            return true;
        }

        _strokeMode = context.ViewModel.RasterPaintSubTool;
        if (_strokeMode == RasterPaintSubToolKind.Clone)
        {
            // Alt-click in Clone mode only records the source pixel, document and layer. No stroke
            // starts.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                _cloneSource = pixel;
                _cloneDocument = document;
                _cloneLayerId = layer.Id;
                context.ViewModel.StatusText = "Clone source set · paint to copy this layer; Alt-click to choose another source.";
                context.RequestInvalidate();
                return true;
            }

            // Cloning needs a source picked on this same document instance and this same layer.
            if (_cloneSource is null || !ReferenceEquals(_cloneDocument, document) || _cloneLayerId != layer.Id)
            {
                context.ViewModel.StatusText = "Alt-click the active layer to set a Clone source first.";
                return true;
            }

            _cloneOffset = _cloneSource.Value - pixel;
        }

        _painting = true;
        // Each stroke starts from a new dynamics state made by CreateStroke on the shared runtime
        // state. Paint later reads it back from there.
        var tipState = RasterBrushTipRuntimeState.For(context.ViewModel);
        tipState.Dynamics = tipState.Dynamics.CreateStroke();
        LastStrokeEndReasonForDiagnostics = "active";
        LastStrokeStartTimestampForDiagnostics = e.Timestamp;
        _strokeLayerId = layer.Id;
        _strokeDocument = document;
        // Without a capture the stroke fields are rolled back and nothing is painted, because
        // _painting must not stay true with no capture.
        _strokeCapture = document.BeginStrokeCapture(layer.Id);
        if (_strokeCapture is null)
        {
            _painting = false;
            _strokeLayerId = Guid.Empty;
            _strokeDocument = null;
            return true;
        }

        _strokeGradientArgb = _strokeMode is RasterPaintSubToolKind.Brush or RasterPaintSubToolKind.Stamp
            ? ColorGradientPaint.Normalize(context.ViewModel.RasterBrushGradientArgb)
            : null;
        _lastPixel = pixel;
        _hasLastPixel = true;
        // The in-progress flag is set and the mouse is captured, so moves and the release reach
        // this tool even outside the canvas. ResetStroke undoes both.
        context.ViewModel.SetRasterStrokeInProgress(true);
        context.Canvas.CaptureMouse();
        LastMouseDownPreparationMilliseconds = handlerTimer.Elapsed.TotalMilliseconds;
        var paintTimer = Stopwatch.StartNew();
        // The first dab is a zero-length segment with includeStart true, so a click without
        // movement still leaves a mark. For Stamp, this is the only dab.
        PaintCurrentSegment(context.ViewModel, document, pixel, pixel, GetPressure(e, context.Canvas), true);
        paintTimer.Stop();
        LastMouseDownPaintMilliseconds = paintTimer.Elapsed.TotalMilliseconds;
        _lastPaintedPixel = pixel;
        _hasLastPaintedPixel = true;
        context.RequestInvalidate();
        LastMouseDownHandlerMilliseconds = handlerTimer.Elapsed.TotalMilliseconds;
        return true;
    }

    /// <summary>
    /// Returns true only when an active image and document exist and the point does not map onto
    /// the image. In that case any stroke is cancelled and edit mode is left. With no active image
    /// it does nothing and returns false.
    /// </summary>
    internal bool TryExitRasterImageEditForOutsidePointer(BoardToolContext context, Point world)
    {
        ImageItemViewModel? item = context.ViewModel.ActiveRasterImageItem;
        RasterDocumentViewModel? document = context.ViewModel.ActiveRasterDocument;
        if (item is null || document is null || TryMapWorldToPixel(item, document, world, out _))
        {
            return false;
        }

        CancelStroke(context);
        _hasCursor = false;
        context.ViewModel.ExitRasterImageEditMode();
        context.RequestInvalidate();
        return true;
    }

    /// <summary>
    /// Exits the same way as TryExitRasterImageEditForOutsidePointer when mapping fails. In that
    /// case pixel is the default (0,0) and callers must not use it.
    /// </summary>
    internal bool TryResolvePaintPixelOrExit(BoardToolContext context, ImageItemViewModel item, RasterDocumentViewModel document, Point world, out Point pixel)
    {
        if (TryMapWorldToPixel(item, document, world, out pixel))
        {
            return true;
        }

        CancelStroke(context);
        _hasCursor = false;
        context.ViewModel.ExitRasterImageEditMode();
        context.RequestInvalidate();
        return false;
    }

    public override bool OnMouseMove(BoardToolContext context, MouseEventArgs e)
    {
        if (!context.ViewModel.IsRasterImageEditMode)
        {
            return false;
        }

        if (context.ViewModel.RasterPaintSubTool == RasterPaintSubToolKind.Selection)
        {
            _hasCursor = false;
            return false;
        }

        Point screen = e.GetPosition(context.Canvas);
        UpdateCursor(context, screen);
        // A sub-tool change mid-stroke commits what has been painted so far. The !_painting branch
        // below then only refreshes the outline.
        if (_painting && context.ViewModel.RasterPaintSubTool != _strokeMode)
        {
            LastStrokeEndReasonForDiagnostics = $"mode changed to {context.ViewModel.RasterPaintSubTool}";
            FinishStroke(context);
        }

        if (!_painting)
        {
            context.RequestInvalidate();
            e.Handled = true;
            return true;
        }

        // If the left button is no longer down, the stroke is committed here. A release that never
        // comes through OnMouseUp still ends the stroke.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            LastStrokeEndReasonForDiagnostics = "move observed release";
            LastStrokeEndTimestampForDiagnostics = e.Timestamp;
            FinishStroke(context);
            e.Handled = true;
            return true;
        }

        // Stamp paints only its first dab, so a move only redraws the outline.
        if (_strokeMode == RasterPaintSubToolKind.Stamp)
        {
            context.RequestInvalidate();
            e.Handled = true;
            return true;
        }

        var document = _strokeDocument;
        var item = context.ViewModel.ActiveRasterImageItem;
        // The stroke is committed and ended if its document or the active image is gone, or if
        // another layer became active.
        if (document is null || item is null || document.ActiveLayer?.Id != _strokeLayerId)
        {
            LastStrokeEndReasonForDiagnostics = "layer changed";
            FinishStroke(context);
            e.Handled = true;
            return true;
        }

        Point world = context.Canvas.ScreenToWorld(screen);
        // Leaving the image pauses the stroke without ending it. Clearing both flags makes the
        // next point inside start with includeStart true.
        if (!TryMapWorldToPixel(item, document, world, out Point pixel))
        {
            _hasLastPixel = false;
            _hasLastPaintedPixel = false;
            e.Handled = true;
            return true;
        }

        if (!_hasLastPixel)
        {
            _lastPixel = pixel;
        }

        // Each move follows the pointer exponentially with alpha = 1 − 0.78 × smoothing, but never
        // below 0.12. Smoothing 0 gives 1, the raw position. Smoothing 0.5 gives 0.61, so going
        // from (0,0) toward (10,0) lands at (6.1,0).
        double smoothing = Math.Clamp(context.ViewModel.RasterBrushSmoothing, 0, 1);
        double alpha = Math.Clamp(1 - smoothing * 0.78, 0.12, 1);
        Point smoothed = new(_lastPixel.X + (pixel.X - _lastPixel.X) * alpha, _lastPixel.Y + (pixel.Y - _lastPixel.Y) * alpha);
        double spacing = GetPaintSpacing(context.ViewModel);
        // A segment is painted only after the smoothed point is one spacing from the last painted
        // end. Shorter moves still advance _lastPixel, so they add up until the gap is reached.
        if (!_hasLastPaintedPixel || (smoothed - _lastPaintedPixel).Length >= spacing)
        {
            Point previous = _hasLastPaintedPixel ? _lastPaintedPixel : smoothed;
            // After a pause outside the image, the segment starts and ends at the same point with
            // includeStart true, so it paints a single dab.
            PaintCurrentSegment(context.ViewModel, document, previous, smoothed, GetPressure(e, context.Canvas), !_hasLastPaintedPixel);
            _lastPaintedPixel = smoothed;
            _hasLastPaintedPixel = true;
        }

        _lastPixel = smoothed;
        _hasLastPixel = true;
        context.RequestInvalidate();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Returns false outside edit mode or in Selection mode. Otherwise the event is consumed for
    /// every button.
    /// </summary>
    public override bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e)
    {
        if (!context.ViewModel.IsRasterImageEditMode)
        {
            return false;
        }

        if (context.ViewModel.RasterPaintSubTool == RasterPaintSubToolKind.Selection)
        {
            return false;
        }

        e.Handled = true;
        if (e.ChangedButton != MouseButton.Left)
        {
            return true;
        }

        if (_painting)
        {
            LastStrokeEndReasonForDiagnostics = "mouse up";
            LastStrokeEndTimestampForDiagnostics = e.Timestamp;
            var document = _strokeDocument;
            var item = context.ViewModel.ActiveRasterImageItem;
            // The release point is painted only if it maps onto the image. A release outside
            // commits the stroke without a final segment.
            if (document is not null && item is not null && TryMapWorldToPixel(item, document, context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas)), out var pixel))
            {
                Point previous = _hasLastPaintedPixel ? _lastPaintedPixel : pixel;
                PaintCurrentSegment(context.ViewModel, document, previous, pixel, GetPressure(e, context.Canvas), !_hasLastPaintedPixel);
            }

            FinishStroke(context);
        }

        return true;
    }

    /// <summary>
    /// In Selection mode only Escape, B and E are handled, and other keys pass through. In paint
    /// modes every key reaching the end is marked handled, even when it does nothing.
    /// </summary>
    public override bool OnKeyDown(BoardToolContext context, KeyEventArgs e)
    {
        if (!context.ViewModel.IsRasterImageEditMode)
        {
            return false;
        }

        // Ensures IME-processed and Alt-modified keys are compared by their real key.
        Key key = NormalizeKey(e);
        ModifierKeys modifiers = Keyboard.Modifiers;
        bool control = (modifiers & ModifierKeys.Control) != 0;
        bool shift = (modifiers & ModifierKeys.Shift) != 0;
        if (context.ViewModel.RasterPaintSubTool == RasterPaintSubToolKind.Selection)
        {
            if (key == Key.Escape)
            {
                context.ViewModel.ExitRasterImageEditMode();
                return Handled(e);
            }

            if (modifiers == ModifierKeys.None && key == Key.B)
            {
                context.ViewModel.RasterPaintSubTool = RasterPaintSubToolKind.Brush;
                return Handled(e);
            }

            if (modifiers == ModifierKeys.None && key == Key.E)
            {
                context.ViewModel.RasterPaintSubTool = RasterPaintSubToolKind.Eraser;
                return Handled(e);
            }

            return false;
        }

        // Ctrl+S commits any open stroke, then returns false without setting Handled, so other
        // handlers still see the key.
        if (control && key == Key.S)
        {
            CommitPendingStroke(context);
            return false;
        }

        // Escape first cancels an open stroke. With no stroke open, it leaves edit mode.
        if (key == Key.Escape)
        {
            if (_painting)
            {
                CancelStroke(context);
            }
            else
            {
                context.ViewModel.ExitRasterImageEditMode();
            }

            return Handled(e);
        }

        // The open stroke is committed first, so it becomes its own raster history step before
        // undo or redo. If raster history has nothing to undo or redo, edit mode is left and the
        // board-level Undo or Redo runs instead.
        if (control && key == Key.Z)
        {
            if (_painting)
            {
                FinishStroke(context);
            }

            bool rasterHandled = shift
                ? context.ViewModel.RedoRasterEdit()
                : context.ViewModel.UndoRasterEdit();
            if (!rasterHandled)
            {
                context.ViewModel.ExitRasterImageEditMode();
                if (shift)
                {
                    context.ViewModel.Redo();
                }
                else
                {
                    context.ViewModel.Undo();
                }
            }
            return Handled(e);
        }

        if (control && key == Key.Y)
        {
            if (_painting)
            {
                FinishStroke(context);
            }

            if (!context.ViewModel.RedoRasterEdit())
            {
                context.ViewModel.ExitRasterImageEditMode();
                context.ViewModel.Redo();
            }
            return Handled(e);
        }

        if (modifiers == ModifierKeys.None && key == Key.B)
        {
            context.ViewModel.RasterPaintSubTool = RasterPaintSubToolKind.Brush;
            return Handled(e);
        }

        if (modifiers == ModifierKeys.None && key == Key.E)
        {
            context.ViewModel.RasterPaintSubTool = RasterPaintSubToolKind.Eraser;
            return Handled(e);
        }

        // Shift may be held, but any other modifier disables these size keys.
        if ((modifiers & ~ModifierKeys.Shift) == ModifierKeys.None &&
            (key == Key.OemCloseBrackets || key == Key.Add || key == Key.OemPlus))
        {
            context.ViewModel.AdjustRasterBrushSize(larger: true);
            context.RequestInvalidate();
            return Handled(e);
        }

        if ((modifiers & ~ModifierKeys.Shift) == ModifierKeys.None &&
            (key == Key.OemOpenBrackets || key == Key.Subtract || key == Key.OemMinus))
        {
            context.ViewModel.AdjustRasterBrushSize(larger: false);
            context.RequestInvalidate();
            return Handled(e);
        }

        // Delete and Backspace clear the whole active layer, not a selection.
        if (key == Key.Delete || key == Key.Back)
        {
            context.ViewModel.ClearActiveRasterLayer();
            context.RequestInvalidate();
            return Handled(e);
        }

        return Handled(e);
    }

    public override void OnRender(BoardToolContext context, DrawingContext drawingContext)
    {
        ImageItemViewModel? item = context.ViewModel.ActiveRasterImageItem;
        RasterDocumentViewModel? document = context.ViewModel.ActiveRasterDocument;
        if (item is null || document is null)
        {
            return;
        }

        // Pen widths are divided by the world-to-screen scale, so they stay about constant on
        // screen at any zoom. The 0.001 floor keeps the division finite.
        double scale = Math.Max(0.001, context.Canvas.RasterToolWorldToScreenScale);
        Rect rect = item.WorldBounds;
        Point center = new(rect.X + rect.Width * 0.5, rect.Y + rect.Height * 0.5);
        var border = new Pen(AccentBrush, 1.5 / scale) { DashStyle = DashStyles.Dash };
        border.Freeze();
        // The border is rotated about the item's center, so it matches the rotated image.
        drawingContext.PushTransform(new RotateTransform(item.Rotation, center.X, center.Y));
        drawingContext.DrawRectangle(null, border, rect);
        drawingContext.Pop();

        if (context.ViewModel.RasterPaintSubTool == RasterPaintSubToolKind.Selection)
        {
            return;
        }

        if (!_hasCursor)
        {
            return;
        }

        // Radius in world units is brush pixels × world size ÷ visible document pixels. Example: a
        // 20 px brush on an item 400 wide, with a 1000 px document cropped to width 0.5, shows 500
        // px, so radiusX = 10 × 400 ÷ 500 = 8.
        Rect crop = item.CropRectNormalized;
        double cropWidth = Math.Max(0.0001, crop.Width);
        double cropHeight = Math.Max(0.0001, crop.Height);
        double radiusX = context.ViewModel.RasterBrushSizePx * 0.5 * rect.Width / Math.Max(1, document.PixelWidth * cropWidth);
        double radiusY = context.ViewModel.RasterBrushSizePx * 0.5 * rect.Height / Math.Max(1, document.PixelHeight * cropHeight);
        var pen = new Pen(context.ViewModel.RasterPaintSubTool == RasterPaintSubToolKind.Eraser ? EraserBrush : AccentBrush, 1.25 / scale);
        pen.Freeze();
        // Rotating about the cursor lines the ellipse's axes up with the image. This matters when
        // the X and Y radii differ.
        drawingContext.PushTransform(new RotateTransform(item.Rotation, _cursorWorld.X, _cursorWorld.Y));
        // The radius is floored at 0.25 screen pixels, so a tiny brush still draws a visible
        // outline.
        drawingContext.DrawEllipse(null, pen, _cursorWorld, Math.Max(0.25 / scale, radiusX), Math.Max(0.25 / scale, radiusY));
        drawingContext.Pop();

        // The crosshair appears only while the clone source still belongs to the active document
        // and layer.
        if (context.ViewModel.RasterPaintSubTool == RasterPaintSubToolKind.Clone &&
            _cloneSource is { } source &&
            ReferenceEquals(document, _cloneDocument) &&
            document.ActiveLayer?.Id == _cloneLayerId)
        {
            // While painting, the crosshair follows the live source, which is the cursor pixel
            // plus _cloneOffset, not the fixed Alt-click point.
            if (_painting && TryMapWorldToPixel(item, document, _cursorWorld, out Point activeSource))
            {
                source = activeSource + _cloneOffset;
            }

            // Reverses the crop step of TryMapWorldToPixel. A source outside the visible crop
            // draws no crosshair. An inside point is passed through the forward warp and then into
            // world space.
            Point normalized = new((source.X / document.PixelWidth - crop.X) / cropWidth,
                (source.Y / document.PixelHeight - crop.Y) / cropHeight);
            if (normalized.X is >= 0 and <= 1 && normalized.Y is >= 0 and <= 1)
            {
                normalized = ImageWarpRenderer.MapNormalizedPoint(normalized, item.ImageWarp.SkewXDegrees,
                    item.ImageWarp.SkewYDegrees, item.ImageWarp.PerspectiveXPercent, item.ImageWarp.PerspectiveYPercent);
                var localSource = new Point(rect.X + normalized.X * rect.Width, rect.Y + normalized.Y * rect.Height);
                localSource = item.ContentToWorldPoint(localSource);
                // Half-length of 6 screen pixels at any zoom.
                double crosshair = 6.0 / scale;
                drawingContext.DrawLine(pen, new Point(localSource.X - crosshair, localSource.Y), new Point(localSource.X + crosshair, localSource.Y));
                drawingContext.DrawLine(pen, new Point(localSource.X, localSource.Y - crosshair), new Point(localSource.X, localSource.Y + crosshair));
            }
        }
    }

    /// <summary>
    /// Clears _hasCursor when there is no active image or document, so OnRender draws no outline.
    /// </summary>
    private void UpdateCursor(BoardToolContext context, Point screen)
    {
        ImageItemViewModel? item = context.ViewModel.ActiveRasterImageItem;
        RasterDocumentViewModel? document = context.ViewModel.ActiveRasterDocument;
        if (item is null || document is null)
        {
            _hasCursor = false;
            return;
        }

        _cursorWorld = context.Canvas.ScreenToWorld(screen);
        _hasCursor = TryMapWorldToPixel(item, document, _cursorWorld, out _);
    }

    /// <summary>
    /// Replays a list of points as one stroke without mouse input. It uses the owner's current
    /// sub-tool, pressure 1, and a segment from each previous point, where the first segment is a
    /// single dab. cloneSource sets the offset relative to points[0], and without it the offset is
    /// zero. _painting is never set, and the capture is committed through the owner.
    /// </summary>
    internal bool PaintModeStrokeForDiagnostics(
        MainViewModel owner,
        RasterDocumentViewModel document,
        IReadOnlyList<Point> points,
        Point? cloneSource = null)
    {
        RasterLayerViewModel? layer = document.ActiveLayer;
        if (points.Count == 0 || layer is null)
        {
            return false;
        }

        _strokeMode = owner.RasterPaintSubTool;
        _strokeCapture = document.BeginStrokeCapture(layer.Id);
        if (_strokeCapture is null)
        {
            return false;
        }

        _cloneOffset = (cloneSource ?? points[0]) - points[0];

        bool changed = false;
        for (int i = 0; i < points.Count; i++)
        {
            changed |= PaintCurrentSegment(
                owner,
                document,
                points[Math.Max(0, i - 1)],
                points[i],
                1,
                i == 0);
        }

        owner.CommitRasterStroke(document, _strokeCapture);
        _strokeCapture = null;
        return changed;
    }

    /// <summary>
    /// Returns whether any pixel changed. Stamp paints only the includeStart dab. Smudge and Clone
    /// place their own dabs through TransferBrushDab, and all other modes go to Paint.
    /// </summary>
    private bool PaintCurrentSegment(MainViewModel viewModel, RasterDocumentViewModel document, Point from, Point to, double pressure, bool includeStart)
    {
        if (_strokeMode == RasterPaintSubToolKind.Stamp && !includeStart)
        {
            return false;
        }

        if (_strokeMode is RasterPaintSubToolKind.Smudge or RasterPaintSubToolKind.Clone)
        {
            if (_strokeCapture is null)
            {
                return false;
            }

            // Smudge and Clone dabs are capped at 512 px.
            double diameter = Math.Min(512, viewModel.RasterBrushSizePx);
            double distance = (to - from).Length;
            // A zero-length segment does nothing for Smudge. Clone paints one dab there, but only
            // when it is the stroke start.
            if (distance < 0.001 && (!includeStart || _strokeMode == RasterPaintSubToolKind.Smudge))
            {
                return false;
            }

            // One dab every 20% of the diameter, with at least 1 px per step. Example: diameter 50
            // over distance 30 gives steps of 10, so 3 dabs. The budget allows 1048576 ÷ 2500 =
            // 419, clamped to 64, so 3 dabs remain. At diameter 512 the budget allows only 4 dabs.
            int steps = Math.Max(1, (int)Math.Ceiling(distance / Math.Max(1, diameter * 0.2)));
            // Cap the dab count so one segment composites at most about a million
            // buffer pixels, and never more than 64 dabs.
            int bufferPixelBudget = 1_048_576;
            steps = Math.Min(steps, Math.Clamp((int)(bufferPixelBudget / Math.Max(1, diameter * diameter)), 1, 64));
            Point previous = from;
            bool changed = false;
            for (int s = 1; s <= steps; s++)
            {
                // Dabs sit at s/steps for s from 1, so the segment's start is not dabbed again.
                // The one exception is a zero-length segment, whose single dab lands on from.
                Point point = from + (to - from) * (s / (double)steps);
                // Smudge reads from the previous dab, which drags colour along the path. Clone
                // reads at the fixed stroke offset.
                Point source = _strokeMode == RasterPaintSubToolKind.Clone ? point + _cloneOffset : previous;
                changed |= document.TransferBrushDab(
                    point,
                    source,
                    diameter,
                    viewModel.RasterBrushOpacity * viewModel.RasterBrushFlow * pressure,
                    viewModel.RasterBrushHardness,
                    isClone: _strokeMode == RasterPaintSubToolKind.Clone,
                    _strokeCapture);
                previous = point;
            }

            return changed;
        }

        return Paint(viewModel, document, from, to, pressure, _strokeGradientArgb, null, includeStart, _strokeCapture);
    }

    private static double GetPaintSpacing(MainViewModel viewModel)
    {
        // Non-finite inputs fall back to 1 px and 0.28. Example: a 40 px brush with spacing 0.28
        // needs 11.2 px of movement between segments, and the result is never below 0.35.
        double diameter = Math.Clamp(double.IsFinite(viewModel.RasterBrushSizePx)
            ? viewModel.RasterBrushSizePx : 1.0, 0.5, 2048.0);
        RasterBrushTipRuntimeState runtime = RasterBrushTipRuntimeState.For(viewModel);
        double spacingMultiplier = Math.Clamp(double.IsFinite(runtime.Spacing)
            ? runtime.Spacing
            : 0.28, 0.04, 2.0);
        return Math.Max(0.35, diameter * spacingMultiplier);
    }

    /// <summary>
    /// Pressure scales opacity (floor 0.01) and size (floor 0.1) only where the current stroke
    /// dynamics enable it. The same alpha both scales the colour's own alpha and is passed
    /// separately. The mode erases when the sub-tool is Eraser, unless eraseOverride says
    /// otherwise.
    /// </summary>
    private static bool Paint(
        MainViewModel viewModel,
        RasterDocumentViewModel document,
        Point from,
        Point to,
        double pressure,
        IReadOnlyList<uint>? gradientArgb = null,
        bool? eraseOverride = null,
        bool includeStart = true,
        RasterStrokeCapture? strokeCapture = null)
    {
        // Multiplies only the alpha byte and keeps RGB. Example: alpha 200 with scale 0.5 gives
        // 100.
        static uint ScaleAlpha(uint argb, double scale)
        {
            byte alpha = (byte)Math.Clamp(Math.Round((argb >> 24 & 0xFF) * Math.Clamp(scale, 0, 1)), 0, 255);
            return ((uint)alpha << 24) | (argb & 0x00FFFFFF);
        }

        RasterBrushTipRuntimeState runtime = RasterBrushTipRuntimeState.For(viewModel);
        double alpha = viewModel.RasterBrushOpacity * (runtime.Dynamics.PressureOpacity ? Math.Clamp(pressure, 0.01, 1) : 1);
        return document.PaintSegmentCaptured(
            from,
            to,
            viewModel.RasterBrushSizePx * (runtime.Dynamics.PressureSize ? Math.Clamp(pressure, 0.1, 1) : 1),
            ScaleAlpha(viewModel.RasterBrushColorArgb, alpha),
            eraseOverride ?? viewModel.RasterPaintSubTool == RasterPaintSubToolKind.Eraser,
            viewModel.RasterBrushHardness,
            viewModel.RasterBrushFlow,
            runtime.Mask,
            runtime.Spacing,
            runtime.AngleDegrees,
            gradientArgb,
            alpha,
            includeStart,
            strokeCapture,
            runtime.Dynamics,
            baseDiameterPx: viewModel.RasterBrushSizePx);
    }

    /// <summary>
    /// The capture is committed as one history step. The finally block resets state even if the
    /// commit throws, so the in-progress flag and mouse capture are never left set.
    /// </summary>
    private void FinishStroke(BoardToolContext context)
    {
        if (!_painting)
        {
            return;
        }

        RasterDocumentViewModel? document = _strokeDocument;
        RasterStrokeCapture? capture = _strokeCapture;
        try
        {
            if (document is not null && capture is not null)
            {
                context.ViewModel.CommitRasterStroke(document, capture);
            }
        }
        finally
        {
            ResetStroke(context);
            context.Canvas.RequestGestureCompletionInvalidate();
        }
    }

    /// <summary>
    /// Returns true only if a stroke was open and has now been committed.
    /// </summary>
    internal bool CommitPendingStroke(BoardToolContext context)
    {
        if (!_painting)
        {
            return false;
        }

        FinishStroke(context);
        context.RequestInvalidate();
        return true;
    }

    /// <summary>
    /// Hands the capture to CancelStrokeCapture instead of committing it, so no history step is
    /// recorded through this tool.
    /// </summary>
    private void CancelStroke(BoardToolContext context)
    {
        if (!_painting)
        {
            return;
        }

        LastStrokeEndReasonForDiagnostics = "cancelled";
        RasterDocumentViewModel? document = _strokeDocument;
        RasterStrokeCapture? capture = _strokeCapture;
        if (document is not null && capture is not null)
        {
            document.CancelStrokeCapture(capture);
        }

        ResetStroke(context);
        context.ViewModel.StatusText = "Cancelled raster stroke.";
        context.RequestInvalidate();
    }

    /// <summary>
    /// Clears only per-stroke state. The clone source persists, so later strokes reuse it. Mouse
    /// capture is released only if it is still held.
    /// </summary>
    private void ResetStroke(BoardToolContext context)
    {
        _painting = false;
        _hasLastPixel = false;
        _hasLastPaintedPixel = false;
        _strokeLayerId = Guid.Empty;
        _strokeCapture = null;
        _strokeDocument = null;
        _strokeGradientArgb = null;
        context.ViewModel.SetRasterStrokeInProgress(false);
        if (context.Canvas.IsMouseCaptured)
        {
            context.Canvas.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Paints one gradient stroke and commits it, without touching instance state. It needs at
    /// least two normalized gradient colours and a document that is the view model's active one. It
    /// always paints and never erases, whatever the sub-tool. livePaintReady receives each point's
    /// index after that point is painted.
    /// </summary>
    internal static bool CommitGradientStrokeForDiagnostics(
        MainViewModel viewModel,
        RasterDocumentViewModel document,
        IReadOnlyList<Point> points,
        Action<int>? livePaintReady = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(points);

        List<uint>? gradientArgb = ColorGradientPaint.Normalize(viewModel.RasterBrushGradientArgb);
        RasterLayerViewModel? layer = document.ActiveLayer;
        if (gradientArgb is not { Count: >= 2 } || points.Count == 0 || layer is null ||
            !ReferenceEquals(viewModel.ActiveRasterDocument, document))
        {
            return false;
        }

        RasterStrokeCapture? capture = document.BeginStrokeCapture(layer.Id);
        if (capture is null)
        {
            return false;
        }

        bool changed = false;
        for (int i = 0; i < points.Count; i++)
        {
            changed |= Paint(viewModel, document, i == 0 ? points[i] : points[i - 1], points[i], 1, gradientArgb,
                eraseOverride: false, includeStart: i == 0, capture);
            livePaintReady?.Invoke(i);
        }

        viewModel.CommitRasterStroke(document, capture);
        return changed;
    }

    /// <summary>
    /// Undoes the item's rotation about its center, then its reflection. It normalizes against the
    /// world bounds, inverts any warp, and applies the crop. Example: bounds (0,0,200,100) with no
    /// rotation, warp or crop, and a 1000×500 document: world (50,25) gives 0.25 on each axis,
    /// which maps to pixel (250,125).
    /// </summary>
    internal static bool TryMapWorldToPixel(ImageItemViewModel item, RasterDocumentViewModel document, Point world, out Point pixel)
    {
        pixel = new Point();
        Rect rect = item.WorldBounds;
        // Degenerate bounds would make the normalization divide by almost zero, so they map
        // nothing.
        if (rect.Width <= 0.0001 || rect.Height <= 0.0001)
        {
            return false;
        }

        double centerX = rect.X + rect.Width * 0.5;
        double centerY = rect.Y + rect.Height * 0.5;
        // Rotating by the negative angle about the center takes the world point into the item's
        // unrotated frame.
        double radians = -item.Rotation * Math.PI / 180;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double dx = world.X - centerX;
        double dy = world.Y - centerY;
        double localX = centerX + dx * cos - dy * sin;
        double localY = centerY + dx * sin + dy * cos;
        Point reflected = item.ReflectContentPoint(new Point(localX, localY));
        localX = reflected.X;
        localY = reflected.Y;
        double nx = (localX - rect.X) / rect.Width;
        double ny = (localY - rect.Y) / rect.Height;
        // Points outside the item's unrotated rectangle are not on the image.
        if (nx < 0 || nx > 1 || ny < 0 || ny > 1)
        {
            return false;
        }

        if (item.ImageWarp.HasWarp)
        {
            // The display renderer maps the cropped picture through this warp. Invert it
            // so that a point outside the source image is not mapped to a pixel.
            if (!ImageWarpRenderer.TryUnmapNormalizedPoint(new Point(nx, ny),
                    item.ImageWarp.SkewXDegrees, item.ImageWarp.SkewYDegrees,
                    item.ImageWarp.PerspectiveXPercent, item.ImageWarp.PerspectiveYPercent,
                    out Point source) ||
                source.X < -0.000001 || source.X > 1.000001 || source.Y < -0.000001 || source.Y > 1.000001)
            {
                return false;
            }

            // After the 1e-6 tolerance check, the result is clamped back into [0,1].
            nx = Math.Clamp(source.X, 0, 1);
            ny = Math.Clamp(source.Y, 0, 1);
        }

        // Crop is normalized over the whole document, so the crop origin is added before scaling
        // to pixels.
        Rect crop = item.CropRectNormalized;
        double imageX = crop.X + nx * crop.Width;
        double imageY = crop.Y + ny * crop.Height;
        // Each axis is clamped to [0, size − 0.001], so the pixel stays below the document's width
        // and height.
        pixel = new Point(
            Math.Clamp(imageX * document.PixelWidth, 0, Math.Max(0, document.PixelWidth - 0.001)),
            Math.Clamp(imageY * document.PixelHeight, 0, Math.Max(0, document.PixelHeight - 0.001)));
        return true;
    }

    /// <summary>
    /// Uses the pressure of the newest stylus point, clamped to [0.01,1]. Mouse input, an empty
    /// collection, or an exception all give 1.
    /// </summary>
    private static double GetPressure(MouseEventArgs e, IInputElement relativeTo)
    {
        try
        {
            StylusPointCollection? points = e.StylusDevice?.GetStylusPoints(relativeTo);
            if (points is not null && points.Count > 0)
            {
                return Math.Clamp(points[points.Count - 1].PressureFactor, 0.01f, 1f);
            }
        }
        catch
        {
            // Some tablet/input stacks do not expose pressure. Mouse input still paints at full pressure.
        }

        return 1;
    }

    /// <summary>
    /// WPF reports IME-handled keys as Key.ImeProcessed and Alt-modified keys as Key.System. The
    /// real key is in ImeProcessedKey or SystemKey.
    /// </summary>
    private static Key NormalizeKey(KeyEventArgs e) => e.Key switch
    {
        Key.ImeProcessed => e.ImeProcessedKey,
        Key.System => e.SystemKey,
        _ => e.Key
    };

    /// <summary>
    /// Marks the key consumed and returns true, so a handler can end with a single return.
    /// </summary>
    private static bool Handled(KeyEventArgs e)
    {
        e.Handled = true;
        return true;
    }

    private static Brush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
