/*
 * Runs smoke checks on the context action bar with live window layout. The Shape probe resizes the
 * window, steps through UI scales and checks chrome width, clipping and control overlap, then
 * restores the original size and scale. The compact Table checks inspect the collapsed Table row,
 * then enter table cell editing through BoardCanvas and check that the bottom bar hosts the
 * editor. They also cover the editor closing on tool, selection and board changes, and finally
 * compare the collapsed Table frame against the Group and Shape frames. These methods change the
 * window size, UI scale, table cell styles, armed tool, selection and active board, and they rely
 * on each earlier step's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.ViewModels;
using InRef.Models;
using InRef.Controls;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Extra width in pixels that the collapsed Table frame may exceed the wider of the Group and
    /// Shape frames by.
    /// </summary>
    private const double CompactTableFootprintSlack = 48;

    /// <summary>
    /// Measures the expanded Shape bar at two window sizes and three scales each, giving six
    /// geometry records and six rendered frames. Any failed check throws, but the finally block
    /// still restores the window.
    /// </summary>
    private static IReadOnlyList<ShapeResponsiveGeometry> ValidateResponsiveExpandedShape(MainWindow window, FrameworkElement root, string outputDirectory)
    {
        // The starting scale and size are captured so the finally block can put them back after
        // the probe.
        var originalScale = UiScaleService.Instance.UiScale;
        var originalWidth = window.Width;
        var originalHeight = window.Height;
        var results = new List<ShapeResponsiveGeometry>();
        try
        {
            (string Label, double Width, double Height)[] sizes =
            [
                ("wide", originalWidth, originalHeight),
                ("narrow", window.MinWidth, window.MinHeight)
            ];
            // "wide" keeps the window's current size and "narrow" shrinks it to its minimum size,
            // so the responsive layout is tested at both ends.
            foreach (var size in sizes)
            {
                window.Width = size.Width;
                window.Height = size.Height;
                foreach (var scale in new[] { 0.75, 1, 1.5 })
                {
                    // The wait and layout pass that follow let the new scale reach ActualWidth and
                    // DesiredSize before anything is measured.
                    UiScaleService.Instance.SetUiScale(scale, false);
                    WaitForDispatcherIdle(window.Dispatcher);
                    Layout(root);

                    // Elements are looked up again on every pass, and a missing one throws instead
                    // of failing a Require.
                    var overlay = window.FindName("ViewportOverlayHost") as FrameworkElement
                        ?? throw new InvalidOperationException("The responsive Shape probe could not find the viewport overlay.");
                    var chrome = GetContextChrome(window) as Border
                        ?? throw new InvalidOperationException("The responsive Shape probe could not find the action-bar chrome.");
                    var surface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Selection") as SelectionOptionsBarView
                        ?? throw new InvalidOperationException("The responsive Shape probe could not find the selection surface.");
                    var layout = surface.Content as Grid
                        ?? throw new InvalidOperationException("The responsive Shape probe could not inspect the selection layout.");
                    var primary = FindByAutomationId(surface, "ContextBar.Shape.PrimarySurface") as FrameworkElement
                        ?? throw new InvalidOperationException("The responsive Shape probe could not find the primary controls.");
                    var expanded = FindByAutomationId(surface, "ContextBar.Shape.ExpandedSurface") as FrameworkElement
                        ?? throw new InvalidOperationException("The responsive Shape probe could not find the continuation controls.");
                    var details = FindByAutomationId(surface, "ContextBar.DetailsScroll") as ScrollViewer
                        ?? throw new InvalidOperationException("The responsive Shape probe could not find the adaptive details viewport.");

                    // Width the bar may use is the overlay width minus the host's left and right
                    // margins, clamped at zero. For example, an overlay of 1000 with 16 px margins
                    // on each side gives 968.
                    var availableWidth = Math.Max(0,
                        overlay.ActualWidth
                        - window.ToolOptionsBarHost.Margin.Left
                        - window.ToolOptionsBarHost.Margin.Right);
                    var chromeBounds = BoundsIn(chrome, overlay);
                    // A NaN Width means the details viewport is auto-sized. Any scrollable extent
                    // above half a pixel counts as the layout falling back to scrolling.
                    Require(double.IsNaN(details.Width)
                            && details.ScrollableWidth <= 0.5
                            && details.ScrollableHeight <= 0.5,
                        $"Shape responsive sizing introduced a fixed width or scrolling at {size.Label} {scale:0.##}x.");
                    // The 1.5 px tolerance absorbs layout rounding when checking that the chrome
                    // stays inside the margins of the overlay.
                    Require(chrome.ActualWidth <= availableWidth + 1.5
                            && chromeBounds.Left >= window.ToolOptionsBarHost.Margin.Left - 1.5
                            && chromeBounds.Right <= overlay.ActualWidth - window.ToolOptionsBarHost.Margin.Right + 1.5,
                        $"Shape action-bar chrome escaped the available viewport at {size.Label} {scale:0.##}x.");

                    // The seven Shape controls plus the Expand toggle. All of them must stay
                    // visible and separate at every size and scale.
                    string[] allControlIds =
                    [
                        "ContextBar.Shape.Preset",
                        "ContextBar.Shape.Size",
                        "ContextBar.Shape.Fill",
                        "ContextBar.Shape.BorderColour",
                        "ContextBar.Shape.Border",
                        "ContextBar.Shape.Opacity",
                        "ContextBar.Shape.Rotation",
                        "ContextBar.Expand"
                    ];
                    var controls = allControlIds
                        .Select(id => FindByAutomationId(window.ToolOptionsBarHost, id) as FrameworkElement
                            ?? throw new InvalidOperationException($"Responsive Shape sizing lost '{id}'."))
                        .ToArray();
                    var controlBounds = allControlIds
                        .Zip(controls, (id, control) =>
                        {
                            // Bounds are taken relative to the chrome, so "visible" means non-zero
                            // size and lying inside the chrome within 1.5 px.
                            var bounds = BoundsIn(control, chrome);
                            var visible = control.IsVisible
                                && control.ActualWidth > 0
                                && control.ActualHeight > 0
                                && bounds.Left >= -1.5
                                && bounds.Top >= -1.5
                                && bounds.Right <= chrome.ActualWidth + 1.5
                                && bounds.Bottom <= chrome.ActualHeight + 1.5;
                            return (Id: id, Bounds: bounds, Visible: visible);
                        })
                        .ToArray();
                    // The failure message lists each clipped control with its left, top and size,
                    // to show where it ended up.
                    var clippedControls = controlBounds.Where(result => !result.Visible).ToArray();
                    Require(clippedControls.Length == 0,
                        $"Shape controls clipped or disappeared at {size.Label} {scale:0.##}x: "
                        + string.Join(", ", clippedControls.Select(result => $"{result.Id}={result.Bounds.Left:0.#},{result.Bounds.Top:0.#},{result.Bounds.Width:0.#}x{result.Bounds.Height:0.#}")));
                    // Skip(index + 1) pairs each control only with later ones, so eight controls
                    // give 28 unordered pairs and none is paired with itself. An overlap counts
                    // only when it is wider and taller than 1.5 px, so shared edges pass.
                    var overlaps = controlBounds
                        .SelectMany((left, index) => controlBounds.Skip(index + 1), (left, right) => (left, right))
                        .Select(pair =>
                        {
                            var overlap = Rect.Intersect(pair.left.Bounds, pair.right.Bounds);
                            return (LeftId: pair.left.Id, RightId: pair.right.Id, Overlap: overlap);
                        })
                        .Where(pair => !pair.Overlap.IsEmpty && pair.Overlap.Width > 1.5 && pair.Overlap.Height > 1.5)
                        .ToArray();
                    Require(overlaps.Length == 0,
                        $"Shape controls overlapped at {size.Label} {scale:0.##}x: "
                        + string.Join(", ", overlaps.Select(pair => $"{pair.LeftId}/{pair.RightId}")));

                    // Needed control width is the primary surface's desired width plus the actual
                    // widths of layout columns 1 and 2.
                    var requiredControlWidth = primary.DesiredSize.Width
                        + layout.ColumnDefinitions[1].ActualWidth
                        + layout.ColumnDefinitions[2].ActualWidth;
                    // Horizontal padding and border of the chrome, added back when comparing
                    // content width with the chrome's outer width.
                    var chromeExtra = chrome.Padding.Left + chrome.Padding.Right
                        + chrome.BorderThickness.Left + chrome.BorderThickness.Right;
                    // How far the selection surface sits from the chrome's content edge, which is
                    // the width of content placed before it.
                    var contextualContent = Math.Max(0, BoundsIn(surface, chrome).Left - chrome.Padding.Left - chrome.BorderThickness.Left);
                    // Intrinsic content is the wider of the leading content plus the needed
                    // controls and the expanded surface's desired width.
                    var intrinsicContentWidth = Math.Max(contextualContent + requiredControlWidth, expanded.DesiredSize.Width);
                    var intrinsicChromeWidth = intrinsicContentWidth + chromeExtra;
                    // The chrome should hug its content but be capped by the viewport. For
                    // example, an intrinsic 700 with 600 available expects 600, within 3 px.
                    var expectedChromeWidth = Math.Min(intrinsicChromeWidth, availableWidth);
                    Require(Math.Abs(chrome.ActualWidth - expectedChromeWidth) <= 3,
                        $"Shape chrome did not hug its intrinsic content or viewport cap at {size.Label} {scale:0.##}x "
                        + $"(actual={chrome.ActualWidth:0.##}, expected={expectedChromeWidth:0.##}).");

                    // Row counts for the primary and expanded surfaces are recorded with the
                    // widths so callers can see how the controls wrapped at each size and scale.
                    results.Add(new ShapeResponsiveGeometry(
                        scale,
                        size.Label,
                        size.Width,
                        overlay.ActualWidth,
                        availableWidth,
                        chrome.ActualWidth,
                        intrinsicChromeWidth,
                        ActionBarSmokeMetrics.RowCount(primary),
                        ActionBarSmokeMetrics.RowCount(expanded)));
                    // Dots in the scale are replaced to give file-safe names such as
                    // "shape-expanded-narrow-0-75".
                    RenderDetachedFrame(chrome, outputDirectory,
                        $"shape-expanded-{size.Label}-{scale:0.##}".Replace('.', '-'));
                }
            }
        }
        finally
        {
            // Restoring runs even when a Require threw, and the wait and layout pass settle the
            // window before the next check.
            window.Width = originalWidth;
            window.Height = originalHeight;
            UiScaleService.Instance.SetUiScale(originalScale, false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
        }

        return results;
    }

    /// <summary>
    /// Checks that the collapsed Table context is one compact Font and Header row with no
    /// structural controls. It then runs the cell-editing check and appends that frame to frames.
    /// </summary>
    private static void ValidateCompactTable(
        MainWindow window,
        FrameworkElement root,
        ImageItemViewModel highlightedItem,
        string outputDirectory,
        ICollection<RenderedFrame> frames)
    {
        var headerControls = new[] { "ContextBar.Table.FontPicker", "ContextBar.Table.Header" }
            .Select(id => FindByAutomationId(window.ToolOptionsBarHost, id) as FrameworkElement
                ?? throw new InvalidOperationException($"The compact Table context is missing '{id}'."))
            .ToArray();
        // Both controls must be compact and sit in one ordered row. On failure, each control's
        // visibility and bounds are listed.
        Require(headerControls.All(ActionBarSmokeMetrics.IsCompactControl)
                && ActionBarSmokeMetrics.IsSingleOrderedRow(window.ToolOptionsBarHost, headerControls),
            "The compact Table context is not one Font and Header row: "
            + string.Join(", ", headerControls.Select(control =>
                $"{AutomationProperties.GetAutomationId(control)} visible={control.IsVisible} " +
                $"bounds={BoundsIn(control, window.ToolOptionsBarHost)}")));
        // Rows, Columns, AddRow and AddColumn may exist but must be hidden, Table.Edit must be
        // absent from the tree, and the generic Edit action may exist only if hidden.
        Require(!new[] { "ContextBar.Table.Rows", "ContextBar.Table.Columns", "ContextBar.Table.AddRow", "ContextBar.Table.AddColumn" }.Any(id => FindByAutomationId(window.ToolOptionsBarHost, id) is FrameworkElement { IsVisible: true })
                && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.Edit") is null
                && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Edit") is not FrameworkElement { IsVisible: true },
            "Structural controls, the retired Table Edit action, or the duplicate generic Edit action still clutter the compact Table row.");
        // The cast assumes the second id, Header, resolves to a CheckBox, and throws
        // InvalidCastException otherwise.
        var headerToggle = (CheckBox)headerControls[1];
        Require(headerToggle.IsChecked == highlightedItem.TableHasHeaderRow,
            "The compact Table Header control lost its selected state.");
        frames.Add(ValidateTableCellEditingActionBar(window, root, highlightedItem, outputDirectory));
    }

    /// <summary>
    /// Enters cell editing on item with the pen tool armed and checks that the bottom bar swaps in
    /// the editor toolbar. It then moves to another cell, presses Done, checks that the normal
    /// surface returns and runs the lifecycle checks. The returned frame shows the bar mid-edit.
    /// </summary>
    private static RenderedFrame ValidateTableCellEditingActionBar(
        MainWindow window,
        FrameworkElement root,
        ImageItemViewModel item,
        string outputDirectory)
    {
        var viewModel = window.DataContext as MainViewModel
            ?? throw new InvalidOperationException("The Table action-bar smoke has no editor view model.");
        // Cell (1,1) is used below, so the table needs at least two rows and two columns.
        Require(item.TableRowCount >= 2 && item.TableColumnCount >= 2,
            "The Table action-bar smoke requires at least two cells in each direction.");
        var normalSurface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.PrimarySurface") as FrameworkElement
            ?? throw new InvalidOperationException("The normal Table action-bar surface is missing before editing.");
        // Cells (0,0) and (1,1) get different fill kinds, and only (1,1) is bold, so switching
        // cells must visibly change the editor's fill and Bold state.
        item.SetTableCellFillStyle(0, 0, TableCellFillKind.Solid, 0xFF315A88, 0xFF315A88);
        item.SetTableCellFillStyle(1, 1, TableCellFillKind.Dots, 0xFF26323F, 0xFFFFC857);
        item.ClearTableCellTextStyle(0, 0);
        item.SetTableCellTextStyle(1, 1, new TableCellTextStyle(
            string.Empty, 0, Bold: true, default, default, TableCellTextAlignment.Left, null));
        // The pen tool is armed first, so entering edit mode has to take selection ownership away
        // from another tool.
        viewModel.PenToolEnabled = true;
        Require(window.Board.BeginContextTableEdit(item),
            "The selected Table did not enter cell-editing mode through BoardCanvas while another tool was armed.");
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        var editorSurface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.CellEditorSurface") as ContentPresenter
            ?? throw new InvalidOperationException("The Table cell editor surface is missing from the bottom action bar.");
        var editorToolbar = FindByAutomationId(window.ToolOptionsBarHost, "Board.TableEditor.Toolbar") as Border
            ?? throw new InvalidOperationException("The Table editor toolbar is not hosted by the bottom action bar.");
        var editorActiveCell = FindByAutomationId(editorToolbar, "Board.TableEditor.ActiveCell") as TextBlock
            ?? throw new InvalidOperationException("The bottom Table editor is missing its active-cell label.");
        var editorFillKind = FindByAutomationId(editorToolbar, "Board.TableEditor.FillKind") as ComboBox
            ?? throw new InvalidOperationException("The bottom Table editor is missing its active-cell fill control.");
        var editorBold = FindByAutomationId(editorToolbar, "Board.TableEditor.TextBold") as ToggleButton
            ?? throw new InvalidOperationException("The bottom Table editor is missing its active-cell Bold control.");
        // The popup comes from a private field, and its open state is checked in the Require
        // below.
        var editPopup = GetOpenTableEditorPopup(window.Board);
        // May be null, which fails the Require rather than throwing here.
        var popupCell = FindByAutomationId(editPopup.Child, "Board.TableEditor.Cell") as TextBox;
        // Requires selection ownership, an editing context, the same toolbar instance in the view
        // model and the presenter, and a hidden normal surface. It also requires the 1-based "R1
        // C1" label with Solid fill and Bold off, and a popup that holds only the cell TextBox and
        // no toolbar.
        Require(viewModel.IsSelectionToolActive
                && viewModel.ToolOptionsBar.Content is SelectionOptionsBarContext
                {
                    IsTableEditing: true
                }
                && ReferenceEquals(viewModel.ActiveTableEditorActionBar?.Content, editorToolbar)
                && ReferenceEquals(editorSurface.Content, editorToolbar)
                && editorSurface.IsVisible
                && editorToolbar.IsVisible
                && editorActiveCell.IsVisible
                && !normalSurface.IsVisible
                && editorActiveCell.Text.Contains("R1 C1", StringComparison.Ordinal)
                && editorFillKind.SelectedItem is ComboBoxItem firstFill
                && firstFill.Tag is TableCellFillKind.Solid
                && editorBold.IsChecked != true
                && editPopup.IsOpen
                && popupCell is not null
                && FindByAutomationId(editPopup.Child, "Board.TableEditor.Toolbar") is null,
            "Table editing did not take Selection ownership and replace the normal bottom-bar surface with the active R1 C1 editor while leaving only the inline cell input on the board.");

        // Zero-based (1,1) is labelled "R2 C2" in the editor.
        ActivateTableEditorCellForSmoke(window.Board, item, 1, 1);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        Require(editorActiveCell.Text.Contains("R2 C2", StringComparison.Ordinal)
                && editorFillKind.SelectedItem is ComboBoxItem { Tag: TableCellFillKind.Dots }
                && editorBold.IsChecked == true,
            "The bottom Table editor did not switch its label, fill, and text state with the active cell.");

        // The frame is rendered before Done is clicked so it captures the editor. Done is found by
        // its text and clicked by raising the Click routed event directly.
        var editingFrame = RenderFrame(root, GetContextChrome(window), outputDirectory, "table-cell-editing");
        (FindVisualDescendants<Button>(editorToolbar)
            .FirstOrDefault(button => string.Equals(button.Content as string, "Done", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The bottom Table editor is missing its Done action."))
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        // The restored surface must be the very instance seen before editing, not a rebuilt one.
        var restoredSurface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.PrimarySurface") as FrameworkElement
            ?? throw new InvalidOperationException("The normal Table surface was not restored after cell editing.");
        // After editing, the editor surface may be removed or merely hidden, and either state
        // passes.
        var restoredEditorSurface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.CellEditorSurface") as FrameworkElement;
        Require(viewModel.ActiveTableEditorActionBar is null
                && viewModel.ToolOptionsBar.Content is SelectionOptionsBarContext
                {
                    IsTableEditing: false
                }
                && restoredSurface.IsVisible
                && ReferenceEquals(restoredSurface, normalSurface)
                && (restoredEditorSurface is null || !restoredEditorSurface.IsVisible)
                && FindByAutomationId(window.ToolOptionsBarHost, "Board.TableEditor.Toolbar") is null,
            "Finishing Table editing did not restore the normal bottom action-bar controls.");
        // The lifecycle checks leave the item selected on its original board with the selection
        // tool active.
        ValidateTableEditorLifecycle(window, root, viewModel, item);
        return editingFrame;
    }

    /// <summary>
    /// Reads the private _tableEditPopup field of BoardCanvas. It throws MissingFieldException if
    /// the field does not exist and InvalidOperationException if its value is not a Popup. It does
    /// not check IsOpen.
    /// </summary>
    private static Popup GetOpenTableEditorPopup(BoardCanvas board)
    {
        var field = typeof(BoardCanvas).GetField("_tableEditPopup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?? throw new MissingFieldException(typeof(BoardCanvas).FullName, "_tableEditPopup");
        return field.GetValue(board) as Popup
            ?? throw new InvalidOperationException("The Table cell editor popup did not open.");
    }

    /// <summary>
    /// Calls the private pointer hit path TryActivateOpenTableCell with the world-space centre of
    /// the target cell.
    /// </summary>
    private static void ActivateTableEditorCellForSmoke(BoardCanvas board, ImageItemViewModel item, int row, int column)
    {
        var method = typeof(BoardCanvas).GetMethod(
            "TryActivateOpenTableCell",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
            binder: null,
            [typeof(ImageItemViewModel), typeof(System.Windows.Point)],
            modifiers: null)
            ?? throw new MissingMethodException(typeof(BoardCanvas).FullName, "TryActivateOpenTableCell");
        // The point assumes equal cell sizes. For example, Left 100, Width 200, two columns and
        // column 1 give 100 + 200 * 1.5 / 2 = 250.
        var bounds = item.WorldBounds;
        var point = new System.Windows.Point(
            bounds.Left + bounds.Width * (column + .5) / item.TableColumnCount,
            bounds.Top + bounds.Height * (row + .5) / item.TableRowCount);
        var accepted = method.Invoke(board, [item, point]);
        // Only a boxed true passes. A false or non-bool result fails with the 1-based row and
        // column.
        Require(accepted is bool activated && activated,
            $"The Table pointer hit path did not activate R{row + 1} C{column + 1}.");
    }

    /// <summary>
    /// Reopens the editor three times and closes it with a different trigger each time: arming a
    /// tool, selecting another object, and opening a new board tab. Each popup is captured before
    /// its trigger so its closed state can be checked.
    /// </summary>
    private static void ValidateTableEditorLifecycle(
        MainWindow window,
        FrameworkElement root,
        MainViewModel viewModel,
        ImageItemViewModel item)
    {
        Require(window.Board.BeginContextTableEdit(item), "The Table editor did not reopen for tool-switch lifecycle coverage.");
        var popup = GetOpenTableEditorPopup(window.Board);
        // Arming the pen should close the popup and switch the bottom bar to the visible Pen tool
        // details.
        viewModel.PenToolEnabled = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        Require(!popup.IsOpen
                && viewModel.ActiveTableEditorActionBar is null
                && viewModel.ToolOptionsBar is { IsVisible: true, ToolId: ToolDetailsId.Pen },
            "Arming another tool did not close the Table editor and restore that tool's bottom action bar.");

        // Returning to the selection tool is needed before selection changes. The Note is added
        // without marking the board dirty, to act as an unrelated selection target.
        viewModel.ActivateSelectionTool();
        var unrelated = Item(
            ImageItemViewModel.BoardObjectKind.Note,
            "Lifecycle selection target");
        viewModel.Board.Add(unrelated, markDirty: false, autoAssignName: true);
        // The table must be the single selection before edit mode is reopened.
        viewModel.Board.ReplaceSelectionWithSingleItem(item);
        Require(window.Board.BeginContextTableEdit(item), "The Table editor did not reopen for selection lifecycle coverage.");
        var selectionPopup = GetOpenTableEditorPopup(window.Board);
        viewModel.Board.ReplaceSelectionWithSingleItem(unrelated);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        Require(!selectionPopup.IsOpen
                && viewModel.ActiveTableEditorActionBar is null
                && FindByAutomationId(window.ToolOptionsBarHost, "Board.TableEditor.Toolbar") is null,
            "Selecting another object did not close the Table editor and remove its bottom action-bar surface.");
        // The table is reselected so the board-switch scenario starts from the same state.
        viewModel.Board.ReplaceSelectionWithSingleItem(item);

        // The original tab is remembered because NewBoardTabCommand makes a new tab active.
        var originalBoard = viewModel.ActiveBoardTab;
        Require(window.Board.BeginContextTableEdit(item), "The Table editor did not reopen for board lifecycle coverage.");
        var boardPopup = GetOpenTableEditorPopup(window.Board);
        viewModel.NewBoardTabCommand.Execute(null);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        Require(!boardPopup.IsOpen
                && viewModel.ActiveTableEditorActionBar is null
                && !ReferenceEquals(viewModel.ActiveBoardTab, originalBoard),
            "Switching boards did not close the old board's Table editor session.");
        // Switching back and reselecting the table leaves the editor state expected by later
        // checks.
        viewModel.ActiveBoardTab = originalBoard!;
        viewModel.ActivateSelectionTool();
        viewModel.Board.ReplaceSelectionWithSingleItem(item);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
    }

    /// <summary>
    /// Each Single call throws if its frame id is missing or repeated. The Table frame's width may
    /// exceed the wider Group or Shape frame by up to 48 px, and its height must match the Group
    /// frame's height within 1 px. For example, Group 520 and Shape 560 allow a Table width of up
    /// to 608.
    /// </summary>
    private static void ValidateCompactTableFootprint(IReadOnlyList<RenderedFrame> frames)
    {
        var table = frames.Single(frame => frame.Id == "table");
        var referenceWidth = Math.Max(frames.Single(frame => frame.Id == "group").Width,
            frames.Single(frame => frame.Id == "shape").Width);
        Require(table.Width <= referenceWidth + CompactTableFootprintSlack
                && Math.Abs(table.Height - frames.Single(frame => frame.Id == "group").Height) <= 1,
            $"Collapsed Table did not approach the compact Group/Shape footprint " +
            $"(table={table.Width}x{table.Height}, references={referenceWidth}px wide).");
    }
}
