/*
 * Builds the window's view model and shell coordinators, registers keyboard action handlers and
 * console commands, and hooks the window lifecycle so that setup runs once on Loaded and teardown
 * runs in a fixed order on closing and closed. It also places a draggable tool rail on the
 * viewport overlay canvas, snapping it to an edge or re-centring it when the viewport resizes.
 * Collaboration camera changes are batched through a timer and a pending flag, and any local
 * pointer, wheel or Escape input stops following a remote participant. A reference overlay mode
 * makes the window transparent, topmost and click-through, saving the previous chrome state in
 * fields that the exit path restores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using InRef.Overlays;
using InRef.Services;
using InRef.Controls;
using InRef.Systems.Shell.Presentation;
using InRef.Shell;
using System.Windows.Media;
using InRef.ViewModels;
using InRef.Workspace;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace InRef;

public partial class MainWindow : Window
{
    private readonly Dictionary<ComboBox, string> _textFontEditBaselines = new();
    private HashSet<OutlinerRowViewModel> _lastSyncedOutlinerSelection = new();
    /// <summary>
    /// Action-id maps use ordinal case-insensitive keys, so "File.Save" and "file.save" find the
    /// same handler; the main map receives every global entry as the same delegate instance, plus
    /// editing and creation actions that exist only there.
    /// </summary>
    private readonly Dictionary<string, Action> _mainKeyHandlers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Action> _mainGlobalKeyHandlers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The public constructor passes false for both flags, while the single-argument internal
    /// constructor passes true for createInitialBoard.
    /// </summary>
    public MainWindow() : this(false, false)
    {
    }

    internal MainWindow(bool suppressUserWorkspaceState) : this(suppressUserWorkspaceState, createInitialBoard: true)
    {
    }

    /// <summary>
    /// Named elements such as Board, ConsolePanel and DesktopUpdateButton exist only after
    /// InitializeComponent, so every coordinator that takes one is created after that call.
    /// </summary>
    internal MainWindow(bool suppressUserWorkspaceState, bool createInitialBoard)
    {
        _suppressUserWorkspaceState = suppressUserWorkspaceState;
        _vm = new MainViewModel(suppressUserWorkspaceState, createInitialBoard);
        InitializeComponent();
        DataContext = _vm;
        // The auto-hide controller gets delegates rather than values, so it reads the rail's
        // current position and snap edge each time it lays out.
        _autoHideChrome = new WorkspaceChromeAutoHideController(
            this,
            _vm,
            GetToolRailLeft,
            GetToolRailTop,
            () => (int)_toolRailSnapEdge);
        InitializeCollaborationPresentation();
        // The commit delegate lets the update coordinator flush the active raster stroke through
        // the same call the save shortcut uses.
        _desktopUpdates = new InRef.Shell.DesktopUpdateCoordinator(
            this,
            _vm,
            DesktopUpdateButton,
            () => Board?.CommitRasterStrokeBeforeSave(),
            suppressUserWorkspaceState);
        _vm.BoardCanvasInvalidateRequested += (_, _) => Board?.InvalidateVisual();

        // The vault dock and floating window controllers need each other; the lambda captures the
        // local and reads it only when invoked, so a call made before the next assignment throws
        // InvalidOperationException instead of using null.
        InRef.Shell.WorkspaceFloatingWindowController? floatingController = null;
        _vaultDockCoordinator = new InRef.Shell.VaultDockCoordinator(
            this,
            _vm,
            () => floatingController ??
                throw new InvalidOperationException("The floating workspace controller is not ready."));
        floatingController = new InRef.Shell.WorkspaceFloatingWindowController(
            this,
            _vm,
            _vaultDockCoordinator.TakeFloatingContent,
            _vaultDockCoordinator.ReturnFloatingContent);
        _floatingWindowController = floatingController;

        // Selection syncing is tied to the initial board here, and OnClosed passes null to detach
        // it.
        AttachOutlinerSelectionBoard(_vm.Board);

        _vm.FrameRequested += OnFrameRequested;
        _vm.IconPickerRequested += OnIconPickerRequested;

        // Logging is bound to the UI dispatcher before the first Info call.
        AppLog.Initialize(Dispatcher);
        AppLog.Info("UI", "MainWindow created.");
        var diagnostics = StartupDiagnostics.Run(Application.Current);
        _vm.Startup.ApplyDiagnostics(diagnostics);
        _vm.Startup.ApplyRuntimeSmoke(RuntimeRegressionSmokeRunner.LastReport);
        _mainGlobalKeyHandlers["app.toggle_console"] = _vm.ToggleConsolePanel;
        _mainGlobalKeyHandlers["app.toggle_fullscreen"] = () => ToggleFullscreen();
        _mainGlobalKeyHandlers["app.toggle_reference_overlay"] = () => ToggleReferenceOverlay();
        _mainGlobalKeyHandlers["app.focus_next_surface"] = () => FocusWorkspaceSurfaceCycle(forward: true);
        _mainGlobalKeyHandlers["app.focus_previous_surface"] = () => FocusWorkspaceSurfaceCycle(forward: false);
        _mainGlobalKeyHandlers["app.focus_command_bar"] = () => FocusWorkspaceSurface("Shell.CommandBar");
        // Each command is checked with CanExecute first, so the shortcut does nothing while the
        // command is disabled.
        _mainGlobalKeyHandlers["file.open"] = () =>
        {
            if (_vm.OpenCommand.CanExecute(null))
            {
                _vm.OpenCommand.Execute(null);
            }
        };
        // The save handler flushes the stroke even when SaveCommand then turns out to be disabled.
        _mainGlobalKeyHandlers["file.save"] = () =>
        {
            // Flush the active raster stroke into its layer before the
            // whole-board SaveCommand encodes its layers.
            Board?.CommitRasterStrokeBeforeSave();
            if (_vm.SaveCommand.CanExecute(null))
            {
                _vm.SaveCommand.Execute(null);
            }
        };
        // These entries copy the global delegates, so a shortcut behaves the same whichever map
        // resolves it.
        _mainKeyHandlers["app.toggle_console"] = _mainGlobalKeyHandlers["app.toggle_console"];
        _mainKeyHandlers["app.toggle_fullscreen"] = _mainGlobalKeyHandlers["app.toggle_fullscreen"];
        _mainKeyHandlers["app.toggle_reference_overlay"] = _mainGlobalKeyHandlers["app.toggle_reference_overlay"];
        _mainKeyHandlers["app.focus_next_surface"] = _mainGlobalKeyHandlers["app.focus_next_surface"];
        _mainKeyHandlers["app.focus_previous_surface"] = _mainGlobalKeyHandlers["app.focus_previous_surface"];
        _mainKeyHandlers["app.focus_command_bar"] = _mainGlobalKeyHandlers["app.focus_command_bar"];
        _mainKeyHandlers["file.open"] = _mainGlobalKeyHandlers["file.open"];
        _mainKeyHandlers["file.save"] = _mainGlobalKeyHandlers["file.save"];
        // From here on, entries are registered only in the main map.
        _mainKeyHandlers["app.command_search"] = () => OpenCommandSearch();
        _mainKeyHandlers["edit.copy_selection"] = () => _vm.CopySelectionToClipboard();
        _mainKeyHandlers["edit.paste"] = () => _vm.PasteFromClipboard();
        _mainKeyHandlers["edit.create_group"] = () =>
        {
            if (_vm.CreateGroupCommand.CanExecute(null))
            {
                _vm.CreateGroupCommand.Execute(null);
            }
        };
        _mainKeyHandlers["create.add_text"] = () =>
        {
            if (_vm.AddTextCommand.CanExecute(null))
            {
                _vm.AddTextCommand.Execute(null);
            }
        };
        _mainKeyHandlers["create.add_note"] = () =>
        {
            if (_vm.AddNoteCommand.CanExecute(null))
            {
                _vm.AddNoteCommand.Execute(null);
            }
        };
        _mainKeyHandlers["create.add_table"] = () =>
        {
            if (_vm.AddTableCommand.CanExecute(null))
            {
                _vm.AddTableCommand.Execute(null);
            }
        };
        _mainKeyHandlers["create.add_flow_box"] = () =>
        {
            if (_vm.AddShapeCommand.CanExecute(null))
            {
                _vm.AddShapeCommand.Execute(null);
            }
        };
        _mainKeyHandlers["create.add_icon"] = () =>
        {
            if (_vm.AddIconCommand.CanExecute(null))
            {
                _vm.AddIconCommand.Execute(null);
            }
        };
        _mainKeyHandlers["edit.parent_to_active"] = () =>
        {
            if (_vm.ParentToActiveCommand.CanExecute(null))
            {
                _vm.ParentToActiveCommand.Execute(null);
            }
        };
        _mainKeyHandlers["edit.clear_parent"] = () =>
        {
            if (_vm.ClearParentCommand.CanExecute(null))
            {
                _vm.ClearParentCommand.Execute(null);
            }
        };
        // The console gets the command catalog builder, a close callback, the action-id executor
        // and a fallback that runs a workspace surface action with a null argument.
        ConsoleEditorAdapter.Attach(
            ConsolePanel,
            _vm.BuildEditorCommandCatalog,
            () => _vm.IsConsoleOpen = false,
            TryExecuteActionId,
            actionId => ExecuteWorkspaceCommandSurfaceAction(actionId, null));
        ConsolePanel.RegisterCommand(DebugStatsOverlay.CreateConsoleCommand());
        // The command reports success once the self-test command has been executed; the individual
        // results are only logged.
        ConsolePanel.RegisterCommand(ConsoleCommandDefinition.NoArguments(
            "segtests", "Run the group segmentation self-tests; results are logged under SegmentationSelfTests.",
            () =>
            {
                _vm.RunSegmentationSelfTestsCommand.Execute(null);
                return ConsoleCommandResult.Ok("Segmentation self-tests ran.");
            }));
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
        PreviewMouseDown += OnPreviewMouseDown_CommandSearch;
        PreviewMouseMove += _autoHideChrome.OnPreviewMouseMove;
        MouseLeave += (_, _) => _autoHideChrome.OnMouseLeave();
        // Sizing and DPI setup wait for SourceInitialized, the point at which the window handle
        // exists.
        SourceInitialized += (_, _) => InitializeWindowSizingAndDpi();
        // Loaded can be raised more than once for a window, so the flag makes the layout bootstrap
        // run only on the first raise.
        Loaded += (_, _) =>
        {
            if (_didInitializeWorkspaceLayout)
            {
                return;
            }

            _didInitializeWorkspaceLayout = true;
            // Fitting and layout restore are skipped when user workspace state is suppressed, so
            // those windows keep the default layout.
            if (!_suppressUserWorkspaceState)
            {
                FitInitialWindowToWorkArea();
            }
            _autoHideChrome.UpdateAllLayout();
            UpdateOutlinerLayout();
            WorkspaceBootstrapService.LogDiscoveredSurfaces(this);
            // The snapshot composed from the visual tree is applied and the vault dock is prepared
            // before the saved layout is restored on top of them.
            var composition = WorkspaceCompositionService.ComposeFromVisualTree(this);
            _vm.ApplyWorkspaceSnapshot(composition);
            _vaultDockCoordinator.PrepareForLayoutRestore();
            if (!_suppressUserWorkspaceState)
            {
                RestoreWorkspaceLayout();
            }
            // If the restore leaves no active item, the board document becomes active.
            if (string.IsNullOrWhiteSpace(_vm.ActiveWorkspaceItemId))
            {
                _vm.ActivateWorkspaceItem("Document.Board");
            }

            _floatingWindowController.SyncFromWorkspace();
            _vaultDockCoordinator.Refresh();
            WorkspaceCompositionService.LogSnapshot(composition);
            // Deferred to Loaded priority so that measured sizes are available; forceDefault puts
            // the rail back at the centred left position.
            Dispatcher.BeginInvoke(() =>
            {
                RefreshToolRailPosition(forceDefault: true);
                _autoHideChrome.UpdateToolRailLayout();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        };

        // Subscribed last and removed at the start of OnClosing.
        _vm.PropertyChanged += OnVmPropertyChanged;
    }

    /// <summary>
    /// If the user declines closing the open boards, the close is cancelled before any teardown, so
    /// the window stays fully working. The overlay is exited before layout is persisted, so its
    /// collapsed chrome is restored first.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!BoardCloseGuard.ConfirmCloseAll(_vm, _vm.BoardTabs))
        {
            e.Cancel = true;
            return;
        }
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vaultDockCoordinator.BeginShutdown();
        _autoHideChrome.Stop();
        ExitReferenceOverlay(restoreWindowState: false);
        if (!_suppressUserWorkspaceState)
        {
            PersistWorkspaceLayout();
        }
        _floatingWindowController.Shutdown();
        base.OnClosing(e);
    }

    /// <summary>
    /// The update coordinator, stats overlay, collaboration presentation and outliner attachment
    /// are released before base.OnClosed; the floating controller, vault dock and view model are
    /// released after it.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _desktopUpdates.Dispose();
        DebugStatsOverlay.SetActive(false);
        DisposeCollaborationPresentation();
        AttachOutlinerSelectionBoard(null);
        base.OnClosed(e);
        _floatingWindowController.Dispose();
        _vaultDockCoordinator.Shutdown();
        _vm.Dispose();
    }

    /// <summary>
    /// Deferred so the rail is placed after the layout pass that produced the new size.
    /// </summary>
    private void OnViewportOverlayHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(() => RefreshToolRailPosition(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The host reserves 10 extra pixels for the scrollbar only when there is something to scroll:
    /// a ScrollableHeight of 120 gives a width of 62, and 0 gives 52.
    /// </summary>
    private void OnToolRailScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Keep the visible vertical scroller body clear of the rail/chevron.
        if (ToolRailHost is not null && ToolRailScrollViewer is not null)
        {
            ToolRailHost.Width = 52 + (ToolRailScrollViewer.ScrollableHeight > 0.1 ? 10 : 0);
        }

        // Before the window loads, only the width adjustment above runs.
        if (!IsLoaded)
        {
            return;
        }

        // A real vertical scroll, as opposed to a change in extent alone, closes item pickers and
        // reveals the rail; flyout placement is realigned in either case.
        if (Math.Abs(e.VerticalChange) > 0.01)
        {
            CloseBoardItemPickers();
            _autoHideChrome.ShowToolRail();
        }

        UpdateAttachedToolFlyoutPlacements();
    }

    /// <summary>
    /// A drag marks the position as customized, so later refreshes snap to the stored edge instead
    /// of re-centring. Each delta is added to the current position: left 14 with a horizontal
    /// change of 30 becomes 44.
    /// </summary>
    private void OnToolRailDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (ToolRailHost is null || ViewportOverlayHost is null || ViewportOverlayCanvas is null)
        {
            return;
        }

        _toolRailPositionCustomized = true;
        CloseBoardItemPickers();
        _autoHideChrome.ShowToolRail();
        RefreshToolRailCanvasSize();
        double left = GetToolRailLeft() + e.HorizontalChange;
        double top = GetToolRailTop() + e.VerticalChange;
        SetToolRailPosition(left, top);
    }

    private void OnToolRailDragCompleted(object sender, DragCompletedEventArgs e)
    {
        SnapToolRailToNearestEdge();
    }

    /// <summary>
    /// Does nothing until the overlay host has a non-zero size. The first call or a forced call
    /// puts the rail at x 14, vertically centred, snapped left and not customized. An uncustomized
    /// left-snapped rail is re-centred on every later refresh; any other rail is snapped to its
    /// stored edge.
    /// </summary>
    private void RefreshToolRailPosition(bool forceDefault = false)
    {
        if (ToolRailHost is null || ViewportOverlayHost is null || ViewportOverlayCanvas is null)
        {
            return;
        }

        if (ViewportOverlayHost.ActualWidth <= 0 || ViewportOverlayHost.ActualHeight <= 0)
        {
            return;
        }

        RefreshToolRailCanvasSize();
        if (forceDefault || !_toolRailInitialized)
        {
            double defaultTop = GetCenteredToolRailTop();
            SetToolRailPosition(14, defaultTop);
            _toolRailSnapEdge = ToolRailSnapEdge.Left;
            _toolRailInitialized = true;
            _toolRailPositionCustomized = false;
            UpdateToolRailChrome();
            return;
        }

        if (!_toolRailPositionCustomized && _toolRailSnapEdge == ToolRailSnapEdge.Left)
        {
            SetToolRailPosition(14, GetCenteredToolRailTop());
            return;
        }

        SnapToolRailToEdge(_toolRailSnapEdge);
    }

    /// <summary>
    /// Centres the rail vertically with a floor of 14: a host of 800 and a rail of 400 give 200,
    /// while a rail of 300 in a host of 320 gives 10, which is raised to 14.
    /// </summary>
    private double GetCenteredToolRailTop()
    {
        if (ToolRailHost is null || ViewportOverlayHost is null)
        {
            return 14;
        }

        return Math.Max(14, (ViewportOverlayHost.ActualHeight - ToolRailHost.ActualHeight) * 0.5);
    }

    /// <summary>
    /// The canvas is sized to the host so that canvas coordinates match the viewport.
    /// </summary>
    private void RefreshToolRailCanvasSize()
    {
        if (ViewportOverlayCanvas is null || ViewportOverlayHost is null)
        {
            return;
        }

        ViewportOverlayCanvas.Width = Math.Max(0, ViewportOverlayHost.ActualWidth);
        ViewportOverlayCanvas.Height = Math.Max(0, ViewportOverlayHost.ActualHeight);
        // Size the scrollable stack so its ScrollViewer scrolls when the
        // tool list overflows the overlay.
        if (ToolRailHost is not null)
        {
            // Leaves 28 pixels, the 14-pixel inset at top and bottom; a host of 600 gives a
            // MaxHeight of 572.
            ToolRailHost.MaxHeight = Math.Max(0, ViewportOverlayHost.ActualHeight - 28);
        }
    }

    /// <summary>
    /// Canvas.GetLeft returns NaN when no position has been set, so the default inset of 14 is used
    /// instead; GetToolRailTop below follows the same rule.
    /// </summary>
    private double GetToolRailLeft()
    {
        if (ToolRailHost is null)
        {
            return 14;
        }

        double left = Canvas.GetLeft(ToolRailHost);
        return double.IsNaN(left) ? 14 : left;
    }

    private double GetToolRailTop()
    {
        if (ToolRailHost is null)
        {
            return 14;
        }

        double top = Canvas.GetTop(ToolRailHost);
        return double.IsNaN(top) ? 14 : top;
    }

    /// <summary>
    /// Attaching the same instance again does nothing, which prevents double subscription.
    /// Otherwise the old handlers are removed, remote camera motion and the follow break origin are
    /// cleared, and the new instance's current viewport is queued for publishing at once.
    /// </summary>
    private void AttachCollaborationPresentation(BoardCollaborationViewModel? collaboration)
    {
        if (ReferenceEquals(_presentationCollaboration, collaboration))
        {
            return;
        }

        if (_presentationCollaboration is not null)
        {
            _presentationCollaboration.FollowTargetChanged -= OnCollaborationFollowTargetChanged;
            _presentationCollaboration.FollowedCameraChanged -= OnCollaborationFollowedCameraChanged;
        }
        _remoteCameraMotion?.Reset();

        _presentationCollaboration = collaboration;
        _followBreakOrigin = null;
        if (_presentationCollaboration is not null)
        {
            _presentationCollaboration.FollowTargetChanged += OnCollaborationFollowTargetChanged;
            _presentationCollaboration.FollowedCameraChanged += OnCollaborationFollowedCameraChanged;
            OnCollaborationViewportChanged(Board, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Viewport changes only set a pending flag and start the timer if it is idle, so many changes
    /// within one interval publish a single camera. Nothing is queued while a followed camera is
    /// being applied, which keeps a remote camera from being echoed back, or while following.
    /// </summary>
    private void OnCollaborationViewportChanged(object? sender, EventArgs e)
    {
        if (!_vm.IsCollaborationActive || _applyingFollowCamera ||
            _presentationCollaboration?.IsFollowing == true)
        {
            return;
        }

        _collaborationCameraPublishPending = true;
        DispatcherTimer? timer = _collaborationCameraPublishTimer;
        if (timer is not null && !timer.IsEnabled)
        {
            timer.Start();
        }
    }

    /// <summary>
    /// The timer is stopped on each tick so it fires once per batch. The conditions are checked
    /// again because collaboration or following may have changed during the interval.
    /// </summary>
    private void OnCollaborationCameraPublishTimerTick(object? sender, EventArgs e)
    {
        _collaborationCameraPublishTimer?.Stop();
        if (!_collaborationCameraPublishPending)
        {
            return;
        }

        _collaborationCameraPublishPending = false;
        if (!_vm.IsCollaborationActive || _applyingFollowCamera ||
            _presentationCollaboration?.IsFollowing == true)
        {
            return;
        }

        _vm.UpdateCollaborationCamera(Board.CaptureCollaborationCamera());
    }

    private void CancelPendingCollaborationCameraPublish()
    {
        _collaborationCameraPublishPending = false;
        _collaborationCameraPublishTimer?.Stop();
    }

    /// <summary>
    /// Events from a collaboration object other than the active tab's are ignored. The flag covers
    /// SetTarget so that viewport changes raised during it are not published, and finally clears it
    /// even if SetTarget throws; the motion helper is created on first use.
    /// </summary>
    private void OnCollaborationFollowedCameraChanged(
        object? sender,
        FollowedCameraChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, _vm.ActiveBoardTab.Collaboration))
        {
            return;
        }

        try
        {
            _applyingFollowCamera = true;
            (_remoteCameraMotion ??= new Systems.Shell.Presentation.RemoteCameraMotion(Board))
                .SetTarget(e.Camera);
        }
        finally
        {
            _applyingFollowCamera = false;
        }
    }

    /// <summary>
    /// The mouse position at the moment following starts becomes the origin for the break
    /// threshold, and the origin is cleared when following stops. A valid camera from the new
    /// participant is applied at once instead of waiting for its next change.
    /// </summary>
    private void OnCollaborationFollowTargetChanged(
        object? sender,
        CollaborationFollowTargetChangedEventArgs e)
    {
        _remoteCameraMotion?.Reset();

        _followBreakOrigin = e.NewParticipant is null ? null : Mouse.GetPosition(this);

        if (e.NewParticipant?.Camera is { } camera &&
            camera.IsValid)
        {
            OnCollaborationFollowedCameraChanged(
                sender,
                new FollowedCameraChangedEventArgs(e.NewParticipant, camera));
        }
    }

    /// <summary>
    /// Following stops once the pointer has moved 4 pixels from the origin, compared squared: an
    /// offset of (3,3) gives 18, which is at least 16, and stops following, while (2,3) gives 13
    /// and does not. With no origin yet, the first move only records one.
    /// </summary>
    private void OnCollaborationPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_presentationCollaboration?.IsFollowing != true)
        {
            return;
        }

        Point point = e.GetPosition(this);
        Point origin = _followBreakOrigin ?? (_followBreakOrigin = point).Value;
        Vector delta = point - origin;
        if (delta.LengthSquared >= 16)
        {
            _vm.StopFollowingCollaboration(
                CollaborationFollowChangeReason.LocalPointerMoved);
        }
    }

    /// <summary>
    /// Any mouse button press ends following, as does any wheel turn in the next handler.
    /// </summary>
    private void OnCollaborationPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_presentationCollaboration?.IsFollowing == true)
        {
            _vm.StopFollowingCollaboration(CollaborationFollowChangeReason.LocalInput);
        }
    }

    private void OnCollaborationPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_presentationCollaboration?.IsFollowing == true)
        {
            _vm.StopFollowingCollaboration(CollaborationFollowChangeReason.LocalInput);
        }
    }

    /// <summary>
    /// Escape is marked handled only when it actually stops following, so otherwise it reaches
    /// other handlers.
    /// </summary>
    private void OnCollaborationPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_presentationCollaboration?.IsFollowing == true && e.Key == Key.Escape)
        {
            _vm.StopFollowingCollaboration(CollaborationFollowChangeReason.LocalInput);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keeps at most one session window: a visible one is activated. The Closed handler clears the
    /// field only if it still refers to that window, so a closing older window cannot clear a newer
    /// one.
    /// </summary>
    private void OnCollaborationDialogRequested(object? sender, EventArgs e)
    {
        if (_collaborationWindow is { IsVisible: true })
        {
            _collaborationWindow.Activate();
            return;
        }

        var window = new CollaborationSessionWindow(_vm)
        {
            Owner = this
        };
        _collaborationWindow = window;
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_collaborationWindow, window))
            {
                _collaborationWindow = null;
            }
        };
        window.Show();
    }

    private void ToggleReferenceOverlay()
    {
        if (_isReferenceOverlayActive)
        {
            ExitReferenceOverlay(restoreWindowState: true);
            return;
        }

        EnterReferenceOverlay();
    }

    /// <summary>
    /// The diagnostic exit does not activate the window, focus the board or set the status text.
    /// </summary>
    internal void EnterReferenceOverlayForDiagnostics() => EnterReferenceOverlay();

    internal void ExitReferenceOverlayForDiagnostics() => ExitReferenceOverlay(restoreWindowState: false);

    /// <summary>
    /// True only when every change made by EnterReferenceOverlay is in effect at once, including
    /// the registered hotkey and the click-through style.
    /// </summary>
    internal bool IsReferenceOverlayActiveForDiagnostics =>
        _isReferenceOverlayActive &&
        Board.IsReferenceOverlayMode &&
        Topmost &&
        AllowsTransparency &&
        ReferenceEquals(Background, System.Windows.Media.Brushes.Transparent) &&
        ReferenceEquals(BoardViewportBorder.Background, System.Windows.Media.Brushes.Transparent) &&
        _referenceOverlayHotKeyRegistered &&
        HasReferenceOverlayClickThroughStyle() &&
        ShellCommandBar.Visibility == Visibility.Collapsed &&
        MainStatusBar.Visibility == Visibility.Collapsed &&
        DocumentTabsHost.Visibility == Visibility.Collapsed &&
        ViewportOverlayCanvas.Visibility == Visibility.Collapsed &&
        VaultDockHost.Visibility == Visibility.Collapsed &&
        SidebarColumn.Width.Value == 0;

    /// <summary>
    /// Returns false until the window handle exists; otherwise it tests the transparent bit in the
    /// extended style.
    /// </summary>
    private bool HasReferenceOverlayClickThroughStyle()
    {
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        return hwnd != IntPtr.Zero && (GetWindowLong(hwnd, GwlExStyle) & WsExTransparent) != 0;
    }

    /// <summary>
    /// The early return keeps a second entry from overwriting the saved values with overlay values.
    /// SetCurrentValue hides the chrome without replacing bindings, and the sidebar column width is
    /// not saved; on exit it is recomputed by the auto-hide controller.
    /// </summary>
    private void EnterReferenceOverlay()
    {
        if (_isReferenceOverlayActive)
        {
            return;
        }

        EditorOverlayCoordinator.CloseAll(this);
        _isReferenceOverlayActive = true;
        _referenceOverlayPreviousTopmost = Topmost;
        _referenceOverlayPreviousCommandBarVisibility = ShellCommandBar.Visibility;
        _referenceOverlayPreviousStatusBarVisibility = MainStatusBar.Visibility;
        _referenceOverlayPreviousConsoleVisibility = ConsolePanel.Visibility;
        _referenceOverlayPreviousDocumentTabsVisibility = DocumentTabsHost.Visibility;
        _referenceOverlayPreviousViewportOverlayVisibility = ViewportOverlayCanvas.Visibility;
        _referenceOverlayPreviousSidebarVisibility = SidebarOpen.Visibility;

        ShellCommandBar.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        MainStatusBar.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        ConsolePanel.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        DocumentTabsHost.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        ViewportOverlayCanvas.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        SidebarOpen.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        SidebarColumn.Width = new GridLength(0);
        _vaultDockCoordinator.SetDockHostSuppressed(true);
        Background = System.Windows.Media.Brushes.Transparent;
        BoardViewportBorder.Background = System.Windows.Media.Brushes.Transparent;
        Board.IsReferenceOverlayMode = true;
        Topmost = true;

        // The transparent extended style lets mouse input pass through to windows underneath. A
        // global Ctrl+Shift+F11 hotkey is registered because the window can no longer take clicks;
        // both steps need a window handle.
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            _referenceOverlayPreviousExtendedStyle = GetWindowLong(hwnd, GwlExStyle);
            SetWindowLong(hwnd, GwlExStyle, _referenceOverlayPreviousExtendedStyle | WsExTransparent);
            _referenceOverlayHotKeyRegistered = RegisterHotKey(
                hwnd,
                ReferenceOverlayHotKeyId,
                0x0002u | 0x0004u,
                VkF11);
        }

        Board.InvalidateVisual();
        // The status text depends on whether the hotkey was registered.
        _vm.StatusText = _referenceOverlayHotKeyRegistered
            ? "Reference Overlay active. Work in the app underneath; press Ctrl+Shift+F11 to return."
            : "Reference Overlay active. Alt+Tab to InRef and press Ctrl+Shift+F11 to return.";
    }

    /// <summary>
    /// The original extended style is put back and the hotkey is unregistered only when a handle
    /// exists; the registered flag is cleared in any case.
    /// </summary>
    private void ExitReferenceOverlay(bool restoreWindowState)
    {
        if (!_isReferenceOverlayActive)
        {
            return;
        }

        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            if (_referenceOverlayHotKeyRegistered)
            {
                UnregisterHotKey(hwnd, ReferenceOverlayHotKeyId);
            }

            SetWindowLong(hwnd, GwlExStyle, _referenceOverlayPreviousExtendedStyle);
        }

        _referenceOverlayHotKeyRegistered = false;
        Board.IsReferenceOverlayMode = false;
        Topmost = _referenceOverlayPreviousTopmost;
        Background = null;
        // Resource references rebind both backgrounds to the theme brush, so later theme changes
        // still apply.
        SetResourceReference(BackgroundProperty, "Brush.WindowBg");
        BoardViewportBorder.Background = null;
        BoardViewportBorder.SetResourceReference(Border.BackgroundProperty, "Brush.WindowBg");
        ShellCommandBar.SetCurrentValue(UIElement.VisibilityProperty, _referenceOverlayPreviousCommandBarVisibility);
        MainStatusBar.SetCurrentValue(UIElement.VisibilityProperty, _referenceOverlayPreviousStatusBarVisibility);
        ConsolePanel.SetCurrentValue(UIElement.VisibilityProperty, _referenceOverlayPreviousConsoleVisibility);
        DocumentTabsHost.SetCurrentValue(UIElement.VisibilityProperty, _referenceOverlayPreviousDocumentTabsVisibility);
        ViewportOverlayCanvas.SetCurrentValue(UIElement.VisibilityProperty, _referenceOverlayPreviousViewportOverlayVisibility);
        SidebarOpen.SetCurrentValue(UIElement.VisibilityProperty, _referenceOverlayPreviousSidebarVisibility);
        _isReferenceOverlayActive = false;
        // The overlay set the sidebar column width to 0 without saving it, so the auto-hide
        // controller recomputes it here.
        _autoHideChrome.UpdateSidebarLayout();
        _vaultDockCoordinator.SetDockHostSuppressed(false);
        SyncWorkspaceFloatingWindows();
        _vaultDockCoordinator.QueueRefresh();
        Board.InvalidateVisual();
        // Closing and diagnostics pass false, so they neither activate the window nor change the
        // status text.
        if (restoreWindowState)
        {
            Activate();
            Board.Focus();
            _vm.StatusText = "Reference Overlay closed.";
        }
    }

    /// <summary>
    /// 0x0312 is WM_HOTKEY; only the hotkey id registered by this window toggles the overlay.
    /// </summary>
    private void HandleReferenceOverlayHotKey(int message, IntPtr wParam)
    {
        if (message == 0x0312 && wParam.ToInt32() == ReferenceOverlayHotKeyId)
        {
            ToggleReferenceOverlay();
        }
    }
}
