/*
 * Places the item held in the view model's pending placement request. Shape, icon and 3D model
 * requests use press, drag and release: the press stores an anchor and captures the mouse, moves
 * update the pointer, and the release turns the anchor and pointer into world bounds and commits.
 * A release that moves less than the drag threshold falls back to the item's default size. Every
 * other kind commits on a single left press at the pointer, attached to a parent item under it
 * when BoardItemPlacementParenting finds one. BoardItemPlacementCursorRenderer draws a cursor that
 * keeps the same screen size at any zoom.
 */
using System.Windows;
using System.Windows.Input;
using InRef.Controls;
using InRef.Services;
using InRef.Systems.Boards.Application;
using InRef.UI;
using InRef.ViewModels;

namespace InRef.Tools.Placement;

public sealed class BoardItemPlacementTool : BoardToolBase
{
    /// <summary>
    /// A release that moves less than this many screen pixels along an axis counts as a click, not
    /// a drag.
    /// </summary>
    internal const double ShapeDragThresholdPixels = 5.0;
    private bool _hasPointer;
    /// <summary>
    /// Last pointer position in world units; only meaningful while _hasPointer is true.
    /// </summary>
    private Point _pointerWorld;
    /// <summary>
    /// Item that a note or math placement would attach to, refreshed on pointer moves while no
    /// sized item is being drawn.
    /// </summary>
    private ImageItemViewModel? _noteParentTarget;
    /// <summary>
    /// True between the press and the release of a shape, icon or model drag; the canvas holds
    /// mouse capture for that whole time.
    /// </summary>
    private bool _drawingSizedItem;
    private Point _sizedItemAnchorWorld;
    /// <summary>
    /// Cached frozen border pen for shape previews, rebuilt only when the brush reference or the
    /// world thickness changes.
    /// </summary>
    private System.Windows.Media.Pen? _shapePreviewPen;
    private System.Windows.Media.Brush? _shapePreviewPenBrush;
    private double _shapePreviewPenThickness = double.NaN;

    public BoardItemPlacementTool()
        : base(BoardToolId.Placement, "Place item")
    {
    }

    internal bool IsDrawingSizedItem => _drawingSizedItem;
    internal bool HasNoteParentTarget => _noteParentTarget is not null;

    /// <summary>
    /// Used after capture has already been lost, so it only clears the flag and does not release
    /// capture; the return value tells whether a drag was in progress.
    /// </summary>
    internal bool CancelSizedItemDrawAfterCaptureLoss()
    {
        if (!_drawingSizedItem)
            return false;
        _drawingSizedItem = false;
        return true;
    }

    public override void Activate(BoardToolContext context)
    {
        base.Activate(context);
        _drawingSizedItem = false;
        _noteParentTarget = null;
        ResetShapePreviewPen();
        // Reuses the canvas's cached pointer so the cursor and the parent highlight can appear
        // before the first mouse move.
        _hasPointer = context.Canvas.TryGetCachedToolPointerWorld(out _pointerWorld);
        if (_hasPointer)
            UpdateNoteParentTarget(context);
    }

    public override void Deactivate(BoardToolContext context)
    {
        // Releases mouse capture if a drag is still active, so switching tools mid-drag does not
        // leave the canvas holding the mouse.
        EndSizedItemDraw(context);
        _hasPointer = false;
        _noteParentTarget = null;
        ResetShapePreviewPen();
        base.Deactivate(context);
    }

    public override bool OnMouseDown(BoardToolContext context, MouseButtonEventArgs e)
    {
        // Only a left press with a pending request is handled; anything else is passed on
        // unhandled.
        if (e.ChangedButton != MouseButton.Left
            || context.ViewModel.PendingBoardItemPlacement is null)
            return false;

        var point = e.GetPosition(context.Canvas);
        _pointerWorld = context.Canvas.ScreenToWorld(point);
        _hasPointer = true;
        var request = context.ViewModel.PendingBoardItemPlacement;
        // Sized kinds do not commit on press. They record the anchor and wait for OnMouseUp, and
        // they never look for a parent target.
        if (request.Kind is BoardItemPlacementKind.Shape or BoardItemPlacementKind.Icon
            or BoardItemPlacementKind.Model)
        {
            _drawingSizedItem = true;
            _sizedItemAnchorWorld = _pointerWorld;
            _noteParentTarget = null;
            // Capture keeps the release coming to the canvas even if the pointer leaves it during
            // the drag.
            context.Canvas.CaptureMouse();
            context.ViewModel.StatusText = request.Kind == BoardItemPlacementKind.Model
                ? "3D model: click for the default size or drag to scale · Esc cancels"
                : request.DisplayName + ": click for the default size or drag to draw · Esc cancels";
            context.RefreshInteractionStatus();
            context.Canvas.RefreshActiveToolCursorVisualForCurrentPointer();
            e.Handled = true;
            return true;
        }

        // The parent target is looked up again at the exact press point, not taken from the last
        // move, before the immediate commit.
        UpdateNoteParentTarget(context);
        context.ViewModel.CommitBoardItemPlacement(_pointerWorld, _noteParentTarget);
        // Cleared so the highlight of the committed parent is not drawn on the next render.
        _noteParentTarget = null;
        context.RefreshInteractionStatus();
        context.RequestInvalidate();
        e.Handled = true;
        return true;
    }

    public override bool OnMouseMove(BoardToolContext context, System.Windows.Input.MouseEventArgs e)
    {
        if (context.ViewModel.PendingBoardItemPlacement is null)
            return false;

        _pointerWorld = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
        _hasPointer = true;
        // Parent lookup is skipped during a sized drag, because sized items are committed with no
        // parent.
        if (!_drawingSizedItem)
            UpdateNoteParentTarget(context);
        context.Canvas.RefreshActiveToolCursorVisualForCurrentPointer();
        e.Handled = true;
        return true;
    }

    public override bool OnMouseUp(BoardToolContext context, MouseButtonEventArgs e)
    {
        // Releases that do not end a sized drag are not handled here.
        if (!_drawingSizedItem || e.ChangedButton != MouseButton.Left)
            return false;

        _pointerWorld = context.Canvas.ScreenToWorld(e.GetPosition(context.Canvas));
        _hasPointer = true;
        // The canvas scale is clamped to at least 0.001 so a zero or negative scale cannot turn
        // the pixel threshold test into nonsense.
        var worldScale = Math.Max(0.001, context.Canvas.RasterToolWorldToScreenScale);
        var request = context.ViewModel.PendingBoardItemPlacement;
        // With the 5 pixel threshold, a drag too short on the tested axis yields null; the request
        // can also be null here if the placement went away during the drag.
        var drawBounds = request == null
            ? null
            : ResolveSizedItemDrawBounds(request, _sizedItemAnchorWorld, _pointerWorld,
                worldScale, ShapeDragThresholdPixels);
        // A real drag places the item at the centre of its bounds; otherwise it is placed at the
        // anchor, with null bounds, so the default size applies. Dragging from (0,0) to (10,4)
        // gives centre (5,2).
        var placementPoint = drawBounds is Rect bounds
            ? new Point(
                bounds.Left + bounds.Width * 0.5,
                bounds.Top + bounds.Height * 0.5)
            : _sizedItemAnchorWorld;
        // Capture is released and the flag cleared before the commit.
        EndSizedItemDraw(context);
        context.ViewModel.CommitBoardItemPlacement(
            placementPoint,
            null,
            shapeBoundsWorld: drawBounds,
            deferPresentationNotification: true);
        context.RefreshInteractionStatus();
        context.Canvas.RequestGestureCompletionInvalidate();
        e.Handled = true;
        return true;
    }

    public override bool OnKeyDown(BoardToolContext context, KeyEventArgs e)
    {
        // Only Escape with a pending placement is consumed; other keys fall through.
        if (e.Key != Key.Escape || !context.ViewModel.HasPendingBoardItemPlacement)
            return false;

        EndSizedItemDraw(context);
        context.ViewModel.CancelBoardItemPlacement(true);
        context.RefreshInteractionStatus();
        context.RequestInvalidate();
        e.Handled = true;
        return true;
    }

    public override void OnRender(BoardToolContext context,
        System.Windows.Media.DrawingContext drawingContext)
    {
        // The shared active-tool cursor visual already draws the placement cursor.
        if (context.Canvas.ActiveToolCursorVisualVisibleForDiagnostics)
            return;

        // Nothing is drawn until a pointer position is known, a request exists and the mouse is
        // over the canvas.
        var request = context.ViewModel.PendingBoardItemPlacement;
        if (!_hasPointer || request is null || !context.Canvas.IsMouseOver)
            return;

        if (_drawingSizedItem)
        {
            // Preview bounds use a zero-pixel threshold so even a tiny drag shows its rectangle;
            // the commit on release still applies the 5 pixel threshold.
            if (ResolveSizedItemDrawBounds(request, _sizedItemAnchorWorld, _pointerWorld,
                    Math.Max(0.001, context.Canvas.RasterToolWorldToScreenScale), 0) is Rect drawBounds
                && drawBounds.Width > 0 && drawBounds.Height > 0)
            {
                DrawSizedItemPreview(context, drawingContext, request, drawBounds);
                return;
            }
        }

        // When no drag preview was drawn, the parent highlight goes under the cursor, and the
        // cursor switches to the accent brush while a parent is targeted.
        if (_noteParentTarget is not null)
        {
            BoardItemPlacementParenting.DrawTargetPreview(drawingContext, _noteParentTarget,
                context.Canvas.RasterToolWorldToScreenScale);
        }

        BoardItemPlacementCursorRenderer.Draw(
            drawingContext,
            request,
            _pointerWorld,
            context.Canvas.RasterToolWorldToScreenScale,
            _noteParentTarget is not null);
    }

    /// <summary>
    /// Only note and math placements can target a parent; any other kind clears the target.
    /// </summary>
    private void UpdateNoteParentTarget(BoardToolContext context)
    {
        var kind = context.ViewModel.PendingBoardItemPlacement?.Kind;
        _noteParentTarget = kind is BoardItemPlacementKind.Note
            or BoardItemPlacementKind.MathDisplayText
            or BoardItemPlacementKind.MathInlineDisplayText
            ? BoardItemPlacementParenting.FindTarget(
                context,
                _pointerWorld,
                kind is BoardItemPlacementKind.MathDisplayText
                    or BoardItemPlacementKind.MathInlineDisplayText)
            : null;
    }

    /// <summary>
    /// Draws only the drag preview or the parent highlight, never the cursor, and does not check
    /// whether the mouse is over the canvas.
    /// </summary>
    internal void DrawRetainedPreview(BoardToolContext context,
        System.Windows.Media.DrawingContext drawingContext)
    {
        if (!_hasPointer)
            return;

        var request = context.ViewModel.PendingBoardItemPlacement;
        if (_drawingSizedItem && request is not null
            && ResolveSizedItemDrawBounds(request, _sizedItemAnchorWorld, _pointerWorld,
                Math.Max(0.001, context.Canvas.RasterToolWorldToScreenScale), 0) is Rect drawBounds
            && drawBounds.Width > 0 && drawBounds.Height > 0)
        {
            DrawSizedItemPreview(context, drawingContext, request, drawBounds);
            return;
        }

        if (_noteParentTarget is not null)
        {
            BoardItemPlacementParenting.DrawTargetPreview(drawingContext, _noteParentTarget,
                context.Canvas.RasterToolWorldToScreenScale);
        }
    }

    /// <summary>
    /// Returns the axis-aligned rectangle spanned by the anchor and the current point, or null for
    /// a drag that should count as a click. The threshold is compared with screen distance (world
    /// delta times scale): at scale 2, a drag from (0,0) to (10,4) gives 20 and 8 pixels, both at
    /// least 5, so the result is (0,0) to (10,4); a drag to (10,2) gives 4 pixels on Y and returns
    /// null.
    /// </summary>
    internal static Rect? ResolveShapeDrawBounds(Point anchorWorld, Point currentWorld,
        double worldScale, double minimumDragPixels = ShapeDragThresholdPixels)
    {
        var delta = currentWorld - anchorWorld;
        // A non-finite scale falls back to 0.001, and a negative one is made positive before
        // clamping.
        var scale = double.IsFinite(worldScale) ? Math.Max(0.001, Math.Abs(worldScale)) : 0.001;
        var thresholdWorld = Math.Max(0, minimumDragPixels);
        // A zero delta on either axis always returns null, even with a zero threshold, so a
        // preview never has a flat rectangle.
        if (!double.IsFinite(delta.X) || !double.IsFinite(delta.Y)
            || Math.Abs(delta.X) <= double.Epsilon || Math.Abs(delta.Y) <= double.Epsilon
            || Math.Abs(delta.X) * scale < thresholdWorld
            || Math.Abs(delta.Y) * scale < thresholdWorld)
        {
            return null;
        }

        // Min and max corners make the rectangle come out the same whichever direction the drag
        // went.
        return new Rect(
            new Point(Math.Min(anchorWorld.X, currentWorld.X), Math.Min(anchorWorld.Y, currentWorld.Y)),
            new Point(Math.Max(anchorWorld.X, currentWorld.X), Math.Max(anchorWorld.Y, currentWorld.Y)));
    }

    /// <summary>
    /// Scales an intrinsic size uniformly so that the aspect ratio is kept. By default the larger
    /// axis ratio is used, so the result covers the drag; with fitWithinDragBounds the smaller one
    /// is used, so the result fits inside it.
    /// </summary>
    internal static Rect? ResolveModelScaleDrawBounds(
        Point anchorWorld,
        Point currentWorld,
        double worldScale,
        double intrinsicWidth,
        double intrinsicHeight,
        double minimumDragPixels = ShapeDragThresholdPixels,
        bool fitWithinDragBounds = false)
    {
        var delta = currentWorld - anchorWorld;
        var scale = double.IsFinite(worldScale) ? Math.Max(0.001, Math.Abs(worldScale)) : 0.001;
        // The threshold test uses the larger drag axis by default and the smaller axis in fit
        // mode, so in fit mode both axes must pass.
        var dominantDeltaWorld = fitWithinDragBounds
            ? Math.Min(Math.Abs(delta.X), Math.Abs(delta.Y))
            : Math.Max(Math.Abs(delta.X), Math.Abs(delta.Y));
        // Also rejects non-finite or non-positive intrinsic sizes, which would break the divisions
        // below.
        if (!double.IsFinite(delta.X) || !double.IsFinite(delta.Y)
            || (fitWithinDragBounds && dominantDeltaWorld <= double.Epsilon)
            || dominantDeltaWorld * scale < Math.Max(0, minimumDragPixels)
            || !double.IsFinite(intrinsicWidth) || !double.IsFinite(intrinsicHeight)
            || intrinsicWidth <= 0 || intrinsicHeight <= 0)
        {
            return null;
        }

        // Example: a 560 by 368 model dragged by (280, 100) gives ratios 0.5 and about 0.27; the
        // larger one, 0.5, yields 280 by 184.
        var scaleX = Math.Abs(delta.X) / intrinsicWidth;
        var scaleY = Math.Abs(delta.Y) / intrinsicHeight;
        // The scale is held between 0.01 and 100 times the intrinsic size, so a 72 unit icon ends
        // up between 0.72 and 7200 units.
        var uniformScale = Math.Clamp(
            fitWithinDragBounds ? Math.Min(scaleX, scaleY) : Math.Max(scaleX, scaleY),
            0.01,
            100.0);
        var width = intrinsicWidth * uniformScale;
        var height = intrinsicHeight * uniformScale;

        // The box grows away from the anchor toward the drag: dragging left or up places the
        // anchor on the right or bottom edge.
        var left = currentWorld.X >= anchorWorld.X
            ? anchorWorld.X
            : anchorWorld.X - width;
        var top = currentWorld.Y >= anchorWorld.Y
            ? anchorWorld.Y
            : anchorWorld.Y - height;
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Chooses the sizing rule by kind: icons as a fitted 72 by 72 square, models by their pixel
    /// size, and every other kind as a free rectangle.
    /// </summary>
    internal static Rect? ResolveSizedItemDrawBounds(
        BoardItemPlacementRequest request,
        Point anchorWorld,
        Point currentWorld,
        double worldScale,
        double minimumDragPixels = ShapeDragThresholdPixels)
    {
        // Icon example: a drag of (50, -30) fits a 30 by 30 square above the anchor, since the
        // smaller ratio 30/72 wins.
        if (request.Kind == BoardItemPlacementKind.Icon)
        {
            return ResolveModelScaleDrawBounds(
                anchorWorld, currentWorld, worldScale,
                72, 72,
                minimumDragPixels, fitWithinDragBounds: true);
        }

        if (request.Kind != BoardItemPlacementKind.Model)
        {
            return ResolveShapeDrawBounds(anchorWorld, currentWorld, worldScale,
                minimumDragPixels);
        }

        // A missing model item falls back to a 560 by 368 intrinsic size.
        var model = request.ModelPlacement?.Item;
        return ResolveModelScaleDrawBounds(
            anchorWorld, currentWorld, worldScale,
            model?.PixelWidth ?? 560, model?.PixelHeight ?? 368,
            minimumDragPixels);
    }

    /// <summary>
    /// Picks the preview by kind: model frame, faded icon artwork, or shape outline, for any kind
    /// other than model or icon.
    /// </summary>
    private void DrawSizedItemPreview(BoardToolContext context,
        System.Windows.Media.DrawingContext drawingContext,
        BoardItemPlacementRequest request,
        Rect bounds)
    {
        if (request.Kind == BoardItemPlacementKind.Model)
        {
            DrawModelPreview(drawingContext, request.ModelPlacement?.Item, bounds);
            return;
        }

        if (request.Kind == BoardItemPlacementKind.Icon)
        {
            // The icon mark is a square, this fraction of the bounds width, centred in the bounds;
            // a 30 unit box gives a mark of about 23.6 units.
            var markSize = bounds.Width * 0.7866666666666666;
            var markBounds = new Rect(
                bounds.X + (bounds.Width - markSize) * 0.5,
                bounds.Y + (bounds.Height - markSize) * 0.5,
                markSize,
                markSize);
            var iconEntry = EmojiCatalog.FindById(request.IconCatalogId);
            IconVectorArtwork.Draw(drawingContext, request.IconGlyph,
                request.IconCatalogId, markBounds,
                IconVectorArtwork.GetDefaultPalette(iconEntry), opacity: 0.72);
            return;
        }

        DrawShapePreview(context, drawingContext, bounds);
    }

    /// <summary>
    /// Draws the current shape draft at the given bounds, at 72 percent opacity.
    /// </summary>
    private void DrawShapePreview(BoardToolContext context,
        System.Windows.Media.DrawingContext drawingContext, Rect bounds)
    {
        var source = context.ViewModel.PlacementDrafts.Shape;
        var worldScale = Math.Max(0.001, context.Canvas.RasterToolWorldToScreenScale);
        // The border is at least one screen pixel and is divided by the scale, so it keeps a
        // constant on-screen width: 2 pixels at scale 4 is 0.5 world units.
        var borderWorld = Math.Max(1, source.ShapeBorderWidthPx) / worldScale;
        // The brush is compared by reference, so a new but equal brush still rebuilds the pen; a
        // thickness change below 0.000001 reuses it.
        if (_shapePreviewPen is null
            || !ReferenceEquals(_shapePreviewPenBrush, source.ShapeBorderBrush)
            || Math.Abs(_shapePreviewPenThickness - borderWorld) > 0.000001)
        {
            _shapePreviewPenBrush = source.ShapeBorderBrush;
            _shapePreviewPenThickness = borderWorld;
            _shapePreviewPen = new System.Windows.Media.Pen(_shapePreviewPenBrush, borderWorld)
            {
                LineJoin = System.Windows.Media.PenLineJoin.Round,
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round
            };
            // The pen is frozen before it is cached and reused across renders.
            _shapePreviewPen.Freeze();
        }

        drawingContext.PushOpacity(0.72);
        BoardShapeRenderer.DrawTransientPreview(
            drawingContext, bounds,
            source.ShapeFillBrush,
            _shapePreviewPen,
            source.ShapePreset,
            source.ShapeGeometry);
        drawingContext.Pop();
    }

    /// <summary>
    /// A null pen makes the next shape preview build a fresh one.
    /// </summary>
    private void ResetShapePreviewPen()
    {
        _shapePreviewPen = null;
        _shapePreviewPenBrush = null;
        _shapePreviewPenThickness = double.NaN;
    }

    /// <summary>
    /// Model preview: a filled frame in theme brushes, with RoyalBlue and DimGray when no
    /// application resource is found, and the model's preview bitmap stretched over it when one is
    /// set.
    /// </summary>
    private static void DrawModelPreview(System.Windows.Media.DrawingContext drawingContext,
        ImageItemViewModel? model, Rect bounds)
    {
        var accent = System.Windows.Application.Current?.TryFindResource("Brush.Accent")
                     as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.RoyalBlue;
        var fill = System.Windows.Application.Current?.TryFindResource("Brush.PanelBg")
                   as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.DimGray;
        // The stroke is 0.6 percent of the shorter side, with a floor of 0.5: a 280 by 184 box
        // gives about 1.1 world units.
        var pen = new System.Windows.Media.Pen(accent,
            Math.Max(0.5, Math.Min(bounds.Width, bounds.Height) * 0.006));
        if (pen.CanFreeze)
            pen.Freeze();
        drawingContext.PushOpacity(0.76);
        drawingContext.DrawRectangle(fill, pen, bounds);

        var preview = model?.ModelPreviewBitmapOverride;
        if (preview is not null)
            drawingContext.DrawImage(preview, bounds);
        drawingContext.Pop();
    }

    /// <summary>
    /// The flag is always cleared, but capture is released only if a drag was active and the canvas
    /// still holds capture, so capture taken for other reasons is left alone.
    /// </summary>
    private void EndSizedItemDraw(BoardToolContext context)
    {
        var hadDraw = _drawingSizedItem;
        _drawingSizedItem = false;
        if (hadDraw && context.Canvas.IsMouseCaptured)
            context.Canvas.ReleaseMouseCapture();
    }
}

/// <summary>
/// Finds the item that a dropped note or math item attaches to, and draws the dashed highlight
/// around it.
/// </summary>
internal static class BoardItemPlacementParenting
{
    /// <summary>
    /// Returns null when the board setting turns auto-parenting off or Alt is held, so holding Alt
    /// places the item unattached.
    /// </summary>
    internal static ImageItemViewModel? FindTarget(BoardToolContext context, Point world,
        bool allowAnyBoardItem = false)
    {
        var board = context.Board;
        if (!board.Settings.AutoParentOnDrop || (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            return null;

        // Only items the canvas reports within 64 units of the point are tested.
        var candidates = context.Canvas.QuerySceneItemsNearPoint(board, world, 64.0);
        // The list is walked from its end, so the last matching entry wins.
        for (var index = candidates.Count - 1; index >= 0; index--)
        {
            var item = candidates[index];
            // Unless any item kind is allowed, only image items can become the parent.
            if (!allowAnyBoardItem && item.Kind != ImageItemViewModel.BoardObjectKind.Image)
                continue;
            // A candidate must be allowed by the board, have opacity above 0.02, and really
            // contain the point once its rotation is taken into account.
            if (board.CanAutoParentInteractedRoot(item)
                && !(item.Opacity <= 0.02)
                && ContainsItemPoint(item, world))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Outlines the target's world bounds in two dashed strokes and does nothing for empty or
    /// zero-sized bounds.
    /// </summary>
    internal static void DrawTargetPreview(System.Windows.Media.DrawingContext drawingContext,
        ImageItemViewModel target, double worldScale)
    {
        var bounds = target.WorldBounds;
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        var screenScale = Math.Max(0.001, worldScale);
        var accent = System.Windows.Application.Current?.TryFindResource("Brush.Accent")
                     as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.RoyalBlue;
        var contrast = System.Windows.Application.Current?.TryFindResource("Brush.PanelBg")
                       as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;
        // The stroke is 2.5 screen pixels at any zoom. WPF dash lengths are multiples of the
        // stroke width, so 3 on and 3 off gives 7.5 pixel dashes.
        var pen = new System.Windows.Media.Pen(accent, 2.5 / screenScale)
        {
            DashStyle = new System.Windows.Media.DashStyle(new[] { 3.0, 3.0 }, 0),
            DashCap = System.Windows.Media.PenLineCap.Flat
        };
        // The contrast pen's dash offset of 3 moves its dashes into the accent pen's gaps, so the
        // outline alternates accent and panel colours and stays visible on light and dark content.
        var contrastPen = new System.Windows.Media.Pen(contrast, 2.5 / screenScale)
        {
            DashStyle = new System.Windows.Media.DashStyle(new[] { 3.0, 3.0 }, 3.0),
            DashCap = System.Windows.Media.PenLineCap.Flat
        };
        pen.Freeze();
        contrastPen.Freeze();

        var centre = Centre(bounds);
        // The rectangle is rotated about its centre to match the item; the same test guards the
        // Pop below so push and pop stay paired.
        if (Math.Abs(target.Rotation) >= 0.0001)
            drawingContext.PushTransform(new System.Windows.Media.RotateTransform(target.Rotation, centre.X, centre.Y));
        drawingContext.DrawRectangle(null, contrastPen, bounds);
        drawingContext.DrawRectangle(null, pen, bounds);
        if (Math.Abs(target.Rotation) >= 0.0001)
            drawingContext.Pop();
    }

    /// <summary>
    /// Hit-tests a point against the item's bounds after undoing the item's rotation about the
    /// bounds centre.
    /// </summary>
    private static bool ContainsItemPoint(ImageItemViewModel item, Point world)
    {
        var bounds = item.WorldBounds;
        if (Math.Abs(item.Rotation) < 0.0001)
            return bounds.Contains(world);

        // Screen rotation is clockwise for positive angles. A positive hit
        // probe can therefore be mapped back into the item's unrotated space
        // using the opposite (counter-clockwise) board-space rotation.
        var centre = Centre(bounds);
        var radians = -item.Rotation * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var dx = world.X - centre.X;
        var dy = world.Y - centre.Y;
        // Example: an item rotated 90 degrees about (0,0) maps the probe (0,10) to (10,0), which
        // is then tested against the unrotated bounds.
        var local = new Point(centre.X + dx * cos - dy * sin,
            centre.Y + dx * sin + dy * cos);
        return bounds.Contains(local);
    }

    /// <summary>
    /// Centre of a rectangle, used as the rotation pivot both for hit testing and for drawing.
    /// </summary>
    private static Point Centre(Rect bounds)
        => new(bounds.Left + bounds.Width * 0.5,
            bounds.Top + bounds.Height * 0.5);
}

/// <summary>
/// Fixed-size footprint of the board-item placement cursor, measured in
/// screen pixels (not board units), so the cursor stays the same apparent
/// size at every zoom level.
/// </summary>
public static class BoardItemPlacementCursorRenderer
{
    /// <summary>
    /// Screen pixels; divided by the world-to-screen scale when the cursor is drawn.
    /// </summary>
    internal const double IconSizePixels = 24.0;

    public static void Draw(System.Windows.Media.DrawingContext drawingContext,
        BoardItemPlacementRequest request, Point pointerWorld, double worldScale,
        bool useParentingFeedback = false)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        ArgumentNullException.ThrowIfNull(request);

        // At scale 2 the 24 pixel cursor becomes 12 world units, so it looks the same size at
        // every zoom.
        var inverseScale = 1.0 / Math.Max(0.001, worldScale);
        var iconSize = IconSizePixels * inverseScale;
        // The cursor's top-left corner sits on the pointer, so the icon appears below and to the
        // right of it.
        var iconRect = new Rect(pointerWorld.X, pointerWorld.Y, iconSize, iconSize);
        var iconBrush = ResolveIconBrush(useParentingFeedback);
        var iconSource = ResolveIconSource(request);

        // An icon request with a glyph draws the glyph itself, as vector artwork when geometry
        // exists or as Segoe UI Symbol text otherwise, then returns without a raster icon.
        if (request.Kind == BoardItemPlacementKind.Icon && !string.IsNullOrWhiteSpace(request.IconGlyph))
        {
            // Emoji placement: paint the actual glyph, in its own colour, so the user sees
            // exactly which icon they are placing rather than a generic glyph tool mark.
            if (IconVectorArtwork.HasVectorGeometry(request.IconGlyph, request.IconCatalogId))
            {
                var iconEntry = EmojiCatalog.FindById(request.IconCatalogId);
                IconVectorArtwork.Draw(drawingContext, request.IconGlyph,
                    request.IconCatalogId, iconRect,
                    IconVectorArtwork.GetDefaultPalette(iconEntry), opacity: 1.0);
            }
            else
            {
                DrawGlyph(drawingContext, request.IconGlyph, iconRect, inverseScale,
                    "Segoe UI Symbol", iconBrush);
            }

            return;
        }

        // A null icon source, the case for glyph-bearing icon requests, draws nothing.
        if (iconSource is not null)
        {
            DrawRasterIcon(drawingContext, iconSource, iconRect, iconBrush);
        }
    }

    internal static System.Windows.Media.ImageSource? ResolveIconSourceForDiagnostics(
        BoardItemPlacementRequest request)
    {
        return ResolveIconSource(request);
    }

    /// <summary>
    /// Maps each placement kind to its tool icon; any kind not listed, and an icon request without
    /// a glyph, gets the library icon.
    /// </summary>
    private static System.Windows.Media.ImageSource? ResolveIconSource(
        BoardItemPlacementRequest request)
    {
        return request.Kind switch
        {
            BoardItemPlacementKind.Text => Icons.ToolText,
            BoardItemPlacementKind.Note => Icons.ToolNote,
            BoardItemPlacementKind.FeedbackNote => Icons.ToolFeedbackNote,
            BoardItemPlacementKind.Table => Icons.ToolTable,
            BoardItemPlacementKind.Shape => Icons.ToolShapes,
            BoardItemPlacementKind.Group => Icons.ToolGroup,
            BoardItemPlacementKind.CodeBlock => Icons.ToolCodeBlock,
            BoardItemPlacementKind.Model => Icons.ToolMesh,
            BoardItemPlacementKind.Interactive or BoardItemPlacementKind.Gauge =>
                Icons.ToolbarCheck,
            BoardItemPlacementKind.Icon => string.IsNullOrWhiteSpace(request.IconGlyph)
                ? Icons.ToolLibrary
                : null,
            _ => Icons.ToolLibrary
        };
    }

    /// <summary>
    /// Paints the icon's shape in the given brush by using the image as an opacity mask, so raster
    /// icons follow the theme or accent colour.
    /// </summary>
    private static void DrawRasterIcon(System.Windows.Media.DrawingContext drawingContext,
        System.Windows.Media.ImageSource iconSource, Rect iconRect, System.Windows.Media.Brush iconBrush)
    {
        // One frozen ImageBrush is cached per image source; the weak table does not keep the
        // source alive, so entries can go once the source is collected.
        var mask = RasterIconMasks.GetValue(iconSource, static source =>
        {
            var brush = new System.Windows.Media.ImageBrush(source)
            {
                Stretch = System.Windows.Media.Stretch.Fill,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top
            };
            if (brush.CanFreeze)
                brush.Freeze();
            return brush;
        });

        drawingContext.PushOpacityMask(mask);
        drawingContext.DrawRectangle(iconBrush, null, iconRect);
        drawingContext.Pop();
    }

    internal static System.Windows.Media.Brush ResolveIconBrushForDiagnostics(bool useParentingFeedback)
    {
        return ResolveIconBrush(useParentingFeedback);
    }

    /// <summary>
    /// The accent brush marks a parent target and the icon brush is the normal state, with
    /// RoyalBlue or Black when the resource is missing.
    /// </summary>
    private static System.Windows.Media.Brush ResolveIconBrush(bool useParentingFeedback)
    {
        return (System.Windows.Application.Current?.TryFindResource(useParentingFeedback
            ? "Brush.Accent"
            : "Brush.Icon") as System.Windows.Media.Brush)
            ?? (useParentingFeedback ? System.Windows.Media.Brushes.RoyalBlue : System.Windows.Media.Brushes.Black);
    }

    private static readonly
        System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Media.ImageSource, System.Windows.Media.ImageBrush> RasterIconMasks = new();

    /// <summary>
    /// Draws a text glyph centred in the rectangle using its measured width and height.
    /// </summary>
    private static void DrawGlyph(System.Windows.Media.DrawingContext drawingContext, string glyph, Rect rect,
        double inverseScale, string fontFamily, System.Windows.Media.Brush iconBrush)
    {
        // The font size is 18 screen pixels converted to world units, so the glyph scales with the
        // 24 pixel cursor box.
        var glyphText = new System.Windows.Media.FormattedText(glyph,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(fontFamily),
            18.0 * inverseScale,
            iconBrush,
            1.0);
        drawingContext.DrawText(glyphText, new Point(
            rect.X + (rect.Width - glyphText.WidthIncludingTrailingWhitespace) * 0.5,
            rect.Y + (rect.Height - glyphText.Height) * 0.5));
    }
}
