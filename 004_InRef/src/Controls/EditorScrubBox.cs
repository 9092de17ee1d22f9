/*
 * Provides a numeric text box whose value can be typed or scrubbed by dragging horizontally. A
 * left press captures the mouse, and a horizontal move of two or more units turns the press into a
 * scrub that sets Value to the start value plus the offset times DragSensitivity. A press released
 * without such a move focuses the box and selects its text instead. Typed text is committed on
 * Enter or focus loss, parsed and passed through CoerceValue. Every Value change rewrites Text
 * through FormatValue and raises ValueChanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace InRef.Controls;

public class EditorScrubBox : EditorTextBox
{
    /// <summary>
    /// Two-way by default, so a plain binding receives values set by dragging or typing without
    /// specifying a mode.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(EditorScrubBox),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

    /// <summary>
    /// Minimum and Maximum default to infinities, which leaves values unclamped. Minimum must not
    /// exceed Maximum, or Math.Clamp in CoerceValue throws.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(
            nameof(Minimum),
            typeof(double),
            typeof(EditorScrubBox),
            new PropertyMetadata(double.NegativeInfinity));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(
            nameof(Maximum),
            typeof(double),
            typeof(EditorScrubBox),
            new PropertyMetadata(double.PositiveInfinity));

    /// <summary>
    /// Zero or negative disables snapping; with Step 0.25, a value of 3.13 becomes 12.52 steps,
    /// rounds to 13, and yields 3.25.
    /// </summary>
    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(
            nameof(Step),
            typeof(double),
            typeof(EditorScrubBox),
            new PropertyMetadata(0d));

    /// <summary>
    /// Controls both the rounding in CoerceValue and the number of digits shown; a value of 0 or
    /// less displays whole numbers.
    /// </summary>
    public static readonly DependencyProperty DecimalPlacesProperty =
        DependencyProperty.Register(
            nameof(DecimalPlaces),
            typeof(int),
            typeof(EditorScrubBox),
            new PropertyMetadata(2));

    /// <summary>
    /// Value change per horizontal screen unit while dragging; at 0.1, a 30-unit drag adds 3.
    /// </summary>
    public static readonly DependencyProperty DragSensitivityProperty =
        DependencyProperty.Register(
            nameof(DragSensitivity),
            typeof(double),
            typeof(EditorScrubBox),
            new PropertyMetadata(0.1));

    /// <summary>
    /// True while UpdateTextFromValue is writing Text, so CommitText can ignore that write.
    /// </summary>
    private bool _isUpdatingText;
    private bool _isPointerDown;
    private bool _isScrubbing;
    private Point _dragStartScreen;
    private double _dragStartValue;
    private Cursor _previousCursor;

    public event RoutedPropertyChangedEventHandler<double> ValueChanged;

    public EditorScrubBox()
    {
        TextAlignment = TextAlignment.Center;
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;

        PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        PreviewMouseMove += OnPreviewMouseMove;
        LostKeyboardFocus += OnLostKeyboardFocus;
        GotKeyboardFocus += OnGotKeyboardFocus;
        PreviewKeyDown += OnPreviewKeyDown;
        // Text is only formatted from Value on Loaded, so until then it keeps whatever the default
        // or XAML gave it.
        Loaded += (_, _) => UpdateTextFromValue();
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Step
    {
        get => (double)GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    public int DecimalPlaces
    {
        get => (int)GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    public double DragSensitivity
    {
        get => (double)GetValue(DragSensitivityProperty);
        set => SetValue(DragSensitivityProperty, value);
    }

    /// <summary>
    /// Runs for every Value change, including those made by bindings, so the displayed text always
    /// follows Value.
    /// </summary>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EditorScrubBox control)
        {
            control.UpdateTextFromValue();
            control.ValueChanged?.Invoke(
                control,
                new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue));
        }
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled)
        {
            return;
        }

        _isPointerDown = true;
        _isScrubbing = false;
        // Positions are kept in screen coordinates so the drag offset stays correct even when the
        // pointer leaves the control while captured.
        _dragStartScreen = PointToScreen(e.GetPosition(this));
        _dragStartValue = Value;
        _previousCursor = Cursor;
        Cursor = Cursors.SizeWE;
        CaptureMouse();
        // Marking the press handled stops the TextBox from placing the caret, so a drag does not
        // also start a text selection.
        e.Handled = true;
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Ignores moves unless this control started the press, still holds capture, and the left
        // button is still down.
        if (!_isPointerDown || !IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point screen = PointToScreen(e.GetPosition(this));
        double horizontalDelta = screen.X - _dragStartScreen.X;
        // A dead zone of two units separates a click from a scrub; once crossed, scrubbing stays
        // on until release.
        if (!_isScrubbing && Math.Abs(horizontalDelta) >= 2)
        {
            _isScrubbing = true;
        }

        if (!_isScrubbing)
        {
            return;
        }

        double sensitivity = DragSensitivity;
        ModifierKeys modifiers = Keyboard.Modifiers;
        // Shift scales sensitivity by 0.2 and Control by 5, so the default 0.1 becomes 0.02 with
        // Shift, 0.5 with Control, and 0.1 with both.
        if ((modifiers & ModifierKeys.Shift) != 0)
        {
            sensitivity *= 0.2;
        }

        if ((modifiers & ModifierKeys.Control) != 0)
        {
            sensitivity *= 5;
        }

        // Each move computes from the start value and the total offset rather than adding
        // increments, so rounding in CoerceValue does not pile up during a drag.
        Value = CoerceValue(_dragStartValue + (horizontalDelta * sensitivity));
        e.Handled = true;
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPointerDown || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // Read before EndPointerInteraction, which clears the flag.
        bool wasScrubbing = _isScrubbing;
        EndPointerInteraction();
        if (wasScrubbing)
        {
            e.Handled = true;
            return;
        }

        // A release without dragging behaves like a click into the field: it takes focus and
        // selects all the text for typing.
        Focus();
        SelectAll();
        e.Handled = true;
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitText();
    }

    /// <summary>
    /// Skipped during a press because the mouse-up handler selects the text itself once it knows
    /// whether the press was a drag.
    /// </summary>
    private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!_isPointerDown)
        {
            SelectAll();
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitText();
            // Moving focus raises LostKeyboardFocus, which commits again; by then Text matches the
            // formatted Value, so nothing changes.
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape throws away the typed text by reformatting the current Value.
            UpdateTextFromValue();
            SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Handles capture being taken away before the button is released, which would otherwise leave
    /// the box stuck in a drag state. EndPointerInteraction releasing capture also lands here, but
    /// by then the flag is already cleared.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_isPointerDown)
        {
            EndPointerInteraction();
        }
    }

    private void EndPointerInteraction()
    {
        _isPointerDown = false;
        _isScrubbing = false;
        Cursor = _previousCursor;
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }
    }

    private void CommitText()
    {
        if (_isUpdatingText)
        {
            return;
        }

        // Text that still equals the formatted Value is not reparsed, so focusing in and out never
        // re-rounds the value. Unparsable text leaves Value unchanged and is overwritten by the
        // reformat below.
        if (!string.Equals(Text, FormatValue(Value), StringComparison.Ordinal)
            && TryParseText(Text, out double parsed))
        {
            Value = CoerceValue(parsed);
        }

        UpdateTextFromValue();
    }

    private void UpdateTextFromValue()
    {
        _isUpdatingText = true;
        Text = FormatValue(Value);
        _isUpdatingText = false;
    }

    /// <summary>
    /// Clamps first, then snaps to Step, then rounds to DecimalPlaces, all rounding halves away
    /// from zero. Snapping after the clamp can move a value slightly outside Minimum or Maximum
    /// when those are not multiples of Step.
    /// </summary>
    private double CoerceValue(double value)
    {
        double result = Math.Clamp(value, Minimum, Maximum);
        if (Step > 0)
        {
            result = Math.Round(result / Step, MidpointRounding.AwayFromZero) * Step;
        }

        if (DecimalPlaces >= 0)
        {
            result = Math.Round(result, DecimalPlaces, MidpointRounding.AwayFromZero);
        }

        return result;
    }

    private string FormatValue(double value)
    {
        if (DecimalPlaces <= 0)
        {
            // With DecimalPlaces 0 or less, 2.5 displays as "3".
            return Math.Round(value, 0, MidpointRounding.AwayFromZero)
                .ToString("0", CultureInfo.InvariantCulture);
        }

        string formatted = value.ToString($"F{DecimalPlaces}", CultureInfo.InvariantCulture);
        // Trailing zeros are trimmed and then a bare point, so with two places 1.50 shows "1.5"
        // and 10.00 shows "10"; the point stops the zero trim from reaching the integer digits.
        return formatted.Contains(".", StringComparison.Ordinal)
            ? formatted.TrimEnd('0').TrimEnd('.')
            : formatted;
    }

    /// <summary>
    /// The invariant culture is tried first, so "1.5" always parses. The current culture is the
    /// fallback, so input with a local decimal separator is accepted as well.
    /// </summary>
    private static bool TryParseText(string text, out double value)
    {
        if (double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value))
        {
            return true;
        }

        return double.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.CurrentCulture,
            out value);
    }
}
