/*
 * Turns left-button presses, mouse moves and drops on the strip into drag-and-drop of top-level
 * board tabs, projects and project boards. Each press handler stores a source item and a start
 * point in paired fields. The matching move handler starts a WPF DoDragDrop only after the pointer
 * passes the system drag threshold, and every new press or release clears that state first.
 * Drag-over and drop handlers read the dragged view model back out of the DataObject by its type,
 * ask the Organizer to make the change, and report Move or None through CompleteDrop and
 * RejectDrop. Plain file drops from outside are left unhandled so they keep bubbling.
 */
using InRef.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;

namespace InRef.Controls;

public partial class BoardProjectTabStrip : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Start point and item for a pending top-level drag. A left press sets both, they are cleared
    /// together, and the move handler acts only when both are non-null.
    /// </summary>
    private Point? _topLevelDragStart;
    private object? _topLevelDragSource;
    /// <summary>
    /// Start point and item for a pending project-board drag, kept by the same rules as the
    /// top-level pair.
    /// </summary>
    private Point? _projectBoardDragStart;
    private BoardProjectBoardViewModel? _projectBoardDragSource;

    /// <summary>
    /// Clears any stale drag first, so an earlier press that never got a mouse-up cannot start a
    /// drag now. Presses on buttons or text boxes inside the tab are ignored so those controls keep
    /// their own click and edit behaviour.
    /// </summary>
    private void OnTopLevelTabMouseDown(object sender, MouseButtonEventArgs e)
    {
        ClearTopLevelDragState();
        if (e.ChangedButton != MouseButton.Left || sender is not FrameworkElement { DataContext: object item })
        {
            return;
        }

        if (item is not BoardTabViewModel and not BoardProjectViewModel
            || IsWithinInteractiveChild(e.OriginalSource as DependencyObject, sender as DependencyObject))
        {
            return;
        }

        // A board tab is selected on the press itself. A double-click enters rename instead of
        // arming a drag, and marking the event handled stops the second click from bubbling
        // further.
        if (item is BoardTabViewModel tab
            && DataContext is MainViewModel host)
        {
            host.ActiveBoardTab = tab;
            host.PreferBoardDetails();
            ScheduleBoardCanvasFocus();
            if (e.ClickCount >= 2)
            {
                tab.BeginRename();
                _topLevelDragSource = null;
                _topLevelDragStart = null;
                e.Handled = true;
                return;
            }
        }

        // Projects reach this point without being selected; only the drag state is armed.
        _topLevelDragSource = item;
        _topLevelDragStart = e.GetPosition(this);
    }

    private void OnTopLevelTabMouseUp(object sender, MouseButtonEventArgs e)
    {
        ClearTopLevelDragState();
    }

    private void OnTopLevelTabMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed
            || _topLevelDragSource is null
            || _topLevelDragStart is null)
        {
            return;
        }

        // A drag starts only once either axis reaches the system minimum drag distance. If that
        // minimum were 4 pixels, an offset of (3, 2) would return here while (5, 0) would start
        // the drag.
        Vector offset = e.GetPosition(this) - _topLevelDragStart.Value;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // DoDragDrop does not return until the drop finishes, so the fields are cleared before the
        // call. The finally block clears them again after it returns.
        object item = _topLevelDragSource;
        _topLevelDragSource = null;
        _topLevelDragStart = null;
        try
        {
            // The item's runtime type is used as the data format, which is how
            // GetTopLevelDragSource later tells a board tab from a project.
            DragDrop.DoDragDrop(sender as DependencyObject, new DataObject(item.GetType(), item), DragDropEffects.Move);
        }
        finally
        {
            _topLevelDragSource = null;
            _topLevelDragStart = null;
        }
    }

    /// <summary>
    /// Unlike top-level tabs, project boards have no double-click or interactive-child check here;
    /// any left press arms a drag.
    /// </summary>
    private void OnProjectBoardMouseDown(object sender, MouseButtonEventArgs e)
    {
        ClearProjectBoardDragState();
        if (e.ChangedButton != MouseButton.Left
            || sender is not FrameworkElement { DataContext: BoardProjectBoardViewModel board })
        {
            return;
        }

        _projectBoardDragSource = board;
        _projectBoardDragStart = e.GetPosition(this);
    }

    private void OnProjectBoardMouseUp(object sender, MouseButtonEventArgs e)
    {
        ClearProjectBoardDragState();
    }

    private void OnProjectBoardMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed
            || _projectBoardDragSource is null
            || _projectBoardDragStart is null)
        {
            return;
        }

        Vector offset = e.GetPosition(this) - _projectBoardDragStart.Value;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        BoardProjectBoardViewModel board = _projectBoardDragSource;
        _projectBoardDragSource = null;
        _projectBoardDragStart = null;
        try
        {
            DragDrop.DoDragDrop(sender as DependencyObject, new DataObject(typeof(BoardProjectBoardViewModel), board), DragDropEffects.Move);
        }
        finally
        {
            _projectBoardDragSource = null;
            _projectBoardDragStart = null;
        }
    }

    /// <summary>
    /// Auto-scroll runs before the accept test, so hovering near the list edge scrolls even over
    /// rows that reject the drop. Move is shown only when a different board of the same project is
    /// over this one.
    /// </summary>
    private void OnProjectBoardDragOver(object sender, DragEventArgs e)
    {
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        BoardProjectBoardViewModel? source = GetProjectBoardDragSource(e);
        FrameworkElement? element = sender as FrameworkElement;
        BoardProjectBoardViewModel? target = element?.DataContext as BoardProjectBoardViewModel;
        if (element is not null)
        {
            AutoScrollProjectHierarchy(element, e);
        }
        e.Effects = source is not null
            && target is not null
            && !ReferenceEquals(source, target)
            && ReferenceEquals(source.Project, target.Project)
                ? DragDropEffects.Move
                : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnProjectBoardDrop(object sender, DragEventArgs e)
    {
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        BoardProjectBoardViewModel? source = GetProjectBoardDragSource(e);
        FrameworkElement? element = sender as FrameworkElement;
        BoardProjectBoardViewModel? target = element?.DataContext as BoardProjectBoardViewModel;
        if (source is null || target is null || element is null)
        {
            RejectDrop(e);
            return;
        }

        // Rows are split by height: on a 30-pixel row, a drop at Y=20 is past the 15 midpoint, so
        // lowerHalf is true when it is passed to ReorderProjectBoard.
        bool lowerHalf = e.GetPosition(element).Y > element.ActualHeight / 2;
        // With no Organizer the comparison is false, so the drop is rejected instead of throwing.
        CompleteDrop(e, Organizer?.ReorderProjectBoard(source, target, lowerHalf) == true);
        ClearProjectBoardDragState();
    }

    private void OnTopLevelTabDragOver(object sender, DragEventArgs e)
    {
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        object? target = (sender as FrameworkElement)?.DataContext;
        // Top-level tabs and projects accept either another top-level item to reorder or a project
        // board to pull out of its project.
        e.Effects = target is BoardTabViewModel or BoardProjectViewModel
                && (GetTopLevelDragSource(e) is not null || GetProjectBoardDragSource(e) is not null)
                    ? DragDropEffects.Move
                    : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTopLevelTabDrop(object sender, DragEventArgs e)
    {
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        if (sender is not FrameworkElement element
            || element.DataContext is not (BoardTabViewModel or BoardProjectViewModel))
        {
            RejectDrop(e);
            return;
        }

        object target = element.DataContext;
        // Top-level targets split on X against half the width, while project boards split on Y.
        bool lowerHalf = e.GetPosition(element).X > element.ActualWidth / 2;
        object? source = GetTopLevelDragSource(e);
        if (source is not null)
        {
            CompleteDrop(e, Organizer?.ReorderTopLevelTab(source, target, lowerHalf) == true);
            return;
        }

        BoardProjectBoardViewModel? projectBoard = GetProjectBoardDragSource(e);
        // -1 means Organizer does not list the target, or there is no Organizer. Either case
        // rejects a project-board drop.
        int targetIndex = Organizer?.GetTopLevelIndex(target) ?? -1;
        if (projectBoard is not null && targetIndex >= 0)
        {
            // The right half inserts one slot later: a target at index 2 with X past its midpoint
            // gives index 3.
            if (lowerHalf)
            {
                targetIndex++;
            }

            bool removed =
                Organizer?.RemoveBoardFromProject(projectBoard, true, targetIndex, true) == true;
            CompleteDrop(e, removed);
            return;
        }

        RejectDrop(e);
    }

    /// <summary>
    /// Tabs and projects may always move over a project tab. A folder may only move back to the
    /// root of its own project. A project board is accepted at either insertion edge, or anywhere
    /// on its own project.
    /// </summary>
    private void OnProjectTabDragOver(object sender, DragEventArgs e)
    {
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        if (sender is not FrameworkElement element || element.DataContext is not BoardProjectViewModel project)
        {
            RejectDrop(e);
            return;
        }

        object? source = GetTopLevelDragSource(e);
        if (source is BoardTabViewModel or BoardProjectViewModel)
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            return;
        }

        BoardProjectFolderViewModel? folder = GetProjectFolderDragSource(e);
        if (folder is not null)
        {
            e.Effects = folder.Project == project && Organizer?.CanMoveProjectFolderToRoot(folder) == true
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
            return;
        }

        BoardProjectBoardViewModel? projectBoard = GetProjectBoardDragSource(e);
        e.Effects = projectBoard is not null
            && (IsProjectInsertionEdge(element, e) || projectBoard.Project == project)
                ? DragDropEffects.Move
                : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnProjectTabDrop(object sender, DragEventArgs e)
    {
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        if (sender is not FrameworkElement element || element.DataContext is not BoardProjectViewModel project)
        {
            RejectDrop(e);
            return;
        }

        Point position = e.GetPosition(element);
        // edgeDrop decides between placing beside the project and moving into it. For a 200-wide
        // tab, X=10 or X=190 is an edge and X=100 is not.
        bool edgeDrop = IsProjectInsertionEdge(element, position);
        bool lowerHalf = position.X > element.ActualWidth / 2;
        object? source = GetTopLevelDragSource(e);
        // A board tab dropped on an edge is reordered next to the project. Dropped in the middle,
        // it is assigned to the project.
        if (source is BoardTabViewModel tab)
        {
            bool changed = edgeDrop
                ? Organizer?.ReorderTopLevelTab(tab, project, lowerHalf) == true
                : Organizer?.AssignBoardTabToProject(project, tab) == true;
            CompleteDrop(e, changed);
            return;
        }

        // A dragged project always reorders beside the target project, edge or not.
        if (source is BoardProjectViewModel targetProject)
        {
            CompleteDrop(e, Organizer?.ReorderTopLevelTab(targetProject, project, lowerHalf) == true);
            return;
        }

        // Folders from another project fall through to the board checks and end rejected.
        BoardProjectFolderViewModel? folder = GetProjectFolderDragSource(e);
        if (folder is not null && folder.Project == project)
        {
            CompleteDrop(e, Organizer?.MoveProjectFolderToRoot(folder) == true);
            ClearProjectFolderDragState();
            return;
        }

        BoardProjectBoardViewModel? projectBoard = GetProjectBoardDragSource(e);
        if (projectBoard is not null && edgeDrop)
        {
            // Without an Organizer the index falls back to 0, but the call that follows then
            // yields false and the drop is rejected.
            int targetIndex = Organizer?.GetTopLevelIndex(project) ?? 0;
            if (lowerHalf)
            {
                targetIndex++;
            }

            bool removed =
                Organizer?.RemoveBoardFromProject(projectBoard, true, targetIndex, true) == true;
            CompleteDrop(e, removed);
            return;
        }

        // A board from this same project dropped mid-tab moves to the project root, given as a
        // null folder.
        if (projectBoard is not null && projectBoard.Project == project)
        {
            CompleteDrop(e, Organizer?.MoveProjectBoardToFolder(projectBoard, null) == true);
            ClearProjectBoardDragState();
            return;
        }

        RejectDrop(e);
    }

    private void OnTopLevelStripDragOver(object sender, DragEventArgs e)
    {
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        // Empty strip space accepts the same sources as a top-level tab.
        e.Effects = GetTopLevelDragSource(e) is not null || GetProjectBoardDragSource(e) is not null
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTopLevelStripDrop(object sender, DragEventArgs e)
    {
        if (TryBubbleExternalFileDrop(e))
        {
            return;
        }

        object? source = GetTopLevelDragSource(e);
        // A top-level item dropped on empty space is reordered against the last top-level tab with
        // lowerHalf true. With no tabs, it falls through and is rejected.
        if (source is not null && Organizer?.TopLevelTabs.LastOrDefault() is { } target)
        {
            CompleteDrop(e, Organizer.ReorderTopLevelTab(source, target, true));
            return;
        }

        BoardProjectBoardViewModel? projectBoard = GetProjectBoardDragSource(e);
        if (projectBoard is not null)
        {
            // Using the current count as the index places the board after every top-level tab:
            // with 5 tabs, the index is 5.
            bool removed = Organizer?.RemoveBoardFromProject(
                projectBoard,
                true,
                Organizer.TopLevelTabs.Count,
                true) == true;
            CompleteDrop(e, removed);
            return;
        }

        RejectDrop(e);
    }

    /// <summary>
    /// The board-tab format is checked before the project format. The drag handlers put only one
    /// item in each DataObject.
    /// </summary>
    private static object? GetTopLevelDragSource(DragEventArgs e)
    {
        if (e.Data.GetDataPresent(typeof(BoardTabViewModel)))
        {
            return e.Data.GetData(typeof(BoardTabViewModel));
        }

        return e.Data.GetDataPresent(typeof(BoardProjectViewModel))
            ? e.Data.GetData(typeof(BoardProjectViewModel))
            : null;
    }

    private static BoardProjectBoardViewModel? GetProjectBoardDragSource(DragEventArgs e)
    {
        return e.Data.GetDataPresent(typeof(BoardProjectBoardViewModel))
            ? e.Data.GetData(typeof(BoardProjectBoardViewModel)) as BoardProjectBoardViewModel
            : null;
    }

    /// <summary>
    /// Returns true only for a drag that carries files and none of the strip's own view-model
    /// formats. Leaving Handled false lets the routed event keep bubbling to ancestors. Every
    /// drag-over and drop handler calls this first and returns at once on true.
    /// </summary>
    private static bool TryBubbleExternalFileDrop(DragEventArgs e)
    {
        if (e.Data.GetDataPresent(typeof(BoardTabViewModel))
            || e.Data.GetDataPresent(typeof(BoardProjectViewModel))
            || e.Data.GetDataPresent(typeof(BoardProjectBoardViewModel))
            || e.Data.GetDataPresent(typeof(BoardProjectFolderViewModel))
            || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return false;
        }

        e.Handled = false;
        return true;
    }

    private static bool IsProjectInsertionEdge(FrameworkElement element, DragEventArgs e) =>
        IsProjectInsertionEdge(element, e.GetPosition(element));

    /// <summary>
    /// A point counts as an insertion edge when it lies within ProjectInsertionEdgeWidth of either
    /// side. Math.Max keeps the right test from moving left of the left one on narrow elements: at
    /// width 20 the right test is X &gt;= 14, not X &gt;= 6.
    /// </summary>
    private static bool IsProjectInsertionEdge(FrameworkElement element, Point position) =>
        position.X <= ProjectInsertionEdgeWidth
        || position.X >= Math.Max(ProjectInsertionEdgeWidth, element.ActualWidth - ProjectInsertionEdgeWidth);

    private static void AcceptDrop(DragEventArgs e)
    {
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    /// <summary>
    /// Maps the Organizer's success flag to Move or None. Either way the event is marked handled so
    /// outer drop handlers ignore it.
    /// </summary>
    private static void CompleteDrop(DragEventArgs e, bool changed)
    {
        if (changed)
        {
            AcceptDrop(e);
            return;
        }

        RejectDrop(e);
    }

    private static void RejectDrop(DragEventArgs e)
    {
        e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Clears all three drag kinds and any folder drop feedback; the Unloaded handler uses it.
    /// </summary>
    private void ClearDragState()
    {
        ClearTopLevelDragState();
        ClearProjectBoardDragState();
        ClearProjectFolderDragState();
    }

    /// <summary>
    /// Focusing at Background priority lets the selection change and its layout finish first. The
    /// canvas is looked up by the name Board in the containing window, and nothing happens if it is
    /// absent.
    /// </summary>
    private void ScheduleBoardCanvasFocus()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            Window? window = Window.GetWindow(this);
            (window?.FindName("Board") as UIElement)?.Focus();
        });
    }

    /// <summary>
    /// Also clears folder drop feedback, so a cleared top-level drag leaves no stale placement Tag
    /// on a folder row.
    /// </summary>
    private void ClearTopLevelDragState()
    {
        _topLevelDragSource = null;
        _topLevelDragStart = null;
        ClearProjectFolderDropFeedback();
    }

    private void ClearProjectBoardDragState()
    {
        _projectBoardDragSource = null;
        _projectBoardDragStart = null;
        ClearProjectFolderDropFeedback();
    }

    /// <summary>
    /// Walks up from the hit element towards the tab root; a ButtonBase or TextBox on the way means
    /// the press belongs to that control. The walk stops at root, so controls outside the tab never
    /// count.
    /// </summary>
    private static bool IsWithinInteractiveChild(DependencyObject? source, DependencyObject root)
    {
        for (DependencyObject? current = source; current is not null && !ReferenceEquals(current, root); current = GetContextParent(current))
        {
            if (current is ButtonBase or TextBox)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A tab matches a project board by a shared document id when the board's id is non-empty;
    /// otherwise the full file paths are compared without case. If either path is blank there is no
    /// match. GetFullPath may throw on a malformed path, which also counts as no match.
    /// </summary>
    private static bool BoardMatches(BoardTabViewModel tab, BoardProjectBoardViewModel board)
    {
        if (board.LocalDocumentId != Guid.Empty
            && tab.Board.LocalDocumentId == board.LocalDocumentId)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(board.Path) || string.IsNullOrWhiteSpace(tab.Board.FilePath))
        {
            return false;
        }

        try
        {
            return string.Equals(
                System.IO.Path.GetFullPath(board.Path),
                System.IO.Path.GetFullPath(tab.Board.FilePath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts with start itself and walks parents through GetContextParent, so non-visual content
    /// is crossed through logical parents. Returns the nearest T that the predicate accepts.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject start, Func<T, bool> predicate)
        where T : DependencyObject
    {
        for (DependencyObject? current = start; current is not null; current = GetContextParent(current))
        {
            if (current is T match && predicate(match))
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first pre-order: each child is tested before its own descendants and before later
    /// siblings, and the first T found wins.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject root)
        where T : DependencyObject
    {
        for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                return match;
            }

            if (FindVisualDescendant<T>(child) is { } descendant)
            {
                return descendant;
            }
        }

        return null;
    }
}
