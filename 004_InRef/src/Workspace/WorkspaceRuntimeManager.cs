/*
 * Keeps the live panel and document states of a workspace in step with a dock manager it owns.
 * LoadFromSnapshot builds states from descriptors and picks a default document and panel.
 * Activate, SetPanelOpen and the float and dock methods change states, then either ask the dock
 * manager to reconcile with the sorted lists or copy the dock layout back onto the states through
 * ApplyDockLayoutToRuntime. CaptureLayout and ApplyLayout turn the states and dock layout into a
 * saved snapshot and back, restoring focus through Activate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InRef.Foundation;

namespace InRef.Workspace;

public sealed class WorkspaceRuntimeManager
{
    /// <summary>
    /// Each panel and document lives in its typed map and also in _all under the same
    /// case-insensitive id. Lookups by kind use the typed maps, while activation and flag resets
    /// walk _all.
    /// </summary>
    private readonly Dictionary<string, WorkspacePanelState> _panels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WorkspaceDocumentState> _documents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WorkspaceItemState> _all = new(StringComparer.OrdinalIgnoreCase);
    private readonly WorkspaceDockManager _dockManager = new();

    /// <summary>
    /// Each of these builds a fresh sorted array on every read. Panels sort by title, documents by
    /// SortIndex then title, and all items by kind value then title, with titles compared ignoring
    /// case.
    /// </summary>
    public IReadOnlyList<WorkspacePanelState> Panels => _panels.Values.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToArray();
    public IReadOnlyList<WorkspaceDocumentState> Documents => _documents.Values.OrderBy(x => x.SortIndex).ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToArray();
    public IReadOnlyList<WorkspaceItemState> AllItems => _all.Values.OrderBy(x => x.Kind).ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToArray();

    public string ActiveItemId { get; private set; }
    public string ActivePanelId { get; private set; }
    public string ActiveDocumentId { get; private set; }

    public WorkspaceDockLayoutState DockLayout => _dockManager.Layout;
    public WorkspaceDockPreviewState DockPreview => _dockManager.Preview;
    public string DockingSummary => _dockManager.Summary;
    public string DockingPreviewText => _dockManager.GetDropHintText();
    public bool IsDockDragActive => _dockManager.IsDragActive;
    public string DockRootNodeId => _dockManager.RootNodeId;
    public int DockNodeCount => _dockManager.NodeCount;
    public int DockStackCount => _dockManager.StackCount;
    /// <summary>
    /// Rebuilt from the dock manager's floating windows on each read, with sizes defaulted as in
    /// CreateFloatingWindowState.
    /// </summary>
    public IReadOnlyList<WorkspaceFloatingWindowState> FloatingWindows => BuildFloatingWindows();
    public int FloatingWindowCount => _dockManager.FloatingWindowCount;

    public void Clear()
    {
        _panels.Clear();
        _documents.Clear();
        _all.Clear();
        ActiveItemId = null;
        ActivePanelId = null;
        ActiveDocumentId = null;
        // The dock manager is reset with empty lists so it holds no items that the cleared maps no
        // longer know.
        _dockManager.ResetToDefault(Array.Empty<WorkspacePanelState>(), Array.Empty<WorkspaceDocumentState>());
    }

    public void LoadFromSnapshot(WorkspaceRegistrySnapshot snapshot)
    {
        // Clearing first means a null snapshot leaves the manager empty rather than keeping the
        // old items.
        Clear();
        if (snapshot is null)
        {
            return;
        }

        var nextDocumentSortIndex = 0;

        // Descriptors of any kind other than Panel, ToolPanel or Document are skipped. A repeated
        // id overwrites the earlier entry in the same map and in _all.
        foreach (var descriptor in snapshot.Items)
        {
            switch (descriptor.Kind)
            {
                case WorkspaceItemKind.Panel:
                case WorkspaceItemKind.ToolPanel:
                    var panel = new WorkspacePanelState(descriptor);
                    _panels[panel.Id] = panel;
                    _all[panel.Id] = panel;
                    break;

                case WorkspaceItemKind.Document:
                    // Documents get sort indexes in snapshot order, e.g. three documents become 0,
                    // 1 and 2, so Documents keeps their listed order.
                    var document = new WorkspaceDocumentState(descriptor)
                    {
                        SortIndex = nextDocumentSortIndex++,
                        IsDirty = false
                    };
                    _documents[document.Id] = document;
                    _all[document.Id] = document;
                    break;
            }
        }

        // A document with the Primary capability wins, otherwise the one with the lowest sort
        // index. Activating it sets ActiveItemId and ActiveDocumentId.
        var defaultDocument = Documents.FirstOrDefault(x => x.IsPrimary) ?? Documents.FirstOrDefault();
        if (defaultDocument is not null)
        {
            Activate(defaultDocument.Id);
        }

        // The panel with id Panel.Outliner is preferred, otherwise the first by title. It is
        // forced open and visible and recorded as the active panel without calling Activate, so
        // focus stays on the document.
        var defaultPanel = Panels.FirstOrDefault(x => string.Equals(x.Id, "Panel.Outliner", StringComparison.OrdinalIgnoreCase)) ?? Panels.FirstOrDefault();
        if (defaultPanel is not null)
        {
            defaultPanel.IsVisible = true;
            defaultPanel.IsOpen = true;
            if (string.IsNullOrWhiteSpace(ActivePanelId))
            {
                ActivePanelId = defaultPanel.Id;
            }
        }

        // The dock layout is rebuilt last, from the final open, visible and active states.
        _dockManager.ResetToDefault(Panels, Documents);
    }

    /// <summary>
    /// Returns false for a blank or unknown id. Otherwise only this item is left active. Activating
    /// a document keeps ActivePanelId and activating a panel keeps ActiveDocumentId, so the two
    /// remembered ids can name different items.
    /// </summary>
    public bool Activate(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        if (!_all.TryGetValue(id, out var item))
        {
            return false;
        }

        foreach (var existing in _all.Values)
        {
            existing.IsActive = false;
        }

        item.IsActive = true;
        item.IsOpen = true;
        item.IsVisible = true;
        ActiveItemId = item.Id;

        switch (item)
        {
            case WorkspacePanelState panel:
                ActivePanelId = panel.Id;
                break;

            case WorkspaceDocumentState document:
                ActiveDocumentId = document.Id;
                break;
        }

        _dockManager.ReconcileWithRuntime(Panels, Documents);
        return true;
    }

    /// <summary>
    /// Only panels are handled here. A panel without Closable can still be opened, but a request to
    /// close it returns false with nothing changed.
    /// </summary>
    public bool SetPanelOpen(string id, bool isOpen)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        if (!_panels.TryGetValue(id, out var panel))
        {
            return false;
        }

        if (!panel.CanClose && !isOpen)
        {
            return false;
        }

        // Reopening always returns the panel to Docked, even if it was floating before it was
        // closed.
        panel.IsOpen = isOpen;
        panel.IsVisible = isOpen;
        panel.PresentationMode = isOpen
            ? WorkspacePresentationMode.Docked
            : WorkspacePresentationMode.Hidden;

        // When the active panel closes, ActivePanelId moves to the first other open and visible panel
        // by title, and focus follows it only if the closed panel held focus. If there is none, the
        // active item falls back to the active document, which may be null.
        if (!isOpen && string.Equals(ActivePanelId, panel.Id, StringComparison.OrdinalIgnoreCase))
        {
            panel.IsActive = false;
            ActivePanelId = _panels.Values
                .Where(x => x.IsOpen && x.IsVisible && !string.Equals(x.Id, panel.Id, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Id)
                .FirstOrDefault();

            if (string.Equals(ActiveItemId, panel.Id, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(ActivePanelId) && _panels.TryGetValue(ActivePanelId!, out var replacement))
            {
                replacement.IsActive = true;
                ActiveItemId = replacement.Id;
            }
            else if (string.Equals(ActiveItemId, panel.Id, StringComparison.OrdinalIgnoreCase))
            {
                ActiveItemId = ActiveDocumentId;
            }
        }

        _dockManager.ReconcileWithRuntime(Panels, Documents);
        return true;
    }

    public bool BeginDockDrag(string itemId) => _dockManager.BeginDrag(itemId);

    public bool UpdateDockPreview(string targetItemOrNodeId, WorkspaceDockPlacement placement)
        => _dockManager.UpdatePreview(targetItemOrNodeId, placement);

    public bool CommitDockPreview()
    {
        // Runtime states are refreshed from the dock layout only when the manager reports a
        // commit; a refused preview leaves them as they were.
        var committed = _dockManager.CommitPreview();
        if (committed)
        {
            ApplyDockLayoutToRuntime();
        }

        return committed;
    }

    public void CancelDockPreview() => _dockManager.CancelDrag();

    public bool FloatItem(string itemId)
    {
        // Only items whose capabilities include Floatable can float.
        if (string.IsNullOrWhiteSpace(itemId) || !_all.TryGetValue(itemId, out var item) || !item.CanFloat)
        {
            return false;
        }

        if (!_dockManager.FloatItem(item.Id, item.Title))
        {
            return false;
        }

        // States are copied from the new layout first, so the item already reads as Floating when
        // Activate marks it active and triggers a reconcile.
        ApplyDockLayoutToRuntime();
        Activate(item.Id);
        return true;
    }

    public bool DockItem(string itemId, string targetSurfaceHint = null)
    {
        // Any known id is passed on to the dock manager, whatever its capability flags.
        if (string.IsNullOrWhiteSpace(itemId) || !_all.ContainsKey(itemId))
        {
            return false;
        }

        if (!_dockManager.DockItem(itemId, targetSurfaceHint))
        {
            return false;
        }

        ApplyDockLayoutToRuntime();
        Activate(itemId);
        return true;
    }

    /// <summary>
    /// Unlike FloatItem and DockItem, docking a whole window refreshes states but activates
    /// nothing.
    /// </summary>
    public bool DockFloatingWindow(string windowId, string targetSurfaceHint = null)
    {
        if (!_dockManager.DockFloatingWindow(windowId, targetSurfaceHint))
        {
            return false;
        }

        ApplyDockLayoutToRuntime();
        return true;
    }

    public bool UpdateFloatingWindowPlacement(string windowId, double left, double top, double width, double height)
        => _dockManager.UpdateFloatingWindowPlacement(windowId, left, top, width, height);

    public WorkspaceLayoutSnapshot CaptureLayout(
        string layoutId,
        WorkspaceWindowPlacement windowPlacement,
        WorkspaceShellLayoutState shellState)
    {
        // A blank layout id becomes Default and also serves as the display name.
        var normalizedLayoutId = string.IsNullOrWhiteSpace(layoutId) ? "Default" : layoutId.Trim();

        // A null window placement becomes a default one, and a null shell state is built from the
        // current active ids. Each panel records its index in title order as Order. Presentation
        // modes are stored as enum names so ParsePresentationMode can read them back.
        var snapshot = new WorkspaceLayoutSnapshot
        {
            LayoutId = normalizedLayoutId,
            DisplayName = normalizedLayoutId,
            Window = windowPlacement ?? new WorkspaceWindowPlacement(),
            Shell = shellState ?? new WorkspaceShellLayoutState
            {
                ActiveItemId = ActiveItemId,
                ActivePanelId = ActivePanelId,
                ActiveDocumentId = ActiveDocumentId
            },
            Panels = Panels.Select((panel, index) => new WorkspacePanelLayoutState
            {
                Id = panel.Id,
                IsOpen = panel.IsOpen,
                IsVisible = panel.IsVisible,
                HostSurfaceId = panel.HostSurfaceId,
                PresentationMode = panel.PresentationMode.ToString(),
                Order = index
            }).ToList(),
            Documents = Documents.Select(document => new WorkspaceDocumentLayoutState
            {
                Id = document.Id,
                IsOpen = document.IsOpen,
                IsVisible = document.IsVisible,
                IsActive = document.IsActive,
                TabHostId = document.TabHostId,
                PresentationMode = document.PresentationMode.ToString(),
                SortIndex = document.SortIndex,
                IsDirty = document.IsDirty
            }).ToList(),
            Docking = _dockManager.CaptureLayout(Panels, Documents)
        };

        return snapshot;
    }

    public bool ApplyLayout(WorkspaceLayoutSnapshot layout)
    {
        if (layout is null)
        {
            return false;
        }

        // When the layout has no entry for Panel.Vault, that panel is reset to hidden on the
        // Shell.Vault.Right host. Every other panel missing from the layout is left untouched.
        if (_panels.TryGetValue("Panel.Vault", out var vaultPanel) &&
            !layout.Panels.Any(panel => string.Equals(panel.Id, "Panel.Vault", StringComparison.OrdinalIgnoreCase)))
        {
            vaultPanel.IsOpen = false;
            vaultPanel.IsVisible = false;
            vaultPanel.HostSurfaceId = "Shell.Vault.Right";
            vaultPanel.PresentationMode = WorkspacePresentationMode.Hidden;
        }

        foreach (var panelLayout in layout.Panels)
        {
            if (!_panels.TryGetValue(panelLayout.Id, out var panel))
            {
                continue;
            }

            panel.IsOpen = panelLayout.IsOpen;
            panel.IsVisible = panelLayout.IsVisible;
            panel.HostSurfaceId = panelLayout.HostSurfaceId;
            // Missing or unreadable mode text falls back to Docked for an open panel and to Hidden
            // for a closed one.
            panel.PresentationMode = ParsePresentationMode(panelLayout.PresentationMode, panelLayout.IsOpen
                ? WorkspacePresentationMode.Docked
                : WorkspacePresentationMode.Hidden);
        }

        foreach (var documentLayout in layout.Documents)
        {
            if (!_documents.TryGetValue(documentLayout.Id, out var document))
            {
                continue;
            }

            document.IsOpen = documentLayout.IsOpen;
            document.IsVisible = documentLayout.IsVisible;
            document.TabHostId = documentLayout.TabHostId;
            document.SortIndex = documentLayout.SortIndex;
            document.IsDirty = documentLayout.IsDirty;
            document.PresentationMode = ParsePresentationMode(documentLayout.PresentationMode, WorkspacePresentationMode.TabbedDocument);
            document.IsActive = false;
        }

        // After the dock layout loads, ApplyDockLayoutToRuntime overrides the values set above for
        // every item found in a stack or floating window.
        _dockManager.LoadLayout(layout.Docking, Panels, Documents);
        ApplyDockLayoutToRuntime();

        // All activity is wiped so that the Activate call below decides focus from scratch.
        foreach (var item in _all.Values)
        {
            item.IsActive = false;
        }

        ActiveItemId = null;
        ActivePanelId = null;
        ActiveDocumentId = null;

        // Candidates are tried in this order, but ?? only skips null. A blank ActiveDocumentId
        // stops the chain, fails the check below and drops straight to the fallbacks.
        var requestedActiveId = layout.Shell.ActiveDocumentId
                             ?? layout.Shell.ActiveItemId
                             ?? layout.Documents.FirstOrDefault(x => x.IsActive)?.Id
                             ?? layout.Shell.ActivePanelId;

        if (!string.IsNullOrWhiteSpace(requestedActiveId) && Activate(requestedActiveId))
        {
            return true;
        }

        // The fallback prefers the first open and visible document in sort order, then any
        // document, then the same for panels. False comes back only when nothing is loaded or
        // activation fails.
        var fallbackDocument = Documents.FirstOrDefault(x => x.IsOpen && x.IsVisible) ?? Documents.FirstOrDefault();
        if (fallbackDocument is not null)
        {
            return Activate(fallbackDocument.Id);
        }

        var fallbackPanel = Panels.FirstOrDefault(x => x.IsOpen && x.IsVisible) ?? Panels.FirstOrDefault();
        return fallbackPanel is not null && Activate(fallbackPanel.Id);
    }

    public bool TryGetPanel(string id, out WorkspacePanelState panel)
    {
        // A blank id returns false without touching the map, and the out value is null on any
        // failure.
        if (!string.IsNullOrWhiteSpace(id) && _panels.TryGetValue(id, out panel!))
        {
            return true;
        }

        panel = null;
        return false;
    }

    public bool TryGetDocument(string id, out WorkspaceDocumentState document)
    {
        if (!string.IsNullOrWhiteSpace(id) && _documents.TryGetValue(id, out document!))
        {
            return true;
        }

        document = null;
        return false;
    }

    /// <summary>
    /// Copies placement from the dock layout onto each state. A floating window takes precedence
    /// over a stack for an item found in both.
    /// </summary>
    private void ApplyDockLayoutToRuntime()
    {
        var dockLayout = _dockManager.Layout;
        var stackLookup = BuildStackLookup(dockLayout.Root);
        var floatingLookup = BuildFloatingLookup(dockLayout);

        foreach (var document in _documents.Values)
        {
            if (floatingLookup.TryGetValue(document.Id, out var floatingWindow))
            {
                document.IsOpen = true;
                document.IsVisible = true;
                document.PresentationMode = WorkspacePresentationMode.Floating;
                document.TabHostId = floatingWindow.WindowId;
            }
            else if (stackLookup.TryGetValue(document.Id, out var stack))
            {
                document.IsOpen = true;
                document.IsVisible = true;
                document.PresentationMode = WorkspacePresentationMode.TabbedDocument;
                // A stack without a surface hint puts the document back in Shell.DocumentTabs.
                // Documents found in neither lookup keep their current values.
                document.TabHostId = string.IsNullOrWhiteSpace(stack.SurfaceHint) ? "Shell.DocumentTabs" : stack.SurfaceHint;
            }
        }

        foreach (var panel in _panels.Values)
        {
            if (floatingLookup.TryGetValue(panel.Id, out var floatingWindow))
            {
                panel.IsOpen = true;
                panel.IsVisible = true;
                panel.PresentationMode = WorkspacePresentationMode.Floating;
                panel.HostSurfaceId = floatingWindow.WindowId;
            }
            else if (stackLookup.TryGetValue(panel.Id, out var stack))
            {
                panel.IsOpen = true;
                panel.IsVisible = true;
                panel.PresentationMode = WorkspacePresentationMode.Docked;
                // A panel keeps its previous host when the stack has no hint.
                panel.HostSurfaceId = string.IsNullOrWhiteSpace(stack.SurfaceHint) ? panel.HostSurfaceId : stack.SurfaceHint;
            }
            else if (panel.PresentationMode == WorkspacePresentationMode.Docked)
            {
                // A docked panel found in no stack or window shows only if it is open, e.g. a
                // closed docked panel becomes invisible. Panels in any other mode are left as they
                // are.
                panel.IsVisible = panel.IsOpen;
            }
        }
    }

    /// <summary>
    /// Maps each item id to its stack node by walking the main root only, so floating window
    /// contents are not included. Node kinds are compared as text against the Stack enum name,
    /// ignoring case. If an id sits in two stacks, the later one in depth-first order wins.
    /// </summary>
    private static Dictionary<string, WorkspaceDockNodeLayoutState> BuildStackLookup(WorkspaceDockNodeLayoutState root)
    {
        var lookup = new Dictionary<string, WorkspaceDockNodeLayoutState>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in EnumerateNodes(root))
        {
            if (!string.Equals(node.Kind, WorkspaceDockNodeKind.Stack.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var itemId in node.Items.Where(i => !string.IsNullOrWhiteSpace(i)))
            {
                lookup[itemId] = node;
            }
        }

        return lookup;
    }

    /// <summary>
    /// Yields a node before its children, depth first, through nested iterators. A null node or
    /// subtree yields nothing.
    /// </summary>
    private static IEnumerable<WorkspaceDockNodeLayoutState> EnumerateNodes(WorkspaceDockNodeLayoutState node)
    {
        if (node is null)
        {
            yield break;
        }

        yield return node;
        foreach (var child in node.Children)
        {
            foreach (var descendant in EnumerateNodes(child))
            {
                yield return descendant;
            }
        }
    }

    private static Dictionary<string, WorkspaceFloatingWindowState> BuildFloatingLookup(WorkspaceDockLayoutState dockLayout)
    {
        var lookup = new Dictionary<string, WorkspaceFloatingWindowState>(StringComparer.OrdinalIgnoreCase);
        foreach (var floatingWindow in dockLayout.FloatingWindows)
        {
            var runtimeWindow = CreateFloatingWindowState(floatingWindow);

            foreach (var itemId in runtimeWindow.ItemIds)
            {
                // An item listed in more than one floating window maps to the last window.
                lookup[itemId] = runtimeWindow;
            }
        }

        return lookup;
    }

    private IReadOnlyList<WorkspaceFloatingWindowState> BuildFloatingWindows()
        => _dockManager.FloatingWindows
            .Select(CreateFloatingWindowState)
            .ToArray();

    private static WorkspaceFloatingWindowState CreateFloatingWindowState(WorkspaceFloatingDockWindowLayoutState floatingWindow)
    {
        // Left and Top are copied as given. A width or height that is NaN, infinite, zero or
        // negative becomes 640 or 420, e.g. a Width of -1 gives 640.
        var runtimeWindow = new WorkspaceFloatingWindowState
        {
            WindowId = floatingWindow.Id,
            Title = floatingWindow.Title,
            Left = floatingWindow.Left,
            Top = floatingWindow.Top,
            Width = double.IsFinite(floatingWindow.Width) && floatingWindow.Width > 0 ? floatingWindow.Width : 640,
            Height = double.IsFinite(floatingWindow.Height) && floatingWindow.Height > 0 ? floatingWindow.Height : 420,
            SelectedItemId = floatingWindow.Root.SelectedItemId
        };

        runtimeWindow.SetItems(EnumerateItems(floatingWindow.Root));
        return runtimeWindow;
    }

    /// <summary>
    /// Yields the item ids of every stack under the node in depth-first order, skipping blanks.
    /// Duplicates are removed only within one stack, so an id in two stacks is yielded twice.
    /// </summary>
    private static IEnumerable<string> EnumerateItems(WorkspaceDockNodeLayoutState node)
    {
        if (node is null)
        {
            yield break;
        }

        if (string.Equals(node.Kind, WorkspaceDockNodeKind.Stack.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            foreach (var itemId in node.Items.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                yield return itemId;
            }
        }

        foreach (var child in node.Children)
        {
            foreach (var itemId in EnumerateItems(child))
            {
                yield return itemId;
            }
        }
    }

    /// <summary>
    /// Parses enum names ignoring case, e.g. "docked" gives Docked. Null or unknown text returns
    /// the fallback, while numeric text is accepted as an enum value.
    /// </summary>
    private static WorkspacePresentationMode ParsePresentationMode(string value, WorkspacePresentationMode fallback)
        => Enum.TryParse<WorkspacePresentationMode>(value, true, out var mode) ? mode : fallback;
}
