/*
 * Holds the board's selection state and the operations that act on the current selection:
 * deletion, z-order changes, parenting, automatic parenting on drop, and the saved view camera.
 * Every selection change ends in UpdateSelection. It derives SelectionCount, SelectedItem,
 * SelectedLink and the outliner row from _selectedItems and Links, then bumps SelectionRevision.
 * Depth counters for selection batches and interactive position batches hold back expensive
 * publishing until the outermost scope ends. All parenting goes through CanSetParent, which
 * accepts only the exact instance registered in _byId and rejects cycles. Auto-parenting checks
 * every root in TryPrepareAutoParent before TryAutoParentInteractedItems changes anything.
 */
using System.Collections.ObjectModel;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;

namespace InRef.ViewModels;

/// <summary>
/// ボードに載っている項目群（画像・スティッキー・リンク）を管理する状態 + 操作。
/// </summary>
public sealed partial class BoardViewModel : ObservableObject, IColorPaletteHost
{
    /// <summary>
    /// Backing counter for SelectionRevision. It only ever goes up through BumpSelectionRevision.
    /// </summary>
    private int _selectionRevision;

    /// <summary>選択状態が変わるたびに単調増加するリビジョン。</summary>
    public int SelectionRevision
    {
        get => _selectionRevision;
        private set => SetField(ref _selectionRevision, value);
    }

    /// <summary>
    /// Called at the end of each selection update, so observers see a change even when SelectedItem
    /// and SelectionCount keep the same values.
    /// </summary>
    private void BumpSelectionRevision() => SelectionRevision++;

    private int _selectionCount;
    private ImageItemViewModel _selectedItem;
    private BoardLinkViewModel _selectedLink;
    /// <summary>
    /// Number of open selection batches. The pending flag below is read and cleared only when the
    /// outermost batch ends.
    /// </summary>
    private int _selectionUpdateBatchDepth;
    private bool _selectionUpdateBatchPending;
    /// <summary>
    /// Depth and deferred flags for BeginInteractivePositionBatch. EndInteractivePositionBatch acts
    /// on the two flags once the depth reaches zero.
    /// </summary>
    private int _interactivePositionBatchDepth;
    private bool _interactivePositionBatchDirty;
    private bool _interactivePositionBatchSelectionPresentation;
    /// <summary>
    /// Bulk-load bookkeeping. In this code, ClearSelection sets _bulkLoadNeedsRefresh whenever it
    /// runs while _bulkLoadDepth is above zero.
    /// </summary>
    private int _bulkLoadDepth;
    private bool _bulkLoadNeedsRefresh;
    private bool _bulkLoadNeedsDirty;
    private bool _bulkLoadDeferOutlinerRebuild;
    private string _filePath;
    private bool _isDirty;
    private ReadOnlyObservableCollection<BoardFeedbackNoteViewModel> _readOnlyFeedbackNotes;
    private BoardFeedbackNoteViewModel _selectedFeedbackNote;
    private int _feedbackMutationDepth;
    private bool _feedbackMutationDirty;
    private const double LayoutPositionEpsilon = 1e-06;
    private int _autoArrangeDepth;
    private int _autoArrangeBatchDepth;
    private BoardArrangementPattern _lastArrangementPattern;
    private int _securityEditSuppressionDepth;
    private const int DefaultOutlinerSearchDelayMs = 140;
    private readonly DispatcherDebouncer _outlinerSearchDebouncer;
    private int _nextOutlinerSortIndex;
    private OutlinerRowViewModel _selectedOutlinerRow;
    private bool _isOutlinerSearchPending;
    private double _lastOutlinerRebuildDurationMs;
    private int _outlinerRebuildCount;
    private int _peakVisibleOutlinerRowCount;
    private int _outlinerReactionBatchDepth;
    private bool _outlinerReactionNeedsDirty;
    private bool _outlinerReactionNeedsRebuild;
    private bool _outlinerReactionNeedsSelectionRefresh;
    private bool _outlinerReactionNeedsSelectionPresentation;
    private bool _outlinerShowSelectionOnly;
    private bool _outlinerShowLockedOnly;
    private bool _outlinerShowIssuesOnly;
    private bool _outlinerShowHiddenOnly;
    private bool _outlinerShowPinnedOnly;
    private OutlinerSortMode _outlinerSortMode;
    private Guid? _outlinerRenamingItemId;
    private string _outlinerRenameOriginalName;
    private bool _rebuildingOutliner;
    private bool _outlinerRebuildPending;
    private bool _outlinerReactionDeferRebuild;

    public int SelectionCount
    {
        get => _selectionCount;
        private set => SetField(ref _selectionCount, value);
    }

    public ImageItemViewModel SelectedItem
    {
        get => _selectedItem;
        private set => SetField(ref _selectedItem, value);
    }

    public BoardLinkViewModel SelectedLink
    {
        get => _selectedLink;
        private set => SetField(ref _selectedLink, value);
    }

    public void RemoveSelected() // 選択中の項目とリンクを削除するコマンド
    {
        var selItems = Items.Where(i => i.IsSelected).ToList();    // 選ばれた画像
        var selLinks = Links.Where(l => l.IsSelected).ToList();    // 選ばれたリンク
        var selectedLinkedGroupIds = selItems
            .Where(item => item.IsLinkedFolderGroup)
            .Select(item => item.Id)
            .ToHashSet();

        // A linked-folder member can be deleted only together with its group. A selected member
        // whose group is not also selected is dropped from the deletion list.
        selItems.RemoveAll(item =>
            item.IsLinkedFolderItem
            && (!item.LinkedFolderGroupId.HasValue || !selectedLinkedGroupIds.Contains(item.LinkedFolderGroupId.Value)));
        // Selecting a linked group pulls in every member of that group. Each member is also marked
        // selected, so the selection matches what is deleted.
        if (selectedLinkedGroupIds.Count > 0)
        {
            foreach (var member in Items.Where(item =>
                item.LinkedFolderGroupId.HasValue && selectedLinkedGroupIds.Contains(item.LinkedFolderGroupId.Value)))
            {
                if (!selItems.Contains(member))
                {
                    member.IsSelected = true;
                    selItems.Add(member);
                }
            }
        }

        // Checked after the linked-folder adjustments, because those can empty the item list or
        // add to it.
        if (selItems.Count == 0 && selLinks.Count == 0) return;    // 何も選ばれていなければ何もしない

        // The auto-arrange batch stays open until the method returns, so it covers every
        // re-arrange below.
        using var batch = BeginAutoArrangeBatch();
        var removeIds = new HashSet<Guid>(selItems.Select(s => s.Id));
        // Parents of removed items are captured before removal, so each affected group can be
        // re-arranged once the items are gone.
        var affectedGroupIds = selItems
            .Where(item => item.ParentId.HasValue)
            .Select(item => item.ParentId!.Value)
            .Distinct()
            .ToList();

        // 削除するフォルダーに属していた項目の所属を付け替える。
        foreach (var folder in selItems.Where(i => OutlinerItemKinds.IsFolder(i.Kind)))
            RehomeFolderMembersOnDelete(folder, removeIds);

        // 削除される項目の直下の子のうち、削除対象でないものは親から外す。
        foreach (var s in selItems)
        {
            // Children that survive are detached to the top level instead of keeping a parent that
            // no longer exists. The loop iterates a copy of each child list.
            if (!_childrenByParent.TryGetValue(s.Id, out var directChildren))
                continue;
            foreach (var c in directChildren.ToArray())
            {
                if (!removeIds.Contains(c.Id))
                    c.ParentId = null;
            }
        }

        // 削除する項目にぶら下がっていたメモを項目から外す。メモ自体は残る。
        foreach (var note in FeedbackNotes
                     .Where(note => note.ParentItemId.HasValue && removeIds.Contains(note.ParentItemId.Value))
                     .ToArray())
            note.ParentItemId = null;

        // Walks backwards so that RemoveAt does not shift indices that have not been visited yet.
        for (int i = Items.Count - 1; i >= 0; i--)                 // 一覧を後ろから見て
            if (removeIds.Contains(Items[i].Id))                   //   選択中なら
            {
                var removedItem = Items[i];
                UnhookItem(removedItem);
                UnregisterItem(removedItem);
                Items.RemoveAt(i);                                  // 画面から消す
            }

        for (int i = Links.Count - 1; i >= 0; i--)                 // リンクも
        {
            var link = Links[i];
            // Links touching a deleted item go as well, even if they are not selected, so no link
            // is left pointing at a missing item.
            if (link.IsSelected || removeIds.Contains(link.FromId) || removeIds.Contains(link.ToId))   // 選択中リンク、または削除対象項目に繋がるリンクは
            {
                UnhookLink(link);
                Links.RemoveAt(i);                                  // 消す
            }
        }

        // Selection is refreshed only after removal, so counts and the primary item reflect the
        // remaining items. The outliner is validated and rebuilt last.
        SelectedLink = null;
        foreach (var groupId in affectedGroupIds)
            TryAutoArrangeGroup(groupId);
        MarkDirty();                                                // 変更したと知らせる
        UpdateSelection();                                          // 選択表示を更新
        ValidateOutlinerFolderState("RemoveSelected");
        RebuildOutlinerRows();
    }

    /// <summary>選択を全部解除する（表示上も、選択中の項目オブジェクトも）。</summary>
    public void ClearSelection()
    {
        // Note selection is cleared outside the batch. Inside it, each deselection is deferred so
        // the selection is published once when the block ends.
        ClearFeedbackNoteSelection();
        using (BeginSelectionUpdateBatch())
        {
            // Iterates a copy so that deselecting can update _selectedItems during the loop.
            foreach (var item in _selectedItems.ToArray())
                item.IsSelected = false;                           // 見た目も解除
            foreach (var link in Links)                            // リンクも
                link.IsSelected = false;
            SelectedLink = null;
            SelectedOutlinerRow = null;
        }

        // During a bulk load, this records that a refresh is still owed once loading finishes.
        if (_bulkLoadDepth > 0)
            _bulkLoadNeedsRefresh = true;
    }

    /// <summary>詳細パネル用の主項目だけ切り替える（項目の選択状態には触れない）。</summary>
    public void SetPrimarySelection(ImageItemViewModel item) => SetPrimarySelectionOnly(item);

    /// <summary>詳細表示用の主項目だけ更新する。項目を指定したときはメモ選択を解除する。</summary>
    public void SetPrimarySelectionOnly(ImageItemViewModel item)
    {
        if (item != null)
            ClearFeedbackNoteSelection();
        foreach (var link in Links)
            link.IsSelected = false;
        SelectedLink = null;

        // With a null argument, the first selected item in Items order becomes primary. If nothing
        // is selected, SelectedItem becomes null.
        var target = item ?? Items.FirstOrDefault(i => i.IsSelected);
        SelectedItem = target;
        // With no primary item, the outliner row is cleared only when SelectionCount reports at
        // most one selection.
        if (SelectedItem != null)
            SelectedOutlinerRow = FindOutlinerRow(SelectedItem.Id);
        else if (SelectionCount <= 1)
            SelectedOutlinerRow = null;
        BumpSelectionRevision();
    }

    /// <summary>指定した項目だけを単一選択にする。</summary>
    public void ReplaceSelectionWithSingleItem(ImageItemViewModel item)
    {
        // The batch wraps the state changes. SetPrimarySelectionOnly runs after the batch is
        // disposed, so the item passed in ends up as SelectedItem whatever UpdateSelection chose.
        using (BeginSelectionUpdateBatch())
        {
            foreach (var selected in _selectedItems.ToArray())
                selected.IsSelected = false;

            if (item != null)
                item.IsSelected = true;

            foreach (var link in Links)
                link.IsSelected = false;
            SelectedLink = null;
        }

        SetPrimarySelectionOnly(item);
    }

    /// <summary>指定したリンクだけを選択する。項目選択は解除する。</summary>
    public void SetPrimaryLinkSelection(BoardLinkViewModel link)
    {
        // SelectedLink is not assigned here. UpdateSelection sets it to the first selected link
        // when the batch publishes.
        if (link != null)
            ClearFeedbackNoteSelection();
        using (BeginSelectionUpdateBatch())
        {
            foreach (var item in _selectedItems.ToArray())
                item.IsSelected = false;
            foreach (var l in Links)
                l.IsSelected = false;

            if (link != null)
                link.IsSelected = true;
        }
    }

    /// <summary>ツールバーや詳細パネルの表示を、最新の選択状態に合わせて更新する。</summary>
    public void UpdateSelection()
    {
        var selected = _selectedItems.ToList();
        var count = selected.Count;

        // Items take precedence over links. Once any item is selected, all links are deselected
        // and SelectionCount counts items only.
        if (count > 0)
        {
            ClearFeedbackNoteSelection();
            foreach (var link in Links)
                link.IsSelected = false;
            SelectedLink = null;
            SelectionCount = count;

            // Keeps the current primary item while it is still selected; otherwise the first entry
            // of _selectedItems takes over.
            if (SelectedItem == null || !SelectedItem.IsSelected)
                SelectedItem = selected[0];

            // With a single selection, the primary item and the outliner row both follow that
            // item.
            if (count == 1)
            {
                SelectedItem = selected[0];
                SelectedOutlinerRow = FindOutlinerRow(selected[0].Id);
            }
            else
            {
                if (SelectedItem == null || !SelectedItem.IsSelected)
                    SelectedItem = selected[0];

                // With several items selected, the outliner row is kept while its item is still
                // selected. Otherwise it moves to the primary item's row, or to the first selected
                // item that has a row.
                if (SelectedOutlinerRow == null || !SelectedOutlinerRow.Item.IsSelected)
                {
                    SelectedOutlinerRow = SelectedItem != null
                        ? FindOutlinerRow(SelectedItem.Id)
                        : selected
                            .Select(item => FindOutlinerRow(item.Id))
                            .FirstOrDefault(row => row != null);
                }
            }

            BumpSelectionRevision();
            return;
        }

        // Link-only branch. For example, with no items and two selected links, SelectionCount
        // becomes 2 and SelectedLink is the first of the two in Links order.
        SelectedItem = null;
        SelectedOutlinerRow = null;
        var selLinkCount = Links.Count(l => l.IsSelected);         // 選ばれたリンクの数
        if (selLinkCount > 0)
            ClearFeedbackNoteSelection();
        SelectedLink = Links.FirstOrDefault(l => l.IsSelected);    // 最初の1本
        SelectionCount = selLinkCount;
        BumpSelectionRevision();
    }

    /// <summary>
    /// 一括の選択変更中は、項目ごとの選択イベントで重い選択更新を走らせない。
    /// 連続で更新すると UI が固まるので、最後に1回だけ反映する。
    /// </summary>
    public IDisposable BeginSelectionUpdateBatch()
    {
        // Scopes nest. Only the matching EndSelectionUpdateBatch for the outermost scope can
        // publish.
        _selectionUpdateBatchDepth++;
        return new SelectionUpdateBatch(this);
    }

    /// <summary>
    /// ドラッグ中の位置変更による変更通知と選択表示の更新を、終了時に1回へまとめる。
    /// </summary>
    public IDisposable BeginInteractivePositionBatch()
    {
        // Nests in the same way as selection batches. EndInteractivePositionBatch acts only when
        // the depth returns to zero.
        _interactivePositionBatchDepth++;
        return new InteractivePositionBatch(this);
    }

    private void EndInteractivePositionBatch()
    {
        // The guard keeps the depth from going negative if End is called more often than Begin.
        if (_interactivePositionBatchDepth > 0)
            _interactivePositionBatchDepth--;
        if (_interactivePositionBatchDepth > 0)
            return;

        // Both flags are read and cleared before anything is raised, so a handler that opens a new
        // batch starts from a clean state. MarkDirty runs before SelectionPresentationChanged.
        bool markDirty = _interactivePositionBatchDirty;
        bool publishSelections = _interactivePositionBatchSelectionPresentation;
        _interactivePositionBatchDirty = false;
        _interactivePositionBatchSelectionPresentation = false;
        if (markDirty)
            MarkDirty();
        if (publishSelections)
            SelectionPresentationChanged?.Invoke();
    }

    private void EndSelectionUpdateBatch()
    {
        if (_selectionUpdateBatchDepth > 0)
            _selectionUpdateBatchDepth--;

        // Publishes only when the outermost batch ends and something in the batch marked an update
        // as pending.
        if (_selectionUpdateBatchDepth > 0 || !_selectionUpdateBatchPending)
            return;
        _selectionUpdateBatchPending = false;
        PublishSelectionUpdate();
    }

    private void PublishSelectionUpdate()
    {
        UpdateSelection();

        // The selection-only filter depends on the current selection, so the rows must be rebuilt.
        // Without that filter, only the summary text is notified.
        if (HasOutlinerActiveFilter && OutlinerShowSelectionOnly)
        {
            RebuildOutlinerRows();
            return;
        }

        Raise(nameof(OutlinerFilterSummary));
    }

    /// <summary>新しく置く項目に振る前面度。</summary>
    private int _nextZ;

    /// <summary>次に置く項目に振られる前面度を返す。</summary>
    public int NextZ() => _nextZ;

    /// <summary>次に置く項目に振る前面度を予約して返す。</summary>
    internal int ReserveNextZ()
    {
        // Returns the current value and advances it, stopping at int.MaxValue. Once _nextZ reaches
        // int.MaxValue, every later call returns int.MaxValue.
        int z = _nextZ;
        if (_nextZ < int.MaxValue)
            _nextZ++;
        return z;
    }

    public void BringToFrontSelected()
    {
        var selected = GetSelectedCanvasRoots();
        if (selected.Count == 0) return;                           // 選択なしなら何もしない
        // Each Z set here passes through ObserveZ, which moves _nextZ past it, so later items get
        // higher values. Example: with NextZ = 10 and three items, they get 10, 11 and 12.
        int z = NextZ();                                           // いまの最前面のさらに上からスタート
        foreach (var item in selected.OrderBy(i => i.Z))           // もとの前後関係を保ったまま
            item.Z = z++;                                          //   前面度をふり直して最前面へ
        MarkDirty();                                               // 変更したと知らせる
    }

    public void SendToBackSelected()
    {
        var selected = GetSelectedCanvasRoots();
        if (selected.Count == 0) return;                           // 選択なしなら何もしない
        // Only items drawn on the canvas count toward the minimum. With no such items the default
        // of 1 applies, so numbering starts at 0.
        int min = Items.Where(i => OutlinerItemKinds.RendersOnBoardCanvas(i.Kind)).Select(i => i.Z).DefaultIfEmpty(1).Min();
        int z = min - 1;                                           // 今の最背面のさらに下からスタート
        // Example: the lowest Z is 3, and the selected items have Z 5 and 7. The item at 7 gets 2
        // and the item at 5 gets 1, so their relative order is kept below everything else.
        foreach (var item in selected.OrderByDescending(i => i.Z)) //   もとの前後関係を保ったまま
            item.Z = z--;                                          //   前面度をふり直して最背面へ
        MarkDirty();                                               // 変更したと知らせる
    }

    public void BringForwardSelected()
    {
        var selected = GetSelectedCanvasRoots();
        if (selected.Count == 0) return;
        // Shifts each selected item by one without reordering the others. This can produce a tie
        // with an unselected neighbour that has the same Z.
        foreach (var item in selected)
            item.Z += 1;
        MarkDirty();
    }

    public void SendBackwardSelected()
    {
        var selected = GetSelectedCanvasRoots();
        if (selected.Count == 0) return;
        foreach (var item in selected)
            item.Z -= 1;
        MarkDirty();
    }

    // ===========
    // 階層（グループ化）
    // ===========

    /// <summary>親子関係を直す（新しい親を null にすれば解除＝トップに移動）。循環・存在しない親はエラーなし/変更なし。</summary>
    public void SetParent(ImageItemViewModel child, ImageItemViewModel newParent) => TrySetParent(child, newParent);

    /// <summary>親子関係を設定できるかどうかを返す。無効な参照・対象外・循環は失敗。</summary>
    public bool CanSetParent(ImageItemViewModel child, ImageItemViewModel newParent)
    {
        // The child must be the exact instance registered under its Id; a stale object with the
        // same Id is rejected. Both ends must be kinds that support canvas parenting.
        if (child == null
            || !_byId.TryGetValue(child.Id, out var registeredChild)
            || !ReferenceEquals(child, registeredChild)
            || !OutlinerItemKinds.SupportsCanvasParenting(child.Kind))
            return false;

        // A null parent means detaching to the top level. That is always allowed for a valid
        // child.
        if (newParent == null)
            return true;

        return _byId.TryGetValue(newParent.Id, out var registeredParent)
            && ReferenceEquals(newParent, registeredParent)
            && OutlinerItemKinds.SupportsCanvasParenting(newParent.Kind)
            && child.Id != newParent.Id
            && !WouldCreateCycle(child, newParent);
    }

    /// <summary>親子関係を設定し、変更がある場合だけ true を返す。失敗時は状態を変えない。</summary>
    public bool TrySetParent(ImageItemViewModel child, ImageItemViewModel newParent)
    {
        if (!CanSetParent(child, newParent))
            return false;

        var targetParentId = newParent?.Id;
        // Returns false when the parent is already the requested one, so true means something
        // actually changed.
        if (child.ParentId == targetParentId)
            return false;

        child.ParentId = targetParentId;
        return true;
    }

    public ImageItemViewModel FindItem(Guid id)                    // 項目の番号から項目を探す
    {
        // When the Id is not in _byId, it falls back to a linear scan of Items.
        return _byId.TryGetValue(id, out var item)
            ? item
            : Items.FirstOrDefault(x => x.Id == id);               // 古い参照だけなら保険で直接探す
    }

    // ===========
    // ドロップ時の自動親子付け
    // ===========

    /// <summary>操作した項目群をまとめて target の子にする。変更できない場合は何もしない。</summary>
    public bool TryAutoParentInteractedItems(IReadOnlyCollection<ImageItemViewModel> interactedRoots, ImageItemViewModel target)
    {
        // All validation happens before any mutation, so a failed check leaves every item
        // unchanged.
        if (!TryPrepareAutoParent(interactedRoots, target, out var roots, out var targetFolderId))
            return false;

        using (BeginHierarchyMutationBatch(true))
        {
            foreach (var root in roots)
            {
                // The folder is moved first, then the parent is set. Roots already under the
                // target only have their folder updated.
                RehomeCanvasSubtree(root, targetFolderId);
                if (root.ParentId != target.Id)
                    TrySetParent(root, target);
            }

            return true;
        }
    }

    public bool CanAutoParentInteractedItems(IReadOnlyCollection<ImageItemViewModel> interactedRoots, ImageItemViewModel target)
        => TryPrepareAutoParent(interactedRoots, target, out _, out _);

    public bool CanAutoParentInteractedRoot(ImageItemViewModel item)
    {
        return item != null
            && IsRegisteredCanvasItem(item)
            && IsOutlinerEffectivelyVisible(item)
            && IsOutlinerEffectivelySelectable(item)
            && !IsCanvasHierarchyEffectivelyLocked(item);
    }

    private bool TryPrepareAutoParent(
        IReadOnlyCollection<ImageItemViewModel> interactedRoots,
        ImageItemViewModel target,
        out List<ImageItemViewModel> roots,
        out Guid? targetFolderId)
    {
        roots = new List<ImageItemViewModel>();
        targetFolderId = null;
        // Auto-parenting is off unless the AutoParentOnDrop setting is enabled. The target must
        // itself pass the same visibility, selectability and lock checks as a dragged root.
        if (!Settings.AutoParentOnDrop
            || target == null
            || interactedRoots == null
            || interactedRoots.Count == 0
            || !CanAutoParentInteractedRoot(target))
            return false;

        // Null entries and duplicate Ids are removed before the checks.
        roots = interactedRoots
            .Where(item => item != null)
            .DistinctBy(item => item.Id)
            .ToList();
        // Rejects the operation if any dragged root sits below another dragged root.
        if (roots.Count == 0 || HasNestedRoots(roots))
            return false;

        // The folder is taken from the target only if the target's FolderId resolves to a
        // folder-kind item. Otherwise it stays null, and rehoming then clears the roots' FolderId.
        if (target.FolderId.HasValue
            && _byId.TryGetValue(target.FolderId.Value, out var folder)
            && OutlinerItemKinds.IsFolder(folder.Kind))
            targetFolderId = folder.Id;

        // The result is true only if at least one root still needs the target as parent. If every
        // root is already under the target, this returns false even when their folders differ.
        bool hasChange = false;
        foreach (var root in roots)
        {
            if (!CanAutoParentInteractedRoot(root) || !CanRehomeCanvasSubtree(root, targetFolderId))
                return false;

            if (root.ParentId == target.Id)
                continue;

            if (!CanSetParent(root, target))
                return false;
            hasChange = true;
        }

        return hasChange;
    }

    /// <summary>項目自身または祖先のいずれかがロックされていれば true。</summary>
    public bool IsCanvasHierarchyEffectivelyLocked(ImageItemViewModel item)
    {
        if (IsOutlinerEffectivelyLocked(item))
            return true;

        var parentId = item.ParentId;
        if (!parentId.HasValue)
            return false;

        // The visited set stops the walk on a parent cycle. The walk also ends at a parent Id that
        // is not registered.
        var visited = new HashSet<Guid> { item.Id };
        while (parentId.HasValue && visited.Add(parentId.Value))
        {
            if (!_byId.TryGetValue(parentId.Value, out var parent))
                break;
            if (parent.Locked || IsOutlinerEffectivelyLocked(parent))
                return true;
            parentId = parent.ParentId;
        }

        return false;
    }

    private bool IsRegisteredCanvasItem(ImageItemViewModel item)
    {
        return _byId.TryGetValue(item.Id, out var registered)
            && ReferenceEquals(item, registered)
            && OutlinerItemKinds.SupportsCanvasParenting(item.Kind);
    }

    /// <summary>項目群の中に、別の項目の子孫になっているものがあれば true。</summary>
    private bool HasNestedRoots(IReadOnlyList<ImageItemViewModel> roots)
    {
        var rootIds = roots.Select(item => item.Id).ToHashSet();
        foreach (var root in roots)
        {
            var visited = new HashSet<Guid> { root.Id };
            var parentId = root.ParentId;
            // Walks each root's ancestor chain and reports true as soon as an ancestor is another
            // root. The visited set guards against cycles.
            while (parentId.HasValue && visited.Add(parentId.Value))
            {
                if (rootIds.Contains(parentId.Value))
                    return true;
                if (!_byId.TryGetValue(parentId.Value, out var parent))
                    break;
                parentId = parent.ParentId;
            }
        }

        return false;
    }

    /// <summary>項目とその子孫（フォルダーを除く）の所属フォルダーを付け替える。</summary>
    private void RehomeCanvasSubtree(ImageItemViewModel root, Guid? folderId)
    {
        var pending = new Stack<ImageItemViewModel>();
        var visited = new HashSet<Guid>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!visited.Add(current.Id))
                continue;

            if (current.FolderId != folderId)
                current.FolderId = folderId;

            if (_childrenByParent.TryGetValue(current.Id, out var children))
            {
                foreach (var child in children)
                {
                    // Folder-kind children are not descended into, so they and their subtrees keep
                    // their own folder.
                    if (!OutlinerItemKinds.IsFolder(child.Kind))
                        pending.Push(child);
                }
            }
        }
    }

    /// <summary>所属フォルダーの付け替えで、ロック中の項目に手を入れずに済むかどうかを返す。</summary>
    private bool CanRehomeCanvasSubtree(ImageItemViewModel root, Guid? folderId)
    {
        var pending = new Stack<ImageItemViewModel>();
        var visited = new HashSet<Guid>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!visited.Add(current.Id))
                continue;

            // An item needs to be unlocked only if its folder would actually change. Items already
            // in the target folder pass even when locked.
            if (current.FolderId != folderId && IsCanvasHierarchyEffectivelyLocked(current))
                return false;

            if (_childrenByParent.TryGetValue(current.Id, out var children))
            {
                foreach (var child in children)
                {
                    if (!OutlinerItemKinds.IsFolder(child.Kind))
                        pending.Push(child);
                }
            }
        }

        return true;
    }

    // ===========
    // 表示カメラ
    // ===========

    internal BoardCameraPresence? ViewCamera { get; private set; }

    internal void RememberViewCamera(BoardCameraPresence camera)
    {
        // A camera that fails normalization is ignored, and the previous ViewCamera is kept. No
        // change notification is raised here.
        if (BoardViewBookmarkViewModel.TryNormalizeCamera(camera, out var normalized))
            ViewCamera = normalized;
    }

    internal void RestoreViewCamera(BoardDocument.ViewCameraDto camera)
    {
        // Unlike RememberViewCamera, a missing or invalid saved camera clears ViewCamera to null.
        if (camera == null
            || !BoardViewBookmarkViewModel.TryNormalizeCamera(
                new BoardCameraPresence(camera.CenterX, camera.CenterY, camera.WorldToScreenScale),
                out var normalized))
            ViewCamera = null;
        else
            ViewCamera = normalized;
        // The auto-property setter does not notify, so the change is raised explicitly.
        Raise(nameof(ViewCamera));
    }

    internal BoardDocument.ViewCameraDto CaptureViewCamera()
    {
        // Returns null when no camera is remembered, so the saved document then carries no camera.
        if (ViewCamera is not { } camera)
            return null;

        return new BoardDocument.ViewCameraDto
        {
            CenterX = camera.CenterX,
            CenterY = camera.CenterY,
            WorldToScreenScale = camera.WorldToScreenScale,
        };
    }
}
