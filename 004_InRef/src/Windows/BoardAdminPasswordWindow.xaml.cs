/*
 * Runs a modal WPF prompt that collects a board admin password in one of four modes: unlocking
 * settings, creating the password, changing it or removing it. Callers use a static PromptTo
 * method, which builds the window through Show and returns its PromptResult only when the dialog
 * ends with DialogResult true. The constructor sets the titles, the text and which password panels
 * are visible from the mode. Submit then checks the fields in the order that mode needs, consults
 * an optional caller-supplied validator for the current password, and fills Result before closing.
 * The three password boxes are emptied when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using InRef.Services.Crypto;

namespace InRef.Windows;

public partial class BoardAdminPasswordWindow : Window
{
    /// <summary>
    /// Fixed at construction; it picks both the initial focus target and the validation branch that
    /// Submit runs.
    /// </summary>
    private readonly PromptMode _mode;
    /// <summary>
    /// Optional check of the current password: it returns null or whitespace when the password is
    /// accepted, or a message to show otherwise. When it is null, any non-empty current password
    /// passes.
    /// </summary>
    private readonly Func<string, string?>? _currentPasswordValidator;

    /// <summary>
    /// Stays null until Submit passes every check for the mode; Create sets only NewPassword,
    /// Change sets both, and Remove and Unlock set only CurrentPassword.
    /// </summary>
    public PromptResult? Result { get; private set; }

    public BoardAdminPasswordWindow(
        string boardLabel,
        PromptMode mode,
        Func<string, string?>? currentPasswordValidator = null)
    {
        InitializeComponent();
        _mode = mode;
        _currentPasswordValidator = currentPasswordValidator;

        // A blank or null label falls back to generic wording, so "  " gives "this board" while "
        // Notes " gives "Notes".
        string normalizedLabel = string.IsNullOrWhiteSpace(boardLabel) ? "this board" : boardLabel.Trim();
        switch (mode)
        {
            case PromptMode.Create:
                TitleText.Text = "Protect Board Settings";
                DescriptionText.Text = $"Choose a board admin password for {normalizedLabel}. This secondary password protects board security settings without changing the board-open password.";
                CurrentPasswordPanel.Visibility = Visibility.Collapsed;
                NewPasswordLabel.Content = "_Board admin password";
                ConfirmPasswordPanel.Visibility = Visibility.Visible;
                AcceptButton.Content = "Protect";
                // The length hint is appended only in Create mode and is display text only; the
                // rule actually applied is whatever PasswordPolicy enforces in Submit.
                DescriptionText.Text += " Use 8 to 1,024 characters. InRef cannot recover a forgotten board admin password.";
                break;

            case PromptMode.Change:
                TitleText.Text = "Change Board Admin Password";
                DescriptionText.Text = $"Enter the current board admin password for {normalizedLabel}, then choose a new password.";
                CurrentPasswordPanel.Visibility = Visibility.Visible;
                NewPasswordPanel.Visibility = Visibility.Visible;
                ConfirmPasswordPanel.Visibility = Visibility.Visible;
                NewPasswordLabel.Content = "_New password";
                AcceptButton.Content = "Change Password";
                break;

            case PromptMode.Remove:
                TitleText.Text = "Remove Board Admin Password";
                DescriptionText.Text = $"Enter the current board admin password to remove settings protection from {normalizedLabel}.";
                CurrentPasswordPanel.Visibility = Visibility.Visible;
                NewPasswordPanel.Visibility = Visibility.Collapsed;
                ConfirmPasswordPanel.Visibility = Visibility.Collapsed;
                AcceptButton.Content = "Remove Protection";
                break;

            // Unlock shares its branch with default, so an unrecognised mode value is laid out as
            // an unlock prompt.
            case PromptMode.Unlock:
            default:
                TitleText.Text = "Unlock Board Settings";
                DescriptionText.Text = $"Enter the board admin password to unlock protected settings for {normalizedLabel} in this session.";
                CurrentPasswordPanel.Visibility = Visibility.Visible;
                NewPasswordPanel.Visibility = Visibility.Collapsed;
                ConfirmPasswordPanel.Visibility = Visibility.Collapsed;
                AcceptButton.Content = "Unlock";
                break;
        }

        // Focus waits until Loaded, when the controls are in the displayed tree; Create targets
        // the new-password box because its current-password panel is collapsed.
        Loaded += (_, _) => GetInitialFocusTarget().Focus();
        // Clearing on Closed runs whether the dialog was accepted, cancelled or closed from the
        // title bar; strings already copied into Result are not affected.
        Closed += (_, _) => ClearPasswordFields();
    }

    public static PromptResult? PromptToUnlock(Window? owner, string boardLabel)
        => Show(owner, boardLabel, PromptMode.Unlock);

    public static PromptResult? PromptToUnlock(
        Window? owner,
        string boardLabel,
        Func<string, string?> currentPasswordValidator)
        => Show(owner, boardLabel, PromptMode.Unlock, currentPasswordValidator);

    public static PromptResult? PromptToCreate(Window? owner, string boardLabel)
        => Show(owner, boardLabel, PromptMode.Create);

    public static PromptResult? PromptToChange(Window? owner, string boardLabel)
        => Show(owner, boardLabel, PromptMode.Change);

    public static PromptResult? PromptToChange(
        Window? owner,
        string boardLabel,
        Func<string, string?> currentPasswordValidator)
        => Show(owner, boardLabel, PromptMode.Change, currentPasswordValidator);

    public static PromptResult? PromptToRemove(Window? owner, string boardLabel)
        => Show(owner, boardLabel, PromptMode.Remove);

    public static PromptResult? PromptToRemove(
        Window? owner,
        string boardLabel,
        Func<string, string?> currentPasswordValidator)
        => Show(owner, boardLabel, PromptMode.Remove, currentPasswordValidator);

    /// <summary>
    /// Blocks until the dialog closes. ShowDialog returns true only after Submit sets DialogResult,
    /// so Cancel or the title-bar close both yield null.
    /// </summary>
    private static PromptResult? Show(
        Window? owner,
        string boardLabel,
        PromptMode mode,
        Func<string, string?>? currentPasswordValidator = null)
    {
        BoardAdminPasswordWindow window = new(boardLabel, mode, currentPasswordValidator)
        {
            Owner = owner
        };

        return window.ShowDialog() == true ? window.Result : null;
    }

    private Control GetInitialFocusTarget()
        => _mode == PromptMode.Create ? NewPasswordBox : CurrentPasswordBox;

    private void OnAcceptClick(object sender, RoutedEventArgs e)
        => Submit();

    private void Submit()
    {
        // Clears any earlier message so that a retried submit shows only the newest failure.
        ErrorText.Text = string.Empty;

        // Coalescing to empty strings means the later emptiness checks and comparisons never work
        // on null.
        string currentPassword = CurrentPasswordBox.Password ?? string.Empty;
        string newPassword = NewPasswordBox.Password ?? string.Empty;
        string confirmation = ConfirmPasswordBox.Password ?? string.Empty;

        switch (_mode)
        {
            case PromptMode.Create:
                // Checks run in field order and stop at the first failure, which focuses the
                // offending box and keeps the dialog open for another try.
                if (!PasswordPolicy.TryValidateNewPassword(newPassword, out string? createError))
                {
                    ShowValidationError(createError!, NewPasswordBox);
                    return;
                }

                // Ordinal comparison requires an exact character match, including case; on a
                // mismatch the confirmation text is selected so retyping replaces it.
                if (!string.Equals(newPassword, confirmation, StringComparison.Ordinal))
                {
                    ShowValidationError("The passwords do not match.", ConfirmPasswordBox, selectAll: true);
                    return;
                }

                Result = new PromptResult { NewPassword = newPassword };
                break;

            case PromptMode.Change:
                // An empty current password is rejected before the validator is called, so the
                // validator never receives an empty string.
                if (string.IsNullOrEmpty(currentPassword))
                {
                    ShowValidationError("Enter the current board admin password first.", CurrentPasswordBox);
                    return;
                }

                // A rejected current password ends the attempt before the new password is checked;
                // TryValidateCurrentPassword has already shown the message.
                if (!TryValidateCurrentPassword(currentPassword))
                {
                    return;
                }

                if (!PasswordPolicy.TryValidateNewPassword(newPassword, out string? changeError))
                {
                    ShowValidationError(changeError!, NewPasswordBox);
                    return;
                }

                if (!string.Equals(newPassword, confirmation, StringComparison.Ordinal))
                {
                    ShowValidationError("The new passwords do not match.", ConfirmPasswordBox, selectAll: true);
                    return;
                }

                Result = new PromptResult
                {
                    CurrentPassword = currentPassword,
                    NewPassword = newPassword
                };
                break;

            case PromptMode.Remove:
                if (string.IsNullOrEmpty(currentPassword))
                {
                    ShowValidationError("Enter the board admin password first.", CurrentPasswordBox);
                    return;
                }

                if (!TryValidateCurrentPassword(currentPassword))
                {
                    return;
                }

                Result = new PromptResult { CurrentPassword = currentPassword };
                break;

            case PromptMode.Unlock:
                if (string.IsNullOrEmpty(currentPassword))
                {
                    ShowValidationError("Enter the board admin password first.", CurrentPasswordBox);
                    return;
                }

                if (!TryValidateCurrentPassword(currentPassword))
                {
                    return;
                }

                Result = new PromptResult { CurrentPassword = currentPassword };
                break;
        }

        // This is reached only after a mode branch completes; setting DialogResult true is what
        // makes Show hand Result back to the caller.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Returns true when no validator was supplied. Otherwise the validator's return value decides:
    /// null or whitespace passes, and any other text is shown as the error. For example, a
    /// validator returning "Incorrect password." empties the current box, shows that text and
    /// returns false.
    /// </summary>
    private bool TryValidateCurrentPassword(string password)
    {
        if (_currentPasswordValidator is null)
        {
            return true;
        }

        string? validationError;
        try
        {
            validationError = _currentPasswordValidator(password);
        }
        catch
        {
            // Any exception from the validator counts as a failed check with a generic message, so
            // it does not escape the click handler.
            validationError = "The board admin password could not be verified.";
        }

        if (string.IsNullOrWhiteSpace(validationError))
        {
            return true;
        }

        // The rejected password is wiped, so the user retypes it from an empty box.
        CurrentPasswordBox.Password = string.Empty;
        ShowValidationError(validationError, CurrentPasswordBox);
        return false;
    }

    /// <summary>
    /// Only confirmation mismatches pass selectAll, so the whole mismatched entry is replaced on
    /// retyping.
    /// </summary>
    private void ShowValidationError(string message, PasswordBox target, bool selectAll = false)
    {
        ErrorText.Text = message;
        target.Focus();
        if (selectAll)
        {
            target.SelectAll();
        }
    }

    private void ClearPasswordFields()
    {
        CurrentPasswordBox.Password = string.Empty;
        NewPasswordBox.Password = string.Empty;
        ConfirmPasswordBox.Password = string.Empty;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // DialogResult false makes Show return null, and the Closed handler still clears the
        // fields.
        DialogResult = false;
        Close();
    }

    public enum PromptMode
    {
        Unlock,
        Create,
        Change,
        Remove
    }

    /// <summary>
    /// Carries the plain-text passwords out to the caller after the window's own boxes are cleared;
    /// which properties are set depends on the mode.
    /// </summary>
    public sealed class PromptResult
    {
        public string? CurrentPassword { get; init; }
        public string? NewPassword { get; init; }
    }
}
