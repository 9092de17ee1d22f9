using System.Security;
using InRef.Models.Auth;
using InRef.Models.Licensing;

namespace InRef.Services.Auth;

/// <summary>
/// The provider used when no account service is configured. It never creates a session, so the
/// app stays signed out.
/// </summary>
internal sealed class SignedOutFreeAuthService : IAuthService
{
    private const string NotConfigured =
        "Account services are not configured. Local boards remain available in Free mode.";

    public AuthSignInResult SignIn(string email, SecureString password) => Refused();

    public AuthSignInResult SignInWithExternalProvider(string providerId) => Refused();

    public AuthActionResult BeginAccountCreation(string suggestedEmail) =>
        new() { Success = false, ErrorMessage = NotConfigured };

    public AuthActionResult BeginPasswordReset(string email) =>
        new() { Success = false, ErrorMessage = NotConfigured };

    public void SignOut(AuthSessionState session)
    {
        // No session was ever issued, so there is nothing to revoke or delete.
    }

    public AuthSessionState? RefreshSession(AuthSessionState session) => null;

    private static AuthSignInResult Refused() => new() { Success = false, ErrorMessage = NotConfigured };
}

/// <summary>
/// Licensing with no account behind it: no account and no entitlements, so callers fall back to
/// the Free defaults, and no seat can be assigned or released.
/// </summary>
internal sealed class SignedOutFreeLicensingService : ILicensingService
{
    public Account? GetAccountSnapshot(AuthSessionState? session) => null;

    public EntitlementSet? GetEntitlements(AuthSessionState? session) => null;

    public LicenceSeatAssignmentResult AssignSeat(AuthSessionState? session, string email) =>
        new() { Success = false, ErrorMessage = "Sign in to a Studio account before assigning seats." };

    public LicenceSeatAssignmentResult UnassignSeat(AuthSessionState? session, string seatId) =>
        new() { Success = false, ErrorMessage = "Sign in to a Studio account before unassigning seats." };
}
