/*
 * Runs a fixed set of smoke checks on the smart-alignment planner and the board canvas when the
 * process starts with a command-line switch. It prints the tally on standard output and each
 * failure on standard error. TryRunFromArgs drives six check methods in order. Each check builds
 * its own geometry or view models, calls into the planner or a canvas, and throws
 * InvalidOperationException through Require or RequireClose when a result is off, so no state is
 * shared between checks. The canvas checks reach private fields, properties and methods by
 * reflection, so renaming those members makes the matching check fail with a not-found message.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>Regression checks for smart guides and universal snapping.</summary>
public static class BoardSmartAlignmentRegressionChecks
{
    /// <summary>Command-line switch that runs the checks without opening the main window.</summary>
    public const string CommandLineSwitch = "--smart-alignment-smoke";

    /// <summary>
    /// Absolute slack that RequireClose allows between an actual and an expected coordinate, so
    /// tiny floating-point drift still passes.
    /// </summary>
    private const double Tolerance = 0.0001;

    /// <summary>Runs whenever the process was launched with the switch.</summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // The out value stays 0 when the switch is absent, and the method then returns false so
        // normal startup carries on.
        exitCode = 0;
        // The switch must equal a whole argument, compared case-insensitively; a null array counts
        // as no switch.
        if (args == null || !args.Any(arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)))
            return false;

        var failures = new List<string>();
        var checks = new (string Name, Action Run)[]
        {
            ("EdgeAndCentreAlignment", TestEdgeAndCentreAlignment),
            ("IndependentAxes", TestIndependentAxes),
            ("ClosestNeighbourRanking", TestClosestNeighbourRanking),
            ("ToleranceGate", TestToleranceGate),
            ("CanvasUniversalSnapIntegration", TestCanvasUniversalSnapIntegration),
            ("DenseTenThousandItemQueryBudget", TestDenseTenThousandItemQueryBudget),
        };

        // Each check runs inside its own try/catch, so a failing check is recorded by name and
        // message and the remaining checks still run.
        foreach (var check in checks)
        {
            try { check.Run(); }
            catch (Exception ex) { failures.Add($"{check.Name}: {ex.Message}"); }
        }

        // With six checks and one failure this prints 5/6 passed, 1 failed.
        Console.WriteLine($"SMART ALIGNMENT SMOKE: {checks.Length - failures.Count}/{checks.Length} passed, {failures.Count} failed.");
        if (failures.Count == 0)
        {
            Console.WriteLine("SMART ALIGNMENT SMOKE PASSED");
            return true;
        }
        foreach (string failure in failures)
            Console.Error.WriteLine("SMART ALIGNMENT SMOKE FAILURE: " + failure);
        Console.Error.WriteLine("SMART ALIGNMENT SMOKE FAILED");
        // Any failure sets exit code 1, but the method still returns true because the switch was
        // handled.
        exitCode = 1;
        return true;
    }

    /// <summary>
    /// The moving rect spans x 98 to 148 and the neighbour starts at x 100, so the left edges
    /// differ by 2, which is within tolerance 7, and the expected X offset is +2. On Y the tops are
    /// 20 and 200, so no Y correction is expected.
    /// </summary>
    private static void TestEdgeAndCentreAlignment()
    {
        var neighbourId = Guid.NewGuid();
        BoardSmartAlignmentProposal? edgeResult = BoardSmartAlignmentPlanner.ChooseAlignment(
            new Rect(98, 20, 50, 50),
            [new BoardSmartAlignmentCandidate(neighbourId, new Rect(100, 200, 80, 80), Z: 1)],
            tolerance: 7);

        Require(edgeResult.HasValue, "A nearby left edge did not create an alignment proposal.");
        var edge = edgeResult.GetValueOrDefault();
        RequireClose(edge.Offset.X, 2, "The left-edge correction was wrong.");
        RequireClose(edge.Offset.Y, 0, "A distant horizontal axis should not snap.");
        Require(edge.VerticalGuide.HasValue && edge.VerticalGuide.GetValueOrDefault().CandidateId == neighbourId,
            "The visible vertical guide did not retain its neighbour identity.");

        // In the second case the moving centre is 81 + 20 = 101 and the neighbour centre is 50 +
        // 50 = 100. Its edges are 19 or more away, so only the centre line can snap, giving an
        // offset of -1 and a guide at x 100.
        var centredNeighbourId = Guid.NewGuid();
        BoardSmartAlignmentProposal? centreResult = BoardSmartAlignmentPlanner.ChooseAlignment(
            new Rect(81, 10, 40, 40),
            [new BoardSmartAlignmentCandidate(centredNeighbourId, new Rect(50, 200, 100, 60), Z: 2)],
            tolerance: 7);

        Require(centreResult.HasValue, "A nearby centre line did not create an alignment proposal.");
        var centre = centreResult.GetValueOrDefault();
        RequireClose(centre.Offset.X, -1, "The centre-line correction was wrong.");
        // A missing vertical guide yields NaN here, which RequireClose rejects as non-finite.
        RequireClose(centre.VerticalGuide.HasValue ? centre.VerticalGuide.GetValueOrDefault().Coordinate : double.NaN, 100,
            "The centre guide used the wrong world coordinate.");
    }

    /// <summary>
    /// Left edge 97 meets the first neighbour's 100 (+3), and top 98 meets the second neighbour's
    /// 100 (+2). Each neighbour lines up on only one axis, so the check proves that X and Y are
    /// chosen separately and keep their own candidate ids.
    /// </summary>
    private static void TestIndependentAxes()
    {
        var verticalNeighbour = Guid.NewGuid();
        var horizontalNeighbour = Guid.NewGuid();
        BoardSmartAlignmentProposal? result = BoardSmartAlignmentPlanner.ChooseAlignment(
            new Rect(97, 98, 40, 40),
            [
                new BoardSmartAlignmentCandidate(verticalNeighbour, new Rect(100, 300, 40, 40), Z: 1),
                new BoardSmartAlignmentCandidate(horizontalNeighbour, new Rect(300, 100, 40, 40), Z: 1),
            ],
            tolerance: 7);

        Require(result.HasValue, "Two-axis neighbours did not create a proposal.");
        var proposal = result.GetValueOrDefault();
        RequireClose(proposal.Offset.X, 3, "The vertical guide did not snap independently.");
        RequireClose(proposal.Offset.Y, 2, "The horizontal guide did not snap independently.");
        Require(proposal.VerticalGuide.HasValue && proposal.VerticalGuide.GetValueOrDefault().CandidateId == verticalNeighbour,
            "The X axis chose the wrong neighbour.");
        Require(proposal.HorizontalGuide.HasValue && proposal.HorizontalGuide.GetValueOrDefault().CandidateId == horizontalNeighbour,
            "The Y axis chose the wrong neighbour.");
    }

    /// <summary>
    /// Both candidates share left edge 100, so each offers the same +2 X correction. The choice
    /// must go to the one at y 160 rather than the one at y 600, even though the far one has Z 100
    /// against Z 1.
    /// </summary>
    private static void TestClosestNeighbourRanking()
    {
        var closeLowZ = Guid.NewGuid();
        var distantHighZ = Guid.NewGuid();
        BoardSmartAlignmentProposal? result = BoardSmartAlignmentPlanner.ChooseAlignment(
            new Rect(98, 100, 40, 40),
            [
                new BoardSmartAlignmentCandidate(distantHighZ, new Rect(100, 600, 40, 40), Z: 100),
                new BoardSmartAlignmentCandidate(closeLowZ, new Rect(100, 160, 40, 40), Z: 1),
            ],
            tolerance: 7);
        Require(result.HasValue && result.GetValueOrDefault().VerticalGuide?.CandidateId == closeLowZ,
            "A distant high-Z object outranked the closest geometric neighbour.");
    }

    /// <summary>
    /// Left, right and centre all differ by 10 (90 vs 100, 130 vs 140, 110 vs 120), which is above
    /// tolerance 7, and the Y edges are far apart, so no proposal may be returned.
    /// </summary>
    private static void TestToleranceGate()
    {
        BoardSmartAlignmentProposal? result = BoardSmartAlignmentPlanner.ChooseAlignment(
            new Rect(90, 90, 40, 40),
            [new BoardSmartAlignmentCandidate(Guid.NewGuid(), new Rect(100, 300, 40, 40), Z: 1)],
            tolerance: 7);
        Require(!result.HasValue, "An object beyond the screen-space tolerance still snapped.");
    }

    /// <summary>
    /// Repeats the first edge geometry on a real view model and canvas: a 50-unit table at (98, 20)
    /// beside an 80-unit shape at (100, 200), expecting the canvas to move the table to X 100.
    /// </summary>
    private static void TestCanvasUniversalSnapIntegration()
    {
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        BoardViewModel board = vm.Board;
        var moving = new ImageItemViewModel(string.Empty, default, 50, 50)
        {
            Id = Guid.NewGuid(),
            Kind = ImageItemViewModel.BoardObjectKind.Table,
            Name = "Moving table",
            X = 98,
            Y = 20,
            IsSelected = true,
        };
        var neighbour = new ImageItemViewModel(string.Empty, default, 80, 80)
        {
            Id = Guid.NewGuid(),
            Kind = ImageItemViewModel.BoardObjectKind.Shape,
            Name = "Shape neighbour",
            X = 100,
            Y = 200,
        };
        board.Add(moving);
        board.Add(neighbour);

        var canvas = new BoardCanvas
        {
            Width = 800,
            Height = 600,
            ViewModel = vm,
        };
        // Measure and Arrange give the canvas its 800 by 600 layout before any private method is
        // called on it.
        canvas.Measure(new Size(800, 600));
        canvas.Arrange(new Rect(0, 0, 800, 600));
        // Marks the table as the only drag-movement root by writing the private set directly,
        // without any pointer gesture.
        SetField(canvas, "_dragMovementRoots", new HashSet<ImageItemViewModel> { moving });

        // Called by name with no arguments, so exactly one parameterless non-public method of that
        // name must exist.
        Invoke(canvas, "UpdateSmartAlignmentPreviewAndSnap");
        RequireClose(moving.X, 100, "The production canvas did not apply the nearby edge correction.");

        object controller = (typeof(BoardCanvas)
            .GetField("_smartAlignmentController", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("The smart-guide controller field was not found."))
            .GetValue(canvas)
            ?? throw new InvalidOperationException("The smart-guide controller was empty.");
        object? hasPreview = controller.GetType()
            .GetProperty("HasPreview", BindingFlags.Instance | BindingFlags.NonPublic)?
            .GetValue(controller);
        if (hasPreview == null)
            throw new InvalidOperationException("The smart-guide preview state was not available.");
        // Moving the item is not enough: the controller must also report that it still holds a
        // preview.
        Require((bool)hasPreview, "The production canvas snapped without retaining a visible guide proposal.");

        BoardSmartAlignmentController guideController =
            controller as BoardSmartAlignmentController
            ?? throw new InvalidOperationException("The smart-guide controller had an unexpected runtime type.");
        // Draws the guides with the argument 1 in magenta into a visual, renders that into an 800
        // by 600 bitmap at 96 DPI, and copies out four bytes per pixel.
        var image = new DrawingVisual();
        using (DrawingContext context = image.RenderOpen())
            guideController.DrawGuides(context, 1, Colors.Magenta);
        var target = new RenderTargetBitmap(800, 600, 96, 96, PixelFormats.Pbgra32);
        target.Render(image);
        var pixels = new byte[800 * 600 * 4];
        target.CopyPixels(pixels, 800 * 4, 0);
        int nonBlackPixels = 0;
        // Starting at offset 3 and stepping by 4 reads the alpha byte of each Pbgra32 pixel, so
        // the count covers pixels the drawing touched; at least 20 are required.
        for (int offset = 3; offset < pixels.Length; offset += 4)
            if (pixels[offset] != 0)
                nonBlackPixels++;
        Require(nonBlackPixels >= 20, $"The guide proposal rendered only {nonBlackPixels} visible pixels.");
    }

    /// <summary>
    /// Fills a board with 10,000 icons of 12 units on a 100 by 100 grid at 4-unit pitch, so the
    /// items overlap heavily and span 0 to 408 on each axis.
    /// </summary>
    private static void TestDenseTenThousandItemQueryBudget()
    {
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        BoardViewModel board = vm.Board;
        // The bulk-load scope defers outliner rebuilds and item notifications while the items are
        // added, and it is disposed before the canvas is built.
        using (board.BeginBulkLoad(deferOutlinerRebuild: true, deferItemNotifications: true))
        {
            for (int i = 0; i < 10_000; i++)
            {
                var item = new ImageItemViewModel(string.Empty, default, 12, 12)
                {
                    Id = Guid.NewGuid(),
                    Kind = ImageItemViewModel.BoardObjectKind.Icon,
                    Name = $"Dense {i}",
                    X = (i % 100) * 4,
                    Y = (i / 100) * 4,
                };
                board.Add(item);
            }
        }
        var canvas = new BoardCanvas
        {
            Width = 800,
            Height = 600,
            ViewModel = vm,
        };
        canvas.Measure(new Size(800, 600));
        canvas.Arrange(new Rect(0, 0, 800, 600));

        MethodInfo query = typeof(BoardCanvas).GetMethod(
                               "QuerySceneItemsBounded",
                               BindingFlags.Instance | BindingFlags.NonPublic)
                           ?? throw new InvalidOperationException("The bounded production scene query was not found.");
        // The query rect from (-10, -10) to (430, 430) covers every item, so with the cap argument
        // 24 and an empty id set the call must return exactly 24 items.
        var results = query.Invoke(canvas, [board, new Rect(-10, -10, 440, 440), new HashSet<Guid>(), 24])
                          as IReadOnlyList<ImageItemViewModel>
                          ?? throw new InvalidOperationException("The bounded production scene query returned no list.");
        Require(results.Count == 24, $"The dense query returned {results.Count} items instead of its 24-item cap.");

        object service = (typeof(BoardCanvas).GetField(
                              "_boundedSceneQuery",
                              BindingFlags.Instance | BindingFlags.NonPublic)
                          ?? throw new InvalidOperationException("The bounded-query service field was not found."))
                         .GetValue(canvas)
                         ?? throw new InvalidOperationException("The bounded-query service was empty.");
        Type serviceType = service.GetType();
        // The bounded-query service records how much it inspected during its last run, so both
        // counters describe the single query above.
        int entriesVisited = (int)(serviceType.GetProperty(
                                       "LastEntriesVisited",
                                       BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(service)
                                   ?? throw new InvalidOperationException("LastEntriesVisited was not available."));
        int coordinatesVisited = (int)(serviceType.GetProperty(
                                             "LastCoordinatesVisited",
                                             BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(service)
                                         ?? throw new InvalidOperationException("LastCoordinatesVisited was not available."));
        // These are fixed ceilings for the last query: at most 384 entries and 96 cells.
        Require(entriesVisited <= 384, $"The dense pointer query inspected {entriesVisited} entries; its hard budget is 384.");
        Require(coordinatesVisited <= 96, $"The dense pointer query visited {coordinatesVisited} cells; its hard budget is 96.");
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    private static void RequireClose(double actual, double expected, string message)
    {
        // Non-finite values fail outright, because with NaN the difference test is false and would
        // otherwise let the value pass.
        if (!double.IsFinite(actual) || Math.Abs(actual - expected) > Tolerance)
            throw new InvalidOperationException($"{message} Expected {expected}, got {actual}.");
    }

    private static void SetField<T>(object instance, string name, T value)
    {
        // Only instance non-public fields declared on the runtime type are searched.
        FieldInfo field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
                          ?? throw new InvalidOperationException($"Private field '{name}' was not found.");
        field.SetValue(instance, value);
    }

    private static object? Invoke(object instance, string name, params object?[] args)
    {
        // Matching uses the name and argument count only, with argument types unchecked. If two
        // overloads share that count, SingleOrDefault throws instead of returning null.
        MethodInfo method = instance.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .SingleOrDefault(candidate => candidate.Name == name && candidate.GetParameters().Length == args.Length)
            ?? throw new InvalidOperationException($"Private method '{name}' was not found uniquely.");
        return method.Invoke(instance, args);
    }
}
