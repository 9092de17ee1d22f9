/*
 * Drives the workspace side of the main view model, covering layouts, panels, docking, floating
 * windows and the command surface. Layouts move between LayoutCoordinator, which loads, saves,
 * deletes and tracks recovery, and Workspace, which holds the live docking model. Each layout
 * change goes through RestoreWorkspaceLayout. Panel, dock and float operations usually refresh the
 * command surface and raise bindings only when the Workspace call reports success. The command
 * surface has a fixed group list that is created once. A context title and subtitle are derived
 * from the active item, a preferred group is chosen, and the action list for the active group is
 * rebuilt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.Workspace;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Startup order: the active layout id and quarantine count come from the coordinator, docking
    /// and floating are enabled, and the layout list is set. Next the bootstrap snapshot is loaded,
    /// then the registered extensions are loaded on top of it, the same order
    /// ApplyWorkspaceSnapshot uses. Only after that is the command surface built and refreshed,
    /// with the group chosen from the active item.
    /// </summary>
    private void InitializeWorkspaceFoundation()
    {
        Workspace.ActiveLayoutId = LayoutCoordinator.ActiveLayoutId;
        Startup.RefreshQuarantineCount(LayoutCoordinator.QuarantinedLayoutCount);
        Workspace.SupportsDocking = true;
        Workspace.SupportsFloatingWindows = true;
        Workspace.SetAvailableLayouts(LayoutCoordinator.GetAvailableLayouts());
        Workspace.LoadFromSnapshot(InRef.Workspace.WorkspaceCompositionService.CreateBootstrapSnapshot());
        Workspace.LoadRegisteredExtensions(WorkspaceExtensionRegistry.GetPanelExtensions(), WorkspaceExtensionRegistry.GetCommandExtensions());
        InitializeWorkspaceCommandSurface();
        InitializeEditorMenus();
        RefreshWorkspaceCommandSurface(autoSelectGroup: true);
    }

    /// <summary>
    /// Replaces the live workspace contents with the given snapshot and then re-registers panel and
    /// command extensions before rebuilding the command surface, menus and bindings.
    /// </summary>
    public void ApplyWorkspaceSnapshot(WorkspaceRegistrySnapshot snapshot)
    {
        Workspace.LoadFromSnapshot(snapshot);
        Workspace.LoadRegisteredExtensions(WorkspaceExtensionRegistry.GetPanelExtensions(), WorkspaceExtensionRegistry.GetCommandExtensions());
        RefreshWorkspaceCommandSurface(autoSelectGroup: true);
        RefreshEditorMenus();
        RaiseWorkspaceBindings();
    }

    /// <summary>
    /// These read-through values are computed on each read from Workspace or LayoutCoordinator;
    /// this class stores none of them.
    /// </summary>
    public int WorkspaceItemCount => Workspace.ItemCount;
    public int WorkspacePanelCount => Workspace.PanelCount;
    public int WorkspaceDocumentCount => Workspace.DocumentCount;
    public int AvailableWorkspaceLayoutCount => Workspace.LayoutCount;
    public int RegisteredWorkspacePanelCount => Workspace.RegisteredPanelExtensionCount;
    public int RegisteredWorkspaceCommandCount => Workspace.RegisteredCommandExtensionCount;
    public int RegisteredWorkspaceToolPanelCount =>Workspace.RegisteredToolPanelExtensionCount;
    /// <summary>
    /// With 3 panel and 5 command extensions this reads "3 registered panels · 5 registered
    /// commands".
    /// </summary>
    public string WorkspaceExtensionSummary =>$"{RegisteredWorkspacePanelCount} registered panels · {RegisteredWorkspaceCommandCount} registered commands";
    public string ActiveWorkspaceLayoutId => Workspace.ActiveLayoutId;
    public bool RestorePreviousWorkspaceLayout => LayoutCoordinator.RestorePreviousLayout;
    public bool StartupWorkspaceRecoveryEnabled => LayoutCoordinator.StartupRecoveryEnabled;
    public bool HasWorkspaceRecoveryLayout => LayoutCoordinator.HasRecoveryLayout;
    public bool HasLastKnownGoodWorkspaceLayout => LayoutCoordinator.HasLastKnownGoodLayout;
    public int QuarantinedWorkspaceLayoutCount => LayoutCoordinator.QuarantinedLayoutCount;
    public string WorkspaceRecoverySummary => BuildWorkspaceRecoverySummary();
    public string ActiveWorkspaceItemId => Workspace.ActiveItemId;
    public string ActiveWorkspacePanelId => Workspace.ActivePanelId;
    public string ActiveWorkspaceDocumentId => Workspace.ActiveDocumentId;


    /// <summary>
    /// The board document may be floated only when BoardSelectionPopOutResolver finds a visible
    /// image on Board. Every other item defers to Workspace.CanFloatItem. The id match ignores
    /// case.
    /// </summary>
    public bool CanFloatActiveWorkspaceItem =>
                string.Equals(ActiveWorkspaceItemId, "Document.Board", StringComparison.OrdinalIgnoreCase)
                    ? BoardSelectionPopOutResolver.HasVisibleImage(Board)
                    : Workspace.CanFloatItem(ActiveWorkspaceItemId);

    /// <summary>
    /// Docking is offered only when the workspace supports it and the active item is currently
    /// floating.
    /// </summary>
    public bool CanDockActiveWorkspaceItem => Workspace.SupportsDocking && Workspace.IsItemFloating(ActiveWorkspaceItemId);
    public string DockingSummary => Workspace.DockingSummary;
    public string DockPreviewText => Workspace.DockPreviewText;
    public bool IsDockDragActive => Workspace.IsDockDragActive;
    public string DockRootNodeId => Workspace.DockRootNodeId;
    public int DockNodeCount => Workspace.DockNodeCount;
    public int DockStackCount => Workspace.DockStackCount;
    public int FloatingWorkspaceWindowCount => Workspace.FloatingWindowCount;

    public  bool IsVaultOpen
    {
        get
        {
            // A missing vault panel state counts as closed. An open panel that is not visible also
            // counts as closed.
            WorkspacePanelState? vaultState = Workspace.FindPanelState("Panel.Vault");
            return vaultState is not null && vaultState.IsOpen && vaultState.IsVisible;
        }
    }

    /// <summary>
    /// Re-reads the layout list and quarantine count but keeps the current command group, because
    /// autoSelectGroup is false.
    /// </summary>
    public void RefreshAvailableWorkspaceLayouts()
    {
        Workspace.SetAvailableLayouts(LayoutCoordinator.GetAvailableLayouts());
        Startup.RefreshQuarantineCount(LayoutCoordinator.QuarantinedLayoutCount);
        RefreshWorkspaceCommandSurface(autoSelectGroup: false);
        RaiseWorkspaceBindings();
    }


    /// <summary>
    /// Returns false without touching shell state or the coordinator when the layout is null or
    /// Workspace.ApplyLayout rejects it. Shell state such as sidebar and console flags is applied
    /// only after the dock layout has been accepted.
    /// </summary>
    public bool RestoreWorkspaceLayout(WorkspaceLayoutSnapshot? layout)
    {
        if (layout is null)
        {
            return false;
        }

        if (!Workspace.ApplyLayout(layout))
        {
            return false;
        }

        ApplyWorkspaceShellState(layout.Shell);

        // The recovery and last-known-good snapshots are not real named layouts. Restoring them
        // puts the coordinator's active id back on the workspace instead of remembering the
        // special id. Any other layout id is recorded as the active layout.
        if (string.Equals(layout.LayoutId, "LastSessionRecovery", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(layout.LayoutId, "LastKnownGood", StringComparison.OrdinalIgnoreCase))
        {
            Workspace.ActiveLayoutId = LayoutCoordinator.ActiveLayoutId;
        }
        else
        {
            LayoutCoordinator.RememberActiveLayout(Workspace.ActiveLayoutId);
        }

        RefreshWorkspaceCommandSurface(autoSelectGroup: true);
        RaiseWorkspaceBindings();
        return true;
    }

    public WorkspaceLayoutSnapshot CaptureWorkspaceLayout(WorkspaceWindowPlacement windowPlacement)
    {
        // Captures the shell flags and the active item, panel and document ids alongside the dock
        // layout, so that RestoreWorkspaceLayout can reapply them through layout.Shell.
        var shellState = new WorkspaceShellLayoutState { SidebarOpen = IsSidebarOpen, AutoHideUi = IsAutoHideUiEnabled, OutlinerExpanded = IsOutlinerExpanded, ConsoleOpen = IsConsoleOpen, ActiveItemId = Workspace.ActiveItemId, ActivePanelId = Workspace.ActivePanelId, ActiveDocumentId = Workspace.ActiveDocumentId };
        return Workspace.CaptureLayout(Workspace.ActiveLayoutId, windowPlacement, shellState);
    }

    /// <summary>
    /// The same captured snapshot is written three times: as the active named layout, as
    /// last-known-good, and as the recovery layout. This keeps both fallback restores in step with
    /// the last explicit save.
    /// </summary>
    public void SaveActiveWorkspaceLayout(WorkspaceWindowPlacement windowPlacement)
    {
        WorkspaceLayoutSnapshot layout = CaptureWorkspaceLayout(windowPlacement);
        LayoutCoordinator.SaveLayout(layout);
        LayoutCoordinator.SaveLastKnownGoodLayout(layout);
        LayoutCoordinator.SaveRecoveryLayout(layout);
        RefreshAvailableWorkspaceLayouts();
        Startup.RefreshQuarantineCount(LayoutCoordinator.QuarantinedLayoutCount);
        RaiseWorkspaceBindings();
    }

    public void SaveWorkspaceLayoutAs(string layoutId, WorkspaceWindowPlacement windowPlacement)
    {
        WorkspaceLayoutSnapshot snapshot = CaptureWorkspaceLayout(windowPlacement);
            // The layout id is passed as both id and name. The active id is then taken from the
            // returned snapshot rather than from the argument.
            WorkspaceLayoutSnapshot saved = LayoutCoordinator.SaveLayoutAs(snapshot, layoutId, layoutId);
            Workspace.ActiveLayoutId = saved.LayoutId;
            RefreshAvailableWorkspaceLayouts();
            RaiseWorkspaceBindings();
    }

    /// <summary>
    /// A null result from LoadLayout, such as for an unknown id, reaches RestoreWorkspaceLayout,
    /// which returns false. In that case nothing is refreshed.
    /// </summary>
    public bool SelectWorkspaceLayout(string? layoutId)
    {
        WorkspaceLayoutSnapshot? layout = LayoutCoordinator.LoadLayout(layoutId);
        bool result = RestoreWorkspaceLayout(layout);
        if (result)
        {
            RefreshAvailableWorkspaceLayouts();
            RaiseWorkspaceBindings();
        }

        return result;
    }

    /// <summary>
    /// Only the sign of direction matters. Zero, or fewer than two layouts, returns false.
    /// </summary>
    public bool CycleWorkspaceLayout(int direction)
    {
        if (direction == 0 || Workspace.AvailableLayouts.Count <= 1)
        {
            return false;
        }

        // If the active id is not in the list, FirstOrDefault yields a default tuple, so the
        // active index is treated as 0.
        var activeIndex = Workspace.AvailableLayouts.Select((layout, index) => (layout, index)).FirstOrDefault(x => string.Equals(x.layout.Id, ActiveWorkspaceLayoutId, StringComparison.OrdinalIgnoreCase)).index;
        var step = direction < 0 ? -1 : 1;
        // Adding Count before the modulo keeps the index non-negative. With 4 layouts and active
        // index 0, stepping -1 gives (0 - 1 + 4) % 4 = 3, which wraps to the last layout.
        var nextIndex = (activeIndex + step + Workspace.AvailableLayouts.Count) % Workspace.AvailableLayouts.Count;
        return SelectWorkspaceLayout(Workspace.AvailableLayouts[nextIndex].Id);
    }

    /// <summary>
    /// Returns false when the coordinator has no recovery layout. Otherwise the result is whatever
    /// RestoreWorkspaceLayout returns.
    /// </summary>
    public bool RecoverLastWorkspaceSession()
    {
        WorkspaceLayoutSnapshot? recovery = LayoutCoordinator.TryLoadRecoveryLayout();
        if (recovery is null)
        {
            return false;
        }

        bool result = RestoreWorkspaceLayout(recovery);
        if (result)
        {
            RefreshAvailableWorkspaceLayouts();
        }

        return result;
    }

    /// <summary>
    /// Follows the same path as session recovery but uses the last-known-good snapshot saved by
    /// SaveActiveWorkspaceLayout.
    /// </summary>
    public bool RestoreLastKnownGoodWorkspaceLayout()
    {
        WorkspaceLayoutSnapshot? lastKnownGood = LayoutCoordinator.TryLoadLastKnownGoodLayout();
        if (lastKnownGood is null)
        {
            return false;
        }

        bool result = RestoreWorkspaceLayout(lastKnownGood);
        if (result)
        {
            RefreshAvailableWorkspaceLayouts();
        }

        return result;
    }

    /// <summary>
    /// Nothing changes unless the coordinator actually deletes the layout. If the deleted layout
    /// was active, the Default preset is restored so the workspace does not keep pointing at a
    /// removed id. The result of that restore is not checked.
    /// </summary>
    public bool DeleteWorkspaceLayout(string? layoutId)
    {
        if (!LayoutCoordinator.DeleteLayout(layoutId))
        {
            return false;
        }

        if (string.Equals(ActiveWorkspaceLayoutId, layoutId, StringComparison.OrdinalIgnoreCase))
        {
            RestoreWorkspaceLayout(LayoutCoordinator.CreatePresetLayout("Default"));
        }

        RefreshAvailableWorkspaceLayouts();
        RaiseWorkspaceBindings();
        return true;
    }

    public void ResetWorkspaceLayoutToDefault()
    {
        // The result of the restore is ignored. Bindings are raised even if the Default preset is
        // rejected.
        RestoreWorkspaceLayout(LayoutCoordinator.CreatePresetLayout("Default"));
        RaiseWorkspaceBindings();
    }

    public void ActivateWorkspaceItem(string? id)
    {
        if (Workspace.ActivateItem(id))
        {
            RefreshWorkspaceCommandSurface(autoSelectGroup: true);
            RaiseWorkspaceBindings();
        }
    }

    public void ToggleSidebarPanel()
    {
        IsSidebarOpen = !IsSidebarOpen;
    }

    public void ToggleConsolePanel()
    {
        IsConsoleOpen = !IsConsoleOpen;
    }

    public void ToggleOutlinerPanel()
    {
        // The outliner counts as shown only when the sidebar is open and the outliner is expanded.
        // From any other combination it opens, and from that combination it collapses. For
        // example, sidebar closed and outliner expanded gives nextState true, so both are opened.
        var nextState = !IsSidebarOpen || !IsOutlinerExpanded;
        if (nextState)
        {
            // Opening the outliner also opens the sidebar, both in the view model flag and in the
            // workspace panel state. Collapsing the outliner leaves the sidebar open.
            IsSidebarOpen = true;
                Workspace.SetPanelOpen("Panel.Sidebar", true);
        }

        IsOutlinerExpanded = nextState;
        Workspace.SetPanelOpen("Panel.Outliner", nextState);
        if (nextState)
        {
                Workspace.ActivateItem("Panel.Outliner");
        }

        RefreshWorkspaceCommandSurface(autoSelectGroup: false);
        RaiseWorkspaceBindings();
    }

    /// <summary>
    /// Unlike the registry toggles, this direct open or close re-selects the command group from the
    /// newly active item.
    /// </summary>
    public void SetWorkspacePanelOpen(string id, bool isOpen)
    {
        if (Workspace.SetPanelOpen(id, isOpen))
        {
            RefreshWorkspaceCommandSurface(autoSelectGroup: true);
            RaiseWorkspaceBindings();
        }
    }

    /// <summary>
    /// Returns false for a blank id, an id with no panel state, or a rejected SetPanelOpen. Opening
    /// a panel also activates it; closing one does not.
    /// </summary>
    public bool ToggleWorkspacePanelFromRegistry(string? itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return false;
        }

        WorkspacePanelState? panel = Workspace.FindPanelState(itemId);
        if (panel is null)
        {
            return false;
        }

        // A panel that is open but hidden is treated as not shown, so the toggle reveals it
        // instead of closing it.
        var nextState = !panel.IsOpen || !panel.IsVisible;
        if (!Workspace.SetPanelOpen(itemId, nextState))
        {
            return false;
        }

        if (nextState)
        {
            Workspace.ActivateItem(itemId);
        }

        RefreshWorkspaceCommandSurface(autoSelectGroup: false);
        RaiseWorkspaceBindings();
        return true;
    }

    public bool ActivateWorkspacePanelFromRegistry(string? itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return false;
        }

        WorkspacePanelState? panel = Workspace.FindPanelState(itemId);
        if (panel is null)
        {
            return false;
        }

        // The panel is reopened only when it is not both open and visible. Activation must then
        // succeed, or false is returned before any refresh.
        if (!panel.IsOpen || !panel.IsVisible)
        {
            if (!Workspace.SetPanelOpen(itemId, true))
            {
                return false;
            }
        }

        if (!Workspace.ActivateItem(itemId))
        {
            return false;
        }

        RefreshWorkspaceCommandSurface(autoSelectGroup: false);
        RaiseWorkspaceBindings();
        return true;
    }

    /// <summary>
    /// A dock drag runs Begin, then any number of Update calls while the pointer moves, then either
    /// Commit or Cancel. Only Commit re-selects the command group automatically.
    /// </summary>
    public void BeginDockWorkspaceItem(string? id)
    {
        if (Workspace.BeginDockDrag(id))
        {
            RefreshWorkspaceCommandSurface(autoSelectGroup: false);
            RaiseWorkspaceBindings();
        }
    }

    public void UpdateDockWorkspacePreview(string? targetItemOrNodeId, WorkspaceDockPlacement placement)
    {
        if (Workspace.UpdateDockPreview(targetItemOrNodeId, placement))
        {
            RefreshWorkspaceCommandSurface(autoSelectGroup: false);
            RaiseWorkspaceBindings();
        }
    }

    public void CommitDockWorkspacePreview()
    {
        if (Workspace.CommitDockPreview())
        {
            RefreshWorkspaceCommandSurface(autoSelectGroup: true);
            RaiseWorkspaceBindings();
        }
    }

    public void CancelDockWorkspacePreview()
    {
            // Cancel refreshes and raises bindings unconditionally, whatever the Workspace call
            // did.
            Workspace.CancelDockPreview();
        RefreshWorkspaceCommandSurface(autoSelectGroup: false);
        RaiseWorkspaceBindings();
    }

    public bool FloatWorkspaceItem(string? id)
    {
        if (!Workspace.FloatItem(id))
        {
            return false;
        }

        RefreshWorkspaceCommandSurface(autoSelectGroup: true);
        RaiseWorkspaceBindings();
        return true;
    }

    public bool DockWorkspaceItem(string? id, string? targetSurfaceHint = null)
    {
        if (!Workspace.DockItem(id, targetSurfaceHint))
        {
            return false;
        }

        RefreshWorkspaceCommandSurface(autoSelectGroup: true);
        RaiseWorkspaceBindings();
        return true;
    }

    public void DockFloatingWorkspaceWindow(string? windowId, string? targetSurfaceHint = null)
    {
        if (Workspace.DockFloatingWindow(windowId, targetSurfaceHint))
        {
            RefreshWorkspaceCommandSurface(autoSelectGroup: true);
            RaiseWorkspaceBindings();
        }
    }

    /// <summary>
    /// A null placement is ignored. Otherwise position and size are forwarded without refreshing
    /// the command surface or raising bindings.
    /// </summary>
    public void UpdateFloatingWorkspaceWindowPlacement(string? windowId, WorkspaceWindowPlacement? placement)
    {
        if (placement is null)
        {
            return;
        }

        Workspace.UpdateFloatingWindowPlacement(
                windowId,
                placement.Left,
                placement.Top,
                placement.Width,
                placement.Height);

    }

    public void SelectWorkspaceCommandGroup(string? groupId)
    {
        // A blank id falls back to the group preferred for the active item. For example, " edit "
        // is trimmed to "edit", which matches the "Edit" group ignoring case and is stored in that
        // form.
        var normalized = string.IsNullOrWhiteSpace(groupId) ? ResolvePreferredWorkspaceCommandGroupId() : groupId.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = "File";
        }

        // An id that names no existing group falls back to the first group, or to "File" if the
        // group list is empty.
        if (!WorkspaceCommandGroups.Any(x => string.Equals(x.Id, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            normalized = WorkspaceCommandGroups.FirstOrDefault()?.Id ?? "File";
        }

        _activeWorkspaceCommandGroupId = normalized;
        UpdateWorkspaceCommandGroupSelection();
        RebuildWorkspaceCommandActions();
        RefreshEditorMenus();
        RaiseWorkspaceCommandSurfaceBindings();
    }

    public void RefreshWorkspaceCommandSurface(bool autoSelectGroup)
    {
        // The whole rebuild is timed, and its elapsed milliseconds are reported through
        // TrackWorkspaceRefreshMetric before the performance state refreshes.
        var stopwatch = Stopwatch.StartNew();
        InitializeWorkspaceCommandSurface();
        UpdateWorkspaceCommandContext();
        // The current group is kept unless autoSelectGroup is set or no group has been chosen yet.
        if (autoSelectGroup || string.IsNullOrWhiteSpace(_activeWorkspaceCommandGroupId))
        {
            _activeWorkspaceCommandGroupId = ResolvePreferredWorkspaceCommandGroupId();
        }

        UpdateWorkspaceCommandGroupSelection();
        RebuildWorkspaceCommandActions();
        RefreshEditorMenus();
        stopwatch.Stop();
        TrackWorkspaceRefreshMetric(stopwatch.Elapsed.TotalMilliseconds);
        RefreshPerformanceState();
    }

    private void InitializeWorkspaceCommandSurface()
    {
        // Groups are added only when the collection is empty, so the calls made on every refresh
        // leave an existing list untouched. "File" is first in the list, which makes it the
        // fallback in SelectWorkspaceCommandGroup. The "Inspector" id is shown with the title
        // "Context bar".
        if (WorkspaceCommandGroups.Count > 0)
        {
            return;
        }

        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "File", Title = "File", Description = "Project and board file commands." });
        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "Document", Title = "Document", Description = "Open document tabs, ordering, and rename actions." });
        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "Outliner", Title = "Outliner", Description = "Hierarchy browsing, search, and panel filters." });
        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "Inspector", Title = "Context bar", Description = "Selection properties and object-specific editing." });
        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "Edit", Title = "Edit", Description = "Selection, hierarchy, and layout edits." });
        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "Add", Title = "Add", Description = "Create and place new content." });
        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "View", Title = "View", Description = "Navigation, framing, and visual aids." });
        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "Workspace", Title = "Workspace", Description = "Panels, windows, and editor shell actions." });
        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "Panels", Title = "Panels", Description = "Registry-driven panel and tool extensions." });
        WorkspaceCommandGroups.Add(new WorkspaceCommandGroupViewModel { Id = "Export", Title = "Export", Description = "Viewport, board, packaging, and help." });
    }

    private void UpdateWorkspaceCommandContext()
    {
        var itemId = ActiveWorkspaceItemId;
        // The active id is looked up in items, documents, panels and shell surfaces in that order,
        // and the first match wins. The matched descriptor is used only for titles in the later
        // branches.
        WorkspaceItemDescriptor? item =
            Workspace.Items.FirstOrDefault(x => string.Equals(x.Id, itemId, StringComparison.OrdinalIgnoreCase)) ??
            Workspace.Documents.FirstOrDefault(x => string.Equals(x.Id, itemId, StringComparison.OrdinalIgnoreCase)) ??
            Workspace.Panels.FirstOrDefault(x => string.Equals(x.Id, itemId, StringComparison.OrdinalIgnoreCase)) ??
            Workspace.ShellSurfaces.FirstOrDefault(x => string.Equals(x.Id, itemId, StringComparison.OrdinalIgnoreCase));

        if (string.Equals(itemId, "Document.Board", StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(ActiveWorkspaceDocumentId) && string.Equals(itemId, ActiveWorkspaceDocumentId, StringComparison.OrdinalIgnoreCase)))
        {
            // The title is the file name without extension when the board has a path, and the tab
            // title otherwise. A dirty board whose path ends in mood.board shows "mood *".
            var title = string.IsNullOrWhiteSpace(Board.FilePath)
                ? ActiveBoardTab.Title
                : Path.GetFileNameWithoutExtension(Board.FilePath);
            if (Board.IsDirty)
            {
                title += " *";
            }

            _workspaceCommandContextTitle = title;
            _workspaceCommandContextSubtitle = Board.SelectionCount > 0
                ? $"Board document · {Board.SelectionCount} selected · {FloatingWorkspaceWindowCount} floating"
                : $"Board document · no selection · {FloatingWorkspaceWindowCount} floating";
            return;
        }

        if (string.Equals(itemId, "Panel.Outliner", StringComparison.OrdinalIgnoreCase))
        {
            _workspaceCommandContextTitle = "Outliner";
            _workspaceCommandContextSubtitle = $"{Board.OutlinerFilterSummary} · {OutlinerSelectionSummary}";
            return;
        }

        if (string.Equals(itemId, "Shell.ContextBar", StringComparison.OrdinalIgnoreCase))
        {
            _workspaceCommandContextTitle = InspectorContextTitle;
            _workspaceCommandContextSubtitle = $"{InspectorContextSubtitle} · {InspectorSelectionSummary}";
            return;
        }

        // Any active panel not handled above, including registered extension panels, gets a title
        // from its descriptor, then its id, then "Workspace Panel". The subtitle names the
        // extension category when the panel is registered.
        if (!string.IsNullOrWhiteSpace(ActiveWorkspacePanelId))
        {
            var panelTitle = item?.Title ?? ActiveWorkspacePanelId ?? "Workspace Panel";
            _workspaceCommandContextTitle = panelTitle;
            var registeredPanel = Workspace.FindRegisteredPanelExtension(ActiveWorkspacePanelId);
            _workspaceCommandContextSubtitle = registeredPanel is not null
                ? $"{registeredPanel.Category} · {WorkspaceExtensionSummary} · {FloatingWorkspaceWindowCount} floating"
                : $"Panel context · layout {ActiveWorkspaceLayoutId} · {FloatingWorkspaceWindowCount} floating";
            return;
        }

        // When no document or panel is active, the subtitle falls back to the shell context and
        // the current layout id.
        _workspaceCommandContextTitle = item?.Title ?? "Workspace";
        _workspaceCommandContextSubtitle = $"Shell context · layout {ActiveWorkspaceLayoutId} · {FloatingWorkspaceWindowCount} floating";
    }

    /// <summary>
    /// The checks run in priority order. The outliner wins even with a board selection. Any
    /// selection then gives "Edit" ahead of the context bar, so an active context bar with 2
    /// selected items resolves to "Edit", not "Inspector".
    /// </summary>
    private string ResolvePreferredWorkspaceCommandGroupId()
    {
        var itemId = ActiveWorkspaceItemId;
        if (string.Equals(itemId, "Panel.Outliner", StringComparison.OrdinalIgnoreCase))
        {
            return "Outliner";
        }

        if (Board.SelectionCount > 0)
        {
            return "Edit";
        }

        if (string.Equals(itemId, "Shell.ContextBar", StringComparison.OrdinalIgnoreCase))
        {
            return "Inspector";
        }

        if (string.Equals(itemId, "Panel.Console", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(itemId, "Panel.Sidebar", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(itemId, "Shell.StatusBar", StringComparison.OrdinalIgnoreCase))
        {
            return "Panels";
        }

        if (!string.IsNullOrWhiteSpace(ActiveWorkspacePanelId))
        {
            return "Panels";
        }

        if (!string.IsNullOrWhiteSpace(ActiveWorkspaceDocumentId) ||
            string.Equals(itemId, "Document.Board", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(itemId, "Shell.DocumentTabs", StringComparison.OrdinalIgnoreCase))
        {
            return "Document";
        }

        return "File";
    }

    private void UpdateWorkspaceCommandGroupSelection()
    {
        foreach (var group in WorkspaceCommandGroups)
        {
            // At most one group is marked active, matched ignoring case. An id that matches no
            // group leaves them all inactive.
            group.IsActive = string.Equals(group.Id, _activeWorkspaceCommandGroupId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private  void RebuildWorkspaceCommandActions()
    {
        // Clearing first and then adding each action for the stored group means a group switch
        // replaces the list rather than appending to it.
        ActiveWorkspaceCommandActions.Clear();
        foreach (var action in BuildWorkspaceCommandActions(_activeWorkspaceCommandGroupId))
        {
            ActiveWorkspaceCommandActions.Add(action);
        }
    }
}
