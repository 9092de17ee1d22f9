/*
 * Renders one board item into a WPF DrawingContext and keeps a per-item cache of stroke geometry.
 * DrawItemCore works in order: it culls items that are off-screen or smaller than a pixel, and
 * decides whether media-card chrome applies. It then pushes rotation, reflection and opacity,
 * dispatches to a kind-specific renderer, pops those layers in reverse, and draws frames, strike
 * lines and selection outlines on top. DrawNoteItem and DrawStrokeItem are two of those renderers.
 * DrawStrokeItem reads its paths through GetCachedStrokeGeometry, which rebuilds frozen geometry
 * only when the item's StrokeGeometryRevision differs from the stored one. Each Push in this code
 * is matched by a Pop on the same path, so the context stack is balanced on return.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Services;
using InRef.ViewModels;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using TransformGroup = System.Windows.Media.TransformGroup;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Draws one item in world coordinates. childrenByParent and frameBoundsCache are passed
    /// through to GetFrameBounds and DrawGroupItem, so container bounds can be shared across calls
    /// in the same pass.
    /// </summary>
    private void DrawItemCore(DrawingContext dc, MainViewModel vm, ImageItemViewModel item, ViewportState view, Dictionary<Guid, List<ImageItemViewModel>> childrenByParent, Dictionary<Guid, Rect> frameBoundsCache)
    {
        // 只处理画布上的元素
        if (!IsCanvasItem(item)) { return; }
        // Frames and groups get their bounds from GetFrameBounds using the child map and cache;
        // every other kind uses its own WorldBounds.
        Rect worldAabb = item.Kind == ImageItemViewModel.BoardObjectKind.Frame || item.Kind == ImageItemViewModel.BoardObjectKind.Group
            ? GetFrameBounds(item, childrenByParent, frameBoundsCache)
            : item.WorldBounds;
        Rect baseBounds = worldAabb;
        // A media card is an image, video or model whose source is neither missing nor
        // unsupported; missing or unsupported media falls through to the placeholder renderers
        // instead.
        bool canDrawImageCard = item.Kind == ImageItemViewModel.BoardObjectKind.Image && !item.IsMissing && !item.IsUnsupported;
        bool canDrawVideoCard = item.Kind == ImageItemViewModel.BoardObjectKind.Video && !item.IsMissing && !item.IsUnsupported;
        bool canDrawModelCard = item.Kind == ImageItemViewModel.BoardObjectKind.Model && !item.IsMissing && !item.IsUnsupported;
        BitmapSource? snippedVideoFrame = null;
        BitmapSource? modelHostBitmap = null;
        bool useSnippedVideoFrame = false;
        // When a live frame of this video is available for snipping, it replaces the normal
        // bitmap, suppresses video-card chrome, and bypasses the rule that skips the bitmap during
        // inline playback.
        if (canDrawVideoCard && TryGetLiveVideoFrameForSnip(item, out BitmapSource? snippedFrame))
        {
            snippedVideoFrame = snippedFrame;
            useSnippedVideoFrame = true;
        }
        bool mediaCard = canDrawImageCard || canDrawVideoCard || canDrawModelCard;
        // screenSize is the longer side in screen pixels; for example, a 400x300 world rect at
        // scale 0.5 gives 200. Non-media items get MaxValue, so the size thresholds below never
        // hide or cull them.
        double screenSize = mediaCard ? Math.Max(baseBounds.Width, baseBounds.Height) * view.WorldToScreenScale : double.MaxValue;
        // A selected item keeps its chrome even when tiny or during navigation, except while
        // box-selecting or in reference overlay mode.
        bool forceChromeForSelection = item.IsSelected && !_boxSelecting && !IsReferenceOverlayMode;
        bool isNavigationActive = IsNavigationInteractionActive();
        // Video chrome needs a large enough on-screen size and no navigation in progress, unless
        // selection forces it; a snipped live frame or reference overlay mode always disables it.
        bool drawVideoCard = canDrawVideoCard &&
                             !useSnippedVideoFrame &&
                             !IsReferenceOverlayMode &&
                             (forceChromeForSelection ||
                              (!isNavigationActive && screenSize >= vm.Board.Settings.MediaChromeMinScreenPixels));
        bool drawImageTitleBar = canDrawImageCard && item.ImageTitleVisible && !IsReferenceOverlayMode;
        bool drawCardChrome = drawImageTitleBar || drawVideoCard;
        // Card bounds come from GetImageCardBounds only when a title bar or video chrome will
        // actually be drawn; otherwise they are the plain item bounds.
        Rect cardBounds = mediaCard && drawCardChrome ? GetImageCardBounds(baseBounds) : worldAabb;
        // A custom image frame needs the global toggle, a nonzero colour and at least 4 screen
        // pixels of size.
        bool drawCustomImageFrame = item.Kind == ImageItemViewModel.BoardObjectKind.Image && vm.ImageFramesEnabled && item.ImageFrameArgb != 0 && screenSize >= 4;
        // Frames and groups are never rotated here, and rotations of 0.0001 degrees or less count
        // as none, so no transform is pushed for them.
        bool hasRenderTransform = item.Kind != ImageItemViewModel.BoardObjectKind.Frame
                                  && item.Kind != ImageItemViewModel.BoardObjectKind.Group
                                  && Math.Abs(item.Rotation) > 0.0001;
        Rect visualWorldAabb;
        // Images, strokes and non-code text use bounds that include their stroke and frame
        // extents, so outlines at the edge of the screen are not culled early.
        if (item.Kind == ImageItemViewModel.BoardObjectKind.Image || item.Kind == ImageItemViewModel.BoardObjectKind.Stroke || (item.Kind == ImageItemViewModel.BoardObjectKind.Text && !item.IsCodeBlock))
        {
            visualWorldAabb = GetStrokeAwareVisualWorldAabb(item, vm.ImageFramesEnabled);
        }
        else
        {
            // For other kinds: unrotated items use cardBounds; rotated non-media items use
            // RotatedWorldAabb; rotated media rotates cardBounds about the centre of the image
            // rect, the same pivot pushed below, so the title bar is included.
            visualWorldAabb = !hasRenderTransform ? cardBounds : !mediaCard ? item.RotatedWorldAabb : ComputeRotatedAabbAroundPivot(cardBounds, new Point(baseBounds.X + baseBounds.Width * 0.5, baseBounds.Y + baseBounds.Height * 0.5), item.Rotation);
        }

        // Both early returns happen before anything is pushed, so no Pop is owed.
        if (!visualWorldAabb.IntersectsWith(view.VisibleWorldRect)) { return; }
        // Media smaller than one screen pixel is skipped unless selection forces its chrome.
        if (mediaCard && !forceChromeForSelection && screenSize < 1) { return; }

        bool hasVisualRotation = hasRenderTransform;
        if (hasVisualRotation) // 只在有旋转的情况下才创建旋转变换，以及相关的中心位置等信息
        {
            // The pivot is the centre of the item bounds; for example, bounds (100, 50, 200x100)
            // rotate about (200, 100).
            Rect rotationAnchorBounds = item.Kind == ImageItemViewModel.BoardObjectKind.Image
                                        || item.Kind == ImageItemViewModel.BoardObjectKind.Video
                                        || item.Kind == ImageItemViewModel.BoardObjectKind.Model
                ? baseBounds
                : worldAabb;
            double centerX = rotationAnchorBounds.X + rotationAnchorBounds.Width * 0.5;
            double centerY = rotationAnchorBounds.Y + rotationAnchorBounds.Height * 0.5;
            dc.PushTransform(new RotateTransform(item.Rotation, centerX, centerY));
        }

        // A reflection on a non-media item wraps everything it draws. Media reflection is pushed
        // later inside the media branch, so it flips only the bitmap layer and leaves title bars
        // and badges unmirrored.
        bool hasReflectionTransform = item.HasReflection && !mediaCard;
        if (hasReflectionTransform)
        {
            dc.PushTransform(item.CreateReflectionTransform());
        }

        // This opacity covers only the kind-specific content. Frames, split title-bar parts and
        // selection are drawn after its Pop at full opacity, which is why the custom-frame strike
        // line pushes opacity again.
        dc.PushOpacity(item.Opacity);
        // When retained authored content is drawn, every kind-specific branch below is skipped.
        if (TryDrawRetainedAuthoredContent(dc, item, worldAabb))
        {

        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Text)
        {
            DrawTextItem(dc, item, worldAabb);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Icon)
        {
            DrawIconItem(dc, item, worldAabb);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.FlowBox)
        {
            BoardShapeRenderer.DrawFlowBox(dc, item, worldAabb, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Shape)
        {
            BoardShapeRenderer.DrawShape(dc, item, worldAabb, IsEditingTextInPlace(item), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Table)
        {
            // -1 marks no active cell; the row and column are only used when hasActiveCell is
            // true. Highlighting is off in overlay mode and when selection rendering is
            // suppressed.
            int activeCellRow = -1;
            int activeCellColumn = -1;
            bool hasActiveCell = !IsReferenceOverlayMode
                                 && !_suppressSelectionRendering
                                 && TryGetActiveTableCell(item, out activeCellRow, out activeCellColumn);
            BoardTableRenderer.Draw(
                dc,
                item,
                worldAabb,
                view,
                TryFindResource("Token.CornerRadius.Panel") as CornerRadius?,
                BoardTableThemePalette.Resolve(this),
                hasActiveCell,
                activeCellRow,
                activeCellColumn,
                VisualTreeHelper.GetDpi(this).PixelsPerDip,
                ArgbBrushResolver);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Note)
        {
            DrawNoteItem(dc, item, worldAabb);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Stroke)
        {
            DrawStrokeItem(dc, item, worldAabb, view);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Empty)
        {
            DrawEmptyItem(dc, item, worldAabb);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Frame)
        {
            DrawFrameGroupItem(dc, item, worldAabb);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Group)
        {
            DrawGroupItem(dc, item, worldAabb, childrenByParent, frameBoundsCache);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Audio)
        {
            BoardAudioRenderer.Draw(
                dc,
                vm,
                item,
                worldAabb,
                WorldScale,
                VisualTreeHelper.GetDpi(this).PixelsPerDip,
                GetThemeBrush("Brush.ControlBg", GetArgbBrush(0xFF242A32u)),
                GetThemeBrush("Brush.BorderSoft", GetArgbBrush(0xFF596372u)),
                GetThemeBrush("Brush.Icon", GetArgbBrush(0xFFFFFFFFu)),
                ArgbBrushResolver);
        }
        else if (item.IsGauge)
        {
            (string? trackPath, string? fillPath) = vm.CurrentGaugeVoter;
            BoardGaugeRenderer.Draw(dc, item, worldAabb,
                GetThemeBrush("Brush.ControlBg", GetArgbBrush(0xFF242A32u)),
                GetThemeBrush("Brush.IconMuted", GetArgbBrush(0xFF9DA7B6u)),
                GetThemeBrush("Brush.Icon", GetArgbBrush(0xFFFFFFFFu)),
                trackPath, fillPath,
                _gaugeDragItem?.Id == item.Id ? _gaugeDragValue : null);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Interactive)
        {
            BoardInteractiveRenderer.Draw(dc, item, worldAabb, WorldScale,
                GetThemeBrush("Brush.ControlBg", GetArgbBrush(0xFF242A32u)),
                GetThemeBrush("Brush.IconMuted", GetArgbBrush(0xFF9DA7B6u)),
                GetThemeBrush("Brush.Icon", GetArgbBrush(0xFFFFFFFFu)),
                GetThemeBrush("Brush.Accent", GetArgbBrush(0xFF4D8DFFu)),
                ArgbBrushResolver,
                _gaugeDragItem == item ? _gaugeDragValue : null);
        }
        else if (item.IsMissing)
        {
            // Only kinds not handled above reach these two branches, so missing or unsupported
            // media gets a placeholder tile instead of content.
            BoardPlaceholderTileRenderer.DrawMissing(dc, item, worldAabb, WorldScale, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
        else if (item.IsUnsupported)
        {
            BoardPlaceholderTileRenderer.DrawUnsupported(dc, item, worldAabb, WorldScale, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
        else
        {
            // The media reflection wraps both the corner clip and the bitmap, and it is popped
            // only after the clip.
            if (mediaCard && item.HasReflection)
            {
                dc.PushTransform(item.CreateReflectionTransform());
            }

            // Rounded corners are skipped during navigation and for items smaller on screen than
            // RotateHandleGlyphSizePx, where the rounding would hardly show.
            bool clipMediaCorners = (item.Kind == ImageItemViewModel.BoardObjectKind.Image
                                     || item.Kind == ImageItemViewModel.BoardObjectKind.Video)
                                    && vm.ImageRoundedCorners
                                    && !isNavigationActive
                                    && screenSize >= RotateHandleGlyphSizePx;
            if (clipMediaCorners)
            {
                // The radius is 6 world units, clamped to half the shorter side; for example, an
                // 8x10 rect gives a maximum of 4, so the radius becomes 4.
                double radius = 6;
                double maxRadius = Math.Max(0, Math.Min(worldAabb.Width, worldAabb.Height) * 0.5);
                if (radius > maxRadius)
                {
                    radius = maxRadius;
                }

                // With an image title bar, only the bottom corners are rounded, because the top
                // edge meets the bar.
                Geometry clip = drawImageTitleBar ? CreateBottomRoundedMediaClip(worldAabb, radius) : new RectangleGeometry(worldAabb, radius, radius);
                if (!clip.IsFrozen)
                {
                    clip.Freeze();
                }

                dc.PushClip(clip);
            }

            // With the model inspector open and its live frame ready, no bitmap is drawn, leaving
            // the area to the live surface. Otherwise a snipped video frame takes priority over
            // GetBestBitmap.
            BitmapSource? bitmap = canDrawModelCard && item.IsModelInspectorOpen && item.IsModelLiveFrameReady
                ? null
                : snippedVideoFrame ?? item.GetBestBitmap(vm.Streamer, vm.VideoThumbnails, vm.Board.Settings, view);
            if (canDrawModelCard)
            {
                // The model bitmap is kept so the selection step can outline the model's shape.
                modelHostBitmap = bitmap;
            }

            // 对于视频项目，在内联播放期间跳过渲染基础位图，而视频表面会被附加到同一个引用上
            bool shouldSkipBitmap = item.Kind == ImageItemViewModel.BoardObjectKind.Video && item.IsInlineVideoPlaying
                                   && !useSnippedVideoFrame;
            if (bitmap is not null && !shouldSkipBitmap)
            {
                // Warp takes precedence over crop; the warp renderer receives the crop as a
                // normalized rect, with (0,0,1,1) meaning uncropped.
                if (item.IsImage && item.ImageWarp.HasWarp)
                {
                    ImageWarpRenderer.Draw(
                        dc,
                        bitmap,
                        baseBounds,
                        item.HasCrop ? item.CropRectNormalized : new Rect(0, 0, 1, 1),
                        item.ImageWarp.SkewXDegrees,
                        item.ImageWarp.SkewYDegrees,
                        item.ImageWarp.PerspectiveXPercent,
                        item.ImageWarp.PerspectiveYPercent);
                }
                else if (item.Kind == ImageItemViewModel.BoardObjectKind.Image && item.HasCrop)
                {
                    DrawCroppedBitmap(dc, bitmap, baseBounds, item.CropRectNormalized);
                }
                else
                {
                    dc.DrawImage(bitmap, baseBounds);
                }
            }
            else if (canDrawVideoCard && !item.IsInlineVideoPlaying)
            {
                DrawVideoPlaceholder(dc, item, baseBounds); // 视频没有播放时的占位符绘制

            }
            else if (canDrawModelCard && (!item.IsModelInspectorOpen || !item.IsModelLiveFrameReady))
            {
                DrawModelPlaceholder(dc, item, baseBounds);
            }
            else if (item.Kind != ImageItemViewModel.BoardObjectKind.Model || !item.IsModelInspectorOpen)
            {
                dc.DrawRectangle(GetArgbBrush(0x20FFFFFF), null, baseBounds);
            }

            // Tiles are layered over the base bitmap only for untransformed, non-raster-document
            // tiled items above the chrome size threshold that have a manifest and pyramid id.
            // Levels are chosen from the view scale multiplied by the item scale.
            if (item.RasterDocument is null
                && !item.HasCrop
                && !item.ImageWarp.HasWarp
                && item.UseTiles
                && screenSize >= vm.Board.Settings.MediaChromeMinScreenPixels
                && item.Manifest is not null
                && !string.IsNullOrWhiteSpace(item.PyramidId))
            {
                foreach (var kv in item.GetReadyRenderLevels(
                             vm.Streamer,
                             view.WorldToScreenScale * item.Scale,
                             out TilePyramidManifest.Level coarse))
                {
                    BoardPlaceholderTileRenderer.DrawTiles(dc, vm.Streamer, item, kv, view.VisibleWorldRect);
                }
            }

            // Pops happen in reverse push order: first the clip, then the media reflection.
            if (clipMediaCorners)
            {
                dc.Pop();
            }

            if (mediaCard && item.HasReflection)
            {
                dc.Pop();
            }

            // Without a custom frame, the whole title bar is drawn here under the item opacity.
            // With one, it is split so its background goes under the frame and its text on top.
            if (drawImageTitleBar && !drawCustomImageFrame)
            {
                DrawImageTitleBar(dc, vm, item, cardBounds, drawBackground: true, drawText: true);
            }
            else if (drawVideoCard)
            {
                DrawVideoTitleBar(dc, vm, item, cardBounds);
            }

            if (drawVideoCard && !item.IsInlineVideoPlaying)
            {
                DrawVideoPlayBadge(dc, baseBounds);
            }

            // The strike overlay always covers the image. The strike line is drawn here only
            // without a custom frame; otherwise it is drawn later, above the frame.
            if (item.ImageStrikeThrough)
            {
                DrawImageStrikeOverlay(dc, baseBounds);
                if (!drawCustomImageFrame)
                {
                    DrawImageStrikeLine(dc, item, cardBounds);
                }
            }
        }
        // Pops the opacity pushed before the kind dispatch.
        dc.Pop();

        if (hasReflectionTransform)
        {
            dc.Pop();
        }

        if (drawImageTitleBar && drawCustomImageFrame)
        {
            DrawImageTitleBar(dc, vm, item, cardBounds, drawBackground: true, drawText: false);
        }

        // Kinds listed here draw their own outlines, so they get no object frame. Images get only
        // the optional custom frame, models get none, and every other kind gets DrawObjectFrame.
        if ((item.Kind != ImageItemViewModel.BoardObjectKind.Frame
             && item.Kind != ImageItemViewModel.BoardObjectKind.Group
             && item.Kind != ImageItemViewModel.BoardObjectKind.Text
             && item.Kind != ImageItemViewModel.BoardObjectKind.Icon
             && item.Kind != ImageItemViewModel.BoardObjectKind.Note
             && item.Kind != ImageItemViewModel.BoardObjectKind.Stroke
             && item.Kind != ImageItemViewModel.BoardObjectKind.Table
             && !item.IsGauge
             && item.Kind != ImageItemViewModel.BoardObjectKind.Interactive))
        {
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Image)
            {
                if (drawCustomImageFrame)
                {
                    // When a title bar is shown, the custom frame encloses cardBounds so the bar
                    // sits inside the frame.
                    DrawCustomImageFrame(dc, vm, item, drawImageTitleBar ? cardBounds : baseBounds);
                }
            }
            else if (item.Kind != ImageItemViewModel.BoardObjectKind.Model)
            {
                DrawObjectFrame(dc, item, worldAabb);
            }
        }

        // Opacity is pushed again because the earlier opacity layer has already been popped.
        if (item.ImageStrikeThrough && drawCustomImageFrame)
        {
            dc.PushOpacity(item.Opacity);
            DrawImageStrikeLine(dc, item, cardBounds);
            dc.Pop();
        }

        // The title text is drawn last so it sits above the custom frame.
        if (drawImageTitleBar && drawCustomImageFrame)
        {
            DrawImageTitleBar(dc, vm, item, cardBounds, drawBackground: false, drawText: true);
        }

        // Selection is drawn inside the rotation so it turns with the item. The last argument
        // marks whether this item is the board's primary selection.
        if (!IsReferenceOverlayMode && !_suppressSelectionRendering && !_boxSelecting && item.IsSelected)
        {
            Rect selectionFrameBounds = item.Kind == ImageItemViewModel.BoardObjectKind.Image
                                        || item.Kind == ImageItemViewModel.BoardObjectKind.Video
                                        || item.Kind == ImageItemViewModel.BoardObjectKind.Model
                ? baseBounds
                : GetSelectionFrameBounds(item, worldAabb);
            // The model outline follows the captured bitmap, so it is skipped when no bitmap was
            // available.
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Model && modelHostBitmap is not null)
            {
                DrawModelSelectionOutline(dc, item, modelHostBitmap, selectionFrameBounds);
            }
            DrawSelectionFrame(dc, item, selectionFrameBounds, vm.Board.SelectedItem == item);
        }

        if (!IsReferenceOverlayMode && !_suppressSelectionRendering && !_boxSelecting
            && item.IsSelected && item.Kind == ImageItemViewModel.BoardObjectKind.Group && item.IsGroupPolygon)
        {
            DrawGroupPolygonEditHandles(dc, item, worldAabb);
        }

        // The rotation is popped last because it was the first transform pushed.
        if (hasVisualRotation)
        {
            dc.Pop();
        }
    }

    /// <summary>
    /// Draws a sticky note: a rounded body with a folded bottom-right corner, an outline, and its
    /// title text laid out by NoteTextLayout.
    /// </summary>
    private void DrawNoteItem(DrawingContext dc, ImageItemViewModel item, Rect bounds)
    {
        // Multiplies two 0–255 alphas with rounding; for example, 255 and 232 give (59160+127)/255
        // = 232, and 128 and 232 give 116.
        static byte ScaleAlpha(byte baseA, byte targetA)
        {
            return (byte)((baseA * targetA + 127) / 255);
        }

        // Scale is floored at MinimumImageItemScale so line widths, padding and font size do not
        // collapse toward zero.
        double scale = Math.Max(MinimumImageItemScale, item.Scale);
        // A gradient note uses the colour at its midpoint for alpha, outline shade and text
        // contrast.
        uint resolvedTintArgb = item.HasTintGradient
            ? ColorGradientPaint.SampleArgb(item.TintGradientArgb, 0.5)
            : item.TintArgb;
        byte baseA = (byte)((resolvedTintArgb >> 24) & 0xFF);
        byte r = (byte)((resolvedTintArgb >> 16) & 0xFF);
        byte g = (byte)((resolvedTintArgb >> 8) & 0xFF);
        byte b = (byte)(resolvedTintArgb & 0xFF);
        // The body fill's alpha is scaled to 232/255, either by ScaleAlpha or by the gradient
        // brush's opacity argument.
        Brush fill = item.HasTintGradient
            ? ColorGradientPaint.CreateBrush(
                item.TintGradientArgb,
                new Point(0, 0.5),
                new Point(1, 0.5),
                BrushMappingMode.RelativeToBoundingBox,
                232.0 / 255.0)
            : new SolidColorBrush(Color.FromArgb(ScaleAlpha(baseA, 232), r, g, b));
        if (fill.CanFreeze && !fill.IsFrozen) { fill.Freeze(); }
        // The outline is 26 darker per channel, floored at 0, with alpha scaled to 204/255.
        var stroke = new SolidColorBrush(Color.FromArgb(ScaleAlpha(baseA, 204), (byte)Math.Max(0, r - 26), (byte)Math.Max(0, g - 26), (byte)Math.Max(0, b - 26)));
        stroke.Freeze();
        var pen = new Pen(stroke, 1.6 * scale);
        pen.Freeze();

        // For example, at scale 1 a 200x150 note gives size 150 and radius min(10, 37.5) = 10. The
        // fold is 18% of 150 = 27, which lies within [14, 40] and below 45% of the size (67.5), so
        // it stays 27.
        double size = Math.Max(0, Math.Min(bounds.Width, bounds.Height));
        double radius = Math.Min(10 * scale, size * 0.25);
        double foldSize = Math.Clamp(size * 0.18, 14 * scale, 40 * scale);
        foldSize = Math.Min(foldSize, size * 0.45);
        Point foldStart = new(bounds.Right - foldSize, bounds.Bottom);
        Point foldEnd = new(bounds.Right, bounds.Bottom - foldSize);
        Point foldCorner = new(bounds.Right - foldSize, bounds.Bottom - foldSize);

        // The body runs clockwise from the top-left, with three rounded corners. The bottom-right
        // corner is cut diagonally from foldEnd to foldStart and has no arc.
        var body = new StreamGeometry();
        using (StreamGeometryContext ctx = body.Open())
        {
            ctx.BeginFigure(new Point(bounds.Left + radius, bounds.Top), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(bounds.Right - radius, bounds.Top), isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(new Point(bounds.Right, bounds.Top + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(foldEnd, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(foldStart, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(bounds.Left + radius, bounds.Bottom), isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(new Point(bounds.Left, bounds.Bottom - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(bounds.Left, bounds.Top + radius), isStroked: true, isSmoothJoin: true);
            ctx.ArcTo(new Point(bounds.Left + radius, bounds.Top), new Size(radius, radius), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
        }

        body.Freeze();

        // The fold triangle is filled only; its edges are stroked separately by foldLine.
        var foldShadow = new StreamGeometry();
        using (StreamGeometryContext ctx = foldShadow.Open())
        {
            ctx.BeginFigure(foldCorner, isFilled: true, isClosed: true);
            ctx.LineTo(foldEnd, isStroked: false, isSmoothJoin: true);
            ctx.LineTo(foldStart, isStroked: false, isSmoothJoin: true);
        }
        foldShadow.Freeze();

        // An open polyline traces the two inner edges of the fold, from the bottom edge to the
        // corner and up to the right edge.
        var foldLine = new StreamGeometry();
        using (StreamGeometryContext ctx = foldLine.Open())
        {
            ctx.BeginFigure(foldStart, isFilled: false, isClosed: false);
            ctx.LineTo(foldCorner, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(foldEnd, isStroked: true, isSmoothJoin: true);
        }
        foldLine.Freeze();

        // The fold takes the gradient's end colour (t = 1.0), lightened by 18 per channel and
        // capped at 255, with alpha scaled to 176/255.
        uint foldSampleArgb = item.HasTintGradient
            ? ColorGradientPaint.SampleArgb(item.TintGradientArgb, 1.0)
            : resolvedTintArgb;
        var foldFill = new SolidColorBrush(Color.FromArgb(
            ScaleAlpha((byte)(foldSampleArgb >> 24), 176),
            (byte)Math.Min(255, ((foldSampleArgb >> 16) & 0xFF) + 18),
            (byte)Math.Min(255, ((foldSampleArgb >> 8) & 0xFF) + 18),
            (byte)Math.Min(255, (foldSampleArgb & 0xFF) + 18)));
        foldFill.Freeze();

        var foldEdge = new Pen(
            new SolidColorBrush(Color.FromArgb(ScaleAlpha(baseA, 136), (byte)Math.Max(0, r - 38), (byte)Math.Max(0, g - 38), (byte)Math.Max(0, b - 38))),
            1.0 * scale);
        foldEdge.Brush.Freeze();
        foldEdge.Freeze();

        // Draw order: body fill, then the fold, then the outline over both, then the fold edges on
        // top.
        dc.DrawGeometry(fill, null, body);
        dc.DrawGeometry(foldFill, null, foldShadow);
        dc.DrawGeometry(null, pen, body);
        dc.DrawGeometry(null, foldEdge, foldLine);

        // Weighted brightness decides the text colour: 150 or above gives near-black, otherwise
        // white. For example, yellow (255,255,0) scores about 226, so it gets dark text.
        Color textColor = 0.299 * r + 0.587 * g + 0.114 * b >= 150
            ? Color.FromArgb(0xFF, 0x08, 0x08, 0x08)
            : Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
        // During in-place editing, the note shape is drawn but the text is left to the editor.
        if (IsEditingTextInPlace(item))
        {
            return;
        }

        var textBrush = new SolidColorBrush(textColor);
        textBrush.Freeze();

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double textPadding = 14 * scale;
        // The text rect is inset 14·scale from the top-left. Its size comes from NoteTextLayout
        // using unscaled pixel dimensions, then multiplied by scale.
        var textBounds = new Rect(
            bounds.X + textPadding,
            bounds.Y + textPadding,
            NoteTextLayout.GetAvailableTextWidth(item.PixelWidth, item.PixelHeight) * scale,
            NoteTextLayout.GetAvailableTextHeight(item.PixelHeight) * scale);
        var typeface = new Typeface("Segoe UI Semibold");
        double layoutWidth = textBounds.Width;
        double virtualFontSize = ResolveNoteVirtualFontSize(item, pixelsPerDip);
        double fontSize = virtualFontSize * scale;
        FormattedText titleText = NoteTextLayout.CreateFormattedText(
            item.NoteTitleText,
            typeface,
            fontSize,
            textBrush,
            pixelsPerDip,
            layoutWidth);
        titleText.TextAlignment = item.TextAlignment;
        // The height is read before MaxTextHeight is capped, so vertical alignment uses the full
        // laid-out height.
        double textHeight = titleText.Height;
        // The floor of 0.1 keeps the limit positive even when the text area has no height.
        titleText.MaxTextHeight = Math.Max(0.1, textBounds.Height);
        titleText.Trimming = TextTrimming.CharacterEllipsis;
        double originY = NoteTextLayout.ResolveVerticalOrigin(item.NoteVerticalAlignment, textBounds.Top, textBounds.Height, textHeight);
        dc.DrawText(titleText, new Point(textBounds.Left, originY));
    }

    /// <summary>
    /// Draws the cached local-space paths under a scale-and-translate matrix that places local
    /// coordinates at the item's X and Y.
    /// </summary>
    private void DrawStrokeItem(DrawingContext dc, ImageItemViewModel item, Rect bounds, ViewportState view)
    {
        IReadOnlyList<CachedStrokePath> paths = GetCachedStrokeGeometry(item);
        if (paths.Count == 0)
        {
            return;
        }

        // Scale is floored at 0.0001. Stroke width in local units is at least 0.1 and at least
        // 0.25/scale, so it is never thinner than 0.25 world units; for example, scale 0.5 with
        // width 0.2 gives 0.5 local, which is 0.25 world.
        double transformScale = Math.Max(0.0001, item.Scale);
        double strokeWorldWidth = Math.Max(0.25 / transformScale, Math.Max(0.1, item.StrokeWidthPx));

        dc.PushTransform(new MatrixTransform(
            transformScale,
            0,
            0,
            transformScale,
            item.X,
            item.Y));

        foreach (CachedStrokePath strokePath in paths)
        {
            Brush strokeBrush;
            if (item.HasStrokeGradient)
            {
                Point gradientStart = strokePath.Start;
                Point gradientEnd = strokePath.End;

                // For a path whose ends meet, the gradient runs horizontally across its local
                // bounds at mid-height, at least 1 unit wide, so the brush never gets a
                // zero-length axis.
                if ((gradientEnd - gradientStart).LengthSquared < 1e-6)
                {
                    double left = strokePath.LocalBounds.Left;
                    double right = strokePath.LocalBounds.Right;
                    double y = strokePath.LocalBounds.Top + strokePath.LocalBounds.Height * 0.5;
                    gradientStart = new Point(left, y);
                    gradientEnd = new Point(Math.Max(left + 1.0, right), y);
                }

                // Local-space gradient endpoints are scaled with Scale at draw time,
                // which keeps the gradient walk in lockstep with stretches.
                strokeBrush = ColorGradientPaint.CreateBrush(
                    item.StrokeGradientArgb,
                    gradientStart,
                    gradientEnd,
                    BrushMappingMode.Absolute);
            }
            else
            {
                strokeBrush = GetArgbBrush(item.StrokeColorArgb);
            }

            // A single-point path has no line geometry, so it is drawn as a dot whose diameter
            // equals the stroke width.
            if (strokePath.IsPoint)
            {
                dc.DrawEllipse(strokeBrush, null, strokePath.Start, strokeWorldWidth * 0.5, strokeWorldWidth * 0.5);
                continue;
            }

            // Round caps and joins keep freehand strokes smooth at their ends and sharp turns.
            var strokePen = new Pen(strokeBrush, strokeWorldWidth)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
                MiterLimit = 1
            };
            strokePen.Freeze();

            dc.DrawGeometry(null, strokePen, strokePath.Geometry);
        }

        dc.Pop();
    }

    /// <summary>
    /// Returns an item's stroke paths as frozen geometry with local bounds, creating a cache entry
    /// on first request and rebuilding it only when the item's stroke revision changes.
    /// </summary>
    private IReadOnlyList<CachedStrokePath> GetCachedStrokeGeometry(ImageItemViewModel item)
    {
        StrokeGeometryCacheEntry entry = _strokeGeometryCache.GetValue(item, static _ => new StrokeGeometryCacheEntry());
        if (entry.Revision == item.StrokeGeometryRevision)
        {
            return entry.Paths;
        }

        var builtPaths = new List<CachedStrokePath>();
        foreach (IReadOnlyList<Point> path in item.EnumerateStrokeLocalPaths())
        {
            // Empty paths produce no entry, so an item whose paths are all empty yields an empty
            // list and DrawStrokeItem draws nothing.
            if (path.Count == 0)
            {
                continue;
            }

            double minX = path[0].X;
            double minY = path[0].Y;
            double maxX = path[0].X;
            double maxY = path[0].Y;
            for (int index = 1; index < path.Count; index++)
            {
                Point point = path[index];
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }

            // Only paths with two or more points get a StreamGeometry; a single point keeps null
            // geometry and keeps its start and end at the same point.
            StreamGeometry? geometry = null;
            if (path.Count > 1)
            {
                geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    context.BeginFigure(path[0], isFilled: false, isClosed: false);
                    for (int index = 1; index < path.Count; index++)
                    {
                        context.LineTo(path[index], isStroked: true, isSmoothJoin: true);
                    }
                }

                geometry.Freeze();
            }

            builtPaths.Add(new CachedStrokePath(
                geometry,
                path[0],
                path[^1],
                new Rect(new Point(minX, minY), new Point(maxX, maxY))));
        }

        // The revision is stored together with the new paths, so the next call returns them until
        // StrokeGeometryRevision changes.
        entry.Paths = builtPaths;
        entry.Revision = item.StrokeGeometryRevision;
        return builtPaths;
    }
}
