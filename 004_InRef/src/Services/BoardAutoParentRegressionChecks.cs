/*
 * Runs a command-line smoke suite for board auto-parenting, covering planner geometry and ranking,
 * canvas drag release, hierarchy safety, transform propagation to children, document preflight and
 * persistence of the on-drop setting. TryRunFromArgs looks for the switch, calls Run, prints a
 * summary and picks the process exit code. Run executes a fixed table of named tests in order, and
 * four of those tests come from BoardManualParentingRegressionChecks. A test fails by throwing,
 * usually through Require or RequireClose, and Run records its message. The canvas and document
 * tests reach private BoardCanvas and MainViewModel members through the reflection helpers at the
 * end, so renaming those members breaks these checks.
 */
namespace InRef.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Models;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;

/// <summary>
/// Explicit command-line contracts for the shared board auto-parenting path.
/// Run with <c>InRef.exe --auto-parent-smoke</c>.
/// </summary>
public static class BoardAutoParentRegressionChecks
{
    /// <summary>
    /// Matched against every argument, ignoring case, so the switch may appear anywhere on the
    /// command line.
    /// </summary>
    public const string CommandLineSwitch = "--auto-parent-smoke";
    /// <summary>
    /// Absolute tolerance shared by RequireClose and by the dash-pattern check in
    /// AutoParentFeedbackHasDottedRelationshipLine.
    /// </summary>
    private const double Tolerance = 0.0001;

    /// <summary>
    /// Returns false when the switch is absent, so the caller can go on with normal startup.
    /// Returns true once the suite has run, with exitCode 0 when every test passed and 1 when any
    /// failed.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null argument array is treated the same as one without the switch, and exitCode stays
        // 0.
        if (args == null || !args.Any(arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)))
            return false;

        // The whole suite runs in-process and synchronously before anything is printed.
        var result = Run();
        Console.WriteLine($"AUTO PARENT SMOKE: {result.Passed}/{result.Total} passed, {result.Failed} failed.");
        // On full success exitCode keeps the 0 assigned above, and only the pass banner goes to
        // standard output.
        if (result.Failed == 0)
        {
            Console.WriteLine("AUTO PARENT SMOKE PASSED");
            return true;
        }

        // Each failure line already carries its test name as a prefix, as built in Run, and goes
        // to standard error.
        foreach (string failure in result.Failures)
            Console.Error.WriteLine("AUTO PARENT SMOKE FAILURE: " + failure);
        Console.Error.WriteLine("AUTO PARENT SMOKE FAILED");
        // A nonzero code lets a script calling the executable detect the failure.
        exitCode = 1;
        return true;
    }

    /// <summary>
    /// Immutable summary of one Run. Each test either increments the pass count or adds exactly one
    /// failure, so Passed plus Failed always equals Total.
    /// </summary>
    public sealed class Result
    {
        internal Result(int passed, int total, IReadOnlyList<string> failures)
        {
            Passed = passed;
            Total = total;
            Failures = failures;
        }

        public int Passed { get; }
        public int Total { get; }
        /// <summary>
        /// Derived from the failure list, not stored, so it cannot disagree with Failures.
        /// </summary>
        public int Failed => Failures.Count;
        public IReadOnlyList<string> Failures { get; }
    }

    /// <summary>
    /// Builds the test table, runs each entry inside its own try/catch and returns the totals. A
    /// throwing test never stops the tests after it.
    /// </summary>
    public static Result Run()
    {
        // The order here is the run order, and each name becomes the prefix of that test's failure
        // message. Shared state, such as the user preference in TestPreferenceDetachGap, is
        // restored inside each test so the order does not change results.
        var tests = new (string Name, Action Test)[]
        {
            ("PlannerGeometryThresholds", TestPlannerGeometryThresholds),
            ("PlannerDetachGap", TestPlannerDetachGap),
            ("PreferenceDetachGap", TestPreferenceDetachGap),
            ("PlannerDeterministicRanking", TestPlannerDeterministicRanking),
            ("NonRectangularTargetGeometry", TestNonRectangularTargetGeometry),
            ("CanvasReleaseIntegration", TestCanvasReleaseIntegration),
            ("CanvasBreakAwayReleaseIntegration", TestCanvasBreakAwayReleaseIntegration),
            ("UniversalNonFolderKindPolicy", TestUniversalNonFolderKindPolicy),
            ("CanSetParentSafety", TestCanSetParentSafety),
            ("AutoParentFolderSubtree", TestAutoParentFolderSubtree),
            ("AutoParentMultiRootAtomicity", TestAutoParentMultiRootAtomicity),
            ("StagedParentingCapturesSourceThenTarget", BoardManualParentingRegressionChecks.TestStagedParentingCapturesSourceThenTarget),
            ("RightClickCancelsStagedParenting", BoardManualParentingRegressionChecks.TestRightClickCancelsStagedParenting),
            ("ExplicitParentingBypassesAutoSetting", BoardManualParentingRegressionChecks.TestExplicitParentingBypassesAutoSetting),
            ("ExplicitUnparentPreservesSelectionRoots", BoardManualParentingRegressionChecks.TestExplicitUnparentPreservesSelectionRoots),
            ("ExistingParentNoOp", TestExistingParentNoOp),
            ("OrdinaryParentTranslation", TestOrdinaryParentTranslation),
            ("OrdinaryParentScale", TestOrdinaryParentScale),
            ("OrdinaryParentRotation", TestOrdinaryParentRotation),
            ("DocumentHierarchyPreflight", TestDocumentHierarchyPreflight),
            ("MalformedCycleTranslationGuard", TestMalformedCycleTranslationGuard),
            ("AutoParentEligibilityAndSettingGate", TestAutoParentEligibilityAndSettingGate),
            ("SettingDocumentJsonRoundTrip", TestSettingDocumentJsonRoundTrip)
        };
        var failures = new List<string>();
        int passed = 0;
        // Any exception counts as a failure, including reflection errors when a private member was
        // renamed, not only failed Require checks.
        foreach ((string name, Action test) in tests)
        {
            try
            {
                test();
                passed++;
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, in the form "Name: message". Stack traces
                // are dropped.
                failures.Add(name + ": " + ex.Message);
            }
        }
        // Total is the table length, so adding a test to the table is all that is needed to count
        // it.
        return new Result(passed, tests.Length, failures);
    }

    /// <summary>
    /// Probes the containment thresholds with a 100x100 child. Shifting an ordinary target to
    /// x=41.9 leaves 58.1% overlap and passes, while x=42.1 leaves 57.9% and fails, so the ordinary
    /// cut lies between those values. For containers, a Frame at 79.9 (20.1%) passes and a Group at
    /// 80.1 (19.9%) fails. A 70-wide target overlaps 70%, which clears the ordinary overlap cut, so
    /// its rejection comes from the target being small relative to the child.
    /// </summary>
    private static void TestPlannerGeometryThresholds()
    {
        var child = new Rect(0, 0, 100, 100);
        // An identical target overlaps the child completely, so the reported ratio must be exactly
        // 1.
        Require(BoardAutoParentingPlanner.TryMeasureContainment(child, new Rect(0, 0, 100, 100), ImageItemViewModel.BoardObjectKind.Image, out var ratio), "A fully-contained ordinary object should be eligible.");
        RequireClose(ratio, 1, "Full containment returned the wrong overlap ratio.");
        Require(BoardAutoParentingPlanner.TryMeasureContainment(child, new Rect(41.9, 0, 100, 100), ImageItemViewModel.BoardObjectKind.Image, out _), "An ordinary target just above the overlap threshold should be eligible.");
        Require(!BoardAutoParentingPlanner.TryMeasureContainment(child, new Rect(42.1, 0, 100, 100), ImageItemViewModel.BoardObjectKind.Image, out _), "An ordinary target below the overlap threshold should be rejected.");
        Require(!BoardAutoParentingPlanner.TryMeasureContainment(child, new Rect(0, 0, 70, 100), ImageItemViewModel.BoardObjectKind.Image, out _), "An ordinary target smaller than the minimum target-area ratio should be rejected.");
        Require(BoardAutoParentingPlanner.TryMeasureContainment(child, new Rect(79.9, 0, 100, 100), ImageItemViewModel.BoardObjectKind.Frame, out _), "A purpose-built container just above its overlap threshold should be eligible.");
        Require(!BoardAutoParentingPlanner.TryMeasureContainment(child, new Rect(80.1, 0, 100, 100), ImageItemViewModel.BoardObjectKind.Group, out _), "A purpose-built container below its overlap threshold should be rejected.");
        // Empty child geometry must fail instead of producing a ratio from infinite or NaN sizes.
        Require(!BoardAutoParentingPlanner.TryMeasureContainment(Rect.Empty, new Rect(0, 0, 100, 100), ImageItemViewModel.BoardObjectKind.Image, out _), "Empty child geometry should be rejected.");

        // The candidate's geometry fully contains the child, but its third constructor argument is
        // false, while the Candidate helper passes true. The test expects ChooseTarget to return
        // nothing for it, and its message ties that flag to the interaction anchor.
        var miss = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Anchor miss", 0, 0, 100, 100);
        var selected = BoardAutoParentingPlanner.ChooseTarget(child, new[]
        {
            new BoardAutoParentCandidate(miss, miss.WorldBounds, false, 0)
        });
        Require(!selected.HasValue, "A candidate which misses the interaction anchor should be rejected.");
    }

    /// <summary>
    /// Uses a 28-unit gap against a 100x100 target. A child at x=110 sits 10 beyond the right edge
    /// and stays linked, while one at x=129 sits 29 beyond and detaches. At (121,121) each axis gap
    /// is 21, under 28, but together they are about 29.7, so the check must combine both axes
    /// rather than test each one alone.
    /// </summary>
    private static void TestPlannerDetachGap()
    {
        var target = new Rect(0, 0, 100, 100);
        Require(!BoardAutoParentingPlanner.HasExceededDetachGap(new Rect(110, 20, 20, 20), target, 28), "A child inside the sticky detach zone should remain linked.");
        Require(BoardAutoParentingPlanner.HasExceededDetachGap(new Rect(129, 20, 20, 20), target, 28), "A child beyond the horizontal detach gap should show a broken link.");
        Require(BoardAutoParentingPlanner.HasExceededDetachGap(new Rect(121, 121, 20, 20), target, 28), "Diagonal nearest-edge distance should trigger detachment consistently.");
        // Empty drag geometry must never report detachment, so a bad measurement cannot break an
        // existing parent link.
        Require(!BoardAutoParentingPlanner.HasExceededDetachGap(Rect.Empty, target, 28), "Invalid drag geometry must not detach a hierarchy.");
    }

    /// <summary>
    /// Checks that the canvas reads the break-distance preference and clamps it. A value of 48
    /// passes through unchanged, 0 is raised to 8 and 1000 is lowered to 160.
    /// </summary>
    private static void TestPreferenceDetachGap()
    {
        // UserPreferencesService.Current is process-wide, so the user's value is saved here and
        // put back in the finally block even when a check throws.
        double original = UserPreferencesService.Current.ParentingBreakThresholdPx;
        try
        {
            UserPreferencesService.Current.ParentingBreakThresholdPx = 48;
            RequireClose(BoardCanvas.ResolveAutoParentDetachGapScreen(), 48, "The canvas did not consume the increased parenting break-distance default.");

            UserPreferencesService.Current.ParentingBreakThresholdPx = 0;
            RequireClose(BoardCanvas.ResolveAutoParentDetachGapScreen(), 8,
                "The canvas did not clamp a parenting break distance below the supported range.");

            UserPreferencesService.Current.ParentingBreakThresholdPx = 1000;
            RequireClose(BoardCanvas.ResolveAutoParentDetachGapScreen(),
                160,
                "The canvas did not clamp a parenting break distance above the supported range.");
        }
        finally
        {
            // Restoring here keeps later tests and the user's stored preference unaffected by the
            // probe values.
            UserPreferencesService.Current.ParentingBreakThresholdPx = original;
        }
    }

    /// <summary>
    /// Checks the ranking keys of ChooseTarget in priority order: hierarchy depth, then Z, then
    /// containment, then tighter area, and finally the item id. Every target except Partial fully
    /// contains the 50x50 child at the origin, so each pair differs only in the key under test.
    /// </summary>
    private static void TestPlannerDeterministicRanking()
    {
        var child = new Rect(0, 0, 50, 50);
        var shallowHigherZ = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Shallow", -25, -25, 100, 100);
        shallowHigherZ.Z = 100;
        var deepLowerZ = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Deep", -25, -25, 100, 100);
        deepLowerZ.Z = 1;
        var depthWinner = BoardAutoParentingPlanner.ChooseTarget(child, new[]
        {
            Candidate(shallowHigherZ, shallowHigherZ.WorldBounds, 1),
            Candidate(deepLowerZ, deepLowerZ.WorldBounds, 2)
        });
        // The depth-2 candidate wins even though its Z is 1 against 100, so depth is compared
        // before Z.
        Require(ReferenceEquals(depthWinner?.Target, deepLowerZ), "Hierarchy depth should outrank Z order.");

        var lowerZ = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Lower Z", -25, -25, 100, 100);
        lowerZ.Z = 5;
        var higherZ = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Higher Z", -25, -25, 100, 100);
        higherZ.Z = 6;
        var zWinner = BoardAutoParentingPlanner.ChooseTarget(child, new[]
        {
            Candidate(higherZ, higherZ.WorldBounds), Candidate(lowerZ, lowerZ.WorldBounds)
        });
        Require(ReferenceEquals(zWinner?.Target, higherZ), "Higher Z should win within the same hierarchy depth.");

        // Partial starts at x=20, so it covers 30x50 of the child, 60%, while Full covers 100%.
        // Equal Z lets containment decide.
        var partial = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Partial", 20, 0, 100, 100);
        partial.Z = 10;
        var full = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Full", -25, -25, 100, 100);
        full.Z = 10;
        var containmentWinner = BoardAutoParentingPlanner.ChooseTarget(child, new[]
        {
            Candidate(partial, partial.WorldBounds), Candidate(full, full.WorldBounds)
        });
        Require(ReferenceEquals(containmentWinner?.Target, full), "Stronger containment should win after depth and Z ties.");

        // Both targets contain the child completely at equal Z. Tight has an area of 2500 against
        // 10000 for Wide, so area decides.
        var wide = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Wide", -25, -25, 100, 100);
        wide.Z = 20;
        var tight = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Tight", 0, 0, 50, 50);
        tight.Z = 20;
        var areaWinner = BoardAutoParentingPlanner.ChooseTarget(child, new[]
        {
            Candidate(wide, wide.WorldBounds), Candidate(tight, tight.WorldBounds)
        });
        Require(ReferenceEquals(areaWinner?.Target, tight), "The tighter footprint should win after overlap ties.");

        // These two are identical except for their ids. The ...0002 id must win in both
        // enumeration orders, which proves the last tie-break compares ids and does not depend on
        // list position.
        var low = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Low id", 0, 0, 50, 50);
        low.Id = Guid.Parse("00000000-0000-0000-0000-000000000001");
        low.Z = 30;
        var high = NewItem(ImageItemViewModel.BoardObjectKind.Image, "High id", 0, 0, 50, 50);
        high.Id = Guid.Parse("00000000-0000-0000-0000-000000000002");
        high.Z = 30;
        var forward = BoardAutoParentingPlanner.ChooseTarget(child, new[]
        {
            Candidate(low, low.WorldBounds), Candidate(high, high.WorldBounds)
        });
        var reversed = BoardAutoParentingPlanner.ChooseTarget(child, new[]
        {
            Candidate(high, high.WorldBounds), Candidate(low, low.WorldBounds)
        });
        Require(ReferenceEquals(forward?.Target, high) && ReferenceEquals(reversed?.Target, high),
            "The final stable tie-breaker should not depend on candidate enumeration order.");
    }

    /// <summary>
    /// Calls the private static BuildAutoParentTargetGeometry through reflection. The test checks
    /// that drop-target hit testing follows the drawn shape, not the item's bounding box.
    /// </summary>
    private static void TestNonRectangularTargetGeometry()
    {
        var method = typeof(BoardCanvas).GetMethod(
            "BuildAutoParentTargetGeometry", BindingFlags.NonPublic | BindingFlags.Static) ??
            throw new InvalidOperationException("The production target-geometry builder was not found.");

        var circle = NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Circle", 0, 0, 100, 100);
        circle.ShapePreset = ImageItemViewModel.ShapePresetKind.Circle;
        // The cast gives null for a wrong return type, and the line below turns that into a test
        // failure.
        var circleGeometry = method.Invoke(null, new object[] { circle }) as Geometry;
        if (circleGeometry == null) throw new InvalidOperationException("Circle target geometry was not created.");
        Require(circleGeometry.FillContains(new Point(50, 50)), "A circle target rejected its centre.");
        // The point (2,2) is about 67.9 from the centre (50,50), beyond the radius of 50, so it
        // lies in a corner of the bounding box outside the circle.
        Require(!circleGeometry.FillContains(new Point(2, 2)), "A circle target accepted a transparent AABB corner.");

        var diamond = NewItem(ImageItemViewModel.BoardObjectKind.FlowBox, "Diamond", 0, 0, 100, 100);
        diamond.FlowShape = ImageItemViewModel.FlowBoxShapeKind.Diamond;
        var diamondGeometry = method.Invoke(null, new object[] { diamond }) as Geometry;
        if (diamondGeometry == null) throw new InvalidOperationException("Diamond target geometry was not created.");
        Require(diamondGeometry.FillContains(new Point(50, 50)), "A diamond target rejected its centre.");
        // For the diamond, |x-50|+|y-50| is 90 at (5,5), well past the 50 limit of a diamond whose
        // vertices sit at the edge midpoints.
        Require(!diamondGeometry.FillContains(new Point(5, 5)), "A diamond target accepted a transparent AABB corner.");
    }

    /// <summary>
    /// Drives the real release path of BoardCanvas. It seeds the private drag state by hand, checks
    /// that a right-button release does not end the drag, then completes the drag over the target
    /// and expects the icon to be parented.
    /// </summary>
    private static void TestCanvasReleaseIntegration()
    {
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var board = vm.Board;
        var target = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Canvas target", 0, 0, 200, 200));
        var child = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Canvas child", 300, 50, 24, 24));
        child.IsSelected = true;

        // Measure, Arrange and UpdateLayout give the canvas an 800x600 layout before any private
        // method runs, so code that converts screen points has a sized control to work with.
        var canvas = new BoardCanvas { Width = 800, Height = 600, ViewModel = vm };
        canvas.Measure(new Size(800, 600));
        canvas.Arrange(new Rect(0, 0, 800, 600));
        canvas.UpdateLayout();
        // The same seeding as PrepareCanvasItemDrag: a drag with the child as its only movement
        // root, starting from its current position.
        SetPrivateField(canvas, "_draggingItem", true);
        SetPrivateField(canvas, "_dragStartWorld", new Point(300, 50));
        SetPrivateField(canvas, "_dragPrimaryItem", child);
        SetPrivateField(canvas, "_dragMovementRoots", new HashSet<ImageItemViewModel> { child });
        SetPrivateField(canvas, "_dragStartPositions", new Dictionary<ImageItemViewModel, Point>
        {
            [child] = new Point(child.X, child.Y)
        });
        // A synthetic right-button MouseUp routed from the canvas itself. No real input device
        // event is raised.
        var rightRelease = new MouseButtonEventArgs(
            Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right)
        {
            RoutedEvent = UIElement.MouseUpEvent,
            Source = canvas
        };
        // A null result from the private method is treated as false, so only an explicit true
        // counts as finalising the drag.
        Require(!(bool)(InvokePrivate(canvas, "TryFinalizeSelectionToolMouseUp", rightRelease) ?? false),
            "A non-left release incorrectly finalized the active item drag.");
        Require(GetPrivateField<bool>(canvas, "_draggingItem"),
            "A non-left release ended the active item drag.");
        Require(child.ParentId == null, "A non-left release committed an auto-parent relationship.");

        // Screen point (50,50) lies inside the 200x200 target. The expected child position of
        // 50,50 shows that, on this fresh canvas, that screen point maps to the same world
        // coordinates.
        InvokePrivate(canvas, "CompleteItemDragAtScreen", new Point(50, 50));

        Require(child.ParentId == target.Id, "The production release path did not auto-parent the dropped icon.");
        RequireClose(child.X, 50, "The production release path did not apply the physical release X coordinate.");
        RequireClose(child.Y, 50, "The production release path did not apply the physical release Y coordinate.");
        Require(!GetPrivateField<bool>(canvas, "_draggingItem"), "The production release path left drag state active.");
    }

    /// <summary>
    /// Starts with the child already parented and 15 units right of the parent's right edge, which
    /// the test expects to fall inside the sticky zone under the current preference. It checks the
    /// linked feedback and a release that keeps the parent. It then moves the child to 60 units out
    /// and checks the detach feedback and a release that clears the parent.
    /// </summary>
    private static void TestCanvasBreakAwayReleaseIntegration()
    {
        using var vm = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        var board = vm.Board;
        var oldParent = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Break-away parent", 0, 0, 200, 200));
        var child = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Break-away child", 215, 50, 24, 24));
        child.IsSelected = true;
        board.SetParent(child, oldParent);

        var canvas = new BoardCanvas { Width = 800, Height = 600, ViewModel = vm };
        canvas.Measure(new Size(800, 600));
        canvas.Arrange(new Rect(0, 0, 800, 600));
        canvas.UpdateLayout();
        PrepareCanvasItemDrag(canvas, child, new Point(215, 50));

        // The argument true is the evaluating call. Afterwards the private feedback kind is read
        // as text, so renaming that enum member breaks this check.
        InvokePrivate(canvas, "UpdateAutoParentPreview", true);
        Require(GetPrivateField<object>(canvas, "_autoParentFeedbackKind").ToString() == "Linked",
            "A parented child inside the sticky zone did not show linked feedback.");
        Require(AutoParentFeedbackExtendsPastDraggedItem(canvas, child),
            "The connected-chain glyph was not rendered beside the dragged child.");
        Require(AutoParentFeedbackHasDottedRelationshipLine(canvas),
            "Smart parenting did not draw a dotted child-to-parent relationship line.");
        // Baseline bounds of the relationship badge, used below to measure how far it follows the
        // child.
        var linkedBounds = GetPrivateField<Rect>(canvas, "_autoParentFeedbackDraggedBounds");

        // The proposal can be throttled while the cursor or the dragged item moves. The visible relationship
        // badge must still track the dragged child immediately, not lag behind its previous computed position.
        child.SetInteractionPosition(220, 55);
        // Stamping the last-evaluation time with the current tick, then calling with false,
        // exercises the path where the proposal may not be re-evaluated. The badge bounds must
        // still shift by exactly the 5,5 move.
        SetPrivateField(canvas, "_autoParentPreviewLastEvaluationMs", Environment.TickCount64);
        InvokePrivate(canvas, "UpdateAutoParentPreview", false);
        Rect movedBounds = GetPrivateField<Rect>(canvas, "_autoParentFeedbackDraggedBounds");
        RequireClose(movedBounds.X, linkedBounds.X + 5, "The relationship badge lagged behind the dragged child's X position between proposal evaluations.");
        RequireClose(movedBounds.Y, linkedBounds.Y + 5, "The relationship badge lagged behind the dragged child's Y position between proposal evaluations.");
        // Moving back to 215,50 and updating again leaves the preview in its linked state before
        // the optional capture and the release.
        child.SetInteractionPosition(215, 50);
        SetPrivateField(canvas, "_autoParentPreviewLastEvaluationMs", Environment.TickCount64);
        InvokePrivate(canvas, "UpdateAutoParentPreview", false);
        // Writes a PNG only when the capture environment variable is set. Otherwise this call does
        // nothing.
        CaptureAutoParentFeedbackIfRequested(canvas, "auto-parent-linked.png");
        InvokePrivate(canvas, "CompleteItemDragAtScreen", new Point(215, 50));
        Require(child.ParentId == oldParent.Id, "Releasing inside the sticky zone unexpectedly cleared the parent.");

        // The previous release cleared the drag state, so a new drag is seeded from the same start
        // before the child is pushed to 260, 60 beyond the old parent's edge.
        PrepareCanvasItemDrag(canvas, child, new Point(215, 50));
        child.SetInteractionPosition(260, 50);
        InvokePrivate(canvas, "UpdateAutoParentPreview", true);
        Require(GetPrivateField<object>(canvas, "_autoParentFeedbackKind").ToString() == "Detach",
            "A parented child beyond the sticky zone did not show broken-link feedback.");
        Require(AutoParentFeedbackExtendsPastDraggedItem(canvas, child),
            "The broken-chain badge was not rendered beside the dragged child.");
        CaptureAutoParentFeedbackIfRequested(canvas, "auto-parent-broken.png");
        InvokePrivate(canvas, "CompleteItemDragAtScreen", new Point(260, 50));
        // The parent must be cleared while the child keeps the X of 260 it was dragged to, so
        // detaching does not snap it back.
        Require(child.ParentId == null, "Releasing after the broken-link preview did not clear the parent.");
        RequireClose(child.X, 260, "The break-away release did not preserve the child's final X coordinate.");
    }

    /// <summary>
    /// For every BoardObjectKind, builds one child and one target and checks the full kind-by-kind
    /// matrix. Parenting is allowed exactly when neither end is a Folder. Any new enum member is
    /// picked up without editing the test.
    /// </summary>
    private static void TestUniversalNonFolderKindPolicy()
    {
        var board = new BoardViewModel();
        var kinds = Enum.GetValues<ImageItemViewModel.BoardObjectKind>();
        var children = new Dictionary<ImageItemViewModel.BoardObjectKind, ImageItemViewModel>();
        var targets = new Dictionary<ImageItemViewModel.BoardObjectKind, ImageItemViewModel>();
        foreach (ImageItemViewModel.BoardObjectKind kind in kinds)
        {
            // Every child and target uses the same geometry, so the policy cannot depend on
            // overlap, only on kind.
            var child = NewItem(kind, kind + " child", 0, 0, 40, 40);
            var target = NewItem(kind, kind + " target", 100, 0, 100, 100);
            board.Add(child, false, false);
            board.Add(target, false, false);
            children.Add(kind, child);
            targets.Add(kind, target);

            // A non-folder may be either endpoint. Folders may not participate as either endpoint.
            bool expected = kind != ImageItemViewModel.BoardObjectKind.Folder;
            Require(OutlinerItemKinds.SupportsCanvasParenting(kind) == expected,
                $"{kind} does not match the universal non-folder parenting policy.");
        }

        // Each ordered pair is checked, including a kind paired with itself, so the policy must
        // hold in both directions.
        foreach (ImageItemViewModel.BoardObjectKind childKind in kinds)
        foreach (ImageItemViewModel.BoardObjectKind targetKind in kinds)
        {
            bool expected = childKind != ImageItemViewModel.BoardObjectKind.Folder
                && targetKind != ImageItemViewModel.BoardObjectKind.Folder;
            Require(board.CanSetParent(children[childKind], targets[targetKind]) == expected,
                $"CanSetParent returned the wrong result for {childKind} -> {targetKind}.");
        }
    }

    /// <summary>
    /// Checks the guards in CanSetParent and TrySetParent: self-parenting, null parent as detach,
    /// unregistered items, a foreign object reusing a registered id, a corrupted parent chain, a
    /// chain that enters a folder, and cycles. Rejected calls must leave ParentId untouched.
    /// </summary>
    private static void TestCanSetParentSafety()
    {
        var board = new BoardViewModel();
        var original = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Root", 0, 0, 100, 100));
        var child = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Child", 10, 10, 30, 30));
        var grandchild = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Grandchild", 15, 15, 10, 10));

        Require(!board.CanSetParent(original, original), "An item must not parent itself.");
        Require(board.CanSetParent(original, null), "A registered canvas item should be detachable.");

        var foreign = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Foreign parent", 0, 0, 100, 100);
        var foreignChild = NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Foreign child", 0, 0, 20, 20);
        Require(!board.CanSetParent(original, foreign), "An unregistered parent should be rejected.");
        Require(!board.CanSetParent(foreignChild, original), "An unregistered child should be rejected.");

        var aliasedParent = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Parent alias", 0, 0, 100, 100);
        aliasedParent.Id = original.Id;
        // The alias has the registered root's id but is a different object. Rejecting it shows
        // that registration is not judged by id alone.
        Require(!board.CanSetParent(child, aliasedParent), "A foreign object sharing a registered id should be rejected.");

        var danglingParent = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Note, "Dangling target", 0, 0, 100, 100));
        // Writing ParentId directly bypasses the board's validation and leaves a parent id that no
        // registered item has.
        danglingParent.ParentId = Guid.NewGuid();
        Require(!board.CanSetParent(original, danglingParent), "A target with a dangling parent chain should be rejected instead of extending corruption.");

        var folder = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Invalid canvas parent", 0, 0, 1, 1));
        var folderChild = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Invalid target", 0, 0, 100, 100));
        // Direct assignment again, giving this target a canvas parent that is a Folder, which the
        // kind policy forbids as a parenting endpoint.
        folderChild.ParentId = folder.Id;
        Require(!board.CanSetParent(original, folderChild), "A target whose canvas parent chain enters a folder should be rejected.");

        Require(board.TrySetParent(child, original), "The initial safe parent assignment failed.");
        Require(board.TrySetParent(grandchild, child), "The nested safe parent assignment failed.");
        // The grandchild now descends from the root, so making it the root's parent would close a
        // loop.
        Require(!board.CanSetParent(original, grandchild), "A descendant target should be rejected as a cycle.");
        Require(!board.TrySetParent(original, grandchild) && original.ParentId == null, "A rejected cycle changed the hierarchy.");
        // TrySetParent returns false when nothing would change, even though the relationship
        // itself is valid.
        Require(!board.TrySetParent(child, original), "Reapplying the existing parent should be a no-op.");
    }

    /// <summary>
    /// Moves a three-level subtree living in one folder onto a target living in another. The
    /// interacted root takes the target as parent, the whole subtree moves into the target's
    /// folder, and the internal parent links stay as they were. The Outliner rebuild must be
    /// deferred and then published exactly once.
    /// </summary>
    private static void TestAutoParentFolderSubtree()
    {
        var board = new BoardViewModel();
        var sourceFolder = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Source folder", 0, 0, 1, 1));
        var targetFolder = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Target folder", 0, 0, 1, 1));
        var target = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Target", 300, 100, 200, 160));
        var movedRoot = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Moved root", 0, 0, 80, 80));
        var movedChild = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Nested child", 10, 10, 24, 24));
        var movedGrandchild = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Text, "Nested grandchild", 14, 14, 12, 12));

        board.SetFolder(target, targetFolder);
        board.SetFolder(movedRoot, sourceFolder);
        board.SetFolder(movedChild, sourceFolder);
        board.SetFolder(movedGrandchild, sourceFolder);
        board.SetParent(movedChild, movedRoot);
        board.SetParent(movedGrandchild, movedChild);
        // The rebuild counter is sampled before the call so the deferral can be checked by exact
        // count.
        int rebuildCountBeforeRelease = board.OutlinerRebuildCount;

        Require(board.TryAutoParentInteractedItems(new[] { movedRoot }, target), "The valid interacted subtree was not auto-parented.");
        Require(board.OutlinerRebuildCount == rebuildCountBeforeRelease,
            "Folder-subtree auto-parenting rebuilt the Outliner inside the release input packet.");
        // Flushing publishes the deferred Outliner work, which must add exactly one rebuild for
        // the whole subtree, not one per item.
        board.FlushOutlinerMutationForDiagnostics();
        Require(board.OutlinerRebuildCount == rebuildCountBeforeRelease + 1,
            "Folder-subtree auto-parenting did not publish exactly one deferred Outliner rebuild.");
        Require(movedRoot.ParentId == target.Id, "The interacted root did not receive the target parent.");
        Require(movedRoot.FolderId == targetFolder.Id, "The interacted root did not enter the target folder scope.");
        Require(movedChild.ParentId == movedRoot.Id && movedGrandchild.ParentId == movedChild.Id, "Auto-parenting changed the internal subtree hierarchy.");
        Require(movedChild.FolderId == targetFolder.Id && movedGrandchild.FolderId == targetFolder.Id,
            "Auto-parenting did not rehome the complete canvas subtree.");
    }

    /// <summary>
    /// Checks that a multi-root drop is all-or-nothing. The first board accepts a list with a root
    /// already under the target and a duplicate entry. The second rejects a list with an
    /// unregistered item and leaves the valid root unparented. The third rejects a list containing
    /// both a root and its own child.
    /// </summary>
    private static void TestAutoParentMultiRootAtomicity()
    {
        var board = new BoardViewModel();
        var target = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Note, "Target", 300, 100, 200, 160));
        var existingChild = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Existing child", 0, 0, 40, 40));
        var rootA = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "First root", 50, 0, 40, 40));
        var rootB = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Table, "Second root", 100, 0, 40, 40));
        var descendant = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Shape, "First descendant", 55, 5, 20, 20));
        board.SetParent(existingChild, target);
        board.SetParent(descendant, rootA);
        int rebuildCountBeforeRelease = board.OutlinerRebuildCount;

        // rootA appears twice and existingChild already has this parent. The call still reports a
        // change because rootA and rootB gain the target.
        Require(board.TryAutoParentInteractedItems(new[] { existingChild, rootA, rootB, rootA }, target),
            "A valid multi-root interaction was not applied.");
        Require(board.OutlinerRebuildCount == rebuildCountBeforeRelease,
            "Multi-root auto-parenting rebuilt the Outliner inside the release input packet.");
        board.FlushOutlinerMutationForDiagnostics();
        Require(board.OutlinerRebuildCount == rebuildCountBeforeRelease + 1,
            "Multi-root auto-parenting did not publish exactly one deferred Outliner rebuild.");
        Require(existingChild.ParentId == target.Id && rootA.ParentId == target.Id && rootB.ParentId == target.Id,
            "The multi-root interaction did not produce one coherent target parent.");
        // Only the listed roots are re-parented. A descendant keeps its link to its own root
        // instead of being moved up to the target.
        Require(descendant.ParentId == rootA.Id, "The multi-root interaction flattened a descendant.");

        var board2 = new BoardViewModel();
        var target2 = Add(board2, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Atomic target", 0, 0, 100, 100));
        var validRoot = Add(board2, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Valid root", 0, 0, 20, 20));
        var foreignRoot = NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Foreign root", 0, 0, 20, 20);
        Require(!board2.TryAutoParentInteractedItems(new[] { validRoot, foreignRoot }, target2),
            "A multi-root interaction containing a foreign item should be rejected.");
        // The valid root still has no parent, so validation ran over the whole list before any
        // item was changed.
        Require(validRoot.ParentId == null, "Prevalidation failed to keep a rejected multi-root interaction atomic.");

        var board3 = new BoardViewModel();
        var target3 = Add(board3, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Nested target", 0, 0, 100, 100));
        var root = Add(board3, NewItem(ImageItemViewModel.BoardObjectKind.Note, "Nested root", 0, 0, 40, 40));
        var child = Add(board3, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Nested child", 5, 5, 20, 20));
        board3.SetParent(child, root);
        Require(!board3.TryAutoParentInteractedItems(new[] { root, child }, target3),
            "A root list containing its own descendant should be rejected.");
        Require(root.ParentId == null && child.ParentId == root.Id,
            "Rejecting nested roots changed the hierarchy.");
    }

    /// <summary>
    /// Dropping a child onto the parent it already has must return false and leave the link as it
    /// is.
    /// </summary>
    private static void TestExistingParentNoOp()
    {
        var board = new BoardViewModel();
        var parent = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Target", 0, 0, 100, 100));
        var child = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Child", 10, 10, 20, 20));
        board.SetParent(child, parent);

        Require(!board.TryAutoParentInteractedItems(new[] { child }, parent),
            "Dropping onto the existing parent should report no change.");
        Require(child.ParentId == parent.Id, "The existing-parent no-op changed the hierarchy.");
    }

    /// <summary>
    /// Parent moves from (100,80) to (160,50), a delta of (+60,-30). The child at (130,100) must
    /// land at (190,70) and the grandchild at (135,105) at (195,75). A later +10,+5 on X and Y must
    /// move both once more, to (200,75) and (205,80).
    /// </summary>
    private static void TestOrdinaryParentTranslation()
    {
        var board = new BoardViewModel();
        var parent = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Ordinary parent", 100, 80, 120, 90));
        var middle = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Child", 130, 100, 20, 20));
        var leaf = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Grandchild", 135, 105, 10, 10));
        board.SetParent(middle, parent);
        board.SetParent(leaf, middle);

        Require(parent.SetInteractionPosition(160, 50), "The parent interaction move did not apply.");
        RequireClose(middle.X, 190, "An ordinary parent's child did not receive the X translation.");
        RequireClose(middle.Y, 70, "An ordinary parent's child did not receive the Y translation.");
        RequireClose(leaf.X, 195, "An ordinary parent's grandchild did not receive the X translation.");
        RequireClose(leaf.Y, 75, "An ordinary parent's grandchild did not receive the Y translation.");

        // Normal item-level X/Y changes continue through the same tested ImageItemViewModel propagation.
        parent.X += 10;
        parent.Y += 5;
        RequireClose(middle.X, 200, "A normal X/Y update did not translate the child exactly once.");
        RequireClose(middle.Y, 75, "A normal X/Y update did not translate the child exactly once.");
        RequireClose(leaf.X, 205, "A normal X/Y update did not translate the grandchild exactly once.");
        RequireClose(leaf.Y, 80, "A normal X/Y update did not translate the grandchild exactly once.");
    }

    /// <summary>
    /// The numbers show scaling anchored at the parent's X,Y. The child's offset (30,20) doubles to
    /// (60,40), giving (160,90), and the grandchild's (35,25) gives (170,100), while child scales
    /// go 1.5 to 3 and 0.5 to 1. After the parent moves to (110,55) the children sit at (170,95)
    /// and (180,105). Scaling back to 1 halves their offsets to (140,75) and (145,80).
    /// </summary>
    private static void TestOrdinaryParentScale()
    {
        var board = new BoardViewModel();
        var parent = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Scale parent", 100, 50, 100, 80));
        var child = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Scale child", 130, 70, 20, 10));
        var grandchild = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Scale grandchild", 135, 75, 10, 10));
        child.Scale = 1.5;
        grandchild.Scale = .5;
        board.SetParent(child, parent);
        board.SetParent(grandchild, child);
        // A locked child is still expected to follow its parent's scale. The inline note says lock
        // guards other changes, not inherited transforms.
        child.Locked = true; // Non-location invariants still receive parent transform intent.

        parent.Scale = 2;
        RequireClose(child.X, 160, "Scaling a parent did not scale its child's X offset.");
        RequireClose(child.Y, 90, "Scaling a parent did not scale its child's Y offset.");
        RequireClose(child.Scale, 3, "Scaling a parent did not scale its locked child.");
        RequireClose(grandchild.X, 170, "Scaling a parent did not scale its grandchild's X offset.");
        RequireClose(grandchild.Y, 100, "Scaling a parent did not scale its grandchild's Y offset.");
        RequireClose(grandchild.Scale, 1, "Scaling a parent did not scale its grandchild.");

        parent.X += 10;
        parent.Y += 5;
        parent.Scale = 1;
        RequireClose(child.X, 140, "Returning the parent scale did not preserve the child's translated local X.");
        RequireClose(child.Y, 75, "Returning the parent scale did not preserve the child's translated local Y.");
        RequireClose(child.Scale, 1.5, "Returning the parent scale did not restore the child's scale.");
        RequireClose(grandchild.X, 145, "Returning the parent scale did not preserve the grandchild's translated local X.");
        RequireClose(grandchild.Y, 80, "Returning the parent scale did not preserve the grandchild's translated local Y.");
        RequireClose(grandchild.Scale, .5, "Returning the parent scale did not restore the grandchild's scale.");
    }

    /// <summary>
    /// Rotation orbits children about the parent's centre (150,90), using their scaled size. The
    /// child at (160,70), 20x10 at scale 1.5, has its centre at (175,77.5). Turning the offset
    /// (25,-12.5) by 90 degrees gives (12.5,25), so the centre moves to (162.5,115) and the
    /// top-left to (147.5,107.5). The grandchild gets (160,110) the same way.
    /// </summary>
    private static void TestOrdinaryParentRotation()
    {
        var board = new BoardViewModel();
        var parent = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Rotation parent", 100, 50, 100, 80));
        var child = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Rotation child", 160, 70, 20, 10));
        var grandchild = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Rotation grandchild", 170, 75, 10, 10));
        child.Scale = 1.5;
        child.Rotation = 15;
        grandchild.Scale = .5;
        grandchild.Rotation = -20;
        board.SetParent(child, parent);
        board.SetParent(grandchild, child);
        child.Locked = true; // Non-location invariants still receive parent transform intent.

        // Child angles must add the parent's delta: 15 becomes 105 and -20 becomes 70.
        parent.Rotation = 90; // Parent centre remains (150, 90).
        RequireClose(child.X, 147.5, "Rotating a parent did not orbit its child's centre on X.");
        RequireClose(child.Y, 107.5, "Rotating a parent did not orbit its child's centre on Y.");
        RequireClose(child.Rotation, 105, "Rotating a parent did not rotate its locked child.");
        RequireClose(grandchild.X, 160, "Rotating a parent did not orbit its grandchild's centre on X.");
        RequireClose(grandchild.Y, 110, "Rotating a parent did not orbit its grandchild's centre on Y.");
        RequireClose(grandchild.Rotation, 70, "Rotating a parent did not rotate its grandchild.");

        parent.X += 10;
        parent.Y += 5;
        // After the parent moves by (10,5), rotating back to 0 must leave the children at their
        // start positions plus that translation, (170,75) and (180,80), with their original
        // angles.
        parent.Rotation = 0;
        RequireClose(child.X, 170, "Returning the parent rotation did not preserve the child's translated local X.");
        RequireClose(child.Y, 75, "Returning the parent rotation did not preserve the child's translated local Y.");
        RequireClose(child.Rotation, 15, "Returning the parent rotation did not restore the child's rotation.");
        RequireClose(grandchild.X, 180, "Returning the parent rotation did not preserve the grandchild's translated local X.");
        RequireClose(grandchild.Y, 80, "Returning the parent rotation did not preserve the grandchild's translated local Y.");
        RequireClose(grandchild.Rotation, -20, "Returning the parent rotation did not restore the grandchild's rotation.");

        // The committed parent's old angle must not accumulate into the Δ=+2 signed delta on wrap.
        parent.Rotation = 179;
        parent.Rotation = -179;
        RequireClose(child.Rotation, 196, "Crossing the rotation wrap applied a -358 degree child delta instead of +2 degrees.");
        RequireClose(grandchild.Rotation, 161, "Crossing the rotation wrap applied the wrong grandchild delta.");
    }

    /// <summary>
    /// Runs BoardDocumentHierarchyValidator on raw DTOs only. The valid set mixes a canvas parent
    /// link, a TableCell scoped to a nested folder and a Guid.Empty id. The invalid set holds a
    /// two-item parent cycle, a two-folder cycle and a Note whose FolderId points at a canvas
    /// Image, and each must be reported by its issue code.
    /// </summary>
    private static void TestDocumentHierarchyPreflight()
    {
        var childOfRoot = Guid.NewGuid();
        var propertyChild = Guid.NewGuid();
        var rootA = Guid.NewGuid();
        var folderChild = Guid.NewGuid();
        var valid = BoardDocumentHierarchyValidator.Validate(new[]
        {
            new BoardDocument.BoardItemDto { Id = childOfRoot, Kind = (int)ImageItemViewModel.BoardObjectKind.Image },
            new BoardDocument.BoardItemDto
            {
                Id = propertyChild,
                Kind = (int)ImageItemViewModel.BoardObjectKind.TableCell,
                ParentId = childOfRoot,
                FolderId = folderChild
            },
            new BoardDocument.BoardItemDto { Id = rootA, Kind = (int)ImageItemViewModel.BoardObjectKind.Folder },
            new BoardDocument.BoardItemDto
            {
                Id = folderChild,
                Kind = (int)ImageItemViewModel.BoardObjectKind.Folder,
                FolderId = rootA
            },
            // An unsaved fresh item retains its constructor id with Guid.Empty.
            new BoardDocument.BoardItemDto { Id = Guid.Empty, Kind = (int)ImageItemViewModel.BoardObjectKind.Note }
        });
        Require(valid.IsValid, "A valid canvas/folder forest was rejected by document hierarchy preflight.");

        var cycleA = Guid.NewGuid();
        var cycleB = Guid.NewGuid();
        var folderA = Guid.NewGuid();
        var folderB = Guid.NewGuid();
        var invalid = BoardDocumentHierarchyValidator.Validate(new[]
        {
            new BoardDocument.BoardItemDto { Id = cycleA, Kind = (int)ImageItemViewModel.BoardObjectKind.Image, ParentId = cycleB },
            new BoardDocument.BoardItemDto { Id = cycleB, Kind = (int)ImageItemViewModel.BoardObjectKind.TableColumn, ParentId = cycleA },
            new BoardDocument.BoardItemDto { Id = folderA, Kind = (int)ImageItemViewModel.BoardObjectKind.Folder, FolderId = folderB },
            new BoardDocument.BoardItemDto { Id = folderB, Kind = (int)ImageItemViewModel.BoardObjectKind.Folder, FolderId = folderA },
            // A ViewModel would normalise this illegal scope away; the preflight must not inspect ViewModels.
            new BoardDocument.BoardItemDto { Id = Guid.NewGuid(), Kind = (int)ImageItemViewModel.BoardObjectKind.Note, FolderId = cycleA }
        });
        Require(!invalid.IsValid, "Cyclic document hierarchy unexpectedly passed preflight.");
        // Issue codes are matched as literal strings, so renaming a code in the validator breaks
        // these checks.
        Require(invalid.Issues.Any(issue => issue.Code == "parent_cycle"), "Canvas parent cycle was not identified explicitly.");
        Require(invalid.Issues.Any(issue => issue.Code == "folder_cycle"), "Folder cycle was not identified explicitly.");
        Require(invalid.Issues.Any(issue => issue.Code == "invalid_folder_kind"), "A FolderId pointing to a canvas item was not rejected.");
    }

    /// <summary>
    /// Builds a two-item ParentId loop that the board would normally refuse. The test checks that
    /// moving, scaling or rotating the first item changes the second exactly once and never comes
    /// back around to the first.
    /// </summary>
    private static void TestMalformedCycleTranslationGuard()
    {
        var board = new BoardViewModel();
        var first = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Malformed first", 10, 10, 40, 40);
        var second = NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Malformed second", 30, 20, 20, 20);
        first.ParentId = second.Id;
        second.ParentId = first.Id;
        // Bulk load with deferred item notifications admits both items with their loop already
        // set. The using block ends the bulk load before the hierarchy is rebuilt from ParentId
        // values.
        using (board.BeginBulkLoad(deferOutlinerRebuild: false, deferItemNotifications: true))
        {
            Add(board, first);
            Add(board, second);
        }
        board.RebuildHierarchyFromItems();

        // A +7 on X moves the first item from 10 to 17 and the second from 30 to 37, with no
        // second pass back through the loop.
        first.X += 7;
        RequireClose(first.X, 17, "Cycle guard moved the initiating item recursively.");
        RequireClose(second.X, 37, "Cycle guard did not translate the direct child exactly once.");
        RequireClose(first.Y, 10, "X-only cycle-guard movement changed the initiating Y coordinate.");
        RequireClose(second.Y, 20, "X-only cycle-guard movement changed the child Y coordinate.");

        // Moving the first item to (20,15) is a (+3,+5) delta, so the second goes from (37,20) to
        // (40,25).
        Require(first.SetInteractionPosition(20, 15), "Cycle-guard interaction movement did not apply.");
        RequireClose(first.X, 20, "Cycle guard changed the final initiating X coordinate.");
        RequireClose(first.Y, 15, "Cycle guard changed the final initiating Y coordinate.");
        RequireClose(second.X, 40, "Cycle guard did not propagate interaction X exactly once.");
        RequireClose(second.Y, 25, "Cycle guard did not propagate interaction Y exactly once.");

        // The second item's offset (20,10) from the first item's (20,15) doubles to (40,20),
        // giving (60,35), and its scale goes to 2. Returning to 1 restores (40,25).
        first.Scale = 2;
        RequireClose(first.Scale, 2, "Cycle guard changed the initiating item's requested scale.");
        RequireClose(first.X, 20, "Scale cycle guard moved the initiating item recursively.");
        RequireClose(first.Y, 15, "Scale cycle guard moved the initiating item recursively.");
        RequireClose(second.Scale, 2, "Scale cycle guard did not scale the direct child exactly once.");
        RequireClose(second.X, 60, "Scale cycle guard did not scale the direct child's X offset exactly once.");
        RequireClose(second.Y, 35, "Scale cycle guard did not scale the direct child's Y offset exactly once.");
        first.Scale = 1;
        RequireClose(second.Scale, 1, "Scale cycle guard did not restore the direct child's scale.");
        RequireClose(second.X, 40, "Scale cycle guard did not restore the direct child's X offset.");
        RequireClose(second.Y, 25, "Scale cycle guard did not restore the direct child's Y offset.");

        // The first item's centre is (40,35) and the second's is (50,35). Turning (10,0) by 90
        // degrees gives (0,10), so the second item's centre is (40,45) and its 20x20 top-left is
        // (30,35).
        first.Rotation = 90;
        RequireClose(first.Rotation, 90, "Rotation cycle guard changed the initiating item's requested rotation.");
        RequireClose(first.X, 20, "Rotation cycle guard moved the initiating item recursively.");
        RequireClose(first.Y, 15, "Rotation cycle guard moved the initiating item recursively.");
        RequireClose(second.Rotation, 90, "Rotation cycle guard did not rotate the direct child exactly once.");
        RequireClose(second.X, 30, "Rotation cycle guard did not orbit the direct child's X exactly once.");
        RequireClose(second.Y, 35, "Rotation cycle guard did not orbit the direct child's Y exactly once.");
    }

    /// <summary>
    /// Checks that auto-parenting is gated by the board setting and by effective state. It rejects
    /// a locked or non-selectable target and a hidden root. On a second board it rejects a subtree
    /// whose descendant is in a locked folder, and it rejects a preview for a source under a locked
    /// canvas parent. Each rejection must leave ParentId unchanged.
    /// </summary>
    private static void TestAutoParentEligibilityAndSettingGate()
    {
        var board = new BoardViewModel();
        var target = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Target", 0, 0, 100, 100));
        var child = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Child", 10, 10, 20, 20));

        board.Settings.AutoParentOnDrop = false;
        Require(!board.TryAutoParentInteractedItems(new[] { child }, target) && child.ParentId == null,
            "Disabling auto-parent should prevent hierarchy changes.");
        // The setting is switched back on so the later rejections come from target or root state
        // and not from the gate.
        board.Settings.AutoParentOnDrop = true;

        target.Locked = true;
        Require(!board.TryAutoParentInteractedItems(new[] { child }, target) && child.ParentId == null,
            "An effectively locked target should be rejected.");
        target.Locked = false;
        target.OutlinerSelectable = false;
        Require(!board.TryAutoParentInteractedItems(new[] { child }, target) && child.ParentId == null,
            "An effectively non-selectable target should be rejected.");
        target.OutlinerSelectable = true;

        child.OutlinerVisible = false;
        Require(!board.TryAutoParentInteractedItems(new[] { child }, target) && child.ParentId == null,
            "An effectively hidden interacted root should be rejected.");

        // A movable subtree may not silently clear a folder scope owned by a locked ancestor.
        var board2 = new BoardViewModel();
        var target2 = Add(board2, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Locked target", 0, 0, 100, 100));
        var root = Add(board2, NewItem(ImageItemViewModel.BoardObjectKind.Note, "Unlocked root", 0, 0, 40, 40));
        var folder = Add(board2, NewItem(ImageItemViewModel.BoardObjectKind.Folder, "Locked folder", 0, 0, 1, 1));
        var descendant = Add(board2, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Locked descendant", 5, 5, 20, 20));
        board2.SetFolder(descendant, folder);
        board2.SetParent(descendant, root);
        // Only the folder is locked, not the root or the descendant, so the rejection must come
        // from checking folder membership across the whole subtree.
        folder.Locked = true;
        // Both the preview check and the commit path must agree, so a preview is never offered for
        // a drop the commit would refuse.
        Require(!board2.CanAutoParentInteractedItems(new[] { root }, target2),
            "Preview preflight should reject a descendant whose folder membership is locked.");
        Require(!board2.TryAutoParentInteractedItems(new[] { root }, target2),
            "Auto-parenting should not rewrite a descendant's locked folder membership.");
        Require(root.ParentId == null && descendant.FolderId == folder.Id,
            "Rejecting a locked descendant changed hierarchy or folder state.");

        var lockedAncestor = Add(board2, NewItem(ImageItemViewModel.BoardObjectKind.Shape, "Locked canvas parent", 0, 0, 60, 60));
        var canvasChild = Add(board2, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Canvas child", 5, 5, 20, 20));
        board2.SetParent(canvasChild, lockedAncestor);
        lockedAncestor.Locked = true;
        // This check takes a single root, the one used when deciding whether to show a preview.
        Require(!board2.CanAutoParentInteractedRoot(canvasChild),
            "A source beneath a locked canvas parent should not receive an auto-parent preview.");
    }

    /// <summary>
    /// Checks the on-drop setting through the real document mapper, a System.Text.Json round trip
    /// and a history restore. It also checks that JSON without the field falls back to true and
    /// overwrites a false left on the receiving board.
    /// </summary>
    private static void TestSettingDocumentJsonRoundTrip()
    {
        Require(new BoardSettings().AutoParentOnDrop, "Auto-parent should default on for a newly-created board setting set.");
        using var source = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        source.Board.Settings.AutoParentOnDrop = false;
        // Single throws unless exactly one private instance overload takes a BoardViewModel and
        // then a string, so a renamed or duplicated signature fails loudly.
        var build = typeof(MainViewModel).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(method => method.Name == "BuildDocumentForPath" && method.GetParameters().Length >= 2 &&
                method.GetParameters()[0].ParameterType == typeof(BoardViewModel) &&
                method.GetParameters()[1].ParameterType == typeof(string));
        // A unique temporary path is built and handed to the builder as its string argument.
        string path = Path.Combine(Path.GetTempPath(), $"inref-auto-parent-{Guid.NewGuid():N}.json");
        // Any parameters after the first two get their declared default, or null when they have
        // none.
        var arguments = build.GetParameters()
            .Select((parameter, index) => index switch
            {
                0 => (object?)source.Board,
                1 => path,
                _ => parameter.HasDefaultValue ? parameter.DefaultValue : null
            })
            .ToArray();
        var document = build.Invoke(source, arguments) as BoardDocument ??
            throw new InvalidOperationException("The production document builder did not return a board document.");
        // The flag is read from the built document before serialisation, so a mapper fault and a
        // JSON fault report separately.
        Require(!document.AutoParentOnDrop, "The production document mapper omitted the disabled setting.");

        var json = System.Text.Json.JsonSerializer.Serialize(document);
        var roundTrip = System.Text.Json.JsonSerializer.Deserialize<BoardDocument>(json) ??
            throw new InvalidOperationException("The auto-parent board document did not deserialize.");
        Require(!roundTrip.AutoParentOnDrop, "BoardDocument JSON lost the disabled setting.");
        using var restored = new MainViewModel(suppressStartupRecovery: true, createInitialBoard: true);
        // ApplyHistoryDocument is the restore path, called here with an empty string and null or
        // false for its other arguments.
        restored.ApplyHistoryDocument(roundTrip, string.Empty, null, false, null);
        Require(!restored.Board.Settings.AutoParentOnDrop, "History/document restoration did not apply the persisted setting.");

        // Minimal JSON with Version 25 and no AutoParentOnDrop property, so the DTO's own default
        // applies.
        var legacy = System.Text.Json.JsonSerializer.Deserialize<BoardDocument>("{\"Version\":25,\"Items\":[],\"Links\":[]}") ??
            throw new InvalidOperationException("Legacy board JSON did not deserialize.");
        Require(legacy.AutoParentOnDrop, "Legacy JSON should retain the safe document default.");
        // The same restored view model is reused after being set to false above, so this proves
        // the legacy load resets the setting rather than keeping the previous value.
        restored.ApplyHistoryDocument(legacy, string.Empty, null, false, null);
        Require(restored.Board.Settings.AutoParentOnDrop,
            "Opening legacy JSON should restore the default instead of leaking the prior board setting.");
    }

    /// <summary>
    /// Builds a ranking candidate with the third constructor flag always true and depth defaulting
    /// to 0, so only the given geometry and depth vary.
    /// </summary>
    private static BoardAutoParentCandidate Candidate(ImageItemViewModel item, Rect bounds, int depth = 0) =>
        new BoardAutoParentCandidate(item, bounds, true, depth);

    /// <summary>
    /// Registers the item with both flags false and returns it, so creation and registration fit in
    /// one expression.
    /// </summary>
    private static ImageItemViewModel Add(BoardViewModel board, ImageItemViewModel item)
    {
        board.Add(item, false, false);
        return item;
    }

    /// <summary>
    /// Creates an unregistered item with a fresh Guid, so no two test items share an id unless a
    /// test assigns one. Width and height are integers, while X and Y may be fractional.
    /// </summary>
    private static ImageItemViewModel NewItem(ImageItemViewModel.BoardObjectKind kind, string name,
        double x, double y, int width, int height) =>
        new ImageItemViewModel(string.Empty, default, width, height, false, false, false, null)
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Name = name,
            X = x,
            Y = y,
        };

    /// <summary>
    /// Puts the canvas into a drag of one item without any mouse input: the drag flag, start point,
    /// primary item, a one-item root set and the item's current position as its start. Call it
    /// after the item is positioned, because the start position is read here.
    /// </summary>
    private static void PrepareCanvasItemDrag(BoardCanvas canvas, ImageItemViewModel child, Point startWorld)
    {
        SetPrivateField(canvas, "_draggingItem", true);
        SetPrivateField(canvas, "_dragStartWorld", startWorld);
        SetPrivateField(canvas, "_dragPrimaryItem", child);
        SetPrivateField(canvas, "_dragMovementRoots", new HashSet<ImageItemViewModel> { child });
        SetPrivateField(canvas, "_dragStartPositions", new Dictionary<ImageItemViewModel, Point>
        {
            [child] = new Point(child.X, child.Y)
        });
    }

    /// <summary>
    /// Renders the private preview into an offscreen DrawingVisual. It reports whether the drawing
    /// reaches more than 1 unit past the right edge of the child's rotated bounding box, which
    /// shows the badge is drawn beside the child.
    /// </summary>
    private static bool AutoParentFeedbackExtendsPastDraggedItem(BoardCanvas canvas, ImageItemViewModel child)
    {
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
            InvokePrivate(canvas, "DrawAutoParentPreview", context);
        // When nothing was drawn this is null, and the comparison below then gives false.
        double? feedbackRight = visual.Drawing?.Bounds.Right;
        double chainedBoundaryExtent = child.RotatedWorldAabb.Right + 1;
        return feedbackRight > chainedBoundaryExtent;
    }

    /// <summary>
    /// Looks for any geometry drawn with a dash array of [0, 3] and round caps. WPF measures dashes
    /// in pen widths, so zero-length round-capped dashes appear as dots 3 pen widths apart.
    /// </summary>
    private static bool AutoParentFeedbackHasDottedRelationshipLine(BoardCanvas canvas)
    {
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
            InvokePrivate(canvas, "DrawAutoParentPreview", context);
        return FlattenDrawings(visual.Drawing).OfType<GeometryDrawing>().Any(drawing =>
        {
            var dashes = drawing.Pen?.DashStyle?.Dashes;
            return dashes != null && dashes.Count == 2 && Math.Abs(dashes[0]) <= Tolerance &&
                Math.Abs(dashes[1] - 3) <= Tolerance && drawing.Pen!.DashCap == PenLineCap.Round;
        });
    }

    /// <summary>
    /// Walks a drawing tree depth-first and yields each group as well as its children, so a caller
    /// filtering with OfType sees every leaf at any nesting depth.
    /// </summary>
    private static IEnumerable<Drawing> FlattenDrawings(Drawing? drawing)
    {
        if (drawing == null)
            yield break;
        yield return drawing;
        if (drawing is not DrawingGroup group)
            yield break;
        foreach (Drawing child in group.Children)
            foreach (Drawing nested in FlattenDrawings(child))
                yield return nested;
    }

    /// <summary>
    /// Does nothing unless INREF_AUTO_PARENT_CAPTURE_DIR is set. Otherwise it creates the
    /// directory, refreshes layout and renders the canvas at 800x600 and 96 DPI into a PNG,
    /// replacing any file of the same name.
    /// </summary>
    private static void CaptureAutoParentFeedbackIfRequested(BoardCanvas canvas, string fileName)
    {
        string? directory = Environment.GetEnvironmentVariable("INREF_AUTO_PARENT_CAPTURE_DIR");
        if (string.IsNullOrWhiteSpace(directory))
            return;
        Directory.CreateDirectory(directory);
        canvas.InvalidateVisual();
        canvas.UpdateLayout();
        var bitmap = new RenderTargetBitmap(800, 600, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(canvas);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(directory, fileName));
        encoder.Save(stream);
    }

    /// <summary>
    /// Looks up an instance field by name on the object's runtime type and assigns the value. A
    /// missing field throws, so a renamed private field fails the test with a clear message.
    /// </summary>
    private static void SetPrivateField<T>(object instance, string name, T value)
    {
        FieldInfo field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ??
            throw new InvalidOperationException($"Private field '{name}' was not found.");
        field.SetValue(instance, value);
    }

    /// <summary>
    /// Throws when the field is missing or its value is not a T. A null value also fails, because
    /// the pattern match rejects null.
    /// </summary>
    private static T GetPrivateField<T>(object instance, string name)
    {
        FieldInfo field = instance.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ??
            throw new InvalidOperationException($"Private field '{name}' was not found.");
        if (field.GetValue(instance) is not T value)
            throw new InvalidOperationException($"Private field '{name}' did not contain {typeof(T).Name}.");
        return value;
    }

    /// <summary>
    /// Picks a non-public instance method by name and argument count only. Overloads with the same
    /// count cause a throw rather than a guessed choice. Arguments are passed as given, so their
    /// types must match the parameters.
    /// </summary>
    private static object? InvokePrivate(object instance, string name, params object?[] args)
    {
        var methods = instance.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(method => method.Name == name && method.GetParameters().Length == args.Length)
            .ToArray();
        if (methods.Length != 1)
            throw new InvalidOperationException($"Private method '{name}' was not found uniquely.");
        return methods[0].Invoke(instance, args);
    }

    /// <summary>
    /// The thrown message is what Run records after the test name, so it should describe the broken
    /// expectation.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Fails when the values differ by more than the 0.0001 tolerance, and appends both numbers to
    /// the message for diagnosis.
    /// </summary>
    private static void RequireClose(double actual, double expected, string message)
    {
        if (Math.Abs(actual - expected) > Tolerance)
            throw new InvalidOperationException($"{message} Expected {expected}, got {actual}.");
    }
}
