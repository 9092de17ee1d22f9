/*
 * Arranges, aligns and distributes board items in world coordinates. A selection is first reduced
 * to layout roots, meaning selected canvas items with no selected ancestor. Each root's box comes
 * from GetLayoutRootBounds, which unions its descendants and pads frames and groups for their
 * header. ArrangeLayoutRoots sorts the roots, gets a top-left per id from BoardArrangementPlanner
 * and moves every root inside one interactive position batch. Group auto-arrange requests run at
 * once or are queued while an auto-arrange or outliner batch is open. The depth counters shared
 * across these methods suppress or defer re-entrant work.
 */
using System.Linq;
using System.Windows;
using InRef.Foundation;
using InRef.Services;
using InRef.Systems.Boards.Application;

namespace InRef.ViewModels;

public sealed partial class BoardViewModel : ObservableObject, IColorPaletteHost
{
    /// <summary>
    /// Reflows a freshly imported, already-selected image root set without
    /// creating a board container or changing persisted arrangement settings.
    /// </summary>
    public void ArrangeImportedImagesInCompactGrid(
        IReadOnlyCollection<ImageItemViewModel> images,
        Point anchorWorld)
    {
        if (images is null || images.Count < 2)
            return;

        // Keeps only Image items that are the exact instance registered in _byId and not
        // effectively locked, so a stale copy carrying a live id is dropped; DistinctBy keeps the
        // first entry per id.
        var selectedRoots = images
            .Where(item =>
                item is not null &&
                item.Kind == ImageItemViewModel.BoardObjectKind.Image &&
                _byId.TryGetValue(item.Id, out var live) &&
                ReferenceEquals(item, live) &&
                !IsOutlinerEffectivelyLocked(item))
            .DistinctBy(item => item.Id)
            .ToList();
        if (selectedRoots.Count < 2)
            return;

        var candidateIds = selectedRoots.Select(item => item.Id).ToHashSet();
        // Removes candidates that have a candidate ancestor, so each item is positioned only
        // through its topmost selected ancestor.
        var roots = selectedRoots
            .Where(item => !HasSelectedCanvasAncestor(item, candidateIds))
            .ToList();
        if (roots.Count < 2)
            return;

        ArrangeLayoutRoots(
            roots,
            BoardArrangementPattern.UniformGrid,
            BoardArrangementSpacing.Tight,
            false,
            anchorCenter: anchorWorld);
    }

    private void ArrangeLayoutRoots(
        IReadOnlyCollection<ImageItemViewModel> roots,
        BoardArrangementPattern pattern,
        BoardArrangementSpacing spacing,
        bool preserveSpatialOrder,
        Rect? anchorBounds = null,
        bool allowSingle = false,
        Point? anchorCenter = null)
    {
        // Raw byte values outside the defined ranges are clamped to the nearest end, e.g. a
        // pattern value of 9 becomes 5 and a spacing value of 7 becomes 2.
        pattern = (BoardArrangementPattern)Math.Clamp((byte)pattern, (byte)0, (byte)5);
        spacing = (BoardArrangementSpacing)Math.Clamp((byte)spacing, (byte)0, (byte)2);
        // Bounds are computed once per root with a fresh visiting set, and empty or non-finite
        // boxes are dropped so the planner never receives NaN or infinite sizes.
        var targets = roots
            .Where(item => OutlinerItemKinds.RendersOnBoardCanvas(item.Kind))
            .Select(item => (Item: item, Bounds: GetLayoutRootBounds(item, [])))
            .Where(target => IsFiniteLayoutBounds(target.Bounds))
            .ToList();
        // Group auto-arrange passes allowSingle so that a group with one child still has it placed
        // inside the group's inset.
        if (targets.Count < (allowSingle ? 1 : 2))
            return;

        // The union of all root boxes is the default anchor when the caller gives neither
        // anchorBounds nor anchorCenter.
        var originalBounds = targets[0].Bounds;
        for (var index = 1; index < targets.Count; index++)
            originalBounds = Rect.Union(originalBounds, targets[index].Bounds);

        // When centring on a point, planning uses a unit rectangle at the origin; the real
        // position is applied afterwards through offset.
        var planningAnchorBounds = anchorCenter.HasValue
            ? new Rect(0, 0, 1, 1)
            : anchorBounds ?? originalBounds;

        // Masonry and CompactGrid always use the auto-layout order, even when spatial order is
        // requested.
        var useSpatialOrder = preserveSpatialOrder
            && pattern is not (BoardArrangementPattern.Masonry or BoardArrangementPattern.CompactGrid);

        // Only HorizontalRow passes false here, which makes CompareLayoutItems order items
        // horizontally first.
        var verticalFirst = pattern is not BoardArrangementPattern.HorizontalRow;
        // The sorted order is the order in which units are handed to the planner, so it decides
        // which item lands in which slot.
        targets.Sort((left, right) => useSpatialOrder
            ? pattern == BoardArrangementPattern.UniformGrid
                ? CompareUniformGridItems(
                    left.Item, left.Bounds,
                    right.Item, right.Bounds)
                : CompareLayoutItems(
                    left.Item, left.Bounds,
                    right.Item, right.Bounds,
                    verticalFirst)
            : CompareAutoLayoutItems(left.Item, right.Item));

        // Placements are looked up by item id below, so each target id must appear in the returned
        // map.
        var placements = BoardArrangementPlanner.Plan(
            targets.Select(target => new BoardArrangementLayoutUnit(
                target.Item.Id,
                target.Bounds.Width,
                target.Bounds.Height)).ToList(),
            planningAnchorBounds,
            pattern,
            spacing);

        var offset = new Vector();
        if (anchorCenter.HasValue)
        {
            // Compute the whole arrangement bounds in its own coordinate space,
            // then translate everything once. This avoids per-item relayout and
            // keeps the newly imported set centred at the native drop point.
            Rect? arrangedBounds = null;
            foreach (var target in targets)
            {
                var placement = placements[target.Item.Id];
                var placedBounds = new Rect(placement, target.Bounds.Size);
                arrangedBounds = arrangedBounds.HasValue
                    ? Rect.Union(arrangedBounds.Value, placedBounds)
                    : placedBounds;
            }

            if (arrangedBounds.HasValue)
            {
                // Example: arranged boxes spanning (0,0) to (200,100) have centre (100,50); with
                // anchorCenter (500,300) the offset is (400,250).
                offset = new Vector(
                    anchorCenter.Value.X - SelectionCentreX(arrangedBounds.Value),
                    anchorCenter.Value.Y - SelectionCentreY(arrangedBounds.Value));
            }
        }

        // All moves share one position batch, which is disposed when the method returns.
        using var _ = BeginInteractivePositionBatch();
        foreach (var target in targets)
        {
            var placement = placements[target.Item.Id];
            // The delta maps the current layout box top-left onto the placement, so padding and
            // title strips are included. Example: placement (10,20) and box top-left (5,8) give a
            // move of (5,12).
            TranslateLayoutRoot(
                target.Item,
                placement.X + offset.X - target.Bounds.Left,
                placement.Y + offset.Y - target.Bounds.Top);
        }
    }

    private void TryAutoArrangeGroup(Guid? groupId)
    {
        // Requests are ignored during bulk load, while an auto-arrange is already running (the
        // moves it makes would otherwise retrigger it) or when no group id is given.
        if (_bulkLoadDepth > 0 || _autoArrangeDepth > 0 || groupId is null)
            return;
        if (_autoArrangeBatchDepth > 0 || _outlinerReactionBatchDepth > 0)
        {
            // While any auto-arrange or outliner batch is open the id is queued and applied by
            // FlushPendingAutoArrangeGroups.
            _pendingAutoArrangeGroupIds.Add(groupId.Value);
            return;
        }

        ApplyAutoArrangeGroupChain(groupId.Value);
    }

    public IDisposable BeginAutoArrangeBatch()
    {
        // Nesting is counted, and queued requests wait until the count returns to zero.
        _autoArrangeBatchDepth++;
        return new AutoArrangeBatch(this);
    }

    /// <summary>
    /// Composite scope for structural mutations: one parent-layout batch and
    /// one outliner batch, ended together.
    /// </summary>
    public IDisposable BeginHierarchyMutationBatch(bool deferOutlinerRebuild = false)
    {
        // Both scopes are opened here and handed to one disposable, so callers end them with a
        // single dispose.
        var outlinerBatch = BeginOutlinerReactionBatch(deferOutlinerRebuild);
        var autoArrangeBatch = BeginAutoArrangeBatch();
        return new HierarchyMutationBatch(autoArrangeBatch, outlinerBatch);
    }

    private void EndAutoArrangeBatch()
    {
        // The depth never goes below zero, and the flush is only attempted once the outermost
        // batch has ended.
        if (_autoArrangeBatchDepth > 0)
            _autoArrangeBatchDepth--;
        if (_autoArrangeBatchDepth == 0)
            FlushPendingAutoArrangeGroups();
    }

    private void FlushPendingAutoArrangeGroups()
    {
        // With an outliner batch still open the queue is left untouched, so queued ids wait for a
        // later flush.
        if (_bulkLoadDepth > 0 || _autoArrangeDepth > 0
            || _autoArrangeBatchDepth > 0 || _outlinerReactionBatchDepth > 0)
        {
            return;
        }

        // The queue is copied and cleared before any arrangement runs, so the loop never iterates
        // the collection it could change.
        var pending = _pendingAutoArrangeGroupIds.ToList();
        _pendingAutoArrangeGroupIds.Clear();
        // Deepest first: after a child moves, the nearest container may change
        // and then its parent should use that latest geometry.
        pending.Sort((left, right) =>
            GetHierarchyDepth(right).CompareTo(GetHierarchyDepth(left)));
        foreach (var id in pending)
            ApplyAutoArrangeGroupChain(id);
    }

    /// <summary>
    /// Walks from startId up the ParentId chain and rearranges every auto-arrange group it meets,
    /// so outer groups are laid out after inner ones have moved.
    /// </summary>
    private void ApplyAutoArrangeGroupChain(Guid startId)
    {
        if (_autoArrangeDepth > 0)
            return;

        // Raising the depth makes nested TryAutoArrangeGroup calls caused by these moves return
        // early, and the finally block restores it even if arranging throws.
        _autoArrangeDepth++;
        try
        {
            var visited = new HashSet<Guid>();
            Guid? id = startId;
            // visited stops a ParentId cycle, and the walk ends at the first id not found in
            // _byId.
            while (id is not null && visited.Add(id.Value) && _byId.TryGetValue(id.Value, out var container))
            {
                if (container.Kind == ImageItemViewModel.BoardObjectKind.Group
                    && container.GroupAutoArrange
                    && !IsOutlinerEffectivelyLocked(container)
                    && _childrenByParent.TryGetValue(container.Id, out var children))
                {
                    var layoutRoots = children
                        .Where(item => OutlinerItemKinds.RendersOnBoardCanvas(item.Kind))
                        .ToList();
                    // A group is left as it is when any child's subtree holds an effectively
                    // locked item.
                    if (!layoutRoots.Any(LayoutTreeContainsEffectiveLock))
                    {
                        var bounds = container.WorldBounds;
                        // The inset keeps 32 units on the left, right and bottom and 52 at the
                        // top. Example: a group at (0,0) sized 400x300 gives (32,52,336,216);
                        // width and height never fall below 1.
                        var inset = new Rect(
                            bounds.Left + 32,
                            bounds.Top + 52,
                            Math.Max(1, bounds.Width - 64),
                            Math.Max(1, bounds.Height - 84));
                        ArrangeLayoutRoots(
                            layoutRoots,
                            container.GroupArrangementPattern,
                            container.GroupArrangementSpacing,
                            false,
                            anchorBounds: inset,
                            allowSingle: true);
                    }
                }

                id = container.ParentId;
            }
        }
        finally
        {
            _autoArrangeDepth--;
        }
    }

    /// <summary>
    /// Counts the items on the chain including the item itself, so a top-level item has depth 1 and
    /// an unknown id has depth 0; visited stops cycles.
    /// </summary>
    private int GetHierarchyDepth(Guid itemId)
    {
        var depth = 0;
        var visited = new HashSet<Guid>();
        Guid? id = itemId;
        while (id is not null && visited.Add(id.Value) && _byId.TryGetValue(id.Value, out var item))
        {
            depth++;
            id = item.ParentId;
        }
        return depth;
    }

    /// <summary>
    /// Depth-first search over the item and every descendant, returning true at the first
    /// effectively locked one; visited keeps shared or cyclic children from being processed twice.
    /// </summary>
    private bool LayoutTreeContainsEffectiveLock(ImageItemViewModel root)
    {
        var stack = new Stack<ImageItemViewModel>();
        var visited = new HashSet<Guid>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (!visited.Add(item.Id))
                continue;
            if (IsOutlinerEffectivelyLocked(item))
                return true;
            if (_childrenByParent.TryGetValue(item.Id, out var children))
            {
                foreach (var child in children)
                    stack.Push(child);
            }
        }
        return false;
    }

    public void AlignSelected(BoardSelectionAlignment alignment)
    {
        var selected = GetSelectedCanvasRoots();
        if (selected.Count < 2)
            return;

        var targets = selected
            .Select(item => (Item: item, Bounds: GetLayoutRootBounds(item, [])))
            .ToList();
        // Items align to the union of all selected root boxes. Example for Left: union left 10 and
        // target left 40 give deltaX -30.
        var anchor = targets[0].Bounds;
        foreach (var target in targets.Skip(1))
            anchor = Rect.Union(anchor, target.Bounds);

        using var _ = BeginInteractivePositionBatch();
        foreach (var target in targets)
        {
            double deltaX = 0;
            double deltaY = 0;
            switch (alignment)
            {
                case BoardSelectionAlignment.Left:
                    deltaX = anchor.Left - target.Bounds.Left;
                    break;
                case BoardSelectionAlignment.HorizontalCenter:
                    deltaX = SelectionCentreX(anchor) - SelectionCentreX(target.Bounds);
                    break;
                case BoardSelectionAlignment.Right:
                    deltaX = anchor.Right - target.Bounds.Right;
                    break;
                case BoardSelectionAlignment.Top:
                    deltaY = anchor.Top - target.Bounds.Top;
                    break;
                case BoardSelectionAlignment.VerticalCenter:
                    deltaY = SelectionCentreY(anchor) - SelectionCentreY(target.Bounds);
                    break;
                case BoardSelectionAlignment.Bottom:
                    deltaY = anchor.Bottom - target.Bounds.Bottom;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(alignment), alignment, null);
            }

            TranslateLayoutRoot(target.Item, deltaX, deltaY);
        }
    }

    public void DistributeSelected(BoardSelectionDistribution distribution)
    {
        var selected = GetSelectedCanvasRoots();
        // At least three roots are needed, because the first and last stay fixed and only those
        // between them move.
        if (selected.Count < 3)
            return;

        var targets = selected
            .Select(item => (Item: item, Bounds: GetLayoutRootBounds(item, [])))
            .ToList();

        // Horizontal sorts with verticalFirst false and Vertical with true, so the list runs along
        // the axis being distributed.
        targets.Sort((left, right) => distribution switch
        {
            BoardSelectionDistribution.Horizontal => CompareLayoutItems(left.Item, left.Bounds, right.Item, right.Bounds, false),
            BoardSelectionDistribution.Vertical => CompareLayoutItems(left.Item, left.Bounds, right.Item, right.Bounds, true),
            _ => throw new ArgumentOutOfRangeException(nameof(distribution), distribution, null),
        });

        using var _ = BeginInteractivePositionBatch();
        if (distribution == BoardSelectionDistribution.Horizontal)
            DistributeHorizontally(targets);
        else
            DistributeVertically(targets);
    }

    /// <summary>
    /// A candidate must be selected, render on the canvas, match requiredKind when one is given and
    /// not be locked itself.
    /// </summary>
    private bool IsSelectedCanvasRootCandidate(
        ImageItemViewModel item,
        ImageItemViewModel.BoardObjectKind? requiredKind)
    {
        if (!item.IsSelected
            || !OutlinerItemKinds.RendersOnBoardCanvas(item.Kind)
            || (requiredKind is not null && item.Kind != requiredKind.Value)
            || item.Locked)
        {
            return false;
        }

        // A locked folder is only an interaction boundary; its children remain
        // ordinary canvas items unless the child is itself locked.
        return item.FolderId is null || !IsOutlinerEffectivelyLocked(item);
    }

    /// <summary>
    /// The first pass counts top-level candidates without allocating sets; the slower ancestor
    /// check runs only if some candidate has a parent.
    /// </summary>
    private bool HasSelectedCanvasRoots(
        int minimum,
        ImageItemViewModel.BoardObjectKind? requiredKind = null)
    {
        var selectedCount = 0;
        var hasCandidateParent = false;
        foreach (var item in Items)
        {
            if (!IsSelectedCanvasRootCandidate(item, requiredKind))
                continue;

            if (item.ParentId is not null)
            {
                hasCandidateParent = true;
                continue;
            }

            if (++selectedCount >= minimum)
                return true;
        }

        if (!hasCandidateParent)
            return false;

        // The second pass counts only parented candidates with no candidate ancestor and adds to
        // the first pass's count, so each root is counted once.
        var candidates = Items
            .Where(item => IsSelectedCanvasRootCandidate(item, requiredKind))
            .ToList();
        if (candidates.Count < minimum)
            return false;

        var candidateIds = candidates.Select(item => item.Id).ToHashSet();
        var seenAncestors = new HashSet<Guid>();
        foreach (var item in candidates)
        {
            if (item.ParentId is not null && !HasSelectedCanvasAncestor(item, candidateIds, seenAncestors))
            {
                if (++selectedCount >= minimum)
                    return true;
            }
        }

        return false;
    }

    private List<ImageItemViewModel> GetSelectedCanvasRoots(
        ImageItemViewModel.BoardObjectKind? requiredKind = null)
    {
        var selected = Items.Where(item =>
            IsSelectedCanvasRootCandidate(item, requiredKind)).ToList();
        // With fewer than two candidates there is no other candidate that could be an ancestor, so
        // the filter is skipped.
        if (selected.Count < 2)
            return selected;

        var candidateIds = selected.Select(item => item.Id).ToHashSet();
        var seenAncestors = new HashSet<Guid>();
        return selected
            .Where(item => !HasSelectedCanvasAncestor(item, candidateIds, seenAncestors))
            .ToList();
    }

    /// <summary>
    /// Walks up ParentId and returns true at the first ancestor found in candidateIds; the walk
    /// ends at an id missing from _byId or on a repeated id.
    /// </summary>
    private bool HasSelectedCanvasAncestor(
        ImageItemViewModel item,
        HashSet<Guid> candidateIds,
        HashSet<Guid>? seen = null)
    {
        var parentId = item.ParentId;
        if (parentId is null)
            return false;

        // A shared set passed by the caller is cleared and reused, so one allocation serves a
        // whole selection; the item itself is seeded to stop cycles through it.
        seen ??= [];
        seen.Clear();
        seen.Add(item.Id);
        while (parentId is not null && seen.Add(parentId.Value))
        {
            if (candidateIds.Contains(parentId.Value))
                return true;
            if (!_byId.TryGetValue(parentId.Value, out var parent))
                break;
            parentId = parent.ParentId;
        }
        return false;
    }

    /// <summary>
    /// Recursive layout box of a root; visiting stops cycles by returning leaf bounds on a repeat,
    /// and each id is removed again once its subtree is done.
    /// </summary>
    private Rect GetLayoutRootBounds(ImageItemViewModel item, HashSet<Guid> visiting)
    {
        if (!visiting.Add(item.Id))
            return GetLeafLayoutBounds(item);

        var hasVisualContainer = item.Kind is
            ImageItemViewModel.BoardObjectKind.Frame or
            ImageItemViewModel.BoardObjectKind.Group;
        if (!_childrenByParent.TryGetValue(item.Id, out var children) || children.Count == 0)
        {
            visiting.Remove(item.Id);
            // A childless frame or group uses its own rotated box, and group shapes are then
            // expanded.
            return hasVisualContainer
                ? ExpandContainerShapeLayoutBounds(item, item.RotatedWorldAabb)
                : GetLeafLayoutBounds(item);
        }

        // Non-container items union their own leaf box with their children; frames and groups are
        // sized from their children alone.
        Rect? bounds = hasVisualContainer
            ? null
            : GetLeafLayoutBounds(item);
        foreach (var child in children)
        {
            var childBounds = GetLayoutRootBounds(child, visiting);
            bounds = bounds.HasValue ? Rect.Union(bounds.Value, childBounds) : childBounds;
        }
        visiting.Remove(item.Id);
        if (!bounds.HasValue)
            return ExpandContainerShapeLayoutBounds(item, item.RotatedWorldAabb);
        if (!hasVisualContainer)
            return bounds.Value;

        var isGroup = item.Kind == ImageItemViewModel.BoardObjectKind.Group;
        // Groups use padding 32 and a header of 52 with a minimum size of 140x100; frames use 26,
        // 44 and 120x80. Example: a group whose children span (100,100,200,50) gives
        // (68,48,264,134).
        var padding = isGroup ? 32d : 26d;
        var headerHeight = padding + (isGroup ? 20d : 18d);
        var content = bounds.Value;
        var containerBounds = new Rect(
            content.Left - padding,
            content.Top - headerHeight,
            Math.Max(content.Width + padding * 2, isGroup ? 140d : 120d),
            Math.Max(content.Height + padding + headerHeight, isGroup ? 100d : 80d));
        return ExpandContainerShapeLayoutBounds(item, containerBounds);
    }

    /// <summary>
    /// Layout size of an image includes its visible title strip above it,
    /// rotated with the image, without mutating the item.
    /// </summary>
    private static Rect GetLeafLayoutBounds(ImageItemViewModel item)
    {
        var itemBounds = item.RotatedWorldAabb;
        // Non-images, missing or unsupported images, and images with a hidden title use the plain
        // rotated box.
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Image
            || item.IsMissing || item.IsUnsupported || !item.ImageTitleVisible)
        {
            return itemBounds;
        }

        var visual = item.WorldBounds;
        const double titleVisualSize = 20d;
        // A 20-unit strip directly above the unrotated image.
        var titleArea = new Rect(
            visual.Left,
            visual.Top - titleVisualSize,
            visual.Width,
            titleVisualSize);
        var center = new Point(
            visual.Left + visual.Width * 0.5,
            visual.Top + visual.Height * 0.5);
        Rect? rotated = null;
        foreach (var point in new[]
        {
            titleArea.TopLeft,
            titleArea.TopRight,
            titleArea.BottomRight,
            titleArea.BottomLeft,
        })
        {
            // Each corner is rotated by Rotation degrees about the image centre; at 0 degrees the
            // corners stay put and the result is the image box extended 20 units upward.
            var radians = item.Rotation * Math.PI / 180d;
            var relativeX = point.X - center.X;
            var relativeY = point.Y - center.Y;
            var rotatedPoint = new Point(
                center.X + relativeX * Math.Cos(radians) - relativeY * Math.Sin(radians),
                center.Y + relativeX * Math.Sin(radians) + relativeY * Math.Cos(radians));
            var pointBounds = new Rect(rotatedPoint, new Size());
            rotated = rotated.HasValue
                ? Rect.Union(rotated.Value, pointBounds)
                : pointBounds;
        }

        return rotated.HasValue ? Rect.Union(itemBounds, rotated.Value) : itemBounds;
    }

    /// <summary>
    /// Converts only the painted group shapes from internal authoring coordinates
    /// into canvas layout bounds. Frames and other items remain unchanged.
    /// </summary>
    private static Rect ExpandContainerShapeLayoutBounds(
        ImageItemViewModel item,
        Rect bounds)
    {
        // Only groups are changed; every other kind returns bounds as given.
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Group)
            return bounds;

        if (item.GroupShape == ImageItemViewModel.GroupShapeKind.Circle)
        {
            // The enclosing circle's diameter is the rectangle's diagonal.
            var diameter = Math.Sqrt(bounds.Width * bounds.Width
                + bounds.Height * bounds.Height);
            return new Rect(
                SelectionCentreX(bounds) - diameter * 0.5,
                SelectionCentreY(bounds) - diameter * 0.5,
                diameter,
                diameter);
        }

        if (item.GroupShape != ImageItemViewModel.GroupShapeKind.Polygon
            || item.GroupPolygonPoints is not { Count: >= 3 } points)
        {
            return bounds;
        }

        var minX = points.Min(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxX = points.Max(point => point.X);
        var maxY = points.Max(point => point.Y);
        // The scale is the inverse of the polygon points' extent, with the extent floored at 0.08
        // and the scale clamped to 1..10. Example: points spanning 0.5 in X double the width about
        // the centre; an extent of 1 or more leaves it unchanged.
        var scaleX = Math.Clamp(1d / Math.Max(0.08d, maxX - minX), 1d, 10d);
        var scaleY = Math.Clamp(1d / Math.Max(0.08d, maxY - minY), 1d, 10d);
        var width = bounds.Width * scaleX;
        var height = bounds.Height * scaleY;
        return new Rect(
            SelectionCentreX(bounds) - width * 0.5,
            SelectionCentreY(bounds) - height * 0.5,
            width,
            height);
    }

    private static bool IsFiniteLayoutBounds(Rect bounds)
    {
        // IsEmpty covers Rect.Empty, and the finite checks reject NaN or infinite coordinates and
        // sizes.
        return !bounds.IsEmpty
            && double.IsFinite(bounds.Left)
            && double.IsFinite(bounds.Top)
            && double.IsFinite(bounds.Width)
            && double.IsFinite(bounds.Height);
    }

    private static void DistributeHorizontally(List<(ImageItemViewModel Item, Rect Bounds)> targets)
    {
        var outer = targets[0].Bounds;
        var last = targets[^1].Bounds;
        var totalWidth = targets.Sum(target => target.Bounds.Width);
        // The gap is the span from first left to last right minus the summed widths, split evenly;
        // it is negative when items overlap. Example: span 0 to 300 with three widths of 50 gives
        // a gap of 75 and puts the middle item at 125.
        var gap = (last.Right - outer.Left - totalWidth) / (targets.Count - 1);
        var cursor = outer.Left;
        for (var index = 0; index < targets.Count; index++)
        {
            var target = targets[index];
            // The first and last items keep their places; only the items between them are moved.
            if (index > 0 && index < targets.Count - 1)
                TranslateLayoutRoot(target.Item, cursor - target.Bounds.Left, 0);
            cursor += target.Bounds.Width + gap;
        }
    }
}
