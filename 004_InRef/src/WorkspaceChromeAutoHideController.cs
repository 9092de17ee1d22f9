/*
 * Slides, shrinks or fades five pieces of window chrome out of view, and brings them back when the
 * pointer nears their edge or the user works with them. The five are the sidebar, tool rail,
 * status bar, top bar and document tabs. The public Update*Layout methods set each element's
 * docked or hidden geometry from view-model flags. OnPreviewMouseMove reveals elements whose hot
 * zone or host the pointer touches, then calls UpdateHideCooldown, which arms one shared
 * DispatcherTimer. When that timer ticks, HideTimerTick re-checks the pointer and hides each
 * element it has left, unless an active board tool pins it. The per-element shown flags are shared
 * state that RequestHide reads to decide whether a countdown is needed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using InRef.ViewModels;

namespace InRef;

internal sealed class WorkspaceChromeAutoHideController
{
    /// <summary>
    /// Every show and hide animation uses this length, through CreateAnimation.
    /// </summary>
    private static readonly TimeSpan AnimationDuration = TimeSpan.FromMilliseconds(220);
    /// <summary>
    /// Idle time after the pointer leaves the chrome before HideTimerTick runs; RequestHide
    /// restarts the full interval.
    /// </summary>
    private static readonly TimeSpan HideDelay = TimeSpan.FromMilliseconds(2500);
    /// <summary>
    /// Width of the sidebar while docked; hiding slides it by this width minus SidebarPeek.
    /// </summary>
    private const double SidebarDockWidth = 280;
    /// <summary>
    /// A hidden sidebar is translated by 280 - 7 = 273, so 7 px stay visible at the right edge.
    /// </summary>
    private const double SidebarPeek = 7;
    /// <summary>
    /// Pixels of the tool rail left inside the viewport when it is hidden; HideToolRail builds its
    /// offset from this.
    /// </summary>
    private const double ToolRailPeek = 8;
    /// <summary>
    /// The status bar's height when shown; hiding shrinks the host to StatusBarPeek rather than
    /// translating it.
    /// </summary>
    private const double StatusBarDockHeight = 28;
    private const double StatusBarPeek = 6;
    /// <summary>
    /// Height the top bar collapses to when hidden, while its content fades to 0.
    /// </summary>
    private const double TopBarPeek = 5;
    /// <summary>
    /// Pixels of the document tab strip left visible after it slides up.
    /// </summary>
    private const double DocumentTabsPeek = 7;
    /// <summary>
    /// Also the fallback tab strip height in HideDocumentTabs, used before the host has been
    /// measured.
    /// </summary>
    private const double TopBarDockHeight = 38;
    /// <summary>
    /// Width of the edge band that triggers a reveal; the comparisons in OnPreviewMouseMove and
    /// HideTimerTick both use it.
    /// </summary>
    private const double HotZone = 12;

    private readonly MainWindow _window;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// The position callbacks are read on every use, so the rail's current placement is always
    /// taken into account.
    /// </summary>
    private readonly Func<double> _getToolRailLeft;
    private readonly Func<double> _getToolRailTop;
    /// <summary>
    /// Edge codes as the switch expressions below use them: 0 left, 1 right, 2 top, 3 bottom; any
    /// other value disables edge detection and hiding.
    /// </summary>
    private readonly Func<int> _getToolRailEdge;
    /// <summary>
    /// One timer serves all five elements; each tick re-checks every element separately.
    /// </summary>
    private readonly DispatcherTimer _hideTimer;
    /// <summary>
    /// The shown flags mirror what each element last did here; RequestHide skips the countdown when
    /// all are false.
    /// </summary>
    private bool _sidebarShown;
    private bool _toolRailShown;
    private bool _statusBarShown;
    private bool _topBarShown;
    private bool _documentTabsShown;
    /// <summary>
    /// Records whether tab auto-hide was already active on the previous UpdateDocumentTabsLayout
    /// call, so a re-layout can tell a fresh switch-on from a refresh.
    /// </summary>
    private bool _documentTabsAutoHideActive;
    /// <summary>
    /// Set while the last mouse move was over revealed chrome; lets UpdateHideCooldown restart the
    /// countdown only when the pointer moves off.
    /// </summary>
    private bool _wasChromeInteractionActive;

    public WorkspaceChromeAutoHideController(
        MainWindow window,
        MainViewModel viewModel,
        Func<double> getToolRailLeft,
        Func<double> getToolRailTop,
        Func<int> getToolRailEdge)
    {
        _window = window;
        _viewModel = viewModel;
        _getToolRailLeft = getToolRailLeft;
        _getToolRailTop = getToolRailTop;
        _getToolRailEdge = getToolRailEdge;
        // Background priority queues the tick behind higher-priority dispatcher work such as input
        // and rendering.
        _hideTimer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher)
        {
            Interval = HideDelay
        };
        _hideTimer.Tick += (_, _) => HideTimerTick();
    }

    /// <summary>
    /// General auto-hide switch, forced off in raster image edit mode; sidebar, tool rail and top
    /// bar modes all require it.
    /// </summary>
    private bool IsAutoHideMode => _viewModel.IsAutoHideUiEnabled &&
                                   !_viewModel.IsRasterImageEditMode;
    /// <summary>
    /// An open vault can remove the outliner sidebar entirely, independent of the auto-hide
    /// setting.
    /// </summary>
    private bool IsVaultOutlinerSuppressed =>
        !_viewModel.IsRasterImageEditMode &&
        _viewModel.Shell.AutoHideOutlinerWhileVaultOpen &&
        _viewModel.IsVaultOpen;
    /// <summary>
    /// The sidebar auto-hides only when it is open, has outliner items, is not suppressed, and both
    /// switches are on.
    /// </summary>
    private bool IsSidebarMode => !IsVaultOutlinerSuppressed &&
                                  IsAutoHideMode &&
                                  _viewModel.Shell.AutoHideOutliner &&
                                  _viewModel.IsSidebarOpen &&
                                  _viewModel.HasOutlinerItems;
    private bool IsToolRailMode => IsAutoHideMode && _viewModel.Shell.AutoHideToolRail;
    /// <summary>
    /// Status bar auto-hide does not depend on IsAutoHideMode, so it also works in raster edit
    /// mode.
    /// </summary>
    private bool IsStatusBarMode => _viewModel.Shell.AutoHideStatusBar &&
                                    _viewModel.IsStatusBarVisible;
    private bool IsTopBarMode => IsAutoHideMode && _viewModel.Shell.AutoHideTopBar;
    /// <summary>
    /// Tabs auto-hide only when there is something to tab: open boards or at least one top-level
    /// organizer tab.
    /// </summary>
    private bool IsDocumentTabsMode =>
        !_viewModel.IsRasterImageEditMode &&
        _viewModel.Shell.AutoHideDocumentTabs &&
        (_viewModel.HasOpenBoards || _viewModel.ProjectOrganizer.TopLevelTabs.Count > 0);
    /// <summary>
    /// The sidebar, tool rail and top bar modes each imply IsAutoHideMode, so this is true whenever
    /// any of the five elements can auto-hide.
    /// </summary>
    private bool HasAnyAutoHideMode => IsAutoHideMode || IsStatusBarMode || IsDocumentTabsMode;
    /// <summary>
    /// An active board tool keeps the tool rail on screen while auto-hide is on.
    /// </summary>
    private bool ShouldPinToolChrome => IsAutoHideMode && _viewModel.HasActiveBoardTool;
    /// <summary>
    /// The status bar stays pinned only when a tool is active and there are contextual hints to
    /// read.
    /// </summary>
    private bool ShouldPinStatusBar => IsStatusBarMode &&
                                      _viewModel.HasActiveBoardTool &&
                                      _viewModel.Shell.HasContextualStatusHints;

    /// <summary>
    /// Ends any countdown and clears the interaction memory without changing what is currently
    /// shown or hidden.
    /// </summary>
    public void Stop()
    {
        _wasChromeInteractionActive = false;
        _hideTimer.Stop();
        _window.CancelPendingSidebarContentReveal();
    }

    public void UpdateAllLayout()
    {
        UpdateSidebarLayout();
        UpdateToolRailLayout();
        UpdateStatusBarLayout();
        UpdateTopBarLayout();
        UpdateDocumentTabsLayout();
    }

    public void UpdateSidebarLayout()
    {
        if (_window.SidebarColumn == null || _window.SidebarOpen == null)
        {
            return;
        }

        // Called before the branches on every pass so the window's reveal deferral stays current;
        // while it returns true the sidebar stays collapsed like a closed one.
        var waitingForContentTransition = _window.UpdateSidebarContentRevealDeferral();

        // Suppressed: the panel shrinks back into column 3 and ignores hit tests, so it takes
        // neither space nor clicks.
        if (IsVaultOutlinerSuppressed)
        {
            _sidebarShown = false;
            _window.SidebarColumn.Width = new GridLength(0);
            Grid.SetColumn(_window.SidebarOpen, 3);
            Grid.SetColumnSpan(_window.SidebarOpen, 1);
            _window.SidebarOpen.HorizontalAlignment = HorizontalAlignment.Stretch;
            _window.SidebarOpen.VerticalAlignment = VerticalAlignment.Stretch;
            _window.SidebarOpen.Width = double.NaN;
            _window.SidebarOpen.IsHitTestVisible = false;
            SetVisibility(_window.SidebarRevealIndicator, Visibility.Collapsed);
            SetSidebarTransform(0, false);
        }
        else if (!_viewModel.IsSidebarOpen || !_viewModel.HasOutlinerItems ||
                 waitingForContentTransition)
        {
            _sidebarShown = false;
            _window.SidebarColumn.Width = new GridLength(0);
            _window.SidebarOpen.IsHitTestVisible = true;
            SetVisibility(_window.SidebarRevealIndicator, Visibility.Collapsed);
            SetSidebarTransform(0, false);
            Grid.SetColumn(_window.SidebarOpen, 3);
            Grid.SetColumnSpan(_window.SidebarOpen, 1);
            _window.SidebarOpen.HorizontalAlignment = HorizontalAlignment.Stretch;
            _window.SidebarOpen.Width = double.NaN;
        }
        else if (!IsSidebarMode)
        {
            _sidebarShown = true;
            _window.SidebarColumn.Width = new GridLength(0);
            Grid.SetColumn(_window.SidebarOpen, 1);
            Grid.SetColumnSpan(_window.SidebarOpen, 3);
            _window.SidebarOpen.HorizontalAlignment = HorizontalAlignment.Right;
            _window.SidebarOpen.VerticalAlignment = VerticalAlignment.Stretch;
            _window.SidebarOpen.Width = SidebarDockWidth;
            _window.SidebarOpen.IsHitTestVisible = true;
            SetVisibility(_window.SidebarRevealIndicator, Visibility.Collapsed);
            SetSidebarTransform(0, false);
        }
        else
        {
            // Auto-hide uses the same docked geometry, then HideSidebar slides it off at once,
            // which also clears _sidebarShown.
            _window.SidebarColumn.Width = new GridLength(0);
            Grid.SetColumn(_window.SidebarOpen, 1);
            Grid.SetColumnSpan(_window.SidebarOpen, 3);
            _window.SidebarOpen.HorizontalAlignment = HorizontalAlignment.Right;
            _window.SidebarOpen.VerticalAlignment = VerticalAlignment.Stretch;
            _window.SidebarOpen.Width = SidebarDockWidth;
            HideSidebar(immediate: true);
        }
    }

    public void UpdateToolRailLayout()
    {
        if (_window.ToolRailHost == null)
        {
            return;
        }

        // The indicator is re-shaped first so it matches the current snap edge in every branch.
        UpdateToolRailIndicatorChrome();

        if (!IsToolRailMode)
        {
            // Without rail auto-hide, the rail is always shown at its natural position and nothing
            // hides it later.
            _toolRailShown = true;
            _window.ToolRailHost.IsHitTestVisible = true;
            SetVisibility(_window.ToolRailRevealIndicator, Visibility.Collapsed);
            SetToolRailTransform(0, 0, false);
        }
        else if (ShouldPinToolChrome)
        {
            ShowToolRail();
        }
        else
        {
            HideToolRail(immediate: true);
        }
    }

    public void UpdateStatusBarLayout()
    {
        if (_window.StatusBarAutoHideHost == null || _window.MainStatusBar == null)
        {
            return;
        }

        // When the status bar is hidden by the view model, only the flag and indicator change; the
        // host height is left as it is.
        if (!_viewModel.IsStatusBarVisible)
        {
            _statusBarShown = false;
            SetVisibility(_window.StatusBarRevealIndicator, Visibility.Collapsed);
        }
        else if (!IsStatusBarMode)
        {
            _statusBarShown = true;
            _window.MainStatusBar.IsHitTestVisible = true;
            SetVisibility(_window.StatusBarRevealIndicator, Visibility.Collapsed);
            // Not auto-hiding: restore the full 28 px height without animation.
            SetStatusBarHeight(StatusBarDockHeight, false);
        }
        else if (ShouldPinStatusBar)
        {
            ShowStatusBar();
        }
        else
        {
            HideStatusBar(immediate: true);
        }
    }

    public void UpdateTopBarLayout()
    {
        if (_window.ShellCommandBar == null)
        {
            return;
        }

        // The top bar has no pinned case; in auto-hide mode a layout pass always collapses it
        // straight away.
        if (!IsTopBarMode)
        {
            _topBarShown = true;
            _window.ShellCommandBar.IsHitTestVisible = true;
            SetVisibility(_window.TopBarRevealIndicator, Visibility.Collapsed);
            SetTopBarContentOpacity(1, false);
            SetTopBarHeight(TopBarDockHeight, false);
        }
        else
        {
            HideTopBar(immediate: true);
        }
    }

    public void UpdateDocumentTabsLayout()
    {
        if (_window.DocumentTabsHost == null)
        {
            return;
        }

        if (!IsDocumentTabsMode)
        {
            // Leaving tab auto-hide resets the activity flag, so the next switch-on starts hidden.
            _documentTabsAutoHideActive = false;
            _documentTabsShown = true;
            _window.DocumentTabsHost.IsHitTestVisible = true;
            SetVisibility(_window.DocumentTabsRevealIndicator, Visibility.Collapsed);
            SetOpacity(_window.DocumentTabsContent, 1, false);
            SetDocumentTabsTransform(0, false);
            return;
        }

        // True only when auto-hide was already active and the tabs were showing. A layout refresh
        // then keeps them open, while the first pass after switching on hides them unless the user
        // is interacting.
        var shouldRevealAfterToggle = _documentTabsAutoHideActive && _documentTabsShown;
        _documentTabsAutoHideActive = true;
        if (shouldRevealAfterToggle || IsDocumentTabsInteractionActive())
        {
            ShowDocumentTabs();
            // Tabs kept open without interaction get a normal delayed hide rather than staying up
            // indefinitely.
            if (!IsDocumentTabsInteractionActive())
            {
                RequestHide();
            }
        }
        else
        {
            HideDocumentTabs(immediate: true);
        }
    }

    /// <summary>
    /// Re-evaluates pinning after the active board tool changes; only the tool rail and status bar
    /// react to tools.
    /// </summary>
    public void UpdateActiveToolVisibility()
    {
        var hasPinnedChrome = false;
        if (IsToolRailMode)
        {
            // In auto-hide mode an unpinned element is left as it is here. It is not hidden at
            // once; the RequestHide below handles it.
            if (ShouldPinToolChrome)
            {
                ShowToolRail();
                hasPinnedChrome = true;
            }
        }
        else
        {
            // Out of auto-hide mode, the full layout pass restores the docked state.
            UpdateToolRailLayout();
        }

        if (IsStatusBarMode)
        {
            if (ShouldPinStatusBar)
            {
                ShowStatusBar();
                hasPinnedChrome = true;
            }
        }
        else
        {
            UpdateStatusBarLayout();
        }

        // With nothing pinned, previously pinned chrome starts the standard countdown and hides
        // after the delay.
        if (!hasPinnedChrome)
        {
            RequestHide();
        }
    }

    public void UpdateToolRailSnapEdge()
    {
        UpdateToolRailIndicatorChrome();
        // A hidden rail is re-hidden so its offset matches the new edge; a shown rail keeps offset
        // 0 and needs nothing.
        if (IsToolRailMode && !_toolRailShown)
        {
            HideToolRail(immediate: true);
        }
    }

    public void ShowSidebar()
    {
        // Show* methods return early outside their mode, so calling them blindly, as the
        // diagnostics do, has no effect on docked chrome.
        if (!IsSidebarMode || _window.SidebarOpen == null)
        {
            return;
        }

        // Showing cancels the shared countdown, which postpones hiding for every element, not just
        // this one.
        CancelPendingHide();
        _sidebarShown = true;
        _window.SidebarOpen.IsHitTestVisible = true;
        SetVisibility(_window.SidebarRevealIndicator, Visibility.Collapsed);
        SetSidebarTransform(0, true);
    }

    public void ShowToolRail()
    {
        if (!IsToolRailMode || _window.ToolRailHost == null)
        {
            return;
        }

        CancelPendingHide();
        _toolRailShown = true;
        _window.ToolRailHost.IsHitTestVisible = true;
        SetVisibility(_window.ToolRailRevealIndicator, Visibility.Collapsed);
        SetToolRailTransform(0, 0, true);
    }

    public void ShowTopBar()
    {
        if (!IsTopBarMode || _window.ShellCommandBar == null)
        {
            return;
        }

        CancelPendingHide();
        _topBarShown = true;
        _window.ShellCommandBar.IsHitTestVisible = true;
        SetVisibility(_window.TopBarRevealIndicator, Visibility.Collapsed);
        // Opacity and height animate together, so the content fades in while the bar grows from
        // its 5 px peek.
        SetTopBarContentOpacity(1, true);
        SetTopBarHeight(TopBarDockHeight, true);
    }

    public void ShowDocumentTabs()
    {
        if (!IsDocumentTabsMode || _window.DocumentTabsHost == null)
        {
            return;
        }

        CancelPendingHide();
        _documentTabsShown = true;
        _window.DocumentTabsHost.IsHitTestVisible = true;
        SetVisibility(_window.DocumentTabsRevealIndicator, Visibility.Collapsed);
        SetOpacity(_window.DocumentTabsContent, 1, true);
        SetDocumentTabsTransform(0, true);
    }

    /// <summary>
    /// Stops the countdown, then snaps every element in auto-hide mode to its hidden state;
    /// elements not in auto-hide mode are left untouched by the mode guards.
    /// </summary>
    internal void HideAllImmediatelyForDiagnostics()
    {
        Stop();
        HideSidebar(immediate: true);
        HideToolRail(immediate: true);
        HideStatusBar(immediate: true);
        HideTopBar(immediate: true);
        HideDocumentTabs(immediate: true);
    }

    /// <summary>
    /// Starts the normal reveal animations; each Show* still applies its own mode guard.
    /// </summary>
    internal void BeginRevealAnimationsForDiagnostics()
    {
        ShowSidebar();
        ShowToolRail();
        ShowStatusBar();
        ShowTopBar();
        ShowDocumentTabs();
    }

    /// <summary>
    /// Starts the normal hide animations; each Hide* still applies its own mode guard.
    /// </summary>
    internal void BeginHideAnimationsForDiagnostics()
    {
        HideSidebar(immediate: false);
        HideToolRail(immediate: false);
        HideStatusBar(immediate: false);
        HideTopBar(immediate: false);
        HideDocumentTabs(immediate: false);
    }

    /// <summary>
    /// Forces every element to its fully shown geometry without animation and without checking any
    /// mode, unlike the Show* methods.
    /// </summary>
    internal void ShowAllImmediatelyForDiagnostics()
    {
        Stop();
        _sidebarShown = _toolRailShown = _statusBarShown = _topBarShown = _documentTabsShown = true;
        _window.SidebarOpen.IsHitTestVisible = true;
        _window.ToolRailHost.IsHitTestVisible = true;
        _window.MainStatusBar.IsHitTestVisible = true;
        _window.ShellCommandBar.IsHitTestVisible = true;
        _window.DocumentTabsHost.IsHitTestVisible = true;
        SetVisibility(_window.SidebarRevealIndicator, Visibility.Collapsed);
        SetVisibility(_window.ToolRailRevealIndicator, Visibility.Collapsed);
        SetVisibility(_window.StatusBarRevealIndicator, Visibility.Collapsed);
        SetVisibility(_window.TopBarRevealIndicator, Visibility.Collapsed);
        SetVisibility(_window.DocumentTabsRevealIndicator, Visibility.Collapsed);
        SetTopBarContentOpacity(1, false);
        SetOpacity(_window.DocumentTabsContent, 1, false);
        SetSidebarTransform(0, false);
        SetToolRailTransform(0, 0, false);
        SetStatusBarHeight(StatusBarDockHeight, false);
        SetTopBarHeight(TopBarDockHeight, false);
        SetDocumentTabsTransform(0, false);
    }

    /// <summary>
    /// Snaps only the tool rail and status bar to their shown state, the two elements an active
    /// tool can pin.
    /// </summary>
    internal void ShowPinnedToolChromeImmediatelyForDiagnostics()
    {
        CancelPendingHide();
        _toolRailShown = _statusBarShown = true;
        _window.ToolRailHost.IsHitTestVisible = true;
        _window.MainStatusBar.IsHitTestVisible = true;
        SetVisibility(_window.ToolRailRevealIndicator, Visibility.Collapsed);
        SetVisibility(_window.StatusBarRevealIndicator, Visibility.Collapsed);
        SetToolRailTransform(0, 0, false);
        SetStatusBarHeight(StatusBarDockHeight, false);
    }

    public void OnPreviewMouseMove(object? sender, MouseEventArgs e)
    {
        // Forwarded before the mode check, so the sidebar reveal deferral tracks the pointer even
        // when nothing auto-hides.
        _window.UpdatePendingSidebarRevealOnPointer(e);

        if (!HasAnyAutoHideMode)
        {
            return;
        }

        // Window coordinates serve the top bar, sidebar and status bar edges; the tabs and tool
        // rail are measured against the viewport overlay.
        var position = e.GetPosition(_window);
        var viewportPosition = e.GetPosition(_window.ViewportOverlayHost);
        var keepVisible = false;

        // Each element is checked on its own, so several can be revealed by one move, for example
        // in a corner.
        if (IsTopBarMode)
        {
            if (IsTopBarInteractionActive() || position.Y <= HotZone)
            {
                ShowTopBar();
                keepVisible = true;
            }
        }

        if (IsDocumentTabsMode)
        {
            if (IsDocumentTabsInteractionActive() || IsPointerNearDocumentTabs(viewportPosition))
            {
                ShowDocumentTabs();
                keepVisible = true;
            }
        }

        if (IsSidebarMode)
        {
            // For a 1200 px wide window, any X of 1188 or more counts as the right-edge hot zone.
            if (IsSidebarInteractionActive() || position.X >= _window.ActualWidth - HotZone)
            {
                ShowSidebar();
                keepVisible = true;
            }
        }

        if (IsToolRailMode)
        {
            if (IsToolRailInteractionActive() || IsPointerNearToolRailEdge(viewportPosition))
            {
                ShowToolRail();
                keepVisible = true;
            }
        }

        if (IsStatusBarMode)
        {
            if (IsStatusBarInteractionActive() || position.Y >= _window.ActualHeight - HotZone)
            {
                ShowStatusBar();
                keepVisible = true;
            }
        }

        // keepVisible tells the cooldown whether the pointer is still on some revealed chrome.
        UpdateHideCooldown(keepVisible);
    }

    public void RequestHide()
    {
        // No countdown when no element can auto-hide, or when all are already hidden; any timer
        // still running is stopped.
        if (!HasAnyAutoHideMode ||
            (!_sidebarShown && !_toolRailShown && !_statusBarShown && !_topBarShown &&
             !_documentTabsShown))
        {
            CancelPendingHide();
            return;
        }

        // Stop followed by Start restarts the full 2.5 s interval, rather than keeping the time
        // already elapsed.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    public void OnMouseLeave()
    {
        // Clearing the flag first means RequestHide always restarts the countdown when the pointer
        // leaves the window.
        _wasChromeInteractionActive = false;
        RequestHide();
    }

    private void UpdateHideCooldown(bool isChromeInteractionActive)
    {
        if (isChromeInteractionActive)
        {
            // While the pointer is on chrome, no hide is pending at all.
            _wasChromeInteractionActive = true;
            CancelPendingHide();
            return;
        }

        // The countdown restarts only when leaving chrome or when no timer is running. Example:
        // leave the sidebar at t=0 and the timer restarts; further moves over the canvas at t=1 s
        // don't push it back, so the tick comes at 2.5 s.
        var leftChromeInteraction = _wasChromeInteractionActive;
        _wasChromeInteractionActive = false;
        if (leftChromeInteraction || !_hideTimer.IsEnabled)
        {
            RequestHide();
        }
    }

    private void CancelPendingHide()
    {
        _hideTimer.Stop();
    }

    internal TimeSpan HideDelayForDiagnostics => HideDelay;

    internal bool IsHidePendingForDiagnostics => _hideTimer.IsEnabled;

    internal void UpdateHideCooldownForDiagnostics(bool isChromeInteractionActive)
    {
        UpdateHideCooldown(isChromeInteractionActive);
    }

    private void HideTimerTick()
    {
        // The timer is one-shot; a new countdown needs another RequestHide.
        _hideTimer.Stop();
        if (!HasAnyAutoHideMode)
        {
            return;
        }

        // The pointer is read again at tick time, because it may have moved since the last mouse
        // event.
        var screenPosition = Mouse.GetPosition(_window);
        var viewportPosition = Mouse.GetPosition(_window.ViewportOverlayHost);
        // The hide tests mirror the reveal tests in OnPreviewMouseMove with the opposite
        // comparisons, so an element whose hot zone still holds the pointer stays up.
        if (IsTopBarMode &&
            !IsTopBarInteractionActive() &&
            screenPosition.Y > HotZone)
        {
            HideTopBar();
        }

        if (IsDocumentTabsMode &&
            !IsDocumentTabsInteractionActive() &&
            !IsPointerNearDocumentTabs(viewportPosition))
        {
            HideDocumentTabs();
        }

        if (IsSidebarMode &&
            !IsSidebarInteractionActive() &&
            screenPosition.X < _window.ActualWidth - HotZone)
        {
            HideSidebar();
        }

        // The tool rail and status bar also check pinning, because a tool may have become active
        // during the countdown.
        if (IsToolRailMode &&
            !ShouldPinToolChrome &&
            !IsToolRailInteractionActive() &&
            !IsPointerNearToolRailEdge(viewportPosition))
        {
            HideToolRail();
        }

        if (!ShouldPinStatusBar &&
            IsStatusBarMode &&
            !IsStatusBarInteractionActive() &&
            screenPosition.Y < _window.ActualHeight - HotZone)
        {
            HideStatusBar();
        }
    }

    /// <summary>
    /// Keyboard focus counts as interaction, so tabbing into the sidebar keeps it open even when
    /// the pointer is elsewhere.
    /// </summary>
    private bool IsSidebarInteractionActive()
        => _window.SidebarOpen?.IsMouseOver == true ||
           _window.SidebarOpen?.IsKeyboardFocusWithin == true;

    /// <summary>
    /// The rail is busy when any of its floating sub-tool panels is hovered or any of its
    /// drop-downs is open, even though those hosts sit outside it.
    /// </summary>
    private bool IsToolRailInteractionActive()
        => _window.ToolRailHost?.IsMouseOver == true ||
           _window.PenSubToolHost?.IsMouseOver == true ||
           _window.SnipSubToolHost?.IsMouseOver == true ||
           _window.TextSubToolHost?.IsMouseOver == true ||
           _window.ParentSubToolHost?.IsMouseOver == true ||
           _window.ShapePaletteHost?.IsMouseOver == true ||
           _window.ShapeToolButton?.IsDropDownOpen == true ||
           _window.IconToolButton?.IsDropDownOpen == true ||
           _window.InteractiveToolButton?.IsDropDownOpen == true;

    /// <summary>
    /// Hover is tested on the auto-hide host, and focus on the bar inside it.
    /// </summary>
    private bool IsStatusBarInteractionActive()
        => _window.StatusBarAutoHideHost?.IsMouseOver == true ||
           _window.MainStatusBar?.IsKeyboardFocusWithin == true;

    private bool IsTopBarInteractionActive()
        => _window.ShellCommandBar?.IsMouseOver == true ||
           _window.ShellCommandBar?.IsKeyboardFocusWithin == true;

    /// <summary>
    /// Mouse capture keeps the tabs up during a drag that leaves their bounds, and an open tab
    /// popup keeps them up as well.
    /// </summary>
    private bool IsDocumentTabsInteractionActive()
        => _window.DocumentTabsHost?.IsMouseOver == true ||
           _window.DocumentTabsHost?.IsMouseCaptureWithin == true ||
           _window.DocumentTabsHost?.IsKeyboardFocusWithin == true ||
           _window.DocumentTabsContent?.HasOpenTabPopup == true;

    private bool IsPointerNearDocumentTabs(Point point)
    {
        if (_window.ViewportOverlayHost == null || _window.DocumentTabsHost == null)
        {
            return false;
        }

        // Points outside the viewport overlay never count, so the window's own top band does not
        // reveal the tabs.
        if (point.X < 0 || point.Y < 0 ||
            point.X > _window.ViewportOverlayHost.ActualWidth ||
            point.Y > _window.ViewportOverlayHost.ActualHeight)
        {
            return false;
        }

        // Before the first measure, a 420 px strip width is assumed.
        var revealWidth = _window.DocumentTabsHost.ActualWidth > 0
            ? _window.DocumentTabsHost.ActualWidth
            : 420;
        // Example: a 300 px wide strip reveals for Y ≤ 12 and X ≤ 318 in viewport coordinates.
        return point.Y <= HotZone && point.X <= revealWidth + 18;
    }

    private bool IsPointerNearToolRailEdge(Point point)
    {
        if (_window.ViewportOverlayHost == null || _window.ToolRailHost == null)
        {
            return false;
        }

        if (point.X < 0 || point.Y < 0 ||
            point.X > _window.ViewportOverlayHost.ActualWidth ||
            point.Y > _window.ViewportOverlayHost.ActualHeight)
        {
            return false;
        }

        var left = _getToolRailLeft();
        var top = _getToolRailTop();
        var width = _window.ToolRailHost.ActualWidth > 0
            ? _window.ToolRailHost.ActualWidth
            : _window.ToolRailHost.Width;
        // An unmeasured rail is assumed to be 72 px tall.
        var height = _window.ToolRailHost.ActualHeight > 0
            ? _window.ToolRailHost.ActualHeight
            : 72;
        // 18 px of slack on each side of the rail's span; the X range is used for top and bottom
        // edges, the Y range for left and right edges.
        var inVerticalRange = point.X >= left - 18 && point.X <= left + width + 18;
        var inHorizontalRange = point.Y >= top - 18 && point.Y <= top + height + 18;

        // Example: with edge 0, top 100 and height 200, the pointer must have X ≤ 12 and Y between
        // 82 and 318.
        return _getToolRailEdge() switch
        {
            0 => point.X <= HotZone && inHorizontalRange,
            1 => point.X >= _window.ViewportOverlayHost.ActualWidth - HotZone && inHorizontalRange,
            2 => point.Y <= HotZone && inVerticalRange,
            3 => point.Y >= _window.ViewportOverlayHost.ActualHeight - HotZone && inVerticalRange,
            _ => false
        };
    }

    private void HideSidebar(bool immediate = false)
    {
        if (!IsSidebarMode || _window.SidebarOpen == null)
        {
            return;
        }

        // A hidden sidebar ignores hit tests so its peeking strip does not take canvas clicks.
        _sidebarShown = false;
        _window.SidebarOpen.IsHitTestVisible = false;
        SetVisibility(_window.SidebarRevealIndicator, Visibility.Visible);
        // A positive X moves the right-aligned panel right, past the window edge, leaving
        // SidebarPeek pixels in view.
        SetSidebarTransform(SidebarDockWidth - SidebarPeek, !immediate);
    }

    private void HideToolRail(bool immediate = false)
    {
        if (!IsToolRailMode || _window.ToolRailHost == null)
        {
            return;
        }

        _toolRailShown = false;
        // Unlike the other hidden elements, the rail stays hit-testable.
        _window.ToolRailHost.IsHitTestVisible = true;
        UpdateToolRailIndicatorChrome();
        SetVisibility(_window.ToolRailRevealIndicator, Visibility.Visible);

        var width = _window.ToolRailHost.ActualWidth > 0
            ? _window.ToolRailHost.ActualWidth
            : _window.ToolRailHost.Width;
        var height = _window.ToolRailHost.ActualHeight > 0
            ? _window.ToolRailHost.ActualHeight
            : 72;
        // Negative positions are clamped to 0 before computing how far the rail must travel.
        var left = Math.Max(0, _getToolRailLeft());
        var top = Math.Max(0, _getToolRailTop());
        var availableRight = Math.Max(0, _window.ViewportOverlayHost.ActualWidth - left - width);
        var availableBottom = Math.Max(0, _window.ViewportOverlayHost.ActualHeight - top - height);
        var verticalResidual = Math.Max(0, width - ToolRailPeek);
        var horizontalResidual = Math.Max(0, height - ToolRailPeek);
        // The rail is pushed past its edge until ToolRailPeek pixels remain. Example for edge 0
        // with left 40 and width 48: X = -40 - 40 = -80, which moves the span [40,88] to [-40,8].
        var offset = _getToolRailEdge() switch
        {
            0 => new Vector(-left - verticalResidual, 0),
            1 => new Vector(availableRight + verticalResidual, 0),
            2 => new Vector(0, -top - horizontalResidual),
            3 => new Vector(0, availableBottom + horizontalResidual),
            _ => new Vector(0, 0)
        };
        SetToolRailTransform(offset.X, offset.Y, !immediate);
    }

    private void ShowStatusBar()
    {
        if (!IsStatusBarMode || _window.StatusBarAutoHideHost == null || _window.MainStatusBar == null)
        {
            return;
        }

        CancelPendingHide();
        _statusBarShown = true;
        _window.MainStatusBar.IsHitTestVisible = true;
        SetVisibility(_window.StatusBarRevealIndicator, Visibility.Collapsed);
        SetStatusBarHeight(StatusBarDockHeight, true);
    }

    private void HideStatusBar(bool immediate = false)
    {
        if (!IsStatusBarMode || _window.StatusBarAutoHideHost == null || _window.MainStatusBar == null)
        {
            return;
        }

        _statusBarShown = false;
        _window.MainStatusBar.IsHitTestVisible = false;
        SetVisibility(_window.StatusBarRevealIndicator, Visibility.Visible);
        // The status bar hides by shrinking to its 6 px peek rather than by translation.
        SetStatusBarHeight(StatusBarPeek, !immediate);
    }

    private void HideTopBar(bool immediate = false)
    {
        if (!IsTopBarMode || _window.ShellCommandBar == null)
        {
            return;
        }

        _topBarShown = false;
        _window.ShellCommandBar.IsHitTestVisible = false;
        SetVisibility(_window.TopBarRevealIndicator, Visibility.Visible);
        // Content fades out while the bar shrinks, so the 5 px strip shows no clipped text.
        SetTopBarContentOpacity(0, !immediate);
        SetTopBarHeight(TopBarPeek, !immediate);
    }

    private void HideDocumentTabs(bool immediate = false)
    {
        if (!IsDocumentTabsMode || _window.DocumentTabsHost == null)
        {
            return;
        }

        _documentTabsShown = false;
        _window.DocumentTabsHost.IsHitTestVisible = false;
        SetVisibility(_window.DocumentTabsRevealIndicator, Visibility.Visible);
        SetOpacity(_window.DocumentTabsContent, 0, !immediate);

        var height = _window.DocumentTabsHost.ActualHeight > 0
            ? _window.DocumentTabsHost.ActualHeight
            : TopBarDockHeight;
        // The strip slides up by its height minus the peek. Example: 38 px tall gives Y = -31,
        // leaving 7 px; the Max keeps a short strip from moving down.
        SetDocumentTabsTransform(-Math.Max(0, height - DocumentTabsPeek), !immediate);
    }

    private void UpdateToolRailIndicatorChrome()
    {
        var indicator = _window.ToolRailRevealIndicator;
        if (indicator == null)
        {
            return;
        }

        // Left and right edges get a 4×72 vertical bar; top and bottom edges get a 72×4 horizontal
        // one.
        var isVertical = _getToolRailEdge() is 0 or 1;
        indicator.Width = isVertical ? 4 : 72;
        indicator.Height = isVertical ? 72 : 4;
        indicator.HorizontalAlignment = _getToolRailEdge() switch
        {
            0 => HorizontalAlignment.Left,
            1 => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center
        };
        indicator.VerticalAlignment = _getToolRailEdge() switch
        {
            2 => VerticalAlignment.Top,
            3 => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center
        };
        // The negative margin is on the side facing the viewport interior; an unknown edge value
        // centres the indicator with no margin.
        indicator.Margin = _getToolRailEdge() switch
        {
            0 => new Thickness(0, 0, -8, 0),
            1 => new Thickness(-8, 0, 0, 0),
            2 => new Thickness(0, 0, 0, -8),
            3 => new Thickness(0, -8, 0, 0),
            _ => new Thickness(0)
        };
    }

    private void SetSidebarTransform(double x, bool animate)
    {
        SetTransform(_window.SidebarTransform, x, 0, animate);
    }

    private void SetToolRailTransform(double x, double y, bool animate)
    {
        // The rail and its four sub-tool panels receive the same offset, so the floating panels
        // travel with the rail.
        SetTransform(_window.ToolRailAutoHideTransform, x, y, animate);
        SetTransform(_window.PenSubToolAutoHideTransform, x, y, animate);
        SetTransform(_window.SnipSubToolAutoHideTransform, x, y, animate);
        SetTransform(_window.TextSubToolAutoHideTransform, x, y, animate);
        SetTransform(_window.ParentSubToolAutoHideTransform, x, y, animate);
    }

    private void SetStatusBarHeight(double height, bool animate)
    {
        if (_window.StatusBarAutoHideHost == null)
        {
            return;
        }

        if (!animate)
        {
            // The running animation is removed first; otherwise it would keep overriding the local
            // Height value.
            _window.StatusBarAutoHideHost.BeginAnimation(FrameworkElement.HeightProperty, null);
            _window.StatusBarAutoHideHost.Height = height;
            return;
        }

        // Height can be NaN (Auto), so the start falls back to the measured height.
        var start = ResolveAnimationStart(_window.StatusBarAutoHideHost.Height, _window.StatusBarAutoHideHost.ActualHeight);
        _window.StatusBarAutoHideHost.BeginAnimation(
            FrameworkElement.HeightProperty,
            CreateAnimation(start, height),
            HandoffBehavior.SnapshotAndReplace);
    }

    private void SetTopBarHeight(double height, bool animate)
    {
        if (_window.ShellCommandBar == null)
        {
            return;
        }

        if (!animate)
        {
            _window.ShellCommandBar.BeginAnimation(FrameworkElement.HeightProperty, null);
            _window.ShellCommandBar.Height = height;
            return;
        }

        var start = ResolveAnimationStart(_window.ShellCommandBar.Height, _window.ShellCommandBar.ActualHeight);
        _window.ShellCommandBar.BeginAnimation(
            FrameworkElement.HeightProperty,
            CreateAnimation(start, height),
            HandoffBehavior.SnapshotAndReplace);
    }

    private void SetDocumentTabsTransform(double y, bool animate)
    {
        SetTransform(_window.DocumentTabsAutoHideTransform, 0, y, animate);
    }

    private void SetTopBarContentOpacity(double opacity, bool animate)
    {
        SetOpacity(_window.ShellCommandBarPrimaryContent, opacity, animate);
        SetOpacity(_window.ShellCommandBarCaptionContent, opacity, animate);
    }

    private static void SetTransform(TranslateTransform? transform, double x, double y, bool animate)
    {
        if (transform == null)
        {
            return;
        }

        if (!animate)
        {
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            transform.X = x;
            transform.Y = y;
            return;
        }

        // The current X and Y include any running animation, so an interrupted slide resumes from
        // where it is on screen.
        var startX = transform.X;
        var startY = transform.Y;
        transform.BeginAnimation(TranslateTransform.XProperty, CreateAnimation(startX, x), HandoffBehavior.SnapshotAndReplace);
        transform.BeginAnimation(TranslateTransform.YProperty, CreateAnimation(startY, y), HandoffBehavior.SnapshotAndReplace);
    }

    private static void SetOpacity(UIElement? element, double opacity, bool animate)
    {
        if (element == null)
        {
            return;
        }

        if (!animate)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = opacity;
            return;
        }

        element.BeginAnimation(
            UIElement.OpacityProperty,
            CreateAnimation(element.Opacity, opacity),
            HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Example: Height NaN with ActualHeight 28 starts at 28; if both are non-finite the animation
    /// starts at 0.
    /// </summary>
    private static double ResolveAnimationStart(double current, double fallback)
    {
        if (!double.IsFinite(current))
        {
            return double.IsFinite(fallback) ? fallback : 0;
        }

        return current;
    }

    /// <summary>
    /// From is set explicitly, so every animation starts exactly at the value the caller resolved.
    /// </summary>
    private static DoubleAnimation CreateAnimation(double start, double target)
        => new()
        {
            From = start,
            To = target,
            Duration = new Duration(AnimationDuration),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

    /// <summary>
    /// Missing indicators are skipped, so every caller can pass optional elements without its own
    /// null check.
    /// </summary>
    private static void SetVisibility(UIElement? element, Visibility visibility)
    {
        if (element != null)
        {
            element.Visibility = visibility;
        }
    }
}
