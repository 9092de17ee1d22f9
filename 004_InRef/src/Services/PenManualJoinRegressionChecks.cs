/*
 * Runs two regression scenarios for joining selected Pen strokes through the editor's Join
 * command, each on its own freshly cleared MainViewModel. Run adjusts the current preferences
 * inside a using scope and runs each scenario through Check, which collects failures so one
 * failing scenario does not skip the other. Both scenarios build strokes with CreateStroke, pick
 * them with Select, commit gesture history, then call Join. They verify world-space geometry with
 * WorldPaths and RequirePaths, then walk Undo and Redo to check that ids, transforms, hierarchy
 * and attachments come back.
 */
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

internal static class PenManualJoinRegressionChecks
{
    internal static void Run()
    {
        // The returned object is disposed when Run exits, after both scenarios and any
        // AggregateException, so the preference changes below stay in force for the whole run.
        using var preferences = UserPreferencesService.PreserveCurrentForDiagnostics();
        var current = UserPreferencesService.Current;
        // With originals not kept, a join must remove its sources; the item-count checks in both
        // scenarios depend on this.
        current.PenKeepOriginalsOnJoin = false;
        // Raises undo and redo depth to at least 10 but never lowers a larger user setting, so the
        // Undo/Redo sequences below have room.
        current.UndoSteps = Math.Max(10, current.UndoSteps);
        current.RedoSteps = Math.Max(10, current.RedoSteps);

        var failures = new List<Exception>();
        // Wraps any failure in an InvalidOperationException prefixed with the scenario name and
        // keeps the original as the inner exception.
        void Check(string name, Action action)
        {
            try { action(); }
            catch (Exception exception) { failures.Add(new InvalidOperationException($"{name}: {exception.Message}", exception)); }
        }

        Check("TransformedPathsHistoryAndRepeatedJoin", VerifyTransformedPathsHistoryAndRepeatedJoin);
        Check("CommonParentAndFolder", VerifyCommonParentAndFolder);

        if (failures.Count > 0)
            throw new AggregateException("Manual Pen Join regression failed.", failures);
    }

    private static void VerifyTransformedPathsHistoryAndRepeatedJoin()
    {
        using var vm = NewEditor();
        // The arguments are name, X, Y, scale, rotation, Z, then local paths; this stroke has two
        // paths, so the first join must yield three paths in total.
        var first = CreateStroke("Translated stroke", 120, 80, 1, 0, 10,
            [
                [new System.Windows.Point(2, 3), new System.Windows.Point(12, 7), new System.Windows.Point(28, 22)],
                [new System.Windows.Point(7, 27), new System.Windows.Point(21, 29)]
            ]);
        var second = CreateStroke("Rotated scaled stroke", 250, -35, 2, 37, 20,
            [[new System.Windows.Point(1, 2), new System.Windows.Point(15, 19), new System.Windows.Point(30, 25)]]);
        var third = CreateStroke("Unselected stroke", -60, 200, .75, -22, 30,
            [[new System.Windows.Point(3, 4), new System.Windows.Point(17, 24)]]);
        vm.Board.Add(first, markDirty:true, autoAssignName:false);
        vm.Board.Add(second, markDirty:true, autoAssignName:false);
        vm.Board.Add(third, markDirty:true, autoAssignName:false);
        // Select makes the last argument primary, so the rotated, scaled second stroke drives the
        // joined stroke's width check.
        Select(vm, first, second);

        // RequirePaths compares paths by index, so the join must emit the first stroke's two paths
        // before the second's one.
        var expectedPaths = WorldPaths(first).Concat(WorldPaths(second)).ToArray();
        // These ids include the unselected third stroke, so one Undo must restore all three exact
        // identities.
        var originalIds = vm.Board.Items.Select(item => item.Id).OrderBy(id => id).ToArray();
        // Committed before each join so that a single Undo is expected to land exactly on this
        // state.
        vm.CommitBoardGestureHistory();
        Join(vm);

        Require(vm.Board.Items.Count == 2 && vm.Board.Items.Contains(third),
            "Join did not replace exactly the selected Pen strokes.");
        var joined = vm.Board.SelectedItems.Single();
        var joinedId = joined.Id;
        Require(joined.Kind == ImageItemViewModel.BoardObjectKind.Stroke
                && !originalIds.Contains(joinedId),
            "Join did not create a new editable Pen stroke.");
        RequirePaths(joined, expectedPaths, "First join");
        // Rendered width is width times scale: the second source gives 4 × 2 = 8, so a joined
        // stroke at scale 1 must have width 8.
        Require(Math.Abs(joined.StrokeWidthPx * joined.Scale - second.StrokeWidthPx * second.Scale) < .00001,
            "Join changed the primary source's rendered width when flattening its scale.");

        vm.Undo();
        Require(vm.Board.Items.Select(item => item.Id).OrderBy(id => id).SequenceEqual(originalIds),
            "One Undo did not restore both source identities and the unselected stroke.");
        var restoredFirst = vm.Board.Items.Single(item => item.Id == first.Id);
        var restoredSecond = vm.Board.Items.Single(item => item.Id == second.Id);
        RequirePaths(restoredFirst, WorldPaths(first), "Undo first source");
        RequirePaths(restoredSecond, WorldPaths(second), "Undo second source");
        Require(restoredSecond.X == second.X && restoredSecond.Y == second.Y
                && restoredSecond.Rotation == second.Rotation && restoredSecond.Scale == second.Scale,
            "Undo changed the rotated/scaled source transform.");

        vm.Redo();
        joined = vm.Board.Items.Single(item => item.Id == joinedId);
        // Two items means the joined stroke plus the untouched third stroke, which acts as the
        // sentinel.
        Require(vm.Board.Items.Count == 2,
            "One Redo did not restore one joined stroke and its sentinel.");
        RequirePaths(joined, expectedPaths, "Redo");
        Require(Math.Abs(joined.StrokeWidthPx * joined.Scale - second.StrokeWidthPx * second.Scale) < .00001,
            "Redo lost the joined stroke's rendered width.");

        var unrelated = vm.Board.Items.Single(item => item.Id == third.Id);
        // Captured in board order, so the repeated join must concatenate paths in the same order
        // as Items lists them.
        var beforeSecondJoin = vm.Board.Items.SelectMany(WorldPaths).ToArray();
        Select(vm, joined, unrelated);
        vm.CommitBoardGestureHistory();
        Join(vm);
        var secondJoin = vm.Board.SelectedItems.Single();
        Require(vm.Board.Items.Count == 1,
            "Joining a previous join did not produce one object.");
        RequirePaths(secondJoin, beforeSecondJoin, "Repeated join");
        vm.Undo();
        Require(vm.Board.Items.Count == 2
                && vm.Board.Items.Any(item => item.Id == joinedId)
                && vm.Board.Items.Any(item => item.Id == third.Id),
            "One Undo of the repeated join did not restore its two source objects.");
        vm.Redo();
        Require(vm.Board.Items.Count == 1,
            "One Redo of the repeated join did not restore its result.");
        RequirePaths(vm.Board.Items.Single(), beforeSecondJoin, "Repeated join redo");
        // Clears the dirty flag that the adds and joins set before the view model is disposed.
        vm.Board.IsDirty = false;
    }

    /// <summary>
    /// Checks that joining two strokes under the same parent and folder keeps both on the result. A
    /// child item, a link and a feedback note attached to the sources must move to the joined
    /// stroke, and Undo and Redo must move them back and forth.
    /// </summary>
    private static void VerifyCommonParentAndFolder()
    {
        using var vm = NewEditor();
        var parent = new ImageItemViewModel("", default, 200, 160, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Group,
            Name = "Pen parent"
        };
        var folder = new ImageItemViewModel("", default, 32, 32, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Folder,
            Name = "Pen folder"
        };
        var first = CreateStroke("First child", 10, 20, 1, 0, 10,
            [[new System.Windows.Point(0, 0), new System.Windows.Point(20, 10)]]);
        var second = CreateStroke("Second child", 70, 35, 1, 0, 20,
            [[new System.Windows.Point(0, 0), new System.Windows.Point(20, 10)]]);
        vm.Board.Add(parent, markDirty:true, autoAssignName:false);
        vm.Board.Add(folder, markDirty:true, autoAssignName:false);
        vm.Board.Add(first, markDirty:true, autoAssignName:false);
        vm.Board.Add(second, markDirty:true, autoAssignName:false);
        // Set after Add, so the stroke ids already exist when they are linked to the parent and
        // folder.
        first.ParentId = second.ParentId = parent.Id;
        first.FolderId = second.FolderId = folder.Id;
        var child = new ImageItemViewModel("", default, 32, 32, false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Text,
            Name = "Stroke child",
            ParentId = first.Id
        };
        vm.Board.Add(child, markDirty:true, autoAssignName:false);
        // The link starts at the second source, so after the join it must start at the joined
        // stroke while its target stays unchanged.
        var link = new BoardLinkViewModel { FromId = second.Id, ToId = child.Id };
        vm.Board.AddLink(link, markDirty:true, updateSelection:true);
        var feedback = new BoardFeedbackNoteViewModel { Body = "Pen feedback", ParentItemId = first.Id };
        vm.Board.AddFeedbackNote(feedback, markDirty:true);

        Select(vm, first, second);
        vm.CommitBoardGestureHistory();
        Join(vm);
        var joined = vm.Board.SelectedItems.Single();
        var joinedId = joined.Id;
        Require(joined.ParentId == parent.Id,
            "Joining Pen strokes lost their common parent.");
        Require(joined.FolderId == folder.Id,
            "Joining Pen strokes lost their common folder.");
        Require(child.ParentId == joinedId && link.FromId == joinedId && link.ToId == child.Id
                && feedback.ParentItemId == joinedId,
            "Joining Pen strokes detached a child, link, or feedback note from the joined object.");

        vm.Undo();
        // Five items are parent, folder, both sources and the text child; after Redo the two
        // sources collapse into one, giving four.
        Require(vm.Board.Items.Count == 5
                && vm.Board.Items
                    .Where(item => item.Id == first.Id || item.Id == second.Id)
                    .All(item => item.ParentId == parent.Id && item.FolderId == folder.Id),
            "Undo did not restore both Pen sources in their original parent and folder.");
        Require(vm.Board.Items.Single(item => item.Id == child.Id).ParentId == first.Id
                && vm.Board.Links.Single(item => item.Id == link.Id).FromId == second.Id
                && vm.Board.FeedbackNotes.Single(item => item.Id == feedback.Id).ParentItemId == first.Id,
            "Undo did not restore the original Pen child, link, and feedback attachments.");

        vm.Redo();
        joined = vm.Board.Items.Single(item => item.Id == joinedId);
        Require(vm.Board.Items.Count == 4
                && joined.ParentId == parent.Id && joined.FolderId == folder.Id
                && vm.Board.Items.Single(item => item.Id == child.Id).ParentId == joinedId
                && vm.Board.Links.Single(item => item.Id == link.Id).FromId == joinedId
                && vm.Board.FeedbackNotes.Single(item => item.Id == feedback.Id).ParentItemId == joinedId,
            "Redo did not restore the joined Pen hierarchy and attachments.");
        vm.Board.IsDirty = false;
    }

    private static MainViewModel NewEditor()
    {
        var vm = new MainViewModel(true, true);
        // Starting from an empty board makes the exact item counts in the scenarios meaningful.
        vm.Board.Clear();
        // Join checks that the Join command is enabled, and both scenarios run it with the Pen
        // tool active.
        vm.PenToolEnabled = true;
        return vm;
    }

    private static ImageItemViewModel CreateStroke(string name, double x, double y,
        double scale, double rotation, int z, params System.Windows.Point[][] paths)
    {
        // Every stroke gets width 4 and smoothing 0, so the width and path comparisons depend only
        // on scale, position and rotation.
        var item = new ImageItemViewModel(
            string.Empty,
            default,
            40, 32,
            false, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Stroke,
            Name = name,
            X = x,
            Y = y,
            Scale = scale,
            Rotation = rotation,
            Z = z,
            StrokeSmoothing = 0,
            StrokeWidthPx = 4
        };
        item.SetStrokeLocalPaths(paths);
        return item;
    }

    /// <summary>
    /// Rebuilds world coordinates independently of the joined item's own rendering, so joined and
    /// source strokes are measured the same way.
    /// </summary>
    private static System.Windows.Point[][] WorldPaths(ImageItemViewModel stroke)
    {
        var bounds = stroke.WorldBounds;
        var transform = System.Windows.Media.Matrix.Identity;
        // Matrix operations append, so points are scaled about the origin, moved by (X, Y), then
        // rotated about the WorldBounds centre. For example, the first stroke's (2, 3) becomes
        // (122, 83), and its rotation of 0 leaves it there. The second stroke's (1, 2) becomes (2,
        // 4), then (252, -31), then turns 37° about its bounds centre.
        transform.Scale(stroke.Scale, stroke.Scale);
        transform.Translate(stroke.X, stroke.Y);
        transform.RotateAt(stroke.Rotation,
            bounds.X + bounds.Width / 2,
            bounds.Y + bounds.Height / 2);
        return stroke.EnumerateStrokeLocalPaths()
            .Select(path => path.Select(transform.Transform).ToArray())
            .ToArray();
    }

    private static void Select(MainViewModel vm, params ImageItemViewModel[] items)
    {
        // Flags are set directly and then synced with UpdateSelection, so the board's selection
        // reflects exactly these items.
        vm.Board.ClearSelection();
        foreach (var item in items) item.IsSelected = true;
        vm.Board.UpdateSelection();
        // The last item becomes primary; an empty argument list would throw here.
        vm.Board.SetPrimarySelection(items[^1]);
    }

    private static void Join(MainViewModel vm)
    {
        Require(vm.PenToolEnabled, "The manual Pen Join fixture lost its active Pen tool.");
        // CanExecute is checked first so a disabled command fails with a clear message instead of
        // Execute silently doing nothing.
        Require(vm.JoinSelectedStrokesCommand.CanExecute(null),
            "The editor Join command rejected two selected Pen strokes while Pen was active.");
        vm.JoinSelectedStrokesCommand.Execute(null);
    }

    /// <summary>
    /// Compares world paths index by index: the path count, the point count per path, then each
    /// point within a distance of 0.00001.
    /// </summary>
    private static void RequirePaths(ImageItemViewModel actual,
        IReadOnlyList<System.Windows.Point[]> expected, string context)
    {
        var actualPaths = WorldPaths(actual);
        Require(actualPaths.Length == expected.Count,
            $"{context} changed the independent path count.");
        for (int pathIndex = 0; pathIndex < expected.Count; pathIndex++)
        {
            Require(actualPaths[pathIndex].Length == expected[pathIndex].Length,
                $"{context} changed point count for path {pathIndex}.");
            for (int pointIndex = 0; pointIndex < expected[pathIndex].Length; pointIndex++)
            {
                // Subtracting two Points gives a Vector whose Length is the straight-line distance
                // between them.
                Require((actualPaths[pathIndex][pointIndex] - expected[pathIndex][pointIndex]).Length < .00001,
                    $"{context} moved path {pathIndex}, point {pointIndex}: expected {expected[pathIndex][pointIndex]}, got {actualPaths[pathIndex][pointIndex]}.");
            }
        }
    }

    private static void Require(bool condition, string message)
    {
        // Every check raises an InvalidOperationException, and Check in Run collects it under the
        // scenario's name.
        if (!condition) throw new InvalidOperationException(message);
    }
}
