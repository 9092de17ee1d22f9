/*
 * Runs smoke checks on the Arrow context of the action bar: the collapsed Style, Size and Colour
 * row, the line-style dropdown, the expanded two-row layout, and responsive sizing at several
 * window sizes and UI scales. Each method finds controls by automation id under
 * window.ToolOptionsBarHost, measures their bounds with BoundsIn and passes each condition and its
 * failure message to Require. Where a control is changed, the method waits for the dispatcher to
 * go idle and then confirms that the selected BoardLinkViewModel picked up the value.
 * ValidateArrowStyleMenu closes its dropdown before returning. ValidateExpandedArrow switches the
 * bar to expanded, then calls ValidateResponsiveExpandedArrow, which restores the window size and
 * UI scale in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Public switch text that names this harness on the command line.
    /// </summary>
    public const string CommandLineSwitch = "--context-bar-visual-smoke";

    /// <summary>
    /// Checks the collapsed Arrow row. Zipping the controls with themselves shifted by one compares
    /// each pair of neighbours, so the three controls give two checks that their left edges
    /// strictly increase: Style, then Size, then Colour.
    /// </summary>
    private static void ValidateCompactArrow(MainWindow window, BoardLinkViewModel link)
    {
        FrameworkElement[] controls = new[] { "ContextBar.Arrow.Style", "ContextBar.Arrow.Size", "ContextBar.Arrow.Colour" }
            .Select(id => FindByAutomationId(window.ToolOptionsBarHost, id) as FrameworkElement
                ?? throw new InvalidOperationException($"The compact Arrow context is missing '{id}'."))
            .ToArray();
        Require(
            controls.All(control => ActionBarSmokeMetrics.IsCompactControl(control)) &&
            controls.Zip(controls.Skip(1), (left, right) => BoundsIn(left, window.ToolOptionsBarHost).Left < BoundsIn(right, window.ToolOptionsBarHost).Left).All(ordered => ordered),
            "The compact Arrow context is not one Text-style Style, Size, Colour row.");
        Require((FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.Style.Label") as FrameworkElement)?.IsVisible == true,
            "The compact Arrow line-style menu lost its concise Style label.");
        // The pattern also passes when an id is not found or is not a FrameworkElement. Absent
        // controls count the same as hidden ones.
        Require(new[]
            {
                "ContextBar.Arrow.PathExpandedSurface", "ContextBar.Arrow.ExpandedSurface",
                "ContextBar.Arrow.Path", "ContextBar.Arrow.Tip"
            }
            .All(id => FindByAutomationId(window.ToolOptionsBarHost, id) is not FrameworkElement { IsVisible: true }),
            "Advanced Arrow path or tip controls still clutter the collapsed row.");

        // These casts depend on the id order used to build controls above, with Style at index 0
        // and Size at index 1. A control of a different type throws InvalidCastException here.
        EditorComboBox style = (EditorComboBox)controls[0];
        EditorScrubBox size = (EditorScrubBox)controls[1];
        // Index 4 is the fifth menu entry, and the check below expects it to map to Checker.
        // Reordering the menu items breaks this step.
        style.SelectedIndex = 4;
        size.Value = 4.5;
        // Waiting for the dispatcher lets the bindings push the new values into the link before it
        // is read.
        WaitForDispatcherIdle(window.Dispatcher);
        Require(link.LinePattern == BoardLinkViewModel.ArrowLinePattern.Checker &&
                Math.Abs(link.StrokeWidthPx - 4.5) <= 0.001,
            "The compact Arrow Style or Size control did not update the selected connection.");
    }

    /// <summary>
    /// Single throws if the "text" or "arrow" frame is missing or appears twice. The arrow frame
    /// may be narrower than Text but must match its height within 1 pixel.
    /// </summary>
    private static void ValidateCompactArrowFootprint(IReadOnlyList<RenderedFrame> frames)
    {
        RenderedFrame text = frames.Single(frame => frame.Id == "text");
        RenderedFrame arrow = frames.Single(frame => frame.Id == "arrow");
        Require(arrow.Width <= text.Width && Math.Abs(arrow.Height - text.Height) <= 1,
            $"Collapsed Arrow did not match Text's compact footprint " +
            $"(arrow={arrow.Width}x{arrow.Height}, " +
            $"text={text.Width}x{text.Height}).");
    }

    private static RenderedFrame ValidateArrowStyleMenu(MainWindow window, FrameworkElement root, string outputDirectory)
    {
        EditorComboBox style = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.Style") as EditorComboBox
            ?? throw new InvalidOperationException("The compact Arrow line-style menu is missing.");
        // ComboBoxItem entries contribute their Content text and other items their ToString().
        // Null becomes an empty string, so a null entry fails the name checks and does not throw.
        string[] labels = style.Items
            .Cast<object>()
            .Select(item => item is ComboBoxItem comboBoxItem
                ? comboBoxItem.Content?.ToString() ?? string.Empty
                : item?.ToString() ?? string.Empty)
            .ToArray();
        // Requires exactly five entries with case-insensitive names. For the dash-dot entry,
        // hyphens and spaces are removed first, so "Dash-dot" becomes "Dashdot", which matches
        // "DashDot" ignoring case, and "Dash dot" passes the same way.
        Require(labels.Length == 5 && labels.Contains("Solid", StringComparer.OrdinalIgnoreCase) &&
                labels.Contains("Dashed", StringComparer.OrdinalIgnoreCase) &&
                labels.Contains("Dotted", StringComparer.OrdinalIgnoreCase) &&
                labels.Contains("Checker", StringComparer.OrdinalIgnoreCase) &&
                labels.Any(label => label.Replace("-", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal)
                    .Equals("DashDot", StringComparison.OrdinalIgnoreCase)),
            "The Arrow Style dropdown did not expose Solid, Dashed, Dotted, Dash-dot, and Checker lines.");

        style.IsDropDownOpen = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        // ApplyTemplate makes sure the template parts exist before FindName looks up the popup and
        // its chrome.
        style.ApplyTemplate();
        Popup? popup = style.Template.FindName("PART_Popup", style) as Popup;
        EditorPopupChrome? chrome = style.Template.FindName("PopupChrome", style) as EditorPopupChrome;
        // The popup must be open, placed above the control (PlacementMode.Top) and hold a
        // FrameworkElement child. That pattern also guarantees popup is not null for the cast
        // passed to RenderDetachedFrame.
        Require(style.UseActionBarPopupPlacement && popup is { IsOpen: true, Placement: PlacementMode.Top, Child: FrameworkElement } && chrome is not null,
            "The compact Arrow Style dropdown did not use the shared action-bar popup system.");
        ValidateActionBarPopupGeometry(chrome, style, "Arrow style");
        // Popup content is hosted outside the main window's visual tree, so its child is rendered
        // on its own and not through root.
        RenderedFrame frame = RenderDetachedFrame((FrameworkElement)popup.Child, outputDirectory, "arrow-style-menu");
        // Closing the dropdown here leaves the bar without an open popup for the checks that
        // follow.
        style.IsDropDownOpen = false;
        WaitForDispatcherIdle(window.Dispatcher);
        return frame;
    }

    /// <summary>
    /// Expands the Arrow context by setting the toggle's IsChecked directly, then checks the
    /// two-row layout. It also assigns responsiveGeometry from the responsive probe.
    /// </summary>
    private static RenderedFrame ValidateExpandedArrow(
        MainWindow window,
        FrameworkElement root,
        BoardLinkViewModel link,
        string outputDirectory,
        out IReadOnlyList<ArrowResponsiveGeometry> responsiveGeometry)
    {
        (FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand") as ToggleButton
            ?? throw new InvalidOperationException("The Arrow context expand control is missing.")).IsChecked = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);

        Border expandedSurface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.MoreSettings") as Border
            ?? throw new InvalidOperationException("Expanded Arrow settings are missing their continuation surface.");
        FrameworkElement primarySurface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.PrimarySurface") as FrameworkElement
            ?? throw new InvalidOperationException("Expanded Arrow settings are missing their primary controls.");
        FrameworkElement pathSurface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.PathExpandedSurface") as FrameworkElement
            ?? throw new InvalidOperationException("Expanded Arrow settings are missing their first-row path controls.");
        FrameworkElement flatContinuationSurface = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.ExpandedSurface") as FrameworkElement
            ?? throw new InvalidOperationException("Expanded Arrow settings are missing their flat continuation row.");
        EditorScrubBox size = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.Size") as EditorScrubBox
            ?? throw new InvalidOperationException("The compact Arrow size field is missing.");
        EditorComboBox style = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.Style") as EditorComboBox
            ?? throw new InvalidOperationException("The compact Arrow line-style field is missing.");
        EditorComboBox path = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.Path") as EditorComboBox
            ?? throw new InvalidOperationException("Expanded Arrow settings are missing Path.");
        EditorComboBox tip = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.Tip") as EditorComboBox
            ?? throw new InvalidOperationException("Expanded Arrow settings are missing Tip.");
        ScrollViewer detailsScroll = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.DetailsScroll") as ScrollViewer
            ?? throw new InvalidOperationException("Expanded Arrow settings are missing their adaptive details viewport.");
        // All bounds below are measured in the action-bar chrome's coordinates, so rows and gaps
        // compare within one frame.
        FrameworkElement chrome = GetContextChrome(window);
        Rect sizeBounds = BoundsIn(size, chrome);
        Rect pathBounds = BoundsIn(pathSurface, chrome);
        Rect pathControlBounds = BoundsIn(path, chrome);
        Rect continuationBounds = BoundsIn(flatContinuationSurface, chrome);
        Rect tipBounds = BoundsIn(tip, chrome);
        // Path must share the first row with Size: their vertical centres differ by at most 2 px.
        // For example, Size at top 10 with height 24 and Path at top 11 with height 22 both centre
        // on 22. Tip must centre on the continuation row. The path row must end above that row,
        // the gap below Size must be at most 8 px, and the chrome at most 90 px tall. Nothing may
        // scroll, and no detail views or inspector sections may be visible.
        Require(primarySurface.IsVisible && pathSurface.IsVisible && flatContinuationSurface.IsVisible &&
                ActionBarSmokeMetrics.IsSingleRow(pathSurface) &&
                ActionBarSmokeMetrics.IsSingleRow(flatContinuationSurface) &&
                expandedSurface.BorderThickness.Top == 0 &&
                Math.Abs(pathControlBounds.Top + pathControlBounds.Height * 0.5 - sizeBounds.Top - sizeBounds.Height * 0.5) <= 2.0 &&
                Math.Abs(tipBounds.Top + tipBounds.Height * 0.5 - continuationBounds.Top - continuationBounds.Height * 0.5) <= 2.0 &&
                pathBounds.Bottom <= continuationBounds.Top &&
                continuationBounds.Top - sizeBounds.Bottom <= 8.0 &&
                chrome.ActualHeight <= 90.0 &&
                detailsScroll is { ScrollableWidth: <= 0.5, ScrollableHeight: <= 0.5 } &&
                FindVisualDescendants<LinkDetailsView>(window.ToolOptionsBarHost).All(view => !view.IsVisible) &&
                FindVisualDescendants<InspectorSection>(window.ToolOptionsBarHost).All(section => !section.IsVisible),
            "Expanded Arrow did not distribute controls across two flat rows, or retained cards, scrolling, or excessive chrome.");
        Require(new FrameworkElement[] { style, size, path, tip }
                    .All(control => ActionBarSmokeMetrics.IsCompactControl(control)),
            "Expanded Arrow controls did not inherit the Text action bar's compact control metrics.");

        // Index mapping checked below: Style 3 is DashDot, Path 2 is Elbow, Tip 1 is None.
        // Reordering any of these menus breaks the check.
        style.SelectedIndex = 3;
        size.Value = 6.5;
        path.SelectedIndex = 2;
        tip.SelectedIndex = 1;
        WaitForDispatcherIdle(window.Dispatcher);
        Require(link.LinePattern == BoardLinkViewModel.ArrowLinePattern.DashDot &&
                Math.Abs(link.StrokeWidthPx - 6.5) <= 0.001 && link.Style == BoardLinkViewModel.ArrowStyle.Elbow &&
                link.TipStyle == BoardLinkViewModel.ArrowTipStyle.None,
            "Expanded Arrow controls did not update the selected connection's persisted style settings.");
        // The expanded frame is rendered before the responsive probe, because the probe resizes
        // the window and changes the scale while it runs.
        RenderedFrame expandedFrame = RenderFrame(root, chrome, outputDirectory, "arrow-expanded");
        responsiveGeometry = ValidateResponsiveExpandedArrow(window, root, outputDirectory);
        return expandedFrame;
    }

    /// <summary>
    /// Samples two viewports times three scales, six layouts in all. Each sample checks for
    /// scrolling, escape from the viewport, clipping, overlap and the chrome width, then records
    /// one geometry entry and renders one frame.
    /// </summary>
    private static IReadOnlyList<ArrowResponsiveGeometry> ValidateResponsiveExpandedArrow(
        MainWindow window,
        FrameworkElement root,
        string outputDirectory)
    {
        // The current scale and window size are captured so the finally block can put them back.
        double originalScale = UiScaleService.Instance.UiScale;
        double originalWidth = window.Width;
        double originalHeight = window.Height;
        // The narrow viewport uses the window's minimum size, which is the tightest layout the
        // window allows.
        List<ArrowResponsiveGeometry> geometry = [];
        (string Name, double Width, double Height)[] viewports =
        [
            ("wide", originalWidth, originalHeight),
            ("narrow", window.MinWidth, window.MinHeight)
        ];

        try
        {
            foreach ((string viewportName, double viewportWidth, double viewportHeight) in viewports)
            {
                window.Width = viewportWidth;
                window.Height = viewportHeight;

                foreach (double scale in new[] { 0.75, 1.0, 1.5 })
                {
                    // persist: false changes the scale only for this run and does not save it as a
                    // setting.
                    UiScaleService.Instance.SetUiScale(scale, persist: false);
                    WaitForDispatcherIdle(window.Dispatcher);
                    Layout(root);

                    FrameworkElement viewportOverlay = window.FindName("ViewportOverlayHost") as FrameworkElement
                        ?? throw new InvalidOperationException("The responsive Arrow probe could not find the viewport overlay.");
                    Border chrome = GetContextChrome(window) as Border
                        ?? throw new InvalidOperationException("The responsive Arrow probe could not find the action-bar chrome.");
                    SelectionOptionsBarView selectionView = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Selection") as SelectionOptionsBarView
                        ?? throw new InvalidOperationException("The responsive Arrow probe could not find the selection surface.");
                    Grid selectionLayout = selectionView.Content as Grid
                        ?? throw new InvalidOperationException("The responsive Arrow probe could not inspect the selection layout.");
                    FrameworkElement primarySurface = FindByAutomationId(selectionView, "ContextBar.Arrow.PrimarySurface") as FrameworkElement
                        ?? throw new InvalidOperationException("The responsive Arrow probe could not find the primary controls.");
                    FrameworkElement expandedSurface = FindByAutomationId(selectionView, "ContextBar.Arrow.ExpandedSurface") as FrameworkElement
                        ?? throw new InvalidOperationException("The responsive Arrow probe could not find the continuation controls.");
                    ScrollViewer detailsScroll = FindByAutomationId(selectionView, "ContextBar.DetailsScroll") as ScrollViewer
                        ?? throw new InvalidOperationException("The responsive Arrow probe could not find the adaptive details viewport.");

                    // Width the bar may use: the overlay width minus the host's left and right
                    // margins, floored at zero. For example, 800 - 12 - 12 = 776.
                    double availableWidth = Math.Max(
                        0,
                        viewportOverlay.ActualWidth -
                        window.ToolOptionsBarHost.Margin.Left -
                        window.ToolOptionsBarHost.Margin.Right);
                    Rect chromeBounds = BoundsIn(chrome, viewportOverlay);
                    // A NaN Width means the details viewport is auto-sized and has no fixed width.
                    Require(double.IsNaN(detailsScroll.Width) &&
                            detailsScroll.ScrollableWidth <= 0.5 &&
                            detailsScroll.ScrollableHeight <= 0.5,
                        $"Arrow responsive sizing introduced a fixed width or scrolling at {viewportName} {scale:0.##}x.");
                    // The chrome must fit inside the available width and stay between the host
                    // margins, with 1.5 px allowed for rounding.
                    Require(chrome.ActualWidth <= availableWidth + 1.5 &&
                            chromeBounds.Left >= window.ToolOptionsBarHost.Margin.Left - 1.5 &&
                            chromeBounds.Right <= viewportOverlay.ActualWidth - window.ToolOptionsBarHost.Margin.Right + 1.5,
                        $"Arrow action-bar chrome escaped the available viewport at {viewportName} {scale:0.##}x.");

                    // The Expand toggle is included so it is also checked for clipping and
                    // overlap.
                    string[] controlIds =
                    [
                        "ContextBar.Arrow.Style", "ContextBar.Arrow.Size", "ContextBar.Arrow.Colour",
                        "ContextBar.Arrow.Path", "ContextBar.Arrow.Tip", "ContextBar.Expand"
                    ];
                    FrameworkElement[] controls = controlIds
                        .Select(id => FindByAutomationId(window.ToolOptionsBarHost, id) as FrameworkElement
                            ?? throw new InvalidOperationException($"Responsive Arrow sizing lost '{id}'."))
                        .ToArray();
                    (string Id, Rect Bounds, bool Visible)[] clippedControls = controlIds.Zip(
                            controls,
                            (id, control) =>
                            {
                                Rect boundsInChrome = BoundsIn(control, chrome);
                                // A control counts as visible only if it is shown, has a non-zero
                                // size and lies inside the chrome within 1.5 px on every side.
                                bool visible = control.IsVisible &&
                                               control.ActualWidth > 0 && control.ActualHeight > 0 &&
                                               boundsInChrome.Left >= -1.5 && boundsInChrome.Top >= -1.5 &&
                                               boundsInChrome.Right <= chrome.ActualWidth + 1.5 &&
                                               boundsInChrome.Bottom <= chrome.ActualHeight + 1.5;
                                return (Id: id, Bounds: boundsInChrome, Visible: visible);
                            })
                        .Where(result => !result.Visible)
                        .ToArray();
                    // The failure message lists each clipped control with its bounds in chrome
                    // coordinates.
                    Require(clippedControls.Length == 0,
                        $"Arrow controls clipped or disappeared at {viewportName} {scale:0.##}x: " +
                        string.Join(", ", clippedControls.Select(result => $"{result.Id}={result.Bounds.Left:0.#},{result.Bounds.Top:0.#},{result.Bounds.Width:0.#}x{result.Bounds.Height:0.#}")));

                    var controlBounds = controlIds.Zip(controls, (id, control) => (Id: id, Bounds: BoundsIn(control, chrome))).ToArray();
                    // Builds every unordered pair of controls, 15 pairs for six controls. An
                    // intersection wider and taller than 1.5 px counts as overlap, so controls
                    // that only touch or overlap by rounding pass.
                    var overlappingControls = controlBounds.SelectMany(
                            (left, index) => controlBounds.Skip(index + 1).Select(right => (Left: left, Right: right)))
                        .Select(pair =>
                        {
                            Rect intersection = Rect.Intersect(pair.Left.Bounds, pair.Right.Bounds);
                            return (Left: pair.Left.Id, Right: pair.Right.Id, Bounds: intersection);
                        })
                        .Where(pair => !pair.Bounds.IsEmpty && pair.Bounds.Width > 1.5 && pair.Bounds.Height > 1.5)
                        .ToArray();
                    Require(overlappingControls.Length == 0,
                        $"Arrow controls overlapped at {viewportName} {scale:0.##}x: " +
                        string.Join(", ", overlappingControls.Select(pair => pair.Left + "/" + pair.Right)));

                    ColumnDefinitionCollection columns = selectionLayout.ColumnDefinitions;
                    // Expected width of the first row's selection layout: the primary surface's
                    // desired width plus the actual widths of columns 1 and 2. The Grid must have
                    // at least three columns, or the indexer throws.
                    double expectedSelectionWidth = primarySurface.DesiredSize.Width + columns[1].ActualWidth + columns[2].ActualWidth;
                    double chromeHorizontalChrome = chrome.Padding.Left + chrome.Padding.Right +
                                                     chrome.BorderThickness.Left + chrome.BorderThickness.Right;
                    // Space in front of the selection view, measured from the inside edge of the
                    // chrome's border and padding.
                    double leadingWidth = Math.Max(0, BoundsIn(selectionView, chrome).Left - chrome.Padding.Left - chrome.BorderThickness.Left);
                    // The natural width is the wider of the first row and the continuation row,
                    // plus horizontal padding and border. It is then capped at the available
                    // width. For example, with a leading width of 0, a selection width of 500, a
                    // continuation of 420 and 16 of chrome, the natural width is 516. With 480
                    // available, the expected width is 480, within 3 px.
                    double expectedNaturalWidth = Math.Max(leadingWidth + expectedSelectionWidth, expandedSurface.DesiredSize.Width) + chromeHorizontalChrome;
                    double expectedChromeWidth = Math.Min(expectedNaturalWidth, availableWidth);
                    Require(Math.Abs(chrome.ActualWidth - expectedChromeWidth) <= 3,
                        $"Arrow chrome did not hug its intrinsic content or viewport cap at {viewportName} {scale:0.##}x " +
                        $"(actual={chrome.ActualWidth:0.##}, expected={expectedChromeWidth:0.##}).");
                    // The record keeps the measured and expected widths and the row counts of both
                    // surfaces for this viewport and scale.
                    geometry.Add(new ArrowResponsiveGeometry(
                        scale,
                        viewportName,
                        viewportWidth,
                        viewportOverlay.ActualWidth,
                        availableWidth,
                        chrome.ActualWidth,
                        expectedNaturalWidth,
                        ActionBarSmokeMetrics.RowCount(primarySurface),
                        ActionBarSmokeMetrics.RowCount(expandedSurface)));
                    // Dots in the scale become dashes in the frame name. For example, scale 1.5 on
                    // the narrow viewport gives "arrow-expanded-narrow-1-5", and 1.0 formats as
                    // "1".
                    RenderDetachedFrame(
                        chrome,
                        outputDirectory,
                        $"arrow-expanded-{viewportName}-{scale:0.##}".Replace('.', '-'));
                }
            }
        }
        finally
        {
            // Runs even when a check fails, so the window size and UI scale return to their values
            // from before the probe.
            window.Width = originalWidth;
            window.Height = originalHeight;
            UiScaleService.Instance.SetUiScale(originalScale, persist: false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
        }

        return geometry;
    }
}
