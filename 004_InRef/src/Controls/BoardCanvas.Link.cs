/*
 * Draws, measures and hit-tests the links (arrows) between board items, and builds the small
 * per-cell overview images. Each link end is either a free world point or a port on an item.
 * TryResolveLinkEndpoint gets the item's bounds and pivot from GetLinkBoundsAndPivot, then rotates
 * the port position and direction with the item. TryResolveLinkGeometry joins both ends, and
 * DrawLinks, HitTestLink and TryGetLinkWorldBounds build paths from the result. A frame-bounds
 * cache dictionary is created per call and passed down so frame and group bounds are shared within
 * that pass. UpdateLinkHover writes the _linkHover* fields, which DrawArrowDragOverlay and
 * DrawActiveArrowDragPins later read to place the end of the arrow being dragged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.ViewModels;
using InRef.Tools.Arrow;
using Port = InRef.ViewModels.BoardLinkViewModel.Port;
using TipStyle = InRef.ViewModels.BoardLinkViewModel.ArrowTipStyle;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// Replays the draw commands into a DrawingVisual and renders it into a bitmap of the cell
    /// overview pixel size. A command with a bitmap draws the image, cropped when Crop is set. A
    /// command without one fills its destination with the Fallback brush, which must then be
    /// non-null.
    /// </summary>
    private static BitmapSource ComposeCellOverview(IReadOnlyList<CellOverviewDrawCommand> commands)
    {
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // The clip stops destinations that reach past the overview edges from drawing outside
            // it. The Pop after the loop must match this push.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, CellOverviewPixelWidth, CellOverviewPixelHeight)));
            foreach (CellOverviewDrawCommand command in commands)
            {
                if (command.Bitmap != null)
                {
                    // An empty Crop rect means "no crop", so the whole bitmap is drawn into the
                    // destination.
                    if (!command.Crop.IsEmpty)
                        DrawCroppedBitmap(dc, command.Bitmap, command.Destination, command.Crop);
                    else
                        dc.DrawImage(command.Bitmap, command.Destination);
                }
                else
                    dc.DrawRectangle(command.Fallback!, null, command.Destination);
            }

            // Removes the clip pushed before the loop, so pushes and pops stay balanced before the
            // context closes.
            dc.Pop();
        }

        // At 96 DPI one device-independent unit equals one pixel, so the command coordinates map
        // directly onto bitmap pixels.
        var bitmap = new RenderTargetBitmap(
            CellOverviewPixelWidth,
            CellOverviewPixelHeight,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only, so WPF can share it across threads and cache it
        // without tracking changes.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Draws one grid cell straight into world space, clipped to the cell's world rect, using
    /// whatever bitmaps the items have now. The two counters it increments record how many items
    /// got a real bitmap and how many media items fell back to a placeholder.
    /// </summary>
    private void DrawIncompleteCellOverview(
        DrawingContext drawing,
        MainViewModel vm,
        ViewportState view,
        (int Col, int Row) key,
        IReadOnlyList<ImageItemViewModel> items)
    {
        Rect cell = GetCellWorldRect(key);
        drawing.PushClip(new RectangleGeometry(cell));
        foreach (ImageItemViewModel item in items)
        {
            if (!IsCanvasItem(item))
                continue;
            // Only the part of the item's rotated bounding box inside the cell is drawn. For
            // example, cell (0,0,100,100) and box (80,80,50,50) give destination (80,80,20,20).
            Rect destination = Rect.Intersect(
                cell,
                item.RotatedWorldAabb);
            // Rect.Intersect returns Rect.Empty when there is no overlap. Boxes that only touch
            // the cell edge give a zero width or height and are skipped too.
            if (destination.IsEmpty || destination.Width <= 0 || destination.Height <= 0)
                continue;
            BitmapSource? bitmap = null;
            // Only image, video and model items are asked for a bitmap. Every other kind goes
            // straight to the fallback rectangle.
            if (item.Kind is ImageItemViewModel.BoardObjectKind.Image
                             or ImageItemViewModel.BoardObjectKind.Video
                             or ImageItemViewModel.BoardObjectKind.Model)
            {
                bitmap = item.GetBestBitmap(
                    vm.Streamer,
                    vm.VideoThumbnails,
                    vm.Board.Settings,
                    view);
            }

            if (bitmap != null)
            {
                // Crop is applied only to images. Video and model bitmaps are always drawn whole.
                if (item.Kind == ImageItemViewModel.BoardObjectKind.Image
                    && item.HasCrop)
                    DrawCroppedBitmap(drawing, bitmap, destination,
                        item.CropRectNormalized);
                else
                    drawing.DrawImage(bitmap, destination);
                // Counts real bitmap draws for this overview pass.
                _lastCellOverviewBitmapDrawCount++;
            }
            else
            {
                drawing.DrawRectangle(
                    GetCellItemFallbackBrush(item),
                    null,
                    destination);
                // Only media kinds that could have had a bitmap count as fallbacks, so placeholder
                // rectangles for other kinds do not add to this counter.
                if (item.Kind is ImageItemViewModel.BoardObjectKind.Image
                                 or ImageItemViewModel.BoardObjectKind.Video
                                 or ImageItemViewModel.BoardObjectKind.Model)
                {
                    _lastCellOverviewFallbackDrawCount++;
                }
            }
        }

        drawing.Pop();
    }

    /// <summary>
    /// Picks a placeholder brush from the item Id's hash, so a given Id keeps the same colour.
    /// Casting to uint keeps the index non-negative: hash -7 becomes 4294967289, and modulo 4 that
    /// gives index 1.
    /// </summary>
    private static Brush GetCellItemFallbackBrush(
        ImageItemViewModel item)
        => CellItemFallbackBrushes[
            unchecked((int)((uint)item.Id.GetHashCode() %
            (uint)CellItemFallbackBrushes.Length))];

    /// <summary>
    /// Returns the draft arrow colour as is unless smart colour is on. Otherwise
    /// ResolveSmartDrawingColorArgb picks a colour for the world point, with the draft colour as
    /// its fallback.
    /// </summary>
    internal uint ResolveSmartArrowColorArgb(MainViewModel vm, Point world)
    {
        if (!vm.ArrowSmartColor)
            return vm.ArrowPlacementDraft.ColorArgb;
        return ResolveSmartDrawingColorArgb(
            vm,
            world,
            vm.ArrowPlacementDraft.ColorArgb);
    }

    /// <summary>
    /// Links can attach only to items that take part in the canvas and are not strokes. This same
    /// test gates port hit-testing, hover targets and endpoint resolution.
    /// </summary>
    private static bool SupportsFlowPins(ImageItemViewModel it)
        => it.ParticipatesInCanvas && it.Kind != ImageItemViewModel.BoardObjectKind.Stroke;

    /// <summary>
    /// Gives the rect whose edges hold an item's ports, the pivot that rect rotates about, and
    /// whether rotation applies. Frames and groups take their bounds from their children through
    /// the cache and never rotate. Image, video and model items may use a larger card rect, but
    /// still rotate about the centre of the asset.
    /// </summary>
    private void GetLinkBoundsAndPivot(
        ImageItemViewModel it,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache,
        out Rect bounds,
        out Point pivot,
        out bool rotates)
    {
        // Rotations of 0.0001 degrees or less count as none, which avoids trigonometry for items
        // that are level.
        rotates = it.Kind != ImageItemViewModel.BoardObjectKind.Frame &&
                  it.Kind != ImageItemViewModel.BoardObjectKind.Group &&
                  Math.Abs(it.Rotation) > 0.0001;

        if (it.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group)
        {
            bounds = GetFrameBounds(it, childrenByParent, frameBoundsCache);
            pivot = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
            // This overrides the value computed above, because frame and group bounds are built
            // from their children and are always axis-aligned.
            rotates = false;
            return;
        }

        if (it.Kind is ImageItemViewModel.BoardObjectKind.Image
            or ImageItemViewModel.BoardObjectKind.Video
            or ImageItemViewModel.BoardObjectKind.Model)
        {
            Rect asset = it.WorldBounds;
            // && binds tighter than ||, so this reads as Model || (Image && !ImageTitleVisible).
            // Those items use the bare asset rect. Videos and titled images use
            // GetImageCardBounds, so their ports sit on the card edge.
            bounds = it.Kind == ImageItemViewModel.BoardObjectKind.Model ||
                     it.Kind == ImageItemViewModel.BoardObjectKind.Image && !it.ImageTitleVisible
                ? asset : GetImageCardBounds(asset);
            // The pivot stays at the asset centre even when the bounds are the larger card. Ports
            // on the card therefore rotate about the same point as the asset itself.
            pivot = new Point(asset.X + asset.Width * 0.5, asset.Y + asset.Height * 0.5);
            return;
        }

        bounds = it.WorldBounds;
        pivot = new Point(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
    }

    /// <summary>
    /// Places a port on the unrotated bounds, then rotates it about the pivot by the item's
    /// rotation when rotates is true.
    /// </summary>
    private static Point GetPortPointWorld(
        ImageItemViewModel it,
        Rect bounds,
        Point pivot,
        BoardLinkViewModel.Port port,
        bool rotates)
    {
        Point local = ArrowGeometry.PortPoint(bounds, port);
        if (!rotates) return local;
        double rad = DegToRad(it.Rotation);
        return ArrowGeometry.RotatePoint(local, pivot, rad);
    }

    /// <summary>
    /// Rotates the port's outward direction with the item so a link leaves at the angle the item is
    /// turned. No pivot is needed, because only a direction is rotated.
    /// </summary>
    private static Vector GetPortDirWorld(
        ImageItemViewModel it,
        BoardLinkViewModel.Port port,
        bool rotates)
    {
        Vector local = ArrowGeometry.PortDirection(port);
        if (!rotates) return local;
        double rad = DegToRad(it.Rotation);
        return RotateVector(local, rad);
    }

    /// <summary>
    /// Resolves one end of a link. A free end returns its stored world point and fails only if a
    /// coordinate is NaN or infinite. An attached end fails when its target Id is not in itemsById
    /// or the target cannot take pins. Otherwise it returns the rotated port point and direction.
    /// </summary>
    private bool TryResolveLinkEndpoint(
        BoardLinkViewModel link,
        bool fromEndpoint,
        IReadOnlyDictionary<Guid, ImageItemViewModel> itemsById,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache,
        out Point point,
        out Vector direction,
        out bool attached)
    {
        var kind = fromEndpoint ? link.FromEndpointKind : link.ToEndpointKind;
        if (kind == BoardLinkViewModel.EndpointKind.Free)
        {
            point = fromEndpoint ? link.FromWorldPoint : link.ToWorldPoint;
            // A free end has no port direction yet. TryResolveLinkGeometry fills one in once the
            // other end is known.
            direction = new Vector();
            attached = false;
            return double.IsFinite(point.X) && double.IsFinite(point.Y);
        }

        Guid targetId = fromEndpoint ? link.FromId : link.ToId;
        var port = fromEndpoint ? link.FromPort : link.ToPort;
        if (!itemsById.TryGetValue(targetId, out ImageItemViewModel? target) ||
            !SupportsFlowPins(target))
        {
            point = default;
            direction = default;
            attached = false;
            return false;
        }

        GetLinkBoundsAndPivot(target, childrenByParent, frameBoundsCache,
            out Rect bounds, out Point pivot, out bool rotates);
        point = GetPortPointWorld(target, bounds, pivot, port, rotates);
        direction = GetPortDirWorld(target, port, rotates);
        attached = true;
        return true;
    }

    /// <summary>
    /// Computes a link's world bounds from its built path, then widens them by a screen-pixel
    /// margin converted into world units. For example, a selected 3 px link gives lineInflate 4+3+1
    /// = 8. At world scale 2, that is 4 world units on each side.
    /// </summary>
    private bool TryGetLinkWorldBounds(
        BoardLinkViewModel link,
        IReadOnlyDictionary<Guid, ImageItemViewModel> itemsById,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache,
        double worldScale,
        out Rect bounds)
    {
        bounds = Rect.Empty;
        if (!TryResolveLinkGeometry(link, itemsById, childrenByParent, frameBoundsCache,
            out Point a, out Vector aDir, out Point b, out Vector bDir))
        {
            return false;
        }

        // Scale is floored at 0.001 so the pixel-to-world division below cannot divide by zero or
        // flip sign.
        double scale = Math.Max(0.001, worldScale);
        PathGeometry path = ArrowGeometry.CreatePath(link.Style,
            a, aDir, b, bDir, scale, out Vector headDirection);
        bounds = path.Bounds;

        // Stroke widths are clamped to 0.5–16 px, and NaN or infinite widths become 2 px.
        // HitTestLink and DrawLinks apply the same rule, so bounds, hit area and culling agree.
        double visualWidth = double.IsFinite(link.StrokeWidthPx)
            ? Math.Clamp(link.StrokeWidthPx, 0.5, 16.0)
            : 2.0;
        double selectionWidth = link.IsSelected ? 1.0 : 0.0;
        double lineInflate = 4.0 + visualWidth + selectionWidth;
        // With an arrow tip, the margin is at least ImageTitleFontSizeWorld pixels. Whichever of
        // the two margins is larger is used.
        double titleInflate = TipStyle.Arrow == link.TipStyle
            ? ImageTitleFontSizeWorld
            : 0;
        double inflate = Math.Max(lineInflate, titleInflate) / scale;
        bounds.Inflate(inflate, inflate);
        // Rejects bounds that came out empty or non-finite, so callers never union a NaN or
        // infinite rect into their result.
        return !bounds.IsEmpty
               && double.IsFinite(bounds.X)
               && double.IsFinite(bounds.Y)
               && double.IsFinite(bounds.Width)
               && double.IsFinite(bounds.Height);
    }

    /// <summary>
    /// Unions the bounds of every link that resolves, optionally only the selected ones. It returns
    /// null when the board has no links or none of them resolve. One frame-bounds cache is shared
    /// across all links in the loop.
    /// </summary>
    private Rect? GetBoardLinkWorldBounds(
        BoardViewModel board,
        double worldScale,
        bool selectedOnly = false)
    {
        if (board.Links.Count == 0) return null;
        IReadOnlyDictionary<Guid, ImageItemViewModel> itemsById =
            GetSceneItemsById(board);
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent =
            GetSceneChildrenByParent(board);
        var frameBounds = new Dictionary<Guid, Rect>();
        Rect? result = null;
        foreach (BoardLinkViewModel link in board.Links)
        {
            if (selectedOnly && !link.IsSelected)
                continue;
            if (TryGetLinkWorldBounds(link, itemsById, childrenByParent,
                    frameBounds, worldScale, out Rect linkBounds))
            {
                result = result is { } current
                    ? Rect.Union(current, linkBounds)
                    : linkBounds;
            }
        }
        return result;
    }

    /// <summary>
    /// Resolves both ends of a link. If the start fails, the end is not tried and all outputs are
    /// reset to default. A free end is pointed toward the other end with CardinalDirection, which
    /// needs both points and so cannot happen inside TryResolveLinkEndpoint.
    /// </summary>
    private bool TryResolveLinkGeometry(
        BoardLinkViewModel link,
        IReadOnlyDictionary<Guid, ImageItemViewModel> itemsById,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache,
        out Point start,
        out Vector startDirection,
        out Point end,
        out Vector endDirection)
    {
        if (!TryResolveLinkEndpoint(link, true, itemsById, childrenByParent, frameBoundsCache,
                out start, out startDirection, out bool startAttached) ||
            !TryResolveLinkEndpoint(link, false, itemsById, childrenByParent, frameBoundsCache,
                out end, out endDirection, out bool endAttached))
        {
            start = default;
            startDirection = default;
            end = default;
            endDirection = default;
            return false;
        }
        if (!startAttached)
            startDirection = ArrowGeometry.CardinalDirection(start, end);
        if (!endAttached)
            endDirection = ArrowGeometry.CardinalDirection(end, start);
        return true;
    }

    /// <summary>
    /// Returns the port in FlowPorts closest to the world point, comparing squared distances. On a
    /// tie, the port that comes first wins. Right is returned only when FlowPorts yields nothing.
    /// </summary>
    private Port GetNearestPortByDistance(
        ImageItemViewModel it,
        Rect bounds,
        Point pivot,
        bool rotates,
        Point world)
    {
        Port best = Port.Right;
        double minSq = double.MaxValue;
        foreach (Port p in FlowPorts)
        {
            Point pw = GetPortPointWorld(it, bounds, pivot, p, rotates);
            double dx = world.X - pw.X;
            double dy = world.Y - pw.Y;
            double d = (dx * dx) + (dy * dy);
            if (d < minSq)
            {
                minSq = d;
                best = p;
            }
        }
        return best;
    }

    /// <summary>
    /// Turns the sequence into a list once, builds a child map from these items alone, and starts a
    /// fresh bounds cache before calling the full overload.
    /// </summary>
    private bool TryHitFlowPort(IEnumerable<ImageItemViewModel> items, Point world, out ImageItemViewModel? item, out Port port)
    {
        IReadOnlyList<ImageItemViewModel> itemList = items as IReadOnlyList<ImageItemViewModel>
                                                     ?? items.ToList();
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent =
            BuildChildrenByParent(itemList);
        var frameBoundsCache = new Dictionary<Guid, Rect>();
        return TryHitFlowPort(itemList, world, childrenByParent,
            frameBoundsCache, out item, out port);
    }

    /// <summary>
    /// Looks for a port within 10 screen pixels of the point. At world scale 2, that is a radius of
    /// 5 world units, compared as 25 squared. Items are checked from the end of the list backwards,
    /// and the first port inside the radius is returned, which may not be the nearest one.
    /// </summary>
    private bool TryHitFlowPort(
        IReadOnlyList<ImageItemViewModel> items,
        Point world,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache,
        out ImageItemViewModel? item,
        out Port port)
    {
        double worldScale = Math.Max(0.001, WorldScale);
        double hitWindowPx = 10.0;
        double detectRadiusWorld = hitWindowPx / worldScale;
        double detectRadiusSq = detectRadiusWorld * detectRadiusWorld;

        for (int i = items.Count - 1; i >= 0; i--)
        {
            ImageItemViewModel it = items[i];
            if (!SupportsFlowPins(it)) continue;

            GetLinkBoundsAndPivot(it, childrenByParent, frameBoundsCache,
                out Rect bounds, out Point pivot, out bool rotates);

            // The rotated bounding box around the pivot is used only for the quick rejection
            // below. Port positions are still taken from the unrotated bounds plus rotation.
            Rect pBounds = rotates
                ? ComputeRotatedAabbAroundPivot(bounds, pivot, it.Rotation)
                : bounds;

            // Skips items whose box, widened by the detection radius, does not contain the point,
            // so ports are not computed for distant items.
            if (world.X < pBounds.Left - detectRadiusWorld ||
                world.X > pBounds.Right + detectRadiusWorld ||
                world.Y < pBounds.Top - detectRadiusWorld ||
                world.Y > pBounds.Bottom + detectRadiusWorld)
            {
                continue;
            }

            foreach (Port p in FlowPorts)
            {
                Point pw = GetPortPointWorld(it, bounds, pivot, p, rotates);
                double dx = world.X - pw.X;
                double dy = world.Y - pw.Y;
                double distSq = (dx * dx) + (dy * dy);

                if (distSq <= detectRadiusSq)
                {
                    item = it;
                    port = p;
                    return true;
                }
            }
        }

        item = null;
        port = Port.Right;
        return false;
    }

    /// <summary>
    /// Returns the last item in the list whose hit box contains the point and which can take pins.
    /// A group must also pass HitTestGroupShape, so empty space inside a group's box does not count
    /// as a hit.
    /// </summary>
    private ImageItemViewModel? HitTestFlowTarget(
        IReadOnlyList<ImageItemViewModel> items,
        Point world,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        for (var i = items.Count - 1; i >= 0; i--)
        {
            ImageItemViewModel it = items[i];
            if (!SupportsFlowPins(it))
                continue;
            if (!GetHitAabb(it, childrenByParent, frameBoundsCache).Contains(world))
                continue;
            if (it.Kind == ImageItemViewModel.BoardObjectKind.Group)
            {
                Rect groupBounds = GetFrameBounds(it, childrenByParent, frameBoundsCache);
                if (!HitTestGroupShape(it, groupBounds, world))
                    continue;
            }

            return it;
        }

        return null;
    }

    /// <summary>
    /// Gathers scene items near the point with a limit of 64 and the board's child map, then runs
    /// the hover update with a new bounds cache.
    /// </summary>
    private void UpdateLinkHover(BoardViewModel board, Point world)
    {
        IReadOnlyList<ImageItemViewModel> canvasItems =
            QuerySceneItemsNearPoint(board, world, 64);
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent =
            GetSceneChildrenByParent(board);
        var frameBoundsCache = new Dictionary<Guid, Rect>();
        UpdateLinkHover(board, world, canvasItems,
            childrenByParent, frameBoundsCache);
    }

    /// <summary>
    /// Same as the overload above, but reuses a child map and bounds cache the caller already has.
    /// </summary>
    private void UpdateLinkHover(
        BoardViewModel board,
        Point world,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        IReadOnlyList<ImageItemViewModel> canvasItems =
            QuerySceneItemsNearPoint(board, world, 64);
        UpdateLinkHover(board, world, canvasItems,
            childrenByParent, frameBoundsCache);
    }

    /// <summary>
    /// Sets the link-drag hover target. Fields are cleared first, so no hit leaves no target. A hit
    /// close to a port uses that exact port. Otherwise a hit on an item's body snaps to the item's
    /// nearest port.
    /// </summary>
    private void UpdateLinkHover(
        BoardViewModel board,
        Point world,
        IReadOnlyList<ImageItemViewModel> canvasItems,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        _linkHoverHasTarget = false;
        _linkHoverToItem = null;

        if (TryHitFlowPort(
            canvasItems, world, childrenByParent, frameBoundsCache,
            out ImageItemViewModel? precise, out var port))
        {
            _linkHoverToItem = precise;
            _linkHoverToPort = port;
            _linkHoverHasTarget = true;
            return;
        }

        ImageItemViewModel? candidate = HitTestFlowTarget(
            canvasItems, world, childrenByParent, frameBoundsCache);
        if (candidate != null)
        {
            GetLinkBoundsAndPivot(candidate, childrenByParent,
                frameBoundsCache,
                out Rect c, out Point p, out bool r);
            _linkHoverToItem = candidate;
            _linkHoverToPort = GetNearestPortByDistance(candidate, c, p, r, world);
            _linkHoverHasTarget = true;
        }
    }

    /// <summary>
    /// Finds the link under the point, checking from the last link backwards so later links win.
    /// The tolerance is the larger of 7 px and 4 px plus half the visual width. For a selected 16
    /// px link, that is 4 + 8.5 = 12.5 px, or 25 world units at scale 0.5.
    /// </summary>
    private BoardLinkViewModel? HitTestLink(BoardViewModel board, Point world)
    {
        if (board.Links.Count == 0) return null;
        IReadOnlyDictionary<Guid, ImageItemViewModel> itemsById =
            GetSceneItemsById(board);
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent =
            GetSceneChildrenByParent(board);
        var frameBoundsCache = new Dictionary<Guid, Rect>();
        var scale = Math.Max(0.001, WorldScale);

        for (int i = board.Links.Count - 1; i >= 0; i--)
        {
            BoardLinkViewModel link = board.Links[i];
            if (!TryResolveLinkGeometry(link, itemsById, childrenByParent, frameBoundsCache,
                out Point a, out Vector aDir,
                out Point b, out Vector bDir))
            {
                continue;
            }

            double visualWidth = double.IsFinite(link.StrokeWidthPx)
                ? Math.Clamp(link.StrokeWidthPx, 0.5, 16.0)
                : 2.0;
            // Selection adds to the hit width only while selection is being drawn, so the hit area
            // matches what is on screen.
            double selectionWidth = link.IsSelected && !_suppressSelectionRendering
                ? 1.0
                : 0.0;
            double visualHalf = (visualWidth + selectionWidth) * 0.5;
            var pathHitWorld = Math.Max(7.0, 4.0 + visualHalf);
            var pathHitWorldScaled = pathHitWorld / scale;

            // A cheap check against conservative path bounds, widened by the tolerance, rules out
            // most links before the exact distance-to-path test.
            Rect queryBounds = ArrowGeometry.GetConservativePathBounds(
                link.Style, a, aDir, b, bDir, scale);
            queryBounds.Inflate(pathHitWorldScaled, pathHitWorldScaled);
            if (!queryBounds.Contains(world))
                continue;

            if (ArrowGeometry.IsPointNearPath(link.Style, world, a, aDir, b, bDir,
                pathHitWorldScaled, WorldScale))
            {
                return link;
            }
        }

        return null;
    }

    /// <summary>
    /// Draws every link that resolves, optionally skipping those outside visibleWorldRect, then
    /// draws the arrow being dragged. The early return still runs with zero links while a drag is
    /// active, because the drag preview must be drawn.
    /// </summary>
    private void DrawLinks(
        System.Windows.Media.DrawingContext dc,
        MainViewModel vm,
        double? worldScaleOverride = null,
        Rect? visibleWorldRect = null)
    {
        BoardViewModel? board = vm.Board;
        if (board == null) return;
        if (board.Links.Count == 0 && !_draggingLink) return;

        double worldScale = Math.Max(
            0.001,
            worldScaleOverride ?? WorldScale);
        // Link pens and brushes depend on the world scale and must exist before GetLinkPen and
        // GetArgbBrush are used below.
        EnsureLinkResources(worldScale);
        IReadOnlyDictionary<Guid, ImageItemViewModel> itemsById =
            GetSceneItemsById(board);
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent =
            GetSceneChildrenByParent(board);
        var frameBoundsCache = new Dictionary<Guid, Rect>();

        foreach (BoardLinkViewModel link in board.Links)
        {
            if (!TryResolveLinkGeometry(link, itemsById, childrenByParent, frameBoundsCache,
                out Point a, out Vector aDir, out Point b, out Vector bDir))
            {
                continue;
            }

            if (visibleWorldRect.HasValue)
            {
                Rect visible = visibleWorldRect.Value;
                Rect conservative = ArrowGeometry.GetConservativePathBounds(
                    link.Style, a, aDir, b, bDir, worldScale);
                // The culling margin repeats the width clamp and margin rule from
                // TryGetLinkWorldBounds, so a link is not culled while any part of it could show.
                double width = double.IsFinite(link.StrokeWidthPx)
                    ? Math.Clamp(link.StrokeWidthPx, 0.5, 16.0)
                    : 2.0;
                double lineInflate = 4.0 + width + (link.IsSelected ? 1.0 : 0);
                double titleInflate = link.TipStyle == TipStyle.Arrow
                    ? ImageTitleFontSizeWorld
                    : 0;
                conservative.Inflate(
                    Math.Max(lineInflate, titleInflate) / worldScale,
                    Math.Max(lineInflate, titleInflate) / worldScale);
                if (!conservative.IntersectsWith(visible))
                    continue;
            }

            PathGeometry path = ArrowGeometry.CreatePath(link.Style, a, aDir, b, bDir, worldScale,
                out var headDirection);
            Pen pen = GetLinkPen(
                link.ColorArgb,
                link.IsSelected && !_suppressSelectionRendering,
                link.LinePattern,
                link.StrokeWidthPx,
                worldScale);

            // The path is stroked only, with no fill. The head is drawn separately at the end
            // point, along the direction CreatePath returned.
            dc.DrawGeometry(null, pen, path);
            if (link.TipStyle == TipStyle.Arrow)
            {
                ArrowGeometry.DrawHead(dc, b, headDirection,
                    GetArgbBrush(link.ColorArgb), worldScale);
            }
        }

        // The drag preview is skipped when transient overlays are suppressed or a retained visual
        // already shows it, which avoids drawing it twice. Pins are not drawn here.
        if (!_suppressTransientOverlayRendering
            && _draggingLink && !_arrowDragRetainedVisualVisible)
        {
            DrawArrowDragOverlay(dc, vm, childrenByParent,
                frameBoundsCache, false, worldScale);
        }
    }

    /// <summary>
    /// Draws the arrow under construction. It starts at the source item's port, or at a free start
    /// point. It ends at the hovered target port, or at the pointer. Its style, pattern and width
    /// come from the placement draft, and its colour from the gesture colour.
    /// </summary>
    private void DrawArrowDragOverlay(
        DrawingContext drawingContext,
        MainViewModel viewModel,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache,
        bool drawPins,
        double? worldScaleOverride = null)
    {
        if (!_draggingLink) return;
        double worldScale = Math.Max(
            0.001,
            worldScaleOverride ?? WorldScale);
        EnsureLinkResources(worldScale);

        Point startWorld;
        Vector startDirection;
        if (_linkFromItem != null)
        {
            GetLinkBoundsAndPivot(_linkFromItem, childrenByParent, frameBoundsCache,
                out Rect fromBounds, out Point fromPivot, out bool fromRotates);
            startWorld = GetPortPointWorld(_linkFromItem, fromBounds, fromPivot,
                _linkFromPort, fromRotates);
            startDirection = GetPortDirWorld(_linkFromItem, _linkFromPort, fromRotates);
        }
        else
        {
            startWorld = _linkFromWorld;
            // This is a first guess aimed at the pointer. The direction is computed again below
            // once the end may have snapped to a port.
            startDirection = ArrowGeometry.CardinalDirection(startWorld, _linkDragWorld);
        }

        Point endWorld;
        Vector endDirection;
        if (_linkHoverHasTarget && _linkHoverToItem != null)
        {
            GetLinkBoundsAndPivot(_linkHoverToItem, childrenByParent, frameBoundsCache,
                out Rect hoverBounds, out Point hoverPivot, out bool hoverRotates);
            endWorld = GetPortPointWorld(_linkHoverToItem, hoverBounds, hoverPivot,
                _linkHoverToPort, hoverRotates);
            endDirection = GetPortDirWorld(_linkHoverToItem, _linkHoverToPort, hoverRotates);
        }
        else
        {
            endWorld = _linkDragWorld;
            endDirection = ArrowGeometry.CardinalDirection(endWorld, startWorld);
        }

        // With a free start, the direction is recomputed toward the final end. When the hover
        // target snapped the end to a port, the guess above would point at the wrong spot.
        if (_linkFromItem == null)
        {
            startDirection = ArrowGeometry.CardinalDirection(startWorld, endWorld);
        }

        BoardLinkViewModel draft = viewModel.ArrowPlacementDraft;
        PathGeometry path = ArrowGeometry.CreatePath(
            draft.Style,
            startWorld, startDirection, endWorld, endDirection, worldScale, out var headDirection);
        // The preview is never drawn as selected, and it uses the gesture colour rather than the
        // draft's own colour.
        Pen pen = GetLinkPen(
            _arrowGestureColorArgb,
            false,
            draft.LinePattern,
            draft.StrokeWidthPx,
            worldScale);
        drawingContext.DrawGeometry(null, pen, path);
        if (draft.TipStyle == TipStyle.Arrow)
        {
            ArrowGeometry.DrawHead(drawingContext, endWorld, headDirection,
                GetArgbBrush(_arrowGestureColorArgb), worldScale);
        }

        if (drawPins)
            DrawActiveArrowDragPins(drawingContext, viewModel.Board,
                childrenByParent, frameBoundsCache);
    }

    /// <summary>
    /// Draws a 5-screen-pixel pin at the drag's source port and at its hovered target port. An item
    /// is drawn only if the scene still contains its Id, so a reference to a removed item is
    /// skipped. A pin uses the hover brush when the hovered flow port is the same item, by
    /// reference, and the same port.
    /// </summary>
    private void DrawActiveArrowDragPins(
        DrawingContext drawingContext,
        BoardViewModel? board,
        Dictionary<Guid, List<ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache)
    {
        IReadOnlyDictionary<Guid, ImageItemViewModel> itemsById =
            GetSceneItemsById(board);
        double radiusWorld = 5.0 / Math.Max(0.001, WorldScale);

        if (_linkFromItem != null && SupportsFlowPins(_linkFromItem) &&
            itemsById.ContainsKey(_linkFromItem.Id))
        {
            GetLinkBoundsAndPivot(_linkFromItem, childrenByParent, frameBoundsCache,
                out Rect bounds, out Point pivot, out bool rotates);
            Point p = GetPortPointWorld(_linkFromItem, bounds, pivot, _linkFromPort, rotates);
            bool hovered = _hoverFlowPortValid &&
                           ReferenceEquals(_hoverFlowPortItem, _linkFromItem) &&
                           _hoverFlowPort == _linkFromPort;
            drawingContext.DrawEllipse(hovered ? _brushPortHover : _brushPort, _penPort, p,
                radiusWorld, radiusWorld);
        }

        if (_linkHoverHasTarget && _linkHoverToItem != null &&
            SupportsFlowPins(_linkHoverToItem) &&
            itemsById.ContainsKey(_linkHoverToItem.Id))
        {
            GetLinkBoundsAndPivot(_linkHoverToItem, childrenByParent, frameBoundsCache,
                out Rect bounds, out Point pivot, out bool rotates);
            Point p = GetPortPointWorld(_linkHoverToItem, bounds, pivot, _linkHoverToPort,
                rotates);
            bool hovered = _hoverFlowPortValid &&
                           ReferenceEquals(_hoverFlowPortItem, _linkHoverToItem) &&
                           _hoverFlowPort == _linkHoverToPort;
            drawingContext.DrawEllipse(hovered ? _brushPortHover : _brushPort, _penPort, p,
                radiusWorld, radiusWorld);
        }
    }
}
