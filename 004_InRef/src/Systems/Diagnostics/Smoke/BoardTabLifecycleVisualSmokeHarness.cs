/*
 * Runs end-to-end UI checks against a live MainWindow when one of two command-line switches is
 * present, and reports the result as console text plus an exit code. TryRunFromArgs owns setup and
 * teardown. It isolates the project index, shows the window off-screen and runs either the short
 * cold-stroke sequence or the long empty-workspace sequence. Afterwards it restores the
 * environment variable, theme and shutdown mode. Each step drives the view model or raises
 * synthetic routed input, then pumps the dispatcher until bindings and layout settle before
 * asserting with Require, whose first failure aborts the run. Screenshots and marker files all go
 * into one output folder chosen from the arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Services;
using InRef.Systems.Shell.Presentation;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Drives the real shell window through the empty-workspace welcome, board tab creation and
/// closing, drop and paste routes, interaction status bindings and pen context bindings.
/// </summary>
public static class BoardTabLifecycleVisualSmokeHarness
{
    /// <summary>
    /// TryRunFromArgs matches either switch case-insensitively. This one selects the full
    /// empty-workspace lifecycle sequence.
    /// </summary>
    public const string CommandLineSwitch = "--board-tab-lifecycle-smoke";
    /// <summary>
    /// Selects the shorter sequence in VerifyColdStrokeShell instead of the full lifecycle checks.
    /// It also changes the default output folder name and the pass and failure messages.
    /// </summary>
    public const string ColdStrokeCommandLineSwitch = "--cold-stroke-shell-smoke";

    /// <summary>
    /// Covers a window started without an initial board. The welcome starts over a prepared but
    /// unlisted document, and the first click promotes that same document into the only tab.
    /// Closing it must produce a new unlisted document with new identities, which the next click
    /// promotes in turn. The pen context and raster invalidation checks then run on that second
    /// promoted board. The order matters because each step relies on the board state the previous
    /// step left.
    /// </summary>
    private static void VerifyColdStrokeShell(
        MainWindow window,
        FrameworkElement root,
        MainViewModel host)
    {
        EmptyWorkspaceWelcomeView welcome =
            window.FindName("EmptyWorkspaceState") as EmptyWorkspaceWelcomeView
            ?? throw new InvalidOperationException("MainWindow has no empty-workspace surface.");

        // The starting state needs no open boards while ActiveBoardTab still exists but is absent
        // from BoardTabs. That is how the hidden welcome document is recognized here.
        Require(!host.HasOpenBoards &&
                !host.BoardTabs.Contains(host.ActiveBoardTab), "The cold shell did not start with an unlisted welcome document.");

        // Captured before the click so the promotion can be checked as reuse of this exact object
        // rather than creation of a new tab.
        BoardTabViewModel promotedTab = host.ActiveBoardTab;
        // The helper raises a left-button preview click. Promotion, not replacement, is proven by
        // all of these together: its Handled flag, exactly one tab, the same tab and board
        // references, the title Board 1 and a clean board.
        Require(VerifyWelcomePromotionBindings(host, root, welcome).Handled &&
                host.BoardTabs.Count == 1 &&
                ReferenceEquals(host.ActiveBoardTab, promotedTab) &&
                ReferenceEquals(host.Board, promotedTab.Board) &&
                host.ActiveBoardTab.Title == "Board 1" &&
                !host.Board.IsDirty, "The first click did not promote the prepared clean document.");
        // The fade must finish before interaction bindings are tested, so later assertions see the
        // collapsed welcome rather than a mid-animation state.
        WaitForWelcomeDismissal(root, welcome, "the focused welcome dismissal");
        VerifyInteractionStatusBindings(host, root);

        // The close runs inside the scope returned by BoardCloseGuard.SuppressConfirmedPrompts,
        // which is disposed right after, so its effect covers this one close only.
        using (BoardCloseGuard.SuppressConfirmedPrompts())
            host.CloseActiveBoardTabCommand.Execute(null);
        // Pumping lets the close finish its queued dispatcher work before the replacement active
        // tab is read.
        Pump(root);

        BoardTabViewModel freshTab = host.ActiveBoardTab;
        // Every identity is compared: tab object, board object, DocumentId and LocalDocumentId. A
        // close that reset the old document in place would fail here.
        Require(!host.HasOpenBoards &&
                !host.BoardTabs.Contains(freshTab) &&
                !ReferenceEquals(freshTab, promotedTab) &&
                !ReferenceEquals(freshTab.Board, promotedTab.Board) &&
                freshTab.DocumentId != promotedTab.DocumentId &&
                freshTab.Board.LocalDocumentId != promotedTab.Board.LocalDocumentId,
            "Closing the promoted board did not create a fresh unlisted welcome document.");
        // The returned click args are not used here; the tab checks below confirm the promotion
        // instead.
        VerifyWelcomePromotionBindings(host, root, welcome);
        Require(ReferenceEquals(host.ActiveBoardTab, freshTab) && host.BoardTabs.Count == 1,
            "Reopening did not promote the fresh welcome document.");
        WaitForWelcomeDismissal(root, welcome, "the focused reopened welcome dismissal");

        // Pen and raster checks run last, on the reopened board, after the welcome has fully
        // collapsed.
        VerifyPenContextBindings(host, root);
        VerifyPendingRasterInvalidation(window, host, root);
    }

    /// <summary>
    /// Checks how the canvas schedules cursor-only repaints, using reflection on its private
    /// _invalidateOperation field and its private RequestCursorOnlyInvalidate method; if either
    /// member is absent, this throws at once. While idle, a request must queue one Background
    /// operation. The first request during a raster stroke must raise that same pending operation
    /// to Render priority, and further requests must reuse it. The finally block clears the stroke
    /// flag and drains the queue so later steps start with nothing pending.
    /// </summary>
    private static void VerifyPendingRasterInvalidation(
        MainWindow window,
        MainViewModel host,
        FrameworkElement root)
    {
        FieldInfo operationField = window.Board.GetType()
            .GetField("_invalidateOperation",
                BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException(
                "The canvas invalidation operation field is missing.");
        MethodInfo cursorOnly = window.Board.GetType()
            .GetMethod(
                "RequestCursorOnlyInvalidate",
                BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException(
                "The canvas cursor invalidation method is missing.");
        // Reads the field fresh on each call, because the canvas can replace or clear the stored
        // operation between requests.
        DispatcherOperation? PendingOperation() =>
            operationField.GetValue(window.Board) as DispatcherOperation;
        void DrainPendingInvalidation()
        {
            // Waits up to three seconds until the field is empty or holds an operation that is no
            // longer Pending; the not-pattern covers the null case.
            PumpUntil(root, () => PendingOperation() is not { } pending ||
                pending.Status != DispatcherOperationStatus.Pending,
                TimeSpan.FromSeconds(3), "draining canvas invalidations");
        }

        // A run started mid-stroke would queue the first request at a different priority, so the
        // idle precondition is checked first.
        Require(!host.IsRasterStrokeInProgress,
            "The raster invalidation check started during an active stroke.");

        // Draining first makes sure the next request queues a new operation rather than finding
        // one left over from earlier steps.
        DrainPendingInvalidation();
        try
        {
            cursorOnly.Invoke(window.Board, null);
            DispatcherOperation? idle = PendingOperation();
            Require(idle is not null &&
                    idle.Status == DispatcherOperationStatus.Pending &&
                    idle.Priority == DispatcherPriority.Background,
                "An idle cursor repaint did not queue a Background operation.");

            // Turning on the stroke flag alone is not expected to change the operation; the
            // request that follows has to promote it.
            host.SetRasterStrokeInProgress(true);
            cursorOnly.Invoke(window.Board, null);
            // ReferenceEquals against the idle operation proves the same queued item was
            // reprioritized, not aborted and queued again.
            Require(ReferenceEquals(idle, PendingOperation()) &&
                    idle is not null &&
                    idle.Status == DispatcherOperationStatus.Pending &&
                    idle.Priority == DispatcherPriority.Render,
                "The first raster dab did not promote the existing repaint to Render priority.");

            // A third request while still stroking must leave the same operation in place, so
            // repeated dabs coalesce into one pending repaint.
            cursorOnly.Invoke(window.Board, null);
            Require(ReferenceEquals(idle, PendingOperation()),
                "Raster repaint promotion lost pending-operation coalescing.");
        }
        finally
        {
            // Runs even after a failed assertion, so the host never stays in stroke mode for later
            // checks or for the window close.
            host.SetRasterStrokeInProgress(false);
            DrainPendingInvalidation();
        }
    }

    /// <summary>
    /// Binds stand-alone consumers to the shared PenBrushDetails context and walks it through three
    /// modes: selected stroke, Pen defaults and Highlighter defaults. Each mode must show its own
    /// width and color, and editing one must never leak into another. A PropertyChanged counter
    /// then checks that, while Pen is armed, committing an unrelated stroke or changing selection
    /// raises no notifications on the context. The finally block returns to the selection tool and
    /// clears every consumer binding.
    /// </summary>
    private static void VerifyPenContextBindings(MainViewModel host, FrameworkElement root)
    {
        // Builds a test stroke with an empty path, a zero FileStamp, fixed constructor values and
        // a three-point polyline. Only the name, width and color differ between calls.
        ImageItemViewModel Stroke(
            string name,
            double width,
            uint color)
        {
            var strokeItem = new ImageItemViewModel(
                string.Empty,
                new Models.FileStamp(0, 0),
                80,
                20)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                Name = name,
                StrokeWidthPx = width,
                StrokeColorArgb = color
            };
            strokeItem.SetStrokeLocalPoints(new[]
            {
                new Point(0, 0),
                new Point(40, 20),
                new Point(80, 0)
            });
            return strokeItem;
        }

        // Starting on the selection tool with Highlighter and smart color off puts the context
        // into a known state before any binding is read.
        host.ActivateSelectionTool();
        host.PenHighlighter = false;
        host.PenSmartColor = false;
        PenBrushDetailsContext details = host.PenBrushDetails;
        // The consumers are detached controls. A binding with an explicit Source still updates
        // without a visual tree, so these checks do not depend on the shell's own pen panel.
        CheckBox selectionConsumer = CreateBooleanBinding(details, nameof(details.IsEditingSelection));
        CheckBox highlighterConsumer = CreateBooleanBinding(details, nameof(details.IsHighlighterMode));
        var widthConsumer = new ContentControl();
        var colorConsumer = new ContentControl();
        var selectionTransformConsumer = new ContentControl();
        widthConsumer.SetBinding(ContentControl.ContentProperty, new Binding(nameof(details.WidthPx))
        {
            Source = details,
            Mode = BindingMode.OneWay
        });
        colorConsumer.SetBinding(ContentControl.ContentProperty, new Binding(nameof(details.ColorArgb))
        {
            Source = details,
            Mode = BindingMode.OneWay
        });
        // X is bound separately and left out of Check, so the transform is asserted only at the
        // two points near the end.
        selectionTransformConsumer.SetBinding(ContentControl.ContentProperty, new Binding(nameof(details.X))
        {
            Source = details,
            Mode = BindingMode.OneWay
        });

        // Waits up to three seconds for both checkbox states, the width within 0.001 and the exact
        // color. The double and uint patterns also fail while the bound Content is still null or
        // of another type.
        void Check(
            bool expectedSelection,
            bool expectedHighlighter,
            double expectedWidth,
            uint expectedColor,
            string transition)
            => PumpUntil(
                root,
                () => selectionConsumer.IsChecked == expectedSelection &&
                      highlighterConsumer.IsChecked == expectedHighlighter &&
                      widthConsumer.Content is double width &&
                      Math.Abs(width - expectedWidth) < 0.001 &&
                      colorConsumer.Content is uint color &&
                      color == expectedColor,
                TimeSpan.FromSeconds(3),
                $"pen context bindings after {transition}");

        try
        {
            ImageItemViewModel firstStroke = Stroke(
                "First context stroke", width: 7, color: 0xFF123456);
            ImageItemViewModel secondStroke = Stroke(
                "Second context stroke", width: 19, color: 0xFF789ABC);
            // markDirty false keeps the board clean, and neither stroke is selected by being
            // added.
            host.Board.Add(firstStroke, markDirty: false, autoAssignName: true);
            host.Board.Add(secondStroke, markDirty: false, autoAssignName: true);

            host.Board.ReplaceSelectionWithSingleItem(firstStroke);
            // After stroke A is selected, PreferSelectionDetails makes the context show the
            // selection, so the expected values are 7 and 0xFF123456.
            host.PreferSelectionDetails();
            Check(true, false, 7, 0xFF123456, "selecting stroke A");

            host.Board.ReplaceSelectionWithSingleItem(secondStroke);
            Check(true, false, 19, 0xFF789ABC, "selecting stroke B");

            // Edits to the selected item must reach the context live, without reselecting it.
            secondStroke.StrokeWidthPx = 23;
            secondStroke.StrokeColorArgb = 0xFFABCDEF;
            Check(true, false, 23, 0xFFABCDEF, "editing selected stroke B");

            // The Pen values are set before the tool is enabled, so enabling it must move the
            // context off the selection and onto the defaults; hence IsEditingSelection is
            // expected false.
            host.PenWidthPx = 11;
            host.PenColorArgb = 0xFF345678;
            host.PenToolEnabled = true;
            Check(false, false, 11, 0xFF345678, "returning to Pen defaults");

            host.PenWidthPx = 13;
            host.PenColorArgb = 0xFF456789;
            Check(false, false, 13, 0xFF456789, "editing Pen defaults");

            // Worked example: the Highlighter color 0xFF55C7E8 is expected back as 0x6655C7E8. The
            // RGB stays the same and the alpha byte changes from FF to 66. Below, 0xFF66BBDD
            // becomes 0x6666BBDD the same way.
            host.PenHighlighterWidthPx = 31;
            host.PenHighlighterColorArgb = 0xFF55C7E8;
            host.PenHighlighter = true;
            Check(false, true, 31, 0x6655C7E8, "switching to Highlighter defaults");

            // Writing through the context in Highlighter mode must change only the Highlighter
            // defaults. The next step confirms this by finding the Pen defaults still at 13 and
            // 0xFF456789.
            details.WidthPx = 37;
            details.ColorArgb = 0xFF66BBDD;
            Check(false, true, 37, 0x6666BBDD, "editing Highlighter defaults");

            host.PenHighlighter = false;
            Check(false, false, 13, 0xFF456789, "restoring independent Pen defaults");
            // After all mode switches the context must be the same instance, and stroke B must
            // still hold 23 and 0xFFABCDEF. This shows that edits to the defaults went to the tool
            // settings, not to the last selected stroke.
            Require(ReferenceEquals(details, host.PenBrushDetails) &&
                    Math.Abs(secondStroke.StrokeWidthPx - 23) < 0.001 &&
                    secondStroke.StrokeColorArgb == 0xFFABCDEF,
                "Changing tool defaults replaced the shared context or mutated the selected stroke.");

            // Counts every PropertyChanged the context raises, for any property, so any refresh at
            // all while Pen is armed fails the assertions below.
            int contextNotifications = 0;
            void ObserveContextPropertyChanged(
                object? sender,
                System.ComponentModel.PropertyChangedEventArgs e)
                => contextNotifications++;
            details.PropertyChanged += ObserveContextPropertyChanged;
            try
            {
                int itemCountBeforeUnrelatedStroke = host.Board.Items.Count;
                // This status key puts the host into pen drawing, so the stroke below is added as
                // if committed during a draw.
                host.SetBoardInteractionStatus("pen-drawing", "Drawing with Pen");
                Require(host.IsPenDrawingActive,
                    "The context regression did not enter Pen drawing mode.");
                ImageItemViewModel committedStroke = Stroke(
                    "Stroke committed while Pen armed", width: 13, color: 0xFF456789);
                // AddAndSelect changes the selection while Pen stays armed. The context must keep
                // showing defaults and stay silent.
                host.Board.AddAndSelect(committedStroke);
                host.SetBoardInteractionStatus("pen-ready", "Pen tool active");
                Require(!host.IsPenDrawingActive &&
                        host.Board.Items.Count == itemCountBeforeUnrelatedStroke + 1 &&
                        ReferenceEquals(host.Board.SelectedItem, committedStroke),
                    "The context regression did not add and select an independent Pen stroke.");
                Require(contextNotifications == 0,
                    "Committing an independent stroke refreshed the unrelated armed Pen defaults.");

                // While Pen is armed, the selection changes several times and stroke A is edited
                // to 29, 0xFF2468AC and X 47. The context must still show the Pen defaults 13 and
                // 0xFF456789, with zero notifications.
                host.Board.ReplaceSelectionWithSingleItem(firstStroke);
                firstStroke.StrokeWidthPx = 29;
                firstStroke.StrokeColorArgb = 0xFF2468AC;
                firstStroke.X = 47;
                host.Board.ReplaceSelectionWithSingleItem(secondStroke);
                host.Board.ReplaceSelectionWithSingleItem(firstStroke);
                Require(contextNotifications == 0 &&
                        details.IsEditingDefaults &&
                        Math.Abs(details.WidthPx - 13) < 0.001 &&
                        details.ColorArgb == 0xFF456789,
                    "Selection changes or selected-stroke edits refreshed or changed the armed Pen defaults.");
            }
            finally
            {
                // Unsubscribing and clearing the status happen even on failure, so the outer
                // finally starts from a neutral interaction state.
                details.PropertyChanged -= ObserveContextPropertyChanged;
                host.SetBoardInteractionStatus(null, null);
            }

            // Returning to selection must pick up the edits made to stroke A while Pen was armed:
            // 29, 0xFF2468AC and X 47.
            host.ActivateSelectionTool();
            Check(true, false, 29, 0xFF2468AC, "selecting the latest stroke after drawing");
            Require(selectionTransformConsumer.Content is double initialTransform &&
                    Math.Abs(initialTransform - 47) < 0.001,
                "Returning to selection did not expose the latest stroke transform.");
            // Further edits after the return must stream through again, showing the context has
            // subscribed to stroke A anew.
            firstStroke.StrokeWidthPx = 33;
            firstStroke.StrokeColorArgb = 0xFF3579BD;
            firstStroke.X = 59;
            Check(true, false, 33, 0xFF3579BD,
                "editing the latest selected stroke after drawing");
            Require(selectionTransformConsumer.Content is double latestTransform &&
                    Math.Abs(latestTransform - 59) < 0.001,
                "The restored selected-stroke subscription did not publish live transform edits.");
        }
        finally
        {
            // Always ends on the selection tool and clears the bindings of all five consumers.
            host.ActivateSelectionTool();
            foreach (DependencyObject consumer in new DependencyObject[]
            {
                selectionConsumer, highlighterConsumer, widthConsumer, colorConsumer,
                selectionTransformConsumer
            })
            {
                BindingOperations.ClearAllBindings(consumer);
            }
        }
    }

    /// <summary>
    /// Confirms that consumers bound before promotion observe it. A detached Button bound to
    /// SaveAsCommand must go from disabled to enabled, since a command-bound Button follows
    /// CanExecute. A CheckBox bound to CanStartCollaboration must match the host after a
    /// notification for that name. Returns the click args so callers can check Handled, and removes
    /// the bindings and handler in finally even on failure.
    /// </summary>
    private static MouseButtonEventArgs VerifyWelcomePromotionBindings(
        MainViewModel host,
        FrameworkElement root,
        EmptyWorkspaceWelcomeView welcome)
    {
        var promotionButton = new Button();
        promotionButton.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(MainViewModel.SaveAsCommand))
        {
            Source = host,
            Mode = BindingMode.OneWay
        });
        CheckBox collaborationConsumer = CreateBooleanBinding(
            host,
            nameof(MainViewModel.CanStartCollaboration));
        // Set only by a PropertyChanged that names CanStartCollaboration, so the assertion proves
        // a notification was sent rather than a value that merely matches.
        bool collaborationAvailabilityPublished = false;
        void ObserveCollaborationAvailability(
            object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.CanStartCollaboration))
                collaborationAvailabilityPublished = true;
        }
        host.PropertyChanged += ObserveCollaborationAvailability;
        try
        {
            // Flushing at DataBind priority first lets any deferred initial binding transfers
            // finish before the disabled state is asserted.
            FlushBindings(root);
            Require(!promotionButton.IsEnabled &&
                    collaborationConsumer.IsChecked is false,
                "Document-only command consumers were enabled before welcome promotion.");

            // A synthetic left-button preview press on the welcome is the promotion gesture.
            MouseButtonEventArgs promotion = RaisePreviewClick(welcome, MouseButton.Left);
            FlushBindings(root);
            Require(promotionButton.IsEnabled,
                "The bound Save As button did not enable when the welcome document was promoted.");
            Require(collaborationAvailabilityPublished &&
                    collaborationConsumer.IsChecked == host.CanStartCollaboration,
                "Welcome promotion did not publish collaboration availability to its bound consumer.");
            return promotion;
        }
        finally
        {
            host.PropertyChanged -= ObserveCollaborationAvailability;
            BindingOperations.ClearAllBindings(promotionButton);
            BindingOperations.ClearAllBindings(collaborationConsumer);
        }
    }

    /// <summary>
    /// Checks HasActiveBoardTool and IsPenDrawingActive through bindings. An unarmed move drag must
    /// count as an active tool only while its status is set. An armed pen must count as active
    /// between strokes too. Pen drawing must be true only in the armed pen-drawing case.
    /// </summary>
    private static void VerifyInteractionStatusBindings(MainViewModel host, FrameworkElement root)
    {
        host.ActivateSelectionTool();
        host.SetBoardInteractionStatus(null, null);
        CheckBox activeToolConsumer = CreateBooleanBinding(host, nameof(MainViewModel.HasActiveBoardTool));
        CheckBox penDrawingConsumer = CreateBooleanBinding(host, nameof(MainViewModel.IsPenDrawingActive));

        // Flushes bindings before reading, and the message reports the current states, so a stale
        // binding is reported together with its actual values.
        void Check(bool activeTool, bool penDrawing, string transition)
        {
            FlushBindings(root);
            Require(activeToolConsumer.IsChecked == activeTool &&
                    penDrawingConsumer.IsChecked == penDrawing,
                $"Interaction bindings were stale after {transition} (active={activeToolConsumer.IsChecked}, " +
                $"penDrawing={penDrawingConsumer.IsChecked}).");
        }

        try
        {
            Check(false, false, "selecting the unarmed tool");
            host.SetBoardInteractionStatus("move-dragging", null);
            Check(true, false, "starting an unarmed drag");
            host.SetBoardInteractionStatus(null, null);
            Check(false, false, "ending an unarmed drag");

            host.PenToolEnabled = true;
            Check(true, false, "arming the pen");
            host.SetBoardInteractionStatus("pen-drawing", null);
            Check(true, true, "starting an armed pen stroke");
            host.SetBoardInteractionStatus(null, null);
            Check(true, false, "ending an armed pen stroke");

            host.ActivateSelectionTool();
            Check(false, false, "returning to selection");
        }
        finally
        {
            // The cleanup resets the status and tool so later steps start unarmed.
            host.SetBoardInteractionStatus(null, null);
            host.ActivateSelectionTool();
            BindingOperations.ClearAllBindings(activeToolConsumer);
            BindingOperations.ClearAllBindings(penDrawingConsumer);
        }
    }

    /// <summary>
    /// Returns a detached CheckBox whose IsChecked follows the named boolean property one way.
    /// Callers remove it with BindingOperations.ClearAllBindings when done.
    /// </summary>
    private static CheckBox CreateBooleanBinding(object source, string propertyName)
    {
        var check = new CheckBox();
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(propertyName)
        {
            Source = source,
            Mode = BindingMode.OneWay
        });
        return check;
    }

    /// <summary>
    /// Invoking an empty action at DataBind priority returns after queued work at that priority or
    /// higher has run. It does not wait for the lower render and idle work that Pump waits on.
    /// </summary>
    private static void FlushBindings(FrameworkElement root)
        => root.Dispatcher.Invoke(() => { }, DispatcherPriority.DataBind);

    /// <summary>
    /// Returns false only when neither switch appears, leaving normal startup to the caller.
    /// Otherwise it runs the chosen sequence and returns true, with exitCode 0 on success and 1 on
    /// any exception. A null args array is treated as empty.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        int switchIndex = Array.FindIndex(args ?? Array.Empty<string>(),
            arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(arg, ColdStrokeCommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0) return false;
        // If both switches are present, the first one found decides the mode.
        bool coldStrokeShell = string.Equals(
            args![switchIndex],
            ColdStrokeCommandLineSwitch,
            StringComparison.OrdinalIgnoreCase);

        // The outer finally restores the values captured here: shutdown mode, theme id and the
        // project index variable. The disposable from PreserveCurrentForDiagnostics is disposed
        // when the method exits.
        MainWindow? window = null;
        Application? application = Application.Current;
        ShutdownMode? previousShutdown = application?.ShutdownMode;
        string? originalTheme = ThemeManager.CurrentThemeId;
        string? previousIndexPath = Environment.GetEnvironmentVariable("INREF_PROJECT_INDEX_PATH");
        using IDisposable preserveUserPreferences =
            UserPreferencesService.PreserveCurrentForDiagnostics();
        try
        {
            // OnExplicitShutdown stops the application from ending when the test window closes,
            // including the close in the finally block.
            if (application is not null)
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // An argument right after the switch that does not start with -- becomes the output
            // folder, made absolute. Otherwise a generated diagnostics folder named after the mode
            // is used.
            string requestedOutputDir = switchIndex + 1 < args!.Length &&
                !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[switchIndex + 1])
                : GeneratedArtifactPaths.Diagnostics(coldStrokeShell
                    ? "cold-stroke-shell-smoke"
                    : "board-tab-lifecycle-smoke");
            Directory.CreateDirectory(requestedOutputDir);

            // Keep CI independent of any stale Project projections retained by the account.
            // Isolation is established before MainWindow loads its normal startup project.
            string isolatedProjectIndexPath = Path.Combine(
                requestedOutputDir,
                "board-projects.json");
            // An empty index document is saved before the variable points at it, so the window
            // finds a readable, empty index on startup.
            new BoardProjectIndexStore(isolatedProjectIndexPath)
                .Save(new Models.BoardProjectIndexDocument());
            Environment.SetEnvironmentVariable(
                "INREF_PROJECT_INDEX_PATH",
                isolatedProjectIndexPath);

            // The arguments skip saved workspace state and the initial board, which yields the
            // empty workspace. The window sits far off-screen at 1440 by 900 and stays out of the
            // taskbar.
            window = new MainWindow(suppressUserWorkspaceState: true, createInitialBoard: false)
            {
                Width = 1440,
                Height = 900,
                Left = -10000,
                Top = -10000,
                ShowInTaskbar = false
            };
            window.Show();
            // Re-apply after Show: WPF restores window metrics during startup and can override
            // values set before the window is loaded.
            window.Width = 1440;
            window.Height = 900;
            window.Left = -10000;
            window.Top = -10000;

            // The root content is the element that is measured, pumped and rendered to PNG from
            // here on.
            var root = window.Content as FrameworkElement
                       ?? throw new InvalidOperationException("MainWindow has no renderable root.");
            var host = window.DataContext as MainViewModel
                       ?? throw new InvalidOperationException("MainWindow has no editor view model.");

            // An explicit measure and arrange at the window size gives real ActualWidth values
            // before any geometry checks.
            Layout(root, 1440, 900);
            // The cold-stroke mode writes a PASS marker and returns early; the finally block still
            // closes the window and restores state.
            if (coldStrokeShell)
            {
                VerifyColdStrokeShell(window, root, host);
                File.WriteAllText(
                    Path.Combine(requestedOutputDir, "cold-stroke-shell.txt"),
                    "PASS: welcome promotion, bound document commands, fresh sentinel on close/reopen, interaction bindings, and selected/default/Highlighter pen context bindings.");
                Console.WriteLine($"COLD STROKE SHELL SMOKE PASSED: {requestedOutputDir}");
                return true;
            }

            // The checks from here describe the empty workspace: no tabs, a hidden backing
            // document, the summary No documents, and close and save disabled. The add commands
            // stay available even though CanCreateBoardItems is false, because item creation can
            // still be started.
            Require(host.BoardTabs.Count == 0 && !host.HasOpenBoards,
                "A clean shell launch did not enter the empty workspace.");
            Require(!host.BoardTabs.Contains(host.ActiveBoardTab),
                "The empty-workspace backing board leaked into the visible tab collection.");
            Require(host.ActiveBoardTabSummary == "No documents",
                "The document summary did not enter its empty state.");
            Require(!host.CloseActiveBoardTabCommand.CanExecute(null),
                "Close remained enabled with no open boards.");
            Require(!host.SaveCommand.CanExecute(null) && !host.SaveAsCommand.CanExecute(null),
                "Save remained enabled with no open boards.");
            Require(!host.CanCreateBoardItems() && host.CanStartBoardItemCreation() &&
                    host.AddTextCommand.CanExecute(null) && host.AddNoteCommand.CanExecute(null) &&
                    host.AddTableCommand.CanExecute(null) && host.AppendBoardCommand.CanExecute(null) &&
                    !host.CanStartCollaboration,
                "No-board startup did not separate add-capable actions from board-only actions.");

            // Named elements are looked up on the window and on the welcome view. Each lookup that
            // fails throws its own message, so a renamed element is reported directly.
            var welcome = window.FindName("EmptyWorkspaceState") as EmptyWorkspaceWelcomeView
                          ?? throw new InvalidOperationException("MainWindow has no empty-workspace surface.");
            var shell = window.FindName("EmptySidebarState") as FrameworkElement
                        ?? throw new InvalidOperationException("MainWindow has no empty-sidebar surface.");
            var viewport = window.FindName("BoardViewportBorder") as FrameworkElement
                           ?? throw new InvalidOperationException("MainWindow has no board viewport.");
            var boardCanvas = window.FindName("Board") as BoardCanvas
                              ?? throw new InvalidOperationException("MainWindow has no board canvas.");
            var welcomeSurface = welcome.FindName("BoardWelcomeSurface") as Grid
                                 ?? throw new InvalidOperationException("The empty workspace has no board-native surface.");
            var dropHighlight = welcome.FindName("DropHighlight") as Border
                                ?? throw new InvalidOperationException("The empty workspace has no drop highlight.");
            var welcomeContent = welcome.FindName("BoardWelcomeContent") as Grid
                                 ?? throw new InvalidOperationException("The empty workspace has no welcome content.");
            var artworkScale = welcome.FindName("WelcomeArtworkScale") as Viewbox
                               ?? throw new InvalidOperationException("The welcome artwork has no responsive scale host.");
            var artworkBorder = welcome.FindName("WelcomeArtwork") as Border
                                ?? throw new InvalidOperationException("The welcome surface has no raster artwork host.");
            var artworkMask = artworkBorder.OpacityMask as ImageBrush
                              ?? throw new InvalidOperationException("The welcome surface has no raster line-art mask.");
            var dropPrompt = welcome.FindName("DropPrompt") as TextBlock
                             ?? throw new InvalidOperationException("The welcome surface has no drop prompt.");
            // The sidebar must be fully collapsed, with a column width of zero, while the welcome
            // is showing. The message prints each state for diagnosis.
            Require(welcome.Visibility == Visibility.Visible &&
                    window.SidebarOpen.Visibility == Visibility.Collapsed &&
                    !shell.IsVisible && window.SidebarColumn.Width.Value == 0,
                $"The no-board workspace did not hide the empty Outliner shell (welcome={welcome.Visibility}, " +
                $"dismissed={welcome.IsDismissed}, sidebar={window.SidebarOpen.Visibility}, " +
                $"sidebarWidth={window.SidebarColumn.Width.Value}, openBoards={host.HasOpenBoards}).");
            Require(ReferenceEquals(welcome.TargetBoardCanvas, boardCanvas),
                "The welcome surface is not connected to the live board canvas.");
            // Sharing the viewport's column and span, with widths within half a unit, keeps the
            // welcome confined to the board area.
            Require(Grid.GetColumn(welcome) == Grid.GetColumn(viewport) &&
                    Grid.GetColumnSpan(welcome) == Grid.GetColumnSpan(viewport),
                "The empty workspace still spans outside the board column.");
            Require(Math.Abs(welcome.ActualWidth - viewport.ActualWidth) < 0.5,
                "The empty workspace is not bounded to the board viewport width.");
            // Both backgrounds must be solid brushes with zero alpha; a null background makes
            // IsTransparent return false and fails this check.
            Require(IsTransparent(welcome.Background) && IsTransparent(welcomeSurface.Background),
                "The empty workspace still paints window or card chrome over the board.");
            // Hit testing at the center proves the transparent surface still receives input. In
            // WPF a Transparent brush, unlike a null one, keeps an element hit-testable.
            Require(welcome.AllowDrop && welcome.IsHitTestVisible &&
                    welcome.InputHitTest(new Point(welcome.ActualWidth * 0.5, welcome.ActualHeight * 0.5)) is not null,
                "The transparent board welcome surface is not a live drop target.");
            Require(FindVisualDescendant<Button>(welcome) is null,
                "The empty workspace still contains action buttons.");
            // Compares OpenType weight numbers, so any weight at or above SemiBold passes.
            Require(dropPrompt.FontSize >= 18 &&
                    dropPrompt.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight(),
                "The drag prompt is still too small or visually weak.");
            Require(string.Equals(dropPrompt.Text, "Add something to begin.", StringComparison.Ordinal),
                "The empty-board prompt does not use the requested guidance text.");
            // Maps the artwork's local render rectangle into root coordinates to get its on-screen
            // size, which must be at least 700 by 400.
            Rect artworkBoardBounds = artworkScale.TransformToAncestor(root)
                .TransformBounds(new Rect(artworkScale.RenderSize));
            Require(artworkBoardBounds.Width >= 700 && artworkBoardBounds.Height >= 400,
                "The welcome artwork is not materially larger on the board.");
            // Ink bounds count only pixels that were actually drawn, so a large host with a tiny
            // or blank image still fails the 360 by 285 minimum.
            Rect artworkInkBounds = GetRenderedInkBounds(artworkScale);
            Require(artworkMask.ImageSource is not null &&
                    artworkMask.ImageSource.ToString().EndsWith(
                        "/Assets/Splash/InRefWelcomeContent-Line-v5.png",
                        StringComparison.OrdinalIgnoreCase) &&
                    RenderOptions.GetBitmapScalingMode(artworkBorder) == BitmapScalingMode.HighQuality &&
                    artworkInkBounds.Width >= 360 && artworkInkBounds.Height >= 285,
                "The restored raster welcome graphic is missing, too small, or not high-quality scaled.");
            Require(welcomeContent.ActualWidth <= welcome.ActualWidth,
                "The responsive welcome content overflows the board viewport.");

            // Shrinks the window to 980 by 720 and pins the position again. The prompt must keep
            // at least 22 units of height, and its rendered height must match ActualHeight within
            // half a unit, meaning no scaling down.
            window.Width = 980;
            window.Height = 720;
            window.Left = -10000;
            window.Top = -10000;
            Pump(root);
            Rect promptBounds = dropPrompt.TransformToAncestor(root)
                .TransformBounds(new Rect(dropPrompt.RenderSize));
            Require(dropPrompt.ActualHeight >= 22 &&
                    Math.Abs(promptBounds.Height - dropPrompt.ActualHeight) < 0.5,
                "The drag prompt scales below its readable size at the minimum window width.");
            Require(welcomeContent.ActualWidth <= welcome.ActualWidth - 63,
                "The welcome content overflows the minimum-width board viewport.");
            RenderElement(root, Path.Combine(requestedOutputDir, "empty-workspace-minimum.png"));

            // Returns to the normal size before checking the tab strip and creation menu.
            window.Width = 1440;
            window.Height = 900;
            window.Left = -10000;
            window.Top = -10000;
            Pump(root);
            var projectStrip = FindVisualDescendant<BoardProjectTabStrip>(root)
                               ?? throw new InvalidOperationException("The shell has no board/project tab strip.");
            var creationMenu = projectStrip.FindName("CreationMenu") as EditorDropDownButton
                               ?? throw new InvalidOperationException("The shell has no unified document creation menu.");
            // With no buttons on the welcome, the creation menu in the tab strip is the remaining
            // creation route, so it must be visible, enabled and hit-testable.
            Require(creationMenu.IsVisible && creationMenu.IsEnabled && creationMenu.IsHitTestVisible,
                "Removing welcome buttons also removed the shell's document creation route.");
            Require(Math.Abs(creationMenu.Height - 32) < 0.01 &&
                    creationMenu.BorderThickness == new Thickness(0) &&
                    IsTransparent(creationMenu.Background),
                "The document creation control is not tab-height or still renders boxed chrome.");
            // ContrastRatio is (lighter + 0.05) / (darker + 0.05), so white on black gives 1.05 /
            // 0.05 = 21, and 4.5 is the floor here. In the dark theme the mark must also be light,
            // with luminance above 0.72.
            ThemeManager.ApplyThemeById("dark-arc");
            Pump(root);
            var darkMark = artworkBorder.Background as SolidColorBrush;
            var darkHeadline = dropPrompt.Foreground as SolidColorBrush;
            var darkBoard = root.TryFindResource("Brush.BoardBg") as SolidColorBrush;
            Require(darkMark is not null && darkHeadline is not null && darkBoard is not null &&
                    RelativeLuminance(darkMark.Color) > 0.72 &&
                    ContrastRatio(darkMark.Color, darkBoard.Color) >= 4.5 &&
                    ContrastRatio(darkHeadline.Color, darkBoard.Color) >= 4.5,
                "The board-native welcome content lacks dark-theme contrast.");
            RenderElement(root, Path.Combine(requestedOutputDir, "empty-workspace-dark.png"));

            // The light theme flips the mark requirement to luminance below 0.28, with the same
            // 4.5 contrast floor.
            ThemeManager.ApplyThemeById("light-arc");
            Pump(root);
            var lightMark = artworkBorder.Background as SolidColorBrush;
            var lightHeadline = dropPrompt.Foreground as SolidColorBrush;
            var lightBoard = root.TryFindResource("Brush.BoardBg") as SolidColorBrush;
            Require(lightMark is not null && lightHeadline is not null && lightBoard is not null &&
                    RelativeLuminance(lightMark.Color) < 0.28 &&
                    ContrastRatio(lightMark.Color, lightBoard.Color) >= 4.5 &&
                    ContrastRatio(lightHeadline.Color, lightBoard.Color) >= 4.5,
                "The board-native welcome content lacks light-theme contrast.");
            RenderElement(root, Path.Combine(requestedOutputDir, "empty-workspace-light.png"));

            // The original theme is applied again before the drop checks, so later screenshots use
            // it; a blank theme id is left alone.
            if (!string.IsNullOrWhiteSpace(originalTheme))
            {
                ThemeManager.ApplyThemeById(originalTheme);
                Pump(root);
            }

            // This PNG is reused later as the supported media file in the drop test, so it must be
            // rendered before that step.
            string outsideDropPath = Path.Combine(requestedOutputDir, "empty-workspace.png");
            RenderElement(root, outsideDropPath);
            // Plain text counts as a supported drag here. PreviewDragEnter alone must raise the
            // highlight to at least 0.2 opacity, and PreviewDragLeave must bring it under 0.01.
            var outsideDrop = new DataObject(DataFormats.UnicodeText, "InRef drop highlight smoke");
            RaiseDragEvent(welcome, DragDrop.PreviewDragEnterEvent, outsideDrop);
            Pump(root);
            Require(welcome.IsDropActive, "A supported drag did not activate the board drop feedback.");
            Require(dropHighlight.Opacity >= 0.2,
                "The active board drop feedback is not visibly highlighted.");
            RenderElement(root, Path.Combine(requestedOutputDir, "empty-workspace-drop-active.png"));
            RaiseDragEvent(welcome, DragDrop.PreviewDragLeaveEvent, outsideDrop);
            Pump(root);
            Require(!welcome.IsDropActive && dropHighlight.Opacity < 0.01,
                "Leaving the board did not clear the drop feedback.");

            // A text file written to disk is the unsupported case. The drag must stay inactive
            // with Effects None, and a full PreviewDrop and Drop must leave the no-board state and
            // the visible welcome untouched.
            string unsupportedPath = Path.Combine(requestedOutputDir, "unsupported-drop.txt");
            File.WriteAllText(unsupportedPath, "This file type is intentionally not board media.");
            var unsupported = new DataObject(DataFormats.FileDrop, new[] { unsupportedPath });
            RaiseDragEvent(welcome, DragDrop.PreviewDragEnterEvent, unsupported);
            DragEventArgs unsupportedOver = RaiseDragEvent(
                welcome, DragDrop.DragOverEvent, unsupported);
            Pump(root);
            Require(!welcome.IsDropActive &&
                    unsupportedOver.Effects == DragDropEffects.None,
                "An unsupported file is advertised as valid board content.");
            RaiseDragEvent(welcome, DragDrop.PreviewDropEvent, unsupported);
            RaiseDragEvent(welcome, DragDrop.DropEvent, unsupported);
            Pump(root);
            Require(!host.HasOpenBoards && welcome.Visibility == Visibility.Visible,
                "An unsupported file created an empty board and dismissed the prompt.");

            // The welcome must ignore a right-button press: no dismissal starts and no board
            // appears.
            RaisePreviewClick(welcome, MouseButton.Right);
            Pump(root);
            Require(!welcome.IsDismissed && !welcome.IsDismissing &&
                    welcome.Visibility == Visibility.Visible &&
                    !host.HasOpenBoards && host.BoardTabs.Count == 0,
                "Right-clicking the no-board surface changed the welcome or created a board.");

            // Captured so the click below can be checked as promoting this prepared tab rather
            // than adding a new one.
            BoardTabViewModel preparedTab = host.ActiveBoardTab;
            MouseButtonEventArgs promotionClick = VerifyWelcomePromotionBindings(host, root, welcome);
            // IsDismissing is read right away, before any pumping, so the fade is caught while
            // still in progress.
            Require(host.HasOpenBoards && host.BoardTabs.Count == 1 &&
                    promotionClick.Handled && welcome.IsDismissing,
                "A plain welcome click did not create exactly one board and begin the welcome fade.");
            Require(ReferenceEquals(host.ActiveBoardTab, preparedTab) &&
                    ReferenceEquals(host.Board, preparedTab.Board) &&
                    host.ActiveBoardTab.Title == "Board 1",
                "The first welcome click replaced the prepared document instead of promoting it.");
            WaitForWelcomeDismissal(root, welcome, "the plain-click welcome fade");
            // The tab container and the creation menu are compared in root coordinates. The menu
            // must start at or after the tab's right edge, match its height within half a unit and
            // end flush with the document content host.
            var promotedTabsList = projectStrip.FindName("BoardTabsList") as ItemsControl
                                   ?? throw new InvalidOperationException("The shell has no unified board/project tab list.");
            var promotedTabContainer = promotedTabsList.ItemContainerGenerator
                .ContainerFromItem(host.ActiveBoardTab) as FrameworkElement
                ?? throw new InvalidOperationException("The first board tab did not generate a visual container.");
            Rect promotedTabBounds = promotedTabContainer.TransformToAncestor(root)
                .TransformBounds(new Rect(promotedTabContainer.RenderSize));
            Rect promotedMenuBounds = creationMenu.TransformToAncestor(root)
                .TransformBounds(new Rect(creationMenu.RenderSize));
            var documentContent = window.FindName("DocumentTabsContent") as FrameworkElement
                                  ?? throw new InvalidOperationException("The shell has no document-tab content host.");
            Rect documentContentBounds = documentContent.TransformToAncestor(root)
                .TransformBounds(new Rect(documentContent.RenderSize));
            Require(promotedMenuBounds.Left >= promotedTabBounds.Right &&
                    Math.Abs(promotedMenuBounds.Height - promotedTabBounds.Height) < 0.5 &&
                    Math.Abs(promotedMenuBounds.Right - documentContentBounds.Right) < 0.5,
                "The document creation control is not positioned after the board tabs at matching height, or trailing divider chrome remains.");
            // A board created by a click must contain no items, links or feedback notes and must
            // not be dirty.
            Require(host.Board.Items.Count == 0 && host.Board.Links.Count == 0 &&
                    host.Board.FeedbackNotes.Count == 0 && !host.Board.IsDirty,
                "The click-created board was not a clean empty board.");
            VerifyInteractionStatusBindings(host, root);

            using (BoardCloseGuard.SuppressConfirmedPrompts())
                host.CloseActiveBoardTabCommand.Execute(null);
            Pump(root);
            Require(!host.HasOpenBoards && host.BoardTabs.Count == 0 &&
                    !welcome.IsDismissed && welcome.Visibility == Visibility.Visible,
                "Closing the click-created board did not restore the welcome lifecycle.");
            // The fresh backing document must differ from the closed one by object, board and both
            // ids, and must stay out of BoardTabs.
            var unpromotedFreshTab = host.ActiveBoardTab;
            Require(!ReferenceEquals(unpromotedFreshTab, preparedTab) &&
                    !ReferenceEquals(unpromotedFreshTab.Board, preparedTab.Board) &&
                    unpromotedFreshTab.DocumentId != preparedTab.DocumentId &&
                    unpromotedFreshTab.Board.LocalDocumentId != preparedTab.Board.LocalDocumentId &&
                    !host.BoardTabs.Contains(unpromotedFreshTab),
                "Closing the promoted document reused its identity for the next empty workspace.");
            // With Brush armed, the next left click must still promote the fresh document and
            // dismiss the welcome. The Brush flag is reset before the board is closed.
            host.BoardBrushToolEnabled = true;
            Pump(root);
            MouseButtonEventArgs brushPromotionClick = RaisePreviewClick(welcome, MouseButton.Left);
            Require(ReferenceEquals(host.ActiveBoardTab, unpromotedFreshTab) &&
                    ReferenceEquals(host.Board, unpromotedFreshTab.Board),
                "The next welcome gesture failed to promote the fresh empty-workspace document.");
            WaitForWelcomeDismissal(root, welcome, "the first Brush welcome fade");
            Require(host.HasOpenBoards && host.BoardTabs.Count == 1 &&
                    brushPromotionClick.Handled && welcome.IsDismissed &&
                    welcome.Visibility == Visibility.Collapsed,
                $"The first Brush gesture did not create a board, dismiss the welcome, and reach the Brush tool " +
                $"(open={host.HasOpenBoards}, tabs={host.BoardTabs.Count}, brush={host.BoardBrushToolEnabled}, " +
                $"handled={brushPromotionClick.Handled}, dismissed={welcome.IsDismissed}, welcome={welcome.Visibility}).");
            host.BoardBrushToolEnabled = false;
            using (BoardCloseGuard.SuppressConfirmedPrompts())
                host.CloseActiveBoardTabCommand.Execute(null);
            Pump(root);
            Require(!host.HasOpenBoards && host.BoardTabs.Count == 0 &&
                    !welcome.IsDismissed && welcome.Visibility == Visibility.Visible,
                "Closing the Brush-created board did not restore the welcome lifecycle.");

            // With Text armed, the promoting click must also place one Text item, leaving the
            // board dirty and shown in the Outliner.
            host.TextToolEnabled = true;
            MouseButtonEventArgs textPromotionClick = RaisePreviewClick(welcome, MouseButton.Left);
            WaitForWelcomeDismissal(root, welcome, "the first Text welcome fade");
            Require(host.HasOpenBoards && host.BoardTabs.Count == 1 &&
                    textPromotionClick.Handled && host.Board.Items.Count == 1 &&
                    host.HasOutlinerItems &&
                    host.Board.Items.Single().Kind == ImageItemViewModel.BoardObjectKind.Text &&
                    host.Board.IsDirty && welcome.Visibility == Visibility.Collapsed,
                "The generic welcome-tool route did not preserve the first Text creation action.");
            // The inline editor opened by text creation is closed before the board is, so its
            // popup does not stay open into the next step.
            CloseInlineTextEditor(boardCanvas);
            Pump(root);
            using (BoardCloseGuard.SuppressConfirmedPrompts())
                host.CloseActiveBoardTabCommand.Execute(null);
            Pump(root);
            Require(!host.HasOpenBoards && welcome.Visibility == Visibility.Visible,
                "Closing the Text-created board did not restore the welcome lifecycle.");

            // AddNote from the no-board state must create a board and leave a pending Note
            // placement. That placement is then committed at 120, 90 on the same board.
            host.AddNoteCommand.Execute(null);
            Require(host.HasOpenBoards && host.BoardTabs.Count == 1 &&
                    host.PendingBoardItemPlacement?.Kind == Boards.Application.BoardItemPlacementKind.Note &&
                    welcome.IsDismissing,
                "Starting an Add command from the welcome did not create a board and preserve placement.");
            WaitForWelcomeDismissal(root, welcome, "the first Add-command welcome fade");
            ImageItemViewModel? placedByAdd = host.CommitBoardItemPlacement(
                new Point(120, 90), deferPresentationNotification: false);
            Require(placedByAdd is { Kind: ImageItemViewModel.BoardObjectKind.Note } &&
                    host.Board.Items.Count == 1,
                "The first Add command did not place its item on the board it created.");
            CloseInlineTextEditor(boardCanvas);
            using (BoardCloseGuard.SuppressConfirmedPrompts())
                host.CloseActiveBoardTabCommand.Execute(null);
            Pump(root);
            Require(!host.HasOpenBoards && welcome.Visibility == Visibility.Visible,
                "Closing the Add-command board did not restore the welcome lifecycle.");

            // NewCommand yields a board with no items. It must stay clean, and the sidebar stays
            // collapsed since there is nothing to outline.
            host.NewCommand.Execute(null);
            Require(welcome.IsDismissing,
                "Creating an empty board did not begin the welcome fade.");
            WaitForWelcomeDismissal(root, welcome, "the explicit-New welcome fade");
            Require(host.BoardTabs.Count == 1 && host.HasOpenBoards && !host.HasOutlinerItems &&
                    window.SidebarOpen.Visibility == Visibility.Collapsed && window.SidebarColumn.Width.Value == 0,
                "New did not recover from the empty workspace.");
            Require(welcome.IsDismissed && welcome.Visibility == Visibility.Collapsed &&
                    !welcome.IsVisible,
                "The welcome did not finish fading after the first empty board was created.");
            RenderElement(root, Path.Combine(requestedOutputDir, "new-empty-board.png"));
            Require(host.Board.Items.Count == 0 && !host.Board.IsDirty,
                "The explicitly-created empty board was unexpectedly modified by the welcome fade.");
            // Starting a rename and raising a tab collection notification must not bring the
            // welcome back while a board is open. The rename is cancelled afterwards.
            host.ActiveBoardTab.BeginRename();
            host.NotifyBoardTabCollectionChanged();
            Pump(root);
            Require(welcome.IsDismissed && welcome.Visibility == Visibility.Collapsed,
                "A tab-state notification incorrectly restored the dismissed welcome.");
            host.ActiveBoardTab.CancelRename();
            host.NotifyBoardTabCollectionChanged();

            // Closing the last board must reset the welcome to visible and not dismissed, ready
            // for the drop test.
            host.CloseActiveBoardTabCommand.Execute(null);
            Pump(root);
            Require(!host.HasOpenBoards && !welcome.IsDismissed &&
                    welcome.Visibility == Visibility.Visible,
                "Closing the final board did not restore the board-native drop prompt.");

            // The earlier screenshot file is dropped as media. DragOver must offer Copy,
            // PreviewDrop must already clear the highlight, and Drop must produce one board with
            // one Image item whose path matches the file. The wait allows up to eight seconds.
            var imageDrop = new DataObject(DataFormats.FileDrop, new[] { outsideDropPath });
            RaiseDragEvent(welcome, DragDrop.PreviewDragEnterEvent, imageDrop);
            DragEventArgs imageOver = RaiseDragEvent(welcome, DragDrop.DragOverEvent, imageDrop);
            Pump(root);
            Require(welcome.IsDropActive && imageOver.Effects == DragDropEffects.Copy,
                "A supported media drag is not advertised as a board copy.");
            RaiseDragEvent(welcome, DragDrop.PreviewDropEvent, imageDrop);
            Require(!welcome.IsDropActive && dropHighlight.Opacity < 0.01,
                "PreviewDrop did not clear the board drop highlight.");
            RaiseDragEvent(welcome, DragDrop.DropEvent, imageDrop);
            PumpUntil(root, () => host.BoardTabs.Count == 1 && host.Board.Items.Count == 1,
                TimeSpan.FromSeconds(8), "the dropped image to materialize");
            WaitForWelcomeDismissal(root, welcome, "the first drop welcome fade");
            ImageItemViewModel imageOnBoard = host.Board.Items.Single();
            Require(imageOnBoard.Kind == ImageItemViewModel.BoardObjectKind.Image &&
                    host.HasOutlinerItems &&
                    string.Equals(Path.GetFullPath(imageOnBoard.Path), Path.GetFullPath(outsideDropPath),
                        StringComparison.OrdinalIgnoreCase),
                "Dropping media on the empty board did not create a board and add the media.");
            Require(welcome.Visibility == Visibility.Collapsed && !welcome.IsVisible,
                "The drag prompt did not disappear after the media drop.");

            // A second layout pass makes sure the tab container and its inner ListBoxItem exist
            // before drags are routed to them.
            Layout(root, 1440, 900);
            var populatedTab = host.ActiveBoardTab;
            DependencyObject populatedTabItem = promotedTabsList.ItemContainerGenerator
                .ContainerFromItem(populatedTab)
                ?? throw new InvalidOperationException("The populated board tab did not generate a visual container.");
            var populatedListItem = FindVisualDescendant<ListBoxItem>(populatedTabItem)
                ?? throw new InvalidOperationException("The populated board tab has no routed drop target.");

            // The strip is an above-board surface, not its canvas drop owner.
            DragEventArgs forwardedOver = RaiseDragEvent(
                populatedListItem, DragDrop.DragOverEvent, imageDrop);
            // Handled with Copy means the drag over the tab was answered with the board's copy
            // effect, not refused or claimed by the strip.
            Require(forwardedOver.Handled && forwardedOver.Effects == DragDropEffects.Copy,
                "The tab strip intercepted a subsequent external media drag before the board viewport could accept it.");
            var detachedOutlinerDrag = RaiseDragEvent(
                window.OutlinerList, DragDrop.DragOverEvent, imageDrop);
            var detachedOutlinerDrop = RaiseDragEvent(
                window.OutlinerList, DragDrop.DropEvent, imageDrop);
            // External media over the Outliner must stay unhandled for both DragOver and Drop.
            Require(!detachedOutlinerDrag.Handled && !detachedOutlinerDrop.Handled,
                "The Outliner consumed an external media drag or drop instead of leaving it available to the window route.");
            // Dropping on the tab must add a second item to the same active board, with the tab
            // count still one.
            BoardTabViewModel tabBeforeForwardedDrop = host.ActiveBoardTab;
            DragEventArgs forwardedDrop = RaiseDragEvent(populatedListItem, DragDrop.DropEvent, imageDrop);
            PumpUntil(root, () => host.Board.Items.Count == 2,
                TimeSpan.FromSeconds(8), "the second image dropped over the populated tab to materialize");
            Require(forwardedDrop.Handled && host.BoardTabs.Count == 1 &&
                    ReferenceEquals(host.ActiveBoardTab, tabBeforeForwardedDrop),
                "A subsequent external media drop over the tab did not reach the active board route exactly once.");

            // Only the document owner's typed reorder interaction keeps its local Outliner drag
            // ownership. External descriptors above are window-route-only inside this owner.
            var internalReorder = new DataObject(typeof(List<Guid>), new List<Guid> { host.Board.Items[0].Id });
            // The data object is keyed by typeof(List<Guid>), holds the first item's id and allows
            // Move. The Outliner must handle both events and keep the Move effect.
            DragEventArgs outlinerDragOver = RaiseDragEvent(
                window.OutlinerList, DragDrop.DragOverEvent, internalReorder, DragDropEffects.Move);
            DragEventArgs outlinerDrop = RaiseDragEvent(
                window.OutlinerList, DragDrop.DropEvent, internalReorder, DragDropEffects.Move);
            Pump(root);
            Require(outlinerDragOver.Handled && outlinerDragOver.Effects == DragDropEffects.Move &&
                    outlinerDrop.Handled && outlinerDrop.Effects == DragDropEffects.Move,
                "The Outliner did not consume its typed internal reorder drag and drop.");

            // After the drops, closing returns the welcome with the highlight fully off.
            using (BoardCloseGuard.SuppressConfirmedPrompts())
                host.CloseActiveBoardTabCommand.Execute(null);
            Pump(root);
            Require(!host.HasOpenBoards && welcome.Visibility == Visibility.Visible &&
                    !welcome.IsDropActive && dropHighlight.Opacity < 0.01,
                "The drag prompt did not return after the final board was closed.");

            // HTML carrying an img tag must be recognized as image paste data that can create a
            // board.
            var htmlImage = new DataObject(DataFormats.Html,
                "<img src=\"https://example.com/reference-board\" alt=\"Reference\">");
            Require(host.ContainsImagePasteData(htmlImage),
                "An HTML image paste is not recognized as able to create a board.");
            // A bare URL is not immediate image data, but the policy still returns it as a
            // candidate for later content checks, both with and without a file extension.
            var plainImageUrl = new DataObject(DataFormats.UnicodeText,
                "https://example.com/reference-board.png");
            Require(!host.ContainsImagePasteData(plainImageUrl) &&
                    EmptyWorkspaceDropPolicy.TryGetPublicImageUrlPasteCandidate(
                        plainImageUrl, out string? immediateImageUrl) &&
                    immediateImageUrl == "https://example.com/reference-board.png",
                "A public image URL is not deferred for content-validated board creation.");
            Require(EmptyWorkspaceDropPolicy.TryGetPublicImageUrlPasteCandidate(
                    new DataObject(DataFormats.UnicodeText, "https://example.com/reference-board"),
                    out string? extensionlessImageUrl) &&
                    extensionlessImageUrl == "https://example.com/reference-board",
                "An extensionless public image URL is not eligible for content validation.");
            // Table text plus a Bitmap entry that is only a string, stored without autoconvert,
            // must not be classed as an image. Pasting it must create one board with one Table
            // item.
            var structuredTableWithImageSidecar = new DataObject();
            structuredTableWithImageSidecar.SetData(DataFormats.Bitmap, "table preview", false);
            structuredTableWithImageSidecar.SetData(DataFormats.UnicodeText, "Name\tValue\r\nAlpha\t1");
            Require(!host.ContainsImagePasteData(structuredTableWithImageSidecar),
                "A structured table bitmap sidecar was misclassified as an image paste.");
            // PumpUntil keeps the dispatcher running while the paste task finishes. GetResult
            // afterwards rethrows any exception from the paste.
            Task tablePasteTask = host.PasteClipboardDataAsync(structuredTableWithImageSidecar);
            PumpUntil(root, () => tablePasteTask.IsCompleted, TimeSpan.FromSeconds(5),
                "the table-with-bitmap paste to finish");
            tablePasteTask.GetAwaiter().GetResult();
            WaitForWelcomeDismissal(root, welcome, "the first table-paste welcome fade");
            Require(host.HasOpenBoards && host.BoardTabs.Count == 1 &&
                    host.Board.Items.Count == 1 &&
                    host.Board.Items.Single().Kind == ImageItemViewModel.BoardObjectKind.Table &&
                    host.Board.IsDirty,
                "A structured table paste did not create one populated board through the table path.");
            using (BoardCloseGuard.SuppressConfirmedPrompts())
                host.CloseActiveBoardTabCommand.Execute(null);
            Pump(root);
            Require(!host.HasOpenBoards && host.BoardTabs.Count == 0,
                "Closing the table-paste board did not restore the no-board state.");

            // Plain text pasted with no board open must create one board holding a single Text
            // item with exactly that content.
            var plainTextPaste = new DataObject(DataFormats.UnicodeText, "First reference");
            Task plainTextPasteTask = host.PasteClipboardDataAsync(plainTextPaste);
            PumpUntil(root, () => plainTextPasteTask.IsCompleted, TimeSpan.FromSeconds(5),
                "the plain-text paste to finish");
            plainTextPasteTask.GetAwaiter().GetResult();
            WaitForWelcomeDismissal(root, welcome, "the first text-paste welcome fade");
            Require(host.BoardTabs.Count == 1 && host.Board.Items.Count == 1 &&
                    host.Board.Items.Single().Kind == ImageItemViewModel.BoardObjectKind.Text &&
                    string.Equals(host.Board.Items.Single().TextContent, "First reference", StringComparison.Ordinal),
                "Plain text pasted from the welcome did not create one populated board.");
            using (BoardCloseGuard.SuppressConfirmedPrompts())
                host.CloseActiveBoardTabCommand.Execute(null);
            Pump(root);
            Require(!host.HasOpenBoards && host.BoardTabs.Count == 0,
                "Closing the text-paste board did not restore the no-board state.");

            // Code-like text with a Bitmap entry is not image data. Adding a CSV entry whose
            // payload is a plain object flips the result, so the bitmap then counts as the image
            // paste.
            var inferredCodeWithBitmapSidecar = new DataObject();
            inferredCodeWithBitmapSidecar.SetData(DataFormats.Bitmap, "code preview", false);
            inferredCodeWithBitmapSidecar.SetData(DataFormats.UnicodeText,
                "using System;\r\npublic static class ClipboardExample { }\r\n");
            Require(!host.ContainsImagePasteData(inferredCodeWithBitmapSidecar),
                "An inferred-code bitmap sidecar was misclassified as an image paste.");
            inferredCodeWithBitmapSidecar.SetData(DataFormats.CommaSeparatedValue, new object(), false);
            Require(host.ContainsImagePasteData(inferredCodeWithBitmapSidecar),
                "A malformed CSV advertisement incorrectly outranked a usable bitmap paste.");
            // A .png file containing text must be rejected both by the check and by the paste
            // itself, leaving no board behind.
            string corruptImagePath = Path.Combine(requestedOutputDir, "corrupt-clipboard.png");
            File.WriteAllText(corruptImagePath, "This is not encoded image data.");
            var corruptImagePaste = new DataObject(DataFormats.FileDrop, new[] { corruptImagePath });
            Require(!host.ContainsImagePasteData(corruptImagePaste),
                "A corrupt image file was accepted for automatic board creation.");
            Task corruptImagePasteTask = host.PasteClipboardDataAsync(corruptImagePaste);
            PumpUntil(root, () => corruptImagePasteTask.IsCompleted, TimeSpan.FromSeconds(5),
                "the corrupt image paste to finish");
            corruptImagePasteTask.GetAwaiter().GetResult();
            Pump(root);
            Require(!host.HasOpenBoards && host.BoardTabs.Count == 0,
                "A corrupt image paste left a junk board behind.");

            // A Bitmap entry that holds only a string must also leave no board and keep the
            // welcome visible.
            var invalidPaste = new DataObject();
            invalidPaste.SetData(DataFormats.Bitmap, "not a bitmap", false);
            Task invalidPasteTask = host.PasteClipboardDataAsync(invalidPaste);
            PumpUntil(root, () => invalidPasteTask.IsCompleted, TimeSpan.FromSeconds(5),
                "the invalid bitmap paste to finish");
            invalidPasteTask.GetAwaiter().GetResult();
            Pump(root);
            Require(!host.HasOpenBoards && host.BoardTabs.Count == 0 &&
                    welcome.Visibility == Visibility.Visible,
                "A rejected bitmap paste left an empty provisional board behind.");

            // A real 48 by 32 image at 96 DPI, filled with one color, is frozen and put on a
            // DataObject with SetImage.
            var bitmap = new RenderTargetBitmap(48, 32, 96, 96, PixelFormats.Pbgra32);
            var bitmapVisual = new DrawingVisual();
            using (DrawingContext context = bitmapVisual.RenderOpen())
                context.DrawRectangle(Brushes.CornflowerBlue, null,
                    new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            bitmap.Render(bitmapVisual);
            bitmap.Freeze();
            var clipboardImage = new DataObject();
            clipboardImage.SetImage(bitmap);
            Task firstBitmapPasteTask = host.PasteClipboardDataAsync(clipboardImage);
            PumpUntil(root, () => firstBitmapPasteTask.IsCompleted, TimeSpan.FromSeconds(8),
                "the first clipboard bitmap to materialize");
            firstBitmapPasteTask.GetAwaiter().GetResult();
            WaitForWelcomeDismissal(root, welcome, "the first bitmap-paste welcome fade");
            Require(host.BoardTabs.Count == 1 && host.HasOpenBoards &&
                    host.Board.Items.Count == 1 &&
                    host.HasOutlinerItems &&
                    host.Board.Items.Single().Kind == ImageItemViewModel.BoardObjectKind.Image &&
                    host.Board.IsDirty,
                $"Pasting a clipboard image from the no-board state did not create one populated board " +
                $"(tabs={host.BoardTabs.Count}, open={host.HasOpenBoards}, items={host.Board.Items.Count}, " +
                $"kind={host.Board.Items.SingleOrDefault()?.Kind}, dirty={host.Board.IsDirty}, status={host.StatusText}).");
            Require(welcome.Visibility == Visibility.Collapsed,
                "The welcome remained visible after the clipboard image created a board.");

            // A second paste of the same data must go into the active board, giving two items and
            // still one tab.
            BoardTabViewModel bitmapTab = host.ActiveBoardTab;
            Task secondBitmapPasteTask = host.PasteClipboardDataAsync(clipboardImage);
            PumpUntil(root, () => secondBitmapPasteTask.IsCompleted, TimeSpan.FromSeconds(8),
                "the second clipboard bitmap to materialize");
            secondBitmapPasteTask.GetAwaiter().GetResult();
            Pump(root);
            Require(host.BoardTabs.Count == 1 && ReferenceEquals(host.ActiveBoardTab, bitmapTab) &&
                    host.Board.Items.Count == 2,
                "Pasting another image created a redundant board instead of using the active board.");
            using (BoardCloseGuard.SuppressConfirmedPrompts())
                host.CloseActiveBoardTabCommand.Execute(null);
            Pump(root);
            Require(!host.HasOpenBoards && host.BoardTabs.Count == 0 &&
                    !welcome.IsDismissed && welcome.Visibility == Visibility.Visible,
                "Closing the clipboard-created board did not restore the welcome lifecycle.");

            Console.WriteLine($"BOARD TAB LIFECYCLE SMOKE PASSED: {requestedOutputDir}");
        }
        catch (Exception ex)
        {
            // Any exception, including Require failures and PumpUntil timeouts, is written to
            // stderr with its mode label and sets the exit code to 1. The method still returns
            // true.
            Console.Error.WriteLine(($"{(coldStrokeShell ? "COLD STROKE SHELL" : "BOARD TAB LIFECYCLE")} " +
                                     $"SMOKE FAILED: {ex}"));
            exitCode = 1;
        }
        finally
        {
            // The nested finally makes sure the environment variable, theme and shutdown mode are
            // restored even if closing the window throws.
            try
            {
                using (BoardCloseGuard.SuppressConfirmedPrompts())
                    window?.Close();
            }
            finally
            {
                Environment.SetEnvironmentVariable("INREF_PROJECT_INDEX_PATH", previousIndexPath);
                if (!string.IsNullOrWhiteSpace(originalTheme))
                {
                    // Errors while restoring the theme are swallowed, so they cannot replace the
                    // outcome already recorded.
                    try { ThemeManager.ApplyThemeById(originalTheme); } catch { }
                }
                // The shutdown mode is restored only when an application existed and a value was
                // captured.
                if (application is not null && previousShutdown.HasValue)
                    application.ShutdownMode = previousShutdown.Value;
            }
        }

        return true;
    }

    /// <summary>
    /// Creates drag args at a fixed point (24, 24) inside the target, sets the routed event and
    /// raises it synchronously. The returned args carry Handled and Effects as the handlers left
    /// them; Copy is the default allowed effect.
    /// </summary>
    private static DragEventArgs RaiseDragEvent(
        UIElement target,
        RoutedEvent routedEvent,
        IDataObject data,
        DragDropEffects allowedEffects = DragDropEffects.Copy)
    {
        DragEventArgs args = CreateDragEventArgs(data, target, new Point(24, 24), allowedEffects);
        args.RoutedEvent = routedEvent;
        target.RaiseEvent(args);
        return args;
    }

    /// <summary>
    /// Simulates only the preview press, with no release. Callers get back the same args the
    /// handlers saw, so Handled can be checked.
    /// </summary>
    private static MouseButtonEventArgs RaisePreviewClick(UIElement target, MouseButton button)
    {
        var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, button)
        {
            RoutedEvent = Mouse.PreviewMouseDownEvent,
            Source = target
        };
        target.RaiseEvent(args);
        return args;
    }

    /// <summary>
    /// Succeeds only when the welcome is dismissed, no longer dismissing and Collapsed. Three
    /// seconds allow for the fade.
    /// </summary>
    private static void WaitForWelcomeDismissal(
        FrameworkElement root,
        EmptyWorkspaceWelcomeView welcome,
        string operation)
    {
        PumpUntil(
            root,
            () => welcome.IsDismissed && !welcome.IsDismissing &&
                  welcome.Visibility == Visibility.Collapsed,
            TimeSpan.FromSeconds(3),
            operation);
    }

    /// <summary>
    /// Reads the canvas's private _inlineEditPopup field by reflection and closes the popup if one
    /// is stored. If the field is absent or holds no Popup, nothing happens.
    /// </summary>
    private static void CloseInlineTextEditor(BoardCanvas canvas)
    {
        var field = typeof(BoardCanvas).GetField("_inlineEditPopup",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (field?.GetValue(canvas) is Popup popup)
            popup.IsOpen = false;
    }

    /// <summary>
    /// DragEventArgs has no public constructor, so its non-public one is found by exact signature:
    /// data, key states, allowed effects, source and point. The args are built with no keys
    /// pressed.
    /// </summary>
    private static DragEventArgs CreateDragEventArgs(
        IDataObject data,
        DependencyObject source,
        Point point,
        DragDropEffects allowedEffects)
    {
        var constructor = typeof(DragEventArgs).GetConstructor(
            BindingFlags.Instance | BindingFlags.NonPublic,
            null,
            new[] { typeof(IDataObject), typeof(DragDropKeyStates), typeof(DragDropEffects), typeof(DependencyObject), typeof(Point) },
            null)
            ?? throw new InvalidOperationException("WPF has no drag-event constructor for the smoke harness.");
        return (DragEventArgs)constructor.Invoke(new object[]
        {
            data,
            DragDropKeyStates.None,
            allowedEffects,
            source,
            point
        });
    }

    /// <summary>
    /// Only a SolidColorBrush with alpha 0 counts. Null, other brush types and partly transparent
    /// colors return false.
    /// </summary>
    private static bool IsTransparent(Brush? brush) =>
        brush is SolidColorBrush solid && solid.Color.A == 0;

    /// <summary>
    /// sRGB relative luminance, from 0 for black to 1 for white. Example: channel 10 gives 10/255 ≈
    /// 0.0392, which is below 0.04045, so the result is 0.0392/12.92 ≈ 0.0030. Channel 255 gives 1,
    /// and 1.055/1.055 raised to 2.4 is 1.
    /// </summary>
    private static double RelativeLuminance(Color color)
    {
        double Linearize(byte channel)
        {
            double value = channel / 255.0;
            return value <= 0.04045
                ? value / 12.92
                : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        // Green carries most of the weight: pure green scores 0.7152 and pure blue only 0.0722,
        // which is why the 0.72 and 0.28 theme thresholds depend mostly on the green channel.
        return 0.2126 * Linearize(color.R) +
               0.7152 * Linearize(color.G) +
               0.0722 * Linearize(color.B);
    }

    /// <summary>
    /// The argument order does not matter, and equal colors give 1. Example: luminances 1 and 0
    /// give (1 + 0.05) / (0 + 0.05) = 21.
    /// </summary>
    private static double ContrastRatio(Color first, Color second)
    {
        double firstLuminance = RelativeLuminance(first);
        double secondLuminance = RelativeLuminance(second);
        double lighter = Math.Max(firstLuminance, secondLuminance);
        double darker = Math.Min(firstLuminance, secondLuminance);
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// Forces a measure and arrange at an explicit size rather than waiting for the off-screen
    /// window's own layout pass, then pumps so bindings settle too.
    /// </summary>
    private static void Layout(FrameworkElement root, double width, double height)
    {
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        Pump(root);
    }

    /// <summary>
    /// Runs dispatcher work down to ApplicationIdle priority, then forces any layout that work
    /// invalidated, so callers read settled sizes and bound values.
    /// </summary>
    private static void Pump(FrameworkElement root)
    {
        root.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
        root.UpdateLayout();
    }

    /// <summary>
    /// Polls about every ten milliseconds, pumping before each check, until the condition holds or
    /// the deadline passes. It then throws TimeoutException naming the operation. A zero timeout
    /// throws without checking once.
    /// </summary>
    private static void PumpUntil(
        FrameworkElement root,
        Func<bool> condition,
        TimeSpan timeout,
        string operation)
    {
        // UTC time keeps local clock adjustments from stretching or shortening the wait.
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            Pump(root);
            if (condition())
                return;
            System.Threading.Thread.Sleep(10);
        }
        throw new TimeoutException($"Timed out waiting for {operation}.");
    }

    /// <summary>
    /// Renders the element at its actual size, at least 1 by 1, at 96 DPI and scans for pixels with
    /// alpha above 8, returning their tight box in pixels. Example: if only columns 3 to 5 of rows
    /// 2 to 4 pass, the result is x 3, y 2, width 3, height 3.
    /// </summary>
    private static Rect GetRenderedInkBounds(FrameworkElement element)
    {
        int width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);

        // Pbgra32 uses four bytes per pixel, and rows here are packed with no padding.
        int stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);

        int left = width;
        int top = height;
        int right = -1;
        int bottom = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // In Pbgra32 byte order, offset 3 within each pixel is alpha. An alpha of 8 or
                // lower is treated as empty, so near-invisible edge pixels do not widen the box.
                byte alpha = pixels[y * stride + x * 4 + 3];
                if (alpha <= 8) continue;
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }

        // When no pixel passed, right stays at -1 while left stays at width, so this returns
        // Rect.Empty rather than a negative box.
        if (right < left || bottom < top) return Rect.Empty;
        return new Rect(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// Searches depth-first, testing each child before its descendants, and returns the first
    /// match. The root itself is never tested, and null means nothing matched.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed) return typed;
            T? nested = FindVisualDescendant<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Writes the element at its actual size, rounded up and at least 1 by 1, as a 96 DPI PNG,
    /// replacing any existing file at that path.
    /// </summary>
    private static void RenderElement(FrameworkElement element, string outputPath)
    {
        int width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    /// <summary>
    /// Every assertion goes through here, and the thrown message becomes the failure text that
    /// TryRunFromArgs logs.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
