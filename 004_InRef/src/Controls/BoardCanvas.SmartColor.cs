/*
 * Works out a "smart" pen colour by sampling what is painted under a board point, and snaps points
 * to the guide lines of group segmentation. For the colour, the theme board background, the
 * presented background and the presented gradient are composited first. If the scene index is
 * current, the items whose cells cover the point are then collected, put in Z order and sampled
 * from the top down to the first opaque one. The result is composited bottom-up and passed to the
 * contrast resolver with the theme text colour. Captured gesture paint keeps a stroke's colour and
 * gradient fixed until it is reset. Snapping uses either rect-grid lines or polar rings and
 * sectors.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// Of all groups in items whose frame bounds and segmentation shape contain the point, picks
    /// the one with the greatest nesting depth, breaking ties by higher Z. For example, an outer
    /// group at depth 0 and an inner group at depth 1 that both contain the point give the inner
    /// group. Returns false with Rect.Empty when no group qualifies.
    /// </summary>
    private bool TryGetDeepestGroupAtPoint(
        IReadOnlyList<ViewModels.ImageItemViewModel> items,
        Point world,
        Dictionary<Guid, List<ViewModels.ImageItemViewModel>> childrenByParent,
        Dictionary<Guid, Rect> frameBoundsCache,
        out ViewModels.ImageItemViewModel? group,
        out Rect groupBounds)
    {
        ViewModels.ImageItemViewModel? best = null;
        var bestBounds = Rect.Empty;
        var bestDepth = int.MinValue;
        var bestZ = int.MinValue;
        // Depth is only counted through parents found in this map, so a parent that is not a group
        // in items ends the walk.
        var groupsById = new Dictionary<Guid, ViewModels.ImageItemViewModel>();
        foreach (var item in items)
        {
            if (item.Kind == ViewModels.ImageItemViewModel.BoardObjectKind.Group)
                groupsById[item.Id] = item;
        }
        if (groupsById.Count == 0)
        {
            group = null;
            groupBounds = Rect.Empty;
            return false;
        }

        // Shared across candidates so each ancestor chain is walked once per call.
        var depthCache = new Dictionary<Guid, int>();
        foreach (var candidate in groupsById.Values)
        {
            var bounds = GetFrameBounds(candidate, childrenByParent, frameBoundsCache);
            // The cheap rectangle test runs before the segmentation shape test.
            if (!bounds.Contains(world) || !Geom.GroupSegmentationResolver.ContainsPoint(candidate, bounds, world))
                continue;
            var depth = GetGroupDepth(candidate, groupsById, depthCache);
            var z = candidate.Z;
            if (depth > bestDepth || (depth == bestDepth && z > bestZ))
            {
                bestDepth = depth;
                bestZ = z;
                best = candidate;
                bestBounds = bounds;
            }
        }

        group = best;
        groupBounds = bestBounds;
        return best is not null;
    }

    /// <summary>
    /// Counts ancestors by following ParentId through byId, so a chain C→B→A, where A has no
    /// parent, gives 2. The walk stops at a parent missing from byId, at a parent already visited
    /// (so a cycle ends), or once depth passes CellOverviewPreviewDecodeWidth. The result is cached
    /// per group id.
    /// </summary>
    private static int GetGroupDepth(
        ViewModels.ImageItemViewModel group,
        Dictionary<Guid, ViewModels.ImageItemViewModel> byId,
        Dictionary<Guid, int> cache)
    {
        if (cache.TryGetValue(group.Id, out var cached))
            return cached;

        var depth = 0;
        var current = group;
        var visited = new HashSet<Guid>();
        do
        {
            if (current.ParentId is not { } parentId
                || !byId.TryGetValue(parentId, out var parent)
                || !visited.Add(parent.Id))
                break;
            depth++;
            current = parent;
        }
        while (depth <= CellOverviewPreviewDecodeWidth);

        cache[group.Id] = depth;
        return depth;
    }

    /// <summary>
    /// Snaps on both axes.
    /// </summary>
    private static bool TrySnapPointToGroupSegmentation(
        ViewModels.ImageItemViewModel group,
        Rect groupBounds,
        ViewModels.GroupSegmentationSettings seg,
        Point worldPoint,
        double snapDistWorld,
        out Point snappedWorld) =>
        TrySnapPointToGroupSegmentationAxes(group, groupBounds, seg, worldPoint, true, true, snapDistWorld, out snappedWorld);

    /// <summary>
    /// Returns true only when at least one coordinate moved onto a guide within snapDistWorld.
    /// RectGrid snaps X and Y independently to the nearest line. Polar snaps radius and angle
    /// independently and then converts back. Modes other than these two never snap.
    /// </summary>
    private static bool TrySnapPointToGroupSegmentationAxes(
        ViewModels.ImageItemViewModel group,
        Rect groupBounds,
        ViewModels.GroupSegmentationSettings seg,
        Point worldPoint,
        bool snapX,
        bool snapY,
        double snapDistWorld,
        out Point snappedWorld)
    {
        // Set first so every false return leaves the input point unchanged.
        snappedWorld = worldPoint;
        if (seg is null || !seg.Enabled)
            return false;
        if (groupBounds.Width <= 0.0001 || groupBounds.Height <= 0.0001)
            return false;

        // A zero or negative tolerance still accepts hits within 0.0001.
        snapDistWorld = Math.Max(0.0001, snapDistWorld);
        if (seg.Mode == ViewModels.GroupSegmentationSettings.SegmentationMode.RectGrid)
        {
            var snapped = false;
            var xs = new List<double>(2);
            var ys = new List<double>(2);
            BuildRectGridLineFractions(seg, xs, ys);
            if (snapX && xs.Count > 0)
            {
                var bestDistance = double.MaxValue;
                var bestX = worldPoint.X;
                foreach (var fraction in xs)
                {
                    // Example: bounds X=100 and Width=200 with fraction 0.25 give lineX 150, and a
                    // point at X=155 is 5 away.
                    var lineX = groupBounds.X + (groupBounds.Width * fraction);
                    var distance = Math.Abs(worldPoint.X - lineX);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestX = lineX;
                    }
                }
                if (bestDistance <= snapDistWorld)
                {
                    // Keeps snappedWorld.Y so a later Y snap combines with this X snap.
                    snappedWorld = new Point(bestX, snappedWorld.Y);
                    snapped = true;
                }
            }
            if (snapY && ys.Count > 0)
            {
                var bestDistance = double.MaxValue;
                var bestY = worldPoint.Y;
                foreach (var fraction in ys)
                {
                    var lineY = groupBounds.Y + (groupBounds.Height * fraction);
                    var distance = Math.Abs(worldPoint.Y - lineY);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestY = lineY;
                    }
                }
                if (bestDistance <= snapDistWorld)
                {
                    snappedWorld = new Point(snappedWorld.X, bestY);
                    snapped = true;
                }
            }
            return snapped;
        }

        if (seg.Mode != ViewModels.GroupSegmentationSettings.SegmentationMode.Polar)
            return false;

        var centerX = groupBounds.X + (groupBounds.Width * 0.5);
        var centerY = groupBounds.Y + (groupBounds.Height * 0.5);
        // Half the shorter side keeps the rings inside the inscribed circle; bounds of 200×100
        // give a radius of 50.
        var radius = Math.Min(groupBounds.Width, groupBounds.Height) * 0.5;
        if (radius <= 0.0001)
            return false;

        var dx = worldPoint.X - centerX;
        var dy = worldPoint.Y - centerY;
        var distanceFromCenter = Math.Sqrt((dx * dx) + (dy * dy));
        var angle = Math.Atan2(dy, dx);
        var polarSnapped = false;

        // Rings are snapped before sectors, so the sector distance below uses the snapped radius.
        var rings = BuildRingFractions(seg.Rings1, seg.Rings2);
        if (rings.Count > 0)
        {
            var bestDistance = double.MaxValue;
            var bestRadius = distanceFromCenter;
            foreach (var fraction in rings)
            {
                var ringRadius = radius * fraction;
                var distance = Math.Abs(distanceFromCenter - ringRadius);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestRadius = ringRadius;
                }
            }
            if (bestDistance <= snapDistWorld)
            {
                distanceFromCenter = bestRadius;
                polarSnapped = true;
            }
        }

        var sectors = BuildSectorAngles(seg.Sectors1, seg.Sectors2);
        if (sectors.Count > 0)
        {
            // Turns the angular gap into an arc length, with a floor of a quarter of the radius so
            // points near the centre do not snap to every sector. At distance 10 with radius 100
            // the arc radius is 25, so a gap of 0.1 rad counts as 2.5 units.
            var arcRadius = Math.Max(distanceFromCenter, radius * 0.25);
            var bestDistance = double.MaxValue;
            var bestAngle = angle;
            foreach (var sectorAngle in sectors)
            {
                // Wrapping gives the shortest signed gap: Atan2 returns -0.1 while the sector
                // angle is τ-0.1, and the raw difference of about -τ wraps to about 0.
                var distance = Math.Abs(WrapAngleRadians(angle - sectorAngle)) * arcRadius;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestAngle = sectorAngle;
                }
            }
            if (bestDistance <= snapDistWorld)
            {
                angle = bestAngle;
                polarSnapped = true;
            }
        }

        if (!polarSnapped)
            return false;

        // Whichever of radius or angle did not snap keeps its measured value.
        snappedWorld = new Point(
            centerX + (distanceFromCenter * Math.Cos(angle)),
            centerY + (distanceFromCenter * Math.Sin(angle)));
        return true;
    }

    /// <summary>
    /// X1 adds the middle line and X2 adds the quarter lines, so both give 0.5, 0.25 and 0.75.
    /// Order does not matter to the nearest-line search. Both lists are cleared first so callers
    /// may reuse them.
    /// </summary>
    private static void BuildRectGridLineFractions(ViewModels.GroupSegmentationSettings s, List<double> xs, List<double> ys)
    {
        xs.Clear();
        ys.Clear();
        if (s.RectDivX1)
            xs.Add(0.5);
        if (s.RectDivX2)
        {
            xs.Add(0.25);
            xs.Add(0.75);
        }
        if (s.RectDivY1)
            ys.Add(0.5);
        if (s.RectDivY2)
        {
            ys.Add(0.25);
            ys.Add(0.75);
        }
    }

    /// <summary>
    /// Primary rings divide the radius into rings1+1 equal parts. Secondary rings then split each
    /// span between 0, the primary boundaries and 1 into rings2+1 parts. With rings1=1 and rings2=1
    /// the primary ring is 0.5, the spans 0–0.5 and 0.5–1 add 0.25 and 0.75, and the result is
    /// [0.25, 0.5, 0.75]. The list holds at most 48 entries and is returned sorted.
    /// </summary>
    private static List<double> BuildRingFractions(int rings1, int rings2)
    {
        var fractions = new List<double>();
        var primary = Math.Max(0, rings1);
        var secondary = Math.Max(0, rings2);
        if (primary == 0 && secondary == 0)
            return fractions;

        var boundaries = new List<double>();
        for (var i = 1; i <= primary; i++)
        {
            var fraction = i / (primary + 1d);
            // Fractions within 0.0001 of the centre or the edge are dropped.
            if (fraction <= 0.0001 || fraction >= 0.9999)
                continue;
            boundaries.Add(fraction);
            fractions.Add(fraction);
            if (fractions.Count >= 48)
                return fractions;
        }

        if (secondary > 0)
        {
            var previous = 0d;
            // The closing 1 lets the last span reach the outer edge; with no primary rings it is
            // the only span.
            boundaries.Add(1d);
            foreach (var boundary in boundaries)
            {
                var span = boundary - previous;
                if (span > 1e-05)
                {
                    for (var i = 1; i <= secondary && fractions.Count < 48; i++)
                    {
                        var fraction = previous + (span * (i / (secondary + 1d)));
                        if (fraction > 0.0001 && fraction < 0.9999)
                            fractions.Add(fraction);
                    }
                }
                previous = boundary;
                if (fractions.Count >= 48)
                    break;
            }
        }

        fractions.Sort();
        return fractions;
    }

    /// <summary>
    /// Spreads primary×(secondary+1) angles evenly over a full turn, starting at 0. Sectors1=4 with
    /// sectors2=1 gives 8 angles 45° apart. Secondary sectors alone give nothing, and a product of
    /// zero or less returns an empty list.
    /// </summary>
    private static List<double> BuildSectorAngles(int sectors1, int sectors2)
    {
        var primary = Math.Max(0, sectors1);
        var secondary = Math.Max(0, sectors2);
        var count = primary * (secondary + 1);
        if (primary <= 0 || count <= 0)
            return new List<double>();

        // The count is capped at CellOverviewPixelHeight.
        count = Math.Min(count, CellOverviewPixelHeight);
        var angles = new List<double>(count);
        for (var i = 0; i < count; i++)
            angles.Add(Math.Tau * ((double)i / count));
        return angles;
    }

    /// <summary>
    /// Brings an angle into [-π, π] by whole turns; 4 becomes 4-τ, about -2.28.
    /// </summary>
    private static double WrapAngleRadians(double angle)
    {
        while (angle > Math.PI)
            angle -= Math.Tau;
        while (angle < -Math.PI)
            angle += Math.Tau;
        return angle;
    }

    /// <summary>Resolves the pen colour that should be applied for this gesture.</summary>
    internal uint ResolveSmartPenColorArgb(ViewModels.MainViewModel vm, Point world)
    {
        // A highlighter bypasses smart colour entirely. With smart colour off, or with a gradient
        // of two or more colours, the plain pen colour is used.
        if (vm.PenHighlighter)
            return vm.PenHighlighterColorArgb;
        if (!vm.PenSmartColor || vm.ActivePenGradientArgb is { Count: >= 2 })
            return vm.PenColorArgb;
        return ResolveSmartDrawingColorArgb(vm, world, vm.PenColorArgb);
    }

    /// <summary>
    /// Samples the background under the point and reads the theme text brush as a foreground
    /// colour. The resolver then adjusts requestedArgb to read against them.
    /// </summary>
    internal uint ResolveSmartDrawingColorArgb(ViewModels.MainViewModel vm, Point world, uint requestedArgb)
    {
        var background = SampleSmartPenBackgroundArgb(vm, world);
        // Packs the colour as 0xAARRGGBB; A=255, R=16, G=32, B=48 gives 0xFF102030. A text brush
        // that is not a solid colour falls back to the constant.
        var foreground = GetThemeBrush("Brush.Text", Brushes.Black) is SolidColorBrush text
            ? (uint)((text.Color.A << 24) | (text.Color.R << 16) | (text.Color.G << 8) | text.Color.B)
            : 0xFF111318;
        return Services.PenColorContrastResolver.ResolveReadableColorArgb(requestedArgb, background, foreground);
    }

    /// <summary>
    /// Freezes the colour and gradient at gesture start. Joining an existing stroke (styleSource)
    /// copies that stroke's paint so both parts match; otherwise the smart colour at the point is
    /// used.
    /// </summary>
    private void CapturePenGesturePaint(
        ViewModels.MainViewModel vm,
        Point world,
        ViewModels.ImageItemViewModel? styleSource)
    {
        // The timing scope covers the whole capture and is disposed when the method returns.
        using var scope = Services.ColdStrokeTiming.Measure("Pen.Begin.SmartColour");
        _penGestureColorArgb = styleSource is not null
            ? styleSource.StrokeColorArgb
            : ResolveSmartPenColorArgb(vm, world);
        var gradient = styleSource is not null
            ? styleSource.StrokeGradientArgb
            : vm.ActivePenGradientArgb;
        // The spread builds a new collection, so later changes to the source list do not alter the
        // gesture.
        _penGestureGradientArgb = gradient is null ? null : [.. gradient];
        _penGestureStyleSource = styleSource;
        _penGesturePaintCaptured = true;
    }

    /// <summary>
    /// While a polyline is waiting between segments, re-captures paint at its anchor. The join
    /// candidate is used as the style source only while it is still current.
    /// </summary>
    private void RefreshWaitingPenGesturePaint(ViewModels.MainViewModel vm)
    {
        if (vm is null || !IsPenPolylineActive || IsPenDrawing)
            return;

        var styleSource = IsCurrentPenJoinCandidate(vm, _penPolylineAnchorJoinCandidate)
            ? _penPolylineAnchorJoinCandidate?.Item
            : null;
        CapturePenGesturePaint(vm, _penPolylineAnchorWorld, styleSource);
    }

    /// <summary>
    /// Before any capture the live view-model colour is used.
    /// </summary>
    private uint GetPenGestureColor(ViewModels.MainViewModel vm) =>
        _penGesturePaintCaptured ? _penGestureColorArgb : vm.ActivePenColorArgb;

    private IReadOnlyList<uint>? GetPenGestureGradient(ViewModels.MainViewModel vm) =>
        _penGesturePaintCaptured ? _penGestureGradientArgb : vm.ActivePenGradientArgb;

    /// <summary>
    /// Once the flag is cleared the getters read live values again, so the stored colour need not
    /// be cleared.
    /// </summary>
    private void ResetPenGesturePaint()
    {
        _penGesturePaintCaptured = false;
        _penGestureGradientArgb = null;
        _penGestureStyleSource = null;
    }

    /// <summary>
    /// The sample count accumulates across calls; the three members below are reset at the start of
    /// every sample.
    /// </summary>
    internal long SmartPenBackgroundSampleCount { get; private set; }

    internal int SmartPenBackgroundCandidateVisits { get; private set; }

    internal int SmartPenBackgroundPixelReads { get; private set; }

    internal bool SmartPenBackgroundUsedFallback { get; private set; }

    /// <summary>
    /// When any limit is hit, or an item cannot be sampled, the result falls back to the background
    /// colour built so far and SmartPenBackgroundUsedFallback is set. The limits are a stale index,
    /// another board, more than 512 candidates, more than 32 surfaces, or unresolved equal-Z order.
    /// </summary>
    internal uint SampleSmartPenBackgroundArgb(ViewModels.MainViewModel vm, Point world)
    {
        SmartPenBackgroundSampleCount++;
        SmartPenBackgroundCandidateVisits = 0;
        SmartPenBackgroundPixelReads = 0;
        SmartPenBackgroundUsedFallback = false;
        _smartPenSurfaces.Clear();
        var background = GetThemeBrush("Brush.BoardBg", _fallbackBoardBg);
        var fallback = background is SolidColorBrush solid ? SmartPenArgb(solid.Color) : 0xFF1E1E1Eu;
        if (!double.IsFinite(world.X) || !double.IsFinite(world.Y))
            return SmartPenFallback(fallback);
        // The presented brushes are sampled in screen space over the control's own rectangle.
        var screenPoint = _worldToScreen.Transform(world);
        var boardRect = new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
        if (TrySampleSmartPenBrush(_smartPenPresentedBackground ?? background, boardRect, screenPoint, out var backgroundArgb)) fallback = CompositeSmartPenPaint(backgroundArgb, fallback, 1);
        if (TrySampleSmartPenBrush(_smartPenPresentedGradient, boardRect, screenPoint, out backgroundArgb)) fallback = CompositeSmartPenPaint(backgroundArgb, fallback, 1);
        // A stale or foreign scene index cannot place items, so only the backgrounds count.
        if (_sceneIndexDirty || !ReferenceEquals(_indexedBoard, vm.Board))
            return SmartPenFallback(fallback);
        // A zero-size rect picks the single fine cell and coarse cell holding the point; the
        // overflow list is searched as well.
        var point = new Rect(world, new Size(0, 0));
        var fine = SceneCellLayout.GetRange(point, coarse: false);
        var broad = SceneCellLayout.GetRange(point, coarse: true);
        _sceneCells.TryGetValue((fine.X0, fine.Y0), out var fineCell);
        _sceneCoarseCells.TryGetValue((broad.X0, broad.Y0), out var broadCell);
        // Summed as long before comparing with the 512-entry limit.
        if ((long)(fineCell?.Count ?? 0) + (broadCell?.Count ?? 0) + _sceneOverflow.Count > 512)
            return SmartPenFallback(fallback);
        if (!CollectSmartPenSurfaces(fineCell, world)
            || !CollectSmartPenSurfaces(broadCell, world)
            || !CollectSmartPenSurfaces(_sceneOverflow, world))
            return SmartPenFallback(fallback);
        // List.Sort is not stable, so equal-Z runs are reordered next.
        _smartPenSurfaces.Sort((a, b) => a.Z.CompareTo(b.Z));
        if (!OrderSmartPenEqualZSurfaces())
            return SmartPenFallback(fallback);

        var view = new ViewModels.ViewportState(GetVisibleWorldRect(), WorldScale);
        var firstOpaque = 0;
        // Walks from the topmost surface down and stops at the first one that samples fully opaque
        // at full item opacity, because nothing below it shows. With surfaces [A, B, C] and B
        // opaque, only C and B are sampled and compositing starts at B. A failed sample is stored
        // as 0.
        for (var i = _smartPenSurfaces.Count - 1; i >= 0; i--)
        {
            var surface = _smartPenSurfaces[i];
            _smartPenSampledPaint[i] = TrySampleSmartPenItem(vm, surface, world, view, out var sample) ? sample : 0;
            if (_smartPenSampledPaint[i] >> 24 == 255 && surface.Opacity >= 1)
            {
                firstOpaque = i;
                break;
            }
        }
        var composite = fallback;
        // Composites bottom-up, weighting each sample by its item's opacity.
        for (var i = firstOpaque; i < _smartPenSurfaces.Count; i++)
            composite = CompositeSmartPenPaint(_smartPenSampledPaint[i], composite, _smartPenSurfaces[i].Opacity);
        return composite;
    }

    private uint SmartPenFallback(uint background) { SmartPenBackgroundUsedFallback = true; return background; }

    /// <summary>
    /// Gives each run of equal-Z surfaces the order those items have in _sceneAllItems. It fails
    /// when the visit counter reaches MaxSmartPenCandidateVisits or when a run member is not found
    /// at that Z.
    /// </summary>
    private bool OrderSmartPenEqualZSurfaces()
    {
        for (var start = 0; start < _smartPenSurfaces.Count;)
        {
            var end = start + 1;
            var z = _smartPenSurfaces[start].Z;
            while (end < _smartPenSurfaces.Count && _smartPenSurfaces[end].Z == z) end++;
            if (end == start + 1) { start = end; continue; }

            _smartPenEqualZ.Clear();
            for (var i = start; i < end; i++) _smartPenEqualZ.Add(_smartPenSurfaces[i]);
            // Lower-bound binary search for the first item with this Z: Z values [1, 2, 2, 5] with
            // z=2 give low=1.
            var low = 0; var high = _sceneAllItems.Count;
            while (low < high)
            {
                var middle = low + ((high - low) / 2);
                if (_sceneAllItems[middle].Z < z) low = middle + 1; else high = middle;
            }
            var write = start;
            for (var i = low; i < _sceneAllItems.Count && _sceneAllItems[i].Z == z; i++)
            {
                if (SmartPenBackgroundCandidateVisits == MaxSmartPenCandidateVisits) return false;
                SmartPenBackgroundCandidateVisits++;
                if (_smartPenEqualZ.Contains(_sceneAllItems[i])) _smartPenSurfaces[write++] = _sceneAllItems[i];
            }
            // Fewer writes than run members means a surface was not found among the items at that
            // Z.
            if (write != end) return false;
            start = end;
        }
        return true;
    }

    /// <summary>
    /// A null cell counts as success. Items are skipped when their Opacity is at or below
    /// SmoothZoomSnapLogScale or their indexed bounds miss the point. Returns false when a 33rd
    /// surface qualifies.
    /// </summary>
    private bool CollectSmartPenSurfaces(List<ViewModels.ImageItemViewModel>? items, Point world)
    {
        if (items is null) return true;
        foreach (var item in items)
        {
            SmartPenBackgroundCandidateVisits++;
            if (item.Opacity <= SmoothZoomSnapLogScale || !_sceneMembership.TryGetValue(item, out var member) || !member.Bounds.Contains(world)) continue;
            if (_smartPenSurfaces.Count == 32) return false;
            _smartPenSurfaces.Add(item);
        }
        return true;
    }

    /// <summary>
    /// Maps the point into the item's content space before sampling. Frames and groups use the
    /// cached frame bounds; other items undo rotation about their centre and reflection. A plain
    /// false means the point misses the item's paint. SmartPenUnsupportedSurface marks kinds or
    /// states that cannot be sampled, which also flags the fallback.
    /// </summary>
    private bool TrySampleSmartPenItem(ViewModels.MainViewModel vm, ViewModels.ImageItemViewModel item, Point world, ViewModels.ViewportState view, out uint argb)
    {
        argb = 0;
        var bounds = item.WorldBounds;
        var usesFrameBounds = item.Kind is ViewModels.ImageItemViewModel.BoardObjectKind.Frame or ViewModels.ImageItemViewModel.BoardObjectKind.Group;
        if (usesFrameBounds && !_frameBoundsCacheScratch.TryGetValue(item.Id, out bounds)) return SmartPenUnsupportedSurface();
        if (!usesFrameBounds && Math.Abs(item.Rotation) > 0.0001)
        {
            var rotation = Matrix.Identity;
            // Rotating by the negative angle brings the point into the unrotated bounds.
            rotation.RotateAt(-item.Rotation, bounds.X + (bounds.Width * 0.5), bounds.Y + (bounds.Height * 0.5));
            world = rotation.Transform(world);
        }
        if (!usesFrameBounds)
            world = item.ReflectContentPoint(world);
        if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Contains(world))
            return false;

        if (item.Kind == ViewModels.ImageItemViewModel.BoardObjectKind.Image)
        {
            if (item.IsMissing || item.IsUnsupported)
                return SmartPenUnsupportedSurface();
            if (item.IsLinkedFolderItem && (item.Path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                || item.PackedOriginalName.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.PackedExtension, ".gif", StringComparison.OrdinalIgnoreCase)))
                return SmartPenUnsupportedSurface();

            if (vm.ImageRoundedCorners && !item.ImageWarp.HasWarp)
            {
                // Corner radius 6, clamped to half the shorter side.
                var radius = Math.Min(6, Math.Min(bounds.Width, bounds.Height) * 0.5);
                if (!new RectangleGeometry(bounds, radius, radius).FillContains(world))
                    return false;
            }

            // Bounds (100, 100, 200×100) with world (150, 125) give (0.25, 0.25).
            var normalized = new Point(
                (world.X - bounds.X) / bounds.Width,
                (world.Y - bounds.Y) / bounds.Height);
            if (item.ImageWarp.HasWarp && !ImageWarpRenderer.TryUnmapNormalizedPoint(
                normalized,
                item.ImageWarp.SkewXDegrees,
                item.ImageWarp.SkewYDegrees,
                item.ImageWarp.PerspectiveXPercent,
                item.ImageWarp.PerspectiveYPercent,
                out normalized))
                return false;
            if (normalized.X < 0 || normalized.X > 1 || normalized.Y < 0 || normalized.Y > 1)
                return false;

            // Maps into the crop window of the source; crop X 0.5 with width 0.5 turns 0.25 into
            // 0.625.
            if (item.HasCrop)
            {
                var crop = item.CropRectNormalized;
                normalized = new Point(
                    crop.X + (normalized.X * crop.Width),
                    crop.Y + (normalized.Y * crop.Height));
            }

            var bitmap = item.GetBestBitmap(vm.Streamer, vm.VideoThumbnails, vm.Board.Settings, view);
            if (bitmap is null)
                return SmartPenUnsupportedSurface();
            return TrySampleSmartPenPixel(bitmap, normalized, out argb);
        }

        if (item.Kind == ViewModels.ImageItemViewModel.BoardObjectKind.Shape)
        {
            if (item.ShapePreset == ViewModels.ImageItemViewModel.ShapePresetKind.Custom)
                return SmartPenUnsupportedSurface();
            // The preset is drawn with no pen, so only the fill is hit-tested.
            var drawing = new DrawingGroup();
            using (var dc = drawing.Open())
                BoardShapeRenderer.DrawPreset(dc, bounds, item.ShapeFillBrush, null, item.ShapePreset);
            return TrySampleSmartPenDrawing(drawing, world, out argb);
        }

        if (item.Kind == ViewModels.ImageItemViewModel.BoardObjectKind.FlowBox)
        {
            var drawing = new DrawingGroup();
            using (var dc = drawing.Open())
                BoardShapeRenderer.DrawFlowShape(dc, bounds, item.FlowFillBrush, null, item.FlowShape);
            return TrySampleSmartPenDrawing(drawing, world, out argb);
        }

        if (item.Kind == ViewModels.ImageItemViewModel.BoardObjectKind.Group)
        {
            // Groups with more polygon points than CellOverviewPreviewDecodeWidth are not sampled.
            if ((item.GroupPolygonPoints?.Count ?? 0) > CellOverviewPreviewDecodeWidth)
                return SmartPenUnsupportedSurface();
            return HitTestGroupShape(item, bounds, world) && TrySampleSmartPenBrush(item.GroupFillBrush, bounds, world, out argb);
        }
        if (item.Kind == ViewModels.ImageItemViewModel.BoardObjectKind.Frame)
        {
            // Frames add a fixed, nearly transparent white.
            argb = 0x0EFFFFFF;
            return true;
        }
        return SmartPenUnsupportedSurface();
    }

    private bool SmartPenUnsupportedSurface()
    {
        SmartPenBackgroundUsedFallback = true;
        return false;
    }

    /// <summary>
    /// A GeometryDrawing hits when its fill contains the point, and its brush is sampled against
    /// the geometry bounds. A DrawingGroup undoes its transform and returns the first child, in
    /// collection order, that hits. Nesting deeper than 4 or more than 8 children is not sampled.
    /// </summary>
    private bool TrySampleSmartPenDrawing(Drawing drawing, Point point, out uint argb, int depth = 0)
    {
        argb = 0;
        if (drawing is GeometryDrawing geometry)
            return geometry.Geometry.FillContains(point) && TrySampleSmartPenBrush(geometry.Brush, geometry.Geometry.Bounds, point, out argb);
        if (drawing is not DrawingGroup group || depth >= 4 || group.Children.Count > 8)
            return false;
        if (group.Transform is { } transform)
        {
            var inverse = transform.Value;
            if (!inverse.HasInverse)
                return false;
            inverse.Invert();
            point = inverse.Transform(point);
        }
        foreach (var child in group.Children)
            if (TrySampleSmartPenDrawing(child, point, out argb, depth + 1))
                return true;
        return false;
    }

    /// <summary>
    /// Samples solid brushes, linear gradients with 1 to 16 stops, and bitmap image brushes
    /// stretched with Fill or UniformToFill; any other brush returns false. The point is first
    /// taken through the inverse brush transform, and the result's alpha is scaled by brush
    /// opacity.
    /// </summary>
    private bool TrySampleSmartPenBrush(Brush? brush, Rect bounds, Point point, out uint argb)
    {
        argb = 0;
        if (brush is null || bounds.Width <= 0 || bounds.Height <= 0)
            return false;
        if (brush.Transform is { } brushTransform)
        {
            var inverse = brushTransform.Value;
            if (!inverse.HasInverse)
                return false;
            inverse.Invert();
            point = inverse.Transform(point);
        }
        if (brush is SolidColorBrush solid)
        {
            argb = SmartPenArgb(solid.Color);
        }
        else if (brush is LinearGradientBrush { GradientStops.Count: > 0 and <= 16 } gradient)
        {
            // Relative mapping expresses the point as a fraction of the bounds.
            if (gradient.MappingMode == BrushMappingMode.RelativeToBoundingBox)
                point = new Point((point.X - bounds.X) / bounds.Width, (point.Y - bounds.Y) / bounds.Height);
            var axis = gradient.EndPoint - gradient.StartPoint;
            // Projects the point onto the gradient axis; start (0, 0), end (1, 0) and point (0.3,
            // 0.7) give 0.3.
            var fraction = axis.LengthSquared > 0 ? Vector.Multiply(point - gradient.StartPoint, axis) / axis.LengthSquared : 0;
            fraction = Math.Clamp(fraction, 0, 1);
            GradientStop? lower = null;
            GradientStop? upper = null;
            foreach (var stop in gradient.GradientStops)
            {
                // Nearest stop at or below and at or above the fraction; past the last stop on one
                // side, the ??= lines reuse the other.
                if (stop.Offset <= fraction && (lower is null || stop.Offset > lower.Offset)) lower = stop;
                if (stop.Offset >= fraction && (upper is null || stop.Offset < upper.Offset)) upper = stop;
            }
            lower ??= upper;
            upper ??= lower;
            if (lower is null || upper is null) return false;
            // Stops at 0.2 and 0.6 with fraction 0.3 give a local blend of 0.25.
            var local = upper.Offset > lower.Offset
                ? (fraction - lower.Offset) / (upper.Offset - lower.Offset)
                : 0;
            byte Mix(byte a, byte b) => (byte)Math.Clamp(Math.Round(a + ((b - a) * local)), 0, 255);
            argb = SmartPenArgb(Color.FromArgb(
                Mix(lower.Color.A, upper.Color.A),
                Mix(lower.Color.R, upper.Color.R),
                Mix(lower.Color.G, upper.Color.G),
                Mix(lower.Color.B, upper.Color.B)));
        }
        else if (brush is ImageBrush { ImageSource: BitmapSource source } image)
        {
            var viewport = Rect.Empty;
            if (image.ViewportUnits == BrushMappingMode.Absolute)
                viewport = image.Viewport;
            else
                viewport = bounds;
            if (viewport.Width <= 0 || viewport.Height <= 0) return false;
            var u = (point.X - viewport.X) / viewport.Width;
            var v = (point.Y - viewport.Y) / viewport.Height;
            // Tiling wraps u and v into [0, 1); without tiling, points outside the viewport miss.
            if (image.TileMode == TileMode.Tile)
            {
                u -= Math.Floor(u);
                v -= Math.Floor(v);
            }
            else if (u < 0 || u > 1 || v < 0 || v > 1)
                return false;
            if (image.Stretch == Stretch.UniformToFill)
            {
                // Maps into the centred part of the source that fills the viewport. A 200×100
                // viewport over a 100×100 source gives cover 2, leaves u unchanged and maps v into
                // 0.25–0.75.
                var cover = Math.Max(viewport.Width / source.Width, viewport.Height / source.Height);
                u = 0.5 + ((u - 0.5) * viewport.Width / (source.Width * cover));
                v = 0.5 + ((v - 0.5) * viewport.Height / (source.Height * cover));
            }
            else if (image.Stretch != Stretch.Fill)
                return false;
            if (!TrySampleSmartPenPixel(source, new Point(u, v), out argb))
                return false;
        }
        else
        {
            return false;
        }
        // Alpha 200 with opacity 0.5 becomes 100; the RGB bits are kept.
        argb = (uint)Math.Clamp(Math.Round(((argb >> 24) & 0xFF) * brush.Opacity), 0, 255) << 24 | (argb & 0xFFFFFF);
        return true;
    }
}
