namespace InRef.Models.Auth;

/// <summary>
/// Outcome of a sign-in or registration; Session is set only on success.
/// </summary>
public sealed class AuthSignInResult
{
    public bool Success { get; set; }
    public AuthSessionState? Session { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Machine-readable reason from the provider, e.g. "eula_version_changed"; empty when none.
    /// </summary>
    public string ErrorCode { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of an action that only starts a flow, such as account creation or password reset.
/// </summary>
public sealed class AuthActionResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of a registration as the create-account form sees it.
/// </summary>
public sealed record AccountRegistrationAttempt(bool Success, string ErrorMessage, string ErrorCode);
