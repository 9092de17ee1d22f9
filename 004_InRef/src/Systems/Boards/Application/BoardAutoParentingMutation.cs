/*
 * Validates and applies explicit parent changes for a set of interacted canvas items on a board.
 * Each public Try method first runs a preparation pass that changes nothing and checks every root,
 * then makes all TrySetParent calls inside one hierarchy mutation batch, so changes start only
 * after every root has passed. The Can methods reuse the same preparation and discard its results.
 * Parenting also moves each root's whole subtree into the target's folder, using a
 * parent-to-children map built from board items and walked by EnumerateSubtree. HasNestedRoots
 * rejects any selection where one root sits under another.
 */
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application;

internal static class BoardAutoParentingMutation
{
    /// <summary>
    /// True exactly when TryParentExplicit would change at least one root; it runs the same checks
    /// and throws away the prepared lists.
    /// </summary>
    public static bool CanParentExplicit(
        BoardViewModel? board,
        IReadOnlyCollection<ImageItemViewModel>? interactedRoots,
        ImageItemViewModel? target)
        => TryPrepareParentExplicit(
            board,
            interactedRoots,
            target,
            out _,
            out _,
            out _);

    public static bool TryParentExplicit(
        BoardViewModel? board,
        IReadOnlyCollection<ImageItemViewModel>? interactedRoots,
        ImageItemViewModel? target)
    {
        if (!TryPrepareParentExplicit(
            board,
            interactedRoots,
            target,
            out var roots,
            out var targetFolderId,
            out var children))
        {
            return false;
        }

        // The preparation succeeded, so board is non-null here, and every folder and parent change
        // of this call happens inside the one batch.
        using var _ = board!.BeginHierarchyMutationBatch(true);
        foreach (var root in roots)
        {
            // The subtree moves into the target's folder, or out of any folder when targetFolderId
            // is null, before the root is attached to target.
            RehomeSubtree(root, targetFolderId, children);
            board.TrySetParent(root, target);
        }

        return true;
    }

    private static bool TryPrepareParentExplicit(
        BoardViewModel? board,
        IReadOnlyCollection<ImageItemViewModel>? interactedRoots,
        ImageItemViewModel? target,
        out List<ImageItemViewModel> roots,
        out Guid? targetFolderId,
        out Dictionary<Guid, List<ImageItemViewModel>> children)
    {
        // The out values are set first so that every early false return leaves empty, non-null
        // results.
        roots = [];
        targetFolderId = null;
        children = [];
        if (board is null || target is null || interactedRoots is null || interactedRoots.Count == 0 ||
            !board.CanAutoParentInteractedRoot(target))
        {
            return false;
        }

        // Null entries are dropped and duplicates by Id collapse to the first occurrence, so a
        // root selected twice is handled once.
        roots = interactedRoots
            .Where(item => item is not null)
            .DistinctBy(item => item.Id)
            .ToList();
        if (roots.Count == 0 || HasNestedRoots(board, roots))
        {
            return false;
        }

        // Maps each parent id to its non-folder children; the subtree checks below use this map,
        // and so does RehomeSubtree in TryParentExplicit.
        children = board.Items
            .Where(item => !OutlinerItemKinds.IsFolder(item.Kind) && item.ParentId.HasValue)
            .GroupBy(item => item.ParentId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());
        // targetFolderId stays null unless target's FolderId resolves to an existing folder item,
        // and a null value clears the folder of every subtree item.
        if (target.FolderId is Guid folderId &&
            board.FindItem(folderId) is { } folder &&
            OutlinerItemKinds.IsFolder(folder.Kind))
        {
            targetFolderId = folderId;
        }

        var changed = false;
        foreach (var root in roots)
        {
            // One failing root rejects the whole request. A root already parented to target skips
            // the CanSetParent check but must still pass the other two checks.
            if (!board.CanAutoParentInteractedRoot(root) ||
                !CanRehomeSubtree(board, root, targetFolderId, children) ||
                (root.ParentId != target.Id && !board.CanSetParent(root, target)))
            {
                return false;
            }

            // If every root already has target as its parent, changed stays false and the call
            // reports that there is nothing to do.
            changed |= root.ParentId != target.Id;
        }

        return changed;
    }

    /// <summary>
    /// An item blocks the move only if its folder would change and its canvas hierarchy is
    /// effectively locked; a locked item already in the destination folder passes.
    /// </summary>
    private static bool CanRehomeSubtree(
        BoardViewModel board,
        ImageItemViewModel root,
        Guid? folderId,
        IReadOnlyDictionary<Guid, List<ImageItemViewModel>> children)
        => EnumerateSubtree(root, children).All(item =>
            item.FolderId == folderId || !board.IsCanvasHierarchyEffectivelyLocked(item));

    private static void RehomeSubtree(
        ImageItemViewModel root,
        Guid? folderId,
        IReadOnlyDictionary<Guid, List<ImageItemViewModel>> children)
    {
        foreach (var item in EnumerateSubtree(root, children))
        {
            if (item.FolderId != folderId)
            {
                item.FolderId = folderId;
            }
        }
    }

    /// <summary>
    /// Depth-first walk that yields root first, then its descendants through the children map. The
    /// visited set makes each item appear once, even with cycles or repeated entries, and items are
    /// produced lazily as the caller consumes them.
    /// </summary>
    private static IEnumerable<ImageItemViewModel> EnumerateSubtree(
        ImageItemViewModel root,
        IReadOnlyDictionary<Guid, List<ImageItemViewModel>> children)
    {
        var stack = new Stack<ImageItemViewModel>();
        var visited = new HashSet<Guid>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (!visited.Add(item.Id))
            {
                continue;
            }

            yield return item;
            if (children.TryGetValue(item.Id, out var descendants))
            {
                foreach (var descendant in descendants)
                {
                    stack.Push(descendant);
                }
            }
        }
    }

    /// <summary>
    /// Detaches the roots from whatever parent they have, without an expected parent or the
    /// AutoParentOnDrop setting. Every root must pass CanAutoParentInteractedRoot, and roots with
    /// no parent are skipped. It returns false, before changing anything, when none has a parent or
    /// any of them cannot be detached.
    /// </summary>
    public static bool TryUnparentExplicit(
        BoardViewModel? board,
        IReadOnlyCollection<ImageItemViewModel>? interactedRoots)
    {
        if (board is null || interactedRoots is null || interactedRoots.Count == 0)
        {
            return false;
        }

        var roots = interactedRoots
            .Where(item => item is not null)
            .DistinctBy(item => item.Id)
            .ToList();
        if (roots.Count == 0 ||
            HasNestedRoots(board, roots) ||
            roots.Any(root => !board.CanAutoParentInteractedRoot(root)))
        {
            return false;
        }

        var reparent = roots.Where(root => root.ParentId is not null).ToList();
        if (reparent.Count == 0 || reparent.Any(root => !board.CanSetParent(root, null)))
        {
            return false;
        }

        using var _ = board.BeginHierarchyMutationBatch(true);
        foreach (var root in reparent)
        {
            board.TrySetParent(root, null);
        }

        return true;
    }

    public static bool CanUnparent(
        BoardViewModel? board,
        IReadOnlyCollection<ImageItemViewModel>? interactedRoots,
        ImageItemViewModel expectedParent)
        => TryPrepareUnparent(board, interactedRoots, expectedParent, out _);

    public static bool TryUnparent(
        BoardViewModel? board,
        IReadOnlyCollection<ImageItemViewModel>? interactedRoots,
        ImageItemViewModel expectedParent)
    {
        if (!TryPrepareUnparent(board, interactedRoots, expectedParent, out var roots))
        {
            return false;
        }

        using var _ = board!.BeginHierarchyMutationBatch(true);
        foreach (var root in roots)
        {
            board.TrySetParent(root, null);
        }

        return true;
    }

    /// <summary>
    /// Allowed only with AutoParentOnDrop on and when expectedParent is the same instance the board
    /// returns for its Id, so a stale copy with that Id fails. Its kind must support canvas
    /// parenting, and every deduplicated root must be a direct child of it that can be detached.
    /// </summary>
    private static bool TryPrepareUnparent(
        BoardViewModel? board,
        IReadOnlyCollection<ImageItemViewModel>? interactedRoots,
        ImageItemViewModel? expectedParent,
        out List<ImageItemViewModel> roots)
    {
        roots = [];
        if (board is null || !board.Settings.AutoParentOnDrop || expectedParent is null ||
            !ReferenceEquals(board.FindItem(expectedParent.Id), expectedParent) ||
            !OutlinerItemKinds.SupportsCanvasParenting(expectedParent.Kind) ||
            interactedRoots is null || interactedRoots.Count == 0)
        {
            return false;
        }

        roots = interactedRoots
            .Where(item => item is not null)
            .DistinctBy(item => item.Id)
            .ToList();
        return roots.Count > 0 &&
            !HasNestedRoots(board, roots) &&
            roots.All(root => board.CanAutoParentInteractedRoot(root) &&
                root.ParentId == expectedParent.Id &&
                board.CanSetParent(root, null));
    }

    /// <summary>
    /// Walks each root's ancestor chain through board lookups and returns true as soon as an
    /// ancestor is another root; for roots A and C, with C under B and B under A, it returns true.
    /// The visited set, seeded with the root itself, ends the walk on a cycle, and a missing parent
    /// item ends it too.
    /// </summary>
    private static bool HasNestedRoots(BoardViewModel board, IReadOnlyList<ImageItemViewModel> roots)
    {
        var ids = roots.Select(root => root.Id).ToHashSet();
        foreach (var root in roots)
        {
            var visited = new HashSet<Guid> { root.Id };
            var parentId = root.ParentId;
            while (parentId is { } id && visited.Add(id))
            {
                if (ids.Contains(id))
                {
                    return true;
                }

                var parent = board.FindItem(id);
                parentId = parent?.ParentId;
            }
        }

        return false;
    }
}
