/*
 * Builds the outliner's per-item labels, stats text, issue flags and inherited visibility,
 * selectability and lock states, and runs the outliner's bulk actions. These actions are deleting
 * empty folders, selecting children, revealing a parent, isolating or showing items, and toggling
 * the three states. Folder membership is found by scanning Items for matching FolderId values. The
 * non-folder hierarchy comes from _childrenByParent, and inherited states walk
 * EnumerateOutlinerFolderAncestors. Bulk toggles change items inside a BeginOutlinerReactionBatch
 * scope and set _outlinerReactionNeeds flags to request follow-up work, while filter and search
 * properties rebuild rows directly. Duplicate-name counts are cached and recounted lazily, and
 * typed search text is debounced before it is committed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;

namespace InRef.ViewModels;

public sealed partial class BoardViewModel : ObservableObject, IColorPaletteHost
{
    /// <summary>
    /// Note, Icon, Shape, FlowBox, Frame and Group all share the "Effects" label. Any kind not
    /// listed falls through to "Folders" when IsFolder accepts it, and to "Items" otherwise.
    /// </summary>
    public string GetOutlinerTypeFolderName(ImageItemViewModel item)
    {
        return item.Kind switch
        {
            ImageItemViewModel.BoardObjectKind.Image => "Images",
            ImageItemViewModel.BoardObjectKind.Video => "Videos",
            ImageItemViewModel.BoardObjectKind.Audio => "Audio",
            ImageItemViewModel.BoardObjectKind.Stroke => "Strokes",
            ImageItemViewModel.BoardObjectKind.Text => "Text",
            ImageItemViewModel.BoardObjectKind.Table => "Tables",
            ImageItemViewModel.BoardObjectKind.Interactive => "Interactives",
            ImageItemViewModel.BoardObjectKind.Gauge => "Gauges",
            ImageItemViewModel.BoardObjectKind.Empty => "Helpers",
            ImageItemViewModel.BoardObjectKind.Note or ImageItemViewModel.BoardObjectKind.Icon or ImageItemViewModel.BoardObjectKind.Shape or ImageItemViewModel.BoardObjectKind.FlowBox or ImageItemViewModel.BoardObjectKind.Frame or ImageItemViewModel.BoardObjectKind.Group => "Effects",
            _ => OutlinerItemKinds.IsFolder(item.Kind) ? "Folders" : "Items",
        };
    }

    /// <summary>
    /// A null parentFolderId matches only folders whose own FolderId is null, that is, top-level
    /// folders. Names are compared after trimming and ignoring case, so " Refs " finds a folder
    /// named "refs". Blank input returns null without scanning.
    /// </summary>
    public ImageItemViewModel? FindOutlinerFolderByName(string folderName, Guid? parentFolderId)
    {
        if (string.IsNullOrWhiteSpace(folderName)) return null;
        return Items.FirstOrDefault(item =>
            OutlinerItemKinds.IsFolder(item.Kind) &&
            item.FolderId == parentFolderId &&
            string.Equals(item.DisplayName, folderName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Emptiness means that no item in Items has this folder's Id as its FolderId. Null items and
    /// non-folders always give false.
    /// </summary>
    public bool IsOutlinerEmptyFolder(ImageItemViewModel item)
    {
        return item != null && OutlinerItemKinds.IsFolder(item.Kind) && !Items.Any(candidate => candidate.FolderId == item.Id);
    }

    /// <summary>
    /// This only marks the cache as stale; the recount happens on the next
    /// GetOutlinerDuplicateNameCount call.
    /// </summary>
    private void InvalidateOutlinerIssueNameCounts()
    {
        _outlinerIssueNameCountsDirty = true;
    }

    /// <summary>
    /// Returns how many items, this one included, share the item's normalized name. If
    /// normalization yields null, the result is 0.
    /// </summary>
    public int GetOutlinerDuplicateNameCount(ImageItemViewModel item)
    {
        var normalized = NormalizeOutlinerIssueName(item?.DisplayName);
        if (normalized == null) return 0;

        // The cache is rebuilt when it is flagged dirty or when Items.Count differs from the count
        // at the last rebuild, so adds and removes are caught without an invalidate call. A rename
        // that leaves the count unchanged is caught only if InvalidateOutlinerIssueNameCounts was
        // called.
        if (_outlinerIssueNameCountsDirty || _outlinerIssueNameCountsItemCount != Items.Count)
        {
            _outlinerIssueNameCounts.Clear();
            foreach (var candidate in Items)
            {
                var candidateName = NormalizeOutlinerIssueName(candidate.DisplayName);
                if (candidateName == null) continue;
                // GetValueOrDefault gives 0 for an unseen key, so the first occurrence stores 1.
                // For example, three items named "Sky" end up mapped to 3.
                _outlinerIssueNameCounts[candidateName] = _outlinerIssueNameCounts.GetValueOrDefault(candidateName) + 1;
            }

            _outlinerIssueNameCountsItemCount = Items.Count;
            _outlinerIssueNameCountsDirty = false;
        }

        // Because the item counts itself, a unique name returns 1, not 0.
        return _outlinerIssueNameCounts.GetValueOrDefault(normalized);
    }

    public bool HasOutlinerDuplicateNameIssue(ImageItemViewModel item)
    {
        // The threshold is above 1 because the item's own name is always part of the count.
        return GetOutlinerDuplicateNameCount(item) > 1;
    }

    public bool HasOutlinerHiddenSelectedIssue(ImageItemViewModel item)
    {
        // This also flags an item that is visible itself but sits in a hidden folder, because the
        // effective check walks the folder ancestors.
        return item != null && item.IsSelected && !IsOutlinerEffectivelyVisible(item);
    }

    public bool HasOutlinerLockedSelectedIssue(ImageItemViewModel item)
    {
        return item != null && item.IsSelected && IsOutlinerEffectivelyLocked(item);
    }

    /// <summary>
    /// For folders, every item whose FolderId is this folder is counted, subfolders included. For
    /// other items, only the non-folder entries under its Id in _childrenByParent are counted, and
    /// a missing key gives 0.
    /// </summary>
    public int GetOutlinerDirectChildCount(ImageItemViewModel item)
    {
        if (item == null) return 0;
        if (OutlinerItemKinds.IsFolder(item.Kind))
            return Items.Count(candidate => candidate.FolderId == item.Id);

        return _childrenByParent.TryGetValue(item.Id, out var children)
            ? children.Count(candidate => !OutlinerItemKinds.IsFolder(candidate.Kind))
            : 0;
    }

    /// <summary>
    /// The item must be non-null here, because Kind is read first. A table with 3 rows and 4
    /// columns shows "3x4". Other items without a special case show their direct child count in
    /// invariant digits, or nothing when the count is 0.
    /// </summary>
    public string GetOutlinerStatsText(ImageItemViewModel item)
    {
        if (item.Kind == ImageItemViewModel.BoardObjectKind.Table)
            return $"{item.TableRowCount}x{item.TableColumnCount}";

        if (item.IsGauge) return item.GaugeSummary;
        if (item.Kind == ImageItemViewModel.BoardObjectKind.Interactive) return item.InteractiveStateDisplayName;

        var childCount = GetOutlinerDirectChildCount(item);
        return childCount <= 0 ? string.Empty : childCount.ToString(CultureInfo.InvariantCulture);
    }

    public string GetOutlinerStatsToolTip(ImageItemViewModel item)
    {
        if (item == null) return string.Empty;

        // The folder check runs first, so a folder never reaches the table, gauge or interactive
        // branches below.
        if (OutlinerItemKinds.IsFolder(item.Kind))
        {
            var folderChildren = Items.Where(candidate => candidate.FolderId == item.Id).ToList();
            if (folderChildren.Count == 0) return "Empty folder";
            var folderCount = folderChildren.Count(candidate => OutlinerItemKinds.IsFolder(candidate.Kind));
            var objectCount = folderChildren.Count - folderCount;
            // Subfolders are counted apart from other children. For example, two images and one
            // subfolder give "2 items, 1 folder".
            return $"{objectCount} item{(objectCount == 1 ? string.Empty : "s")}, {folderCount} folder{(folderCount == 1 ? string.Empty : "s")}";
        }

        if (item.Kind == ImageItemViewModel.BoardObjectKind.Table)
            return item.TableSummary;

        if (item.IsGauge)
            return item.GaugeSummary;

        if (item.Kind == ImageItemViewModel.BoardObjectKind.Interactive)
            return $"{item.InteractiveStyleDisplayName} · {item.InteractiveStateDisplayName}";

        var childCount = GetOutlinerDirectChildCount(item);
        // A count of 1 gives "1 child item" and a count of 5 gives "5 child items".
        return childCount <= 0
            ? string.Empty
            : $"{childCount} child item{(childCount == 1 ? string.Empty : "s")}";
    }

    public bool HasOutlinerIssue(ImageItemViewModel item)
    {
        // These are the same six conditions that GetOutlinerWarningToolTip reports. The ||
        // operator stops at the first match, so the duplicate-count cache may not be touched for
        // items that are already missing.
        return item != null && (item.IsMissing || item.IsUnsupported || HasOutlinerDuplicateNameIssue(item) || IsOutlinerEmptyFolder(item) || HasOutlinerHiddenSelectedIssue(item) || HasOutlinerLockedSelectedIssue(item));
    }

    /// <summary>
    /// The result has one line per issue, always in the same order, joined with newlines. It is an
    /// empty string when the item has no issue.
    /// </summary>
    public string GetOutlinerWarningToolTip(ImageItemViewModel item)
    {
        if (item == null) return string.Empty;

        var parts = new List<string>();
        if (item.IsMissing) parts.Add("Missing source");
        if (item.IsUnsupported) parts.Add("Unsupported source");
        var duplicateCount = GetOutlinerDuplicateNameCount(item);
        // The count includes the item itself, so two identically named items each show "Duplicate
        // name (2)".
        if (duplicateCount > 1) parts.Add($"Duplicate name ({duplicateCount})");
        if (IsOutlinerEmptyFolder(item)) parts.Add("Empty folder");
        if (HasOutlinerHiddenSelectedIssue(item)) parts.Add("Selected but hidden");
        if (HasOutlinerLockedSelectedIssue(item)) parts.Add("Selected but locked");
        return parts.Count == 0 ? string.Empty : string.Join("\n", parts);
    }

    /// <summary>
    /// Only folders that are empty when the snapshot is taken are removed. A folder that holds only
    /// empty folders survives one call and would be removed by a second call. The method returns
    /// how many folders it deleted.
    /// </summary>
    public int DeleteEmptyOutlinerFolders()
    {
        // ToList fixes the list of folders before Items is modified, so the removals below do not
        // change the sequence being looped over.
        var folders = Items.Where(item => OutlinerItemKinds.IsFolder(item.Kind) && !Items.Any(child => child.FolderId == item.Id)).ToList();
        if (folders.Count == 0) return 0;
        foreach (var folder in folders)
        {
            UnhookItem(folder);
            UnregisterItem(folder);
            Items.Remove(folder);
        }
        // Selection update, folder validation, row rebuild and dirty marking run once, after all
        // the removals rather than once per folder.
        UpdateSelection();
        ValidateOutlinerFolderState("DeleteEmptyFolders");
        RebuildOutlinerRows();
        MarkDirty();
        return folders.Count;
    }

    /// <summary>
    /// This replaces the current selection with every descendant of the item. For a folder, that is
    /// its contents, recursively and including subfolders; otherwise it is the _childrenByParent
    /// descendants. Distinct removes children that the walk yields more than once. When there are
    /// no targets, the method returns 0 and leaves the selection untouched.
    /// </summary>
    public int SelectOutlinerChildren(ImageItemViewModel item)
    {
        if (item == null) return 0;
        var targets = EnumerateSelectableOutlinerChildren(item).Where(child => child != null).Distinct().ToList();
        if (targets.Count == 0) return 0;

        ClearSelection();
        foreach (var child in targets)
            child.IsSelected = true;

        UpdateSelection();
        // The first target becomes the primary selection. An outliner row is selected only when
        // exactly one item was selected; with several targets the row is cleared to null.
        SetPrimarySelectionOnly(targets[0]);
        SelectedOutlinerRow = targets.Count == 1
            ? OutlinerRows.FirstOrDefault(row => row.Item.Id == targets[0].Id)
            : null;
        return targets.Count;
    }

    public bool RevealOutlinerParent(ImageItemViewModel item)
    {
        if (item == null) return false;

        // A FolderId that resolves to an existing folder takes priority. ParentId is used only
        // when there is no such folder, for example when the FolderId points at an unregistered
        // Id.
        ImageItemViewModel? target = null;
        if (item.FolderId is Guid folderId &&
            _byId.TryGetValue(folderId, out var folder) &&
            OutlinerItemKinds.IsFolder(folder.Kind))
        {
            target = folder;
        }
        else if (item.ParentId is Guid parentId &&
                 _byId.TryGetValue(parentId, out var parent))
        {
            target = parent;
        }

        if (target == null) return false;
        // Ancestors are expanded before the target is selected. The row lookup can still give null
        // if no row for the target is present.
        ExpandOutlinerAncestors(target);
        ClearSelection();
        target.IsSelected = true;
        UpdateSelection();
        SetPrimarySelectionOnly(target);
        SelectedOutlinerRow = OutlinerRows.FirstOrDefault(row => row.Item.Id == target.Id);
        return true;
    }

    /// <summary>
    /// Everything is hidden except the chosen items, the full toggle scope of any chosen folder,
    /// and the folder ancestors of every chosen item. Ancestors must stay visible because
    /// IsOutlinerEffectivelyVisible fails as soon as any ancestor is hidden. Nulls, duplicates and
    /// unregistered items are dropped, and if none remain, nothing changes.
    /// </summary>
    public void IsolateOutlinerItems(IEnumerable<ImageItemViewModel> items)
    {
        var selected = DistinctExistingOutlinerItems(items!).ToList();
        if (selected.Count == 0) return;

        var visibleIds = new HashSet<Guid>();
        foreach (var item in selected)
        {
            if (OutlinerItemKinds.IsFolder(item.Kind))
            {
                foreach (var descendant in EnumerateOutlinerToggleScope(item))
                    visibleIds.Add(descendant.Id);
            }
            else
            {
                visibleIds.Add(item.Id);
            }

            foreach (var ancestor in EnumerateOutlinerFolderAncestors(item))
                visibleIds.Add(ancestor.Id);
        }

        using var _ = BeginOutlinerReactionBatch(false);
        // Every item in Items is assigned, so items outside visibleIds are explicitly hidden.
        foreach (var item in Items)
            item.OutlinerVisible = visibleIds.Contains(item.Id);

        // These flags are set while the using scope is still open. They are therefore in place
        // before the batch is disposed at the end of the method.
        _outlinerReactionNeedsDirty = true;
        _outlinerReactionNeedsRebuild = true;
    }

    public void ShowAllOutlinerItems()
    {
        using var _ = BeginOutlinerReactionBatch(false);
        foreach (var item in Items)
            item.OutlinerVisible = true;

        _outlinerReactionNeedsDirty = true;
        _outlinerReactionNeedsRebuild = true;
    }

    /// <summary>
    /// The item is visible only if its own flag and every folder ancestor's flag are true. For
    /// example, a visible image inside a hidden folder returns false.
    /// </summary>
    public bool IsOutlinerEffectivelyVisible(ImageItemViewModel item)
    {
        if (!item.OutlinerVisible) return false;

        foreach (var ancestor in EnumerateOutlinerFolderAncestors(item))
        {
            if (!ancestor.OutlinerVisible) return false;
        }

        return true;
    }

    public bool IsOutlinerEffectivelySelectable(ImageItemViewModel item)
    {
        if (!item.OutlinerSelectable) return false;

        foreach (var ancestor in EnumerateOutlinerFolderAncestors(item))
        {
            if (!ancestor.OutlinerSelectable) return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike visibility and selectability, locking is inherited positively: a single locked
    /// ancestor makes the item effectively locked.
    /// </summary>
    public bool IsOutlinerEffectivelyLocked(ImageItemViewModel item)
    {
        if (item.Locked) return true;

        foreach (var ancestor in EnumerateOutlinerFolderAncestors(item))
        {
            if (ancestor.Locked) return true;
        }

        return false;
    }

    /// <summary>
    /// Each column receives the ancestor-aware predicate, not the item's raw flag.
    /// </summary>
    public bool? GetOutlinerVisibilityColumnState(ImageItemViewModel item)
        => GetOutlinerColumnState(item, IsOutlinerEffectivelyVisible);

    public bool? GetOutlinerSelectabilityColumnState(ImageItemViewModel item)
        => GetOutlinerColumnState(item, IsOutlinerEffectivelySelectable);

    public bool? GetOutlinerLockColumnState(ImageItemViewModel item)
        => GetOutlinerColumnState(item, IsOutlinerEffectivelyLocked);

    /// <summary>
    /// The new value is applied to the whole toggle scope of the item. Hiding also deselects every
    /// selected item in that scope and requests a selection refresh; showing changes no selection.
    /// </summary>
    public void SetOutlinerVisibilityState(ImageItemViewModel item, bool isVisible)
    {
        using var _ = BeginOutlinerReactionBatch(false);

        foreach (var target in EnumerateOutlinerToggleScope(item))
            target.OutlinerVisible = isVisible;

        if (!isVisible)
        {
            foreach (var hidden in EnumerateOutlinerToggleScope(item).Where(i => i.IsSelected))
                hidden.IsSelected = false;
            _outlinerReactionNeedsSelectionRefresh = true;
        }

        _outlinerReactionNeedsDirty = true;
        _outlinerReactionNeedsRebuild = true;
    }

    /// <summary>
    /// Targets are copied with ToList so the deselection pass reuses the same set. Making items
    /// unselectable also asks for a selection refresh and a selection presentation update.
    /// </summary>
    public void SetOutlinerSelectabilityState(ImageItemViewModel item, bool isSelectable)
    {
        using var _ = BeginOutlinerReactionBatch(false);
        var targets = EnumerateOutlinerToggleScope(item).ToList();
        foreach (var target in targets)
            target.OutlinerSelectable = isSelectable;

        if (!isSelectable)
        {
            foreach (var selected in targets.Where(i => i.IsSelected))
                selected.IsSelected = false;
            _outlinerReactionNeedsSelectionRefresh = true;
            _outlinerReactionNeedsSelectionPresentation = true;
        }

        _outlinerReactionNeedsDirty = true;
        _outlinerReactionNeedsRebuild = true;
    }

    /// <summary>
    /// Locking deselects the items in scope, while unlocking leaves the selection as it is. The
    /// selection presentation flag is set in both cases, unlike in the selectability toggle.
    /// </summary>
    public void SetOutlinerLockState(ImageItemViewModel item, bool isLocked)
    {
        using var _ = BeginOutlinerReactionBatch(false);
        var targets = EnumerateOutlinerToggleScope(item).ToList();
        foreach (var target in targets)
            target.Locked = isLocked;

        if (isLocked)
        {
            foreach (var selected in targets.Where(i => i.IsSelected))
                selected.IsSelected = false;
            _outlinerReactionNeedsSelectionRefresh = true;
        }

        _outlinerReactionNeedsDirty = true;
        _outlinerReactionNeedsRebuild = true;
        _outlinerReactionNeedsSelectionPresentation = true;
    }

    /// <summary>
    /// The filtering is lazy. An Id is marked as seen before the _byId check, so the first
    /// occurrence decides, and a null sequence yields nothing.
    /// </summary>
    private IEnumerable<ImageItemViewModel> DistinctExistingOutlinerItems(IEnumerable<ImageItemViewModel> items)
    {
        if (items == null) yield break;

        HashSet<Guid> seen = new();
        foreach (var item in items)
        {
            if (item == null) continue;
            if (!seen.Add(item.Id)) continue;
            if (!_byId.ContainsKey(item.Id)) continue;
            yield return item;
        }
    }

    /// <summary>
    /// This is a depth-first walk that yields subfolders as well as objects. For folders, Items is
    /// rescanned for each folder popped, and seenFolders stops a folder from being expanded twice,
    /// even if FolderId links form a cycle.
    /// </summary>
    private IEnumerable<ImageItemViewModel> EnumerateSelectableOutlinerChildren(ImageItemViewModel item)
    {
        if (OutlinerItemKinds.IsFolder(item.Kind))
        {
            Stack<Guid> stack = new();
            HashSet<Guid> seenFolders = new();
            stack.Push(item.Id);
            seenFolders.Add(item.Id);

            while (stack.Count > 0)
            {
                var folderId = stack.Pop();
                foreach (var child in Items.Where(candidate => candidate.FolderId == folderId))
                {
                    yield return child;
                    if (OutlinerItemKinds.IsFolder(child.Kind) && seenFolders.Add(child.Id))
                        stack.Push(child.Id);
                }
            }
            yield break;
        }

        // For non-folder items, seenParents keeps each Id from being expanded more than once. A
        // child listed under two parents is still yielded twice, and SelectOutlinerChildren
        // removes the duplicate with Distinct.
        Stack<Guid> childStack = new();
        childStack.Push(item.Id);
        HashSet<Guid> seenParents = new() { item.Id };
        while (childStack.Count > 0)
        {
            var parentId = childStack.Pop();
            if (!_childrenByParent.TryGetValue(parentId, out var children)) continue;
            foreach (var child in children)
            {
                yield return child;
                if (seenParents.Add(child.Id))
                    childStack.Push(child.Id);
            }
        }
    }

    /// <summary>
    /// Every folder ancestor is expanded, and so is the item itself when it is a folder, so its
    /// contents are opened as well.
    /// </summary>
    private void ExpandOutlinerAncestors(ImageItemViewModel item)
    {
        foreach (var ancestor in EnumerateOutlinerFolderAncestors(item))
            ancestor.OutlinerExpanded = true;
        if (OutlinerItemKinds.IsFolder(item.Kind)) item.OutlinerExpanded = true;
    }

    public ObservableCollection<OutlinerRowViewModel> OutlinerRows => _outlinerRows;

    public OutlinerRowViewModel? SelectedOutlinerRow
    {
        get => _selectedOutlinerRow;
        set => SetField(ref _selectedOutlinerRow, value);
    }

    /// <summary>
    /// This holds the raw typed text, with null stored as an empty string.
    /// </summary>
    public string OutlinerSearchInput
    {
        get => _outlinerSearchInput;
        set
        {
            var normalizedInput = value ?? string.Empty;
            if (!SetField(ref _outlinerSearchInput, normalizedInput)) return;

            // Input is pending when its trimmed form differs from the committed text. For example,
            // with "cat" committed, typing "cat " is not pending, so the debouncer is cancelled
            // and no rebuild happens.
            var isPending = !string.Equals(normalizedInput.Trim(), _outlinerSearchText, StringComparison.Ordinal);
            IsOutlinerSearchPending = isPending;
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
            if (!isPending)
            {
                _outlinerSearchDebouncer.Cancel();
                return;
            }

            // Each new keystroke re-arms the debouncer, so ApplyPendingOutlinerSearch runs only
            // after typing pauses.
            _outlinerSearchDebouncer.Debounce(ApplyPendingOutlinerSearch);
        }
    }

    /// <summary>
    /// The committed text is trimmed and drives the row filter.
    /// </summary>
    public string OutlinerSearchText
    {
        get => _outlinerSearchText;
        set
        {
            var normalizedText = value?.Trim() ?? string.Empty;
            if (!SetField(ref _outlinerSearchText, normalizedText)) return;
            // The backing field is written directly and the change is raised by hand. Going
            // through the OutlinerSearchInput setter instead would start another debounce.
            if (!string.Equals(_outlinerSearchInput, normalizedText, StringComparison.Ordinal))
            {
                _outlinerSearchInput = normalizedText;
                Raise(nameof(OutlinerSearchInput));
            }

            // Committing always clears the pending state before the rows are rebuilt with the new
            // text.
            IsOutlinerSearchPending = false;
            RebuildOutlinerRows();
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
        }
    }

    public bool IsOutlinerSearchPending
    {
        get => _isOutlinerSearchPending;
        private set => SetField(ref _isOutlinerSearchPending, value);
    }

    /// <summary>
    /// This value comes from a constant and has no setter.
    /// </summary>
    public int OutlinerSearchDelayMs
    {
        get => DefaultOutlinerSearchDelayMs;
    }

    public double LastOutlinerRebuildDurationMs
    {
        get => _lastOutlinerRebuildDurationMs;
        // Negative durations are clamped to 0, and values are rounded to two decimals, so 4.567 is
        // stored as 4.57.
        private set => SetField(
            ref _lastOutlinerRebuildDurationMs,
            Math.Round(Math.Max(0, value), 2));
    }

    public int OutlinerRebuildCount
    {
        get => _outlinerRebuildCount;
        private set => SetField(
            ref _outlinerRebuildCount,
            Math.Max(0, value));
    }

    public int PeakVisibleOutlinerRowCount
    {
        get => _peakVisibleOutlinerRowCount;
        private set => SetField(
            ref _peakVisibleOutlinerRowCount,
            Math.Max(0, value));
    }

    /// <summary>
    /// The rebuild time is displayed with one decimal, although it is stored with two.
    /// </summary>
    public string OutlinerPerformanceSummary
    {
        get
        {
            return $"Rows {VisibleOutlinerRowCount}/{TotalOutlinerItemCount} · " +
                   $"rebuild {LastOutlinerRebuildDurationMs:0.0} ms · " +
                    $"peak {PeakVisibleOutlinerRowCount}";
        }
    }

    /// <summary>
    /// The preferences are copied into the backing fields, not through the properties, so no
    /// rebuild or change notification happens here. If an exception occurs partway, it is
    /// swallowed, and the fields assigned before it keep their new values.
    /// </summary>
    private void TryLoadOutlinerUiPreferences()
    {
        try
        {
            var prefs = UserPreferencesService.Current;
            // The stored bool is mapped to Alphabetical when true and to Manual when false.
            _outlinerSortMode = prefs.OutlinerSortAlphabetically
                ? OutlinerSortMode.Alphabetical
                : OutlinerSortMode.Manual;
            _outlinerShowImages = prefs.OutlinerShowImages;
            _outlinerShowAudio = prefs.OutlinerShowAudio;
            _outlinerShowText = prefs.OutlinerShowText;
            _outlinerShowEmpty = prefs.OutlinerShowEmpty;
            _outlinerShowFlow = prefs.OutlinerShowFlow;
            _outlinerShowGroups = prefs.OutlinerShowGroups;
            _outlinerShowNotes = prefs.OutlinerShowNotes;
            _outlinerShowStrokes = prefs.OutlinerShowStrokes;
            _outlinerShowIcons = prefs.OutlinerShowIcons;
            _outlinerShowFolders = prefs.OutlinerShowFolders;
        }
        catch { }
    }

    /// <summary>
    /// Only values that differ from the stored preferences are written, and Save is called only
    /// when at least one of them changed. Any exception is swallowed.
    /// </summary>
    private void TrySaveOutlinerUiPreferences()
    {
        try
        {
            var prefs = UserPreferencesService.Current;
            var changed = false;
            // Sort modes other than Alphabetical are all persisted as false.
            var alphabetical = _outlinerSortMode == OutlinerSortMode.Alphabetical;
            if (prefs.OutlinerSortAlphabetically != alphabetical)
            {
                prefs.OutlinerSortAlphabetically = alphabetical;
                changed = true;
            }
            if (prefs.OutlinerShowImages != _outlinerShowImages)
            {
                prefs.OutlinerShowImages = _outlinerShowImages;
                changed = true;
            }
            if (prefs.OutlinerShowAudio != _outlinerShowAudio)
            {
                prefs.OutlinerShowAudio = _outlinerShowAudio;
                changed = true;
            }
            if (prefs.OutlinerShowText != _outlinerShowText)
            {
                prefs.OutlinerShowText = _outlinerShowText;
                changed = true;
            }
            if (prefs.OutlinerShowEmpty != _outlinerShowEmpty)
            {
                prefs.OutlinerShowEmpty = _outlinerShowEmpty;
                changed = true;
            }
            if (prefs.OutlinerShowFlow != _outlinerShowFlow)
            {
                prefs.OutlinerShowFlow = _outlinerShowFlow;
                changed = true;
            }
            if (prefs.OutlinerShowGroups != _outlinerShowGroups)
            {
                prefs.OutlinerShowGroups = _outlinerShowGroups;
                changed = true;
            }
            if (prefs.OutlinerShowNotes != _outlinerShowNotes)
            {
                prefs.OutlinerShowNotes = _outlinerShowNotes;
                changed = true;
            }
            if (prefs.OutlinerShowStrokes != _outlinerShowStrokes)
            {
                prefs.OutlinerShowStrokes = _outlinerShowStrokes;
                changed = true;
            }
            if (prefs.OutlinerShowIcons != _outlinerShowIcons)
            {
                prefs.OutlinerShowIcons = _outlinerShowIcons;
                changed = true;
            }
            if (prefs.OutlinerShowFolders != _outlinerShowFolders)
            {
                prefs.OutlinerShowFolders = _outlinerShowFolders;
                changed = true;
            }
            if (changed)
                UserPreferencesService.Save();
        }
        catch { }
    }

    /// <summary>
    /// Setting the same value returns early. A real change rebuilds the rows and refreshes the
    /// filter summary properties, and the other filter toggles below follow the same pattern.
    /// </summary>
    public bool OutlinerShowSelectionOnly
    {
        get => _outlinerShowSelectionOnly;
        set
        {
            if (!SetField(ref _outlinerShowSelectionOnly, value)) return;
            RebuildOutlinerRows();
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
        }
    }

    public bool OutlinerShowLockedOnly
    {
        get => _outlinerShowLockedOnly;
        set
        {
            if (!SetField(ref _outlinerShowLockedOnly, value)) return;
            RebuildOutlinerRows();
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
        }
    }

    public bool OutlinerShowIssuesOnly
    {
        get => _outlinerShowIssuesOnly;
        set
        {
            if (!SetField(ref _outlinerShowIssuesOnly, value)) return;
            RebuildOutlinerRows();
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
        }
    }

    public bool OutlinerShowHiddenOnly
    {
        get => _outlinerShowHiddenOnly;
        set
        {
            if (!SetField(ref _outlinerShowHiddenOnly, value)) return;
            RebuildOutlinerRows();
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
        }
    }

    public bool OutlinerShowPinnedOnly
    {
        get => _outlinerShowPinnedOnly;
        set
        {
            if (!SetField(ref _outlinerShowPinnedOnly, value)) return;
            RebuildOutlinerRows();
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
        }
    }

    /// <summary>
    /// Null becomes empty and the text is trimmed before comparison, so "  a " and "a" count as the
    /// same value and do not trigger a second rebuild.
    /// </summary>
    public string OutlinerFolderFilterText
    {
        get => _outlinerFolderFilterText;
        set
        {
            var normalizedValue = value?.Trim() ?? string.Empty;
            if (!SetField(ref _outlinerFolderFilterText, normalizedValue)) return;
            RebuildOutlinerRows();
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
        }
    }
}
