/*
 * Runs a fixed list of named layout and persistence checks against real board and main view
 * models, and logs a pass or fail line for every check through AppLog. RunSelfTestsOnce and Run
 * both call RunSelfTests: the first logs failures and carries on, while the second also runs the
 * allocation check and then throws one exception that lists every failure. Each check builds its
 * own board from fresh items made by NewItem, drives a public command such as align, distribute,
 * arrange, parenting, locking, save or restore, and asserts the outcome through Require,
 * RequireClose or RequireNoOverlap, which all fail by throwing. A few checks write private fields
 * or call a non-public builder through reflection, and two write temporary files that they delete
 * afterwards.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Deterministic geometry checks for board selection bounds, alignment, and
/// distribution. Kept without test-framework dependencies so it also can be
/// exercised at application startup in the shipped desktop shell.
/// </summary>
public static class BoardLayoutRegressionChecks
{
    /// <summary>
    /// Source tag passed to every AppLog call from these checks.
    /// </summary>
    private const string Src = "BoardLayout";
    /// <summary>
    /// Largest absolute difference RequireClose and the centre-alignment checks accept; for example
    /// 100.00005 against 100 passes, while 100.001 fails.
    /// </summary>
    private const double Tolerance = 0.0001;
    /// <summary>
    /// Plain static flag set by both entry points, so once either has run, RunSelfTestsOnce does
    /// nothing.
    /// </summary>
    private static bool _selfTestsRan;

    /// <summary>
    /// Lenient entry point: it runs the checks at most once for the life of the process, and
    /// failures only reach the log.
    /// </summary>
    public static void RunSelfTestsOnce()
    {
        if (_selfTestsRan) return;
        // The flag is set before the run starts, so a call made while checks are in progress
        // returns at once instead of starting a second pass.
        _selfTestsRan = true; RunSelfTests(throwOnFailure: false);
    }

    /// <summary>
    /// Strict entry point: it always runs, even after an earlier pass, sets the flag so later
    /// RunSelfTestsOnce calls skip, and throws if any check fails.
    /// </summary>
    public static void Run() { _selfTestsRan = true; RunSelfTests(throwOnFailure: true); }

    /// <summary>
    /// Counts and collects results across all checks; throwOnFailure both decides whether the dense
    /// allocation check runs and whether a failure summary is thrown at the end.
    /// </summary>
    private static void RunSelfTests(bool throwOnFailure)
    {
        int passed = 0, failed = 0;
        var failures = new List<string>();
        // Captures passed, failed and failures from the enclosing method. Any exception counts as
        // a failure, including one thrown by the code under test rather than by Require, and only
        // its message goes into the summary.
        void Check(string name, Action test)
        {
            try { test(); passed++; AppLog.Info(Src, $"PASS: {name}"); }
            catch (Exception ex) { failed++; failures.Add($"{name}: {ex.Message}"); AppLog.Error(Src, $"FAIL: {name} - {ex.Message}", ex); }
        }

        Check("EffectiveLockAndSelectedRoots", TestEffectiveLockAndSelectedRoots);
        Check("SelectionEligibilityMalformedParents", TestSelectionEligibilityMalformedParents);
        Check("SelectionEligibilityMalformedFolders", TestSelectionEligibilityMalformedFolders);
        // Only the strict run includes this check, because it builds 10000 items and measures
        // allocations; the lenient startup pass skips it.
        if (throwOnFailure) Check("DenseSelectionEligibilityAllocations", TestDenseSelectionEligibilityAllocations);
        Check("AlignMovesParentTreeOnce", TestAlignMovesParentTreeOnce);
        Check("DistributeUsesEqualVisualGaps", TestDistributeUsesEqualVisualGaps);
        Check("ArrangeMovesParentTreeOnce", TestArrangeMovesParentTreeOnce);
        // Adds one check per enum value, so a new arrangement pattern is covered without editing
        // this list; each is logged under a name such as "ArrangementPattern." followed by the
        // value.
        foreach (BoardArrangementPattern pattern in Enum.GetValues<BoardArrangementPattern>())
        {
            // The lambda uses its own local copy of the loop value, so each deferred check runs
            // with the pattern it was named after.
            BoardArrangementPattern capturedPattern = pattern;
            Check($"ArrangementPattern.{capturedPattern}", () => TestArrangementPattern(capturedPattern));
        }
        Check("ArrangementSpacingStyles", TestArrangementSpacingStyles);
        Check("DroppedImagesAutoArrangeCompactGrid", TestDroppedImagesAutoArrangeCompactGrid);
        Check("RadialHandlesExtremeSizes", TestRadialHandlesExtremeSizes);
        Check("ContainerShapeFootprints", TestContainerShapeFootprints);
        Check("GroupAutoArrangeMembership", TestGroupAutoArrangeMembership);
        Check("GroupAutoArrangeLocks", TestGroupAutoArrangeLocks);
        Check("GroupTitleCreationDefaultsAndLegacyRestore", TestGroupTitleCreationDefaultsAndLegacyRestore);
        Check("GroupAutoArrangeDtoRoundTrip", TestGroupAutoArrangeDtoRoundTrip);
        Check("GroupAutoArrangeDocumentAndHistoryRoundTrip", TestGroupAutoArrangeDocumentAndHistoryRoundTrip);
        Check("LayerCommandsRespectCanvasEligibility", TestLayerCommandsRespectCanvasEligibility);
        // The summary is logged in both modes, before any exception is thrown.
        AppLog.Info(Src, $"Board layout regression checks complete: {passed} passed, {failed} failed.");
        // All failure messages are joined with " | " into a single exception message so one throw
        // reports every broken check.
        if (throwOnFailure && failures.Count > 0)
            throw new InvalidOperationException($"{failures.Count} board layout regression check(s) failed: {string.Join(" | ", failures)}");
    }

    /// <summary>
    /// The first board covers lock state inherited from a folder. The second covers the rule that a
    /// selected parent and its selected descendant form one layout root: two roots allow arrange,
    /// normalize and align, while distribute stays off.
    /// </summary>
    private static void TestEffectiveLockAndSelectedRoots()
    {
        var board = new BoardViewModel();
        // The folder is 1x1 and unselected, so only the two images form the selection.
        var lockedFolder = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Locked folder", 0, 0, 1, 1, false);
        lockedFolder.Locked = true;
        board.Add(lockedFolder, markDirty: false);
        var lockedImage = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Locked A", 0, 0, 40, 40);
        var lockedImage2 = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Locked B", 100, 0, 40, 40);
        // The images are not locked themselves; their only lock comes through FolderId, so the
        // three queries must resolve it from the folder.
        lockedImage.FolderId = lockedFolder.Id;
        lockedImage2.FolderId = lockedFolder.Id;
        board.Add(lockedImage, markDirty: false);
        board.Add(lockedImage2, markDirty: false);
        Require(!board.CanArrangeSelectedImages(), "Effectively locked images must not be arrange targets.");
        Require(!board.CanNormalizeSelectedImages(), "Effectively locked images must not be normalize targets.");
        Require(!board.CanAlignSelectedCanvasItems(), "Effectively locked images must not be align targets.");

        var board2 = new BoardViewModel();
        var parent = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Parent", 0, 0, 50, 50);
        var child = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Child", 10, 10, 20, 20);
        board2.Add(parent, markDirty: false); board2.Add(child, markDirty: false);
        // Both items stay selected, so after SetParent the selection holds a single root.
        board2.SetParent(child, parent);
        Require(!board2.CanArrangeSelectedImages(), "A selected parent and descendant represent one layout root.");
        Require(!board2.CanAlignSelectedCanvasItems(), "Alignment must use selected roots, not raw selection count.");
        // A third unrelated item brings the root count to two, which is enough for arrange,
        // normalize and align but not for distribute.
        var independent = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Independent", 120, 0, 30, 30);
        board2.Add(independent, markDirty: false);
        Require(board2.CanArrangeSelectedImages(), "Two independent eligible image roots should be arrangeable.");
        Require(board2.CanNormalizeSelectedImages(), "Two independent eligible image roots should be normalizable.");
        Require(board2.CanAlignSelectedCanvasItems(), "Two independent eligible roots should be alignable.");
        Require(!board2.CanDistributeSelectedCanvasItems(), "Distribution needs three independent eligible roots.");
    }

    /// <summary>
    /// Writes the private _parentId field directly to build parent links the public API is not used
    /// for here: a selected descendant, a two-item cycle, a self link and an id that matches no
    /// item. Each state checks root counting in the board and in the parenting controller.
    /// </summary>
    private static void TestSelectionEligibilityMalformedParents()
    {
        var board = new BoardViewModel();
        var controller = new BoardParentingModeController();
        var first = NewItem(ImageItemViewModel.BoardObjectKind.Image, "First", 0, 0, 40, 40);
        var second = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Second", 60, 0, 40, 40);
        var independent = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Independent", 120, 0, 40, 40);
        board.Add(first, markDirty: false); board.Add(second, markDirty: false); board.Add(independent, markDirty: false);
        // If the field is renamed, GetField returns null and the first SetValue throws, which
        // Check reports as a failure of this check.
        var parentField = typeof(ImageItemViewModel).GetField("_parentId", BindingFlags.Instance | BindingFlags.NonPublic)!;
        try
        {
            parentField.SetValue(first, second.Id);
            // With first under second, the roots are second and independent: two roots allow
            // arrange, distribute stays off, and the controller must not offer to clear the
            // selection.
            Require(board.CanArrangeSelectedImages() && !board.CanDistributeSelectedCanvasItems() && !controller.CanClearSelection(board), "A selected descendant counted as an independent root.");
            // Briefly turning the parent into a Group checks that the image-only normalize query
            // still counts first as a root instead of letting the group hide it.
            second.Kind = ImageItemViewModel.BoardObjectKind.Group;
            Require(board.CanNormalizeSelectedImages(), "A selected group suppressed a child in the image-only root query.");
            second.Kind = ImageItemViewModel.BoardObjectKind.Image;
            // first and second now point at each other. With both selected, the test expects the
            // cycle to add no roots, leaving only independent, so canvas arrange and normalize
            // both turn off.
            parentField.SetValue(second, first.Id);
            Require(!board.CanArrangeSelectedCanvasItems() && !board.CanNormalizeSelectedImages() && !controller.CanClearSelection(board), "A selected parent cycle produced spurious roots.");
            // Deselecting second means the walk from first passes an unselected item and must stop
            // with first as a root, giving two roots again.
            second.IsSelected = false;
            Require(board.CanArrangeSelectedImages() && controller.CanClearSelection(board), "An unselected member of a parent cycle prevented terminating at the selected root.");
            // A self link must give the same result as the cycle case above: first still counts as
            // a root.
            parentField.SetValue(first, first.Id);
            Require(board.CanArrangeSelectedImages() && controller.CanClearSelection(board), "A self-parent link changed existing cycle-guard eligibility semantics.");
            // A random Guid matches no item on the board, so first must be treated as having no
            // parent.
            parentField.SetValue(first, Guid.NewGuid());
            Require(board.CanArrangeSelectedImages() && controller.CanClearSelection(board), "A missing parent prevented eligibility or explicit unparenting.");
            // Locking the orphan removes it from the roots, leaving one, so arrange and
            // clear-selection both turn off.
            first.Locked = true;
            Require(!board.CanArrangeSelectedImages() && !controller.CanClearSelection(board), "A locked orphan became an eligible root.");
        }
        finally
        {
            // Resets both private links so the items are left without the malformed parents.
            parentField.SetValue(first, null); parentField.SetValue(second, null);
        }
    }

    /// <summary>
    /// Uses the private _folderId field to place child in firstFolder and link the two folders into
    /// a cycle, then checks that inherited visibility, selectability and lock queries terminate and
    /// still carry state found inside the cycle.
    /// </summary>
    private static void TestSelectionEligibilityMalformedFolders()
    {
        var board = new BoardViewModel();
        var firstFolder = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "First folder", 0, 0, 1, 1, false);
        var secondFolder = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Second folder", 0, 0, 1, 1, false);
        var child = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Folder child", 0, 0, 40, 40);
        board.Add(firstFolder, markDirty: false); board.Add(secondFolder, markDirty: false); board.Add(child, markDirty: false);
        var folderField = typeof(ImageItemViewModel).GetField("_folderId", BindingFlags.Instance | BindingFlags.NonPublic)!;
        try
        {
            folderField.SetValue(child, firstFolder.Id);
            folderField.SetValue(firstFolder, secondFolder.Id);
            folderField.SetValue(secondFolder, firstFolder.Id);
            // No folder in the cycle is locked or hidden yet, so the walk must end with the
            // default unlocked, visible, selectable answers.
            Require(board.IsOutlinerEffectivelyVisible(child) && board.IsOutlinerEffectivelySelectable(child) && !board.IsCanvasHierarchyEffectivelyLocked(child), "A folder cycle did not terminate with unlocked visible state.");
            // This state sits on the second folder, which child reaches only through the first
            // folder, so it is inherited across the cycle.
            secondFolder.Locked = true; secondFolder.OutlinerVisible = false; secondFolder.OutlinerSelectable = false;
            Require(board.IsCanvasHierarchyEffectivelyLocked(child) && !board.IsOutlinerEffectivelyVisible(child) && !board.IsOutlinerEffectivelySelectable(child), "Inherited folder state was lost inside a cycle.");
            // An id that matches no folder must not make up a locked or hidden state.
            folderField.SetValue(child, Guid.NewGuid());
            Require(!board.IsOutlinerEffectivelyLocked(child) && board.IsOutlinerEffectivelyVisible(child), "A missing folder fabricated a lock or hidden state.");
            // With no folder at all, the query must still report the item's own lock.
            folderField.SetValue(child, null); child.Locked = true;
            Require(board.IsCanvasHierarchyEffectivelyLocked(child), "The no-parent shortcut ignored the item's own lock.");
        }
        finally { folderField.SetValue(firstFolder, null); folderField.SetValue(secondFolder, null); folderField.SetValue(child, null); }
    }

    /// <summary>
    /// Builds 10000 selected, unparented images and checks that every selection query gives the
    /// flat-case answer and that repeated queries allocate almost nothing. Items sit 40 apart with
    /// width 32, so item 1 starts at x=40, 8 units past item 0's right edge at 32.
    /// </summary>
    private static void TestDenseSelectionEligibilityAllocations()
    {
        var board = new BoardViewModel();
        var parenting = new BoardParentingModeController();
        // Adding happens inside a bulk-load scope that defers the outliner rebuild until the scope
        // is disposed at the end of the using statement.
        using (board.BeginBulkLoad(deferOutlinerRebuild: true))
            for (int i = 0; i < 10000; i++)
                board.Add(NewItem(ImageItemViewModel.BoardObjectKind.Image, "Dense " + i, i * 40, 0, 32, 32), markDirty: false);
        void Verify()
        {
            // A selection made only of images is expected to report RasterMerge as its join mode,
            // and clear-selection stays off because nothing has a parent.
            Require(board.CanArrangeSelectedImages() && board.CanArrangeSelectedCanvasItems() && board.CanNormalizeSelectedImages()
                && board.CanAlignSelectedCanvasItems() && board.CanDistributeSelectedCanvasItems()
                && !parenting.CanClearSelection(board) && EditorContextActionPolicy.GetJoinMode(board) == EditorContextJoinMode.RasterMerge,
                "A flat 10000-item selection reported incorrect command eligibility.");
            foreach (var item in board.Items)
                Require(board.IsOutlinerEffectivelyVisible(item) && board.IsOutlinerEffectivelySelectable(item)
                    && !board.IsOutlinerEffectivelyLocked(item) && !board.IsCanvasHierarchyEffectivelyLocked(item),
                    "A flat image acquired inherited folder or parent state.");
        }
        // The first call falls outside the measurement, so one-time setup costs do not count
        // toward the limit.
        Verify();
        // GC.GetAllocatedBytesForCurrentThread counts only bytes allocated on this thread.
        long before = GC.GetAllocatedBytesForCurrentThread();
        for (int i = 0; i < 20; i++) Verify();
        long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
        // Twenty passes of the command queries plus four per-item queries over 10000 items must
        // stay under 64 KiB in total; one 10000-entry reference array alone would take about 80 KB
        // in a 64-bit process, so rebuilding any selection-sized list per call fails this check.
        Require(allocated < 65536, $"Repeated flat selection command checks allocated {allocated} bytes; they rebuilt selection-sized lists or cycle sets.");
    }

    /// <summary>
    /// Writes four solid PNGs of different sizes, pastes them as a FileDrop through MainViewModel
    /// at an ingress point, and checks that every file arrives with unchanged bytes, that they do
    /// not overlap, that they centre on the ingress point and that they form rows, while an
    /// existing item stays put.
    /// </summary>
    private static void TestDroppedImagesAutoArrangeCompactGrid()
    {
        // A Guid in "N" format gives each run its own folder under the system temp path.
        string directory = Path.Combine(Path.GetTempPath(), $"inref-drop-grid-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        try
        {
            string[] sources =
            [
                WriteSolidPng(directory, "wide.png", 160, 80, 0xFF3B82F6),
                WriteSolidPng(directory, "tall.png", 80, 160, 0xFF22C55E),
                WriteSolidPng(directory, "square.png", 120, 120, 0xFFF59E0B),
                WriteSolidPng(directory, "banner.png", 200, 100, 0xFFEC4899)
            ];
            var ingress = new Point(640, 420);
            // A fresh main view model with startup recovery suppressed; clearing the board leaves
            // only the items this check adds.
            using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            vm.Board.Clear();
            // The existing item is unselected and far from the ingress point, so any move of it
            // comes from the import layout and not from the selection.
            var existing = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Existing", -900, -700, 64, 64, false);
            vm.Board.Add(existing, markDirty: false);
            var previousExistingPosition = new Point(existing.X, existing.Y);
            // Snapshot of the ids already on the board, used to pick out the added items after the
            // paste.
            var existingIds = vm.Board.Items.Select(item => item.Id).ToHashSet();

            var data = new DataObject(DataFormats.FileDrop, sources);
            // The async paste is waited on synchronously so the checks below see its final board
            // state.
            vm.PasteFromDataObjectAsync(data, ingress).GetAwaiter().GetResult();

            var added = vm.Board.Items.Where(item => !existingIds.Contains(item.Id)).ToList();
            Require(added.Count == sources.Length && added.All(item => item.IsImage), "The production FileDrop path did not add every image in the batch.");
            // Compares SHA-256 hashes of the source files with hashes of the files the new items
            // point at. Sorting both lists makes the order in which items were added irrelevant.
            static string Fingerprint(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
            Require(sources.Select(Fingerprint).OrderBy(hash => hash, StringComparer.Ordinal)
                    .SequenceEqual(added.Select(item => Fingerprint(item.Path)).OrderBy(hash => hash, StringComparer.Ordinal)),
                "The dropped images did not preserve every source file's pixels/content through staging.");
            RequireClose(existing.X, previousExistingPosition.X, "Auto-arranging imported images moved pre-existing board content on X.");
            RequireClose(existing.Y, previousExistingPosition.Y, "Auto-arranging imported images moved pre-existing board content on Y.");
            RequireNoOverlap(added, "Dropped compact grid");
            // Union of the world bounds of all added items; its centre must equal the ingress
            // point. For example, left 500 with width 280 gives a centre X of 640.
            var groupBounds = added[0].WorldBounds;
            foreach (var item in added.Skip(1)) groupBounds = Rect.Union(groupBounds, item.WorldBounds);
            RequireClose(groupBounds.Left + groupBounds.Width * 0.5, ingress.X, "The dropped compact grid did not remain centred on the ingress point.");
            RequireClose(groupBounds.Top + groupBounds.Height * 0.5, ingress.Y, "The dropped compact grid did not remain centred on the ingress point.");
            // Rounding to four decimals keeps floating-point noise from counting as separate rows;
            // at least two distinct Y values are required.
            Require(added.Select(item => Math.Round(item.Y, 4)).Distinct().Count() >= 2,
                "The four-image drop remained a diagonal cascade instead of forming grid rows.");
        }
        finally
        {
            // Cleanup errors are ignored so a temp file still held open cannot turn a passed check
            // into a failure.
            try { Directory.Delete(directory, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Right-aligns a parent, its child and one unrelated item. The parent must end with its right
    /// edge at the same X as the other item's, and the child must keep its 15,15 offset from the
    /// parent, which shows the child moved only as part of the parent's tree.
    /// </summary>
    private static void TestAlignMovesParentTreeOnce()
    {
        var board = new BoardViewModel();
        var parent = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Parent", 40, 20, 100, 50);
        var child = NewItem(ImageItemViewModel.BoardObjectKind.Text, "Child", 55, 35, 10, 10);
        var other = NewItem(ImageItemViewModel.BoardObjectKind.Text, "Other", 200, 10, 20, 30);
        board.Add(parent, markDirty: false); board.Add(child, markDirty: false); board.Add(other, markDirty: false);
        board.SetParent(child, parent);
        // Offsets taken before the command: child (55,35) minus parent (40,20) gives 15,15.
        double relativeX = child.X - parent.X, relativeY = child.Y - parent.Y;
        board.AlignSelected(BoardSelectionAlignment.Right);
        RequireClose(parent.RotatedWorldAabb.Right, other.RotatedWorldAabb.Right, "Aligned right edges should match.");
        RequireClose(child.X - parent.X, relativeX, "Parent movement must preserve the child X offset.");
        RequireClose(child.Y - parent.Y, relativeY, "Parent movement must preserve the child Y offset.");
    }

    /// <summary>
    /// Horizontally, the outer shapes cover 0..20 and 200..220, leaving 180 between them; minus the
    /// middle width of 20 that is 160, or two gaps of 80, so middle.X = 20 + 80 = 100. Vertically,
    /// the outer items cover 0..20 and 220..240, so centre.Y = 20 + (200 - 20) / 2 = 110.
    /// </summary>
    private static void TestDistributeUsesEqualVisualGaps()
    {
        var horizontal = new BoardViewModel();
        var left = NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Left", 0, 0, 20, 20);
        var middle = NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Middle", 70, 0, 20, 20);
        var right = NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Right", 200, 0, 20, 20);
        horizontal.Add(left, markDirty: false); horizontal.Add(middle, markDirty: false); horizontal.Add(right, markDirty: false);
        horizontal.DistributeSelected(BoardSelectionDistribution.Horizontal);
        RequireClose(left.X, 0, "Horizontal distribution should preserve the left endpoint.");
        RequireClose(middle.X, 100, "Horizontal distribution should create equal visual gaps.");
        RequireClose(right.X, 200, "Horizontal distribution should preserve the right endpoint.");
        RequireClose(middle.RotatedWorldAabb.Left - left.RotatedWorldAabb.Right,
                     right.RotatedWorldAabb.Left - middle.RotatedWorldAabb.Right, "Horizontal gaps should match.");

        var vertical = new BoardViewModel();
        var top = NewItem(ImageItemViewModel.BoardObjectKind.Note, "Top", 0, 0, 20, 20);
        var centre = NewItem(ImageItemViewModel.BoardObjectKind.Note, "Centre", 0, 80, 20, 20);
        var bottom = NewItem(ImageItemViewModel.BoardObjectKind.Note, "Bottom", 0, 220, 20, 20);
        vertical.Add(top, markDirty: false); vertical.Add(centre, markDirty: false); vertical.Add(bottom, markDirty: false);
        vertical.DistributeSelected(BoardSelectionDistribution.Vertical);
        RequireClose(top.Y, 0, "Vertical distribution should preserve the top endpoint.");
        RequireClose(centre.Y, 110, "Vertical distribution should create equal visual gaps.");
        RequireClose(bottom.Y, 220, "Vertical distribution should preserve the bottom endpoint.");
        RequireClose(centre.RotatedWorldAabb.Top - top.RotatedWorldAabb.Bottom,
                     bottom.RotatedWorldAabb.Top - centre.RotatedWorldAabb.Bottom, "Vertical gaps should match.");
    }

    /// <summary>
    /// first sits at the origin and the parent tree at (500,500); arranging must pull the parent
    /// closer on at least one axis while the child keeps its 15,25 offset.
    /// </summary>
    private static void TestArrangeMovesParentTreeOnce()
    {
        var board = new BoardViewModel();
        var first = NewItem(ImageItemViewModel.BoardObjectKind.Image, "First", 0, 0, 100, 100);
        var parent = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Parent", 500, 500, 100, 100);
        var child = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Child", 515, 525, 20, 20);
        board.Add(first, markDirty: false); board.Add(parent, markDirty: false); board.Add(child, markDirty: false);
        board.SetParent(child, parent);
        double relativeX = child.X - parent.X, relativeY = child.Y - parent.Y;
        board.ArrangeSelected();
        Require(parent.X < 500 || parent.Y < 500, "Arrange should move the second image root into the packed layout.");
        RequireClose(child.X - parent.X, relativeX, "Arrange must preserve the child X offset.");
        RequireClose(child.Y - parent.Y, relativeY, "Arrange must preserve the child Y offset.");
    }

    /// <summary>
    /// Arranges five mixed kinds with the given pattern, then checks for finite positions,
    /// unchanged scale and rotation, no overlaps and the same result on a second run. Row and
    /// column patterns must also line up the centres of the bounds that include image title strips.
    /// </summary>
    private static void TestArrangementPattern(BoardArrangementPattern pattern)
    {
        var board = new BoardViewModel();
        var items = new[]
        {
            NewItem(ImageItemViewModel.BoardObjectKind.Image, "Image", 20, 30, 90, 60),
            NewItem(ImageItemViewModel.BoardObjectKind.Note, "Note", 360, 40, 55, 100),
            NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Shape", 120, 280, 75, 45),
            NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Icon", 430, 310, 40, 40),
            NewItem(ImageItemViewModel.BoardObjectKind.Text, "Text", 700, 170, 110, 35)
        };
        // One rotated and one scaled item force the layout to work from transformed bounds rather
        // than raw width and height.
        items[1].Rotation = 12; items[2].Scale = 1.25;
        foreach (var item in items) board.Add(item, markDirty: false);
        Require(board.CanArrangeSelectedCanvasItems(), $"{pattern} should accept mixed canvas roots.");
        // Scale and rotation snapshot keyed by Id, compared exactly after the arrange because the
        // layout must only translate items.
        var transforms = items.ToDictionary(item => item.Id, item => (item.Scale, item.Rotation));

        board.ArrangeSelected(pattern, BoardArrangementSpacing.Balanced);
        var first = items.ToDictionary(item => item.Id, item => (item.X, item.Y));
        Require(items.All(item => double.IsFinite(item.X) && double.IsFinite(item.Y)), $"{pattern} produced a non-finite position.");
        Require(items.All(item => item.Scale == transforms[item.Id].Scale && item.Rotation == transforms[item.Id].Rotation),
            $"{pattern} changed an item transform.");
        RequireNoOverlap(items, pattern.ToString());

        // Running the same pattern on the already-arranged items must reproduce every position
        // within Tolerance.
        board.ArrangeSelected(pattern, BoardArrangementSpacing.Balanced);
        foreach (var item in items)
        {
            RequireClose(item.X, first[item.Id].X, $"{pattern} should be idempotent on X for '{item.Name}'.");
            RequireClose(item.Y, first[item.Id].Y, $"{pattern} should be idempotent on Y for '{item.Name}'.");
        }

        if (pattern == BoardArrangementPattern.HorizontalRow)
        {
            // Vertical centres are taken from TestLayoutBounds, so the image's centre includes the
            // 20-unit title strip above it.
            var centers = items.Select(item => TestLayoutBounds(item).Top + TestLayoutBounds(item).Height * 0.5).ToList();
            Require(centers.Max() - centers.Min() <= Tolerance, "Row layout should align visual centres.");
        }
        else if (pattern == BoardArrangementPattern.VerticalColumn)
        {
            var centers = items.Select(item => TestLayoutBounds(item).Left + TestLayoutBounds(item).Width * 0.5).ToList();
            Require(centers.Max() - centers.Min() <= Tolerance, "Column layout should align visual centres.");
        }
    }

    /// <summary>
    /// Each RowGap call builds its own board, so the three spacing styles never affect one another.
    /// The gap is measured between the two left-most items after a horizontal row arrange, and must
    /// follow the order Airy &gt; Balanced &gt; Tight.
    /// </summary>
    private static void TestArrangementSpacingStyles()
    {
        static double RowGap(BoardArrangementSpacing spacing)
        {
            var board = new BoardViewModel();
            var items = new[]
            {
                NewItem(ImageItemViewModel.BoardObjectKind.Image, "A", 0, 0, 80, 60),
                NewItem(ImageItemViewModel.BoardObjectKind.Note, "B", 200, 0, 80, 60),
                NewItem(ImageItemViewModel.BoardObjectKind.Shape, "C", 400, 0, 80, 60)
            };
            foreach (var item in items) board.Add(item, markDirty: false);
            board.ArrangeSelected(BoardArrangementPattern.HorizontalRow, spacing);
            // Items are sorted by left edge because the arrange may change their order.
            var ordered = items.OrderBy(item => item.RotatedWorldAabb.Left).ToList();
            return ordered[1].RotatedWorldAabb.Left - ordered[0].RotatedWorldAabb.Right;
        }

        Require(RowGap(BoardArrangementSpacing.Airy) > RowGap(BoardArrangementSpacing.Balanced),
            "Airy spacing should exceed balanced spacing.");
        Require(RowGap(BoardArrangementSpacing.Balanced) > RowGap(BoardArrangementSpacing.Tight),
            "Balanced spacing should exceed tight spacing.");
    }

    /// <summary>
    /// One 1000x1000 shape with four 10x10 icons checks that radial placement leaves no overlaps
    /// when item sizes differ by a factor of 100.
    /// </summary>
    private static void TestRadialHandlesExtremeSizes()
    {
        var board = new BoardViewModel();
        var items = new[]
        {
            NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Large", 0, 0, 1000, 1000),
            NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Small 1", 1200, 0, 10, 10),
            NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Small 2", 1300, 100, 10, 10),
            NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Small 3", 1400, 200, 10, 10),
            NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Small 4", 1500, 300, 10, 10)
        };
        foreach (var item in items) board.Add(item, markDirty: false);
        board.ArrangeSelected(BoardArrangementPattern.Radial, BoardArrangementSpacing.Balanced);
        RequireNoOverlap(items, "Extreme radial layout");
    }

    /// <summary>
    /// Circle and polygon groups draw outside their stored rectangle, so the overlap test uses
    /// TestGroupShapeBounds instead of the plain bounds.
    /// </summary>
    private static void TestContainerShapeFootprints()
    {
        foreach (var shape in new[] { ImageItemViewModel.GroupShapeKind.Circle, ImageItemViewModel.GroupShapeKind.Polygon })
        {
            var board = new BoardViewModel();
            var group = NewItem(ImageItemViewModel.BoardObjectKind.Group, $"{shape} group", 0, 0, 120, 60);
            group.GroupShape = shape;
            if (shape == ImageItemViewModel.GroupShapeKind.Polygon)
                group.SetGroupPolygonPoints([new Point(0.25, 0.2), new Point(0.75, 0.2), new Point(0.75, 0.8), new Point(0.25, 0.8)]);
            var sibling = NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Sibling", 300, 0, 80, 80);
            board.Add(group, markDirty: false); board.Add(sibling, markDirty: false);
            board.ArrangeSelected(BoardArrangementPattern.HorizontalRow, BoardArrangementSpacing.Balanced);
            // Worked numbers for the circle: 120x60 gives a diameter of sqrt(14400 + 3600), about
            // 134.16, so the footprint reaches about 7.08 past each side and 37.08 above and
            // below. For the polygon, the footprint is 240x100, centred on the group.
            Require(!TestGroupShapeBounds(group).IntersectsWith(TestLayoutBounds(sibling)),
                $"{shape} group presentation bounds overlapped its arranged sibling.");
        }
    }

    /// <summary>
    /// Checks a group's auto-arrange across its life: off by default, placing children at a fixed
    /// anchor when enabled, keeping nested offsets, reflowing on a sort-index or pattern change,
    /// and freezing positions once disabled.
    /// </summary>
    private static void TestGroupAutoArrangeMembership()
    {
        var board = new BoardViewModel();
        // An unselected group at (100,80) sized 520x320, so plain selection commands never touch
        // it.
        var group = NewItem(ImageItemViewModel.BoardObjectKind.Group, "Auto group", 100, 80, 520, 320, false);
        group.GroupArrangementPattern = BoardArrangementPattern.HorizontalRow;
        group.GroupArrangementSpacing = BoardArrangementSpacing.Balanced;
        board.Add(group, markDirty: false);
        var first = NewItem(ImageItemViewModel.BoardObjectKind.Image, "First", 900, 800, 90, 60, false);
        board.Add(first, markDirty: false);
        // With auto-arrange still off, parenting must leave the child at (900,800).
        board.SetParent(first, group);
        RequireClose(first.X, 900, "Auto arrange must default off.");
        RequireClose(first.Y, 800, "Auto arrange must default off.");

        // Turning auto-arrange on must move the existing child so its title-inclusive bounds start
        // at (132,132): 32 right of the group and 52 below its top.
        group.GroupAutoArrange = true;
        RequireClose(TestLayoutBounds(first).Left, group.X + 32, "Enabling auto arrange should place an existing first child at the stable group anchor.");
        RequireClose(TestLayoutBounds(first).Top, group.Y + 52, "Enabling auto arrange should place an existing first child below the group label.");

        var second = NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Second", -500, -400, 70, 100, false);
        var nested = NewItem(ImageItemViewModel.BoardObjectKind.Text, "Nested", -480, -380, 20, 20, false);
        board.Add(second, markDirty: false);
        board.Add(nested, markDirty: false);
        // nested is attached to second before second joins the group, so the reflow has to move a
        // whole subtree.
        board.SetParent(nested, second);
        var nestedOffset = (nested.X - second.X, nested.Y - second.Y);
        // Joining an enabled group reflows second at once; nested must keep its 20,20 offset.
        board.SetParent(second, group);
        RequireClose(nested.X - second.X, nestedOffset.Item1, "Auto arranging a child root must preserve descendant X offsets.");
        RequireClose(nested.Y - second.Y, nestedOffset.Item2, "Auto arranging a child root must preserve descendant Y offsets.");
        var centers = new[] { first, second }.Select(item => TestLayoutBounds(item).Top + TestLayoutBounds(item).Height * 0.5).ToList();
        Require(centers.Max() - centers.Min() <= Tolerance, "Auto row layout should align direct-child visual centres.");
        // A lower OutlinerSortIndex puts second first, and the group must reflow right away.
        first.OutlinerSortIndex = 20; second.OutlinerSortIndex = 10;
        Require(second.RotatedWorldAabb.Left < first.RotatedWorldAabb.Left, "Reordering siblings in the Outliner should immediately reflow an enabled group.");
        group.GroupArrangementPattern = BoardArrangementPattern.VerticalColumn;
        var columnCenters = new[] { first, second }.Select(item => TestLayoutBounds(item).Left + TestLayoutBounds(item).Width * 0.5).ToList();
        Require(columnCenters.Max() - columnCenters.Min() <= Tolerance, "Changing an enabled group's pattern should reflow existing children.");

        // After disabling, the earlier positions are snapshotted; adding a third child must move
        // neither the existing children nor the new one.
        group.GroupAutoArrange = false;
        var before = (first.X, first.Y, second.X, second.Y);
        var third = NewItem(ImageItemViewModel.BoardObjectKind.Note, "Third", 1500, 1400, 60, 60, false);
        board.Add(third, markDirty: false);
        board.SetParent(third, group);
        RequireClose(first.X, before.Item1, "Disabling auto arrange should leave existing child X positions untouched.");
        RequireClose(first.Y, before.Item2, "Disabling auto arrange should leave existing child Y positions untouched.");
        RequireClose(second.X, before.Item3, "Disabling auto arrange should leave sibling X positions untouched.");
        RequireClose(second.Y, before.Item4, "Disabling auto arrange should leave sibling Y positions untouched.");
        RequireClose(third.X, 1500, "A child added while auto arrange is off should retain its X position.");
        RequireClose(third.Y, 1400, "A child added while auto arrange is off should retain its Y position.");
    }

    /// <summary>
    /// New groups, whether placed at a point or made from the selection, must start with the title
    /// hidden. A restored Container item with no title field must come back as a group with the
    /// title visible, and saved true or false values must survive history restore.
    /// </summary>
    private static void TestGroupTitleCreationDefaultsAndLegacyRestore()
    {
        using (var freshVm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
        {
            freshVm.Board.Clear();
            var empty = freshVm.CreateGroupAtWorld(new Point(100, 100));
            Require(!empty.GroupTitleVisible, "A newly placed group should hide its title until the user opts in.");
        }
        using (var selectionVm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true))
        {
            selectionVm.Board.Clear();
            // The board is empty here, so this checks that the selection factory still returns a
            // group; a null result fails the check.
            var selectedGroup = selectionVm.CreateGroupFromSelection()
                ?? throw new InvalidOperationException("The selection group factory did not create an empty group.");
            Require(!selectedGroup.GroupTitleVisible,
                "A group created from the current selection should hide its title until the user opts in.");
        }

        var legacyFrame = Guid.NewGuid();
        var hiddenGroup = Guid.NewGuid();
        var visibleGroup = Guid.NewGuid();
        // Version 1 document: a Container item with GroupTitleVisible left unset, and two groups
        // with explicit false and true values.
        var document = new BoardDocument
        {
            Version = 1,
            Items =
            [
                new BoardDocument.BoardItemDto
                {
                    Id = legacyFrame, Kind = (byte)ImageItemViewModel.BoardObjectKind.Container,
                    Name = "Frame", W = 320, H = 200, Scale = 1
                },
                new BoardDocument.BoardItemDto
                {
                    Id = hiddenGroup, Kind = (byte)ImageItemViewModel.BoardObjectKind.Group,
                    Name = "Hidden group", W = 320, H = 200, Scale = 1,
                    GroupTitleVisible = false
                },
                new BoardDocument.BoardItemDto
                {
                    Id = visibleGroup, Kind = (byte)ImageItemViewModel.BoardObjectKind.Group,
                    Name = "Visible group", W = 320, H = 200, Scale = 1,
                    GroupTitleVisible = true
                }
            ]
        };

        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        vm.Board.Clear();
        // No package path and no extra argument are given, and the returned flag must be true for
        // the restore to count.
        Require(vm.ApplyHistoryDocument(document, null, null, preserveActiveSecurityBoundary: false),
            "The legacy group-title fixture did not restore through the production history loader.");
        var restoredFrame = vm.Board.FindItem(legacyFrame)
            ?? throw new InvalidOperationException("The legacy Frame did not restore as a Group.");
        Require(restoredFrame.IsGroup && restoredFrame.GroupTitleVisible,
            "A legacy group with no saved title field should retain the historical visible fallback.");
        Require(!vm.Board.FindItem(hiddenGroup)!.GroupTitleVisible,
            "A persisted hidden group title did not remain hidden.");
        Require(vm.Board.FindItem(visibleGroup)!.GroupTitleVisible,
            "A persisted visible group title did not remain visible.");
    }

    /// <summary>
    /// Round-trips a group DTO through System.Text.Json with default options, then checks that an
    /// empty JSON object leaves all four group fields null.
    /// </summary>
    private static void TestGroupAutoArrangeDtoRoundTrip()
    {
        var roundTrip = JsonSerializer.Deserialize<BoardDocument.BoardItemDto>(JsonSerializer.Serialize(new BoardDocument.BoardItemDto
        {
            Kind = (byte)ImageItemViewModel.BoardObjectKind.Group,
            GroupTitleVisible = false,
            GroupAutoArrange = true,
            GroupArrangementPattern = (byte)BoardArrangementPattern.Masonry,
            GroupArrangementSpacing = (byte)BoardArrangementSpacing.Airy
        }));
        if (roundTrip is null) throw new InvalidOperationException("Group arrangement DTO did not deserialize.");
        Require(roundTrip.GroupTitleVisible == false, "Group title visibility did not round-trip.");
        Require(roundTrip.GroupAutoArrange == true, "Group auto-arrange enabled state did not round-trip.");
        Require(roundTrip.GroupArrangementPattern == (byte)BoardArrangementPattern.Masonry, "Group arrangement pattern did not round-trip.");
        Require(roundTrip.GroupArrangementSpacing == (byte)BoardArrangementSpacing.Airy, "Group arrangement spacing did not round-trip.");

        // "{}" sets no property, so every nullable group field must stay null; the check expects
        // the loaders to read null as title visible and arrangement off or default.
        var legacy = JsonSerializer.Deserialize<BoardDocument.BoardItemDto>("{}")
            ?? throw new InvalidOperationException("Legacy group DTO did not deserialize.");
        Require(legacy.GroupTitleVisible is null && legacy.GroupAutoArrange is null
            && legacy.GroupArrangementPattern is null && legacy.GroupArrangementSpacing is null,
            "Absent legacy group fields should retain visible-title and disabled/default arrangement semantics.");
    }

    /// <summary>
    /// A locked child or a locked group must defer the reflow of an enabled auto-arrange group, and
    /// unlocking must apply the deferred layout without overlaps.
    /// </summary>
    private static void TestGroupAutoArrangeLocks()
    {
        var board = new BoardViewModel();
        var group = NewItem(ImageItemViewModel.BoardObjectKind.Group, "Locked layout group", 100, 100, 500, 300, false);
        group.GroupAutoArrange = true;
        group.GroupArrangementPattern = BoardArrangementPattern.HorizontalRow;
        board.Add(group, markDirty: false);
        var locked = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Locked child", 900, 800, 80, 60, false);
        locked.Locked = true;
        var sibling = NewItem(ImageItemViewModel.BoardObjectKind.Note, "Sibling", 1200, 900, 70, 90, false);
        board.Add(locked, markDirty: false); board.Add(sibling, markDirty: false);
        board.SetParent(locked, group); board.SetParent(sibling, group);
        RequireClose(locked.X, 900, "A locked child should defer the group reflow.");
        // The sibling also stays where it was while the locked child is present.
        RequireClose(sibling.X, 1200, "Movable siblings should not be packed over a locked child.");
        locked.Locked = false;
        // Unlocking the only locked child triggers the reflow, so both children move left of their
        // starting X.
        Require(locked.X < 900 && sibling.X < 1200, "Unlocking the last fixed child should reflow the group.");
        RequireNoOverlap([locked, sibling], "Unlocked auto group");

        // A lock on the group itself defers layout for a child added afterwards until the group is
        // unlocked.
        group.Locked = true;
        var added = NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Added while group locked", 1500, 1300, 60, 60, false);
        board.Add(added, markDirty: false);
        board.SetParent(added, group);
        RequireClose(added.X, 1500, "A locked group should defer membership reflow.");
        group.Locked = false;
        Require(added.X < 1500, "Unlocking an enabled group should apply its deferred layout.");
        RequireNoOverlap([locked, sibling, added], "Unlocked group with deferred child");
    }

    /// <summary>
    /// Builds a board document with the non-public BuildDocumentForPath, saves it as a package,
    /// loads it back, and applies it to a fresh view model, checking the group's title,
    /// auto-arrange, pattern, spacing and sort index at each step.
    /// </summary>
    private static void TestGroupAutoArrangeDocumentAndHistoryRoundTrip()
    {
        string directory = Path.Combine(Path.GetTempPath(), $"inref-arrange-{Guid.NewGuid():N}");
        string packagePath = Path.Combine(directory, "group-arrange.inref");
        Directory.CreateDirectory(directory);
        try
        {
            using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            var group = NewItem(ImageItemViewModel.BoardObjectKind.Group, "Persisted auto group", 100, 80, 520, 320, false);
            group.GroupTitleVisible = false; group.GroupAutoArrange = true;
            group.GroupArrangementPattern = BoardArrangementPattern.Masonry;
            group.GroupArrangementSpacing = BoardArrangementSpacing.Airy;
            group.OutlinerSortIndex = 42;
            vm.Board.Add(group, markDirty: false);
            // Single throws if no overload or more than one overload takes (BoardViewModel,
            // string, ...), and Check records that as a failure.
            var builder = typeof(MainViewModel).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(method => method.Name == "BuildDocumentForPath" && method.GetParameters() is var p
                    && p.Length >= 2 && p[0].ParameterType == typeof(BoardViewModel) && p[1].ParameterType == typeof(string));
            // Only the first two parameters get real values; each later parameter gets its
            // declared default, or null when it has none.
            var arguments = builder.GetParameters()
                .Select((parameter, index) => index switch
                {
                    0 => (object?)vm.Board,
                    1 => packagePath,
                    _ => parameter.HasDefaultValue ? parameter.DefaultValue : null
                })
                .ToArray();
            var document = builder.Invoke(vm, arguments) as BoardDocument
                ?? throw new InvalidOperationException("The production document builder did not return a board document.");
            var savedGroup = document.Items.Single(item => item.Id == group.Id);
            Require(savedGroup.GroupTitleVisible == false, "The production save mapper omitted hidden group-title state.");
            Require(savedGroup.GroupAutoArrange == true, "The production save mapper omitted group auto arrange.");
            Require(savedGroup.GroupArrangementPattern == (byte)BoardArrangementPattern.Masonry, "The production save mapper omitted the group pattern.");
            Require(savedGroup.GroupArrangementSpacing == (byte)BoardArrangementSpacing.Airy, "The production save mapper omitted the group spacing.");

            // Writes the document to the package path in the temp folder and loads it back, so the
            // check covers the file format as well as the in-memory mapper.
            InRefProjectFormat.Save(packagePath, document);
            var roundTrip = InRefProjectFormat.Load(packagePath);
            using var restoredVm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
            // The returned flag is not checked here; the group lookup below fails if the restore
            // did not add it.
            restoredVm.ApplyHistoryDocument(roundTrip, null, packagePath, preserveActiveSecurityBoundary: false);
            var restored = restoredVm.Board.Items.Single(item => item.Id == group.Id);
            Require(!restored.GroupTitleVisible, "History restore lost hidden group-title state.");
            Require(restored.GroupAutoArrange, "History restore lost group auto arrange.");
            Require(restored.GroupArrangementPattern == BoardArrangementPattern.Masonry, "History restore lost the group pattern.");
            Require(restored.GroupArrangementSpacing == BoardArrangementSpacing.Airy, "History restore lost the group spacing.");
            Require(restored.OutlinerSortIndex == 42, "History restore lost the stable group order.");
        }
        finally { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
    }

    /// <summary>
    /// Every item is selected and has a distinct Z. After BringForwardSelected, only the eligible
    /// root, the group at 10, may move, to 11; the folder, the locked image and the parent's child
    /// keep their Z.
    /// </summary>
    private static void TestLayerCommandsRespectCanvasEligibility()
    {
        var board = new BoardViewModel();
        var folder = NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Folder", 0, 0, 1, 1);
        var locked = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Locked", 0, 0, 20, 20);
        var parent = NewItem(ImageItemViewModel.BoardObjectKind.Group, "Parent", 0, 0, 40, 40);
        var child = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Child", 5, 5, 10, 10);
        folder.Z = 3; locked.Z = 5; locked.Locked = true; parent.Z = 10; child.Z = 20;
        board.Add(folder, markDirty: false); board.Add(locked, markDirty: false); board.Add(parent, markDirty: false); board.Add(child, markDirty: false);
        board.SetParent(child, parent);

        board.BringForwardSelected();
        Require(folder.Z == 3, "Organisational folders must not be changed by canvas layer commands.");
        Require(locked.Z == 5, "Effectively locked items must not be changed by canvas layer commands.");
        Require(parent.Z == 11, "The eligible selected root should move forward.");
        Require(child.Z == 20, "A selected descendant must not be adjusted a second time.");
    }

    /// <summary>
    /// Shared item factory. Everything it creates is selected unless told otherwise, so most checks
    /// rely on every added item being part of the selection. The Id is always a new Guid.
    /// </summary>
    private static ImageItemViewModel NewItem(
        ImageItemViewModel.BoardObjectKind kind,
        string name,
        double x,
        double y,
        int width,
        int height,
        bool selected = true)
        => new("", default, width, height, false, false, false)
        {
            Id = Guid.NewGuid(), Kind = kind, Name = name, X = x, Y = y, IsSelected = selected
        };

    /// <summary>
    /// Writes a width x height PNG filled with one colour and returns its path. The stride is 4
    /// bytes per pixel, and checked arithmetic throws on overflow instead of allocating a
    /// wrong-sized buffer; for example, 160x80 gives a stride of 640 and 51200 bytes.
    /// </summary>
    private static string WriteSolidPng(string directory, string fileName, int width, int height, uint argb)
    {
        string path = Path.Combine(directory, fileName);
        int stride = checked(width * 4);
        byte[] pixels = new byte[checked(stride * height)];
        // Shifts split the ARGB value into channels; each byte cast keeps the low 8 bits.
        byte a = (byte)(argb >> 24), r = (byte)(argb >> 16), g = (byte)(argb >> 8), b = (byte)argb;
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // Bgra32 stores each pixel in memory as blue, green, red, alpha.
            pixels[i] = b; pixels[i + 1] = g; pixels[i + 2] = r; pixels[i + 3] = a;
        }
        // At 96 DPI the image's device-independent size equals its pixel size; no palette is
        // needed for Bgra32.
        var source = BitmapSource.Create(
            width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        // FileMode.Create overwrites a file of the same name.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        encoder.Save(stream);
        return path;
    }

    /// <summary>
    /// Absolute-tolerance comparison; the failure message includes both values for diagnosis.
    /// </summary>
    private static void RequireClose(double actual, double expected, string message)
    {
        if (Math.Abs(actual - expected) > Tolerance)
            throw new InvalidOperationException($"{message} Expected {expected}, got {actual}.");
    }

    /// <summary>
    /// Compares every pair once. WPF's Rect.IntersectsWith also counts rectangles that only share
    /// an edge, so layouts need a positive gap to pass.
    /// </summary>
    private static void RequireNoOverlap(IReadOnlyList<ImageItemViewModel> items, string layoutName)
    {
        for (int a = 0; a < items.Count; a++)
            for (int b = a + 1; b < items.Count; b++)
                Require(!TestLayoutBounds(items[a]).IntersectsWith(TestLayoutBounds(items[b])),
                    $"{layoutName} allowed '{items[a].Name}' and '{items[b].Name}' to overlap.");
    }

    /// <summary>
    /// Layout bounds as the arrange checks see them. For an image that is present, supported and
    /// shows its title, a 20-unit strip above the raster is rotated with the item and added to its
    /// rotated box. Example: an unrotated 90x60 image at (20,30) gets bounds with top 10 and height
    /// 80.
    /// </summary>
    private static Rect TestLayoutBounds(ImageItemViewModel item)
    {
        var bounds = item.RotatedWorldAabb;
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Image || item.IsMissing || item.IsUnsupported || !item.ImageTitleVisible)
            return bounds;
        var raster = item.WorldBounds;
        double centerX = raster.Left + raster.Width * 0.5, centerY = raster.Top + raster.Height * 0.5;
        // Rotation is stored in degrees; Math.Cos and Math.Sin take radians.
        double radians = item.Rotation * Math.PI / 180;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        foreach (var (x, y) in new[] {
            (raster.Left, raster.Top - 20), (raster.Right, raster.Top - 20),
            (raster.Right, raster.Top), (raster.Left, raster.Top) })
        {
            double localX = x - centerX, localY = y - centerY;
            // Standard 2D rotation about the raster centre; Rect.Union grows the local copy of the
            // bounds in place.
            bounds.Union(new Point(centerX + localX * cos - localY * sin,
                                   centerY + localX * sin + localY * cos));
        }
        return bounds;
    }

    /// <summary>
    /// Approximates the drawn footprint of a shaped group: a circle gets the circle around its box,
    /// a polygon with at least three points gets its box scaled by the inverse of the points'
    /// normalized span, and any other group keeps its rotated bounds.
    /// </summary>
    private static Rect TestGroupShapeBounds(ImageItemViewModel group)
    {
        var bounds = group.RotatedWorldAabb;
        if (group.GroupShape == ImageItemViewModel.GroupShapeKind.Circle)
        {
            // The diameter equals the box diagonal, so the circle passes through all four corners
            // and stays centred on the box.
            double diameter = Math.Sqrt(bounds.Width * bounds.Width + bounds.Height * bounds.Height);
            return new Rect(bounds.Left + (bounds.Width - diameter) * .5, bounds.Top + (bounds.Height - diameter) * .5, diameter, diameter);
        }
        if (group.GroupShape != ImageItemViewModel.GroupShapeKind.Polygon
            || group.GroupPolygonPoints is not { Count: >= 3 } points)
            return bounds;

        // Each scale factor is 1 divided by the normalized span, with the span floored at 0.08 and
        // the result clamped to 1..10; a span of 0.5 gives 2.
        double intrinsicW = Math.Clamp(1 / Math.Max(.08,
            points.Max(p => p.X) - points.Min(p => p.X)), 1, 10);
        double intrinsicH = Math.Clamp(1 / Math.Max(.08,
            points.Max(p => p.Y) - points.Min(p => p.Y)), 1, 10);
        double width = bounds.Width * intrinsicW, height = bounds.Height * intrinsicH;
        return new Rect(
            bounds.Left + (bounds.Width - width) * .5,
            bounds.Top + (bounds.Height - height) * .5, width, height);
    }

    /// <summary>
    /// Shared assertion; the thrown message is what Check logs and collects.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
