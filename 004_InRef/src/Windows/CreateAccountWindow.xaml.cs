/*
 * Hosts the new-account form and forwards its input to a CreateAccountViewModel, which is built
 * from the suggested email unless one is passed in. Both password boxes are wrapped in
 * PasswordFieldController instances that share the reveal controls and clear the view model's
 * error on every edit. Submitting copies both passwords, asks the view model to register, and
 * closes with DialogResult true on success or focuses the failing field otherwise. Every close
 * path is blocked while IsSubmitting is set.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

using InRef.Systems.Authentication.Presentation;

namespace InRef.Windows;

/// <summary>Dedicated credential entry window for new account registration.</summary>
public partial class CreateAccountWindow : Window
{
    private readonly CreateAccountViewModel _viewModel;
    private readonly PasswordFieldController _passwordField;
    private readonly PasswordFieldController _confirmationField;

    public CreateAccountWindow(string? suggestedEmail)
        : this(suggestedEmail, null)
    {
    }

    internal CreateAccountWindow(string? suggestedEmail, CreateAccountViewModel? viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel ?? new CreateAccountViewModel(suggestedEmail);
        DataContext = _viewModel;
        _passwordField = new PasswordFieldController(
            PasswordBox,
            placeholder: null,
            onChanged: _viewModel.ClearError,
            PasswordRevealBox,
            PasswordRevealButton);
        _confirmationField = new PasswordFieldController(
            ConfirmPasswordBox,
            placeholder: null,
            onChanged: _viewModel.ClearError,
            ConfirmPasswordRevealBox,
            ConfirmPasswordRevealButton);
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Focus is placed before the awaited EULA load, so the user can type while the document is
    /// fetched.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_viewModel.Email))
            EmailBox.Focus();
        else
            DisplayNameBox.Focus();

        await _viewModel.LoadEulaAsync();
    }

    private async void OnCreateAccountClick(object sender, RoutedEventArgs e)
    {
        // Both copies are disposed when the handler exits, on the failure return as well as after
        // a successful close.
        using var password = _passwordField.CopyPassword();
        using var confirmation = _confirmationField.CopyPassword();
        if (!await _viewModel.TryRegisterAsync(password, confirmation))
        {
            // The fields are not cleared on failure, so the user can correct the value rather than
            // retype both passwords.
            FocusValidationField();
            return;
        }

        ClearPasswords();
        DialogResult = true;
        Close();
    }

    private void FocusValidationField()
    {
        // A ValidationField value not listed here leaves focus where it is.
        switch (_viewModel.ValidationField)
        {
            case CreateAccountValidationField.DisplayName:
                DisplayNameBox.Focus();
                DisplayNameBox.SelectAll();
                break;
            case CreateAccountValidationField.Email:
                EmailBox.Focus();
                EmailBox.SelectAll();
                break;
            case CreateAccountValidationField.Password:
                _passwordField.Focus(selectAll: false);
                break;
            case CreateAccountValidationField.ConfirmPassword:
                _confirmationField.Focus(selectAll: false);
                break;
            case CreateAccountValidationField.InvitationCode:
                InvitationCodeBox.Focus();
                break;
            case CreateAccountValidationField.EulaAcceptance:
                EulaAcceptanceBox.Focus();
                break;
        }
    }

    private void OnReadEulaClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Eula is { } document)
        {
            var window = new RegistrationEulaWindow(document)
            {
                Owner = this
            };
            window.ShowDialog();
        }
    }

    private async void OnReloadEulaClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.LoadEulaAsync();
    }

    private void OnInputChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The null-conditional keeps a text change that arrives before the constructor assigns
        // _viewModel from throwing.
        _viewModel?.ClearError();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        CancelAndClose();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        // Marking the key handled stops Escape from reaching other handlers after the window
        // starts closing.
        e.Handled = true;
        CancelAndClose();
    }

    private void CancelAndClose()
    {
        // Cancel and Escape are ignored while a registration request is in flight.
        if (_viewModel.IsSubmitting)
            return;

        ClearPasswords();
        DialogResult = false;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // This also blocks closes that bypass CancelAndClose, such as the title-bar button, during
        // submission.
        if (_viewModel.IsSubmitting)
            e.Cancel = true;

        base.OnClosing(e);
    }

    private void ClearPasswords()
    {
        _passwordField.Clear();
        _confirmationField.Clear();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Both controllers are disposed only here, so the password fields must not be used after
        // the window closes.
        Loaded -= OnLoaded;
        _passwordField.Dispose();
        _confirmationField.Dispose();
        base.OnClosed(e);
    }
}
