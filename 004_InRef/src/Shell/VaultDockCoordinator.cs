/*
 * Keeps the vault's library content in one of two places: a border docked at the left or right
 * edge of the main window's grid, or a floating window run by the floating controller. The
 * workspace panel state for "Panel.Vault" decides the place. Refresh and AttachToDock read that
 * state and either size and show the dock host or collapse it. EnsureContent creates the content
 * once and starts its session. TakeFloatingContent and ReturnFloatingContent hand the same element
 * between dock and floating window. View model changes queue one background refresh, and
 * BeginShutdown and Shutdown stop refreshes and unhook events.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.Services;
using InRef.ViewModels;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;
using InRef.Workspace;

namespace InRef.Shell;

internal sealed class VaultDockCoordinator
{
    /// <summary>
    /// Dock width starts at 42% of the shell width, clamped between the minimum and preferred
    /// widths. UpdateDockHostLayout then trims it so the board keeps some room.
    /// </summary>
    private const double PreferredDockWidth = 660d;
    private const double MinimumDockWidth = 360d;
    private const double MinimumBoardWidth = 320d;

    private readonly MainWindow _owner;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Resolved on each use rather than at construction, so the constructor never needs a
    /// controller instance.
    /// </summary>
    private readonly Func<WorkspaceFloatingWindowController> _floatingController;
    private readonly ContentControl _dockContentHost;
    private readonly Border _dockHost;
    private readonly ColumnDefinition _leftColumn;
    private readonly ColumnDefinition _rightColumn;
    private readonly ColumnDefinition _sidebarColumn;
    private readonly Border _sidebarHost;
    /// <summary>
    /// Read through a delegate so every call sees whatever board the owner holds at that moment.
    /// </summary>
    private readonly Func<Controls.BoardCanvas?> _board;
    private readonly FrameworkElement? _layoutRoot;

    /// <summary>
    /// _contentOwner owns the hosted session. _content is the element currently lent out, either to
    /// the dock host or to a floating window.
    /// </summary>
    private LocalAssetLibraryWindow? _contentOwner;
    private FrameworkElement? _content;
    private bool _isDockHostSuppressed;
    private bool _refreshPending;
    private bool _isShuttingDown;

    public VaultDockCoordinator(
        MainWindow owner,
        MainViewModel viewModel,
        Func<WorkspaceFloatingWindowController> floatingController)
    {
        _owner = owner;
        _viewModel = viewModel;
        _floatingController = floatingController;
        _dockContentHost = owner.VaultDockContentHost;
        _dockHost = owner.VaultDockHost;
        _leftColumn = owner.VaultLeftColumn;
        _rightColumn = owner.VaultRightColumn;
        _sidebarColumn = owner.SidebarColumn;
        _sidebarHost = owner.SidebarOpen;
        _board = () => owner.Board;
        // When the dock host's parent is not a FrameworkElement, no size tracking is attached and
        // UpdateDockHostLayout falls back to the owner's width.
        _layoutRoot = _dockHost.Parent as FrameworkElement;
        if (_layoutRoot != null)
        {
            _layoutRoot.SizeChanged += OnLayoutRootSizeChanged;
        }

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// Requires the dock host to hold the same element as _content. After TakeFloatingContent hands
    /// it out, the dock host is cleared, so this reports false.
    /// </summary>
    public bool IsDocked => _dockHost.Visibility == Visibility.Visible
        && ReferenceEquals(_dockContentHost.Content, _content);

    public LocalAssetLibraryViewModel? ViewModel => _contentOwner?.ViewModel;

    /// <summary>
    /// Marks the vault panel closed when the workspace has registered it, and does nothing when it
    /// has not.
    /// </summary>
    public void PrepareForLayoutRestore()
    {
        if (_viewModel.Workspace.FindPanelState("Panel.Vault") is not null)
        {
            _viewModel.SetWorkspacePanelOpen("Panel.Vault", false);
        }
    }

    public void Open(LocalAssetLibraryContentKind? initialKind)
    {
        // Content is created first, so the panel lookup below runs with the vault content already
        // in place.
        EnsureContent(initialKind);
        var panel = _viewModel.Workspace.FindPanelState("Panel.Vault");
        if (panel is null)
        {
            _viewModel.StatusText = "Vault could not be registered with the workspace.";
            return;
        }

        if (initialKind is { } kind)
        {
            _contentOwner?.SelectKind(kind);
        }

        if (!panel.IsOpen || !panel.IsVisible)
        {
            _viewModel.SetWorkspacePanelOpen("Panel.Vault", true);
        }

        _viewModel.ActivateWorkspaceItem("Panel.Vault");
        // Looked up again after the open and activate calls, so the mode check sees the state they
        // leave.
        panel = _viewModel.Workspace.FindPanelState("Panel.Vault");
        if (panel?.PresentationMode == WorkspacePresentationMode.Floating)
        {
            _floatingController().SyncFromWorkspace();
            _floatingController().ActivateWindowForItem("Panel.Vault");
        }
        else
        {
            AttachToDock();
        }

        _viewModel.StatusText = panel?.PresentationMode == WorkspacePresentationMode.Floating
            ? "Vault activated in its own window."
            : "Vault docked to the workspace. Drag its header to pop it out.";
    }

    /// <summary>
    /// Returns null for any other item id; the comparison ignores case. The dock host is emptied
    /// before the content is taken in floating presentation, so the element leaves the docked tree
    /// before the floating window receives it.
    /// </summary>
    public WorkspaceFloatingContentLease? TakeFloatingContent(string itemId)
    {
        if (!string.Equals(itemId, "Panel.Vault", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        EnsureContent();
        _dockContentHost.Content = null;
        CollapseDockHost();
        _content = _contentOwner!.TakeWorkspaceContent(LocalAssetLibraryHostPresentation.Floating);
        return new WorkspaceFloatingContentLease(_content, seamlessChrome: true);
    }

    /// <summary>
    /// Ignores other ids and any content that is not a FrameworkElement. The returned element
    /// becomes _content with docked presentation, and Refresh then decides whether the dock host
    /// actually shows it.
    /// </summary>
    public void ReturnFloatingContent(string itemId, UIElement content)
    {
        if (!string.Equals(itemId, "Panel.Vault", StringComparison.OrdinalIgnoreCase)
            || content is not FrameworkElement element)
        {
            return;
        }

        EnsureContent();
        _content = element;
        _contentOwner!.SetWorkspaceHostPresentation(LocalAssetLibraryHostPresentation.Docked);
        Refresh();
    }

    /// <summary>
    /// Suppression wins over panel state, and a missing, closed or hidden panel collapses the host.
    /// Floating mode empties the dock host before syncing the controller, so the element is free
    /// for the floating window.
    /// </summary>
    public void Refresh()
    {
        if (_isDockHostSuppressed)
        {
            CollapseDockHost();
            return;
        }

        var panel = _viewModel.Workspace.FindPanelState("Panel.Vault");
        if (panel is null || !panel.IsOpen || !panel.IsVisible)
        {
            CollapseDockHost();
            return;
        }

        if (panel.PresentationMode == WorkspacePresentationMode.Floating)
        {
            _dockContentHost.Content = null;
            CollapseDockHost();
            _floatingController().SyncFromWorkspace();
        }
        else
        {
            AttachToDock();
        }
    }

    public void SyncFromWorkspace()
    {
        _floatingController().SyncFromWorkspace();
        Refresh();
    }

    /// <summary>
    /// Coalesces bursts of changes: any number of calls before the dispatcher runs produce one
    /// SyncFromWorkspace at Background priority. The flag is cleared before syncing, so a change
    /// raised during the sync queues another pass.
    /// </summary>
    public void QueueRefresh()
    {
        if (_isShuttingDown || _refreshPending)
        {
            return;
        }

        _refreshPending = true;
        _ = _owner.Dispatcher.BeginInvoke(new Action(() =>
        {
            _refreshPending = false;
            if (!_isShuttingDown)
            {
                SyncFromWorkspace();
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// While suppressed, every refresh path collapses the host. Clearing suppression runs Refresh
    /// to bring the dock back if the workspace still wants it.
    /// </summary>
    public void SetDockHostSuppressed(bool suppressed)
    {
        _isDockHostSuppressed = suppressed;
        if (suppressed)
        {
            CollapseDockHost();
            return;
        }

        Refresh();
    }

    /// <summary>
    /// A collapsed host keeps both columns at zero, so only a visible host is resized.
    /// </summary>
    public void OnOwnerSizeChanged()
    {
        if (_dockHost.Visibility != Visibility.Visible)
        {
            return;
        }

        var panel = _viewModel.Workspace.FindPanelState("Panel.Vault");
        UpdateDockHostLayout(panel?.HostSurfaceId);
    }

    /// <summary>
    /// BeginShutdown runs first, so a refresh already queued does nothing. The content is removed
    /// from the dock host before its session is disposed.
    /// </summary>
    public void Shutdown()
    {
        BeginShutdown();
        if (_layoutRoot is not null)
        {
            _layoutRoot.SizeChanged -= OnLayoutRootSizeChanged;
        }

        if (_contentOwner is not null)
        {
            _contentOwner.PopOutRequested -= OnPopOutRequested;
            _contentOwner.DockRequested -= OnDockRequested;
            _contentOwner.CloseDockedRequested -= OnCloseDockedRequested;
            _dockContentHost.Content = null;
            _contentOwner.DisposeHostedSession();
            _contentOwner = null;
            _content = null;
        }
    }

    /// <summary>
    /// Safe to call repeatedly, because only the first call unhooks the view model handler.
    /// </summary>
    public void BeginShutdown()
    {
        if (_isShuttingDown)
        {
            return;
        }

        _isShuttingDown = true;
        _refreshPending = false;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    /// <summary>
    /// An existing owner is reused and only switched to the requested kind. A new owner gets a
    /// bridge whose position delegate returns the world point at the board's centre. For example,
    /// an 800×600 board maps (400, 300) through ScreenToWorld, and a missing or zero-sized board
    /// yields (0, 0).
    /// </summary>
    private void EnsureContent(LocalAssetLibraryContentKind? initialKind = null)
    {
        if (_contentOwner is not null)
        {
            if (initialKind is { } reusedKind)
            {
                _contentOwner.SelectKind(reusedKind);
            }

            return;
        }

        var bridge = new CurrentBoardAssetLibraryBridge(
            _viewModel,
            () =>
            {
                var board = _board();
                return board is null || board.ActualWidth <= 0d || board.ActualHeight <= 0d
                    ? new System.Windows.Point(0d, 0d)
                    : board.ScreenToWorld(new System.Windows.Point(board.ActualWidth * 0.5, board.ActualHeight * 0.5));
            });
        _contentOwner = new LocalAssetLibraryWindow(bridge, initialKind: initialKind);
        _contentOwner.PopOutRequested += OnPopOutRequested;
        _contentOwner.DockRequested += OnDockRequested;
        _contentOwner.CloseDockedRequested += OnCloseDockedRequested;
        _content = _contentOwner.TakeWorkspaceContent(LocalAssetLibraryHostPresentation.Docked);
        _contentOwner.StartHostedSession();
    }

    /// <summary>
    /// Repeats Refresh's checks because Open calls it directly. Content is reassigned only when it
    /// differs, which avoids a needless reparent. Columns are sized before the host becomes
    /// visible.
    /// </summary>
    private void AttachToDock()
    {
        if (_isDockHostSuppressed)
        {
            CollapseDockHost();
            return;
        }

        EnsureContent();
        var panel = _viewModel.Workspace.FindPanelState("Panel.Vault");
        if (panel is null || !panel.IsOpen || !panel.IsVisible || panel.PresentationMode == WorkspacePresentationMode.Floating)
        {
            CollapseDockHost();
            return;
        }

        if (!ReferenceEquals(_dockContentHost.Content, _content))
        {
            _dockContentHost.Content = _content;
        }

        _contentOwner!.SetWorkspaceHostPresentation(LocalAssetLibraryHostPresentation.Docked);
        UpdateDockHostLayout(panel.HostSurfaceId);
        _dockHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The placement is applied only when a floating window containing the vault is found. With
    /// BeginDrag set, the interactive move is posted at Input priority so it starts after this
    /// handler and the sync have finished.
    /// </summary>
    private void OnPopOutRequested(object? sender, VaultPopOutRequestedEventArgs e)
    {
        _viewModel.ActivateWorkspaceItem("Panel.Vault");
        if (!_viewModel.FloatWorkspaceItem("Panel.Vault"))
        {
            _viewModel.StatusText = "Vault could not be popped out of the workspace.";
            return;
        }

        var floatingWindow = _viewModel.Workspace.FloatingWindows.FirstOrDefault(window =>
            window.ItemIds.Contains("Panel.Vault", StringComparer.OrdinalIgnoreCase));
        if (floatingWindow is not null)
        {
            _viewModel.UpdateFloatingWorkspaceWindowPlacement(
                floatingWindow.WindowId,
                CreateFloatingPlacement(e));
        }

        _floatingController().SyncFromWorkspace();
        Refresh();
        _viewModel.StatusText = "Vault popped out. Drag it to either edge of the main window to dock it again.";
        if (e.BeginDrag)
        {
            _ = _owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                _ = _floatingController().BeginInteractiveMove("Panel.Vault");
            }), DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Width is 72% of the owner clamped to 820–1040, and height is 82% clamped to 580–760, centred
    /// with at least 24 units of margin. For an owner of 1280×900, that gives 921.6×738 at
    /// Left+179.2, Top+81. When dragging, the window is placed so the grab offset, scaled by the UI
    /// scale (floored at 0.1), sits under the pointer.
    /// </summary>
    private WorkspaceWindowPlacement CreateFloatingPlacement(VaultPopOutRequestedEventArgs e)
    {
        var width = Math.Min(1040d, Math.Max(820d, _owner.ActualWidth * 0.72d));
        var height = Math.Min(760d, Math.Max(580d, _owner.ActualHeight * 0.82d));
        var left = _owner.Left + Math.Max(24d, (_owner.ActualWidth - width) * 0.5d);
        var top = _owner.Top + Math.Max(24d, (_owner.ActualHeight - height) * 0.5d);

        if (e.BeginDrag)
        {
            var screen = DeviceToLogicalScreen(e.ScreenPosition);
            var scale = Math.Max(0.1, UiScaleService.Instance.UiScale);
            left = screen.X - e.GrabOffset.X * scale;
            top = screen.Y - e.GrabOffset.Y * scale;
        }

        return new WorkspaceWindowPlacement
        {
            Left = left,
            Top = top,
            Width = width,
            Height = height,
            WindowState = WindowState.Normal.ToString()
        };
    }

    /// <summary>
    /// Converts device pixels to logical units through the owner's composition target, and returns
    /// the point unchanged when the owner has no presentation source.
    /// </summary>
    private Point DeviceToLogicalScreen(Point screenPosition)
    {
        var source = PresentationSource.FromVisual(_owner);
        return source?.CompositionTarget?.TransformFromDevice.Transform(screenPosition) ?? screenPosition;
    }

    /// <summary>
    /// Deferred at Input priority. Sync, refresh and the status message happen only when docking
    /// succeeds.
    /// </summary>
    private void OnDockRequested(object? sender, EventArgs e)
    {
        _ = _owner.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_viewModel.DockWorkspaceItem("Panel.Vault"))
            {
                _floatingController().SyncFromWorkspace();
                Refresh();
                _viewModel.StatusText = "Vault docked to the right side of the workspace.";
            }
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Closes the panel in the workspace, collapses the host at once, then returns keyboard focus
    /// to the board if one exists.
    /// </summary>
    private void OnCloseDockedRequested(object? sender, EventArgs e)
    {
        _viewModel.SetWorkspacePanelOpen("Panel.Vault", false);
        CollapseDockHost();
        _ = (_board() as UIElement)?.Focus();
        _viewModel.StatusText = "Vault closed.";
    }

    private void OnLayoutRootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        OnOwnerSizeChanged();
    }

    /// <summary>
    /// Only the listed property names queue a refresh; all other changes are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Workspace)
            or nameof(MainViewModel.IsSidebarOpen)
            or nameof(MainViewModel.HasOutlinerItems)
            or nameof(EditorShellState.AutoHideToolRail)
            or nameof(EditorShellState.AutoHideOutliner)
            or nameof(MainViewModel.IsAutoHideUiEnabled)
            or nameof(EditorShellState.AutoHideStatusBar)
            or nameof(EditorShellState.AutoHideTopBar)
            or nameof(EditorShellState.AutoHideDocumentTabs)
            or nameof(MainViewModel.IsRasterImageEditMode))
        {
            QueueRefresh();
        }
    }

    private void UpdateDockHostLayout(string? hostSurfaceId)
    {
        var attachLeft = string.Equals(hostSurfaceId, "Shell.Vault.Left", StringComparison.OrdinalIgnoreCase);
        // Falls back from layout root width to owner width, then to 1600 when neither has been
        // measured yet.
        var shellWidth = _layoutRoot?.ActualWidth > 0d
            ? _layoutRoot.ActualWidth
            : _owner.ActualWidth > 0d
                ? _owner.ActualWidth
                : 1600d;
        var desiredWidth = Math.Clamp(shellWidth * 0.42d, MinimumDockWidth, PreferredDockWidth);
        var sidebarWidth = _sidebarHost.Visibility == Visibility.Visible
            ? Math.Max(0d, _sidebarColumn.ActualWidth)
            : 0d;
        var availableWidth = Math.Max(0d, shellWidth - sidebarWidth);
        // The board reserve shrinks on narrow shells, so the final width can fall below
        // MinimumDockWidth. For a 500-wide shell with no sidebar: desired is 360, reserve is
        // min(320, 225) = 225, and the final width is min(360, 275) = 275.
        var boardReserve = Math.Min(MinimumBoardWidth, availableWidth * 0.45d);
        desiredWidth = Math.Min(desiredWidth, Math.Max(0d, availableWidth - boardReserve));

        // Column 0 is used for the left dock and column 2 for the right. The one-unit border sits
        // on the side that faces away from the window edge.
        Grid.SetColumn(_dockHost, attachLeft ? 0 : 2);
        _dockHost.BorderThickness = attachLeft
            ? new Thickness(0d, 0d, 1d, 0d)
            : new Thickness(1d, 0d, 0d, 0d);
        _leftColumn.Width = attachLeft ? new GridLength(desiredWidth) : new GridLength(0d);
        _rightColumn.Width = attachLeft ? new GridLength(0d) : new GridLength(desiredWidth);
    }

    /// <summary>
    /// Zeroing both columns as well as hiding the host gives their width back to the rest of the
    /// grid.
    /// </summary>
    private void CollapseDockHost()
    {
        _dockHost.Visibility = Visibility.Collapsed;
        _leftColumn.Width = new GridLength(0d);
        _rightColumn.Width = new GridLength(0d);
    }
}

/// <summary>
/// Pairs the element lent to a floating window with its chrome flag. Null content throws
/// ArgumentNullException.
/// </summary>
public sealed class WorkspaceFloatingContentLease
{
    public WorkspaceFloatingContentLease(UIElement content, bool seamlessChrome)
    {
        Content = content ?? throw new System.ArgumentNullException(nameof(content));
        SeamlessChrome = seamlessChrome;
    }

    public UIElement Content { get; }
    public bool SeamlessChrome { get; }
}
