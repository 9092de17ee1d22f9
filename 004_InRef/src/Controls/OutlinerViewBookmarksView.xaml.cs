/*
 * Lists the board's view bookmarks and handles adding, jumping to, updating, renaming and deleting
 * them. Camera-dependent actions go through an OutlinerViewBookmarkController built around the
 * BoardCanvas property, while rename and delete go straight to the MainViewModel's bookmark
 * collection; failures become status text. Renaming runs as begin, then commit or cancel: the
 * inline text box is filled and focused when it becomes visible, commits on Enter or focus loss,
 * and cancels on Escape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using InRef.Systems.Outliner.Application;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class OutlinerViewBookmarksView : UserControl
{
    /// <summary>
    /// Without a canvas, add, jump and update cannot reach the board view and fall through to their
    /// failure paths.
    /// </summary>
    public static readonly DependencyProperty BoardCanvasProperty = DependencyProperty.Register(
        nameof(BoardCanvas), typeof(BoardCanvas), typeof(OutlinerViewBookmarksView), new PropertyMetadata(null));

    public OutlinerViewBookmarksView()
    {
        InitializeComponent();
    }

    public BoardCanvas? BoardCanvas
    {
        get => (BoardCanvas?)GetValue(BoardCanvasProperty);
        set => SetValue(BoardCanvasProperty, value);
    }

    MainViewModel? ViewModel => DataContext as MainViewModel;
    /// <summary>
    /// A new controller is made on each access, so it keeps no state between clicks; it is null
    /// when no canvas is set.
    /// </summary>
    OutlinerViewBookmarkController? BookmarkController => BoardCanvas is { } canvas
        ? new OutlinerViewBookmarkController(canvas)
        : null;

    void OnAddViewBookmarkClicked(object sender, RoutedEventArgs e)
    {
        var bookmark = BookmarkController?.CreateViewBookmarkFromCurrentView();
        var viewModel = ViewModel;
        // Null covers both a missing canvas and a controller refusal; the message is shown only
        // while fewer than 64 bookmarks exist.
        if (bookmark is null)
        {
            if (viewModel is not null && viewModel.Board.ViewBookmarks.Count < 64)
            {
                viewModel.StatusText = "The current board view is not ready to bookmark.";
            }

            return;
        }

        // The new bookmark goes into rename mode at once.
        viewModel?.Board.ViewBookmarks.BeginRename(bookmark.Id);
    }

    void OnViewBookmarkClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BoardViewBookmarkViewModel bookmark)
        {
            return;
        }

        // Both a false result and a null one from a missing canvas count as failure.
        if (BookmarkController?.TryFocusViewBookmark(bookmark) != true)
        {
            if (ViewModel is not null)
            {
                ViewModel.StatusText = "Finish the active board interaction before jumping to a view bookmark.";
            }

            return;
        }

        // Returns keyboard focus to the canvas after the jump.
        BoardCanvas?.Focus();
    }

    void OnUpdateViewBookmarkClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BoardViewBookmarkViewModel bookmark)
        {
            return;
        }

        if (BookmarkController?.UpdateViewBookmarkFromCurrentView(bookmark) != true && ViewModel is not null)
        {
            ViewModel.StatusText = "The current board view is not ready to update this bookmark.";
        }
    }

    void OnRenameViewBookmarkClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BoardViewBookmarkViewModel bookmark)
        {
            return;
        }

        ViewModel?.Board.ViewBookmarks.BeginRename(bookmark.Id);
    }

    void OnDeleteViewBookmarkClicked(object sender, RoutedEventArgs e)
    {
        // Remove runs only when the sender carries a bookmark, and the status is set only when
        // Remove returns true, which also means ViewModel was non-null.
        if ((sender as FrameworkElement)?.DataContext is not BoardViewBookmarkViewModel bookmark
            || ViewModel?.Board.ViewBookmarks.Remove(bookmark.Id, true) != true)
        {
            return;
        }

        ViewModel.StatusText = $"Deleted view bookmark: {bookmark.Name}";
    }

    void OnViewBookmarkRenameBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.Visibility != Visibility.Visible || textBox.DataContext is not BoardViewBookmarkViewModel bookmark)
        {
            return;
        }

        // Seeds the box from the bookmark's RenameText each time it becomes visible.
        textBox.Text = bookmark.RenameText;
        // Focus and select-all are deferred to Input priority so they run after the box has
        // appeared; the recheck skips them if renaming ended or the box was hidden in the
        // meantime.
        Dispatcher.BeginInvoke(() =>
        {
            if (!bookmark.IsRenaming || !textBox.IsVisible)
            {
                return;
            }

            textBox.Focus();
            textBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    void OnViewBookmarkRenameBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The IsRenaming check stops a focus loss from committing once the rename is no longer
        // active.
        if (sender is TextBox textBox && textBox.DataContext is BoardViewBookmarkViewModel bookmark && bookmark.IsRenaming)
        {
            this.ViewModel?.Board.ViewBookmarks.CommitRename(bookmark.Id, textBox.Text, markDirty: true);
        }
    }

    void OnViewBookmarkRenameBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.DataContext is not BoardViewBookmarkViewModel bookmark)
        {
            return;
        }

        // Marking the key handled keeps Enter and Escape from reaching other handlers.
        if (e.Key == Key.Enter)
        {
            ViewModel?.Board.ViewBookmarks.CommitRename(bookmark.Id, textBox.Text, markDirty: true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            ViewModel?.Board.ViewBookmarks.CancelRename(bookmark.Id);
            e.Handled = true;
        }
    }
}
