/*
 * Runs a two-step parenting interaction on the board. Begin clears the selection and records the
 * selected feedback note, if there is one, as the source. Otherwise the first click captures one
 * source object and Shift-clicks add more. The final click goes through CanParent and TryParent,
 * which either set the feedback note's ParentItemId or hand the resolved objects to
 * BoardAutoParentingMutation, and then call Cancel to reset. Sources are kept as ids and resolved
 * against the board on each use, so a source deleted mid-session makes parenting fail instead of
 * applying to a subset. Clearing a parent works outside the mode, from the current selection,
 * through GetSelectedRoots.
 */
using InRef.Foundation;
using InRef.Systems.Boards.Application;

namespace InRef.ViewModels;

/// <summary>
/// Canvas-outliner parenting: one child object (Shift-click adds more) or the selected feedback marker, then one parent object.
/// </summary>
public sealed class BoardParentingModeController : ObservableObject
{
    /// <summary>
    /// Ids of the captured objects in click order. CanAddSource keeps duplicates out, and Begin and
    /// Cancel empty the list.
    /// </summary>
    private readonly List<Guid> _sourceIds = [];
    /// <summary>
    /// Id of the feedback note captured by Begin. While it is set, it counts as the single source,
    /// and CanParent and TryParent take the feedback path.
    /// </summary>
    private Guid? _feedbackSourceId;
    private bool _isActive;
    private string _interactionStatus = string.Empty;

    public event EventHandler? StateChanged;

    public bool IsActive
    {
        get => _isActive;
        private set
        {
            // StateChanged fires only when SetField reports a change, so calling Cancel on an idle
            // controller raises nothing.
            if (SetField(ref _isActive, value))
                StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A feedback source counts as one, so after Begin with a selected note IsAwaitingSource is
    /// false, and TryCaptureSource is blocked for the whole session.
    /// </summary>
    public int SourceCount => _sourceIds.Count + (_feedbackSourceId.HasValue ? 1 : 0);
    public bool IsAwaitingSource => IsActive && SourceCount == 0;
    public string InteractionStatus
    {
        get => _interactionStatus;
        set => SetField(ref _interactionStatus, value ?? string.Empty);
    }

    public bool Begin(MainViewModel vm)
    {
        _sourceIds.Clear();
        // The note becomes the source only when it is both the board's SelectedFeedbackNote and
        // flagged IsSelected. Otherwise the mode starts empty and waits for an object click.
        _feedbackSourceId = vm.Board.SelectedFeedbackNote is { IsSelected: true } feedback ? feedback.Id : null;
        // These computed properties have no setters, so each mutation of the source state
        // announces them by hand.
        Raise(nameof(SourceCount));
        Raise(nameof(IsAwaitingSource));
        
        // Items and links are deselected inside one batch. The primary selection and
        // UpdateSelection are applied only after the batch is disposed.
        using (vm.Board.BeginSelectionUpdateBatch())
        {
            // Iterating a copy lets IsSelected change without enumerating SelectedItems itself.
            foreach (var item in vm.Board.SelectedItems.ToArray()) item.IsSelected = false;
            foreach (var link in vm.Board.Links) link.IsSelected = false;
        }
        vm.Board.SetPrimarySelection(null);
        vm.Board.UpdateSelection();
        IsActive = true;
        InteractionStatus = _feedbackSourceId.HasValue
            ? "Click an object to parent the selected feedback marker - Esc cancels"
            : "Click the first object to link - Esc cancels";
        vm.StatusText = InteractionStatus;
        return true;
    }

    /// <summary>
    /// Capture is only for the first object: the mode must be active with no item and no feedback
    /// source yet.
    /// </summary>
    public bool CanCaptureSource(BoardViewModel board, ImageItemViewModel source)
        => IsAwaitingSource && IsEligibleSource(board, source);

    /// <summary>
    /// Adding needs an object that was already captured, so it is impossible in feedback mode,
    /// where _sourceIds stays empty. An id already in the list is rejected.
    /// </summary>
    public bool CanAddSource(BoardViewModel board, ImageItemViewModel source)
        => IsActive && _sourceIds.Count > 0 && !_sourceIds.Contains(source.Id) && IsEligibleSource(board, source);

    public bool TryCaptureSource(
        MainViewModel vm,
        ImageItemViewModel source)
    {
        if (!CanCaptureSource(vm.Board, source)) return false;
        _sourceIds.Add(source.Id);
        Raise(nameof(SourceCount));
        Raise(nameof(IsAwaitingSource));
        // Capture replaces the whole selection with just the source. TryAddSource below keeps the
        // selected items and clears only links, so Shift-clicked objects pile up in the selection.
        using (vm.Board.BeginSelectionUpdateBatch())
        {
            foreach (var item in vm.Board.SelectedItems.ToArray()) item.IsSelected = false;
            foreach (var link in vm.Board.Links) link.IsSelected = false;
            source.IsSelected = true;
        }
        vm.Board.SetPrimarySelection(source);
        vm.Board.UpdateSelection();
        vm.PreferSelectionDetails();
        InteractionStatus = $"Linking '{source.DisplayName}' - Shift-click to add more, or click its parent - Esc cancels";
        vm.StatusText = InteractionStatus;
        return true;
    }

    public bool TryAddSource(
        MainViewModel vm,
        ImageItemViewModel source)
    {
        if (!CanAddSource(vm.Board, source)) return false;
        _sourceIds.Add(source.Id);
        Raise(nameof(SourceCount));
        using (vm.Board.BeginSelectionUpdateBatch())
        {
            foreach (var link in vm.Board.Links) link.IsSelected = false;
            source.IsSelected = true;
        }
        vm.Board.SetPrimarySelection(source);
        vm.Board.UpdateSelection();
        vm.PreferSelectionDetails();
        // Feedback mode cannot reach this line, so SourceCount here is just the item count. For
        // example, a capture plus one add gives "Linking 2 objects".
        InteractionStatus = $"Linking {SourceCount} objects - Shift-click to add more, or click their parent - Esc cancels";
        vm.StatusText = InteractionStatus;
        return true;
    }

    public void Cancel(MainViewModel vm, bool showStatus = true)
    {
        // Read before IsActive goes false, so "Parenting cancelled." appears only when a live
        // session ends. A call while idle still clears the state silently.
        var wasActive = IsActive;
        _sourceIds.Clear();
        _feedbackSourceId = null;
        Raise(nameof(SourceCount));
        Raise(nameof(IsAwaitingSource));
        InteractionStatus = string.Empty;
        IsActive = false;
        if (wasActive && showStatus) vm.StatusText = "Parenting cancelled.";
    }

    /// <summary>
    /// Ids that no longer resolve to an ImageItemViewModel are dropped, so the list can be shorter
    /// than _sourceIds. CanParent and TryParent compare the counts to catch this.
    /// </summary>
    public IReadOnlyList<ImageItemViewModel> ResolveSources(BoardViewModel board)
        => _sourceIds.Select(board.FindItem).OfType<ImageItemViewModel>().ToList();

    public bool CanParent(MainViewModel vm, ImageItemViewModel target)
    {
        // A live feedback source takes precedence. The target then only needs a parentable kind,
        // must be selectable and must not be hierarchy-locked.
        if (ResolveFeedbackSource(vm.Board) is not null)
        {
            return OutlinerItemKinds.SupportsCanvasParenting(target.Kind)
                && vm.Board.IsOutlinerEffectivelySelectable(target)
                && !vm.Board.IsCanvasHierarchyEffectivelyLocked(target);
        }
        var sources = ResolveSources(vm.Board);
        // For example, three captured ids with one object deleted since give 2 ≠ 3, which returns
        // false.
        return sources.Count == _sourceIds.Count && sources.Count > 0 &&
            BoardAutoParentingMutation.CanParentExplicit(vm.Board, sources, target);
    }

    public bool TryParent(MainViewModel vm, ImageItemViewModel target)
    {
        // If the note was removed, ResolveFeedbackSource returns null and control falls to the
        // item path. With _sourceIds empty there, the method returns false.
        if (ResolveFeedbackSource(vm.Board) is { } feedback)
        {
            if (!CanParent(vm, target)) return false;
            feedback.ParentItemId = target.Id;
            var feedbackMessage = $"Parented feedback to '{target.DisplayName}'.";
            // The message is built before Cancel resets the state. showStatus false stops the
            // cancel text from overwriting it.
            Cancel(vm, showStatus: false);
            vm.StatusText = feedbackMessage;
            vm.Shell.ShowTransientStatus(feedbackMessage);
            return true;
        }
        var sources = ResolveSources(vm.Board);
        // Short-circuiting means TryParentExplicit runs only when every captured id still
        // resolves.
        if (sources.Count != _sourceIds.Count || sources.Count == 0 ||
            !BoardAutoParentingMutation.TryParentExplicit(vm.Board, sources, target))
        {
            return false;
        }
        var message = sources.Count == 1
            ? $"Parented '{sources[0].DisplayName}' to '{target.DisplayName}'."
            : $"Parented {sources.Count} selected objects to '{target.DisplayName}'.";
        Cancel(vm, showStatus: false);
        vm.StatusText = message;
        vm.Shell.ShowTransientStatus(message);
        return true;
    }

    public bool CanClearSelection(BoardViewModel board)
    {
        // A selected feedback note that has a parent can always be cleared, whatever items are
        // selected.
        if (board.SelectedFeedbackNote is { IsSelected: true, ParentItemId: not null }) return true;
        // The first Any is a quick pre-check. The second requires a selected root that has a
        // parent, because children under a selected unlocked ancestor are not moved on their own,
        // and locked items are excluded.
        return board.Items.Any(item => item.IsSelected && item.ParentId.HasValue && OutlinerItemKinds.SupportsCanvasParenting(item.Kind)) &&
            GetSelectedRoots(board).Any(item => item.ParentId.HasValue);
    }

    public bool TryClearSelection(MainViewModel vm)
    {
        if (vm.Board.SelectedFeedbackNote is { IsSelected: true } feedback && feedback.ParentItemId is not null)
        {
            feedback.ParentItemId = null;
            vm.StatusText = "Unparented the selected feedback marker.";
            vm.Shell.ShowTransientStatus("Unparented the selected feedback marker.");
            return true;
        }
        var roots = GetSelectedRoots(vm.Board);
        // Counts roots that have a parent before unparenting. Roots already at scene level are
        // passed along but not counted, so two roots with one parented give "Unparented the
        // selected object."
        var changed = roots.Count(item => item.ParentId.HasValue);
        if (changed == 0 || !BoardAutoParentingMutation.TryUnparentExplicit(vm.Board, roots)) return false;
        var message = changed == 1 ? "Unparented the selected object." : $"Unparented {changed} selected objects.";
        vm.StatusText = message;
        vm.Shell.ShowTransientStatus(message);
        return true;
    }

    public string DescribeSources()
    {
        // The feedback source is checked first, matching the precedence in CanParent and
        // TryParent.
        if (_feedbackSourceId.HasValue) return "the selected feedback marker";
        return DescribeItemSources();
    }

    private string DescribeItemSources() => SourceCount switch
    {
        0 => "a source object",
        1 => "the selected object",
        _ => $"{SourceCount} selected objects"
    };

    /// <summary>
    /// Looks the note up by id on every call. Returns null when there is no feedback source or the
    /// note has gone.
    /// </summary>
    internal BoardFeedbackNoteViewModel? ResolveFeedbackSource(BoardViewModel board)
        => _feedbackSourceId is { } id ? board.FeedbackNotes.FirstOrDefault(note => note.Id == id) : null;

    private static bool IsEligibleSource(BoardViewModel board, ImageItemViewModel source)
        => OutlinerItemKinds.SupportsCanvasParenting(source.Kind) &&
           board.IsOutlinerEffectivelySelectable(source) &&
           !board.IsCanvasHierarchyEffectivelyLocked(source);

    /// <summary>
    /// Selection roots eligible for explicit scene-parent movement: unlocked ancestors or
    /// scene-root selections own their complete subtree, while selected children inside an
    /// unlocked selected ancestor are not moved independently.
    /// </summary>
    internal static IReadOnlyList<ImageItemViewModel> GetSelectedRoots(BoardViewModel board)
    {
        // && binds tighter than ||: an item qualifies when it has no parent and no folder, or when
        // it is not effectively hierarchy-locked. Its own Locked flag excludes it in both cases.
        var selected = board.Items.Where(item => item.IsSelected
            && OutlinerItemKinds.SupportsCanvasParenting(item.Kind)
            && !item.Locked
            && (item.ParentId is null && item.FolderId is null || !board.IsCanvasHierarchyEffectivelyLocked(item))).ToList();
        var ids = selected.Select(item => item.Id).ToHashSet();
        var visited = new HashSet<Guid>();
        // One visited set serves every item. HasSelectedAncestor clears it before each walk.
        return selected.Where(item => !HasSelectedAncestor(board, item, ids, visited)).ToList();
    }

    private static bool HasSelectedAncestor(
        BoardViewModel board,
        ImageItemViewModel item,
        HashSet<Guid> ids,
        HashSet<Guid> visited)
    {
        // Only items that survived the filter above count as ancestors, so a selected but locked
        // parent does not absorb its child. For example, with C under B under A and A and C
        // eligible, C's walk reaches B and then A, finds A, and drops C.
        var parentId = item.ParentId;
        if (parentId is null) return false;
        visited.Clear();
        visited.Add(item.Id);
        // The item's own id is seeded first, and visited.Add fails on a repeat, so a cyclic chain
        // stops. The walk also ends when FindItem returns null or a ParentId is null.
        for (; parentId is { } id && visited.Add(id); parentId = board.FindItem(id)?.ParentId)
        {
            if (ids.Contains(id)) return true;
        }
        return false;
    }
}
