/*
 * Turns the board's items into the outliner's rows and decides which items a search or filter lets
 * through. Folders hold items through FolderId, and canvas objects nest through ParentId.
 * GetOutlinerRootNodes and GetOutlinerChildNodes walk both kinds of link through _byId and
 * _childrenByParent, and BuildOutlinerRowsDepthFirst turns that walk into rows, reusing cached
 * instances from _outlinerRowByItemId where it can. Search text, kind toggles and flag filters all
 * meet in MatchesOutlinerFilters, and each change to them calls RebuildOutlinerRows. The remaining
 * helpers set sort order, resolve dragged items in on-screen order, check moves for cycles, and
 * renumber manual sort indices in steps of ten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Media3D;
using InRef.Services;

namespace InRef.ViewModels;

public sealed partial class BoardViewModel
{
    /// <summary>
    /// Returns the top-level entries of one folder level, where a null folderId means the board
    /// root. In alphabetical mode, folders come first and objects follow, each group sorted on its
    /// own. In manual mode, folders and root objects are mixed in one list ordered by
    /// OutlinerSortIndex. Objects whose canvas parent shares this folder are left out, because they
    /// appear under that parent.
    /// </summary>
    private IEnumerable<ImageItemViewModel> GetOutlinerRootNodes(Guid? folderId)
    {
        if (OutlinerSortAlphabetically)
        {
            var folders = SortOutlinerItems(
                Items.Where(i =>
                    OutlinerItemKinds.IsFolder(i.Kind) &&
                    i.FolderId == folderId));

            var objects = SortOutlinerItems(
                Items.Where(i =>
                    !OutlinerItemKinds.IsFolder(i.Kind) &&
                    i.FolderId == folderId &&
                    IsOutlinerItemRootInFolder(i, folderId)));

            return folders.Concat(objects);
        }

        return SortOutlinerItems(
            Items.Where(i =>
                i.FolderId == folderId &&
                (OutlinerItemKinds.IsFolder(i.Kind) || IsOutlinerItemRootInFolder(i, folderId))));
    }

    /// <summary>
    /// An object counts as a root of this folder level if it has no parent, if its parent id is not
    /// found in _byId, if its parent is a folder, or if its parent lives in a different folder.
    /// Example: a note whose parent frame is in folder A, while the note itself is in folder B,
    /// shows as a root of B.
    /// </summary>
    private bool IsOutlinerItemRootInFolder(ImageItemViewModel item, Guid? folderId)
    {
        if (OutlinerItemKinds.IsFolder(item.Kind))
            return false;

        if (item.FolderId != folderId)
            return false;

        if (item.ParentId == null)
            return true;

        if (!_byId.TryGetValue(item.ParentId.Value, out var parent))
            return true;

        return OutlinerItemKinds.IsFolder(parent.Kind) || parent.FolderId != folderId;
    }

    /// <summary>
    /// A folder's children are its own root level. A canvas object's children are its non-folder
    /// canvas children that sit in the same folder context, so a child moved into another folder is
    /// listed there instead of under this parent.
    /// </summary>
    private IEnumerable<ImageItemViewModel> GetOutlinerChildNodes(
        ImageItemViewModel item,
        Guid? folderContextId)
    {
        if (OutlinerItemKinds.IsFolder(item.Kind))
            return GetOutlinerRootNodes(item.Id);

        if (!_childrenByParent.TryGetValue(item.Id, out List<ImageItemViewModel>? children) ||
            children.Count == 0)
        {
            return Enumerable.Empty<ImageItemViewModel>();
        }

        return SortOutlinerItems(
            children.Where(k =>
                !OutlinerItemKinds.IsFolder(k.Kind) &&
                k.FolderId == folderContextId));
    }

    /// <summary>
    /// Returns true if this item or any descendant produced a row. In unfiltered mode the result is
    /// always true. In filtered mode it tells the caller whether the subtree matched.
    /// </summary>
    private bool BuildOutlinerRowsDepthFirst(
      ImageItemViewModel item,
      int depth,
      Guid? folderContextId,
      bool hasFilter,
      List<OutlinerRowViewModel> rows)
    {
        // Inside a folder, the folder itself becomes the context for its descendants. Below an
        // object, the context passed in from above is kept.
        Guid? childContext = OutlinerItemKinds.IsFolder(item.Kind)
            ? item.Id
            : folderContextId;

        // The list is materialised once because it is used both to compute hasChildren and to
        // recurse.
        List<ImageItemViewModel> contextChildren = GetOutlinerChildNodes(item, childContext).ToList();

        // Tree mode adds rows in pre-order and indents them by depth. Children are visited only
        // when the item is expanded, so collapsed subtrees add no rows.
        if (!hasFilter)
        {
            rows.Add(CreateOutlinerRow(item, depth, contextChildren.Count > 0, isFilterMatch: true));

            if (item.OutlinerExpanded)
            {
                foreach (ImageItemViewModel child in contextChildren)
                {
                    BuildOutlinerRowsDepthFirst(
                        child,
                        depth + 1,
                        childContext,
                        hasFilter,
                        rows);
                }
            }

            return true;
        }

        // Filter mode visits every descendant whether or not it is expanded, and collects their
        // matches in a separate list so the self row can be placed before them.
        var childRows = new List<OutlinerRowViewModel>();
        bool childMatches = false;
        foreach (ImageItemViewModel child in contextChildren)
        {
            if (BuildOutlinerRowsDepthFirst(
                child,
                depth + 1,
                childContext,
                hasFilter,
                childRows))
            {
                childMatches = true;
            }
        }

        // Self is tested after the children are walked, and the order of rows is still self first,
        // then the matching descendants in tree order. Example: a frame matching "red" that holds
        // a matching note gives [frame, note], both at depth 0.
        bool selfMatches = MatchesOutlinerFilters(item);

        if (selfMatches)
        {
            // Filter results stand alone in a flat, non-indented list.  No
            // ancestor (folder or otherwise) is ever pulled into the result
            // alongside a matching node.
            rows.Add(CreateOutlinerRow(item, 0, false, isFilterMatch: true));
        }

        foreach (OutlinerRowViewModel childRow in childRows)
            rows.Add(childRow);

        return selfMatches || childMatches;
    }

    private OutlinerRowViewModel CreateOutlinerRow(
        ImageItemViewModel item,
        int depth,
        bool hasChildren,
        bool isFilterMatch)
    {
        // A cached row is reused only if it wraps the same item instance and has the same depth
        // and hasChildren. Those values are passed to the constructor rather than reset here, so a
        // row that was at depth 2 in the tree gets a new instance when it shows as a depth-0
        // filter result.
        OutlinerRowViewModel row = _outlinerRowByItemId.TryGetValue(item.Id, out OutlinerRowViewModel? existingRow) &&
                                   ReferenceEquals(existingRow.Item, item) &&
                                   existingRow.Depth == depth &&
                                   existingRow.HasChildren == hasChildren
            ? existingRow
            : new OutlinerRowViewModel(this, item, depth, hasChildren);

        // The renaming, filter-match and ancestor flags are reset on every rebuild, so a reused
        // row never carries state from an earlier list.
        row.IsRenaming = OutlinerRenamingItemId == item.Id;
        row.IsFilterMatch = isFilterMatch;
        row.IsContextAncestor = false;
        return row;
    }

    /// <summary>
    /// Runs when the debounced search input settles. The input is trimmed before comparison, so
    /// typing trailing spaces does not trigger a rebuild.
    /// </summary>
    private void ApplyPendingOutlinerSearch()
    {
        string newSearchText = (_outlinerSearchInput ?? string.Empty).Trim();

        // When the text is unchanged, only the pending flag is cleared and the summary properties
        // are raised. No rebuild takes place.
        if (string.Equals(_outlinerSearchText, newSearchText, StringComparison.Ordinal))
        {
            IsOutlinerSearchPending = false;
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
            return;
        }

        _outlinerSearchText = newSearchText;
        Raise(nameof(OutlinerSearchText));
        IsOutlinerSearchPending = false;

        RebuildOutlinerRows();
        Raise(nameof(HasOutlinerActiveFilter));
        Raise(nameof(OutlinerFilterSummary));
        Raise(nameof(OutlinerEmptyStateText));
        Raise(nameof(OutlinerPerformanceSummary));
    }

    /// <summary>
    /// Makes the debounced search run at once, so diagnostics can observe the rebuilt rows without
    /// waiting for the delay.
    /// </summary>
    internal void FlushOutlinerSearchForDiagnostics()
    {
        _outlinerSearchDebouncer.Flush();
    }

    internal void FlushOutlinerMutationForDiagnostics()
    {
        _outlinerMutationDebouncer.Flush();
    }

    /// <summary>
    /// Cancels any debounced search first. Both the raw input and the applied text are emptied, and
    /// rows are rebuilt only if either string held something.
    /// </summary>
    public void ClearOutlinerSearch()
    {
        _outlinerSearchDebouncer.Cancel();

        bool changed = false;
        if (_outlinerSearchInput.Length > 0)
        {
            _outlinerSearchInput = string.Empty;
            Raise(nameof(OutlinerSearchInput));
            changed = true;
        }

        if (_outlinerSearchText.Length > 0)
        {
            _outlinerSearchText = string.Empty;
            Raise(nameof(OutlinerSearchText));
            changed = true;
        }

        IsOutlinerSearchPending = false;

        if (changed)
            RebuildOutlinerRows();

        Raise(nameof(HasOutlinerActiveFilter));
        Raise(nameof(OutlinerFilterSummary));
        Raise(nameof(OutlinerEmptyStateText));
    }

    /// <summary>
    /// Every active filter must pass, and the first one that fails rejects the item. The flag
    /// filters are checked first and text search last. The hidden-only filter rejects items that
    /// are effectively visible, not items that are merely marked hidden.
    /// </summary>
    private bool MatchesOutlinerFilters(ImageItemViewModel item)
    {
        if (OutlinerShowSelectionOnly && !item.IsSelected)
            return false;

        if (OutlinerShowLockedOnly && !IsOutlinerEffectivelyLocked(item))
            return false;

        if (OutlinerShowIssuesOnly && !HasOutlinerIssue(item))
            return false;

        if (OutlinerShowHiddenOnly && IsOutlinerEffectivelyVisible(item))
            return false;

        if (OutlinerShowPinnedOnly && !item.OutlinerPinned)
            return false;

        if (!string.IsNullOrWhiteSpace(OutlinerFolderFilterText) && !MatchesFolderFilter(item, OutlinerFolderFilterText))
            return false;

        if (!string.IsNullOrWhiteSpace(OutlinerTagFilterText) && !MatchesTagFilter(item, OutlinerTagFilterText))
            return false;

        if (!IsOutlinerKindEnabled(item.Kind))
            return false;

        if (!string.IsNullOrWhiteSpace(OutlinerSearchText))
        {
            // Tokens are joined by AND in MatchesOutlinerQuery. Example: "tree type:image" needs
            // both the word and the kind to match.
            string query = OutlinerSearchText.Trim();

            if (!MatchesOutlinerQuery(item, query))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Shared setter for the kind toggles. Rows are rebuilt and preferences saved only when
    /// SetField reports a real change.
    /// </summary>
    private void SetOutlinerKindFilter(ref bool field, bool value, string propertyName)
    {
        if (!SetField(ref field, value, propertyName))
            return;

        RebuildOutlinerRows();
        Raise(nameof(HasActiveOutlinerKindFilter));
        Raise(nameof(HasOutlinerActiveFilter));
        Raise(nameof(OutlinerFilterSummary));
        Raise(nameof(OutlinerEmptyStateText));
        TrySaveOutlinerUiPreferences();
    }

    /// <summary>
    /// Turns every kind toggle back to true, which is the default. The non-short-circuit | is
    /// needed: with ||, evaluation would stop at the first toggle that changed and leave the rest
    /// off. Rows are not rebuilt here, so the returned flag tells the caller whether a rebuild is
    /// needed.
    /// </summary>
    private bool ResetOutlinerKindFiltersToDefault()
    {
        bool changed =
            ResetOutlinerKindFilter(ref _outlinerShowImages, nameof(OutlinerShowImages)) |
            ResetOutlinerKindFilter(ref _outlinerShowAudio, nameof(OutlinerShowAudio)) |
            ResetOutlinerKindFilter(ref _outlinerShowText, nameof(OutlinerShowText)) |
            ResetOutlinerKindFilter(ref _outlinerShowEmpty, nameof(OutlinerShowEmpty)) |
            ResetOutlinerKindFilter(ref _outlinerShowFlow, nameof(OutlinerShowFlow)) |
            ResetOutlinerKindFilter(ref _outlinerShowGroups, nameof(OutlinerShowGroups)) |
            ResetOutlinerKindFilter(ref _outlinerShowNotes, nameof(OutlinerShowNotes)) |
            ResetOutlinerKindFilter(ref _outlinerShowStrokes, nameof(OutlinerShowStrokes)) |
            ResetOutlinerKindFilter(ref _outlinerShowIcons, nameof(OutlinerShowIcons)) |
            ResetOutlinerKindFilter(ref _outlinerShowFolders, nameof(OutlinerShowFolders));

        if (changed)
        {
            Raise(nameof(HasActiveOutlinerKindFilter));
            TrySaveOutlinerUiPreferences();
        }

        return changed;
    }

    /// <summary>
    /// Sets one toggle to true and raises its property only if it was false. The return value feeds
    /// the combined change flag.
    /// </summary>
    private bool ResetOutlinerKindFilter(ref bool field, string propertyName)
    {
        if (field)
            return false;

        field = true;
        Raise(propertyName);
        return true;
    }

    private bool AreAllOutlinerKindsEnabled()
        => _outlinerShowImages &&
           _outlinerShowAudio &&
           _outlinerShowText &&
           _outlinerShowEmpty &&
           _outlinerShowFlow &&
           _outlinerShowGroups &&
           _outlinerShowNotes &&
           _outlinerShowStrokes &&
           _outlinerShowIcons &&
           _outlinerShowFolders;

    /// <summary>
    /// Frame and Group share the groups toggle, and FlowBox and Shape share the flow toggle, which
    /// the summary labels "shapes". Any other kind passes unless it is a folder kind and folders
    /// are switched off.
    /// </summary>
    private bool IsOutlinerKindEnabled(ImageItemViewModel.BoardObjectKind kind)
    {
        return kind switch
        {
            ImageItemViewModel.BoardObjectKind.Image => OutlinerShowImages,
            ImageItemViewModel.BoardObjectKind.Audio => OutlinerShowAudio,
            ImageItemViewModel.BoardObjectKind.Text => OutlinerShowText,
            ImageItemViewModel.BoardObjectKind.Empty => OutlinerShowEmpty,
            ImageItemViewModel.BoardObjectKind.Frame => OutlinerShowGroups,
            ImageItemViewModel.BoardObjectKind.FlowBox => OutlinerShowFlow,
            ImageItemViewModel.BoardObjectKind.Group => OutlinerShowGroups,
            ImageItemViewModel.BoardObjectKind.Note => OutlinerShowNotes,
            ImageItemViewModel.BoardObjectKind.Shape => OutlinerShowFlow,
            ImageItemViewModel.BoardObjectKind.Stroke => OutlinerShowStrokes,
            ImageItemViewModel.BoardObjectKind.Icon => OutlinerShowIcons,
            _ => OutlinerItemKinds.IsFolder(kind) ? OutlinerShowFolders : true
        };
    }

    /// <summary>
    /// Lists the enabled kinds in a fixed order. Example: only images and notes on gives "images,
    /// notes", and all off gives "none".
    /// </summary>
    private string GetEnabledOutlinerKindSummary()
    {
        var kinds = new List<string>();

        if (OutlinerShowImages) kinds.Add("images");
        if (OutlinerShowAudio) kinds.Add("audio");
        if (OutlinerShowText) kinds.Add("text");
        if (OutlinerShowEmpty) kinds.Add("empty");
        if (OutlinerShowFlow) kinds.Add("shapes");
        if (OutlinerShowGroups) kinds.Add("groups");
        if (OutlinerShowNotes) kinds.Add("notes");
        if (OutlinerShowStrokes) kinds.Add("strokes");
        if (OutlinerShowIcons) kinds.Add("icons");
        if (OutlinerShowFolders) kinds.Add("folders");

        return kinds.Count == 0 ? "none" : string.Join(", ", kinds);
    }

    /// <summary>
    /// Alphabetical mode puts folders first, because false sorts before true, then orders by
    /// DisplayName and Name ignoring case, then by Z. Manual mode orders by OutlinerSortIndex, and
    /// items without an index get int.MaxValue so they sink to the end. LINQ ordering is stable, so
    /// full ties keep their source order.
    /// </summary>
    private IEnumerable<ImageItemViewModel> SortOutlinerItems(IEnumerable<ImageItemViewModel> items)
    {
        if (OutlinerSortAlphabetically)
        {
            return items
                .OrderBy(i => !OutlinerItemKinds.IsFolder(i.Kind))
                .ThenBy(i => i.DisplayName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Z);
        }

        return items
            .OrderBy(i => i.OutlinerSortIndex.GetValueOrDefault(int.MaxValue))
            .ThenBy(i => i.DisplayName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Z);
    }

    /// <summary>
    /// Returns the dragged items in the order they appear on screen, whatever order the ids arrived
    /// in. Duplicate ids and ids with no item are dropped. Items with no visible row go last,
    /// ordered by sort index. Example: ids [C, A], with A in row 0 and C in row 3, give [A, C].
    /// </summary>
    private List<ImageItemViewModel> ResolveOutlinerDraggedItems(IReadOnlyList<Guid> draggedIds)
    {
        if (draggedIds == null || draggedIds.Count == 0)
            return new List<ImageItemViewModel>();

        Dictionary<Guid, int> orderById = new();
        for (int i = 0; i < OutlinerRows.Count; i++)
            orderById[OutlinerRows[i].Item.Id] = i;

        return draggedIds
            .Distinct()
            .Select(FindItem)
            .Where(item => item != null)
            .Cast<ImageItemViewModel>()
            .OrderBy(item =>
            {
                if (orderById.TryGetValue(item.Id, out int order))
                    return order;

                return int.MaxValue;
            })
            .ThenBy(item => item.OutlinerSortIndex.GetValueOrDefault(int.MaxValue))
            .ToList();
    }

    /// <summary>
    /// A folder may not be moved into itself or into one of its own descendants. Non-folder items
    /// can go into any folder.
    /// </summary>
    private bool CanMoveItemIntoFolder(ImageItemViewModel item, ImageItemViewModel folder)
    {
        if (!OutlinerItemKinds.IsFolder(folder.Kind))
            return false;

        if (item.Id == folder.Id)
            return false;

        return !OutlinerItemKinds.IsFolder(item.Kind) || !WouldCreateFolderCycle(item, folder);
    }

    /// <summary>
    /// Both items must be kinds that support canvas parenting, and the move must not make the item
    /// an ancestor of itself.
    /// </summary>
    private bool CanMoveItemIntoParent(ImageItemViewModel item, ImageItemViewModel parent)
    {
        if (!OutlinerItemKinds.SupportsCanvasParenting(parent.Kind))
            return false;

        if (!OutlinerItemKinds.SupportsCanvasParenting(item.Kind))
            return false;

        if (item.Id == parent.Id)
            return false;

        return !WouldCreateCycle(item, parent);
    }

    /// <summary>
    /// For a before or after drop, the moved item takes the target's folder and, unless the target
    /// is a folder, the target's parent.
    /// </summary>
    private bool CanMoveItemRelativeToTarget(ImageItemViewModel item, ImageItemViewModel target)
    {
        if (item.Id == target.Id)
            return false;

        Guid? destinationFolderId = target.FolderId;

        // Ordinary placement before/after a folder targets the folder's
        // container level, so a folder target donates no parent.
        Guid? destinationParentId = OutlinerItemKinds.IsFolder(target.Kind)
            ? null
            : target.ParentId;

        // Folders never have a canvas parent, so dropping a folder beside a parented object is
        // refused. If the destination folder cannot be found, the move is allowed.
        if (OutlinerItemKinds.IsFolder(item.Kind))
        {
            if (destinationParentId != null)
                return false;

            if (destinationFolderId != null)
            {
                ImageItemViewModel? destinationFolder = FindItem(destinationFolderId.Value);
                return destinationFolder == null || !WouldCreateFolderCycle(item, destinationFolder);
            }

            return true;
        }

        // A non-folder item moved to a level without a parent is always allowed. With a parent,
        // the parent must exist and must not be a descendant of the item.
        if (destinationParentId == null)
            return true;

        ImageItemViewModel? destinationParent = FindItem(destinationParentId.Value);
        return destinationParent != null && !WouldCreateCycle(item, destinationParent);
    }

    /// <summary>
    /// Collects the sibling set that a manual reorder renumbers. With a parent, it is that parent's
    /// non-folder children in the folder. Without one, it is the same set GetOutlinerRootNodes
    /// shows for the folder in manual mode.
    /// </summary>
    private List<ImageItemViewModel> GetManualScopeItems(Guid? folderId, Guid? parentId)
    {
        if (parentId != null)
        {
            return SortOutlinerItems(
                    Items.Where(i =>
                        !OutlinerItemKinds.IsFolder(i.Kind) &&
                        i.ParentId == parentId &&
                        i.FolderId == folderId))
                .ToList();
        }

        return SortOutlinerItems(
                Items.Where(i =>
                    i.FolderId == folderId &&
                    (OutlinerItemKinds.IsFolder(i.Kind) ||
                     IsOutlinerItemRootInFolder(i, folderId))))
            .ToList();
    }

    /// <summary>
    /// Renumbers the list in steps of ten, for example 0, 10 and 20 for three items, which leaves
    /// room to slot items between neighbours.
    /// </summary>
    private void AssignManualSortIndices(IReadOnlyList<ImageItemViewModel> orderedItems)
    {
        for (int i = 0; i < orderedItems.Count; i++)
            orderedItems[i].OutlinerSortIndex = i * 10;

        // The counter may only grow. The product is computed in long and clamped so that it stays
        // within int. Three items raise _nextOutlinerSortIndex to at least 30.
        long maxIndex = Math.Min(int.MaxValue, orderedItems.Count * 10L);
        _nextOutlinerSortIndex = Math.Max(_nextOutlinerSortIndex, (int)maxIndex);
    }

    /// <summary>
    /// Orders existing items by their current row position, then by sort index, then by name. A
    /// list of zero or one item is returned without building the position map.
    /// </summary>
    private List<ImageItemViewModel> GetOutlinerItemsInDisplayOrder(IEnumerable<ImageItemViewModel> items)
    {
        List<ImageItemViewModel> existing = DistinctExistingOutlinerItems(items).ToList();
        if (existing.Count <= 1)
            return existing;

        Dictionary<Guid, int> orderById = new();
        for (int i = 0; i < OutlinerRows.Count; i++)
            orderById[OutlinerRows[i].Item.Id] = i;

        return existing
            .OrderBy(item => orderById.TryGetValue(item.Id, out int order) ? order : int.MaxValue)
            .ThenBy(item => item.OutlinerSortIndex.GetValueOrDefault(int.MaxValue))
            .ThenBy(item => item.DisplayName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Replaces every non-overlapping match, ignoring case, scanning from left to right. Example:
    /// "Cat cAT" with "cat" replaced by "dog" gives "dog dog". An empty oldValue returns the source
    /// as is; otherwise IndexOf would keep finding the same position and the loop would never end.
    /// </summary>
    private static string ReplaceOrdinalIgnoreCase(string source, string oldValue, string newValue)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(oldValue))
            return source;

        int start = 0;
        // The capacity leaves room for two growing replacements, so short sources rarely make the
        // builder reallocate.
        StringBuilder sb = new StringBuilder(source.Length + Math.Max(0, newValue.Length - oldValue.Length) * 2);

        while (true)
        {
            int found = source.IndexOf(oldValue, start, StringComparison.OrdinalIgnoreCase);
            if (found < 0)
            {
                sb.Append(source, start, source.Length - start);
                break;
            }

            sb.Append(source, start, found - start);
            sb.Append(newValue);
            // Searching resumes after the replaced text, so a newValue that contains oldValue is
            // not replaced again.
            start = found + oldValue.Length;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Trims and upper-cases the name, so " missing " and "MISSING" compare equal. A blank value
    /// becomes null.
    /// </summary>
    private static string? NormalizeOutlinerIssueName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return value.Trim().ToUpperInvariant();
    }

    private bool MatchesOutlinerQuery(ImageItemViewModel item, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return true;

        var tokens = TokenizeOutlinerQuery(query);
        foreach (string token in tokens)
        {
            if (!MatchesOutlinerQueryToken(item, token))
                return false;
        }

        return true;
    }

    /// <summary>
    /// A token like "key:value" is read as a qualifier only when the colon is neither the first nor
    /// the last character. ":foo" and "foo:" fall back to plain search.
    /// </summary>
    private bool MatchesOutlinerQueryToken(ImageItemViewModel item, string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return true;

        int qualifierIndex = token.IndexOf(':');
        if (qualifierIndex <= 0 || qualifierIndex >= token.Length - 1)
        {
            // Plain word search considers every user-facing label the row can
            // show, not only Name.
            return MatchesOutlinerPlainSearch(item, token);
        }

        string key = token.Substring(0, qualifierIndex).Trim().ToLowerInvariant();
        // A qualifier whose value is empty once quotes are removed, such as type:"", matches
        // nothing.
        string value = UnquoteOutlinerToken(token.Substring(qualifierIndex + 1).Trim());
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // An unknown key, such as "abc:def", is searched as plain text, colon included.
        return key switch
        {
            // name: is an explicit user-facing-label qualifier, so it checks the
            // editable DisplayName first and keeps Name as a secondary identity.
            "name" or "title" => MatchesNameFilter(item, value),
            "type" or "kind" => MatchesTypeFilter(item, value),
            "hidden" => MatchesBooleanFilter(value, !IsOutlinerEffectivelyVisible(item)),
            "visible" => MatchesBooleanFilter(value, IsOutlinerEffectivelyVisible(item)),
            "locked" => MatchesBooleanFilter(value, IsOutlinerEffectivelyLocked(item)),
            "selected" => MatchesBooleanFilter(value, item.IsSelected),
            "pinned" or "favorite" or "favourite" or "fav" or "pin" => MatchesBooleanFilter(value, item.OutlinerPinned),
            "tags" or "tag" => MatchesTagFilter(item, value),
            "folder" => MatchesFolderFilter(item, value),
            "path" or "source" => MatchesPathFilter(item, value),
            "issue" or "issues" => MatchesBooleanFilter(value, HasOutlinerIssue(item)),
            _ => MatchesOutlinerPlainSearch(item, token)
        };
    }

    /// <summary>
    /// The token matches if any one of these labels, texts, tags or kind names matches it.
    /// </summary>
    private bool MatchesOutlinerPlainSearch(ImageItemViewModel item, string token)
    {
        string value = UnquoteOutlinerToken(token);
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Keep DisplayName first because it is the same label shown in the row.
        // Name and source file are still included for identity/diagnostic searches
        // after undo/paste/import variants where those fields diverge.
        return IsOutlinerFuzzyMatch(item.DisplayName, value) ||
               IsOutlinerFuzzyMatch(item.Name, value) ||
               IsOutlinerFuzzyMatch(GetOutlinerSourceFileName(item.Path), value) ||
               IsOutlinerFuzzyMatch(item.TextContent, value) ||
               IsOutlinerFuzzyMatch(item.NoteText, value) ||
               IsOutlinerFuzzyMatch(item.TableSearchText, value) ||
               IsOutlinerFuzzyMatch(item.OutlinerTagText, value) ||
               IsOutlinerFuzzyMatch(GetOutlinerKindSearchText(item.Kind), value);
    }

    private bool MatchesNameFilter(ImageItemViewModel item, string value)
    {
        // name: is the user-facing search equivalent of the row label, so the
        // editable/displayed DisplayName must be checked before Name.
        return IsOutlinerFuzzyMatch(item.DisplayName, value) ||
               IsOutlinerFuzzyMatch(item.Name, value);
    }

    /// <summary>
    /// Several kinds may be listed with commas, pipes or semicolons, for example "type:image|note",
    /// and any one of them is enough. A value made only of separators matches everything.
    /// </summary>
    private bool MatchesTypeFilter(ImageItemViewModel item, string value)
    {
        string[] parts = value.Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return true;

        foreach (string part in parts)
        {
            string normalized = (part ?? string.Empty).Trim().ToLowerInvariant();
            // For audio items, "music" and "sfx" style words select by AudioRole. A role mismatch
            // skips that part completely instead of comparing it with the kind name, so "music"
            // does not match every audio item.
            if (item.Kind == ImageItemViewModel.BoardObjectKind.Audio)
            {
                if (normalized is "music" or "track" or "tracks")
                {
                    if (item.AudioRole != AudioBoardRole.Music)
                        continue;

                    return true;
                }

                if (normalized is "sfx" or "sound" or "sounds" or "sound-effect" or "soundeffects" or "sound-effects" or "soundeffect")
                {
                    if (item.AudioRole != AudioBoardRole.SoundEffect)
                        continue;

                    return true;
                }
            }

            // Both sides go through the same normalisation, so plural or alternate spellings that
            // it maps to one token compare equal.
            string kind = NormalizeOutlinerTypeToken(normalized);
            if (string.Equals(kind, NormalizeOutlinerTypeToken(GetOutlinerKindSearchText(item.Kind)), StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private bool MatchesFolderFilter(ImageItemViewModel item, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return true;

        // A folder matches by its own name as well as by the path of folders that contain it.
        if (OutlinerItemKinds.IsFolder(item.Kind))
        {
            if (IsOutlinerFuzzyMatch(item.DisplayName, value) || IsOutlinerFuzzyMatch(item.Name, value))
                return true;
        }

        string path = GetOutlinerFolderPath(item);
        return IsOutlinerFuzzyMatch(path, value);
    }

    private static bool MatchesTagFilter(ImageItemViewModel item, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return true;

        // Tags are stored as one comma-separated string, and any single tag is enough. Example:
        // "red, blue" matches "blu". An item with no tags never matches.
        string[] tags = (item.OutlinerTagText ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tags.Length == 0)
            return false;

        foreach (string tag in tags)
        {
            if (IsOutlinerFuzzyMatch(tag, value))
                return true;
        }

        return false;
    }

    private static bool MatchesPathFilter(ImageItemViewModel item, string value)
    {
        return IsOutlinerFuzzyMatch(item.Path, value);
    }

    private static string GetOutlinerSourceFileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        // If GetFileName throws on a malformed path, the raw path is searched instead.
        try
        {
            return System.IO.Path.GetFileName(path);
        }
        catch
        {
            return path;
        }
    }
}
