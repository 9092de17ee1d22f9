/*
 * Keeps the signed-in session, account snapshot and entitlements as shared static state, and
 * routes every sign-in, sign-out, refresh and seat change through the auth and licensing services
 * held by AuthServiceRegistry. Each sign-in path ends in CompleteSignIn, which stores the session,
 * loads the account and entitlements for it and writes the remembered-email and edition fields
 * into the saved user preferences. Each successful state change saves preferences first and then
 * raises SessionStateChanged, so handlers read updated values. TryGetFreshBearerAccessToken
 * refreshes a nearly expired session under a lock before handing its token to callers.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using InRef.Models;
using InRef.Models.Auth;
using InRef.Models.Licensing;

namespace InRef.Services.Auth
{
    public static class AuthSessionCoordinator
    {
        /// <summary>
        /// Held only inside TryGetFreshBearerAccessToken, so concurrent token requests run the
        /// expiry check and any refresh one at a time.
        /// </summary>
        private static readonly object SessionGate = new();
        /// <summary>
        /// Set together with CurrentAccount and CurrentEntitlements; when the session is cleared,
        /// the other two are cleared too.
        /// </summary>
        public static AuthSessionState CurrentSession { get; private set; }

        public static Account CurrentAccount { get; private set; }

        public static EntitlementSet CurrentEntitlements { get; private set; }

        public static bool IsAuthenticated => CurrentSession?.IsAuthenticated == true;

        /// <summary>
        /// Raised with a null sender because the class is static; subscribers must read the static
        /// properties to see the new state.
        /// </summary>
        public static event EventHandler SessionStateChanged;

        /// <summary>
        /// Restores a saved session and, only when it is authenticated, loads its account and
        /// entitlements. The event is raised on both success and failure, so listeners always
        /// receive an initial state.
        /// </summary>
        public static void Initialize()
        {
            EnsureAuthPreferences();
            try
            {
                CurrentSession = AuthServiceRegistry.AuthService.TryRestoreSession();
                // Cleared before the check, so a restored but unauthenticated session leaves no
                // stale account data from an earlier state.
                CurrentAccount = null;
                CurrentEntitlements = null;
                if (CurrentSession?.IsAuthenticated == true)
                {
                    CurrentAccount = AuthServiceRegistry.LicensingService.GetAccountSnapshot(CurrentSession);
                    CurrentEntitlements = AuthServiceRegistry.LicensingService.GetEntitlements(CurrentSession);
                }
            }
            catch (Exception ex)
            {
                // A failure in either the restore or the licensing lookups drops all three values,
                // so startup continues signed out instead of with a partial session.
                CurrentSession = null;
                CurrentAccount = null;
                CurrentEntitlements = null;
                AppLog.Warn("Auth", "A saved identity session could not be restored.", ex);
            }
            AppLog.Info("Auth", "Authentication coordinator initialized.");
            RaiseSessionStateChanged();
        }

        /// <summary>
        /// Chooses the email to prefill: the remembered email when remembering is on and it is not
        /// blank, otherwise the last signed-in email, otherwise the fallback below.
        /// </summary>
        public static string GetSuggestedEmail()
        {
            var authPreferences = EnsureAuthPreferences();
            if (authPreferences.RememberEmail && !string.IsNullOrWhiteSpace(authPreferences.RememberedEmail))
                return authPreferences.RememberedEmail;

            if (!string.IsNullOrWhiteSpace(authPreferences.LastSignedInEmail))
                return authPreferences.LastSignedInEmail;

            // A fixed suggestion is offered only while development stubs are active; real
            // configurations get an empty field.
            return AuthServiceRegistry.UsesDevelopmentStubs ? "Admin@admin.com" : string.Empty;
        }

        /// <summary>
        /// Only calls the provider; storing the result, preferences and the event are left to
        /// CompleteSignIn.
        /// </summary>
        public static bool SignIn(string email, SecureString password, bool rememberEmail, out string error)
        {
            AuthSignInResult result = AuthServiceRegistry.AuthService.SignIn(
                email,
                password);
            return CompleteSignIn(result, email, rememberEmail, out error);
        }

        /// <summary>
        /// Registers with no EULA acceptance and an empty invitation code; RegisterAsync is the
        /// variant that passes both through.
        /// </summary>
        public static bool Register(
            string displayName,
            string email,
            SecureString password,
            bool rememberEmail,
            out string error)
        {
            AuthSignInResult result = AuthServiceRegistry.AuthService.Register(
                displayName,
                email,
                password,
                null,
                string.Empty);
            return CompleteSignIn(result, email, rememberEmail, out error);
        }

        public static bool SignInWithExternalProvider(string providerId, bool rememberEmail, out string error)
        {
            AuthSignInResult result = AuthServiceRegistry.AuthService.SignInWithExternalProvider(providerId);
            // No email is typed for an external provider, so the email for preferences and logging
            // comes from the returned session, or is empty when there is none.
            return CompleteSignIn(result, result.Session?.Email ?? string.Empty, rememberEmail, out error);
        }

        /// <summary>
        /// Returns the provider's success flag; on failure the error is the provider message, or a
        /// generic text when that message is blank. BeginPasswordReset follows the same pattern.
        /// </summary>
        public static bool BeginAccountCreation(string suggestedEmail, out string error)
        {
            AuthActionResult result = AuthServiceRegistry.AuthService.BeginAccountCreation(suggestedEmail);
            error = result.Success
                ? string.Empty
                : string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Account creation is unavailable right now." : result.ErrorMessage;
            return result.Success;
        }

        public static bool BeginPasswordReset(string email, out string error)
        {
            AuthActionResult result = AuthServiceRegistry.AuthService.BeginPasswordReset(email);
            error = result.Success
                ? string.Empty
                : string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Password recovery is unavailable right now." : result.ErrorMessage;
            return result.Success;
        }

        /// <summary>
        /// Shared finish for every sign-in and registration path. A failed result leaves the
        /// previous session, account and entitlements unchanged; a success replaces all three and
        /// updates the saved preferences.
        /// </summary>
        private static bool CompleteSignIn(
            AuthSignInResult result,
            string requestedEmail,
            bool rememberEmail,
            out string error)
        {
            AuthPreferences authPreferences = EnsureAuthPreferences();
            // A success flag without a session counts as a failure, so CurrentSession is never set
            // to null through this path.
            if (!result.Success || result.Session == null)
            {
                error = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Sign in failed."
                    : result.ErrorMessage;
                AppLog.Warn(
                    "Auth",
                    $"Sign-in failed for '{requestedEmail?.Trim() ?? string.Empty}'. {error}");
                return false;
            }

            // The account and entitlements are fetched for the new session before preferences are
            // written, because the edition and account id saved below come from them.
            CurrentSession = result.Session;
            CurrentAccount = AuthServiceRegistry.LicensingService.GetAccountSnapshot(CurrentSession);
            CurrentEntitlements = AuthServiceRegistry.LicensingService.GetEntitlements(CurrentSession);

            authPreferences.RememberEmail = rememberEmail;
            // The session's email wins over the typed one; the typed value is used only when the
            // session has none. Both are trimmed, so surrounding spaces never reach preferences.
            string normalizedEmail = result.Session.Email?.Trim() ?? requestedEmail?.Trim() ?? string.Empty;
            authPreferences.RememberedEmail = rememberEmail ? normalizedEmail : string.Empty;
            authPreferences.LastSignedInEmail = normalizedEmail;
            authPreferences.LastKnownAccountId = CurrentAccount?.AccountId ?? CurrentSession.AccountId;
            authPreferences.LastKnownEdition = CurrentEntitlements?.EditionName ?? CurrentAccount?.Product?.EditionName ?? string.Empty;
            authPreferences.LastEntitlementSyncUtc = DateTime.UtcNow;
            // Saved before the event, so handlers that read preferences see the new email, account
            // id and edition.
            UserPreferencesService.Save();
            AppLog.Info("Auth", $"Signed in as {CurrentSession.Email} · account {CurrentSession.AccountId} · edition {authPreferences.LastKnownEdition}.");
            RaiseSessionStateChanged();

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// The email is captured before the session is cleared so the log line can still name it.
        /// It is logged only when it was not blank.
        /// </summary>
        public static void SignOut()
        {
            string email = CurrentSession?.Email ?? string.Empty;
            // A failing provider sign-out is only logged, so local state is still cleared and the
            // app always ends up signed out.
            try { AuthServiceRegistry.AuthService.SignOut(CurrentSession); }
            catch (Exception ex) { AppLog.Warn("Auth", "Sign-out notification threw an exception.", ex); }
            CurrentSession = null;
            CurrentAccount = null;
            CurrentEntitlements = null;
            UserPreferencesService.Save();
            if (!string.IsNullOrWhiteSpace(email))
                AppLog.Info("Auth", $"Signed out {email}.");
            RaiseSessionStateChanged();
        }

        /// <summary>
        /// Does nothing unless a session is authenticated. Otherwise it refreshes the session,
        /// reloads account and entitlements, and records the sync time and edition in preferences.
        /// </summary>
        public static void RefreshAccountSnapshot(bool forceServerRefresh = false)
        {
            if (CurrentSession?.IsAuthenticated != true)
                return;

            // A null refresh result keeps the current session rather than signing the user out.
            CurrentSession = AuthServiceRegistry.AuthService.RefreshSession(CurrentSession) ?? CurrentSession;
            // Only the account-server licensing service has a cache to drop. With other services,
            // forceServerRefresh has no effect beyond the normal reload.
            if (forceServerRefresh && AuthServiceRegistry.LicensingService is AccountServerLicensingService serverLicensing)
                serverLicensing.InvalidateCache();

            CurrentAccount = AuthServiceRegistry.LicensingService.GetAccountSnapshot(CurrentSession);
            CurrentEntitlements = AuthServiceRegistry.LicensingService.GetEntitlements(CurrentSession);

            EnsureAuthPreferences().LastEntitlementSyncUtc = DateTime.UtcNow;
            EnsureAuthPreferences().LastKnownEdition = CurrentEntitlements?.EditionName ?? CurrentAccount?.Product?.EditionName ?? string.Empty;
            EnsureAuthPreferences().LastKnownAccountId = CurrentAccount?.AccountId ?? CurrentSession?.AccountId ?? string.Empty;
            UserPreferencesService.Save();
            AppLog.Info("Auth", $"Refreshed account snapshot for {CurrentSession?.Email ?? string.Empty} · edition {EnsureAuthPreferences().LastKnownEdition}.");
            RaiseSessionStateChanged();
        }

        /// <summary>
        /// Accepts any bearer-identity configuration; the account-server variant below also
        /// requires the account-server provider.
        /// </summary>
        public static bool TryGetFreshExternalAccessToken(out string accessToken, out string error)
        {
            return TryGetFreshBearerAccessToken(
                requireAccountServer: false,
                out accessToken,
                out error);
        }

        /// <summary>
        /// Adds the account-server requirement both before the lock and on the session's identity
        /// provider.
        /// </summary>
        public static bool TryGetFreshAccountServerAccessToken(out string accessToken, out string error)
        {
            return TryGetFreshBearerAccessToken(
                requireAccountServer: true,
                out accessToken,
                out error);
        }

        /// <summary>
        /// Returns a token with at least 30 seconds of life left, refreshing first when expiry is
        /// within 5 minutes. Failures return false with a message, leave accessToken empty and do
        /// not clear CurrentSession.
        /// </summary>
        private static bool TryGetFreshBearerAccessToken(
            bool requireAccountServer,
            out string accessToken,
            out string error)
        {
            accessToken = string.Empty;
            error = string.Empty;
            // Configuration checks need no session state, so they run before the lock is taken.
            if (requireAccountServer && !AuthServiceRegistry.UsesAccountServer)
            {
                error = "Vault commerce requires an InRef account-server sign-in.";
                return false;
            }
            if (!AuthServiceRegistry.UsesBearerIdentity)
            {
                error = "This action requires a configured InRef account sign-in.";
                return false;
            }

            bool preferencesChanged = false;
            // The session is read into a local, so the checks below and any refresh work on one
            // snapshot even if CurrentSession is reassigned elsewhere.
            lock (SessionGate)
            {
                AuthSessionState session = CurrentSession;
                if (session?.IsAuthenticated != true)
                {
                    error = "Sign in before using managed collaboration.";
                    return false;
                }

                try
                {
                    // Refreshes when expiry is within 5 minutes. For example, a session expiring
                    // in 3 minutes is refreshed. One expiring in 10 minutes is used as is.
                    if (session.ExpiresUtc <= DateTime.UtcNow.AddMinutes(5))
                    {
                        session = AuthServiceRegistry.AuthService.RefreshSession(session);
                        // True only when the refresh produced an authenticated session; it
                        // triggers the licensing reload and the save below.
                        preferencesChanged = session?.IsAuthenticated == true;
                    }
                }
                catch
                {
                    // Any exception from the refresh is reported as a failed refresh, and the old
                    // session stays in CurrentSession.
                    error = "The identity session could not be refreshed. Sign in again.";
                    return false;
                }

                // The final session must be authenticated and outlive now by more than 30 seconds.
                // Its token must be non-blank, 16 to 16384 characters, and free of control
                // characters. A refresh that returns a session still expiring within 30 seconds
                // fails here.
                if (session?.IsAuthenticated != true || session.ExpiresUtc <= DateTime.UtcNow.AddSeconds(30) ||
                    string.IsNullOrWhiteSpace(session.SessionToken) ||
                    session.SessionToken.Length is < 16 or > 16384 ||
                    session.SessionToken.Any(char.IsControl))
                {
                    error = "The identity session expired. Sign in again.";
                    return false;
                }
                // The identity provider must match the account-server id exactly, using
                // case-sensitive ordinal comparison.
                if (requireAccountServer &&
                    !string.Equals(
                        session.IdentityProvider,
                        "inref-server",
                        StringComparison.Ordinal))
                {
                    error = "Vault commerce requires an InRef account-server sign-in.";
                    return false;
                }

                // Stores the refreshed session, or stores the same object again when no refresh
                // was needed.
                CurrentSession = session;
                if (preferencesChanged)
                {
                    // After a refresh, the licensing cache is dropped so the account and
                    // entitlements are fetched again for the new session.
                    if (AuthServiceRegistry.LicensingService is AccountServerLicensingService serverLicensing)
                        serverLicensing.InvalidateCache();
                    CurrentAccount = AuthServiceRegistry.LicensingService.GetAccountSnapshot(session);
                    CurrentEntitlements = AuthServiceRegistry.LicensingService.GetEntitlements(session);
                    AuthPreferences preferences = EnsureAuthPreferences();
                    preferences.LastEntitlementSyncUtc = DateTime.UtcNow;
                    preferences.LastKnownEdition = CurrentEntitlements?.EditionName
                        ?? CurrentAccount?.Product?.EditionName
                        ?? string.Empty;
                    preferences.LastKnownAccountId = CurrentAccount?.AccountId
                        ?? session.AccountId;
                }

                accessToken = session.SessionToken;
            }

            // The save and the event run after the lock is released, so disk writes and handler
            // code never run while the gate is held.
            if (preferencesChanged)
            {
                UserPreferencesService.Save();
                RaiseSessionStateChanged();
            }

            return true;
        }

        /// <summary>
        /// Registration with EULA acceptance and an invitation code. The blocking provider call
        /// runs on the thread pool, then its result goes through CompleteSignIn. The returned
        /// attempt carries the provider's error code.
        /// </summary>
        public static async Task<AccountRegistrationAttempt> RegisterAsync(
            string displayName,
            string email,
            SecureString password,
            RegistrationEulaAcceptance acceptance,
            string invitationCode,
            bool rememberEmail)
        {
            // The provider is captured before awaiting so a change to the registry during the call
            // can be detected.
            IAuthService provider = AuthServiceRegistry.AuthService;
            AuthSignInResult result = await Task.Run(() => provider.Register(
                displayName,
                email,
                password,
                acceptance,
                invitationCode));
            // If the registry now holds a different auth service, the result is discarded without
            // signing in. The accepted terms belonged to the earlier provider.
            if (!ReferenceEquals(provider, AuthServiceRegistry.AuthService))
            {
                return new AccountRegistrationAttempt(
                    false,
                    "The account server changed. Reopen registration and review its terms.",
                    "account_provider_changed");
            }
            bool success = CompleteSignIn(result, email, rememberEmail, out string error);
            return new AccountRegistrationAttempt(success, error, result.ErrorCode);
        }

        /// <summary>
        /// Asks licensing to assign a seat for the current session. On success it updates the
        /// account and entitlements, saves the sync time and raises the event; on failure it only
        /// logs. The result is returned either way.
        /// </summary>
        public static LicenceSeatAssignmentResult AssignSeat(string email)
        {
            LicenceSeatAssignmentResult result = AuthServiceRegistry.LicensingService.AssignSeat(CurrentSession, email);
            if (result.Success)
            {
                // Keeps the previous account when the result carries none. Entitlements are always
                // reloaded, since a seat change can change them.
                CurrentAccount = result.Account ?? CurrentAccount;
                CurrentEntitlements = AuthServiceRegistry.LicensingService.GetEntitlements(CurrentSession);
                EnsureAuthPreferences().LastEntitlementSyncUtc = DateTime.UtcNow;
                UserPreferencesService.Save();
                AppLog.Info("Licensing", $"Assigned a licence seat to {email?.Trim() ?? string.Empty}.");
                RaiseSessionStateChanged();
            }
            else
            {
                AppLog.Warn("Licensing", $"Seat assignment failed for {email?.Trim() ?? string.Empty}. {result.ErrorMessage ?? "Unknown error."}");
            }

            return result;
        }

        /// <summary>
        /// Same flow as AssignSeat, but it removes the seat with the given id.
        /// </summary>
        public static LicenceSeatAssignmentResult UnassignSeat(string seatId)
        {
            LicenceSeatAssignmentResult result = AuthServiceRegistry.LicensingService.UnassignSeat(CurrentSession, seatId);
            if (result.Success)
            {
                CurrentAccount = result.Account ?? CurrentAccount;
                CurrentEntitlements = AuthServiceRegistry.LicensingService.GetEntitlements(CurrentSession);
                EnsureAuthPreferences().LastEntitlementSyncUtc = DateTime.UtcNow;
                UserPreferencesService.Save();
                AppLog.Info("Licensing", $"Unassigned licence seat {seatId ?? string.Empty}.");
                RaiseSessionStateChanged();
            }
            else
            {
                AppLog.Warn("Licensing", $"Seat unassign failed for {seatId ?? string.Empty}. {result.ErrorMessage ?? "Unknown error."}");
            }

            return result;
        }

        /// <summary>
        /// Exceptions from subscribers are swallowed, so a failing handler cannot turn a completed
        /// sign-in, refresh or seat change into an error for the caller.
        /// </summary>
        private static void RaiseSessionStateChanged()
        {
            try
            {
                SessionStateChanged?.Invoke(null, EventArgs.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the auth section of the current preferences when it is null, so callers can
        /// write fields without null checks. Repeated calls return the same object.
        /// </summary>
        private static AuthPreferences EnsureAuthPreferences()
        {
            var preferences = UserPreferencesService.Current;
            preferences.Auth ??= new AuthPreferences();
            return UserPreferencesService.Current.Auth;
        }
    }
}
