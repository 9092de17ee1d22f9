/*
 * Runs the live main window through scripted placement, shape and group scenarios and checks the
 * resulting view-model state and context bar visuals. Each scenario sets up fixture objects with
 * markDirty false, then waits for the dispatcher to go idle and lays out the root before it reads
 * controls by automation id. ValidateArrowPlacement and the shape checks return RenderedFrame
 * captures for the harness to compare, and ValidateCompactShapeFootprint compares frames by id.
 * Most scenarios end by removing their fixtures and calling ResetPlacementFixture, so the next
 * scenario starts with the Selection tool, no selection and a refreshed bar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

using InRef.Controls;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Checks that turning on the Arrow tool while an existing arrow is selected opens a detached
    /// draft link instead of editing that arrow. It then checks that draft edits carry over to a
    /// newly committed arrow and that the bar switches to that arrow's selection context. It
    /// returns the expanded placement frame.
    /// </summary>
    private static RenderedFrame ValidateArrowPlacement(
        MainWindow window,
        FrameworkElement root,
        MainViewModel viewModel,
        string outputDirectory)
    {
        // A free-standing arrow that is selected before the tool is armed, so the placement check
        // below can prove the draft is a different object.
        var staleArrow = new BoardLinkViewModel
        {
            FromEndpointKind = BoardLinkViewModel.EndpointKind.Free,
            ToEndpointKind = BoardLinkViewModel.EndpointKind.Free,
            FromWorldPoint = new Point(-80, 120),
            ToWorldPoint = new Point(80, 120)
        };
        // Passing markDirty: false keeps these fixture links out of the document change
        // state, so the cleanup below can remove them without leaving edits behind.
        viewModel.Board.AddLink(staleArrow, markDirty: false, updateSelection: true);
        // Waiting for the dispatcher and then running layout lets bindings and visuals catch up
        // before the bar is inspected; the same pattern follows every state change in this file.
        SelectLink(viewModel, staleArrow);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);

        // Snapshots taken before the tool is enabled, which RequirePlacementContext compares in
        // order to prove that activation added or removed nothing.
        var beforeItems = viewModel.Board.Items.ToArray();
        var beforeLinks = viewModel.Board.Links.ToArray();
        viewModel.ArrowToolEnabled = true;
        var arrowContext = RequirePlacementContext(
            window,
            root,
            viewModel,
            "Arrow",
            ToolDetailsId.Arrow,
            InRef.UI.Icons.ToolConnector,
            staleArrow,
            beforeItems,
            beforeLinks);
        // Placement must be link-based and expandable; an item-based or non-expandable context
        // fails here before any draft edits are made.
        Require(
            arrowContext is { IsLink: true, CanExpand: true },
            "Arrow activation did not expose the Arrow compact and expanded editors.");

        // Sets one value on each of pattern, width, colour, style and tip, so the copy check below
        // covers both compact and expanded settings.
        var draft = arrowContext.Link;
        draft.LinePattern = BoardLinkViewModel.ArrowLinePattern.DashDot;
        draft.StrokeWidthPx = 5.5;
        draft.ColorArgb = 0xFFE57B9D;
        draft.Style = BoardLinkViewModel.ArrowStyle.Elbow;
        draft.TipStyle = BoardLinkViewModel.ArrowTipStyle.None;

        // Expands the bar with the draft edits in place and captures it under the frame id
        // "arrow-placement".
        var arrowPlacement = ExpandAndRenderPlacement(
            window,
            root,
            outputDirectory,
            "arrow-placement",
            "ContextBar.Arrow.PrimarySurface",
            "ContextBar.Arrow.ExpandedSurface");

        // A committed standard Arrow uses the exact same style representation.
        var committedArrow = new BoardLinkViewModel
        {
            FromEndpointKind = BoardLinkViewModel.EndpointKind.Free,
            ToEndpointKind = BoardLinkViewModel.EndpointKind.Free,
            FromWorldPoint = new Point(-60, 180),
            ToWorldPoint = new Point(160, 220)
        };
        // Copies the shared draft style onto the new link before it is added, so the link enters
        // the board already styled.
        viewModel.PlacementDrafts.ApplyArrowStyleTo(committedArrow);
        viewModel.Board.AddLink(committedArrow, markDirty: false, updateSelection: true);
        // Sets the primary link and then recomputes selection, so SelectedLink points at the
        // committed arrow when the bar is refreshed.
        viewModel.Board.SetPrimaryLinkSelection(committedArrow);
        viewModel.Board.UpdateSelection();
        // Turning the tool off, preferring selection details and refreshing the bar reproduces the
        // state after a one-shot arrow commit.
        viewModel.ArrowToolEnabled = false;
        viewModel.PreferSelectionDetails();
        viewModel.ToolOptionsBar.Refresh();
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);

        // Stroke width is a double, so it is compared with a 0.001 tolerance; for example 5.5
        // against 5.5004 passes.
        Require(
            committedArrow.LinePattern == draft.LinePattern
            && Math.Abs(committedArrow.StrokeWidthPx - draft.StrokeWidthPx) <= 0.001
            && committedArrow.ColorArgb == draft.ColorArgb
            && committedArrow.Style == draft.Style
            && committedArrow.TipStyle == draft.TipStyle,
            "A committed Arrow did not inherit representative compact and expanded draft edits.");
        // The pattern requires the Selection tool, a visible bar and non-placement selection
        // content, and binds selectionContext for the reference check on the committed link.
        Require(
            viewModel.ToolOptionsBar is { ToolId: ToolDetailsId.Selection, IsVisible: true }
                and { Content: SelectionOptionsBarContext { IsPlacement: false } selectionContext }
            && ReferenceEquals(selectionContext.Link, committedArrow),
            "One-shot Arrow creation did not transition to the selected-link context bar.");

        // Both fixture links are removed without marking the document dirty before the shared
        // reset runs.
        viewModel.Board.RemoveLink(staleArrow, markDirty: false);
        viewModel.Board.RemoveLink(committedArrow, markDirty: false);
        ResetPlacementFixture(window, root, viewModel);
        return arrowPlacement;
    }

    /// <summary>
    /// Checks the state right after a placement tool is armed: the title, icon and tool id on the
    /// view model, context and visual tree all match, and the context is a draft that is not on the
    /// board. It also checks that the stale selection is still selected and the board is unchanged.
    /// It returns the context so callers can edit the draft.
    /// </summary>
    private static SelectionOptionsBarContext RequirePlacementContext(
        MainWindow window,
        FrameworkElement root,
        MainViewModel viewModel,
        string title,
        ToolDetailsId toolId,
        ImageSource expectedIcon,
        object staleSelection,
        IReadOnlyList<ImageItemViewModel> beforeItems,
        IReadOnlyList<BoardLinkViewModel> beforeLinks)
    {
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        // A missing context or a different content type throws at once with the tool title in the
        // message.
        var context = viewModel.ToolOptionsBar.Content as SelectionOptionsBarContext
            ?? throw new InvalidOperationException(
                $"{title} activation did not create a SelectionOptionsBarContext.");
        // The cast to object lets the item and link properties, which have different types, meet
        // in one null-coalescing expression; the result is whichever one the context holds.
        var selectedObject = context.Item as object ?? context.Link;
        var name = FindByAutomationId(window.ToolOptionsBarHost, "ToolOptions.ToolName") as TextBlock;
        var icon = FindByAutomationId(window.ToolOptionsBarHost, "ToolOptions.ToolIcon") as FrameworkElement;
        // Only image items and board links are recognised as stale selections; any other type
        // yields false, which makes the draft check below fail.
        var selectionRemainsActive = staleSelection switch
        {
            ImageItemViewModel image => ReferenceEquals(viewModel.Board.SelectedItem, image),
            BoardLinkViewModel link => ReferenceEquals(viewModel.Board.SelectedLink, link),
            _ => false
        };
        // The icon is checked by reference at three levels: the bar view model, the context, and
        // at least one TintedIcon rendered under the ToolIcon element.
        Require(
            viewModel.ToolOptionsBar.IsVisible
            && viewModel.ToolOptionsBar.ToolId == toolId
            && string.Equals(viewModel.ToolOptionsBar.Title, title, StringComparison.Ordinal)
            && ReferenceEquals(viewModel.ToolOptionsBar.IconData, expectedIcon)
            && context.IsPlacement
            && string.Equals(context.Title, title, StringComparison.Ordinal)
            && ReferenceEquals(context.IconData, expectedIcon)
            && string.Equals(name?.Text, title, StringComparison.Ordinal)
            && icon != null
            && FindVisualDescendants<InRef.UI.TintedIcon>(icon)
                .Any(icon => ReferenceEquals(icon.Source, expectedIcon)),
            $"{title} placement exposed the wrong title, icon, tool id, or context mode.");
        // The draft must exist, differ from the stale object, and be absent from both the board's
        // item and link collections, while the stale object keeps its board selection.
        Require(
            selectedObject is not null
            && !ReferenceEquals(selectedObject, staleSelection)
            && selectionRemainsActive
            && (context.Item is null || !viewModel.Board.Items.Contains(context.Item))
            && (context.Link is null || !viewModel.Board.Links.Contains(context.Link)),
            $"{title} placement reused the stale selected object instead of a detached draft.");
        // SequenceEqual compares element by element in order, so any added, removed or reordered
        // board entry counts as a change.
        Require(
            beforeItems.SequenceEqual(viewModel.Board.Items)
            && beforeLinks.SequenceEqual(viewModel.Board.Links),
            $"{title} activation mutated the board before placement was committed.");

        var actionBar = window.ToolOptionsBarHost;
        // The host must be visible and hit-testable; a bar that is shown but ignores input fails
        // here.
        Require(
            actionBar is { Visibility: Visibility.Visible, IsHitTestVisible: true },
            $"{title} placement did not expose an interactive bottom action bar.");
        return context;
    }

    /// <summary>
    /// Shared by the placement scenarios: it confirms the compact surface and an enabled expander,
    /// checks the expander, and then confirms that the compact surface, the More Settings area and
    /// the tool's expanded surface are all visible before rendering.
    /// </summary>
    private static RenderedFrame ExpandAndRenderPlacement(
        MainWindow window,
        FrameworkElement root,
        string outputDirectory,
        string frameId,
        string primaryAutomationId,
        string expandedAutomationId)
    {
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        var primarySurface = FindByAutomationId(window.ToolOptionsBarHost, primaryAutomationId)
                as FrameworkElement
            ?? throw new InvalidOperationException(
                $"Placement action bar is missing '{primaryAutomationId}'.");
        var expander = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand")
                as ToggleButton
            ?? throw new InvalidOperationException(
                "Placement action bar is missing its expand control.");
        Require(
            primarySurface.IsVisible
            && expander is { IsVisible: true, IsEnabled: true },
            $"Placement action bar did not show its compact surface and enabled expander for '{frameId}'.");
        // Setting IsChecked directly performs the expand step; the following idle wait and layout
        // let the expanded content appear before it is queried.
        expander.IsChecked = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        var moreSettings = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.MoreSettings")
            as FrameworkElement;
        var expandedSurface = FindByAutomationId(window.ToolOptionsBarHost, expandedAutomationId)
            as FrameworkElement;
        // The primary surface is checked again after expansion because it must stay visible
        // alongside the expanded surface.
        Require(
            moreSettings is { IsVisible: true }
            && expandedSurface is { IsVisible: true }
            && primarySurface.IsVisible,
            $"Placement action bar did not show both compact and expanded surfaces for '{frameId}'.");
        // The frame is rendered from the context chrome after expansion, so it shows both
        // surfaces.
        return RenderFrame(root, GetContextChrome(window), outputDirectory, frameId);
    }

    /// <summary>
    /// After a one-shot item placement, requires that no placement is pending, that exactly the
    /// placed item is selected, and that the bar shows a non-placement Selection context for it.
    /// </summary>
    private static void RequireSelectedObjectTransition(
        MainWindow window,
        FrameworkElement root,
        MainViewModel viewModel,
        ImageItemViewModel placed,
        string title)
    {
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        Require(
            !viewModel.HasPendingBoardItemPlacement
            && viewModel.Board.SelectionCount == 1
            && ReferenceEquals(viewModel.Board.SelectedItem, placed)
            && viewModel.ToolOptionsBar is { ToolId: ToolDetailsId.Selection, IsVisible: true }
                and { Content: SelectionOptionsBarContext { IsPlacement: false } context }
            && ReferenceEquals(context.Item, placed),
            $"One-shot {title} placement did not transition to the selected-object context bar.");
    }

    /// <summary>
    /// Resets first so the stale item is the only selection, then adds it without naming or marking
    /// dirty before selecting it.
    /// </summary>
    private static void AddAndSelectStaleItem(
        MainWindow window,
        FrameworkElement root,
        MainViewModel viewModel,
        ImageItemViewModel stale)
    {
        ResetPlacementFixture(window, root, viewModel);
        viewModel.Board.Add(stale, markDirty: false, autoAssignName: false);
        SelectItem(viewModel, stale);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
    }

    /// <summary>
    /// Only items still on the board are passed to Remove, so the same item can be listed twice or
    /// may already be gone. Selection is then cleared and recomputed, and the Selection tool is
    /// reactivated before the bar refreshes.
    /// </summary>
    private static void RemovePlacementItems(
        MainViewModel viewModel,
        params ImageItemViewModel[] items)
    {
        foreach (var item in items)
        {
            if (viewModel.Board.Items.Contains(item))
            {
                viewModel.Board.Remove(item, markDirty: false);
            }
        }
        viewModel.Board.ClearSelection();
        viewModel.Board.UpdateSelection();
        viewModel.ActivateSelectionTool();
        viewModel.ToolOptionsBar.Refresh();
    }

    /// <summary>
    /// Checks both branches of Create Group: with nothing selected it arms a group placement and
    /// adds no items; with two items selected it wraps them at once in a new selected group.
    /// </summary>
    private static void ValidateGroupCommandSemantics(
        MainWindow window,
        FrameworkElement root,
        MainViewModel viewModel)
    {
        ResetPlacementFixture(window, root, viewModel);
        // Used below to prove that the empty-selection branch leaves the item count unchanged.
        var originalItemCount = viewModel.Board.Items.Count;

        viewModel.CreateGroupCommand.Execute(null);
        WaitForDispatcherIdle(window.Dispatcher);
        Require(
            viewModel.PendingBoardItemPlacement?.Kind == InRef.Systems.Boards.Application.BoardItemPlacementKind.Group
            && viewModel.Board.Items.Count == originalItemCount,
            "Create Group did not arm non-destructive placement for an empty selection.");
        // The armed placement is cancelled without a status message before the non-empty case is
        // set up.
        viewModel.CancelBoardItemPlacement(showStatus: false);

        var memberA = Item(InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Shape, "Group member A");
        var memberB = Item(InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Shape, "Group member B");
        // Only B's X is set, so B sits at 560 while A keeps whatever position Item gave it.
        memberB.X = 560;
        viewModel.Board.Add(memberA, markDirty: false, autoAssignName: false);
        viewModel.Board.Add(memberB, markDirty: false, autoAssignName: false);
        viewModel.Board.ClearSelection();
        // Both flags are set directly after clearing, then UpdateSelection recomputes the board
        // selection from them before A is made primary.
        memberA.IsSelected = true;
        memberB.IsSelected = true;
        viewModel.Board.UpdateSelection();
        viewModel.Board.SetPrimarySelection(memberA);
        var beforeItemCount = viewModel.Board.Items.Count;

        viewModel.CreateGroupCommand.Execute(null);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        // After wrapping, the selected item should be the new group; the check expects one extra
        // item and both members parented to the group's Id.
        var group = viewModel.Board.SelectedItem;
        Require(
            !viewModel.HasPendingBoardItemPlacement
            && viewModel.Board.Items.Count == beforeItemCount + 1
            && group is { IsGroup: true }
            && memberA.ParentId == group.Id
            && memberB.ParentId == group.Id,
            "Create Group did not immediately wrap a non-empty selection.");

        // The group goes first, then each member only if it is still present, because this code
        // does not assume whether removing the group also removes its members.
        if (group is not null)
        {
            viewModel.Board.Remove(group, markDirty: false);
        }
        if (viewModel.Board.Items.Contains(memberA))
        {
            viewModel.Board.Remove(memberA, markDirty: false);
        }
        if (viewModel.Board.Items.Contains(memberB))
        {
            viewModel.Board.Remove(memberB, markDirty: false);
        }
    }

    /// <summary>
    /// Returns the view model to a neutral state: it cancels any pending placement quietly,
    /// activates the Selection tool, then clears and recomputes selection before refreshing and
    /// laying out the bar.
    /// </summary>
    private static void ResetPlacementFixture(
        MainWindow window,
        FrameworkElement root,
        MainViewModel viewModel)
    {
        viewModel.CancelBoardItemPlacement(showStatus: false);
        viewModel.ActivateSelectionTool();
        viewModel.Board.ClearSelection();
        viewModel.Board.UpdateSelection();
        viewModel.ToolOptionsBar.Refresh();
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
    }

    /// <summary>
    /// Checks the collapsed Shape bar: Style, Size and Colour are compact controls in one
    /// left-to-right row, the Style label is visible, and none of the advanced controls are
    /// visible. It then edits Size and checks the item's scale.
    /// </summary>
    private static void ValidateCompactShape(MainWindow window, ImageItemViewModel item)
    {
        // Any missing id throws at once with that id in the message, so later index access always
        // sees three elements.
        var controls = new[]
        {
            "ContextBar.Shape.Preset",
            "ContextBar.Shape.Size",
            "ContextBar.Shape.Fill"
        }.Select(id => FindByAutomationId(window.ToolOptionsBarHost, id) as FrameworkElement
            ?? throw new InvalidOperationException($"The compact Shape context is missing '{id}'."))
            .ToArray();
        // Zip pairs each control's left edge with the next one's, so the lefts 10, 80 and 150 give
        // the pairs (10, 80) and (80, 150), both true. Any overlap or reversal yields false.
        Require(
            controls.All(control => ActionBarSmokeMetrics.IsCompactControl(control))
            && controls.Select(control => BoundsIn(control, window.ToolOptionsBarHost).Left)
                .Zip(controls.Skip(1).Select(control => BoundsIn(control, window.ToolOptionsBarHost).Left),
                    (left, right) => left < right)
                .All(ordered => ordered),
            "The compact Shape context is not one Group-style Style, Size, Colour row.");
        var styleLabel = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Shape.Style.Label")
            as FrameworkElement;
        Require(styleLabel is { IsVisible: true },
            "The compact Shape style menu lost its concise Style label.");
        // A control passes when it is missing, is not a FrameworkElement, or is not visible.
        Require(
            new[]
            {
                "ContextBar.Shape.BorderExpandedSurface",
                "ContextBar.Shape.ExpandedSurface",
                "ContextBar.Shape.BorderColour",
                "ContextBar.Shape.Border",
                "ContextBar.Shape.Opacity",
                "ContextBar.Shape.Rotation"
            }.All(id => FindByAutomationId(window.ToolOptionsBarHost, id)
                is not FrameworkElement { IsVisible: true }),
            "Advanced Shape styling or transform controls still clutter the collapsed row.");

        // Index 1 is the Size control from the id array; the cast throws InvalidCastException if
        // that element is not an EditorScrubBox.
        var size = (EditorScrubBox)controls[1];
        size.Value = 1.2;
        WaitForDispatcherIdle(window.Dispatcher);
        // A scrub value of 1.2 is expected to arrive as a scale of 1.2 within 0.001.
        Require(Math.Abs(item.Scale - 1.2) <= 0.001,
            "The compact Shape Size field did not update the selected shape.");
    }

    /// <summary>
    /// Compares the collapsed Shape and Text frames: Shape may be narrower but not wider, and its
    /// height must be within one unit, so 300x40 against 320x40.5 passes.
    /// </summary>
    private static void ValidateCompactShapeFootprint(
        IReadOnlyList<RenderedFrame> frames)
    {
        var text = frames.Single(frame => frame.Id == "text");
        var shape = frames.Single(frame => frame.Id == "shape");
        // Single throws if there is not exactly one frame with each id.
        Require(
            shape.Width <= text.Width && Math.Abs(shape.Height - text.Height) <= 1,
            $"Collapsed Shape did not match Text's compact footprint " +
            $"(shape={shape.Width}x{shape.Height}, " +
            $"text={text.Width}x{text.Height}).");
    }

    /// <summary>
    /// Expands the Shape bar and checks its layout: a primary row with the border controls, then a
    /// flat continuation row with opacity and rotation. It also checks height, scrolling and
    /// compact sizing. It then writes values through the expanded controls, renders
    /// "shape-expanded", and passes on to the responsive checks, whose geometry is returned through
    /// the out parameter.
    /// </summary>
    private static RenderedFrame ValidateExpandedShape(
        MainWindow window,
        FrameworkElement root,
        ImageItemViewModel shapeTarget,
        string outputDirectory,
        out IReadOnlyList<ShapeResponsiveGeometry> responsiveGeometry)
    {
        var expander = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand")
                as ToggleButton
            ?? throw new InvalidOperationException(
                "The Shape context expand control is missing.");
        expander.IsChecked = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);

        // Each lookup throws at once when its element is missing or has an unexpected type, so the
        // geometry checks below never see null.
        var moreSettings = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.MoreSettings")
            as Border
            ?? throw new InvalidOperationException(
                "Expanded Shape settings are missing their continuation surface.");
        var primarySurface = FindByAutomationId(window.ToolOptionsBarHost,
                "ContextBar.Shape.PrimarySurface") as FrameworkElement
            ?? throw new InvalidOperationException(
                "Expanded Shape settings are missing their primary controls.");
        var borderSurface = FindByAutomationId(window.ToolOptionsBarHost,
                "ContextBar.Shape.BorderExpandedSurface") as FrameworkElement
            ?? throw new InvalidOperationException(
                "Expanded Shape settings are missing their first-row border controls.");
        var expandedSurface = FindByAutomationId(window.ToolOptionsBarHost,
                "ContextBar.Shape.ExpandedSurface") as FrameworkElement
            ?? throw new InvalidOperationException(
                "Expanded Shape settings are missing their flat continuation row.");
        var size = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Shape.Size")
            as FrameworkElement ?? throw new InvalidOperationException(
                "The compact Shape size field is missing.");
        var borderColor = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Shape.BorderColour")
                as EditorColorSwatch
            ?? throw new InvalidOperationException(
                "Expanded Shape settings are missing the border colour.");
        var border = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Shape.Border")
                as EditorScrubBox
            ?? throw new InvalidOperationException(
                "Expanded Shape settings are missing the border size.");
        var opacity = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Shape.Opacity")
                as EditorScrubBox
            ?? throw new InvalidOperationException(
                "Expanded Shape settings are missing Opacity.");
        var rotation = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Shape.Rotation")
                as EditorScrubBox
            ?? throw new InvalidOperationException(
                "Expanded Shape settings are missing Rotation.");
        var detailsScroll = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.DetailsScroll")
                as ScrollViewer
            ?? throw new InvalidOperationException(
                "Expanded Shape settings are missing their adaptive details viewport.");

        // All bounds are measured in the chrome's coordinate space, so rows can be compared by
        // their vertical centres.
        var chrome = GetContextChrome(window);
        var sizeBounds = BoundsIn(size, chrome);
        var borderSurfaceBounds = BoundsIn(borderSurface, chrome);
        var borderColorBounds = BoundsIn(borderColor, chrome);
        var expandedSurfaceBounds = BoundsIn(expandedSurface, chrome);
        var opacityBounds = BoundsIn(opacity, chrome);
        var rotationBounds = BoundsIn(rotation, chrome);
        // Each row-centre check takes top plus half the height; for example, border colour at top
        // 4 and height 24 has centre 16, and against a size centre of 16 the difference is 0,
        // within the 2-unit limit. The border row must end above the continuation row, that row
        // must start within 8 units of the size field's bottom, the chrome must be at most 90
        // high, and the details viewport must have no more than 0.5 to scroll either way.
        var twoFlatRows = primarySurface.IsVisible && borderSurface.IsVisible
                          && expandedSurface.IsVisible
                          && ActionBarSmokeMetrics.IsSingleRow(primarySurface)
                          && ActionBarSmokeMetrics.IsSingleRow(borderSurface)
                          && ActionBarSmokeMetrics.IsSingleRow(expandedSurface)
                          && moreSettings.BorderThickness.Top == 0
                          && Math.Abs(
                              borderColorBounds.Top + borderColorBounds.Height * 0.5
                              - sizeBounds.Top - sizeBounds.Height * 0.5) <= 2
                          && Math.Abs(
                              opacityBounds.Top + opacityBounds.Height * 0.5
                              - expandedSurfaceBounds.Top
                              - expandedSurfaceBounds.Height * 0.5) <= 2
                          && Math.Abs(
                              rotationBounds.Top + rotationBounds.Height * 0.5
                              - expandedSurfaceBounds.Top
                              - expandedSurfaceBounds.Height * 0.5) <= 2
                          && borderSurfaceBounds.Bottom <= expandedSurfaceBounds.Top
                          && expandedSurfaceBounds.Top - sizeBounds.Bottom <= 8
                          && chrome.ActualHeight <= 90
                          && detailsScroll is { ScrollableWidth: <= 0.5, ScrollableHeight: <= 0.5 };
        // Any visible transform or group details view, or any visible inspector section, counts as
        // a leftover card and fails the check below.
        var retainedCards = FindVisualDescendants<TransformAndGroupDetailsView>(
                window.ToolOptionsBarHost)
            .Any(view => view.IsVisible) || FindVisualDescendants<InspectorSection>(
                window.ToolOptionsBarHost)
            .Any(section => section.IsVisible);
        Require(
            twoFlatRows && !retainedCards
            && FindByAutomationId(window.ToolOptionsBarHost, "Inspector.Shape.Preset")
                is not FrameworkElement { IsVisible: true },
            "Expanded Shape did not distribute compact controls across two flat rows, or retained cards, scrolling, or excessive chrome.");
        // The four expanded controls must meet the same compact control metrics used for the
        // collapsed row.
        Require(
            new FrameworkElement[] { borderColor, border, opacity, rotation }
                .All(control => ActionBarSmokeMetrics.IsCompactControl(control)),
            "Expanded Shape controls did not inherit the Text action bar's compact control metrics.");

        // The opacity control works in percent while the item stores a fraction, so 65 is expected
        // as 0.65; border width and rotation are expected to pass through unchanged.
        border.Value = 3.5;
        opacity.Value = 65;
        rotation.Value = 18;
        WaitForDispatcherIdle(window.Dispatcher);
        Require(
            Math.Abs(shapeTarget.ShapeBorderWidthPx - 3.5) <= 0.001
            && Math.Abs(shapeTarget.Opacity - 0.65) <= 0.001
            && Math.Abs(shapeTarget.Rotation - 18) <= 0.001,
            "Expanded Shape controls did not update the selected shape's persisted settings.");
        var visual = RenderFrame(root, chrome, outputDirectory, "shape-expanded");
        // The visual is captured before the responsive checks run, so the frame reflects the bar
        // as it is laid out here.
        responsiveGeometry = ValidateResponsiveExpandedShape(window, root, outputDirectory);
        return visual;
    }
}
