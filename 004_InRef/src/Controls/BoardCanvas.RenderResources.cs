/*
 * Builds and caches the frozen WPF brushes and pens the board canvas draws with, and holds the
 * geometry helpers around them. Grid pens are rebuilt only when the world scale or theme colours
 * change. The grid step doubles as the view zooms out, and dots are drawn through a cached tiled
 * brush. Link, flow-box border and segmentation pens are memoised in dictionaries under packed
 * integer keys, and every colour goes through one shared ARGB brush cache. The rest converts
 * rectangles between world and screen space, places video and model overlays, lists canvas items,
 * and gates the hover tooltip behind a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Rebuilds the grid pens only when the scale or theme colours differ from the cached values.
    /// The null check on the minor pen forces a build on the first call. Pen thickness is 1/s world
    /// units, which becomes one screen pixel once world coordinates are scaled by s.
    /// </summary>
    private void EnsureGridResources()
    {
        double s = Math.Max(0.001, WorldScale);
        var textColor = GetThemeColor("Brush.Text", Colors.White);
        var accent = GetThemeColor("Brush.Accent", Color.FromRgb(0x33, 0xAA, 0xFF));

        if (Math.Abs(s - _gridPenScaleCache) < 1e-9
            && textColor == _gridTextColorCache
            && accent == _gridAccentColorCache
            && _penGridMinor != null)
        {
            return;
        }

        _gridPenScaleCache = s;
        _gridTextColorCache = textColor;
        _gridAccentColorCache = accent;

        double scaleInv = 1.0 / s;

        var minColor = Color.FromArgb(0x18, textColor.R, textColor.G, textColor.B);
        var majColor = Color.FromArgb(0x28, textColor.R, textColor.G, textColor.B);

        var minorBrush = CreateFrozenBrush(minColor);
        var majorBrush = CreateFrozenBrush(majColor);
        var axisBrush = CreateFrozenBrush(Color.FromArgb(0x55, accent.R, accent.G, accent.B));
        _brushGridDot = CreateFrozenBrush(Color.FromArgb(0x78, 0x50, 0x50, 0x50));
        // Clearing the tile brush makes DrawDotGrid rebuild it with the new dot brush on its next
        // call.
        _gridDotTileBrush = null;
        _penGridMinor = new Pen(minorBrush, scaleInv); _penGridMinor.Freeze();
        _penGridMajor = new Pen(majorBrush, scaleInv); _penGridMajor.Freeze();
        _penGridAxis = new Pen(axisBrush, scaleInv); _penGridAxis.Freeze();
    }

    /// <summary>
    /// Picks the smallest power-of-two multiple of baseStep that meets two limits: lines at least
    /// MinimumGridSpacingPixels apart on screen, and no more than MaximumGridLinesPerAxis lines
    /// across the larger visible side. For example, a required multiple of 3 gives log2 ≈ 1.58,
    /// ceiling 2, so the step is baseStep × 4.
    /// </summary>
    internal static double CalculateGridRenderStep(double baseStep, Rect visibleWorldRect, double worldToScreenScale)
    {
        baseStep = Math.Max(0.001, baseStep);
        double scale = Math.Max(1e-6, worldToScreenScale);
        double visibleWorldSpan = Math.Max(visibleWorldRect.Width, visibleWorldRect.Height);
        double lodFromSpacing = MinimumGridSpacingPixels / (baseStep * scale);
        double lodFromLineBudget = visibleWorldSpan / (baseStep * MaximumGridLinesPerAxis);
        double requiredStepMultiple = Math.Max(1.0, Math.Max(lodFromSpacing, lodFromLineBudget));
        // A NaN or infinite multiple, for example from a non-finite visible rect, falls back to
        // the unscaled base step.
        if (!double.IsFinite(requiredStepMultiple)) return baseStep;

        double lodExponent = Math.Max(0.0, Math.Ceiling(Math.Log2(requiredStepMultiple)));
        // 2^1024 overflows a double, so exponents that large return MaxValue directly.
        if (lodExponent >= 1023.0) return double.MaxValue;
        double resultStep = baseStep * Math.Pow(2.0, lodExponent);
        return double.IsFinite(resultStep) ? resultStep : double.MaxValue;
    }

    /// <summary>
    /// Smoothstep fade for detail lines. Opacity is 0 at the minimum spacing and reaches 1 at twice
    /// that spacing. At 1.5× the minimum, t = 0.5 and the result is 0.5.
    /// </summary>
    private static double SmoothGridDetailOpacity(double screenSpacing)
    {
        double t = Math.Clamp((screenSpacing - MinimumGridSpacingPixels) / MinimumGridSpacingPixels, 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// A line is detail when it sits on an odd multiple of the step, so it would disappear if the
    /// step doubled. For coordinate 30 and step 10, 3 % 2 = 1 and the line is detail. Abs covers
    /// negative coordinates, where -3 % 2 gives -1.
    /// </summary>
    private static bool IsGridLodDetail(double coordinate, double stepUsed) =>
        Math.Abs(Math.Round(coordinate / stepUsed) % 2.0) > 0.5;

    private static void DrawGridLine(
        DrawingContext dc,
        Pen pen,
        Point from,
        Point to,
        bool isDetail,
        double detailOpacity)
    {
        // Detail lines that are practically invisible are skipped, and nearly opaque ones are
        // drawn without pushing an opacity layer.
        if (isDetail && detailOpacity <= 0.001) return;
        if (isDetail && detailOpacity < 0.999)
        {
            dc.PushOpacity(detailOpacity);
            dc.DrawLine(pen, from, to);
            dc.Pop();
            return;
        }

        dc.DrawLine(pen, from, to);
    }

    private void DrawDotGrid(
        DrawingContext dc,
        Rect visibleWorldRect,
        double stepUsed,
        double worldToScreenScale)
    {
        // Without the dot brush from EnsureGridResources there is nothing to draw.
        if (_brushGridDot is null) return;

        double safeWorldToScreenScale = Math.Max(1e-6, worldToScreenScale);
        // Keeps each dot about 0.72 screen pixels in radius at any zoom.
        double dotRadius = 0.72 / safeWorldToScreenScale;
        double tileOffset = stepUsed * 0.5;
        // The tile phase comes from the rect's left and top edges, offset by half a step because
        // the dot sits at the tile centre, so dot centres land on multiples of stepUsed. Reducing
        // it modulo the step means panning a whole tile reuses the cached brush.
        double viewportX = PositiveModulo(-visibleWorldRect.Left - tileOffset, stepUsed);
        double viewportY = PositiveModulo(-visibleWorldRect.Top - tileOffset, stepUsed);

        bool tileParametersChanged = _gridDotTileBrush is null
            || Math.Abs(_gridDotTileStepCache - stepUsed) > 1e-9
            || Math.Abs(_gridDotTileRadiusCache - dotRadius) > 1e-9
            || Math.Abs(_gridDotTileViewportXCache - viewportX) > 1e-9
            || Math.Abs(_gridDotTileViewportYCache - viewportY) > 1e-9;

        if (tileParametersChanged)
        {
            // The viewbox is one step square centred on the origin, which puts the single dot at
            // the middle of each tile.
            var tile = new Rect(-tileOffset, -tileOffset, stepUsed, stepUsed);
            var tileDrawing = new GeometryDrawing(
                _brushGridDot,
                null,
                new EllipseGeometry(new Point(0, 0), dotRadius, dotRadius));
            tileDrawing.Freeze();
            var brush = new DrawingBrush(tileDrawing)
            {
                TileMode = TileMode.Tile,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = tile,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(viewportX, viewportY, stepUsed, stepUsed),
                Stretch = Stretch.Fill
            };
            brush.Freeze();
            _gridDotTileBrush = brush;
            _gridDotTileStepCache = stepUsed;
            _gridDotTileRadiusCache = dotRadius;
            _gridDotTileViewportXCache = viewportX;
            _gridDotTileViewportYCache = viewportY;
        }

        dc.DrawRectangle(_gridDotTileBrush, null, visibleWorldRect);
    }

    /// <summary>
    /// Wraps negative remainders into [0, modulus): -7 % 5 is -2, which becomes 3.
    /// </summary>
    private static double PositiveModulo(double value, double modulus)
    {
        double result = value % modulus;
        return result < 0.0 ? result + modulus : result;
    }

    private static SolidColorBrush CreateFrozenBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Returns the fallback when there is no application, the key is missing or not a Brush, or the
    /// resource lookup throws.
    /// </summary>
    private static Brush GetThemeBrush(string key, Brush fallback)
    {
        try
        {
            if (Application.Current?.Resources is { } resources
                && resources[key] is Brush brush)
            {
                return brush;
            }
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// Drops the presented background and the pan and drag render caches before repainting, so the
    /// next render does not reuse images made with the old background.
    /// </summary>
    private void OnBoardBackgroundChanged(object? sender, EventArgs e)
    {
        ResetPresentedBoardBackground();
        ClearPanRenderCache();
        ClearItemDragRenderCache();
        InvalidateVisual();
    }

    /// <summary>
    /// Accepts a resource defined either as a SolidColorBrush or as a raw Color. Anything else, or
    /// a failed lookup, yields the fallback.
    /// </summary>
    private static Color GetThemeColor(string key, Color fallback)
    {
        try
        {
            var app = Application.Current;
            if (app?.Resources == null)
                return fallback;

            if (app.Resources[key] is SolidColorBrush brush)
                return brush.Color;
            if (app.Resources[key] is Color color)
                return color;
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>Packs a color into a 0xAARRGGBB value, optionally overriding its alpha.</summary>
    private static uint ThemeColorToArgb(Color color, byte? alphaOverride = null) =>
        ((uint)(alphaOverride ?? color.A) << 24)
        | ((uint)color.R << 16)
        | ((uint)color.G << 8)
        | color.B;

    /// <summary>
    /// Created once and stored, so callers get the same delegate instance instead of a new
    /// method-group allocation on each access.
    /// </summary>
    private Func<uint, Brush> ArgbBrushResolver =>
        _argbBrushResolver ??= GetArgbBrush;

    /// <summary>
    /// One frozen brush per distinct ARGB value. For example, 0x80FF0000 unpacks to A=0x80, R=0xFF,
    /// G=0, B=0.
    /// </summary>
    private Brush GetArgbBrush(uint argb)
    {
        if (_argbBrushCache.TryGetValue(argb, out var cached))
        {
            return cached;
        }

        byte a = (byte)((argb >> 24) & 0xFF);
        byte r = (byte)((argb >> 16) & 0xFF);
        byte g = (byte)((argb >> 8) & 0xFF);
        byte b = (byte)(argb & 0xFF);
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        _argbBrushCache[argb] = brush;
        return brush;
    }

    private Pen GetLinkPen(
        uint argb,
        bool selected,
        BoardLinkViewModel.ArrowLinePattern linePattern,
        double strokeWidthPx,
        double? worldScaleOverride = null)
    {
        EnsureLinkResources(worldScaleOverride);
        const double minWorldScale = 0.001;
        double scale = Math.Max(minWorldScale, worldScaleOverride ?? WorldScale);
        // Enum values outside the defined set draw solid.
        var pattern = Enum.IsDefined(linePattern)
            ? linePattern
            : BoardLinkViewModel.ArrowLinePattern.Solid;
        double clampedStrokeWidthPx = double.IsFinite(strokeWidthPx)
            ? Math.Clamp(strokeWidthPx, 0.5, 16)
            : 2.0;
        // Width is quantised to hundredths of a pixel, giving 50–1600, which fits in the 11 low
        // key bits.
        ushort lwBits = (ushort)Math.Clamp((int)Math.Round(clampedStrokeWidthPx * 100), 50, 1600);
        // Key layout: colour in bits 16–47, pattern in bits 12–14, selected flag in bit 11, width
        // in bits 0–10, so no two fields overlap.
        ulong key = ((ulong)argb << 16) | (((ulong)pattern & 7UL) << 12) | ((selected ? 1UL : 0UL) << 11) | lwBits;
        if (_linkPenCache.TryGetValue(key, out var penBest))
            return penBest;

        // Selection adds one pixel, and dividing by scale converts pixels to world units. A width
        // of 2.5 selected at scale 2 gives 3.5 / 2 = 1.75.
        double baseStroke = lwBits / 100.0 + (selected ? 1.0 : 0.0);
        double strokeWorld = baseStroke / scale;
        var pen = new Pen(GetArgbBrush(argb), strokeWorld)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        // WPF dash lengths are multiples of the pen thickness. A zero-length dash with a round
        // dash cap renders as a dot. Solid has no case and keeps an undashed pen.
        switch (pattern)
        {
            case BoardLinkViewModel.ArrowLinePattern.Dashed:
                pen.DashStyle = new DashStyle(new[] { 4d, 2d }, 0);
                break;
            case BoardLinkViewModel.ArrowLinePattern.Dotted:
                pen.DashStyle = new DashStyle(new[] { 0d, 2d }, 0);
                pen.DashCap = PenLineCap.Round;
                break;
            case BoardLinkViewModel.ArrowLinePattern.DashDot:
                pen.DashStyle = new DashStyle(new[] { 4d, 2d, 0d, 2d }, 0);
                pen.DashCap = PenLineCap.Round;
                break;
            case BoardLinkViewModel.ArrowLinePattern.Checker:
                pen.DashStyle = new DashStyle(new[] { 1d, 1d }, 0);
                pen.DashCap = PenLineCap.Flat;
                break;
        }

        pen.Freeze();
        _linkPenCache[key] = pen;
        return pen;
    }

    private Pen? GetFlowBoxBorderPen(uint argb, bool locked)
    {
        EnsureFrameResources();
        // A fully transparent colour means no border, so callers get null rather than a pen.
        if ((byte)((argb >> 24) & 0xFF) == 0)
            return null;

        // The colour is shifted left by one bit so the locked flag fits in bit 0.
        ulong key = ((ulong)argb << 1) | (locked ? 1UL : 0UL);
        if (_flowBoxBorderPenCache.TryGetValue(key, out var penBest))
            return penBest;

        // Thickness, and the dash pattern when locked, come from the frame pens that
        // EnsureFrameResources prepares. If those pens are missing, an exception is thrown rather
        // than drawing with a guessed width.
        var basePen = locked ? _penFrameLocked : _penFrame;
        if (basePen is null)
            throw new InvalidOperationException("Frame resources were not initialized.");

        var pen = new Pen(GetArgbBrush(argb), basePen.Thickness);
        if (locked && basePen.DashStyle is not null)
            pen.DashStyle = basePen.DashStyle;

        pen.Freeze();
        _flowBoxBorderPenCache[key] = pen;
        return pen;
    }

    private Pen? GetSegmentationPen(InRef.ViewModels.GroupSegmentationSettings seg)
    {
        // Transparent segmentation lines are not drawn at all.
        if ((byte)((seg.LineArgb >> 24) & 0xFF) == 0)
            return null;
        // Width in hundredths of a pixel occupies the low 16 key bits.
        ushort wq = (ushort)Math.Clamp((int)Math.Round(seg.LineWidthPx * 100), 0, 65535);
        // DashStyle shares bits 16-23 with nothing else, so values up to 255 key uniquely.
        ulong key = ((ulong)seg.LineArgb << 24) | ((ulong)seg.DashStyle << 16) | wq;
        if (_segmentationPenCache.TryGetValue(key, out var cached))
            return cached;

        // Unlike link pens, this thickness is not divided by the world scale.
        double thicknessPx = Math.Clamp(seg.LineWidthPx, 0.25, 16.0);
        var pen = new Pen(GetArgbBrush(seg.LineArgb), thicknessPx)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
            DashCap = PenLineCap.Round,
        };
        // Style 1 is dashed, style 2 uses short one-unit dashes, and any other value stays solid.
        if (seg.DashStyle == 1)
        {
            var d = new DashStyle([4d, 2d], 0);
            d.Freeze();
            pen.DashStyle = d;
        }
        else if (seg.DashStyle == 2)
        {
            var d = new DashStyle([1d, 2d], 0);
            d.Freeze();
            pen.DashStyle = d;
        }

        pen.Freeze();
        _segmentationPenCache[key] = pen;
        return pen;
    }

    /// <summary>
    /// Maps two opposite corners and re-sorts them, so the result has non-negative size even if the
    /// mapping flips an axis.
    /// </summary>
    private Rect WorldRectToScreenRect(Rect r)
    {
        var p0 = WorldToScreen(r.TopLeft);
        var p1 = WorldToScreen(r.BottomRight);
        double x0 = Math.Min(p0.X, p1.X);
        double y0 = Math.Min(p0.Y, p1.Y);
        double x1 = Math.Max(p0.X, p1.X);
        double y1 = Math.Max(p0.Y, p1.Y);
        return new Rect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    /// <summary>
    /// Reports the unrotated world bounds in board-local coordinates, with rotation given
    /// separately. Degenerate rects of one pixel or less return false, so the overlay is not shown.
    /// </summary>
    public bool TryGetVideoOverlayPlacement(ImageItemViewModel? item, out Rect boardLocalRect, out double rotationDegrees)
    {
        boardLocalRect = Rect.Empty;
        rotationDegrees = 0;
        if (item == null
            || item.Kind != ImageItemViewModel.BoardObjectKind.Video
            || item.IsMissing
            || item.IsUnsupported)
        {
            return false;
        }

        boardLocalRect = WorldRectToScreenRect(item.WorldBounds);
        rotationDegrees = item.Rotation;
        return boardLocalRect.Width > 1 && boardLocalRect.Height > 1;
    }

    /// <summary>
    /// Same placement rule as video overlays, applied to model items.
    /// </summary>
    public bool TryGetModelOverlayPlacement(ImageItemViewModel? item, out Rect boardLocalRect, out double rotationDegrees)
    {
        boardLocalRect = Rect.Empty;
        rotationDegrees = 0;
        if (item == null
            || item.Kind != ImageItemViewModel.BoardObjectKind.Model
            || item.IsMissing
            || item.IsUnsupported)
        {
            return false;
        }

        boardLocalRect = WorldRectToScreenRect(item.WorldBounds);
        rotationDegrees = item.Rotation;
        return boardLocalRect.Width > 1 && boardLocalRect.Height > 1;
    }

    /// <summary>
    /// Normalises a drag made in any direction: a = (10,5) and b = (2,8) give x 2, y 5, width 8,
    /// height 3.
    /// </summary>
    private static Rect MakeScreenRect(Point a, Point b)
    {
        double x0 = Math.Min(a.X, b.X);
        double y0 = Math.Min(a.Y, b.Y);
        double x1 = Math.Max(a.X, b.X);
        double y1 = Math.Max(a.Y, b.Y);
        return new Rect(new Point(x0, y0), new Point(x1, y1));
    }

    /// <summary>Axis-aligned bounds in world (board) space of a screen-space rect.</summary>
    private Rect ScreenRectToWorldRect(Rect screenRect)
    {
        var w0 = ScreenToWorld(screenRect.TopLeft);
        var w1 = ScreenToWorld(screenRect.BottomRight);
        double x0 = Math.Min(w0.X, w1.X);
        double y0 = Math.Min(w0.Y, w1.Y);
        double x1 = Math.Max(w0.X, w1.X);
        double y1 = Math.Max(w0.Y, w1.Y);
        return new Rect(new Point(x0, y0), new Point(x1, y1));
    }

    /// <summary>
    /// Empty or non-finite rects are returned unchanged, and negative pixel counts count as zero.
    /// For example, 4 pixels at scale 2 inflates each side by 2 world units.
    /// </summary>
    private Rect InflateWorldRectByScreenPixels(Rect worldRect, double screenPixels)
    {
        if (worldRect.IsEmpty
            || !double.IsFinite(worldRect.X)
            || !double.IsFinite(worldRect.Y)
            || !double.IsFinite(worldRect.Width)
            || !double.IsFinite(worldRect.Height))
        {
            return worldRect;
        }

        double inflateWorld = Math.Max(0.0, screenPixels) / Math.Max(0.001, WorldScale);
        return new Rect(
            worldRect.X - inflateWorld,
            worldRect.Y - inflateWorld,
            Math.Max(0.0, worldRect.Width + inflateWorld * 2.0),
            Math.Max(0.0, worldRect.Height + inflateWorld * 2.0));
    }

    /// <summary>
    /// Only the content centre goes through the item's content-to-world mapping. The width and
    /// height are carried over from contentBounds unchanged.
    /// </summary>
    private Rect GetInlineContentScreenRect(ImageItemViewModel item, Rect contentBounds)
    {
        var worldCenter = item.ContentToWorldPoint(new Point(
            contentBounds.Left + contentBounds.Width * 0.5,
            contentBounds.Top + contentBounds.Height * 0.5));
        var worldRect = new Rect(
            worldCenter.X - contentBounds.Width * 0.5,
            worldCenter.Y - contentBounds.Height * 0.5,
            contentBounds.Width,
            contentBounds.Height);
        return WorldRectToScreenRect(worldRect);
    }

    private static bool IsCanvasItem(BoardViewModel board, ImageItemViewModel item) =>
        OutlinerItemKinds.RendersOnBoardCanvas(item.Kind) && board.IsOutlinerEffectivelyVisible(item);

    /// <summary>
    /// With no board available, visibility is judged by item kind alone.
    /// </summary>
    private bool IsCanvasItem(ImageItemViewModel item) =>
        ViewModel?.Board is { } board
            ? IsCanvasItem(board, item)
            : OutlinerItemKinds.RendersOnBoardCanvas(item.Kind);

    /// <summary>
    /// Materialised into a list in board item order, so later filtering works on a fixed snapshot.
    /// </summary>
    private static List<ImageItemViewModel> GetCanvasItems(BoardViewModel board) =>
        board.Items.Where(i => IsCanvasItem(board, i)).ToList();

    /// <summary>
    /// Groups items by parent id, keeping input order within each list. Items without a parent are
    /// left out.
    /// </summary>
    private static Dictionary<Guid, List<ImageItemViewModel>> BuildChildrenByParent(IEnumerable<ImageItemViewModel> items)
    {
        var dict = new Dictionary<Guid, List<ImageItemViewModel>>();
        foreach (var it in items)
        {
            if (it.ParentId is not { } parentId) continue;
            if (!dict.TryGetValue(parentId, out var list))
            {
                list = new List<ImageItemViewModel>();
                dict[parentId] = list;
            }
            list.Add(it);
        }
        return dict;
    }

    private bool CanShowHoverTooltip()
    {
        if (ViewModel == null)
            return false;

        // In raster edit mode, tooltips are only allowed in the selection sub-tool.
        if (ViewModel.IsRasterImageEditMode && ViewModel.RasterPaintSubTool != RasterPaintSubToolKind.Selection)
            return false;
        if (ViewModel.BoardBrushToolEnabled
            || ViewModel.SnipToolEnabled
            || ViewModel.EyedropperToolEnabled
            || ViewModel.TextToolEnabled
            || ViewModel.HasPendingBoardItemPlacement
            || _smoothZoomActive
            || _panning
            || _draggingItem
            || _boxSelecting
            || _draggingGroupPolyPoint
            || _draggingLink
            || IsPenBusy)
        {
            return false;
        }

        // Capture held by another element means some other interaction owns the mouse.
        if (Mouse.Captured != null && Mouse.Captured != this)
            return false;

        return true;
    }

    /// <summary>
    /// Stopping the timer and clearing the pending item prevent a queued tick from opening a
    /// tooltip for an item no longer hovered.
    /// </summary>
    private void CloseHoverTooltip()
    {
        _hoverTimer.Stop();
        _pendingHoverItem = null;
        if (_hoverToolTip.IsOpen)
            _hoverToolTip.IsOpen = false;
    }

    private void OnHoverTooltipClosed(object? sender, RoutedEventArgs e)
    {
        // If the tooltip was reopened before this event arrived, its content is kept.
        if (_hoverToolTip.IsOpen)
            return;

        _hoverToolTip.Content = null;
        // Resets the automation peer's cached children so it does not keep the old content.
        UIElementAutomationPeer.FromElement(_hoverToolTip)?.ResetChildrenCache();
    }

    /// <summary>
    /// Hovering the same item is a no-op, so moving over it does not restart the delay. A new item
    /// closes any open tooltip and restarts the timer with its bounds and child count. Null only
    /// closes the tooltip.
    /// </summary>
    private void SetHoverCandidate(ImageItemViewModel? item, Rect boundsWorld, int childCount)
    {
        if (ReferenceEquals(item, _hoverItem))
            return;

        CloseHoverTooltip();
        _hoverItem = item;
        if (item is null)
            return;

        _pendingHoverItem = item;
        _pendingHoverBoundsWorld = boundsWorld;
        _pendingHoverChildCount = childCount;
        _hoverTimer.Start();
    }
}
