/*
 * Coordinates a PasswordBox with an optional plain TextBox and toggle button that reveal the
 * password, plus an optional placeholder hidden while a password exists. Edits in either input are
 * mirrored into the other only while revealed, and the _synchronizing flag suppresses the event
 * handlers during these programmatic writes so the two controls do not echo changes back and
 * forth. Each user edit ends in the caller's onChanged callback. Clear and Dispose reset both
 * inputs and the toggle; Dispose also detaches every handler.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace InRef.Systems.Authentication.Presentation;

/// <summary>
/// Presentation helper that keeps a WPF password control's secure backing value and visual
/// placeholder synchronized. The control owns only its reveal presentation; the caller owns the
/// returned secure copy of the credential.
/// </summary>
public sealed class PasswordFieldController : IDisposable
{
    private readonly PasswordBox _input;
    private readonly TextBlock _placeholder;
    private readonly Action _onChanged;
    private readonly TextBox _revealedInput;
    private readonly ToggleButton _revealToggle;
    /// <summary>
    /// True while this class writes to the controls; every handler returns early when it is set.
    /// </summary>
    private bool _synchronizing;
    /// <summary>
    /// Drives placeholder visibility; updated from whichever input the user edited.
    /// </summary>
    private bool _hasPassword;
    private bool _disposed;

    public PasswordFieldController(
        PasswordBox input,
        TextBlock placeholder,
        Action onChanged,
        TextBox revealedInput = null,
        ToggleButton revealToggle = null)
    {
        // The reveal pair must be both present or both absent; a half-supplied pair throws.
        if ((revealedInput == null) != (revealToggle == null))
            throw new ArgumentException("Password reveal requires both an input and a toggle.");
        _input = input ?? throw new ArgumentNullException(nameof(input));
        // The placeholder may be null; UpdateVisualState then does nothing.
        _placeholder = placeholder;
        _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
        _revealedInput = revealedInput;
        _revealToggle = revealToggle;
        _input.PasswordChanged += OnPasswordChanged;
        if (_revealedInput != null && _revealToggle != null)
        {
            // Undo is turned off so the revealed TextBox keeps no history of plaintext edits.
            _revealedInput.IsUndoEnabled = false;
            _revealedInput.TextChanged += OnRevealedPasswordChanged;
            _revealToggle.Checked += OnRevealChanged;
            _revealToggle.Unchecked += OnRevealChanged;
            UpdateRevealState();
        }
        UpdateVisualState();
    }

    /// <summary>Copies the current SecureString and returns a caller-owned read-only copy.</summary>
    public SecureString CopyPassword()
    {
        // The using disposes the secure string read here once its copy is made.
        using var secure = _input.SecurePassword;
        var copy = secure.Copy();
        copy.MakeReadOnly();
        return copy;
    }

    public void Focus(bool selectAll = false)
    {
        // Focuses whichever input is currently visible, so focus follows the reveal state.
        if (_revealedInput?.Visibility == Visibility.Visible)
        {
            _revealedInput.Focus();
            if (selectAll)
                _revealedInput.SelectAll();
            return;
        }
        _input.Focus();
        if (selectAll)
            _input.SelectAll();
    }

    public void Clear()
    {
        // Suppresses the PasswordChanged, TextChanged and Unchecked handlers; the state they would
        // update is set directly afterwards, and onChanged is not called.
        _synchronizing = true;
        try
        {
            _input.Clear();
            _revealedInput?.Clear();
            if (_revealToggle != null)
                _revealToggle.IsChecked = false;
        }
        finally
        {
            _synchronizing = false;
        }
        // Set directly because the suppressed handlers would otherwise recompute it.
        _hasPassword = false;
        UpdateRevealState();
        UpdateVisualState();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before cleanup so a second Dispose call returns at once.
        _disposed = true;
        _input.PasswordChanged -= OnPasswordChanged;
        if (_revealedInput != null && _revealToggle != null)
        {
            _revealedInput.TextChanged -= OnRevealedPasswordChanged;
            _revealToggle.Checked -= OnRevealChanged;
            _revealToggle.Unchecked -= OnRevealChanged;
        }
        // Called after the handlers are detached, leaving both controls empty.
        Clear();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_synchronizing)
            return;
        // The password is read as a secure string only to learn whether it is empty.
        using var secure = _input.SecurePassword;
        _hasPassword = secure.Length > 0;
        UpdateRevealState();
        UpdateVisualState();
        _onChanged();
    }

    private void OnRevealedPasswordChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores TextBox changes unless the toggle is checked, because the hidden TextBox is only
        // written by UpdateRevealState, under the flag.
        if (_synchronizing || _revealedInput == null || _revealToggle?.IsChecked != true)
            return;
        _synchronizing = true;
        try
        {
            // Assigning Password raises PasswordChanged, which the flag suppresses so the edit
            // does not loop back into the TextBox.
            _input.Password = _revealedInput.Text;
            _hasPassword = _revealedInput.Text.Length > 0;
        }
        finally { _synchronizing = false; }
        UpdateVisualState();
        _onChanged();
    }

    private void OnRevealChanged(object sender, RoutedEventArgs e)
    {
        if (_synchronizing)
            return;
        UpdateRevealState();
        // When the toggle itself holds focus, focus moves to the now-visible input so typing can
        // continue.
        if (_revealToggle?.IsKeyboardFocusWithin == true)
            Focus();
    }

    private void UpdateRevealState()
    {
        if (_revealedInput == null || _revealToggle == null)
            return;
        var reveal = _revealToggle.IsChecked == true;
        _synchronizing = true;
        try
        {
            // Hiding empties the TextBox, so plaintext stays there only while the password is
            // revealed.
            _revealedInput.Text = reveal ? _input.Password : string.Empty;
            _revealedInput.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
            _input.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible;
            // The caret goes to the end so typing continues after the existing text.
            if (reveal)
                _revealedInput.CaretIndex = _revealedInput.Text.Length;
        }
        finally
        {
            _synchronizing = false;
        }
    }

    private void UpdateVisualState()
    {
        // The placeholder is visible only while the field is empty.
        if (_placeholder != null)
            _placeholder.Visibility = _hasPassword ? Visibility.Collapsed : Visibility.Visible;
    }
}
