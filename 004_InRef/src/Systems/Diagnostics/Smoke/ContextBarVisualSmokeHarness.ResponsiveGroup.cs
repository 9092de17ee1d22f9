/*
 * Checks the Group context bar's expanded layout at two window sizes and three UI scales, so that
 * it stays inside the viewport and sizes to its content. Each pass resizes the window, applies a
 * scale, waits for the dispatcher and forces layout. It then finds the viewport, the chrome
 * border, the selection view and the Group surfaces, and requires no scrolling, no clipped or
 * overlapping controls, and a chrome width that matches its content or the viewport cap. Each
 * passing pass is recorded and rendered to the output directory, and the window's original size
 * and scale are restored afterwards.
 */
using InRef.Controls;
using InRef.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using Color = System.Windows.Media.Color;
using Binding = System.Windows.Data.Binding;
using RelativeSource = System.Windows.Data.RelativeSource;
using UIElement = System.Windows.UIElement;
using FrameworkElement = System.Windows.FrameworkElement;
using Rectangle = System.Windows.Shapes.Rectangle;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using DpiDependencyPropertyChangedEventArgs = System.Windows.DpiChangedEventArgs;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Runs the six passes (two window profiles times three scales) and returns one geometry record
    /// per pass. A lookup that finds nothing throws InvalidOperationException, which leaves the
    /// loops early but still runs the restore block.
    /// </summary>
    private static IReadOnlyList<GroupResponsiveGeometry> ValidateResponsiveExpandedGroup(
        MainWindow window,
        FrameworkElement root,
        string outputDirectory)
    {
        // The starting scale and size are captured so the finally block can put the window back as
        // it was.
        var uiScale = UiScaleService.Instance.UiScale;
        var originalWidth = window.Width;
        var originalHeight = window.Height;
        var results = new List<GroupResponsiveGeometry>();
        // The "wide" profile keeps the window's current size, and "narrow" shrinks it to its
        // declared minimum width and height.
        var windowSizes = new[]
        {
            ("wide", originalWidth, originalHeight),
            ("narrow", window.MinWidth, window.MinHeight)
        };
        try
        {
            foreach (var (windowProfile, width, height) in windowSizes)
            {
                // The size is set once per profile, before the scale loop, so all three scales are
                // measured at the same window size.
                window.Width = width;
                window.Height = height;
                foreach (var scale in new[] { 0.75, 1.0, 1.5 })
                {
                    UiScaleService.Instance.SetUiScale(scale, false);
                    // Waiting for the dispatcher to go idle and then forcing layout makes
                    // ActualWidth and DesiredSize reflect the new scale before anything is
                    // measured.
                    WaitForDispatcherIdle(window.Dispatcher);
                    Layout(root);
                    // Each element is looked up again on every pass and throws at once if absent,
                    // so a failure names the missing piece instead of surfacing later as a null
                    // reference.
                    var viewport = window.FindName("ViewportOverlayHost") as FrameworkElement ??
                        throw new InvalidOperationException(
                            "The responsive Group probe could not find the viewport overlay.");

                    var chrome = GetContextChrome(window) as Border ??
                        throw new InvalidOperationException(
                            "The responsive Group probe could not find the action-bar chrome.");
                    var selection = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Selection") as SelectionOptionsBarView ??
                        throw new InvalidOperationException(
                            "The responsive Group probe could not find the selection surface.");
                    var layout = selection.Content as Grid ??
                        throw new InvalidOperationException(
                            "The responsive Group probe could not inspect the selection layout.");
                    var primary = FindByAutomationId(selection, "ContextBar.Group.PrimarySurface") as FrameworkElement ??
                        throw new InvalidOperationException(
                            "The responsive Group probe could not find the primary Group controls.");
                    var expanded = FindByAutomationId(selection, "ContextBar.Group.ExpandedSurface") as FrameworkElement ??
                        throw new InvalidOperationException(
                            "The responsive Group probe could not find the expanded Group controls.");
                    var scroll = FindByAutomationId(selection, "ContextBar.DetailsScroll") as ScrollViewer ??
                        throw new InvalidOperationException(
                            "The responsive Group probe could not find the adaptive details viewport.");

                    const double availableLeft = 0;
                    // Available width is the viewport width minus the tool-options host's left and
                    // right margins, floored at zero; for example 1200 - 16 - 16 = 1168.
                    var availableWidth = Math.Max(
                        availableLeft,
                        viewport.ActualWidth - window.ToolOptionsBarHost.Margin.Left -
                        window.ToolOptionsBarHost.Margin.Right);
                    var chromeBounds = BoundsIn(chrome, viewport);
                    // A NaN Width means the details viewport is auto-sized, and scrollable extents
                    // of at most 0.5 mean its content fits with no scrolling.
                    Require(
                        double.IsNaN(scroll.Width) &&
                        scroll.ScrollableWidth <= 0.5 &&
                        scroll.ScrollableHeight <= 0.5,
                        $"Group responsive sizing introduced a fixed width or scrolling at {windowProfile} {scale:0.##}x.");
                    // The chrome must fit between the host margins, with 1.5 units of slack on
                    // each bound for layout rounding.
                    Require(
                        chrome.ActualWidth <= availableWidth + 1.5 &&
                        chromeBounds.Left >= window.ToolOptionsBarHost.Margin.Left - 1.5 &&
                        chromeBounds.Right <= viewport.ActualWidth -
                            window.ToolOptionsBarHost.Margin.Right + 1.5,
                        $"Group action-bar chrome escaped the available viewport at {windowProfile} {scale:0.##}x.");

                    var ids = new[]
                    {
                        "ContextBar.Group.Shape", "ContextBar.Group.Size",
                        "ContextBar.Group.Colour", "ContextBar.Group.Title",
                        "ContextBar.Group.AutoArrange", "ContextBar.Group.Pattern",
                        "ContextBar.Group.Spacing", "ContextBar.Group.Segmentation",
                        "ContextBar.Group.Segmentation.Style",
                        "ContextBar.Group.Segmentation.Colour",
                        "ContextBar.Group.Segmentation.Size", "ContextBar.Expand"
                    };
                    // All twelve ids must resolve, and a missing one throws with its id in the
                    // message.
                    var controls = ids.Select(id =>
                        FindByAutomationId(window.ToolOptionsBarHost, id) as FrameworkElement ??
                        throw new InvalidOperationException(
                            $"Responsive Group sizing lost '{id}'.")).ToArray();
                    // Bounds are taken relative to the chrome, so (0,0) is its top-left corner. A
                    // control counts as inside only if it is visible, has non-zero size and stays
                    // within the chrome with 1.5 units of slack.
                    var clipped = ids.Zip(controls, (id, control) =>
                    {
                        var bounds = BoundsIn(control, chrome);
                        var inside = control.IsVisible &&
                                     control.ActualWidth > 0 &&
                                     control.ActualHeight > 0 &&
                                     bounds.Left >= -1.5 &&
                                     bounds.Top >= -1.5 &&
                                     bounds.Right <= chrome.ActualWidth + 1.5 &&
                                     bounds.Bottom <= chrome.ActualHeight + 1.5;
                        return (Id: id, Bounds: bounds, Inside: inside);
                    }).Where(result => !result.Inside).ToArray();
                    Require(
                        clipped.Length == 0,
                        $"Group controls clipped or disappeared at {windowProfile} {scale:0.##}x: " +
                        string.Join(", ", clipped.Select(result =>
                            $"{result.Id}={result.Bounds.Left:0.#},{result.Bounds.Top:0.#}," +
                            $"{result.Bounds.Width:0.#}x{result.Bounds.Height:0.#}")));
                    var controlBounds = ids.Zip(
                        controls,
                        (id, control) => (Id: id, Bounds: BoundsIn(control, chrome))).ToArray();
                    // Each control is paired only with the controls after it, so the twelve ids
                    // give 66 pairs and each pair is checked once. An overlap fails only if it is
                    // wider and taller than 1.5 units, so shared edges pass.
                    var overlaps = controlBounds.SelectMany(
                        (left, index) => controlBounds.Skip(index + 1).Select(right =>
                            (Left: left, Right: right)))
                        .Select(pair =>
                        {
                            var overlap = Rect.Intersect(pair.Left.Bounds, pair.Right.Bounds);
                            return (
                                First: pair.Left.Id,
                                Second: pair.Right.Id,
                                Overlap: overlap);
                        })
                        .Where(pair => !pair.Overlap.IsEmpty &&
                                       pair.Overlap.Width > 1.5 &&
                                       pair.Overlap.Height > 1.5).ToArray();
                    Require(
                        overlaps.Length == 0,
                        $"Group controls overlapped at {windowProfile} {scale:0.##}x: " +
                        string.Join(", ", overlaps.Select(pair =>
                            $"{pair.First}/{pair.Second}")));

                    // The primary width is the primary surface's desired width plus the actual
                    // widths of grid columns 1 and 2.
                    var columns = layout.ColumnDefinitions;
                    var primaryWidth =
                        primary.DesiredSize.Width +
                        columns[1].ActualWidth +
                        columns[2].ActualWidth;
                    // The horizontal inset is the chrome's padding plus its border thickness on
                    // both sides.
                    var horizontalInset =
                        chrome.Padding.Left + chrome.Padding.Right +
                        chrome.BorderThickness.Left + chrome.BorderThickness.Right;
                    const double fixedContentWidth = 0;
                    var selectionBounds = BoundsIn(selection, chrome);
                    // The content offset is the selection view's distance from the chrome's inner
                    // left edge, floored at zero.
                    var contentOffset = Math.Max(
                        fixedContentWidth,
                        selectionBounds.Left - chrome.Padding.Left - chrome.BorderThickness.Left);
                    var contentWidth = contentOffset + primaryWidth;
                    // Worked example: offset 8 plus primary 400 gives 408. With an expanded
                    // desired width of 450 the larger is 450, and an inset of 20 makes 470. With
                    // 1168 available the expected width is 470, but with only 300 available it
                    // would be 300.
                    var desiredWidth =
                        Math.Max(contentWidth, expanded.DesiredSize.Width) +
                        horizontalInset;
                    var expectedWidth = Math.Min(desiredWidth, availableWidth);
                    // A 3-unit tolerance allows for rounding, and the failure message lists the
                    // column, surface and offset figures needed to trace a mismatch.
                    Require(
                        Math.Abs(chrome.ActualWidth - expectedWidth) <= 3,
                        $"Group chrome did not hug its intrinsic content or viewport cap at {windowProfile} {scale:0.##}x " +
                        $"(actual={chrome.ActualWidth:0.##}, expected={expectedWidth:0.##}, " +
                        $"primary desired/actual={primary.DesiredSize.Width:0.##}/{primary.ActualWidth:0.##}, " +
                        $"expanded desired/actual={expanded.DesiredSize.Width:0.##}/{expanded.ActualWidth:0.##}, " +
                        $"columns={columns[0].ActualWidth:0.##}/{columns[1].ActualWidth:0.##}/{columns[2].ActualWidth:0.##}, " +
                        $"content offset={contentOffset:0.##}, margin={window.ToolOptionsBarHost.FullBarContentMargin.Left:0.##}).");
                    // Row counts for both surfaces are recorded with the widths, so callers can
                    // compare wrapping across scales and profiles.
                    results.Add(new GroupResponsiveGeometry(
                        scale,
                        windowProfile,
                        width,
                        viewport.ActualWidth,
                        availableWidth,
                        chrome.ActualWidth,
                        desiredWidth,
                        ActionBarSmokeMetrics.RowCount(primary),
                        ActionBarSmokeMetrics.RowCount(expanded)));
                    // Dots in the name are replaced, so scale 0.75 at the narrow profile becomes
                    // "group-expanded-narrow-0-75", and scale 1.0 formats as
                    // "group-expanded-wide-1".
                    RenderDetachedFrame(
                        chrome,
                        outputDirectory,
                        $"group-expanded-{windowProfile}-{scale:0.##}".Replace('.', '-'));
                }
            }
        }
        finally
        {
            // The restore runs whether the passes succeed or throw, and it repeats the idle wait
            // and layout so later probes start from settled geometry.
            window.Width = originalWidth;
            window.Height = originalHeight;
            UiScaleService.Instance.SetUiScale(uiScale, false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
        }
        // Results are returned only when every pass completed without throwing.
        return results;
    }
}
