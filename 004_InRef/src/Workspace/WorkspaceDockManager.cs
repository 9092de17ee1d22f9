/*
 * Keeps a dock layout made of a tree of split and stack nodes plus a list of floating windows,
 * each with its own tree, and changes it in response to drag, float and dock requests. Each public
 * mutator follows the same pattern: it finds nodes by case-insensitive ID or item search across
 * the main tree and all floating windows, edits the tree in place, then runs CleanupEmptyNodes and
 * CleanupFloatingWindows to prune empty stacks, empty splits and empty windows. A drag is a
 * sequence of BeginDrag, then any number of UpdatePreview calls, then CommitPreview or CancelDrag,
 * with progress held in the shared preview state. Node IDs come from one counter that is moved
 * past existing IDs whenever a layout is built or loaded. Layout and preview reads from outside
 * get deep copies.
 */
namespace InRef.Workspace;

public sealed class WorkspaceDockManager
{
    /// <summary>
    /// Shared by the "stack" and "split" prefixes, so a number is never issued twice across kinds;
    /// NextNodeId pre-increments it.
    /// </summary>
    private int _nodeSequence;
    /// <summary>
    /// Replaced wholesale only by ResetToDefault and LoadLayout; the other methods edit it in
    /// place.
    /// </summary>
    private WorkspaceDockLayoutState _layout = new();
    /// <summary>
    /// Never replaced, only reset field by field in CancelDrag, so the readonly reference stays
    /// valid.
    /// </summary>
    private readonly WorkspaceDockPreviewState _preview = new();

    /// <summary>
    /// Returns a deep copy, so a caller editing the result does not change this manager's layout.
    /// </summary>
    public WorkspaceDockLayoutState Layout => CloneLayout(_layout);

    /// <summary>
    /// Also a copy; the live preview changes only through BeginDrag, UpdatePreview, CommitPreview
    /// and CancelDrag.
    /// </summary>
    public WorkspaceDockPreviewState Preview => ClonePreview(_preview);

    public bool IsDragActive => _preview.IsActive;

    /// <summary>
    /// Counts every node in the main tree and in all floating window trees, split nodes included.
    /// </summary>
    public int NodeCount => EnumerateAllNodes().Count();

    /// <summary>
    /// Nodes whose Kind fails to parse count as stacks, because ParseKind falls back to Stack.
    /// </summary>
    public int StackCount => EnumerateAllNodes().Count(node => ParseKind(node.Kind) == WorkspaceDockNodeKind.Stack);

    public int FloatingWindowCount => _layout.FloatingWindows.Count;

    /// <summary>
    /// Each window is cloned, so the returned list and its trees are detached from the internal
    /// state.
    /// </summary>
    public IReadOnlyList<WorkspaceFloatingDockWindowLayoutState> FloatingWindows =>
        _layout.FloatingWindows.Select(CloneFloatingWindow).ToArray();

    public string RootNodeId => _layout.Root.Id;

    public string Summary
    {
        get
        {
            // A split root adds its orientation to the label, giving for example "Dock nodes: 5 |
            // stacks: 3 | floating: 1 | root: split_006:Vertical"; a stack root shows only its ID.
            var rootLabel = ParseKind(_layout.Root.Kind) == WorkspaceDockNodeKind.Split
                ? _layout.Root.Id + ":" + _layout.Root.Orientation
                : _layout.Root.Id;
            return $"Dock nodes: {NodeCount} | stacks: {StackCount} | floating: {FloatingWindowCount} | root: {rootLabel}";
        }
    }

    public void ResetToDefault(IEnumerable<WorkspacePanelState> panels, IEnumerable<WorkspaceDocumentState> documents)
    {
        // Null sequences are treated as empty, so the default tree is still built and reconciled.
        var panelArray = panels?.ToArray() ?? Array.Empty<WorkspacePanelState>();
        var documentArray = documents?.ToArray() ?? Array.Empty<WorkspaceDocumentState>();
        // The node counter is set after the layout is built, past both the count of nodes that
        // survived cleanup and the highest number in their IDs, so NextNodeId does not issue an ID
        // that is already in use.
        _layout = BuildDefaultLayout(panelArray, documentArray);
        _nodeSequence = Math.Max(EnumerateAllNodes().Count(), HighestNodeNumber());
        // Reconciling right after the build adds items the default tree lacks; on a fresh manager
        // with no panels or documents, the tree prunes to an empty split_006, the board item goes
        // into a new stack_007, the split_008 wrapped around the root is cleaned away, and
        // stack_007 becomes the root.
        ReconcileWithRuntime(panelArray, documentArray);
        // Any drag in progress refers to nodes of the replaced tree, so it is dropped.
        CancelDrag();
    }

    public void LoadLayout(
        WorkspaceDockLayoutState layout,
        IEnumerable<WorkspacePanelState> panels,
        IEnumerable<WorkspaceDocumentState> documents)
    {
        // A layout with no root falls back to the default tree; otherwise the input is cloned, so
        // later edits to the caller's object do not reach this manager.
        _layout = layout?.Root is not null ? CloneLayout(layout) : BuildDefaultLayout(panels, documents);
        // The counter is set past both the node count and the highest number in any loaded ID, so
        // NextNodeId does not issue an ID that is already in use.
        _nodeSequence = Math.Max(EnumerateAllNodes().Count(), HighestNodeNumber());
        // Reconciling against the current panels and documents strips saved items that are now
        // closed, hidden or moved between docked and floating.
        ReconcileWithRuntime(panels, documents);
        CancelDrag();
    }

    public WorkspaceDockLayoutState CaptureLayout(IEnumerable<WorkspacePanelState> panels, IEnumerable<WorkspaceDocumentState> documents)
    {
        // Reconciliation mutates the stored layout before the copy is taken, so capturing also
        // prunes the live tree.
        ReconcileWithRuntime(panels, documents);
        return CloneLayout(_layout);
    }

    public void ReconcileWithRuntime(IEnumerable<WorkspacePanelState> panels, IEnumerable<WorkspaceDocumentState> documents)
    {
        // Arrays are used as they are; other sequences are materialised once so the filters below
        // enumerate them a single time.
        var panelArray = panels as WorkspacePanelState[] ?? panels.ToArray();
        var documentArray = documents as WorkspaceDocumentState[] ?? documents.ToArray();
        // Panel.Details is left out here, so it is stripped from every stack, docked or floating.
        var visiblePanels = panelArray
            .Where(panel => !string.Equals(panel.Id, "Panel.Details", StringComparison.OrdinalIgnoreCase)
                && panel.IsOpen
                && panel.IsVisible
                && panel.PresentationMode != WorkspacePresentationMode.Hidden)
            .ToArray();
        var visibleDocuments = documentArray
            .Where(document => document.IsOpen
                && document.IsVisible
                && document.PresentationMode != WorkspacePresentationMode.Hidden)
            .ToArray();

        // Docked panel IDs are kept in their own set because the Outliner, Console and Vault
        // re-insertion below depends on the panel being docked, while documents are only needed in
        // the combined set.
        var dockedPanelIds = visiblePanels
            .Where(panel => panel.PresentationMode != WorkspacePresentationMode.Floating)
            .Select(panel => panel.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var dockedIds = new HashSet<string>(dockedPanelIds, StringComparer.OrdinalIgnoreCase);
        dockedIds.UnionWith(visibleDocuments
            .Where(document => document.PresentationMode != WorkspacePresentationMode.Floating)
            .Select(document => document.Id));

        // Floating IDs are allowed only in floating window trees and docked IDs only in the main
        // tree, so an item whose mode changed is removed from the side it left.
        var floatingIds = visiblePanels
            .Where(panel => panel.PresentationMode == WorkspacePresentationMode.Floating)
            .Select(panel => panel.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        floatingIds.UnionWith(visibleDocuments
            .Where(document => document.PresentationMode == WorkspacePresentationMode.Floating)
            .Select(document => document.Id));

        ReconcileStackItems(EnumerateNodes(_layout.Root), dockedIds);
        foreach (var floatingWindow in _layout.FloatingWindows)
        {
            ReconcileStackItems(EnumerateNodes(floatingWindow.Root), floatingIds);
        }

        // The board is ensured whether or not its document is open; FindStackByItemId also
        // searches floating windows, so an item already floating is not duplicated into the main
        // tree.
        EnsureItemInSurfaceStack("Document.Board", "Shell.DocumentTabs");
        if (dockedPanelIds.Contains("Panel.Outliner"))
        {
            EnsureItemInSurfaceStack("Panel.Outliner", "Panel.Outliner");
        }

        if (dockedPanelIds.Contains("Panel.Console"))
        {
            EnsureItemInSurfaceStack("Panel.Console", "Panel.Console");
        }

        if (dockedPanelIds.Contains("Panel.Vault"))
        {
            // Vault honours a left or right host surface reported by the panel; any other value
            // falls back to its default hint, Shell.Vault.Right.
            var hostSurfaceId = panelArray
                .FirstOrDefault(panel => string.Equals(panel.Id, "Panel.Vault", StringComparison.OrdinalIgnoreCase))
                ?.HostSurfaceId;
            var surfaceHint = string.Equals(hostSurfaceId, "Shell.Vault.Left", StringComparison.OrdinalIgnoreCase)
                || string.Equals(hostSurfaceId, "Shell.Vault.Right", StringComparison.OrdinalIgnoreCase)
                    ? hostSurfaceId
                    : GetSurfaceHintForItem("Panel.Vault");
            EnsureItemInSurfaceStack("Panel.Vault", surfaceHint);
        }

        // Cleanup runs after the filtering above may have emptied stacks; the root goes by ref
        // because a split left with one child is replaced by that child.
        var root = _layout.Root;
        CleanupEmptyNodes(ref root);
        _layout.Root = root;
        CleanupFloatingWindows();
    }

    /// <summary>
    /// Keeps only allowed items, dropping case-insensitive duplicates while keeping first
    /// occurrences in order, then repairs the selection.
    /// </summary>
    private static void ReconcileStackItems(IEnumerable<WorkspaceDockNodeLayoutState> nodes, HashSet<string> allowedIds)
    {
        foreach (var node in nodes)
        {
            if (ParseKind(node.Kind) != WorkspaceDockNodeKind.Stack)
            {
                continue;
            }

            node.Items = node.Items
                .Where(id => allowedIds.Contains(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A selection that no longer names a remaining item moves to the first item, and a
            // blank selection is filled the same way, so afterwards SelectedItemId is an existing
            // item, or null when the stack is empty.
            if (!string.IsNullOrWhiteSpace(node.SelectedItemId)
                && !node.Items.Contains(node.SelectedItemId, StringComparer.OrdinalIgnoreCase))
            {
                node.SelectedItemId = node.Items.FirstOrDefault();
            }

            if (string.IsNullOrWhiteSpace(node.SelectedItemId))
            {
                node.SelectedItemId = node.Items.FirstOrDefault();
            }
        }
    }

    public bool BeginDrag(string sourceItemId)
    {
        // Fails when the ID is blank or the item sits in no stack of the main tree or any floating
        // window.
        if (string.IsNullOrWhiteSpace(sourceItemId))
        {
            return false;
        }

        var sourceStack = FindStackByItemId(sourceItemId);
        if (sourceStack is null)
        {
            return false;
        }

        // The initial target is the source's own stack with Center placement, so committing
        // without any UpdatePreview only selects the dragged item.
        _preview.IsActive = true;
        _preview.SourceItemId = sourceItemId.Trim();
        _preview.TargetNodeId = sourceStack.Id;
        _preview.TargetItemId = sourceItemId.Trim();
        _preview.Placement = WorkspaceDockPlacement.Center;
        _preview.Description = "Dragging " + sourceItemId;
        return true;
    }

    public bool UpdatePreview(string targetItemOrNodeId, WorkspaceDockPlacement placement)
    {
        // Ignored unless BeginDrag has started a drag that is still active.
        if (!_preview.IsActive || string.IsNullOrWhiteSpace(_preview.SourceItemId))
        {
            return false;
        }

        // Accepts a node ID or an item ID; node IDs are tried first, so an item whose name equals
        // a node ID resolves to that node.
        var targetNode = FindTargetNode(targetItemOrNodeId);
        if (targetNode is null)
        {
            return false;
        }

        _preview.TargetNodeId = targetNode.Id;
        // The raw argument is stored untrimmed, while TargetNodeId holds the resolved node.
        _preview.TargetItemId = targetItemOrNodeId;
        _preview.Placement = placement;
        // For example "Panel.Console -> stack_005 (Left)".
        _preview.Description = $"{_preview.SourceItemId} -> {targetNode.Id} ({placement})";
        return true;
    }

    public bool CommitPreview()
    {
        if (!_preview.IsActive
            || string.IsNullOrWhiteSpace(_preview.SourceItemId)
            || string.IsNullOrWhiteSpace(_preview.TargetNodeId))
        {
            return false;
        }

        var sourceItemId = _preview.SourceItemId.Trim();
        // The source stack is looked up again at commit time because the layout may have changed
        // since BeginDrag.
        var sourceStack = FindStackByItemId(sourceItemId);
        // The target is looked up in the main tree and in every floating window. Non-stack
        // targets are rejected.
        var targetNode = FindNodeByIdAll(_preview.TargetNodeId);
        if (sourceStack is null || targetNode is null)
        {
            return false;
        }

        if (ParseKind(targetNode.Kind) != WorkspaceDockNodeKind.Stack)
        {
            return false;
        }

        // Center on the item's own stack moves nothing and only changes the selection.
        if (string.Equals(sourceStack.Id, targetNode.Id, StringComparison.OrdinalIgnoreCase)
            && _preview.Placement == WorkspaceDockPlacement.Center)
        {
            sourceStack.SelectedItemId = sourceItemId;
            CancelDrag();
            return true;
        }

        // Removal happens before the target is edited, so with source and target the same stack
        // and an edge placement the split wraps the already shrunk stack; a stack holding only A,
        // dragged Left onto itself, becomes split[new stack A, empty stack], which cleanup
        // collapses to the new stack alone.
        RemoveItemFromStack(sourceStack, sourceItemId);
        if (_preview.Placement == WorkspaceDockPlacement.Center)
        {
            // The Contains check keeps the target from listing the item twice.
            if (!targetNode.Items.Contains(sourceItemId, StringComparer.OrdinalIgnoreCase))
            {
                targetNode.Items.Add(sourceItemId);
            }

            targetNode.SelectedItemId = sourceItemId;
        }
        else
        {
            // The new stack takes its surface hint from the item and a weight of 1.
            var insertedStack = CreateStackNode(GetSurfaceHintForItem(sourceItemId), sourceItemId, 1d);
            var splitRoot = _layout.Root;
            // Every tree is tried because the target may be in the main tree or in any floating
            // window; trees without that node ID are left unchanged, and each match gets its own
            // copy of the inserted stack because CreateSplitNode clones its children.
            SplitAroundTarget(ref splitRoot, targetNode.Id, insertedStack, _preview.Placement);
            _layout.Root = splitRoot;
            foreach (var floatingWindow in _layout.FloatingWindows)
            {
                var windowRoot = floatingWindow.Root;
                SplitAroundTarget(ref windowRoot, targetNode.Id, insertedStack, _preview.Placement);
                floatingWindow.Root = windowRoot;
            }
        }

        // Cleanup removes the source stack if the move emptied it and drops floating windows that
        // lost their last item.
        var root = _layout.Root;
        CleanupEmptyNodes(ref root);
        _layout.Root = root;
        CleanupFloatingWindows();
        CancelDrag();
        return true;
    }

    /// <summary>
    /// Resets the preview to idle values in place rather than replacing the object.
    /// </summary>
    public void CancelDrag()
    {
        _preview.IsActive = false;
        _preview.SourceItemId = null;
        _preview.TargetNodeId = null;
        _preview.TargetItemId = null;
        _preview.Placement = WorkspaceDockPlacement.Center;
        _preview.Description = "Idle";
    }

    public string GetDropHintText()
    {
        // Description reads "Idle" after CancelDrag, but this method reports "Dock idle" whenever
        // no drag is active.
        return _preview.IsActive ? _preview.Description : "Dock idle";
    }

    public WorkspaceDockNodeLayoutState FindNode(string nodeId)
    {
        // Returns the live node from the tree, not a copy as FindFloatingWindow does, so changes
        // to the result alter the layout directly.
        return string.IsNullOrWhiteSpace(nodeId) ? null : FindNodeByIdAll(nodeId.Trim());
    }

    public bool FloatItem(string itemId, string title = null)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return false;
        }

        var normalizedItemId = itemId.Trim();
        var existingWindow = FindFloatingWindowByItemId(normalizedItemId);
        // An item already floating stays where it is; only a non-blank title is applied, and the
        // call reports success.
        if (existingWindow is not null)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                existingWindow.Title = title.Trim();
            }

            return true;
        }

        var sourceStack = FindStackByItemId(normalizedItemId);
        if (sourceStack is null)
        {
            return false;
        }

        RemoveItemFromStack(sourceStack, normalizedItemId);
        // Size starts at 640 by 420 and Left and Top are not set here; the window ID comes from a
        // GUID, while the new stack still takes a node counter value.
        var floatingWindow = new WorkspaceFloatingDockWindowLayoutState
        {
            Id = NextFloatingWindowId(),
            Title = string.IsNullOrWhiteSpace(title) ? normalizedItemId : title.Trim(),
            Width = 640d,
            Height = 420d,
            Root = CreateStackNode(GetSurfaceHintForItem(normalizedItemId), normalizedItemId, 1d)
        };
        _layout.FloatingWindows.Add(floatingWindow);

        // The source stack may now be empty and is pruned.
        var root = _layout.Root;
        CleanupEmptyNodes(ref root);
        _layout.Root = root;
        CleanupFloatingWindows();
        return true;
    }

    public bool DockItem(string itemId, string targetSurfaceHint = null)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return false;
        }

        var normalizedItemId = itemId.Trim();
        var floatingWindow = FindFloatingWindowByItemId(normalizedItemId);
        // Only an item currently in a floating window can be docked; an item already docked gets
        // false.
        if (floatingWindow is null)
        {
            return false;
        }

        if (!RemoveItemFromFloatingWindow(floatingWindow, normalizedItemId))
        {
            return false;
        }

        // An explicit hint wins, otherwise the item's default surface is used; the item joins the
        // first main-tree stack with that hint, or a new stack split to the right of the root.
        EnsureItemInSurfaceStack(
            normalizedItemId,
            string.IsNullOrWhiteSpace(targetSurfaceHint) ? GetSurfaceHintForItem(normalizedItemId) : targetSurfaceHint.Trim());

        var root = _layout.Root;
        CleanupEmptyNodes(ref root);
        _layout.Root = root;
        CleanupFloatingWindows();
        return true;
    }

    public bool DockFloatingWindow(string windowId, string targetSurfaceHint = null)
    {
        var floatingWindow = string.IsNullOrWhiteSpace(windowId) ? null : FindFloatingWindowById(windowId.Trim());
        if (floatingWindow is null)
        {
            return false;
        }

        // A window with no items is simply removed. Otherwise every item is taken out of the
        // window and placed in turn, and the window is removed afterwards.
        var items = EnumerateItems(floatingWindow.Root).ToArray();
        if (items.Length == 0)
        {
            _layout.FloatingWindows.RemoveAll(window => string.Equals(window.Id, floatingWindow.Id, StringComparison.OrdinalIgnoreCase));
            return true;
        }

        // The item list was copied above, so removing items and windows inside the loop does not
        // disturb the enumeration.
        foreach (var item in items)
        {
            // The item leaves this window first, so EnsureItemInSurfaceStack places it in the
            // main tree.
            RemoveItemFromFloatingWindow(floatingWindow, item);
            EnsureItemInSurfaceStack(
                item,
                string.IsNullOrWhiteSpace(targetSurfaceHint) ? GetSurfaceHintForItem(item) : targetSurfaceHint.Trim());
        }

        // Matches nothing when RemoveItemFromFloatingWindow already removed the window as its last
        // item left.
        _layout.FloatingWindows.RemoveAll(window => string.Equals(window.Id, floatingWindow.Id, StringComparison.OrdinalIgnoreCase));

        var root = _layout.Root;
        CleanupEmptyNodes(ref root);
        _layout.Root = root;
        CleanupFloatingWindows();
        return true;
    }

    public bool UpdateFloatingWindowPlacement(string windowId, double left, double top, double width, double height)
    {
        // Values are stored as given with no range checks; false only when no window has the ID.
        var floatingWindow = string.IsNullOrWhiteSpace(windowId) ? null : FindFloatingWindowById(windowId.Trim());
        if (floatingWindow is null)
        {
            return false;
        }

        floatingWindow.Left = left;
        floatingWindow.Top = top;
        floatingWindow.Width = width;
        floatingWindow.Height = height;
        return true;
    }

    public WorkspaceFloatingDockWindowLayoutState FindFloatingWindow(string windowId)
    {
        // Returns a copy, so changes must go through UpdateFloatingWindowPlacement and the other
        // mutators.
        var floatingWindow = string.IsNullOrWhiteSpace(windowId) ? null : FindFloatingWindowById(windowId.Trim());
        return floatingWindow is null ? null : CloneFloatingWindow(floatingWindow);
    }

    /// <summary>
    /// Builds a fixed skeleton: a vertical root split over an upper horizontal split (weight 0.82)
    /// and the console stack (0.18); the upper split holds the document stack (0.74) beside a
    /// vertical side split (0.26) containing the outliner stack (0.4).
    /// </summary>
    private WorkspaceDockLayoutState BuildDefaultLayout(IEnumerable<WorkspacePanelState> panels, IEnumerable<WorkspaceDocumentState> documents)
    {
        // Only open and visible are checked here; presentation mode is applied later by
        // ReconcileWithRuntime.
        var hasBoard = documents.Any(document =>
            string.Equals(document.Id, "Document.Board", StringComparison.OrdinalIgnoreCase) && document.IsOpen && document.IsVisible);
        var hasOutliner = panels.Any(panel =>
            string.Equals(panel.Id, "Panel.Outliner", StringComparison.OrdinalIgnoreCase) && panel.IsOpen && panel.IsVisible);
        var hasConsole = panels.Any(panel =>
            string.Equals(panel.Id, "Panel.Console", StringComparison.OrdinalIgnoreCase) && panel.IsOpen && panel.IsVisible);

        var documentStack = CreateStackNode("Shell.DocumentTabs", hasBoard ? "Document.Board" : null, 0.74);
        var outlinerStack = CreateStackNode("Panel.Outliner", hasOutliner ? "Panel.Outliner" : null, 0.4);
        // The side split has one child, so cleanup collapses it into the outliner stack, or
        // removes it when that stack is empty; the surviving stack keeps its own weight of 0.4
        // rather than the split's 0.26.
        var sideSplit = CreateSplitNode(WorkspaceDockSplitOrientation.Vertical, 0.26, outlinerStack);
        // CreateSplitNode stores clones of its children, so these local variables do not point at
        // nodes in the finished tree.
        var upperSplit = CreateSplitNode(WorkspaceDockSplitOrientation.Horizontal, 0.82, documentStack, sideSplit);
        var consoleStack = CreateStackNode("Panel.Console", hasConsole ? "Panel.Console" : null, 0.18);
        var rootSplit = CreateSplitNode(WorkspaceDockSplitOrientation.Vertical, 1d, upperSplit, consoleStack);

        // Cleanup can remove every stack, leaving an empty root split, which
        // EnsureItemInSurfaceStack copes with.
        var layout = new WorkspaceDockLayoutState { Root = rootSplit };
        var root = layout.Root;
        CleanupEmptyNodes(ref root);
        layout.Root = root;
        return layout;
    }

    private void EnsureItemInSurfaceStack(string itemId, string surfaceHint)
    {
        // Does nothing when the item is already in any stack, docked or floating.
        if (FindStackByItemId(itemId) is not null)
        {
            return;
        }

        // Only stacks of the main tree are candidates, and the first match in depth-first order
        // wins.
        var stack = FindPreferredStack(surfaceHint);
        if (stack is null)
        {
            stack = CreateStackNode(surfaceHint, itemId, 1d);
            // An empty stack root is simply replaced by the new stack.
            if (ParseKind(_layout.Root.Kind) == WorkspaceDockNodeKind.Stack && _layout.Root.Items.Count == 0)
            {
                _layout.Root = stack;
                return;
            }

            var root = _layout.Root;
            // Otherwise the new stack goes to the right of the whole root inside a new horizontal
            // split; an empty split root becomes an empty child that the caller's cleanup removes,
            // leaving the new stack as root.
            SplitAroundTarget(ref root, root.Id, stack, WorkspaceDockPlacement.Right);
            _layout.Root = root;
            return;
        }

        if (!stack.Items.Contains(itemId, StringComparer.OrdinalIgnoreCase))
        {
            stack.Items.Add(itemId);
        }

        // Selection is filled only when the stack had none, so adding to a stack that has one
        // keeps the current selection.
        stack.SelectedItemId ??= itemId;
    }

    private WorkspaceFloatingDockWindowLayoutState FindFloatingWindowById(string windowId)
    {
        return _layout.FloatingWindows.FirstOrDefault(window => string.Equals(window.Id, windowId, StringComparison.OrdinalIgnoreCase));
    }

    private WorkspaceFloatingDockWindowLayoutState FindFloatingWindowByItemId(string itemId)
    {
        // Returns the first window whose tree lists the item, compared ignoring case.
        return _layout.FloatingWindows.FirstOrDefault(window =>
            EnumerateItems(window.Root).Contains(itemId, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks depth-first, yielding the non-blank items of each stack with duplicates removed within
    /// that stack only; an item held by two stacks is yielded twice.
    /// </summary>
    private static IEnumerable<string> EnumerateItems(WorkspaceDockNodeLayoutState node)
    {
        if (node is null)
        {
            yield break;
        }

        if (ParseKind(node.Kind) == WorkspaceDockNodeKind.Stack)
        {
            foreach (var item in node.Items
                         .Where(item => !string.IsNullOrWhiteSpace(item))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                yield return item;
            }
        }

        foreach (var child in node.Children)
        {
            foreach (var item in EnumerateItems(child))
            {
                yield return item;
            }
        }
    }

    private bool RemoveItemFromFloatingWindow(WorkspaceFloatingDockWindowLayoutState floatingWindow, string itemId)
    {
        // After removal the window tree is cleaned and a window with no items left is dropped from
        // the list; the result is true on every path.
        var windowRoot = floatingWindow.Root;
        RemoveItemFromNodeTree(ref windowRoot, itemId);
        floatingWindow.Root = windowRoot;

        var cleanedRoot = floatingWindow.Root;
        CleanupEmptyNodes(ref cleanedRoot);
        floatingWindow.Root = cleanedRoot;

        if (!EnumerateItems(floatingWindow.Root).Any())
        {
            _layout.FloatingWindows.RemoveAll(window => string.Equals(window.Id, floatingWindow.Id, StringComparison.OrdinalIgnoreCase));
        }

        return true;
    }

    /// <summary>
    /// Removes the item from every stack in the subtree, not only the first; emptied stacks are
    /// left for cleanup.
    /// </summary>
    private static void RemoveItemFromNodeTree(ref WorkspaceDockNodeLayoutState node, string itemId)
    {
        if (ParseKind(node.Kind) == WorkspaceDockNodeKind.Stack)
        {
            RemoveItemFromStack(node, itemId);
            return;
        }

        for (var index = 0; index < node.Children.Count; index++)
        {
            var child = node.Children[index];
            RemoveItemFromNodeTree(ref child, itemId);
            node.Children[index] = child;
        }
    }

    private WorkspaceDockNodeLayoutState FindPreferredStack(string surfaceHint)
    {
        // A null hint matches stacks whose SurfaceHint is null, since the comparison treats two
        // nulls as equal.
        return EnumerateNodes(_layout.Root)
            .Where(node => ParseKind(node.Kind) == WorkspaceDockNodeKind.Stack)
            .FirstOrDefault(node => string.Equals(node.SurfaceHint, surfaceHint, StringComparison.OrdinalIgnoreCase));
    }

    private WorkspaceDockNodeLayoutState FindTargetNode(string targetItemOrNodeId)
    {
        // Blank input resolves to no node; node IDs take precedence over item IDs.
        if (string.IsNullOrWhiteSpace(targetItemOrNodeId))
        {
            return null;
        }

        var normalized = targetItemOrNodeId.Trim();
        return FindNodeByIdAll(normalized) ?? FindStackByItemId(normalized);
    }

    private WorkspaceDockNodeLayoutState FindStackByItemId(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return null;
        }

        var normalized = itemId.Trim();
        // Searches the main tree first, then floating windows in list order, returning the first
        // stack that lists the trimmed item.
        return EnumerateAllNodes()
            .Where(node => ParseKind(node.Kind) == WorkspaceDockNodeKind.Stack)
            .FirstOrDefault(node => node.Items.Contains(normalized, StringComparer.OrdinalIgnoreCase));
    }

    private WorkspaceDockNodeLayoutState FindNodeByIdAll(string nodeId)
    {
        // Main tree first, then each floating window in list order.
        var node = FindNodeById(_layout.Root, nodeId);
        if (node is not null)
        {
            return node;
        }

        foreach (var floatingWindow in _layout.FloatingWindows)
        {
            node = FindNodeById(floatingWindow.Root, nodeId);
            if (node is not null)
            {
                return node;
            }
        }

        return null;
    }

    private IEnumerable<WorkspaceDockNodeLayoutState> EnumerateAllNodes()
    {
        // Lazily yields the main tree's nodes in pre-order, then each floating window's.
        foreach (var node in EnumerateNodes(_layout.Root))
        {
            yield return node;
        }

        foreach (var floatingWindow in _layout.FloatingWindows)
        {
            foreach (var node in EnumerateNodes(floatingWindow.Root))
            {
                yield return node;
            }
        }
    }

    private static WorkspaceDockNodeLayoutState FindNodeById(WorkspaceDockNodeLayoutState node, string nodeId)
    {
        // Case-insensitive pre-order search returning the first match.
        if (string.Equals(node.Id, nodeId, StringComparison.OrdinalIgnoreCase))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            var match = FindNodeById(child, nodeId);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    private static IEnumerable<WorkspaceDockNodeLayoutState> EnumerateNodes(WorkspaceDockNodeLayoutState node)
    {
        if (node is null)
        {
            yield break;
        }

        // Pre-order: a node is yielded before its children.
        yield return node;
        foreach (var child in node.Children)
        {
            foreach (var descendant in EnumerateNodes(child))
            {
                yield return descendant;
            }
        }
    }

    private void SplitAroundTarget(
        ref WorkspaceDockNodeLayoutState node,
        string targetNodeId,
        WorkspaceDockNodeLayoutState insertedStack,
        WorkspaceDockPlacement placement)
    {
        // The matched node is replaced by a split holding a copy of it and the inserted stack;
        // Left and Right give a horizontal split, any other placement a vertical one, and Left or
        // Top put the new stack first. With Left and a target weight of 0.4 the result is
        // split(Horizontal, 0.4, [inserted, target]), so the split takes over the target's share.
        if (string.Equals(node.Id, targetNodeId, StringComparison.OrdinalIgnoreCase))
        {
            var existing = CloneNode(node);
            var orientation = placement is WorkspaceDockPlacement.Left or WorkspaceDockPlacement.Right
                ? WorkspaceDockSplitOrientation.Horizontal
                : WorkspaceDockSplitOrientation.Vertical;
            var insertFirst = placement is WorkspaceDockPlacement.Left or WorkspaceDockPlacement.Top;
            node = CreateSplitNode(
                orientation,
                existing.SizeWeight,
                insertFirst ? insertedStack : existing,
                insertFirst ? existing : insertedStack);
            return;
        }

        // A matched node returns early, so its former subtree is not searched again.
        for (var index = 0; index < node.Children.Count; index++)
        {
            var child = node.Children[index];
            SplitAroundTarget(ref child, targetNodeId, insertedStack, placement);
            node.Children[index] = child;
        }
    }

    private static void RemoveItemFromStack(WorkspaceDockNodeLayoutState stack, string itemId)
    {
        // Removes every case-insensitive match, duplicates included; a removed selection moves to
        // the first remaining item, or null.
        stack.Items = stack.Items
            .Where(id => !string.Equals(id, itemId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (string.Equals(stack.SelectedItemId, itemId, StringComparison.OrdinalIgnoreCase))
        {
            stack.SelectedItemId = stack.Items.FirstOrDefault();
        }
    }

    private void CleanupEmptyNodes(ref WorkspaceDockNodeLayoutState node)
    {
        if (ParseKind(node.Kind) == WorkspaceDockNodeKind.Split)
        {
            // Children go last to first so RemoveAt does not shift indices still to be visited,
            // and each child is cleaned before it is judged, so a split emptied by its own cleanup
            // is removed in the same pass.
            for (var index = node.Children.Count - 1; index >= 0; index--)
            {
                var child = node.Children[index];
                CleanupEmptyNodes(ref child);
                node.Children[index] = child;
                if (ParseKind(child.Kind) == WorkspaceDockNodeKind.Stack && child.Items.Count == 0)
                {
                    node.Children.RemoveAt(index);
                }
                else if (ParseKind(child.Kind) == WorkspaceDockNodeKind.Split && child.Children.Count == 0)
                {
                    node.Children.RemoveAt(index);
                }
            }

            // A one-child split is replaced by that child, which keeps its own weight; a split
            // with no children stays here and is removed by its parent, or remains when it is the
            // root.
            if (node.Children.Count == 1)
            {
                node = node.Children[0];
            }
        }

        // Also runs right after a split collapses into a stack, so the surviving stack gets
        // deduplicated items and a repaired selection.
        if (ParseKind(node.Kind) == WorkspaceDockNodeKind.Stack)
        {
            node.Items = node.Items.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (!string.IsNullOrWhiteSpace(node.SelectedItemId)
                && !node.Items.Contains(node.SelectedItemId, StringComparer.OrdinalIgnoreCase))
            {
                node.SelectedItemId = node.Items.FirstOrDefault();
            }

            if (string.IsNullOrWhiteSpace(node.SelectedItemId))
            {
                node.SelectedItemId = node.Items.FirstOrDefault();
            }
        }
    }

    private WorkspaceDockNodeLayoutState CreateStackNode(string surfaceHint, string itemId, double sizeWeight = 1d)
    {
        var stack = new WorkspaceDockNodeLayoutState
        {
            Id = NextNodeId("stack"),
            Kind = WorkspaceDockNodeKind.Stack.ToString(),
            Orientation = WorkspaceDockSplitOrientation.Horizontal.ToString(),
            SizeWeight = sizeWeight,
            SurfaceHint = string.IsNullOrWhiteSpace(surfaceHint) ? null : surfaceHint.Trim(),
            SelectedItemId = itemId
        };
        // A blank itemId yields an empty stack, which cleanup removes unless an item is added
        // first.
        if (!string.IsNullOrWhiteSpace(itemId))
        {
            stack.Items.Add(itemId.Trim());
        }

        return stack;
    }

    private WorkspaceDockNodeLayoutState CreateSplitNode(
        WorkspaceDockSplitOrientation orientation,
        double sizeWeight,
        params WorkspaceDockNodeLayoutState[] children)
    {
        return new WorkspaceDockNodeLayoutState
        {
            Id = NextNodeId("split"),
            Kind = WorkspaceDockNodeKind.Split.ToString(),
            Orientation = orientation.ToString(),
            SizeWeight = sizeWeight,
            Children = children.Where(child => child is not null).Select(CloneNode).ToList()
        };
    }

    private void CleanupFloatingWindows()
    {
        // Walks in reverse so RemoveAt does not skip entries; each window's tree is cleaned and
        // windows left with no items are dropped.
        for (var index = _layout.FloatingWindows.Count - 1; index >= 0; index--)
        {
            var floatingWindow = _layout.FloatingWindows[index];
            var windowRoot = floatingWindow.Root;
            CleanupEmptyNodes(ref windowRoot);
            floatingWindow.Root = windowRoot;
            if (!EnumerateItems(floatingWindow.Root).Any())
            {
                _layout.FloatingWindows.RemoveAt(index);
            }
        }
    }

    private string NextFloatingWindowId()
    {
        // A GUID in "N" format, 32 hex digits without hyphens, so window IDs never use the node
        // counter.
        return $"float_{Guid.NewGuid():N}";
    }

    private int HighestNodeNumber()
    {
        var highest = 0;
        foreach (var node in EnumerateAllNodes())
        {
            // Reads the digits after the last underscore of each node ID: "stack_012" gives 12,
            // while IDs with no underscore or a non-numeric tail are skipped.
            var separator = node.Id?.LastIndexOf('_') ?? -1;
            if (separator >= 0 && int.TryParse(node.Id.Substring(separator + 1), out var number) && number > highest)
            {
                highest = number;
            }
        }

        return highest;
    }

    private string NextNodeId(string prefix)
    {
        // Pads to at least three digits: counter 7 gives "stack_007", 1234 gives "split_1234".
        return $"{prefix}_{++_nodeSequence:000}";
    }

    /// <summary>
    /// Default surface hint for each known item; any other item maps to "Shell.Root".
    /// </summary>
    private static string GetSurfaceHintForItem(string itemId)
    {
        if (string.Equals(itemId, "Document.Board", StringComparison.OrdinalIgnoreCase))
        {
            return "Shell.DocumentTabs";
        }

        if (string.Equals(itemId, "Panel.Outliner", StringComparison.OrdinalIgnoreCase))
        {
            return "Panel.Outliner";
        }

        if (string.Equals(itemId, "Panel.Details", StringComparison.OrdinalIgnoreCase))
        {
            return "Panel.Details";
        }

        if (string.Equals(itemId, "Panel.Console", StringComparison.OrdinalIgnoreCase))
        {
            return "Panel.Console";
        }

        if (string.Equals(itemId, "Panel.Vault", StringComparison.OrdinalIgnoreCase))
        {
            return "Shell.Vault.Right";
        }

        return "Shell.Root";
    }

    private static WorkspaceDockNodeKind ParseKind(string value)
    {
        // Parses ignoring case; a null or unrecognised kind is treated as Stack.
        return Enum.TryParse<WorkspaceDockNodeKind>(value, true, out var kind) ? kind : WorkspaceDockNodeKind.Stack;
    }

    private static WorkspaceDockLayoutState CloneLayout(WorkspaceDockLayoutState source)
    {
        // Deep copy: every node, child list and item list is new.
        return new WorkspaceDockLayoutState
        {
            Version = source.Version,
            Root = CloneNode(source.Root),
            FloatingWindows = source.FloatingWindows.Select(CloneFloatingWindow).ToList()
        };
    }

    private static WorkspaceFloatingDockWindowLayoutState CloneFloatingWindow(WorkspaceFloatingDockWindowLayoutState source)
    {
        return new WorkspaceFloatingDockWindowLayoutState
        {
            Id = source.Id,
            Title = source.Title,
            Left = source.Left,
            Top = source.Top,
            Width = source.Width,
            Height = source.Height,
            Root = CloneNode(source.Root)
        };
    }

    private static WorkspaceDockNodeLayoutState CloneNode(WorkspaceDockNodeLayoutState source)
    {
        // Recursive copy, so the clone shares no lists with the source.
        return new WorkspaceDockNodeLayoutState
        {
            Id = source.Id,
            Kind = source.Kind,
            Orientation = source.Orientation,
            SizeWeight = source.SizeWeight,
            SurfaceHint = source.SurfaceHint,
            SelectedItemId = source.SelectedItemId,
            Items = source.Items.ToList(),
            Children = source.Children.Select(CloneNode).ToList()
        };
    }

    private static WorkspaceDockPreviewState ClonePreview(WorkspaceDockPreviewState source)
    {
        // Flat copy of the preview fields.
        return new WorkspaceDockPreviewState
        {
            IsActive = source.IsActive,
            SourceItemId = source.SourceItemId,
            TargetNodeId = source.TargetNodeId,
            TargetItemId = source.TargetItemId,
            Placement = source.Placement,
            Description = source.Description
        };
    }
}
