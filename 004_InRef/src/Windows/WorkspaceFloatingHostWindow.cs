/*
 * Hosts a popped-out workspace item or a set of board images in its own window, fills the header
 * texts from saved workspace state and restores saved placement. The Dock, Activate and Close
 * buttons only raise events, and the owner acts on them. A window-procedure hook tracks system
 * move commands; when a move ends, the final bounds are checked once the move loop has returned.
 * In seamless mode for the vault panel, a window released near the owner's left or right edge
 * raises SnapDockRequested. Seamless mode also hides the header, stretches the content over both
 * grid rows and raises the minimum size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Linq;
using InRef.Controls;
using InRef.Workspace;
using InRef.ViewModels;

namespace InRef.Windows;

/// <summary>
/// Carries the side of the owner window the floating window should dock to.
/// </summary>
public sealed class WorkspaceSnapDockRequestedEventArgs(WorkspaceDockPlacement placement) : EventArgs
{
    public WorkspaceDockPlacement Placement { get; } = placement;
}

public partial class WorkspaceFloatingHostWindow : Window
{
    private const int WmSysCommand = 0x0112;
    private const int WmExitSizeMove = 0x0232;
    /// <summary>
    /// Windows uses the low four bits of system-command codes internally, so wParam is masked
    /// before comparing with ScMove. This maps the mouse-drag variant of the move command onto
    /// ScMove too.
    /// </summary>
    private const int ScCommandMask = 0xFFF0;
    private const int ScMove = 0xF010;
    /// <summary>
    /// The largest distance, in device-independent units, between matching edges that still counts
    /// as a snap.
    /// </summary>
    private const double DockSnapThreshold = 36;
    private BoardSelectionPopOutView? _boardSelectionView;
    private HwndSource? _hwndSource;
    /// <summary>
    /// True while a move is in progress. Any non-move system command clears it, so resizes never
    /// trigger edge checks.
    /// </summary>
    private bool _isSystemMove;
    private bool _isSeamlessContentMode;

    /// <summary>
    /// Stays empty until ApplyWorkspaceState runs.
    /// </summary>
    public string WorkspaceWindowId { get; private set; } = string.Empty;

    public WorkspaceFloatingHostWindow()
    {
        InitializeComponent();
    }

    public event EventHandler? DockRequested;
    public event EventHandler<WorkspaceSnapDockRequestedEventArgs>? SnapDockRequested;
    public event EventHandler? ActivateRequested;
    public event EventHandler? CloseRequested;

    public string? PrimaryItemId { get; private set; }

    /// <summary>
    /// A null or blank value falls back to "Floating Panel", and the window Title mirrors the
    /// header text so both always match.
    /// </summary>
    public string HostTitle
    {
        get => WindowTitleText.Text;
        set
        {
            WindowTitleText.Text = string.IsNullOrWhiteSpace(value) ? "Floating Panel" : value;
            Title = WindowTitleText.Text;
        }
    }

    /// <summary>
    /// Null shows the placeholder and collapses the host. Content that is not a UIElement reads
    /// back as null.
    /// </summary>
    public UIElement? HostedContent
    {
        get => PART_ContentHost.Content as UIElement;
        set
        {
            PART_ContentHost.Content = value;
            var hasContent = value is not null;
            PART_ContentHost.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
            PlaceholderHost.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Entering seamless mode resets the scale transform to 1, while leaving it keeps whatever
    /// scale is in place. Fullscreen support follows this flag, and edge docking works only while
    /// it is true.
    /// </summary>
    public void SetSeamlessContentMode(bool seamless)
    {
        _isSeamlessContentMode = seamless;
        WindowHeader.Visibility = seamless ? Visibility.Collapsed : Visibility.Visible;
        WindowHeaderRow.Height = seamless ? new(0) : GridLength.Auto;
        Grid.SetRow(PART_ContentHost, seamless ? 0 : 1);
        Grid.SetRowSpan(PART_ContentHost, seamless ? 2 : 1);
        PART_ContentHost.Margin = seamless ? new(0) : new(12);
        WindowScaleTransform.ScaleX = seamless ? 1 : WindowScaleTransform.ScaleX;
        WindowScaleTransform.ScaleY = seamless ? 1 : WindowScaleTransform.ScaleY;
        MinWidth = seamless ? 680 : 320;
        MinHeight = seamless ? 480 : 220;
        InRef.Shell.EditorWindowChrome.SetSupportsFullscreen(this, seamless);
        InRef.Shell.EditorWindowChrome.SetShowFullscreenButton(this, seamless);
    }

    /// <summary>
    /// DragMove throws InvalidOperationException unless the left button is down, hence the
    /// pre-check and catch. DragMove runs the move loop and returns after release, so true means a
    /// move happened. The flag is set before it starts so the closing WM_EXITSIZEMOVE is treated as
    /// the end of a move.
    /// </summary>
    public bool BeginInteractiveMove()
    {
        if (!IsVisible || Mouse.LeftButton != MouseButtonState.Pressed)
        {
            return false;
        }

        Activate();
        _isSystemMove = true;
        try
        {
            DragMove();
            return true;
        }
        catch (InvalidOperationException)
        {
            _isSystemMove = false;
            return false;
        }
    }

    /// <summary>
    /// A null state is ignored. The title uses the saved title first, then the primary item's
    /// title, then the default. The item count and the id list come from separate members, so
    /// "none" shows whenever ItemCount is zero or less.
    /// </summary>
    public void ApplyWorkspaceState(WorkspaceFloatingWindowState state, WorkspaceItemState? primaryItem)
    {
        if (state is null)
        {
            return;
        }

        WorkspaceWindowId = state.WindowId;
        PrimaryItemId = state.PrimaryItemId;
        HostTitle = !string.IsNullOrWhiteSpace(state.Title) ? state.Title : primaryItem?.Title ?? "Floating Panel";
        WindowSubtitleText.Text = primaryItem is null
            ? "Workspace pop-out"
            : $"{primaryItem.Kind} • {primaryItem.PresentationMode}";
        PrimaryTitleText.Text = primaryItem?.Title ?? state.Title;
        PrimaryMetaText.Text = primaryItem is null
            ? "Floating workspace item"
            : $"{primaryItem.Kind} • {primaryItem.Id} • {primaryItem.PresentationMode}";
        WindowIdText.Text = $"Window Id: {state.WindowId}";
        ItemsText.Text = state.ItemCount <= 0
            ? "Items: none"
            : $"Items ({state.ItemCount}): {string.Join(", ", state.ItemIds)}";
        PresentationText.Text = primaryItem is null
            ? "This floating host is active, but no primary runtime item was resolved."
            : $"Primary item '{primaryItem.Title}' is currently tracked as {primaryItem.PresentationMode}. The floating shell is persistent and will reopen with its last saved placement.";
    }

    /// <summary>
    /// Each value is applied on its own. NaN or infinite values are skipped, as are widths and
    /// heights of zero or less, but negative Left and Top are kept.
    /// </summary>
    public void ApplyPlacement(WorkspaceFloatingWindowState state)
    {
        if (state is null)
        {
            return;
        }

        if (double.IsFinite(state.Width) && state.Width > 0)
        {
            Width = state.Width;
        }

        if (double.IsFinite(state.Height) && state.Height > 0)
        {
            Height = state.Height;
        }

        if (double.IsFinite(state.Left))
        {
            Left = state.Left;
        }

        if (double.IsFinite(state.Top))
        {
            Top = state.Top;
        }
    }

    /// <summary>
    /// The previous view is disposed before it is replaced. For a board titled "Mood", one image
    /// gives "Mood — Image" and three give "Mood — 3 Images".
    /// </summary>
    public void ShowBoardSelection(
        MainViewModel viewModel,
        BoardViewModel board,
        IReadOnlyList<ImageItemViewModel> items,
        string boardTitle)
    {
        _boardSelectionView?.Dispose();
        _boardSelectionView = new BoardSelectionPopOutView(viewModel, board, items);
        PART_ContentHost.Margin = new Thickness(0);
        HostedContent = _boardSelectionView;
        var count = items.Count;
        HostTitle = count == 1 ? $"{boardTitle} — Image" : $"{boardTitle} — {count} Images";
        WindowSubtitleText.Text = count == 1
            ? "Popped-out image · drag to pan · wheel to zoom · double-click to frame"
            : $"{count} popped-out images · drag to pan · wheel to zoom · double-click to frame";
    }

    /// <summary>
    /// The hook needs the native window handle, which exists first at this point.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _hwndSource?.AddHook(WndProc);
    }

    /// <summary>
    /// Removing the hook and disposing the hosted view here keeps neither alive after the window
    /// closes.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _hwndSource?.RemoveHook(WndProc);
        _hwndSource = null;
        _boardSelectionView?.Dispose();
        _boardSelectionView = null;
        base.OnClosed(e);
    }

    /// <summary>
    /// Always returns zero and never sets handled, so every message still reaches normal
    /// processing.
    /// </summary>
    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmSysCommand)
            _isSystemMove = ((int)wParam.ToInt64() & ScCommandMask) == ScMove;
        else if (message == WmExitSizeMove && _isSystemMove)
        {
            _isSystemMove = false;
            // The move loop must reach WM_EXITSIZEMOVE before the final HWND
            // rectangle is observable. Evaluate after it has been processed.
            Dispatcher.BeginInvoke(new Action(TryRequestEdgeDock), System.Windows.Threading.DispatcherPriority.Input);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs only in seamless mode, only for the "Panel.Vault" item (compared case-insensitively)
    /// and only while a visible owner exists. Owner bounds use Left and Top with the actual size.
    /// </summary>
    private void TryRequestEdgeDock()
    {
        if (!_isSeamlessContentMode
            || !string.Equals(PrimaryItemId, "Panel.Vault", StringComparison.OrdinalIgnoreCase)
            || Owner is not { } owner
            || !owner.IsVisible)
        {
            return;
        }

        if (ResolveEdgeDockPlacement(
                new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight),
                new Rect(Left, Top, ActualWidth, ActualHeight),
                DockSnapThreshold)
            is { } placement)
        {
            SnapDockRequested?.Invoke(this, new WorkspaceSnapDockRequestedEventArgs(placement));
        }
    }

    /// <summary>
    /// Requires a vertical overlap of at least the smaller of 160 and a quarter of the floating
    /// height, so 100 for a 400-tall window and 160 for an 800-tall one. Left wins ties. With the
    /// owner spanning 0 to 1200 and a 300-wide window at 20, the left distance of 20 beats the
    /// right distance of 880, giving Left.
    /// </summary>
    internal static WorkspaceDockPlacement? ResolveEdgeDockPlacement(
        Rect ownerBounds,
        Rect floatingBounds,
        double threshold = DockSnapThreshold)
    {
        if (ownerBounds.IsEmpty || floatingBounds.IsEmpty || threshold < 0)
        {
            return null;
        }

        var verticalOverlap = Math.Min(floatingBounds.Bottom, ownerBounds.Bottom) - Math.Max(floatingBounds.Top, ownerBounds.Top);
        if (verticalOverlap < Math.Min(160, floatingBounds.Height * 0.25))
        {
            return null;
        }

        var leftDistance = Math.Abs(floatingBounds.Left - ownerBounds.Left);
        var rightDistance = Math.Abs(floatingBounds.Right - ownerBounds.Right);
        if (leftDistance <= threshold && leftDistance <= rightDistance)
        {
            return WorkspaceDockPlacement.Left;
        }

        return rightDistance <= threshold ? WorkspaceDockPlacement.Right : null;
    }

    /// <summary>
    /// The three buttons only raise events, and the listener decides whether to dock, activate or
    /// close.
    /// </summary>
    private void OnDockClick(object sender, RoutedEventArgs e)
    {
        DockRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnActivateClick(object sender, RoutedEventArgs e)
    {
        ActivateRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
