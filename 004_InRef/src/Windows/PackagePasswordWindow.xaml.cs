using System;
using System.Windows;
using InRef.Services.Crypto;

namespace InRef.Windows;

/// <summary>
/// Asks for the password of an encrypted .inref package: a new one (entered twice and held to the
/// password policy) when protecting or re-keying a package, or the current one when opening it,
/// where the caller's check decides whether the dialog may close.
/// </summary>
public partial class PackagePasswordWindow : Window
{
    private readonly bool _create;
    /// <summary>Returns null when the password opens the package, otherwise the message to show.</summary>
    private readonly Func<string, string?>? _openValidator;
    private string? _password;

    private PackagePasswordWindow(string packageLabel, string purpose, bool create, Func<string, string?>? openValidator)
    {
        InitializeComponent();
        _create = create;
        _openValidator = openValidator;

        string label = string.IsNullOrWhiteSpace(packageLabel) ? "this package" : packageLabel.Trim();
        string reason = string.IsNullOrWhiteSpace(purpose) ? "continue" : purpose.Trim();
        if (create)
        {
            TitleText.Text = "Protect Package";
            DescriptionText.Text = $"Choose a password for {label}. It will be needed to {reason}. InRef cannot recover a forgotten package password.";
            AcceptButton.Content = "Set Password";
        }
        else
        {
            TitleText.Text = "Unlock Package";
            DescriptionText.Text = $"{label} is encrypted. Enter its password to {reason}.";
            ConfirmPasswordPanel.Visibility = Visibility.Collapsed;
            AcceptButton.Content = "Unlock";
        }

        Loaded += (_, _) => PasswordBox.Focus();
        Closed += (_, _) =>
        {
            PasswordBox.Clear();
            ConfirmPasswordBox.Clear();
        };
    }

    /// <summary>The new password, or null when the dialog was canceled.</summary>
    public static string? PromptForCreate(Window? owner, string packageLabel, string purpose)
        => Show(new PackagePasswordWindow(packageLabel, purpose, create: true, openValidator: null) { Owner = owner });

    /// <summary>The password that passed the caller's check, or null when the dialog was canceled.</summary>
    public static string? PromptForOpen(Window? owner, string packageLabel, string purpose, Func<string, string?> validator)
        => Show(new PackagePasswordWindow(packageLabel, purpose, create: false, openValidator: validator) { Owner = owner });

    private static string? Show(PackagePasswordWindow window)
        => window.ShowDialog() == true ? window._password : null;

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        string password = PasswordBox.Password ?? string.Empty;
        if (_create)
        {
            if (!PasswordPolicy.TryValidateNewPassword(password, out string? policyError))
            {
                ShowError(policyError ?? "The password does not meet the password policy.");
                return;
            }

            if (!string.Equals(password, ConfirmPasswordBox.Password ?? string.Empty, StringComparison.Ordinal))
            {
                ErrorText.Text = "The passwords do not match.";
                ConfirmPasswordBox.Focus();
                ConfirmPasswordBox.SelectAll();
                return;
            }
        }
        else
        {
            if (password.Length == 0)
            {
                ShowError("Enter the package password first.");
                return;
            }

            string? openError;
            try
            {
                openError = _openValidator?.Invoke(password);
            }
            catch (Exception ex)
            {
                openError = "The package password could not be checked: " + ex.Message;
            }

            if (!string.IsNullOrWhiteSpace(openError))
            {
                ShowError(openError);
                return;
            }
        }

        _password = password;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        PasswordBox.Focus();
        PasswordBox.SelectAll();
    }
}
