/*
 * Regression checks for manual parenting on a board. Each public method builds its own model,
 * either a MainViewModel or a bare BoardViewModel, so no state is shared between checks. It then
 * adds items through the Add and NewItem helpers and drives the parenting mode, the parenting tool
 * or the explicit mutation calls. Require turns each expectation into an InvalidOperationException
 * carrying its message, so a check stops at the first failed step. The calls inside a check form a
 * sequence: Begin, then capture a source, then add sources, then parent.
 */
using System;
using InRef.ViewModels;

namespace InRef.Services;

internal static class BoardManualParentingRegressionChecks
{
    /// <summary>
    /// Walks the whole staged flow. Begin clears the selection and waits for a source.
    /// TryCaptureSource selects the first item and moves to the target stage. TryAddSource adds
    /// more sources and refuses duplicates. TryParent gives every source the same parent and leaves
    /// the mode.
    /// </summary>
    public static void TestStagedParentingCapturesSourceThenTarget()
    {
        using MainViewModel main = new(true, true);
        BoardViewModel board = main.Board;

        var firstImage = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "First image", 0, 0, 80, 60));
        var secondImage = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Second image", 100, 0, 80, 60));
        var parent = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Parent image", 160, 0, 100, 80));
        // The parent is selected beforehand so the check can prove that Begin drops an existing
        // selection; UpdateSelection makes SelectionCount reflect the IsSelected flag.
        parent.IsSelected = true;
        board.UpdateSelection();

        Require(main.ParentingMode.Begin(main), "The link tool did not enter source-pick mode.");
        Require(main.ParentingMode.IsActive && main.ParentingMode.IsAwaitingSource,
            "The link tool skipped its first-object stage.");
        Require(board.SelectionCount == 0,
            "Entering the link tool retained an ambiguous old selection.");

        Require(main.ParentingMode.TryCaptureSource(main, firstImage),
            "The first image click did not capture the staged source.");
        Require(!main.ParentingMode.IsAwaitingSource && main.ParentingMode.SourceCount == 1,
            "The link tool did not advance to target-pick mode.");
        Require(firstImage.IsSelected && board.SelectionCount == 1,
            "The staged source was not left visibly selected.");

        Require(main.ParentingMode.TryAddSource(main, secondImage),
            "Shift-style source accumulation did not add the second image.");
        // Adding the same item a second time must return false and leave SourceCount at 2.
        Require(!main.ParentingMode.TryAddSource(main, secondImage),
            "The same source was added to the staged link twice.");
        Require(main.ParentingMode.SourceCount == 2 && firstImage.IsSelected && secondImage.IsSelected &&
                board.SelectionCount == 2,
            "The accumulated link sources were not retained together.");

        Require(main.ParentingMode.CanParent(main, parent),
            "The second image was not accepted as the parent target.");
        Require(main.ParentingMode.TryParent(main, parent),
            "The second image click did not commit the relationship.");
        Require(firstImage.ParentId == parent.Id && secondImage.ParentId == parent.Id &&
                !main.ParentingMode.IsActive,
            "The staged multi-link did not finish with the expected shared parent relationship.");
    }

    /// <summary>
    /// Cancels through the real tool rather than the mode controller, so the canvas, context and
    /// tool are built around the same MainViewModel.
    /// </summary>
    public static void TestRightClickCancelsStagedParenting()
    {
        using MainViewModel main = new(true, true);
        var canvas = new Controls.BoardCanvas { Width = 640, Height = 480, ViewModel = main };
        var context = new Tools.BoardToolContext(canvas, main, static () => { }, static () => { });
        var tool = new Tools.Selection.ParentingTool();
        // The mode is begun before the tool is activated, so the tool starts with an active staged
        // state to cancel.
        Require(main.ParentingMode.Begin(main), "The link tool did not enter staged mode.");
        tool.Activate(context);

        // Builds a right-button event with RoutedEvent and Source set, as it would arrive from the
        // canvas; the check then requires both a true return and Handled set.
        var rightDown = new System.Windows.Input.MouseButtonEventArgs(
            System.Windows.Input.Mouse.PrimaryDevice,
            Environment.TickCount,
            System.Windows.Input.MouseButton.Right)
        {
            RoutedEvent = System.Windows.UIElement.MouseDownEvent,
            Source = canvas
        };

        Require(tool.OnMouseDown(context, rightDown) && rightDown.Handled,
            "Right-click was not consumed by the active link tool.");
        Require(!main.ParentingMode.IsActive && main.ParentingMode.SourceCount == 0,
            "Right-click did not clear the staged link tool state.");
    }

    /// <summary>
    /// With AutoParentOnDrop false, TryAutoParentInteractedItems must return false, yet
    /// TryParentExplicit on the same Image and Icon sources and Group target must still succeed.
    /// </summary>
    public static void TestExplicitParentingBypassesAutoSetting()
    {
        BoardViewModel board = new();
        board.Settings.AutoParentOnDrop = false;
        var group = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Group, "Target group", 200, 0, 160, 120));
        var first = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "First source", 0, 0, 40, 40));
        var second = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Second source", 50, 0, 30, 30));

        Require(!board.TryAutoParentInteractedItems([first, second], group),
            "Auto-parenting ignored its disabled board setting.");
        Require(Systems.Boards.Application.BoardAutoParentingMutation.TryParentExplicit(board, [first, second], group),
            "Explicit parenting was incorrectly gated by the auto-parent setting.");
        Require(first.ParentId == group.Id && second.ParentId == group.Id,
            "Explicit multi-selection parenting did not assign the common target.");
    }

    /// <summary>
    /// Builds the chain outer parent, then group, then child, with both group and child selected.
    /// </summary>
    public static void TestExplicitUnparentPreservesSelectionRoots()
    {
        BoardViewModel board = new();
        board.Settings.AutoParentOnDrop = false;
        var outerParent = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Image, "Outer parent", 200, 0, 160, 120));
        var group = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Group, "Selected group", 0, 0, 100, 80));
        var child = Add(board, NewItem(ImageItemViewModel.BoardObjectKind.Icon, "Selected descendant", 10, 10, 24, 24));
        board.SetParent(group, outerParent);
        board.SetParent(child, group);
        group.IsSelected = true;
        child.IsSelected = true;
        board.UpdateSelection();

        // GetSelectedRoots must collapse the selection to the group alone because the child sits
        // under a selected ancestor. Unparenting then detaches only the group, and the child keeps
        // the group as its parent.
        var roots = BoardParentingModeController.GetSelectedRoots(board);
        Require(roots.Count == 1 && ReferenceEquals(roots[0], group),
            "A selected group and its selected descendant were flattened into separate parenting roots.");
        Require(Systems.Boards.Application.BoardAutoParentingMutation.TryUnparentExplicit(board, roots),
            "Explicit unparenting was incorrectly gated by the auto-parent setting.");
        Require(group.ParentId is null && child.ParentId == group.Id,
            "Explicit unparenting flattened the selected group's internal hierarchy.");
    }

    /// <summary>
    /// Adds without marking the board dirty or auto-naming, so the given names stay, and returns
    /// the same instance so callers can keep a reference in one line.
    /// </summary>
    private static ImageItemViewModel Add(BoardViewModel board, ImageItemViewModel item)
    {
        board.Add(item, markDirty: false, autoAssignName: false);
        return item;
    }

    /// <summary>
    /// Creates an item with an empty path, a default stamp and no tiles; a fresh Guid keeps ids
    /// distinct. For example, "Second image" sits at (100, 0) with size 80 by 60.
    /// </summary>
    private static ImageItemViewModel NewItem(
        ImageItemViewModel.BoardObjectKind kind,
        string name,
        double x,
        double y,
        int width,
        int height)
        => new(
            path: string.Empty,
            stamp: default,
            width,
            height,
            useTiles: false,
            isMissing: false,
            isUnsupported: false)
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Name = name,
            X = x,
            Y = y
        };

    /// <summary>
    /// Throws on a false condition with the given message, so a failing check names the expectation
    /// that broke.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
