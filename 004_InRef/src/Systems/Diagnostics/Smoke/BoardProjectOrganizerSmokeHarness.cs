/*
 * Drives a rendered project tab strip through its right-click menus for a project header, a new
 * folder and a project board, checking after each click that the menu opened on the right target
 * with the expected ordered action ids. It then checks that each chosen action closed the menu and
 * left the right inline editor visible and focused. Rows are found again after dispatcher pumping
 * and layout, because creating folders or committing renames can replace the visual containers.
 * Saved state is checked by reloading the project through a fresh BoardProjectIndexStore on
 * indexPath. Later steps reuse the folder created earlier and the "Forest Lighting" board, so the
 * steps must run in this order.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Verifies the visible V2 project-board organizer rules from long-tail tester feedback.
/// </summary>
public static partial class BoardProjectOrganizerSmokeHarness
{
    /// <summary>
    /// Preconditions read from the code: the project must render exactly one header, contain
    /// exactly one board titled "Forest Lighting", and that board must sit in exactly one folder,
    /// or a Single call throws. The board is renamed and then renamed back, the host tab list is
    /// restored, and the created folder, now named "References", is returned.
    /// </summary>
    private static BoardProjectFolderViewModel VerifyProjectContextMenus(
        BoardProjectTabStrip control,
        FrameworkElement projectContainer,
        BoardProjectViewModel project,
        MainViewModel host,
        BoardProjectOrganizerViewModel organizer,
        Window renameTestWindow,
        string outputDirectory,
        string indexPath)
    {
        // Single throws if the container holds zero or several elements with this automation id,
        // so a duplicated header template fails here rather than later.
        var projectHeader = FindDescendants<FrameworkElement>(projectContainer)
            .Single(element => AutomationProperties.GetAutomationId(element) == "ProjectTabHeader");
        // The event args are kept so the test can check Handled, which shows the control consumed
        // the right-click instead of letting it bubble.
        var projectMenuEvent = RaiseSecondaryClick(projectHeader);
        var projectMenu = control.ActiveProjectContextMenu
            ?? throw new InvalidOperationException("Right-clicking the project header did not open a context menu.");
        // HasOpenTabPopup must be true while the menu is open; each post-action check below
        // expects it to be false again, which proves the menu was torn down.
        Require(projectMenuEvent.Handled
                && projectMenu.IsOpen
                && ReferenceEquals(projectMenu.PlacementTarget, projectHeader)
                && AutomationProperties.GetAutomationId(projectMenu) == "ContextMenu.project"
                && control.HasOpenTabPopup,
            $"The permanent project-header context state was invalid: handled={projectMenuEvent.Handled}, " +
            $"menuOpen={projectMenu.IsOpen}, target={ReferenceEquals(projectMenu.PlacementTarget, projectHeader)}, " +
            $"id={AutomationProperties.GetAutomationId(projectMenu)}, transientOpen={control.HasOpenTabPopup}.");

        // Items without an automation id, or with a blank one, are dropped before comparing.
        // SequenceEqual is order-sensitive, so reordering menu entries fails the check as well as
        // adding or removing one.
        ReadOnlySpan<string> actualActionIds = projectMenu.Items.OfType<MenuItem>()
            .Select(AutomationProperties.GetAutomationId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToArray();
        // Eight project actions are expected, in this exact order.
        string[] expectedActionIds = ["project.rename", "project.icon", "project.new-folder", "project.new-board", "project.add-active-board", "project.share", "project.open-location", "project.remove"];
        Require(actualActionIds.SequenceEqual(expectedActionIds),
            "The project context menu did not expose the expected project lifecycle actions.");

        // Start with the action least likely to collapse a row under the pointer and verify
        // that cancelling restores the exact permanent header rather than leaving a modal menu.
        projectMenu.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "project.rename")
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The 220 ms pump gives the menu time to close and any deferred focus or layout work time
        // to run before the editor is looked up.
        PumpFor(control.Dispatcher, 220);
        // Matching the DataContext to this project picks its editor even when other projects
        // render their own rename boxes.
        var renameBox = FindDescendants<TextBox>(projectContainer)
            .Single(textBox => AutomationProperties.GetAutomationId(textBox) == "ProjectNameInlineRename"
                && ReferenceEquals(textBox.DataContext, project));
        // All six conditions must hold together: menu closed, no active menu, no popup, rename
        // state on, and the editor both shown and holding keyboard focus.
        Require(!projectMenu.IsOpen
                && control.ActiveProjectContextMenu is null
                && !control.HasOpenTabPopup
                && project.IsRenaming
                && renameBox.IsVisible
                && renameBox.IsKeyboardFocused,
            $"Rename Project context state was invalid: menuOpen={projectMenu.IsOpen}, " +
            $"renaming={project.IsRenaming}, focused={renameBox.IsKeyboardFocused}.");
        // Escape is raised on the editor itself, with renameTestWindow as the key event source;
        // only the rename flag is checked afterwards.
        renameBox.RaiseEvent(CreateRenameKey(renameTestWindow, Key.Escape));
        PumpFor(control.Dispatcher, 50);
        Require(!project.IsRenaming,
            "Cancelling project rename did not restore the permanent project header.");

        // Creating a folder is expected to rebuild Folders. This specifically exercises the
        // menu-on-rendered-container path that crashed on the second right-click in live app testing.
        var folderIdsBeforeCreation = project.Folders.Select(folder => folder.Id).ToHashSet();
        // The first menu object is not reused; a second right-click must open a fresh menu on the
        // same header.
        RaiseSecondaryClick(projectHeader);
        var createFolderMenu = control.ActiveProjectContextMenu
            ?? throw new InvalidOperationException("Reopening the project context menu for folder creation failed.");
        createFolderMenu.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "project.new-folder")
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The longer pump covers the menu closing, the folder being added and the rename editor
        // taking focus.
        PumpFor(control.Dispatcher, 220);
        // Forcing layout lets the new folder's row be generated and measured before the tree is
        // searched for it.
        control.UpdateLayout();
        // Diffing against the id snapshot means Single fails if creation added no folder or more
        // than one.
        var createdFolder = project.Folders.Single(folder => !folderIdsBeforeCreation.Contains(folder.Id));
        var folderRow = FindFolderRow(projectContainer, createdFolder);
        var folderRenameBox = FindDescendants<TextBox>(folderRow)
            .Single(textBox => AutomationProperties.GetAutomationId(textBox) == "ProjectFolderInlineRename");
        // Border clipping means IsVisible is not enough: the initial rename editor can be below
        // the 320-DIP project viewport. It must scroll above the viewport's bottom boundary.
        var scrollViewer = FindDescendants<ScrollViewer>(projectContainer)
            .Single(scrollViewer => ReferenceEquals(scrollViewer.DataContext, project)
                && Math.Abs(scrollViewer.MaxHeight - 320) < 0.01);
        // The editor's own rectangle is mapped into viewport coordinates. With a 320-DIP viewport,
        // bounds of 290–314 pass, while a bottom of 330 fails, because the editor would be
        // clipped.
        var renameBounds = folderRenameBox.TransformToAncestor(scrollViewer)
            .TransformBounds(new Rect(folderRenameBox.RenderSize));
        // The half-DIP tolerance on both edges absorbs layout rounding; Top and Bottom must both
        // fall inside the viewport.
        Require(!createFolderMenu.IsOpen
                && control.ActiveProjectContextMenu is null
                && !control.HasOpenTabPopup
                && createdFolder.IsExpanded
                && createdFolder.IsRenaming
                && folderRenameBox.IsVisible
                && folderRenameBox.IsKeyboardFocused
                && renameBounds.Top >= -0.5
                && renameBounds.Bottom <= scrollViewer.ActualHeight + 0.5,
            $"New Folder context state was invalid: menuOpen={createFolderMenu.IsOpen}, " +
            $"activeMenu={control.ActiveProjectContextMenu is not null}, popup={control.HasOpenTabPopup}, " +
            $"expanded={createdFolder.IsExpanded}, renaming={createdFolder.IsRenaming}, " +
            $"visible={folderRenameBox.IsVisible}, focused={folderRenameBox.IsKeyboardFocused}, " +
            $"bounds={renameBounds}, viewportHeight={scrollViewer.ActualHeight:0.##}.");
        // A screenshot of the viewport records the creation editor state in outputDirectory.
        RenderCurrentVisual(scrollViewer,
            Path.Combine(outputDirectory, "project-folder-create-inline-rename.png"));

        // Commit the inline name and verify both hierarchy display and manifest persistence.
        folderRenameBox.Text = "Folder Smoke Draft";
        // Enter commits the draft name typed into the editor.
        folderRenameBox.RaiseEvent(CreateRenameKey(renameTestWindow, Key.Enter));
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        // The name is read back through a new index store loading the project file, so a value
        // that changed only in memory fails the check.
        Require(!createdFolder.IsRenaming
                && !folderRenameBox.IsVisible
                && createdFolder.Name == "Folder Smoke Draft"
                && new BoardProjectIndexStore(indexPath).LoadProject(project.ProjectFilePath)
                    .Folders.Single(folder => folder.Id == createdFolder.Id).Name == "Folder Smoke Draft",
            "Creating a folder from the project menu did not commit its initial inline name.");

        // Re-find the row after the committed rename so the header belongs to the current layout.
        folderRow = FindFolderRow(projectContainer, createdFolder);
        // The header is looked up in the freshly found row; one taken from the pre-commit layout
        // could belong to a replaced container.
        var folderHeader = FindDescendants<EditorButton>(folderRow)
            .Single(button => AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader");
        // As with the project header, Handled and PlacementTarget together show the menu opened
        // for this folder's header.
        var folderMenuEvent = RaiseSecondaryClick(folderHeader);
        var folderMenu = control.ActiveProjectContextMenu
            ?? throw new InvalidOperationException("Right-clicking a project folder did not open a context menu.");
        string[] folderActionIds = folderMenu.Items.OfType<MenuItem>()
            .Select(AutomationProperties.GetAutomationId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToArray();
        // Seven folder actions are expected in order.
        Require(folderMenuEvent.Handled
                && folderMenu.IsOpen
                && ReferenceEquals(folderMenu.PlacementTarget, folderHeader)
                && AutomationProperties.GetAutomationId(folderMenu) == "ContextMenu.project-folder"
                && control.HasOpenTabPopup
                && folderActionIds.SequenceEqual([
                    "project-folder.rename",
                    "project-folder.icon",
                    "project-folder.toggle",
                    "project-folder.new-board",
                    "project-folder.add-active-board",
                    "project-folder.new-folder",
                    "project-folder.remove"]),
            "The folder context menu did not expose the complete folder lifecycle actions.");

        // Rename the same folder from its context menu instead of merely performing a
        // direct double-click edit, exercising the real post-command transition.
        folderMenu.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "project-folder.rename")
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The menu's rename action is exercised here, not a direct edit, so the focus change after
        // menu teardown is tested.
        PumpFor(control.Dispatcher, 220);
        // The editor is searched again from a newly found row because the earlier TextBox
        // reference may no longer be in the tree.
        folderRenameBox = FindDescendants<TextBox>(FindFolderRow(projectContainer, createdFolder))
            .Single(textBox => AutomationProperties.GetAutomationId(textBox) == "ProjectFolderInlineRename");
        Require(!folderMenu.IsOpen
                && control.ActiveProjectContextMenu is null
                && !control.HasOpenTabPopup
                && createdFolder.IsRenaming
                && folderRenameBox.IsVisible
                && folderRenameBox.IsKeyboardFocused,
            "Rename Folder did not survive context-menu teardown as a focused inline editor.");
        folderRenameBox.Text = "References";
        folderRenameBox.RaiseEvent(CreateRenameKey(renameTestWindow, Key.Enter));
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        folderRow = FindFolderRow(projectContainer, createdFolder);
        // Success needs the model name, a visible TextBlock showing the name in the current row,
        // and the saved manifest name to all be "References".
        Require(!createdFolder.IsRenaming
                && !folderRenameBox.IsVisible
                && createdFolder.Name == "References"
                && FindDescendants<TextBlock>(folderRow).Any(text => text.IsVisible && text.Text == "References")
                && new BoardProjectIndexStore(indexPath).LoadProject(project.ProjectFilePath)
                    .Folders.Single(folder => folder.Id == createdFolder.Id).Name == "References",
            "The folder context-menu rename did not update the visible hierarchy and manifest.");
        RenderCurrentVisual(projectContainer,
            Path.Combine(outputDirectory, "project-folder-renamed.png"));
        // The same folder, now named "References", is passed to the collapsed-folder check before
        // the board steps begin.
        VerifyCollapsedFolderCreation(control, projectContainer, createdFolder, organizer, renameTestWindow);

        // A direct project board is now rendered as a permanent row. Right-click opens its
        // Rename/Move to Folder menu targeting the permanent row; the inline label uses the same host and
        // persists only its manifest label. The saved board file and stable identity stay intact.
        var contextBoard = project.EnumerateBoards().Single(board => board.Title == "Forest Lighting");
        var boardRow = FindBoardRow(projectContainer, contextBoard);
        // The active tab is recorded so the check below can prove the right-click did not open or
        // activate the board.
        var previousBoardTab = host.ActiveBoardTab;
        var boardMenuEvent = RaiseSecondaryClick(boardRow);
        var boardMenu = control.ActiveProjectContextMenu
            ?? throw new InvalidOperationException("Right-clicking a direct project board did not open a context menu.");
        Require(boardMenuEvent.Handled
                && boardMenu.IsOpen
                && ReferenceEquals(boardMenu.PlacementTarget, boardRow)
                && AutomationProperties.GetAutomationId(boardMenu) == "ContextMenu.project-board"
                && ReferenceEquals(host.ActiveBoardTab, previousBoardTab)
                && control.HasOpenTabPopup,
            "Right-clicking a direct project board opened or activated it instead of only showing its menu.");
        ReadOnlySpan<string> boardActionIds = boardMenu.Items.OfType<MenuItem>()
            .Select(AutomationProperties.GetAutomationId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToArray();
        // Five board actions are expected; a pin entry would break the sequence match.
        Require(boardActionIds.SequenceEqual([
                "project-board.open",
                "project-board.rename",
                "project-board.icon",
                "project-board.move-to",
                "project-board.remove"]),
            "The project-board context menu did not match the permanent row and folder-organization actions or still exposed pinning.");

        var moveMenu = boardMenu.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "project-board.move-to");
        string[] moveActionIds = moveMenu.Items.OfType<MenuItem>()
            .Select(AutomationProperties.GetAutomationId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToArray();
        // Expected order: project root first, then one entry per folder in project.Folders order
        // using the 32-hex-digit "N" Guid format, then "new folder". For example, with two folders
        // the submenu must list four ids.
        string[] expectedMoveActionIds = new[] { "project-board.move-to.root" }
            .Concat(project.Folders.Select(folder => $"project-board.move-to.folder.{folder.Id:N}"))
            .Append("project-board.move-to.new-folder")
            .ToArray();
        // The board's current folder is found from the model; Single fails if the board is in no
        // folder or in several.
        var currentFolder = project.Folders.Single(folder => folder.Boards.Contains(contextBoard));
        var currentDestination = moveMenu.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item)
                == $"project-board.move-to.folder.{currentFolder.Id:N}");
        // The current folder entry must be checkable, checked and disabled, so it shows where the
        // board is and cannot be chosen as a destination.
        Require(moveActionIds.AsSpan().SequenceEqual(expectedMoveActionIds)
                && currentDestination.IsCheckable
                && currentDestination.IsChecked
                && !currentDestination.IsEnabled,
            "The board Move to Folder submenu did not list the project root and every folder or mark its current folder.");

        // Commit a label and verify the visible/manifest labels change without altering identity.
        boardMenu.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "project-board.rename")
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        PumpFor(control.Dispatcher, 220);
        var boardRenameBox = FindDescendants<TextBox>(projectContainer)
            .Single(textBox => AutomationProperties.GetAutomationId(textBox) == "ProjectBoardInlineRename"
                && ReferenceEquals(textBox.DataContext, contextBoard));
        // Besides focus, the editor must have no EditorButton among its visual ancestors, so it
        // sits directly in the permanent row rather than inside a button.
        Require(!boardMenu.IsOpen
                && control.ActiveProjectContextMenu is null
                && !control.HasOpenTabPopup
                && contextBoard.IsRenaming
                && boardRenameBox.IsVisible
                && boardRenameBox.IsKeyboardFocused
                && !HasVisualAncestor<EditorButton>(boardRenameBox),
            "Rename Board did not survive menu teardown as a focused permanent-row editor.");
        RenderCurrentVisual(projectContainer,
            Path.Combine(outputDirectory, "project-board-inline-rename.png"));
        // Title, id, path and local document id are captured before the rename; originalTitle is
        // used again at the end to rename the board back.
        var originalTitle = contextBoard.Title;
        var boardId = contextBoard.Id;
        var boardPath = contextBoard.Path;
        var localDocumentId = contextBoard.LocalDocumentId;
        boardRenameBox.Text = "Forest Lighting Context Rename";
        boardRenameBox.RaiseEvent(CreateRenameKey(renameTestWindow, Key.Enter));
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        var projectBoardRow = FindBoardRow(projectContainer, contextBoard);
        var projectManifest = new BoardProjectIndexStore(indexPath);
        var persistedProjectRow = projectManifest.LoadProject(project.ProjectFilePath)
            .Boards.Single(board => board.Id == boardId);
        // The saved row must show the new title while keeping the board's original path and local
        // document id, so only the label changed.
        Require(!contextBoard.IsRenaming
                && !boardRenameBox.IsVisible
                && contextBoard.Title == "Forest Lighting Context Rename"
                && FindDescendants<TextBlock>(projectBoardRow)
                    .Any(text => text.IsVisible && text.Text == contextBoard.Title)
                && persistedProjectRow.Title == contextBoard.Title
                && persistedProjectRow.Path == boardPath
                && persistedProjectRow.LocalDocumentId == localDocumentId,
            "Committing board rename from the context menu changed identity or failed to persist its project label.");
        RenderCurrentVisual(projectContainer,
            Path.Combine(outputDirectory, "project-board-renamed.png"));

        // A previous cancellation/editor synchronization failure can leave the
        // authoritative editing property true while the inline control is no longer
        // visible. That stranded state must not disable the same recovery action,
        // and invoking it must focus a fresh editor instead of starting a duplicate.
        contextBoard.BeginRename();
        // Building the menu model directly lets the rename item's enabled state and Invoke be
        // tested without opening a popup.
        var recoveryMenu = control.BuildProjectBoardContextMenu(contextBoard);
        var recoveryRename = recoveryMenu.Items
            .Single(item => item.Id == "project-board.rename");
        Require(recoveryRename.IsEnabled,
            "A stranded board rename state disabled the context-menu recovery action.");
        recoveryRename.Invoke();
        PumpFor(control.Dispatcher, 220);
        // The editor is found again because the recovery path may have created a new one.
        boardRenameBox = FindDescendants<TextBox>(projectContainer)
            .Single(textBox => AutomationProperties.GetAutomationId(textBox) == "ProjectBoardInlineRename"
                && ReferenceEquals(textBox.DataContext, contextBoard));
        // The board must still be in rename state, with exactly one matching editor (Single) that
        // is visible and focused.
        Require(contextBoard.IsRenaming
                && boardRenameBox.IsVisible
                && boardRenameBox.IsKeyboardFocused,
            $"Retrying Rename Board did not recover and refocus an existing rename state: " +
            $"renaming={contextBoard.IsRenaming}, visible={boardRenameBox.IsVisible}, " +
            $"focused={boardRenameBox.IsKeyboardFocused}.");

        // Escape is the recovery action; it closes only the inline label editor.
        boardRenameBox.RaiseEvent(CreateRenameKey(renameTestWindow, Key.Escape));
        PumpFor(control.Dispatcher, 50);
        Require(!contextBoard.IsRenaming,
            "Escaping a recovered board rename did not clear its rename state.");

        // Project rename deliberately changes only the manifest label. Opening that renamed
        // board from its Explorer row must not then infer its label from the unchanged
        // on-disk board filename and rewrite the project row.
        projectBoardRow = FindBoardRow(projectContainer, contextBoard);
        // The menu opened here is used through ActiveProjectContextMenu!, which throws if the
        // right-click did not open it.
        RaiseSecondaryClick(projectBoardRow);
        var renamedProjectLabel = contextBoard.Title;
        var observedProjectLabels = new List<string>();
        // Every Title change raised while the board opens is recorded, so even a brief overwrite
        // that later reverts shows up in the check.
        PropertyChangedEventHandler recordProjectLabel = (_, args) =>
        {
            if (args.PropertyName == nameof(contextBoard.Title))
                observedProjectLabels.Add(contextBoard.Title);
        };
        contextBoard.PropertyChanged += recordProjectLabel;
        control.ActiveProjectContextMenu!.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "project-board.open")
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // This reload runs straight after the click, before any pumping, so it catches a label
        // overwrite saved synchronously by the open command.
        Require(new BoardProjectIndexStore(indexPath).LoadProject(project.ProjectFilePath)
                .Boards.Single(board => board.Id == boardId).Title == renamedProjectLabel,
            "Opening a renamed project board transiently persisted its physical filename over its project label.");
        // Polls up to 100 times at 20 ms, about two seconds, until the host board's path matches;
        // the comparison ignores case, as Windows file paths do.
        for (var replacementPump = 0;
             replacementPump < 100 && !string.Equals(host.Board.FilePath, boardPath, StringComparison.OrdinalIgnoreCase);
             replacementPump++)
        {
            PumpFor(control.Dispatcher, 20);
        }
        // The handler is detached before the checks so that later fixture changes are not
        // recorded.
        contextBoard.PropertyChanged -= recordProjectLabel;
        // All returns true on an empty list, so the check passes if no Title change was raised at
        // all; any recorded change must equal the project label.
        Require(string.Equals(host.Board.FilePath, boardPath, StringComparison.OrdinalIgnoreCase)
                && host.ActiveBoardTab.Title == contextBoard.Title
                && observedProjectLabels.All(title => title == renamedProjectLabel),
            "Opening a renamed project board replaced its saved label with the physical filename.");

        // A duplicate already-open tab must receive the manifest label transition too. Its
        // observer deliberately stays attached to the board view model rather than the tab,
        // covering an Open Document tab whose initial label had no project row to match.
        var originalBoardTab = host.ActiveBoardTab;
        // A second board view model with the same path and local document id stands in for another
        // open tab of the same saved file.
        var staleDuplicateBoard = new BoardViewModel { FilePath = boardPath };
        staleDuplicateBoard.RestoreLocalDocumentId(localDocumentId);
        var staleDuplicateTab = new BoardTabViewModel(staleDuplicateBoard, "Stale duplicate label");
        host.BoardTabs.Add(staleDuplicateTab);
        host.ActiveBoardTab = staleDuplicateTab;
        // Tabs are matched by file path, ignoring case; exactly two are expected, the original and
        // the duplicate.
        var tabsForRenamedBoard = host.BoardTabs
            .Where(tab => string.Equals(tab.Board.FilePath, boardPath, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // The fixture also requires that activating the duplicate pushed its stale label onto the
        // project board's title, the state the next rename must overwrite.
        Require(tabsForRenamedBoard.Length == 2
                && ReferenceEquals(host.ActiveBoardTab, staleDuplicateTab)
                && contextBoard.Title == "Stale duplicate label",
            "The duplicate-open-tab rename fixture did not make the stale duplicate active.");
        // Rename state is entered first, and the commit then goes straight through the organizer
        // with no inline editor.
        contextBoard.BeginRename();
        // Renaming back to the original title must succeed and reach both matching tabs, including
        // the duplicate that did not start from the project label.
        Require(organizer.CommitProjectBoardRename(contextBoard, originalTitle)
                && contextBoard.Title == originalTitle
                && tabsForRenamedBoard.All(tab => tab.Title == originalTitle),
            "Renaming a project board did not update every duplicate open tab.");
        // The duplicate is removed and the original tab made active again, so later harness steps
        // see the host as it was before this fixture.
        host.BoardTabs.Remove(staleDuplicateTab);
        host.ActiveBoardTab = originalBoardTab;
        // The returned folder keeps the name "References" committed earlier.
        return createdFolder;
    }
}
