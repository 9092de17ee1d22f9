namespace InRef.Models.Auth;

/// <summary>
/// The signed-in identity a provider hands back. SessionToken is the bearer access token;
/// ExpiresUtc is when it stops being accepted.
/// </summary>
public sealed class AuthSessionState
{
    public bool IsAuthenticated { get; set; }
    public string SessionToken { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Which provider issued the session, e.g. "inref-server" or "auth0".
    /// </summary>
    public string IdentityProvider { get; set; } = string.Empty;
    public DateTime ExpiresUtc { get; set; }
    public DateTime SignedInUtc { get; set; }
}
