/*
 * Holds the fields the window's partials share and the handlers that connect the main view model
 * to the window's chrome, workspace and outliner. OnVmPropertyChanged routes view model changes to
 * the auto-hide chrome controller and re-attaches outliner syncing when the board changes.
 * Workspace layout is saved through the view model and restored from the recovery or remembered
 * layout before the window placement is put back. Outliner selection flows both ways: board
 * changes are copied into the ListBox under a suppression flag, and a rubber band writes selection
 * to the board items in one batch before syncing the list again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Services;
using InRef.Shell;
using InRef.Systems.Boards.Application;
using InRef.Systems.Shell.Presentation;
using InRef.UI;
using InRef.ViewModels;
using InRef.Workspace;
using MediaColor = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace InRef;

/// <summary>
/// The window's own state: the view model and the controllers the constructor builds, the fields
/// the other partials share, the workspace layout save and restore, outliner selection sync and
/// rubber band, workspace focus and floating, a few board actions, and the Win32 calls.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Win32 values: -20 is the GWL_EXSTYLE index of the extended window style, 0x20 the
    /// WS_EX_TRANSPARENT extended style, MONITOR_DEFAULTTONEAREST makes MonitorFromWindow fall back
    /// to the nearest monitor, and 0x0024 is WM_GETMINMAXINFO.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
    private const int WM_GETMINMAXINFO = 0x0024;
    /// <summary>
    /// 0x7A is the Win32 virtual-key code of F11.
    /// </summary>
    private const uint VkF11 = 0x7A;
    /// <summary>
    /// A hot key registered with RegisterHotKey is removed by passing the same window and id to
    /// UnregisterHotKey.
    /// </summary>
    private const int ReferenceOverlayHotKeyId = 0x4952;

    private readonly MainViewModel _vm;
    private readonly bool _suppressUserWorkspaceState;
    private readonly WorkspaceChromeAutoHideController _autoHideChrome;
    private readonly DesktopUpdateCoordinator _desktopUpdates;
    private readonly VaultDockCoordinator _vaultDockCoordinator;
    private readonly WorkspaceFloatingWindowController _floatingWindowController;

    private HwndSource? _hwndSource;
    private bool _didInitializeWorkspaceLayout;
    private bool _didInitialWindowFit;

    private ToolRailSnapEdge _toolRailSnapEdge = ToolRailSnapEdge.Left;
    private bool _toolRailInitialized;
    private bool _toolRailPositionCustomized;
    private bool _attachedFlyoutDismissHandlersAttached;

    private DispatcherTimer? _collaborationCameraPublishTimer;
    private bool _collaborationCameraPublishPending;
    private bool _collaborationPresentationInitialized;
    private CollaborationSessionWindow? _collaborationWindow;
    private BoardCollaborationViewModel? _presentationCollaboration;
    private RemoteCameraMotion? _remoteCameraMotion;
    private bool _applyingFollowCamera;
    private Point? _followBreakOrigin;

    private ContextMenu? _openContextMenu;
    private string? _contextMenuKey;
    private FrameworkElement? _contextMenuOwner;
    private BoardContextTargetKind _preparedBoardContextTarget = BoardContextTargetKind.Canvas;
    private Point? _preparedBoardContextWorld;

    private bool _pendingCommandSearchTap;
    private bool _pendingCommandSearchUsedMouse;
    private DateTime _pendingCommandSearchDownUtc;

    private bool _isReferenceOverlayActive;
    private bool _referenceOverlayHotKeyRegistered;
    private bool _referenceOverlayPreviousTopmost;
    private int _referenceOverlayPreviousExtendedStyle;
    private Visibility _referenceOverlayPreviousCommandBarVisibility;
    private Visibility _referenceOverlayPreviousStatusBarVisibility;
    private Visibility _referenceOverlayPreviousConsoleVisibility;
    private Visibility _referenceOverlayPreviousDocumentTabsVisibility;
    private Visibility _referenceOverlayPreviousViewportOverlayVisibility;
    private Visibility _referenceOverlayPreviousSidebarVisibility;

    private Windows.OutlinerFilterWindow? _outlinerFilterWindow;
    private BoardViewModel? _outlinerSelectionBoard;
    private bool _suppressOutlinerSelectionChanged;
    private bool _outlinerDragArmed;
    private bool _outlinerDragShouldCollapseSelectionOnClick;
    private OutlinerRowViewModel? _outlinerDragRow;
    private Point _outlinerDragStart;
    private OutlinerRowViewModel? _outlinerDropPreviewRow;
    private OutlinerDropPlacement? _outlinerDropPreviewPlacement;
    private bool _outlinerRubberBandArmed;
    private bool _outlinerRubberBandActive;
    private bool _outlinerRubberBandAdditive;
    private Point _outlinerRubberBandStart;
    /// <summary>
    /// Starts as an empty set and is replaced by a fresh one on every arm and end, so the rubber
    /// band code never meets null.
    /// </summary>
    private HashSet<ImageItemViewModel> _outlinerRubberBandBaseline = new();

    private BoardViewModel? _sidebarContentBoard;
    private bool _sidebarHadContent;
    private DispatcherTimer? _sidebarContentRevealTimer;
    private long _sidebarRevealLastInputTick;

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.Board):
                AttachOutlinerSelectionBoard(_vm.Board);
                _autoHideChrome.UpdateSidebarLayout();
                break;
            // Several view model properties feed the same sidebar layout update, so they share one
            // case.
            case nameof(MainViewModel.IsSidebarOpen):
            case nameof(MainViewModel.HasOutlinerItems):
            case nameof(MainViewModel.IsVaultOpen):
                _autoHideChrome.UpdateSidebarLayout();
                break;
            case nameof(MainViewModel.IsOutlinerExpanded):
                UpdateOutlinerLayout();
                _autoHideChrome.UpdateSidebarLayout();
                break;
            case nameof(MainViewModel.IsStatusBarVisible):
                _autoHideChrome.UpdateStatusBarLayout();
                break;
            case nameof(MainViewModel.HasOpenBoards):
                _autoHideChrome.UpdateDocumentTabsLayout();
                break;
            case nameof(MainViewModel.HasActiveBoardTool):
                _autoHideChrome.UpdateActiveToolVisibility();
                break;
            case nameof(MainViewModel.IsAutoHideUiEnabled):
            case nameof(MainViewModel.IsRasterImageEditMode):
                _autoHideChrome.UpdateAllLayout();
                break;
            case nameof(MainViewModel.IsConsoleOpen):
                // Input priority runs after pending data binding, render and loaded work, so the
                // console is laid out before its command box takes focus; closing the console
                // focuses nothing.
                if (_vm.IsConsoleOpen && IsLoaded)
                {
                    Dispatcher.BeginInvoke(() => ConsolePanel.FocusCommand(), DispatcherPriority.Input);
                }
                break;
            default:
                // The per-element auto-hide switches share one prefix.
                if (e.PropertyName is { } name && name.StartsWith("AutoHide", StringComparison.Ordinal))
                {
                    _autoHideChrome.UpdateAllLayout();
                }
                break;
        }
    }

    private void PersistWorkspaceLayout()
    {
        try
        {
            // The current window placement is captured here and stored with the active workspace
            // layout.
            _vm.SaveActiveWorkspaceLayout(WorkspaceLayoutService.CaptureWindowPlacement(this));
        }
        catch (Exception ex)
        {
            // Failures are logged rather than rethrown, so the caller goes on regardless.
            AppLog.Warn("Workspace", "Saving the workspace layout failed.", ex);
        }
    }

    /// <summary>
    /// With restore turned on, the last-session recovery layout wins when startup recovery is on;
    /// otherwise the remembered layout is loaded, and one that cannot be read is quarantined. The
    /// startup policy runs before the layout is applied, then the saved window placement is put
    /// back.
    /// </summary>
    private void RestoreWorkspaceLayout()
    {
        if (!_vm.RestorePreviousWorkspaceLayout)
        {
            return;
        }

        try
        {
            // The recovery layout is only looked for when startup recovery is on; a null result
            // falls through to the remembered layout.
            WorkspaceLayoutSnapshot? layout = _vm.StartupWorkspaceRecoveryEnabled
                ? _vm.LayoutCoordinator.TryLoadRecoveryLayout()
                : null;
            if (layout is null)
            {
                // The id comes back normalized, and that normalized id is what a quarantine is
                // recorded under.
                if (_vm.LayoutCoordinator.TryLoadLayoutForRestore(
                        _vm.LayoutCoordinator.ActiveLayoutId,
                        out WorkspaceLayoutSnapshot? saved,
                        out string normalizedId,
                        out _,
                        out string? failureReason))
                {
                    layout = saved;
                }
                else if (!string.IsNullOrWhiteSpace(failureReason))
                {
                    _vm.LayoutCoordinator.QuarantineLayout(normalizedId, failureReason);
                    _vm.RefreshAvailableWorkspaceLayouts();
                    AppLog.Warn("Workspace", $"Workspace layout '{normalizedId}' was quarantined: {failureReason}");
                }
            }

            if (layout is null)
            {
                return;
            }

            // The startup policy may return a changed snapshot, and that result is what gets
            // restored.
            layout = WorkspaceStartupLayoutPolicy.PrepareForStartup(layout);
            if (_vm.RestoreWorkspaceLayout(layout))
            {
                // The window placement is only applied when the view model accepted the layout.
                ApplyWindowPlacement(layout.Window);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Workspace", "Restoring the workspace layout failed.", ex);
        }
    }

    private void ApplyWindowPlacement(WorkspaceWindowPlacement? placement)
    {
        if (placement is null)
        {
            return;
        }

        // NaN or non-positive sizes keep the current size; Left and Top only skip NaN, so negative
        // positions on monitors left of or above the primary one still apply.
        if (!double.IsNaN(placement.Width) && placement.Width > 0) Width = placement.Width;
        if (!double.IsNaN(placement.Height) && placement.Height > 0) Height = placement.Height;
        if (!double.IsNaN(placement.Left)) Left = placement.Left;
        if (!double.IsNaN(placement.Top)) Top = placement.Top;
        // The state text is parsed case-insensitively; an unknown value changes nothing, and
        // Minimized is never restored.
        if (Enum.TryParse(placement.WindowState, ignoreCase: true, out WindowState state) && state != WindowState.Minimized)
        {
            WindowState = state;
        }

        // ToggleFullscreen flips the mode, so it is only called when the saved mode differs from
        // the current one.
        if (placement.IsFullscreen != EditorWindowChrome.IsFullscreen(this))
        {
            EditorWindowChrome.ToggleFullscreen(this);
        }
    }

    private void OnOpenVaultClick(object sender, RoutedEventArgs e) => OpenLocalAssetLibrary();

    private void OnCodeBlockSubToolClick(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not bubble further; the board then gets keyboard focus
        // for the placement that has begun.
        e.Handled = true;
        _vm.BeginBoardItemPlacement(BoardItemPlacementKind.CodeBlock);
        Board?.Focus();
    }

    internal void SyncWorkspaceFloatingWindows()
    {
        // Run after any float or dock change so the floating windows match the workspace state,
        // and the vault dock refresh is queued rather than run at once.
        _floatingWindowController.SyncFromWorkspace();
        _vaultDockCoordinator.QueueRefresh();
    }

    private void OnFloatActiveWorkspaceItem(object sender, RoutedEventArgs e)
    {
        // The id compare ignores case, so "document.board" also takes the pop-out path.
        string itemId = _vm.ActiveWorkspaceItemId;
        // The board document floats as a window of its selected images rather than as a panel.
        if (string.Equals(itemId, "Document.Board", StringComparison.OrdinalIgnoreCase))
        {
            PopOutBoardWorkspace();
            return;
        }

        // FloatWorkspaceItem only runs when CanFloatActiveWorkspaceItem is true; either one
        // failing leaves a status message and no window sync.
        if (!_vm.CanFloatActiveWorkspaceItem || !_vm.FloatWorkspaceItem(itemId))
        {
            _vm.StatusText = "The active workspace item cannot float.";
            return;
        }

        SyncWorkspaceFloatingWindows();
        _vm.StatusText = "Floated " + itemId + ".";
    }

    private void OnDockActiveWorkspaceItem(object sender, RoutedEventArgs e)
    {
        string itemId = _vm.ActiveWorkspaceItemId;
        // Same pattern as floating: the dock call only runs when docking is allowed, and the
        // windows are only synced after it succeeds.
        if (!_vm.CanDockActiveWorkspaceItem || !_vm.DockWorkspaceItem(itemId))
        {
            _vm.StatusText = "The active workspace item is not floating.";
            return;
        }

        SyncWorkspaceFloatingWindows();
        _vm.StatusText = "Docked " + itemId + ".";
    }

    private void PopOutBoardWorkspace()
    {
        IReadOnlyList<ImageItemViewModel> items = BoardSelectionPopOutResolver.Resolve(_vm.Board);
        // An empty resolution stops here with a hint; a false result from ShowBoardSelection below
        // leaves the status text unchanged.
        if (items.Count == 0)
        {
            _vm.StatusText = "Select at least one visible image to pop out.";
            return;
        }

        if (_floatingWindowController.ShowBoardSelection(_vm.Board, items, _vm.ActiveBoardTab.Title))
        {
            _vm.StatusText = items.Count == 1 ? "Popped out 1 image." : $"Popped out {items.Count} images.";
        }
    }

    private void FocusWorkspaceSurface(string surfaceId)
    {
        // The workspace item is only activated when the surface actually took focus; the status
        // shows the title, or the id when the title is blank.
        if (WorkspaceFocusNavigator.TryFocusSurface(this, surfaceId, out string? title))
        {
            _vm.ActivateWorkspaceItem(surfaceId);
            _vm.StatusText = "Focus: " + (string.IsNullOrWhiteSpace(title) ? surfaceId : title);
        }
    }

    private void FocusWorkspaceSurfaceCycle(bool forward)
    {
        if (WorkspaceFocusNavigator.TryFocusNext(this, forward, out string? surfaceId, out string? title))
        {
            _vm.ActivateWorkspaceItem(surfaceId);
            _vm.StatusText = "Focus: " + (string.IsNullOrWhiteSpace(title) ? surfaceId : title);
        }
    }

    /// <summary>
    /// Follows the board's selection and outliner rows, so the outliner list shows what is selected
    /// on the canvas. Passing null detaches from the current board.
    /// </summary>
    private void AttachOutlinerSelectionBoard(BoardViewModel? board)
    {
        // Re-attaching the same board would subscribe the handlers twice, so it returns early.
        if (ReferenceEquals(_outlinerSelectionBoard, board))
        {
            return;
        }

        if (_outlinerSelectionBoard is not null)
        {
            _outlinerSelectionBoard.PropertyChanged -= OnOutlinerSelectionBoardPropertyChanged;
            _outlinerSelectionBoard.OutlinerRows.CollectionChanged -= OnOutlinerSelectionBoardRowsChanged;
        }

        _outlinerSelectionBoard = board;
        // The last synced set, any rubber band and any drop preview all belonged to the old board,
        // so they are reset before the new board is attached; notify is false so ending the band
        // requests no refresh.
        _lastSyncedOutlinerSelection = new HashSet<OutlinerRowViewModel>();
        EndOutlinerRubberBand(notify: false);
        ClearOutlinerDropPreview();
        if (board is null)
        {
            return;
        }

        board.PropertyChanged += OnOutlinerSelectionBoardPropertyChanged;
        board.OutlinerRows.CollectionChanged += OnOutlinerSelectionBoardRowsChanged;
        // One sync on attach so the list shows the new board's selection at once.
        SyncOutlinerSelectionFromBoard(ensureVisible: false);
    }

    private void OnOutlinerSelectionBoardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection-related property changes trigger a sync; any other board property is
        // ignored.
        if (e.PropertyName is nameof(BoardViewModel.SelectionCount)
            or nameof(BoardViewModel.SelectedItem)
            or nameof(BoardViewModel.SelectedOutlinerRow))
        {
            SyncOutlinerSelectionFromBoard(ensureVisible: false);
        }
    }

    /// <summary>
    /// Each collection change queues its own sync at Background priority, which runs after Input
    /// and Render work, and the sync returns while the board reports IsRebuildingOutliner.
    /// </summary>
    private void OnOutlinerSelectionBoardRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Rows are rebuilt as a batch; the list is synced once the rebuild has settled.
        Dispatcher.BeginInvoke(() => SyncOutlinerSelectionFromBoard(ensureVisible: false), DispatcherPriority.Background);
    }

    private void SyncOutlinerSelectionFromBoard(bool ensureVisible)
    {
        // Returns with no list, no board, while this code is writing the list's selection, or
        // while the outliner rows are being rebuilt.
        if (OutlinerList is not ListBox list || _outlinerSelectionBoard is not { } board ||
            _suppressOutlinerSelectionChanged || board.IsRebuildingOutliner)
        {
            return;
        }

        // Selected rows are taken in OutlinerRows order, so the list's selection and the fallback
        // scroll anchor follow the outliner's order.
        List<OutlinerRowViewModel> selectedRows = board.OutlinerRows.Where(row => row.Item.IsSelected).ToList();
        HashSet<OutlinerRowViewModel> target = new(selectedRows);
        // The list is only rewritten when the sets differ, which avoids clearing and refilling an
        // already correct selection.
        if (!target.SetEquals(list.SelectedItems.OfType<OutlinerRowViewModel>()))
        {
            // The flag stays set while SelectedItems is written, so a sync reached during that
            // write returns at once; the finally block clears it even if the write throws.
            _suppressOutlinerSelectionChanged = true;
            try
            {
                list.SelectedItems.Clear();
                foreach (OutlinerRowViewModel row in selectedRows)
                {
                    list.SelectedItems.Add(row);
                }
            }
            finally
            {
                _suppressOutlinerSelectionChanged = false;
            }
        }

        // Recorded even when the list was already correct.
        _lastSyncedOutlinerSelection = target;
        // Scrolls to the board's selected outliner row, else to the last selected row in outliner
        // order; with nothing selected there is no scroll.
        if (ensureVisible && (board.SelectedOutlinerRow ?? selectedRows.LastOrDefault()) is { } anchor)
        {
            list.ScrollIntoView(anchor);
        }
    }

    private static OutlinerRowViewModel? GetOutlinerRowFromSource(object originalSource)
        => GetOutlinerContainerFromSource(originalSource)?.DataContext as OutlinerRowViewModel;

    private static ListBoxItem? GetOutlinerContainerFromSource(object originalSource)
        => originalSource is DependencyObject source ? FindAncestor<ListBoxItem>(source) : null;

    /// <summary>
    /// Buttons, toggles, text boxes and scroll bars inside the outliner keep their own clicks, so a
    /// press on them neither arms a row drag nor a rubber band.
    /// </summary>
    private bool IsOutlinerInteractiveHit(object originalSource)
    {
        // The walk stops at OutlinerList, so controls around the list never count as hits inside
        // it.
        for (DependencyObject? current = originalSource as DependencyObject;
             current is not null && !ReferenceEquals(current, OutlinerList);
             current = GetVisualOrLogicalParent(current))
        {
            // ButtonBase also covers toggle buttons, check boxes and radio buttons.
            if (current is ButtonBase or TextBoxBase or ScrollBar or Thumb or ComboBox)
            {
                return true;
            }
        }

        return false;
    }

    private void ArmOutlinerRubberBand(Point start, OutlinerRowViewModel? pressedRow, bool additive)
    {
        // Arming only records the start; the band becomes active in BeginOutlinerRubberBand.
        _outlinerRubberBandArmed = true;
        _outlinerRubberBandActive = false;
        _outlinerRubberBandStart = start;
        // Example: with A selected and a band over B, an additive band ends with A and B selected,
        // a plain band with B only.
        _outlinerRubberBandAdditive = additive;
        // An additive band keeps what was selected before it; a plain band starts from nothing.
        _outlinerRubberBandBaseline = additive && _outlinerSelectionBoard is { } board
            ? board.Items.Where(item => item.IsSelected).ToHashSet()
            : new HashSet<ImageItemViewModel>();
    }

    private void BeginOutlinerRubberBand()
    {
        if (OutlinerList is null)
        {
            return;
        }

        // Capturing the mouse keeps move and release events coming to the list while the pointer
        // leaves it.
        _outlinerRubberBandArmed = false;
        _outlinerRubberBandActive = true;
        OutlinerList.CaptureMouse();
        OutlinerSelectionRect.Visibility = Visibility.Visible;
    }

    private void UpdateOutlinerSelectionRect(Point current)
    {
        // Rect built from two points puts X and Y at the smaller coordinates, so dragging up or
        // left still gives a positive size: start (50, 40) and current (20, 10) give X 20, Y 10,
        // width 30, height 30.
        Rect band = new(_outlinerRubberBandStart, current);
        Canvas.SetLeft(OutlinerSelectionRect, band.X);
        Canvas.SetTop(OutlinerSelectionRect, band.Y);
        OutlinerSelectionRect.Width = band.Width;
        OutlinerSelectionRect.Height = band.Height;
    }

    private void ApplyOutlinerRubberBandSelection(Point current)
    {
        if (OutlinerList is null || _outlinerSelectionBoard is not { } board)
        {
            return;
        }

        Rect band = new(_outlinerRubberBandStart, current);
        HashSet<ImageItemViewModel> selected = new(_outlinerRubberBandBaseline);
        foreach (OutlinerRowViewModel row in board.OutlinerRows)
        {
            // Rows without a generated container, such as rows virtualized out of view, hidden
            // rows and unselectable rows are never added by the band.
            if (OutlinerList.ItemContainerGenerator.ContainerFromItem(row) is not ListBoxItem container ||
                !container.IsVisible || IsOutlinerRowUnselectable(row))
            {
                continue;
            }

            // Container bounds are transformed into OutlinerList's coordinates, which the band's
            // points must also be in.
            Rect bounds = container.TransformToAncestor(OutlinerList)
                .TransformBounds(new Rect(0, 0, container.ActualWidth, container.ActualHeight));
            if (bounds.IntersectsWith(band))
            {
                selected.Add(row.Item);
            }
        }

        // The flag blocks list-driven selection handling while board items change; the batch
        // groups every IsSelected write into one selection update.
        _suppressOutlinerSelectionChanged = true;
        try
        {
            using (board.BeginSelectionUpdateBatch())
            {
                // Every board item is written, so items outside both the band and the baseline are
                // deselected, including rows scrolled out of view.
                foreach (ImageItemViewModel item in board.Items)
                {
                    item.IsSelected = selected.Contains(item);
                }
            }
        }
        finally
        {
            _suppressOutlinerSelectionChanged = false;
        }

        // The list is synced once after the batch rather than once per item.
        SyncOutlinerSelectionFromBoard(ensureVisible: false);
    }

    private void EndOutlinerRubberBand(bool notify)
    {
        // Captured before the reset so the release and refresh below still know whether a band was
        // dragged.
        bool wasActive = _outlinerRubberBandActive;
        _outlinerRubberBandArmed = false;
        _outlinerRubberBandActive = false;
        _outlinerRubberBandAdditive = false;
        _outlinerRubberBandBaseline = new HashSet<ImageItemViewModel>();
        if (OutlinerSelectionRect is not null)
        {
            OutlinerSelectionRect.Visibility = Visibility.Collapsed;
        }

        // Capture is only released when the band was active and the list still holds it.
        if (wasActive && OutlinerList is not null && OutlinerList.IsMouseCaptured)
        {
            OutlinerList.ReleaseMouseCapture();
        }

        // Only a band that was actually dragged requests a refresh; one that was only armed does
        // not.
        if (notify && wasActive)
        {
            RefreshOutlinerSelectionState();
        }
    }

    /// <summary>
    /// Folders live only in the outliner, so a selection of folders alone has nothing to duplicate
    /// on the board.
    /// </summary>
    private bool HasSelectedDuplicableBoardItems()
        => _vm.Board.Items.Any(item => item.IsSelected && !OutlinerItemKinds.IsFolder(item.Kind));

    private void DuplicateSelectedBoardItems()
    {
        if (!HasSelectedDuplicableBoardItems())
        {
            return;
        }

        // Copies are offset by 28 in each direction from the originals.
        _vm.DuplicateSelectionWithOffset(28d, 28d);
        _vm.PreferSelectionDetails();
    }

    /// <summary>
    /// Bakes the one rasterizable selected item into an image at the same place and replaces it.
    /// </summary>
    private void RasterizeSelectedItem()
    {
        // With no single rasterizable item, the view model's description of why is shown as
        // status.
        ImageItemViewModel? item = _vm.GetSingleRasterizableSelectionItem();
        if (item is null)
        {
            _vm.StatusText = _vm.GetRasterizeSelectionDescription();
            return;
        }

        // A failed rasterization or a null bitmap leaves the original item untouched.
        if (!Board.TryRasterizeItems(new[] { item }, out var bitmap, out Rect worldBounds) || bitmap is null)
        {
            _vm.StatusText = $"Could not rasterize {item.DisplayName}.";
            return;
        }

        // The new image is centred where the original was: bounds at (100, 50) sized 200 by 80
        // give a centre of (200, 90).
        Point center = new(worldBounds.X + (worldBounds.Width * 0.5), worldBounds.Y + (worldBounds.Height * 0.5));
        // The image is added before the original is removed, so when adding fails the original
        // stays on the board.
        ImageItemViewModel? image = _vm.AddBitmapAsImage(bitmap, center, item.DisplayName);
        if (image is null)
        {
            return;
        }

        // The name is read before Remove so the status message can still use it.
        string name = item.DisplayName;
        _vm.Board.Remove(item);
        _vm.Board.ReplaceSelectionWithSingleItem(image);
        _vm.PreferSelectionDetails();
        _vm.StatusText = $"Rasterized {name}.";
    }

    /// <summary>
    /// Argument order differs from the handler's: the model comes first, then the action id.
    /// </summary>
    private void InvokeSmartBoardContextAction(string actionId, BoardContextMenuModel model)
        => BoardContextMenuAction_OnClick(model, actionId);

    /// <summary>
    /// Eligible images are the selected, unlocked images that are neither missing nor unsupported,
    /// as the board context menu offers them.
    /// </summary>
    private List<ImageItemViewModel> GetEligibleSelectedImages()
        => _vm.Board.Items
            .Where(item => item.IsSelected
                && item.Kind == ImageItemViewModel.BoardObjectKind.Image
                && !_vm.Board.IsOutlinerEffectivelyLocked(item)
                && !item.IsMissing
                && !item.IsUnsupported)
            .ToList();

    private void SetSelectedImageTitlesVisible(bool visible)
    {
        // Status text is only set when at least one image changed; an empty selection changes
        // nothing and says nothing.
        List<ImageItemViewModel> images = GetEligibleSelectedImages();
        foreach (ImageItemViewModel image in images)
        {
            image.ImageTitleVisible = visible;
        }

        if (images.Count > 0)
        {
            _vm.StatusText = (visible ? "Showed" : "Hid") + (images.Count == 1 ? " 1 image title." : $" {images.Count} image titles.");
        }
    }

    private void AddBorderToSelectedImages()
    {
        // Only images without a frame are collected, so the count in the status message is the
        // number actually changed.
        List<ImageItemViewModel> images = GetEligibleSelectedImages().Where(image => !image.ImageFrameEnabled).ToList();
        foreach (ImageItemViewModel image in images)
        {
            image.ImageFrameEnabled = true;
        }

        if (images.Count > 0)
        {
            _vm.StatusText = images.Count == 1 ? "Added 1 border." : $"Added {images.Count} borders.";
        }
    }

    private void RemoveBorderFromSelectedImages()
    {
        // Only framed images are collected, so the count reports borders actually removed.
        List<ImageItemViewModel> images = GetEligibleSelectedImages().Where(image => image.ImageFrameEnabled).ToList();
        foreach (ImageItemViewModel image in images)
        {
            image.ImageFrameEnabled = false;
        }

        if (images.Count > 0)
        {
            _vm.StatusText = images.Count == 1 ? "Removed 1 border." : $"Removed {images.Count} borders.";
        }
    }

    /// <summary>
    /// A swatch button carries its colour in Tag, either as a Color or as text such as "#FF3B82F6".
    /// </summary>
    private static bool TryGetTagColor(object sender, out MediaColor color)
    {
        // Defaults to the zero colour so callers get a defined value whenever false is returned.
        color = default;
        switch ((sender as FrameworkElement)?.Tag)
        {
            case MediaColor tagged:
                color = tagged;
                return true;
            // A SolidColorBrush tag yields its colour; other brush types fall through to false.
            case System.Windows.Media.SolidColorBrush brush:
                color = brush.Color;
                return true;
            case string text when !string.IsNullOrWhiteSpace(text):
                try
                {
                    // Text is trimmed first, so padded values parse the same; a FormatException
                    // from an unreadable colour string returns false instead of escaping.
                    color = (MediaColor)System.Windows.Media.ColorConverter.ConvertFromString(text.Trim());
                    return true;
                }
                catch (FormatException)
                {
                    return false;
                }
            default:
                return false;
        }
    }

    private static bool TryGetTagDouble(object sender, out double value)
    {
        value = 0;
        switch ((sender as FrameworkElement)?.Tag)
        {
            // Only a boxed double matches here, so an int Tag such as 2 returns false.
            case double number:
                value = number;
                return true;
            case string text:
                // Invariant culture means "0.5" parses the same under any system locale; text that
                // does not parse returns false with value 0.
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            default:
                return false;
        }
    }

    /// <summary>
    /// Packs the channels into one word as alpha, red, green, blue from the high byte down: A 255,
    /// R 16, G 32, B 48 give 0xFF102030.
    /// </summary>
    private static uint ColorToArgb(MediaColor color)
        => ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;

    /// <summary>
    /// The inverse of ColorToArgb: each byte cast keeps the low eight bits after shifting, so
    /// 0xFF102030 gives back A 255, R 16, G 32, B 48.
    /// </summary>
    private static MediaColor ArgbToColor(uint argb)
        => MediaColor.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// The W entry points are the Unicode versions; these 32-bit calls take and return int.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    /// <summary>
    /// By the Win32 contract, the cbSize field of the MONITORINFO passed by ref must hold the
    /// structure's size before the call.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a hot-key registration failed, for
    /// example when the key combination is already taken.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
