/*
 * Drives the sign-in form: it validates and normalizes the email, calls the session coordinator
 * for password or external-provider sign in, and turns failures into a message plus the field to
 * highlight. Each sign-in path sets IsSubmitting for its call and clears it in a finally block,
 * and unexpected exceptions are logged and shown as a generic message. The RememberEmail choice is
 * written straight to user preferences whenever it changes. Account creation and password reset
 * reuse the same email check, with the email optional only for account creation.
 */
using System.Net.Mail;
using System.Security;
using InRef.Foundation;
using InRef.Models.Auth;
using InRef.Services;
using InRef.Services.Auth;

namespace InRef.Systems.Authentication.Presentation;

public sealed class LoginViewModel : ObservableObject
{
    private string _email;
    private bool _rememberEmail;
    private bool _isSubmitting;
    private string _errorMessage = string.Empty;

    public LoginViewModel()
    {
        _email = AuthSessionCoordinator.GetSuggestedEmail();
        // With no stored auth preferences, remembering the email defaults to on.
        _rememberEmail = UserPreferencesService.Current.Auth?.RememberEmail ?? true;
    }

    public string Email
    {
        get => _email;
        set => SetField(ref _email, value ?? string.Empty);
    }

    public bool RememberEmail
    {
        get => _rememberEmail;
        set
        {
            // SetField reports whether the value changed; an unchanged value skips saving
            // preferences.
            if (!SetField(ref _rememberEmail, value))
                return;
            var authPreferences = UserPreferencesService.Current.Auth;
            // Without an auth preferences section the choice is kept only in this view model for
            // the session.
            if (authPreferences == null)
                return;
            authPreferences.RememberEmail = value;
            // Turning the option off also erases any remembered address before saving.
            if (!value)
                authPreferences.RememberedEmail = string.Empty;
            UserPreferencesService.Save();
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public bool IsSubmitting
    {
        get => _isSubmitting;
        private set => SetField(ref _isSubmitting, value);
    }

    public LoginValidationField ValidationField { get; private set; }

    public void ClearError()
    {
        if (!string.IsNullOrEmpty(ErrorMessage))
            ErrorMessage = string.Empty;
        ValidationField = LoginValidationField.None;
    }

    /// <summary>
    /// Validation runs before the in-flight guard, so an invalid email always reports its error
    /// even while a request is running.
    /// </summary>
    public bool TrySignIn(SecureString password)
    {
        ClearError();
        if (!TryValidateEmail(required: true, out var normalizedEmail))
            return false;
        if (IsSubmitting)
            return false;

        IsSubmitting = true;
        try
        {
            // The coordinator call is synchronous; IsSubmitting stays true for its whole duration.
            if (!AuthSessionCoordinator.SignIn(normalizedEmail, password, RememberEmail, out var failure))
            {
                ErrorMessage = string.IsNullOrWhiteSpace(failure)
                    ? "Sign in failed. Try again."
                    : failure;
                // Any rejected sign-in points at the password field, whatever the coordinator's
                // reason.
                ValidationField = LoginValidationField.Password;
                return false;
            }

            // On success the trimmed, validated email replaces what was typed.
            Email = normalizedEmail;
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("Auth", "The sign-in provider failed unexpectedly.", ex);
            ErrorMessage = "Sign in is unavailable right now. Try again.";
            ValidationField = LoginValidationField.None;
            return false;
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    public bool TrySignInWithGoogle() => TrySignInWithExternalProvider("google", "Google");

    public bool TrySignInWithMicrosoft() => TrySignInWithExternalProvider("microsoft", "Microsoft");

    /// <summary>
    /// Skips email validation entirely, since the provider supplies the identity.
    /// </summary>
    private bool TrySignInWithExternalProvider(string providerId, string providerName)
    {
        ClearError();
        if (IsSubmitting)
            return false;

        IsSubmitting = true;
        try
        {
            if (!AuthSessionCoordinator.SignInWithExternalProvider(providerId, RememberEmail, out var failure))
            {
                ErrorMessage = string.IsNullOrWhiteSpace(failure)
                    ? providerName + " sign-in is unavailable right now."
                    : failure;
                ValidationField = LoginValidationField.None;
                return false;
            }

            // Takes the email from the new session when one exists, otherwise keeps the typed
            // value.
            Email = AuthSessionCoordinator.CurrentSession?.Email ?? Email;
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("Auth", "The " + providerName + " sign-in provider failed unexpectedly.", ex);
            ErrorMessage = providerName + " sign-in is unavailable right now.";
            ValidationField = LoginValidationField.None;
            return false;
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    public void BeginAccountCreation()
    {
        ClearError();
        // Email is optional here: an empty field passes validation and the coordinator receives an
        // empty string.
        if (!TryValidateEmail(required: false, out var normalizedEmail))
            return;
        // ValidationField stays None on a coordinator failure, so only the message is shown.
        if (!AuthSessionCoordinator.BeginAccountCreation(normalizedEmail, out var failure))
            ErrorMessage = string.IsNullOrWhiteSpace(failure)
                ? "Account creation is unavailable right now."
                : failure;
    }

    /// <summary>
    /// Unlike account creation, password reset requires a valid email before calling the
    /// coordinator.
    /// </summary>
    public void BeginPasswordReset()
    {
        ClearError();
        if (!TryValidateEmail(required: true, out var normalizedEmail))
            return;
        if (!AuthSessionCoordinator.BeginPasswordReset(normalizedEmail, out var failure))
            ErrorMessage = string.IsNullOrWhiteSpace(failure)
                ? "Password recovery is unavailable right now."
                : failure;
    }

    /// <summary>
    /// Outputs the trimmed email even on failure; callers use it only when the result is true.
    /// </summary>
    private bool TryValidateEmail(bool required, out string normalizedEmail)
    {
        normalizedEmail = Email.Trim();
        // An empty value is an error only when required, which is why account creation can proceed
        // without an email.
        if (string.IsNullOrEmpty(normalizedEmail))
        {
            if (!required)
                return true;
            ErrorMessage = "Enter an email address first.";
            ValidationField = LoginValidationField.Email;
            return false;
        }

        // The parsed address must match the trimmed input ignoring case, so display-name forms
        // that parse to a different address fail.
        if (!MailAddress.TryCreate(normalizedEmail, out var parsed) ||
            !string.Equals(parsed.Address, normalizedEmail, StringComparison.OrdinalIgnoreCase))
        {
            ErrorMessage = "Enter a valid email address.";
            ValidationField = LoginValidationField.Email;
            return false;
        }

        return true;
    }
}
