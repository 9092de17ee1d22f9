/*
 * Keeps a set of owned WPF tool windows in step with the floating-window list in the view model's
 * workspace, and separately opens board-selection windows that sit outside that list.
 * SyncFromWorkspace closes windows whose id has left the list and creates or refreshes the rest.
 * User actions on a managed window (dock, snap-dock, close, move, resize, activate) are written
 * back into the view model, and docking is followed by a resync. Content for a window is borrowed
 * through the provider delegate and handed back through the return delegate when the window closes
 * or is dropped. _isSyncing stops placement write-back while state is being applied, and
 * _isShuttingDown stops syncing and view-model updates during teardown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using InRef.ViewModels;
using InRef.Windows;
using InRef.Workspace;

namespace InRef.Shell;

public sealed class WorkspaceFloatingWindowController : IDisposable
{
    private readonly Window _owner;
    private readonly MainViewModel _viewModel;
    private readonly Func<string, WorkspaceFloatingContentLease?>? _contentProvider;
    private readonly Action<string, UIElement>? _contentReturn;
    /// <summary>
    /// Managed windows keyed by workspace window id, compared case-insensitively to match the
    /// target-id set built in SyncFromWorkspace, so "A" and "a" share one window.
    /// </summary>
    private readonly Dictionary<string, WorkspaceFloatingHostWindow> _windows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Board-selection windows are kept only so Shutdown can close them; they are never in _windows
    /// and are never synced.
    /// </summary>
    private readonly HashSet<WorkspaceFloatingHostWindow> _boardSelectionWindows = [];
    /// <summary>
    /// True only while SyncFromWorkspace runs, so LocationChanged and SizeChanged raised by
    /// ApplyPlacement are not written back as user moves.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// Set by Shutdown and never cleared, so the controller cannot be restarted after teardown.
    /// </summary>
    private bool _isShuttingDown;

    public WorkspaceFloatingWindowController(
        Window owner,
        MainViewModel viewModel,
        Func<string, WorkspaceFloatingContentLease?>? contentProvider = null,
        Action<string, UIElement>? contentReturn = null)
    {
        _owner = owner;
        _viewModel = viewModel;
        _contentProvider = contentProvider;
        _contentReturn = contentReturn;
    }

    public void SyncFromWorkspace()
    {
        if (_isShuttingDown)
        {
            return;
        }

        _isSyncing = true;
        try
        {
            var targetIds = new HashSet<string>(_viewModel.Workspace.FloatingWindows.Select(x => x.WindowId), StringComparer.OrdinalIgnoreCase);
            // The keys are copied with ToArray because CloseManagedWindow removes entries from
            // _windows inside this loop.
            foreach (var windowId in _windows.Keys.Where(x => !targetIds.Contains(x)).ToArray())
            {
                CloseManagedWindow(windowId);
            }

            // Existing windows are kept and have their state and placement reapplied, and missing
            // ones are created.
            foreach (var state in _viewModel.Workspace.FloatingWindows)
            {
                EnsureWindow(state);
            }
        }
        finally
        {
            _isSyncing = false;
        }
    }

    public void Shutdown()
    {
        // The flag is set first so the Closing and Closed handlers fired by the closes below skip
        // their view-model updates and do not schedule a resync.
        _isShuttingDown = true;
        foreach (var window in _boardSelectionWindows.ToArray())
        {
            // Unhooking before Close stops OnBoardSelectionWindowClosed from removing entries; the
            // set is cleared in one step afterwards.
            window.Closed -= OnBoardSelectionWindowClosed;
            window.Close();
        }

        _boardSelectionWindows.Clear();
        foreach (var windowId in _windows.Keys.ToArray())
        {
            CloseManagedWindow(windowId);
        }

        _windows.Clear();
    }

    public void Dispose() => Shutdown();

    public bool ShowBoardSelection(
        BoardViewModel board,
        IReadOnlyList<ImageItemViewModel> items,
        string boardTitle)
    {
        // Returns false without creating a window during shutdown, for a null board or item list,
        // or when the list is empty.
        if (_isShuttingDown || board is null || items is null || items.Count == 0)
        {
            return false;
        }

        var window = new WorkspaceFloatingHostWindow
        {
            Owner = _owner,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 760,
            Height = 540
        };

        window.ShowBoardSelection(_viewModel, board, items, boardTitle);
        // The Closed handler removes the window from the tracking set, so user-closed selection
        // windows are not closed again by Shutdown.
        window.Closed += OnBoardSelectionWindowClosed;
        _boardSelectionWindows.Add(window);
        window.Show();
        return true;
    }

    public bool ActivateWindowForItem(string itemId)
    {
        var window = FindWindowForItem(itemId);
        if (window is null)
        {
            return false;
        }

        // A minimized window is restored first because Activate alone leaves it minimized.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        return true;
    }

    public bool BeginInteractiveMove(string itemId)
    {
        var window = FindWindowForItem(itemId);
        // False when no managed window shows the item, otherwise whatever the window's own move
        // call returns.
        return window is not null && window.BeginInteractiveMove();
    }

    private void EnsureWindow(WorkspaceFloatingWindowState state)
    {
        if (!_windows.TryGetValue(state.WindowId, out var window))
        {
            window = new WorkspaceFloatingHostWindow
            {
                Owner = _owner,
                ShowInTaskbar = false
            };
            // These nine subscriptions are exactly the ones CloseManagedWindow removes; a handler
            // added here must also be removed there.
            window.DockRequested += OnDockRequested;
            window.SnapDockRequested += OnSnapDockRequested;
            window.ActivateRequested += OnActivateRequested;
            window.Activated += OnFloatingWindowActivated;
            window.CloseRequested += OnCloseRequested;
            window.LocationChanged += OnFloatingWindowPlacementChanged;
            window.SizeChanged += OnFloatingWindowSizeChanged;
            window.Closing += OnFloatingWindowClosing;
            window.Closed += OnFloatingWindowClosed;
            _windows[state.WindowId] = window;
        }

        // Null when the primary item id is blank or matches neither a panel nor a document.
        var primaryItem = ResolvePrimaryItem(state.PrimaryItemId);
        window.ApplyWorkspaceState(state, primaryItem);
        window.ApplyPlacement(state);

        // Content is requested only while the window hosts nothing; a null lease leaves it empty,
        // and the next sync asks the provider again.
        if (window.HostedContent is null)
        {
            var lease = _contentProvider?.Invoke(state.PrimaryItemId);
            if (lease is not null)
            {
                window.SetSeamlessContentMode(lease.SeamlessChrome);
                window.HostedContent = lease.Content;
            }
        }

        if (!window.IsVisible)
        {
            window.Show();
        }
    }

    private WorkspaceFloatingHostWindow? FindWindowForItem(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return null;
        }

        // The id is trimmed and compared case-insensitively; when several windows match, the first
        // one in the dictionary wins.
        return _windows.Values.FirstOrDefault(window =>
            string.Equals(window.PrimaryItemId, itemId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private WorkspaceItemState? ResolvePrimaryItem(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return null;
        }

        // Panel state is tried before document state, so an id known as both resolves to the
        // panel.
        return _viewModel.Workspace.FindPanelState(itemId)
            ?? (WorkspaceItemState?)_viewModel.Workspace.FindDocumentState(itemId);
    }

    private void OnDockRequested(object? sender, EventArgs e)
    {
        if (sender is not WorkspaceFloatingHostWindow window)
        {
            return;
        }

        // Docks without a target and then resyncs, which closes this window once the view model
        // drops it from the floating list.
        _viewModel.DockFloatingWorkspaceWindow(window.WorkspaceWindowId, null);
        SyncFromWorkspace();
    }

    private void OnSnapDockRequested(object? sender, WorkspaceSnapDockRequestedEventArgs e)
    {
        if (sender is not WorkspaceFloatingHostWindow window)
        {
            return;
        }

        // Every placement other than Left maps to the right-hand vault target.
        var target = e.Placement == WorkspaceDockPlacement.Left
            ? "Shell.Vault.Left"
            : "Shell.Vault.Right";
        _viewModel.DockFloatingWorkspaceWindow(window.WorkspaceWindowId, target);
        SyncFromWorkspace();
    }

    private void OnActivateRequested(object? sender, EventArgs e)
    {
        if (sender is not WorkspaceFloatingHostWindow window)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(window.PrimaryItemId))
        {
            _viewModel.ActivateWorkspaceItem(window.PrimaryItemId);
        }
    }

    private void OnFloatingWindowActivated(object? sender, EventArgs e)
    {
        // Focus gained through WPF activation has the same effect as an explicit activate request.
        if (sender is WorkspaceFloatingHostWindow window && !string.IsNullOrWhiteSpace(window.PrimaryItemId))
        {
            _viewModel.ActivateWorkspaceItem(window.PrimaryItemId);
        }
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        if (sender is WorkspaceFloatingHostWindow window)
        {
            window.Close();
        }
    }

    private void OnFloatingWindowClosing(object? sender, CancelEventArgs e)
    {
        if (_isShuttingDown || sender is not WorkspaceFloatingHostWindow window)
        {
            return;
        }

        // Closing the vault panel's window closes the panel itself, while any other window is
        // docked back instead of being lost.
        if (string.Equals(window.PrimaryItemId, "Panel.Vault", StringComparison.OrdinalIgnoreCase))
        {
            _viewModel.SetWorkspacePanelOpen("Panel.Vault", false);
        }
        else
        {
            _viewModel.DockFloatingWorkspaceWindow(window.WorkspaceWindowId, null);
        }
        // Content is returned here, so the later Closed handler finds HostedContent null and does
        // not return it a second time.
        ReleaseHostedContent(window);
    }

    private void OnFloatingWindowPlacementChanged(object? sender, EventArgs e)
    {
        if (_isSyncing || _isShuttingDown || sender is not WorkspaceFloatingHostWindow window)
        {
            return;
        }

        // Ignores windows whose id is no longer in the workspace, for example one already docked
        // but still closing.
        if (_viewModel.Workspace.FindFloatingWindow(window.WorkspaceWindowId) is null)
        {
            return;
        }

        var placement = WorkspaceLayoutService.CaptureWindowPlacement(window);
        _viewModel.UpdateFloatingWorkspaceWindowPlacement(window.WorkspaceWindowId, placement);
    }

    private void OnFloatingWindowSizeChanged(object? sender, SizeChangedEventArgs e)
        => OnFloatingWindowPlacementChanged(sender, EventArgs.Empty);

    private void OnFloatingWindowClosed(object? sender, EventArgs e)
    {
        if (sender is not WorkspaceFloatingHostWindow window)
        {
            return;
        }

        ReleaseHostedContent(window);
        _windows.Remove(window.WorkspaceWindowId);
        if (!_isShuttingDown)
        {
            // The resync is queued on the dispatcher instead of being run inside the Closed event,
            // letting the close finish first.
            _owner.Dispatcher.BeginInvoke(new Action(SyncFromWorkspace));
        }
    }

    private void OnBoardSelectionWindowClosed(object? sender, EventArgs e)
    {
        if (sender is not WorkspaceFloatingHostWindow window)
        {
            return;
        }

        window.Closed -= OnBoardSelectionWindowClosed;
        _boardSelectionWindows.Remove(window);
    }

    private void CloseManagedWindow(string windowId)
    {
        if (!_windows.TryGetValue(windowId, out var window))
        {
            return;
        }

        // Handlers come off before Close so closing here neither docks the window in the view
        // model nor queues another resync.
        window.DockRequested -= OnDockRequested;
        window.SnapDockRequested -= OnSnapDockRequested;
        window.ActivateRequested -= OnActivateRequested;
        window.Activated -= OnFloatingWindowActivated;
        window.CloseRequested -= OnCloseRequested;
        window.LocationChanged -= OnFloatingWindowPlacementChanged;
        window.SizeChanged -= OnFloatingWindowSizeChanged;
        window.Closing -= OnFloatingWindowClosing;
        window.Closed -= OnFloatingWindowClosed;
        ReleaseHostedContent(window);
        // A window that is already closed or was never shown is only dropped from the dictionary.
        if (window.IsVisible)
        {
            window.Close();
        }

        _windows.Remove(windowId);
    }

    private void ReleaseHostedContent(WorkspaceFloatingHostWindow window)
    {
        var content = window.HostedContent;
        if (content is null)
        {
            return;
        }

        var itemId = window.PrimaryItemId;
        // Detach the UIElement from the transient host *before* invoking the
        // return delegate; WPF refuses to reparent a still-attached element.
        window.HostedContent = null;
        window.SetSeamlessContentMode(false);
        _contentReturn?.Invoke(itemId, content);
    }
}
