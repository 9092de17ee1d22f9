/*
 * Chooses and holds the process-wide authentication and licensing providers: an account-server
 * client, an externally configured identity provider, diagnostic stubs, or a signed-out Free
 * fallback. The choice comes from the INREF_AUTH_MODE environment variable and a per-profile JSON
 * file. InitializeDefaults loads the account-server configuration, resolves a mode through
 * ResolveSelection, and then builds the providers; an exception while building them is logged and
 * replaced by the signed-out Free pair. The account-server auth service posts credentials through
 * one shared HTTP client and checks the returned session envelope. It keeps only the refresh
 * token, in the Windows credential store, under a target derived from the server origin. The
 * remaining types are JSON shapes for the configuration file and server responses.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using InRef.Models.Auth;

namespace InRef.Services.Auth;

/// <summary>
/// Pairs a resolved mode with a readable reason. InitializeDefaults copies Status into
/// ConfigurationStatus, and in account-server mode appends the loader's status to it.
/// </summary>
internal readonly record struct AuthServiceSelection(AuthServiceMode Mode, string Status);

/// <summary>
/// Every property starts in signed-out Free state before InitializeDefaults runs, and its setters
/// are private, so only the methods below replace the providers.
/// </summary>
public static class AuthServiceRegistry
{
    public static IAuthService AuthService { get; private set; } = new SignedOutFreeAuthService();
    public static ILicensingService LicensingService { get; private set; } = new SignedOutFreeLicensingService();
    public static AuthServiceMode Mode { get; private set; } = AuthServiceMode.SignedOutFree;
    public static string ConfigurationStatus { get; private set; } =
        "Account services have not been initialized. InRef is signed out and uses Free local-board entitlements.";

    /// <summary>
    /// Set only when the account-server auth service is active, either from InitializeDefaults or
    /// from Configure; each other configuration path resets it to null.
    /// </summary>
    public static Uri? AccountServerOrigin { get; private set; }
    public static bool UsesExternalIdentity => Mode == AuthServiceMode.ExternalIdentity;
    public static bool UsesAccountServer => Mode == AuthServiceMode.AccountServer;
    /// <summary>
    /// True for the two modes in which a remote provider issues the session, as opposed to stubs or
    /// signed-out Free.
    /// </summary>
    public static bool UsesBearerIdentity =>
        Mode is AuthServiceMode.AccountServer or AuthServiceMode.ExternalIdentity;
    public static bool UsesDevelopmentStubs => Mode == AuthServiceMode.DevelopmentStub;
    /// <summary>
    /// Development stubs count as configured here, so this is true for every mode except signed-out
    /// Free.
    /// </summary>
    public static bool IsAuthenticationConfigured => Mode != AuthServiceMode.SignedOutFree;

    /// <summary>
    /// Reads the environment and the profile file, then replaces all five static properties. On
    /// every path it ends in exactly one of the four modes.
    /// </summary>
    public static void InitializeDefaults()
    {
        // The configuration is loaded before resolving the mode because an unset INREF_AUTH_MODE
        // may still select the account server, but only when the loaded configuration allows
        // automatic selection.
        var accountConfigured = AccountServerClientConfiguration.TryLoad(
            out var accountConfiguration,
            out var accountStatus);
        // Example: with the variable unset and a valid profile file, the third argument is true
        // and the account server is chosen. With only INREF_ACCOUNT_API_ORIGIN set,
        // EnablesAutomaticSelection is false, so the result is signed-out Free.
        var selection = ResolveSelection(
            Environment.GetEnvironmentVariable("INREF_AUTH_MODE"),
            DevelopmentStubsAllowedByBuild,
            accountConfigured && accountConfiguration?.EnablesAutomaticSelection == true);
        if (selection.Mode == AuthServiceMode.AccountServer)
        {
            // Reached when the account server was requested by name but TryLoad failed; the
            // loader's own status explains which source was missing or invalid.
            if (!accountConfigured || accountConfiguration is null)
            {
                ConfigureSignedOutFree(
                    "The InRef account server was selected but is not configured. " +
                    accountStatus + " InRef is signed out and uses Free local-board entitlements.");
                return;
            }

            try
            {
                // One client instance is shared by the auth and licensing services, so both talk
                // to the same normalized origin.
                var client = new AccountServerHttpClient(accountConfiguration);
                AuthService = new AccountServerAuthService(client);
                LicensingService = new AccountServerLicensingService(client);
                Mode = AuthServiceMode.AccountServer;
                AccountServerOrigin = client.Origin;
                // Combines why the account server was chosen with where its origin came from
                // (environment variable or profile file).
                ConfigurationStatus = selection.Status + " " + accountStatus;
            }
            catch (Exception ex)
            {
                // The exception text stays out of the user-facing status; it goes only to the
                // warning log below.
                ConfigureSignedOutFree(
                    "The InRef account server could not be initialized. " +
                    "InRef is signed out and uses Free local-board entitlements.");
                AppLog.Warn("Auth", "InRef account server configuration failed closed to signed-out Free mode.", ex);
            }

            return;
        }

        if (selection.Mode == AuthServiceMode.ExternalIdentity)
        {
            try
            {
                // Properties are assigned in order, so if the licensing factory throws,
                // AuthService has already been replaced. The catch then overwrites both through
                // ConfigureSignedOutFree.
                AuthService = Auth0DesktopAuthService.CreateFromEnvironment();
                LicensingService = HttpLicensingService.CreateFromEnvironment();
                Mode = AuthServiceMode.ExternalIdentity;
                AccountServerOrigin = null;
                ConfigurationStatus = selection.Status;
            }
            catch (Exception ex)
            {
                ConfigureSignedOutFree(
                    "External account services were requested but their configuration is incomplete. " +
                    "InRef is signed out and uses Free local-board entitlements.");
                AppLog.Warn("Auth", "External account configuration failed closed to signed-out Free mode.", ex);
            }
            return;
        }

        if (selection.Mode == AuthServiceMode.DevelopmentStub)
        {
            ConfigureDevelopmentStubs(selection.Status);
            return;
        }

        // Covers an unset mode with no auto-selectable server, the explicit Free aliases, unknown
        // modes, and stubs refused by the build gate.
        ConfigureSignedOutFree(selection.Status);
    }

    /// <summary>
    /// Lets callers inject providers directly, bypassing environment and file loading.
    /// </summary>
    public static void Configure(IAuthService authService, ILicensingService licensingService)
    {
        ArgumentNullException.ThrowIfNull(authService);
        ArgumentNullException.ThrowIfNull(licensingService);

        AuthService = authService;
        LicensingService = licensingService;
        // Mode is inferred from the concrete types. Any pair that is not one of the three known
        // matched pairs, including mixed ones such as a stub auth service with Free licensing, is
        // labelled ExternalIdentity.
        Mode = authService is DevelopmentStubAuthService && licensingService is DevelopmentStubLicensingService
            ? AuthServiceMode.DevelopmentStub
            : authService is SignedOutFreeAuthService && licensingService is SignedOutFreeLicensingService
                ? AuthServiceMode.SignedOutFree
                : authService is AccountServerAuthService && licensingService is AccountServerLicensingService
                    ? AuthServiceMode.AccountServer
                    : AuthServiceMode.ExternalIdentity;
        // The origin is taken from the auth service alone; the licensing service is not consulted.
        AccountServerOrigin = authService is AccountServerAuthService accountAuth
            ? accountAuth.Origin
            : null;
        ConfigurationStatus = "Account providers were explicitly configured at runtime.";
    }

    /// <summary>
    /// Goes straight to the stubs without consulting DevelopmentStubsAllowedByBuild or
    /// ResolveSelection.
    /// </summary>
    internal static void ConfigureDevelopmentStubsForDiagnostics()
    {
        ConfigureDevelopmentStubs(
            "Development authentication and licensing stubs were explicitly enabled by a diagnostic command.");
    }

    /// <summary>
    /// Reads no environment itself: the caller passes the raw variable, the build gate and the
    /// auto-selection flag, and the result depends only on those three values.
    /// </summary>
    internal static AuthServiceSelection ResolveSelection(
        string? requestedMode,
        bool allowDevelopmentStubs,
        bool accountServerConfigured = false)
    {
        // Example: " Account-Server " becomes "account-server", and null becomes empty, which then
        // takes the unset branch.
        var normalized = requestedMode?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.Length == 0)
        {
            if (accountServerConfigured)
                return new AuthServiceSelection(AuthServiceMode.AccountServer,
                    "A valid local InRef account-server configuration was found.");
            return new AuthServiceSelection(
                AuthServiceMode.SignedOutFree,
                "No account provider is configured. InRef is signed out and uses Free local-board entitlements.");
        }

        // Two aliases map to the same mode; matching is exact after normalization, so a value such
        // as "accountserver" falls through to the unknown case.
        if (normalized is "inref-server" or "account-server")
            return new AuthServiceSelection(AuthServiceMode.AccountServer,
                "The InRef account server was explicitly selected.");

        if (normalized == "auth0")
        {
            return new AuthServiceSelection(
                AuthServiceMode.ExternalIdentity,
                "Auth0 account and licensing providers were explicitly selected.");
        }

        if (normalized is "development-stub" or "dev-stub")
        {
            // A request for stubs is honored only when the build allows them; otherwise it
            // resolves to signed-out Free with a status that says so.
            return allowDevelopmentStubs
                ? new AuthServiceSelection(AuthServiceMode.DevelopmentStub,
                    "Development authentication and licensing stubs were explicitly selected for this Debug build.")
                : new AuthServiceSelection(
                    AuthServiceMode.SignedOutFree,
                    "Development authentication stubs are disabled in this build. InRef is signed out and uses Free local-board entitlements.");
        }

        if (normalized is "free" or "offline" or "signed-out")
            return new AuthServiceSelection(
                AuthServiceMode.SignedOutFree,
                "Signed-out Free mode was explicitly selected. Local boards remain available.");

        // The normalized, lowercased value is echoed in the status, so the user can see which
        // spelling was ignored.
        return new AuthServiceSelection(
            AuthServiceMode.SignedOutFree,
            $"Unknown account mode '{normalized}' was ignored. InRef is signed out and uses Free local-board entitlements.");
    }

    /// <summary>
    /// Replaces all five properties together, which clears any origin left by an earlier
    /// account-server configuration.
    /// </summary>
    private static void ConfigureDevelopmentStubs(string status)
    {
        AuthService = new DevelopmentStubAuthService();
        LicensingService = new DevelopmentStubLicensingService();
        Mode = AuthServiceMode.DevelopmentStub;
        AccountServerOrigin = null;
        ConfigurationStatus = status;
    }

    /// <summary>
    /// Also the single fallback used by every failure path in InitializeDefaults, so a failure
    /// leaves a consistent Free pair and a null origin.
    /// </summary>
    private static void ConfigureSignedOutFree(string status)
    {
        AuthService = new SignedOutFreeAuthService();
        LicensingService = new SignedOutFreeLicensingService();
        Mode = AuthServiceMode.SignedOutFree;
        AccountServerOrigin = null;
        ConfigurationStatus = status;
    }

    // Keep the Debug UI path around for maintainers, but never activate it from a
    // release build or from an ordinary user's environment.
    internal static bool DevelopmentStubsAllowedByBuild => false;
}

/// <summary>
/// Contract shared by every sign-in provider. Members with bodies below are defaults that a
/// provider keeps unless it supplies its own.
/// </summary>
public interface IAuthService
{
    AuthSignInResult SignIn(string email, SecureString password);
    AuthSignInResult SignInWithExternalProvider(string providerId);
    AuthActionResult BeginAccountCreation(string suggestedEmail);
    AuthActionResult BeginPasswordReset(string email);
    void SignOut(AuthSessionState session);
    /// <summary>
    /// The implementations here return null when the session cannot be continued, and a session
    /// object otherwise.
    /// </summary>
    AuthSessionState? RefreshSession(AuthSessionState session);

    /// Restores a local encrypted account session without presenting sign-in. Providers may return
    /// null when no valid local session exists.
    public AuthSessionState? TryRestoreSession() => null;

    /// Retrieve the EULA that must be accepted before account creation. Providers
    /// that sell or host account services must override this and fail closed when
    /// the terms cannot be retrieved or validated.
    public RegistrationEulaResult GetRegistrationEula() => new(
        false,
        null,
        "Registration terms are unavailable for this sign-in provider.");

    /// Create an InRef account and return the account server's newly established session envelope.
    public AuthSignInResult Register(
        string displayName,
        string email,
        SecureString password,
        RegistrationEulaAcceptance? eulaAcceptance = null,
        string invitationCode = "") => new()
        {
            Success = false,
            ErrorMessage = "Account registration is unavailable for the selected sign-in provider."
        };
}

/// Diagnostic-only development provider.
internal sealed class DevelopmentStubAuthService : IAuthService
{
    /// <summary>
    /// Only a fixed email, trimmed and compared without regard to case, together with a password
    /// matching the expected value through SecureEquals, produces a session. A null password is
    /// rejected before any comparison.
    /// </summary>
    public AuthSignInResult SignIn(string email, SecureString password)
    {
        email = email?.Trim() ?? string.Empty;
        if (!string.Equals(email, "Admin@admin.com", StringComparison.OrdinalIgnoreCase)
            || password is null || !SecureEquals(password, ""))
            return new AuthSignInResult { Success = false, ErrorMessage = "Invalid email or password." };

        // Each sign-in gets a fresh random token (a GUID in 32-hex-digit "N" form). Identity
        // fields are fixed, and no expiry is set.
        var session = new AuthSessionState
        {
            IsAuthenticated = true,
            SessionToken = Guid.NewGuid().ToString("N"),
            UserId = "user-stub-admin",
            AccountId = "acct-stub-admin",
            Email = "Admin@admin.com",
            DisplayName = "Admin",
            SignedInUtc = DateTime.UtcNow
        };
        return new AuthSignInResult { Success = true, Session = session };
    }

    public AuthSignInResult SignInWithExternalProvider(string providerId)
    {
        // The provider name only shapes the error message; every branch returns a failure.
        var provider = providerId?.Trim().ToLowerInvariant() switch
        {
            "google" => "Google",
            "microsoft" => "Microsoft",
            _ => "External"
        };
        return new AuthSignInResult
        {
            Success = false,
            ErrorMessage = $"{provider} sign-in requires a configured OAuth provider."
        };
    }

    public AuthActionResult BeginAccountCreation(string suggestedEmail) => new()
    {
        Success = false,
        ErrorMessage = "Account creation requires a configured authentication provider."
    };

    public AuthActionResult BeginPasswordReset(string email) => new()
    {
        Success = false,
        ErrorMessage = "Password recovery requires a configured authentication provider."
    };

    public void SignOut(AuthSessionState session)
    {
        // Development local session: server-side revocation belongs to the external auth provider.
    }

    /// <summary>
    /// Returns the same session object unchanged, without extending any expiry.
    /// </summary>
    public AuthSessionState? RefreshSession(AuthSessionState session)
    {
        if (session?.IsAuthenticated != true)
            return null;
        return session;
    }

    /// <summary>
    /// Compares without exposing the secret as a managed string. A length mismatch returns
    /// immediately. Otherwise every UTF-16 code unit is XORed with the expected character and ORed
    /// into diff, so the loop always runs to the end instead of stopping at the first difference.
    /// </summary>
    private static bool SecureEquals(SecureString actual, string expected)
    {
        if (actual.Length != expected.Length)
            return false;

        var actualPointer = IntPtr.Zero;
        try
        {
            actualPointer = Marshal.SecureStringToBSTR(actual);
            var diff = 0;
            for (var i = 0; i < expected.Length; i++)
                diff |= Marshal.ReadInt16(actualPointer, i * 2) ^ expected[i];
            return diff == 0;
        }
        finally
        {
            // The unmanaged copy is zeroed and freed even if reading throws.
            if (actualPointer != IntPtr.Zero)
                Marshal.ZeroFreeBSTR(actualPointer);
        }
    }
}

/// <summary>
/// Talks to the InRef account server. Access tokens live only in the returned session; the refresh
/// token is persisted in the Windows credential store so a later launch can restore the session.
/// </summary>
internal sealed class AccountServerAuthService : IAuthService
{
    private readonly AccountServerHttpClient _client;
    private readonly IWindowsCredentialStore _credentials;
    private readonly string _credentialTarget;

    public AccountServerAuthService(AccountServerHttpClient client)
        : this(client, new WindowsCredentialSecretStore())
    {
    }

    internal AccountServerAuthService(
        AccountServerHttpClient client,
        IWindowsCredentialStore credentials)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        // Hashing the origin's AbsoluteUri and keeping the first 24 hex characters (12 bytes)
        // gives each server origin its own credential entry, so switching servers never reads
        // another server's refresh token.
        var originDigest = Convert
            .ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(client.Origin.AbsoluteUri)))[..24];
        _credentialTarget = $"InRef/AccountServer/{originDigest}";
    }

    internal Uri Origin => _client.Origin;

    /// <summary>
    /// Serializes the sequence of reading the stored refresh token, calling the server and writing
    /// the replacement, together with sign-out's delete. Without it, two refreshes could send the
    /// same stored token while a sign-out deletes it.
    /// </summary>
    private readonly object _refreshGate = new();

    /// <summary>
    /// Uses only the stored refresh token. Null means there is no entry, the token is malformed,
    /// the server refused it, or the returned session was incomplete.
    /// </summary>
    public AuthSessionState? TryRestoreSession()
    {
        lock (_refreshGate)
            return RefreshFromStoredCredential();
    }

    public AuthSignInResult SignIn(string email, SecureString password)
    {
        if (password is null) return Failed("Enter your password.");
        // The password must become a managed string because it is sent in a JSON body.
        var cleartextPassword = CopyPassword(password);
        try
        {
            var result = _client.Send<AccountServerSessionEnvelope>(
                HttpMethod.Post,
                "/v1/auth/login",
                new { email = email?.Trim() ?? string.Empty, password = cleartextPassword });
            return CompleteAuthentication(result);
        }
        finally
        {
            cleartextPassword = string.Empty;
        }
    }

    /// <inheritdoc />
    public RegistrationEulaResult GetRegistrationEula()
    {
        var result = _client.Send<RegistrationEulaDocument>(
            HttpMethod.Get,
            "/v1/legal/eula");
        if (!result.Success || result.Value is null)
        {
            return new RegistrationEulaResult(
                false,
                null,
                result.ErrorMessage);
        }

        var document = result.Value;
        // Every field is bounded: version at most 100 characters and free of control characters,
        // title at most 300, company at most 200, and text non-blank and at most 131,072 UTF-8
        // bytes. Sha256 must be exactly 64 hex digits, PublishedAt must parse (values without an
        // offset are taken as UTC), and the SHA-256 of the text must equal the claimed hash,
        // compared without regard to case.
        if (string.IsNullOrWhiteSpace(document.Version)
            || document.Version.Length > 100
            || document.Version.Any(char.IsControl)
            || string.IsNullOrWhiteSpace(document.Title)
            || document.Title.Length > 300
            || string.IsNullOrWhiteSpace(document.CompanyName)
            || document.CompanyName.Length > 200
            || string.IsNullOrWhiteSpace(document.Text)
            || Encoding.UTF8.GetByteCount(document.Text) > 131_072
            || document.Sha256?.Length != 64
            || !document.Sha256.All(char.IsAsciiHexDigit)
            || !DateTimeOffset.TryParse(
                document.PublishedAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out _)
            || !string.Equals(
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document.Text))),
                document.Sha256,
                StringComparison.OrdinalIgnoreCase))
        {
            // All validation failures share one message, so the caller learns only that the terms
            // must be fetched again.
            return new RegistrationEulaResult(
                false,
                null,
                "The account server returned incomplete or unverifiable registration terms. " +
                "Retry before creating an account.");
        }

        return new RegistrationEulaResult(true, document, string.Empty);
    }

    /// <inheritdoc />
    public AuthSignInResult Register(
        string displayName,
        string email,
        SecureString password,
        RegistrationEulaAcceptance? eulaAcceptance = null,
        string invitationCode = "")
    {
        if (password is null) return Failed("Enter a password.");
        // Acceptance must be present and accepted, with a non-blank version and a 64-character
        // hash. Source must be exactly "desktop", compared with case sensitivity.
        if (eulaAcceptance is null
            || !eulaAcceptance.Accepted
            || string.IsNullOrWhiteSpace(eulaAcceptance.Version)
            || eulaAcceptance.Sha256?.Length != 64
            || eulaAcceptance.Source != "desktop")
        {
            return new AuthSignInResult
            {
                ErrorCode = "eula_acceptance_required",
                ErrorMessage = "Read and explicitly accept the EULA before creating an account."
            };
        }

        var cleartextPassword = CopyPassword(password);
        try
        {
            // The acceptance record is serialized whole into the request body, next to the trimmed
            // email, display name and invitation code.
            var result = _client.Send<AccountServerSessionEnvelope>(
                HttpMethod.Post,
                "/v1/auth/register",
                new
                {
                    email = email?.Trim() ?? string.Empty,
                    password = cleartextPassword,
                    displayName = displayName?.Trim() ?? string.Empty,
                    eulaAcceptance,
                    invitationCode = invitationCode?.Trim() ?? string.Empty
                });
            return CompleteAuthentication(result);
        }
        finally
        {
            cleartextPassword = string.Empty;
        }
    }

    public AuthSignInResult SignInWithExternalProvider(string providerId)
    {
        return Failed("Google and Microsoft sign-in are not enabled for this InRef account server.");
    }

    public AuthActionResult BeginAccountCreation(string suggestedEmail) => new()
    {
        Success = false,
        ErrorMessage = "Use the secure Create InRef account form."
    };

    public AuthActionResult BeginPasswordReset(string email)
    {
        return new AuthActionResult
        {
            Success = false,
            ErrorMessage = "Password recovery is not available on this account server yet."
        };
    }

    /// <summary>
    /// Runs under the refresh lock so the stored credential cannot be rewritten by a concurrent
    /// refresh while logout is in progress.
    /// </summary>
    public void SignOut(AuthSessionState session)
    {
        lock (_refreshGate)
        {
            try
            {
                // The server logout call is made only for an authenticated session whose access
                // token passes the shape check; its response is ignored.
                if (session?.IsAuthenticated == true && IsTokenShapeValid(session.SessionToken))
                {
                    _client.Send<AccountServerEmptyResponse>(
                        HttpMethod.Post,
                        "/v1/auth/logout",
                        null,
                        session.SessionToken);
                }
            }
            finally
            {
                // In finally so the local refresh token is removed even when the logout request
                // throws or the session was never valid.
                TryDeleteCredential();
            }
        }
    }

    /// <summary>
    /// The passed session only has to be authenticated; its tokens are not used. The new session
    /// comes entirely from the stored refresh token.
    /// </summary>
    public AuthSessionState? RefreshSession(AuthSessionState session)
    {
        if (session?.IsAuthenticated != true)
            return null;
        lock (_refreshGate)
            return RefreshFromStoredCredential();
    }

    private AuthSessionState? RefreshFromStoredCredential()
    {
        string refreshToken;
        try
        {
            // Any read failure, including a missing entry, is treated as "no stored session".
            refreshToken = _credentials.Read(_credentialTarget);
        }
        catch
        {
            return null;
        }
        if (!IsTokenShapeValid(refreshToken))
            return null;

        var result = _client.Send<AccountServerSessionEnvelope>(
            HttpMethod.Post,
            "/v1/auth/refresh",
            new { refreshToken });
        if (!result.Success || result.Value is null)
        {
            // A 400 or 401 means the server rejected the token, so it is deleted. Other failures,
            // such as network errors or server errors, keep it so a later attempt can reuse it.
            if (result.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
                TryDeleteCredential();
            return null;
        }
        // On success the rotated refresh token from the envelope is written back by
        // TryAcceptSession.
        return TryAcceptSession(result.Value, out var session, out _) ? session : null;
    }

    /// <summary>
    /// Turns a server call result into a sign-in result. A blank server message falls back to a
    /// generic one, and the server's error code is passed through.
    /// </summary>
    private AuthSignInResult CompleteAuthentication(AccountServerApiResult<AccountServerSessionEnvelope> result)
    {
        if (!result.Success || result.Value is null)
        {
            return new AuthSignInResult
            {
                ErrorMessage = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "The account request failed."
                    : result.ErrorMessage,
                ErrorCode = result.ErrorCode
            };
        }

        // Only accepting and storing the session is locked; the network request has already
        // finished by this point.
        lock (_refreshGate)
        {
            return TryAcceptSession(result.Value, out var session, out var error)
                ? new AuthSignInResult { Success = true, Session = session }
                : Failed(error);
        }
    }

    /// <summary>
    /// Accepts a session only if the access token has more than 15 seconds left and the refresh
    /// token more than one minute. Example: an access expiry of now plus 10 seconds is rejected as
    /// incomplete. User id, user email and account id must be non-blank.
    /// </summary>
    private bool TryAcceptSession(
        AccountServerSessionEnvelope envelope,
        out AuthSessionState? session,
        out string error)
    {
        session = null;
        if (!IsTokenShapeValid(envelope.AccessToken) ||
            !IsTokenShapeValid(envelope.RefreshToken) ||
            envelope.AccessExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(15) ||
            envelope.RefreshExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1) ||
            string.IsNullOrWhiteSpace(envelope.User.Id) ||
            string.IsNullOrWhiteSpace(envelope.User.Email) ||
            string.IsNullOrWhiteSpace(envelope.Account.Id))
        {
            error = "The account server returned an incomplete session.";
            return false;
        }

        try
        {
            // The refresh token is stored before the session is built. If storing fails, sign-in
            // fails even though the server issued valid tokens.
            _credentials.Write(_credentialTarget, envelope.RefreshToken);
        }
        catch
        {
            error = "The refresh credential could not be stored securely in Windows.";
            return false;
        }

        // The access token becomes SessionToken and is not persisted; its expiry is carried as a
        // UTC DateTime.
        session = new AuthSessionState
        {
            IsAuthenticated = true,
            SessionToken = envelope.AccessToken,
            UserId = envelope.User.Id,
            AccountId = envelope.Account.Id,
            Email = envelope.User.Email.Trim(),
            DisplayName = envelope.User.DisplayName.Trim(),
            IdentityProvider = "inref-server",
            ExpiresUtc = envelope.AccessExpiresAt.UtcDateTime,
            SignedInUtc = DateTime.UtcNow
        };
        error = string.Empty;
        return true;
    }

    private void TryDeleteCredential()
    {
        try { _credentials.Delete(_credentialTarget); }
        catch { /* Logout must remain usable even when Credential Manager is unavailable. */ }
    }

    /// <summary>
    /// A token must be non-blank, 16 to 16,384 characters long, and free of CR and LF. Example: a
    /// 15-character value fails.
    /// </summary>
    private static bool IsTokenShapeValid(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)
            || token.Length < 16
            || token.Length > 16_384
            || token.AsSpan().ContainsAny('\r', '\n'))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Produces a managed copy through a temporary BSTR, which is zeroed and freed in finally
    /// whether or not the copy succeeds.
    /// </summary>
    private static string CopyPassword(SecureString password)
    {
        var pointer = IntPtr.Zero;
        try
        {
            pointer = Marshal.SecureStringToBSTR(password);
            return Marshal.PtrToStringBSTR(pointer);
        }
        finally
        {
            if (pointer != IntPtr.Zero) Marshal.ZeroFreeBSTR(pointer);
        }
    }

    private static AuthSignInResult Failed(string error)
        => new() { Success = false, ErrorMessage = error };
}

/// <summary>
/// Locates the account server from INREF_ACCOUNT_API_ORIGIN or from a per-user JSON file. Both
/// origins pass through the same normalization.
/// </summary>
internal sealed class AccountServerClientConfiguration
{
    internal const string AuthModeEnvironmentVariable = "INREF_AUTH_MODE";
    internal const string ApiOriginEnvironmentVariable = "INREF_ACCOUNT_API_ORIGIN";
    /// <summary>
    /// The file is refused when it is larger than 64 KiB or empty, before any bytes are read.
    /// </summary>
    private const long MaxConfigurationBytes = 65_536;

    private AccountServerClientConfiguration(
        Uri apiOrigin,
        bool enablesAutomaticSelection,
        string source)
    {
        ApiOrigin = apiOrigin;
        EnablesAutomaticSelection = enablesAutomaticSelection;
        Source = source;
    }

    public Uri ApiOrigin { get; }
    public bool EnablesAutomaticSelection { get; }
    public string Source { get; }

    /// <summary>
    /// Stored per Windows user under local application data.
    /// </summary>
    public static string LocalConfigurationPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "account-server.json");

    /// <summary>
    /// The environment variable takes priority over the file. An invalid variable fails outright,
    /// with no fallback to a valid file. When the variable is used, EnablesAutomaticSelection is
    /// true only if the file is also valid; a configuration taken from the file always enables it.
    /// </summary>
    public static bool TryLoad(
        out AccountServerClientConfiguration? configuration,
        out string status)
    {
        configuration = null;
        var configPath = LocalConfigurationPath;
        var fileExists = File.Exists(configPath);
        var fileConfigurationValid = false;
        Uri? fileOrigin = null;
        var fileError = string.Empty;
        if (fileExists)
        {
            try
            {
                var info = new FileInfo(configPath);
                if (info.Length <= 0 || info.Length > MaxConfigurationBytes)
                {
                    fileError = "The local account-server configuration has an invalid size.";
                }
                else
                {
                    var parsed = JsonSerializer.Deserialize<AccountServerConfigurationFile>(
                        File.ReadAllText(configPath),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // schemaVersion must be exactly 1. Origin is preferred, and ApiOrigin is used
                    // only when Origin is blank. Property names match without regard to case.
                    fileConfigurationValid = parsed?.SchemaVersion == 1 &&
                        TryNormalizeOrigin(string.IsNullOrWhiteSpace(parsed.Origin)
                            ? parsed.ApiOrigin
                            : parsed.Origin, out fileOrigin);
                    if (!fileConfigurationValid)
                        fileError = "The local account-server configuration must use schemaVersion 1 and a valid origin.";
                }
            }
            catch (IOException) { fileError = "The local account-server configuration could not be read."; }
            catch (UnauthorizedAccessException) { fileError = "The local account-server configuration is not readable."; }
            catch (JsonException) { fileError = "The local account-server configuration is not valid JSON."; }
        }

        var environmentOrigin = Environment.GetEnvironmentVariable(ApiOriginEnvironmentVariable)?.Trim();
        if (!string.IsNullOrWhiteSpace(environmentOrigin))
        {
            // Returns false even if the file is valid, so a bad variable is never silently
            // replaced by the file's origin.
            if (!TryNormalizeOrigin(environmentOrigin, out var origin))
            {
                status = "INREF_ACCOUNT_API_ORIGIN must be HTTPS, or HTTP on an explicit loopback address.";
                return false;
            }

            configuration = new AccountServerClientConfiguration(
                origin,
                fileConfigurationValid,
                ApiOriginEnvironmentVariable);
            status = "InRef account server configured by INREF_ACCOUNT_API_ORIGIN.";
            return true;
        }

        if (fileConfigurationValid && fileOrigin is not null)
        {
            configuration = new AccountServerClientConfiguration(fileOrigin, true, configPath);
            status = "InRef account server configured by the current Windows profile.";
            return true;
        }

        // Without any source, the status names both ways to configure the server; with an invalid
        // file, it reports the specific file error.
        status = fileExists
            ? fileError
            : $"No account server is configured. Add {configPath} or set {ApiOriginEnvironmentVariable}.";
        return false;
    }

    /// <summary>
    /// Accepts only a bare origin: no user info, query, fragment or path beyond "/". For example,
    /// an origin carrying /api as its path is rejected.
    /// </summary>
    internal static bool TryNormalizeOrigin(string? value, out Uri? origin)
    {
        origin = null;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var parsed) ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            !string.IsNullOrEmpty(parsed.Query) ||
            !string.IsNullOrEmpty(parsed.Fragment) ||
            (parsed.AbsolutePath.Length > 1 && parsed.AbsolutePath.Trim('/').Length > 0))
        {
            return false;
        }

        var https = parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        // IsLoopback covers localhost and loopback IP addresses, so plain HTTP is accepted only
        // for a local server.
        var exactLoopbackHttp = parsed.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                                parsed.IsLoopback;
        if (!https && !exactLoopbackHttp)
            return false;

        // The result is rebuilt from scheme, host and port plus one trailing slash, so inputs
        // written with or without a trailing slash normalize to the same Uri and therefore the
        // same credential target.
        origin = new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/", UriKind.Absolute);
        return true;
    }

    /// <summary>
    /// Shape of account-server.json, read with case-insensitive property names.
    /// </summary>
    private sealed class AccountServerConfigurationFile
    {
        public int SchemaVersion { get; set; }
        public string Origin { get; set; } = string.Empty;
        public string ApiOrigin { get; set; } = string.Empty;
    }
}

/// <summary>
/// Session returned by login, register and refresh. User and Account default to empty objects, so
/// when they are absent the blank ids are caught by TryAcceptSession rather than causing a null
/// dereference.
/// </summary>
internal sealed class AccountServerSessionEnvelope
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTimeOffset AccessExpiresAt { get; set; }
    public DateTimeOffset RefreshExpiresAt { get; set; }
    public AccountServerUser User { get; set; } = new();
    public AccountServerAccount Account { get; set; } = new();
}

internal sealed class AccountServerUser
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

/// <summary>
/// Account summary inside the envelope. Seat counts default to 1 when the server omits them.
/// </summary>
internal sealed class AccountServerAccount
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public int SeatLimit { get; set; } = 1;
    public int SeatsAssigned { get; set; } = 1;
    public bool ProPlus { get; set; }
}

/// <summary>
/// Shape of a user-profile response carrying a token balance and the account summary; absent fields
/// keep these defaults.
/// </summary>
internal sealed class AccountServerMeResponse
{
    public long TokenBalance { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public AccountServerAccount Account { get; set; } = new();
}

/// <summary>
/// Shape of an entitlements response: tier, Pro Plus flag, board item limit and feature names. The
/// feature list defaults to empty when the field is absent.
/// </summary>
internal sealed class AccountServerEntitlementsResponse
{
    public bool ProPlus { get; set; }
    public string Tier { get; set; } = string.Empty;
    public int MaxBoardItems { get; set; }
    public List<string> Features { get; set; } = new();
}
