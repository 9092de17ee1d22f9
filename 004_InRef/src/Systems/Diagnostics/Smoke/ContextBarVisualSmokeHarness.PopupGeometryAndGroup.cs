/*
 * Checks WPF action-bar popups and the Group context bar during a smoke run. Popup chrome is
 * measured in screen coordinates against its target and the action bar, and compared field by
 * field with a reference popup. The Group context is driven through its compact and expanded
 * states: values are written into its controls, the dispatcher is drained, and the selected item's
 * view model is read back. Each check passes a condition and a message to Require, while missing
 * elements throw InvalidOperationException directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using InRef.Controls;
using InRef.ViewModels;
using InRef.Code.Systems.Inspector.Presentation;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Measures the popup against its target and the action bar, then checks scale, vertical
    /// clearance, centring and fixed chrome styling. Returns the measured gap and horizontal centre
    /// offset so the caller can compare popups with each other.
    /// </summary>
    private static ActionBarPopupGeometry ValidateActionBarPopupGeometry(FrameworkElement popupChrome, FrameworkElement target, string label)
    {
        if (popupChrome is not EditorPopupChrome chrome)
            throw new InvalidOperationException(label + " did not use the shared editor popup chrome.");
        var popup = chrome.Surface ?? throw new InvalidOperationException(label + " did not expose the shared popup surface.");
        var anchorTail = chrome.AnchorTail;
        // Sizes above one unit and visibility are required first, because PointToScreen needs an
        // arranged visual connected to a presentation source before any of the measurements below
        // mean anything.
        Require(popup.IsVisible && chrome.IsVisible && target.IsVisible && popup.ActualWidth > 1.0 && popup.ActualHeight > 1.0 &&
            target.ActualWidth > 1.0 && target.ActualHeight > 1.0, label + " popup or its action-bar target was not visibly arranged for geometry validation.");
        if (Window.GetWindow(target) is not MainWindow main)
            throw new InvalidOperationException(label + " target was not connected to MainWindow.");
        var actionBar = GetContextChrome(main);
        // All positions are converted to screen coordinates so the popup, its chrome, the target
        // and the action bar can be compared even though they live in different visual trees.
        var popupBottom = popup.PointToScreen(new Point(0, popup.ActualHeight)).Y;
        var chromeBottom = chrome.PointToScreen(new Point(0, chrome.ActualHeight)).Y;
        var actionBarTop = actionBar.PointToScreen(new Point()).Y;
        var popupCenter = popup.PointToScreen(new Point(popup.ActualWidth / 2.0, 0)).X;
        var targetCenter = target.PointToScreen(new Point(target.ActualWidth / 2.0, 0)).X;
        // Screen pixels per layout unit along X for the target, measured over 10000 units so
        // rounding has little effect. For example, at 150% scaling 10000 units span 15000 pixels,
        // giving 1.5.
        var delta = target.PointToScreen(new Point(10000.0, 0)).X - target.PointToScreen(new Point()).X;
        delta /= 10000.0;
        var popupWidth = chrome.PointToScreen(new Point(chrome.ActualWidth, 0)).X - chrome.PointToScreen(new Point()).X;
        // The chrome's on-screen width must equal its layout width times the target's scale,
        // within 1.5 pixels. For a 200-unit chrome at scale 1.5, 300 pixels passes, while 450
        // means the scale was applied twice.
        Require(Math.Abs(popupWidth - chrome.ActualWidth * delta) <= 1.5,
            $"{label} popup did not inherit exactly one UI scale from its target " +
            $"(width={popupWidth:0.##}, expected={chrome.ActualWidth * delta:0.##}).");
        // The popup gap runs from the surface bottom to the action bar top. The chrome clearance
        // runs from the surface bottom to the chrome's own bottom, which covers the shadow margin
        // and tail. They match only when the chrome bottom sits on the action bar. For example,
        // with the surface bottom at 500, chrome bottom at 518 and bar top at 518, both values are
        // 18.
        var popupGap = actionBarTop - popupBottom;
        var chromeClearance = chromeBottom - popupBottom;
        var centreDelta = popupCenter - targetCenter;
        // Combo boxes carry their own vertical placement anchor. Other targets use the anchor of
        // the EditorPopupSurface that templates the chrome, which is null when the templated
        // parent is anything else.
        var actionBarParent = target is EditorComboBox comboBox
            ? comboBox.VerticalPlacementAnchor
            : (chrome.TemplatedParent as EditorPopupSurface)?.VerticalPlacementAnchor;
        var verticalParent = actionBarParent;
        Require(Math.Abs(popupGap - chromeClearance) <= 1.5 && Math.Abs(centreDelta) <= 1.5,
            $"{label} popup did not preserve the shared tail and shadow clearance above the action bar " +
            $"(popup gap={popupGap:0.##}, chrome clearance={chromeClearance:0.##}, centre delta={centreDelta:0.##}).");
        // Screen point at the bottom centre of the tail, or null when the chrome has no tail. The
        // check below requires its X to lie within 1.5 pixels of the target centre.
        var expectedTailCenter = anchorTail?.PointToScreen(new Point(anchorTail.ActualWidth / 2.0, anchorTail.ActualHeight));
        // Beyond the tail, the popup must open above its target, anchor to the tool options host
        // by reference, keep a 12-unit shadow margin, use the popup corner-radius resource, and
        // have a black drop shadow with exactly these direction, blur, depth and opacity values.
        Require(chrome.ShowAnchorTail && chrome.ResolvedPlacement == PlacementMode.Top && anchorTail is not null && anchorTail.IsVisible &&
            expectedTailCenter is { } tailCenter && Math.Abs(tailCenter.X - targetCenter) <= 1.5 &&
            chrome.ShadowMargin == new Thickness(12.0) &&
            ReferenceEquals(verticalParent, main.ToolOptionsBarHost) &&
            popup.CornerRadius == (CornerRadius)target.FindResource("Token.CornerRadius.Popup") &&
            chrome.ShadowHost?.Effect is DropShadowEffect shadow &&
            shadow.Color == Color.FromArgb(255, 0, 0, 0) && Math.Abs(shadow.Direction - 270.0) <= 0.001 &&
            Math.Abs(shadow.BlurRadius - 10.0) <= 0.001 && Math.Abs(shadow.ShadowDepth - 6.0) <= 0.001 &&
            Math.Abs(shadow.Opacity - 0.42) <= 0.001,
            label + " popup did not use the shared rounded chrome, shadow, and trigger-aligned tail.");
        return new ActionBarPopupGeometry(popupGap, centreDelta);
    }

    /// <summary>
    /// Compares one popup's resolved chrome with a reference popup. The template must be the same
    /// instance, brushes go through BrushesMatch, and shadow values are compared with a 0.001
    /// tolerance. If either chrome lacks a DropShadowEffect, the check fails.
    /// </summary>
    private static void RequireMatchingActionBarPopupChrome(EditorPopupChrome chrome, EditorPopupChrome reference, string label)
    {
        var shadow = chrome.ShadowHost?.Effect as DropShadowEffect;
        var referenceShadow = reference.ShadowHost?.Effect as DropShadowEffect;
        Require(ReferenceEquals(chrome.Template, reference.Template) &&
            chrome.ShadowMargin == reference.ShadowMargin &&
            BrushesMatch(chrome.Background, reference.Background) &&
            BrushesMatch(chrome.BorderBrush, reference.BorderBrush) &&
            chrome.BorderThickness == reference.BorderThickness &&
            chrome.Surface?.CornerRadius == reference.Surface?.CornerRadius &&
            shadow is not null && referenceShadow is not null &&
            shadow.Color == referenceShadow.Color &&
            Math.Abs(shadow.Direction - referenceShadow.Direction) <= 0.001 &&
            Math.Abs(shadow.BlurRadius - referenceShadow.BlurRadius) <= 0.001 &&
            Math.Abs(shadow.ShadowDepth - referenceShadow.ShadowDepth) <= 0.001 &&
            Math.Abs(shadow.Opacity - referenceShadow.Opacity) <= 0.001,
            label + " popup resolved different chrome values from the Justify reference popup.");
    }

    /// <summary>
    /// Returns true for the same instance, which includes both being null. Otherwise it compares
    /// solid and linear-gradient brushes by value. Any other pairing, including mixed brush types
    /// or two radial gradients, returns false.
    /// </summary>
    private static bool BrushesMatch(Brush? first, Brush? second)
    {
        if (ReferenceEquals(first, second))
            return true;
        if (first is SolidColorBrush firstSolid && second is SolidColorBrush secondSolid)
            return firstSolid.Color == secondSolid.Color && Math.Abs(firstSolid.Opacity - secondSolid.Opacity) <= 0.001;
        if (first is LinearGradientBrush firstGradient && second is LinearGradientBrush secondGradient)
        {
            // The stop counts are compared before Zip, because Zip stops at the shorter collection
            // and would otherwise accept a gradient that has extra stops.
            return firstGradient.StartPoint == secondGradient.StartPoint &&
                firstGradient.EndPoint == secondGradient.EndPoint &&
                firstGradient.MappingMode == secondGradient.MappingMode &&
                firstGradient.GradientStops.Count == secondGradient.GradientStops.Count &&
                firstGradient.GradientStops.Zip(secondGradient.GradientStops).All(pair =>
                    pair.First.Color == pair.Second.Color && Math.Abs(pair.First.Offset - pair.Second.Offset) <= 0.001);
        }
        return false;
    }

    /// <summary>
    /// Buttons receive a routed Click directly. Any other element gets a synthetic left-button-up
    /// mouse event from the primary mouse device, stamped with the current tick count and with
    /// itself as the source.
    /// </summary>
    private static void RaiseEmojiSwatchClick(UIElement target)
    {
        if (target is ButtonBase button)
        {
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
        else
        {
            target.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonUpEvent,
                Source = target
            });
        }
    }

    /// <summary>
    /// Checks that the compact Group context shows shape, size and colour as one compact row, hides
    /// the advanced controls, keeps a three-stop gradient, and that editing Size reaches the
    /// selected group.
    /// </summary>
    private static void ValidateCompactGroup(MainWindow window, ImageItemViewModel item)
    {
        // The array order (shape, size, colour) matters: the left-edge check and the casts below
        // both depend on it.
        var controls = new[]
        {
            FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.Shape") as FrameworkElement ??
                throw new InvalidOperationException("The compact Group context is missing 'ContextBar.Group.Shape'."),
            FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.Size") as FrameworkElement ??
                throw new InvalidOperationException("The compact Group context is missing 'ContextBar.Group.Size'."),
            FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.Colour") as FrameworkElement ??
                throw new InvalidOperationException("The compact Group context is missing 'ContextBar.Group.Colour'.")
        };
        // Consecutive left edges must strictly increase, so the controls read left to right in
        // this order. For example, lefts of 0, 80 and 160 form the pairs (0,80) and (80,160),
        // which both pass.
        Require(controls.All(control => ActionBarSmokeMetrics.IsCompactControl(control)) &&
                controls.Select(control => BoundsIn(control, window.ToolOptionsBarHost).Left).Zip(controls.Skip(1).Select(
                    control => BoundsIn(control, window.ToolOptionsBarHost).Left)).All(pair => pair.First < pair.Second),
            "The compact Group context is not one Text-style Style, Size, Colour row.");
        // Each advanced control passes if it is absent or present but not visible.
        Require(new[]
            {
                "ContextBar.Group.LayoutExpandedSurface", "ContextBar.Group.ArrangeExpandedSurface",
                "ContextBar.Group.Title", "ContextBar.Group.AutoArrange", "ContextBar.Group.Pattern",
                "ContextBar.Group.Spacing"
            }.All(id => FindByAutomationId(window.ToolOptionsBarHost, id) is not FrameworkElement control || !control.IsVisible),
            "Advanced Group arrangement controls still clutter the compact first row.");
        // These are direct casts, so if the controls found at these positions have other types, an
        // InvalidCastException is thrown rather than a Require failure.
        var size = (EditorScrubBox)controls[1];
        var colour = (EditorColorSwatch)controls[2];
        var expectedFill = item.GroupFillBrush as LinearGradientBrush;
        // The gradient must keep its three source colours, the swatch must show three stops, and
        // every stop of the retained fill brush must have alpha 24.
        Require(item.GroupFillGradientArgb.SequenceEqual(new uint[] { 0xFF2F6FD6, 0xFF37B5C8, 0xFF8DE0B4 }) &&
                colour.Background is LinearGradientBrush swatchFill &&
                swatchFill.GradientStops is { Count: 3 } &&
                expectedFill?.GradientStops is { Count: 3 } &&
                expectedFill.GradientStops.All(stop => stop.Color.A == 24),
            "The compact Group colour swatch or retained fill brush flattened its gradient.");
        // Draining the dispatcher after the write lets queued updates run before Scale is read.
        size.Value = 1.25;
        WaitForDispatcherIdle(window.Dispatcher);
        Require(Math.Abs(item.Scale - 1.25) <= 0.001, "The compact Group Size field did not update the selected group.");
    }

    /// <summary>
    /// Compares the rendered collapsed Group frame with the Text frame. The Group frame may be
    /// narrower but no wider, and its height must match within one pixel.
    /// </summary>
    private static void ValidateCompactGroupFootprint(IReadOnlyList<RenderedFrame> frames)
    {
        // Single throws if there is not exactly one frame with each id.
        var textFrame = frames.Single(frame => frame.Id == "text");
        var group = frames.Single(frame => frame.Id == "group");
        Require(group.Width <= textFrame.Width && Math.Abs(group.Height - textFrame.Height) <= 1,
            $"Collapsed Group did not match Text's compact footprint " +
            $"(group={group.Width}x{group.Height}, " +
            $"text={textFrame.Width}x{textFrame.Height}).");
    }

    /// <summary>
    /// Selects the reference group, expands its context bar, checks the two-row layout and control
    /// states, writes settings through the controls and verifies them on the item, then renders a
    /// frame. The responsive geometry is returned through the out parameter.
    /// </summary>
    private static RenderedFrame ValidateExpandedGroup(MainWindow window, FrameworkElement root, MainViewModel vm, string outputDirectory,
        out IReadOnlyList<GroupResponsiveGeometry> responsiveGeometry)
    {
        // Exactly one group named "Reference group" must exist, or Single throws.
        var item = vm.Board.Items.Single(item => item.IsGroup && item.Name == "Reference group");
        // The dispatcher is drained and layout forced after both selecting and expanding, so the
        // context bar content exists and has been arranged before the automation-id lookups and
        // bounds measurements.
        SelectItem(vm, item);
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        var expand = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand") as ToggleButton ?? throw new InvalidOperationException("The Group context expand control is missing.");
        expand.IsChecked = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Layout(root);
        var expander = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.MoreSettings") as Border ?? throw new InvalidOperationException("Expanded Group settings are missing their shared continuation surface.");
        var layoutRow = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.LayoutExpandedSurface") as FrameworkElement ?? throw new InvalidOperationException("Expanded Group settings are missing their first-row layout controls.");
        var arrangeRow = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.ArrangeExpandedSurface") as FrameworkElement ?? throw new InvalidOperationException("Expanded Group settings are missing their first-row arrangement controls.");
        var segmentationRow = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.ExpandedSurface") as FrameworkElement ?? throw new InvalidOperationException("Expanded Group settings are missing their flat continuation row.");
        var size = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.Size") as FrameworkElement ?? throw new InvalidOperationException("The compact Group size field is missing.");
        var title = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.Title") as CheckBox ?? throw new InvalidOperationException("Expanded Group settings are missing the Title checkbox.");
        var arrange = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.AutoArrange") as CheckBox ?? throw new InvalidOperationException("Expanded Group settings are missing the Arrange checkbox.");
        var pattern = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.Pattern") as EditorComboBox ?? throw new InvalidOperationException("Expanded Group settings are missing the layout pattern.");
        var spacing = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Group.Spacing") as EditorComboBox ?? throw new InvalidOperationException("Expanded Group settings are missing the layout spacing.");
        // The segmentation controls are looked up inside the continuation row only, which confirms
        // they sit on that row and not elsewhere in the host.
        var segmentation = FindByAutomationId(segmentationRow, "ContextBar.Group.Segmentation") as CheckBox ?? throw new InvalidOperationException("Expanded Group settings are missing the Segments checkbox.");
        var segmentationStyle = FindByAutomationId(segmentationRow, "ContextBar.Group.Segmentation.Style") as EditorComboBox ?? throw new InvalidOperationException("Expanded Group settings are missing segmentation Style.");
        var segmentationColour = FindByAutomationId(segmentationRow, "ContextBar.Group.Segmentation.Colour") as EditorColorSwatch ?? throw new InvalidOperationException("Expanded Group settings are missing segmentation Colour.");
        var segmentationSize = FindByAutomationId(segmentationRow, "ContextBar.Group.Segmentation.Size") as EditorScrubBox ?? throw new InvalidOperationException("Expanded Group settings are missing segmentation Size.");
        // The first ScrollViewer inside the expander, or null when there is none. The layout check
        // below fails in that case, and also fails if more than half a unit can be scrolled.
        var expanderScrolls = FindVisualDescendants<ScrollViewer>(expander).FirstOrDefault();
        var actionBar = GetContextChrome(window);
        var sizeBounds = BoundsIn(size, actionBar);
        var layoutBounds = BoundsIn(layoutRow, actionBar);
        var arrangeBounds = BoundsIn(arrangeRow, actionBar);
        var titleBounds = BoundsIn(title, actionBar);
        var spacingBounds = BoundsIn(spacing, actionBar);
        var segmentationLabelBounds = BoundsIn(segmentation, actionBar);
        var surfaceBounds = BoundsIn(segmentationRow, actionBar);
        // The Title checkbox must be centred on the Size field and Spacing on the continuation
        // row, each within 2 units. The first-row surfaces must total at least 220 wide, and the
        // continuation row must be at least 400 wide and start no more than 8 below Size. The
        // whole action bar must stay at most 90 tall, with no visible inspector sections or
        // container detail views.
        Require(layoutRow.IsVisible && segmentationRow.IsVisible && ActionBarSmokeMetrics.IsSingleRow(layoutRow) &&
            ActionBarSmokeMetrics.IsSingleRow(arrangeRow) && ActionBarSmokeMetrics.IsSingleRow(segmentationRow) &&
            expander.BorderThickness.Top == 0 &&
            Math.Abs(titleBounds.Top + titleBounds.Height * 0.5 - sizeBounds.Top - sizeBounds.Height * 0.5) <= 2.0 &&
            Math.Abs(spacingBounds.Top + spacingBounds.Height * 0.5 - surfaceBounds.Top - surfaceBounds.Height * 0.5) <= 2.0 &&
            layoutBounds.Width + arrangeBounds.Width >= 220.0 && surfaceBounds.Width >= 400.0 &&
            spacingBounds.Right < segmentationLabelBounds.Left && titleBounds.Bottom <= surfaceBounds.Top &&
            surfaceBounds.Top - sizeBounds.Bottom <= 8.0 &&
            actionBar.ActualHeight <= 90.0 &&
            expanderScrolls is not null && expanderScrolls.ScrollableHeight <= 0.5 &&
            FindVisualDescendants<InspectorSection>(window.ToolOptionsBarHost).All(section => !section.IsVisible) &&
            FindVisualDescendants<GroupContainerDetailsView>(window.ToolOptionsBarHost).All(view => !view.IsVisible),
            "Expanded Group did not distribute controls across both rows, or retained cards, scrolling, or excessive empty space.");
        Require(new FrameworkElement[] { title, arrange, pattern, spacing, segmentation, segmentationStyle, segmentationColour, segmentationSize }.All(control => ActionBarSmokeMetrics.IsCompactControl(control)),
            "Expanded Group controls did not inherit the Text action bar's compact control metrics.");
        // The starting state is checked before anything is toggled: the group's title is hidden,
        // and the checkbox shows that.
        Require(!item.GroupTitleVisible && title.IsChecked != true, "The Group Title toggle did not reflect the selected group's hidden title state.");
        Require(!pattern.IsEnabled && !spacing.IsEnabled, "Group layout selectors should remain disabled until Arrange is enabled.");
        // Title and Arrange are set together and the dispatcher drained, so the selectors can
        // react to Arrange before they are enabled again and written to.
        title.IsChecked = true;
        arrange.IsChecked = true;
        WaitForDispatcherIdle(window.Dispatcher);
        Require(pattern.IsEnabled && spacing.IsEnabled, "Enabling Arrange did not enable both layout selectors.");
        // The check below expects pattern index 4 to resolve to Masonry and spacing index 2 to
        // Airy.
        pattern.SelectedIndex = 4;
        spacing.SelectedIndex = 2;
        segmentation.IsChecked = true;
        segmentationStyle.SelectedIndex = 1;
        segmentationSize.Value = 2.5;
        WaitForDispatcherIdle(window.Dispatcher);
        Require(item.GroupTitleVisible && item.GroupAutoArrange && item.GroupArrangementPattern == BoardArrangementPattern.Masonry && item.GroupArrangementSpacing == BoardArrangementSpacing.Airy &&
            pattern.SelectedItem is ComboBoxItem { Content: "Masonry" } && item.GroupSegmentation.Enabled && item.SegDashStyleIndex == 1 &&
            Math.Abs(item.GroupSegmentation.LineWidthPx - 2.5) <= 0.001,
            "Expanded Group controls did not update the selected group's persisted settings.");
        // Turning Title back off proves the setting round-trips in both directions, not just from
        // off to on.
        title.IsChecked = false;
        WaitForDispatcherIdle(window.Dispatcher);
        Require(!item.GroupTitleVisible, "Turning Title off again did not hide the selected group's persisted title setting.");
        // The frame is rendered after Title is turned off again, so the image shows the expanded
        // bar with the title hidden.
        var frame = RenderFrame(root, actionBar, outputDirectory, "group-expanded");
        responsiveGeometry = ValidateResponsiveExpandedGroup(window, root, outputDirectory);
        return frame;
    }
}
