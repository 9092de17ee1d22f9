/*
 * Drives the running main window through a scripted check of the Pen tool's options bar and its
 * colour picker, then throws with a per-check report if anything fails. It first measures the bar
 * after switching to Pen, then queues a picker-inspection callback at idle priority and clicks the
 * primary colour button. The callback mutates the picker's gradients, custom swatches and
 * smart-colour setting, writes two PNGs to the output directory, and closes the picker. Results
 * reach the final check only through the captured local flags.
 */
using System.Reflection;
using InRef.Controls;
using InRef.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using InRef.UI;
using InRef.ViewModels;
using InRef.Windows;
using Point = System.Windows.Point;
using Path = System.IO.Path;
using Size = System.Windows.Size;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class PenToolOptionsBarVisualSmokeHarness
{
    /// <summary>
    /// Must run on the window's dispatcher thread, because it reads layout directly and pumps the
    /// dispatcher synchronously. Any failed lookup (First, Single, a cast or the reflection call)
    /// throws instead of yielding false, so a missing control aborts the run.
    /// </summary>
    public static void ConfigureAndCapture(MainWindow window, MainViewModel viewModel, string outputDirectory)
    {
        // SetActiveTool reports success as a bool. A false result stops the run before any layout
        // is measured.
        if (!viewModel.SetActiveTool(InRef.Tools.BoardToolId.Pen))
        {
            throw new InvalidOperationException("The Pen smoke harness could not activate Pen.");
        }

        // Forces a layout pass so ActualHeight and TranslatePoint reflect the Pen bar rather than
        // the previous tool's bar.
        window.ToolOptionsBarHost.UpdateLayout();
        // Eleven labels are expected. Every later comparison uses this set's count, so adding a
        // label here without it appearing in the bar makes the centring check fail.
        var expectedVisibleLabels = new HashSet<string>(new[]
        {
            "Size", "Colour", "Opacity", "Flow", "Smoothing", "Stabilisation",
            "Target", "Blend Mode", "Outline", "Profile", "Options",
        });
        // Counts TextBlocks, not distinct texts, so the same label shown twice also breaks the
        // count equality below.
        var visibleLabels = FindVisualDescendants<TextBlock>(window.ToolOptionsBarHost)
            .Where(label => label.IsVisible && expectedVisibleLabels.Contains(label.Text ?? string.Empty))
            .ToList();
        // The Size value's vertical centre is the reference line that every label is measured
        // against.
        var sizeValue = FindVisualDescendants<FrameworkElement>(window.ToolOptionsBarHost)
            .First(control => control.IsVisible &&
                              AutomationProperties.GetAutomationId(control) == "ContextBar.Text.Size");
        var valueCentreY = sizeValue.TranslatePoint(
            new Point(0, sizeValue.ActualHeight * 0.5), window.ToolOptionsBarHost).Y;
        // A label passes if its centre lies within 2 device-independent pixels of the value's
        // centre. For example, a value centre at 18.0 accepts labels centred between 16.0 and
        // 20.0.
        var labelsAreCentred = visibleLabels.Count == expectedVisibleLabels.Count &&
            visibleLabels
                .Select(label => label.TranslatePoint(
                    new Point(0, label.ActualHeight * 0.5), window.ToolOptionsBarHost).Y)
                .All(centreY => Math.Abs(centreY - valueCentreY) <= 2);
        var labelsShareFontSize = visibleLabels.Select(label => label.FontSize).Distinct().Count() == 1;
        var primarySurfaceIsVisible = FindVisualDescendants<FrameworkElement>(window.ToolOptionsBarHost)
            .Any(control => control.IsVisible &&
                            string.Equals(AutomationProperties.GetAutomationId(control),
                                "ContextBar.Arrow.PrimarySurface", StringComparison.Ordinal));
        // Dividers are recognised by reference identity with the shared style resource.
        // FindResource throws if that key cannot be resolved.
        var dividerCount = FindVisualDescendants<Border>(window.ToolOptionsBarHost)
            .Count(border => ReferenceEquals(border.Style,
                window.ToolOptionsBarHost.FindResource("Style.ActionBar.Divider")));

        // The first Border and the first DropShadowEffect under the bar serve as the reference
        // chrome. The picker's surface and shadow must copy them.
        var chrome = FindVisualDescendants<Border>(window.ToolOptionsBarHost).First();
        var shadow = FindVisualDescendants<FrameworkElement>(window.ToolOptionsBarHost)
            .Select(element => element.Effect).OfType<DropShadowEffect>().First();
        var context = viewModel.PenBrushDetails;
        // Snapshotted before the picker opens, because the callback adds gradients and later
        // compares the gradient tab's tile count with this original value.
        var originalBoardGradientCount = viewModel.Board.ColorGradientPaletteArgb.Count;

        // These flags start false and are set only inside capturePicker. If the callback never
        // runs, each one stays false and the final check reports it.
        var pickerSolidPaletteHasThreeRows = false;
        var pickerMatchesActionBarChrome = false;
        var pickerHasTail = false;
        var pickerOpacityIsInline = false;
        var pickerEyedropperIsInHeader = false;
        var pickerSmartColourOptionIsLive = false;
        var pickerGradientEditingIsLive = false;
        var pickerSwatchesAreSquare = false;
        var pickerPaletteTabsAreLive = false;
        var pickerCustomSwatchesAreLive = false;
        var pickerSavedSwatchesAreScrollable = false;
        var alphaPickerCaptureCompleted = false;
        var externalProbeClickCount = 0;
        // Counts mouse-downs that reach the main window while the picker is open. The count
        // appears only in the failure message and is not a pass condition.
        MouseButtonEventHandler countExternalProbeClick = (sender, e) => externalProbeClickCount++;

        Action capturePicker = () =>
        {
            // Single throws unless exactly one picker window is open, which ties this callback to
            // the click raised further down.
            var picker = Application.Current.Windows.OfType<ColorPickerWindow>().Single();
            picker.UpdateLayout();
            var pickerChrome = (EditorPopupChrome)picker.FindName("PickerChrome");
            var shadowHost = pickerChrome.ShadowHost;
            var surface = ((EditorPopupChrome)picker.FindName("PickerChrome")).Surface;
            var tail = pickerChrome.AnchorTail!;
            var pickerHeader = (Grid)picker.FindName("PickerHeader");
            var smartColour = FindSingle<CheckBox>(picker, "ColorPicker.SmartColour");
            var valueRow = (Grid)picker.FindName("ValueRow");
            var hexBox = (EditorTextBox)picker.FindName("HexBox");
            var alphaInlineGroup = (StackPanel)picker.FindName("AlphaInlineGroup");
            var eyedropperButton = (Button)picker.FindName("EyedropperButton");
            var defaultTab = (RadioButton)picker.FindName("DefaultSwatchesTab");
            var customTab = (RadioButton)picker.FindName("CustomSwatchesTab");
            var gradientTab = (RadioButton)picker.FindName("GradientSwatchesTab");
            var addButton = (Button)picker.FindName("AddSwatchButton");
            var removeButton = (Button)picker.FindName("RemoveSwatchButton");
            var swatchContentHost = (Grid)picker.FindName("SwatchContentHost");
            var swatchScrollViewer = (ScrollViewer)picker.FindName("SwatchScrollViewer");
            var swatchPanel = (UniformGrid)picker.FindName("SwatchPanel");
            var gradientPanel = (UniformGrid)picker.FindName("GradientPanel");
            var pickerShadow = shadowHost.Effect as DropShadowEffect;
            // Width of the first solid swatch is the reference size for gradient tiles, so an
            // empty default palette throws here.
            var solidSwatchSize = swatchPanel.Children.OfType<FrameworkElement>()
                .Select(swatch => swatch.ActualWidth).First();
            var initialSize = new Size(picker.ActualWidth, picker.ActualHeight);
            // Rows are counted as distinct top offsets rounded to 0.1, so sub-pixel jitter does
            // not create extra rows. Twenty-four swatches in 8 columns give 3 rows.
            var rows = swatchPanel.Children.OfType<FrameworkElement>()
                .Select(swatch => Math.Round(swatch.TranslatePoint(
                    new Point(0, 0), swatchPanel).Y, 1))
                .Distinct()
                .Count();
            var solidSwatchCount = swatchPanel.Children.Count;
            pickerSolidPaletteHasThreeRows =
                swatchPanel.Columns == 8 && solidSwatchCount == 24 && rows == 3;
            // The scroll area must be fixed at 272 by 96 with an automatic vertical bar and must
            // host the swatch content directly. This result is used later by the scrollability
            // check.
            var swatchScrollIsBounded =
                AreClose(swatchScrollViewer.Width, 272) &&
                AreClose(swatchScrollViewer.Height, 96) &&
                AreClose(swatchScrollViewer.MaxHeight, 96) &&
                swatchScrollViewer.VerticalScrollBarVisibility == ScrollBarVisibility.Auto &&
                ReferenceEquals(swatchScrollViewer.Content, swatchContentHost);

            // Brushes are compared by colour rather than by reference, so separate brush instances
            // with equal colours still count as matching chrome.
            pickerMatchesActionBarChrome =
                surface.CornerRadius == chrome.CornerRadius &&
                surface.BorderThickness == chrome.BorderThickness &&
                surface.Background is SolidColorBrush surfaceBackground &&
                chrome.Background is SolidColorBrush chromeBackground &&
                surfaceBackground.Color == chromeBackground.Color &&
                surface.BorderBrush is SolidColorBrush surfaceBorder &&
                chrome.BorderBrush is SolidColorBrush chromeBorder &&
                surfaceBorder.Color == chromeBorder.Color &&
                pickerShadow != null &&
                AreClose(pickerShadow.Direction, shadow.Direction) &&
                AreClose(pickerShadow.BlurRadius, shadow.BlurRadius) &&
                AreClose(pickerShadow.ShadowDepth, shadow.ShadowDepth) &&
                AreClose(pickerShadow.Opacity, shadow.Opacity);
            // The tail must be centred, at least 19 by 9 in size, and have geometry.
            pickerHasTail = tail.IsVisible &&
                tail.HorizontalAlignment == HorizontalAlignment.Center &&
                tail.ActualWidth >= 19 && tail.ActualHeight >= 9 &&
                tail.Data is not null;
            // Opacity counts as inline when the alpha group shares the hex box's parent and row
            // and sits in the column to its right.
            pickerOpacityIsInline =
                alphaInlineGroup.IsVisible && alphaInlineGroup.ActualWidth > 0 &&
                ReferenceEquals(VisualTreeHelper.GetParent(hexBox), VisualTreeHelper.GetParent(alphaInlineGroup)) &&
                Grid.GetRow(hexBox) == Grid.GetRow(alphaInlineGroup) &&
                Grid.GetColumn(alphaInlineGroup) == Grid.GetColumn(hexBox) + 1 &&
                FindVisualDescendants<TextBlock>(valueRow).Any(label => label.Text == "Colour") &&
                FindVisualDescendants<TextBlock>(alphaInlineGroup).Any(label => label.Text == "Opacity");
            pickerEyedropperIsInHeader = eyedropperButton.IsVisible &&
                ReferenceEquals(VisualTreeHelper.GetParent(eyedropperButton), pickerHeader) &&
                !FindVisualDescendants<Button>(valueRow).Contains(eyedropperButton);

            // Smart colour must start checked and sit in the header with its caption, automation
            // name and tooltip.
            var smartColourIsInHeader = smartColour.IsVisible &&
                smartColour.IsChecked == true &&
                string.Equals(smartColour.Content as string, "Smart colour", StringComparison.Ordinal) &&
                string.Equals(AutomationProperties.GetName(smartColour), "Use smart colour", StringComparison.Ordinal) &&
                ToolTipService.GetToolTip(smartColour) != null &&
                ReferenceEquals(VisualTreeHelper.GetParent(smartColour), pickerHeader);
            // SetCurrentValue changes the value without discarding any binding on IsChecked. The
            // following checks then confirm that turning it off reached the view model, the pen
            // brush details and the saved preferences.
            smartColour.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
            picker.UpdateLayout();
            pickerSmartColourOptionIsLive = smartColourIsInHeader &&
                smartColour.IsChecked == false &&
                !viewModel.PenSmartColor && !context.SmartColor &&
                !UserPreferencesService.Current.PenSmartColor;

            // Switching to the gradient tab must hide the solid panel. Both panels must use the
            // same column count, and the tab must show exactly the board's original gradients.
            gradientTab.IsChecked = true;
            picker.UpdateLayout();
            var gradientPaletteIsLive =
                gradientPanel.IsVisible && !swatchPanel.IsVisible &&
                gradientPanel.Columns == swatchPanel.Columns &&
                gradientPanel.Children.Count == originalBoardGradientCount;
            // Recorded after the tab switch. It is compared with the initial size to show that
            // changing tabs does not resize the picker.
            var sizeBeforeGradientEdit = new Size(picker.ActualWidth, picker.ActualHeight);
            var gradientsBeforeAdd = picker.GradientPaletteArgb.Count;
            var gradientTilesAreSquare = gradientPanel.Children.OfType<FrameworkElement>().All(tile =>
                AreClose(tile.ActualWidth, tile.ActualHeight) &&
                AreClose(tile.ActualWidth, solidSwatchSize));
            // Only the first tile is inspected. It must contain exactly two buttons.
            var gradientTileHasTwoButtons = gradientPanel.Children.OfType<Grid>().Take(1)
                .SelectMany(FindVisualDescendants<Button>).Count() == 2;
            // Add and then remove must return the palette to its previous count. Remove has to be
            // enabled once a gradient is added.
            addButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            picker.UpdateLayout();
            var gradientAdded =
                picker.GradientPaletteArgb.Count == gradientsBeforeAdd + 1 &&
                gradientPanel.Children.Count == gradientsBeforeAdd + 1 &&
                removeButton.IsEnabled;
            removeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            picker.UpdateLayout();
            var gradientRemoved = picker.GradientPaletteArgb.Count == gradientsBeforeAdd;
            // A second gradient is added and kept, so the following stop edits apply to a new last
            // tile.
            addButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            picker.UpdateLayout();
            hexBox.Text = "#010203";
            picker.UpdateLayout();
            // Each stop button is looked up again inside the current last tile after every click,
            // so a tile rebuilt by the click is still found.
            var lastGradientTile = gradientPanel.Children.OfType<Grid>().Last();
            var addStop = FindVisualDescendants<Button>(lastGradientTile).Single(button =>
                button.Content is InRef.UI.TintedIcon { Source: var source } &&
                ReferenceEquals(source, InRef.UI.Icons.ToolbarAdd));
            // The result is discarded. Single still throws unless exactly one remove-stop button
            // exists.
            _ = FindVisualDescendants<Button>(lastGradientTile).Single(button =>
                button.Content is InRef.UI.TintedIcon { Source: var source } &&
                ReferenceEquals(source, InRef.UI.Icons.ToolbarRemove));
            addStop.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            picker.UpdateLayout();
            // Stop counts 3, then 2, then 3 require a newly added gradient to start with two
            // stops.
            var stopAdded = picker.GradientPaletteArgb.Last().Count == 3;
            FindVisualDescendants<Button>(gradientPanel.Children.OfType<Grid>().Last()).Single(button =>
                    button.Content is InRef.UI.TintedIcon { Source: var source } &&
                    ReferenceEquals(source, InRef.UI.Icons.ToolbarRemove))
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            picker.UpdateLayout();
            var stopRemoved = picker.GradientPaletteArgb.Last().Count == 2;
            addStop = FindVisualDescendants<Button>(gradientPanel.Children.OfType<Grid>().Last()).Single(button =>
                button.Content is InRef.UI.TintedIcon { Source: var source } &&
                ReferenceEquals(source, InRef.UI.Icons.ToolbarAdd));
            addStop.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            picker.UpdateLayout();
            var stopAddedAgain = picker.GradientPaletteArgb.Last().Count == 3;
            // Non-short-circuit & is used, but every operand is already computed, so the result
            // matches &&.
            pickerGradientEditingIsLive = gradientAdded & gradientRemoved & gradientTileHasTwoButtons &
                                          stopAdded & stopRemoved & stopAddedAgain;
            pickerSwatchesAreSquare = gradientTilesAreSquare;
            Render(picker, Path.Combine(outputDirectory, "pen-options-colour-picker-gradients.png"));

            // Returning to the Default tab must reverse the visibility swap and show the "Default"
            // caption.
            defaultTab.IsChecked = true;
            picker.UpdateLayout();
            pickerPaletteTabsAreLive = gradientPaletteIsLive &&
                defaultTab.IsChecked == true &&
                string.Equals(defaultTab.Content as string, "Default", StringComparison.Ordinal) &&
                swatchPanel.IsVisible && !gradientPanel.IsVisible;

            // The hex text is restored at the end of the callback so the final render shows the
            // starting colour.
            var originalHex = hexBox.Text;
            var customSwatchCount = UserColorSwatchStore.Snapshot().Count;
            hexBox.Text = "#010203";
            // Adding from the Default tab must switch to the Custom tab and grow it by one, with
            // remove enabled.
            addButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            picker.UpdateLayout();
            var customSwatchAdded = customTab.IsChecked == true &&
                string.Equals(customTab.Content as string, "Custom", StringComparison.Ordinal) &&
                swatchPanel.Children.Count == customSwatchCount + 1 &&
                removeButton.IsEnabled;
            defaultTab.IsChecked = true;
            picker.UpdateLayout();
            // Back on Default, the count equals the original solid count and remove is disabled.
            // The six-digit hex must be stored as the opaque value 0xFF010203.
            var customSwatchPersisted = swatchPanel.Children.Count == solidSwatchCount &&
                !removeButton.IsEnabled &&
                UserColorSwatchStore.Snapshot().Contains(0xFF010203u);
            // Clicking remove on the Default tab must leave the stored custom colour in place.
            removeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            picker.UpdateLayout();
            customSwatchPersisted &= swatchPanel.Children.Count == solidSwatchCount &&
                UserColorSwatchStore.Snapshot().Contains(0xFF010203u);
            customTab.IsChecked = true;
            picker.UpdateLayout();
            var sizeAfterCustomEdit = new Size(picker.ActualWidth, picker.ActualHeight);
            // Picker size must be unchanged, within AreClose, at three points: on opening, on the
            // gradient tab, and on the custom tab after edits.
            var pickerSizeIsStable =
                AreClose(initialSize.Width, sizeBeforeGradientEdit.Width) &&
                AreClose(initialSize.Height, sizeBeforeGradientEdit.Height) &&
                AreClose(initialSize.Width, sizeAfterCustomEdit.Width) &&
                AreClose(initialSize.Height, sizeAfterCustomEdit.Height);
            customSwatchPersisted &= swatchPanel.Children.Count == customSwatchCount + 1 &&
                removeButton.IsEnabled;
            // Removes the colour added above, so the custom tab returns to its earlier count.
            removeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            picker.UpdateLayout();
            pickerCustomSwatchesAreLive = customSwatchAdded & customSwatchPersisted & pickerSizeIsStable &&
                customTab.IsChecked == true &&
                swatchPanel.Children.Count == customSwatchCount;

            // Thirty-two semi-transparent colours whose low bytes step by 0x010203. Index 1 gives
            // 0x80010203, and index 32 gives 0x80204060.
            var savedSwatches = Enumerable.Range(1, 32)
                .Select(index => 0x80000000u | (uint)(index * 0x010203))
                .ToArray();
            foreach (var argb in savedSwatches)
            {
                // X8 keeps all eight digits, for example "#80010203", so alpha is part of each
                // added swatch.
                hexBox.Text = $"#{argb:X8}";
                addButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            picker.UpdateLayout();
            swatchScrollViewer.UpdateLayout();
            // More than 96 pixels of swatches must produce a scrollable extent inside the bounded
            // viewer.
            pickerSavedSwatchesAreScrollable = swatchScrollIsBounded &&
                customTab.IsChecked == true &&
                swatchPanel.Children.Count == customSwatchCount + savedSwatches.Length &&
                swatchScrollViewer.ExtentHeight > swatchScrollViewer.ViewportHeight &&
                swatchScrollViewer.ScrollableHeight > 0.1;
            // Each removal first sets the hex text to that swatch's colour. The loop runs newest
            // first, and afterwards the count must be back to its value before the 32 additions.
            foreach (var argb in Enumerable.Reverse(savedSwatches))
            {
                hexBox.Text = $"#{argb:X8}";
                removeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            picker.UpdateLayout();
            pickerSavedSwatchesAreScrollable &= swatchPanel.Children.Count == customSwatchCount;
            hexBox.Text = originalHex;
            picker.UpdateLayout();
            // The solid panel must fill the content host within 1 pixel, with every swatch button
            // square and at least 28 wide.
            pickerSwatchesAreSquare = pickerSwatchesAreSquare &&
                Math.Abs(swatchPanel.ActualWidth - swatchContentHost.ActualWidth) <= 1 &&
                swatchPanel.Children.OfType<Button>().All(button =>
                    AreClose(button.ActualWidth, button.ActualHeight) && button.ActualWidth >= 28);

            // Calls the picker's private SelectGradientPaint with the last gradient index, so the
            // final render shows a gradient paint. Exceptions from the call arrive wrapped in
            // TargetInvocationException.
            typeof(ColorPickerWindow)
                .GetMethod("SelectGradientPaint",
                    BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(picker, new object[] { picker.GradientPaletteArgb.Count - 1 });
            Render(picker, Path.Combine(outputDirectory, "pen-options-colour-picker.png"));
            // Set only after both renders succeed. The flag proves the callback ran to completion.
            alphaPickerCaptureCompleted = true;
            picker.Close();
        };

        var primaryColour = FindVisualDescendants<Button>(window.ToolOptionsBarHost)
            .Single(button => AutomationProperties.GetAutomationId(button) == "ContextBar.PrimaryColour");
        // The capture is queued before the click so that it is already waiting when the picker
        // opens. If the click enters a modal loop, that loop still dispatches the queued callback,
        // which then closes the picker.
        window.PreviewMouseDown += countExternalProbeClick;
        window.Dispatcher.BeginInvoke(capturePicker, DispatcherPriority.ApplicationIdle);
        primaryColour.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // An empty idle-priority Invoke waits until earlier queued idle work, including
        // capturePicker, has run. The handler is removed only after that.
        window.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
        window.PreviewMouseDown -= countExternalProbeClick;

        primaryColour.UpdateLayout();
        // Probes run 2 pixels in from each edge across the button's vertical middle, sampling the
        // screen after the picker has closed.
        var gradientProbeStart = primaryColour.PointToScreen(
            new Point(2, primaryColour.ActualHeight * 0.5));
        var gradientProbeEnd = primaryColour.PointToScreen(
            new Point(primaryColour.ActualWidth - 2, primaryColour.ActualHeight * 0.5));
        var gradientProbeArgb = Enumerable.Range(0, 8).Select(index =>
        {
            // Eight evenly spaced points. Index 0 is the start, index 7 is the end, and index 1
            // lies one seventh of the way along.
            var fraction = index / 7d;
            var colour = ColorPickerService.SampleScreenPixelForDiagnostics(new Point(
                gradientProbeStart.X + (gradientProbeEnd.X - gradientProbeStart.X) * fraction,
                gradientProbeStart.Y + (gradientProbeEnd.Y - gradientProbeStart.Y) * fraction));
            // Casts and shifts bind before |, so the channels pack as opaque ARGB. R 0x12, G 0x34
            // and B 0x56 give 0xFF123456.
            return 0xFF000000u | (uint)colour.R << 16 | (uint)colour.G << 8 | colour.B;
        }).ToArray();

        // All flags must hold and at least one divider must exist. The click count and probe
        // colours only enrich the message.
        if (!labelsAreCentred || !labelsShareFontSize || !primarySurfaceIsVisible || dividerCount == 0 ||
            !pickerSolidPaletteHasThreeRows || !pickerMatchesActionBarChrome || !pickerHasTail ||
            !pickerOpacityIsInline || !pickerEyedropperIsInHeader || !pickerSmartColourOptionIsLive ||
            !pickerGradientEditingIsLive || !pickerSwatchesAreSquare || !pickerPaletteTabsAreLive ||
            !pickerCustomSwatchesAreLive || !pickerSavedSwatchesAreScrollable || !alphaPickerCaptureCompleted)
        {
            throw new InvalidOperationException(
                $"Pen tool options check failed: labels centred={labelsAreCentred}; label font={labelsShareFontSize}; " +
                $"primary surface={primarySurfaceIsVisible}; dividers={dividerCount}; " +
                $"three rows={pickerSolidPaletteHasThreeRows}; chrome={pickerMatchesActionBarChrome}; tail={pickerHasTail}; " +
                $"opacity inline={pickerOpacityIsInline}; eyedropper={pickerEyedropperIsInHeader}; " +
                $"smart colour={pickerSmartColourOptionIsLive}; gradients={pickerGradientEditingIsLive}; " +
                $"square={pickerSwatchesAreSquare}; tabs={pickerPaletteTabsAreLive}; custom={pickerCustomSwatchesAreLive}; " +
                $"scrollable={pickerSavedSwatchesAreScrollable}; captured={alphaPickerCaptureCompleted}; " +
                $"external clicks={externalProbeClickCount}; " +
                $"gradient probe={string.Join(",", gradientProbeArgb.Select(argb => argb.ToString("X8")))}");
        }
    }
}
