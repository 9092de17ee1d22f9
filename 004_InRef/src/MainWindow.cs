/*
 * Routes string action ids from the menu bar and the command surface to view-model commands, board
 * methods and window helpers, and handles dragging and dropping onto the board. A menu click first
 * tries TryExecuteActionId and falls back to ExecuteWorkspaceCommandSurfaceAction. That method
 * handles the built-in ids in its switch and sends any other id to the workspace extension
 * registry. Drag-over and drop use the same two-step check: a Vault intent found by
 * VaultBoardDropRouter wins, and any other drag is judged by EmptyWorkspaceDropPolicy. Results and
 * failures are mostly reported by setting _vm.StatusText rather than by throwing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using InRef.Controls;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Overlays;
using InRef.Services;
using InRef.Services.Bridges;
using InRef.Services.AssetLibrary;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;
using InRef.Windows;
using System.Text.Json;
using InRef.Workspace;
using System.IO.Packaging;
using Wpf = System.Windows.Controls;

namespace InRef;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false only when the id matches no case and no registered extension action. A matched
    /// command whose CanExecute is false is skipped silently but still counts as handled and
    /// returns true. actionId must not be null, because Trim is called on it directly;
    /// commandParameter is used only by file.openrecent.
    /// </summary>
    private bool ExecuteWorkspaceCommandSurfaceAction(string actionId, string? commandParameter = null)
    {
        // The id is trimmed and lower-cased before matching, so " File.Save " selects the
        // "file.save" case; every case label is therefore written in lower case.
        switch (actionId.Trim().ToLowerInvariant())
        {
            case "file.new":
                if (_vm.NewBoardTabCommand.CanExecute(null)) _vm.NewBoardTabCommand.Execute(null);
                break;
            case "file.open":
                if (_vm.OpenCommand.CanExecute(null)) _vm.OpenCommand.Execute(null);
                break;
            case "file.append":
                if (_vm.AppendBoardCommand.CanExecute(null)) _vm.AppendBoardCommand.Execute(null);
                break;
            case "file.openrecent":
                // Opening a recent file needs the path as its parameter; a blank parameter does
                // nothing, yet the action still reports as handled.
                if (!string.IsNullOrWhiteSpace(commandParameter) && _vm.OpenRecentFileCommand.CanExecute(commandParameter)) _vm.OpenRecentFileCommand.Execute(commandParameter);
                break;
            case "file.recent":
                // The recent list is refreshed with missing files pruned before the menu opens, so
                // entries whose files are gone are removed from what the menu shows.
                _vm.RefreshRecentFiles(pruneMissing: true);
                OpenRecentFilesMenu();
                break;
            case "file.recoverautosaves":
                if (_vm.RecoverAutosavesCommand.CanExecute(null)) _vm.RecoverAutosavesCommand.Execute(null);
                break;
            case "file.save":
                if (_vm.SaveCommand.CanExecute(null)) _vm.SaveCommand.Execute(null);
                break;
            case "file.saveas":
                if (_vm.SaveAsCommand.CanExecute(null)) _vm.SaveAsCommand.Execute(null);
                break;
            case "file.share":
                if (_vm.OpenCollaborationCommand.CanExecute(null)) _vm.OpenCollaborationCommand.Execute(null);
                break;
            case "file.validatepackage":
                if (_vm.ValidatePackageCommand.CanExecute(null)) _vm.ValidatePackageCommand.Execute(null);
                break;
            case "file.repairpackage":
                if (_vm.RepairPackageCommand.CanExecute(null)) _vm.RepairPackageCommand.Execute(null);
                break;
            case "file.refreshpackage":
                if (_vm.PackProjectCommand.CanExecute(null)) _vm.PackProjectCommand.Execute(null);
                break;
            case "file.exit":
                // Returns at once and skips the command-group reselect at the end of the method,
                // since the window is closing.
                Close();
                return true;
            // Same command as file.new, so both menus can create a board tab.
            case "document.new":
                if (_vm.NewBoardTabCommand.CanExecute(null)) _vm.NewBoardTabCommand.Execute(null);
                break;
            case "document.rename":
                if (_vm.BeginRenameActiveBoardTabCommand.CanExecute(null)) _vm.BeginRenameActiveBoardTabCommand.Execute(null);
                break;
            case "document.close":
                if (_vm.CloseActiveBoardTabCommand.CanExecute(null)) _vm.CloseActiveBoardTabCommand.Execute(null);
                break;
            case "document.closeothers":
                if (_vm.CloseOtherBoardTabsCommand.CanExecute(null)) _vm.CloseOtherBoardTabsCommand.Execute(null);
                break;
            case "document.moveleft":
                if (_vm.MoveActiveBoardTabLeftCommand.CanExecute(null)) _vm.MoveActiveBoardTabLeftCommand.Execute(null);
                break;
            case "document.moveright":
                if (_vm.MoveActiveBoardTabRightCommand.CanExecute(null)) _vm.MoveActiveBoardTabRightCommand.Execute(null);
                break;
            case "document.popout":
                // The float handler is an event handler, so it is called with this window as
                // sender and a new RoutedEventArgs; workspace.floatactive does the same.
                OnFloatActiveWorkspaceItem(this, new RoutedEventArgs());
                break;
            case "outliner.clearfilters":
                if (_vm.ClearOutlinerFiltersCommand.CanExecute(null)) _vm.ClearOutlinerFiltersCommand.Execute(null);
                break;
            case "outliner.selectiononly":
                if (_vm.ToggleOutlinerSelectionOnlyCommand.CanExecute(null)) _vm.ToggleOutlinerSelectionOnlyCommand.Execute(null);
                break;
            case "outliner.lockedonly":
                if (_vm.ToggleOutlinerLockedOnlyCommand.CanExecute(null)) _vm.ToggleOutlinerLockedOnlyCommand.Execute(null);
                break;
            case "outliner.issuesonly":
                if (_vm.ToggleOutlinerIssuesOnlyCommand.CanExecute(null)) _vm.ToggleOutlinerIssuesOnlyCommand.Execute(null);
                break;
            case "outliner.expandall":
                if (_vm.ExpandAllOutlinerCommand.CanExecute(null)) _vm.ExpandAllOutlinerCommand.Execute(null);
                break;
            case "outliner.collapseall":
                if (_vm.CollapseAllOutlinerCommand.CanExecute(null)) _vm.CollapseAllOutlinerCommand.Execute(null);
                break;
            case "outliner.rename":
                if (_vm.BeginRenameSelectedOutlinerCommand.CanExecute(null)) _vm.BeginRenameSelectedOutlinerCommand.Execute(null);
                break;
            case "inspector.board":
                if (_vm.ShowBoardInspectorCommand.CanExecute(null)) _vm.ShowBoardInspectorCommand.Execute(null);
                break;
            case "inspector.selection":
                if (_vm.ShowSelectionInspectorCommand.CanExecute(null)) _vm.ShowSelectionInspectorCommand.Execute(null);
                break;
            case "inspector.expandall":
                if (_vm.ExpandInspectorSectionsCommand.CanExecute(null)) _vm.ExpandInspectorSectionsCommand.Execute(null);
                break;
            case "inspector.collapseall":
                if (_vm.CollapseInspectorSectionsCommand.CanExecute(null)) _vm.CollapseInspectorSectionsCommand.Execute(null);
                break;
            case "inspector.lock":
                if (_vm.LockInspectorSelectionCommand.CanExecute(null)) _vm.LockInspectorSelectionCommand.Execute(null);
                break;
            case "inspector.unlock":
                if (_vm.UnlockInspectorSelectionCommand.CanExecute(null)) _vm.UnlockInspectorSelectionCommand.Execute(null);
                break;
            case "inspector.frame":
                if (_vm.FrameInspectorSelectionCommand.CanExecute(null)) _vm.FrameInspectorSelectionCommand.Execute(null);
                break;
            case "inspector.clear":
                if (_vm.ClearInspectorSelectionCommand.CanExecute(null)) _vm.ClearInspectorSelectionCommand.Execute(null);
                break;
            case "edit.copy":
                if (_vm.CopyCommand.CanExecute(null)) _vm.CopyCommand.Execute(null);
                break;
            case "edit.undo":
                // Undo and redo are called directly, with no CanExecute guard.
                _vm.Undo();
                break;
            case "edit.redo":
                _vm.Redo();
                break;
            case "edit.paste":
                if (_vm.PasteCommand.CanExecute(null)) _vm.PasteCommand.Execute(null);
                break;
            case "edit.delete":
                if (_vm.DeleteSelectedCommand.CanExecute(null)) _vm.DeleteSelectedCommand.Execute(null);
                break;
            case "board.select_all":
                // Select-all goes to the board's own shortcut handler under the same id, so the
                // menu and the keyboard shortcut share one path.
                Board.TryExecuteShortcutAction("board.select_all");
                break;
            case "edit.arrange":
                if (_vm.ArrangeSelectionCommand.CanExecute(null)) _vm.ArrangeSelectionCommand.Execute(null);
                break;
            case "edit.normalize":
                if (_vm.NormalizeSizeCommand.CanExecute(null)) _vm.NormalizeSizeCommand.Execute(null);
                break;
            case "board.join_selected_strokes":
                // Joining strokes uses a check-and-run method pair on the view model rather than a
                // command object.
                if (_vm.CanJoinSelection()) _vm.JoinSelection();
                break;
            case "edit.parent":
                if (_vm.ParentToActiveCommand.CanExecute(null)) _vm.ParentToActiveCommand.Execute(null);
                break;
            case "edit.unparent":
                if (_vm.ClearParentCommand.CanExecute(null)) _vm.ClearParentCommand.Execute(null);
                break;
            case "object.bringtofront":
                if (_vm.BringToFrontCommand.CanExecute(null)) _vm.BringToFrontCommand.Execute(null);
                break;
            case "object.bringforward":
                if (_vm.BringForwardCommand.CanExecute(null)) _vm.BringForwardCommand.Execute(null);
                break;
            case "object.sendbackward":
                if (_vm.SendBackwardCommand.CanExecute(null)) _vm.SendBackwardCommand.Execute(null);
                break;
            case "object.sendtoback":
                if (_vm.SendToBackCommand.CanExecute(null)) _vm.SendToBackCommand.Execute(null);
                break;
            case "insert.text":
                if (_vm.AddTextCommand.CanExecute(null)) _vm.AddTextCommand.Execute(null);
                break;
            case "insert.codeblock":
                // A code block is not inserted here; the board enters placement mode for that item
                // kind.
                _vm.BeginBoardItemPlacement(BoardItemPlacementKind.CodeBlock);
                break;
            case "insert.note":
                if (_vm.AddNoteCommand.CanExecute(null)) _vm.AddNoteCommand.Execute(null);
                break;
            case "insert.table":
                if (_vm.AddTableCommand.CanExecute(null)) _vm.AddTableCommand.Execute(null);
                break;
            case "insert.flowbox":
                // Flow box and shape both run AddShapeCommand.
                if (_vm.AddShapeCommand.CanExecute(null)) _vm.AddShapeCommand.Execute(null);
                break;
            case "insert.arrow":
                // Flips the arrow tool, then reports the new state in the status bar.
                _vm.ArrowToolEnabled = !_vm.ArrowToolEnabled;
                _vm.StatusText = _vm.ArrowToolEnabled
                    ? "Arrow tool enabled. Drag between object snap points, or drag in empty space for a free arrow. Hold Alt for a temporary arrow drag when the tool is off."
                    : "Arrow tool disabled.";
                break;
            case "insert.shape":
                if (_vm.AddShapeCommand.CanExecute(null)) _vm.AddShapeCommand.Execute(null);
                break;
            case "insert.icon":
                if (_vm.AddIconCommand.CanExecute(null)) _vm.AddIconCommand.Execute(null);
                break;
            case "insert.model":
                _vm.ImportModels();
                break;
            case "insert.videolink":
                OpenOnlineVideoDialog();
                break;
            case "insert.videofile":
                // The anchor is the centre of the visible board converted to world space. On an
                // 800 by 600 board, screen point (400, 300) is converted by ScreenToWorld.
                VideoFileImportWorkflow.Run(
                    owner: this,
                    viewModel: _vm,
                    anchor: Board.ScreenToWorld(new Point(Board.ActualWidth * 0.5, Board.ActualHeight * 0.5)));
                break;
            case "insert.audio":
                _vm.ImportAudioFiles();
                break;
            case "insert.group":
                if (_vm.CreateGroupCommand.CanExecute(null)) _vm.CreateGroupCommand.Execute(null);
                break;
            case "view.frame":
            case "view.frameselection":
            case "view.frameall":
                // All three framing ids share one method, which frames the selection or the whole
                // board.
                _vm.FrameSelectionOrAll();
                break;
            case "view.zoom11":
                Board.Zoom1To1();
                break;
            case "view.togglegrid":
                _vm.ShowGrid = !_vm.ShowGrid;
                break;
            case "view.togglesnap":
                _vm.SnapEnabled = !_vm.SnapEnabled;
                break;
            case "view.viewportoverride.none":
                // The override is stored on the active tab only, so other tabs keep their own
                // setting.
                _vm.ActiveBoardTab.ViewportOverride = BoardViewportOverride.None;
                _vm.StatusText = "Viewport override cleared.";
                break;
            case "view.viewportoverride.greyscale":
                _vm.ActiveBoardTab.ViewportOverride = BoardViewportOverride.Greyscale;
                _vm.StatusText = "Greyscale viewport override enabled.";
                break;
            case "view.togglereferenceoverlay":
                ToggleReferenceOverlay();
                break;
            case "window.togglefullscreen":
                ToggleFullscreen();
                break;
            case "window.togglestatusbar":
                _vm.IsStatusBarVisible = !_vm.IsStatusBarVisible;
                break;
            case "window.savescreenshot":
                OnSaveWindowScreenshot(this, new RoutedEventArgs());
                break;
            case "workspace.commandsearch":
                OpenCommandSearch();
                break;
            case "workspace.toggleconsole":
                _vm.ToggleConsolePanel();
                break;
            case "workspace.togglesidebar":
                _vm.ToggleSidebarPanel();
                // After the toggle, the sidebar is shown through the auto-hide chrome only when
                // the panel is now open; closing the panel does not hide the chrome here.
                if (_vm.IsSidebarOpen) _autoHideChrome.ShowSidebar();
                break;
            case "window.toggleoutliner":
                _vm.ToggleOutlinerPanel();
                // Expanding the outliner also shows the sidebar chrome, as the sidebar toggle
                // does.
                if (_vm.IsOutlinerExpanded) _autoHideChrome.ShowSidebar();
                break;
            case "workspace.floatactive":
                OnFloatActiveWorkspaceItem(this, new RoutedEventArgs());
                break;
            case "workspace.dockactive":
                OnDockActiveWorkspaceItem(this, new RoutedEventArgs());
                break;
            case "workspace.previouslayout":
                // The argument is the step through saved layouts, -1 back and 1 forward; false
                // means no saved layout exists in that direction.
                if (!_vm.CycleWorkspaceLayout(-1))
                    _vm.StatusText = "No previous saved workspace is available.";
                break;
            case "workspace.nextlayout":
                if (!_vm.CycleWorkspaceLayout(1))
                    _vm.StatusText = "No next saved workspace is available.";
                break;
            case "workspace.savelayout":
                // The window's current placement is captured and saved together with the active
                // layout, whose id is then shown in the status text.
                WorkspaceWindowPlacement placement = WorkspaceLayoutService.CaptureWindowPlacement(this);
                _vm.SaveActiveWorkspaceLayout(placement);
                _vm.StatusText = "Workspace layout saved to " + _vm.ActiveWorkspaceLayoutId + ".";
                break;
            case "workspace.recoverlastsession":
                if (_vm.RecoverLastWorkspaceSession())
                {
                    // Floating windows are re-synced only when the recovery succeeded, so they
                    // match the restored layout.
                    SyncWorkspaceFloatingWindows();
                    _vm.StatusText = "Recovered workspace from the last session snapshot.";
                }
                else _vm.StatusText = "No last session recovery snapshot was found.";
                break;
            case "workspace.restorelastgood":
                if (_vm.RestoreLastKnownGoodWorkspaceLayout())
                {
                    SyncWorkspaceFloatingWindows();
                    _vm.StatusText = "Restored the last known good workspace layout.";
                }
                else _vm.StatusText = "No last known good workspace snapshot was found.";
                break;
            case "workspace.resetlayout":
                // A reset always succeeds, so the floating windows are always re-synced
                // afterwards.
                _vm.ResetWorkspaceLayoutToDefault();
                SyncWorkspaceFloatingWindows();
                _vm.StatusText = "Workspace layout reset.";
                break;
            case "workspace.preferences":
                OnSettings(this, new RoutedEventArgs());
                break;
            case "assets.openlibrary":
                OpenLocalAssetLibrary();
                break;
            // Same library as assets.openlibrary.
            case "store.openlocallibrary":
                OpenLocalAssetLibrary();
                break;
            case "bridge.browser.settings":
            case "bridge.blender.settings":
                // Both bridge ids open the same settings dialog.
                OpenBridgeSettings();
                break;
            case "bridge.blender.send":
                SendSelectedImagesToBlender();
                break;
            case "export.viewport":
                OnExportViewport(this, new RoutedEventArgs());
                break;
            case "export.board":
                OnExportBoard(this, new RoutedEventArgs());
                break;
            case "export.pack":
                // Same command as file.refreshpackage.
                if (_vm.PackProjectCommand.CanExecute(null)) _vm.PackProjectCommand.Execute(null);
                break;
            case "export.about":
                OnAbout(this, new RoutedEventArgs());
                break;
            default:
                // Unmatched ids go to the extension registry; if it also declines, false is
                // returned before the reselect below.
                if (!TryExecuteRegisteredWorkspaceExtensionAction(actionId)) return false;
                break;
        }

        // The already active command group is selected again after each handled action.
        _vm.SelectWorkspaceCommandGroup(_vm.ActiveWorkspaceCommandGroupId);
        return true;
    }

    /// <summary>
    /// A menu bar item: one with children opens or closes its submenu; any other runs its id through
    /// the route command search uses, with its parameter (the path of an Open Recent entry), after
    /// the menus are closed.
    /// </summary>
    private void OnEditorMenuItemClick(object sender, RoutedEventArgs e)
    {
        // Senders whose DataContext is not a menu item view model are ignored.
        if ((sender as FrameworkElement)?.DataContext is not EditorMenuItemViewModel item) return;
        if (item.HasChildren)
        {
            // A parent item only opens or closes its submenu and runs no action, so the other
            // menus stay as they are.
            item.IsSubmenuOpen = !item.IsSubmenuOpen;
            return;
        }

        // Leaf items close all editor overlays before their action runs.
        EditorOverlayCoordinator.CloseAll(this);
        // The surface switch is tried only when TryExecuteActionId declines the id. Its own return
        // value is ignored, so an id that neither route knows does nothing.
        if (!TryExecuteActionId(item.Id))
            ExecuteWorkspaceCommandSurfaceAction(item.Id, item.CommandParameter);
    }

    /// <summary>
    /// A Vault drag is judged by its router; any other drag by the board drop preview, the same
    /// I/O-free check the welcome screen highlights with.
    /// </summary>
    private void OnBoardHostDragOver(object sender, DragEventArgs e)
    {
        // The cursor position is taken relative to the board and converted to world coordinates
        // before the router judges the drop.
        VaultBoardDropEvaluation vault = VaultBoardDropRouter.EvaluateDrop(e.Data, _vm, Board.ScreenToWorld(e.GetPosition(Board)));
        // && binds tighter than ||, so a Vault drag is accepted when the router can drop it, or
        // when no board is open and it can create one. For example, CanDrop false, no open boards
        // and CanCreateBoard true gives Copy.
        bool canDrop = vault.HasVaultIntent
            ? vault.CanDrop || !_vm.HasOpenBoards && vault.CanCreateBoard
            : EmptyWorkspaceDropPolicy.HasSupportedDropPreview(e.Data);
        // Handled stops the event from routing further, so no other element can change the effect
        // chosen here.
        e.Effects = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Drops land at the drop point in board space. With no board open, a drop that can start one
    /// opens a new board first, as the paste path does. Async void because WPF does not await drop
    /// handlers, so every failure is caught here.
    /// </summary>
    private async void OnBoardHostDrop(object sender, DragEventArgs e)
    {
        // Marked handled before the first await, because WPF reads the flag as soon as the handler
        // returns from its synchronous part.
        e.Handled = true;
        IDataObject data = e.Data;
        try
        {
            VaultBoardDropEvaluation vault = VaultBoardDropRouter.EvaluateDrop(data, _vm, Board.ScreenToWorld(e.GetPosition(Board)));
            // Drops that are neither Vault drags nor supported by the preview check are ignored
            // without a message.
            if (!vault.HasVaultIntent && !EmptyWorkspaceDropPolicy.HasSupportedDropPreview(data)) return;
            // With no board open, a board is created first, but only if the drop can start one.
            // The Vault router or the empty-workspace policy decides, depending on the drag kind.
            if (!_vm.HasOpenBoards && (vault.HasVaultIntent ? vault.CanCreateBoard : EmptyWorkspaceDropPolicy.CanCreateBoardFromDrop(data)))
                _vm.NewBoardTabCommand.Execute(null);

            // The world point is computed again after a board may have been created, so it uses
            // the board's mapping at that moment.
            Point world = Board.ScreenToWorld(e.GetPosition(Board));
            if (vault.HasVaultIntent)
            {
                // Vault items are inserted only when a board is open; if none could be created,
                // the drop ends with nothing inserted. The insert result is not inspected.
                if (_vm.HasOpenBoards) await VaultBoardDropRouter.TryInsertAsync(data, _vm, world);
                return;
            }

            // Every other supported drop goes through the paste path, placed at the drop point.
            await _vm.PasteFromDataObjectAsync(data, world);
        }
        catch (Exception ex)
        {
            // The exception message goes to the status bar and the full exception to the log as a
            // warning.
            _vm.StatusText = "Drop failed: " + ex.Message;
            AppLog.Warn("UI", "Board drop failed.", ex);
        }
    }

    /// <summary>
    /// Sends the board and the active tab's title to the Blender bridge. ConfigureAwait(true)
    /// resumes on the UI thread, where the result message is written to the status text.
    /// </summary>
    private async void SendSelectedImagesToBlender()
    {
        BlenderBridgeSendResult result = await BlenderBridgeService.SendSelectedImagesAsync(
            _vm.Board,
            _vm.ActiveBoardTab.Title).ConfigureAwait(true);

        _vm.StatusText = result.Message;
    }

    private void OpenOnlineVideoDialog()
    {
        // A null result from the prompt means the dialog was cancelled, and nothing is added.
        VideoSourceDescriptor? parsed = OnlineVideoWindow.Prompt(this);
        if (parsed is null) return;

        try
        {
            // The video card spawns at the centre of the visible board, converted to world
            // coordinates.
            Point spawn = Board.ScreenToWorld(new Point(Board.ActualWidth * 0.5, Board.ActualHeight * 0.5));
            // The card's provider label is read back for the status message; any exception thrown
            // while adding the card is shown in a warning box instead.
            ImageItemViewModel card = _vm.AddVideoFromParsedSource(parsed, spawn);
            _vm.StatusText = "Embedded " + card.VideoProviderLabel + " video. Double-click or use the play badge to watch it on the board.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Embed Online Video", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Looks the id up in the extension registry. It returns true only when a panel actually
    /// changed or was activated, and that result becomes the return value of
    /// ExecuteWorkspaceCommandSurfaceAction.
    /// </summary>
    private bool TryExecuteRegisteredWorkspaceExtensionAction(string actionId)
    {
        if (string.IsNullOrWhiteSpace(actionId)) return false;

        WorkspaceCommandExtensionDescriptor? descriptor = WorkspaceExtensionRegistry.FindCommandExtension(actionId);
        // A descriptor without a target panel id cannot act on anything, so it is treated as
        // unknown.
        if (descriptor is null || string.IsNullOrWhiteSpace(descriptor.TargetItemId)) return false;

        if (descriptor.IsToggle)
        {
            // Toggle descriptors flip the target panel; false means nothing changed and no status
            // text is set.
            bool changed = _vm.ToggleWorkspacePanelFromRegistry(descriptor.TargetItemId);
            if (changed)
            {
                WorkspacePanelState? state = _vm.Workspace.FindPanelState(descriptor.TargetItemId);
                // "opened" is reported only when the panel state is found and is both open and
                // visible; a missing state reads as "hidden".
                string stateText = state is not null && state.IsOpen && state.IsVisible ? "opened" : "hidden";
                _vm.StatusText = descriptor.Title + " " + stateText + ".";
            }

            return changed;
        }

        // Non-toggle descriptors only activate their panel, and the status text names it on
        // success.
        bool activated = _vm.ActivateWorkspacePanelFromRegistry(descriptor.TargetItemId);
        if (activated) _vm.StatusText = "Activated panel: " + descriptor.Title;
        return activated;
    }
}
