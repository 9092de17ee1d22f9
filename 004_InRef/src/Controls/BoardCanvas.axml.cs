/*
 * Draws the selection and frame chrome for board items and hosts a few canvas commands and
 * keyboard helpers. The two Ensure methods rebuild frozen pens and brushes only when the zoom
 * scale or the theme colors they compare have changed. The Draw methods call them first and then
 * read the cached fields. Model selections get a silhouette outline bitmap from
 * CreateModelSilhouetteOutline, requested asynchronously and drawn once it is ready. The remaining
 * methods forward selection and shortcut commands to the view model or cancel in-progress gestures
 * when focus leaves.
 */
using InRef.Services;
using InRef.Tools;
using InRef.Tools.Raster;
using InRef.Tools.Transform;
using InRef.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Builds or reuses the frame, selection and handle pens. The cache key is the clamped zoom
    /// plus four theme colors, and a null _penFrame forces the first build. Every resource is
    /// frozen, so it can be shared between draws without change tracking.
    /// </summary>
    private void EnsureFrameResources()
    {
        // The zoom is floored at SmoothZoomSnapLogScale, so the widths divided by it below stay
        // finite and bounded as zoom approaches zero.
        double zoomLog = Math.Max(SmoothZoomSnapLogScale, WorldScale);

        Color borderColor = GetThemeColor("Brush.BorderSoft", Color.FromRgb(0x66, 0x6C, 0x76));
        Color mutedColor = GetThemeColor("Brush.TextMuted", Color.FromRgb(0xAA, 0xAA, 0xAA));
        Color selectionColor = GetThemeColor("Brush.SelectionBorder", Color.FromRgb(0x33, 0xAA, 0xFF));
        Color controlColor = GetThemeColor("Brush.ControlBg", Color.FromRgb(0x1E, 0x1E, 0x1E));

        // The 1e-9 tolerance treats float noise in the zoom as no change, so pens are not rebuilt
        // on every frame.
        if (Math.Abs(zoomLog - _framePenScaleCache) < 0.000000001
            && borderColor == _frameBorderColorCache
            && mutedColor == _frameMutedColorCache
            && selectionColor == _frameSelectionColorCache
            && controlColor == _frameControlColorCache
            && _penFrame != null)
        {
            return;
        }

        _framePenScaleCache = zoomLog;
        _frameBorderColorCache = borderColor;
        _frameMutedColorCache = mutedColor;
        _frameSelectionColorCache = selectionColor;
        _frameControlColorCache = controlColor;

        // Frame pens keep a constant width of 1, while selection and handle widths shrink with
        // zoom. At zoom 2, thickWidth is 2/2 = 1 and selStrokeWidth is 0.5. At zoom 0.5 they are 4
        // and 2.
        double strokeWidth = 1.0;
        double selStrokeWidth = 1.0 / zoomLog;
        double thickWidth = 2.0 / zoomLog;

        var borderBrush = new SolidColorBrush(Color.FromArgb(136, borderColor.R, borderColor.G, borderColor.B));
        borderBrush.Freeze();
        var mutedBrush = new SolidColorBrush(Color.FromArgb(136, mutedColor.R, mutedColor.G, mutedColor.B));
        mutedBrush.Freeze();
        var dash = new DashStyle(new double[] { 2, 2 }, 0);
        dash.Freeze();
        _penFrame = new Pen(borderBrush, strokeWidth);
        _penFrame.Freeze();
        _penFrameLocked = new Pen(mutedBrush, strokeWidth) { DashStyle = (dash) };
        _penFrameLocked.Freeze();
        // These per-color pen caches are emptied whenever the shared pens are rebuilt, so their
        // entries are recreated against the new scale and colors.
        _flowBoxBorderPenCache.Clear();
        _segmentationPenCache.Clear();

        var selBrush = new SolidColorBrush(Color.FromArgb(242, selectionColor.R, selectionColor.G, selectionColor.B));
        selBrush.Freeze();
        var selMuted = new SolidColorBrush(Color.FromArgb(204, mutedColor.R, mutedColor.G, mutedColor.B));
        selMuted.Freeze();
        var selDash = new DashStyle(new double[] { 4, 2 }, 0);
        selDash.Freeze();
        _penSelected = new Pen(selBrush, thickWidth);
        _penSelected.Freeze();
        _penSelectedLocked = new Pen(selMuted, thickWidth) { DashStyle = (selDash) };
        _penSelectedLocked.Freeze();

        _handleFill = new SolidColorBrush(Color.FromArgb(250, controlColor.R, controlColor.G, controlColor.B));
        _handleFill.Freeze();
        // The active handle fill and the glyph brush are the same frozen selection brush instance,
        // not copies.
        _handleFillActive = selBrush;
        _handleGlyph = selBrush;
        _handleFillLocked = new SolidColorBrush(Color.FromArgb(238, borderColor.R, borderColor.G, borderColor.B));
        _handleFillLocked.Freeze();
        _penHandle = new Pen(selBrush, selStrokeWidth);
        _penHandle.Freeze();
        _penHandleLocked = new Pen(selMuted, selStrokeWidth);
        _penHandleLocked.Freeze();
    }

    private static SolidColorBrush FrozenBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Builds or reuses the link and port pens. worldScaleOverride lets a caller size them for a
    /// scale other than the current WorldScale. The cache compares the clamped scale, the text,
    /// control and border colors, and the presence of the four key resources.
    /// </summary>
    private void EnsureLinkResources(double? worldScaleOverride = null)
    {
        double zoomLog = Math.Max(SmoothZoomSnapLogScale, worldScaleOverride ?? WorldScale);

        Color textColor = GetThemeColor("Brush.Text", Color.FromRgb(0xE6, 0xE6, 0xE6));
        Color controlColor = GetThemeColor("Brush.ControlBg", Color.FromRgb(0x24, 0x24, 0x24));
        Color borderColor = GetThemeColor("Brush.Border", Color.FromRgb(0x60, 0x60, 0x60));
        Color accentColor = GetThemeColor("Brush.Accent", Color.FromRgb(0xFF, 0xC8, 0x40));

        if (Math.Abs(zoomLog - _linkPenScaleCache) < 0.000000001
            && textColor == _linkTextColorCache
            && controlColor == _linkControlColorCache
            && borderColor == _linkBorderColorCache
            && _penLink != null && _penPort != null && _brushPort != null && _brushPortHover != null)
        {
            return;
        }

        _linkPenScaleCache = zoomLog;
        _linkTextColorCache = textColor;
        _linkControlColorCache = controlColor;
        _linkBorderColorCache = borderColor;

        // At zoom 2 a link is 1 world unit wide and a selected link is 1.5, so selected links stay
        // visibly thicker at every zoom.
        double linkW = 2.0 / zoomLog;
        double linkSelectedW = 3.0 / zoomLog;

        var linkBrush = FrozenBrush(Color.FromArgb(220, textColor.R, textColor.G, textColor.B));
        var linkSelectedBrush = FrozenBrush(Color.FromArgb(0xff, accentColor.R, accentColor.G, accentColor.B));

        _penLink = new Pen(linkBrush, linkW);
        _penLink.Freeze();

        _penLinkSelected = new Pen(linkSelectedBrush, linkSelectedW);
        _penLinkSelected.Freeze();

        var dashStyle = new DashStyle(new double[] { 4, 4 }, 0);
        dashStyle.Freeze();
        // The ghost pen shares the selected link brush but uses the normal link width with a 4/4
        // dash.
        _penLinkGhost = new Pen(linkSelectedBrush, linkW) { DashStyle = dashStyle };
        _penLinkGhost.Freeze();

        _brushPort = FrozenBrush(Color.FromArgb(245, controlColor.R, controlColor.G, controlColor.B));
        _brushPortHover = linkSelectedBrush;
        var portBorder = FrozenBrush(Color.FromArgb(0xEB, borderColor.R, borderColor.G, borderColor.B));
        _penPort = new Pen(portBorder, 1.0 / zoomLog);
        _penPort.Freeze();

        // The per-link pen cache is cleared so that its pens are rebuilt from the new widths and
        // colors.
        _linkPenCache.Clear();
    }

    /// <summary>
    /// Draws the unselected outline of an item. Flow boxes and shapes use their own outline
    /// routines, and every other kind gets a plain rectangle with the normal or dashed locked frame
    /// pen.
    /// </summary>
    private void DrawObjectFrame(DrawingContext dc, ImageItemViewModel item, Rect bounds)
    {
        EnsureFrameResources();
        Pen pen = item.Locked ? _penFrameLocked! : _penFrame!;
        if (item.Kind == ImageItemViewModel.BoardObjectKind.FlowBox)
        {
            // The mask keeps the top byte of the packed ARGB value, so a fully transparent border
            // color passes a null pen instead of building one.
            Pen? flowPen = (item.FlowBorderArgb & 0xFF000000) != 0
                ? GetFlowBoxBorderPen(item.FlowBorderArgb, item.Locked)
                : null;
            BoardShapeRenderer.DrawFlowShape(dc, bounds, null, flowPen, item.FlowShape);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Shape)
        {
            // Shapes take their pen from their own border settings and pass a factor of 0.75 when
            // locked, so the locked frame pen is not used for them.
            Pen shapePen = BoardShapeRenderer.GetBorderPen(item, item.Locked ? 0.75 : 1.0);
            BoardShapeRenderer.DrawPreset(dc, bounds, null, shapePen, item.ShapePreset, item.ShapeGeometry);
        }
        else
            dc.DrawRectangle(null, pen, bounds);
    }

    /// <summary>
    /// Draws the selection outline for one item and, for the primary selection, the handles of the
    /// active transform mode. An active live crop on this same item replaces all of this with the
    /// crop overlay.
    /// </summary>
    private void DrawSelectionFrame(DrawingContext dc, ImageItemViewModel item, Rect bounds, bool isPrimary)
    {
        EnsureFrameResources();
        if (_liveCrop.Active && ReferenceEquals(_liveCrop.Item, item))
        {
            DrawLiveCropOverlay(dc, bounds);
            return;
        }
        Pen pen = item.Locked ? _penSelectedLocked! : _penSelected!;
        // Frames and groups get an outline but never scale, rotate or warp handles.
        bool showScaleHandles = item.Kind != ImageItemViewModel.BoardObjectKind.Frame
                                && item.Kind != ImageItemViewModel.BoardObjectKind.Group;

        if (item.Kind == ImageItemViewModel.BoardObjectKind.Model)
        {
            // Models draw their own per-pixel outline (Blender-style) in DrawModelSelectionOutline.
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Image
                 || item.Kind == ImageItemViewModel.BoardObjectKind.Video
                 || item.Kind == ImageItemViewModel.BoardObjectKind.Model
                 || item.Kind == ImageItemViewModel.BoardObjectKind.Audio)
        {
            // Media kinds show corner brackets rather than a full rectangle.
            DrawSelectionCornerBrackets(dc, bounds, pen);
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Group)
        {
            switch (item.GroupShape)
            {
                case ImageItemViewModel.GroupShapeKind.Circle:
                    double cx = bounds.X + bounds.Width * 0.5;
                    double cy = bounds.Y + bounds.Height * 0.5;
                    // Radii are floored at 0.0001 so that a zero-width or zero-height group still
                    // draws a valid ellipse.
                    dc.DrawEllipse(null, pen, new Point(cx, cy),
                        Math.Max(0.0001, bounds.Width * 0.5),
                        Math.Max(0.0001, bounds.Height * 0.5));
                    break;
                case ImageItemViewModel.GroupShapeKind.Polygon:
                    var poly = BuildGroupPolygonGeometry(item, bounds);
                    // If no polygon geometry can be built for the group, it falls back to its
                    // bounding rectangle.
                    if (poly != null)
                        dc.DrawGeometry(null, pen, poly);
                    else
                        dc.DrawRectangle(null, pen, bounds);
                    break;
                default:
                    dc.DrawRectangle(null, pen, bounds);
                    break;
            }
        }
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.FlowBox)
            BoardShapeRenderer.DrawFlowShape(dc, bounds, null, pen, item.FlowShape);
        else if (item.Kind == ImageItemViewModel.BoardObjectKind.Shape)
            BoardShapeRenderer.DrawPreset(dc, bounds, null, pen, item.ShapePreset, item.ShapeGeometry);
        else
        {
            // Text/Note: subtle rounded corners so the box does not feel too sharp.
            double minSide = Math.Min(bounds.Width, bounds.Height);
            // The radius is the smaller of 20% of the shorter side and 10 units scaled down by
            // zoom. For a 40x200 box at zoom 1 that is min(8, 10) = 8.
            double cornerRadius = Math.Min(minSide * 0.20, 10.0 / Math.Max(SmoothZoomSnapLogScale, WorldScale));
            cornerRadius = Math.Max(0.0, cornerRadius);
            dc.DrawRoundedRectangle(null, pen, bounds, cornerRadius, cornerRadius);
        }

        if (showScaleHandles
            && isPrimary
            && !IsTransformEffectivelyLocked(item))
        {
            // Alt is read from the live keyboard state on each draw, so the handle layout follows
            // the key without any stored state.
            bool alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);

            if (_transformMode == TransformMode.Scale)
            {
                DrawSelectionHandles(dc, item, bounds, false, alt, true);
            }
            else if (_transformMode == TransformMode.Rotate)
            {
                DrawRotateHandle(dc, bounds, false);
            }
            else if ((_transformMode == TransformMode.Perspective || _transformMode == TransformMode.Skew) && item.IsImage)
            {
                EnsureFrameResources();
                // Perspective and skew handles apply only to images, and the flag passed in
                // chooses which of the two warp modes is drawn.
                ImageWarpHandleGeometry.Draw(dc, item, bounds, WorldScale,
                    _transformMode == TransformMode.Perspective,
                    _handleFill, _handleFillActive, _penHandle, _hoverImageWarpHandle, _imageWarpHandle);
            }
        }
    }

    /// <summary>
    /// Strokes are framed by their painted extent, falling back to the stored bounds when that
    /// extent is empty. Every other kind uses the bounds passed in.
    /// </summary>
    private Rect GetSelectionFrameBounds(ImageItemViewModel item, Rect bounds)
    {
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Stroke)
            return bounds;

        Rect visual = GetStrokeVisualBounds(item);
        return visual.IsEmpty ? bounds : visual;
    }

    /// <summary>
    /// Computes a stroke's painted world rectangle from its local path points. Each point is scaled
    /// by item.Scale and offset by X and Y, with no rotation applied, and the box is then padded by
    /// half the stroke width. Non-strokes, strokes without paths and paths without points all
    /// return WorldBounds.
    /// </summary>
    private Rect GetStrokeVisualBounds(ImageItemViewModel item)
    {
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Stroke)
            return item.WorldBounds;

        var paths = item.EnumerateStrokeLocalPaths().ToList();
        if (paths.Count == 0)
            return item.WorldBounds;

        // Scale is floored at 0.0001, so a zero or negative scale cannot collapse or flip every
        // point onto the offset.
        double scale = Math.Max(0.0001, item.Scale);
        double offsetX = item.X;
        double offsetY = item.Y;
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        bool any = false;
        foreach (var path in paths)
        {
            foreach (var sp in path)
            {
                double wx = offsetX + sp.X * scale;
                double wy = offsetY + sp.Y * scale;
                if (wx < minX) minX = wx;
                if (wy < minY) minY = wy;
                if (wx > maxX) maxX = wx;
                if (wy > maxY) maxY = wy;
                any = true;
            }
        }
        if (!any)
            return item.WorldBounds;

        // The half-width padding uses a width of at least 0.1 and a scaled width of at least 0.25.
        // A 4px stroke at scale 2 pads by 4, and a 0.05px stroke at scale 1 pads by max(0.25, 0.1)
        // * 0.5 = 0.125.
        double widen = Math.Max(0.25, Math.Max(0.1, item.StrokeWidthPx) * scale) * 0.5;
        Rect visual = new(new Point(minX, minY), new Point(maxX, maxY));
        visual.Inflate(widen, widen);
        return visual;
    }

    private void DrawSelectionCornerBrackets(DrawingContext dc, Rect bounds, Pen pen)
    {
        _selectionBracketDrawings.Draw(dc, bounds, pen, WorldScale);
    }

    /// <summary>
    /// Blender-style silhouette outline. Outlines only the object's own alpha silhouette -
    /// the broad dilated band minus the original silhouette - so the white background, empty SVG viewport
    /// around media, and inner holes of a hollow lineart model never receive an outline.
    /// </summary>
    private void DrawModelSelectionOutline(DrawingContext dc, ImageItemViewModel item,
        BitmapSource preview, Rect bounds)
    {
        // Returns without drawing when the preview has no pixels or the bounds are empty.
        if (preview.PixelWidth <= 0 || preview.PixelHeight <= 0 || bounds.IsEmpty)
            return;
        EnsureFrameResources();
        // The outline uses the current selection pen color, falling back to a fixed color when
        // that brush is not a solid color.
        Brush? selectionBrush = (item.Locked ? _penSelectedLocked : _penSelected)?.Brush;
        Color color = (selectionBrush as SolidColorBrush)?.Color
            ?? Color.FromRgb(0x33, 0xAA, 0xFF);
        // This is the number of screen pixels per preview pixel, taking the smaller axis. For
        // 200-unit-wide bounds at zoom 1 and a 400 px preview, it is 0.5.
        double screenPixelSize = Math.Min(bounds.Width * Math.Max(SmoothZoomSnapLogScale, WorldScale) / preview.PixelWidth,
                                          bounds.Height * Math.Max(SmoothZoomSnapLogScale, WorldScale) / preview.PixelHeight);
        if (!double.IsFinite(screenPixelSize) || screenPixelSize <= 0)
            return;
        // The radius is counted in preview pixels so that the outline is about 2.75 screen pixels
        // thick. At 0.5 screen pixels per preview pixel this gives ceil(5.5) = 6, clamped to the
        // range 1 to 12.
        int radius = Math.Clamp((int)Math.Ceiling(2.75 / screenPixelSize), 1, 12);
        Task<BitmapSource?> outlineTask = RequestModelSilhouetteOutline(preview, radius, color);
        // While the outline is still being produced, the item is registered to be watched and
        // nothing is drawn this frame. A faulted or canceled task also goes down this path.
        if (!outlineTask.IsCompletedSuccessfully)
        {
            ObserveModelOutline(item, preview, outlineTask);
            return;
        }
        BitmapSource? outline = outlineTask.Result;
        if (outline == null)
            return;
        // The outline bitmap carries radius pixels of padding on each side. Converting that
        // padding to world units and growing the rectangle by it keeps the silhouette aligned with
        // the preview.
        double expand = bounds.Width * radius / preview.PixelWidth;
        double expandV = bounds.Height * radius / preview.PixelHeight;
        dc.DrawImage(outline, new Rect(bounds.X - expand, bounds.Y - expandV,
            bounds.Width + expand * 2.0, bounds.Height + expandV * 2.0));
    }

    /// <summary>
    /// Produces a bitmap of only the ring around a bitmap's alpha silhouette. The alpha channel is
    /// copied into a buffer padded by radius on each side, grown outward radius times, and the
    /// original alpha is then subtracted. The result is frozen and uses the source DPI.
    /// </summary>
    internal static BitmapSource CreateModelSilhouetteOutline(BitmapSource source, int radius, Color color)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The radius is clamped again here, because the cost grows with radius times the padded
        // area.
        radius = Math.Clamp(radius, 1, 12);
        BitmapSource bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth;
        int height = bgra.PixelHeight;
        // The checked arithmetic throws an OverflowException for sizes whose buffers would
        // overflow int, instead of wrapping.
        int sourceStride = checked(width * 4);
        byte[] bgraPixels = new byte[checked(sourceStride * height)];
        bgra.CopyPixels(bgraPixels, sourceStride, 0);

        int paddedWidth = checked(width + radius * 2);
        int paddedHeight = checked(height + radius * 2);
        int outputStride = checked(paddedWidth * 4);
        byte[] source01 = new byte[checked(paddedWidth * paddedHeight)];
        for (int y = 0; y < height; ++y)
            for (int x = 0; x < width; ++x)
                source01[(y + radius) * paddedWidth + x + radius] = bgraPixels[y * sourceStride + x * 4 + 3];

        // Each pass writes the 3x3 maximum into the other buffer, with samples clamped at the
        // edges, and then swaps the two buffers. After radius passes, buffer1 holds alpha grown by
        // radius pixels in every direction, including diagonals.
        byte[] buffer1 = (byte[])source01.Clone();
        byte[] buffer2 = new byte[source01.Length];
        for (int pass = 0; pass < radius; ++pass)
        {
            for (int y = 0; y < paddedHeight; ++y)
            {
                int top = Math.Max(0, y - 1);
                int bottom = Math.Min(paddedHeight - 1, y + 1);
                for (int x = 0; x < paddedWidth; ++x)
                {
                    byte maximum = 0;
                    int left = Math.Max(0, x - 1);
                    int right = Math.Min(paddedWidth - 1, x + 1);
                    for (int sampleY = top; sampleY <= bottom; ++sampleY)
                    {
                        for (int sampleX = left; sampleX <= right; ++sampleX)
                            maximum = Math.Max(maximum, buffer1[sampleY * paddedWidth + sampleX]);
                    }
                    buffer2[y * paddedWidth + x] = maximum;
                }
            }
            (buffer1, buffer2) = (buffer2, buffer1);
        }

        byte[] outlinePixels = new byte[checked(outputStride * paddedHeight)];
        for (int i = 0; i < source01.Length; ++i)
        {
            // Subtracting the original alpha leaves zero wherever the source was already at least
            // as opaque as the grown value, so the opaque body gets no outline.
            int ring = Math.Max(0, buffer1[i] - source01[i]);
            if (ring == 0)
                continue;
            int offset = i * 4;
            outlinePixels[offset] = color.B;
            outlinePixels[offset + 1] = color.G;
            outlinePixels[offset + 2] = color.R;
            // The ring strength scales the color alpha with rounding. Ring 255 with alpha 242
            // gives 242, and ring 128 with alpha 255 gives (32640 + 127) / 255 = 128.
            outlinePixels[offset + 3] = (byte)((ring * color.A + 127) / 255);
        }

        BitmapSource result = BitmapSource.Create(paddedWidth, paddedHeight, source.DpiX, source.DpiY,
            PixelFormats.Bgra32, null, outlinePixels, outputStride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Draws one handle per entry of the scale handle layout. The locked argument chooses muted
    /// pens and fills. A handle that is hovered or being dragged gets the active fill, but only
    /// when it is not locked.
    /// </summary>
    private void DrawSelectionHandles(DrawingContext dc, ImageItemViewModel item, Rect bounds, bool locked, bool alt, bool includeUniform)
    {
        EnsureFrameResources();
        Pen pen = locked ? _penHandleLocked! : _penHandle!;
        Brush fill = locked ? _handleFillLocked! : _handleFill!;

        foreach (var handle in GetScaleHandleLayout(item, bounds, alt, includeUniform))
        {
            var type = handle.Item1;
            var point = handle.Item2;

            Brush fillBrush = !locked && (_hoverTransformHandle == type || (_transformDragging && _transformHandle == type))
                ? _handleFillActive!
                : fill;

            var visual = GetScaleHandleVisualRect(type, point);
            // The uniform-scale handle is joined to the bottom-right corner by a line and drawn as
            // a diamond through the midpoints of its visual rectangle's sides.
            if (type == TransformHandle.UniformScale)
            {
                dc.DrawLine(pen, new Point(bounds.Right, bounds.Bottom), point);
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    ctx.BeginFigure(new Point(point.X, visual.Top), isFilled: true, isClosed: true);
                    ctx.LineTo(new Point(visual.Right, point.Y), isStroked: true, isSmoothJoin: false);
                    ctx.LineTo(new Point(point.X, visual.Bottom), isStroked: true, isSmoothJoin: false);
                    ctx.LineTo(new Point(visual.Left, point.Y), isStroked: true, isSmoothJoin: false);
                }
                // The geometry is rebuilt and frozen on every draw, since its points depend on the
                // current handle position.
                geometry.Freeze();
                dc.DrawGeometry(fillBrush, pen, geometry);
            }
            else
            {
                // The corner radius is divided by the clamped zoom, so the corner rounding stays
                // the same size on screen as the handle.
                double rectRadius = 2.5 / Math.Max(SmoothZoomSnapLogScale, WorldScale);
                dc.DrawRoundedRectangle(fillBrush, pen, visual, rectRadius, rectRadius);
            }
        }
    }

    public bool HasShortcutAction(string actionId) => _boardKeyHandlers.ContainsKey(actionId);

    /// <summary>
    /// Returns false for blank or unregistered ids and true once the handler has run. An exception
    /// thrown by the handler still propagates to the caller.
    /// </summary>
    public bool TryExecuteShortcutAction(string actionId)
    {
        if (string.IsNullOrWhiteSpace(actionId)) return false;
        if (!_boardKeyHandlers.TryGetValue(actionId, out var handler)) return false;
        handler();
        return true;
    }

    public ImageItemViewModel? FindItem(Guid id) => ViewModel?.Board.FindItem(id);

    public void ReplaceSelectionWithSingleItem(ImageItemViewModel item) => ViewModel?.Board.ReplaceSelectionWithSingleItem(item);

    /// <summary>
    /// Without a view model this returns an empty catalog rather than null.
    /// </summary>
    public IReadOnlyList<BoardViewModel.CommandSearchCanvasEntry> BuildCommandSearchCanvasCatalog() =>
        ViewModel?.Board.BuildCommandSearchCanvasCatalog() ?? Array.Empty<BoardViewModel.CommandSearchCanvasEntry>();

    public bool CanJoinSelectedStrokes() => ViewModel?.CanJoinSelection() == true;

    /// <summary>
    /// The canvas is invalidated even when nothing could be joined.
    /// </summary>
    public void JoinSelectedStrokes()
    {
        if (ViewModel?.CanJoinSelection() == true)
            ViewModel.JoinSelection();
        InvalidateVisual();
    }

    private void DeleteSelected()
    {
        var vm = ViewModel;
        if (vm == null) return;
        // Pending brush strokes are committed first. If staging fails, the delete is abandoned
        // with a status message and no item is removed.
        if (!vm.FlushPendingBoardBrushCommits(vm.Board))
        {
            vm.StatusText = "Delete stopped because a Brush stroke could not be staged.";
            return;
        }
        vm.Board.RemoveSelected();
        vm.Board.UpdateSelection();
        InvalidateVisual();
    }

    private void SelectAll()
    {
        var vm = ViewModel;
        if (vm == null) return;
        BoardSelectionPolicy.SelectAllVisibleSelectableCanvasItems(vm.Board);
        InvalidateVisual();
    }

    private void NormalizeSizeSelected()
    {
        var vm = ViewModel;
        if (vm == null) return;
        vm.Board.NormalizeSizeSelected();
        vm.Board.UpdateSelection();
        InvalidateVisual();
    }

    private void ArrangeSelected()
    {
        var vm = ViewModel;
        if (vm == null) return;
        vm.Board.ArrangeSelected();
        vm.Board.UpdateSelection();
        InvalidateVisual();
    }

    /// <summary>
    /// Resets the primary selected item's rotation to zero as one history step. It does nothing for
    /// locked transforms, frames, groups, or an item that is no longer selected.
    /// </summary>
    private void ResetSelectedRotation()
    {
        var vm = ViewModel;
        if (vm == null || vm.Board.SelectedItem is not { IsSelected: true } item || IsTransformEffectivelyLocked(item) ||
            item.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group)
            return;

        // A running drag is reverted before the tool is deactivated, so its partial changes do not
        // end up in the committed reset.
        if (_transformDragging)
            CancelTransform(revert: true);
        if (_transformMode != TransformMode.None)
            DeactivateTransformTool(clearInvokeKey: true);
        else
        {
            _transformInvokeKey = Key.None;
            DeactivateBoardTransformTool();
        }

        // The transform tool has already been deactivated at this point, even when the rotation is
        // effectively zero and nothing else changes.
        if (Math.Abs(item.Rotation) <= 0.0001)
            return;

        // The rotation change is made inside an interactive position batch and then committed to
        // board gesture history.
        using (vm.Board.BeginInteractivePositionBatch())
            item.Rotation = 0;
        vm.CommitBoardGestureHistory();
        RefreshBoardInteractionStatus();
        InvalidateVisual();
    }

    /// <summary>
    /// Ends crop edits, transform drags and the transform tool before mirroring. When no item is
    /// mirrored, it returns without refreshing status or redrawing.
    /// </summary>
    public void MirrorSelected(bool horizontal)
    {
        var vm = ViewModel;
        if (vm == null) return;
        if (_liveCrop.Active) CancelLiveCropEdit(true);
        if (_transformDragging) CancelTransform(true);
        DeactivateTransformTool(clearInvokeKey: true);
        if (BoardMirrorOperations.MirrorSelection(vm, horizontal) == 0)
            return;
        RefreshBoardInteractionStatus();
        RequestInvalidate();
    }

    // ==================== INLINE TEXT EDITING ====================

    private bool IsInlineEditOpen => _inlineEditPopup != null && _inlineEditPopup.IsOpen;

    /// <summary>
    /// True only while the inline editor is open for this same item id, is editing content rather
    /// than the name, and the item is a text, flow box, note or shape.
    /// </summary>
    private bool IsEditingTextInPlace(ImageItemViewModel? item)
        => item != null && IsInlineEditOpen && _inlineEditItem != null
           && _inlineEditItem.Id == item.Id && !_inlineEditIsName
           && item.Kind is ImageItemViewModel.BoardObjectKind.Text
               or ImageItemViewModel.BoardObjectKind.FlowBox
               or ImageItemViewModel.BoardObjectKind.Note
               or ImageItemViewModel.BoardObjectKind.Shape;

    /// <summary>
    /// Focus moving into the inline or table editor is expected, so those cases keep every gesture
    /// alive. Otherwise zoom animation stops and the first active gesture in this order is
    /// canceled: pending brush stroke, snip, eyedropper gradient, pen drawing.
    /// </summary>
    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (IsInlineEditOpen || IsTableEditOpen)
            return;

        StopSmoothZoomAnimation();
        // BrushTool pending stroke -> free the capture, leave the board selection intact.
        var brushCtx = CreateBoardToolContext();
        // The method returns here only if a pending brush stroke was actually canceled. Otherwise
        // the checks continue with the gestures below.
        if (brushCtx != null && _toolManager.ActiveTool is BoardBrushTool brushTool && brushTool.CancelPendingStroke(brushCtx))
            return;
        if (_snipDragging)
        {
            CancelSnipGesture(false);
            return;
        }
        if (_eyedropperGradientDragging)
        {
            CancelEyedropperGradientGesture(releaseCapture: true);
            return;
        }

        if (IsPenDrawing)
        {
            CancelPenStroke();
            return;
        }

        // With no gesture to cancel, a stale pen join highlight is cleared so that it is not left
        // on screen.
        if (_penHoverJoinCandidate.HasValue)
        {
            _penHoverJoinCandidate = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Maps IME-processed keys and keys reported as System, such as those typed while Alt is held,
    /// back to the real key, so the hotkey checks compare physical keys.
    /// </summary>
    private static Key NormalizeKey(KeyEventArgs e)
        => e.Key switch { Key.ImeProcessed => e.ImeProcessedKey, Key.System => e.SystemKey, _ => e.Key };

    /// <summary>
    /// Shift is not part of the mask, so a shifted plus or minus still counts, while Ctrl, Alt or
    /// the Windows key disables the size hotkeys.
    /// </summary>
    private static bool CanUsePenBrushSizeHotkey()
        => (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) == ModifierKeys.None;

    private static bool IsPenBrushIncreaseKey(KeyEventArgs e)
    {
        if (!CanUsePenBrushSizeHotkey())
            return false;
        var key = NormalizeKey(e);
        // Both the main-row key and the numeric keypad key are accepted.
        return key is Key.OemPlus or Key.Add;
    }

    private static bool IsPenBrushDecreaseKey(KeyEventArgs e)
    {
        if (!CanUsePenBrushSizeHotkey())
            return false;
        var key = NormalizeKey(e);
        return key is Key.OemMinus or Key.Subtract;
    }
}
