/*
 * Builds a two-column grid with one button per entry in Styles, shows a check on the button
 * matching SelectedStyle, and raises StyleChosen with the clicked style. CreateStyleButton records
 * each button and its check icon in _choices. RefreshSelection walks that map to toggle the checks
 * and rewrite each button's help text; it runs once in the constructor after the buttons exist and
 * again on every SelectedStyle change. A click does not change SelectedStyle itself, so the owner
 * must set the new value for the check to move. PrepareForOpen, also run on each load, moves
 * keyboard focus to the selected button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using InRef.UI;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Carries the chosen style from the picker to its listeners and is read-only after construction.
/// </summary>
public sealed class InteractiveStyleChosenEventArgs : EventArgs
{
    public InteractiveStyleChosenEventArgs(ImageItemViewModel.InteractiveStyleKind interactiveStyle) =>
        InteractiveStyle = interactiveStyle;

    public ImageItemViewModel.InteractiveStyleKind InteractiveStyle { get; }
}

/// <summary>
/// Selectable glyph panel of the seven interactive-item presentation styles. The current
/// style shows a checkmark; the others keep a hidden one that reserves its width.
/// </summary>
public sealed class InteractiveStylePickerView : UserControl
{
    /// <summary>
    /// The change callback re-syncs the checks and help texts. It does not fire for the Checkbox
    /// default, which is why the constructor also calls RefreshSelection.
    /// </summary>
    public static readonly DependencyProperty SelectedStyleProperty =
        DependencyProperty.Register(
            nameof(SelectedStyle),
            typeof(ImageItemViewModel.InteractiveStyleKind),
            typeof(InteractiveStylePickerView),
            new PropertyMetadata(
                ImageItemViewModel.InteractiveStyleKind.Checkbox,
                (sender, _) => ((InteractiveStylePickerView)sender).RefreshSelection()));

    /// <summary>
    /// Seven entries in two columns give four rows, with one cell in the last row. Each suffix
    /// forms the automation id "ContextBar.Checkbox.Style.&lt;suffix&gt;".
    /// </summary>
    private static readonly (ImageItemViewModel.InteractiveStyleKind Style, string AutomationSuffix)[] Styles =
    {
        (ImageItemViewModel.InteractiveStyleKind.Checkbox, "Checkbox"),
        (ImageItemViewModel.InteractiveStyleKind.TickBox, "TickBox"),
        (ImageItemViewModel.InteractiveStyleKind.Radio, "Radio"),
        (ImageItemViewModel.InteractiveStyleKind.Slider, "Slider"),
        (ImageItemViewModel.InteractiveStyleKind.CapsuleSlider, "CapsuleSlider"),
        (ImageItemViewModel.InteractiveStyleKind.TrafficLight, "TrafficLight"),
        (ImageItemViewModel.InteractiveStyleKind.RedGreen, "RedGreen"),
    };

    /// <summary>
    /// This map is filled only by CreateStyleButton. A duplicate style in Styles would make
    /// Dictionary.Add throw during construction.
    /// </summary>
    private readonly Dictionary<ImageItemViewModel.InteractiveStyleKind, (Button Host, FrameworkElement Check)> _choices = new();

    public InteractiveStylePickerView()
    {
        Width = 352d;
        AutomationProperties.SetAutomationId(this, "ContextBar.Checkbox.Style.Picker");
        AutomationProperties.SetName(this, "Checkbox styles");
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);

        var grid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 2,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        foreach ((ImageItemViewModel.InteractiveStyleKind style, string suffix) in Styles)
            grid.Children.Add(CreateStyleButton(style, suffix));
        Loaded += (_, _) => PrepareForOpen();
        // This call must come after the buttons are created, or the loop would find an empty map
        // and every check would keep its initial Visible state.
        RefreshSelection();

        Content = new Border
        {
            Padding = new Thickness(3),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = grid
        };
    }

    public event EventHandler<InteractiveStyleChosenEventArgs>? StyleChosen;

    public ImageItemViewModel.InteractiveStyleKind SelectedStyle
    {
        get => (ImageItemViewModel.InteractiveStyleKind)GetValue(SelectedStyleProperty);
        set => SetValue(SelectedStyleProperty, value);
    }

    /// <summary>
    /// Input priority defers focus until the control is shown. If SelectedStyle has no button, or
    /// the control is no longer visible, focus is unchanged.
    /// </summary>
    public void PrepareForOpen()
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            if (IsVisible && _choices.TryGetValue(SelectedStyle, out var choice))
            {
                choice.Host.Focus();
                Keyboard.Focus(choice.Host);
            }
        }));
    }

    private void RefreshSelection()
    {
        foreach ((ImageItemViewModel.InteractiveStyleKind style, (Button host, FrameworkElement check)) in _choices)
        {
            bool selected = style == SelectedStyle;
            // Hidden, unlike Collapsed, keeps the 12-pixel icon and its 6-pixel margin in the
            // layout, so labels line up whether or not a row is selected.
            check.Visibility = selected ? Visibility.Visible : Visibility.Hidden;
            // Help text for the selected row names it as current; every other row describes the
            // change to its lowercased display name.
            AutomationProperties.SetHelpText(host, selected
                ? "Current checkbox style"
                : $"Change checkbox style to {ImageItemViewModel.GetInteractiveStyleDisplayName(style).ToLowerInvariant()}");
        }
    }

    private Button CreateStyleButton(ImageItemViewModel.InteractiveStyleKind style, string automationSuffix)
    {
        var displayName = ImageItemViewModel.GetInteractiveStyleDisplayName(style);
        var button = new Button
        {
            Height = 38d,
            Margin = new Thickness(1),
            Padding = new Thickness(8d, 4d, 6d, 4d),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Tag = style,
            ToolTip = displayName,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "Style.RibbonIconButton");
        button.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, "Style.EditorFocusVisual");
        AutomationProperties.SetAutomationId(button, "ContextBar.Checkbox.Style." + automationSuffix);
        AutomationProperties.SetName(button, displayName);
        button.Click += OnStyleClick;

        var glyph = new InteractiveStyleGlyph
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            InteractiveStyle = style
        };
        glyph.SetResourceReference(FrameworkElement.WidthProperty, "Token.Size.ActionBar.IconFrame");
        glyph.SetResourceReference(FrameworkElement.HeightProperty, "Token.Size.ActionBar.IconFrame");
        glyph.SetResourceReference(Control.ForegroundProperty, "Brush.Icon");

        var label = new TextBlock { Text = displayName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
        var check = new TintedIcon
        {
            Source = Icons.ToolbarCheck,
            Width = 12d,
            Height = 12d,
            Margin = new Thickness(6d, 0d, 0d, 0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        check.SetResourceReference(TintedIcon.TintProperty, "Brush.Icon");

        // The columns are an auto glyph, a star label and an auto check; the glyph is in column 0
        // by default.
        var labelGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(label, 1);
        Grid.SetColumn(check, 2);
        labelGrid.Children.Add(glyph);
        labelGrid.Children.Add(label);
        labelGrid.Children.Add(check);
        button.Content = labelGrid;

        // The check is registered together with its host button, so RefreshSelection and
        // PrepareForOpen can reach both by style.
        _choices.Add(style, (button, check));
        return button;
    }

    private void OnStyleClick(object sender, RoutedEventArgs e)
    {
        // Only the event is raised here; SelectedStyle stays unchanged until the owner sets it.
        if (sender is FrameworkElement { Tag: ImageItemViewModel.InteractiveStyleKind style })
            StyleChosen?.Invoke(this, new InteractiveStyleChosenEventArgs(style));
        e.Handled = true;
    }
}
