/*
 * Runs a launch-time regression pass over the document editor's top-bar menus, its searchable
 * command catalog, the shortcut definitions and the workspace panel toggles, with no window or
 * user input involved. TryRunFromArgs is the entry point: it only calls Run when the smoke switch
 * is on the command line, and it turns the outcome into console output and an exit code. Run
 * builds one MainViewModel and checks each menu group in turn. Every check goes through Require,
 * which appends a message to a shared list instead of stopping. All collected messages are thrown
 * together at the end. Panel state changed during the toggle checks is put back in a finally block
 * before that final throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Deterministic launch regression for the document-editor top bar, searchable
/// command grammar, shortcut authority, and menu icons.
/// </summary>
public static class EditorMenuRegressionChecks {
    /// <summary>
    /// Matched case-insensitively against every argument, so the switch may appear anywhere in the
    /// argument list.
    /// </summary>
    public const string CommandLineSwitch = "--editor-menu-smoke";

    /// <summary>
    /// Returns false when the switch is absent, so normal startup can continue. Returns true
    /// whenever the smoke pass ran, whether it passed or failed. The outcome is in exitCode: 0 when
    /// the pass succeeds, 1 when Run throws for any reason.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode) {
        exitCode = 0;
        // A null argument array is handled the same way as an array without the switch.
        if (args is null || !args.Any(arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)))
            return false;

        // Run reports failures only by throwing. The catch prints the whole exception, so the " |
        // "-joined failure list, or an unexpected exception from a Single call, reaches standard
        // error.
        try {
            Run();
            Console.WriteLine("EDITOR MENU SMOKE PASSED");
        } catch (Exception exception) {
            Console.Error.WriteLine($"EDITOR MENU SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Gathers all failures in one pass rather than stopping at the first. The caller gets a single
    /// InvalidOperationException listing every broken rule, or no exception when all checks pass.
    /// </summary>
    public static void Run() {
        // The view model is disposed when Run leaves, whether it returns or throws. Startup
        // recovery is suppressed and an initial board is created, so the menus are built for a
        // fresh single-board session.
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var failures = new List<string>();
        // Recent-file store checks write into the same failure list, so their messages appear in
        // the same final exception.
        RecentFileStoreRegressionChecks.Run(failures);
        // Keyed case-insensitively. ToDictionary throws if two groups share an Id that differs
        // only in case. That exception escapes Run directly instead of becoming a failure entry.
        var groups = viewModel.EditorMenuGroups.ToDictionary(
            group => group.Id,
            StringComparer.OrdinalIgnoreCase);

        // The sequence comparison is exact and case-sensitive. Adding, removing or reordering any
        // top-level group means updating this list.
        Require(viewModel.EditorMenuGroups.Select(group => group.Id)
                .SequenceEqual(["File", "Edit", "Add", "Object", "View", "Assets", "Bridge", "Window", "Help"]),
            "Top-bar menu order changed.", failures);
        // When a group is missing, its out variable stays null. The matching block below is then
        // skipped, so one missing menu yields one message instead of a cascade.
        Require(groups.TryGetValue("File", out var file), "File menu is missing.", failures);
        Require(groups.TryGetValue("Edit", out var edit), "Edit menu is missing.", failures);
        Require(groups.TryGetValue("Add", out var add), "Add menu is missing.", failures);
        Require(groups.TryGetValue("Object", out var objectMenu), "Object menu is missing.", failures);
        Require(groups.TryGetValue("View", out var view), "View menu is missing.", failures);
        Require(groups.TryGetValue("Assets", out var assets), "Assets menu is missing.", failures);
        Require(groups.TryGetValue("Bridge", out var bridge), "Bridge menu is missing.", failures);
        Require(groups.TryGetValue("Window", out var window), "Window menu is missing.", failures);
        Require(groups.TryGetValue("Help", out var help), "Help menu is missing.", failures);
        Require(!groups.ContainsKey("Store"), "The obsolete Store menu must not be visible.", failures);
        // SingleOrDefault yields null for a missing binding, which fails the comparison. It throws
        // if the Id is defined twice, and that throw aborts Run.
        Require(KeyBindingService.Definitions.SingleOrDefault(binding => binding.Id == "edit.create_group")?.DefaultPrimary == "Ctrl+G",
            "Group must own the compact Ctrl+G container shortcut.", failures);
        Require(KeyBindingService.Definitions.All(binding => binding.Id != "edit.create_frame"),
            "Create Frame must not remain as a keybinding action.", failures);

        if (file is not null) {
            // Separators are ignored, but the non-separator Ids must match this list exactly and
            // in order, with ordinal comparison.
            RequireCommandOrder(file, failures,
                "file.new", "file.open", "file.append", "file.recent", "file.recoverAutosaves", "file.save", "file.saveAs", "file.share",
                "export.board", "file.validatePackage", "file.repairPackage", "file.refreshPackage", "file.exit");
            // Trailing separators are skipped, so the last real command must be Quit, whatever
            // separators follow it.
            Require(file.Items.LastOrDefault(item => !item.IsSeparator)?.Id == "file.exit", "File must end with Quit InRef.", failures);
            Require(file.Items.All(item => item.Id != "workspace.preferences"), "Preferences must not remain in File.", failures);
            Require(file.Items.All(item => item.Id is not ("file.protectPackage" or "file.changePackagePassword" or "file.removePackagePassword")),
                "Board-security actions must be owned by Preferences, not duplicated in File.", failures);
            // Single throws if file.new is absent or duplicated. The order check above would
            // already have recorded that, but the throw ends Run before the list is reported.
            Require(file.Items.Single(item => item.Id == "file.new").Label == "New Board",
                "File > New must describe the safe new-board action.", failures);
            var appendBoard = file.Items.SingleOrDefault(item => item.Id == "file.append");
            Require(appendBoard is not null && appendBoard.Label == "Append Board…" && appendBoard.MenuPath == "File/Append Board",
                "Append Board must expose the InRef/PureRef board-import route.", failures);
            var shareBoard = file.Items.SingleOrDefault(item => item.Id == "file.share");
            Require(shareBoard is not null && shareBoard.Label == "Share Board…" && shareBoard.MenuPath == "File/Share Board",
                "Share Board must be exposed once through the File menu.", failures);
            Require(file.Items.Single(item => item.Id == "file.refreshPackage").Label == "Compact Package",
                "Package compaction must not be labelled Refresh Package.", failures);
            var recent = file.Items.SingleOrDefault(item => item.Id == "file.recent");
            Require(recent is not null, "File must contain Open Recent.", failures);
            // When Open Recent is missing, the null-conditional yields a null count, and null
            // never equals an int. The check therefore fails instead of passing vacuously.
            Require(recent?.Children.Count == viewModel.RecentFiles.Count,
                "Open Recent must mirror the live recent-file collection.", failures);
            // Comparing with true turns the null from a missing Open Recent into a failure. An
            // empty Children collection passes, because All is true on no elements.
            Require(recent?.Children.All(child => child.Id == "file.openRecent" && !string.IsNullOrWhiteSpace(child.CommandParameter)
                && child.IconData is System.Windows.Media.Imaging.BitmapSource { PixelWidth: > 0, PixelHeight: > 0 }) == true,
                "Every recent-file submenu entry must have a path command parameter and generated raster icon.", failures);
            var recoverAutosaves = file.Items.SingleOrDefault(item => item.Id == "file.recoverAutosaves");
            Require(recoverAutosaves is not null && recoverAutosaves.Label == "Recover Autosaves…" && recoverAutosaves.MenuPath == "File/Recover Autosaves",
                "Autosave recovery must remain available on demand without owning startup.", failures);
        }

        if (edit is not null) {
            RequireCommandOrder(edit, failures,
                "edit.undo", "edit.redo", "edit.copy", "edit.paste", "edit.delete", "board.select_all",
                "workspace.commandSearch", "workspace.preferences");
            Require(edit.Items.All(item => item.Id != "document.rename"),
                "Rename Board belongs to the document-tab context menu, not Edit.", failures);
        }

        if (add is not null) {
            RequireCommandOrder(add, failures,
                "insert.text", "insert.note", "insert.table", "insert.shape", "insert.icon", "insert.audio",
                "insert.video", "insert.model", "insert.arrow");
            // This uses SingleOrDefault plus a null check, so a missing Arrow Tool is recorded as
            // a failure instead of throwing.
            var arrowTool = add.Items.SingleOrDefault(item => item.Id == "insert.arrow");
            Require(arrowTool is not null && arrowTool.Label == "Arrow Tool" && arrowTool.IsToggle,
                "Arrow Tool must use a stable checked-toggle row.", failures);
            var audio = add.Items.SingleOrDefault(item => item.Id == "insert.audio");
            Require(audio is not null && audio.Label == "Audio…", "Music and Sound Effect imports must be consolidated into Add > Audio.", failures);
            var video = add.Items.SingleOrDefault(item => item.Id == "insert.video");
            Require(video is not null && video.Label == "Video", "Add must expose one Video submenu.", failures);
            // Children must be exactly these two Ids in this order. The same null-to-false pattern
            // covers a missing Video row.
            Require(video?.Children.Select(item => item.Id).SequenceEqual(["insert.videoLink", "insert.videoFile"]) == true,
                "Video must offer Link and Video File in that order.", failures);
            // Each child's path must start with the full "Add/Video/" prefix, matched
            // case-sensitively, and each child must have a non-empty bitmap icon.
            Require(video?.Children.All(item => item.IconData is System.Windows.Media.Imaging.BitmapSource { PixelWidth: > 0, PixelHeight: > 0 }
                && item.MenuPath.StartsWith("Add/Video/", StringComparison.Ordinal)) == true,
                "Every Video option must have an Add/Video path and generated raster icon.", failures);
            var model = add.Items.SingleOrDefault(item => item.Id == "insert.model");
            Require(model is not null && model.Label == "Mesh…" && model.MenuPath == "Add/Mesh",
                "The 3D model import must be named Mesh and live in Add.", failures);
            Require(add.Items.All(item => item.Id is not ("insert.music" or "insert.soundEffect" or "insert.onlineVideo")),
                "Add must not expose the legacy split audio or online-video rows.", failures);
            Require(add.Items.All(item => item.Id is not ("insert.frame" or "insert.group")), "Add must not contain container actions.", failures);
        }

        if (objectMenu is not null) {
            RequireCommandOrder(objectMenu, failures,
                "insert.group", "edit.arrange", "edit.normalize", "board.join_selected_strokes", "edit.parent", "edit.unparent",
                "object.bringToFront", "object.bringForward", "object.sendBackward", "object.sendToBack");
            Require(objectMenu.Items.All(item => item.Id != "insert.frame"), "Frame must not remain as a second container action.", failures);
            Require(objectMenu.Items.Single(item => item.Id == "edit.arrange").Label == "Quick Arrange Items",
                "Arrange must state its mixed-item scope.", failures);
            Require(objectMenu.Items.Single(item => item.Id == "edit.normalize").Label == "Normalize Image Size",
                "Normalize must state its image-only scope.", failures);
        }

        if (view is not null) {
            RequireCommandOrder(view, failures,
                "view.toggleReferenceOverlay", "view.frame", "view.zoom11", "view.viewportOverrides", "view.toggleGrid", "view.toggleSnap");
            // Single throws if the row is missing. The order check above records that case first,
            // but Run stops here before reporting.
            var viewportOverrides = view.Items.Single(item => item.Id == "view.viewportOverrides");
            Require(viewportOverrides.Children.Select(item => item.Id)
                    .SequenceEqual(["view.viewportOverride.none", "view.viewportOverride.greyscale"], StringComparer.Ordinal),
                "Viewport Overrides submenu order is incorrect.", failures);
            // Only the None entry's checked state is asserted. The state of the greyscale entry is
            // not checked.
            Require(viewportOverrides.Children.Single(item => item.Id == "view.viewportOverride.none").IsChecked,
                "Viewport Overrides must default to None.", failures);
            Require(view.Items.All(item => item.Id != "workspace.commandSearch"), "Search must not be duplicated in View.", failures);
            // Default bindings are read directly from the definitions, not from the effective
            // binding, so user remaps do not affect these three checks.
            Require(KeyBindingService.GetDefinition("board.toggle_snap")?.DefaultPrimary == "Shift+Tab",
                "Snap must default to the non-conflicting Blender shortcut.", failures);
            Require(KeyBindingService.GetDefinition("board.cycle_view_bookmarks")?.DefaultPrimary == "Tab",
                "View bookmarks must default to the board-local Tab shortcut.", failures);
            Require(KeyBindingService.GetDefinition("board.crop_selection")?.DefaultPrimary == "C",
                "Crop must default to the board-local C shortcut.", failures);
            // The menu's gesture text must equal the display form of the current effective
            // binding, so a user remap must show up in the View menu too.
            Require(view.Items.Single(item => item.Id == "view.toggleSnap").GestureText == GetEffectiveGestureText("board.toggle_snap"),
                "Snap must expose the user's effective shortcut.", failures);
            Require(view.Items.Single(item => item.Id == "view.frame").GestureText == GetEffectiveGestureText("board.frame_selection"),
                "Frame must expose the user's effective board shortcut.", failures);
        }

        if (assets is not null) {
            RequireCommandOrder(assets, failures, "assets.openLibrary");
            Require(assets.Items.Single(item => item.Id == "assets.openLibrary").MenuPath == "Assets/Vault", "Vault must use the Assets menu path.", failures);
            Require(assets.Items.All(item => item.Id is not ("insert.onlineVideo" or "insert.model" or "insert.music" or "insert.soundEffect")),
                "Direct media creation must live in Add rather than Assets.", failures);
            Require(assets.Items.All(item => !item.Id.StartsWith("bridge.", StringComparison.OrdinalIgnoreCase)),
                "Bridge actions must live in the dedicated Bridge menu rather than Assets.", failures);
        }

        if (bridge is not null) {
            RequireCommandOrder(bridge, failures, "bridge.browser.settings", "bridge.blender");
            // Single throws if the Blender row is absent or duplicated. The order check has
            // already recorded that case by this point.
            var blender = bridge.Items.Single(item => item.Id == "bridge.blender");
            Require(blender.Label == "Blender" && blender.MenuPath == "Bridge/Blender" && blender.Children.Count == 1,
                "Bridge must contain one expanding Blender menu.", failures);
            // SingleOrDefault on Children throws if there is more than one child. The count check
            // above records that case first.
            var send = blender.Children.SingleOrDefault();
            Require(send is not null && send.Id == "bridge.blender.send" && send.Label == "Send to Blender" && send.MenuPath == "Bridge/Blender/Send to Blender",
                "Blender must expose Send to Blender as its only action.", failures);
        }

        if (window is not null) {
            RequireCommandOrder(window, failures,
                "window.toggleFullscreen", "workspace.floatActive", "workspace.dockActive", "workspace.previousLayout", "workspace.nextLayout",
                "window.toggleStatusBar", "workspace.toggleSidebar", "window.toggleOutliner", "workspace.toggleConsole",
                "window.saveScreenshot", "export.viewport", "workspace.saveLayout", "workspace.restoreLastGood", "workspace.resetLayout");
            Require(window.Items.All(item => item.Id != "workspace.preferences"), "Preferences must not remain in Window.", failures);
            Require(window.Items.All(item => item.Label is not ("Command Bar" or "Document Tabs")),
                "Window must not contain inert fixed-chrome activation rows.", failures);
            // The Pop Out row's enabled state must mirror the view model's capability flag at the
            // moment of the check, whatever its value.
            Require(window.Items.Single(item => item.Id == "workspace.floatActive").IsEnabled == viewModel.CanFloatActiveWorkspaceItem,
                "Pop Out must use the active surface's Floatable capability.", failures);
        }

        if (help is not null) {
            RequireCommandOrder(help, failures, "export.about");
            Require(help.Items.All(item => item.Id != "workspace.commandSearch"), "Search must not be duplicated in Help.", failures);
        }

        // Only top-level rows of each group are collected. Submenu children are not included,
        // which is why the recent-file and video children get their own icon checks above.
        var allPublicItems = viewModel.EditorMenuGroups.SelectMany(group => group.Items).Where(item => !item.IsSeparator).ToArray();
        Require(allPublicItems.All(item => item.IconData is System.Windows.Media.Imaging.BitmapSource { PixelWidth: > 0, PixelHeight: > 0 }),
            "Every visible menu command must provide a generated raster icon.", failures);
        // The Id prefix is matched case-insensitively, so "Store." is rejected as well.
        Require(allPublicItems.All(item => !item.Id.StartsWith("store.", StringComparison.OrdinalIgnoreCase)),
            "No visible command may retain Store identity.", failures);
        Require(allPublicItems.Count(item => item.Id == "workspace.preferences") == 1,
            "Preferences must appear exactly once.", failures);
        Require(allPublicItems.Count(item => item.Id == "workspace.commandSearch") == 1,
            "Search must appear exactly once.", failures);
        // SingleOrDefault throws if Search appears more than once. That would abort Run after the
        // count failure above is recorded but before it is reported.
        var search = allPublicItems.SingleOrDefault(item => item.Id == "workspace.commandSearch");
        Require(search?.Label == "Search…" && search?.MenuPath == "Edit/Search",
            "Edit must expose the lightweight Search label and path.", failures);
        // The path prefix is the group Id plus a slash, compared case-sensitively. For example,
        // "File/Append Board" passes in the File group but would fail if placed under Edit.
        foreach (var group in viewModel.EditorMenuGroups) {
            Require(group.Items.Where(item => !item.IsSeparator)
                    .All(item => item.MenuPath.StartsWith(group.Id + "/", StringComparison.Ordinal)),
                $"Every {group.Id} command-search path must start with {group.Id}/.", failures);
        }

        // The search action has its own keybinding definition with Space as primary and F3 as
        // secondary, separate from the Edit menu row.
        var searchDefinition = KeyBindingService.GetDefinition("app.command_search");
        Require(searchDefinition is not null && searchDefinition.DisplayName == "Search"
            && searchDefinition.DefaultPrimary == "Space" && searchDefinition.DefaultSecondary == "F3",
            "Search must use Space as its primary shortcut with F3 as a fallback.", failures);
        // The catalog is what search lists. The menu row and the keybinding entry for search must
        // collapse into one entry, checked by ActionId case-insensitively.
        var commandEntries = viewModel.BuildEditorCommandCatalog();
        Require(commandEntries.All(entry => !string.Equals(entry.ActionId, "app.command_search", StringComparison.OrdinalIgnoreCase)),
            "Search must not contain a duplicate keybinding-only entry for itself.", failures);
        var preferencesEntry = commandEntries.SingleOrDefault(entry => entry.ActionId == "workspace.preferences");
        // When preferencesEntry is null, the first comparison is false, so the && short-circuits
        // before MenuPath is read.
        Require(preferencesEntry?.Group == "Edit" && preferencesEntry.MenuPath == "Edit/Preferences",
            "Search must identify Preferences as Edit/Preferences.", failures);
        var vaultEntry = commandEntries.SingleOrDefault(entry => entry.ActionId == "assets.openLibrary");
        Require(vaultEntry?.Group == "Assets" && vaultEntry.MenuPath == "Assets/Vault", "Search must identify Vault under Assets.", failures);
        var blenderSendEntry = commandEntries.SingleOrDefault(entry => entry.ActionId == "bridge.blender.send");
        Require(blenderSendEntry?.Group == "Bridge" && blenderSendEntry.Title == "Send to Blender"
            && blenderSendEntry.MenuPath == "Bridge/Blender/Send to Blender",
            "Search must identify Send to Blender inside the Blender submenu.", failures);
        var contextCommands = viewModel.WorkspaceCommandGroups.SingleOrDefault(group => group.Id == "Inspector");
        Require(contextCommands?.Title == "Context bar", "Selection editing must use the context-bar workspace label.", failures);
        // Target Ids are compared case-insensitively. Any registered extension still pointing at
        // the Details panel fails the check, and more than one throws.
        Require(viewModel.Workspace.RegisteredCommandExtensions.SingleOrDefault(extension =>
                string.Equals(extension.TargetItemId, "Panel.Details", StringComparison.OrdinalIgnoreCase)) is null,
            "The removed Details panel must not remain in the workspace registry.", failures);
        // Both calls must return false for an unregistered Id. If activation wrongly succeeds, the
        // toggle call is skipped by the short-circuit.
        Require(!viewModel.ActivateWorkspacePanelFromRegistry("Panel.DoesNotExist")
            && !viewModel.ToggleWorkspacePanelFromRegistry("Panel.DoesNotExist"),
            "Unknown registered panel actions must fail instead of reporting a false activation.", failures);

        // The rendered flags, the workspace panel states and the active workspace item are
        // captured before the toggle checks. The finally block restores them even when a check
        // throws.
        var originallyOpenSidebar = viewModel.IsSidebarOpen;
        var originallyOpenOutliner = viewModel.IsOutlinerExpanded;
        var originallyOpenConsole = viewModel.IsConsoleOpen;
        var originalWorkspaceItem = viewModel.ActiveWorkspaceItemId;
        // A panel with no recorded state is treated as closed. Restoring it will therefore call
        // SetPanelOpen with false.
        var originalWorkspaceSidebar = viewModel.Workspace.FindPanelState("Panel.Sidebar")?.IsOpen == true;
        var originalWorkspaceOutliner = viewModel.Workspace.FindPanelState("Panel.Outliner")?.IsOpen == true;
        var originalWorkspaceConsole = viewModel.Workspace.FindPanelState("Panel.Console")?.IsOpen == true;
        try {
            // Forcing a known starting state makes the direction of each toggle deterministic:
            // here the first toggle must show the Console and the second must hide it.
            viewModel.IsConsoleOpen = false;
            viewModel.ToggleConsolePanel();
            Require(viewModel.IsConsoleOpen && viewModel.Workspace.FindPanelState("Panel.Console")?.IsOpen == true,
                "Showing Console must synchronize rendered and workspace state.", failures);
            viewModel.ToggleConsolePanel();
            Require(!viewModel.IsConsoleOpen && viewModel.Workspace.FindPanelState("Panel.Console")?.IsOpen == false,
                "Hiding Console must synchronize rendered and workspace state.", failures);
            viewModel.IsSidebarOpen = true;
            viewModel.ToggleSidebarPanel();
            Require(!viewModel.IsSidebarOpen && viewModel.Workspace.FindPanelState("Panel.Sidebar")?.IsOpen == false,
                "Hiding Sidebar must synchronize rendered and workspace state.", failures);
            viewModel.ToggleSidebarPanel();
            Require(viewModel.IsSidebarOpen && viewModel.Workspace.FindPanelState("Panel.Sidebar")?.IsOpen == true,
                "Showing Sidebar must synchronize rendered and workspace state.", failures);
            // Both flags start closed, so this step checks that showing the Outliner also reopens
            // its host sidebar, not only the outliner itself.
            viewModel.IsSidebarOpen = false;
            viewModel.IsOutlinerExpanded = false;
            viewModel.ToggleOutlinerPanel();
            Require(viewModel.IsSidebarOpen && viewModel.IsOutlinerExpanded,
                "Showing Outliner must open the real sidebar and expand the rendered outliner.", failures);
            Require(viewModel.Workspace.FindPanelState("Panel.Outliner")?.IsOpen == true,
                "Showing Outliner must synchronize workspace panel state.", failures);
            viewModel.ToggleOutlinerPanel();
            Require(!viewModel.IsOutlinerExpanded && viewModel.Workspace.FindPanelState("Panel.Outliner")?.IsOpen == false,
                "Hiding Outliner must synchronize rendered and workspace state.", failures);
            // The Details panel state is checked after the toggles, so sidebar and outliner
            // toggles must not recreate it.
            Require(viewModel.Workspace.FindPanelState("Panel.Details") is null,
                "The removed Details surface must not be restored as a sidebar panel.", failures);
        } finally {
            // Rendered flags are restored first, then workspace panel states, then the active
            // item. This puts both views of each panel back to their captured values.
            viewModel.IsSidebarOpen = originallyOpenSidebar;
            viewModel.IsOutlinerExpanded = originallyOpenOutliner;
            viewModel.IsConsoleOpen = originallyOpenConsole;
            viewModel.Workspace.SetPanelOpen("Panel.Sidebar", originalWorkspaceSidebar);
            viewModel.Workspace.SetPanelOpen("Panel.Outliner", originalWorkspaceOutliner);
            viewModel.Workspace.SetPanelOpen("Panel.Console", originalWorkspaceConsole);
            // The original item is reactivated only if one was active. An empty or whitespace Id
            // is skipped.
            if (!string.IsNullOrWhiteSpace(originalWorkspaceItem))
                viewModel.ActivateWorkspaceItem(originalWorkspaceItem!);
        }

        // Messages are joined with " | " into one exception, and TryRunFromArgs prints it. For
        // example, two failures come out as "A | B".
        if (failures.Count > 0)
            throw new InvalidOperationException(string.Join(" | ", failures));
    }

    /// <summary>
    /// Compares a group's non-separator Ids with the expected list, ordinal and position by
    /// position. The failure message shows both lists, which makes a one-item shift easy to spot.
    /// </summary>
    private static void RequireCommandOrder(
        EditorMenuGroupViewModel group,
        ICollection<string> failures,
        params string[] ids) {
        var actual = group.Items.Where(item => !item.IsSeparator).Select(item => item.Id).ToArray();
        Require(actual.SequenceEqual(ids, StringComparer.Ordinal),
            $"{group.Title} command order mismatch. Expected [{string.Join(", ", ids)}], got [{string.Join(", ", actual)}].",
            failures);
    }

    /// <summary>
    /// Prefers the effective primary binding and falls back to the secondary. It returns an empty
    /// string when neither is set. For example, an empty primary with a secondary of "F3" returns
    /// the display form of "F3".
    /// </summary>
    private static string GetEffectiveGestureText(string actionId) {
        var pair = KeyBindingService.GetEffectiveBinding(actionId);
        if (!string.IsNullOrWhiteSpace(pair.Primary))
            return KeyBindingService.GetDisplayString(pair.Primary);
        return string.IsNullOrWhiteSpace(pair.Secondary) ? string.Empty : KeyBindingService.GetDisplayString(pair.Secondary);
    }

    /// <summary>
    /// Never throws. It only records the message, so callers can keep checking after a failure.
    /// </summary>
    private static void Require(bool condition, string message, ICollection<string> failures) {
        if (!condition)
            failures.Add(message);
    }
}
