/*
 * Handles interactive scale, rotate, skew and perspective drags on a single selected board item. A
 * mouse-down hit on a handle calls a Begin method, which snapshots the item's starting geometry
 * into shared _transform* fields, opens an edit batch, captures the mouse and builds a drag render
 * cache. Each mouse-move recomputes the item from that snapshot and the current pointer, not from
 * the previous move, so rounding does not accumulate. Mouse-up publishes the final position, ends
 * the batch, releases capture and resets every field, so Begin and Finalize must stay paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models;
using InRef.ViewModels;

using InRef.UI;
using SkiaSharp;

namespace InRef.Controls {
    public sealed partial class BoardCanvas : FrameworkElement {
        /// <summary>
        /// Records the start state and computes the world anchor, the rotated position of the
        /// opposite handle, which UpdateScaleTransform keeps fixed. A text item loses auto-size on
        /// a non-uniform drag unless Shift is held. Start stroke paths are deep-copied so each move
        /// rescales from the originals.
        /// </summary>
        private void BeginScaleTransform(ImageItemViewModel item, Rect bounds, TransformHandle handle, Point mouseWorld) {
            _transformMode = TransformMode.Scale;
            _transformDragging = true;
            _transformItem = item;
            _transformHandle = handle;
            _transformSceneGeometryDirtyItems.Clear();
            _transformStartBoundsWorld = bounds;
            _transformStartX = item.X;
            _transformStartY = item.Y;
            _transformStartScale = item.Scale;
            _transformStartRotation = item.Rotation;
            _transformStartPixelW = item.PixelWidth;
            _transformStartPixelH = item.PixelHeight;
            _transformStartSizeOverride = item.HasVirtualPixelSizeOverride;
            _transformStartTextAutoSize = item.TextAutoSize;
            _transformStartStrokeLocalPaths = item.Kind == ImageItemViewModel.BoardObjectKind.Stroke ? CloneStrokeLocalPaths(item) : null;
            BeginTransformEditBatch();
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Text && handle != TransformHandle.UniformScale && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift)) {
                item.TextAutoSize = false;
            }

            var (minWorldW, minWorldH) = GetMinWorldSize(item);
            _transformMinWorldW = minWorldW;
            _transformMinWorldH = minWorldH;
            var width = bounds.Width;
            var height = bounds.Height;
            var centerWorld = new Point(bounds.X + (width * 0.5d), bounds.Y + (height * 0.5d));
            _transformCenterWorld = centerWorld;
            var oppositePoint = HandleLocalPoint(OppositeHandle(handle), width, height);
            var anchorOpposite = new Point(bounds.X + oppositePoint.X, bounds.Y + oppositePoint.Y);
            // Rotations within 0.0001 degrees are treated as zero, skipping the trigonometry.
            var anchorWorld = Math.Abs(item.Rotation) > 0.0001d
                ? RotateAround(anchorOpposite, centerWorld, item.Rotation)
                : anchorOpposite;
            _transformAnchorWorld = anchorWorld;
            var handlePoint = HandleLocalPoint(handle, width, height);
            var draggedHandleWorld = new Point(bounds.X + handlePoint.X, bounds.Y + handlePoint.Y);
            var draggedHandleWorldRotated = Math.Abs(item.Rotation) > 0.0001d
                ? RotateAround(draggedHandleWorld, centerWorld, item.Rotation)
                : draggedHandleWorld;
            // Difference, in the item's unrotated frame, between where the pointer grabbed and the
            // exact handle point. It is subtracted on every move so the handle does not jump under
            // the cursor on the first move.
            _transformPointerGrabOffsetLocal = RotateVector(mouseWorld - anchorWorld, -DegToRad(item.Rotation)) - RotateVector(draggedHandleWorldRotated - anchorWorld, -DegToRad(item.Rotation));

            if (ViewModel != null) {
                TryBuildItemDragRenderCache(ViewModel, [item]);
            }
            CaptureMouse();
            Mouse.OverrideCursor = CursorForScaleHandle(handle, item.Rotation);
            RefreshBoardInteractionStatus();
        }

        /// <summary>
        /// Stores the item's center and the pointer's starting angle around it.
        /// UpdateRotateTransform adds the angle change since this moment to the start rotation.
        /// </summary>
        private void BeginRotateTransform(ImageItemViewModel item, Rect bounds, Point mouseWorld) {
            _transformMode = TransformMode.Rotate;
            _transformDragging = true;
            _transformItem = item;
            _transformHandle = TransformHandle.Rotate;
            _transformSceneGeometryDirtyItems.Clear();
            _transformStartBoundsWorld = bounds;
            _transformStartX = item.X;
            _transformStartY = item.Y;
            _transformStartScale = item.Scale;
            _transformStartRotation = item.Rotation;
            _transformStartPixelW = item.PixelWidth;
            _transformStartPixelH = item.PixelHeight;
            _transformStartSizeOverride = item.HasVirtualPixelSizeOverride;
            _transformStartTextAutoSize = item.TextAutoSize;
            _transformStartStrokeLocalPaths = null;
            BeginTransformEditBatch();
            _transformCenterWorld = new Point(bounds.X + (bounds.Width * 0.5d), bounds.Y + (bounds.Height * 0.5d));
            _transformRotateStartAngleRad = Math.Atan2(mouseWorld.Y - _transformCenterWorld.Y, mouseWorld.X - _transformCenterWorld.X);
            if (ViewModel != null) {
                TryBuildItemDragRenderCache(ViewModel, [item]);
            }
            CaptureMouse();
            Mouse.OverrideCursor = Cursors.Hand;
            RefreshBoardInteractionStatus();
        }

        /// <summary>
        /// Deep copy with empty or null paths dropped. ApplyStrokeNonUniformResizeFromStart then
        /// always scales from this untouched start geometry.
        /// </summary>
        private static List<List<Point>> CloneStrokeLocalPaths(ImageItemViewModel item) {
            return item.EnumerateStrokeLocalPaths()
                .Where(path => path is not null && path.Count > 0)
                .Select(path => path.Select(point => new Point(point.X, point.Y)).ToList())
                .ToList();
        }

        /// <summary>
        /// Rescales each point by new over start pixel size per axis. Example: start 200x100 and
        /// new 300x50 give factors 1.5 and 0.5, so (10,20) becomes (15,10). If no non-empty path
        /// remains, the item is left unchanged, including its virtual size.
        /// </summary>
        private static void ApplyStrokeNonUniformResizeFromStart(
            ImageItemViewModel item,
            IReadOnlyList<IReadOnlyList<Point>> startPaths,
            int startPixelWidth,
            int startPixelHeight,
            int newPixelWidth,
            int newPixelHeight) {
            if (startPaths is null || startPaths.Count == 0) {
                return;
            }

            // Math.Max(1d, ...) keeps a zero start size from dividing by zero.
            var scaleX = newPixelWidth / Math.Max(1d, startPixelWidth);
            var scaleY = newPixelHeight / Math.Max(1d, startPixelHeight);
            var recalculatedPaths = new List<List<Point>>(startPaths.Count);
            foreach (var path in startPaths) {
                if (path is null || path.Count == 0) {
                    continue;
                }

                var remapped = new List<Point>(path.Count);
                foreach (var point in path) {
                    remapped.Add(new Point(point.X * scaleX, point.Y * scaleY));
                }

                if (remapped.Count > 0) {
                    recalculatedPaths.Add(remapped);
                }
            }

            if (recalculatedPaths.Count == 0) {
                return;
            }

            item.SetStrokeLocalPaths(recalculatedPaths);
            item.SetVirtualPixelSize(newPixelWidth, newPixelHeight);
        }

        /// <summary>
        /// Turns the pointer into a new size in the item's unrotated frame, applies minimums and
        /// either a uniform scale or a virtual pixel resize. It then repositions the item so the
        /// anchor stays where it was at the start.
        /// </summary>
        private void UpdateScaleTransform(Point mouseWorld) {
            if (_transformItem is null) {
                return;
            }

            var item = _transformItem;
            var startBounds = _transformStartBoundsWorld;
            // Floors keep the uniform factors below from dividing by zero on a degenerate start
            // box.
            var startWidth = Math.Max(0.0001d, startBounds.Width);
            var startHeight = Math.Max(0.0001d, startBounds.Height);
            var rotationRad = DegToRad(_transformStartRotation);
            // True for a corner handle on an Image item ("is" binds tighter than &&), so corner
            // drags of images always keep proportions.
            var imageCornerDrag = _transformHandle is TransformHandle.TopLeft or TransformHandle.TopRight or TransformHandle.BottomRight or TransformHandle.BottomLeft &&
                item.Kind is ImageItemViewModel.BoardObjectKind.Image;
            var preserveUniform = _transformHandle == TransformHandle.UniformScale
                || imageCornerDrag
                || Keyboard.IsKeyDown(Key.LeftShift)
                || Keyboard.IsKeyDown(Key.RightShift);

            // Content-aware snap (lite): in axis-aligned mode, snap the dragged edge to a
            // detected segmentation-region boundary that lies within a small screen-pixel window.
            if (ViewModel != null
                && ViewModel.Board.Settings.SnapEnabled
                && Math.Abs(rotationRad) < 1e-5d) {
                // Only the deepest group under the pointer with RectGrid segmentation enabled is a
                // snap target.
                var scene = QuerySceneItemsNearPoint(ViewModel.Board, mouseWorld, 64);
                var childByParent = GetSceneChildrenByParent(ViewModel.Board);
                var boundsById = new Dictionary<Guid, Rect>();
                if (TryGetDeepestGroupAtPoint(scene, mouseWorld, childByParent, boundsById, out var hitGroup, out var hitBounds)
                    && hitGroup!.GroupSegmentation is not null
                    && hitGroup.GroupSegmentation.Enabled
                    && hitGroup.GroupSegmentation.Mode == ViewModels.GroupSegmentationSettings.SegmentationMode.RectGrid) {
                    // Every handle except Top and Bottom may snap horizontally, and every handle
                    // except Left and Right may snap vertically.
                    var snapHorizontal = _transformHandle is TransformHandle.TopLeft or TransformHandle.Left or TransformHandle.BottomLeft
                        or TransformHandle.TopRight or TransformHandle.Right or TransformHandle.BottomRight or TransformHandle.UniformScale;
                    var snapVertical = _transformHandle is TransformHandle.TopLeft or TransformHandle.Top or TransformHandle.TopRight
                        or TransformHandle.BottomLeft or TransformHandle.Bottom or TransformHandle.BottomRight or TransformHandle.UniformScale;
                    var baseStep = ViewModel.Board.Settings.ShowGrid
                        ? Math.Max(SmoothZoomSnapLogScale, ViewModel.Board.Settings.GridStep)
                        : Math.Max(SmoothZoomSnapLogScale, ViewModel.Board.Settings.SnapStep);
                    // Threshold in world units is the larger of about 4 screen pixels and half the
                    // grid or snap step. Example: zoom 2 and step 10 give max(2, 5) = 5.
                    var zoomAwareThreshold = Math.Max(4.0 / Math.Max(SmoothZoomSnapLogScale, WorldScale), baseStep * 0.5);
                    if (TrySnapPointToGroupSegmentationAxes(hitGroup, hitBounds, hitGroup.GroupSegmentation!, mouseWorld, snapHorizontal, snapVertical, zoomAwareThreshold, out var snapped)) {
                        // The snapped point replaces the pointer before it is converted into the
                        // local frame, so the rest of the method works from the snapped position.
                        mouseWorld = snapped;
                    }
                }
            }
            // Pointer relative to the anchor with the start rotation removed. Because the anchor
            // is the opposite corner or edge, sizes are plain coordinates.
            var mouseLocal = RotateVector(mouseWorld - _transformAnchorWorld, -rotationRad) - _transformPointerGrabOffsetLocal;
            var rawWidth = startWidth;
            var rawHeight = startHeight;
            // The sign depends on which side of the anchor the handle lies. Example: with
            // BottomRight and local (150,80), the size is 150x80. TopLeft sees negative
            // coordinates, so they are negated. Edge handles keep the other axis at its start
            // size.
            switch (_transformHandle) {
                case TransformHandle.TopLeft:
                    rawWidth = -mouseLocal.X;
                    rawHeight = -mouseLocal.Y;
                    break;
                case TransformHandle.Top:
                    rawWidth = startWidth;
                    rawHeight = -mouseLocal.Y;
                    break;
                case TransformHandle.TopRight:
                    rawWidth = mouseLocal.X;
                    rawHeight = -mouseLocal.Y;
                    break;
                case TransformHandle.Right:
                    rawWidth = mouseLocal.X;
                    rawHeight = startHeight;
                    break;
                case TransformHandle.BottomRight:
                case TransformHandle.UniformScale:
                    rawWidth = mouseLocal.X;
                    rawHeight = mouseLocal.Y;
                    break;
                case TransformHandle.Bottom:
                    rawWidth = startWidth;
                    rawHeight = mouseLocal.Y;
                    break;
                case TransformHandle.BottomLeft:
                    rawWidth = -mouseLocal.X;
                    rawHeight = mouseLocal.Y;
                    break;
                case TransformHandle.Left:
                    rawWidth = -mouseLocal.X;
                    rawHeight = startHeight;
                    break;
            }

            var (minWorldW, minWorldH) = GetMinWorldSize(item);
            // The minimum captured at begin is combined with the current one, and the larger wins.
            if (_transformMode == TransformMode.Scale && ReferenceEquals(_transformItem, item)) {
                minWorldW = Math.Max(minWorldW, _transformMinWorldW);
                minWorldH = Math.Max(minWorldH, _transformMinWorldH);
            }

            var newWidth = rawWidth;
            var newHeight = rawHeight;

            if (preserveUniform) {
                var uniformWidthFactor = newWidth / startWidth;
                var uniformHeightFactor = newHeight / startHeight;
                // Edge handles follow their own axis. Corners use whichever factor departs more
                // from 1. Example: start 100x50 and raw 130x55 give 1.3 and 1.1, so 1.3 is chosen
                // and the size becomes 130x65.
                var factor = _transformHandle switch {
                    TransformHandle.Right or TransformHandle.Left => uniformWidthFactor,
                    TransformHandle.Top or TransformHandle.Bottom => uniformHeightFactor,
                    _ => Math.Abs(uniformWidthFactor - 1d) >= Math.Abs(uniformHeightFactor - 1d) ? uniformWidthFactor : uniformHeightFactor,
                };
                // The factor is floored so both axes respect their minimums together, keeping the
                // ratio intact.
                factor = Math.Max(Math.Max(minWorldW / startWidth, minWorldH / startHeight), factor);
                newWidth = startWidth * factor;
                newHeight = startHeight * factor;
            }

            // Dragging past the anchor gives a negative raw size. The clamp pins it at the minimum
            // instead of flipping the item.
            newWidth = Math.Max(minWorldW, newWidth);
            newHeight = Math.Max(minWorldH, newHeight);

            var finalWidth = newWidth;
            var finalHeight = newHeight;
            // Uniform path: only Scale changes, clamped to the item scale limits. Final size is
            // then recomputed from the clamped scale so positioning matches the real size.
            if (preserveUniform || !SupportsNonUniformVirtualResize(item)) {
                var uniformWidthFactor = finalWidth / Math.Max(1d, item.PixelWidth);
                var uniformHeightFactor = finalHeight / Math.Max(1d, item.PixelHeight);
                var uniformFactor = _transformHandle switch {
                    TransformHandle.Right or TransformHandle.Left => uniformWidthFactor,
                    TransformHandle.Top or TransformHandle.Bottom => uniformHeightFactor,
                    _ => Math.Max(uniformWidthFactor, uniformHeightFactor),
                };
                uniformFactor = Math.Clamp(uniformFactor, MinimumImageItemScale, MaximumImageItemScale);
                item.Scale = uniformFactor;
                finalWidth = item.PixelWidth * item.Scale;
                finalHeight = item.PixelHeight * item.Scale;
            } else {
                var scale = Math.Max(0.0001d, item.Scale);
                var newPixelWidth = (int)Math.Max(1d, Math.Round(finalWidth / scale));
                var newPixelHeight = (int)Math.Max(1d, Math.Round(finalHeight / scale));
                // Strokes are rescaled from the start snapshot, not from the previous move's
                // paths.
                if (item.Kind == ImageItemViewModel.BoardObjectKind.Stroke && _transformStartStrokeLocalPaths is not null) {
                    ApplyStrokeNonUniformResizeFromStart(
                        item,
                        _transformStartStrokeLocalPaths,
                        _transformStartPixelW,
                        _transformStartPixelH,
                        newPixelWidth,
                        newPixelHeight);
                } else {
                    item.SetVirtualPixelSize(newPixelWidth, newPixelHeight);
                }

                finalWidth = newPixelWidth * scale;
                finalHeight = newPixelHeight * scale;
            }
            // Places the opposite handle at the new size, rotates its offset from the center, and
            // subtracts it from the anchor to find the new center. The anchor therefore stays
            // fixed in world space under any rotation.
            var handlePoint = HandleLocalPoint(OppositeHandle(_transformHandle), finalWidth, finalHeight);
            var handleLocalOffset = RotateVector(new Vector(handlePoint.X - (finalWidth * 0.5d), handlePoint.Y - (finalHeight * 0.5d)), rotationRad);
            var handleWorld = new Point(_transformAnchorWorld.X - handleLocalOffset.X, _transformAnchorWorld.Y - handleLocalOffset.Y);
            var centerWorld = new Point(handleWorld.X, handleWorld.Y);
            // X and Y are the top-left of the unrotated box, so half the size is subtracted from
            // the center. SetInteractionPosition is published only on mouse-up.
            item.SetInteractionPosition(centerWorld.X - (finalWidth * 0.5d), centerWorld.Y - (finalHeight * 0.5d));
            // Fixed-size text may need its box grown to fit the content after a resize.
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Text && !item.TextAutoSize) {
                AutoExpandTextBounds(item);
            }
        }

        /// <summary>
        /// Rotation equals the start rotation plus the change in pointer angle around the fixed
        /// center. Example: start 10 degrees and a 100-degree sweep give 110. With Shift held it
        /// snaps to multiples of 15, giving 105.
        /// </summary>
        private void UpdateRotateTransform(Point mouseWorld) {
            if (_transformItem is null) {
                return;
            }

            var item = _transformItem;
            var center = _transformCenterWorld;
            var currentAngle = Math.Atan2(mouseWorld.Y - center.Y, mouseWorld.X - center.X);
            var rotationDeltaDeg = (currentAngle - _transformRotateStartAngleRad) * (180d / Math.PI);
            var rotation = _transformStartRotation + rotationDeltaDeg;
            var snap = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            if (snap) {
                // Math.Round uses banker's rounding, so an exact half step such as 7.5 rounds to
                // the even multiple.
                rotation = Math.Round(rotation / 15d) * 15d;
            }

            while (rotation <= -180d) rotation += 360d;
            while (rotation > 180d) rotation -= 360d;
            item.Rotation = rotation;
        }

        /// <summary>
        /// Draws a stem from the top-center of the bounds to a circle holding the rotate icon.
        /// Sizes are divided by zoom so the handle keeps a constant screen size.
        /// </summary>
        private void DrawRotateHandle(DrawingContext dc, Rect bounds, bool locked) {
            EnsureFrameResources();
            var zoom = Math.Max(SmoothZoomSnapLogScale, WorldScale);
            var handlePoint = GetRotateHandlePoint(bounds);
            var boundsCenterTop = new Point(bounds.X + (bounds.Width / 2d), bounds.Y);
            // A locked item is never shown as active, even while hovered.
            var isActive = !locked && (_hoverTransformHandle == TransformHandle.Rotate || (_transformDragging && _transformHandle == TransformHandle.Rotate));
            var fillBrush = locked
                ? _handleFillLocked!
                : isActive ? _handleFillActive! : _handleFill!;
            // When active, the glyph takes the normal fill color to contrast with the active fill.
            var glyphBrush = isActive ? _handleFill! : _handleGlyph!;
            var pen = locked ? _penHandleLocked! : _penHandle!;
            // The stem ends at the bottom edge of the circle rather than its center.
            var stemEnd = new Point(handlePoint.X, handlePoint.Y + (RotateHandleRadiusPx / zoom));
            dc.DrawLine(pen, boundsCenterTop, stemEnd);
            dc.DrawEllipse(fillBrush, pen, handlePoint, RotateHandleRadiusPx / zoom, RotateHandleRadiusPx / zoom);
            var glyphSize = RotateHandleGlyphSizePx / zoom;
            var glyphRect = new Rect(
                handlePoint.X - (glyphSize / 2d),
                handlePoint.Y - (glyphSize / 2d),
                glyphSize,
                glyphSize);
            // The icon is used as an opacity mask, so the glyph is drawn in glyphBrush's color
            // instead of the bitmap's own colors.
            var mask = new ImageBrush(Icons.ToolbarRotate) {
                Stretch = Stretch.Uniform,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center,
            };
            if (mask.CanFreeze) {
                mask.Freeze();
            }

            // PushOpacityMask must be matched by the Pop below, or the mask would apply to
            // everything drawn afterwards.
            dc.PushOpacityMask(mask);
            dc.DrawRectangle(glyphBrush, null, glyphRect);
            dc.Pop();
        }

        /// <summary>
        /// Returns true when the press started a transform. Feedback-note and link transforms take
        /// priority over the selected item. Any other active drag blocks all of them.
        /// </summary>
        private bool TryBeginTransformToolMouseDown(MouseButtonEventArgs e, BoardViewModel board, Point screen, Point world) {
            if (_draggingLink || _draggingItem || _boxSelecting) {
                return false;
            }

            if (TryBeginSelectedFeedbackNoteTransform(board, world)) {
                e.Handled = true;
                return true;
            }

            if (TryBeginSelectedLinkTransform(board, world)) {
                e.Handled = true;
                return true;
            }

            // Frames, groups and effectively locked items cannot be transformed here.
            var item = board.SelectedItem;
            if (item is not null
                && item.IsSelected
                && !IsTransformEffectivelyLocked(item)
                && item.Kind != ImageItemViewModel.BoardObjectKind.Frame
                && item.Kind != ImageItemViewModel.BoardObjectKind.Group) {
                // Handles are hit-tested on the selection frame, but the transform starts from the
                // item's own world bounds.
                var frameBounds = GetSelectionFrameBounds(item, item.WorldBounds);
                var itemBounds = item.WorldBounds;
                // Alt is passed to the scale-handle hit test.
                var preserveAspectModifier = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
                if (_transformMode == TransformMode.Scale
                    && TryHitScaleHandle(item, frameBounds, world, preserveAspectModifier, includeUniform: true, out var handle)
                    && handle != TransformHandle.None) {
                    BeginScaleTransform(item, itemBounds, handle, world);
                    e.Handled = true;
                    return true;
                }

                if (_transformMode == TransformMode.Rotate
                    && TryHitRotateHandle(item, frameBounds, world)) {
                    BeginRotateTransform(item, itemBounds, world);
                    e.Handled = true;
                    return true;
                }

                // Skew and perspective apply only to images and hand the drag to
                // _imageWarpInteraction instead of the scale/rotate fields.
                if ((_transformMode == TransformMode.Skew || _transformMode == TransformMode.Perspective)
                    && item.IsImage
                    && InRef.Tools.Transform.ImageWarpHandleGeometry.TryHit(item, itemBounds, WorldScale, _transformMode == TransformMode.Perspective, world, out var warpHandle)) {
                    _transformDragging = true;
                    _transformItem = item;
                    _imageWarpHandle = warpHandle;
                    _imageWarpInteraction.Begin(item, itemBounds, world, _transformMode == TransformMode.Perspective, warpHandle);
                    BeginTransformEditBatch();
                    if (ViewModel != null) {
                        TryBuildItemDragRenderCache(ViewModel, [item]);
                    }
                    CaptureMouse();
                    Mouse.OverrideCursor = InRef.Tools.Transform.ImageWarpHandleGeometry.CursorFor(warpHandle, _transformMode == TransformMode.Perspective);
                    RefreshBoardInteractionStatus();
                    e.Handled = true;
                    return true;
                }
            }

            // A press that hits no handle leaves the transform tool and returns false so ordinary
            // mouse handling runs.
            if (_transformMode != TransformMode.None) {
                DeactivateTransformTool(clearInvokeKey: false);
                RefreshViewportCursor(screen);
                InvalidateVisual();
            }

            return false;
        }

        /// <summary>
        /// Runs only while a transform drag is active and the left button is still down. Otherwise
        /// it returns false so other move handling can run.
        /// </summary>
        private bool TryUpdateTransformToolMouseMove(MouseEventArgs e) {
            if (TryUpdateSelectedFeedbackNoteTransform(e)) {
                return true;
            }

            if (TryUpdateSelectedLinkTransform(e)) {
                return true;
            }

            if (!_transformDragging
                || _transformItem is null
                || e.LeftButton != MouseButtonState.Pressed) {
                return false;
            }

            var mouseWorld = ScreenToWorld(e.GetPosition(this));
            if (_transformMode == TransformMode.Scale) {
                UpdateScaleTransform(mouseWorld);
            } else if (_transformMode == TransformMode.Rotate) {
                UpdateRotateTransform(mouseWorld);
            } else if (_transformMode is TransformMode.Skew or TransformMode.Perspective) {
                _imageWarpInteraction.Update(mouseWorld, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            }
            // Geometry is flushed before redraw. If the retained drag visual cannot be updated,
            // the whole control is invalidated.
            FlushTransformSceneGeometry();
            if (!UpdateItemDragRetainedVisual()) {
                InvalidateVisual();
            }
            NotifyVideoForegroundGeometryInvalidated();
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Order matters: geometry is flushed and the position published before the render cache is
        /// cleared and the batch ended, so the batch includes the final state.
        /// </summary>
        private bool TryFinalizeTransformToolMouseUp(MouseButtonEventArgs e) {
            if (TryFinalizeSelectedFeedbackNoteTransform(e)) {
                return true;
            }

            if (TryFinalizeSelectedLinkTransform(e)) {
                return true;
            }

            if (!_transformDragging
                || _transformItem is null
                || e.ChangedButton != MouseButton.Left) {
                return false;
            }

            FlushTransformSceneGeometry();
            // Publishes the position that was only set as an interaction position during the drag.
            _transformItem.PublishInteractionPosition();
            _transformSceneGeometryDirtyItems.Clear();
            ClearItemDragRenderCache();
            _transformDragging = false;
            if (_transformItem.Kind == ImageItemViewModel.BoardObjectKind.Text && !_transformItem.TextAutoSize) {
                AutoExpandTextBounds(_transformItem);
            }
            if (IsMouseCaptured) {
                ReleaseMouseCapture();
            }
            Mouse.OverrideCursor = null;
            EndTransformEditBatch();
            _imageWarpInteraction.Clear();
            // Every transform field is reset so the next Begin starts clean and later moves are
            // ignored.
            _transformItem = null;
            _transformHandle = TransformHandle.None;
            _imageWarpHandle = InRef.Tools.Transform.ImageWarpHandle.None;
            _transformMode = TransformMode.None;
            _transformStartStrokeLocalPaths = null;
            _transformPointerGrabOffsetLocal = default;
            _transformInvokeKey = Key.None;
            DeactivateBoardTransformTool();
            RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null);
            RefreshBoardInteractionStatus();
            InvalidateVisual();
            e.Handled = true;
            return true;
        }
    }

}
