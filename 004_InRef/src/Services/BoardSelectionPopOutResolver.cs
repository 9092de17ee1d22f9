/*
 * Finds the visible images that a board selection covers, expanding selected frames and groups
 * through all their descendants. EnumerateVisibleImages does a lazy depth-first walk. Resolve
 * sorts the walk's output by Z, while the HasVisibleImage overloads only ask whether it yields
 * anything, so they stop at the first image.
 */
using InRef.ViewModels;

namespace InRef.Services;

public static class BoardSelectionPopOutResolver
{
    public static IReadOnlyList<ImageItemViewModel> Resolve(BoardViewModel board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Uses every currently selected board item as the selection.
        return Resolve(board, board.Items.Where(item => item.IsSelected));
    }

    /// <summary>
    /// True when the board selection contains at least one visible IMAGE via
    /// direct membership or recursive expansion — the same expansion the
    /// Pop Out modes use. Stops at the first image.
    /// </summary>
    public static bool HasVisibleImage(BoardViewModel board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Selected containers are deferred (only allocate the list when one
        // exists): group-free selections stay zero-alloc.
        List<ImageItemViewModel>? containers = null;
        // A directly selected visible image answers at once. Selected images that are not visible
        // are skipped, and containers are kept for a walk afterwards.
        foreach (ImageItemViewModel item in board.Items)
        {
            if (!item.IsSelected) continue;
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Image)
            {
                if (board.IsOutlinerEffectivelyVisible(item)) return true;
                continue;
            }
            if (item.Kind is ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group)
                (containers ??= []).Add(item);
        }
        // With no selected container, the answer is false without walking anything.
        return containers is not null && EnumerateVisibleImages(board, containers).Any();
    }

    public static bool HasVisibleImage(
        BoardViewModel board,
        IEnumerable<ImageItemViewModel> selection)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(selection);
        return EnumerateVisibleImages(board, selection).Any();
    }

    public static IReadOnlyList<ImageItemViewModel> Resolve(
        BoardViewModel board,
        IEnumerable<ImageItemViewModel> selection)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(selection);

        // Sorted ascending by Z, so the list runs from the lowest image to the highest.
        return EnumerateVisibleImages(board, selection)
            .OrderBy(item => item.Z)
            .ToArray();
    }

    private static IEnumerable<ImageItemViewModel> EnumerateVisibleImages(
        BoardViewModel board,
        IEnumerable<ImageItemViewModel> selection)
    {
        // Both lookups are built on first need and reused for the rest of the enumeration.
        HashSet<ImageItemViewModel>? boardItems = null;
        Dictionary<Guid, ImageItemViewModel[]>? childrenByParent = null;
        // Visited ids are shared across all selection items. An image selected directly and also
        // inside a selected group is yielded once, and cycles in parent links cannot loop.
        var visited = new HashSet<Guid>();
        var pending = new Stack<ImageItemViewModel>();

        foreach (ImageItemViewModel item in selection)
        {
            pending.Push(item);
            while (pending.Count > 0)
            {
                ImageItemViewModel current = pending.Pop();
                if (!visited.Add(current.Id)) continue;

                if (current.Kind == ImageItemViewModel.BoardObjectKind.Image)
                {
                    // An image is yielded only if it is still one of the board's items and is
                    // effectively visible in the outliner.
                    boardItems ??= new HashSet<ImageItemViewModel>(board.Items);
                    if (boardItems.Contains(current) &&
                        board.IsOutlinerEffectivelyVisible(current))
                    {
                        yield return current;
                    }
                    continue;
                }

                // Membership is taken from the parent→children graph: the
                // container kinds expand through their children's parent links.
                if (current.Kind is ImageItemViewModel.BoardObjectKind.Frame
                    or ImageItemViewModel.BoardObjectKind.Group)
                {
                    childrenByParent ??= board.Items
                        .Where(candidate => candidate.ParentId.HasValue)
                        .GroupBy(candidate => candidate.ParentId!.Value)
                        .ToDictionary(group => group.Key, group => group.ToArray());
                    // A container without children adds nothing. Objects of any kind other than
                    // image, frame or group are neither yielded nor expanded.
                    if (childrenByParent.TryGetValue(current.Id, out ImageItemViewModel[]? children))
                    {
                        // Children are pushed in reverse order, so they are popped and visited in
                        // their original board order.
                        for (var index = children.Length - 1; index >= 0; index--)
                            pending.Push(children[index]);
                    }
                }
            }
        }
    }
}
