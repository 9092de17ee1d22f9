/*
 * Builds the editor's main menu bar and keeps it current. It has a fixed list of top-level groups,
 * and each group holds menu item view models. Their enabled, checked and shortcut state is read
 * from the owning MainViewModel, KeyBindingService and the workspace at the moment they are built.
 * Initialize creates the groups once. Refresh rebuilds every group's desired items and reconciles
 * them into the existing collections in place, moving, inserting and trimming so that matching
 * items keep their object identity. BuildCommandCatalog flattens the current menu into searchable
 * entries and adds key binding definitions the menu does not already cover.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using InRef.Services;
using InRef.Services.Bridges;
using InRef.UI;
using InRef.Workspace;

namespace InRef.ViewModels;

/// <summary>
/// Owns the menu group collection bound by the UI and is the only code here that changes it; every
/// state snapshot comes from the owner passed to the constructor.
/// </summary>
internal sealed class EditorMenuCoordinator
{
    /// <summary>
    /// Fixes both the left-to-right order of the top-level groups and their ids; each id must match
    /// a case in BuildMenuItems or that group is created empty.
    /// </summary>
    private static readonly string[] MenuOrder =
    [
        "File",
        "Edit",
        "Add",
        "Object",
        "View",
        "Assets",
        "Bridge",
        "Window",
        "Help"
    ];

    /// <summary>
    /// Queried on every Refresh for command availability, toggle state, recent files, the active
    /// board and workspace panels, so menu state is only as fresh as the last Refresh.
    /// </summary>
    private readonly MainViewModel _owner;

    /// <summary>
    /// Created once and never replaced, so bindings to it stay valid; only its contents and the
    /// items inside each group change.
    /// </summary>
    public ObservableCollection<EditorMenuGroupViewModel> Groups { get; } =
        new ObservableCollection<EditorMenuGroupViewModel>();

    public EditorMenuCoordinator(MainViewModel owner)
    {
        // A null owner is rejected here because every later build step dereferences it without
        // checks.
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    public void Initialize()
    {
        // Makes Initialize idempotent: once groups exist, a second call neither duplicates them
        // nor triggers a refresh.
        if (Groups.Count > 0)
        {
            return;
        }

        foreach (string groupId in MenuOrder)
        {
            // Title is the same string as Id, so the catalog's Group column shows these raw ids
            // such as "File" or "Window".
            Groups.Add(new EditorMenuGroupViewModel
            {
                Id = groupId,
                Title = groupId,
                ToolTip = $"Open the {groupId} workspace menu."
            });
        }

        // Runs after all nine groups have been added, so the call reaches Refresh's reconcile loop
        // rather than looping back into Initialize.
        Refresh();
    }

    public void Refresh()
    {
        // Lets callers use Refresh before Initialize; Initialize adds the groups and then calls
        // back into Refresh, which then finds a non-empty collection.
        if (Groups.Count == 0)
        {
            Initialize();
            return;
        }

        foreach (EditorMenuGroupViewModel group in Groups)
        {
            // Builds a complete fresh item tree for the group, materialised with ToArray so the
            // lazy Window sequence is evaluated once, then merges it into the live items instead
            // of replacing them.
            ReconcileMenuItems(group.Items, BuildMenuItems(group.Id).ToArray());
        }
    }

    /// <summary>
    /// Walks the desired list in order and makes target match it position by position. At each
    /// index it reuses an item with the same identity, pulls a later match forward with Move, or
    /// inserts the new item. Leftover items that were never matched drift to the end and are then
    /// cut off. Example: target [A,B,C] and desired [A,C,D]: A is kept, C moves from index 2 to 1
    /// giving [A,C,B], D is inserted at 2 giving [A,C,D,B], then B is removed.
    /// </summary>
    private static void ReconcileMenuItems(
        ObservableCollection<EditorMenuItemViewModel> target,
        IReadOnlyList<EditorMenuItemViewModel> desired)
    {
        for (int desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
        {
            EditorMenuItemViewModel desiredItem = desired[desiredIndex];
            EditorMenuItemViewModel existing;

            // Fast path for a steady-state refresh where nothing was added, removed or reordered:
            // the item already at this position is reused.
            if (desiredIndex < target.Count && HasSameMenuIdentity(target[desiredIndex], desiredItem))
            {
                existing = target[desiredIndex];
            }
            else
            {
                // Searches only after desiredIndex, because positions before it have already been
                // settled for earlier desired items and must not be taken again.
                int existingIndex = -1;
                for (int index = desiredIndex + 1; index < target.Count; index++)
                {
                    if (HasSameMenuIdentity(target[index], desiredItem))
                    {
                        existingIndex = index;
                        break;
                    }
                }

                if (existingIndex >= 0)
                {
                    // Move is used instead of remove-and-insert, so the existing object, and any
                    // open submenu or focus attached to it, survives the reordering.
                    target.Move(existingIndex, desiredIndex);
                    existing = target[desiredIndex];
                }
                else
                {
                    // A newly inserted desired item already carries its own children, so there is
                    // nothing to copy or reconcile and the loop moves on.
                    target.Insert(desiredIndex, desiredItem);
                    continue;
                }
            }

            // The reused object takes the new labels, tooltips and flags; only its identity and
            // its Children collection instance are kept.
            CopyMenuItemState(existing, desiredItem);
            // Recurses with the same rules so submenus such as Open Recent or Viewport Overrides
            // are also reconciled in place.
            ReconcileMenuItems(existing.Children, desiredItem.Children.ToArray());
        }

        // By now every index below desired.Count holds a desired item, so everything beyond it is
        // stale; removing from the end avoids shifting the remaining entries.
        while (target.Count > desired.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }

    /// <summary>
    /// Two items are the same menu entry only if Id, CommandParameter and MenuPath all match
    /// ordinally. The parameter keeps recent-file children apart, since they share one Id, and the
    /// path keeps separators apart.
    /// </summary>
    private static bool HasSameMenuIdentity(
        EditorMenuItemViewModel left,
        EditorMenuItemViewModel right)
    {
        return string.Equals(left.Id, right.Id, StringComparison.Ordinal) &&
               string.Equals(left.CommandParameter, right.CommandParameter, StringComparison.Ordinal) &&
               string.Equals(left.MenuPath, right.MenuPath, StringComparison.Ordinal);
    }

    // Preserve object identity for steady-state refreshes so open menus and keyboard
    // focus are not destroyed merely because an enabled/disabled flag changed.
    private static void CopyMenuItemState(
        EditorMenuItemViewModel target,
        EditorMenuItemViewModel source)
    {
        // Id, MenuPath and CommandParameter are equal already because identity matched, so only
        // the remaining fields can actually change here.
        target.Id = source.Id;
        target.Label = source.Label;
        target.ToolTip = source.ToolTip;
        target.GestureText = source.GestureText;
        target.MenuPath = source.MenuPath;
        target.CommandParameter = source.CommandParameter;
        target.IsEnabled = source.IsEnabled;
        target.IsPromoted = source.IsPromoted;
        target.IsToggle = source.IsToggle;
        target.IsChecked = source.IsChecked;
        target.IsSeparator = source.IsSeparator;
        target.IconData = source.IconData;

        // A temporarily-disabled parent should not later pop open unexpectedly
        // after another refresh re-enables it.
        if (!source.IsEnabled || source.Children.Count == 0)
        {
            // Childless items are closed as well, so an entry whose submenu became empty cannot
            // stay flagged as open.
            target.IsSubmenuOpen = false;
        }
    }

    /// <summary>
    /// Produces one entry per command id, sorted by group and then title. Menu leaves are added
    /// first, so they win over key binding definitions that resolve to the same id. Ids are
    /// compared case-insensitively, and duplicates keep the first entry seen; for example, only the
    /// first recent file among the items sharing the "file.openRecent" id is listed.
    /// </summary>
    public IReadOnlyList<EditorCommandCatalogEntry> BuildCommandCatalog()
    {
        Dictionary<string, EditorCommandCatalogEntry> entriesById =
            new Dictionary<string, EditorCommandCatalogEntry>(StringComparer.OrdinalIgnoreCase);

        foreach (EditorMenuGroupViewModel group in Groups)
        {
            foreach (EditorMenuItemViewModel item in EnumerateCommandItems(group.Items))
            {
                // Keys menu entries by their key binding id, so for example "edit.undo" is stored
                // under "board.undo" and a definition with that id is skipped later, while
                // ActionId still records the menu id.
                string registryCommandId = WorkspaceActionToKeybindingId.TryGetValue(item.Id, out string? mapped)
                    ? mapped
                    : item.Id;

                if (!entriesById.ContainsKey(registryCommandId))
                {
                    entriesById[registryCommandId] = new EditorCommandCatalogEntry
                    {
                        ActionId = item.Id,
                        Title = item.Label,
                        Group = group.Title,
                        Description = item.ToolTip,
                        Shortcut = item.GestureText,
                        MenuPath = item.MenuPath,
                        CanRun = item.IsEnabled
                    };
                }
            }
        }

        // Adds key binding actions that have no menu item, so the catalog also lists commands
        // reachable only by shortcut.
        foreach (KeyBindingService.ActionDef definition in KeyBindingService.Definitions)
        {
            if (entriesById.ContainsKey(definition.Id))
            {
                continue;
            }

            InRef.Models.KeyBindingPair binding = KeyBindingService.GetEffectiveBinding(definition.Id);
            // Prefers the primary binding, falls back to the secondary, and leaves the shortcut
            // empty when neither is set.
            string shortcut = !string.IsNullOrWhiteSpace(binding.Primary)
                ? KeyBindingService.GetDisplayString(binding.Primary)
                : !string.IsNullOrWhiteSpace(binding.Secondary)
                    ? KeyBindingService.GetDisplayString(binding.Secondary)
                    : string.Empty;

            // These entries are always marked runnable because no availability check exists for
            // them here; a blank group gives an empty menu path instead of a "Keybindings//Name"
            // path.
            entriesById[definition.Id] = new EditorCommandCatalogEntry
            {
                ActionId = definition.Id,
                Title = definition.DisplayName,
                Group = definition.Group,
                Description = definition.Description,
                Shortcut = shortcut,
                MenuPath = string.IsNullOrWhiteSpace(definition.Group)
                    ? string.Empty
                    : $"Keybindings/{definition.Group}/{definition.DisplayName}",
                CanRun = true
            };
        }

        // Ordering is case-insensitive, so a group and a title that differ only in letter case
        // sort together.
        return entriesById.Values
            .OrderBy(entry => entry.Group, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Flattens a menu tree into runnable leaves: separators and items with blank ids are dropped,
    /// and a parent whose HasChildren is true is replaced by its own leaves rather than listed
    /// itself.
    /// </summary>
    private static IEnumerable<EditorMenuItemViewModel> EnumerateCommandItems(
        IEnumerable<EditorMenuItemViewModel> items)
    {
        foreach (EditorMenuItemViewModel item in items.Where(item => !item.IsSeparator && !string.IsNullOrWhiteSpace(item.Id)))
        {
            if (item.HasChildren)
            {
                foreach (EditorMenuItemViewModel child in EnumerateCommandItems(item.Children))
                {
                    yield return child;
                }

                continue;
            }

            yield return item;
        }
    }

    /// <summary>
    /// Returns a newly allocated item set for a group on every call; the reconcile step, not this
    /// method, decides which objects survive. Enabled and checked flags are snapshots taken from
    /// the owner at call time.
    /// </summary>
    private IEnumerable<EditorMenuItemViewModel> BuildMenuItems(string groupId)
    {
        // A blank id falls back to "File"; otherwise only surrounding whitespace is removed, and
        // the switch below stays case-sensitive.
        string normalizedGroupId = string.IsNullOrWhiteSpace(groupId) ? "File" : groupId.Trim();

        switch (normalizedGroupId)
        {
            case "File":
                // Separator keys such as "File/---1" and "File/---export" must stay unique within
                // a group, because they are the separators' only identity during reconciliation.
                return new[]
                {
                    CreateMenuItem("file.new", "New Board", "Create a new board in its own document tab.", _owner.NewBoardTabCommand.CanExecute(null), menuPath: "File/New Board"),
                    CreateMenuItem("file.open", "Open…", "Open an InRef package or import a PureRef scene.", _owner.OpenCommand.CanExecute(null), menuPath: "File/Open", gestureText: ResolveGestureText("file.open")),
                    CreateMenuItem("file.append", "Append Board…", "Append an InRef package or editable images from a PureRef scene to this board.", _owner.AppendBoardCommand.CanExecute(null), menuPath: "File/Append Board"),
                    CreateRecentFileMenuItem(),
                    CreateMenuItem("file.recoverAutosaves", "Recover Autosaves…", "Review recovery snapshots from interrupted untitled boards.", _owner.RecoverAutosavesCommand.CanExecute(null), menuPath: "File/Recover Autosaves"),
                    CreateSeparator("File/---1"),
                    CreateMenuItem("file.save", "Save", "Save the active package.", _owner.SaveCommand.CanExecute(null), menuPath: "File/Save", gestureText: ResolveGestureText("file.save")),
                    CreateMenuItem("file.saveAs", "Save As…", "Save the active board as an InRef package.", _owner.SaveAsCommand.CanExecute(null), menuPath: "File/Save As"),
                    CreateMenuItem("file.share", "Share Board…", "Host or join a live collaboration session for the active board.", _owner.OpenCollaborationCommand.CanExecute(null), menuPath: "File/Share Board"),
                    CreateSeparator("File/---export"),
                    CreateMenuItem("export.board", "Export Board Image…", "Export the complete board to an image file.", true, menuPath: "File/Export Board Image"),
                    CreateSeparator("File/---package"),
                    CreateMenuItem("file.validatePackage", "Validate Package…", "Validate the active packed package.", _owner.ValidatePackageCommand.CanExecute(null), menuPath: "File/Validate Package"),
                    CreateMenuItem("file.repairPackage", "Repair Package…", "Repair the active packed package into a new package file.", _owner.RepairPackageCommand.CanExecute(null), menuPath: "File/Repair Package"),
                    CreateMenuItem("file.refreshPackage", "Compact Package", "Compact and rewrite the active .inref package in place.", _owner.PackProjectCommand.CanExecute(null), menuPath: "File/Compact Package"),
                    CreateSeparator("File/---2"),
                    CreateMenuItem("file.exit", "Quit InRef", "Close InRef.", true, menuPath: "File/Quit")
                };

            // Undo and Redo are always enabled here, unlike the clipboard items that ask their
            // commands' CanExecute.
            case "Edit":
                return new[]
                {
                    CreateMenuItem("edit.undo", "Undo", "Undo the last board change.", true, menuPath: "Edit/Undo", gestureText: ResolveGestureText("edit.undo")),
                    CreateMenuItem("edit.redo", "Redo", "Redo the last undone board change.", true, menuPath: "Edit/Redo", gestureText: ResolveGestureText("edit.redo")),
                    CreateSeparator("Edit/---history"),
                    CreateMenuItem("edit.copy", "Copy", "Copy the current selection.", _owner.CopyCommand.CanExecute(null), menuPath: "Edit/Copy", gestureText: ResolveGestureText("edit.copy")),
                    CreateMenuItem("edit.paste", "Paste", "Paste clipboard contents.", _owner.PasteCommand.CanExecute(null), menuPath: "Edit/Paste", gestureText: ResolveGestureText("edit.paste")),
                    CreateMenuItem("edit.delete", "Delete", "Delete the current selection.", _owner.DeleteSelectedCommand.CanExecute(null), menuPath: "Edit/Delete", gestureText: ResolveGestureText("edit.delete")),
                    CreateMenuItem("board.select_all", "Select All", "Select every item on the active board.", _owner.Board.Items.Count > 0, menuPath: "Edit/Select All", gestureText: ResolveGestureText("board.select_all")),
                    CreateSeparator("Edit/---search"),
                    CreateMenuItem("workspace.commandSearch", "Search…", "Find and run an InRef action.", true, menuPath: "Edit/Search", gestureText: ResolveGestureText("workspace.commandSearch")),
                    CreateSeparator("Edit/---preferences"),
                    CreateMenuItem("workspace.preferences", "Preferences…", "Open editor preferences.", true, menuPath: "Edit/Preferences")
                };

            // The Video entry comes from EditorMediaMenuFactory, which is handed pre-resolved
            // icons for its video action ids.
            case "Add":
                return new[]
                {
                    CreateMenuItem("insert.text", "Text", "Add a text item.", _owner.AddTextCommand.CanExecute(null), menuPath: "Add/Text", gestureText: ResolveGestureText("insert.text")),
                    CreateMenuItem("insert.note", "Note", "Add a note item.", _owner.AddNoteCommand.CanExecute(null), menuPath: "Add/Note", gestureText: ResolveGestureText("insert.note")),
                    CreateMenuItem("insert.table", "Table", "Add an editable table.", _owner.AddTableCommand.CanExecute(null), menuPath: "Add/Table", gestureText: ResolveGestureText("insert.table")),
                    CreateMenuItem("insert.shape", "Shape", "Add a vector shape.", _owner.AddShapeCommand.CanExecute(null), menuPath: "Add/Shape", gestureText: ResolveGestureText("insert.shape")),
                    CreateMenuItem("insert.icon", "Icon", "Add an icon or emoji.", _owner.AddIconCommand.CanExecute(null), menuPath: "Add/Icon", gestureText: ResolveGestureText("insert.icon")),
                    CreateSeparator("Add/---media"),
                    CreateMenuItem("insert.audio", "Audio…", "Add one or more audio files as playable board items.", true, menuPath: "Add/Audio"),
                    EditorMediaMenuFactory.CreateVideoMenuItem(ResolveMenuIcon("insert.video"), ResolveMenuIcon("insert.videoLink"), ResolveMenuIcon("insert.videoFile")),
                    CreateMenuItem("insert.model", "Mesh…", "Add a 3D mesh as an inspectable board item.", true, menuPath: "Add/Mesh"),
                    CreateSeparator("Add/---tools"),
                    CreateMenuItem("insert.arrow", "Arrow Tool", "Connect object snap points or draw arrows freely in empty space.", true, menuPath: "Add/Arrow Tool", gestureText: ResolveGestureText("insert.arrow"), isToggle: true, isChecked: _owner.ArrowToolEnabled)
                };

            // The Join entry's tooltip and enabled state are both computed from the current
            // selection by the owner.
            case "Object":
                return new[]
                {
                    CreateMenuItem("insert.group", "Group", "Create a group from the selection, or add an empty group.", _owner.CreateGroupCommand.CanExecute(null), menuPath: "Object/Group", gestureText: ResolveGestureText("insert.group")),
                    CreateSeparator("Object/---layout"),
                    CreateMenuItem("edit.arrange", "Quick Arrange Items", "Arrange the selected canvas items into a compact layout. Use the board context menu for more patterns.", _owner.ArrangeSelectionCommand.CanExecute(null), menuPath: "Object/Quick Arrange Items", gestureText: ResolveGestureText("edit.arrange")),
                    CreateMenuItem("edit.normalize", "Normalize Image Size", "Normalize the sizes of selected images.", _owner.NormalizeSizeCommand.CanExecute(null), menuPath: "Object/Normalize Image Size", gestureText: ResolveGestureText("edit.normalize")),
                    CreateMenuItem("board.join_selected_strokes", "Join", _owner.GetJoinSelectionDescription(), _owner.CanJoinSelection(), menuPath: "Object/Join", gestureText: ResolveGestureText("board.join_selected_strokes")),
                    CreateSeparator("Object/---hierarchy"),
                    CreateMenuItem("edit.parent", "Parent to Active", "Parent the current selection to the active item.", _owner.ParentToActiveCommand.CanExecute(null), menuPath: "Object/Parent to Active", gestureText: ResolveGestureText("edit.parent")),
                    CreateMenuItem("edit.unparent", "Clear Parent", "Clear parent links on the selection.", _owner.ClearParentCommand.CanExecute(null), menuPath: "Object/Clear Parent", gestureText: ResolveGestureText("edit.unparent")),
                    CreateSeparator("Object/---order"),
                    CreateMenuItem("object.bringToFront", "Bring to Front", "Move the selection above all other objects.", _owner.BringToFrontCommand.CanExecute(null), menuPath: "Object/Bring to Front"),
                    CreateMenuItem("object.bringForward", "Bring Forward", "Move the selection forward by one layer.", _owner.BringForwardCommand.CanExecute(null), menuPath: "Object/Bring Forward"),
                    CreateMenuItem("object.sendBackward", "Send Backward", "Move the selection backward by one layer.", _owner.SendBackwardCommand.CanExecute(null), menuPath: "Object/Send Backward"),
                    CreateMenuItem("object.sendToBack", "Send to Back", "Move the selection behind all other objects.", _owner.SendToBackCommand.CanExecute(null), menuPath: "Object/Send to Back")
                };

            // The Frame label switches between "Frame Selected" and "Frame All" depending on
            // whether the active board has a selection, and its shortcut comes from the same
            // "view.frame" action either way.
            case "View":
                return new[]
                {
                    CreateMenuItem("view.toggleReferenceOverlay", "Reference Overlay", "Show only board contents above another application. The overlay is click-through; press Ctrl+Shift+F11 to return.", true, menuPath: "View/Reference Overlay", gestureText: ResolveGestureText("app.toggle_reference_overlay")),
                    CreateSeparator("View/---overlay"),
                    CreateMenuItem("view.frame", _owner.Board.SelectionCount > 0 ? "Frame Selected" : "Frame All", _owner.GetFrameActionDescription(), true, menuPath: "View/Frame", gestureText: ResolveGestureText("view.frame")),
                    CreateMenuItem("view.zoom11", "Zoom 1:1", "Zoom the active board to 1:1.", true, menuPath: "View/Zoom 1:1", gestureText: ResolveGestureText("view.zoom11")),
                    CreateSeparator("View/---1"),
                    CreateViewportOverrideMenuItem(),
                    CreateSeparator("View/---overrides"),
                    CreateMenuItem("view.toggleGrid", "Show Grid", "Toggle the board grid.", true, menuPath: "View/Show Grid", isToggle: true, isChecked: _owner.ShowGrid),
                    CreateMenuItem("view.toggleSnap", "Enable Snapping", "Snap movement to board spacing and nearby object edges or centres.", true, menuPath: "View/Enable Snapping", gestureText: ResolveGestureText("view.toggleSnap"), isToggle: true, isChecked: _owner.SnapEnabled)
                };

            case "Assets":
                return new[]
                {
                    CreateMenuItem("assets.openLibrary", "Vault…", "Browse local images, video, audio, 3D models, boards, fonts, brushes, and asset packs in Vault.", true, menuPath: "Assets/Vault")
                };

            // The Blender entry is a parent whose only child carries the real enabled state.
            case "Bridge":
                return new[]
                {
                    CreateMenuItem("bridge.browser.settings", "Browser Extension…", "Turn on the browser bridge, copy its pairing token and prepare the Chrome or Brave extension.", true, menuPath: "Bridge/Browser Extension"),
                    CreateBlenderBridgeMenuItem()
                };

            // Panel extensions registered with the workspace are appended after the fixed Window
            // items, preceded by their own separator when any exist.
            case "Window":
                return new[]
                {
                    CreateMenuItem("window.toggleFullscreen", "Toggle Window Fullscreen", "Enter or leave fullscreen mode.", true, menuPath: "Window/Toggle Window Fullscreen", gestureText: ResolveGestureText("window.toggleFullscreen")),
                    CreateMenuItem("workspace.floatActive", "Pop Out Selection", "Open selected board images, or the active panel, in a separate window.", _owner.CanFloatActiveWorkspaceItem, menuPath: "Window/Pop Out Selection"),
                    CreateMenuItem("workspace.dockActive", "Dock Active Area", "Dock the active floating area back into the main window.", _owner.CanDockActiveWorkspaceItem, menuPath: "Window/Dock Active Area"),
                    CreateSeparator("Window/---workspace-cycle"),
                    CreateMenuItem("workspace.previousLayout", "Previous Workspace", "Switch to the previous saved workspace layout.", _owner.AvailableWorkspaceLayoutCount > 1, menuPath: "Window/Previous Workspace"),
                    CreateMenuItem("workspace.nextLayout", "Next Workspace", "Switch to the next saved workspace layout.", _owner.AvailableWorkspaceLayoutCount > 1, menuPath: "Window/Next Workspace"),
                    CreateSeparator("Window/---visibility"),
                    CreateMenuItem("window.toggleStatusBar", "Show Status Bar", "Show or hide the status bar at the bottom of the window.", true, menuPath: "Window/Show Status Bar", isToggle: true, isChecked: _owner.IsStatusBarVisible),
                    CreateMenuItem("workspace.toggleSidebar", "Sidebar", "Toggle the workspace sidebar.", true, menuPath: "Window/Sidebar", isToggle: true, isChecked: _owner.IsSidebarOpen),
                    CreateMenuItem("window.toggleOutliner", "Outliner", "Show or hide the outliner panel.", true, menuPath: "Window/Outliner", isToggle: true, isChecked: _owner.IsSidebarOpen && _owner.IsOutlinerExpanded),
                    CreateMenuItem("workspace.toggleConsole", "Console", "Show or hide the console panel.", true, menuPath: "Window/Console", gestureText: ResolveGestureText("workspace.toggleConsole"), isToggle: true, isChecked: _owner.IsConsoleOpen),
                    CreateSeparator("Window/---screenshots"),
                    CreateMenuItem("window.saveScreenshot", "Save Screenshot…", "Save an image of the complete InRef window.", true, menuPath: "Window/Save Screenshot"),
                    CreateMenuItem("export.viewport", "Save Screenshot (Board View)…", "Save an image of the visible board viewport.", true, menuPath: "Window/Save Screenshot (Board View)"),
                    CreateSeparator("Window/---layout"),
                    CreateMenuItem("workspace.saveLayout", "Save Workspace Layout", "Save the current workspace layout.", true, menuPath: "Window/Save Workspace Layout"),
                    CreateMenuItem("workspace.restoreLastGood", "Restore Last Known Good Layout", "Restore the last known good workspace layout.", _owner.HasLastKnownGoodWorkspaceLayout, menuPath: "Window/Restore Last Known Good Layout"),
                    CreateMenuItem("workspace.resetLayout", "Reset Workspace Layout", "Restore the default workspace layout.", true, menuPath: "Window/Reset Workspace Layout")
                }.Concat(BuildRegisteredWindowMenuItems());

            case "Help":
                return new[]
                {
                    CreateMenuItem("export.about", "About InRef", "Show product information.", true, menuPath: "Help/About")
                };

            // Any group id outside the known set yields no items, so reconciling that group
            // empties it.
            default:
                return Array.Empty<EditorMenuItemViewModel>();
        }
    }

    /// <summary>
    /// Turns workspace command extensions from the "Panels" group into toggle items, ordered by
    /// SortOrder and then by title. Extensions with no menu path are skipped, and so are those
    /// targeting surfaces that already have a fixed Window item.
    /// </summary>
    private IEnumerable<EditorMenuItemViewModel> BuildRegisteredWindowMenuItems()
    {
        // This query is deferred: Any below runs it once and the returned sequence runs it again
        // when it is enumerated, creating a fresh set of items each time.
        IEnumerable<EditorMenuItemViewModel> items = _owner.Workspace.RegisteredCommandExtensions
            .Where(extension =>
                string.Equals(extension.GroupId, "Panels", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(extension.MenuPath) &&
                !IsExplicitWindowVisibilitySurface(extension.TargetItemId))
            .OrderBy(extension => extension.SortOrder)
            .ThenBy(extension => extension.Title, StringComparer.OrdinalIgnoreCase)
            .Select(extension =>
            {
                // An extension without a target panel is always shown unchecked; with a target,
                // the item is checked only when the panel state exists and is both open and
                // visible.
                bool isChecked = false;
                if (!string.IsNullOrWhiteSpace(extension.TargetItemId))
                {
                    WorkspacePanelState? panelState = _owner.Workspace.FindPanelState(extension.TargetItemId);
                    isChecked = panelState?.IsOpen == true && panelState.IsVisible;
                }

                return CreateMenuItem(
                    extension.Id,
                    extension.Title,
                    extension.ToolTip,
                    extension.DefaultEnabled,
                    extension.IsPromoted,
                    extension.IsToggle,
                    isChecked,
                    extension.MenuPath);
            });

        // Returning an empty array here keeps the "Window/---registered" separator from appearing
        // with nothing after it.
        if (!items.Any())
        {
            return Array.Empty<EditorMenuItemViewModel>();
        }

        return new[] { CreateSeparator("Window/---registered") }.Concat(items);
    }

    /// <summary>
    /// The parent is enabled only when there are recent files. Every child shares the Id
    /// "file.openRecent" and carries the file's full path both as tooltip and as command parameter,
    /// which is what distinguishes one child from another.
    /// </summary>
    private EditorMenuItemViewModel CreateRecentFileMenuItem()
    {
        EditorMenuItemViewModel parent = CreateMenuItem("file.recent", "Open Recent", "Open a recently used InRef package.", _owner.RecentFiles.Count > 0, menuPath: "File/Open Recent");

        foreach (RecentFileEntry recentFile in _owner.RecentFiles)
        {
            parent.Children.Add(CreateMenuItem(
                "file.openRecent",
                recentFile.DisplayName,
                recentFile.FullPath,
                true,
                menuPath: $"File/Open Recent/{recentFile.DisplayName}",
                commandParameter: recentFile.FullPath));
        }

        return parent;
    }

    /// <summary>
    /// Models the viewport override as a parent toggle with one child per choice. The parent is
    /// checked whenever any override other than None is active, and each child is checked only when
    /// the current override equals its value.
    /// </summary>
    private EditorMenuItemViewModel CreateViewportOverrideMenuItem()
    {
        // Read once, so the parent and both children are computed from the same snapshot of the
        // active tab's override.
        BoardViewportOverride override_ = _owner.ActiveBoardTab.ViewportOverride;
        EditorMenuItemViewModel parent = CreateMenuItem(
            "view.viewportOverrides",
            "Viewport Overrides",
            "Apply a non-destructive colour treatment to the active board viewport.",
            true,
            menuPath: "View/Viewport Overrides",
            isToggle: true,
            isChecked: override_ != BoardViewportOverride.None);

        parent.Children.Add(CreateMenuItem(
            "view.viewportOverride.none",
            "None",
            "Show the board using its original colours.",
            true,
            menuPath: "View/Viewport Overrides/None",
            isToggle: true,
            isChecked: override_ == BoardViewportOverride.None));
        parent.Children.Add(CreateMenuItem(
            "view.viewportOverride.greyscale",
            "Greyscale",
            "Inspect value and contrast without colour.",
            true,
            menuPath: "View/Viewport Overrides/Greyscale",
            isToggle: true,
            isChecked: override_ == BoardViewportOverride.Greyscale));

        return parent;
    }

    /// <summary>
    /// The parent stays enabled even when nothing can be sent, so the submenu can still be opened
    /// to show the disabled Send item.
    /// </summary>
    private EditorMenuItemViewModel CreateBlenderBridgeMenuItem()
    {
        EditorMenuItemViewModel parent = CreateMenuItem(
            "bridge.blender",
            "Blender",
            "Send selected board images to Blender.",
            true,
            menuPath: "Bridge/Blender");

        // Availability is decided by BlenderBridgeService against the current board at build time.
        parent.Children.Add(CreateMenuItem(
            "bridge.blender.send",
            "Send to Blender",
            "Send selected images to Blender as packed reference images.",
            BlenderBridgeService.CanSendSelectedImages(_owner.Board),
            menuPath: "Bridge/Blender/Send to Blender"));

        return parent;
    }

    /// <summary>
    /// Lists the targets that have dedicated entries in the fixed Window menu or are not meant to
    /// be toggled from it; matching is exact and case-sensitive, and a null id is not excluded.
    /// </summary>
    private static bool IsExplicitWindowVisibilitySurface(string? targetItemId) => targetItemId switch
    {
        "Shell.CommandBar" => true,
        "Shell.ContextBar" => true,
        "Shell.DocumentTabs" => true,
        "Shell.StatusBar" => true,
        "Panel.Sidebar" => true,
        "Panel.Console" => true,
        "Panel.Outliner" => true,
        _ => false
    };

    /// <summary>
    /// The key doubles as Id and MenuPath and the separator is always disabled, so it is never
    /// treated as a runnable command.
    /// </summary>
    private static EditorMenuItemViewModel CreateSeparator(string key) => new EditorMenuItemViewModel
    {
        Id = key,
        Label = string.Empty,
        ToolTip = string.Empty,
        GestureText = string.Empty,
        MenuPath = key,
        IsEnabled = false,
        IsSeparator = true
    };

    /// <summary>
    /// Central factory for normal entries: null optional strings become empty strings so identity
    /// comparisons and bindings never see null, and the icon is always derived from the action id.
    /// </summary>
    private static EditorMenuItemViewModel CreateMenuItem(
        string id,
        string label,
        string toolTip,
        bool isEnabled,
        bool isPromoted = false,
        bool isToggle = false,
        bool isChecked = false,
        string? menuPath = null,
        string? gestureText = null,
        string? commandParameter = null) => new EditorMenuItemViewModel
        {
            Id = id,
            Label = label,
            ToolTip = toolTip,
            GestureText = gestureText ?? string.Empty,
            MenuPath = menuPath ?? string.Empty,
            CommandParameter = commandParameter ?? string.Empty,
            IsEnabled = isEnabled,
            IsPromoted = isPromoted,
            IsToggle = isToggle,
            IsChecked = isChecked,
            IsSeparator = false,
            IconData = ResolveMenuIcon(id)
        };

    /// <summary>
    /// Maps an action id to a toolbar icon, ignoring surrounding whitespace and letter case. Any id
    /// starting with "panel." gets the panels icon, and ids not listed fall back to the status
    /// icon, so the result is never null as long as the Icons members are set.
    /// </summary>
    private static ImageSource ResolveMenuIcon(string actionId)
    {
        // Lowercasing is why the switch arms are all lowercase: "workspace.commandSearch" matches
        // "workspace.commandsearch".
        string normalizedActionId = actionId.Trim().ToLowerInvariant();
        if (normalizedActionId.StartsWith("panel.", StringComparison.Ordinal))
        {
            return Icons.ToolbarPanels;
        }

        // Several actions share icons on purpose, for example undo and previous layout both use
        // the left chevron.
        return normalizedActionId switch
        {
            "file.new" or "document.new" => Icons.ToolbarAdd,
            "file.open" or "file.openrecent" or "file.append" => Icons.ToolbarOpen,
            "file.recent" or "file.recoverautosaves" => Icons.ToolbarRecent,
            "file.save" => Icons.ToolbarSave,
            "file.saveas" => Icons.ToolbarSaveAs,
            "file.share" => Icons.ToolbarShare,
            "file.protectpackage" => Icons.ToolbarLockClosed,
            "file.changepackagepassword" => Icons.ToolbarSettings,
            "file.removepackagepassword" => Icons.ToolbarLockOpen,
            "file.validatepackage" => Icons.ToolbarStatus,
            "file.refreshpackage" or "file.repairpackage" => Icons.ToolbarPackage,
            "file.exit" => Icons.ToolbarClose,
            "edit.undo" or "workspace.previouslayout" => Icons.ToolbarChevronLeft,
            "edit.redo" or "workspace.nextlayout" => Icons.ToolbarChevronRight,
            "edit.copy" => Icons.ToolbarCopy,
            "edit.paste" => Icons.ToolbarPaste,
            "edit.delete" => Icons.ToolbarDelete,
            "board.select_all" => Icons.ToolbarSelectable,
            "document.rename" => Icons.ToolbarRename,
            "edit.arrange" or "edit.normalize" => Icons.ToolbarAlignCenter,
            "edit.parent" or "board.join_selected_strokes" => Icons.ToolbarLink,
            "edit.unparent" => Icons.ToolbarUnlink,
            "object.bringtofront" or "object.bringforward" => Icons.ToolbarChevronUp,
            "object.sendbackward" or "object.sendtoback" => Icons.ToolbarChevronDown,
            "workspace.commandsearch" => Icons.ToolbarSearch,
            "workspace.preferences" or "bridge.browser.settings" or "bridge.blender.settings" => Icons.ToolbarSettings,
            "insert.text" => Icons.ToolText,
            "insert.codeblock" => Icons.ToolCodeBlock,
            "insert.note" => Icons.ToolNote,
            "insert.table" => Icons.ToolTable,
            "insert.shape" => Icons.ToolShapes,
            "insert.arrow" => Icons.ToolConnector,
            "insert.icon" => Icons.ToolLibrary,
            "insert.video" or "insert.onlinevideo" or "insert.videolink" => Icons.ToolbarVisibility,
            "insert.videofile" => Icons.ToolbarFolderOpen,
            "insert.model" => Icons.ToolMesh,
            "insert.audio" or "insert.music" or "insert.soundeffect" => Icons.ToolbarAudio,
            "insert.group" => Icons.ToolGroup,
            "view.togglereferenceoverlay" => Icons.ToolbarVisibility,
            "view.frame" => Icons.ToolbarFrame,
            "view.zoom11" => Icons.ToolbarZoomActual,
            "view.viewportoverrides" or "view.viewportoverride.greyscale" => Icons.ToolbarPalette,
            "view.viewportoverride.none" => Icons.ToolbarVisibilityOff,
            "view.togglegrid" => Icons.ToolbarGrid,
            "view.togglesnap" => Icons.ToolbarSnap,
            "window.togglefullscreen" => Icons.ToolbarFullscreen,
            "window.toggleoutliner" or "window.showdetails" or "workspace.togglesidebar" or "window.togglestatusbar" => Icons.ToolbarPanels,
            "workspace.toggleconsole" => Icons.ToolbarConsole,
            "workspace.floatactive" => Icons.ToolbarWindowRestore,
            "workspace.dockactive" => Icons.ToolbarWindowMaximize,
            "export.board" or "export.viewport" or "window.savescreenshot" or "bridge.blender.send" or "bridge.blender" => Icons.ToolbarExport,
            "workspace.savelayout" => Icons.ToolbarSave,
            "workspace.resetlayout" or "workspace.restorelastgood" => Icons.ToolbarRecent,
            "assets.openlibrary" or "store.openlocallibrary" => Icons.ToolbarFolderOpen,
            "export.about" => Icons.ToolbarStatus,
            _ => Icons.ToolbarStatus
        };
    }

    /// <summary>
    /// Translates menu action ids into KeyBindingService ids, ignoring case; ids absent from the
    /// table are used unchanged, which is how "board.select_all" finds its binding directly.
    /// </summary>
    private static readonly Dictionary<string, string> WorkspaceActionToKeybindingId =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["file.open"] = "file.open",
            ["file.save"] = "file.save",
            ["edit.undo"] = "board.undo",
            ["edit.redo"] = "board.redo",
            ["workspace.commandSearch"] = "app.command_search",
            ["window.toggleFullscreen"] = "app.toggle_fullscreen",
            ["workspace.toggleConsole"] = "app.toggle_console",
            ["edit.copy"] = "edit.copy_selection",
            ["edit.paste"] = "edit.paste",
            ["edit.delete"] = "board.delete_selected",
            ["edit.arrange"] = "board.arrange_selection",
            ["edit.normalize"] = "board.normalize_size",
            ["edit.parent"] = "edit.parent_to_active",
            ["edit.unparent"] = "edit.clear_parent",
            ["insert.text"] = "create.add_text",
            ["insert.note"] = "create.add_note",
            ["insert.table"] = "create.add_table",
            ["insert.shape"] = "create.add_flow_box",
            ["insert.flowBox"] = "create.add_flow_box",
            ["insert.icon"] = "create.add_icon",
            ["insert.arrow"] = "board.toggle_arrow_tool",
            ["insert.group"] = "edit.create_group",
            ["view.frame"] = "board.frame_selection",
            ["view.zoom11"] = "board.zoom_1_to_1",
            ["view.toggleSnap"] = "board.toggle_snap"
        };

    /// <summary>
    /// Returns the display text of an action's current shortcut, or an empty string when the action
    /// has no definition or no binding. Example: "edit.undo" maps to "board.undo", the primary
    /// binding is shown if set, otherwise the secondary.
    /// </summary>
    private static string ResolveGestureText(string actionId)
    {
        string bindingId = WorkspaceActionToKeybindingId.TryGetValue(actionId, out string? mapped)
            ? mapped
            : actionId;

        // A linear, case-insensitive search through every definition, repeated for each menu item
        // that asks for a gesture on every Refresh.
        KeyBindingService.ActionDef? definition = KeyBindingService.Definitions
            .FirstOrDefault(candidate => string.Equals(candidate.Id, bindingId, StringComparison.OrdinalIgnoreCase));

        if (definition is null)
        {
            return string.Empty;
        }

        var binding = KeyBindingService.GetEffectiveBinding(definition.Id);

        if (!string.IsNullOrWhiteSpace(binding.Primary))
        {
            return KeyBindingService.GetDisplayString(binding.Primary);
        }

        // The secondary binding is consulted only when no primary is set, matching the order used
        // when the command catalog computes shortcuts.
        return string.IsNullOrWhiteSpace(binding.Secondary)
            ? string.Empty
            : KeyBindingService.GetDisplayString(binding.Secondary);
    }
}
