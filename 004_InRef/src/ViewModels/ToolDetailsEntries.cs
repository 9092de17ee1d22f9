/*
 * Rows of the Details panel hold delegates rather than values: each getter invokes an accessor on
 * the owner, and each setter or edit action passes through a mutation delegate. Nothing is cached,
 * so bindings learn of a change only when Refresh raises it; the base raises IsVisible and
 * IsEnabled, and each subclass appends its own properties. Every edit path here (number Value,
 * toggle IsOn, choice Select, PickColor) first checks IsEnabled and does nothing while disabled.
 * Choice options route selection through their parent entry. The colour entry packs colours as
 * 0xAARRGGBB uints and picks either through a caller-supplied flow or the shared
 * ColorPickerService.
 */
using System.Windows;
using System.Windows.Media;
using InRef.Foundation;

namespace InRef.ViewModels;

/// <summary>
/// One row of a tool Details section. Subclasses read and write the owner through the accessors
/// the catalog hands them, so a row always shows the live setting; Refresh re-raises what may
/// have changed after an owner property changed.
/// </summary>
public abstract class ToolDetailsEntryViewModel : ObservableObject
{
    /// <summary>
    /// Both are optional; a null delegate counts as true, so such a row is always visible and
    /// editable.
    /// </summary>
    private readonly Func<bool>? _isAvailable;
    private readonly Func<bool>? _canEdit;

    protected ToolDetailsEntryViewModel(
        string id,
        string label,
        string description,
        ImageSource? icon,
        string automationId,
        Func<bool>? isAvailable = null,
        Func<bool>? canEdit = null)
    {
        Id = id;
        Label = label;
        Description = description;
        Icon = icon;
        AutomationId = automationId;
        _isAvailable = isAvailable;
        _canEdit = canEdit;
    }

    public string Id { get; }
    public string Label { get; }
    public string Description { get; }
    public ImageSource? Icon { get; }
    public string AutomationId { get; }

    /// <summary>False hides the row, for settings that do not apply in the current mode.</summary>
    public bool IsVisible => _isAvailable?.Invoke() ?? true;

    /// <summary>False shows the row greyed out, for settings the current mode ignores.</summary>
    public bool IsEnabled => _canEdit?.Invoke() ?? true;

    /// <summary>
    /// Virtual so each row type adds its own properties; every override here calls base first so
    /// visibility and enablement update as well.
    /// </summary>
    internal virtual void Refresh()
    {
        Raise(nameof(IsVisible));
        Raise(nameof(IsEnabled));
    }
}

/// <summary>A numeric setting edited with a scrub box between a live minimum and a maximum.</summary>
public sealed class ToolDetailsNumberEntryViewModel : ToolDetailsEntryViewModel
{
    private readonly Func<double> _accessor;
    private readonly Action<double> _mutation;
    /// <summary>
    /// The minimum is a delegate because it may depend on owner state, unlike Maximum, which is
    /// fixed at construction; Refresh re-raises it for that reason.
    /// </summary>
    private readonly Func<double> _minimum;

    internal ToolDetailsNumberEntryViewModel(
        string id,
        string label,
        Func<double> accessor,
        Action<double> mutation,
        Func<double> minimum,
        double maximum,
        double step,
        int decimalPlaces,
        double dragSensitivity,
        string description,
        ImageSource? icon,
        string automationId,
        Func<bool>? isAvailable = null,
        Func<bool>? canEdit = null)
        : base(id, label, description, icon, automationId, isAvailable, canEdit)
    {
        _accessor = accessor;
        _mutation = mutation;
        _minimum = minimum;
        Maximum = maximum;
        Step = step;
        DecimalPlaces = decimalPlaces;
        DragSensitivity = dragSensitivity;
    }

    public double Minimum => _minimum();
    public double Maximum { get; }
    public double Step { get; }
    public int DecimalPlaces { get; }
    public double DragSensitivity { get; }

    /// <summary>Values outside the range are held to it before they reach the owner.</summary>
    public double Value
    {
        get => _accessor();
        set
        {
            // NaN and infinities are dropped without effect, as are writes while the row is
            // disabled.
            if (!double.IsFinite(value) || !IsEnabled)
                return;
            // Math.Min keeps the lower bound no greater than the upper one: with a live minimum of
            // 120 and Maximum 100 the range becomes 100..100 instead of an invalid clamp. With a
            // range of 1..100, typing 150 sends 100 to the owner.
            _mutation(Math.Clamp(value, Math.Min(Minimum, Maximum), Maximum));
            // The next read of Value goes through the accessor again, so the view shows what the
            // owner actually stored, such as the clamped number.
            Raise();
        }
    }

    internal override void Refresh()
    {
        base.Refresh();
        Raise(nameof(Minimum));
        // Value is re-raised because the setting may have been changed on the owner by something
        // other than this row.
        Raise(nameof(Value));
    }
}

/// <summary>An on/off setting.</summary>
public sealed class ToolDetailsToggleEntryViewModel : ToolDetailsEntryViewModel
{
    private readonly Func<bool> _accessor;
    private readonly Action<bool> _mutation;

    internal ToolDetailsToggleEntryViewModel(
        string id,
        string label,
        Func<bool> accessor,
        Action<bool> mutation,
        string description,
        ImageSource? icon,
        string automationId,
        Func<bool>? isAvailable = null,
        Func<bool>? canEdit = null)
        : base(id, label, description, icon, automationId, isAvailable, canEdit)
    {
        _accessor = accessor;
        _mutation = mutation;
    }

    public bool IsOn
    {
        get => _accessor();
        set
        {
            // A disabled toggle drops the write and raises nothing.
            if (!IsEnabled)
                return;
            _mutation(value);
            Raise();
        }
    }

    internal override void Refresh()
    {
        base.Refresh();
        Raise(nameof(IsOn));
    }
}

/// <summary>One option of a choice row, as the catalog describes it.</summary>
public sealed record ToolDetailsChoiceOptionSpec(
    string Key,
    string Label,
    string Description,
    ImageSource? Icon,
    string AutomationId);

/// <summary>A choice between a few named options, one of them selected.</summary>
public sealed class ToolDetailsChoiceEntryViewModel : ToolDetailsEntryViewModel
{
    private readonly Func<string> _selectedKey;
    private readonly Action<string> _select;

    internal ToolDetailsChoiceEntryViewModel(
        string id,
        string label,
        Func<string> selectedKey,
        Action<string> select,
        string description,
        string automationId,
        params ToolDetailsChoiceOptionSpec[] options)
        : base(id, label, description, null, automationId)
    {
        _selectedKey = selectedKey;
        _select = select;
        // Options are built once, each holding this entry, so they read SelectedKey live and send
        // checks back through Select.
        Options = options.Select(spec => new ToolDetailsChoiceOptionViewModel(this, spec)).ToArray();
    }

    public IReadOnlyList<ToolDetailsChoiceOptionViewModel> Options { get; }

    public string SelectedKey => _selectedKey();

    /// <summary>
    /// The only path that changes the choice; after the mutation, Refresh re-raises SelectedKey and
    /// every option's IsSelected, so the previously selected option shows as unchecked.
    /// </summary>
    internal void Select(string key)
    {
        if (!IsEnabled)
            return;
        _select(key);
        Refresh();
    }

    internal override void Refresh()
    {
        base.Refresh();
        Raise(nameof(SelectedKey));
        foreach (var option in Options)
            option.Refresh();
    }
}

/// <summary>An option of a choice row; checking it selects it.</summary>
public sealed class ToolDetailsChoiceOptionViewModel : ObservableObject
{
    private readonly ToolDetailsChoiceEntryViewModel _owner;
    private readonly ToolDetailsChoiceOptionSpec _spec;

    internal ToolDetailsChoiceOptionViewModel(ToolDetailsChoiceEntryViewModel owner, ToolDetailsChoiceOptionSpec spec)
    {
        _owner = owner;
        _spec = spec;
    }

    public string Key => _spec.Key;
    public string Label => _spec.Label;
    public string Description => _spec.Description;
    public ImageSource? Icon => _spec.Icon;
    public string AutomationId => _spec.AutomationId;

    public bool IsSelected
    {
        // Ordinal comparison: the key must match exactly, including case.
        get => string.Equals(_owner.SelectedKey, Key, StringComparison.Ordinal);
        set
        {
            // Writing false does nothing, so an option stops being selected only when another one
            // is selected.
            if (value)
                _owner.Select(Key);
        }
    }

    internal void Refresh() => Raise(nameof(IsSelected));
}

/// <summary>
/// A colour setting with an optional gradient. Picking opens the shared colour picker (or the
/// caller's own picker flow when one is given) on the current colour.
/// </summary>
public sealed class ToolDetailsColorEntryViewModel : ToolDetailsEntryViewModel
{
    private readonly MainViewModel _owner;
    private readonly Func<uint> _accessor;
    private readonly Action<uint> _mutation;
    private readonly string _pickerTitle;
    private readonly Func<IReadOnlyList<uint>?>? _gradientAccessor;
    private readonly Action<IReadOnlyList<uint>?>? _gradientMutation;
    private readonly Action<Window, FrameworkElement?>? _pickMore;

    internal ToolDetailsColorEntryViewModel(
        string id,
        string label,
        MainViewModel owner,
        Func<uint> accessor,
        Action<uint> mutation,
        string pickerTitle,
        string description,
        ImageSource? icon,
        string automationId,
        Func<bool>? canEdit = null,
        Func<IReadOnlyList<uint>?>? gradientAccessor = null,
        Action<IReadOnlyList<uint>?>? gradientMutation = null,
        Action<Window, FrameworkElement?>? pickMore = null)
        : base(id, label, description, icon, automationId, null, canEdit)
    {
        _owner = owner;
        _accessor = accessor;
        _mutation = mutation;
        _pickerTitle = pickerTitle;
        _gradientAccessor = gradientAccessor;
        _gradientMutation = gradientMutation;
        _pickMore = pickMore;
    }

    public uint ColorArgb => _accessor();

    /// <summary>
    /// Eight uppercase hex digits in ARGB order, e.g. 0x80FF0000 gives #80FF0000.
    /// </summary>
    public string ColorHex => $"#{ColorArgb:X8}";

    /// <summary>The gradient when one is set (two stops or more), else the plain colour.</summary>
    public Brush ColorBrush
    {
        get
        {
            var gradient = _gradientAccessor?.Invoke();
            // Stops are spaced evenly from 0 to 1: three colours land at 0, 0.5 and 1. The angle
            // of 0 runs the gradient horizontally. An empty or one-stop list falls back to the
            // solid colour.
            Brush brush = gradient is { Count: >= 2 }
                ? new LinearGradientBrush(new GradientStopCollection(gradient.Select((argb, index) =>
                    new GradientStop(ToColor(argb), index / (double)(gradient.Count - 1)))), 0)
                : new SolidColorBrush(ToColor(ColorArgb));
            // Freezing makes the brush immutable; a new brush is built on every read, so each
            // Refresh hands the view a fresh one.
            brush.Freeze();
            return brush;
        }
    }

    public void PickColor(Window? owner) => PickColor(owner, null);

    public void PickColor(Window? owner, FrameworkElement? placementTarget)
    {
        if (!IsEnabled)
            return;
        // The caller's own flow needs a window, so a null owner falls back to the shared picker.
        // The flow writes to the owner itself, which is why only Refresh follows it.
        if (_pickMore is not null && owner is not null)
        {
            _pickMore(owner, placementTarget);
            Refresh();
            return;
        }

        // Filled by the picker's gradient callback, which is passed only when this row can store a
        // gradient; the callback copies the list it receives.
        IReadOnlyList<uint>? pickedGradient = null;
        // The colour callback writes every colour the picker reports straight to the owner, before
        // the picker returns.
        var picked = Services.ColorPickerService.PickColor(
            owner,
            ToColor(ColorArgb),
            true,
            _pickerTitle,
            _owner.Board,
            color => _mutation(ToArgb(color)),
            placementTarget,
            _gradientMutation is null ? null : gradient => pickedGradient = gradient?.ToList(),
            _gradientAccessor?.Invoke());
        // A gradient of two or more stops wins. Otherwise a returned colour is stored and any
        // gradient is cleared with null. When neither comes back, only what the live colour
        // callback wrote remains.
        if (pickedGradient is { Count: >= 2 } && _gradientMutation is not null)
            _gradientMutation(pickedGradient);
        else if (picked is { } color)
        {
            _mutation(ToArgb(color));
            _gradientMutation?.Invoke(null);
        }

        // Runs whatever the outcome, so bindings re-read anything the live callback has already
        // changed.
        Refresh();
    }

    internal override void Refresh()
    {
        base.Refresh();
        Raise(nameof(ColorArgb));
        Raise(nameof(ColorHex));
        Raise(nameof(ColorBrush));
    }

    /// <summary>
    /// Unpacks 0xAARRGGBB by shifting: 0x80FF0000 gives A 128, R 255, G 0, B 0. ToArgb below packs
    /// the bytes back in the same order.
    /// </summary>
    private static Color ToColor(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    private static uint ToArgb(Color color) =>
        (uint)color.A << 24 | (uint)color.R << 16 | (uint)color.G << 8 | color.B;
}

/// <summary>A read-only fact about the tool.</summary>
public sealed class ToolDetailsValueEntryViewModel : ToolDetailsEntryViewModel
{
    private readonly Func<string> _value;

    internal ToolDetailsValueEntryViewModel(
        string id,
        string label,
        Func<string> value,
        string description,
        ImageSource? icon,
        string automationId)
        : base(id, label, description, icon, automationId)
    {
        _value = value;
    }

    public string Value => _value();

    internal override void Refresh()
    {
        base.Refresh();
        Raise(nameof(Value));
    }
}

/// <summary>A pointer or keyboard gesture and what it does.</summary>
public sealed class ToolDetailsShortcutEntryViewModel : ToolDetailsEntryViewModel
{
    private readonly Func<string> _gesture;

    internal ToolDetailsShortcutEntryViewModel(
        string id,
        Func<string> gesture,
        string action,
        string description,
        string automationId)
        : base(id, action, description, null, automationId)
    {
        _gesture = gesture;
    }

    public string Gesture => _gesture();

    /// <summary>
    /// The action text is the label handed to the base class; shortcut rows carry no icon.
    /// </summary>
    public string Action => Label;

    internal override void Refresh()
    {
        base.Refresh();
        Raise(nameof(Gesture));
    }
}

/// <summary>A note or hint shown as a block of text.</summary>
public sealed class ToolDetailsCalloutEntryViewModel : ToolDetailsEntryViewModel
{
    private readonly Func<string> _text;

    /// <summary>
    /// Label and description are empty; the row's only content is Text, read through the delegate
    /// on every access.
    /// </summary>
    internal ToolDetailsCalloutEntryViewModel(string id, Func<string> text, string automationId)
        : base(id, string.Empty, string.Empty, null, automationId)
    {
        _text = text;
    }

    public string Text => _text();

    internal override void Refresh()
    {
        base.Refresh();
        Raise(nameof(Text));
    }
}
