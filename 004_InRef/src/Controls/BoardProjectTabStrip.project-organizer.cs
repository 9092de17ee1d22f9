/*
 * Connects the strip to its host view model and handles the creation menu, project and board
 * commands, inline rename editors and icon pickers. The Organizer property is taken from the
 * host's ProjectOrganizer and attached to the host when the data context changes and again on
 * load. Click handlers forward to Organizer or host commands after a CanExecute check. Project,
 * folder and project-board rename boxes use an arm set: a box commits on focus loss only after it
 * has settled with keyboard focus, while Enter commits and Escape cancels directly. _iconProject
 * and _iconBoard track which item's icon picker is open, so pickers can be closed when another
 * opens, the context changes or the control unloads.
 */
using InRef.Services;
using InRef.ViewModels;
using InRef.Windows;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Key = System.Windows.Input.Key;

namespace InRef.Controls;

public partial class BoardProjectTabStrip : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Rename text boxes that have settled with keyboard focus. A lost-focus commit is honoured
    /// only for a member, and every commit or cancel path removes its box, so one rename commits at
    /// most once.
    /// </summary>
    private readonly HashSet<TextBox> _armedProjectRenameEditors = [];
    /// <summary>
    /// The project whose icon picker is tracked. It also holds a PropertyChanged subscription that
    /// ClearIconProjectTarget removes.
    /// </summary>
    private BoardProjectViewModel? _iconProject;
    private BoardTabViewModel? _iconBoard;

    public BoardProjectTabStrip()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Loaded re-runs the attach for the current DataContext, so Attach may be called more than
        // once for the same host.
        Loaded += (_, _) => AttachCurrentHost();
        // Unloading tears down transient UI: drags, the open context menu and both icon pickers.
        // It also drops the project subscription so the control stops reacting to that project.
        Unloaded += (_, _) =>
        {
            ClearDragState();
            CloseActiveProjectContextMenu();
            if (_iconProject is not null)
            {
                _iconProject.IsChoosingIcon = false;
            }

            ClearIconProjectTarget();
            if (_iconBoard is not null)
            {
                _iconBoard.IsChoosingIcon = false;
            }

            _iconBoard = null;
        };
    }

    public static readonly DependencyProperty OrganizerProperty =
        DependencyProperty.Register(
            nameof(Organizer),
            typeof(BoardProjectOrganizerViewModel),
            typeof(BoardProjectTabStrip));

    /// <summary>
    /// Set only from this class. A null Organizer makes every organizer-backed handler do nothing.
    /// </summary>
    public BoardProjectOrganizerViewModel? Organizer
    {
        get => (BoardProjectOrganizerViewModel?)GetValue(OrganizerProperty);
        private set => SetValue(OrganizerProperty, value);
    }

    /// <summary>
    /// True while any popup-like state of the strip is live, including a context-menu action still
    /// queued to run after its menu closes. Every project and board tab is checked, not only the
    /// tracked ones.
    /// </summary>
    internal bool HasOpenTabPopup =>
        CreationMenu.IsDropDownOpen
        || _iconProject?.IsChoosingIcon == true
        || _iconBoard?.IsChoosingIcon == true
        || Organizer?.Projects.Any(project => project.IsChoosingIcon) == true
        || _activeProjectContextMenu?.IsOpen == true
        || _pendingProjectContextMenuAction is not null
        || _projectContextMenuCloseDispatchPending
        || (DataContext as MainViewModel)?.BoardTabs.Any(tab => tab.IsChoosingIcon) == true;

    internal bool HasTrackedProjectIconTarget => _iconProject is not null;

    /// <summary>
    /// Closes the creation drop-down before running the command. The click is marked handled even
    /// when the command cannot run.
    /// </summary>
    private void OnCreateStandaloneBoardClick(object sender, RoutedEventArgs e)
    {
        CreationMenu.IsDropDownOpen = false;
        if (DataContext is MainViewModel host && host.NewBoardTabCommand.CanExecute(null))
        {
            host.NewBoardTabCommand.Execute(null);
        }

        e.Handled = true;
    }

    private void OnCreateProjectClick(object sender, RoutedEventArgs e)
    {
        CreationMenu.IsDropDownOpen = false;
        if (Organizer?.CreateProjectCommand.CanExecute(null) == true)
        {
            Organizer.CreateProjectCommand.Execute(null);
        }

        e.Handled = true;
    }

    private void OnOpenProjectClick(object sender, RoutedEventArgs e)
    {
        CreationMenu.IsDropDownOpen = false;
        if (Organizer?.OpenProjectCommand.CanExecute(null) == true)
        {
            Organizer.OpenProjectCommand.Execute(null);
        }

        e.Handled = true;
    }

    /// <summary>
    /// After selection the canvas is given focus at Background priority, as for top-level tabs.
    /// </summary>
    private void OnProjectBoardClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoardProjectBoardViewModel board }
            && Organizer?.SelectBoardCommand.CanExecute(board) == true)
        {
            Organizer.SelectBoardCommand.Execute(board);
            ScheduleBoardCanvasFocus();
        }

        e.Handled = true;
    }

    private void OnRelinkProjectBoardClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoardProjectBoardViewModel board }
            && Organizer?.RelinkBoardCommand.CanExecute(board) == true)
        {
            Organizer.RelinkBoardCommand.Execute(board);
        }

        e.Handled = true;
    }

    private void OnRemoveProjectBoardClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoardProjectBoardViewModel board }
            && Organizer?.RemoveBoardCommand.CanExecute(board) == true)
        {
            Organizer.RemoveBoardCommand.Execute(board);
        }

        e.Handled = true;
    }

    private void OnCreateProjectBoardClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoardProjectViewModel project }
            && Organizer?.CreateBoardCommand.CanExecute(project) == true)
        {
            Organizer.CreateBoardCommand.Execute(project);
        }

        e.Handled = true;
    }

    private void OnAddActiveBoardToProjectClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoardProjectViewModel project }
            && Organizer?.AddActiveBoardCommand.CanExecute(project) == true)
        {
            Organizer.AddActiveBoardCommand.Execute(project);
        }

        e.Handled = true;
    }

    private void OnDeleteProjectClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoardProjectViewModel project }
            && Organizer?.DeleteProjectCommand.CanExecute(project) == true)
        {
            Organizer.DeleteProjectCommand.Execute(project);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Any tracked icon picker is closed before the context changes, so no picker from the previous
    /// context stays open. A context that is not a MainViewModel leaves Organizer null.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_iconProject is not null)
        {
            _iconProject.IsChoosingIcon = false;
        }

        ClearIconProjectTarget();
        if (_iconBoard is not null)
        {
            _iconBoard.IsChoosingIcon = false;
        }

        _iconBoard = null;
        if (e.NewValue is MainViewModel host)
        {
            Organizer = host.ProjectOrganizer;
            // Attach runs on every change, so the Organizer is linked to whichever host is
            // current.
            Organizer.Attach(host);
        }
        else
        {
            Organizer = null;
        }
    }

    private void AttachCurrentHost()
    {
        if (DataContext is not MainViewModel host)
        {
            return;
        }

        Organizer = host.ProjectOrganizer;
        Organizer.Attach(host);
    }

    private void OnBeginProjectRenameClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoardProjectViewModel project })
        {
            BeginProjectRename(project);
        }

        e.Handled = true;
    }

    private void OnProjectRenameTextBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        PrepareProjectRenameEditor(sender as TextBox);
    }

    private void OnProjectRenameTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        ScheduleProjectRenameEditorArm(sender as TextBox);
    }

    private void OnProjectRenameTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus loss commits only for an armed editor. An editor that loses focus before it
        // settles does not commit through this path.
        if (sender is not TextBox { DataContext: BoardProjectViewModel { IsRenaming: true } project } textBox
            || !ConsumeProjectRenameEditorArm(textBox))
        {
            return;
        }

        project.CommitRename(textBox.Text);
    }

    private void OnProjectRenameTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: BoardProjectViewModel project } textBox)
        {
            return;
        }

        // Consuming the arm first means neither the focus loss that follows nor the hide handler
        // commits the same rename a second time.
        if (e.Key == Key.Enter)
        {
            ConsumeProjectRenameEditorArm(textBox);
            project.CommitRename(textBox.Text);
        }
        else if (e.Key == Key.Escape)
        {
            ConsumeProjectRenameEditorArm(textBox);
            project.CancelRename();
        }
        else
        {
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Runs on each visibility change of a rename box. On show, any old arm is dropped, focus and
    /// select-all are queued, and a later idle pass arms the box. On hide, the pending rename is
    /// settled from the arm state.
    /// </summary>
    private void PrepareProjectRenameEditor(TextBox? textBox)
    {
        if (textBox is null)
        {
            return;
        }

        if (!textBox.IsVisible)
        {
            ResolveHiddenProjectRenameEditor(textBox);
            return;
        }

        // Removing the arm makes a freshly shown editor start unarmed, so a focus loss before the
        // stabilization pass cannot commit the initial text.
        _armedProjectRenameEditors.Remove(textBox);
        FocusRenameTextBox(textBox);
        ScheduleProjectRenameEditorStabilization(textBox);
    }

    private void ScheduleProjectRenameEditorArm(TextBox? textBox)
    {
        if (textBox is null)
        {
            return;
        }

        // ApplicationIdle runs after pending input and rendering work. The box is armed only if,
        // by then, it is still visible and focused and its item is still renaming.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            bool projectRename = textBox.DataContext is BoardProjectViewModel { IsRenaming: true };
            bool folderRename = textBox.DataContext is BoardProjectFolderViewModel { IsRenaming: true };
            bool boardRename = textBox.DataContext is BoardProjectBoardViewModel { IsRenaming: true };
            if (textBox.IsVisible && textBox.IsKeyboardFocused && (projectRename || folderRename || boardRename))
            {
                _armedProjectRenameEditors.Add(textBox);
            }
        });
    }

    private void ScheduleProjectRenameEditorStabilization(TextBox textBox)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            if (!IsActiveProjectRenameEditor(textBox) || !textBox.IsVisible)
            {
                return;
            }

            // Retries focus once if the Background-priority focus from FocusRenameTextBox did not
            // take. If the box still has no focus, it stays unarmed.
            if (!textBox.IsKeyboardFocused)
            {
                textBox.Focus();
            }

            if (!textBox.IsKeyboardFocused)
            {
                return;
            }

            textBox.SelectAll();
            _armedProjectRenameEditors.Add(textBox);
        });
    }

    /// <summary>
    /// A hidden editor commits if it was armed and cancels otherwise, for whichever project, folder
    /// or board it edits. Board renames commit through Organizer, so without an Organizer an armed
    /// board rename is cancelled.
    /// </summary>
    private void ResolveHiddenProjectRenameEditor(TextBox textBox)
    {
        bool committed = ConsumeProjectRenameEditorArm(textBox);
        if (textBox.DataContext is BoardProjectViewModel project && project.IsRenaming)
        {
            if (committed)
            {
                project.CommitRename(textBox.Text);
            }
            else
            {
                project.CancelRename();
            }

            return;
        }

        if (textBox.DataContext is BoardProjectFolderViewModel folder && folder.IsRenaming)
        {
            if (committed)
            {
                folder.CommitRename(textBox.Text);
            }
            else
            {
                folder.CancelRename();
            }

            return;
        }

        if (textBox.DataContext is BoardProjectBoardViewModel board && board.IsRenaming)
        {
            if (committed && Organizer is not null)
            {
                Organizer.CommitProjectBoardRename(board, textBox.Text);
            }
            else
            {
                board.CancelRename();
            }
        }
    }

    /// <summary>
    /// Returns whether the box was armed and removes it either way, so each arm pays out once.
    /// </summary>
    private bool ConsumeProjectRenameEditorArm(TextBox textBox) => _armedProjectRenameEditors.Remove(textBox);

    private static bool IsActiveProjectRenameEditor(TextBox textBox) =>
        textBox.DataContext is BoardProjectViewModel { IsRenaming: true }
        || textBox.DataContext is BoardProjectFolderViewModel { IsRenaming: true }
        || textBox.DataContext is BoardProjectBoardViewModel { IsRenaming: true };

    private void OnBoardTabRenameTextBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        FocusRenameTextBox(sender as TextBox);
    }

    /// <summary>
    /// Board-tab renames do not use the arm set: any focus loss while renaming commits, then the
    /// host is told the tab collection changed.
    /// </summary>
    private void OnBoardTabRenameTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox { DataContext: BoardTabViewModel { IsRenaming: true } tab })
        {
            tab.CommitRename();
            if (DataContext is MainViewModel host)
            {
                host.NotifyBoardTabCollectionChanged();
            }
        }
    }

    private void OnBoardTabRenameTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: BoardTabViewModel { IsRenaming: true } tab })
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            tab.CommitRename();
        }
        else if (e.Key == Key.Escape)
        {
            tab.CancelRename();
        }
        else
        {
            return;
        }

        // Reached only after Enter or Escape. Other keys returned earlier and still reach the text
        // box.
        if (DataContext is MainViewModel host)
        {
            host.NotifyBoardTabCollectionChanged();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Background priority lets the box finish becoming visible before focus and select-all are
    /// applied. Boxes that are not visible are skipped.
    /// </summary>
    private void FocusRenameTextBox(TextBox? textBox)
    {
        if (textBox?.IsVisible != true)
        {
            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            textBox.Focus();
            textBox.SelectAll();
        });
    }

    private void OnChooseProjectIconClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BoardProjectViewModel project })
        {
            return;
        }

        BeginProjectIconSelection(project);
        e.Handled = true;
    }

    private async void OnProjectIconChosen(object sender, IconChosenEventArgs e)
    {
        // The sender's context is preferred. The tracked project is the fallback when the picker's
        // DataContext is not a project.
        BoardProjectViewModel? project =
            (sender as FrameworkElement)?.DataContext as BoardProjectViewModel ?? _iconProject;
        if (project is null)
        {
            return;
        }

        // The project records which folder or board the picker was opened for. A folder takes
        // precedence over a board, and with neither, the project itself gets the icon.
        BoardProjectBoardViewModel? board = project.IconSelectionBoard;
        BoardProjectFolderViewModel? folder = project.IconSelectionFolder;
        if (folder is not null)
        {
            folder.AssignIcon(e.Icon.Id);
            project.IsChoosingIcon = false;
            EmojiCatalog.RememberRecent(e.Icon);
            // The confirmation is shown only when Organizer reports its last save succeeded;
            // otherwise the status text is left as it is.
            if (DataContext is MainViewModel folderHost
                && Organizer?.LastSaveSucceeded == true)
            {
                folderHost.StatusText = $"Set the icon for {folder.Name}.";
            }

            return;
        }

        if (board is not null)
        {
            board.AssignIcon(e.Icon.Id);
            project.IsChoosingIcon = false;
            EmojiCatalog.RememberRecent(e.Icon);
            object? boardHostValue = DataContext;
            if (boardHostValue is MainViewModel boardHost)
            {
                // If no open tab matches, the board is opened through SelectBoardCommand and
                // polled every 100 ms for up to 100 attempts, about ten seconds, until it is the
                // active tab. Awaiting the delay keeps the UI thread responsive meanwhile.
                BoardTabViewModel? tab = boardHost.BoardTabs.FirstOrDefault(tab => BoardMatches(tab, board));
                if (tab is null)
                {
                    Organizer?.SelectBoardCommand.Execute(board);
                    for (int attempt = 0; attempt < 100 && !BoardMatches(boardHost.ActiveBoardTab, board); attempt++)
                    {
                        await System.Threading.Tasks.Task.Delay(100);
                    }

                    tab = BoardMatches(boardHost.ActiveBoardTab, board) ? boardHost.ActiveBoardTab : null;
                }

                tab?.AssignIcon(e.Icon.Id);
                boardHost.NotifyBoardTabCollectionChanged();
                // The project board keeps its icon even when no tab could be found; the status
                // text says which case happened.
                boardHost.StatusText = tab is not null
                    ? $"Set the icon for {board.Title}."
                    : $"Saved the project icon for {board.Title}, but its board file could not be opened.";
            }

            return;
        }

        project.IconCatalogId = e.Icon.Id;
        project.IsChoosingIcon = false;
        EmojiCatalog.RememberRecent(e.Icon);
        if (DataContext is MainViewModel host
            && Organizer?.LastSaveSucceeded == true)
        {
            host.StatusText = $"Set the icon for {project.Title}.";
        }
    }

    private void OnProjectIconPickerCloseRequested(object sender, EventArgs e)
    {
        BoardProjectViewModel? project =
            (sender as FrameworkElement)?.DataContext as BoardProjectViewModel ?? _iconProject;
        if (project is not null)
        {
            project.IsChoosingIcon = false;
        }
    }

    /// <summary>
    /// Opening a board-tab picker closes the tracked project picker, and any picker on a different
    /// tracked tab.
    /// </summary>
    private void OnChooseBoardIconClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BoardTabViewModel tab })
        {
            return;
        }

        if (_iconProject is not null)
        {
            _iconProject.IsChoosingIcon = false;
        }

        ClearIconProjectTarget();
        if (_iconBoard is not null && !ReferenceEquals(_iconBoard, tab))
        {
            _iconBoard.IsChoosingIcon = false;
        }

        _iconBoard = tab;
        tab.IsChoosingIcon = true;

        // The picker is found as the first Popup child of the nearest Grid above the button.
        // PrepareForOpen is queued at Input priority, so it runs after this click handler returns.
        Grid? grid = FindVisualAncestor<Grid>((DependencyObject)sender, _ => true);
        UIElement? pickerContent = grid?.Children.OfType<Popup>().FirstOrDefault()?.Child;
        IconPickerView? picker = pickerContent is null
            ? null
            : FindVisualDescendant<IconPickerView>(pickerContent);
        if (picker is not null)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, picker.PrepareForOpen);
        }

        e.Handled = true;
    }

    private void OnBoardIconChosen(object sender, IconChosenEventArgs e)
    {
        BoardTabViewModel? tab = (sender as FrameworkElement)?.DataContext as BoardTabViewModel ?? _iconBoard;
        if (tab is null)
        {
            return;
        }

        tab.AssignIcon(e.Icon.Id);
        tab.IsChoosingIcon = false;
        EmojiCatalog.RememberRecent(e.Icon);
        if (DataContext is MainViewModel host)
        {
            host.NotifyBoardTabCollectionChanged();
            host.StatusText = $"Set the icon for {tab.Title}.";
        }

        // Clearing the tracked tab lets a later close request or Closed event find nothing to
        // reset.
        _iconBoard = null;
    }

    private void OnBoardIconPickerCloseRequested(object sender, EventArgs e)
    {
        BoardTabViewModel? tab = (sender as FrameworkElement)?.DataContext as BoardTabViewModel ?? _iconBoard;
        if (tab is not null)
        {
            tab.IsChoosingIcon = false;
        }

        _iconBoard = null;
    }

    /// <summary>
    /// Runs whenever the popup closes, so the tracked tab is reset even when no icon was chosen and
    /// no close was requested.
    /// </summary>
    private void OnBoardIconPickerClosed(object sender, EventArgs e)
    {
        if (_iconBoard is not null)
        {
            _iconBoard.IsChoosingIcon = false;
        }

        _iconBoard = null;
    }

    private void OnChooseProjectBoardIconClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BoardProjectBoardViewModel board })
        {
            return;
        }

        BeginProjectIconSelection(board.Project, board);
        e.Handled = true;
    }

    private async void OnShareProjectClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BoardProjectViewModel project })
        {
            return;
        }

        await ShareProjectAsync(project);
        e.Handled = true;
    }
}
