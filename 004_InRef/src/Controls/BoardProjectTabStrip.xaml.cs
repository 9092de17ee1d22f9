using InRef.Services;
using InRef.UI;
using InRef.ViewModels;
using InRef.Windows;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Key = System.Windows.Input.Key;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;

namespace InRef.Controls;

public partial class BoardProjectTabStrip : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The one context menu this strip has open; a new menu closes it first, and its Closed handler
    /// clears the field only if it still holds that same menu.
    /// </summary>
    private ContextMenu? _activeProjectContextMenu;
    private Action? _pendingProjectContextMenuAction;
    private bool _projectContextMenuCloseDispatchPending;
    private Point? _projectFolderDragStart;
    private BoardProjectFolderViewModel? _projectFolderDragSource;
    private FrameworkElement? _projectFolderDropTarget;
    private const double ProjectInsertionEdgeWidth = 14;

    internal ContextMenu? ActiveProjectContextMenu => _activeProjectContextMenu;

    /// <summary>
    /// Right-click on a project header. Clicks that start inside a text box are ignored so the
    /// rename editor keeps its own text menu.
    /// </summary>
    private void OnProjectContextMenuRequested(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Right || IsTextEditingSource(e.OriginalSource as DependencyObject ?? e.Source as DependencyObject))
        {
            return;
        }

        if (sender is not FrameworkElement { DataContext: BoardProjectViewModel project })
        {
            return;
        }

        ShowProjectContextMenu((FrameworkElement)sender, BuildProjectContextMenu(project), e);
    }

    private void OnProjectBoardContextMenuRequested(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Right
            || IsTextEditingSource(e.OriginalSource as DependencyObject ?? e.Source as DependencyObject)
            || sender is not FrameworkElement element
            || element.DataContext is not BoardProjectBoardViewModel board)
        {
            return;
        }

        ShowProjectContextMenu(element, BuildProjectBoardContextMenu(board), e);
    }

    private void OnProjectFolderContextMenuRequested(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Right
            || IsTextEditingSource(e.OriginalSource as DependencyObject ?? e.Source as DependencyObject)
            || sender is not FrameworkElement element
            || element.DataContext is not BoardProjectFolderViewModel folder)
        {
            return;
        }

        ShowProjectContextMenu(element, BuildProjectFolderContextMenu(folder), e);
    }

    /// <summary>
    /// Enabled states are worked out once, when the menu is built. Rename, icon and new-folder
    /// actions go through the close queue so they run only after the menu has closed and given back
    /// focus.
    /// </summary>
    internal EditorContextMenuDefinition BuildProjectContextMenu(BoardProjectViewModel project)
    {
        bool exists = Organizer?.Projects.Contains(project) == true;
        var menu = new EditorContextMenuBuilder("project");
        menu.AddAction("project.rename", "Rename Project", () => QueueProjectActionAfterContextMenuClose(() => BeginProjectRename(project)), exists, Icons.ToolbarRename, "F2");
        menu.AddAction("project.icon", "Choose Icon…", () => QueueProjectActionAfterContextMenuClose(() => BeginProjectIconSelection(project)), exists, Icons.ToolbarPalette);
        menu.AddSeparator();
        menu.AddAction("project.new-folder", "New Folder", () => QueueProjectActionAfterContextMenuClose(() => CreateFolderAndBeginRename(project)), Organizer?.CreateFolderCommand.CanExecute(project) == true, Icons.ToolbarFolderAdd);
        menu.AddAction("project.new-board", "New Board", () => Organizer?.CreateBoardCommand.Execute(project), Organizer?.CreateBoardCommand.CanExecute(project) == true, Icons.ToolbarAdd);
        menu.AddAction("project.add-active-board", "Add Active Board", () => Organizer?.AddActiveBoardCommand.Execute(project), Organizer?.AddActiveBoardCommand.CanExecute(project) == true, Icons.ToolbarBoard);
        // Share needs at least one board that is not missing, because sharing opens one of the
        // project's boards first.
        menu.AddAction("project.share", "Share Project…", () => ShareProjectAsync(project), exists && project.AllBoards.Any(board => !board.IsMissing), Icons.ToolbarShare);
        menu.AddAction("project.open-location", "Open Project Location", () => Organizer?.OpenProjectLocationCommand.Execute(project), Organizer?.OpenProjectLocationCommand.CanExecute(project) == true, Icons.ToolbarFolderOpen);
        menu.AddSeparator();
        menu.AddAction("project.remove", "Remove Project", () => Organizer?.DeleteProjectCommand.Execute(project), Organizer?.DeleteProjectCommand.CanExecute(project) == true, Icons.ToolbarRemove, isDestructive: true);
        return menu.Build();
    }

    /// <summary>
    /// "known" means the organizer can select this board. Rename, icon and move all depend on it,
    /// while Open also needs the board's file to be present.
    /// </summary>
    internal EditorContextMenuDefinition BuildProjectBoardContextMenu(BoardProjectBoardViewModel board)
    {
        bool known = Organizer?.SelectBoardCommand.CanExecute(board) == true;
        var menu = new EditorContextMenuBuilder("project-board");
        menu.AddAction("project-board.open", "Open Board", () => Organizer?.SelectBoardCommand.Execute(board), !board.IsMissing && Organizer?.SelectBoardCommand.CanExecute(board) == true, Icons.ToolbarOpen);
        menu.AddAction("project-board.rename", "Rename Board", () => QueueProjectActionAfterContextMenuClose(() => BeginProjectBoardRename(board)), known, Icons.ToolbarRename, "F2");
        if (board.IsMissing)
        {
            menu.AddAction("project-board.relink", "Locate Missing Board…", () => Organizer?.RelinkBoardCommand.Execute(board), Organizer?.RelinkBoardCommand.CanExecute(board) == true, Icons.ToolbarOpen);
        }

        menu.AddAction("project-board.icon", "Choose Icon…", () => QueueProjectActionAfterContextMenuClose(() => BeginProjectIconSelection(board.Project, board)), known, Icons.ToolbarPalette);
        AddMoveToFolderSubmenu(menu, board, known);
        menu.AddSeparator();
        menu.AddAction("project-board.remove", "Remove from Project", () => Organizer?.RemoveBoardCommand.Execute(board), Organizer?.RemoveBoardCommand.CanExecute(board) == true, Icons.ToolbarRemove, isDestructive: true);
        return menu.Build();
    }

    internal EditorContextMenuDefinition BuildProjectFolderContextMenu(BoardProjectFolderViewModel folder)
    {
        bool exists = Organizer?.DeleteFolderCommand.CanExecute(folder) == true;
        var menu = new EditorContextMenuBuilder("project-folder");
        menu.AddAction("project-folder.rename", "Rename Folder", () => QueueProjectActionAfterContextMenuClose(() => BeginProjectFolderRename(folder)), exists, Icons.ToolbarRename, "F2");
        menu.AddAction("project-folder.icon", "Choose Icon…", () => QueueProjectActionAfterContextMenuClose(() => BeginProjectIconSelection(folder.Project, folder: folder)), exists, Icons.ToolbarPalette);
        menu.AddAction("project-folder.toggle", folder.IsExpanded ? "Collapse Folder" : "Expand Folder", () => folder.IsExpanded = !folder.IsExpanded, exists, folder.IsExpanded ? Icons.ToolbarChevronDown : Icons.ToolbarChevronRight);
        menu.AddSeparator();
        menu.AddAction("project-folder.new-board", "New Board Here", () => Organizer?.CreateBoardCommand.Execute(folder), Organizer?.CreateBoardCommand.CanExecute(folder) == true, Icons.ToolbarAdd);
        menu.AddAction("project-folder.add-active-board", "Add Active Board Here", () => Organizer?.AddActiveBoardCommand.Execute(folder), Organizer?.AddActiveBoardCommand.CanExecute(folder) == true, Icons.ToolbarBoard);
        menu.AddAction("project-folder.new-folder", "New Folder", () => QueueProjectActionAfterContextMenuClose(() => CreateFolderAndBeginRename(folder.Project, parentFolder: folder)), exists && Organizer?.CreateFolderCommand.CanExecute(folder.Project) == true, Icons.ToolbarFolderAdd);
        menu.AddSeparator();
        menu.AddAction("project-folder.remove", "Remove Folder", () => Organizer?.DeleteFolderCommand.Execute(folder), Organizer?.DeleteFolderCommand.CanExecute(folder) == true, Icons.ToolbarFolderRemove, isDestructive: true);
        return menu.Build();
    }

    /// <summary>
    /// Each target shows a selection marker. The board's current location is checked and disabled,
    /// so choosing it can never be a no-op move.
    /// </summary>
    private void AddMoveToFolderSubmenu(EditorContextMenuBuilder builder, BoardProjectBoardViewModel board, bool isKnownBoard)
    {
        var project = board.Project;
        builder.AddSubmenu("project-board.move-to", "Move to Folder", moveTo =>
        {
            bool inRoot = project.RootBoards.Contains(board);
            moveTo.AddAction(
                "project-board.move-to.root",
                "Project Root",
                () => Organizer?.MoveProjectBoardToFolder(board),
                isKnownBoard && !inRoot,
                Icons.ToolbarFolderOpen,
                isCheckable: true,
                isChecked: inRoot);

            foreach (BoardProjectFolderViewModel targetFolder in project.Folders)
            {
                bool inTarget = targetFolder.Boards.Contains(board);
                moveTo.AddAction(
                    $"project-board.move-to.folder.{targetFolder.Id:N}",
                    GetProjectFolderMenuLabel(targetFolder),
                    () => Organizer?.MoveProjectBoardToFolder(board, targetFolder),
                    isKnownBoard && !inTarget,
                    Icons.ToolbarFolder,
                    isCheckable: true,
                    isChecked: inTarget);
            }

            moveTo.AddSeparator();
            moveTo.AddAction(
                "project-board.move-to.new-folder",
                "New Folder…",
                () => QueueProjectActionAfterContextMenuClose(() => CreateFolderAndBeginRename(project, board)),
                isKnownBoard && Organizer?.CreateFolderCommand.CanExecute(project) == true,
                Icons.ToolbarFolderAdd);
        }, Icons.ToolbarMoveToFolder, "", isKnownBoard);
    }

    /// <summary>
    /// Builds the full path from the top folder down to this one. For example, a folder "C" inside
    /// "B" inside "A" gives "A / B / C".
    /// </summary>
    private static string GetProjectFolderMenuLabel(BoardProjectFolderViewModel folder)
    {
        var segments = new Stack<string>();
        for (BoardProjectFolderViewModel? current = folder; current is not null; current = current.ParentFolder)
        {
            segments.Push(current.Name);
        }

        return string.Join(" / ", segments);
    }

    /// <summary>
    /// Handles the right-button release so the element's own context menu does not open as well.
    /// </summary>
    private void ShowProjectContextMenu(FrameworkElement placementTarget, EditorContextMenuDefinition definition, MouseButtonEventArgs e)
    {
        CloseActiveProjectContextMenu();
        ContextMenu menu = EditorContextMenuPresenter.Create(definition, placementTarget);
        _activeProjectContextMenu = menu;
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(_activeProjectContextMenu, menu))
            {
                _activeProjectContextMenu = null;
            }

            SchedulePendingProjectContextMenuAction();
        };
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void CloseActiveProjectContextMenu()
    {
        ContextMenu? menu = _activeProjectContextMenu;
        _activeProjectContextMenu = null;
        if (menu?.IsOpen == true)
        {
            menu.IsOpen = false;
        }
    }

    /// <summary>
    /// Only the latest queued action is kept. If a menu is still open it is closed here, and its
    /// Closed handler schedules the action; otherwise the action is scheduled directly.
    /// </summary>
    private void QueueProjectActionAfterContextMenuClose(Action action)
    {
        _pendingProjectContextMenuAction = action;
        if (_activeProjectContextMenu?.IsOpen == true)
        {
            CloseActiveProjectContextMenu();
            return;
        }

        SchedulePendingProjectContextMenuAction();
    }

    /// <summary>
    /// At most one dispatch is queued at a time. It runs at ContextIdle so the menu has finished
    /// closing and giving back focus before a rename editor tries to take focus.
    /// </summary>
    private void SchedulePendingProjectContextMenuAction()
    {
        if (_projectContextMenuCloseDispatchPending)
        {
            return;
        }

        _projectContextMenuCloseDispatchPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            _projectContextMenuCloseDispatchPending = false;
            if (_pendingProjectContextMenuAction is not null)
            {
                // If a menu has opened again in the meantime, close it and keep the action. The
                // Closed handler will schedule it again.
                if (_activeProjectContextMenu?.IsOpen == true)
                {
                    CloseActiveProjectContextMenu();
                    return;
                }
            }

            Action? ready = _pendingProjectContextMenuAction;
            _pendingProjectContextMenuAction = null;
            ready?.Invoke();
        });
    }

    private void BeginProjectRename(BoardProjectViewModel project)
    {
        CancelProjectRenames(project);
        project.IsChoosingIcon = false;
        project.BeginRename();
    }

    private void BeginProjectBoardRename(BoardProjectBoardViewModel board)
    {
        CancelProjectRenames(board.Project);
        board.Project.IsChoosingIcon = false;
        board.BeginRename();
    }

    /// <summary>
    /// The folder is expanded first so its editor is created. The editor is then found after layout
    /// at ContextIdle, because it may be scrolled out of the project's 320-pixel viewer.
    /// </summary>
    private void BeginProjectFolderRename(BoardProjectFolderViewModel folder)
    {
        CancelProjectRenames(folder.Project);
        folder.Project.IsChoosingIcon = false;
        folder.IsExpanded = true;
        folder.BeginRename();
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            UpdateLayout();
            TextBox? editor = FindVisualDescendant<TextBox>(BoardTabsList, candidate => ReferenceEquals(candidate.DataContext, folder));
            if (editor is not null)
            {
                BringProjectRenameEditorIntoView(editor);
                PrepareProjectRenameEditor(editor);
            }
        });
    }

    /// <summary>
    /// When a board is given, it must belong to this project and be known to the organizer.
    /// Otherwise nothing is created, which avoids leaving an empty folder behind after a move that
    /// cannot happen.
    /// </summary>
    private void CreateFolderAndBeginRename(
        BoardProjectViewModel project,
        BoardProjectBoardViewModel? board = null,
        BoardProjectFolderViewModel? parentFolder = null)
    {
        if (Organizer?.CreateFolderCommand.CanExecute(project) != true
            || (board is not null
                && (!ReferenceEquals(board.Project, project) || Organizer.SelectBoardCommand.CanExecute(board) != true)))
        {
            return;
        }

        BoardProjectFolderViewModel? folder = Organizer?.CreateProjectFolder(project, parentFolder);
        if (folder is null)
        {
            return;
        }

        if (board is not null)
        {
            Organizer?.MoveProjectBoardToFolder(board, folder);
        }

        BeginProjectFolderRename(folder);
    }

    /// <summary>
    /// Only one item per project may be in rename at a time. Starting a new rename cancels every
    /// other one without saving it.
    /// </summary>
    private static void CancelProjectRenames(BoardProjectViewModel project)
    {
        project.CancelRename();
        foreach (BoardProjectFolderViewModel folder in project.Folders)
        {
            folder.CancelRename();
        }

        foreach (BoardProjectBoardViewModel board in project.EnumerateBoards())
        {
            board.CancelRename();
        }
    }

    private void OnProjectBoardRenameTextBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        PrepareProjectRenameEditor(sender as TextBox);
    }

    private void OnProjectBoardRenameTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        ScheduleProjectRenameEditorArm(sender as TextBox);
    }

    /// <summary>
    /// A focus loss commits only if the editor was armed, meaning it had settled with focus. Focus
    /// lost during the first layout passes must not save a half-open rename.
    /// </summary>
    private void OnProjectBoardRenameTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox { DataContext: BoardProjectBoardViewModel { IsRenaming: true } board } textBox
            || !ConsumeProjectRenameEditorArm(textBox))
        {
            return;
        }

        Organizer?.CommitProjectBoardRename(board, textBox.Text);
    }

    private void OnProjectBoardRenameTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: BoardProjectBoardViewModel board } textBox)
        {
            return;
        }

        // The arm is taken first so that hiding the editor afterwards does not commit it a second
        // time through ResolveHiddenProjectRenameEditor.
        if (e.Key == Key.Enter)
        {
            ConsumeProjectRenameEditorArm(textBox);
            Organizer?.CommitProjectBoardRename(board, textBox.Text);
        }
        else if (e.Key == Key.Escape)
        {
            ConsumeProjectRenameEditorArm(textBox);
            board.CancelRename();
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// The picker is prepared at Input priority, after the bound IsChoosingIcon has made the popup
    /// surface visible, so its visual tree exists.
    /// </summary>
    private void BeginProjectIconSelection(
        BoardProjectViewModel project,
        BoardProjectBoardViewModel? board = null,
        BoardProjectFolderViewModel? folder = null)
    {
        TrackIconProject(project);
        project.BeginIconSelection(board, folder);
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            DependencyObject? container = BoardTabsList.ItemContainerGenerator.ContainerFromItem(project);
            EditorPopupSurface? surface = container is null
                ? null
                : FindVisualDescendant<EditorPopupSurface>(container);
            if (surface?.Content is DependencyObject content)
            {
                FindVisualDescendant<IconPickerView>(content)?.PrepareForOpen();
            }
        });
    }

    /// <summary>
    /// Keeps a single icon target. Any board-tab picker is closed, and a different project's picker
    /// is closed and unsubscribed before the new project is tracked.
    /// </summary>
    private void TrackIconProject(BoardProjectViewModel project)
    {
        if (_iconBoard is not null)
        {
            _iconBoard.IsChoosingIcon = false;
        }

        _iconBoard = null;
        if (ReferenceEquals(_iconProject, project))
        {
            return;
        }

        if (_iconProject is not null)
        {
            _iconProject.IsChoosingIcon = false;
        }

        ClearIconProjectTarget();
        _iconProject = project;
        project.PropertyChanged += OnIconProjectPropertyChanged;
    }

    private void ClearIconProjectTarget()
    {
        if (_iconProject is not null)
        {
            _iconProject.PropertyChanged -= OnIconProjectPropertyChanged;
        }

        _iconProject = null;
    }

    /// <summary>
    /// Stops tracking once the project's picker closes, wherever it was closed from, so the
    /// PropertyChanged subscription does not outlive it.
    /// </summary>
    private void OnIconProjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BoardProjectViewModel.IsChoosingIcon)
            && sender is BoardProjectViewModel { IsChoosingIcon: false })
        {
            ClearIconProjectTarget();
        }
    }

    /// <summary>
    /// Board choice order is active, then open, then any board that is not missing. The board is
    /// selected, then the method polls for up to 100 × 100 ms, about 10 s, until it becomes the
    /// host's active tab before opening collaboration.
    /// </summary>
    private async Task ShareProjectAsync(BoardProjectViewModel project)
    {
        if (DataContext is not MainViewModel host)
        {
            return;
        }

        BoardProjectBoardViewModel? board =
            project.AllBoards.FirstOrDefault(entry => entry.IsActive)
            ?? project.AllBoards.FirstOrDefault(entry => entry.IsOpen)
            ?? project.AllBoards.FirstOrDefault(entry => !entry.IsMissing);
        if (board is null)
        {
            host.StatusText = $"{project.Title} has no available board to share.";
            return;
        }

        Organizer?.SelectBoardCommand.Execute(board);
        for (int attempt = 0; attempt < 100 && !BoardMatches(host.ActiveBoardTab, board); attempt++)
        {
            await Task.Delay(100);
        }

        if (BoardMatches(host.ActiveBoardTab, board) && host.OpenCollaborationCommand.CanExecute(null))
        {
            host.OpenCollaborationCommand.Execute(null);
        }
        else
        {
            host.StatusText = $"Could not open {board.Title} for sharing.";
        }
    }

    /// <summary>
    /// Walks visual parents, or logical parents for content elements, so a click on a Run inside a
    /// text box is still seen as text editing.
    /// </summary>
    private static bool IsTextEditingSource(DependencyObject? source)
    {
        for (DependencyObject? current = source; current is not null; current = GetContextParent(current))
        {
            if (current is TextBoxBase)
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? GetContextParent(DependencyObject current) =>
        current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(current)
            : current is FrameworkContentElement content
                ? content.Parent
                : System.Windows.LogicalTreeHelper.GetParent(current);

    private void OnProjectFolderRenameTextBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        PrepareProjectRenameEditor(sender as TextBox);
    }

    private void OnProjectFolderRenameTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        ScheduleProjectRenameEditorArm(sender as TextBox);
    }

    private void OnProjectFolderRenameTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox { DataContext: BoardProjectFolderViewModel { IsRenaming: true } folder } textBox
            || !ConsumeProjectRenameEditorArm(textBox))
        {
            return;
        }

        folder.CommitRename(textBox.Text);
    }

    private void OnProjectFolderRenameTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: BoardProjectFolderViewModel folder } textBox)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            ConsumeProjectRenameEditorArm(textBox);
            folder.CommitRename(textBox.Text);
        }
        else if (e.Key == Key.Escape)
        {
            ConsumeProjectRenameEditorArm(textBox);
            folder.CancelRename();
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Every press clears old drag state. A double click toggles the folder only when it has
    /// contents. Presses on buttons or text boxes never start a drag.
    /// </summary>
    private void OnProjectFolderMouseDown(object sender, MouseButtonEventArgs e)
    {
        ClearProjectFolderDragState();
        if (e.ChangedButton != MouseButton.Left
            || sender is not FrameworkElement { DataContext: BoardProjectFolderViewModel folder })
        {
            return;
        }

        if (e.ClickCount >= 2)
        {
            if (folder.HasContents)
            {
                folder.IsExpanded = !folder.IsExpanded;
            }

            e.Handled = true;
            return;
        }

        if (IsWithinInteractiveChild(e.OriginalSource as DependencyObject, sender as DependencyObject))
        {
            return;
        }

        _projectFolderDragSource = folder;
        _projectFolderDragStart = e.GetPosition(this);
    }

    private void OnProjectFolderHeaderPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BoardProjectFolderViewModel folder } || !folder.HasContents)
        {
            return;
        }

        // Left collapses and Right expands only when that changes the state. Enter and Space
        // always toggle. Any other key leaves the event unhandled.
        bool expanded = e.Key switch
        {
            Key.Left when folder.IsExpanded => false,
            Key.Right when !folder.IsExpanded => true,
            Key.Enter or Key.Space => !folder.IsExpanded,
            _ => folder.IsExpanded
        };
        if (expanded == folder.IsExpanded && e.Key is not Key.Enter and not Key.Space)
        {
            return;
        }

        folder.IsExpanded = expanded;
        e.Handled = true;
    }

    private void OnProjectFolderMouseUp(object sender, MouseButtonEventArgs e)
    {
        ClearProjectFolderDragState();
    }

    private void OnProjectFolderMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed
            || _projectFolderDragSource is null
            || _projectFolderDragStart is null)
        {
            return;
        }

        Vector offset = e.GetPosition(this) - _projectFolderDragStart.Value;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // State is cleared before DoDragDrop because it blocks until the drop ends, and the
        // mouse-up that would normally clear it may arrive elsewhere.
        BoardProjectFolderViewModel folder = _projectFolderDragSource;
        ClearProjectFolderDragState();
        try
        {
            DragDrop.DoDragDrop(sender as DependencyObject, new DataObject(typeof(BoardProjectFolderViewModel), folder), DragDropEffects.Move);
        }
        finally
        {
            ClearProjectFolderDragState();
        }
    }

    /// <summary>
    /// Folder drops accept three sources: a folder, if the organizer allows the reorder or move for
    /// this placement; a board from the same project; or any top-level board tab. Non-folder
    /// sources always show the Inside highlight.
    /// </summary>
    private void OnProjectFolderDragOver(object sender, DragEventArgs e)
    {
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        if (sender is not FrameworkElement target
            || target.DataContext is not BoardProjectFolderViewModel targetFolder)
        {
            ClearProjectFolderDropFeedback();
            RejectDrop(e);
            return;
        }

        AutoScrollProjectHierarchy(target, e);
        BoardProjectFolderViewModel? folder = GetProjectFolderDragSource(e);
        BoardProjectBoardViewModel? board = GetProjectBoardDragSource(e);
        BoardTabViewModel? tab = GetTopLevelDragSource(e) as BoardTabViewModel;
        ProjectFolderDropPlacement placement = GetProjectFolderDropPlacement(target, e);
        if ((folder is not null && (placement != ProjectFolderDropPlacement.Inside
                ? Organizer?.CanReorderProjectFolder(folder, targetFolder) == true
                : Organizer?.CanMoveProjectFolderToFolder(folder, targetFolder) == true))
            || (board is not null && ReferenceEquals(board.Project, targetFolder.Project))
            || tab is not null)
        {
            SetProjectFolderDropFeedback(target, folder is null ? ProjectFolderDropPlacement.Inside : placement);
            AcceptDrop(e);
            return;
        }

        ClearProjectFolderDropFeedback();
        RejectDrop(e);
    }

    private void OnProjectFolderDragLeave(object sender, DragEventArgs e)
    {
        if (ReferenceEquals(sender, _projectFolderDropTarget))
        {
            ClearProjectFolderDropFeedback();
        }
    }

    private void OnProjectFolderDrop(object sender, DragEventArgs e)
    {
        ClearProjectFolderDropFeedback();
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        if (sender is not FrameworkElement target
            || target.DataContext is not BoardProjectFolderViewModel targetFolder)
        {
            RejectDrop(e);
            return;
        }

        BoardProjectFolderViewModel? folder = GetProjectFolderDragSource(e);
        if (folder is not null)
        {
            ProjectFolderDropPlacement placement = GetProjectFolderDropPlacement(target, e);
            bool changed = placement switch
            {
                ProjectFolderDropPlacement.Inside => Organizer?.MoveProjectFolderToFolder(folder, targetFolder) == true,
                ProjectFolderDropPlacement.After => Organizer?.ReorderProjectFolder(folder, targetFolder, true) == true,
                _ => Organizer?.ReorderProjectFolder(folder, targetFolder) == true
            };
            CompleteDrop(e, changed);
            ClearProjectFolderDragState();
            return;
        }

        BoardProjectBoardViewModel? board = GetProjectBoardDragSource(e);
        if (board is not null && ReferenceEquals(board.Project, targetFolder.Project))
        {
            bool changed = Organizer?.MoveProjectBoardToFolder(board, targetFolder) == true;
            if (changed)
            {
                targetFolder.IsExpanded = true;
            }

            CompleteDrop(e, changed);
            ClearProjectBoardDragState();
            return;
        }

        if (GetTopLevelDragSource(e) is BoardTabViewModel tab)
        {
            bool changed = Organizer?.AssignBoardTabToFolder(targetFolder, tab) == true;
            if (changed)
            {
                targetFolder.IsExpanded = true;
            }

            CompleteDrop(e, changed);
            ClearTopLevelDragState();
            return;
        }

        RejectDrop(e);
    }

    private static BoardProjectFolderViewModel? GetProjectFolderDragSource(DragEventArgs e)
    {
        return e.Data.GetDataPresent(typeof(BoardProjectFolderViewModel))
            ? e.Data.GetData(typeof(BoardProjectFolderViewModel)) as BoardProjectFolderViewModel
            : null;
    }

    /// <summary>
    /// Splits the target height into quarters. The top quarter means Before, the bottom quarter
    /// After, and the middle half Inside. For example, at 40 px height: y ≤ 10 is Before, y ≥ 30 is
    /// After. The height has a floor of 1 to handle elements not laid out yet.
    /// </summary>
    private static ProjectFolderDropPlacement GetProjectFolderDropPlacement(FrameworkElement target, DragEventArgs e)
    {
        double height = Math.Max(1, target.ActualHeight);
        double y = e.GetPosition(target).Y;
        if (y <= height * 0.25)
        {
            return ProjectFolderDropPlacement.Before;
        }

        return y >= height * 0.75 ? ProjectFolderDropPlacement.After : ProjectFolderDropPlacement.Inside;
    }

    /// <summary>
    /// Dragging within 24 px of the viewer's top or bottom edge scrolls it by 28 px on each
    /// DragOver event.
    /// </summary>
    private static void AutoScrollProjectHierarchy(FrameworkElement target, DragEventArgs e)
    {
        ScrollViewer? scrollViewer = FindVisualAncestor<ScrollViewer>(target, _ => true);
        if (scrollViewer is null || scrollViewer.ViewportHeight <= 0)
        {
            return;
        }

        double y = e.GetPosition(scrollViewer).Y;
        if (y <= 24)
        {
            scrollViewer.ScrollToVerticalOffset(Math.Max(0, scrollViewer.VerticalOffset - 28));
        }
        else if (y >= scrollViewer.ViewportHeight - 24)
        {
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + 28);
        }
    }

    /// <summary>
    /// After BringIntoView, the editor is kept at least 4 px inside the viewer. Layout is updated
    /// before measuring so the offsets are current.
    /// </summary>
    private static void BringProjectRenameEditorIntoView(TextBox editor)
    {
        editor.BringIntoView();
        ScrollViewer? scrollViewer = FindVisualAncestor<ScrollViewer>(editor, _ => true);
        if (scrollViewer is null)
        {
            return;
        }

        scrollViewer.UpdateLayout();
        double top = editor.TranslatePoint(new Point(), scrollViewer).Y;
        double bottom = top + editor.ActualHeight;
        double viewport = scrollViewer.ActualHeight;
        if (bottom > viewport - 4)
        {
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + bottom - viewport + 4);
        }
        else if (top < 4)
        {
            scrollViewer.ScrollToVerticalOffset(Math.Max(0, scrollViewer.VerticalOffset + top - 4));
        }

        scrollViewer.UpdateLayout();
    }

    private void ClearProjectFolderDragState()
    {
        _projectFolderDragSource = null;
        _projectFolderDragStart = null;
        ClearProjectFolderDropFeedback();
    }

    /// <summary>
    /// The folder's Tag holds the placement name. The XAML triggers match "Before", "Inside" and
    /// "After", so these enum names must not change.
    /// </summary>
    private void SetProjectFolderDropFeedback(FrameworkElement target, ProjectFolderDropPlacement placement)
    {
        if (!ReferenceEquals(target, _projectFolderDropTarget))
        {
            ClearProjectFolderDropFeedback();
        }

        _projectFolderDropTarget = target;
        target.Tag = placement.ToString();
    }

    private void ClearProjectFolderDropFeedback()
    {
        _projectFolderDropTarget?.ClearValue(TagProperty);
        _projectFolderDropTarget = null;
    }

    private static T? FindVisualDescendant<T>(DependencyObject root, Func<T, bool> predicate)
        where T : DependencyObject
    {
        for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match && predicate(match))
            {
                return match;
            }

            if (FindVisualDescendant(child, predicate) is { } descendant)
            {
                return descendant;
            }
        }

        return null;
    }

    private enum ProjectFolderDropPlacement
    {
        Before,
        Inside,
        After
    }
}
