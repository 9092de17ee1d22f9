/*
 * Runs a command-line smoke test of board item placement when its switch is present, then writes a
 * JSON report that either passes with the list of completed checks or fails with the first error.
 * TryRunFromArgs picks the output folder and calls RunChecks. RunChecks drives one MainViewModel
 * through the placement, cancellation, tool-exclusivity and cursor scenarios in a fixed order, so
 * each step starts from the board items, viewport and tool state the earlier steps left behind; a
 * few helpers build their own view model or canvas instead. Every assertion goes through Require,
 * which throws and ends the run at the first failure. The cursor checks render into bitmaps and
 * measure the visible pixels.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Services;
using InRef.Systems.Boards.Application;
using InRef.Tools;
using InRef.Tools.Placement;
using InRef.UI;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Static entry point for the placement smoke run; it holds no state between calls apart from the
/// global cursor and preference state its checks touch.
/// </summary>
public static class BoardItemPlacementSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively anywhere in the argument list. An argument right after it that
    /// does not start with "--" is taken as the output directory.
    /// </summary>
    public const string CommandLineSwitch = "--board-item-placement-smoke";

    /// <summary>
    /// Returns false with exitCode 0 only when the switch is absent. Otherwise it always returns
    /// true, with exitCode 0 when every check passes and 1 when anything throws. A null args array
    /// is searched as an empty one, so it returns false before args.Length is ever read.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        int index = Array.FindIndex(
            args ?? Array.Empty<string>(),
            value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            exitCode = 0;
            return false;
        }

        // The returned scope stays alive until the method returns, so it spans every check and
        // both report writes.
        using var _ = UserPreferencesService.PreserveCurrentForDiagnostics();
        // With arguments {switch, "out"} the report goes to the full path of "out". With {switch,
        // "--verbose"}, or with the switch as the last argument, it falls back to the generated
        // diagnostics folder.
        string output = index + 1 < args.Length &&
            !args[index + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[index + 1])
                : GeneratedArtifactPaths.Diagnostics("board-item-placement-smoke");
        // Creating an existing directory is a no-op. The directory must exist before either the
        // JSON report or the cursor PNG is written into it.
        Directory.CreateDirectory(output);
        // The success branch and the failure branch write the same fixed file name, so a later run
        // overwrites an earlier report.
        string reportPath = Path.Combine(output, "board-item-placement-smoke-report.json");

        try
        {
            // The success report records the PNG path. RenderCursorCapture writes that PNG as the
            // last step of RunChecks, so the file exists only when all checks passed.
            IReadOnlyList<string> checks = RunChecks(output);
            // The success write sits inside the try. If serialising or writing it throws, the
            // catch below replaces it with a failure report.
            File.WriteAllText(reportPath, JsonSerializer.Serialize(
                new { passed = true, checks, screenshot = Path.Combine(output, "placement-cursors.png") },
                new JsonSerializerOptions { WriteIndented = true }));
            exitCode = 0;
        }
        catch (Exception exception)
        {
            // The failure report carries only the exception text, including its stack trace. The
            // check descriptions gathered before the throw are not written.
            File.WriteAllText(reportPath, JsonSerializer.Serialize(
                new { passed = false, error = exception.ToString() },
                new JsonSerializerOptions { WriteIndented = true }));
            exitCode = 1;
        }

        // True tells the caller that the smoke run handled this launch, whatever the outcome.
        return true;
    }

    /// <summary>
    /// Runs the scenarios in order on one view model whose startup recovery is suppressed and whose
    /// board is cleared first. Each description is added only after its stage's Require calls pass,
    /// so the returned list mirrors the order of execution. The inline-edit request counters are
    /// tallied across the whole sequence and asserted near the end.
    /// </summary>
    private static IReadOnlyList<string> RunChecks(string outputDirectory)
    {
        using var vm = new MainViewModel(suppressStartupRecovery: true);
        vm.Board.Clear();
        // Counts how often committing a placement raises the text and table edit events. Each
        // handler increments its counter once per event.
        int textEditRequests = 0;
        int tableEditRequests = 0;
        vm.BoardTextEditRequested += _ => textEditRequests++;
        vm.BoardTableEditRequested += _ => tableEditRequests++;
        var checks = new List<string>();

        // Every searchable placement tool arms first and commits at the point chosen by
        // the following canvas click. None of them creates an item at the viewport center.
        PlaceFromCommand(
            vm,
            vm.AddTextCommand,
            BoardItemPlacementKind.Text,
            ImageItemViewModel.BoardObjectKind.Text,
            new Point(125.5, -82.25));
        checks.Add("Add Text arms placement without creating at the viewport center");
        // Code Block is armed with BeginBoardItemPlacement directly rather than through a command,
        // so the arm, no-create, commit and centring checks from PlaceFromCommand are repeated
        // inline here.
        int itemCountBeforeDeferredCodePlacement = vm.Board.Items.Count;
        int outlinerRebuildsBeforeDeferredCodePlacement = vm.Board.OutlinerRebuildCount;
        Require(
            vm.BeginBoardItemPlacement(BoardItemPlacementKind.CodeBlock),
            "Code Block placement did not arm.");
        Require(
            vm.Board.Items.Count == itemCountBeforeDeferredCodePlacement,
            "Code Block was created before the placement click.");
        // A code block is committed as a Text item flagged IsCodeBlock. It also raises one of the
        // four text edit requests asserted later.
        ImageItemViewModel codeBlock = vm.CommitBoardItemPlacement(
            new Point(245, 36));
        Require(
            codeBlock is
            {
                Kind: ImageItemViewModel.BoardObjectKind.Text,
                IsCodeBlock: true,
            },
            "Code Block placement did not create a code block.");
        // The clicked world point must become the centre of the item's world bounds, not its
        // top-left corner.
        RequireCentered(codeBlock!, new Point(245, 36), "Code Block");
        // An unchanged rebuild count shows the commit did not rebuild the whole Outliner
        // synchronously inside the click.
        Require(
            vm.Board.OutlinerRebuildCount == outlinerRebuildsBeforeDeferredCodePlacement,
            "Code Block placement rebuilt the Outliner synchronously inside the placement click.");
        checks.Add("Code Block action arms placement and opens the existing code editor after placement");
        PlaceFromCommand(
            vm,
            vm.AddNoteCommand,
            BoardItemPlacementKind.Note,
            ImageItemViewModel.BoardObjectKind.Note,
            new Point(-310, 144));
        checks.Add("Add Note commits at the clicked world point");
        // Feedback placement is armed by setting IsFeedbackNotePlacementActive rather than by a
        // command. Feedback notes live in FeedbackNotes, not Items, so that collection's count is
        // the one snapshotted.
        var feedbackPoint = new Point(-120, 275);
        int feedbackCount = vm.Board.FeedbackNotes.Count;
        // Setting the flag must activate the Notes group and arm a FeedbackNote placement while
        // leaving the primary Note control inactive.
        vm.IsFeedbackNotePlacementActive = true;
        Require(
            vm.IsNoteToolGroupActive &&
            vm.IsFeedbackNotePlacementActive &&
            !vm.IsPrimaryNoteControlActive,
            "Feedback placement did not expand the Notes group with only its Feedback subtool active.");
        Require(
            vm.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.FeedbackNote,
            "The Feedback Note subtool did not arm feedback placement.");
        // The return value is not used. The new feedback note is read back through
        // SelectedFeedbackNote instead.
        vm.CommitBoardItemPlacement(
            feedbackPoint);
        BoardFeedbackNoteViewModel? feedbackNote = vm.Board.SelectedFeedbackNote;
        // Unlike board items, the feedback note's own X and Y must equal the clicked point
        // exactly, within .001, with no centring.
        Require(
            vm.Board.FeedbackNotes.Count == feedbackCount + 1 &&
            feedbackNote is not null &&
            Math.Abs(feedbackNote.X - feedbackPoint.X) < .001 &&
            Math.Abs(feedbackNote.Y - feedbackPoint.Y) < .001,
            "Feedback placement did not create and select feedback at the clicked point.");
        // One commit must also reset the group, leaving neither the Notes group active nor a
        // placement pending.
        Require(
            !vm.IsNoteToolGroupActive && !vm.HasPendingBoardItemPlacement,
            "Feedback placement did not return the Notes tool group to its idle state.");
        checks.Add("Notes tool group exposes click-placed Feedback Notes alongside regular Notes");
        // Adds a 640 by 480 target image and a parented Note to the shared board. Both stay there
        // for every later step, and the Note counts toward the text edit requests.
        ValidateSmartNoteParenting(vm);
        checks.Add("Hover-targeted Note placement parents to an image and straddles its visual top-right corner");
        PlaceFromCommand(
            vm,
            vm.AddTableCommand,
            BoardItemPlacementKind.Table,
            ImageItemViewModel.BoardObjectKind.Table,
            new Point(620, 415));
        checks.Add("Add Table commits at the clicked world point");

        // Shapes are armed through BeginShapePlacement with a preset, and the Diamond preset must
        // survive the commit.
        int itemCountBeforeShape = vm.Board.Items.Count;
        int outlinerRebuildsBeforeShape = vm.Board.OutlinerRebuildCount;
        Require(
            vm.BeginShapePlacement(ImageItemViewModel.ShapePresetKind.Diamond),
            "Shape placement did not arm.");
        Require(
            vm.Board.Items.Count == itemCountBeforeShape,
            "Shape was created before the placement click.");
        ImageItemViewModel? shape = vm.CommitBoardItemPlacement(new Point(-480, -260));
        Require(
            shape is
            {
                Kind: ImageItemViewModel.BoardObjectKind.Shape,
                ShapePreset: ImageItemViewModel.ShapePresetKind.Diamond,
            },
            "Shape preset was not retained through placement.");
        RequireCentered(shape!, new Point(-480, -260), "Shape");
        Require(
            vm.Board.OutlinerRebuildCount == outlinerRebuildsBeforeShape,
            "Shape placement rebuilt the Outliner synchronously inside the placement click.");
        checks.Add("Shape palette choice remains pending until click and retains its preset");

        // The Flow Box command is expected to arm a Shape placement. The committed shape must
        // carry the default text "Step", although the pending state is not checked here.
        vm.AddFlowBoxCommand.Execute(null);
        ImageItemViewModel? flowBox = vm.CommitBoardItemPlacement(new Point(40, 520));
        Require(
            flowBox is { Kind: ImageItemViewModel.BoardObjectKind.Shape, TextContent: "Step" },
            "Legacy Flow Box insertion lost its default shape text.");
        checks.Add("Legacy Flow Box insertion remains a click-placed Shape with its default text");

        // If the catalog id is not found, the first catalog icon is used. First throws on an empty
        // catalog, which fails the whole run through the catch in TryRunFromArgs.
        var selectedIcon = EmojiCatalog.FindById("placeholder.essentials.star")
            ?? EmojiCatalog.AllIcons.First();
        int itemCountBeforeIcon = vm.Board.Items.Count;
        int outlinerRebuildsBeforeIcon = vm.Board.OutlinerRebuildCount;
        Require(
            vm.BeginIconPlacement(selectedIcon),
            "Icon placement did not arm.");
        Require(
            vm.Board.Items.Count == itemCountBeforeIcon,
            "Icon was created before the placement click.");
        ImageItemViewModel? icon = vm.CommitBoardItemPlacement(new Point(890, -115));
        // The property pattern binds the committed icon's catalog id and text, then compares them
        // with the chosen entry's Id and Glyph.
        Require(
            icon is
            {
                Kind: ImageItemViewModel.BoardObjectKind.Icon,
                IconCatalogId: var iconCatalogId,
                TextContent: var glyph,
            } && iconCatalogId == selectedIcon.Id && glyph == selectedIcon.Glyph,
            "Chosen icon identity was not retained through placement.");
        RequireCentered(icon!, new Point(890, -115), "Icon");
        Require(
            vm.Board.OutlinerRebuildCount == outlinerRebuildsBeforeIcon,
            "Icon placement rebuilt the Outliner synchronously inside the placement click.");
        checks.Add("Icon picker choice follows the cursor and retains catalog identity");

        // Group commits run the same deferred-Outliner check as the other kinds. Its description
        // covers all the commits before it.
        int outlinerRebuildsBeforeDeferredGroup = vm.Board.OutlinerRebuildCount;
        Require(
            vm.BeginBoardItemPlacement(BoardItemPlacementKind.Group),
            "Group placement did not arm.");
        ImageItemViewModel? group = vm.CommitBoardItemPlacement(new Point(1040, 280));
        Require(
            group?.Kind == ImageItemViewModel.BoardObjectKind.Group,
            "Group placement created the wrong object kind.");
        RequireCentered(group!, new Point(1040, 280), "Group");
        Require(
            vm.Board.OutlinerRebuildCount == outlinerRebuildsBeforeDeferredGroup,
            "Group placement rebuilt the Outliner synchronously inside the placement click.");
        checks.Add("Interactive placement commits defer whole-Outliner rebuild work beyond the pointer handler");

        // Leaves the viewport zoom at 32 and adds ten more items to the shared board. The next
        // step resets the zoom to .25.
        ValidateZoomAwareShapeAndIconPlacement(vm, selectedIcon);
        checks.Add("Click-placed Shapes and Emoji stay readable and centred across viewport zoom levels");

        ValidateDrawnShapePlacement(vm);
        checks.Add("Shape placement supports a Word-style drag rectangle with a click-sized fallback threshold");

        // Takes no view model, so it runs on its own state rather than on this board.
        IconDrawPlacementRegressionChecks.Run();
        checks.Add("Emoji drag placement previews and commits proportional bounds in every direction and zoom, with click and cancellation fallbacks");

        // Receives the shared view model and the output folder. Its two descriptions are appended
        // only after it returns without throwing.
        ModelInitialPlacementRegressionChecks.Run(vm, outputDirectory);
        checks.Add("3D model insertion stays pending until a click or aspect-preserving scale drag commits it");
        checks.Add("Superseded asynchronous model preparation cannot steal back the placement cursor");
        ValidateIncrementalSceneIndexPlacement();
        checks.Add("Dense-board placement and Note auto-parenting update the warm scene index without a full rebuild");

        // Cancelling an armed Note must leave the item count unchanged and clear the pending
        // placement.
        int itemCountBeforeCancel = vm.Board.Items.Count;
        vm.AddNoteCommand.Execute(null);
        Require(vm.HasPendingBoardItemPlacement, "Note placement was not pending before cancellation.");
        Require(
            vm.CancelBoardItemPlacement(showStatus: true),
            "Escape-equivalent placement cancellation failed.");
        Require(
            !vm.HasPendingBoardItemPlacement &&
            vm.Board.Items.Count == itemCountBeforeCancel,
            "Cancellation created an item or left placement armed.");
        checks.Add("Placement cancellation is non-destructive");

        // Turning on Pen while a Shape is pending must cancel the placement. Pen is switched back
        // off so the Brush check starts clean.
        vm.AddShapeCommand.Execute(null);
        vm.PenToolEnabled = true;
        Require(
            !vm.HasPendingBoardItemPlacement,
            "Activating another board tool did not cancel pending placement.");
        vm.PenToolEnabled = false;

        // Exclusivity is checked both ways: enabling Brush cancels placement, and arming placement
        // again turns Brush off. The final cancel leaves the board idle.
        vm.AddShapeCommand.Execute(null);
        vm.BoardBrushToolEnabled = true;
        Require(
            !vm.HasPendingBoardItemPlacement,
            "Activating Brush did not cancel pending placement.");
        vm.AddShapeCommand.Execute(null);
        Require(
            vm.HasPendingBoardItemPlacement && !vm.BoardBrushToolEnabled,
            "Starting placement did not disarm the board Brush.");
        vm.CancelBoardItemPlacement(showStatus: true);
        checks.Add("Pen and Brush cancel placement cleanly and placement disarms Brush");

        // Four text edits: the Text and Code Block commits, the Note from the Add Note command,
        // and the Note parented in ValidateSmartNoteParenting. Feedback notes and the Note in
        // ValidateIncrementalSceneIndexPlacement are not counted here, the latter because it uses
        // a separate view model. These counts are asserted before ValidateActiveToolCursorContract
        // commits its own Table further down.
        Require(
            textEditRequests == 4,
            $"Expected Text, Code Block, and two Note inline-edit requests, got {textEditRequests}.");
        Require(tableEditRequests == 1, $"Expected one Table edit request, got {tableEditRequests}.");
        checks.Add("Text, Code Block, Note, and Table enter their existing editors after placement");
        // Cursor icon checks run after the placement checks. They reuse the same view model but
        // create their own canvases.
        ValidateCursorIconContract();
        checks.Add("Every placement kind uses the shared 24 px tintable rounded-monoline cursor contract or its explicit authored-content exception");
        ValidateSystemCursorReplacement(vm);
        checks.Add("Placement icons replace the system arrow and I-beam, then restore the normal cursor when placement ends");
        ValidateActiveToolCursorContract(vm);
        checks.Add("Every armed board tool replaces the default pointer and cancellation restores the exact Selection cursor baseline");
        // Must remain the last step, because the success report points at the PNG it writes.
        RenderCursorCapture(outputDirectory);
        checks.Add("Bare type-specific cursor icons use a top-left hotspot and remain screen-size-stable from 0.5x to 2x zoom");
        return checks;
    }

    /// <summary>
    /// Uses its own view model and canvas so the 64-item grid does not disturb the shared board. It
    /// warms the canvas scene index, then checks that a Shape commit and a parented Note commit
    /// both appear in the index without increasing its full-rebuild counter.
    /// </summary>
    private static void ValidateIncrementalSceneIndexPlacement()
    {
        using var vm = new MainViewModel(suppressStartupRecovery: true);
        vm.Board.Clear();
        ImageItemViewModel? target = null;
        // All 64 images are added inside the bulk-load scope, which is disposed before the canvas
        // that builds the scene index is created.
        using (vm.Board.BeginBulkLoad(true, true))
        {
            for (int index = 0; index < 64; index++)
            {
                // A 16-column grid of 160 by 100 images spaced 220 by 160. For example, index 17
                // lands at X 220, Y 160 with Z 17.
                var denseImage = new ImageItemViewModel(
                    string.Empty,
                    new Models.FileStamp(0, 0),
                    160,
                    100)
                {
                    Kind = ImageItemViewModel.BoardObjectKind.Image,
                    Name = $"Scene fixture {index}",
                    X = (index % 16) * 220,
                    Y = (index / 16) * 160,
                    Z = index,
                };
                vm.Board.Add(denseImage, markDirty: false, autoAssignName: false);
                // Keeps the first image, at (0, 0) with size 160 by 100, as the Note parent.
                target ??= denseImage;
            }
        }

        // Measuring and arranging at 1280 by 720 prepares the canvas before GetSceneItemsById is
        // read. A count of 64 confirms that every fixture is indexed before the rebuild counter is
        // snapshotted.
        var canvas = new BoardCanvas { ViewModel = vm };
        canvas.Measure(new Size(1280, 720));
        canvas.Arrange(new Rect(0, 0, 1280, 720));
        IReadOnlyDictionary<Guid, ImageItemViewModel> warmItems = canvas.GetSceneItemsById(vm.Board);
        Require(
            warmItems.Count == 64,
            $"Dense placement fixture indexed {warmItems.Count} items instead of 64.");
        int fullRebuildsBeforeShape = canvas.PerformanceSceneIndexFullRebuildCount;

        Require(
            vm.BeginShapePlacement(ImageItemViewModel.ShapePresetKind.Rectangle),
            "Dense-board Shape placement did not arm.");
        // (8200, 4200) lies outside the fixture grid, which spans 0 to 3460 across and 0 to 580
        // down.
        ImageItemViewModel? placedShape = vm.CommitBoardItemPlacement(new Point(8200, 4200));
        Require(placedShape is not null, "Dense-board Shape placement did not commit.");
        Require(
            canvas.GetSceneItemsById(vm.Board).ContainsKey(placedShape!.Id),
            "Incrementally placed Shape was missing from the warm scene index.");
        Require(
            canvas.PerformanceSceneIndexFullRebuildCount == fullRebuildsBeforeShape,
            "A single Shape placement rebuilt the complete dense-board scene index.");

        Require(
            vm.BeginBoardItemPlacement(BoardItemPlacementKind.Note),
            "Dense-board parented Note placement did not arm.");
        int outlinerRebuildsBeforeNote = vm.Board.OutlinerRebuildCount;
        // Passing the target explicitly makes the commit parent the Note. (80, 50) is the centre
        // of the first image's 160 by 100 bounds.
        ImageItemViewModel? placedNote = vm.CommitBoardItemPlacement(
            new Point(80, 50),
            target);
        Require(
            placedNote?.ParentId == target!.Id,
            "Dense-board Note placement did not establish its parent.");
        IReadOnlyDictionary<Guid, ImageItemViewModel> refreshedItems =
            canvas.GetSceneItemsById(vm.Board);
        Require(
            placedNote is not null && refreshedItems.ContainsKey(placedNote.Id),
            "Incrementally parented Note was missing from the warm scene index.");
        // The hierarchy lookup is keyed by parent id, and the Note must appear in that parent's
        // child list.
        Require(
            placedNote is not null &&
            canvas.GetSceneChildrenByParent(vm.Board).TryGetValue(
                target!.Id,
                out List<ImageItemViewModel>? refreshedChildren) &&
            refreshedChildren.Contains(placedNote),
            "The warm scene hierarchy did not include the newly parented Note.");
        // Compared with the snapshot taken before the Shape, so neither commit may have triggered
        // a full rebuild.
        Require(
            canvas.PerformanceSceneIndexFullRebuildCount == fullRebuildsBeforeShape,
            "Note auto-parenting rebuilt the complete dense-board scene index.");
        Require(
            vm.Board.OutlinerRebuildCount == outlinerRebuildsBeforeNote,
            "Note auto-parenting rebuilt the complete dense-board Outliner inside the placement click.");
        // Detaches the canvas from the view model before the using declaration disposes the view
        // model.
        canvas.ViewModel = null;
    }

    /// <summary>
    /// Shared arm-then-click routine for command-driven kinds. The command must arm the expected
    /// kind without creating anything; the commit must create the expected object kind centred on
    /// worldPoint without a synchronous Outliner rebuild, and must leave no placement pending.
    /// </summary>
    private static void PlaceFromCommand(
        MainViewModel vm,
        ICommand command,
        BoardItemPlacementKind placementKind,
        ImageItemViewModel.BoardObjectKind objectKind,
        Point worldPoint)
    {
        int itemCountBeforeArm = vm.Board.Items.Count;
        int outlinerRebuildsBeforeDeferredCommand = vm.Board.OutlinerRebuildCount;
        command.Execute(null);
        Require(
            vm.PendingBoardItemPlacement?.Kind == placementKind,
            $"{placementKind} command did not arm the right placement kind.");
        Require(
            vm.Board.Items.Count == itemCountBeforeArm,
            $"{placementKind} command created an item before click.");

        ImageItemViewModel? created = vm.CommitBoardItemPlacement(worldPoint);
        // A null result compares unequal to objectKind and throws here, so created is non-null
        // when it is passed on.
        Require(
            created?.Kind == objectKind,
            $"{placementKind} placement created the wrong object kind.");
        RequireCentered(created!, worldPoint, placementKind.ToString());
        Require(
            vm.Board.OutlinerRebuildCount == outlinerRebuildsBeforeDeferredCommand,
            $"{placementKind} placement rebuilt the Outliner synchronously inside the placement click.");
        Require(
            !vm.HasPendingBoardItemPlacement,
            $"{placementKind} placement did not return to selection mode.");
    }

    /// <summary>
    /// Takes the midpoint of the item's world bounds and requires it to be within .001 of the
    /// expected point on both axes. For example, bounds (100, 200, 640, 480) give the centre (420,
    /// 440).
    /// </summary>
    private static void RequireCentered(
        ImageItemViewModel item,
        Point expected,
        string label)
    {
        // Callers pass item with the null-forgiving operator, so a missing item fails here with
        // the label instead of on the WorldBounds read.
        Require(item is not null, label + " placement returned no item.");
        Rect bounds = item.WorldBounds;
        var actual = new Point(
            bounds.Left + bounds.Width * .5,
            bounds.Top + bounds.Height * .5);
        Require(
            Math.Abs(actual.X - expected.X) < .001 &&
            Math.Abs(actual.Y - expected.Y) < .001,
            $"{label} placement center was {actual}, expected {expected}.");
    }

    /// <summary>
    /// For each zoom from .005 to 32, places a RoundedRectangle and then the chosen emoji at the
    /// same world point, and requires each to be centred there. Each must also project on screen to
    /// between half and all of 220 by 140 pixels for the Shape, and of 72 by 72 for the emoji.
    /// </summary>
    private static void ValidateZoomAwareShapeAndIconPlacement(
        MainViewModel vm,
        EmojiCatalog.IconEntry selectedIcon)
    {
        const double SmallWorldZoom = .005;
        const double LargeWorldZoom = 32d;
        foreach (double zoom in new[] { SmallWorldZoom, .25, 1d, 2d, LargeWorldZoom })
        {
            // Each pass sets the same world rectangle with a new zoom, so only the zoom differs
            // between iterations.
            vm.UpdateViewport(new ViewportState(new Rect(-4000, -3000, 8000, 6000), zoom));
            // The point shifts with the zoom: .005 gives (1200.5, 899.6), 1 gives (1300, 820) and
            // 32 gives (4400, -1660).
            var point = new Point(1200 + zoom * 100, 900 - zoom * 80);

            Require(
                vm.BeginShapePlacement(ImageItemViewModel.ShapePresetKind.RoundedRectangle),
                $"Shape placement did not arm at {zoom:0.###}x zoom.");
            ImageItemViewModel? shape = vm.CommitBoardItemPlacement(point);
            RequireCentered(shape!, point, $"Shape at {zoom:0.###}x");
            RequireProjectedSizeWithin(
                shape!,
                zoom,
                220,
                140,
                $"Shape at {zoom:0.###}x");

            Require(
                vm.BeginIconPlacement(selectedIcon),
                $"Emoji placement did not arm at {zoom:0.###}x zoom.");
            ImageItemViewModel? icon = vm.CommitBoardItemPlacement(point);
            RequireCentered(icon!, point, $"Emoji at {zoom:0.###}x");
            RequireProjectedSizeWithin(
                icon!,
                zoom,
                72,
                72,
                $"Emoji at {zoom:0.###}x");
        }
    }

    /// <summary>
    /// Checks ResolveShapeDrawBounds against fixed drags, then commits a Diamond with explicit
    /// bounds. The call takes start, end, zoom and a pixel threshold, and returns null when the
    /// drag should fall back to a click-sized shape.
    /// </summary>
    private static void ValidateDrawnShapePlacement(MainViewModel vm)
    {
        // Zoom .25 means one world unit projects to a quarter of a pixel.
        vm.UpdateViewport(new ViewportState(new Rect(-4000, -3000, 8000, 6000), .25));
        var dragStart = new Point(300, 190);
        var dragEnd = new Point(-100, -50);
        // Dragging up and left from (300, 190) to (-100, -50) must normalise to left -100, top
        // -50, width 400, height 240.
        Rect? drawnBounds = BoardItemPlacementTool.ResolveShapeDrawBounds(
            dragStart,
            dragEnd,
            .25,
            5);
        Require(drawnBounds is not null, "A visible Shape drag did not produce placement bounds.");
        Rect bounds = drawnBounds!.Value;
        Require(
            bounds == new Rect(-100, -50, 400, 240),
            $"Shape drag bounds were not normalized: {bounds}.");

        // At zoom 2, a 2-unit drag projects to 4 pixels, below the 5-pixel threshold.
        Require(
            BoardItemPlacementTool.ResolveShapeDrawBounds(
                new Point(0, 0),
                new Point(2, 0),
                2,
                5) is null,
            "A sub-threshold Shape click was incorrectly treated as a drawn rectangle.");
        // A 200-unit horizontal drag is still rejected, because its height projects to zero
        // pixels.
        Require(
            BoardItemPlacementTool.ResolveShapeDrawBounds(
                new Point(0, 0),
                new Point(200, 0),
                .25,
                5) is null,
            "A long horizontal Shape drag incorrectly produced a zero-height rectangle.");
        Require(
            BoardItemPlacementTool.ResolveShapeDrawBounds(
                new Point(0, 0),
                new Point(0, 200),
                .25,
                5) is null,
            "A long vertical Shape drag incorrectly produced a zero-width rectangle.");
        // At zoom .25, 19 units of width project to 4.75 pixels and are rejected while the
        // 200-unit height passes, so each axis must meet the threshold independently.
        Require(
            BoardItemPlacementTool.ResolveShapeDrawBounds(
                new Point(0, 0),
                new Point(19, 200),
                .25,
                5) is null,
            "A Shape drag narrower than the independent screen-width threshold was accepted.");
        // 20 units project to exactly 5 pixels on each axis and are accepted, so meeting the
        // threshold exactly counts.
        Require(
            BoardItemPlacementTool.ResolveShapeDrawBounds(
                new Point(0, 0),
                new Point(20, 20),
                .25,
                5) == new Rect(0, 0, 20, 20),
            "A Shape drag meeting both independent five-pixel thresholds was rejected.");

        Require(
            vm.BeginShapePlacement(ImageItemViewModel.ShapePresetKind.Diamond),
            "Drawn Shape placement did not arm.");
        // The commit point is the centre of the drawn bounds, (100, 70). The explicit
        // shapeBoundsWorld must then set the shape's bounds exactly instead of a default size.
        var commitPoint = new Point(bounds.Left + bounds.Width * .5, bounds.Top + bounds.Height * .5);
        ImageItemViewModel? drawnShape = vm.CommitBoardItemPlacement(commitPoint, shapeBoundsWorld: bounds);
        Require(
            drawnShape is not null && drawnShape.WorldBounds == bounds,
            $"Drawn Shape bounds were {drawnShape?.WorldBounds}; expected {bounds}.");
    }

    /// <summary>
    /// Projects world size to screen pixels by multiplying by the zoom, then requires each axis to
    /// lie between half the expected size and the full expected size, with .01 slack. For example,
    /// a Shape at zoom .005 would need a world width between 22000 and 44000 to pass.
    /// </summary>
    private static void RequireProjectedSizeWithin(
        ImageItemViewModel item,
        double zoom,
        double expectedWidthPixels,
        double expectedHeightPixels,
        string label)
    {
        Require(item is not null, label + " placement returned no item.");
        Rect bounds = item.WorldBounds;
        double projectedWidth = bounds.Width * zoom;
        double projectedHeight = bounds.Height * zoom;
        double minWidth = expectedWidthPixels * .5;
        double minHeight = expectedHeightPixels * .5;
        Require(
            projectedWidth >= minWidth - .01 &&
            projectedHeight >= minHeight - .01 &&
            projectedWidth <= expectedWidthPixels + .01 &&
            projectedHeight <= expectedHeightPixels + .01,
            $"{label} projected to {projectedWidth:0.##}x{projectedHeight:0.##}px; expected readable bounds of {minWidth:0.##}..{expectedWidthPixels:0.##} by {minHeight:0.##}..{expectedHeightPixels:0.##}px.");
    }

    /// <summary>
    /// Draws eleven placement cursors, one per kind plus an Icon with an authored glyph, in a strip
    /// 48 pixels apart and saves it as a PNG. It then measures the rendered pixels for zoom
    /// stability, hotspot alignment and size.
    /// </summary>
    private static void RenderCursorCapture(string outputDirectory)
    {
        BoardItemPlacementRequest[] requests =
        [
            new(BoardItemPlacementKind.Text),
            new(BoardItemPlacementKind.CodeBlock),
            new(BoardItemPlacementKind.Note),
            new(BoardItemPlacementKind.FeedbackNote),
            new(BoardItemPlacementKind.Table),
            new(BoardItemPlacementKind.Shape),
            new(BoardItemPlacementKind.Group),
            new(BoardItemPlacementKind.Model),
            new(BoardItemPlacementKind.Interactive),
            new(BoardItemPlacementKind.Icon),
            new(BoardItemPlacementKind.Icon, IconGlyph: "★"),
        ];

        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            for (int index = 0; index < requests.Length; index++)
            {
                BoardItemPlacementCursorRenderer.Draw(
                    context,
                    requests[index],
                    new Point(10 + index * 48, 10),
                    1,
                    false);
            }
        }

        // The strip is 11 × 48 + 10 = 538 pixels wide and 52 high at 96 DPI.
        var bitmap = new RenderTargetBitmap(
            requests.Length * 48 + 10,
            52,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        SavePng(bitmap, Path.Combine(outputDirectory, "placement-cursors.png"));

        // Only the Text cursor is compared across zooms. Its visible box may differ by at most 2
        // pixels between .5x and 2x.
        Int32Rect lowZoom = RenderCursorBounds(requests[0], .5);
        Int32Rect highZoom = RenderCursorBounds(requests[0], 2);
        Require(
            Math.Abs(lowZoom.Width - highZoom.Width) <= 2 &&
            Math.Abs(lowZoom.Height - highZoom.Height) <= 2,
            $"Cursor icon changed screen size across zoom ({lowZoom} vs {highZoom}).");
        // RenderCursorBounds draws each cursor with its hotspot at pixel (12, 12). The visible ink
        // must start between 12 and 20 on each axis and fit within 26 by 26 pixels.
        foreach (BoardItemPlacementRequest request in requests)
        {
            Int32Rect bounds = RenderCursorBounds(request, 1);
            Require(
                bounds.X is >= 12 and <= 20 &&
                bounds.Y is >= 12 and <= 20,
                $"{request.Kind} cursor icon was not aligned to the top-left placement hotspot ({bounds}).");
            Require(
                bounds.Width <= 26 && bounds.Height <= 26,
                $"{request.Kind} cursor icon still includes badge/background chrome ({bounds}).");
        }
    }

    /// <summary>
    /// Requires a 24-pixel icon size, and requires each placement kind to resolve to a specific
    /// shared icon image. Interactive and Gauge both map to ToolbarCheck. An Icon request carrying
    /// its own glyph must resolve to no image, so the glyph is drawn instead.
    /// </summary>
    private static void ValidateCursorIconContract()
    {
        Require(
            Math.Abs(BoardItemPlacementCursorRenderer.IconSizePixels - 24) < .001,
            $"Placement cursors use a {BoardItemPlacementCursorRenderer.IconSizePixels:0.###} px canvas instead of 24 px.");
        var samples = new[]
        {
            (new BoardItemPlacementRequest(BoardItemPlacementKind.Text), InRef.UI.Icons.ToolText),
            (new BoardItemPlacementRequest(BoardItemPlacementKind.Note), InRef.UI.Icons.ToolNote),
            (
                new BoardItemPlacementRequest(BoardItemPlacementKind.FeedbackNote),
                InRef.UI.Icons.ToolFeedbackNote
            ),
            (new BoardItemPlacementRequest(BoardItemPlacementKind.Table), InRef.UI.Icons.ToolTable),
            (new BoardItemPlacementRequest(BoardItemPlacementKind.Shape), InRef.UI.Icons.ToolShapes),
            (new BoardItemPlacementRequest(BoardItemPlacementKind.Group), InRef.UI.Icons.ToolGroup),
            (
                new BoardItemPlacementRequest(BoardItemPlacementKind.CodeBlock),
                InRef.UI.Icons.ToolCodeBlock
            ),
            (new BoardItemPlacementRequest(BoardItemPlacementKind.Model), InRef.UI.Icons.ToolMesh),
            (
                new BoardItemPlacementRequest(BoardItemPlacementKind.Interactive),
                InRef.UI.Icons.ToolbarCheck
            ),
            (new BoardItemPlacementRequest(BoardItemPlacementKind.Gauge), InRef.UI.Icons.ToolbarCheck),
            (new BoardItemPlacementRequest(BoardItemPlacementKind.Icon), InRef.UI.Icons.ToolLibrary),
        };
        foreach ((BoardItemPlacementRequest request, ImageSource expected) in samples)
        {
            Require(
                BoardItemPlacementCursorRenderer.ResolveIconSourceForDiagnostics(request) == expected,
                $"{request.Kind} placement cursor did not reuse its central generated raster mask.");
        }
        Require(
            BoardItemPlacementCursorRenderer.ResolveIconSourceForDiagnostics(
                new BoardItemPlacementRequest(
                    BoardItemPlacementKind.Icon,
                    IconGlyph: "★")) is null,
            "An authored icon glyph was replaced by the generic library raster mask.");
        // Reduces the sampled requests to their distinct kinds. Adding a value to
        // BoardItemPlacementKind fails this check until a matching sample is added.
        HashSet<BoardItemPlacementKind> sampledKinds = samples.Select(entry => entry.Item1.Kind).ToHashSet();
        BoardItemPlacementKind[] allKinds = Enum.GetValues<BoardItemPlacementKind>();
        Require(
            allKinds.All(sampledKinds.Contains) && sampledKinds.Count == allKinds.Length,
            "The placement cursor icon contract does not cover every BoardItemPlacementKind.");
        // Needs a running Application that can resolve the Brush.Icon resource; with no
        // Application.Current, the check fails.
        Require(
            Application.Current?.TryFindResource("Brush.Icon") is Brush,
            "The placement cursor smoke could not resolve the theme Brush.Icon resource.");
        // Every expected icon must be a BitmapSource with non-zero pixel dimensions.
        Require(
            samples.All(entry => entry.Item2 is BitmapSource { PixelWidth: > 0, PixelHeight: > 0 }),
            "A placement cursor did not resolve to a non-empty generated bitmap mask.");
    }

    /// <summary>
    /// Adds a 640 by 480 image at (100, 200), covering 100 to 740 across and 200 to 680 down. A
    /// hover at (340, 360) must find it only while AutoParentOnDrop is on, and a Note committed
    /// against it must become its child centred on its top-right corner, (740, 200).
    /// </summary>
    private static void ValidateSmartNoteParenting(MainViewModel vm)
    {
        var target = new ImageItemViewModel(
            string.Empty,
            new Models.FileStamp(0, 0),
            640,
            480)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Image,
            Name = "Target image",
            X = 100,
            Y = 200,
            Z = vm.Board.NextZ(),
        };
        vm.Board.Add(target, markDirty: true, autoAssignName: false);

        var canvas = new BoardCanvas { ViewModel = vm };
        // The two callbacks are no-ops, enough for FindTarget to run against this canvas.
        var toolContext = new BoardToolContext(
            canvas,
            vm,
            () => { },
            () => { });
        Require(
            BoardItemPlacementParenting.FindTarget(toolContext, new Point(340, 360)) == target,
            "Note-placement hover did not resolve the eligible image under the pointer.");
        // The setting is switched off only to prove FindTarget honours it, then restored so the
        // commit below can parent.
        vm.Board.Settings.AutoParentOnDrop = false;
        Require(
            BoardItemPlacementParenting.FindTarget(toolContext, new Point(340, 360)) is null,
            "Note-placement hover ignored the board's automatic-parenting setting.");
        vm.Board.Settings.AutoParentOnDrop = true;

        Require(
            vm.BeginBoardItemPlacement(BoardItemPlacementKind.Note),
            "Smart Note placement did not arm.");
        ImageItemViewModel? note = vm.CommitBoardItemPlacement(
            new Point(340, 360),
            target);
        Require(
            note?.ParentId == target.Id,
            "Targeted Note placement did not establish the image parent relationship.");
        var noteCenter = new Point(
            note!.WorldBounds.Left + note.WorldBounds.Width * .5,
            note.WorldBounds.Top + note.WorldBounds.Height * .5);
        Require(
            Math.Abs(noteCenter.X - target.WorldBounds.Right) < .001 &&
            Math.Abs(noteCenter.Y - target.WorldBounds.Top) < .001,
            $"Targeted Note was centred at {noteCenter} instead of straddling the image top-right {target.WorldBounds.TopRight}.");

        // The parenting brush must be a different brush instance from the neutral one.
        Brush neutralCursorBrush = BoardItemPlacementCursorRenderer.ResolveIconBrushForDiagnostics(false);
        Brush parentingCursorBrush = BoardItemPlacementCursorRenderer.ResolveIconBrushForDiagnostics(true);
        Require(
            !ReferenceEquals(neutralCursorBrush, parentingCursorBrush),
            "The Note cursor did not switch from the neutral icon brush to the blue parenting feedback brush.");
        canvas.ViewModel = null;
    }

    /// <summary>
    /// Checks that arming Note placement, and separately enabling the Text tool, sets the canvas
    /// cursor to Cursors.None, and that ending each restores a visible cursor.
    /// </summary>
    private static void ValidateSystemCursorReplacement(MainViewModel vm)
    {
        // Starts from the Selection tool so the canvas is first bound with a visible cursor.
        vm.ActivateSelectionTool();
        var canvas = new BoardCanvas { ViewModel = vm };
        Require(
            canvas.Cursor != Cursors.None,
            "The board cursor was hidden before placement began.");

        // Note placement has no inline surface identified by TextToolOverlay. It must still
        // remove the system arrow rather than depending on text-editor detection.
        Require(
            vm.BeginBoardItemPlacement(BoardItemPlacementKind.Note),
            "Note placement did not arm for the cursor replacement check.");
        Require(
            canvas.Cursor == Cursors.None,
            "The system arrow remained visible behind the Note placement icon.");
        Require(
            vm.CancelBoardItemPlacement(showStatus: false),
            "Note placement did not cancel after the cursor replacement check.");
        Require(
            canvas.Cursor != Cursors.None,
            "The normal board cursor was not restored after Note placement ended.");

        // Enabling the Text tool alone is treated here as Text placement, and must hide the system
        // I-beam in the same way.
        vm.TextToolEnabled = true;
        Require(
            canvas.Cursor == Cursors.None,
            "The system I-beam remained visible behind the Text placement icon.");
        vm.TextToolEnabled = false;
        Require(
            canvas.Cursor != Cursors.None,
            "The normal board cursor was not restored after Text placement ended.");
        canvas.ViewModel = null;
    }

    /// <summary>
    /// Walks every board tool on one 640 by 480 canvas. It checks which cursor each installs, that
    /// switching tools and Escape restore the Selection baseline, that placement and Raster edit
    /// disarm competing tools, and how tool cursors move between the top overlay and the live-video
    /// foreground when media or a 3D model overlaps the probe. The local VerifyDirectToolCursor
    /// captures vm, canvas and probe.
    /// </summary>
    private static void ValidateActiveToolCursorContract(MainViewModel vm)
    {
        // Clears any global override cursor first, because the baseline checks require
        // Mouse.OverrideCursor to be null.
        Mouse.OverrideCursor = null;
        vm.ActivateSelectionTool();
        var canvas = new BoardCanvas
        {
            Width = 640,
            Height = 480,
            ViewModel = vm,
        };
        // Lays out the canvas so the probe at (120, 90) falls inside it when cursors are
        // refreshed.
        canvas.Measure(new Size(640, 480));
        canvas.Arrange(new Rect(0, 0, 640, 480));
        var probe = new Point(120, 90);
        canvas.RefreshToolCursorForDiagnostics(probe);
        RequireSelectionCursorBaseline(canvas, "initial Selection state");
        // Alt may show the temporary arrow in Selection. The Text check further down requires it
        // not to.
        Require(
            BoardCanvas.IsTemporaryArrowCursorActiveForDiagnostics(vm, modifierActive: true),
            "Selection did not expose the temporary Alt+Arrow cursor contract.");

        // Pen and Highlighter must show the reticle without an icon. Board Brush and Eraser must
        // show neither, and the remaining tools must show their listed icon.
        VerifyDirectToolCursor(
            "Pen",
            () =>
            {
                vm.PenHighlighter = false;
                vm.PenToolEnabled = true;
            },
            expectPenReticle: true);
        VerifyDirectToolCursor(
            "Highlighter",
            () =>
            {
                vm.PenHighlighter = true;
                vm.PenToolEnabled = true;
            },
            expectPenReticle: true);
        VerifyDirectToolCursor("Board Brush", () => vm.BoardBrushToolEnabled = true);
        VerifyDirectToolCursor("Eraser", () => vm.EraserToolEnabled = true);
        VerifyDirectToolCursor(
            "Arrow",
            () => vm.ArrowToolEnabled = true,
            expectedIcon: InRef.UI.Icons.ToolConnector);
        VerifyDirectToolCursor(
            "Snip",
            () => vm.SnipToolEnabled = true,
            expectedIcon: InRef.UI.Icons.ToolSnip);
        VerifyDirectToolCursor(
            "Eyedropper",
            () => vm.EyedropperToolEnabled = true,
            expectedIcon: InRef.UI.Icons.ToolEyedropper);
        VerifyDirectToolCursor(
            "Text",
            () => vm.TextToolEnabled = true,
            expectedIcon: InRef.UI.Icons.ToolText);
        Require(
            !BoardCanvas.IsTemporaryArrowCursorActiveForDiagnostics(vm, modifierActive: true),
            "Alt incorrectly replaced an already-active Text tool cursor.");
        VerifyDirectToolCursor(
            "Note placement",
            () => Require(
                vm.BeginBoardItemPlacement(BoardItemPlacementKind.Note),
                "Note placement did not arm for the all-tool cursor check."),
            expectedIcon: InRef.UI.Icons.ToolNote);

        // A camera change at zoom 2 must raise the cursor visual update count and keep the pending
        // Note preview visible. The viewport is then reset to zoom 1, centred on the 640 by 480
        // canvas.
        long pointerVisualsBeforeViewport =
            canvas.PerformanceActiveToolCursorVisualUpdateCount;
        canvas.SetPerformanceTestViewport(2, new Point(160, 120), new Size(640, 480));
        Require(
            canvas.PerformanceActiveToolCursorVisualUpdateCount >
                pointerVisualsBeforeViewport &&
            canvas.ActiveToolCursorVisualVisibleForDiagnostics,
            "A camera change did not refresh the retained placement preview and cursor.");
        canvas.SetPerformanceTestViewport(1, new Point(320, 240), new Size(640, 480));
        // Parenting expects neither the reticle nor an icon.
        VerifyDirectToolCursor(
            "Parenting",
            () => Require(
                vm.ParentingMode.Begin(vm),
                "Parenting did not arm for the all-tool cursor check."));

        // Switches from Arrow straight to Snip without returning to Selection, so the Snip icon
        // must replace the Arrow one.
        vm.ActivateSelectionTool();
        canvas.RefreshToolCursorForDiagnostics(probe);
        vm.ArrowToolEnabled = true;
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            ReferenceEquals(canvas.ActiveToolCursorIconSourceForDiagnostics, InRef.UI.Icons.ToolConnector),
            "Arrow did not own the cursor before the direct tool switch.");
        vm.SnipToolEnabled = true;
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            ReferenceEquals(canvas.ActiveToolCursorIconSourceForDiagnostics, InRef.UI.Icons.ToolSnip),
            "Switching directly from Arrow to Snip left the Arrow cursor behind.");

        // Arming placement must turn off Eyedropper, and in the next block Parenting as well, so
        // that only one tool owns the cursor.
        vm.ActivateSelectionTool();
        vm.EyedropperToolEnabled = true;
        Require(
            vm.BeginBoardItemPlacement(BoardItemPlacementKind.Note),
            "Note placement did not arm from Eyedropper for exclusivity coverage.");
        Require(
            !vm.EyedropperToolEnabled,
            "Starting placement left Eyedropper armed with a competing cursor.");
        vm.CancelBoardItemPlacement(showStatus: false);

        vm.ActivateSelectionTool();
        vm.ParentingMode.Begin(vm);
        Require(vm.ParentingMode.IsActive, "Parenting did not arm for placement exclusivity coverage.");
        Require(
            vm.BeginBoardItemPlacement(BoardItemPlacementKind.Note),
            "Note placement did not arm from Parenting for exclusivity coverage.");
        Require(
            !vm.ParentingMode.IsActive,
            "Starting placement left Parenting armed with a competing cursor.");
        vm.CancelBoardItemPlacement(showStatus: false);

        // Each transient tool is armed from Selection and then cancelled by a synthetic Escape.
        // The canvas must return to the exact Selection baseline.
        var transientResets = new (string Label, Action Activate)[]
        {
            ("Arrow", () => vm.ArrowToolEnabled = true),
            ("Eraser", () => vm.EraserToolEnabled = true),
            ("Eyedropper", () => vm.EyedropperToolEnabled = true),
        };
        foreach ((string label, Action activate) in transientResets)
        {
            vm.ActivateSelectionTool();
            canvas.RefreshToolCursorForDiagnostics(probe);
            activate();
            canvas.RefreshToolCursorForDiagnostics(probe);
            RaiseEscape(canvas);
            canvas.RefreshToolCursorForDiagnostics(probe);
            RequireSelectionCursorBaseline(canvas, label + " Escape cancellation");
        }

        // Commits a Table after the edit-request counts in RunChecks have already been asserted. A
        // one-shot commit must itself restore the baseline.
        vm.ActivateSelectionTool();
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            vm.BeginBoardItemPlacement(BoardItemPlacementKind.Table),
            "Table placement did not arm for commit-restoration cursor coverage.");
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            vm.CommitBoardItemPlacement(new Point(40, 35)) is not null,
            "Table placement did not commit for cursor restoration coverage.");
        canvas.RefreshToolCursorForDiagnostics(probe);
        RequireSelectionCursorBaseline(canvas, "one-shot placement commit");

        // A 32 by 32 video at (104, 74). It plays only when IsInlineVideoPlaying is set, which
        // lets the steps below toggle the occluder on and off.
        var mediaFixture = new ImageItemViewModel(
            string.Empty,
            new Models.FileStamp(0, 0),
            32,
            32)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Video,
            Name = "Cursor overlay fixture",
            X = 104,
            Y = 74,
            Z = vm.Board.NextZ(),
        };
        vm.Board.Add(mediaFixture, markDirty: true, autoAssignName: false);

        // Eyedropper stays out of the top overlay while the video is idle. Playing and stopping it
        // must each raise LocalToolCursorOverlayInvalidated and promote or demote the cursor.
        vm.EyedropperToolEnabled = true;
        canvas.RefreshToolCursorForDiagnostics(probe);
        // Start and completion commonly leave the movable gesture pointer stationary. The
        // explicit media invalidation must reveal that last sample once a genuinely opaque
        // occluder appears and remove it before an empty media/viewer rectangle can flash.
        Require(
            !canvas.HasLocalToolCursorOverlayContent,
            "Eyedropper promoted its cursor while the media fixture was inactive.");
        int mediaCursorInvalidations = 0;
        canvas.LocalToolCursorOverlayInvalidated += (_, _) => mediaCursorInvalidations++;
        int mediaCursorInvalidationsBeforePlay = mediaCursorInvalidations;
        mediaFixture.IsInlineVideoPlaying = true;
        Require(
            canvas.HasLocalToolCursorOverlayContent,
            "Starting opaque live media under a stationary Eyedropper did not promote its cursor.");
        Require(
            mediaCursorInvalidations >
                mediaCursorInvalidationsBeforePlay,
            "Starting opaque live media did not invalidate the top cursor overlay.");
        // Renders the overlay into a DrawingVisual so that non-empty ContentBounds proves
        // something was actually drawn.
        var mediaCursorVisual = new DrawingVisual();
        using (DrawingContext context = mediaCursorVisual.RenderOpen())
        {
            canvas.RenderLocalToolCursorOverlay(context);
        }
        Require(
            !mediaCursorVisual.ContentBounds.IsEmpty,
            "The top media cursor overlay rendered no Eyedropper content.");
        int mediaCursorInvalidationsBeforeStop =
            mediaCursorInvalidations;
        mediaFixture.IsInlineVideoPlaying = false;
        Require(
            !canvas.HasLocalToolCursorOverlayContent,
            "The top cursor overlay remained active after the occluding media stopped.");
        Require(
            mediaCursorInvalidations >
                mediaCursorInvalidationsBeforeStop,
            "Stopping opaque live media did not invalidate the top cursor overlay.");

        // An active Pen reticle must also move into the top overlay while the video plays, and
        // leave when it stops.
        vm.ActivateSelectionTool();
        vm.PenHighlighter = false;
        vm.PenToolEnabled = true;
        canvas.RefreshToolCursorForDiagnostics(probe);
        mediaFixture.IsInlineVideoPlaying = true;
        Require(
            canvas.PerformancePenCursorVisualVisible &&
            canvas.HasLocalToolCursorOverlayContent,
            "Stationary Pen activation did not promote its retained reticle above live media.");
        mediaFixture.IsInlineVideoPlaying = false;
        Require(
            !canvas.HasLocalToolCursorOverlayContent,
            "Stopping live media left the stationary Pen reticle in the top overlay.");

        // With the video playing, Eraser and then Board Brush must stay out of the top overlay;
        // the video foreground draws them instead. The video keeps playing until it is stopped
        // below.
        vm.ActivateSelectionTool();
        vm.EraserToolEnabled = true;
        mediaFixture.IsInlineVideoPlaying = true;
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            !canvas.HasLocalToolCursorOverlayContent,
            "Eraser was duplicated in both the live-video foreground and the top cursor overlay.");
        vm.ActivateSelectionTool();
        vm.BoardBrushToolEnabled = true;
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            !canvas.HasLocalToolCursorOverlayContent,
            "Board Brush was duplicated in both the live-video foreground and the top cursor overlay.");

        mediaFixture.IsInlineVideoPlaying = false;
        vm.ActivateSelectionTool();
        // A second playing video at the same position overlaps the first. Rendering the live-video
        // foreground must replay the world-tool cursor exactly once, not once per video.
        var overlappingMediaFixture = new ImageItemViewModel(
            string.Empty,
            new Models.FileStamp(0, 0),
            32,
            32)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Video,
            Name = "Overlapping cursor overlay fixture",
            X = 104,
            Y = 74,
            Z = vm.Board.NextZ(),
            IsInlineVideoPlaying = true,
        };
        vm.Board.Add(overlappingMediaFixture, markDirty: true, autoAssignName: false);
        mediaFixture.IsInlineVideoPlaying = true;
        vm.EraserToolEnabled = true;
        canvas.RefreshToolCursorForDiagnostics(probe);
        var overlappingMediaForeground = new DrawingVisual();
        using (DrawingContext context = overlappingMediaForeground.RenderOpen())
        {
            canvas.RenderLiveVideoForeground(context);
        }
        Require(
            canvas.LastLiveVideoWorldToolOverlayPassCountForDiagnostics == 1,
            "Overlapping live videos replayed the active world-tool cursor more than once.");
        mediaFixture.IsInlineVideoPlaying = false;
        overlappingMediaFixture.IsInlineVideoPlaying = false;

        // Sibling model order and hover order are intentionally independent. Eraser's
        // temporary post-hit hide and a stationary active Pen must both remain above the
        // model for its full AABB after pointer movement or click-time reordering.
        vm.ActivateSelectionTool();
        // A 3D model at the same position enters live inspection. Pen then draws a line to (110,
        // 80), which must be promoted above the model overlay and must not switch the options bar
        // to the 3D context.
        var modelFixture = new ImageItemViewModel(
            "cursor-fixture.obj",
            new Models.FileStamp(0, 0),
            32,
            32)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Model,
            Name = "Pen cursor model fixture",
            X = 104,
            Y = 74,
            Z = vm.Board.NextZ(),
        };
        vm.Board.Add(modelFixture, markDirty: true, autoAssignName: false);
        Require(
            vm.RequestInspectModel(modelFixture),
            "The model fixture did not enter live inspection.");
        vm.PenToolEnabled = true;
        Require(
            vm.ToolOptionsBar.Content is not Model3DOptionsBarContext,
            "The 3D action bar overrode the active Pen after its model was not selected.");
        canvas.RefreshToolCursorForDiagnostics(probe);
        canvas.SetPenPolylineCursorForDiagnostics(new Point(110, 80));
        Require(
            canvas.HasLocalToolCursorOverlayContent,
            "An active Pen line over the 3D model was not promoted above the model overlay.");
        var penModelOverlay = new DrawingVisual();
        using (DrawingContext context = penModelOverlay.RenderOpen())
        {
            canvas.RenderLocalToolCursorOverlay(context);
        }
        Require(
            !penModelOverlay.ContentBounds.IsEmpty,
            "The top cursor overlay rendered no active Pen line or reticle above the 3D model.");
        // Raising the video's Z above the model and playing it must move Pen out of the top
        // overlay and into the video foreground alone.
        mediaFixture.Z = vm.Board.NextZ();
        mediaFixture.IsInlineVideoPlaying = true;
        Require(
            !canvas.HasLocalToolCursorOverlayContent,
            "Active Pen remained duplicated in the top model overlay after live video took foreground ownership.");
        var penVideoForeground = new DrawingVisual();
        using (DrawingContext context = penVideoForeground.RenderOpen())
        {
            canvas.RenderLiveVideoForeground(context);
        }
        Require(
            !penVideoForeground.ContentBounds.IsEmpty,
            "Live video did not take sole foreground ownership of active Pen in the model/video overlap.");
        mediaFixture.IsInlineVideoPlaying = false;
        // Clears the diagnostic Pen line so the Eraser checks start without one.
        canvas.SetPenPolylineCursorForDiagnostics(null);

        // The same model-to-video handoff is repeated for Eraser. Then the video is rotated 45
        // degrees and the probe moved to (105, 75), so the empty corner of its bounding box must
        // not hide the Eraser above the model.
        vm.ActivateSelectionTool();
        vm.EraserToolEnabled = true;
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            canvas.HasLocalToolCursorOverlayContent,
            "Eraser was not promoted above the 3D model overlay.");
        mediaFixture.Z = vm.Board.NextZ();
        mediaFixture.IsInlineVideoPlaying = true;
        Require(
            !canvas.HasLocalToolCursorOverlayContent,
            "Eraser remained duplicated in the top model overlay after live video took foreground ownership.");
        var eraserVideoForeground = new DrawingVisual();
        using (DrawingContext context = eraserVideoForeground.RenderOpen())
        {
            canvas.RenderLiveVideoForeground(context);
        }
        Require(
            !eraserVideoForeground.ContentBounds.IsEmpty,
            "Live video did not take sole foreground ownership of Eraser in the model/video overlap.");
        mediaFixture.Rotation = 45;
        canvas.RefreshToolCursorForDiagnostics(new Point(105, 75));
        Require(
            canvas.HasLocalToolCursorOverlayContent,
            "A rotated video's empty AABB corner suppressed the Eraser cursor above the model.");
        mediaFixture.Rotation = 0;
        mediaFixture.IsInlineVideoPlaying = false;

        // Ends model inspection, then builds a 32 by 32 raster image from a zero-filled 32 × 32 ×
        // 4 byte layer. The image is placed at (2000, 2000) so the probe lies outside the editable
        // image at first.
        vm.ActivateSelectionTool();
        vm.StopActiveModelInspection(announce: false);
        var rasterLayer = new RasterLayerViewModel(
            Guid.NewGuid(),
            "Cursor fixture",
            32,
            32,
            new byte[32 * 32 * 4]);
        var rasterDocument = new RasterDocumentViewModel(
            32,
            32,
            [rasterLayer],
            "cursor-fixture.png");
        var rasterFixture = new ImageItemViewModel(
            string.Empty,
            new Models.FileStamp(0, 0),
            32,
            32)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Image,
            Name = "Cursor fixture",
            X = 2000,
            Y = 2000,
            Z = vm.Board.NextZ(),
            RasterDocument = rasterDocument,
        };
        vm.Board.Add(rasterFixture, markDirty: true, autoAssignName: false);
        vm.EyedropperToolEnabled = true;
        // Entering Raster edit must turn off Eyedropper, and on the second entry Parenting, before
        // Raster tools take the cursor.
        vm.EnterRasterImageEditCore(rasterFixture);
        Require(
            !vm.EyedropperToolEnabled,
            "Entering Raster edit left Eyedropper armed with a competing cursor.");
        vm.ExitRasterImageEditMode();
        Require(
            vm.ParentingMode.Begin(vm),
            "Parenting did not arm for Raster edit exclusivity coverage.");
        vm.EnterRasterImageEditCore(rasterFixture);
        Require(
            !vm.ParentingMode.IsActive,
            "Entering Raster edit left Parenting armed with a competing cursor.");

        // Outside the image, the Raster Brush and then the Raster Eraser must each hide the system
        // pointer and show their own icon as a fallback.
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            canvas.Cursor == Cursors.None &&
            ReferenceEquals(canvas.ActiveToolCursorIconSourceForDiagnostics, InRef.UI.Icons.ToolBrush),
            "Raster Brush had no visible fallback cursor outside the editable image.");
        vm.RasterPaintSubTool = RasterPaintSubToolKind.Eraser;
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            canvas.Cursor == Cursors.None &&
            ReferenceEquals(canvas.ActiveToolCursorIconSourceForDiagnostics, InRef.UI.Icons.ToolEraser),
            "Raster Eraser had no visible fallback cursor outside the editable image.");

        // Moves the image to (104, 74) for the in-image cases. The Selection sub-tool must give
        // the plain baseline, and Brush must switch to the raster circle cursor without the
        // semantic icon.
        rasterFixture.X = 104;
        rasterFixture.Y = 74;
        vm.RasterPaintSubTool = RasterPaintSubToolKind.Selection;
        canvas.RefreshToolCursorForDiagnostics(probe);
        RequireSelectionCursorBaseline(canvas, "Raster Selection sub-tool");

        vm.RasterPaintSubTool = RasterPaintSubToolKind.Brush;
        canvas.RefreshToolCursorForDiagnostics(probe);
        Require(
            canvas.Cursor == Cursors.None &&
            canvas.RasterPaintCursorVisibleForDiagnostics &&
            !canvas.ActiveToolCursorVisualVisibleForDiagnostics,
            "Switching stationary Raster Selection to Brush did not show its in-image circle cursor.");
        // Leaving Raster edit must restore the Selection baseline.
        vm.ExitRasterImageEditMode();
        canvas.RefreshToolCursorForDiagnostics(probe);
        RequireSelectionCursorBaseline(canvas, "Raster edit cancellation");

        // Unbinds the canvas and clears any global override so later steps start without either.
        canvas.ViewModel = null;
        Mouse.OverrideCursor = null;

        // Starts from Selection with an armed transform cursor, then activates the tool. It
        // requires the transform state to be cleared and the system pointer hidden by a locally
        // set cursor, the Pen reticle to match expectPenReticle, and the semantic icon to be
        // visible and identical to expectedIcon when one is given, or hidden when none is.
        void VerifyDirectToolCursor(
            string label,
            Action activate,
            ImageSource? expectedIcon = null,
            bool expectPenReticle = false)
        {
            vm.ActivateSelectionTool();
            canvas.RefreshToolCursorForDiagnostics(probe);

            // Direct wrappers may hold an armed transform even when no canvas Border pointer
            // interaction required an overlay. New own input events still clear it first.
            canvas.ArmTransformCursorForDiagnostics();
            Require(
                canvas.HasActiveBoardToolCursorOwnership,
                label + " precondition: an armed transform did not acquire board-tool input through media overlays.");
            activate();
            canvas.RefreshToolCursorForDiagnostics(probe);
            Require(
                !canvas.HasTransformCursorStateForDiagnostics &&
                Mouse.OverrideCursor == null,
                label + " left an armed transform cursor ahead of the active tool.");
            Require(
                canvas.Cursor == Cursors.None,
                label + " left the default system pointer visible.");
            // ReadLocalValue tells a cursor set on the canvas apart from one only inherited.
            // UnsetValue here would mean no tool cursor was installed.
            Require(
                canvas.ReadLocalValue(FrameworkElement.CursorProperty) != DependencyProperty.UnsetValue,
                label + " did not install an active-tool cursor policy.");
            Require(
                canvas.PerformancePenCursorVisualVisible == expectPenReticle,
                label + " " + (expectPenReticle ? "did not show" : "left behind") + " the Pen reticle.");
            if (expectedIcon != null)
            {
                Require(
                    canvas.ActiveToolCursorVisualVisibleForDiagnostics,
                    label + " did not render its semantic cursor icon.");
                Require(
                    ReferenceEquals(canvas.ActiveToolCursorIconSourceForDiagnostics, expectedIcon),
                    label + " resolved the wrong semantic cursor icon.");
            }
            else
            {
                Require(
                    !canvas.ActiveToolCursorVisualVisibleForDiagnostics,
                    label + " left an unrelated semantic cursor icon visible.");
            }
        }
    }

    /// <summary>
    /// The Selection baseline: no global override cursor, no local Cursor value on the canvas, no
    /// Pen reticle and no semantic tool icon.
    /// </summary>
    private static void RequireSelectionCursorBaseline(BoardCanvas canvas, string label)
    {
        Require(
            Mouse.OverrideCursor == null,
            label + " left a global override cursor active.");
        Require(
            canvas.ReadLocalValue(FrameworkElement.CursorProperty) == DependencyProperty.UnsetValue,
            label + " did not restore the inherited default pointer.");
        Require(
            !canvas.PerformancePenCursorVisualVisible,
            label + " left the Pen reticle visible.");
        Require(
            !canvas.ActiveToolCursorVisualVisibleForDiagnostics,
            label + " left a semantic tool cursor visible.");
    }

    /// <summary>
    /// Sends a KeyDown Escape straight to the canvas. KeyEventArgs needs a PresentationSource,
    /// hence the stub. The routed event must come back marked Handled.
    /// </summary>
    private static void RaiseEscape(BoardCanvas canvas)
    {
        var args = new KeyEventArgs(
            Keyboard.PrimaryDevice,
            new StubPresentationSource(),
            Environment.TickCount,
            Key.Escape)
        {
            RoutedEvent = Keyboard.KeyDownEvent,
            Source = canvas,
        };
        canvas.RaiseEvent(args);
        Require(args.Handled, "Escape was not handled by the active board tool.");
    }

    /// <summary>
    /// Draws one cursor under a zoom scale, with its anchor at 12 / zoom so it lands on screen
    /// pixel (12, 12) at any zoom. For example, at zoom 2 the point (6, 6) is scaled to (12, 12).
    /// It then returns the bounding box of every pixel with non-zero alpha in an 80 by 80 render.
    /// </summary>
    private static Int32Rect RenderCursorBounds(
        BoardItemPlacementRequest request,
        double zoom)
    {
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(zoom, zoom));
            BoardItemPlacementCursorRenderer.Draw(
                context,
                request,
                new Point(12 / zoom, 12 / zoom),
                zoom,
                false);
            context.Pop();
        }

        var bitmap = new RenderTargetBitmap(80, 80, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Pbgra32 stores four bytes per pixel with alpha last, hence the stride of 80 × 4 and the
        // alpha read at offset 3.
        var pixels = new byte[80 * 80 * 4];
        bitmap.CopyPixels(pixels, 80 * 4, 0);
        // The minimums start past the image and the maximums before it, so if no pixel is inked,
        // maxX stays -1 below minX 80 and the check fails.
        int minX = 80;
        int minY = 80;
        int maxX = -1;
        int maxY = -1;
        for (int y = 0; y < 80; y++)
        {
            for (int x = 0; x < 80; x++)
            {
                if (pixels[(y * 80 + x) * 4 + 3] == 0)
                    continue;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }
        Require(maxX >= minX && maxY >= minY, "Cursor icon rendered no visible pixels.");
        // Width and height are inclusive pixel counts. For example, ink from x 12 to 35 gives
        // width 24.
        return new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>
    /// Encodes a single frame to PNG. File.Create overwrites an existing file at the path.
    /// </summary>
    private static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Throws InvalidOperationException with the given message. TryRunFromArgs catches it and
    /// writes the message into the failure report.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Minimal PresentationSource that only satisfies the KeyEventArgs constructor in RaiseEscape.
    /// It stores a root visual, reports itself never disposed, and has no composition target.
    /// </summary>
    private sealed class StubPresentationSource : PresentationSource
    {
        private Visual? _rootVisual;

        public override Visual? RootVisual
        {
            get => _rootVisual;
            set => _rootVisual = value;
        }
        public override bool IsDisposed => false;

        protected override CompositionTarget? GetCompositionTargetCore() => null;
    }
}
