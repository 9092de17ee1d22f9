using InRef.Models.Auth;
using InRef.Models.Licensing;

namespace InRef.Services.Auth;

/// <summary>
/// SignedOutFree is 0 and is the mode with no session.
/// </summary>
public enum AuthServiceMode
{
    SignedOutFree,
    DevelopmentStub,
    ExternalIdentity,
    AccountServer
}

/// <summary>
/// Non-secret defaults for the local development-only authentication provider.
/// </summary>
public static class AuthDomainDefaults
{
    public const string StubAdminEmail = "Admin@admin.com";
    public const string StubAdminPassword = "";
    /// <summary>
    /// Number of seats the stub hands to a Studio account.
    /// </summary>
    public const int StubStudioSeatCount = 5;
}
