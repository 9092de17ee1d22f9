using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace InRef.Controls;

/// <summary>
/// A button that opens an editor popup holding DropDownContent. Clicking the button toggles the
/// popup and raises Click; IsDropDownOpen follows the popup both ways, so code can open or close
/// it and the popup closing itself (Escape, clicking away) is seen here. The popup sits at
/// Placement relative to the button and can show an anchor tail pointing at it.
/// </summary>
public class EditorDropDownButton : ContentControl
{
    public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
        nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EditorDropDownButton));

    public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
        nameof(IsDropDownOpen), typeof(bool), typeof(EditorDropDownButton),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register(
        nameof(DropDownContent), typeof(object), typeof(EditorDropDownButton), new PropertyMetadata(null));

    public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register(
        nameof(Placement), typeof(PlacementMode), typeof(EditorDropDownButton), new PropertyMetadata(PlacementMode.Bottom));

    public static readonly DependencyProperty DropDownStaysOpenProperty = DependencyProperty.Register(
        nameof(DropDownStaysOpen), typeof(bool), typeof(EditorDropDownButton), new PropertyMetadata(false));

    public static readonly DependencyProperty ShowDropDownTailProperty = DependencyProperty.Register(
        nameof(ShowDropDownTail), typeof(bool), typeof(EditorDropDownButton), new PropertyMetadata(false));

    public static readonly DependencyProperty DropDownMaxHeightProperty = DependencyProperty.Register(
        nameof(DropDownMaxHeight), typeof(double), typeof(EditorDropDownButton), new PropertyMetadata(double.PositiveInfinity));

    /// <summary>Style of the button that opens the popup.</summary>
    public static readonly DependencyProperty TriggerStyleProperty = DependencyProperty.Register(
        nameof(TriggerStyle), typeof(Style), typeof(EditorDropDownButton), new PropertyMetadata(null));

    private ButtonBase? _button;

    static EditorDropDownButton()
    {
        TemplateProperty.OverrideMetadata(typeof(EditorDropDownButton), new FrameworkPropertyMetadata(CreateTemplate()));
        FocusableProperty.OverrideMetadata(typeof(EditorDropDownButton), new FrameworkPropertyMetadata(false));
    }

    public event RoutedEventHandler Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    public bool IsDropDownOpen
    {
        get => (bool)GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    public object? DropDownContent
    {
        get => GetValue(DropDownContentProperty);
        set => SetValue(DropDownContentProperty, value);
    }

    public PlacementMode Placement
    {
        get => (PlacementMode)GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    public bool DropDownStaysOpen
    {
        get => (bool)GetValue(DropDownStaysOpenProperty);
        set => SetValue(DropDownStaysOpenProperty, value);
    }

    public bool ShowDropDownTail
    {
        get => (bool)GetValue(ShowDropDownTailProperty);
        set => SetValue(ShowDropDownTailProperty, value);
    }

    public double DropDownMaxHeight
    {
        get => (double)GetValue(DropDownMaxHeightProperty);
        set => SetValue(DropDownMaxHeightProperty, value);
    }

    public Style? TriggerStyle
    {
        get => (Style?)GetValue(TriggerStyleProperty);
        set => SetValue(TriggerStyleProperty, value);
    }

    public override void OnApplyTemplate()
    {
        if (_button is not null)
        {
            _button.Click -= OnButtonClick;
        }

        base.OnApplyTemplate();
        _button = GetTemplateChild("PART_Button") as ButtonBase;
        if (_button is not null)
        {
            _button.Click += OnButtonClick;
        }

        if (GetTemplateChild("PART_Popup") is EditorPopupSurface popup)
        {
            popup.PlacementTarget = _button ?? (UIElement)this;
        }
    }

    /// <summary>
    /// The template button is a toggle bound to IsDropDownOpen, so the state has already flipped
    /// when Click is raised here.
    /// </summary>
    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RaiseEvent(new RoutedEventArgs(ClickEvent, this));
    }

    private static ControlTemplate CreateTemplate()
    {
        FrameworkElementFactory root = new(typeof(Grid));

        FrameworkElementFactory button = new(typeof(ToggleButton), "PART_Button");
        button.SetValue(ContentControl.ContentProperty, new TemplateBindingExtension(ContentProperty));
        button.SetValue(Control.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        button.SetValue(FrameworkElement.StyleProperty, new TemplateBindingExtension(TriggerStyleProperty));
        button.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IsDropDownOpen))
        {
            RelativeSource = RelativeSource.TemplatedParent,
            Mode = BindingMode.TwoWay
        });
        root.AppendChild(button);

        FrameworkElementFactory popup = new(typeof(EditorPopupSurface), "PART_Popup");
        popup.SetValue(ContentControl.ContentProperty, new TemplateBindingExtension(DropDownContentProperty));
        popup.SetValue(EditorPopupSurface.PlacementProperty, new TemplateBindingExtension(PlacementProperty));
        popup.SetValue(EditorPopupSurface.ShowAnchorTailProperty, new TemplateBindingExtension(ShowDropDownTailProperty));
        popup.SetValue(EditorPopupSurface.StaysOpenProperty, new TemplateBindingExtension(DropDownStaysOpenProperty));
        popup.SetValue(EditorPopupSurface.MaxOverlayHeightProperty, new TemplateBindingExtension(DropDownMaxHeightProperty));
        popup.SetBinding(EditorPopupSurface.IsOpenProperty, new Binding(nameof(IsDropDownOpen))
        {
            RelativeSource = RelativeSource.TemplatedParent,
            Mode = BindingMode.TwoWay
        });
        root.AppendChild(popup);

        return new ControlTemplate(typeof(EditorDropDownButton)) { VisualTree = root };
    }
}
