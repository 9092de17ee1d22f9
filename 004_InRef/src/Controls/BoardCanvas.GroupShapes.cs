/*
 * Draws and hit-tests group containers on the board canvas. A group is a circle, a polygon, or by
 * default a rounded rectangle, and the canvas also draws polygon edit handles, a title badge and a
 * segmentation grid. Polygon vertices are stored in 0..1 coordinates relative to the group's
 * bounds, and NormalizedToWorld maps them the same way for painting, handle hits and inside tests.
 * DrawGroupItem paints the fill first, then the clipped segmentation grid, then the border, so the
 * outline stays on top of the grid. Sizes meant to look constant on screen are divided by the zoom
 * scale. Helpers for image cards cover title-bar hits under rotation, paint bounds enlarged for
 * frames, a bottom-rounded media clip and cached title text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using InRef.Geom;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Places the vertices on the ellipse inscribed in bounds, starting at the top (angle -π/2 plus
    /// rotation) and stepping 2π/sides. In Y-down space that runs clockwise on screen. Any sides
    /// below 3 becomes 3. Example: sides 4 and bounds (0,0,100,100) give (50,0), (100,50),
    /// (50,100), (0,50), a diamond. The 0.0001 radius floor keeps a zero-size rect from collapsing
    /// every point onto the centre.
    /// </summary>
    internal static StreamGeometry BuildRegularPolygonGeometry(Rect bounds, int sides, double rotationRadians = 0)
    {
        var cx = bounds.Left + bounds.Width * 0.5;
        var cy = bounds.Top + bounds.Height * 0.5;
        var rx = Math.Max(0.0001, bounds.Width * 0.5);
        var ry = Math.Max(0.0001, bounds.Height * 0.5);
        var list = new List<Point>(Math.Max(3, sides));
        for (var i = 0; i < Math.Max(3, sides); i++)
        {
            var t = rotationRadians - Math.PI / 2.0 + (Math.PI * 2.0 * i / Math.Max(3, sides));
            list.Add(new Point(cx + (Math.Cos(t) * rx), cy + (Math.Sin(t) * ry)));
        }
        return BuildPolygonGeometry(list);
    }

    /// <summary>
    /// Emits 2×points vertices 180/points degrees apart, alternating between the outer ellipse
    /// (even i) and an inner ellipse scaled by innerScale, which is clamped to 0.1–0.95. The first
    /// vertex is an outer tip at the top. Example: points 5 gives 10 vertices 36° apart, which form
    /// the usual five-pointed star. Unlike sides in the regular polygon, points is not clamped.
    /// </summary>
    internal static StreamGeometry BuildStarGeometry(Rect bounds, int points = 5, double innerScale = 0.45)
    {
        var cx = bounds.Left + bounds.Width * 0.5;
        var cy = bounds.Top + bounds.Height * 0.5;
        var rx = Math.Max(0.0001, bounds.Width * 0.5);
        var ry = Math.Max(0.0001, bounds.Height * 0.5);
        var innerX = rx * Math.Clamp(innerScale, 0.1, 0.95);
        var innerY = ry * Math.Clamp(innerScale, 0.1, 0.95);
        var list = new List<Point>(points * 2);
        for (var i = 0; i < points * 2; i++)
        {
            var isOuter = i % 2 == 0;
            var t = (-Math.PI / 2.0) + (Math.PI * i / points);
            var rrx = isOuter ? rx : innerX;
            var rry = isOuter ? ry : innerY;
            list.Add(new Point(cx + Math.Cos(t) * rrx, cy + Math.Sin(t) * rry));
        }
        return BuildPolygonGeometry(list);
    }

    // World rect to actually paint a polygon inside. We enlarge the rect to fit
    // the polygon's own normalized bounding box.
    private static Rect MakePolygonFitBounds(ImageItemViewModel group, Rect bounds)
    {
        // Finds the bounding box of the normalized vertices, floors each side at 0.08, and scales
        // bounds about its centre by 1/side, clamped to 1–10. Example: vertices spanning x 0.2–0.8
        // give a width of 0.6 and a scale of about 1.667, so a 100-wide rect becomes about 166.7
        // wide. The rect never shrinks, and it is only enlarged about its centre, not shifted
        // toward the polygon's offset.
        var pts = group.GroupPolygonPoints;
        if (pts is null || pts.Count < 3)
        {
            return bounds;
        }
        double minX = 1, minY = 1, maxX = 0, maxY = 0;
        foreach (var p in pts)
        {
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }
        var bw = Math.Max(0.08, maxX - minX);
        var bh = Math.Max(0.08, maxY - minY);
        var sx = 1.0 / bw;
        var sy = 1.0 / bh;
        // Keep within a sane range while making polygon fit its own bounds
        sx = Math.Clamp(sx, 1.0, 10.0);
        sy = Math.Clamp(sy, 1.0, 10.0);
        var cx = bounds.X + bounds.Width * 0.5;
        var cy = bounds.Y + bounds.Height * 0.5;
        var nw = bounds.Width * sx;
        var nh = bounds.Height * sy;
        return new Rect(cx - nw * 0.5, cy - nh * 0.5, nw, nh);
    }

    /// <summary>
    /// Returns null when there are fewer than three points, and callers then fall back to a rounded
    /// rectangle. Otherwise it traces one closed, filled figure through the mapped vertices in list
    /// order and freezes it.
    /// </summary>
    private StreamGeometry? BuildGroupPolygonGeometry(ImageItemViewModel item, Rect bounds)
    {
        var pts = item.GroupPolygonPoints;
        if (pts is null || pts.Count < 3)
        {
            return null;
        }
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            var p0 = NormalizedToWorld(bounds, pts[0]);
            ctx.BeginFigure(p0, true, true);
            for (var i = 1; i < pts.Count; i++)
            {
                ctx.LineTo(NormalizedToWorld(bounds, pts[i]), true, true);
            }
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Scales a 0..1 point by the rect's size and offsets it by the rect's origin, so (0.5,0.5)
    /// maps to the centre of bounds.
    /// </summary>
    private static Point NormalizedToWorld(Rect bounds, Point n) =>
        new(bounds.X + n.X * bounds.Width, bounds.Y + n.Y * bounds.Height);

    /// <summary>
    /// The 8-pixel screen hit radius becomes 8/scale in world units, so at scale 2 it is 4 world
    /// units. Distances are compared squared to avoid a square root. Vertices are tested in list
    /// order, so when handles overlap the lowest index wins. index stays -1 on a miss.
    /// </summary>
    private bool TryHitGroupPolygonHandle(ImageItemViewModel item, Rect bounds, Point world, out int index)
    {
        index = -1;
        var pts = item.GroupPolygonPoints;
        if (pts is null || pts.Count < 3)
        {
            return false;
        }
        var scale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        var hitR = 8.0 / scale;
        var hitSq = hitR * hitR;
        for (var i = 0; i < pts.Count; i++)
        {
            var p = NormalizedToWorld(bounds, pts[i]);
            var dx = p.X - world.X;
            var dy = p.Y - world.Y;
            if (dx * dx + dy * dy <= hitSq)
            {
                index = i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Handles are drawn with a 6-pixel screen radius, slightly smaller than the 8-pixel hit
    /// radius. A press just outside a dot therefore still grabs it. The vertex at
    /// _hoverGroupPolyIndex is drawn 1.35× larger, and the outline pen is one screen pixel wide.
    /// </summary>
    private void DrawGroupPolygonEditHandles(DrawingContext dc, ImageItemViewModel item, Rect bounds)
    {
        var pts = item.GroupPolygonPoints;
        if (pts is null || pts.Count < 3)
        {
            return;
        }
        var scale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        var r = 6.0 / scale;
        var accent = GetThemeBrush("Brush.Accent", CreateFrozenBrush(Color.FromRgb(0x2D, 0xB0, 0xFF)));
        var pen = new Pen(CreateFrozenBrush(Color.FromArgb(192, 0x00, 0x00, 0x00)), 1.0 / scale);
        pen.Freeze();
        for (var i = 0; i < pts.Count; i++)
        {
            var p = NormalizedToWorld(bounds, pts[i]);
            var rr = (i == _hoverGroupPolyIndex) ? r * 1.35 : r;
            dc.DrawEllipse(accent, pen, p, rr, rr);
        }
    }

    /// <summary>
    /// Circle uses the ellipse equation on coordinates normalized by the half-axes. Example: bounds
    /// (0,0,200,100) and point (150,50) give nx 0.5 and ny 0, so 0.25 ≤ 1 and the point is inside.
    /// Polygon uses even-odd ray casting. A degenerate polygon and every other shape count any
    /// point as a hit.
    /// </summary>
    internal bool HitTestGroupShape(ImageItemViewModel group, Rect bounds, Point world)
    {
        switch (group.GroupShape)
        {
            case ImageItemViewModel.GroupShapeKind.Circle:
            {
                var cx = bounds.X + bounds.Width * 0.5;
                var cy = bounds.Y + bounds.Height * 0.5;
                var rx = Math.Max(0.0001, bounds.Width * 0.5);
                var ry = Math.Max(0.0001, bounds.Height * 0.5);
                var nx = (world.X - cx) / rx;
                var ny = (world.Y - cy) / ry;
                return nx * nx + ny * ny <= 1.0;
            }
            case ImageItemViewModel.GroupShapeKind.Polygon:
            {
                var pts = group.GroupPolygonPoints;
                if (pts is null || pts.Count < 3)
                {
                    return true;
                }
                var inside = false;
                for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                {
                    var a = NormalizedToWorld(bounds, pts[i]);
                    var b = NormalizedToWorld(bounds, pts[j]);
                    // The straddle test guarantees that a.Y and b.Y differ before the division, so
                    // the crossing X is never a divide by zero.
                    if ((a.Y > world.Y) != (b.Y > world.Y) &&
                        world.X < (b.X - a.X) * (world.Y - a.Y) / (b.Y - a.Y) + a.X)
                    {
                        inside = !inside;
                    }
                }
                return inside;
            }
            default:
                return true;
        }
    }

    private void DrawGroupItem(DrawingContext dc, ImageItemViewModel item, Rect bounds, Dictionary<Guid, List<ImageItemViewModel>> childrenByParent, Dictionary<Guid, Rect> frameBoundsCache)
    {
        // Multiplies two 0–255 alphas with rounding. Example: tint alpha 128 and target 184 give
        // (23552+127)/255 = 92, and a fully opaque tint gives exactly 184.
        static byte ScaleAlpha(byte baseA, byte targetA) => (byte)(((baseA * targetA) + 127) / 255);
        var argb = item.TintArgb;
        // TintArgb is packed as A,R,G,B from high byte to low, so blue is the lowest byte.
        var a = (byte)((argb >> 24) & 0xFF);
        var r = (byte)((argb >> 16) & 0xFF);
        var g = (byte)((argb >> 8) & 0xFF);
        var b = (byte)(argb & 0xFF);
        // The fill comes straight from the item, while the border is rebuilt from the tint at
        // 184/255 of its alpha.
        var fill = item.GroupFillBrush;
        var border = new SolidColorBrush(Color.FromArgb(ScaleAlpha(a, 184), r, g, b));
        border.Freeze();

        // The border is two screen pixels wide at any zoom. The round join keeps sharp polygon
        // vertices from sprouting long miter spikes.
        var scale = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        var invScale = 1.0 / scale;
        var borderPen = new Pen(border, invScale * 2.0) { LineJoin = PenLineJoin.Round };
        borderPen.Freeze();

        // Keeps the polygon built for the fill so the border pass reuses the same geometry instead
        // of mapping the points again.
        Geometry? shape = null;
        switch (item.GroupShape)
        {
            case ImageItemViewModel.GroupShapeKind.Circle:
            {
                var cx = bounds.X + (bounds.Width * 0.5);
                var cy = bounds.Y + (bounds.Height * 0.5);
                dc.DrawEllipse(fill, null, new Point(cx, cy), Math.Max(0.0001, bounds.Width * 0.5), Math.Max(0.0001, bounds.Height * 0.5));
                break;
            }
            case ImageItemViewModel.GroupShapeKind.Polygon:
            {
                var poly = BuildGroupPolygonGeometry(item, bounds);
                if (poly is not null)
                {
                    shape = poly;
                    dc.DrawGeometry(fill, null, poly);
                }
                else
                {
                    dc.DrawRoundedRectangle(fill, null, bounds, 8 * invScale, 8 * invScale);
                }
                break;
            }
            default:
                dc.DrawRoundedRectangle(fill, null, bounds, 8 * invScale, 8 * invScale);
                break;
        }

        // Drawn between fill and border, so grid lines sit above the fill but under the outline.
        DrawGroupSegmentationOverlay(dc, item, bounds, childrenByParent, frameBoundsCache);

        switch (item.GroupShape)
        {
            case ImageItemViewModel.GroupShapeKind.Circle:
            {
                var cx = bounds.X + (bounds.Width * 0.5);
                var cy = bounds.Y + (bounds.Height * 0.5);
                dc.DrawEllipse(null, borderPen, new Point(cx, cy), bounds.Width * 0.5, bounds.Height * 0.5);
                break;
            }
            case ImageItemViewModel.GroupShapeKind.Polygon:
                if (shape is not null)
                {
                    dc.DrawGeometry(null, borderPen, shape);
                }
                else
                {
                    dc.DrawRoundedRectangle(null, borderPen, bounds, 8 * invScale, 8 * invScale);
                }
                break;
            default:
                dc.DrawRoundedRectangle(null, borderPen, bounds, 8 * invScale, 8 * invScale);
                break;
        }

        if (!item.GroupTitleVisible)
        {
            return;
        }

        // An empty or whitespace name shows as "Group". The LINKED suffix is added before
        // trimming, so a long name can push it into the ellipsis.
        var title = string.IsNullOrWhiteSpace(item.Name) ? "Group" : item.Name;
        if (item.IsLinkedFolderGroup)
        {
            title += "  ·  LINKED";
        }
        // Groups narrower than 72 world units get no badge at all.
        if (bounds.Width < 72)
        {
            return;
        }
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Weights the tint channels with Rec. 709 luma coefficients and ignores alpha. Above 0.64
        // the text is near-black, otherwise white. Example: yellow (255,255,0) gives about 0.93,
        // so the text is dark, while pure blue gives about 0.07, so the text is white.
        var luminance = (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;
        var textBrush = new SolidColorBrush(luminance > 0.64
            ? Color.FromArgb(242, 11, 13, 16)
            : Color.FromArgb(248, 255, 255, 255));
        textBrush.Freeze();
        var text = new FormattedText(title, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"), 16.0, textBrush, pixelsPerDip);
        // With bar height H, the badge may span the bounds width minus H, and the text may use
        // another H less. Example: width 200 allows a badge up to 200−H wide and text up to 200−2H
        // wide.
        var titleBarWidth = Math.Max(0, bounds.Width - GetImageTitleBarHeightWorld());
        var maxTextWidth = Math.Max(0, titleBarWidth - GetImageTitleBarHeightWorld());
        if (maxTextWidth <= 0)
        {
            return;
        }
        text.MaxTextWidth = maxTextWidth;
        text.Trimming = TextTrimming.CharacterEllipsis;
        // The badge is as wide as the trimmed text plus H of padding, capped at the allowed span,
        // and sits 10 units in from the top-left. Only the Square shape keeps it left-aligned.
        var width = Math.Min(titleBarWidth, text.WidthIncludingTrailingWhitespace + GetImageTitleBarHeightWorld());
        if (width <= 0)
        {
            return;
        }
        var height = text.Height + 10.0;
        var left = bounds.X + 10.0;
        var top = bounds.Y + 10.0;

        // Centre the group badge horizontally for non-rectangular shapes.
        if (item.GroupShape != ImageItemViewModel.GroupShapeKind.Square)
        {
            left = bounds.X + ((bounds.Width - width) * 0.5);
        }

        var badgeRect = new Rect(left, top, width, height);
        // Badge fill and edge use the tint at 216/255 and 240/255 of its alpha. This edge pen is 1
        // world unit rather than 1/scale, so unlike the group border it thickens as you zoom in.
        var badgeBackground = new SolidColorBrush(Color.FromArgb(ScaleAlpha(a, 216), r, g, b));
        badgeBackground.Freeze();
        var badgeBorder = new SolidColorBrush(Color.FromArgb(ScaleAlpha(a, 240), r, g, b));
        badgeBorder.Freeze();
        var pen = new Pen(badgeBorder, 1.0);
        pen.Freeze();
        dc.DrawRoundedRectangle(badgeBackground, pen, badgeRect, 5, 5);
        dc.DrawText(text, new Point(badgeRect.X + 10.0, badgeRect.Y + 5.0));
    }

    /// <summary>
    /// Draws nothing unless the item is a Group with segmentation enabled. The grid geometry, the
    /// pen and the clip must each be non-null, and if any is null the whole overlay is skipped.
    /// PushClip and Pop bracket only the grid stroke, so the clip does not leak into later drawing.
    /// </summary>
    private void DrawGroupSegmentationOverlay(DrawingContext dc, ImageItemViewModel group, Rect groupBounds, Dictionary<Guid, List<ImageItemViewModel>> childrenByParent, Dictionary<Guid, Rect> frameBoundsCache)
    {
        if (group.Kind != ImageItemViewModel.BoardObjectKind.Group)
        {
            return;
        }
        var settings = group.GroupSegmentation;
        if (settings is null || !settings.Enabled)
        {
            return;
        }

        // The grid is built in world space, so it lines up with groupBounds as the fill and border
        // do.
        var gridGeometry = GroupSegmentationGeometry.Build(
            group,
            settings,
            groupBounds,
            GroupSegmentationGeometry.GeometrySpace.World,
            freeze: true);
        if (gridGeometry is null)
        {
            return;
        }

        var segmentationPen = GetSegmentationPen(settings);
        if (segmentationPen is null)
        {
            return;
        }

        // Build precise nested-group clip so grid never overpaints visible child regions.
        var nestedClips = CollectDescendantGroupsForClip(group, childrenByParent, frameBoundsCache);
        // nestedClips is null when the group has no descendant groups, and the clip is then built
        // from the group alone.
        var segmentationClip = GroupSegmentationClipGeometry.BuildWorldClipRegion(
            group,
            groupBounds,
            nestedClips,
            freeze: true,
            useCache: true);
        if (segmentationClip is null)
        {
            return;
        }

        // When the debug flag is set, the clip region itself is shown as a faint accent fill with
        // a dotted outline, drawn before and unclipped by the grid.
        var debugSegClip = ViewModel;
        if (debugSegClip is not null && debugSegClip.DebugSegmentationDrawClip)
        {
            var accent = GetThemeColor("Brush.Accent", Color.FromRgb(0x33, 0xAA, 0xFF));
            var clipFill = CreateFrozenBrush(Color.FromArgb(18, accent.R, accent.G, accent.B));
            var clipDebugPen = new Pen(CreateFrozenBrush(Color.FromArgb(85, accent.R, accent.G, accent.B)), 1.0 / Math.Max(SmoothZoomSnapLogScale, WorldScale))
            {
                DashStyle = DashStyles.Dot
            };
            clipDebugPen.Freeze();
            dc.DrawGeometry(clipFill, clipDebugPen, segmentationClip);
        }

        dc.PushClip(segmentationClip);
        dc.DrawGeometry(null, segmentationPen, gridGeometry);
        dc.Pop();
    }

    /// <summary>
    /// Shows the group name and hovered segment address near the pointer. It runs only with the
    /// debug flag on, a known mouse position and a valid hover segment. Coordinates come from
    /// _lastMouseScreen and are checked against ActualWidth and ActualHeight, so the badge lives in
    /// control space.
    /// </summary>
    private void DrawSegmentationHoverLabel(DrawingContext dc, MainViewModel vm)
    {
        if (vm is null || !vm.DebugSegmentationShowHoverLabel)
        {
            return;
        }
        if (!_hasMousePos)
        {
            return;
        }
        if (!_hoverSegmentValid || _hoverSegmentGroup is null)
        {
            return;
        }

        var groupName = string.IsNullOrWhiteSpace(_hoverSegmentGroup.Name) ? "Group" : _hoverSegmentGroup.Name;
        var label = $"{groupName} — {_hoverSegmentAddress}";

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var textBrush = GetThemeBrush("Brush.Text", CreateFrozenBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)));
        var formatted = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), ImageTitleFontSizeWorld, textBrush, pixelsPerDip);
        // Padding equals the font size in total, which leaves half of it on each side of the text
        // at the DrawText offset.
        var padX = ImageTitleFontSizeWorld;
        var padY = ImageTitleFontSizeWorld;

        var badgeW = formatted.Width + padX;
        var badgeH = formatted.Height + padY;
        // The badge sits 14 px right of and RotateHandleHitRadiusPx below the pointer. If it would
        // overflow, it is pulled back inside with a 2 px margin and never past 0. Example: width
        // 800, mouse X 780 and badge 120 give 794, which overflows, so it becomes 800−120−2 = 678.
        var anchorX = _lastMouseScreen.X + 14;
        var anchorY = _lastMouseScreen.Y + RotateHandleHitRadiusPx;
        if (anchorX + badgeW > ActualWidth)
        {
            anchorX = Math.Max(0, ActualWidth - badgeW - 2);
        }
        if (anchorY + badgeH > ActualHeight)
        {
            anchorY = Math.Max(0, ActualHeight - badgeH - 2);
        }

        var badgeRect = new Rect(anchorX, anchorY, badgeW, badgeH);
        var badgeFill = GetThemeBrush("Brush.PanelBg3", CreateFrozenBrush(Color.FromArgb(208, 0x00, 0x00, 0x00)));
        var badgeBorder = GetThemeBrush("Brush.BorderSoft", CreateFrozenBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)));
        var pen = new Pen(badgeBorder, 1.0);
        pen.Freeze();
        dc.DrawRoundedRectangle(badgeFill, pen, badgeRect, 6, 6);
        dc.DrawText(formatted, new Point(badgeRect.X + (ImageTitleFontSizeWorld * 0.5), badgeRect.Y + (ImageTitleFontSizeWorld * 0.5)));
    }

    /// <summary>
    /// Walks every descendant of rootGroup at any depth with an explicit stack, collecting each
    /// Group-kind item with its frame bounds from GetFrameBounds and the shared cache. The seen set
    /// stops revisits if an item is listed twice or the parent map loops. The root itself is never
    /// collected. An empty result is returned as null, matching the case with no children.
    /// </summary>
    private List<(ImageItemViewModel Group, Rect Bounds)>? CollectDescendantGroupsForClip(ImageItemViewModel rootGroup, Dictionary<Guid, List<ImageItemViewModel>> childrenByParent, Dictionary<Guid, Rect> frameBoundsCache)
    {
        if (!childrenByParent.TryGetValue(rootGroup.Id, out var firstLevelChildren) || firstLevelChildren.Count == 0)
        {
            return null;
        }

        var groups = new List<(ImageItemViewModel, Rect)>();
        var stack = new Stack<ImageItemViewModel>(firstLevelChildren);
        var seen = new HashSet<Guid>();
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (!seen.Add(item.Id))
            {
                continue;
            }

            if (item.Kind == ImageItemViewModel.BoardObjectKind.Group && item.Id != rootGroup.Id)
            {
                var frameBounds = GetFrameBounds(item, childrenByParent, frameBoundsCache);
                groups.Add((item, frameBounds));
            }

            if (childrenByParent.TryGetValue(item.Id, out var children) && children.Count > 0)
            {
                foreach (var child in children)
                {
                    stack.Push(child);
                }
            }
        }

        return groups.Count > 0 ? groups : null;
    }

    private static double GetImageTitleBarHeightWorld() => ImageTitleBarHeightWorld;

    /// <summary>
    /// The card grows upward by one title-bar height above the image, with the image occupying the
    /// bottom. Example: image (0,100,200,150) gives (0,100−H,200,150+H).
    /// </summary>
    private Rect GetImageCardBounds(Rect imageBounds)
    {
        var titleHeight = GetImageTitleBarHeightWorld();
        return new Rect(imageBounds.X, imageBounds.Y - titleHeight, imageBounds.Width, imageBounds.Height + titleHeight);
    }

    /// <summary>
    /// Inflates the card by the larger of two margins, not their sum. A frame adds half its
    /// thickness when its colour is non-zero. A strike-through on a loadable image adds
    /// (thickness+1)/2, at least 0.5. Example: thickness 4 with both gives 2 and 2.5, so the
    /// inflation is 2.5. A thickness of 0 or less falls back to ImageFrameThicknessScreenPx.
    /// </summary>
    private static Rect GetImageCardPaintBounds(ImageItemViewModel item, bool includeTitle, bool includeFrame = true)
    {
        var world = item.WorldBounds;
        var card = includeTitle
            ? new Rect(world.X, world.Y - ImageTitleBarHeightWorld, world.Width, world.Height + ImageTitleBarHeightWorld)
            : world;
        var inflate = 0.0;
        if (includeFrame && item.ImageFrameArgb != 0)
        {
            var frameThickness = item.ImageFrameThicknessPx > 0 ? item.ImageFrameThicknessPx : ImageFrameThicknessScreenPx;
            inflate = Math.Max(inflate, Math.Max(0, frameThickness * 0.5));
        }
        if (item.ImageStrikeThrough && !item.IsMissing && !item.IsUnsupported)
        {
            var strikeThickness = item.ImageFrameThicknessPx > 0 ? item.ImageFrameThicknessPx : ImageFrameThicknessScreenPx;
            var strikeInflate = Math.Max(1.0, strikeThickness + 1.0) * 0.5;
            inflate = Math.Max(inflate, strikeInflate);
        }
        if (inflate > 0)
        {
            card.Inflate(inflate, inflate);
        }
        return card;
    }

    /// <summary>
    /// The radius is clamped to between 0 and half the shorter side, so a 100×40 rect with radius
    /// 30 uses 20. A radius of 0 yields a plain frozen rectangle. Otherwise the path runs across
    /// the square top corners, down the right side, arcs clockwise into the bottom edge, runs left,
    /// and arcs up the left side. Closing the figure draws the straight left edge back to the
    /// top-left.
    /// </summary>
    private static Geometry CreateBottomRoundedMediaClip(Rect bounds, double radius)
    {
        radius = Math.Max(0.0, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) * 0.5));
        if (radius <= 0)
        {
            var rect = new RectangleGeometry(bounds);
            rect.Freeze();
            return rect;
        }

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(bounds.Left, bounds.Top), true, true);
            ctx.LineTo(new Point(bounds.Right, bounds.Top), true, false);
            ctx.LineTo(new Point(bounds.Right, bounds.Bottom - radius), true, false);
            ctx.ArcTo(new Point(bounds.Right - radius, bounds.Bottom), new Size(radius, radius), 0.0, false, SweepDirection.Clockwise, true, true);
            ctx.LineTo(new Point(bounds.Left + radius, bounds.Bottom), true, false);
            ctx.ArcTo(new Point(bounds.Left, bounds.Bottom - radius), new Size(radius, radius), 0.0, false, SweepDirection.Clockwise, true, true);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Uses the standard 2D rotation matrix. In WPF's Y-down space, positive degrees turn clockwise
    /// on screen.
    /// </summary>
    private static Point RotatePointAround(Point p, Point center, double degrees)
    {
        // Rotate a world point around the given center by 'degrees'.
        double rad = degrees * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        double dx = p.X - center.X, dy = p.Y - center.Y;
        return new Point(center.X + (dx * cos - dy * sin), center.Y + (dx * sin + dy * cos));
    }

    /// <summary>
    /// Applies only to Image items that show a title and are neither missing nor unsupported. The
    /// title bar is the top strip of the card, one bar height tall. cardBounds is filled only on a
    /// hit and is the default rect otherwise.
    /// </summary>
    private bool TryHitImageTitleBar(ImageItemViewModel item, Point world, out Rect cardBounds)
    {
        cardBounds = default;
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Image || !item.ImageTitleVisible)
        {
            return false;
        }
        if (item.IsMissing || item.IsUnsupported)
        {
            return false;
        }
        var titleHeight = GetImageTitleBarHeightWorld();
        if (titleHeight <= 0)
        {
            return false;
        }
        var imageBounds = item.WorldBounds;
        var card = GetImageCardBounds(imageBounds);
        var titleBarRect = new Rect(card.X, card.Y, card.Width, titleHeight);
        // For a rotated item, the pointer is turned back by -Rotation about the image centre, not
        // the card centre, and then tested against the unrotated bar. Rotations under 0.0001 skip
        // this step.
        if (Math.Abs(item.Rotation) > 0.0001)
        {
            var center = new Point(imageBounds.X + imageBounds.Width * 0.5, imageBounds.Y + imageBounds.Height * 0.5);
            var unrotated = RotatePointAround(world, center, -item.Rotation);
            if (!titleBarRect.Contains(unrotated))
            {
                return false;
            }
        }
        else if (!titleBarRect.Contains(world))
        {
            return false;
        }
        cardBounds = card;
        return true;
    }

    /// <summary>
    /// Reuses the cached pair only when every input matches. Doubles are compared exactly, and
    /// brushes by reference, so an equal-coloured new brush instance forces a rebuild. Shadow text
    /// is created only when a shadow brush is given.
    /// </summary>
    private MediaTitleTextCacheEntry GetMediaTitleText(ImageItemViewModel item, string label, double fontSize, double maxWidth, double maxHeight, Brush? foreground, Brush? shadow, double pixelsPerDip)
    {
        if (_mediaTitleTextCache.TryGetValue(item, out var cached) &&
            cached.Label == label &&
            cached.FontSize == fontSize &&
            cached.MaxWidth == maxWidth &&
            cached.MaxHeight == maxHeight &&
            ReferenceEquals(cached.ForegroundBrush, foreground) &&
            ReferenceEquals(cached.ShadowBrush, shadow) &&
            cached.PixelsPerDip == pixelsPerDip)
        {
            return cached;
        }

        var foregroundText = new FormattedText(
            label,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"),
            fontSize,
            foreground,
            pixelsPerDip)
        {
            MaxTextWidth = maxWidth,
            MaxTextHeight = maxHeight,
            Trimming = TextTrimming.CharacterEllipsis
        };

        FormattedText? shadowText = null;
        if (shadow is not null)
        {
            shadowText = new FormattedText(
                label,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"),
                fontSize,
                shadow,
                pixelsPerDip)
            {
                MaxTextWidth = maxWidth,
                MaxTextHeight = maxHeight,
                Trimming = TextTrimming.CharacterEllipsis
            };
        }

        var entry = new MediaTitleTextCacheEntry(label, fontSize, maxWidth, maxHeight, foreground, shadow, pixelsPerDip, foregroundText, shadowText);
        // The stale entry for this item is removed before the new one is added, so the item ends
        // up with exactly the fresh entry.
        _mediaTitleTextCache.Remove(item);
        _mediaTitleTextCache.Add(item, entry);
        return entry;
    }
}
