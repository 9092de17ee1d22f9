/*
 * Stacks a Checkbox button above a labelled GaugeStylePickerView and re-raises their choices as
 * CheckboxChosen and GaugeStyleChosen, with this view as the sender. The embedded gauge picker has
 * its own first-cell focus turned off and its navigation set to Continue. As a result this view
 * owns focus, and Tab and arrow cycling run across both sections as one ring. On load, focus goes
 * to the checkbox once the dispatcher is idle.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Two-section Tools rail flyout registered as a single rail entry: a Checkbox row and a
/// Feedback gauges section reusing <see cref="GaugeStylePickerView"/>.
/// </summary>
public sealed class InteractiveItemPickerView : UserControl
{
    /// <summary>Raised when the Checkbox row is chosen; the rail closes the flyout.</summary>
    public event EventHandler? CheckboxChosen;

    /// <summary>Raised when a gauge style is chosen; the rail closes the flyout.</summary>
    public event EventHandler<GaugeStyleChosenEventArgs>? GaugeStyleChosen;

    public InteractiveItemPickerView()
    {
        // This equals the embedded gauge picker's fixed 240 width, so the gauge section spans the
        // full row.
        Width = 240d;
        AutomationProperties.SetAutomationId(this, "ToolRail.Interactives.Flyout");
        AutomationProperties.SetName(this, "Interactives");
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);

        // ── Checkbox row — single narrow control ────────────────────────────────────────
        var checkboxLabel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The glyph uses the Checkbox style, so the row shows the same drawing used for that style
        // in the style picker.
        var checkboxGlyph = new InteractiveStyleGlyph
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            InteractiveStyle = ImageItemViewModel.InteractiveStyleKind.Checkbox
        };
        checkboxGlyph.SetResourceReference(FrameworkElement.WidthProperty, "Token.Size.ActionBar.IconFrame");
        checkboxGlyph.SetResourceReference(FrameworkElement.HeightProperty, "Token.Size.ActionBar.IconFrame");
        checkboxGlyph.SetResourceReference(Control.ForegroundProperty, "Brush.Icon");
        var checkboxText = new TextBlock
        {
            Text = "Checkbox",
            VerticalAlignment = VerticalAlignment.Center
        };
        checkboxText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
        checkboxLabel.Children.Add(checkboxGlyph);
        checkboxLabel.Children.Add(checkboxText);
        var checkbox = new Button
        {
            Height = 38d,
            Margin = new Thickness(4, 4, 4, 1),
            Padding = new Thickness(8, 4, 6, 4),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = true,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Tag = ImageItemViewModel.InteractiveStyleKind.Checkbox,
            ToolTip = "Checkbox",
            Content = checkboxLabel
        };
        checkbox.SetResourceReference(FrameworkElement.StyleProperty, "Style.RibbonIconButton");
        checkbox.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, "Style.EditorFocusVisual");
        AutomationProperties.SetAutomationId(checkbox, "ToolRail.Interactives.Checkbox");
        AutomationProperties.SetName(checkbox, "Checkbox");
        AutomationProperties.SetHelpText(checkbox, "Place a checkbox; change its appearance with Style in the action bar");
        // Handled is set after the event is raised, so listeners run first and the click still
        // does not bubble past this view.
        checkbox.Click += (_, e) =>
        {
            CheckboxChosen?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        };

        // ── Feedback gauges section ─────────────────────────────────────────────────────
        var gaugesSectionLabel = new TextBlock
        {
            Text = "Feedback gauges",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(12, 9, 12, 3)
        };
        gaugesSectionLabel.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");

        // Switching off the picker's own load-time focus keeps it from competing with the checkbox
        // focus set below.
        var gaugePicker = new GaugeStylePickerView
        {
            FocusFirstChoiceOnOpen = false
        };
        // Continue replaces the Cycle set in the picker's constructor, so Tab and arrows leave the
        // three gauge cells and wrap through this view's Cycle scope back to the checkbox.
        KeyboardNavigation.SetTabNavigation(gaugePicker, KeyboardNavigationMode.Continue);
        KeyboardNavigation.SetDirectionalNavigation(gaugePicker, KeyboardNavigationMode.Continue);
        // The same event args object is forwarded; only the sender changes to this view.
        gaugePicker.StyleChosen += (_, e) => GaugeStyleChosen?.Invoke(this, e);

        // Child order sets both the top-to-bottom layout and the default tab order: checkbox,
        // section label, gauge cells.
        var rootStack = new StackPanel();
        rootStack.Children.Add(checkbox);
        rootStack.Children.Add(gaugesSectionLabel);
        rootStack.Children.Add(gaugePicker);

        Content = new Border
        {
            Background = Brushes.Transparent,
            Child = rootStack
        };
        // Open with Checkbox focused.
        Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
            new Action(() =>
            {
                // If the flyout has closed before the deferred action runs, focus is left where it
                // is.
                if (IsVisible)
                    Keyboard.Focus(checkbox);
            }));
    }
}
