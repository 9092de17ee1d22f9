/*
 * Checks a board document's items for structural problems in two link graphs: canvas parent links
 * (ParentId) and organisational folder links (FolderId). Validate first indexes items by id, then
 * checks each item's links against that index through the per-link helpers, then walks both graphs
 * for cycles. Every problem is collected as a coded issue instead of being thrown, and the result
 * is valid only when the issue list stays empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static InRef.Models.BoardDocument;
using InRef.ViewModels;

namespace InRef.Services;

internal sealed class BoardDocumentHierarchyValidationResult
{
    public BoardDocumentHierarchyValidationResult(IReadOnlyList<BoardDocumentHierarchyIssue> issues)
    {
        // A null list becomes empty, so IsValid reports true and FirstIssue null instead of
        // throwing.
        Issues = issues ?? Array.Empty<BoardDocumentHierarchyIssue>();
    }

    public IReadOnlyList<BoardDocumentHierarchyIssue> Issues { get; }
    public bool IsValid => Issues.Count == 0;
    /// <summary>
    /// FirstIssue is the earliest added issue, which follows Validate's order: null and duplicate
    /// entries, then per-item link checks, then parent cycles, then folder cycles.
    /// </summary>
    public BoardDocumentHierarchyIssue? FirstIssue => Issues.Count > 0 ? Issues[0] : null;
}

internal static class BoardDocumentHierarchyValidator
{
    public static BoardDocumentHierarchyValidationResult Validate(IEnumerable<BoardItemDto>? sourceItems)
    {
        var issues = new List<BoardDocumentHierarchyIssue>();
        // A missing collection yields a single issue and skips every other check.
        if (sourceItems is null)
        {
            issues.Add(new BoardDocumentHierarchyIssue(
                "items_missing",
                null,
                "The board document does not contain an item collection."));
            return new BoardDocumentHierarchyValidationResult(issues);
        }

        // Materialised once because the items are enumerated in two passes.
        var items = sourceItems.ToList();
        var byId = new Dictionary<Guid, BoardItemDto>();
        foreach (var item in items)
        {
            if (item is null)
            {
                issues.Add(new BoardDocumentHierarchyIssue(
                    "null_item",
                    null,
                    "The board item collection contains a null item."));
                continue;
            }

            // Items with an empty id are never indexed, so nothing can resolve to them and cycle
            // detection skips them; on a duplicate id the first item stays indexed and each later
            // copy adds an issue.
            if (item.Id != Guid.Empty && !byId.TryAdd(item.Id, item))
            {
                issues.Add(new BoardDocumentHierarchyIssue(
                    "duplicate_item_id",
                    item.Id,
                    $"Board item id '{item.Id}' appears more than once."));
            }
        }

        // This pass runs only after the index is complete, so a link to an item later in the list
        // still resolves.
        foreach (var item in items)
        {
            if (item is null)
                continue;

            ValidateCanvasParent(item, byId, issues);
            ValidateFolderMembership(item, byId, issues);
        }

        // The cycle walks stop at dangling links and at edges whose kinds the checks above already
        // rejected, so those links are not reported a second time as cycles.
        DetectCycles(byId,
            item => item.ParentId,
            IsValidCanvasParentEdge,
            "parent_cycle",
            "canvas parent",
            issues);

        DetectCycles(byId,
            item => item.FolderId,
            IsValidFolderEdge,
            "folder_cycle",
            "folder",
            issues);

        return new BoardDocumentHierarchyValidationResult(issues);
    }

    private static void ValidateCanvasParent(
        BoardItemDto item,
        IReadOnlyDictionary<Guid, BoardItemDto> byId,
        ICollection<BoardDocumentHierarchyIssue> issues)
    {
        if (!item.ParentId.HasValue)
            return;

        var parentId = item.ParentId.Value;
        // The empty-id guard stops an item without an id from matching an empty parent id; such a
        // reference falls through to the later checks instead.
        if (item.Id != Guid.Empty && parentId == item.Id)
        {
            issues.Add(Issue("self_parent", item, "An item cannot be its own canvas parent."));
            return;
        }

        // The item's own kind is checked before the parent lookup, so a folder with a canvas
        // parent gets this issue even when that parent id is also dangling.
        if (!OutlinerItemKinds.SupportsCanvasParenting(GetKind(item)))
        {
            issues.Add(Issue(
                "invalid_parented_kind",
                item,
                "Organisational folders cannot have a canvas parent."));
            return;
        }

        if (!byId.TryGetValue(parentId, out var parent))
        {
            issues.Add(Issue(
                "missing_parent",
                item,
                $"Canvas parent '{parentId}' does not exist in this board."));
            return;
        }

        if (!OutlinerItemKinds.SupportsCanvasParenting(GetKind(parent)))
        {
            issues.Add(Issue(
                "invalid_parent_kind",
                item,
                $"Canvas parent '{parentId}' is an organisational folder."));
        }
    }

    private static void ValidateFolderMembership(
        BoardItemDto item,
        IReadOnlyDictionary<Guid, BoardItemDto> byId,
        ICollection<BoardDocumentHierarchyIssue> issues)
    {
        if (!item.FolderId.HasValue)
            return;

        var folderId = item.FolderId.Value;
        if (item.Id != Guid.Empty && folderId == item.Id)
        {
            issues.Add(Issue("self_folder", item, "An item cannot be its own folder."));
            return;
        }

        if (!byId.TryGetValue(folderId, out var folder))
        {
            issues.Add(Issue(
                "missing_folder",
                item,
                $"Folder '{folderId}' does not exist in this board."));
            return;
        }

        // Only the target's kind is checked here, so any item kind may sit in a folder;
        // IsValidFolderEdge applies the same rule during cycle detection.
        if (!OutlinerItemKinds.IsFolder(GetKind(folder)))
        {
            issues.Add(Issue(
                "invalid_folder_kind",
                item,
                $"Folder reference '{folderId}' points to a canvas item instead of an organisational folder."));
        }
    }

    /// <summary>
    /// Follows each item's single outgoing link until the chain ends, reaches an item finished by
    /// an earlier walk, or returns to an item on the current path. path keeps the walk in order and
    /// positions maps each id to its index there, so a revisit gives the start of the loop. Every
    /// item on a walk is then marked completed, so each item is walked only once and a cycle
    /// reached from several starts is reported once.
    /// </summary>
    private static void DetectCycles(
        IReadOnlyDictionary<Guid, BoardItemDto> byId,
        Func<BoardItemDto, Guid?> nextId,
        Func<BoardItemDto, BoardItemDto, bool> isValidEdge,
        string issueCode,
        string hierarchyName,
        ICollection<BoardDocumentHierarchyIssue> issues)
    {
        var completed = new HashSet<Guid>();
        foreach (var start in byId.Values)
        {
            if (completed.Contains(start.Id))
                continue;

            var path = new List<BoardItemDto>();
            var positions = new Dictionary<Guid, int>();
            var current = start;

            while (true)
            {
                if (completed.Contains(current.Id))
                    break;

                // Example: A→B→C→A gives path [A, B, C] and cycleStart 0, so the message reads A
                // -> B -> C -> A and the issue is filed against C, whose link closes the loop; a
                // valid self-link A→A reads A -> A.
                if (positions.TryGetValue(current.Id, out var cycleStart))
                {
                    var cyclePath = path.Skip(cycleStart)
                        .Select(item => item.Id)
                        .Append(current.Id);
                    var reportedItem = path[^1];
                    issues.Add(Issue(
                        issueCode,
                        reportedItem,
                        $"The {hierarchyName} hierarchy contains a cycle: {string.Join(" -> ", cyclePath)}."));
                    break;
                }

                positions.Add(current.Id, path.Count);
                path.Add(current);

                var nextValue = nextId(current);
                // The walk ends at a missing link, an id absent from the index, or an edge the
                // caller's rule rejects.
                if (!nextValue.HasValue ||
                    !byId.TryGetValue(nextValue.Value, out var next) ||
                    !isValidEdge(current, next))
                {
                    break;
                }

                current = next;
            }

            foreach (var item in path)
                completed.Add(item.Id);
        }
    }

    /// <summary>
    /// A canvas parent edge is followed only when both ends are kinds that support canvas
    /// parenting.
    /// </summary>
    private static bool IsValidCanvasParentEdge(BoardItemDto item, BoardItemDto parent) =>
        OutlinerItemKinds.SupportsCanvasParenting(GetKind(item)) &&
        OutlinerItemKinds.SupportsCanvasParenting(GetKind(parent));

    private static bool IsValidFolderEdge(BoardItemDto item, BoardItemDto folder) =>
        OutlinerItemKinds.IsFolder(GetKind(folder));

    /// <summary>
    /// A zero Kind is read as 1, and FlowBox is mapped to Shape before the value goes through
    /// NormalizeRuntimeKind.
    /// </summary>
    private static ImageItemViewModel.BoardObjectKind GetKind(BoardItemDto item)
    {
        var legacyKind = (ImageItemViewModel.BoardObjectKind)(item.Kind == 0 ? 1 : item.Kind);
        return BoardObjectKindCompatibility.NormalizeRuntimeKind(
            legacyKind == ImageItemViewModel.BoardObjectKind.FlowBox
                ? ImageItemViewModel.BoardObjectKind.Shape
                : legacyKind);
    }

    /// <summary>
    /// An empty id is reported as null, so an issue never carries Guid.Empty.
    /// </summary>
    private static BoardDocumentHierarchyIssue Issue(
        string code,
        BoardItemDto item,
        string message) =>
        new(code, item.Id == Guid.Empty ? null : item.Id, message);
}
