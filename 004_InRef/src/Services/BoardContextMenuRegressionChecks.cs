/*
 * Runs a command-line smoke suite for the board's context menus and related canvas behaviour.
 * TryRunFromArgs looks for the switch and then either opens the full editor for a manual look or
 * calls Run. Run sends every named case through RunCase, so one failure does not stop the rest,
 * and then throws a single exception listing every failure. Most cases build a fresh
 * BoardViewModel, select items with AddSelectedItem, and capture a selection snapshot. They
 * resolve that snapshot against capability flags from NewRuntime and then check the resulting
 * action IDs with RequireContains, RequireAbsent or RequireOnly. Other cases drive WPF controls
 * directly, such as the menu presenter, a hosted BoardCanvas or the group inspector.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using InRef.Controls;
using InRef.Foundation;
using InRef.Models;
using InRef.Shell;
using InRef.Systems.Boards.Application;
using InRef.UI;
using InRef.ViewModels;
using InRef.Code.Systems.Inspector.Presentation;

namespace InRef.Services;

/// <summary>
/// Stateless entry point. Each case creates its own view models. The only shared state it touches
/// is the UI scale and user-preference singletons, and the code restores those before returning.
/// </summary>
public static class BoardContextMenuRegressionChecks
{
    /// <summary>
    /// The switch is matched case-insensitively against every argument, so its position on the
    /// command line does not matter.
    /// </summary>
    public const string CommandLineSwitch = "--board-context-smoke";

    /// <summary>
    /// Returns false only when args is null or lacks the switch, so the caller can continue normal
    /// startup. Otherwise it returns true, with exitCode 0 on a pass or 1 on any exception.
    /// Example: ["--BOARD-CONTEXT-SMOKE", "--visual"] returns true and runs the visual mode.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // An out parameter must be assigned before the early return below.
        exitCode = 0;
        if (args is null ||
            !args.Any(arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)))
            return false;
        try
        {
            // "--visual" is also matched case-insensitively anywhere in args. It replaces the
            // automated checks, so no assertions run in this mode. The pass line prints once the
            // dialog is closed without an exception.
            if (args.Any(arg => string.Equals(arg, "--visual", StringComparison.OrdinalIgnoreCase)))
            {
                RunInteractiveVisual();
                Console.WriteLine("BOARD CONTEXT VISUAL SMOKE PASSED");
            }
            else
            {
                // If Run throws, control jumps to the catch block and the layout checks below
                // never run.
                Run();
                BoardLayoutRegressionChecks.Run();
                Console.WriteLine("BOARD CONTEXT SMOKE PASSED");
            }
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, goes to standard error. The
            // aggregated message from Run appears here.
            Console.Error.WriteLine($"BOARD CONTEXT SMOKE FAILED: {ex}");
            exitCode = 1;
        }
        return true;
    }

    /// <summary>
    /// Opens the complete editor and shell over a small deterministic board so
    /// every resolved action can be confirmed visually. A second tab is opened
    /// so context targeting can be checked against a board with its own items.
    /// </summary>
    private static void RunInteractiveVisual()
    {
        // Application.Current can be null when no WPF Application object exists, so every later
        // use of it is null-guarded.
        var application = Application.Current;
        // Nullable so the finally block can skip restoring a shutdown mode when there was no
        // application.
        ShutdownMode? previousShutdownMode = application?.ShutdownMode;
        var previousScale = UiScaleService.Instance.UiScale;
        MainWindow? window = null;
        // Disposed when the method returns, which is after the finally block below. Preference
        // changes made while the shell is open are therefore rolled back last.
        using var _ = UserPreferencesService.PreserveCurrentForDiagnostics();
        try
        {
            // With WPF's default shutdown modes, closing this window could end the process.
            // Explicit shutdown keeps the application alive after the dialog closes.
            if (application is not null) application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Run at 100% without saving the preference; the previous scale is
            // restored after the visual shell closes.
            UiScaleService.Instance.SetUiScale(1, persist: false);

            window = new MainWindow(suppressUserWorkspaceState: true)
            {
                Title = "InRef — Context menu visual smoke",
                Width = 1440,
                Height = 900,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = true
            };
            // Pattern matching also binds vm. A missing or different DataContext fails
            // immediately, and TryRunFromArgs reports it with exit code 1.
            if (window.DataContext is not MainViewModel vm)
                throw new InvalidOperationException("MainWindow has no editor view model.");
            // Auto-hide is off and the status bar and sidebar are shown so the chrome stays
            // visible. The Selection tool starts active because a right-click with another tool
            // active cancels that tool instead of opening a menu, as
            // TestSecondaryButtonCancelsViewportTools checks.
            vm.IsAutoHideUiEnabled = false;
            vm.IsStatusBarVisible = true;
            vm.IsSidebarOpen = true;
            vm.ActivateSelectionTool();

            // Captured before the new tab command runs, because afterwards ActiveBoardTab refers
            // to the new tab.
            BoardTabViewModel firstTab = vm.ActiveBoardTab;
            firstTab.Title = "Context menu specimen";
            // The specimen is added while the first tab is still the active one.
            AddVisualSpecimen(vm.Board);

            // A second board previously reused the same two item/link IDs and could
            // make a successful canvas right-click resolve the wrong selection.
            vm.NewBoardTabCommand.Execute(null);
            vm.ActiveBoardTab.Title = "Second board";
            // Switches back so the window opens on the specimen board rather than the empty second
            // board.
            vm.ActiveBoardTab = firstTab;
            // Framing is deferred to Loaded so the canvas has been laid out and has a real size to
            // fit the items into.
            window.Loaded += (_, _) => window.Board.FrameAll();
            // Blocks until the user closes the window.
            window.ShowDialog();
        }
        finally
        {
            try
            {
                // Close runs inside the prompt-suppression scope. Any exception from closing is
                // ignored so the scale and shutdown-mode restoration below still run.
                using (BoardCloseGuard.SuppressConfirmedPrompts()) window?.Close();
            }
            catch { }
            // The tolerance avoids a redundant set when the scale only differs by rounding.
            // persist false leaves the saved preference untouched.
            if (Math.Abs(UiScaleService.Instance.UiScale - previousScale) > 0.0001)
                UiScaleService.Instance.SetUiScale(previousScale, persist: false);
            if (application is not null && previousShutdownMode.HasValue)
                application.ShutdownMode = previousShutdownMode.Value;
        }
    }

    /// <summary>
    /// Builds a 1×1 folder at the origin, two 220×90 strokes with different zigzags, and a feedback
    /// note to the right. Both strokes end up selected, so the visual menu opens on a multi-item
    /// selection.
    /// </summary>
    private static void AddVisualSpecimen(BoardViewModel board)
    {
        var container = NewVisualItem(
            ImageItemViewModel.BoardObjectKind.Folder,
            "References", 0, 0, 1, 1);
        var strokeA = NewVisualItem(
            ImageItemViewModel.BoardObjectKind.Stroke,
            "Concept stroke A", 80, 90, 220, 90);
        // Stroke points are local to the item's box. The x values run from 0 to 220 and the y
        // values stay within 5 to 80, inside the 90-pixel height.
        strokeA.StrokeWidthPx = 10;
        strokeA.SetStrokeLocalPoints([
            new Point(0, 65), new Point(75, 5), new Point(150, 65), new Point(220, 10)
        ]);
        var strokeB = NewVisualItem(
            ImageItemViewModel.BoardObjectKind.Stroke,
            "Concept stroke B", 390, 190, 220, 90);
        strokeB.StrokeWidthPx = 10;
        strokeB.SetStrokeLocalPoints([
            new Point(0, 15), new Point(70, 80), new Point(150, 15), new Point(220, 70)
        ]);
        // markDirty false keeps the board from being flagged as modified. autoAssignName false
        // keeps the given display names.
        board.Add(container, markDirty: false, autoAssignName: false);
        board.Add(strokeA, markDirty: false, autoAssignName: false);
        board.Add(strokeB, markDirty: false, autoAssignName: false);
        // The note is placed at x 760, clear of both strokes, which end at x 300 and x 610.
        board.AddFeedbackNote(new BoardFeedbackNoteViewModel
        {
            X = 760,
            Y = 110,
            Body = "Review this area from the feedback menu.",
            AuthorDisplayName = "Visual smoke"
        }, markDirty: false);
        // Both flags are set before the primary is chosen, so strokeA leads a two-item selection.
        strokeA.IsSelected = true;
        strokeB.IsSelected = true;
        board.SetPrimarySelectionOnly(strokeA);
    }

    /// <summary>
    /// Creates a non-file item with an empty path and a default FileStamp. Tiles are off and the
    /// item is neither missing nor unsupported. Each call assigns a fresh Guid, so items on
    /// different boards never share an ID.
    /// </summary>
    private static ImageItemViewModel NewVisualItem(
        ImageItemViewModel.BoardObjectKind kind,
        string name, double x, double y, int width, int height) => new("",
            new FileStamp(), width, height, useTiles: false, isMissing: false,
            isUnsupported: false, unsupportedReason: null)
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Name = name,
            X = x,
            Y = y
        };

    /// <summary>
    /// Each case runs in isolation through RunCase, and failures accumulate instead of aborting.
    /// Example: if Link and SingleText fail, the message reads "2 board context menu regression
    /// check(s) failed: Link: … | SingleText: …". Several cases delegate to other check classes.
    /// </summary>
    public static void Run()
    {
        var failures = new List<string>();
        RunCase("CanvasBackground", TestCanvasBackground, failures);
        RunCase("ContextMenuChrome",
            BoardContextMenuChromeRegressionChecks.Run, failures);
        RunCase("UnifiedMenuBuilder", TestUnifiedMenuBuilder, failures);
        RunCase("UnifiedBoardHierarchy", TestUnifiedBoardHierarchy, failures);
        RunCase("ContextTargetSelection", TestContextTargetSelection, failures);
        RunCase("SecondaryButtonCancelsViewportTools",
            TestSecondaryButtonCancelsViewportTools, failures);
        RunCase("SingleImageCrop", TestSingleImageCrop, failures);
        RunCase("BlenderBridgeAction", TestBlenderBridgeAction, failures);
        RunCase("PopOutImageSelection", TestPopOutImageSelection, failures);
        RunCase("PopOutNestedGroup", TestPopOutNestedGroup, failures);
        RunCase("TwoImageLayout", TestTwoImageLayout, failures);
        RunCase("RasterJoinAvailability", RasterJoinContextRegressionChecks.Run, failures);
        RunCase("ThreeImageLayout", TestThreeImageLayout, failures);
        RunCase("MixedSelection", TestMixedSelection, failures);
        RunCase("SingleVideo", TestSingleVideo, failures);
        RunCase("SingleModel", TestSingleModel, failures);
        RunCase("SingleAudio", TestSingleAudio, failures);
        RunCase("SingleText", TestSingleText, failures);
        RunCase("LockedSelection", TestLockedSelection, failures);
        RunCase("InheritedLock", TestInheritedLock, failures);
        RunCase("Link", TestLink, failures);
        RunCase("GroupArrangeInspector", TestGroupArrangeInspector, failures);
        RunCase("InspectorFrameBridge", TestInspectorFrameBridge, failures);
        RunCase("CopyPasteStyle", BoardStyleClipboardRegressionChecks.Run, failures);
        if (failures.Count > 0)
            throw new InvalidOperationException(
                $"{failures.Count} board context menu regression check(s) failed: {string.Join(" | ", failures)}");
    }

    /// <summary>
    /// Activates each viewport tool in turn and right-clicks through the canvas. Every tool must
    /// give way to Selection, and a right-click with Selection already active must not be consumed.
    /// </summary>
    private static void TestSecondaryButtonCancelsViewportTools()
    {
        // The canvas needs no host window here. The finally block detaches the view model before
        // the using declaration disposes it at the end of the method.
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var canvas = new BoardCanvas { ViewModel = viewModel };
        try
        {
            AssertSecondaryCancellationReturnsToSelection(
                () => viewModel.BoardBrushToolEnabled = true,
                "Brush");
            AssertSecondaryCancellationReturnsToSelection(
                () => viewModel.PenToolEnabled = true,
                "Pen");
            AssertSecondaryCancellationReturnsToSelection(
                () => viewModel.TextToolEnabled = true,
                "Text");
            AssertSecondaryCancellationReturnsToSelection(
                () => viewModel.ArrowToolEnabled = true,
                "Arrow");
            AssertSecondaryCancellationReturnsToSelection(
                () => viewModel.EraserToolEnabled = true,
                "Eraser");
            AssertSecondaryCancellationReturnsToSelection(
                () => viewModel.SnipToolEnabled = true,
                "Snip");
            AssertSecondaryCancellationReturnsToSelection(
                () => viewModel.EyedropperToolEnabled = true,
                "Eyedropper");
            AssertSecondaryCancellationReturnsToSelection(
                () => viewModel.BeginBoardItemPlacement(BoardItemPlacementKind.Note),
                "Item placement");
            AssertSecondaryCancellationReturnsToSelection(
                () => viewModel.ParentingMode.Begin(viewModel),
                "Parenting");

            // After every tool has been cancelled, Selection is active. The right-click must then
            // fall through (return false) so the context menu can open.
            Require(!canvas.TryCancelActiveToolWithSecondaryButton(),
                "Right-click was consumed while the viewport was already using Selection.");
        }
        finally
        {
            canvas.ViewModel = null;
        }

        // Each call starts from Selection because the previous call left the canvas there. The
        // first Require makes sure the activation really happened; otherwise the cancellation
        // check would pass vacuously.
        void AssertSecondaryCancellationReturnsToSelection(Action activate, string toolName)
        {
            activate();
            Require(viewModel.HasActiveBoardTool,
                $"{toolName} did not become active for the cancellation check.");
            Require(canvas.TryCancelActiveToolWithSecondaryButton(),
                $"Right-click did not consume the active {toolName} tool.");
            Require(viewModel.IsSelectionToolActive && !viewModel.HasActiveBoardTool,
                $"Right-click did not return {toolName} to the Selection tool.");
        }
    }

    /// <summary>
    /// Runs in two parts. The first is a real hit test through desktop coordinates on a shown
    /// window. The second checks the static rules for preparing a selection on a plain board before
    /// the menu opens.
    /// </summary>
    private static void TestContextTargetSelection()
    {
        using (var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
        {
            // Clears the initial board content so only the two test items can be hit.
            viewModel.Board.Clear();
            var stale = NewVisualItem(ImageItemViewModel.BoardObjectKind.Image, "Stale", 220, 30, 100, 80);
            var target = NewVisualItem(ImageItemViewModel.BoardObjectKind.Image, "Target", 40, 30, 120, 80);
            viewModel.Board.Add(stale, markDirty: false, autoAssignName: false);
            viewModel.Board.Add(target, markDirty: false, autoAssignName: false);
            // The wrong item is selected first, so passing proves the right-click replaced the
            // selection.
            viewModel.Board.ReplaceSelectionWithSingleItem(stale);

            // A 380×220 canvas sits inside a 400×260 window.
            var canvas = new BoardCanvas { Width = 380, Height = 220, ViewModel = viewModel };
            // The hit-test and transform path is the same; a transparent, inactive
            // host keeps the desktop undisturbed while this automated check runs.
            var host = new Window
            {
                Content = canvas,
                Width = 400,
                Height = 260,
                Left = 240,
                Top = 180,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowActivated = false,
                ShowInTaskbar = false,
                Opacity = 0
            };
            try
            {
                // PointToScreen below requires the visual to be connected to a presentation
                // source, so the window must be shown first.
                host.Show();
                host.UpdateLayout();
                // The next lines treat board coordinates directly as canvas coordinates, which
                // depends on this view.
                canvas.SetViewToRect(new Rect(0, 0, 380, 220), 0);

                // Target spans x 40–160 and y 30–110, so (100, 70) is its centre. Stale starts at
                // x 220, so it cannot be under the point.
                var targetPoint = new Point(target.X + 60, target.Y + 40);
                // The menu selection call takes desktop coordinates, so the canvas point is
                // converted to screen space first.
                var desktopPoint = canvas.PointToScreen(targetPoint);
                var kind = canvas.SelectUnderPointForContextMenu(desktopPoint, ctrlToggle: false);
                Require(kind == BoardContextTargetKind.Item &&
                        target.IsSelected &&
                        !stale.IsSelected &&
                        ReferenceEquals(viewModel.Board.SelectedItem, target),
                    "Desktop-coordinate context targeting did not select the item under the pointer.");
            }
            finally
            {
                // Detaches the view model and content before closing so the canvas drops its
                // references before the view model is disposed.
                canvas.ViewModel = null;
                host.Content = null;
                host.Close();
            }
        }

        // First and Second are selected by AddSelectedItem, while Third is added unselected.
        // UpdateSelection then refreshes the board's aggregate selection state from the item
        // flags.
        var board = new BoardViewModel();
        var first = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Stroke, "First");
        var second = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Stroke, "Second");
        var third = new ImageItemViewModel("", new FileStamp(), 100, 80, false, false, false, null)
        {
            Id = Guid.NewGuid(),
            Kind = ImageItemViewModel.BoardObjectKind.Stroke,
            Name = "Third"
        };
        board.Add(third, markDirty: false, autoAssignName: false);
        board.UpdateSelection();

        // A plain right-click on an already selected item must keep the whole two-item selection.
        BoardCanvas.PrepareItemSelectionForContextMenu(board, first, additive: false);
        Require(first.IsSelected && second.IsSelected && board.SelectionCount == 2,
            "Right-clicking a selected item did not preserve the multiselection.");

        // An additive right-click on an unselected item adds it, giving three.
        BoardCanvas.PrepareItemSelectionForContextMenu(board, third, additive: true);
        Require(first.IsSelected && second.IsSelected && third.IsSelected &&
                board.SelectionCount == 3,
            "Ctrl+right-click did not extend the selection.");

        // An additive right-click on an item that is already selected must keep it, so the count
        // stays at three.
        BoardCanvas.PrepareItemSelectionForContextMenu(board, second, additive: true);
        Require(first.IsSelected && second.IsSelected && third.IsSelected &&
                board.SelectionCount == 3,
            "Ctrl+right-click toggled the context target out of the selection.");

        // Clearing first's flag and refreshing leaves Second and Third selected. A plain
        // right-click on the now-unselected first must then reduce the selection to first alone.
        first.IsSelected = false;
        board.UpdateSelection();
        BoardCanvas.PrepareItemSelectionForContextMenu(board, first, additive: false);
        Require(first.IsSelected && !second.IsSelected && !third.IsSelected && board.SelectionCount == 1,
            "Right-clicking an unselected item did not replace the selection.");
    }

    /// <summary>
    /// Subscribes to FrameRequested, runs the inspector's frame command, and expects the event to
    /// fire with true. The bool? starts as null so a missing event can be told apart from false.
    /// </summary>
    private static void TestInspectorFrameBridge()
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        viewModel.Board.Clear();
        AddSelectedItem(viewModel.Board, ImageItemViewModel.BoardObjectKind.Image, "Frame target");
        bool? frameSelection = null;
        viewModel.FrameRequested += requested => frameSelection = requested;
        RelayCommand frame = viewModel.FrameInspectorSelectionCommand;
        Require(frame.CanExecute(null), "Inspector Frame command was disabled for a valid selection.");
        frame.Execute(null);
        Require(frameSelection == true, "Inspector Frame command did not route to the canvas framing bridge.");
    }

    /// <summary>
    /// Steps one image through default state, a crop with a visible title, locked, missing and
    /// unsupported. The menu is resolved afresh at each step.
    /// </summary>
    private static void TestSingleImageCrop()
    {
        var board = new BoardViewModel();
        var image = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Reference");
        Require(!image.ImageTitleVisible, "Image titles must be off by default.");
        var menu = ResolveSelectedItems(board);
        RequireContains(menu,
            "board.context.generate-ai-image",
            "board.context.adjust-image",
            "board.crop_selection",
            "board.context.show-image-title");
        RequireAbsent(menu, "board.reset_crop_selection", "board.context.hide-image-title");

        // Single throws if the crop action appears zero times or more than once, so this line also
        // checks that it is unique.
        var cropAction = menu.Sections
            .SelectMany(section => section.Actions)
            .Single(action => string.Equals(action.Id, "board.crop_selection", StringComparison.Ordinal));
        Require(cropAction.Id == "board.crop_selection", "Crop must share the board shortcut action ID.");
        // The gesture text must be exactly "C".
        Require(cropAction.GestureText == "C", "Crop must advertise its default shortcut.");

        // A non-default crop is what makes the reset action appear. Showing the title swaps the
        // show action for the hide action.
        image.SetCropNormalized(0.1, 0.1, 0.9, 0.9);
        image.ImageTitleVisible = true;
        menu = ResolveSelectedItems(board);
        RequireContains(menu,
            "board.context.generate-ai-image",
            "board.crop_selection",
            "board.reset_crop_selection",
            "board.context.hide-image-title");
        RequireAbsent(menu, "board.context.show-image-title");

        // Locking the same item must remove every image-editing and title action at once.
        image.Locked = true;
        RequireAbsent(ResolveSelectedItems(board),
            "board.context.generate-ai-image",
            "board.context.adjust-image",
            "board.crop_selection",
            "board.reset_crop_selection",
            "board.context.show-image-title",
            "board.context.hide-image-title");

        // Missing and unsupported images each get their own board, with the state set through the
        // constructor flags in AddSelectedItem.
        var missingBoard = new BoardViewModel();
        AddSelectedItem(missingBoard, ImageItemViewModel.BoardObjectKind.Image, "Missing reference", isMissing: true);
        RequireAbsent(ResolveSelectedItems(missingBoard),
            "board.context.generate-ai-image",
            "board.context.adjust-image",
            "board.crop_selection",
            "board.reset_crop_selection");

        var unsupportedBoard = new BoardViewModel();
        AddSelectedItem(unsupportedBoard, ImageItemViewModel.BoardObjectKind.Image, "Unsupported reference", isUnsupported: true);
        RequireAbsent(ResolveSelectedItems(unsupportedBoard),
            "board.context.generate-ai-image",
            "board.context.adjust-image",
            "board.crop_selection",
            "board.reset_crop_selection");
    }

    /// <summary>
    /// Preferences are preserved for the scope of the method, so toggling the Blender flag here
    /// does not leak into later cases.
    /// </summary>
    private static void TestBlenderBridgeAction()
    {
        using var preferences = UserPreferencesService.PreserveCurrentForDiagnostics();
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Blender reference");

        UserPreferencesService.Current.BlenderBridgeEnabled = true;
        var enabled = ResolveSelectedItems(board);
        RequireContains(enabled, "board.context.send-to-blender");

        UserPreferencesService.Current.BlenderBridgeEnabled = false;
        var disabled = ResolveSelectedItems(board);
        RequireAbsent(disabled, "board.context.send-to-blender");
    }

    /// <summary>
    /// The image selected earlier must not leak into the canvas context. RequireOnly fails on any
    /// extra or missing action, so any new background action must be added to this list.
    /// </summary>
    private static void TestCanvasBackground()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Stale selection");
        var snapshot = Resolve(board, BoardContextTargetKind.Canvas,
            NewRuntime(canPaste: true, canCreateItems: true, canPopOut: true));
        Require(snapshot.Selection.IsEmpty, "Canvas context must ignore a stale object selection.");
        Require(snapshot.Title == "Board canvas", "Canvas context title was not resolved.");
        RequireOnly(snapshot,
            "board.context.paste",
            "board.context.add-text",
            "board.context.add-code-block",
            "board.context.add-note",
            "board.context.add-feedback",
            "board.context.add-table",
            "board.context.add-shape",
            "board.context.add-icon",
            "board.context.add-mesh",
            "board.context.frame-view",
            "board.context.zoom-actual",
            "board.context.pop-out");
    }

    /// <summary>
    /// Feeds the builder a leading separator, a doubled separator, an empty submenu and trailing
    /// separators. After trimming, the root holds copy, one separator and "More", which makes 3.
    /// "More" holds the checked item and "Deep", which makes 2.
    /// </summary>
    private static void TestUnifiedMenuBuilder()
    {
        int invoked = 0;
        var builder = new EditorContextMenuBuilder("test");
        builder.AddSeparator();
        builder.AddAction("test.copy", "Copy", () => invoked++,
            icon: Icons.ToolbarCopy, gesture: "Ctrl+C",
            description: "Copy the selection.");
        builder.AddSeparator().AddSeparator();
        builder.AddSubmenu("test.empty", "Empty", _ => { });
        builder.AddSubmenu("test.more", "More", more =>
        {
            // The positional arguments must produce a disabled item that is checkable and checked,
            // as checked at the presenter step.
            more.AddAction("test.checked", "Checked", () => invoked++,
                false, null, "", "", true, true);
            more.AddSubmenu("test.deep", "Deep", deep => deep.AddAction(
                "test.deep.action", "Action", () => invoked++));
            more.AddSeparator();
        });
        builder.AddSeparator();

        EditorContextMenuDefinition definition = builder.Build();
        // The count of 3 only holds if the leading, repeated and trailing separators and the empty
        // submenu are all dropped.
        Require(definition.Items.Count == 3, "The builder did not trim empty or repeated menu structure.");
        // ActionIds lists leaf actions depth-first, so a nested action keeps its place relative to
        // the root actions.
        Require(definition.ActionIds.SequenceEqual(
                ["test.copy", "test.checked", "test.deep.action"]),
            "The unified menu action order changed while nesting.");
        RequireValidMenuTree(definition.Items);

        // Items are found by their automation IDs, so the presenter must copy each action ID onto
        // its MenuItem.
        var menu = (ItemsControl)EditorContextMenuPresenter.Create(definition, new Border());
        Require(menu.Items.Count == 3, "The presenter did not preserve root menu entries.");
        var copy = menu.Items.OfType<MenuItem>().Single(item =>
            AutomationProperties.GetAutomationId(item) == "test.copy");
        Require((string?)copy.InputGestureText == "Ctrl+C",
            "The presenter dropped an action shortcut label.");
        Require(copy.Icon is TintedIcon,
            "The presenter dropped an action icon.");
        // Raising ClickEvent simulates a user click. The counter proves the leaf's callback ran
        // exactly once.
        copy.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Require(invoked == 1, "A unified menu leaf did not invoke exactly once.");

        var more = (ItemsControl)menu.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "test.more");
        Require(more.Items.Count == 2, "The presenter did not render nested submenu entries.");
        var checkedItem = more.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "test.checked");
        Require(!checkedItem.IsEnabled && checkedItem.IsCheckable && checkedItem.IsChecked,
            "The presenter dropped disabled or checked state.");
        var deep = (ItemsControl)more.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "test.deep");
        Require(deep.Items.OfType<MenuItem>().Any(item =>
                AutomationProperties.GetAutomationId(item) == "test.deep.action"),
            "The presenter did not render a third menu level.");
    }

    /// <summary>
    /// Three selected images are resolved and turned into the nested menu definition. The
    /// definition must carry exactly the resolver's actions, with no duplicates, under the expected
    /// label paths.
    /// </summary>
    private static void TestUnifiedBoardHierarchy()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image A");
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image B", x: 120);
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image C", x: 260);
        var resolved = ResolveSelectedItems(board);
        var definition = BoardContextMenuDefinitionFactory.Create(resolved, _ => { });

        // Sorting both lists ignores reordering, while SequenceEqual still requires equal counts.
        // An action that is dropped, added or doubled fails.
        Require(resolved.ActionIds.OrderBy(id => id)
                .SequenceEqual(definition.ActionIds.OrderBy(id => id)),
            "The unified board hierarchy lost or introduced actions from the resolver.");
        Require(definition.ActionIds.Count == definition.ActionIds.Distinct(StringComparer.Ordinal).Count(),
            "The unified board hierarchy contains duplicate action IDs.");
        RequireMenuPath(definition.Items, "Arrange", "Align", "Left");
        RequireMenuPath(definition.Items, "Arrange", "Spacing", "Balanced");
        RequireMenuPath(definition.Items, "Batch Rename…");
        RequireMenuPath(definition.Items, "Group & Parent", "Group selection");
        RequireMenuPath(definition.Items, "Order", "To front");
        RequireMenuPath(definition.Items, "View", "Frame");
        RequireValidMenuTree(definition.Items);

        // The same board resolved for the canvas target must produce the background "Add" and
        // "View" submenus.
        var background = BoardContextMenuDefinitionFactory.Create(
            Resolve(board, BoardContextTargetKind.Canvas,
                NewRuntime(canPaste: true, canCreateItems: true)),
            _ => { });
        RequireMenuPath(background.Items, "Add", "Text");
        RequireMenuPath(background.Items, "Add", "Code block");
        RequireMenuPath(background.Items, "Add", "Mesh…");
        RequireMenuPath(background.Items, "Add", "Add feedback here");
        RequireMenuPath(background.Items, "View", "Frame all");
        RequireValidMenuTree(background.Items);
    }

    /// <summary>
    /// Two images must get batch rename, grouping, arrange and align actions, but not distribute.
    /// Distribute depends on CanDistributeSelectedCanvasItems, and only the three-image case
    /// expects it.
    /// </summary>
    private static void TestTwoImageLayout()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image A");
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image B", x: 120);
        var menu = ResolveSelectedItems(board);
        RequireContains(menu,
            "board.context.batch-rename",
            "board.context.create-group",
            "board.context.arrange",
            "board.context.arrange-compact",
            "board.context.arrange-grid",
            "board.context.arrange-row",
            "board.context.arrange-column",
            "board.context.arrange-masonry",
            "board.context.arrange-radial",
            "board.context.arrange-tight",
            "board.context.arrange-balanced",
            "board.context.arrange-airy",
            "board.context.normalize",
            "board.context.align-left",
            "board.context.align-center",
            "board.context.align-right",
            "board.context.align-top",
            "board.context.align-middle",
            "board.context.align-bottom");
        Require(menu.Sections.SelectMany(section => section.Actions)
                .All(action => action.Id != "board.context.create-frame"),
            "Frame selection must not remain as a second container action.");
        RequireAbsent(menu, "board.context.distribute-horizontal", "board.context.distribute-vertical");
        // ActionCount counts repeated IDs, so a promoted Arrange action that also stays in a
        // section would count 2.
        Require(ActionCount(menu, "board.context.arrange") == 1,
            "Arrange should appear exactly once when promoted.");
    }

    /// <summary>
    /// Only the image is captured. The selected text item must be left out.
    /// </summary>
    private static void TestPopOutImageSelection()
    {
        var board = new BoardViewModel();
        var image = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Reference");
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Text, "Ignored note");

        IReadOnlyList<ImageItemViewModel> selected = BoardSelectionPopOutResolver.Resolve(board);
        Require(selected.Count == 1 && ReferenceEquals(selected[0], image),
            "Pop Out must capture selected images without including unrelated selected objects.");
    }

    /// <summary>
    /// Only the outer group is selected. It holds firstImage directly and secondImage through
    /// nestedGroup. The resolver must return exactly the two images, with no group items.
    /// </summary>
    private static void TestPopOutNestedGroup()
    {
        var board = new BoardViewModel();
        var group = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Group, "Reference group");
        var nestedGroup = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Group, "Nested group");
        var firstImage = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "First image");
        var secondImage = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Second image");
        nestedGroup.IsSelected = false;
        firstImage.IsSelected = false;
        secondImage.IsSelected = false;
        // Parent links are set after Add, so the resolver reads the hierarchy as it is at resolve
        // time.
        nestedGroup.ParentId = group.Id;
        firstImage.ParentId = group.Id;
        secondImage.ParentId = nestedGroup.Id;

        IReadOnlyList<ImageItemViewModel> selected = BoardSelectionPopOutResolver.Resolve(board);
        Require(selected.Count == 2 &&
                selected.Contains(firstImage) && selected.Contains(secondImage),
            "Pop Out must expand selected groups through nested image descendants.");
    }

    /// <summary>
    /// Beyond the IDs, checks that the arrange, spacing, align and distribute sections render as
    /// toolbars holding 6, 3, 6 and 2 actions.
    /// </summary>
    private static void TestThreeImageLayout()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image A");
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image B", x: 120);
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image C", x: 260);
        var menu = ResolveSelectedItems(board);
        RequireContains(menu,
            "board.context.arrange",
            "board.context.arrange-compact",
            "board.context.arrange-grid",
            "board.context.arrange-row",
            "board.context.arrange-column",
            "board.context.arrange-masonry",
            "board.context.arrange-radial",
            "board.context.arrange-tight",
            "board.context.arrange-balanced",
            "board.context.arrange-airy",
            "board.context.normalize",
            "board.context.align-left",
            "board.context.align-center",
            "board.context.align-right",
            "board.context.align-top",
            "board.context.align-middle",
            "board.context.align-bottom",
            "board.context.distribute-horizontal",
            "board.context.distribute-vertical");
        var align = RequireSection(menu, "align");
        var distribute = RequireSection(menu, "distribute");
        var mainArrange = RequireSection(menu, "arrange");
        var arrange = RequireSection(menu, "arrange-spacing");
        Require(mainArrange.Layout == ContextActionLayout.Toolbar && mainArrange.Actions.Count == 6,
            "Arrange should be a six-pattern toolbar.");
        Require(arrange.Layout == ContextActionLayout.Toolbar && arrange.Actions.Count == 3,
            "Arrange spacing should be a three-style toolbar.");
        Require(align.Layout == ContextActionLayout.Toolbar && align.Actions.Count == 6,
            "Align should be a six-action toolbar.");
        Require(distribute.Layout == ContextActionLayout.Toolbar && distribute.Actions.Count == 2,
            "Distribute should be a two-action toolbar.");
    }

    /// <summary>
    /// The board itself still allows arranging and normalizing. The resolver must still drop
    /// normalize and border actions because the selection mixes kinds, while arrange, align,
    /// distribute, copy and delete remain.
    /// </summary>
    private static void TestMixedSelection()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image A");
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Image, "Image B", x: 120);
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Text, "Caption", x: 260);
        Require(board.CanArrangeSelectedCanvasItems(),
            "Mixed canvas items should be valid arrange roots.");
        Require(board.CanNormalizeSelectedImages(),
            "Mixed-selection precondition should retain two normalizable images.");
        var menu = ResolveSelectedItems(board);
        Require(!menu.Selection.IsHomogeneous,
            "Mixed selection was incorrectly classified as homogeneous.");
        RequireAbsent(menu,
            "board.context.normalize", "board.context.add-border",
            "board.context.remove-border");
        RequireContains(menu,
            "board.context.arrange", "board.context.arrange-grid",
            "board.context.arrange-masonry", "board.context.arrange-airy",
            "board.context.align-left", "board.context.distribute-horizontal",
            "board.context.copy", "board.context.delete");
    }

    /// <summary>
    /// Video capabilities are switched on, and the menu must show only video actions, not model,
    /// text or arrange actions.
    /// </summary>
    private static void TestSingleVideo()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Video, "Demo video");
        var menu = Resolve(board, BoardContextTargetKind.Item, NewRuntime(
            canPlayVideo: true,
            canOpenVideo: true,
            canCopyVideoLink: true,
            canRefreshVideo: true));
        RequireContains(menu,
            "board.context.toggle-video",
            "board.context.open-video",
            "board.context.copy-video-link",
            "board.context.refresh-video");
        RequireAbsent(menu,
            "board.context.toggle-model",
            "board.context.refresh-model",
            "board.context.edit-text",
            "board.context.arrange");
    }

    private static void TestSingleModel()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Model, "Demo model");
        var menu = Resolve(board, BoardContextTargetKind.Item, NewRuntime(
            canInspectModel: true));
        RequireContains(menu,
            "board.context.toggle-model",
            "board.context.refresh-model");
        RequireAbsent(menu,
            "board.context.toggle-video",
            "board.context.open-video",
            "board.context.edit-text",
            "board.context.arrange");
    }

    /// <summary>
    /// The same audio item is resolved twice. Paused, it shows only the toggle. Playing, it adds
    /// stop and relabels the toggle "Pause audio".
    /// </summary>
    private static void TestSingleAudio()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Audio, "Board music");
        var paused = Resolve(board, BoardContextTargetKind.Item,
            NewRuntime(isAudioActive: false, isAudioPlaying: false, canPlayAudio: true));
        RequireContains(paused, "board.context.toggle-audio");
        RequireAbsent(paused, "board.context.stop-audio",
            "board.context.toggle-video", "board.context.toggle-model",
            "board.context.arrange");

        var playing = Resolve(board, BoardContextTargetKind.Item,
            NewRuntime(isAudioActive: true, isAudioPlaying: true, canPlayAudio: true));
        RequireContains(playing, "board.context.toggle-audio", "board.context.stop-audio");
        Require(playing.Sections.SelectMany(section => section.Actions)
                .Single(action => action.Id == "board.context.toggle-audio")
                .Label == "Pause audio",
            "Playing audio should promote Pause audio.");
    }

    private static void TestSingleText()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Text, "Caption");
        var menu = Resolve(board, BoardContextTargetKind.Item, NewRuntime(canRasterize: true));
        RequireContains(menu,
            "board.context.edit-text", "board.context.batch-rename",
            "board.context.rename", "board.context.rasterize");
        RequireAbsent(menu, "board.context.arrange",
            "board.context.toggle-video", "board.context.toggle-model");
    }

    /// <summary>
    /// An explicitly locked item must be counted as locked, named in the subtitle, and limited to
    /// unlock, copy and delete.
    /// </summary>
    private static void TestLockedSelection()
    {
        var board = new BoardViewModel();
        AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Text, "Locked caption").Locked = true;
        var menu = Resolve(board, BoardContextTargetKind.Item,
            NewRuntime(canUnlock: true));
        Require(menu.Selection.EffectivelyLockedCount == 1,
            "Locked selection was not captured as effectively locked.");
        Require(menu.Subtitle.Contains("1 locked", StringComparison.Ordinal),
            "Locked state was not described in the menu identity.");
        RequireContains(menu,
            "board.context.unlock", "board.context.copy", "board.context.delete");
        RequireAbsent(menu,
            "board.context.lock", "board.context.edit-text", "board.context.batch-rename",
            "board.context.rename",
            "board.context.rasterize", "board.context.arrange", "board.context.normalize");
    }

    /// <summary>
    /// The folder is locked but left unselected, and the text is placed in it through FolderId.
    /// UpdateSelection refreshes state after these flag changes. The lock must still carry down:
    /// even with canLock true, edit, rename, rasterize, lock and ordering actions must be absent.
    /// </summary>
    private static void TestInheritedLock()
    {
        var board = new BoardViewModel();
        var folder = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Folder, "Locked folder");
        folder.IsSelected = false;
        folder.Locked = true;
        var text = AddSelectedItem(board, ImageItemViewModel.BoardObjectKind.Text,
            "Inherited locked caption");
        text.FolderId = folder.Id;
        board.UpdateSelection();

        var snapshot = BoardContextMenuResolver.Resolve(
            BoardContextSelectionSnapshot.Capture(board, BoardContextTargetKind.Item),
            NewRuntime(canRasterize: true, canLock: true));
        Require(snapshot.Selection.EffectivelyLockedCount == 1,
            "An ancestor lock must make the selected child effectively locked.");
        RequireAbsent(snapshot,
            "board.context.edit-text", "board.context.rename",
            "board.context.rasterize", "board.context.lock", "board.context.send-to-back",
            "board.context.bring-to-front");
    }

    /// <summary>
    /// The link's endpoint IDs are fresh Guids that match no item on the board. Only the
    /// connector's own selection drives the resolved menu.
    /// </summary>
    private static void TestLink()
    {
        var board = new BoardViewModel();
        var link = new BoardLinkViewModel
        {
            FromId = Guid.NewGuid(),
            ToId = Guid.NewGuid(),
            FromPort = BoardLinkViewModel.Port.Right,
            ToPort = BoardLinkViewModel.Port.Left
        };
        board.AddLink(link, markDirty: false, updateSelection: true);
        board.SetPrimaryLinkSelection(link);

        // RequireOnly limits a link to delete, frame, actual-size zoom and pop-out.
        var menu = Resolve(board, BoardContextTargetKind.Link, NewRuntime(canPopOut: true));
        Require(menu.Selection.IsLink, "Link context was not classified as a connector.");
        Require(menu.Title == "Connector selected", "Link context title was not resolved.");
        RequireOnly(menu, "board.context.delete", "board.context.frame-view",
            "board.context.zoom-actual", "board.context.pop-out");
    }

    /// <summary>
    /// Measures and arranges the group inspector without a window so its visual tree exists, then
    /// drives its controls and checks that each change reaches the group model.
    /// </summary>
    private static void TestGroupArrangeInspector()
    {
        var group = AddSelectedItem(new BoardViewModel(),
            ImageItemViewModel.BoardObjectKind.Group, "Layout group");
        var inspector = new GroupContainerDetailsView
        {
            DataContext = group,
            Width = 280
        };
        // The height passed to Arrange is taken from the measured size, so the arranged height
        // matches the desired height.
        inspector.Measure(new Size(280, 720));
        inspector.Arrange(new Rect(0, 0, 280, inspector.DesiredSize.Height));
        inspector.UpdateLayout();

        var auto = FindVisualDescendants<CheckBox>(inspector)
            .Single(control => AutomationProperties.GetAutomationId(control) == "Group.AutoArrange");
        var showTitle = FindVisualDescendants<CheckBox>(inspector)
            .Single(control => AutomationProperties.GetAutomationId(control) == "Group.ShowTitle");
        var pattern = FindVisualDescendants<ComboBox>(inspector)
            .Single(control => AutomationProperties.GetAutomationId(control) == "Group.ArrangePattern");
        var spacing = FindVisualDescendants<ComboBox>(inspector)
            .Single(control => AutomationProperties.GetAutomationId(control) == "Group.ArrangeSpacing");
        // By default the title checkbox is on, auto arrange is off, and both arrange combos are
        // disabled.
        Require(showTitle.IsChecked == true, "Group title visibility should render enabled by default.");
        Require(auto.IsChecked != true && !pattern.IsEnabled && !spacing.IsEnabled,
            "Group auto arrange should render disabled by default with its options gated.");

        showTitle.IsChecked = false;
        auto.IsChecked = true;
        // The test expects index 4 to map to Masonry and index 2 to Airy, so reordering the combo
        // items breaks it.
        pattern.SelectedIndex = 4;
        spacing.SelectedIndex = 2;
        Require(!group.GroupTitleVisible, "The group show-title checkbox did not update the model.");
        Require(group.GroupAutoArrange, "The group auto-arrange checkbox did not update the model.");
        Require(group.GroupArrangementPattern == BoardArrangementPattern.Masonry,
            "The group arrangement pattern control did not update the model.");
        Require(group.GroupArrangementSpacing == BoardArrangementSpacing.Airy,
            "The group arrangement spacing control did not update the model.");
        Require(inspector.DesiredSize.Height > 0 && inspector.DesiredSize.Width > 0,
            "The extracted group inspector did not produce a measurable layout.");
    }

    /// <summary>
    /// Lazy, depth-first, pre-order walk that yields matching descendants but never the root
    /// itself. Each Single call above starts a new walk.
    /// </summary>
    private static IEnumerable<T> FindVisualDescendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
                yield return typed;
            foreach (T nested in FindVisualDescendants<T>(child))
                yield return nested;
        }
    }

    /// <summary>
    /// Capability flags come from the board's own checks, so item menus reflect what the board
    /// allows. Parenting is enabled only when more than one item is selected, and paste stays off.
    /// </summary>
    private static BoardContextMenuModel ResolveSelectedItems(BoardViewModel board) =>
        Resolve(board, BoardContextTargetKind.Item,
            NewRuntime(
                canCreateItems: true,
                canArrangeItems: board.CanArrangeSelectedCanvasItems(),
                canNormalizeImages: board.CanNormalizeSelectedImages(),
                canAlign: board.CanAlignSelectedCanvasItems(),
                canDistribute: board.CanDistributeSelectedCanvasItems(),
                canLock: true,
                canParent: board.SelectionCount > 1));

    /// <summary>
    /// Captures the selection for the given target kind and resolves it against the runtime flags.
    /// </summary>
    private static BoardContextMenuModel Resolve(
        BoardViewModel board,
        BoardContextTargetKind targetKind,
        BoardContextRuntime runtime) =>
        BoardContextMenuResolver.Resolve(
            BoardContextSelectionSnapshot.Capture(board, targetKind),
            runtime);

    /// <summary>
    /// Every flag defaults to false, so each test names only what it needs. The values are passed
    /// positionally, so their order must match the constructor's parameters.
    /// </summary>
    private static BoardContextRuntime NewRuntime(
        bool canPaste = false,
        bool canCreateItems = false,
        bool canArrangeItems = false,
        bool canNormalizeImages = false,
        bool canAlign = false,
        bool canDistribute = false,
        bool canJoin = false,
        bool canRasterize = false,
        bool canLock = false,
        bool canUnlock = false,
        bool canParent = false,
        bool canClearParent = false,
        bool canPopOut = false,
        bool isVideoOpen = false,
        bool canPlayVideo = false,
        bool canOpenVideo = false,
        bool canCopyVideoLink = false,
        bool canRefreshVideo = false,
        bool isModelOpen = false,
        bool canInspectModel = false,
        bool isAudioActive = false,
        bool isAudioPlaying = false,
        bool canPlayAudio = false) => new(
            canPaste, canCreateItems, canArrangeItems, canNormalizeImages,
            canAlign, canDistribute, canJoin, canRasterize, canLock, canUnlock,
            canParent, canClearParent, canPopOut,
            isVideoOpen, canPlayVideo, canOpenVideo, canCopyVideoLink, canRefreshVideo,
            isModelOpen, canInspectModel,
            isAudioActive, isAudioPlaying, canPlayAudio);

    /// <summary>
    /// Creates a 100×80 item with a fresh ID and adds it without dirtying the board or renaming it.
    /// The item is flagged selected after Add. Tests that read aggregate selection state after
    /// changing flags call UpdateSelection themselves.
    /// </summary>
    private static ImageItemViewModel AddSelectedItem(
        BoardViewModel board,
        ImageItemViewModel.BoardObjectKind kind,
        string name,
        double x = 0,
        double y = 0,
        bool isMissing = false,
        bool isUnsupported = false)
    {
        var item = new ImageItemViewModel("", new FileStamp(), 100, 80, false,
            isMissing, isUnsupported, null)
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Name = name,
            X = x,
            Y = y
        };
        board.Add(item, markDirty: false, autoAssignName: false);
        item.IsSelected = true;
        return item;
    }

    /// <summary>
    /// Returns the first section whose ID matches ordinally, or throws naming the missing section.
    /// </summary>
    private static ContextActionSection RequireSection(BoardContextMenuModel model, string sectionId) =>
        model.Sections.FirstOrDefault(section => string.Equals(section.Id, sectionId, StringComparison.Ordinal))
        ?? throw new InvalidOperationException($"Missing context menu section '{sectionId}'.");

    private static int ActionCount(BoardContextMenuModel model, string actionId) =>
        model.ActionIds.Count(id => string.Equals(id, actionId, StringComparison.Ordinal));

    /// <summary>
    /// Reports every missing ID in one message instead of stopping at the first.
    /// </summary>
    private static void RequireContains(BoardContextMenuModel model, params string[] actionIds)
    {
        var actual = model.ActionIds.ToHashSet(StringComparer.Ordinal);
        var missing = actionIds.Where(id => !actual.Contains(id)).ToArray();
        if (missing.Length > 0)
            throw new InvalidOperationException($"Missing action(s): {string.Join(", ", missing)}.");
    }

    /// <summary>
    /// Uses the same set lookup as RequireContains and reports every unexpected ID together.
    /// </summary>
    private static void RequireAbsent(BoardContextMenuModel model, params string[] actionIds)
    {
        var actual = model.ActionIds.ToHashSet(StringComparer.Ordinal);
        var unexpected = actionIds.Where(actual.Contains).ToArray();
        if (unexpected.Length > 0)
            throw new InvalidOperationException($"Unexpected action(s): {string.Join(", ", unexpected)}.");
    }

    /// <summary>
    /// Set equality ignores both order and duplicates. Both sides are sorted in the message so a
    /// mismatch is easy to compare.
    /// </summary>
    private static void RequireOnly(BoardContextMenuModel model, params string[] actionIds)
    {
        var actual = model.ActionIds.ToHashSet(StringComparer.Ordinal);
        var expected = actionIds.ToHashSet(StringComparer.Ordinal);
        if (!actual.SetEquals(expected))
            throw new InvalidOperationException(
                $"Action set mismatch. Expected [{string.Join(", ", expected.OrderBy(id => id))}], " +
                $"got [{string.Join(", ", actual.OrderBy(id => id))}].");
    }

    /// <summary>
    /// Walks one label per level, taking the first ordinal match. The label must match exactly,
    /// including any ellipsis character. Example: "Arrange", "Align", "Left" needs Left inside
    /// Align inside Arrange.
    /// </summary>
    private static void RequireMenuPath(
        IReadOnlyList<EditorContextMenuItem> items, params string[] labels)
    {
        IReadOnlyList<EditorContextMenuItem> current = items;
        foreach (string label in labels)
        {
            var match = current.FirstOrDefault(item =>
                string.Equals(item.Label, label, StringComparison.Ordinal));
            if (match is null)
                throw new InvalidOperationException(
                    $"Missing menu path: {string.Join(" > ", labels)}.");
            current = match.Children;
        }
    }

    /// <summary>
    /// Recursively rejects a leading, trailing or doubled separator, and any empty submenu.
    /// Example: [separator, Copy] fails the first check, and [Copy, separator, separator, More]
    /// fails the adjacency check.
    /// </summary>
    private static void RequireValidMenuTree(IReadOnlyList<EditorContextMenuItem> items)
    {
        Require(items.Count == 0 || items[0].Kind != EditorContextMenuItemKind.Separator,
            "A menu begins with a separator.");
        Require(items.Count == 0 ||
                items[^1].Kind != EditorContextMenuItemKind.Separator,
            "A menu ends with a separator.");
        for (int i = 0; i < items.Count; i++)
        {
            EditorContextMenuItem item = items[i];
            if (item.Kind == EditorContextMenuItemKind.Separator)
            {
                Require(i == 0 || items[i - 1].Kind != EditorContextMenuItemKind.Separator,
                    "A menu contains adjacent separators.");
            }
            else if (item.Kind == EditorContextMenuItemKind.Submenu)
            {
                Require(item.Children.Count > 0, $"Submenu '{item.Label}' is empty.");
                RequireValidMenuTree(item.Children);
            }
        }
    }

    /// <summary>
    /// Records only the case name and exception message, not the stack trace, so failures stay on
    /// one line.
    /// </summary>
    private static void RunCase(string name, Action test, ICollection<string> failures)
    {
        try
        {
            test();
        }
        catch (Exception ex)
        {
            failures.Add($"{name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Throws InvalidOperationException, which RunCase turns into a named failure entry.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
