/*
 * Drives the account registration form: it loads the registration terms, tracks whether they were
 * accepted, validates the entered fields and submits them through a registration delegate.
 * LoadEulaAsync must finish with a document before CanCreateAccount can become true, because
 * acceptance is only stored while terms are loaded and no load is running. TryRegisterAsync checks
 * fields in a fixed order and stops at the first failure, recording the field and message through
 * Fail. A server reply that the terms changed triggers a fresh load, which clears the earlier
 * acceptance.
 */
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security;
using InRef.Foundation;
using InRef.Models.Auth;
using InRef.Services;
using InRef.Services.Auth;

namespace InRef.Systems.Authentication.Presentation;

public sealed class CreateAccountViewModel : ObservableObject
{
    /// <summary>
    /// Counted in SecureString characters (UTF-16 code units), so 15 is checked against
    /// password.Length.
    /// </summary>
    public const int MinimumPasswordLength = 15;
    private string _email;
    private readonly Func<Task<RegistrationEulaResult>> _loadEula;
    private readonly Func<string, string, SecureString, RegistrationEulaAcceptance, string, Task<AccountRegistrationAttempt>> _register;

    /// <summary>
    /// Wires the real services: the EULA fetch runs on the thread pool through Task.Run, and
    /// registration always asks the coordinator to remember the email.
    /// </summary>
    public CreateAccountViewModel(string suggestedEmail)
        : this(
            suggestedEmail,
            () => Task.Run(() => AuthServiceRegistry.AuthService.GetRegistrationEula()),
            (name, email, password, acceptance, invitation) => AuthSessionCoordinator.RegisterAsync(
                name,
                email,
                password,
                acceptance,
                invitation,
                rememberEmail: true))
    {
    }

    /// <summary>
    /// Takes both service calls as delegates, so the form logic can run against any loader and
    /// registrar.
    /// </summary>
    internal CreateAccountViewModel(
        string suggestedEmail,
        Func<Task<RegistrationEulaResult>> loadEula,
        Func<string, string, SecureString, RegistrationEulaAcceptance, string, Task<AccountRegistrationAttempt>> register)
    {
        // A null suggestion becomes empty, and surrounding spaces are trimmed before the field is
        // shown.
        _email = suggestedEmail?.Trim() ?? string.Empty;
        _loadEula = loadEula;
        _register = register;
    }

    public string ProductDisplayName => "InRef Alpha 0.01 — Closed Alpha";
    private string _displayName = string.Empty;
    private string _errorMessage = string.Empty;
    private bool _isSubmitting;
    private bool _isLoadingEula;
    private bool _acceptedEula;
    private string _invitationCode = string.Empty;
    private string _eulaStatus = "Loading registration terms…";
    private RegistrationEulaDocument _eula;

    public string InvitationCode
    {
        get => _invitationCode;
        set
        {
            SetField(ref _invitationCode, value ?? string.Empty);
            Raise(nameof(CanCreateAccount));
        }
    }

    /// <summary>
    /// Until terms are loaded the invitation counts as required, so the stricter rule applies while
    /// the document is missing.
    /// </summary>
    public bool InvitationRequired => _eula?.InvitationRequired ?? true;
    public string InvitationLabel => InvitationRequired ? "Invitation code" : "Invitation code (optional)";
    public RegistrationEulaDocument Eula => _eula;
    public bool HasEula => _eula != null;

    public string EulaStatus
    {
        get => _eulaStatus; private set => SetField(ref _eulaStatus, value);
    }

    public bool IsLoadingEula
    {
        get => _isLoadingEula;
        // Loading changes every availability flag, so all derived Can* properties are re-raised.
        private set { SetField(ref _isLoadingEula, value); NotifyAvailability(); }
    }

    public bool AcceptedEula
    {
        get => _acceptedEula;
        set
        {
            // The stored value is coerced: setting true before the terms are loaded, or during a
            // load, stores false.
            SetField(ref _acceptedEula, value && HasEula && !IsLoadingEula);
            NotifyAvailability();
        }
    }

    public bool CanReadEula => HasEula && !IsLoadingEula && !IsSubmitting;
    public bool CanReloadEula => !IsLoadingEula && !IsSubmitting;

    public bool CanAcceptEula => HasEula && !IsLoadingEula && !IsSubmitting;

    /// <summary>
    /// Example: terms loaded and accepted, invitation not required, empty code gives true; with the
    /// invitation required, the same state gives false until a non-blank code is typed.
    /// </summary>
    public bool CanCreateAccount =>
        CanAcceptEula && AcceptedEula && (!InvitationRequired || !string.IsNullOrWhiteSpace(InvitationCode));

    /// <summary>
    /// The Can* properties are computed rather than stored, so every setter that affects them calls
    /// this to tell bindings to re-read them.
    /// </summary>
    private void NotifyAvailability()
    {
        Raise(nameof(CanCreateAccount));
        Raise(nameof(CanReadEula));
        Raise(nameof(CanReloadEula));
        Raise(nameof(CanAcceptEula));
    }

    /// <summary>
    /// Re-entrant calls while a load is running return at once, so at most one load is in flight.
    /// </summary>
    public async Task LoadEulaAsync()
    {
        if (IsLoadingEula)
            return;
        // Acceptance is dropped before any new terms arrive, so agreement to an earlier version
        // never carries over to the next one.
        AcceptedEula = false;
        _eula = null;
        Raise(nameof(Eula));
        Raise(nameof(HasEula));
        IsLoadingEula = true;
        EulaStatus = "Loading registration terms…";
        try
        {
            var result = await _loadEula();
            // A failed result and a thrown exception both leave _eula null and show the same retry
            // message.
            _eula = result.Success ? result.Document : null;
            EulaStatus = _eula == null
                ? "Terms are unavailable. Retry before creating an account."
                : _eula.CompanyName + " · EULA " + _eula.Version;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Auth", "Registration terms could not be loaded.", ex);
            EulaStatus = "Terms are unavailable. Retry before creating an account.";
        }
        finally
        {
            // These raises run on success and failure alike; IsLoadingEula is cleared last so the
            // availability flags are recomputed after _eula holds its final value.
            Raise(nameof(Eula));
            Raise(nameof(HasEula));
            Raise(nameof(InvitationRequired));
            Raise(nameof(InvitationLabel));
            IsLoadingEula = false;
        }
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value ?? string.Empty);
    }

    public string Email
    {
        get => _email;
        set => SetField(ref _email, value ?? string.Empty);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public bool IsSubmitting
    {
        get => _isSubmitting;
        private set { SetField(ref _isSubmitting, value); NotifyAvailability(); }
    }

    public CreateAccountValidationField ValidationField { get; private set; }

    public void ClearError()
    {
        ErrorMessage = string.Empty;
        ValidationField = CreateAccountValidationField.None;
    }

    /// <summary>
    /// Returns true only after the registrar reports success; every other outcome sets ErrorMessage
    /// and ValidationField, except the in-flight guard, which returns false silently.
    /// </summary>
    public async Task<bool> TryRegisterAsync(SecureString password, SecureString confirmation)
    {
        ClearError();
        var displayName = DisplayName.Trim();
        var email = Email.Trim();
        // The length check uses the trimmed name: "  A " trims to "A" (length 1) and is rejected.
        if (displayName.Length is < 2 or > 100)
            return Fail(CreateAccountValidationField.DisplayName, "Enter a display name between 2 and 100 characters.");
        if (!MailAddress.TryCreate(email, out var parsed) ||
            !string.Equals(parsed.Address, email, StringComparison.OrdinalIgnoreCase) ||
            email.Length > 320)
            return Fail(CreateAccountValidationField.Email, "Enter a valid email address.");
        // A null password fails here, so SecureEquals below never receives a null left argument.
        if (password == null || password.Length < MinimumPasswordLength)
            return Fail(CreateAccountValidationField.Password, $"Use at least {MinimumPasswordLength} characters for your password.");
        if (confirmation == null || !SecureEquals(password, confirmation))
            return Fail(CreateAccountValidationField.ConfirmPassword, "The password confirmation does not match.");
        var invitation = InvitationCode.Trim();
        // The 128-character cap applies even when the invitation is optional; an empty code is
        // accepted only when not required.
        if ((InvitationRequired && invitation.Length == 0) || invitation.Length > 128)
            return Fail(CreateAccountValidationField.InvitationCode,
                "Enter your closed-alpha invitation code (up to 128 characters).");
        // Terms must be present and not reloading, and then explicitly accepted, before anything
        // is sent.
        if (_eula == null || IsLoadingEula)
            return Fail(CreateAccountValidationField.EulaAcceptance, "Load and read the EULA before creating an account.");
        if (!AcceptedEula)
            return Fail(CreateAccountValidationField.EulaAcceptance, "Explicitly accept the EULA to create your account.");
        // Checked after validation so a second submit still sees field errors, but it never starts
        // a parallel request.
        if (IsSubmitting)
            return false;

        // The acceptance record carries the version and hash of the exact document that was shown,
        // tagged with the client kind.
        var acknowledgement = new RegistrationEulaAcceptance(true, _eula.Version, _eula.Sha256, "desktop");
        IsSubmitting = true;
        try
        {
            var attempt = await _register(displayName, email, password, acknowledgement, invitation);
            if (!attempt.Success)
            {
                // For these two codes the terms are reloaded first, which clears AcceptedEula, so
                // the user must accept the new document again.
                if (attempt.ErrorCode is "eula_version_changed" or "eula_acceptance_required")
                {
                    await LoadEulaAsync();
                    return Fail(CreateAccountValidationField.EulaAcceptance,
                        "The EULA changed. Read the current terms and accept them again.");
                }
                // Error codes starting with "invitation_" point the form at the invitation field;
                // other codes leave no field selected, and a blank server message falls back to a
                // generic one.
                return Fail(attempt.ErrorCode.StartsWith("invitation_", StringComparison.Ordinal)
                    ? CreateAccountValidationField.InvitationCode : CreateAccountValidationField.None,
                    string.IsNullOrWhiteSpace(attempt.ErrorMessage) ? "Account creation failed." : attempt.ErrorMessage);
            }
            // On success the trimmed values are written back to the bound fields.
            DisplayName = displayName;
            Email = email;
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("Auth", "The account registration provider failed unexpectedly.", ex);
            return Fail(CreateAccountValidationField.None, "Account creation is unavailable right now. Try again.");
        }
        finally
        {
            // Runs on every path, including the EULA reload branch, so the form is never left
            // locked.
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Sets the field first, then the message, and returns false so callers can return it directly.
    /// </summary>
    private bool Fail(CreateAccountValidationField field, string message)
    {
        ValidationField = field;
        ErrorMessage = message;
        return false;
    }

    /// <summary>
    /// Compares two secure strings without stopping at the first mismatch: differences are ORed
    /// into one value and tested once at the end.
    /// </summary>
    private static bool SecureEquals(SecureString left, SecureString right)
    {
        // A length mismatch already makes the result non-zero; the loop then covers only the
        // shorter length. Example: "abc" vs "abd" gives 0 from lengths, then 'c' ^ 'd' = 7 at
        // index 2, so false.
        var difference = left.Length ^ right.Length;
        var leftPointer = IntPtr.Zero;
        var rightPointer = IntPtr.Zero;
        try
        {
            // Each string is copied into an unmanaged BSTR of UTF-16 code units so its characters
            // can be read without creating a managed string.
            leftPointer = Marshal.SecureStringToBSTR(left);
            rightPointer = Marshal.SecureStringToBSTR(right);
            var limit = Math.Min(left.Length, right.Length);
            for (var index = 0; index < limit; index++)
            {
                // Each character is two bytes, so index * 2 is its byte offset in the BSTR.
                difference |= Marshal.ReadInt16(leftPointer, index * 2) ^ Marshal.ReadInt16(rightPointer, index * 2);
            }
            return difference == 0;
        }
        finally
        {
            // ZeroFreeBSTR wipes the unmanaged copy before freeing it; the zero checks cover a
            // failure before both copies exist.
            if (leftPointer != IntPtr.Zero)
                Marshal.ZeroFreeBSTR(leftPointer);
            if (rightPointer != IntPtr.Zero)
                Marshal.ZeroFreeBSTR(rightPointer);
        }
    }
}
