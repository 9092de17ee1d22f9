/*
 * Keeps the board's outliner panel in step with its items: filter and sort properties, inline
 * rename, generated item names, the parent and child lookup tables, and the list of visible rows.
 * Filter and sort setters call RebuildOutlinerRows, which builds rows depth first from the root
 * nodes and merges them into _outlinerRows. It then renumbers ProjectionIndex, refills
 * _outlinerRowByItemId, restores the selected row and raises the count and summary properties.
 * RegisterItem and UnregisterItem update _byId, _parentById, _childrenByParent and _lastPos one
 * item at a time, while RebuildHierarchyFromItems rebuilds them all from Items. Reaction batches
 * collect follow-up work in flags and run it once, when the outermost batch ends.
 */
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using InRef.Services;
using SharpDX;
using PixelFormat = System.Windows.Media.PixelFormat;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using InRef.Foundation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using IOPath = System.IO.Path;
using InRef.Collaboration.Protocol;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace InRef.ViewModels;

public sealed partial class BoardViewModel : ObservableObject, IColorPaletteHost
{
    public string? OutlinerTagFilterText
    {
        get => _outlinerTagFilterText;
        set
        {
            // A null or padded value is stored trimmed, so "tag" and " tag " are the same filter
            // and a change that only adds whitespace causes no rebuild.
            var normalized = value?.Trim() ?? string.Empty;
            if (!SetField(ref _outlinerTagFilterText, normalized))
                return;

            // The rebuild runs before the notifications so the summary and empty-state text read
            // the new row counts.
            RebuildOutlinerRows();
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
        }
    }

    public OutlinerSortMode OutlinerSortModeValue
    {
        get => _outlinerSortMode;
        set
        {
            if (!SetField(ref _outlinerSortMode, value))
                return;

            RebuildOutlinerRows();
            // OutlinerSortAlphabetically is derived from the mode, so it is raised here. Unlike
            // the tag filter, a sort change is also saved to the UI preferences.
            Raise(nameof(OutlinerSortAlphabetically));
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
            TrySaveOutlinerUiPreferences();
        }
    }

    public bool OutlinerSortAlphabetically
    {
        get => OutlinerSortModeValue == OutlinerSortMode.Alphabetical;
        // Setting false always picks Manual, whatever non-alphabetical mode was set before.
        set => OutlinerSortModeValue = value
            ? OutlinerSortMode.Alphabetical
            : OutlinerSortMode.Manual;
    }

    public bool OutlinerShowImages
    {
        get => _outlinerShowImages;
        // Each kind toggle passes its field by reference and its own property name to
        // SetOutlinerKindFilter, so every kind filter is applied the same way.
        set => SetOutlinerKindFilter(ref _outlinerShowImages, value, nameof(OutlinerShowImages));
    }

    public bool OutlinerShowAudio
    {
        get => _outlinerShowAudio;
        set => SetOutlinerKindFilter(ref _outlinerShowAudio, value, nameof(OutlinerShowAudio));
    }

    public bool OutlinerShowText
    {
        get => _outlinerShowText;
        set => SetOutlinerKindFilter(ref _outlinerShowText, value, nameof(OutlinerShowText));
    }

    public bool OutlinerShowEmpty
    {
        get => _outlinerShowEmpty;
        set => SetOutlinerKindFilter(ref _outlinerShowEmpty, value, nameof(OutlinerShowEmpty));
    }

    public bool OutlinerShowFlow
    {
        get => _outlinerShowFlow;
        set => SetOutlinerKindFilter(ref _outlinerShowFlow, value, nameof(OutlinerShowFlow));
    }

    public bool OutlinerShowGroups
    {
        get => _outlinerShowGroups;
        set => SetOutlinerKindFilter(ref _outlinerShowGroups, value, nameof(OutlinerShowGroups));
    }

    public bool OutlinerShowNotes
    {
        get => _outlinerShowNotes;
        set => SetOutlinerKindFilter(ref _outlinerShowNotes, value, nameof(OutlinerShowNotes));
    }

    public bool OutlinerShowStrokes
    {
        get => _outlinerShowStrokes;
        set => SetOutlinerKindFilter(ref _outlinerShowStrokes, value, nameof(OutlinerShowStrokes));
    }

    public bool OutlinerShowIcons
    {
        get => _outlinerShowIcons;
        set => SetOutlinerKindFilter(ref _outlinerShowIcons, value, nameof(OutlinerShowIcons));
    }

    public bool OutlinerShowFolders
    {
        get => _outlinerShowFolders;
        set => SetOutlinerKindFilter(ref _outlinerShowFolders, value, nameof(OutlinerShowFolders));
    }

    /// <summary>
    /// Visible counts projected rows and total counts every board item; OutlinerFilterSummary shows
    /// them as "visible/total", for example "3/10 visible".
    /// </summary>
    public int VisibleOutlinerRowCount => OutlinerRows.Count;
    public int TotalOutlinerItemCount => Items.Count;

    public bool HasOutlinerRestrictiveFilter
    {
        get
        {
            // While a search is pending, the text typed in the box counts instead of the applied
            // search, so the filter state matches what the user sees. Alphabetical sorting does
            // not count as restrictive here; HasOutlinerActiveFilter adds it.
            var searchText = IsOutlinerSearchPending ? OutlinerSearchInput : OutlinerSearchText;
            return !string.IsNullOrWhiteSpace(searchText)
                || OutlinerShowSelectionOnly
                || OutlinerShowLockedOnly
            || OutlinerShowIssuesOnly
            || OutlinerShowHiddenOnly
                || OutlinerShowPinnedOnly
                || !string.IsNullOrWhiteSpace(OutlinerFolderFilterText)
                || !string.IsNullOrWhiteSpace(OutlinerTagFilterText)
                || HasActiveOutlinerKindFilter;
        }
    }

    public bool HasOutlinerActiveFilter => HasOutlinerRestrictiveFilter || OutlinerSortAlphabetically;

    public bool HasActiveOutlinerKindFilter => !AreAllOutlinerKindsEnabled();

    public string OutlinerFilterSummary
    {
        get
        {
            var parts = new List<string>();
            // Example: pending search "cat", locked-only on, A-Z sort, 2 of 10 rows shown gives
            // "2/10 visible · search: cat, locked, sort: A-Z, pending".
            var searchText = IsOutlinerSearchPending ? OutlinerSearchInput?.Trim() : OutlinerSearchText;
            if (!string.IsNullOrWhiteSpace(searchText))
                parts.Add($"search: {searchText}");
            if (OutlinerShowSelectionOnly)
                parts.Add("selected");
            if (OutlinerShowLockedOnly)
                parts.Add("locked");
            if (OutlinerShowIssuesOnly)
                parts.Add("issues");
            if (OutlinerShowHiddenOnly)
                parts.Add("hidden");
            if (OutlinerShowPinnedOnly)
                parts.Add("favorites");
            if (!string.IsNullOrWhiteSpace(OutlinerFolderFilterText))
                parts.Add($"folder: {OutlinerFolderFilterText}");
            if (!string.IsNullOrWhiteSpace(OutlinerTagFilterText))
                parts.Add($"tag: {OutlinerTagFilterText}");
            if (HasActiveOutlinerKindFilter)
                parts.Add($"types: {GetEnabledOutlinerKindSummary()}");
            if (OutlinerSortAlphabetically)
                parts.Add("sort: A-Z");
            if (IsOutlinerSearchPending)
                parts.Add("pending");

            if (parts.Count == 0)
                return $"{VisibleOutlinerRowCount}/{TotalOutlinerItemCount} visible";

            return $"{VisibleOutlinerRowCount}/{TotalOutlinerItemCount} visible · {string.Join(", ", parts)}";
        }
    }

    /// <summary>
    /// Only restrictive filters choose the "no match" text, so an empty board sorted A-Z still says
    /// it has no items.
    /// </summary>
    public string OutlinerEmptyStateText => HasOutlinerRestrictiveFilter
        ? "No outliner items match the current filters."
        : "This board does not have any outliner items yet.";

    public Guid? OutlinerRenamingItemId
    {
        get => _outlinerRenamingItemId;
        private set => SetField(ref _outlinerRenamingItemId, value);
    }

    /// <summary>Start inline rename for an outliner row. Does not change selection.</summary>
    public void BeginOutlinerRename(OutlinerRowViewModel? row)
    {
        // Locked items cannot enter rename. Calling again for the item already being renamed
        // returns early, so the original name from the first call is kept.
        if (row?.Item == null || IsOutlinerEffectivelyLocked(row.Item))
            return;
        if (OutlinerRenamingItemId == row.Item.Id)
            return;
        OutlinerRenamingItemId = row.Item.Id;
        _outlinerRenameOriginalName = row.Item.Name;
        UpdateOutlinerRenamingFlags();
    }

    /// <summary>Apply display name from the inline edit box. Empty clears the name.</summary>
    public void CommitOutlinerRename(string? newDisplayName)
    {
        if (OutlinerRenamingItemId == null)
            return;
        // If the id index has no entry, Items is searched directly; if the item is gone from both,
        // the rename is cancelled.
        if (!_byId.TryGetValue(OutlinerRenamingItemId.Value, out var item))
        {
            item = Items.FirstOrDefault(x => x.Id == OutlinerRenamingItemId.Value)!;
            if (item == null)
            {
                CancelOutlinerRename();
                return;
            }
        }

        // The lock is checked again on commit because the item may have become locked during the
        // edit.
        if (IsOutlinerEffectivelyLocked(item))
        {
            CancelOutlinerRename();
            return;
        }

        // Blank input clears Name. If the item had a non-blank Name when the rename began, any
        // other text is written. If Name was blank, text is written only when it differs from
        // DisplayName. Example: blank Name, DisplayName "Image", commit "Image" leaves Name empty.
        var trimmed = (newDisplayName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            item.Name = "";
        else if (!string.IsNullOrWhiteSpace(_outlinerRenameOriginalName)
                 || !string.Equals(trimmed, item.DisplayName, StringComparison.Ordinal))
            item.Name = trimmed;

        OutlinerRenamingItemId = null;
        _outlinerRenameOriginalName = null;
        UpdateOutlinerRenamingFlags();
    }

    public void CancelOutlinerRename()
    {
        OutlinerRenamingItemId = null;
        _outlinerRenameOriginalName = null;
        UpdateOutlinerRenamingFlags();
    }

    private void UpdateOutlinerRenamingFlags()
    {
        var id = OutlinerRenamingItemId;
        // Every row's IsRenaming flag is set, so at most the one row whose item id matches shows
        // the edit box. An exception from one row is caught, and the loop goes on to the remaining
        // rows.
        foreach (var row in OutlinerRows)
        {
            try
            {
                row.IsRenaming = id.HasValue && row.Item?.Id == id.Value;
            }
            catch
            {
            }
        }
    }

    internal bool IsRebuildingOutliner => _rebuildingOutliner;

    /// <summary>Assigns the next generated name (stem + "_" + an at least three-digit sequence, e.g. "Image_001"). Sequence numbers only grow, so generated names are not reused.</summary>
    public void EnsureGeneratedSceneItemName(ImageItemViewModel? item)
    {
        if (item == null)
        {
            return;
        }

        // A note with no NoteText gets its title text copied in before it is named.
        if (item.IsNote && item.NoteText == null)
        {
            item.NoteText = item.NoteTitleText;
        }

        // A blank Name takes the kind's default stem, cleaned up. Otherwise the stem is the first
        // non-blank line of Name, with CR treated as a line break. Name is not blank in that
        // branch, so First always finds a line.
        var stem = string.IsNullOrWhiteSpace(item.Name)
            ? SanitizeSceneItemNameStem(OutlinerItemKinds.GetDefaultGeneratedNameStem(item))
            : item.Name.Replace('\r', '\n').Split('\n', StringSplitOptions.None).First(line => !string.IsNullOrWhiteSpace(line)).Trim();

        // A stem that already looks generated, such as "Image_004", is cut back to "Image", so
        // renaming gives the next "Image_NNN" and not "Image_004_001".
        if (TrySplitGeneratedSceneItemName(stem, out var baseName, out _))
        {
            stem = baseName;
        }

        item.Name = BuildNextGeneratedSceneItemName(stem);
    }

    private static bool TrySplitGeneratedSceneItemName(string name, out string stem, out BigInteger suffix)
    {
        stem = name;
        suffix = 0;
        // A split needs an underscore after the first character, followed only by ASCII digits, at
        // least three of them. "Photo_0012" gives stem "Photo" and suffix 12; "Photo_12" and
        // "_123" do not split. BigInteger lets any run of digits parse without overflow.
        var separator = name.LastIndexOf('_');
        if (separator <= 0 || name.Length - separator - 1 < 3)
        {
            return false;
        }

        var digits = name[(separator + 1)..];
        if (!digits.All(ch => ch is >= '0' and <= '9')
            || !BigInteger.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out suffix))
        {
            return false;
        }

        stem = name[..separator];
        return true;
    }

    private string BuildNextGeneratedSceneItemName(string stem)
    {
        // A stem never seen before starts at 0, so its first name is "stem_001". D3 pads to three
        // digits, and larger numbers such as 1234 print in full.
        _generatedNameHighWatermarks.TryGetValue(stem, out var currentHigh);
        var next = currentHigh + 1;
        _generatedNameHighWatermarks[stem] = next;
        return stem + "_" + next.ToString("D3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Raises the stem's high watermark to the highest suffix seen and never lowers it. After a
    /// board with "Image_007" loads, the next generated name is "Image_008", even if that item is
    /// later deleted.
    /// </summary>
    private void ObserveGeneratedSceneItemName(ImageItemViewModel item)
    {
        var name = item.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name)
            || !TrySplitGeneratedSceneItemName(name, out var stem, out var suffix))
        {
            return;
        }

        _generatedNameHighWatermarks.TryGetValue(stem, out var currentHigh);
        if (suffix > currentHigh)
        {
            _generatedNameHighWatermarks[stem] = suffix;
        }
    }

    private static string SanitizeSceneItemNameStem(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Item";
        }

        // Each run of characters that are not letters or digits becomes one underscore, and
        // underscores at either end are trimmed. "  my  photo!! " becomes "my_photo". If nothing
        // is left, "Item" is used. IsLetterOrDigit is Unicode-aware, so non-ASCII letters are
        // kept.
        var sanitized = new StringBuilder(value.Length);
        var previousWasSeparator = false;
        foreach (var ch in value.Trim())
        {
            if (char.IsLetterOrDigit(ch))
            {
                sanitized.Append(ch);
                previousWasSeparator = false;
                continue;
            }

            if (!previousWasSeparator)
            {
                sanitized.Append('_');
                previousWasSeparator = true;
            }
        }

        var normalized = sanitized.ToString().Trim('_');
        return string.IsNullOrWhiteSpace(normalized) ? "Item" : normalized;
    }

    public void RebuildHierarchyFromItems()
    {
        _byId.Clear();
        _parentById.Clear();
        _childrenByParent.Clear();
        _lastPos.Clear();

        // The first pass fills the id index so the second pass can check parents in any item
        // order. Missing ids are assigned before they are used as keys.
        foreach (var x in Items)
        {
            EnsureValidId(x);
            _byId[x.Id] = x;
            _parentById[x.Id] = x.ParentId;
            _lastPos[x.Id] = (x.X, x.Y);
        }

        foreach (var x in Items)
        {
            // Items whose ParentId points to no loaded item keep that ParentId but are listed
            // under no parent.
            if (x.ParentId != null && _byId.ContainsKey(x.ParentId.Value))
            {
                if (!_childrenByParent.TryGetValue(x.ParentId.Value, out var list))
                    _childrenByParent[x.ParentId.Value] = list = new();
                list.Add(x);
            }
        }
        if (_bulkLoadDepth > 0)
        {
            // Mid bulk load: the outliner refresh is deferred until the load finishes.
            _bulkLoadNeedsRefresh = true;
        }
        else
        {
            // Folder-state validation only logs problems; after it, the rows are rebuilt from the
            // new tables.
            ValidateOutlinerFolderState("RebuildHierarchyFromItems");
            RebuildOutlinerRows();
        }
    }

    /// <summary>
    /// Yields the item itself first. For a folder it then yields every member reached through
    /// FolderId, at any depth, using a stack. The visited set skips repeats and stops folder
    /// cycles. Each folder popped scans all of Items, so the cost grows with items times folders.
    /// </summary>
    private IEnumerable<ImageItemViewModel> EnumerateOutlinerToggleScope(ImageItemViewModel item)
    {
        yield return item;
        if (!OutlinerItemKinds.IsFolder(item.Kind)) yield break;
        var queue = new Stack<Guid>();
        var visited = new HashSet<Guid> { item.Id };
        queue.Push(item.Id);
        while (queue.Count > 0)
        {
            var folderId = queue.Pop();
            foreach (var member in Items.Where(i => i.FolderId == folderId))
            {
                if (!visited.Add(member.Id)) continue;
                yield return member;
                if (OutlinerItemKinds.IsFolder(member.Kind)) queue.Push(member.Id);
            }
        }
    }

    private IEnumerable<ImageItemViewModel> EnumerateOutlinerFolderAncestors(ImageItemViewModel item)
    {
        if (!item.FolderId.HasValue) return Array.Empty<ImageItemViewModel>();
        return EnumerateOutlinerFolderAncestors(item.FolderId.Value);
    }

    /// <summary>
    /// Walks FolderId upward, nearest folder first. It stops at a repeated id, an id not in _byId,
    /// or an item that is not a folder.
    /// </summary>
    private IEnumerable<ImageItemViewModel> EnumerateOutlinerFolderAncestors(Guid firstFolderId)
    {
        var seen = new HashSet<Guid>();
        Guid? currentId = firstFolderId;
        while (currentId.HasValue && seen.Add(currentId.Value) && _byId.TryGetValue(currentId.Value, out var folder))
        {
            if (!OutlinerItemKinds.IsFolder(folder.Kind)) break;
            yield return folder;
            currentId = folder.FolderId;
        }
    }

    /// <summary>
    /// A non-folder returns its own state. A folder returns true or false when it and all its
    /// descendants agree, and null as soon as one differs. Example: a visible folder with one
    /// hidden child gives null for visibility.
    /// </summary>
    private bool? GetOutlinerColumnState(ImageItemViewModel item, Func<ImageItemViewModel, bool> stateSelector)
    {
        if (!OutlinerItemKinds.IsFolder(item.Kind))
            return stateSelector(item);

        bool? aggregate = stateSelector(item);
        foreach (var descendant in EnumerateOutlinerToggleScope(item).Skip(1))
        {
            var state = stateSelector(descendant);
            if (aggregate == null) aggregate = state;
            else if (aggregate != state) return null;
        }

        return aggregate;
    }

    private IDisposable BeginOutlinerReactionBatch(bool deferRebuild = false)
    {
        // deferRebuild is OR-ed into a flag that stays set until the outermost batch flushes, so
        // one nested request to defer defers the whole rebuild. Each call must be paired with
        // EndOutlinerReactionBatch.
        _outlinerReactionDeferRebuild |= deferRebuild;
        _outlinerReactionBatchDepth++;
        return new OutlinerReactionBatch(this);
    }

    private void EndOutlinerReactionBatch()
    {
        // The guard stops the depth from going below zero on an extra End call. Only the end of
        // the outermost batch carries on to the flush.
        if (_outlinerReactionBatchDepth > 0)
        {
            _outlinerReactionBatchDepth--;
        }

        if (_outlinerReactionBatchDepth > 0)
        {
            return;
        }

        // The flags are copied and cleared before any action runs, so work started by those
        // actions records new flags instead of being lost in the clear. Actions run in a fixed
        // order: mark dirty, refresh selection, rebuild rows, notify presentation, then flush
        // pending auto-arrange groups.
        var dirty = _outlinerReactionNeedsDirty;
        var refreshSelection = _outlinerReactionNeedsSelectionRefresh;
        var rebuild = _outlinerReactionNeedsRebuild;
        var selectionPresentation = _outlinerReactionNeedsSelectionPresentation;
        var deferRebuild = _outlinerReactionDeferRebuild;
        _outlinerReactionNeedsDirty = false;
        _outlinerReactionNeedsSelectionRefresh = false;
        _outlinerReactionNeedsRebuild = false;
        _outlinerReactionNeedsSelectionPresentation = false;
        _outlinerReactionDeferRebuild = false;

        if (dirty)
        {
            MarkDirty();
        }

        if (refreshSelection)
        {
            UpdateSelection();
        }

        if (rebuild)
        {
            void rebuildAfterBatch()
            {
                ValidateOutlinerFolderState("OutlinerReactionBatch");
                RebuildOutlinerRows();
            }

            // A deferred rebuild goes through the debouncer, so a burst of batches results in a
            // single rebuild.
            if (deferRebuild)
                _outlinerMutationDebouncer.Debounce(rebuildAfterBatch);
            else
                rebuildAfterBatch();
        }

        if (selectionPresentation)
        {
            SelectionPresentationChanged?.Invoke();
        }

        FlushPendingAutoArrangeGroups();
    }


    private static void EnsureValidId(ImageItemViewModel it)
    {
        if (it.Id == Guid.Empty)
            it.Id = Guid.NewGuid();
    }

    private void EnsureOutlinerMetadataDefaults(ImageItemViewModel it)
    {
        // New items get the next manual sort index. The counter stops at int.MaxValue, so any
        // later items all share that index.
        if (!it.OutlinerSortIndex.HasValue)
        {
            it.OutlinerSortIndex = _nextOutlinerSortIndex;
            if (_nextOutlinerSortIndex < int.MaxValue)
                _nextOutlinerSortIndex++;
        }

        it.OutlinerTagText = it.OutlinerTagText;
    }

    private void RegisterItem(ImageItemViewModel it)
    {
        // Registers one item without rescanning the list. The issue name counts are invalidated
        // because the set of names changes.
        InvalidateOutlinerIssueNameCounts();
        it.Owner = this;
        _byId[it.Id] = it;
        _parentById[it.Id] = it.ParentId;
        _lastPos[it.Id] = (it.X, it.Y);
        // A selected item joins the selection set, and its name, Z and sort index move the
        // counters past it. Example: sort index 41 makes the next index at least 42.
        if (it.IsSelected) _selectedItems.Add(it);
        ObserveGeneratedSceneItemName(it);
        ObserveZ(it.Z);
        if (it.OutlinerSortIndex.HasValue)
        {
            var next = it.OutlinerSortIndex.Value == int.MaxValue
                ? int.MaxValue
                : it.OutlinerSortIndex.Value + 1;
            _nextOutlinerSortIndex = Math.Max(_nextOutlinerSortIndex, next);
        }

        // The item is linked as a child only if its parent is already registered. Children
        // registered before their parent are not linked here, while RebuildHierarchyFromItems
        // links them in any order.
        if (it.ParentId != null && _byId.ContainsKey(it.ParentId.Value))
        {
            if (!_childrenByParent.TryGetValue(it.ParentId.Value, out var list))
                _childrenByParent[it.ParentId.Value] = list = new();
            if (!list.Contains(it)) list.Add(it);
        }
    }

    private void UnregisterItem(ImageItemViewModel it)
    {
        InvalidateOutlinerIssueNameCounts();
        // Folder members are moved up one level before the folder's own entries are removed.
        if (OutlinerItemKinds.IsFolder(it.Kind)) RehomeFolderMembersOnDelete(it);
        // Owner is cleared only when this board is the owner.
        if (ReferenceEquals(it.Owner, this)) it.Owner = null;
        _byId.Remove(it.Id);
        _lastPos.Remove(it.Id);
        _selectedItems.Remove(it);
        _outlinerRowByItemId.Remove(it.Id);
        // The parent recorded in _parentById is used to drop the item from that parent's child
        // list, even if ParentId has changed since.
        if (_parentById.TryGetValue(it.Id, out var p) && p != null && _childrenByParent.TryGetValue(p.Value, out var alist))
            alist.Remove(it);
        _parentById.Remove(it.Id);
        if (_childrenByParent.TryGetValue(it.Id, out var children))
        {
            // Children are read from a copy because setting ParentId may change the list while it
            // is being read.
            foreach (var c in children.ToArray())
                c.ParentId = null;
            _childrenByParent.Remove(it.Id);
        }
    }

    /// <summary>
    /// Each member whose FolderId is the deleted folder moves to the folder's own FolderId, which
    /// is null for a root folder. Ids in removingIds are skipped because they are being deleted
    /// too.
    /// </summary>
    private void RehomeFolderMembersOnDelete(ImageItemViewModel folder, HashSet<Guid>? removingIds = null)
    {
        if (!OutlinerItemKinds.IsFolder(folder.Kind))
        {
            return;
        }

        foreach (var member in Items.ToArray())
        {
            if (ReferenceEquals(member, folder) || member.FolderId != folder.Id)
            {
                continue;
            }

            // Members removed along with the folder are left alone; survivors move to the folder's own parent.
            if (removingIds != null && removingIds.Contains(member.Id))
            {
                continue;
            }

            member.FolderId = folder.FolderId;
        }
    }

    private void ValidateOutlinerFolderState(string context)
        => OutlinerFolderRegressionChecks.LogIfBroken(Items, context);

    private void RebuildOutlinerRows()
    {
        // A call made during a rebuild only sets the pending flag. The finally block then runs one
        // more full rebuild, so many nested calls collapse into one extra pass.
        if (_rebuildingOutliner)
        {
            _outlinerRebuildPending = true;
            return;
        }

        _rebuildingOutliner = true;
        var rebuildTimer = Stopwatch.StartNew();
        try
        {
            var rows = new List<OutlinerRowViewModel>();
            if (Items.Count > 0)
            {
                var roots = GetOutlinerRootNodes(null).ToList();
                var forceExpandFiltered = HasOutlinerRestrictiveFilter;
                foreach (var root in roots)
                    BuildOutlinerRowsDepthFirst(root, 0, null, forceExpandFiltered, rows);
            }

            // The selected item id is captured before the collection changes, taken from the
            // selected row or, failing that, the selected item.
            var selectedItemId = SelectedOutlinerRow?.Item.Id ?? SelectedItem?.Id;
            var previousRows = OutlinerRows.ToList();
            // Old row objects that also appear in the new list are kept; all others are disposed
            // after reconciliation.
            var retainedRows = rows.ToHashSet();
            var selectionPropertyChanged = ReconcileOutlinerRows(rows, retainedRows);
            foreach (var removedRow in previousRows.Where(row => !retainedRows.Contains(row)))
                removedRow.Dispose();
            _outlinerRowByItemId.Clear();
            // ProjectionIndex and the id-to-row map are rebuilt from the new order, so lookups and
            // index-based sorting match the visible list.
            for (var projectionIndex = 0; projectionIndex < rows.Count; projectionIndex++)
            {
                var row = rows[projectionIndex];
                row.ProjectionIndex = projectionIndex;
                _outlinerRowByItemId[row.Item.Id] = row;
                row.RefreshProjectionPresentation();
            }

            var previousSelectedRow = SelectedOutlinerRow;
            SelectedOutlinerRow = selectedItemId.HasValue ? FindOutlinerRow(selectedItemId.Value) : null;
            // The row collection changed; if the selected row object stayed the same, raise the change explicitly.
            if (selectionPropertyChanged && ReferenceEquals(previousSelectedRow, SelectedOutlinerRow))
                Raise(nameof(SelectedOutlinerRow));
            UpdateOutlinerRenamingFlags();

            // The peak count only grows and records the most rows ever shown.
            if (OutlinerRows.Count > PeakVisibleOutlinerRowCount)
                PeakVisibleOutlinerRowCount = OutlinerRows.Count;
            Raise(nameof(VisibleOutlinerRowCount));
            Raise(nameof(TotalOutlinerItemCount));
            Raise(nameof(HasOutlinerActiveFilter));
            Raise(nameof(OutlinerFilterSummary));
            Raise(nameof(OutlinerEmptyStateText));
        }
        finally
        {
            // Timing and the rebuild count are recorded in finally, so they are updated even when
            // building the rows throws.
            rebuildTimer.Stop();
            LastOutlinerRebuildDurationMs = rebuildTimer.Elapsed.TotalMilliseconds;
            OutlinerRebuildCount += 1;
            Raise(nameof(OutlinerPerformanceSummary));
            _rebuildingOutliner = false;
            if (_outlinerRebuildPending)
            {
                _outlinerRebuildPending = false;
                RebuildOutlinerRows();
            }
        }
    }

    private bool ReconcileOutlinerRows(List<OutlinerRowViewModel> rows, HashSet<OutlinerRowViewModel> retainedRows)
    {
        // retainedCount counts old rows that are absent from the new list, which are the removals.
        // maximumOperations is the number of insertions. Example: 100 old rows, 98 new rows, 2
        // dropped gives 2 + 0 = 2, so edits are applied one by one.
        var retainedCount = _outlinerRows.Count(row => !retainedRows.Contains(row));
        var maximumOperations = rows.Count - _outlinerRows.Count + retainedCount;
        // Larger changes replace the whole collection; smaller ones are applied as indexed edits.
        if (retainedCount + maximumOperations > 64)
        {
            _outlinerRows.ReplaceAll(rows);
            return true;
        }

        var operationCount = 0;

        // Removals go from the end so earlier indices stay valid.
        for (var index = _outlinerRows.Count - 1; index >= 0; index--)
        {
            if (retainedRows.Contains(_outlinerRows[index]))
                continue;

            _outlinerRows.RemoveAt(index);
            operationCount++;
        }

        // Each position that is out of place costs one move or insert. Once the total reaches 64,
        // the collection is replaced instead.
        for (var targetIndex = 0; targetIndex < rows.Count; targetIndex++)
        {
            if (targetIndex < _outlinerRows.Count && ReferenceEquals(_outlinerRows[targetIndex], rows[targetIndex]))
                continue;
            if (operationCount++ >= 64)
            {
                _outlinerRows.ReplaceAll(rows);
                return true;
            }

            var currentIndex = _outlinerRows.IndexOf(rows[targetIndex]);
            if (currentIndex >= 0)
                _outlinerRows.Move(currentIndex, targetIndex);
            else
                _outlinerRows.Insert(targetIndex, rows[targetIndex]);
        }

        // True means the collection changed, which the caller uses to raise the
        // SelectedOutlinerRow notification.
        return operationCount > 0;
    }

    private bool TryAppendInteractiveOutlinerRoot(ImageItemViewModel? item)
    {
        // A quick path that adds one row without a full rebuild. It applies only with no
        // restrictive filter, manual sort, a top-level item with no parent, folder or children, a
        // sort index below int.MaxValue, and no existing row. False means no row was added.
        if (item == null
            || HasOutlinerRestrictiveFilter
            || OutlinerSortAlphabetically
            || item.ParentId.HasValue
            || item.FolderId.HasValue
            || item.OutlinerSortIndex == int.MaxValue
            || _outlinerRowByItemId.ContainsKey(item.Id)
            || GetOutlinerChildNodes(item, null).Any())
        {
            return false;
        }

        var row = CreateOutlinerRow(item, 0, false, true);
        // The row goes at the end, so its ProjectionIndex is the current count.
        row.ProjectionIndex = _outlinerRows.Count;
        _outlinerRows.Add(row);
        _outlinerRowByItemId[item.Id] = row;
        if (item.IsSelected)
        {
            SelectedOutlinerRow = row;
        }
        if (OutlinerRows.Count > PeakVisibleOutlinerRowCount)
            PeakVisibleOutlinerRowCount = OutlinerRows.Count;
        Raise(nameof(VisibleOutlinerRowCount));
        Raise(nameof(TotalOutlinerItemCount));
        Raise(nameof(OutlinerFilterSummary));
        Raise(nameof(OutlinerEmptyStateText));
        return true;
    }

    private OutlinerRowViewModel? FindOutlinerRow(Guid itemId)
        => _outlinerRowByItemId.TryGetValue(itemId, out var row) ? row : null;

    internal List<OutlinerRowViewModel> GetSelectedOutlinerRows()
    {
        // Returns selected items in display order. Selected items with no visible row are skipped.
        var rows = new List<OutlinerRowViewModel>(_selectedItems.Count);
        foreach (var item in _selectedItems)
        {
            if (_outlinerRowByItemId.TryGetValue(item.Id, out var row))
            {
                rows.Add(row);
            }
        }

        rows.Sort((left, right) => left.ProjectionIndex.CompareTo(right.ProjectionIndex));
        return rows;
    }

    /// <summary>
    /// Keeps the next Z above the highest Z seen; at int.MaxValue it stays there instead of
    /// overflowing.
    /// </summary>
    private void ObserveZ(int z) { if (z >= _nextZ) _nextZ = z == int.MaxValue ? int.MaxValue : z + 1; }


}
