/*
 * A content control whose template supplies a trigger button named PART_Button. A click on that
 * button, or an automation Invoke, raises the bubbling Click event and then flips IsDropDownOpen.
 * DropDownContent is the XAML content property, so nested markup becomes the drop-down while
 * Content feeds the trigger. The stays-open, maximum height, tail, placement and trigger style
 * properties are not read by this class's own code. The automation peer reports IsDropDownOpen as
 * the expand state and can open or close the drop-down without raising Click.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace InRef.Controls;

/// <summary>
/// A trigger button that opens its DropDownContent in the shared editor popup. Content is what
/// the trigger shows; an element written inside the tag in XAML is the drop-down content. Each
/// click of the trigger raises Click and then toggles the drop-down.
/// </summary>
[ContentProperty(nameof(DropDownContent))]
public class EditorDropDownButton : ContentControl
{
    public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register(
        nameof(DropDownContent), typeof(object), typeof(EditorDropDownButton), new PropertyMetadata(null));

    /// <summary>Two-way by default, so a light dismiss of the popup reaches a bound flag.</summary>
    public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
        nameof(IsDropDownOpen), typeof(bool), typeof(EditorDropDownButton),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty DropDownStaysOpenProperty = DependencyProperty.Register(
        nameof(DropDownStaysOpen), typeof(bool), typeof(EditorDropDownButton), new PropertyMetadata(false));

    /// <summary>
    /// Height cap for the drop-down, 420 by default; this class only stores it.
    /// </summary>
    public static readonly DependencyProperty DropDownMaxHeightProperty = DependencyProperty.Register(
        nameof(DropDownMaxHeight), typeof(double), typeof(EditorDropDownButton), new PropertyMetadata(420.0));

    public static readonly DependencyProperty ShowDropDownTailProperty = DependencyProperty.Register(
        nameof(ShowDropDownTail), typeof(bool), typeof(EditorDropDownButton), new PropertyMetadata(false));

    public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register(
        nameof(Placement), typeof(PlacementMode), typeof(EditorDropDownButton), new PropertyMetadata(PlacementMode.Bottom));

    /// <summary>Style of the trigger button; null leaves the trigger with the default button look.</summary>
    public static readonly DependencyProperty TriggerStyleProperty = DependencyProperty.Register(
        nameof(TriggerStyle), typeof(Style), typeof(EditorDropDownButton), new PropertyMetadata(null));

    /// <summary>
    /// Bubbling, so a parent can handle Click from any drop-down button inside it.
    /// </summary>
    public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
        nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EditorDropDownButton));

    /// <summary>
    /// The template's trigger button, kept so its Click handler can be removed when a new template
    /// is applied.
    /// </summary>
    private ButtonBase? _button;

    static EditorDropDownButton()
    {
        // Each instance gets the template from EditorPopupTemplates unless a style or local value
        // replaces it.
        TemplateProperty.OverrideMetadata(typeof(EditorDropDownButton),
            new FrameworkPropertyMetadata(EditorPopupTemplates.CreateDropDownButtonTemplate()));
        // The control itself takes no keyboard focus.
        FocusableProperty.OverrideMetadata(typeof(EditorDropDownButton), new FrameworkPropertyMetadata(false));
    }

    public event RoutedEventHandler Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    public override void OnApplyTemplate()
    {
        // The previous template's button is unhooked first, so reapplying a template neither
        // leaves a handler on a discarded button nor attaches twice.
        if (_button is not null)
            _button.Click -= OnButtonClick;
        base.OnApplyTemplate();
        // If the template has no ButtonBase named PART_Button, no click is wired and the drop-down
        // opens only through IsDropDownOpen or automation.
        _button = GetTemplateChild("PART_Button") as ButtonBase;
        if (_button is not null)
            _button.Click += OnButtonClick;
    }

    /// <summary>Raises Click, then toggles the drop-down, as a click of the trigger does; Click
    /// handlers read IsDropDownOpen as it was before the click.</summary>
    internal void PerformClick()
    {
        RaiseEvent(new RoutedEventArgs(ClickEvent, this));
        // Toggles from the current value, so a second click closes the drop-down again; with the
        // two-way default, the change reaches a bound flag.
        IsDropDownOpen = !IsDropDownOpen;
    }

    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
        // Marks the inner button's Click handled so it stops bubbling; listeners see this
        // control's own Click instead.
        e.Handled = true;
        PerformClick();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new EditorDropDownButtonAutomationPeer(this);

    public object? DropDownContent
    {
        get => GetValue(DropDownContentProperty);
        set => SetValue(DropDownContentProperty, value);
    }

    public bool IsDropDownOpen
    {
        get => (bool)GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    public bool DropDownStaysOpen
    {
        get => (bool)GetValue(DropDownStaysOpenProperty);
        set => SetValue(DropDownStaysOpenProperty, value);
    }

    public double DropDownMaxHeight
    {
        get => (double)GetValue(DropDownMaxHeightProperty);
        set => SetValue(DropDownMaxHeightProperty, value);
    }

    public bool ShowDropDownTail
    {
        get => (bool)GetValue(ShowDropDownTailProperty);
        set => SetValue(ShowDropDownTailProperty, value);
    }

    public PlacementMode Placement
    {
        get => (PlacementMode)GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    public Style? TriggerStyle
    {
        get => (Style?)GetValue(TriggerStyleProperty);
        set => SetValue(TriggerStyleProperty, value);
    }
}

/// <summary>
/// Exposes the drop-down to UI automation as an invokable, expandable button.
/// </summary>
internal sealed class EditorDropDownButtonAutomationPeer(EditorDropDownButton owner)
    : FrameworkElementAutomationPeer(owner), IExpandCollapseProvider, IInvokeProvider
{
    private EditorDropDownButton Button => (EditorDropDownButton)Owner;

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

    protected override string GetClassNameCore() => nameof(EditorDropDownButton);

    /// <summary>
    /// The peer implements both patterns itself, so it returns itself for either and leaves every
    /// other pattern to the base class.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface is PatternInterface.ExpandCollapse or PatternInterface.Invoke
            ? this
            : base.GetPattern(patternInterface);

    public ExpandCollapseState ExpandCollapseState =>
        Button.IsDropDownOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    /// <summary>
    /// Expand and Collapse set the flag directly and raise no Click, unlike Invoke.
    /// </summary>
    public void Expand() => Button.IsDropDownOpen = true;

    public void Collapse() => Button.IsDropDownOpen = false;

    /// <summary>
    /// Goes through PerformClick, just as a mouse click does: Click first, then the toggle.
    /// </summary>
    public void Invoke() => Button.PerformClick();
}
