/*
 * Runs an end-to-end check of the Vault panel's docking, floating and layout behaviour against a
 * real main window, triggered by a command-line switch. TryRunFromArgs builds an off-taskbar
 * MainWindow, then drives it step by step through the Vault toolbar button, workspace view-model
 * transitions and UI-scale changes. After each step it pumps the dispatcher to idle and checks
 * visual-tree geometry through the private helpers. Any failed Require throws, which stops the
 * sequence and writes a failure text file. A full pass instead writes a JSON report and PNG
 * screenshots into the output directory. Application shutdown mode, UI scale and user preferences
 * are saved first and restored on exit, so the run leaves the host application in its prior state.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Windows;
using InRef.Workspace;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Stateless harness whose only public entry point is TryRunFromArgs; every other member is a
/// helper for its assertions.
/// </summary>
public static class VaultDockingSmokeHarness
{
    /// <summary>
    /// The switch is matched case-insensitively anywhere in the argument list, and the argument
    /// after it may name the output directory.
    /// </summary>
    public const string CommandLineSwitch = "--vault-docking-smoke";

    /// <summary>
    /// Returns false only when the switch is absent; when present it runs the whole check and
    /// returns true whether the check passed or failed, so callers must read exitCode (0 on
    /// success, 1 on failure) to learn the result.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // Default exit code for the not-handled path, where the caller is expected to ignore it.
        exitCode = 0;
        // A null args array is replaced by an empty one here, so a null input gives index -1 and
        // returns false before args is dereferenced below.
        int switchIndex = Array.FindIndex(
            args ?? [],
            value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }

        // The token after the switch becomes the output directory unless it is missing or itself
        // starts with "--". For example, "--vault-docking-smoke out" resolves "out" against the
        // current directory, while "--vault-docking-smoke --other" falls back to the generated
        // diagnostics folder.
        string outputDirectory = switchIndex + 1 < args!.Length
            && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[switchIndex + 1])
                : global::InRef.Services.GeneratedArtifactPaths.Diagnostics("vault-docking-smoke");
        // The directory is created up front because both the success report and the failure text
        // are written into it.
        Directory.CreateDirectory(outputDirectory);

        // Declared outside the try so the finally block can close the window even when
        // construction or a later step throws.
        MainWindow? window = null;
        // Application.Current can be null when no WPF Application exists, so every use of app
        // below is null-guarded.
        Application? app = Application.Current;
        // Saving the previous shutdown mode lets the finally block put it back after the temporary
        // OnExplicitShutdown setting.
        ShutdownMode? originalShutdownMode = app?.ShutdownMode;
        // The current UI scale is saved because the run changes it to 1.0, 1.25 and 2.0. The
        // preference sandbox declared next is disposed only when the method returns, after the
        // finally block has run.
        double originalUiScale = global::InRef.Services.UiScaleService.Instance.UiScale;
        using IDisposable preferenceSandbox =
            global::InRef.Services.UserPreferencesService.PreserveCurrentForDiagnostics();
        try
        {
            if (app is not null)
            {
                // OnExplicitShutdown keeps the application alive while the harness opens and
                // closes the main and floating windows; under the other WPF modes, closing those
                // windows could end the process mid-run.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }

            // Forcing scale 1.0 without persisting makes the default width ranges in
            // AssertDockedChrome apply, whatever scale the user had configured.
            global::InRef.Services.UiScaleService.Instance.SetUiScale(1.0, persist: false);
            // The window is built without user workspace state or an initial board, so the
            // starting layout is fixed. It is placed 24 DIP inside the work area at 1600x900 and
            // is neither shown in the taskbar nor activated.
            window = new MainWindow(suppressUserWorkspaceState: true, createInitialBoard: false)
            {
                Width = 1600,
                Height = 900,
                Left = SystemParameters.WorkArea.Left + 24,
                Top = SystemParameters.WorkArea.Top + 24,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowInTaskbar = false,
                ShowActivated = false
            };
            window.Show();
            // Show only queues layout and binding work; pumping to ApplicationIdle lets it finish
            // before the DataContext and visual tree are inspected.
            WaitForDispatcherIdle(window.Dispatcher);

            // Every later model call goes through this view model, so a missing DataContext stops
            // the run immediately.
            InRef.ViewModels.MainViewModel viewModel =
                window.DataContext as InRef.ViewModels.MainViewModel
                ?? throw new InvalidOperationException("MainWindow did not expose its workspace view model.");
            // vaultPanel is kept as a live reference, and its IsOpen, IsVisible and
            // PresentationMode are re-read after each transition below.
            InRef.Workspace.WorkspacePanelState vaultPanel = viewModel.Workspace.FindPanelState("Panel.Vault")
                ?? throw new InvalidOperationException("Vault was not registered as a workspace panel.");
            // With no user workspace state, Vault must start closed and hidden; later toggle
            // checks depend on this starting point.
            Require(
                !vaultPanel.IsOpen &&
                !vaultPanel.IsVisible,
                "Vault should stay closed when restoring an older layout that has no Vault state.");
            // The button is found by automation id in the tool-rail visual tree. The as-cast also
            // rejects an element with that id that is not a Button.
            Button? vaultButton = FindByAutomationId(window.ToolRailHost, "ToolRail.Vault") as Button
                ?? throw new InvalidOperationException("The side action bar did not expose its Vault button.");

            // Raising ClickEvent directly exercises the button's click handling without real mouse
            // input. The three clicks that follow must alternate show, hide, show.
            vaultButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            // A synchronous layout pass is forced after showing the dock so later ActualWidth
            // reads see the docked size rather than zero.
            window.UpdateLayout();
            Require(IsVaultDocked(window), "The first side action-bar Vault click did not show the docked Vault.");
            vaultButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                !vaultPanel.IsOpen &&
                !vaultPanel.IsVisible &&
                !IsVaultDocked(window),
                "The second side action-bar Vault click did not hide the docked Vault.");
            vaultButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(IsVaultDocked(window), "The third side action-bar Vault click did not show the Vault again.");

            // Opening the library by content kind is the routed entry point; here the Image kind
            // must dock Vault and select the "images" filter.
            window.OpenLocalAssetLibrary(InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Image);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            // The view model is taken from the docked content's DataContext and kept, so later
            // steps can check by reference that the same instance survives float, dock and
            // restore.
            InRef.ViewModels.AssetLibrary.LocalAssetLibraryViewModel vaultViewModel =
                VaultViewModel(window)
                ?? throw new InvalidOperationException("Docked Vault did not expose its live view model.");
            Require(IsVaultDocked(window), "Vault did not mount in the main workspace.");
            Require(
                vaultPanel.PresentationMode == WorkspacePresentationMode.Docked,
                "Opening Vault did not set docked workspace presentation.");
            Require(
                string.Equals(vaultViewModel.SelectedFilter?.FilterId, "images", StringComparison.Ordinal),
                "Opening Vault for images did not select Images.");
            // Column 2 is the right-hand dock slot. It is where Vault lands when no side has been
            // chosen, and where it goes after docking to Shell.Vault.Right.
            AssertDockedChrome(window, expectedColumn: 2);
            // Exercises the source-filter dropdown while Vault is hosted in the main window, then
            // returns the filter to All sources.
            AssertHostedSourceFilterInteraction(window, vaultViewModel);

            // No dispatcher wait follows, so both the singleton identity and the retarget to
            // "brushes" must take effect synchronously inside OpenLocalAssetLibrary.
            window.OpenLocalAssetLibrary(InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Brush);
            Require(
                ReferenceEquals(vaultViewModel, VaultViewModel(window)),
                "Reopening Vault created a second view model instead of activating the singleton.");
            Require(
                string.Equals(vaultViewModel.SelectedFilter?.FilterId, "brushes", StringComparison.Ordinal),
                "The brush route did not retarget the existing Vault to Brushes.");

            // The failure message includes the panel and workspace float flags, so a rejected
            // transition shows which precondition blocked it.
            Require(
                viewModel.FloatWorkspaceItem("Panel.Vault"),
                $"Vault rejected a workspace float transition " +
                $"(open={vaultPanel.IsOpen}, visible={vaultPanel.IsVisible}, mode={vaultPanel.PresentationMode}, " +
                $"canFloat={vaultPanel.CanFloat}, workspaceCanFloat={viewModel.Workspace.CanFloatItem("Panel.Vault")}).");
            // Every model transition in this harness is followed by this sync and a dispatcher
            // wait, so floating host windows match the model before they are searched for.
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);

            // FindFloatingVaultWindow uses Single, so zero or duplicate Vault host windows both
            // throw here.
            WorkspaceFloatingHostWindow vaultFloatingWindow = FindFloatingVaultWindow();
            // The floating window must host the same content whose DataContext is the docked view
            // model instance; a rebuilt view model would fail the reference check.
            Require(
                ReferenceEquals(
                    (vaultFloatingWindow.HostedContent as FrameworkElement
                        ?? throw new InvalidOperationException(
                            "Floating Vault did not lease its real content to the tool window.")).DataContext,
                    vaultViewModel),
                "Floating Vault did not preserve the docked view model.");
            // Content that floats must also leave the main window's dock host empty or hidden.
            Require(!IsVaultDocked(window), "Vault remained mounted in the main window while floating.");

            // An arbitrary placement that differs from the window's own, so both the workspace
            // cache and the real window can be checked against it.
            var requestedPlacement = new WorkspaceWindowPlacement
            {
                Left = 210,
                Top = 130,
                Width = 910,
                Height = 640
            };
            // The placement is pushed through the view model, and the following sync must apply it
            // to the window without overriding it.
            viewModel.UpdateFloatingWorkspaceWindowPlacement(
                vaultFloatingWindow.WorkspaceWindowId,
                requestedPlacement);
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            WorkspaceFloatingWindowState vaultFloating = viewModel.Workspace.FindFloatingWindow(
                vaultFloatingWindow.WorkspaceWindowId)
                ?? throw new InvalidOperationException("The floating Vault had no cached workspace placement.");
            // The cached floating state must match every field within 0.1 DIP, which absorbs
            // floating-point rounding but no real drift.
            Require(
                Math.Abs(vaultFloating.Left - requestedPlacement.Left) < 0.1 &&
                Math.Abs(vaultFloating.Top - requestedPlacement.Top) < 0.1 &&
                Math.Abs(vaultFloating.Width - requestedPlacement.Width) < 0.1 &&
                Math.Abs(vaultFloating.Height - requestedPlacement.Height) < 0.1,
                "Updating the floating Vault placement left the workspace cache stale.");
            // The real window must also sit at the requested placement after the sync, with the
            // same 0.1 DIP tolerance.
            Require(
                Math.Abs(vaultFloatingWindow.Left - requestedPlacement.Left) < 0.1 &&
                Math.Abs(vaultFloatingWindow.Top - requestedPlacement.Top) < 0.1 &&
                Math.Abs(vaultFloatingWindow.Width - requestedPlacement.Width) < 0.1 &&
                Math.Abs(vaultFloatingWindow.Height - requestedPlacement.Height) < 0.1,
                "Refreshing the workspace snapped the floating Vault away from its requested placement.");

            // Moving and resizing the window directly simulates a user drag. Starting from
            // 210,130,910,640 this gives 247,159,884,622, and the next sync must keep those
            // bounds.
            vaultFloatingWindow.Left += 37;
            vaultFloatingWindow.Top += 29;
            vaultFloatingWindow.Width -= 26;
            vaultFloatingWindow.Height -= 18;
            WaitForDispatcherIdle(window.Dispatcher);
            // Bounds are read back from the window rather than computed, so any clamping applied
            // by WPF when setting them becomes the expected value.
            var expectedFloatingBounds = new Rect(
                vaultFloatingWindow.Left,
                vaultFloatingWindow.Top,
                vaultFloatingWindow.Width,
                vaultFloatingWindow.Height);
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                Math.Abs(vaultFloatingWindow.Left - expectedFloatingBounds.Left) < 0.1 &&
                Math.Abs(vaultFloatingWindow.Top - expectedFloatingBounds.Top) < 0.1 &&
                Math.Abs(vaultFloatingWindow.Width - expectedFloatingBounds.Width) < 0.1 &&
                Math.Abs(vaultFloatingWindow.Height - expectedFloatingBounds.Height) < 0.1,
                "Refreshing the workspace snapped the floating Vault back after a move or resize.");
            // The floating screenshot captures only the tool window, not the main window.
            SavePng(vaultFloatingWindow, Path.Combine(outputDirectory, "vault-floating.png"));

            // Captures the layout while Vault floats, to check it is recorded in exactly one
            // place.
            WorkspaceLayoutSnapshot floatingLayout = viewModel.CaptureWorkspaceLayout(WorkspaceLayoutService.CaptureWindowPlacement(window));
            // Vault must be absent from the root dock tree while it floats.
            Require(
                FindDockSurfaceHint(floatingLayout.Docking.Root, "Panel.Vault") is null,
                "Capturing a floating Vault duplicated it into the root dock tree.");
            // Exactly one captured floating window may contain Vault in its dock tree: zero means
            // it was lost, two means it was duplicated.
            Require(
                floatingLayout.Docking.FloatingWindows.Count(
                    floating => FindDockSurfaceHint(floating.Root, "Panel.Vault") is not null) == 1,
                "The captured layout did not contain exactly one floating Vault.");

            // The board is made active first so that the activation step below has something to
            // change.
            viewModel.ActivateWorkspaceItem("Document.Board");
            Require(
                string.Equals(viewModel.ActiveWorkspaceItemId, "Document.Board", StringComparison.OrdinalIgnoreCase),
                "The board could not be activated before the floating-window activation check.");
            // Window.OnActivated is protected, so reflection calls it to simulate activating the
            // floating window without taking real OS focus. If lookup fails, ?. skips the call and
            // the next Require reports the failure.
            typeof(Window).GetMethod(
                "OnActivated",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(vaultFloatingWindow, [EventArgs.Empty]);
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                string.Equals(viewModel.ActiveWorkspaceItemId, "Panel.Vault", StringComparison.OrdinalIgnoreCase),
                "Clicking the floating Vault did not activate it in the workspace model.");

            // The toolbar toggle must also work while Vault floats: one click both closes the
            // panel and removes its host window.
            vaultButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                !vaultPanel.IsOpen &&
                !vaultPanel.IsVisible &&
                !Application.Current.Windows
                    .OfType<WorkspaceFloatingHostWindow>()
                    .Any(candidate => string.Equals(
                        candidate.PrimaryItemId,
                        "Panel.Vault",
                        StringComparison.OrdinalIgnoreCase)),
                "The side action-bar Vault toggle did not hide the floating Vault window.");
            // After hiding a floating Vault, the next toggle brings it back docked, not floating.
            vaultButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(IsVaultDocked(window), "The side action-bar Vault toggle did not show Vault again after hiding its floating window.");
            Require(viewModel.FloatWorkspaceItem("Panel.Vault"), "Vault could not float again after the side action-bar toggle cycle.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            // The host window is looked up again because floating again may create a new window
            // instance.
            vaultFloatingWindow = FindFloatingVaultWindow();
            // A minimized floating window is used to check that a routed reopen restores it rather
            // than leaving it minimized.
            vaultFloatingWindow.WindowState = WindowState.Minimized;
            window.OpenLocalAssetLibrary(InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Brush);
            WaitForDispatcherIdle(window.Dispatcher);
            Require(vaultFloatingWindow.WindowState != WindowState.Minimized,
                "Reopening Vault did not restore its minimized floating window.");

            // These values are filled in by the Closing handler and appear only in the failure
            // message. Their starting values (not observed, open, -1) show in the message if
            // Closing never fired.
            bool closingObserved = false;
            bool panelOpenDuringClosing = true;
            int floatingCountDuringClosing = -1;
            vaultFloatingWindow.Closing += (_, _) =>
            {
                closingObserved = true;
                panelOpenDuringClosing = vaultPanel.IsOpen;
                floatingCountDuringClosing = viewModel.FloatingWorkspaceWindowCount;
            };
            // Closing the tool window directly, as the window's own close button would, must close
            // the workspace panel rather than dock it back.
            vaultFloatingWindow.Close();
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                !vaultPanel.IsOpen && !vaultPanel.IsVisible,
                $"Closing the floating Vault did not hide its workspace panel " +
                $"(closingObserved={closingObserved}, panelOpenDuringClosing={panelOpenDuringClosing}, " +
                $"floatingCountDuringClosing={floatingCountDuringClosing}, " +
                $"finalMode={vaultPanel.PresentationMode}, " +
                $"finalFloatingCount={viewModel.FloatingWorkspaceWindowCount}).");
            // Both the model's floating count and the live window list must be clear, so a later
            // sync cannot recreate the closed window.
            Require(
                viewModel.FloatingWorkspaceWindowCount == 0 &&
                !Application.Current.Windows
                    .OfType<WorkspaceFloatingHostWindow>()
                    .Any(candidate => string.Equals(
                        candidate.PrimaryItemId,
                        "Panel.Vault",
                        StringComparison.OrdinalIgnoreCase)),
                "Closing the floating Vault left state that reopened its tool window.");
            // After a floating close, reopening docks Vault in the right-hand column 2 and keeps
            // the singleton view model.
            window.OpenLocalAssetLibrary(InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Brush);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 2);
            Require(
                ReferenceEquals(vaultViewModel, VaultViewModel(window)),
                "Reopening a closed floating Vault replaced its singleton view model.");

            // Docking to the left edge is reached through a float first, matching how a floating
            // window is dropped on an edge.
            Require(viewModel.FloatWorkspaceItem("Panel.Vault"), "Vault could not float again after closing its first floating window.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                viewModel.DockWorkspaceItem("Panel.Vault", "Shell.Vault.Left"),
                "Vault rejected a left-edge dock transition.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(IsVaultDocked(window), "Vault did not return from the floating window.");
            Require(
                ReferenceEquals(vaultViewModel, VaultViewModel(window)),
                "Docking Vault back replaced its view model.");
            // Column 0 is the left-hand dock slot.
            AssertDockedChrome(window, expectedColumn: 0);

            // This left-docked snapshot is reused twice later to test layout restore. Single
            // requires exactly one Vault panel entry in it.
            WorkspaceLayoutSnapshot leftDockedLayout = viewModel.CaptureWorkspaceLayout(WorkspaceLayoutService.CaptureWindowPlacement(window));
            Require(
                string.Equals(
                    leftDockedLayout.Panels.Single(panel => string.Equals(panel.Id, "Panel.Vault", StringComparison.OrdinalIgnoreCase)).HostSurfaceId,
                    "Shell.Vault.Left",
                    StringComparison.OrdinalIgnoreCase),
                "The persisted Vault panel state did not retain the left dock side.");
            // Moves Vault back to the right so restoring the captured snapshot has a real side
            // change to apply.
            Require(viewModel.FloatWorkspaceItem("Panel.Vault"), "Vault rejected its second float transition.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                viewModel.DockWorkspaceItem("Panel.Vault", "Shell.Vault.Right"),
                "Vault rejected a right-edge dock transition.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 2);
            // Restoring the snapshot must move Vault back to the left. It is confirmed after the
            // font route below, once the dispatcher has run.
            Require(
                viewModel.RestoreWorkspaceLayout(leftDockedLayout),
                "The captured left-docked Vault layout could not be restored.");
            window.SyncWorkspaceFloatingWindows();

            // The Font route must keep the restored left side and retarget the same view model to
            // "fonts".
            window.OpenLocalAssetLibrary(InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Font);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 0);
            Require(
                ReferenceEquals(vaultViewModel, VaultViewModel(window)),
                "Layout restore replaced the live Vault view model.");
            Require(
                string.Equals(vaultViewModel.SelectedFilter?.FilterId, "fonts", StringComparison.Ordinal),
                "The font route did not retarget the restored Vault to Fonts.");
            // Dock width at 1600 DIP with no Outliner item, recorded for the report.
            double noSidebarWidth = window.VaultDockHost.ActualWidth;

            // At scale 1.25 the dock must still fit the default 500 to 661 DIP range while staying
            // on the left.
            global::InRef.Services.UiScaleService.Instance.SetUiScale(1.25, persist: false);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 0);
            SavePng(window, Path.Combine(outputDirectory, "vault-docked-left-125.png"));

            // Scale returns to 1.0 and the window shrinks to 980 DIP, so the dock must fall into
            // the narrower 350 to 430 DIP range.
            global::InRef.Services.UiScaleService.Instance.SetUiScale(1.0, persist: false);
            window.Width = 980;
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 0, minimumWidth: 350, maximumWidth: 430);
            double compactSidebarWidth = window.VaultDockHost.ActualWidth;
            SavePng(window, Path.Combine(outputDirectory, "vault-docked-compact.png"));

            // An in-memory 32x32 board item with an empty path, placed far from the origin. It
            // exists so the board has an item, which the Outliner checks below need as
            // HasOutlinerItems.
            var fixtureImage = new InRef.ViewModels.ImageItemViewModel(
                string.Empty,
                new Models.FileStamp(0, 0),
                32,
                32,
                useTiles: false,
                isMissing: false)
            {
                Name = "Vault dock sizing fixture",
                X = -50_000,
                Y = -50_000,
                Z = viewModel.Board.NextZ()
            };
            // Added without marking the board dirty or assigning a name; it is removed again
            // without marking dirty after the 2.0 scale checks.
            viewModel.Board.Add(fixtureImage, markDirty: false, autoAssignName: false);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(
                viewModel.IsSidebarOpen && viewModel.HasOutlinerItems,
                "The Vault-specific Outliner check did not establish real logical Outliner state.");

            // Float then dock right puts Vault in column 2, next to the right-hand Outliner, for
            // the edge-gap check.
            Require(
                viewModel.FloatWorkspaceItem("Panel.Vault"),
                "Vault rejected floating before the right-docked auto-hide edge-gap check.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                viewModel.DockWorkspaceItem("Panel.Vault", "Shell.Vault.Right"),
                "Vault rejected the right-docked auto-hide edge-gap check after floating.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 2, minimumWidth: 350, maximumWidth: 430);
            // With auto-hide on, an open Vault must hide the Outliner visually while leaving
            // IsSidebarOpen true.
            viewModel.Shell.AutoHideOutlinerWhileVaultOpen = true;
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            // The parent of the dock host is the layout grid whose width defines the right edge
            // being measured.
            FrameworkElement rootForAutoHideCheck =
                window.VaultDockHost.Parent as FrameworkElement
                ?? throw new InvalidOperationException("The auto-hidden Outliner check had no workspace layout root.");
            // When Vault is in column 2 its own right edge is measured; otherwise the board
            // viewport's is, since that element would then reach the right edge.
            Rect vaultBoundsForAutoHideCheck = BoundsIn(
                Grid.GetColumn(window.VaultDockHost) == 2
                    ? window.VaultDockHost
                    : window.BoardViewportBorder,
                rootForAutoHideCheck);
            // Gap between the root's right edge and the measured element. For example, root 980
            // and element right 980 give 0, which passes the 0.5 DIP limit.
            double autoHideEdgeGap = rootForAutoHideCheck.ActualWidth - vaultBoundsForAutoHideCheck.Right;
            // The Outliner must be collapsed, take no hit tests and have a zero-width column,
            // while staying logically open, and the right edge must leave no gap.
            Require(
                viewModel.IsVaultOpen &&
                viewModel.IsSidebarOpen &&
                window.SidebarOpen.Visibility == Visibility.Collapsed &&
                window.SidebarColumn.Width.Value == 0 &&
                window.SidebarColumn.ActualWidth <= 0.5 &&
                !window.SidebarOpen.IsHitTestVisible &&
                Math.Abs(vaultBoundsForAutoHideCheck.Right - rootForAutoHideCheck.ActualWidth) <= 0.5,
                "Opening the Vault did not presentation-hide the Outliner without changing its logical state or closing the right-edge gap " +
                $"(column={window.SidebarColumn.ActualWidth:0.###}, edge={autoHideEdgeGap:0.###}).");
            SavePng(window, Path.Combine(outputDirectory, "vault-outliner-auto-hidden.png"));
            // Closing Vault through the model, not the button, must bring the still logically open
            // Outliner back at its full width of at least 279 DIP.
            viewModel.SetWorkspacePanelOpen("Panel.Vault", false);
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(
                !viewModel.IsVaultOpen &&
                viewModel.IsSidebarOpen &&
                window.SidebarOpen.Visibility == Visibility.Visible &&
                window.SidebarColumn.ActualWidth >= 279,
                "Closing the Vault did not immediately restore the logically open Outliner.");
            SavePng(window, Path.Combine(outputDirectory, "vault-outliner-restored.png"));
            // Reopening Vault must collapse the Outliner again while auto-hide is still on.
            window.OpenLocalAssetLibrary(InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Font);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(window.SidebarOpen.Visibility == Visibility.Collapsed,
                "Reopening the Vault did not reapply Outliner suppression.");
            // The user closes the Outliner while it is suppressed; closing Vault afterwards must
            // respect that choice and not reopen it.
            viewModel.IsSidebarOpen = false;
            viewModel.SetWorkspacePanelOpen("Panel.Vault", false);
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(!viewModel.IsSidebarOpen &&
                window.SidebarOpen.Visibility == Visibility.Collapsed &&
                window.SidebarColumn.Width.Value == 0,
                "Closing the Vault forced an Outliner open after the user changed its logical state while suppressed.");
            // The Outliner is reopened and Vault shown before auto-hide is turned off, so the
            // Outliner must reappear even while Vault stays open.
            viewModel.IsSidebarOpen = true;
            window.OpenLocalAssetLibrary(InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Font);
            viewModel.Shell.AutoHideOutlinerWhileVaultOpen = false;
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(window.SidebarOpen.Visibility == Visibility.Visible &&
                window.SidebarColumn.ActualWidth >= 279,
                "Disabling Vault-specific Outliner hiding did not expose the real Outliner column.");
            // Auto-hide must also apply when Vault is open in a floating window, not only when
            // docked.
            Require(
                viewModel.FloatWorkspaceItem("Panel.Vault"),
                "Vault rejected floating for the right-edge layout-order check.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            viewModel.Shell.AutoHideOutlinerWhileVaultOpen = true;
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(
                viewModel.IsVaultOpen &&
                vaultPanel.PresentationMode == WorkspacePresentationMode.Floating &&
                window.SidebarOpen.Visibility == Visibility.Collapsed &&
                viewModel.IsSidebarOpen,
                "A floating open Vault did not suppress the main-window Outliner.");
            // Turning auto-hide off while Vault floats must show the Outliner column again.
            viewModel.Shell.AutoHideOutlinerWhileVaultOpen = false;
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            Require(
                window.SidebarOpen.Visibility == Visibility.Visible &&
                window.SidebarColumn.ActualWidth >= 279,
                "Disabling Vault-specific Outliner hiding did not restore the Outliner while Vault was floating.");
            // With the Outliner visible, the right-docked Vault must shrink to 350 to 390 DIP and
            // sit directly to its left.
            Require(
                viewModel.DockWorkspaceItem("Panel.Vault", "Shell.Vault.Right"),
                "Vault rejected the right-edge layout-order check.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 2, minimumWidth: 350, maximumWidth: 390);
            FrameworkElement rootForSidebarCheck =
                window.VaultDockHost.Parent as FrameworkElement
                ?? throw new InvalidOperationException("The Vault dock host had no layout root.");
            Rect vaultBoundsForSidebarCheck = BoundsIn(window.VaultDockHost, rootForSidebarCheck);
            Rect sidebarBoundsForSidebarCheck = BoundsIn(window.SidebarOpen, rootForSidebarCheck);
            // The Outliner's left edge minus Vault's right edge; a value within 0.5 DIP either way
            // means the two are touching.
            double sidebarGap = sidebarBoundsForSidebarCheck.Left - vaultBoundsForSidebarCheck.Right;
            Require(
                Math.Abs(sidebarGap) <= 0.5,
                $"The right-docked Vault was not immediately left of the far-right Outliner (gap {sidebarGap:0.###}).");
            SavePng(window, Path.Combine(outputDirectory, "vault-docked-right-sidebar.png"));

            // Vault returns to the left with the Outliner still open, so the compact width can be
            // recorded on that side.
            Require(
                viewModel.FloatWorkspaceItem("Panel.Vault"),
                "Vault rejected floating after the right-edge layout-order check.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                viewModel.DockWorkspaceItem("Panel.Vault", "Shell.Vault.Left"),
                "Vault rejected restoring the left dock after the right-edge layout-order check.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 0, minimumWidth: 350, maximumWidth: 390);
            double compactSidebarDockWidth = window.VaultDockHost.ActualWidth;
            SavePng(window, Path.Combine(outputDirectory, "vault-docked-compact-sidebar.png"));

            // At scale 2.0 in a 980 DIP window the dock must narrow to 100 to 130 DIP, with at
            // least 90 DIP of board left.
            global::InRef.Services.UiScaleService.Instance.SetUiScale(2.0, persist: false);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(
                window,
                expectedColumn: 0,
                minimumWidth: 100,
                maximumWidth: 130,
                minimumBoardWidth: 90);
            double compactDockWidth = window.VaultDockHost.ActualWidth;
            // The product page is checked at the narrowest dock, and its geometry object is
            // embedded in the report.
            object compactPageGeometry = AssertCompactProductPage(
                window,
                vaultViewModel,
                outputDirectory);
            SavePng(window, Path.Combine(outputDirectory, "vault-docked-compact-200.png"));

            // Scale, board fixture and window width are all reset so the following checks use the
            // default width range again.
            global::InRef.Services.UiScaleService.Instance.SetUiScale(1.0, persist: false);
            viewModel.Board.Remove(fixtureImage, markDirty: false);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            window.Width = 1600;
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 0);

            // An older saved layout is simulated by taking the Default preset and deleting its
            // Vault entry.
            WorkspaceLayoutSnapshot legacyDefaultLayout = viewModel.LayoutCoordinator.CreatePresetLayout("Default");
            legacyDefaultLayout.Panels.RemoveAll(panel =>
                string.Equals(panel.Id, "Panel.Vault", StringComparison.OrdinalIgnoreCase));
            // Restoring a layout with no Vault entry must leave Vault closed and its dock host not
            // visible.
            Require(viewModel.RestoreWorkspaceLayout(legacyDefaultLayout),
                "An older layout without Vault state could not be restored.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                !vaultPanel.IsOpen &&
                !vaultPanel.IsVisible &&
                window.VaultDockHost.Visibility != Visibility.Visible,
                "An older layout without Vault state left an open Vault behind.");
            // With no saved side, reopening Vault lands in the right-hand column 2.
            window.OpenLocalAssetLibrary(InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Font);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 2);
            Require(
                ReferenceEquals(vaultViewModel, VaultViewModel(window)),
                "Reopening Vault after a legacy layout replaced its singleton view model.");
            // Restores the left snapshot so the close-and-reopen step below starts from a left
            // dock.
            Require(
                viewModel.RestoreWorkspaceLayout(leftDockedLayout),
                "The left-docked layout could not be restored after the legacy-layout migration check.");
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 0);

            // Closing and reopening must keep the left side both on screen and in the captured
            // dock tree's surface hint.
            viewModel.SetWorkspacePanelOpen("Panel.Vault", false);
            window.SyncWorkspaceFloatingWindows();
            WaitForDispatcherIdle(window.Dispatcher);
            window.OpenLocalAssetLibrary(InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Font);
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 0);
            Require(
                string.Equals(
                    FindDockSurfaceHint(viewModel.CaptureWorkspaceLayout(WorkspaceLayoutService.CaptureWindowPlacement(window)).Docking.Root, "Panel.Vault"),
                    "Shell.Vault.Left",
                    StringComparison.OrdinalIgnoreCase),
                "Closing and reopening a left-docked Vault persisted a right-side dock tree.");

            SavePng(window, Path.Combine(outputDirectory, "vault-docked-left.png"));

            // Reference overlay mode must collapse the docked Vault, and leaving it must bring
            // Vault back on the left.
            window.EnterReferenceOverlayForDiagnostics();
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                window.VaultDockHost.Visibility == Visibility.Collapsed,
                "Reference Overlay left the docked Vault visible above other applications.");
            window.ExitReferenceOverlayForDiagnostics();
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();
            AssertDockedChrome(window, expectedColumn: 0);
            // Runs last because it checks only the static edge-snap calculation and needs no
            // window state.
            AssertEdgeSnapGeometry();

            // The report is reached only when every Require above passed, which is why Success and
            // the flags are written as constants; only widths, geometry and the final filter vary.
            string reportPath = Path.Combine(outputDirectory, "vault-docking-smoke-report.json");
            File.WriteAllText(
                reportPath,
                JsonSerializer.Serialize(new
                {
                    Success = true,
                    SingletonViewModelPreserved = true,
                    LegacyLayoutVaultState = "Hidden",
                    FilterRoutes = new[] { "Images", "Brushes", "Fonts" },
                    FloatingTransitions = new[]
                    {
                        "DockedRight", "Floating", "PlacementPreserved", "FloatingActivated",
                        "MinimizedRestored", "FloatingClosed", "ReopenedRight",
                        "Floating", "DockedLeft", "Floating", "DockedRight",
                        "RestoredLeft", "LegacyLayoutHidden", "ReopenedRight", "RestoredLeft",
                        "ClosedLeft", "ReopenedLeft", "OverlaySuppressed", "OverlayRestoredLeft"
                    },
                    OutlinerAutoHideObserved = new[] { "Left", "Right", "OutsideIgnored" },
                    NoSidebarWidthDip = noSidebarWidth,
                    CompactWidthDip = compactSidebarWidth,
                    CompactSidebarWidthDip = compactSidebarDockWidth,
                    Compact200WidthDip = compactDockWidth,
                    CompactProduct200 = compactPageGeometry,
                    RequiredActionsVisible = new
                    {
                        Source = true,
                        Cart = true,
                        LocalMenu = true,
                        Collapse = true,
                        TopBar = true,
                        Filters = true,
                        ProductPurchase = true
                    },
                    PreferredCategory = vaultViewModel.SelectedFilter?.FilterId,
                    Screenshots = new[]
                    {
                        "vault-floating.png",
                        "vault-docked-left.png",
                        "vault-docked-left-125.png",
                        "vault-docked-compact.png",
                        "vault-outliner-auto-hidden.png",
                        "vault-outliner-restored.png",
                        "vault-docked-right-sidebar.png",
                        "vault-docked-compact-sidebar.png",
                        "vault-docked-compact-product-200.png",
                        "vault-docked-compact-200.png"
                    }
                },
                new JsonSerializerOptions { WriteIndented = true }));
            exitCode = 0;
        }
        catch (Exception ex)
        {
            // Any exception, from a Require or elsewhere, is written with its stack trace, and the
            // run reports exit code 1.
            File.WriteAllText(
                Path.Combine(outputDirectory, "vault-docking-smoke-failure.txt"),
                ex.ToString());
            exitCode = 1;
        }
        finally
        {
            // Cleanup runs on both paths: scale is restored first, then the main window is closed
            // if still shown, then the shutdown mode is reset.
            global::InRef.Services.UiScaleService.Instance.SetUiScale(originalUiScale, persist: false);
            if (window?.IsVisible == true)
            {
                window.Close();
            }

            if (app is not null && originalShutdownMode.HasValue)
            {
                app.ShutdownMode = originalShutdownMode.Value;
            }
        }

        // True means the switch was handled, not that the check passed.
        return true;
    }

    /// <summary>
    /// Shared check for a docked Vault. The defaults (500 to 661 DIP wide, board at least 315 DIP)
    /// fit the 1600 DIP window at scale 1.0, and callers narrow them for compact or high-scale
    /// layouts. Beyond size and column, it checks that header actions fit, that a narrow fallback
    /// applies below 220 DIP, that window-only controls are absent, and that no second scale is
    /// applied.
    /// </summary>
    private static void AssertDockedChrome(
        MainWindow window,
        int expectedColumn,
        double minimumWidth = 500,
        double maximumWidth = 661,
        double minimumBoardWidth = 315)
    {
        // Visibility is checked first because the width and content checks below are meaningless
        // for a hidden host.
        Require(window.VaultDockHost.Visibility == Visibility.Visible, "The Vault dock host was not visible.");
        Require(
            Grid.GetColumn(window.VaultDockHost) == expectedColumn,
            $"Vault docked in column {Grid.GetColumn(window.VaultDockHost)} instead of {expectedColumn}.");
        // Both bounds are inclusive, so a dock exactly 661 DIP wide still passes the default
        // range.
        Require(
            window.VaultDockHost.ActualWidth >= minimumWidth &&
            window.VaultDockHost.ActualWidth <= maximumWidth,
            $"Vault dock width {window.VaultDockHost.ActualWidth:0.##} was outside the usable side-pane range.");
        Require(
            window.BoardViewportBorder.ActualWidth >= minimumBoardWidth,
            $"Docked Vault collapsed the usable board width to {window.BoardViewportBorder.ActualWidth:0.##}.");

        // The hosted content is the root from which every automation-id search below starts.
        if (window.VaultDockContentHost.Content is not DependencyObject content)
        {
            throw new InvalidOperationException("The dock host had no Vault content.");
        }

        var collapseButton = FindByAutomationId(content, "AssetLibrary.Collapse") as Button;
        // Ids of pop-out, dock, close and window caption controls, none of which may appear in the
        // docked content.
        string[] activeDuplicates =
        [
            "AssetLibrary.PopOut",
            "AssetLibrary.CloseDocked",
            "AssetLibrary.Dock",
            "Window.Close",
            "Window.MaxRestore",
            "Window.Fullscreen"
        ];
        Require(
            collapseButton is not null && collapseButton.Visibility == Visibility.Visible,
            "Docked Vault did not expose its collapse chevron.");
        // The top bar's width is the limit each header action must fit inside.
        var actionListTopBarForGeometry = FindByAutomationId(content, "AssetLibrary.TopBar") as FrameworkElement
            ?? throw new InvalidOperationException("Docked Vault had no top bar.");
        FrameworkElement? sourceActionForGeometry =
            FindByAutomationId(content, "AssetLibrary.SourceFilter") as FrameworkElement;
        FrameworkElement? cartActionForGeometry =
            FindByAutomationId(content, "AssetLibrary.CartMenu") as FrameworkElement;
        FrameworkElement? localMenuActionForGeometry =
            FindByAutomationId(content, "AssetLibrary.LocalMenu") as FrameworkElement;
        // Each of the four actions must exist, be visible, have non-zero width and lie within the
        // top bar, with 1 DIP of slack per side.
        Require(
            new FrameworkElement?[]
            {
                sourceActionForGeometry,
                localMenuActionForGeometry,
                cartActionForGeometry,
                collapseButton
            }.All(action =>
                action is not null &&
                action.IsVisible &&
                action.ActualWidth > 0 &&
                FitsWidth(BoundsIn(action, actionListTopBarForGeometry), actionListTopBarForGeometry.ActualWidth)),
            $"Docked Vault clipped a source, folder, cart, or collapse action inside its " +
            $"{actionListTopBarForGeometry.ActualWidth:0.#}-DIP header.");
        // Below 220 DIP of content width, search and title must give way so that the categories
        // stay reachable.
        if (content is FrameworkElement contentElement && contentElement.ActualWidth < 220)
        {
            FrameworkElement? searchAction = FindByAutomationId(content, "AssetLibrary.Search") as FrameworkElement;
            FrameworkElement? title = FindByAutomationId(content, "AssetLibrary.Title") as FrameworkElement;
            FrameworkElement? categories = FindByAutomationId(content, "AssetLibrary.Filters") as FrameworkElement;
            FrameworkElement? firstCategory =
                FindByAutomationId(content, "AssetLibrary.Filter.images") as FrameworkElement;
            // A missing search element counts as cleared, just like a hidden one.
            bool fallbackClearsSearch = searchAction is null || !searchAction.IsVisible;
            // A missing title also counts as cleared, because a null IsVisible is not true.
            bool fallbackClearsTitle = title?.IsVisible != true;
            // The "images" category must be visible, wider than 20 DIP and lie within the category
            // strip.
            bool fallbackKeepsCategoriesReachable = categories is not null &&
                categories.IsVisible &&
                firstCategory is not null &&
                firstCategory.IsVisible &&
                firstCategory.ActualWidth > 20 &&
                FitsWidth(BoundsIn(firstCategory, categories), categories.ActualWidth);
            Require(
                fallbackClearsSearch && fallbackClearsTitle && fallbackKeepsCategoriesReachable,
                "The ultra-narrow Vault fallback did not trade search chrome for reachable category and header actions.");
        }
        Require(
            activeDuplicates.All(id => FindByAutomationId(content, id) is null),
            "Docked Vault retained a redundant pop-out, close, dock, or caption control.");
        Require(FindByAutomationId(content, "AssetLibrary.Status") is null,
            "Docked Vault retained the removed footer status strip.");

        // The content must be a Border holding a Grid whose LayoutTransform is a ScaleTransform of
        // exactly 1 within 0.001. Any other shape fails, as does a missing transform.
        var dockedContentBorder = content as Border;
        Grid? contentGrid = dockedContentBorder?.Child as Grid;
        var contentScale = contentGrid?.LayoutTransform as ScaleTransform;
        Require(
            contentScale is not null &&
            Math.Abs(contentScale.ScaleX - 1) < 0.001 &&
            Math.Abs(contentScale.ScaleY - 1) < 0.001,
            "Docked Vault applied its standalone UI scale on top of the MainWindow scale.");
    }

    /// <summary>
    /// Shows a product page for a synthetic store entry at the 2.0 scale, writes its geometry to
    /// JSON and a screenshot, and then checks it. The previous selection is restored afterwards
    /// even on failure. Returns a summary object for the report.
    /// </summary>
    private static object AssertCompactProductPage(
        MainWindow mainWindow,
        InRef.ViewModels.AssetLibrary.LocalAssetLibraryViewModel viewModel,
        string outputDirectory)
    {
        // The content owner is reached through private fields because the page show and hide
        // methods live on it.
        LocalAssetLibraryWindow contentOwner = VaultContentOwner(mainWindow);
        FrameworkElement hostRoot = mainWindow.VaultDockContentHost.Content as FrameworkElement
            ?? throw new InvalidOperationException("The compact Vault dock had no renderable content.");

        // Saved so the finally block can put the user's selection back after the synthetic entry
        // is shown.
        InRef.Models.AssetLibrary.LocalAssetLibraryEntry previousEntry = viewModel.SelectedEntry;
        // A purchasable store entry, so the page must show a price and an Add to Cart action
        // rather than a local-use action.
        viewModel.SelectedEntry = new InRef.Models.AssetLibrary.LocalAssetLibraryEntry
        {
            AssetId = "store:compact-product-smoke",
            ProviderId = "smoke-store",
            ProviderDisplayName = "Vault smoke store",
            Origin = InRef.Models.AssetLibrary.LocalAssetLibraryOrigin.Store,
            Availability = InRef.Models.AssetLibrary.LocalAssetLibraryAvailability.Purchasable,
            UseMode = InRef.Models.AssetLibrary.LocalAssetLibraryUseMode.Acquire,
            Kind = InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Image,
            Title = "Compact premium detail fixture",
            LicenceLabel = "Commercial licence",
            OfferLabel = "£12.00"
        };
        try
        {
            // Private method invoked by reflection. If it is missing the call does nothing, and
            // the page lookup below then throws.
            InvokeVaultPageMethod(contentOwner, "ShowProductPage");
            WaitForDispatcherIdle(mainWindow.Dispatcher);
            mainWindow.UpdateLayout();

            FrameworkElement page = FindByAutomationId(hostRoot, "AssetLibrary.ProductPage") as FrameworkElement
                ?? throw new InvalidOperationException("The compact dock had no Vault product page.");
            Button action = FindByAutomationId(page, "AssetLibrary.PrimaryAction") as Button
                ?? throw new InvalidOperationException("The compact product page had no purchase action.");
            TextBlock price = FindByAutomationId(page, "AssetLibrary.ProductOffer") as TextBlock
                ?? throw new InvalidOperationException("The compact product page had no offer label.");
            TextBlock title = FindByAutomationId(page, "AssetLibrary.ProductTitle") as TextBlock
                ?? throw new InvalidOperationException("The compact product page had no title.");
            Button back = FindByAutomationId(page, "AssetLibrary.BackToGallery") as Button
                ?? throw new InvalidOperationException("The compact product page had no back action.");
            // Preview controls that must not appear on the compact page; any that are found are
            // also listed in the geometry JSON.
            string[] removedPreviewChrome =
            {
                "AssetLibrary.ZoomOut",
                "AssetLibrary.ZoomReset",
                "AssetLibrary.ZoomIn",
                "AssetLibrary.ProductAuthor"
            };
            // All bounds are taken relative to the dock content root, so fits checks compare
            // against its width and height.
            Rect actionBounds = BoundsIn(action, hostRoot);
            Rect priceBounds = BoundsIn(price, hostRoot);
            Rect titleBounds = BoundsIn(title, hostRoot);
            Rect backBounds = BoundsIn(back, hostRoot);
            // Geometry is written before the assertion, so the JSON file exists for inspection
            // even when the check below fails.
            File.WriteAllText(
                Path.Combine(outputDirectory, "vault-compact-product-geometry.json"),
                JsonSerializer.Serialize(new
                {
                    DockWidth = hostRoot.ActualWidth,
                    DockHeight = hostRoot.ActualHeight,
                    ProductPageVisibility = page.Visibility.ToString(),
                    CartCount = viewModel.CartCount,
                    ActionContent = action.Content?.ToString(),
                    ActionBounds = actionBounds,
                    PriceText = price.Text,
                    PriceBounds = priceBounds,
                    TitleText = title.Text,
                    TitleFontSize = title.FontSize,
                    TitleBounds = titleBounds,
                    BackBounds = backBounds,
                    SelectedTitle = viewModel.SelectedTitle,
                    RemovedPreviewChrome = removedPreviewChrome
                        .Where(id => FindByAutomationId(page, id) is not null)
                        .ToArray()
                }, new JsonSerializerOptions { WriteIndented = true }));
            SavePng(mainWindow, Path.Combine(outputDirectory, "vault-docked-compact-product-200.png"));
            // Vertical checks allow 1 DIP beyond the host height, and the title must sit right of
            // the back button with centres within 2 DIP. For example, back at top 10 with height
            // 32 and title at top 12 with height 28 both centre at 26.
            Require(page.Visibility == Visibility.Visible &&
                    price.Text == "£12.00" &&
                    Equals(action.Content, "Add to Cart") &&
                    action.ActualWidth > 0 &&
                    action.ActualHeight >= 36 &&
                    FitsWidth(actionBounds, hostRoot.ActualWidth) &&
                    FitsWidth(priceBounds, hostRoot.ActualWidth) &&
                    actionBounds.Top >= 0 &&
                    actionBounds.Bottom <= hostRoot.ActualHeight + 1 &&
                    priceBounds.Top >= 0 &&
                    priceBounds.Bottom <= hostRoot.ActualHeight + 1 &&
                    title.Text == viewModel.SelectedTitle &&
                    title.FontSize >= 18 &&
                    FitsWidth(titleBounds, hostRoot.ActualWidth) &&
                    FitsWidth(backBounds, hostRoot.ActualWidth) &&
                    titleBounds.Left >= backBounds.Right &&
                    Math.Abs(
                        titleBounds.Top + titleBounds.Height / 2 -
                        (backBounds.Top + backBounds.Height / 2)) <= 2 &&
                    removedPreviewChrome.All(
                        id => FindByAutomationId(page, id) is null),
                $"The title, back action, or product purchase clipped in the {hostRoot.ActualWidth:0.#}-DIP compact Vault dock, or removed preview chrome remained.");
            // The anonymous object is serialized into the main report. ProductPageVisible and
            // ActionFits are constants because reaching this line means both passed.
            return new
            {
                DockWidth = hostRoot.ActualWidth,
                Action = new { actionBounds.X, actionBounds.Width, actionBounds.Height },
                Title = new { titleBounds.X, titleBounds.Width, titleBounds.Height },
                ProductPageVisible = true,
                Price = price.Text,
                PriceBounds = new { priceBounds.X, priceBounds.Width, priceBounds.Height },
                ActionFits = true
            };
        }
        finally
        {
            // Runs even when an assertion throws, so later steps do not inherit the product page
            // or the fixture entry.
            InvokeVaultPageMethod(contentOwner, "HideProductPage");
            viewModel.SelectedEntry = previousEntry;
            WaitForDispatcherIdle(mainWindow.Dispatcher);
        }
    }

    /// <summary>
    /// Reads two private fields in turn; a missing field, a null value or a
    /// non-LocalAssetLibraryWindow owner each throw with their own message.
    /// </summary>
    private static LocalAssetLibraryWindow VaultContentOwner(MainWindow window)
    {
        object? coordinator = typeof(MainWindow).GetField(
                "_vaultDockCoordinator",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
            .GetValue(window)
            ?? throw new InvalidOperationException("MainWindow had no Vault dock coordinator.");
        return coordinator.GetType().GetField(
                "_contentOwner",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
            .GetValue(coordinator) as LocalAssetLibraryWindow
            ?? throw new InvalidOperationException("The Vault dock coordinator had no content owner.");
    }

    /// <summary>
    /// Calls a private parameterless instance method by name and does nothing if no such method
    /// exists.
    /// </summary>
    private static void InvokeVaultPageMethod(LocalAssetLibraryWindow window, string methodName)
    {
        typeof(LocalAssetLibraryWindow).GetMethod(
                methodName,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.Invoke(window, null);
    }

    /// <summary>
    /// Maps the element's own 0,0 to ActualWidth,ActualHeight box into the ancestor's coordinates.
    /// WPF throws if ancestor is not actually an ancestor of element.
    /// </summary>
    private static Rect BoundsIn(FrameworkElement element, FrameworkElement ancestor)
    {
        GeneralTransform transform = element.TransformToAncestor(ancestor);
        return transform.TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
    }

    /// <summary>
    /// Allows 1 DIP of overhang on each side. For example, left -0.5 and right 300.8 still fit a
    /// width of 300.
    /// </summary>
    private static bool FitsWidth(Rect bounds, double width) =>
        bounds.Left >= -1 && bounds.Right <= width + 1;

    /// <summary>
    /// Checks the static edge resolver on a 1600x900 area with 900-wide probes and 36 as the third
    /// argument. The first probe sits 18 DIP from the left edge and the second ends at 1582, 18
    /// from the right edge. The third is 300 from the left and 400 from the right and must resolve
    /// to no dock.
    /// </summary>
    private static void AssertEdgeSnapGeometry()
    {
        var bounds = new Rect(0, 0, 1600, 900);
        Require(
            WorkspaceFloatingHostWindow.ResolveEdgeDockPlacement(
                bounds,
                new Rect(18, 90, 900, 650),
                36) == WorkspaceDockPlacement.Left,
            "The left edge did not resolve as a Vault dock target.");
        Require(
            WorkspaceFloatingHostWindow.ResolveEdgeDockPlacement(
                bounds,
                new Rect(682, 90, 900, 650),
                36) == WorkspaceDockPlacement.Right,
            "The right edge did not resolve as a Vault dock target.");
        Require(
            WorkspaceFloatingHostWindow.ResolveEdgeDockPlacement(
                bounds,
                new Rect(300, 90, 900, 650),
                36) is null,
            "A floating window away from either edge resolved as dockable.");
    }

    /// <summary>
    /// Single makes both a missing Vault host window and a duplicate one throw.
    /// </summary>
    private static WorkspaceFloatingHostWindow FindFloatingVaultWindow() =>
        Application.Current.Windows
            .OfType<WorkspaceFloatingHostWindow>()
            .Single(window => string.Equals(
                window.PrimaryItemId,
                "Panel.Vault",
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Docked means the host is visible and holds a FrameworkElement; width is not considered.
    /// </summary>
    private static bool IsVaultDocked(MainWindow window) =>
        window.VaultDockHost.Visibility == Visibility.Visible &&
        window.VaultDockContentHost.Content is FrameworkElement;

    /// <summary>
    /// Returns null when the host is empty or its content has a different DataContext type.
    /// </summary>
    private static InRef.ViewModels.AssetLibrary.LocalAssetLibraryViewModel? VaultViewModel(MainWindow window) =>
        (window.VaultDockContentHost.Content as FrameworkElement)?.DataContext
            as InRef.ViewModels.AssetLibrary.LocalAssetLibraryViewModel;

    /// <summary>
    /// Checks that the source dropdown works while the Vault content is hosted in the main window.
    /// Picking Local must update the view model and close the dropdown, and the filter is then
    /// returned to All.
    /// </summary>
    private static void AssertHostedSourceFilterInteraction(
        MainWindow window,
        InRef.ViewModels.AssetLibrary.LocalAssetLibraryViewModel viewModel)
    {
        if (FindByAutomationId(window.VaultDockContentHost, "AssetLibrary.SourceFilter")
                as global::InRef.Controls.EditorDropDownButton is not { } sourceFilter)
        {
            throw new InvalidOperationException("The docked Vault did not expose its source filter button.");
        }

        // Opening the dropdown first lets its content and options list exist before they are
        // searched.
        sourceFilter.IsDropDownOpen = true;
        WaitForDispatcherIdle(window.Dispatcher);
        // The options list is searched from the dropdown content object rather than from the main
        // window.
        DependencyObject options = sourceFilter.DropDownContent as DependencyObject
            ?? throw new InvalidOperationException(
                "The docked Vault source filter had no hosted options surface.");
        if (FindByAutomationId(options, "AssetLibrary.SourceFilter.Options") as ListBox is not { } list)
        {
            throw new InvalidOperationException(
                "The docked Vault source filter did not expose its options list.");
        }

        // Single requires exactly one Local option in the view model.
        InRef.Models.AssetLibrary.LocalAssetLibrarySourceFilterOption localOption =
            viewModel.SourceFilters.Single(
                option => option.Scope == InRef.Models.AssetLibrary.LocalAssetLibrarySourceScope.Local);
        // Setting SelectedItem stands in for a user pick; the view model must follow and the
        // dropdown must close.
        list.SelectedItem = localOption;
        WaitForDispatcherIdle(window.Dispatcher);
        Require(
            viewModel.SelectedSourceFilter?.Scope ==
                InRef.Models.AssetLibrary.LocalAssetLibrarySourceScope.Local &&
            !sourceFilter.IsDropDownOpen,
            "Selecting a source in the detached, hosted Vault did not apply the filter and close its dropdown.");

        // Restores the All scope, so later steps see the default source filter.
        list.SelectedItem = viewModel.SourceFilters.Single(
            option => option.Scope == InRef.Models.AssetLibrary.LocalAssetLibrarySourceScope.All);
        WaitForDispatcherIdle(window.Dispatcher);
        Require(
            viewModel.SelectedSourceFilter?.Scope ==
                InRef.Models.AssetLibrary.LocalAssetLibrarySourceScope.All,
            "The hosted Vault source-filter probe did not restore the all-sources scope.");
    }

    /// <summary>
    /// Depth-first search of a captured dock tree for the node that lists itemId, returning that
    /// node's surface hint. A null node gives null.
    /// </summary>
    private static string? FindDockSurfaceHint(
        WorkspaceDockNodeLayoutState? node,
        string itemId)
    {
        if (node is null)
        {
            return null;
        }

        // Returns at the first node that lists the item, even when that node's hint is null,
        // without searching its children.
        if (node.Items.Contains(itemId, StringComparer.OrdinalIgnoreCase))
        {
            return node.SurfaceHint;
        }

        // Children are searched in order, and a child result that is null or whitespace is skipped
        // in favour of later siblings.
        foreach (WorkspaceDockNodeLayoutState child in node.Children)
        {
            string? hint = FindDockSurfaceHint(child, itemId);
            if (!string.IsNullOrWhiteSpace(hint))
            {
                return hint;
            }
        }

        return null;
    }

    /// <summary>
    /// Pre-order depth-first search of the visual tree that returns the first element whose
    /// automation id matches exactly, with case counting. Only FrameworkElements are tested, but
    /// every DependencyObject's children are walked.
    /// </summary>
    private static DependencyObject? FindByAutomationId(DependencyObject root, string automationId)
    {
        if (root is FrameworkElement element &&
            string.Equals(
                System.Windows.Automation.AutomationProperties.GetAutomationId(element),
                automationId,
                StringComparison.Ordinal))
        {
            return root;
        }

        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);
            if (FindByAutomationId(child, automationId) is { } match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Queues a callback at ApplicationIdle priority and runs a nested dispatcher frame until it
    /// fires, so higher-priority work such as layout, rendering and bindings drains first. Must be
    /// called on the dispatcher's thread.
    /// </summary>
    private static void WaitForDispatcherIdle(System.Windows.Threading.Dispatcher dispatcher)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            () => frame.Continue = false);
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    private static void SavePng(FrameworkElement element, string outputPath)
    {
        // Layout is brought up to date so ActualWidth and ActualHeight describe what is rendered.
        element.UpdateLayout();
        // Sizes are rounded up and kept at least 1, since a zero-size bitmap cannot be created.
        // For example, 980.4 DIP becomes 981 pixels.
        int width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
        // At 96 DPI one pixel equals one DIP, so the image size matches the measured layout size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing screenshot of the same name from an earlier run.
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    /// <summary>
    /// Every check in the harness goes through here. The exception it throws is caught in
    /// TryRunFromArgs, and its message becomes the failure file.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
