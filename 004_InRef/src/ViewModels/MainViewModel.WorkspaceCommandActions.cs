/*
 * Builds the command actions shown for a workspace command group and keeps the shell bindings in
 * step with workspace state. Most groups are fixed lists; the Panels group comes from registered
 * command extensions. Each action captures its label and enabled state when it is built, so a
 * later state change shows only after the actions are built again. RaiseWorkspaceBindings sends
 * change notifications for the workspace properties and then for the command surface.
 * ApplyWorkspaceShellState copies a saved shell layout onto the view model flags and the matching
 * panel states. The file also holds static values shared by every instance.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using InRef.Shell;
using InRef.Tools;
using InRef.Workspace;
using SkiaSharp;
using Point = System.Windows.Point;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
	/// <summary>
	/// Toggle labels read current state, so ShowGrid true gives Grid On and false gives Grid Off.
	/// Actions built with true are always enabled. The others take their state from
	/// CanExecute(null) on a command, from properties such as CanFloatActiveWorkspaceItem, or, for
	/// the code block, from CanStartBoardItemCreation(1).
	/// </summary>
	private WorkspaceCommandActionViewModel[] BuildWorkspaceCommandActions(string? groupId)
    {
        // A null or blank group falls back to File; other ids are trimmed, so " Edit " selects
        // Edit.
        var resolvedGroupId = string.IsNullOrWhiteSpace(groupId) ? "File" : groupId.Trim();
        // String switch matching is case-sensitive, so "edit" reaches the default branch, which
        // yields only the Search action. Every branch, including Panels through its fallback,
        // returns at least one action.
        return resolvedGroupId switch
        {
            "File" =>
            [
                CreateWorkspaceCommandAction("file.new", "New Board", "Create a new board in its own document tab.", NewBoardTabCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("file.open", "Open", "Open an InRef package or import a PureRef scene.", OpenCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("file.append", "Append Board", "Append an InRef package or editable images from a PureRef scene.", AppendBoardCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("file.recent", "Recent", "Show recent packages.", RecentFiles.Count > 0),
                CreateWorkspaceCommandAction("file.recoverAutosaves", "Recover Autosaves", "Review recovery snapshots from interrupted untitled boards.", RecoverAutosavesCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("file.save", "Save", "Save the active package.", SaveCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("file.saveAs", "Save As", "Save the active package to a new path.", SaveAsCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("file.validatePackage", "Validate Package", "Validate the active packed package.", ValidatePackageCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("file.repairPackage", "Repair Package", "Repair the active packed package into a new file.", RepairPackageCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("file.refreshPackage", "Compact Package", "Compact and rewrite the active .inref package in place.", PackProjectCommand.CanExecute(null))
            ],
            "Document" =>
            [
                CreateWorkspaceCommandAction("document.new", "New Tab", "Create a new document tab.", NewBoardTabCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("document.rename", "Rename", "Rename the active document tab.", BeginRenameActiveBoardTabCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("document.close", "Close", "Close the active document tab.", CloseActiveBoardTabCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("document.closeOthers", "Close Others", "Close every other open document tab.", CloseOtherBoardTabsCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("document.moveLeft", "Move Left", "Move the active document tab left.", MoveActiveBoardTabLeftCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("document.moveRight", "Move Right", "Move the active document tab right.", MoveActiveBoardTabRightCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("document.popOut", "Pop Out Selection", "Open the selected images in a separate window.", CanFloatActiveWorkspaceItem, isPromoted: true)
            ],
            "Outliner" =>
            [
                CreateWorkspaceCommandAction("outliner.clearFilters", "Clear Filters", "Clear the outliner search and filter toggles.", ClearOutlinerFiltersCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("outliner.selectionOnly", Board.OutlinerShowSelectionOnly ? "Selected On" : "Selected Off", "Show only selected outliner items.", ToggleOutlinerSelectionOnlyCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("outliner.lockedOnly", Board.OutlinerShowLockedOnly ? "Locked On" : "Locked Off", "Show only locked outliner items.", ToggleOutlinerLockedOnlyCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("outliner.issuesOnly", Board.OutlinerShowIssuesOnly ? "Issues On" : "Issues Off", "Show only missing or unsupported outliner items.", ToggleOutlinerIssuesOnlyCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("outliner.expandAll", "Expand All", "Expand the full outliner hierarchy.", ExpandAllOutlinerCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("outliner.collapseAll", "Collapse All", "Collapse the full outliner hierarchy.", CollapseAllOutlinerCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("outliner.rename", "Rename", "Rename the selected outliner item.", BeginRenameSelectedOutlinerCommand.CanExecute(null), isPromoted: true)
            ],
            "Inspector" =>
            [
                CreateWorkspaceCommandAction("inspector.board", IsInspectorShowingBoardContext ? "Board On" : "Board", "Show the board-level inspector.", ShowBoardInspectorCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("inspector.selection", IsInspectorShowingSelectionContext ? "Selection On" : "Selection", "Show the current selection in the inspector.", ShowSelectionInspectorCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("inspector.expandAll", "Expand All", "Expand all inspector sections.", ExpandInspectorSectionsCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("inspector.collapseAll", "Collapse All", "Collapse all inspector sections.", CollapseInspectorSectionsCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("inspector.lock", "Lock Selected", "Lock the selected inspector items.", LockInspectorSelectionCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("inspector.unlock", "Unlock Selected", "Unlock the selected inspector items.", UnlockInspectorSelectionCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("inspector.frame", "Frame", "Frame the current inspector selection on the board.", FrameInspectorSelectionCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("inspector.clear", "Clear Selection", "Clear the active selection and return to board details.", ClearInspectorSelectionCommand.CanExecute(null))
            ],
            "Edit" =>
            [
                CreateWorkspaceCommandAction("edit.copy", "Copy", "Copy the current selection.", CopyCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("edit.paste", "Paste", "Paste clipboard contents.", PasteCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("edit.delete", "Delete", "Delete the current selection.", DeleteSelectedCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("edit.arrange", "Arrange", "Arrange the selected items.", ArrangeSelectionCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("edit.normalize", "Normalize", "Normalize selected item sizes.", NormalizeSizeCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("edit.parent", "Parent", "Parent the current selection to the active item.", ParentToActiveCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("edit.unparent", "Unparent", "Clear parent links on the selection.", ClearParentCommand.CanExecute(null))
            ],
            "Add" =>
            [
                CreateWorkspaceCommandAction("insert.text", "Text", "Insert a text item.", AddTextCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("insert.codeblock", "Code Block", "Insert an editable syntax-highlighted code block.", CanStartBoardItemCreation(1), isPromoted: true),
                CreateWorkspaceCommandAction("insert.note", "Note", "Insert a note item.", AddNoteCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("insert.table", "Table", "Insert an editable table.", AddTableCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("insert.arrow", ArrowToolEnabled ? "Arrow On" : "Arrow", "Connect object snap points or draw arrows freely in empty space.", true, isPromoted: true),
                CreateWorkspaceCommandAction("insert.shape", "Shape", "Insert a vector shape.", AddShapeCommand.CanExecute(null), isPromoted: true),
                CreateWorkspaceCommandAction("insert.icon", "Icon", "Insert an icon or emoji.", AddIconCommand.CanExecute(null)),
                CreateWorkspaceCommandAction("insert.audio", "Audio", "Add audio files as playable board items.", true, isPromoted: true),
                CreateWorkspaceCommandAction("insert.videoLink", "Video Link", "Add a video from a supported online link.", true, isPromoted: true),
                CreateWorkspaceCommandAction("insert.videoFile", "Video File", "Add a video file from this computer.", true, isPromoted: true),
                CreateWorkspaceCommandAction("insert.model", "Mesh", "Add a 3D mesh as an inspectable board item.", true, isPromoted: true),
                CreateWorkspaceCommandAction("insert.group", "Group", "Create a group from the current selection.", CreateGroupCommand.CanExecute(null))
            ],
            "View" =>
            [
                CreateWorkspaceCommandAction("view.frame", "Frame", GetFrameActionDescription(), true, isPromoted: true),
                CreateWorkspaceCommandAction("view.zoom11", "Zoom 1:1", "Zoom the active board to 1:1.", true),
                CreateWorkspaceCommandAction("view.toggleGrid", ShowGrid ? "Grid On" : "Grid Off", "Toggle the board grid.", true),
                CreateWorkspaceCommandAction("view.toggleSnap", SnapEnabled ? "Snap On" : "Snap Off", "Toggle grid and nearby-object snapping.", true)
            ],
            "Workspace" =>
            [
                CreateWorkspaceCommandAction("workspace.commandSearch", "Search", "Find and run an action.", true, isPromoted: true),
                CreateWorkspaceCommandAction("workspace.toggleConsole", IsConsoleOpen ? "Hide Console" : "Show Console", "Toggle the console panel.", true),
                CreateWorkspaceCommandAction("workspace.toggleSidebar", IsSidebarOpen ? "Hide Sidebar" : "Show Sidebar", "Toggle the workspace sidebar.", true),
                CreateWorkspaceCommandAction("workspace.floatActive", "Pop Out", "Pop out the active panel or selected board images.", CanFloatActiveWorkspaceItem, isPromoted: true),
                CreateWorkspaceCommandAction("workspace.dockActive", "Dock", "Dock the active workspace item back into the workspace.", CanDockActiveWorkspaceItem, isPromoted: true),
                CreateWorkspaceCommandAction("workspace.saveLayout", "Save Layout", "Persist the current workspace layout.", true),
                CreateWorkspaceCommandAction("workspace.recoverLastSession", "Recover Last Session", "Restore the last session recovery snapshot.", HasWorkspaceRecoveryLayout),
                CreateWorkspaceCommandAction("workspace.restoreLastGood", "Restore Last Good", "Restore the last known good layout snapshot.", HasLastKnownGoodWorkspaceLayout),
                CreateWorkspaceCommandAction("workspace.resetLayout", "Reset Layout", "Restore the default workspace layout.", true),
                CreateWorkspaceCommandAction("workspace.preferences", "Preferences", "Open editor preferences.", true)
            ],
            "Panels" =>
                BuildRegisteredPanelCommandActions(),
            "Export" =>
            [
                CreateWorkspaceCommandAction("export.viewport", "Export View", "Export the current viewport to PNG.", true, isPromoted: true),
                CreateWorkspaceCommandAction("export.board", "Export Board", "Export the full board to PNG.", true),
                CreateWorkspaceCommandAction("export.about", "About", "Show product information.", true)
            ],
            _ =>
            [
                CreateWorkspaceCommandAction("workspace.commandSearch", "Search", "Find and run an action.", true, isPromoted: true)
            ]
        };
    }

    /// <summary>
    /// Picks registered extensions whose GroupId is Panels, ignoring case. They are ordered by
    /// SortOrder, with ties broken by Title ignoring case, so two commands with SortOrder 1 titled
    /// "beta" and "Alpha" appear as Alpha, beta.
    /// </summary>
    private WorkspaceCommandActionViewModel[] BuildRegisteredPanelCommandActions()
    {
        var actions = Workspace.RegisteredCommandExtensions
            .Where(x => string.Equals(x.GroupId, "Panels", StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
            .Select(CreateRegisteredPanelCommandAction)
            .ToArray();

        // With no registered panel commands the group still shows the Search action rather than an
        // empty array.
        return actions.Length > 0
            ? actions
            : new[]
            {
                CreateWorkspaceCommandAction("workspace.commandSearch", "Search", "Find and run an action.", true, isPromoted: true)
            };
    }

    /// <summary>
    /// Turns one registered extension descriptor into an action, deriving its label and enabled
    /// state from the workspace.
    /// </summary>
    private WorkspaceCommandActionViewModel CreateRegisteredPanelCommandAction(WorkspaceCommandExtensionDescriptor command)
    {
        var label = command.Title;
        // Only toggles that name a target item get an " On" or " Off" suffix; other commands keep
        // their Title as the label.
        if (command.IsToggle && !string.IsNullOrWhiteSpace(command.TargetItemId))
        {
            var panelState = Workspace.FindPanelState(command.TargetItemId);
            // The panel counts as active only when it is both open and visible; a missing panel
            // state gives Off.
            var isActive = panelState?.IsOpen == true && panelState.IsVisible;
            label = $"{command.Title} {(isActive ? "On" : "Off")}";
        }

        // DefaultEnabled applies only to commands without a target. With a target, the action is
        // enabled exactly when a workspace item with that id exists, compared ignoring case,
        // whatever DefaultEnabled says.
        var isEnabled = command.DefaultEnabled;
        if (!string.IsNullOrWhiteSpace(command.TargetItemId))
        {
            isEnabled = Workspace.Items.FirstOrDefault(x => string.Equals(x.Id, command.TargetItemId, StringComparison.OrdinalIgnoreCase)) is not null;
        }

        return CreateWorkspaceCommandAction(
            command.Id,
            label,
            command.ToolTip,
            isEnabled,
            command.IsPromoted);
    }

    /// <summary>
    /// Joins five state fragments with middle dots, for example "restore previous on · startup
    /// recovery off · last session ready · no last good · quarantine 2".
    /// </summary>
    private string BuildWorkspaceRecoverySummary()
    {
        var restoreText = RestorePreviousWorkspaceLayout ? "restore previous on" : "restore previous off";
        var startupRecoveryText = StartupWorkspaceRecoveryEnabled ? "startup recovery on" : "startup recovery off";
        var sessionText = HasWorkspaceRecoveryLayout ? "last session ready" : "no last session";
        var goodText = HasLastKnownGoodWorkspaceLayout ? "last good ready" : "no last good";
        var quarantineText = $"quarantine {QuarantinedWorkspaceLayoutCount}";
        return $"{restoreText} · {startupRecoveryText} · {sessionText} · {goodText} · {quarantineText}";
    }

    /// <summary>
    /// Plain factory for an action; an action is not promoted unless isPromoted is passed.
    /// </summary>
    private static WorkspaceCommandActionViewModel CreateWorkspaceCommandAction(
        string id,
        string label,
        string toolTip,
        bool isEnabled,
        bool isPromoted = false)
        => new()
        {
            Id = id,
            Label = label,
            ToolTip = toolTip,
            IsEnabled = isEnabled,
            IsPromoted = isPromoted
        };

    /// <summary>
    /// Notifies every workspace, docking, vault and performance property so bindings re-read them,
    /// since many of them derive from workspace state without their own notifications.
    /// </summary>
    private void RaiseWorkspaceBindings()
    {
        Raise(nameof(Workspace));
        Raise(nameof(EditorMenuGroups));
        Raise(nameof(EditorMenuGroupCount));
        Raise(nameof(EditorMenuCommandCount));
        Raise(nameof(WorkspaceItemCount));
        Raise(nameof(WorkspacePanelCount));
        Raise(nameof(WorkspaceDocumentCount));
        Raise(nameof(AvailableWorkspaceLayoutCount));
        Raise(nameof(RegisteredWorkspacePanelCount));
        Raise(nameof(RegisteredWorkspaceCommandCount));
        Raise(nameof(RegisteredWorkspaceToolPanelCount));
        Raise(nameof(WorkspaceExtensionSummary));
        Raise(nameof(ActiveWorkspaceLayoutId));
        Raise(nameof(RestorePreviousWorkspaceLayout));
        Raise(nameof(StartupWorkspaceRecoveryEnabled));
        Raise(nameof(HasWorkspaceRecoveryLayout));
        Raise(nameof(HasLastKnownGoodWorkspaceLayout));
        Raise(nameof(QuarantinedWorkspaceLayoutCount));
        Raise(nameof(WorkspaceRecoverySummary));
        Raise(nameof(Startup));
        Raise(nameof(ActiveWorkspaceItemId));
        Raise(nameof(ActiveWorkspacePanelId));
        Raise(nameof(ActiveWorkspaceDocumentId));
        Raise(nameof(CanFloatActiveWorkspaceItem));
        Raise(nameof(CanDockActiveWorkspaceItem));
        Raise(nameof(DockingSummary));
        Raise(nameof(DockPreviewText));
        Raise(nameof(IsDockDragActive));
        Raise(nameof(DockRootNodeId));
        Raise(nameof(DockNodeCount));
        Raise(nameof(DockStackCount));
        Raise(nameof(FloatingWorkspaceWindowCount));
        Raise(nameof(IsVaultOpen));
        Raise(nameof(Performance));
        Raise(nameof(PerformanceStatusSummary));
        Raise(nameof(PerformanceOutlinerSummary));
        Raise(nameof(PerformanceShellSummary));
        // The command surface is notified last, so command labels and enabled states are re-read
        // along with the rest.
        RaiseWorkspaceCommandSurfaceBindings();
    }

    /// <summary>
    /// Notifies only the command-surface properties. RaiseWorkspaceBindings also calls it at its
    /// end.
    /// </summary>
    private void RaiseWorkspaceCommandSurfaceBindings()
    {
        Raise(nameof(WorkspaceCommandGroups));
        Raise(nameof(ActiveWorkspaceCommandActions));
        Raise(nameof(ActiveWorkspaceCommandGroupId));
        Raise(nameof(WorkspaceCommandContextTitle));
        Raise(nameof(WorkspaceCommandContextSubtitle));
        Raise(nameof(WorkspaceCommandGroupCount));
        Raise(nameof(WorkspaceCommandActionCount));
    }

    /// <summary>
    /// A null layout leaves everything as it is. Otherwise the four shell flags are set first, then
    /// mirrored into the Console, Sidebar and Outliner panel states.
    /// </summary>
    private void ApplyWorkspaceShellState(WorkspaceShellLayoutState? shell)
    {
        if (shell is null)
        {
            return;
        }

        IsSidebarOpen = shell.SidebarOpen;
        IsAutoHideUiEnabled = shell.AutoHideUi;
        IsOutlinerExpanded = shell.OutlinerExpanded;
        IsConsoleOpen = shell.ConsoleOpen;

        // An open flag makes the panel open, visible and Docked; a closed flag makes it closed,
        // invisible and Hidden. A panel missing from the workspace is skipped.
        var consolePanel = Workspace.FindPanelState("Panel.Console");
        if (consolePanel is not null)
        {
            consolePanel.IsOpen = shell.ConsoleOpen;
            consolePanel.IsVisible = shell.ConsoleOpen;
            consolePanel.PresentationMode = shell.ConsoleOpen ? WorkspacePresentationMode.Docked : WorkspacePresentationMode.Hidden;
        }

        var sidebarPanel = Workspace.FindPanelState("Panel.Sidebar");
        if (sidebarPanel is not null)
        {
            sidebarPanel.IsOpen = shell.SidebarOpen;
            sidebarPanel.IsVisible = shell.SidebarOpen;
            sidebarPanel.PresentationMode = shell.SidebarOpen ? WorkspacePresentationMode.Docked : WorkspacePresentationMode.Hidden;
        }

        // The outliner panel follows OutlinerExpanded, so a collapsed outliner is treated as a
        // hidden panel.
        var outlinerPanel = Workspace.FindPanelState("Panel.Outliner");
        if (outlinerPanel is not null)
        {
            outlinerPanel.IsOpen = shell.OutlinerExpanded;
            outlinerPanel.IsVisible = shell.OutlinerExpanded;
            outlinerPanel.PresentationMode = shell.OutlinerExpanded ? WorkspacePresentationMode.Docked : WorkspacePresentationMode.Hidden;
        }
    }

    /// <summary>
    /// Extension set compared ignoring case, so ".JPG" and ".Tiff" match as well.
    /// </summary>
    private static readonly HashSet<string> LinkedFolderImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".tif", ".tiff", ".tga", ".targa"
    };

    /// <summary>
    /// Fixed 200 millisecond span.
    /// </summary>
    private static readonly TimeSpan BoardDrawingPresentationIdleDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// One HttpClient, created by ClipboardImageDownloadService, is shared by every instance
    /// because the field is static.
    /// </summary>
    private static readonly HttpClient _http = ClipboardImageDownloadService.CreateHttpClient();

    /// <summary>
    /// Fixed span of 15 seconds.
    /// </summary>
    private static readonly TimeSpan InternalClipboardPreferWindow = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Eight packed 32-bit tint values for groups, each with 0xFF as its high byte.
    /// </summary>
    private static readonly uint[] _groupTintPresets =
    {
        0xFF3B82F6, 0xFF22C55E, 0xFFF59E0B, 0xFFA855F7, 0xFFEC4899, 0xFF14B8A6, 0xFFEF4444, 0xFF94A3B8
    };

    /// <summary>
    /// Eight packed 32-bit tint values for notes, each with 0xFF as its high byte.
    /// </summary>
    private static readonly uint[] _noteTintPresets =
    {
        0xFFFFF59D, 0xFFBBF7D0, 0xFFBFDBFE, 0xFFFED7AA, 0xFFFBCFE8, 0xFFE9D5FF, 0xFFFFFFFF, 0xFFE5E7EB
    };

}
