using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Services;
using InRef.UI;
using InRef.ViewModels;
using InRef.Tools;
using InRef.Tools.Placement;
using InRef.Tools.Raster;
using InRef.Systems.Boards.Application;

namespace InRef.Controls
{
    public sealed partial class BoardCanvas : FrameworkElement
    {
        /// <summary>
        /// Draws a double ring marking a join candidate. The radii are 7 and 3 screen pixels turned
        /// into world units, so at scale 2 the outer ring has world radius 3.5 and still measures 7
        /// pixels on screen. The filled variant adds a translucent disc inside the outer ring.
        /// </summary>
        private void DrawPenJoinMarker(
            DrawingContext dc,
            System.Windows.Point worldPoint,
            ViewportState view,
            uint argb,
            bool filled)
        {
            // The scale is floored at 0.001 so that dividing pixel sizes by it can never divide by
            // zero or yield negative radii.
            var scale = Math.Max(0.001, view.WorldToScreenScale);
            var markerRadiusWorld = 7d / scale;
            var innerRadiusWorld = 3d / scale;
            // Unpacks the 32-bit ARGB value with alpha in the top byte and blue in the lowest
            // byte.
            var alpha = (byte)((argb >> 24) & 0xFF);
            var red = (byte)((argb >> 16) & 0xFF);
            var green = (byte)((argb >> 8) & 0xFF);
            var blue = (byte)(argb & 0xFF);
            // Math.Min caps opacity at 225 while leaving an already more transparent input colour
            // as it is.
            var stroke = new SolidColorBrush(Color.FromArgb(Math.Min((byte)225, alpha), red, green, blue));
            // Frozen brushes and pens are read-only, so WPF does not have to track changes to them
            // during rendering.
            stroke.Freeze();
            var pen = new System.Windows.Media.Pen(stroke, 1.5 / scale);
            pen.Freeze();
            System.Windows.Media.Brush? fill = null;
            if (filled)
            {
                var fillBrush = new SolidColorBrush(Color.FromArgb(Math.Min((byte)90, alpha), red, green, blue));
                fillBrush.Freeze();
                fill = fillBrush;
            }

            // Only the outer ring takes the optional fill; the inner ring is always just an
            // outline.
            dc.DrawEllipse(fill, pen, worldPoint, markerRadiusWorld, markerRadiusWorld);
            dc.DrawEllipse(null, pen, worldPoint, innerRadiusWorld, innerRadiusWorld);
        }

        /// <summary>
        /// Draws the pen reticle: a translucent circle sized to the pen width plus four crosshair
        /// arms that stop short of the centre. The active flag enlarges the sizes and raises the
        /// opacity caps. widthPx is a width in screen pixels.
        /// </summary>
        private void DrawPenCursorReticle(
            DrawingContext dc,
            System.Windows.Point worldPoint,
            ViewportState view,
            uint argb,
            double widthPx,
            bool active,
            bool joinSnapSuppressed)
        {
            var scale = Math.Max(0.001, view.WorldToScreenScale);
            // The circle radius is the larger of a minimum (4 px active, 3 px idle) and half the
            // pen width plus a margin. With widthPx 10, active and scale 1 this gives max(4, 5 +
            // 1.75) = 6.75 px.
            var radiusWorld = Math.Max(
                active ? 4d / scale : 3d / scale,
                widthPx * 0.5 / scale + (active ? 1.75d : 1d) / scale);
            var armWorld = (active ? 12d : 9d) / scale;
            var gapWorld = (active ? 3.5d : 2.5d) / scale;
            var alpha = (byte)((argb >> 24) & 0xFF);
            var red = (byte)((argb >> 16) & 0xFF);
            var green = (byte)((argb >> 8) & 0xFF);
            var blue = (byte)(argb & 0xFF);
            var stroke = new SolidColorBrush(Color.FromArgb(Math.Min((byte)(active ? 235 : 205), alpha), red, green, blue));
            stroke.Freeze();
            var fill = new SolidColorBrush(Color.FromArgb(Math.Min((byte)(active ? 86 : 56), alpha), red, green, blue));
            fill.Freeze();
            var pen = new System.Windows.Media.Pen(stroke, (active ? 1.4d : 1d) / scale)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            pen.Freeze();

            dc.DrawEllipse(fill, pen, worldPoint, radiusWorld, radiusWorld);
            // Each arm runs from the gap to the arm length, so the centre stays clear. In the idle
            // state that is from 2.5 to 9 px out, on both axes.
            dc.DrawLine(pen, new System.Windows.Point(worldPoint.X - armWorld, worldPoint.Y), new System.Windows.Point(worldPoint.X - gapWorld, worldPoint.Y));
            dc.DrawLine(pen, new System.Windows.Point(worldPoint.X + gapWorld, worldPoint.Y), new System.Windows.Point(worldPoint.X + armWorld, worldPoint.Y));
            dc.DrawLine(pen, new System.Windows.Point(worldPoint.X, worldPoint.Y - armWorld), new System.Windows.Point(worldPoint.X, worldPoint.Y - gapWorld));
            dc.DrawLine(pen, new System.Windows.Point(worldPoint.X, worldPoint.Y + gapWorld), new System.Windows.Point(worldPoint.X, worldPoint.Y + armWorld));

            // When join snapping is suppressed, a diagonal slash runs from lower left to upper
            // right across the circle. Its ends sit 0.95 radius out on each axis, about 1.34 radii
            // from the centre, so the slash reaches just past the ring.
            if (joinSnapSuppressed)
            {
                var slashPen = new System.Windows.Media.Pen(stroke, 1.2d / scale)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                };
                slashPen.Freeze();
                var slashOffset = radiusWorld * 0.95d;
                dc.DrawLine(
                    slashPen,
                    new System.Windows.Point(worldPoint.X - slashOffset, worldPoint.Y + slashOffset),
                    new System.Windows.Point(worldPoint.X + slashOffset, worldPoint.Y - slashOffset));
            }
        }

        /// <summary>
        /// Dashed line between two world points, 1.1 px wide on screen, with alpha capped at 180.
        /// It shows the straight segment being formed.
        /// </summary>
        private void DrawPenGuideLine(
            DrawingContext dc,
            System.Windows.Point startWorld,
            System.Windows.Point endWorld,
            ViewportState view,
            uint argb)
        {
            var scale = Math.Max(0.001, view.WorldToScreenScale);
            var alpha = (byte)((argb >> 24) & 0xFF);
            var red = (byte)((argb >> 16) & 0xFF);
            var green = (byte)((argb >> 8) & 0xFF);
            var blue = (byte)(argb & 0xFF);
            var brush = new SolidColorBrush(Color.FromArgb(Math.Min((byte)180, alpha), red, green, blue));
            brush.Freeze();
            var pen = new System.Windows.Media.Pen(brush, 1.1d / scale)
            {
                DashStyle = DashStyles.Dash,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            pen.Freeze();
            dc.DrawLine(pen, startWorld, endWorld);
        }

        /// <summary>
        /// The caller must already have pushed the world-to-screen transform, because every
        /// coordinate here is in world space. Three pointer states are tried in order (freehand
        /// stroke, polyline segment, idle hover), and each returns once drawn.
        /// </summary>
        private void DrawPenOverlay(DrawingContext dc, MainViewModel vm, ViewportState view)
        {
            if (!vm.PenToolEnabled)
                return;

            var scale = Math.Max(0.001, view.WorldToScreenScale);
            // Polyline and hover previews use the view model's current width. A freehand stroke
            // instead uses the width held in _penStrokeWidthWorld.
            var widthWorld = vm.GetActivePenStrokeWidthWorld(scale);
            if (IsPenDrawing)
            {
                // Keeps the stroke width between 0.1 and 512 world units before drawing.
                var strokeWidth = Math.Clamp(_penStrokeWidthWorld, 0.1, 512d);
                // World width times scale gives the width in screen pixels, which is the unit
                // DrawPenCursorReticle expects for widthPx.
                var minVisualRadiusWorld = strokeWidth * scale;
                var preview = GetCachedPenPreviewPoints(vm);
                var isStraight = IsPenStraightGesture();
                var joinSnapSuppressed = IsPenJoinSnapSuppressed();

                // Nothing is drawn for the stroke itself until the preview holds at least one
                // point. The join markers below are still drawn.
                if (preview.Count > 0)
                {
                    // A straight gesture also gets a dashed guide from the first to the latest
                    // preview point, beneath the stroke.
                    if (isStraight && preview.Count >= 2)
                    {
                        DrawPenGuideLine(dc, preview[0], preview[^1], view, GetPenGestureColor(vm));
                    }

                    DrawStrokePolyline(
                        dc,
                        preview,
                        GetPenGestureColor(vm),
                        strokeWidth,
                        view,
                        itemScale: 1d,
                        opacity: 0.9,
                        gradientArgb: GetPenGestureGradient(vm));
                    // The reticle sits on the latest preview point, which is the current pen tip.
                    DrawPenCursorReticle(dc, preview[^1], view, GetPenGestureColor(vm), minVisualRadiusWorld, active: true, joinSnapSuppressed);
                    // The start hint ring's radius is at least 1.5 px or half the stroke width,
                    // whichever is larger, and it is drawn at 85% of that.
                    var startHintRadiusWorld = Math.Max(1.5d / scale, strokeWidth * 0.5);
                    var startHintPen = new System.Windows.Media.Pen(
                        GetArgbBrush((0xCC000000u | (GetPenGestureColor(vm) & 0x00FFFFFF))),
                        1.25 / scale);
                    startHintPen.Freeze();
                    dc.DrawEllipse(null, startHintPen, preview[0], startHintRadiusWorld * 0.85, startHintRadiusWorld * 0.85);
                }

                // A start-join candidate is always shown as a hollow marker. End-side markers are
                // filled and appear only while snapping is not suppressed. An end candidate takes
                // priority over closing the stroke onto its own start point.
                if (_penStartJoinCandidate.HasValue)
                    DrawPenJoinMarker(dc, _penStartJoinCandidate.Value.WorldPoint, view, GetPenGestureColor(vm), filled: false);
                if (!joinSnapSuppressed)
                {
                    if (_penEndJoinCandidate.HasValue)
                        DrawPenJoinMarker(dc, _penEndJoinCandidate.Value.WorldPoint, view, GetPenGestureColor(vm), filled: true);
                    else if (_penCloseToOwnStart)
                        DrawPenJoinMarker(dc, _penStartWorld, view, GetPenGestureColor(vm), filled: true);
                }

                return;
            }

            // Polyline mode previews the pending segment as a two-point stroke from the fixed
            // anchor to the snapped cursor position. It needs a cached pointer to know where the
            // cursor is.
            if (IsPenPolylineActive && _hasMousePos)
            {
                var strokeWidth = widthWorld;
                var minVisualRadiusWorld = strokeWidth * scale;
                var joinSnapSuppressed = IsPenJoinSnapSuppressed();
                var cursorWorld = ResolvePenPolylinePreviewSnap(vm, _lastMouseWorld);
                DrawPenGuideLine(dc, _penPolylineAnchorWorld, cursorWorld, view, GetPenGestureColor(vm));
                DrawStrokePolyline(
                    dc,
                    new[] { _penPolylineAnchorWorld, cursorWorld },
                    GetPenGestureColor(vm),
                    strokeWidth,
                    view,
                    itemScale: 1d,
                    opacity: 0.9,
                    gradientArgb: GetPenGestureGradient(vm));
                DrawPenCursorReticle(dc, cursorWorld, view, GetPenGestureColor(vm), minVisualRadiusWorld, active: true, joinSnapSuppressed);
                // The anchor ring uses the same sizing and 0xCC alpha colour as the freehand start
                // hint.
                var anchorRadiusWorld = Math.Max(1.5d / scale, strokeWidth * 0.5);
                var anchorPen = new System.Windows.Media.Pen(
                    GetArgbBrush((0xCC000000u | (GetPenGestureColor(vm) & 0x00FFFFFF))),
                    1.25 / scale);
                anchorPen.Freeze();
                dc.DrawEllipse(null, anchorPen, _penPolylineAnchorWorld, anchorRadiusWorld * 0.85, anchorRadiusWorld * 0.85);

                if (_penPolylineAnchorJoinCandidate.HasValue)
                    DrawPenJoinMarker(dc, _penPolylineAnchorJoinCandidate.Value.WorldPoint, view, GetPenGestureColor(vm), filled: false);
                if (!joinSnapSuppressed && _penHoverJoinCandidate.HasValue)
                    DrawPenJoinMarker(dc, _penHoverJoinCandidate.Value.WorldPoint, view, GetPenGestureColor(vm), filled: true);

                return;
            }

            // When the retained screen-space pen cursor visual is in use, the hover reticle is not
            // drawn again here.
            if (ShouldUsePenCursorVisual(vm))
                return;

            // Reaching this block with a cached pointer and none of these drags active means
            // ShouldUsePenCursorVisual returned false only because _transformDragging is set. The
            // reticle is then drawn in world space in the idle style.
            if (_hasMousePos &&
                !_panning &&
                !_draggingItem &&
                !_boxSelecting &&
                !_draggingGroupPolyPoint &&
                !_draggingLink)
            {
                var joinSnapSuppressed = IsPenJoinSnapSuppressed();
                var worldCursor = ResolvePenPolylinePreviewSnap(vm, _lastMouseWorld);
                DrawPenCursorReticle(dc, worldCursor, view, GetPenGestureColor(vm), widthWorld * scale, active: false, joinSnapSuppressed);
                if (!joinSnapSuppressed && _penHoverJoinCandidate.HasValue)
                    DrawPenJoinMarker(dc, _penHoverJoinCandidate.Value.WorldPoint, view, GetPenGestureColor(vm), filled: true);
            }
        }
        /// <summary>
        /// Strokes a world-space polyline using either a gradient across the stroke or a solid
        /// colour scaled by opacity. A single point becomes a dot; two or more points become one
        /// open path.
        /// </summary>
        private void DrawStrokePolyline(
            DrawingContext dc,
            IReadOnlyList<System.Windows.Point> ptsWorld,
            uint argb,
            double widthWorld,
            ViewportState view,
            double itemScale,
            double opacity,
            IReadOnlyList<uint>? gradientArgb = null)
        {
            if (ptsWorld == null || ptsWorld.Count == 0)
                return;

            Brush brush;
            // A gradient needs at least two colour stops; otherwise the solid colour in argb is
            // used.
            if (gradientArgb != null && gradientArgb.Count >= 2)
            {
                var gradientStart = ptsWorld[0];
                var gradientEnd = ptsWorld[^1];
                if ((gradientEnd - gradientStart).LengthSquared < 1e-6)
                {
                    // Fully-closed strokes have identical actual start and end points. Use a
                    // horizontal gradient across the stroke's own bounding box instead.
                    var minX = ptsWorld.Min(point => point.X);
                    var maxX = ptsWorld.Max(point => point.X);
                    var minY = ptsWorld.Min(point => point.Y);
                    var maxY = ptsWorld.Max(point => point.Y);
                    gradientStart = new System.Windows.Point(minX, (minY + maxY) * 0.5d);
                    // maxX is forced to at least minX + 1, so a purely vertical closed stroke
                    // still gets a gradient axis of nonzero length.
                    gradientEnd = new System.Windows.Point(Math.Max(minX + 1d, maxX), (minY + maxY) * 0.5d);
                }

                brush = ColorGradientPaint.CreateBrush(
                    gradientArgb,
                    gradientStart,
                    gradientEnd,
                    BrushMappingMode.Absolute,
                    opacity);
            }
            else
            {
                // In the solid path the opacity multiplies the source alpha. For example, alpha
                // 200 with opacity 0.9 becomes 180.
                var alpha = (byte)((argb >> 24) & 0xFF);
                var red = (byte)((argb >> 16) & 0xFF);
                var green = (byte)((argb >> 8) & 0xFF);
                var blue = (byte)(argb & 0xFF);
                var solidBrush = new SolidColorBrush(Color.FromArgb(
                    (byte)Math.Clamp(alpha * opacity, 0, 255),
                    red,
                    green,
                    blue));
                solidBrush.Freeze();
                brush = solidBrush;
            }

            // The width is floored at 0.1, multiplied by an item scale floored at 0.0001, and the
            // result is floored at 0.25. For example, width 2 at item scale 0.05 gives 0.1, which
            // is then raised to 0.25.
            var penWidth = Math.Max(0.25d, Math.Max(0.1, widthWorld) * Math.Max(0.0001, itemScale));
            var pen = new System.Windows.Media.Pen(brush, penWidth)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
                MiterLimit = 1
            };
            pen.Freeze();

            // A single point cannot form a line segment, so a filled disc whose diameter equals
            // the pen width stands in for it.
            if (ptsWorld.Count == 1)
            {
                dc.DrawEllipse(brush, null, ptsWorld[0], penWidth * 0.5, penWidth * 0.5);
                return;
            }

            // An open, unfilled figure with smooth joins, so only the pen's stroke is painted.
            var geo = new StreamGeometry();
            using (var gc = geo.Open())
            {
                gc.BeginFigure(ptsWorld[0], isFilled: false, isClosed: false);
                for (int i = 1; i < ptsWorld.Count; i++)
                    gc.LineTo(ptsWorld[i], isStroked: true, isSmoothJoin: true);
            }

            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }

        /// <summary>
        /// Read-only views of cursor-visual state and update counts for diagnostics and performance
        /// checks.
        /// </summary>
        internal long PerformancePenCursorVisualUpdateCount => _penCursorVisualUpdateCount;

        internal bool PerformancePenCursorVisualVisible => _penCursorVisualVisible;

        internal long PerformanceActiveToolCursorVisualUpdateCount => _activeToolCursorVisualUpdateCount;

        internal bool ActiveToolCursorVisualVisibleForDiagnostics => _activeToolCursorVisualVisible;

        internal ImageSource? ActiveToolCursorIconSourceForDiagnostics => _activeToolCursorIconSource;

        internal bool RasterPaintCursorVisibleForDiagnostics =>
            _toolManager.ActiveTool is RasterPaintTool paint && paint.HasCursorForDiagnostics;

        /// <summary>
        /// Decides whether RenderLocalToolCursorOverlay has anything to draw. A retained arrow drag
        /// visual decides alone by its overlap with the model. Retained cursor visuals and raster
        /// painting need the pointer over the model or a video. Pen gestures, the eraser and the
        /// board brush need the pointer over the model but not over a video.
        /// </summary>
        internal bool HasLocalToolCursorOverlayContent
        {
            get
            {
                if (!_hasMousePos)
                    return false;

                var vm = ViewModel;
                var activePenGestureVisible =
                    vm?.PenToolEnabled == true && (IsPenDrawing || IsPenPolylineActive);
                var activeBrushVisible =
                    vm?.EraserToolEnabled == true ||
                    vm?.BoardBrushToolEnabled == true;
                var activePaintVisible =
                    vm?.IsRasterImageEditMode == true &&
                    !(vm.RasterPaintSubTool is RasterPaintSubToolKind.Selection);

                // With no cursor visual shown and no active gesture or brush tool, there is
                // nothing to draw.
                if (!_penCursorVisualVisible &&
                    !_activeToolCursorVisualVisible &&
                    !_arrowDragRetainedVisualVisible &&
                    !activePenGestureVisible &&
                    !activeBrushVisible &&
                    !activePaintVisible)
                {
                    return false;
                }

                if (_arrowDragRetainedVisualVisible)
                    return IsArrowDragOverlayOccludedByModel();

                var occludedByModel = IsLocalToolCursorOccludedByModel();
                var occludedByVideo = IsLocalToolCursorOccludedByVideo();
                if ((_penCursorVisualVisible || _activeToolCursorVisualVisible || _arrowDragRetainedVisualVisible) ||
                    activePaintVisible)
                {
                    return occludedByModel || occludedByVideo;
                }

                var activeWorldBrushVisible = activePenGestureVisible || activeBrushVisible;
                return activeWorldBrushVisible && occludedByModel && !occludedByVideo;
            }
        }

        /// <summary>
        /// Draws the world-space tool previews that must appear over the active model item, then
        /// draws the retained screen-space cursor visuals on top. The world transform is pushed
        /// once and popped before the screen-space part.
        /// </summary>
        internal void RenderLocalToolCursorOverlay(DrawingContext drawingContext)
        {
            if (!HasLocalToolCursorOverlayContent)
                return;

            var vm = ViewModel;
            var activePenGestureVisible = HasActivePenGestureOverModel();
            var occludedByModel = IsLocalWorldToolCursorOccludedOnlyByModel();
            var activeArrowVisible = IsArrowDragOverlayOccludedByModel();
            var activePaintVisible = _toolManager.ActiveTool is RasterPaintTool;
            var activeBrushVisible =
                occludedByModel && _toolManager.ActiveTool is BoardBrushTool;

            if (vm != null && (
                activePenGestureVisible ||
                activePaintVisible ||
                activeArrowVisible ||
                occludedByModel && vm.EraserToolEnabled || activeBrushVisible))
            {
                // This transform is popped at the end of the block. Each clip pushed inside it is
                // popped before the next one, so the push/pop stack stays balanced.
                drawingContext.PushTransform(new MatrixTransform(_worldToScreen));

                // The view carries the current zoom, so the Draw helpers can convert pixel sizes
                // into world units.
                var view = new ViewportState(GetVisibleWorldRect(), WorldScale);
                if (activePenGestureVisible && vm.ActiveModelItem is { } penClipItem)
                {
                    // Clipping to the model item's rotated bounds keeps the pen preview drawn only
                    // where the model covers it.
                    drawingContext.PushClip(new RectangleGeometry(penClipItem.RotatedWorldAabb));
                    DrawPenOverlay(drawingContext, vm, view);
                    drawingContext.Pop();
                }

                if (occludedByModel && vm.EraserToolEnabled)
                    DrawEraserOverlay(drawingContext, vm, view);

                if (activeArrowVisible && vm.ActiveModelItem is { } arrowClipItem &&
                    _arrowDragVisual.Drawing is { } arrowDrawing)
                {
                    drawingContext.PushClip(new RectangleGeometry(arrowClipItem.RotatedWorldAabb));
                    drawingContext.DrawDrawing(arrowDrawing);
                    drawingContext.Pop();
                }

                // Raster paint and board brush render their own overlays through the tool manager.
                // This step is skipped when no synced tool context can be created.
                if ((activePaintVisible || activeBrushVisible) &&
                    CreateSyncedBoardToolContext() is { } overlayContext)
                {
                    _toolManager.OnRender(overlayContext, drawingContext);
                }

                drawingContext.Pop();
            }

            // Retained cursors are drawn after the transform is popped, because they already hold
            // screen coordinates.
            if (_penCursorVisualVisible && _penCursorVisual.Drawing is { } penCursorDrawing)
                drawingContext.DrawDrawing(penCursorDrawing);

            if (_activeToolCursorVisualVisible && _activeToolCursorVisual.Drawing is { } activeCursorDrawing)
                drawingContext.DrawDrawing(activeCursorDrawing);
        }

        /// <summary>
        /// Returns true only when a non-empty retained arrow drawing overlaps the rotated bounds of
        /// an active model item that is visible in the outliner and whose opacity exceeds
        /// SmoothZoomSnapLogScale.
        /// </summary>
        private bool IsArrowDragOverlayOccludedByModel()
        {
            var vm = ViewModel;
            if (!_arrowDragRetainedVisualVisible ||
                _arrowDragVisual.Drawing is not { } drawing ||
                drawing.Bounds.IsEmpty ||
                vm?.ActiveModelItem is not { } item ||
                item.Opacity <= SmoothZoomSnapLogScale ||
                !vm.Board.IsOutlinerEffectivelyVisible(item))
            {
                return false;
            }

            return drawing.Bounds.IntersectsWith(item.RotatedWorldAabb);
        }

        /// <summary>
        /// True only while a pen stroke or polyline is in progress and the pointer lies over the
        /// model but not over a video.
        /// </summary>
        private bool HasActivePenGestureOverModel()
        {
            if (ViewModel?.PenToolEnabled != true || !(IsPenDrawing || IsPenPolylineActive))
                return false;

            return IsLocalWorldToolCursorOccludedOnlyByModel();
        }

        /// <summary>
        /// Media here means either the active model item or a live video foreground under the
        /// pointer.
        /// </summary>
        private bool IsLocalToolCursorOccludedByMedia()
        {
            var vm = ViewModel;
            if (vm == null)
                return false;

            return IsLocalToolCursorOccludedByModel() ||
                   IsLocalToolCursorOccludedByVideo();
        }

        /// <summary>
        /// Tests the cached world pointer against the rotated axis-aligned bounds of the active
        /// model item. The item must be visible in the outliner and have opacity above
        /// SmoothZoomSnapLogScale.
        /// </summary>
        private bool IsLocalToolCursorOccludedByModel()
        {
            var vm = ViewModel;
            return vm?.ActiveModelItem is { } item &&
                   item.Opacity > SmoothZoomSnapLogScale &&
                   vm.Board.IsOutlinerEffectivelyVisible(item) &&
                   item.RotatedWorldAabb.Contains(_lastMouseWorld);
        }

        /// <summary>
        /// Video foregrounds are hit-tested with the screen-space pointer, not the world-space one.
        /// </summary>
        private bool IsLocalToolCursorOccludedByVideo()
        {
            var vm = ViewModel;
            return vm != null &&
                   GetLiveVideoForegroundItems(vm).Any(item =>
                       IsScreenPointInsideLiveVideoForeground(vm, item, _lastMouseScreen));
        }

        /// <summary>
        /// A video under the pointer overrides the model, so world-space previews are suppressed
        /// whenever both cover the pointer.
        /// </summary>
        private bool IsLocalWorldToolCursorOccludedOnlyByModel()
        {
            return IsLocalToolCursorOccludedByModel() && !IsLocalToolCursorOccludedByVideo();
        }

        /// <summary>
        /// The retained pen cursor is used only for idle hovering with the pen tool. Any gesture,
        /// pan, drag or transform in progress turns it off.
        /// </summary>
        private bool ShouldUsePenCursorVisual(MainViewModel? vm)
        {
            return vm?.PenToolEnabled == true &&
                   _hasMousePos &&
                   !IsPenDrawing &&
                   !IsPenPolylineActive &&
                   !_panning &&
                   !_draggingItem &&
                   !_boxSelecting &&
                   !_draggingGroupPolyPoint &&
                   !_draggingLink &&
                   !_transformDragging;
        }

        /// <summary>
        /// Renders the idle pen reticle in screen space. The snapped world point is converted to
        /// screen coordinates, and a scale of 1 keeps every pixel size unchanged, so
        /// ActivePenWidthPx can be passed directly.
        /// </summary>
        private void RefreshPenCursorVisual(MainViewModel? vm)
        {
            if (!ShouldUsePenCursorVisual(vm))
            {
                ClearPenCursorVisual();
                return;
            }

            var joinSnapSuppressed = IsPenJoinSnapSuppressed();
            var cursorWorld = ResolvePenPolylinePreviewSnap(vm, _lastMouseWorld);
            var cursorPoint = WorldToScreen(cursorWorld);
            var view = new ViewportState(default, WorldToScreenScale: 1.0);
            // RenderOpen replaces the visual's earlier content, and disposing the context commits
            // the new drawing.
            var drawingContext = _penCursorVisual.RenderOpen();
            using (drawingContext)
            {
                DrawPenCursorReticle(
                    drawingContext,
                    cursorPoint,
                    view,
                    vm!.ActivePenColorArgb,
                    vm.ActivePenWidthPx,
                    active: false,
                    joinSnapSuppressed);
                if (!joinSnapSuppressed && _penHoverJoinCandidate.HasValue)
                    DrawPenJoinMarker(drawingContext, WorldToScreen(_penHoverJoinCandidate.Value.WorldPoint), view, GetPenGestureColor(vm), filled: true);
            }

            // Marks the visual shown, counts the update and tells the overlay that its content
            // changed.
            _penCursorVisualVisible = true;
            _penCursorVisualUpdateCount++;
            TrackRetainedCompositorFrame();
            NotifyLocalToolCursorOverlayInvalidated();
        }

        /// <summary>
        /// Opening and immediately closing a render context empties the visual. The early return
        /// skips redundant clears and invalidations.
        /// </summary>
        private void ClearPenCursorVisual()
        {
            if (!_penCursorVisualVisible)
                return;

            var drawingContext = _penCursorVisual.RenderOpen();
            using (drawingContext)
            {
            }

            _penCursorVisualVisible = false;
            NotifyLocalToolCursorOverlayInvalidated();
        }

        /// <summary>
        /// Picks the cursor icon by priority. First comes the raster eraser or brush icon, but only
        /// when the pointer does not map onto a pixel of the active raster image. Then the
        /// eyedropper, snip, the link icon when parenting over media, and the connector for arrow
        /// tools unless a link is being dragged. Otherwise it returns null.
        /// </summary>
        private ImageSource? ResolveActiveToolCursorIcon(MainViewModel? vm)
        {
            if (vm == null)
                return null;

            if (vm.IsRasterImageEditMode &&
                vm.RasterPaintSubTool != RasterPaintSubToolKind.Selection)
            {
                var rasterItem = vm.ActiveRasterImageItem;
                var rasterDocument = vm.ActiveRasterDocument;
                if (rasterItem == null ||
                    rasterDocument == null ||
                    !RasterPaintTool.TryMapWorldToPixel(
                        rasterItem,
                        rasterDocument,
                        _lastMouseWorld,
                        out _))
                {
                    return vm.RasterPaintSubTool == RasterPaintSubToolKind.Eraser
                        ? Icons.ToolEraser
                        : Icons.ToolBrush;
                }
            }

            if (vm.EyedropperToolEnabled)
                return Icons.ToolEyedropper;

            if (vm.SnipToolEnabled)
                return Icons.ToolSnip;

            if (vm.ParentingMode.IsActive &&
                IsLocalToolCursorOccludedByMedia())
            {
                return Icons.Link;
            }

            if ((vm.ArrowToolEnabled || IsTemporaryArrowCursorActive(vm)) &&
                !_draggingLink)
            {
                return Icons.ToolConnector;
            }

            return null;
        }

        private void RefreshActiveToolCursorVisual(MainViewModel? vm)
        {
            var iconSource = ResolveActiveToolCursorIcon(vm);
            // A pending item placement takes priority, and the text tool falls back to
            // TextCursorPlacementRequest. When a placement request exists it is drawn instead of
            // the icon.
            var placementRequest = vm?.PendingBoardItemPlacement ??
                (vm?.TextToolEnabled == true ? TextCursorPlacementRequest : null);
            // The visual is cleared when there is nothing to show, when the pointer is missing or
            // outside the canvas, when a cursor override is set, or when a pan, drag or transform
            // is active.
            if ((iconSource == null && placementRequest == null) ||
                !_hasMousePos ||
                !IsScreenPointInsideCanvas(_lastMouseScreen) ||
                Mouse.OverrideCursor != null ||
                _panning ||
                _draggingItem || _boxSelecting || _draggingGroupPolyPoint ||
                _transformDragging || _transformMode != TransformMode.None)
            {
                ClearActiveToolCursorVisual();
                return;
            }

            if (placementRequest != null)
            {
                var placementContext = _activeToolCursorVisual.RenderOpen();
                using (placementContext)
                {
                    // The placement tool draws its retained preview in world space under the
                    // transform. The cursor glyph is then drawn in screen space unless the tool is
                    // sizing an item.
                    var renderer = _toolManager.ActiveTool as BoardItemPlacementTool;
                    if (renderer is not null &&
                        CreateBoardToolContext() is { } retainedPreviewContext)
                    {
                        placementContext.PushTransform(new MatrixTransform(_worldToScreen));
                        renderer.DrawRetainedPreview(retainedPreviewContext, placementContext);
                        placementContext.Pop();
                    }

                    if (renderer?.IsDrawingSizedItem != true)
                    {
                        BoardItemPlacementCursorRenderer.Draw(
                            placementContext,
                            placementRequest,
                            _lastMouseScreen,
                            1d,
                            renderer?.HasNoteParentTarget ?? false);
                    }
                }

                // Records the placement icon for diagnostics. Clearing the mask forces it to be
                // rebuilt the next time an icon cursor is drawn.
                _activeToolCursorIconSource =
                    BoardItemPlacementCursorRenderer.ResolveIconSourceForDiagnostics(placementRequest);
                _activeToolCursorOpacityMask = null;
                _activeToolCursorVisualVisible = true;
                _activeToolCursorVisualUpdateCount++;
                TrackRetainedCompositorFrame();
                return;
            }

            // The icon square's top-left corner sits at the pointer, and each side measures
            // MinimumGridSpacingPixels.
            var cursorRect = new Rect(
                _lastMouseScreen.X,
                _lastMouseScreen.Y,
                MinimumGridSpacingPixels,
                MinimumGridSpacingPixels);
            // The icon colour comes from the application's Brush.Icon resource and falls back to
            // black.
            var cursorBrush = (System.Windows.Application.Current?.TryFindResource("Brush.Icon") as Brush) ?? Brushes.Black;
            // The mask is rebuilt only when the icon changed or was cleared; otherwise the cached
            // frozen brush is reused.
            if (!ReferenceEquals(_activeToolCursorIconSource, iconSource) ||
                _activeToolCursorOpacityMask == null)
            {
                _activeToolCursorOpacityMask = new ImageBrush(iconSource)
                {
                    Stretch = Stretch.Uniform,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top
                };

                if (_activeToolCursorOpacityMask.CanFreeze)
                    _activeToolCursorOpacityMask.Freeze();
            }

            var context = _activeToolCursorVisual.RenderOpen();
            using (context)
            {
                // Using the icon as an opacity mask over a rectangle filled with the theme brush
                // paints the icon's shape in that colour.
                context.PushOpacityMask(_activeToolCursorOpacityMask);
                context.DrawRectangle(cursorBrush, null, cursorRect);
                context.Pop();
            }

            _activeToolCursorIconSource = iconSource;
            _activeToolCursorVisualVisible = true;
            _activeToolCursorVisualUpdateCount++;
            TrackRetainedCompositorFrame();
        }

        /// <summary>
        /// The icon and mask are reset even when the visual is already hidden, so the next refresh
        /// always rebuilds the mask. The visual itself is emptied only when it was shown.
        /// </summary>
        private void ClearActiveToolCursorVisual()
        {
            _activeToolCursorIconSource = null;
            _activeToolCursorOpacityMask = null;

            if (!_activeToolCursorVisualVisible)
                return;

            var context = _activeToolCursorVisual.RenderOpen();
            using (context)
            {
            }

            _activeToolCursorVisualVisible = false;
        }

        internal void RefreshActiveToolCursorVisualForCurrentPointer()
        {
            RefreshActiveToolCursorVisual(ViewModel);
        }

        /// <summary>
        /// Returns the last cached pointer position in world space while it lies inside the canvas.
        /// </summary>
        internal bool TryGetCachedToolPointerWorld(out Point pointerWorld)
        {
            // Returns false with a default point when no pointer is cached or it has left the
            // canvas.
            if (_hasMousePos && IsScreenPointInsideCanvas(_lastMouseScreen))
            {
                pointerWorld = _lastMouseWorld;
                return true;
            }

            pointerWorld = default;
            return false;
        }

        /// <summary>
        /// Lets an active raster paint tool redraw its cursor from the cached pointer. It does
        /// nothing when no tool context is available.
        /// </summary>
        private void RefreshRasterPaintCursorFromState()
        {
            var context = CreateBoardToolContext();
            if (context != null &&
                _toolManager.ActiveTool is RasterPaintTool paint)
            {
                paint.RefreshCursorFromCachedPointer(context);
            }
        }

        /// <summary>
        /// Sets all three pointer fields first, because both refresh calls that follow read them.
        /// The pointer counts as present only while it lies inside the canvas.
        /// </summary>
        internal void RefreshToolCursorForDiagnostics(Point screenPoint)
        {
            _lastMouseScreen = screenPoint;
            _lastMouseWorld = ScreenToWorld(screenPoint);
            _hasMousePos = IsScreenPointInsideCanvas(screenPoint);
            RefreshViewportCursor(screenPoint, true);
            RefreshPenCursorVisual(ViewModel);
        }

        internal void ActivatePenToolFromManager(BoardToolContext context)
        {
            SyncPenToolAvailability(context.ViewModel);
        }

        /// <summary>
        /// Any in-progress or busy stroke is cancelled, and any pending polyline discarded, before
        /// pen availability is re-synced.
        /// </summary>
        internal void DeactivatePenToolFromManager(BoardToolContext context)
        {
            if (IsPenDrawing || IsPenBusy)
                CancelPenStroke();

            CancelPenPolyline();
            SyncPenToolAvailability(context.ViewModel);
        }
    }
}
