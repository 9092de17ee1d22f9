/*
 * Builds a three-column strip with one button per gauge style in Styles and turns each click into
 * a StyleChosen event carrying that style. The constructor fills a UniformGrid through
 * CreateStyleButton, which stores the style in each button's Tag and wires the button to
 * OnStyleClick. OnStyleClick reads the style back from the sender's Tag. When
 * FocusFirstChoiceOnOpen is true at load time, the first cell takes keyboard focus once the
 * dispatcher is idle.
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
/// The three gauge styles side by side (Scale | Steps | Dial). Each cell is the style's
/// token glyph, labelled with its style name.
/// </summary>
public sealed class GaugeStylePickerView : UserControl
{
    /// <summary>
    /// The sender is the picker, not the clicked button; the style travels in the event args.
    /// </summary>
    public event EventHandler<GaugeStyleChosenEventArgs>? StyleChosen;

    /// <summary>
    /// Focus the first style cell when the picker becomes visible.
    /// </summary>
    public bool FocusFirstChoiceOnOpen { get; set; }

    /// <summary>
    /// Array order sets the left-to-right column order and which cell is first for focus; each
    /// suffix forms the automation id "ToolRail.Gauges.&lt;suffix&gt;".
    /// </summary>
    private static readonly (ImageItemViewModel.GaugeStyleKind Style, string AutomationSuffix)[] Styles =
    [
        (ImageItemViewModel.GaugeStyleKind.Scale, "Scale"),
        (ImageItemViewModel.GaugeStyleKind.Steps, "Steps"),
        (ImageItemViewModel.GaugeStyleKind.Dial, "Dial")
    ];

    public GaugeStylePickerView()
    {
        Width = 240d;
        AutomationProperties.SetAutomationId(this, "ToolRail.Gauges.Flyout");
        AutomationProperties.SetName(this, "Feedback gauge styles");
        // Cycle makes Tab and the arrow keys wrap from the last cell back to the first instead of
        // leaving the flyout.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);

        var grid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 3,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach ((ImageItemViewModel.GaugeStyleKind style, string suffix) in Styles)
            grid.Children.Add(CreateStyleButton(style, suffix));
        // ContextIdle runs the focus attempt after pending layout and render work. The flag and
        // IsVisible are read when the deferred action runs, not at construction. Loaded can fire
        // again each time the control re-enters the visual tree, so focus is retried on every
        // reopen.
        Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
            new Action(() =>
            {
                if (FocusFirstChoiceOnOpen
                    && IsVisible
                    && grid.Children[0] is Button first)
                {
                    first.Focus();
                    Keyboard.Focus(first);
                }
            }));

        // A Transparent background, unlike a null one, makes the whole border area hit-testable.
        Content = new Border
        {
            Background = Brushes.Transparent,
            Child = grid
        };
    }

    private Button CreateStyleButton(ImageItemViewModel.GaugeStyleKind style, string automationSuffix)
    {
        var displayName = ImageItemViewModel.GaugeStyleName(style);
        // The lowercased display name is put into a help text that serves as both the tooltip and
        // the automation help text.
        string helpText =
            $"Place a {displayName.ToLowerInvariant()} feedback gauge. Click or drag your rating row to record your vote; each collaborator has a separate vote.";
        var button = new Button
        {
            Height = 38d,
            Margin = new Thickness(1d),
            Padding = new Thickness(8d, 4d, 6d, 4d),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0d),
            Focusable = true,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Tag = style,
            ToolTip = helpText
        };
        // Resource references are resolved dynamically, so a theme or resource change later
        // re-applies the style to existing buttons.
        button.SetResourceReference(FrameworkElement.StyleProperty, "Style.RibbonIconButton");
        button.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, "Style.EditorFocusVisual");
        AutomationProperties.SetAutomationId(button, "ToolRail.Gauges." + automationSuffix);
        AutomationProperties.SetName(button, displayName);
        AutomationProperties.SetHelpText(button, helpText);
        button.Click += OnStyleClick;

        var glyph = new GaugeStyleGlyph
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            GaugeStyle = style
        };
        // Width and height use the same icon-frame token, so the glyph is square and matches the
        // other pickers' icons.
        glyph.SetResourceReference(FrameworkElement.WidthProperty, "Token.Size.ActionBar.IconFrame");
        glyph.SetResourceReference(FrameworkElement.HeightProperty, "Token.Size.ActionBar.IconFrame");
        glyph.SetResourceReference(Control.ForegroundProperty, "Brush.Icon");

        var label = new TextBlock
        {
            Text = displayName,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(glyph);
        content.Children.Add(label);
        button.Content = content;
        return button;
    }

    private void OnStyleClick(object sender, RoutedEventArgs e)
    {
        // A sender whose Tag is not a GaugeStyleKind raises nothing, but the click is still marked
        // handled below.
        if (sender is FrameworkElement { Tag: ImageItemViewModel.GaugeStyleKind style })
            StyleChosen?.Invoke(this, new GaugeStyleChosenEventArgs(style));
        // Marking the click handled stops it from bubbling to ancestors such as the hosting
        // flyout.
        e.Handled = true;
    }
}
