/*
 * Checks the real Context Bar in two ways: how the expanded Note editor lays out across window
 * sizes and UI scales, and how each board-object placement mode's action bar behaves.
 * ValidateResponsiveExpandedNote resizes the window and changes the global UI scale, then records
 * one geometry sample and one detached render per pass. It puts the window and scale back in a
 * finally block. Each placement validator follows the same order: add and select a stale item,
 * snapshot the board, arm placement, edit the draft through its context, render, commit, confirm
 * the committed object kept the edits, then remove both items.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using InRef.ViewModels;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using WpfPoint = System.Windows.Point;
using WpfPath = System.Windows.Shapes.Path;
using WpfKeyboard = System.Windows.Input.Keyboard;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Renders the real Context Bar and checks that its controls stay visible and inside a bounded context bar.
/// </summary>
public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>Verifies Note expansion in first the wide viewport, then the window's own minimum.</summary>
    private static IReadOnlyList<NoteResponsiveGeometry> ValidateResponsiveExpandedNote(
        MainWindow window,
        FrameworkElement root,
        string outputDirectory)
    {
        // Window size, position and UI scale are shared with the rest of the harness, so they are
        // captured here and written back in the finally block, even when a check fails partway
        // through.
        double savedUiScale = InRef.Services.UiScaleService.Instance.UiScale;
        double savedWidth = window.Width;
        double savedHeight = window.Height;
        double savedLeft = window.Left;
        double savedTop = window.Top;
        List<NoteResponsiveGeometry> samples = new List<NoteResponsiveGeometry>();
        (string ViewportKind, double WindowWidth, double WindowHeight)[] viewports =
        {
            ("wide", savedWidth, savedHeight),
            ("narrow", window.MinWidth, window.MinHeight)
        };
        try
        {
            // "wide" keeps the window's current size and "narrow" uses its MinWidth and MinHeight.
            // With three scales each, a full run yields six samples and six renders.
            foreach (var viewport in viewports)
            {
                window.Width = viewport.WindowWidth;
                window.Height = viewport.WindowHeight;
                foreach (double scale in new[] { 0.75, 1.0, 1.5 })
                {
                    // The scale is applied with persist: false, as is the restore below. The
                    // dispatcher wait and Layout come before any ActualWidth or bounds are read,
                    // so the measurements reflect the new scale.
                    InRef.Services.UiScaleService.Instance.SetUiScale(scale, persist: false);
                    WaitForDispatcherIdle(window.Dispatcher);
                    Layout(root);

                    // The host, chrome, surfaces and details viewport are looked up again on every
                    // pass. If any of them is missing, the probe stops with an
                    // InvalidOperationException naming the part instead of measuring a stale
                    // element.
                    FrameworkElement viewportHost = window.FindName("ViewportOverlayHost") as FrameworkElement
                        ?? throw new InvalidOperationException("The responsive Note probe could not find the viewport overlay.");
                    Border chrome = GetContextChrome(window) as Border
                        ?? throw new InvalidOperationException("The responsive Note probe could not find the action-bar chrome.");
                    FrameworkElement primary = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Note.PrimarySurface") as FrameworkElement
                        ?? throw new InvalidOperationException("The responsive Note probe could not find the primary controls.");
                    FrameworkElement continuation = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Note.ExpandedSurface") as FrameworkElement
                        ?? throw new InvalidOperationException("The responsive Note probe could not find the continuation controls.");
                    ScrollViewer details = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.DetailsScroll") as ScrollViewer
                        ?? throw new InvalidOperationException("The responsive Note probe could not find the adaptive details viewport.");
                    // The chrome may use the overlay width minus the tool bar host's left and
                    // right margins, clamped at zero. For example, a 1200 host with 12 and 12
                    // margins gives 1176.
                    double maxWidth = Math.Max(0d, viewportHost.ActualWidth - window.ToolOptionsBarHost.Margin.Left - window.ToolOptionsBarHost.Margin.Right);
                    Rect chromeBounds = BoundsIn(chrome, viewportHost);

                    // A NaN Width means the details viewport is auto-sized. Scrollable extents
                    // above 0.5 in either direction count as scrolling, so the Note editor must
                    // fit without a scroll bar at every scale.
                    Require(double.IsNaN(details.Width) && details.ScrollableWidth <= 0.5 && details.ScrollableHeight <= 0.5,
                        $"Note responsive sizing introduced a fixed width or scrolling at {viewport.ViewportKind} {scale:0.##}x.");
                    // The chrome must be no wider than maxWidth, and its left and right edges in
                    // overlay coordinates must stay inside the margins. Each comparison allows 1.5
                    // units of rounding slack.
                    Require(chrome.ActualWidth <= maxWidth + 1.5
                            && chromeBounds.Left >= window.ToolOptionsBarHost.Margin.Left - 1.5
                            && chromeBounds.Right <= viewportHost.ActualWidth - window.ToolOptionsBarHost.Margin.Right + 1.5,
                        $"Note action-bar chrome escaped the available viewport at {viewport.ViewportKind} {scale:0.##}x.");

                    // These seven IDs are the controls that must stay usable at every size,
                    // including the Expand toggle itself.
                    string[] expectedControls =
                    {
                        "ContextBar.Note.Size", "ContextBar.Note.AutoFit", "ContextBar.Note.Colour",
                        "ContextBar.Note.Justification.Field", "ContextBar.Note.Opacity", "ContextBar.Note.Rotation",
                        "ContextBar.Expand"
                    };
                    // ToArray forces every lookup at once, so a lost control fails here by ID
                    // before any bounds are compared. Bounds are then taken relative to the
                    // chrome, not the overlay.
                    FrameworkElement[] responsiveControls = expectedControls.Select(id =>
                        FindByAutomationId(window.ToolOptionsBarHost, id) as FrameworkElement
                            ?? throw new InvalidOperationException($"Responsive Note sizing lost '{id}'.")).ToArray();
                    (string Id, FrameworkElement Element, Rect Bounds)[] controlBounds = expectedControls
                        .Zip(responsiveControls, (id, control) => (Id: id, Element: control, Bounds: BoundsIn(control, chrome)))
                        .ToArray();
                    // A control counts as clipped if it is hidden or has zero width or height. It
                    // also counts if any edge lies more than 1.5 units outside the chrome's own
                    // 0..ActualWidth by 0..ActualHeight box.
                    var clipped = controlBounds.Where(result => !result.Element.IsVisible || result.Element.ActualWidth <= 0d
                            || result.Element.ActualHeight <= 0d || result.Bounds.Left < -1.5
                            || result.Bounds.Top < -1.5 || result.Bounds.Right > chrome.ActualWidth + 1.5
                            || result.Bounds.Bottom > chrome.ActualHeight + 1.5)
                        .ToArray();
                    // The failure message lists each clipped control's left, top and size, so the
                    // layout can be diagnosed from the log alone.
                    Require(clipped.Length == 0, $"Note controls clipped or disappeared at {viewport.ViewportKind} {scale:0.##}x: "
                            + string.Join(", ", clipped.Select(result =>
                                $"{result.Id}={result.Bounds.Left:0.#},{result.Bounds.Top:0.#},{result.Bounds.Width:0.#}x{result.Bounds.Height:0.#}")));
                    // Skip(index + 1) pairs each control only with the ones after it, so each
                    // unordered pair is tested once: 21 pairs for seven controls. Rect.Intersect
                    // yields an empty rect when there is no overlap. Touching edges or slivers of
                    // 1.5 units or less in either dimension are ignored.
                    var overlapping = controlBounds.SelectMany((left, index) => controlBounds.Skip(index + 1)
                            .Select(right => (left, right)))
                        .Select(pair => (
                            Left: pair.left.Id,
                            Right: pair.right.Id,
                            Bounds: Rect.Intersect(pair.left.Bounds, pair.right.Bounds)))
                        .Where(pair => !pair.Bounds.IsEmpty && pair.Bounds.Width > 1.5 && pair.Bounds.Height > 1.5)
                        .ToArray();
                    Require(overlapping.Length == 0, $"Note controls overlapped at {viewport.ViewportKind} {scale:0.##}x: "
                            + string.Join(", ", overlapping.Select(pair => pair.Left + "/" + pair.Right)));
                    Rect continuationBounds = BoundsIn(continuation, chrome);
                    // The signed distance between the continuation's centre and the chrome's
                    // centre. For a 600-wide chrome and a continuation at Left 100 with Width 400,
                    // this is 100 + 200 - 300 = 0.
                    double continuationCenterOffset = continuationBounds.Left + continuationBounds.Width * 0.5 - chrome.ActualWidth * 0.5;
                    // The continuation row must sit within 1.5 units of centre. The Edit action
                    // must be absent or hidden, since the `is not FrameworkElement { IsVisible:
                    // true }` pattern accepts both null and a collapsed element.
                    Require(Math.Abs(continuationCenterOffset) <= 1.5
                            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Edit") is not FrameworkElement { IsVisible: true },
                        $"Note continuation was off-centre or retained Edit at {viewport.ViewportKind} {scale:0.##}x "
                        + $"(centre delta={continuationCenterOffset:0.##}).");

                    // Each sample stores the pass's scale and viewport along with the measured
                    // widths, centre offset and row counts of both surfaces, so callers can
                    // compare layouts across scales.
                    samples.Add(new NoteResponsiveGeometry(
                        scale,
                        viewport.ViewportKind,
                        viewport.WindowWidth,
                        viewportHost.ActualWidth,
                        maxWidth,
                        chrome.ActualWidth,
                        continuationCenterOffset,
                        ActionBarSmokeMetrics.RowCount(primary),
                        ActionBarSmokeMetrics.RowCount(continuation)));
                    // The scale is formatted with "0.##" and dots become dashes to keep file names
                    // plain. For example, 0.75 in the wide viewport gives
                    // "note-expanded-wide-0-75", and 1.0 gives "note-expanded-wide-1".
                    RenderDetachedFrame(chrome, outputDirectory, $"note-expanded-{viewport.ViewportKind}-{scale:0.##}".Replace('.', '-'));
                }
            }
        }
        finally
        {
            // Size is restored before position, and the scale is restored after both. The
            // dispatcher wait and Layout then settle the window before the next check in the
            // harness measures it.
            window.Width = savedWidth;
            window.Height = savedHeight;
            window.Left = savedLeft;
            window.Top = savedTop;
            InRef.Services.UiScaleService.Instance.SetUiScale(savedUiScale, persist: false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
        }
        return samples;
    }

    /// <summary>
    /// Validates each placement mode's action bar against a stale selected object, commits the
    /// placement and verifies that the committed object inherits the draft edits.
    /// </summary>
    private static IReadOnlyList<RenderedFrame> ValidatePlacementActionBars(
        MainWindow window,
        FrameworkElement root,
        MainViewModel viewModel,
        string outputDirectory,
        RenderedFrame textPlacementFrame)
    {
        // Frames are collected in a fixed order: the Text Box baseline, then Code block, Note,
        // Table, Shape, Group and Arrow. That makes seven frames in all.
        List<RenderedFrame> frames = new List<RenderedFrame>();
        // The immediately preceding Text Box render is the baseline for all six targeted
        // placement modes; do not discard and repaint it before validating each branch.
        frames.Add(textPlacementFrame);
        frames.Add(ValidateCodeBlockPlacement(window, root, viewModel, outputDirectory));
        frames.Add(ValidateNotePlacement(window, root, viewModel, outputDirectory));
        frames.Add(ValidateTablePlacement(window, root, viewModel, outputDirectory));
        frames.Add(ValidateShapePlacement(window, root, viewModel, outputDirectory));
        frames.Add(ValidateGroupPlacement(window, root, viewModel, outputDirectory));
        frames.Add(ValidateArrowPlacement(window, root, viewModel, outputDirectory));
        // The group command check and the fixture reset run after every placement frame is
        // captured. They add no frames of their own.
        ValidateGroupCommandSemantics(window, root, viewModel);
        ResetPlacementFixture(window, root, viewModel);
        return frames;
    }

    private static RenderedFrame ValidateCodeBlockPlacement(MainWindow window, FrameworkElement root,
        MainViewModel viewModel, string outputDirectory)
    {
        // The configure callback marks the stale item as a code block. The stale object stays
        // selected while placement is armed, so the action bar must show the draft and not this
        // item.
        ImageItemViewModel stale = Item(ImageItemViewModel.BoardObjectKind.CodeBlock, "Existing code", item => item.IsCodeBlock = true);
        AddAndSelectStaleItem(window, root, viewModel, stale);
        // Items and links are snapshotted after the stale item is added and before arming.
        // RequirePlacementContext receives these snapshots along with the stale item.
        ImageItemViewModel[] before = viewModel.Board.Items.ToArray();
        BoardLinkViewModel[] beforeLinks = viewModel.Board.Links.ToArray();
        Require(viewModel.BeginBoardItemPlacement(InRef.Systems.Boards.Application.BoardItemPlacementKind.CodeBlock),
            "Code block placement did not arm.");
        SelectionOptionsBarContext? context = RequirePlacementContext(window, root, viewModel, "Code block",
            ToolDetailsId.Selection, InRef.UI.Icons.ToolCodeBlock, stale, before, beforeLinks);
        // Code placement must offer a visible size control and nothing else. The context cannot
        // expand and shows no expand button. The Language box must be absent entirely, while Copy
        // and Edit may exist only if hidden.
        bool hasOnlySizeControl = context is { IsCode: true, CanExpand: false, ShowExpandButton: false }
            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Code.Size") is FrameworkElement { IsVisible: true }
            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Code.Language") is null
            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Code.Copy") is not FrameworkElement { IsVisible: true }
            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Edit") is not FrameworkElement { IsVisible: true };
        Require(hasOnlySizeControl,
            "Code block placement did not expose its font-size control, or retained selected-code actions or a language box.");
        // The size is set on the draft before rendering and committing, so the commit check can
        // show it was carried over. It is compared with a 0.001 tolerance.
        context!.Item.TextSize = 19d;

        // Code block has no expanded editor here, so the compact chrome is rendered directly
        // rather than through ExpandAndRenderPlacement.
        RenderedFrame frame = RenderFrame(root, GetContextChrome(window), outputDirectory, "code-placement");
        // The commit points share y = -180 and step 300 along x across the validators (-720, -420,
        // -120, 180, 480). A null result means no object was placed and ends the run.
        ImageItemViewModel committed = viewModel.CommitBoardItemPlacement(new WpfPoint(-720d, -180d))
            ?? throw new InvalidOperationException("Code block placement returned no item.");
        Require(committed.IsCodeBlock && Math.Abs(committed.TextSize - 19d) <= 0.001,
            "The committed Code block did not inherit its action-bar font size.");
        RequireSelectedObjectTransition(window, root, viewModel, committed, "Code");
        RemovePlacementItems(viewModel, stale, committed);
        return frame;
    }

    private static RenderedFrame ValidateNotePlacement(MainWindow window, FrameworkElement root,
        MainViewModel viewModel, string outputDirectory)
    {
        ImageItemViewModel stale = Item(ImageItemViewModel.BoardObjectKind.Note, "Existing note");
        AddAndSelectStaleItem(window, root, viewModel, stale);
        ImageItemViewModel[] before = viewModel.Board.Items.ToArray();
        BoardLinkViewModel[] beforeLinks = viewModel.Board.Links.ToArray();
        // Exercise the real command rather than Board.AddNote(click): the latter also arms
        // canvas placement, while the expanded target must exist without entering drag-drop.
        viewModel.AddNoteCommand.Execute(null);
        SelectionOptionsBarContext? context = RequirePlacementContext(window, root, viewModel, "Note",
            ToolDetailsId.Selection, InRef.UI.Icons.ToolNote, stale, before, beforeLinks);
        // CanExpand must be true because the edits below include fields from both the compact and
        // the expanded Note editors.
        Require(context is { IsNote: true, CanExpand: true },
            "Note placement did not expose the Note compact and expanded editors.");
        // These edits span size, auto-fit, tint, opacity and rotation. The commit check compares
        // them against the draft's own values after rendering rather than against the literals.
        ImageItemViewModel item = context!.Item;
        item.TextSize = 31d;
        item.NoteAutoFitText = false;
        item.TintArgb = 0xFF6ED6B5u;
        item.Opacity = 0.68;
        item.Rotation = 13d;

        // The primary and expanded surface IDs are passed so the render shows the Note editor in
        // its expanded state before the commit.
        RenderedFrame frame = ExpandAndRenderPlacement(window, root, outputDirectory, "note-placement",
            "ContextBar.Note.PrimarySurface", "ContextBar.Note.ExpandedSurface");
        ImageItemViewModel committed = viewModel.CommitBoardItemPlacement(new WpfPoint(-420d, -180d))
            ?? throw new InvalidOperationException("Note placement returned no item.");
        // Doubles are compared with a 0.001 tolerance, and the flag and ARGB tint must match
        // exactly.
        Require(committed.IsNote && Math.Abs(committed.TextSize - item.TextSize) <= 0.001
            && committed.NoteAutoFitText == item.NoteAutoFitText && committed.TintArgb == item.TintArgb
            && Math.Abs(committed.Opacity - item.Opacity) <= 0.001 && Math.Abs(committed.Rotation - item.Rotation) <= 0.001,
            "The committed Note did not inherit representative compact and expanded draft edits.");
        RequireSelectedObjectTransition(window, root, viewModel, committed, "Note");
        RemovePlacementItems(viewModel, stale, committed);
        return frame;
    }

    private static RenderedFrame ValidateTablePlacement(MainWindow window, FrameworkElement root,
        MainViewModel viewModel, string outputDirectory)
    {
        ImageItemViewModel stale = Item(ImageItemViewModel.BoardObjectKind.Table, "Existing table");
        AddAndSelectStaleItem(window, root, viewModel, stale);
        ImageItemViewModel[] before = viewModel.Board.Items.ToArray();
        BoardLinkViewModel[] beforeLinks = viewModel.Board.Links.ToArray();
        // See Note: use the real command so a successfully armed placement has an editor.
        viewModel.AddTableCommand.Execute(null);
        SelectionOptionsBarContext? context = RequirePlacementContext(window, root, viewModel, "Table",
            ToolDetailsId.Selection, InRef.UI.Icons.ToolTable, stale, before, beforeLinks);
        Require(context is { IsTable: true, CanExpand: true },
            "Table placement did not expose the Table compact and expanded editors.");
        // The Table Edit action is checked before and after expansion. ContextBar.Table.Edit must
        // be absent entirely, while the generic Edit may exist only if hidden.
        Require(FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.Edit") is null
            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Edit") is not FrameworkElement { IsVisible: true },
            "Table placement retained an Edit action in the action bar.");
        ImageItemViewModel item = context!.Item;
        item.TableHasHeaderRow = false;
        item.TextFontFamilyName = "Consolas";
        // Row and column counts are set on the context, not on the draft item. The commit must
        // still produce exactly 4 rows and 5 columns, showing the context passes structure through
        // to the placed table.
        context.TableRowCount = 4d;
        context.TableColumnCount = 5d;

        RenderedFrame frame = ExpandAndRenderPlacement(window, root, outputDirectory, "table-placement",
            "ContextBar.Table.PrimarySurface", "ContextBar.Table.ExpandedSurface");
        Require(FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.Edit") is null
            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Edit") is not FrameworkElement { IsVisible: true },
            "Expanded Table placement retained an Edit action in the action bar.");
        ImageItemViewModel committed = viewModel.CommitBoardItemPlacement(new WpfPoint(-120d, -180d))
            ?? throw new InvalidOperationException("Table placement returned no item.");
        // The font family is compared by ordinal string match, so a difference in case alone would
        // fail.
        Require(committed.IsTable && committed.TableRowCount == 4 && committed.TableColumnCount == 5
            && !committed.TableHasHeaderRow && string.Equals(committed.TextFontFamilyName, item.TextFontFamilyName, StringComparison.Ordinal),
            "The committed Table did not inherit its structural and typography draft edits.");
        RequireSelectedObjectTransition(window, root, viewModel, committed, "Table");
        RemovePlacementItems(viewModel, stale, committed);
        return frame;
    }

    private static RenderedFrame ValidateShapePlacement(MainWindow window, FrameworkElement root,
        MainViewModel viewModel, string outputDirectory)
    {
        ImageItemViewModel stale = Item(ImageItemViewModel.BoardObjectKind.Shape, "Existing shape");
        AddAndSelectStaleItem(window, root, viewModel, stale);
        ImageItemViewModel[] before = viewModel.Board.Items.ToArray();
        BoardLinkViewModel[] beforeLinks = viewModel.Board.Links.ToArray();
        // Placement is armed as a Rectangle, but the draft is then switched to Diamond. The commit
        // must carry Diamond, so draft edits have to win over the preset used to arm placement.
        Require(viewModel.BeginShapePlacement(ImageItemViewModel.ShapePresetKind.Rectangle),
            "Shape placement did not arm.");
        SelectionOptionsBarContext? context = RequirePlacementContext(window, root, viewModel, "Shape",
            ToolDetailsId.Selection, InRef.UI.Icons.ToolShapes, stale, before, beforeLinks);
        Require(context is { IsShape: true, CanExpand: true },
            "Shape placement did not expose the Shape compact and expanded editors.");
        ImageItemViewModel item = context!.Item;
        item.ShapePreset = ImageItemViewModel.ShapePresetKind.Diamond;
        item.Scale = 1.24;
        item.ShapeFillArgb = 0xCC7B61D1u;
        item.ShapeBorderArgb = 0xFFFFD36Bu;
        item.ShapeBorderWidthPx = 4.5;
        item.Opacity = 0.74;
        item.Rotation = -17d;

        RenderedFrame frame = ExpandAndRenderPlacement(window, root, outputDirectory, "shape-placement",
            "ContextBar.Shape.PrimarySurface", "ContextBar.Shape.ExpandedSurface");
        ImageItemViewModel committed = viewModel.CommitBoardItemPlacement(new WpfPoint(180d, -180d))
            ?? throw new InvalidOperationException("Shape placement returned no item.");
        Require(committed.IsShape && committed.ShapePreset == item.ShapePreset
            && Math.Abs(committed.Scale - item.Scale) <= 0.001 && committed.ShapeFillArgb == item.ShapeFillArgb
            && committed.ShapeBorderArgb == item.ShapeBorderArgb && Math.Abs(committed.ShapeBorderWidthPx - item.ShapeBorderWidthPx) <= 0.001
            && Math.Abs(committed.Opacity - item.Opacity) <= 0.001 && Math.Abs(committed.Rotation - item.Rotation) <= 0.001,
            "The committed Shape did not inherit representative compact and expanded draft edits.");
        RequireSelectedObjectTransition(window, root, viewModel, committed, "Shape");
        RemovePlacementItems(viewModel, stale, committed);
        return frame;
    }

    private static RenderedFrame ValidateGroupPlacement(MainWindow window, FrameworkElement root,
        MainViewModel viewModel, string outputDirectory)
    {
        ImageItemViewModel stale = Item(ImageItemViewModel.BoardObjectKind.Group, "Existing group");
        AddAndSelectStaleItem(window, root, viewModel, stale);
        ImageItemViewModel[] before = viewModel.Board.Items.ToArray();
        BoardLinkViewModel[] beforeLinks = viewModel.Board.Links.ToArray();
        // The stale selected item is itself a Group. Arming Group placement must still succeed,
        // and the draft must not be confused with it.
        Require(viewModel.BeginBoardItemPlacement(InRef.Systems.Boards.Application.BoardItemPlacementKind.Group),
            "Group placement did not arm against a stale selected Group.");
        SelectionOptionsBarContext? context = RequirePlacementContext(window, root, viewModel, "Group",
            ToolDetailsId.Selection, InRef.UI.Icons.ToolGroup, stale, before, beforeLinks);
        Require(context is { IsGroup: true, CanExpand: true },
            "Group placement did not expose the Group compact and expanded editors.");
        ImageItemViewModel item = context!.Item;
        // The draft uses indexes for shape, pattern and spacing. The commit check compares the
        // derived GroupShape, GroupArrangementPattern and GroupArrangementSpacing values between
        // draft and committed item.
        item.Name = "Placed group";
        item.GroupShapeIndex = 1;
        item.Scale = 1.12;
        item.Rotation = 9d;
        item.TintArgb = 0xFF4FA8D8u;
        item.GroupTitleVisible = true;
        item.GroupAutoArrange = true;
        item.GroupArrangementPatternIndex = 2;
        item.GroupArrangementSpacingIndex = 2;
        item.GroupSegmentation.Enabled = true;
        item.GroupSegmentation.LineWidthPx = 3.25;

        RenderedFrame frame = ExpandAndRenderPlacement(window, root, outputDirectory, "group-placement",
            "ContextBar.Group.PrimarySurface", "ContextBar.Group.ExpandedSurface");
        ImageItemViewModel committed = viewModel.CommitBoardItemPlacement(new WpfPoint(480d, -180d))
            ?? throw new InvalidOperationException("Group placement returned no item.");
        // The draft name "Placed group" must commit as "Placed group_001". Exactly one board item
        // may carry that name under a case-insensitive comparison, so the committed group cannot
        // share a name with any other item.
        Require(string.Equals(committed.Name, "Placed group_001", StringComparison.Ordinal)
            && viewModel.Board.Items.Count(candidate => string.Equals(candidate.Name, committed.Name, StringComparison.OrdinalIgnoreCase)) == 1,
            "The committed Group lost its numbered draft name or reused an existing name: '" + committed.Name + "'.");
        // Segmentation is checked on the nested GroupSegmentation object for both its enabled flag
        // and its line width, alongside the scale, rotation, tint and arrangement fields.
        Require(committed.IsGroup && committed.GroupShape == item.GroupShape
            && Math.Abs(committed.Scale - item.Scale) <= 0.001 && Math.Abs(committed.Rotation - item.Rotation) <= 0.001
            && committed.TintArgb == item.TintArgb && committed.GroupTitleVisible == item.GroupTitleVisible
            && committed.GroupAutoArrange == item.GroupAutoArrange && committed.GroupArrangementPattern == item.GroupArrangementPattern
            && committed.GroupArrangementSpacing == item.GroupArrangementSpacing
            && committed.GroupSegmentation.Enabled == item.GroupSegmentation.Enabled
            && Math.Abs(committed.GroupSegmentation.LineWidthPx - item.GroupSegmentation.LineWidthPx) <= 0.001,
            "The committed Group did not inherit representative compact and expanded draft edits.");
        RequireSelectedObjectTransition(window, root, viewModel, committed, "Group");
        RemovePlacementItems(viewModel, stale, committed);
        return frame;
    }
}
