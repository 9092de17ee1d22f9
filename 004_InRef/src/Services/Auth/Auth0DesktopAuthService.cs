/*
 * Signs a desktop user in through an external OAuth service and keeps the session alive with a
 * stored refresh token. The configuration record reads the service's settings from environment
 * variables. SignInInBrowser opens the authorize page with a PKCE challenge, waits for the
 * loopback redirect and exchanges the code at /oauth/token. Restore and refresh send the stored
 * refresh token to the same endpoint. Both paths end in CompleteSession, which saves any rotated
 * refresh token, reads /userinfo and builds the session. Send sorts every reply into Ok, Rejected
 * or Unavailable, and only Rejected deletes the stored token. Every read or write of that token
 * happens under _refreshGate.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Models.Auth;

namespace InRef.Services.Auth;

/// <summary>
/// Where the external sign-in client keeps its refresh token; the same target-addressed contract
/// as the Windows credential store.
/// </summary>
internal interface IAuth0CredentialStore : IWindowsCredentialStore
{
}

/// <summary>
/// The external sign-in tenant (host name only), the API audience, this app's client id and the
/// connection names of the Google and Microsoft buttons.
/// </summary>
internal sealed record Auth0DesktopConfiguration(
    string Domain,
    string Audience,
    string ClientId,
    string GoogleConnection,
    string MicrosoftConnection)
{
    /// <summary>
    /// Throws InvalidOperationException when INREF_AUTH0_DOMAIN, INREF_AUTH0_AUDIENCE or
    /// INREF_AUTH0_CLIENT_ID is missing or the domain is not a host name.
    /// </summary>
    internal static Auth0DesktopConfiguration FromEnvironment()
    {
        var domain = Required("INREF_AUTH0_DOMAIN");
        if (Uri.CheckHostName(domain) is UriHostNameType.Unknown or UriHostNameType.Basic)
            throw new InvalidOperationException("INREF_AUTH0_DOMAIN must be a host name.");
        return new Auth0DesktopConfiguration(
            domain,
            Required("INREF_AUTH0_AUDIENCE"),
            Required("INREF_AUTH0_CLIENT_ID"),
            Optional("INREF_AUTH0_GOOGLE_CONNECTION") ?? "google-oauth2",
            Optional("INREF_AUTH0_MICROSOFT_CONNECTION") ?? "windowslive");
    }

    /// <summary>
    /// Values are trimmed and a whitespace-only value counts as unset, so "  " gives null here and
    /// makes Required throw "... is not set."
    /// </summary>
    private static string? Optional(string name) =>
        Environment.GetEnvironmentVariable(name)?.Trim() is { Length: > 0 } value ? value : null;

    private static string Required(string name) =>
        Optional(name) ?? throw new InvalidOperationException(name + " is not set.");
}

/// <summary>
/// Desktop client of the external sign-in service: the browser sign-in with PKCE and a loopback
/// redirect, then refresh-token restore and refresh. Only an explicit OAuth rejection
/// (invalid_grant or invalid_token) deletes the stored refresh token; network failures, timeouts
/// and outages keep it for a later attempt.
/// </summary>
internal sealed class Auth0DesktopAuthService : IAuthService
{
    /// <summary>
    /// The user has three minutes in total to finish in the browser, while each loopback connection
    /// gets ten seconds to send its request.
    /// </summary>
    private static readonly TimeSpan BrowserSignInTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan CallbackClientTimeout = TimeSpan.FromSeconds(10);
    private readonly Auth0DesktopConfiguration _configuration;
    private readonly HttpClient _http;
    private readonly IAuth0CredentialStore _credentials;
    private readonly string _credentialTarget;
    /// <summary>
    /// Serializes every use of the stored refresh token, since the service rotates it.
    /// </summary>
    private readonly object _refreshGate = new();

    internal Auth0DesktopAuthService(
        Auth0DesktopConfiguration configuration,
        HttpClient http,
        IAuth0CredentialStore credentials)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        // The stored token is keyed by both domain and client id, so changing either setting looks
        // up a different, initially empty entry.
        _credentialTarget = $"InRef/Auth0/{configuration.Domain}/{configuration.ClientId}";
    }

    public static Auth0DesktopAuthService CreateFromEnvironment() => new(
        Auth0DesktopConfiguration.FromEnvironment(),
        new HttpClient { Timeout = TimeSpan.FromSeconds(15) },
        new WindowsCredentialSecretStore());

    /// <summary>
    /// The password is entered on the sign-in service's own page in the browser, never sent from
    /// here; the typed email is passed on as the login hint.
    /// </summary>
    public AuthSignInResult SignIn(string email, SecureString password) =>
        SignInInBrowser(connection: null, loginHint: email?.Trim());

    public AuthSignInResult SignInWithExternalProvider(string providerId)
    {
        // Matching is case-insensitive after trimming, so " Google " selects GoogleConnection,
        // while null or any other id gives the "not available" failure.
        var connection = providerId?.Trim().ToLowerInvariant() switch
        {
            "google" => _configuration.GoogleConnection,
            "microsoft" => _configuration.MicrosoftConnection,
            _ => null
        };
        return connection is null
            ? Failed("This sign-in provider is not available.")
            : SignInInBrowser(connection, loginHint: null);
    }

    public AuthActionResult BeginAccountCreation(string suggestedEmail) => new()
    {
        Success = false,
        ErrorMessage = "Create your account on the sign-in page that opens when you choose Sign in."
    };

    public AuthActionResult BeginPasswordReset(string email) => new()
    {
        Success = false,
        ErrorMessage = "Reset your password on the sign-in page that opens when you choose Sign in."
    };

    public AuthSessionState? TryRestoreSession()
    {
        // The lock keeps restore from overlapping a refresh or sign-out that could rotate or
        // delete the same token.
        lock (_refreshGate)
            return RefreshFromStoredCredential();
    }

    public AuthSessionState? RefreshSession(AuthSessionState session)
    {
        // A null or unauthenticated session returns null without touching the store. For an
        // authenticated one, the passed session's token is not used; the stored refresh token is.
        if (session?.IsAuthenticated != true)
            return null;
        lock (_refreshGate)
            return RefreshFromStoredCredential();
    }

    public void SignOut(AuthSessionState session)
    {
        lock (_refreshGate)
        {
            try
            {
                // The refresh token is revoked at the service when it can be; the local copy is
                // deleted either way.
                var refreshToken = _credentials.Read(_credentialTarget);
                if (!string.IsNullOrWhiteSpace(refreshToken))
                {
                    // The revoke outcome is ignored, because the local copy is deleted whatever
                    // the service answers.
                    PostForm("/oauth/revoke", new Dictionary<string, string>
                    {
                        ["client_id"] = _configuration.ClientId,
                        ["token"] = refreshToken
                    });
                }
            }
            catch
            {
                // Sign-out must complete even when the credential store or network fails.
            }
            finally
            {
                TryDeleteCredential();
            }
        }
    }

    private AuthSignInResult SignInInBrowser(string? connection, string? loginHint)
    {
        // 32 random bytes encode to a 43-character base64url verifier, and the SHA-256 of its
        // ASCII bytes also encodes to 43 characters. The 16-byte state encodes to 22 characters.
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

        // Port 0 lets the system choose a free port. The listener is started before the browser
        // opens so the redirect has somewhere to land.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var redirectUri = $"http://127.0.0.1:{port}{Auth0LoopbackCallbackReceiver.CallbackPath}";
        var query = new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = _configuration.ClientId,
            ["redirect_uri"] = redirectUri,
            ["scope"] = "openid profile email offline_access",
            ["audience"] = _configuration.Audience,
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256"
        };
        if (!string.IsNullOrEmpty(connection)) query["connection"] = connection;
        if (!string.IsNullOrEmpty(loginHint)) query["login_hint"] = loginHint;
        // Keys are fixed, so only values are escaped.
        var authorizeUrl = $"https://{_configuration.Domain}/authorize?" +
            string.Join('&', query.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));

        try
        {
            // Shell execution is needed to hand a URL to the default browser.
            Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            return Failed("The browser could not be opened for sign-in.");
        }

        Auth0LoopbackCallback callback;
        try
        {
            // The calling thread blocks on the asynchronous wait. The listener is disposed when
            // this method returns, whichever way it returns.
            callback = Auth0LoopbackCallbackReceiver
                .WaitForCallbackAsync(listener, state, BrowserSignInTimeout, CallbackClientTimeout)
                .GetAwaiter().GetResult();
        }
        catch (TimeoutException)
        {
            return Failed("Sign-in was not completed in the browser in time.");
        }

        if (callback.Error is not null || string.IsNullOrEmpty(callback.Code))
            return Failed("Sign-in was cancelled or refused in the browser.");

        // The verifier and the exact redirectUri from the authorize request must both be sent with
        // the code for the exchange to match.
        var (outcome, token) = PostForm("/oauth/token", new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = _configuration.ClientId,
            ["code"] = callback.Code,
            ["code_verifier"] = verifier,
            ["redirect_uri"] = redirectUri
        });
        if (outcome != Outcome.Ok)
            return Failed("The sign-in service did not accept the browser sign-in.");

        // Only session completion is locked, because it writes the refresh token; the browser wait
        // happens outside the lock so restore and refresh are not held up for minutes.
        lock (_refreshGate)
        {
            var session = CompleteSession(token);
            return session is null
                ? Failed("The sign-in service returned an incomplete session.")
                : new AuthSignInResult { Success = true, Session = session };
        }
    }

    private AuthSessionState? RefreshFromStoredCredential()
    {
        string? refreshToken;
        try
        {
            refreshToken = _credentials.Read(_credentialTarget);
        }
        catch
        {
            // A failing credential store is treated as having no stored session.
            return null;
        }
        if (string.IsNullOrWhiteSpace(refreshToken))
            return null;

        var (outcome, token) = PostForm("/oauth/token", new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = _configuration.ClientId,
            ["refresh_token"] = refreshToken
        });
        // An Unavailable outcome keeps the token and returns null, so a later attempt can try
        // again.
        if (outcome == Outcome.Rejected)
            TryDeleteCredential();
        return outcome == Outcome.Ok ? CompleteSession(token) : null;
    }

    /// <summary>
    /// Stores a rotated refresh token first, so it survives a failed profile lookup, then reads
    /// the profile the session is built from.
    /// </summary>
    private AuthSessionState? CompleteSession(JsonElement token)
    {
        var accessToken = ReadString(token, "access_token");
        // A token shorter than 16 or longer than 16,384 characters, or one with control
        // characters, ends the method before any refresh token is written.
        if (accessToken is null || accessToken.Length is < 16 or > 16_384 || accessToken.Any(char.IsControl))
            return null;

        var rotated = ReadString(token, "refresh_token");
        if (!string.IsNullOrWhiteSpace(rotated))
        {
            // If the rotated token cannot be saved, no session is returned.
            try { _credentials.Write(_credentialTarget, rotated); }
            catch { return null; }
        }

        // The request is built inside the delegate so that Send owns and disposes it.
        var (outcome, profile) = Send(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUri, "/userinfo"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return request;
        });
        // A rejection at /userinfo deletes the stored token, including one written just above.
        if (outcome == Outcome.Rejected)
            TryDeleteCredential();
        var subject = outcome == Outcome.Ok ? ReadString(profile, "sub") : null;
        if (string.IsNullOrWhiteSpace(subject))
            return null;

        var email = ReadString(profile, "email")?.Trim() ?? string.Empty;
        // A missing or non-integer expires_in gives 0, so ExpiresUtc equals now, and negative
        // values are clamped to 0. For example, 86400 gives an expiry one day ahead.
        var expiresIn = token.TryGetProperty("expires_in", out var expires) && expires.TryGetInt32(out var seconds)
            ? Math.Max(0, seconds)
            : 0;
        return new AuthSessionState
        {
            IsAuthenticated = true,
            SessionToken = accessToken,
            UserId = subject,
            Email = email,
            DisplayName = (ReadString(profile, "name") ?? ReadString(profile, "nickname") ?? email).Trim(),
            IdentityProvider = "auth0",
            ExpiresUtc = DateTime.UtcNow.AddSeconds(expiresIn),
            SignedInUtc = DateTime.UtcNow
        };
    }

    private Uri BaseUri => new($"https://{_configuration.Domain}/");

    private (Outcome Outcome, JsonElement Body) PostForm(string path, Dictionary<string, string> form) =>
        Send(() => new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri, path))
        {
            Content = new FormUrlEncodedContent(form)
        });

    /// <summary>
    /// Rejected: the service named the grant or token invalid, in the body (whatever the status)
    /// or in a bearer challenge. Unavailable: anything else that is not a JSON object success.
    /// </summary>
    private (Outcome Outcome, JsonElement Body) Send(Func<HttpRequestMessage> createRequest)
    {
        try
        {
            using var request = createRequest();
            using var response = _http.SendAsync(request).GetAwaiter().GetResult();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A default JsonElement has ValueKind Undefined, so a non-JSON reply counts as "not an
            // object" below.
            JsonElement body = default;
            try
            {
                using var document = JsonDocument.Parse(text);
                // Clone is needed because the document is disposed at the end of this block, and
                // elements read from it afterwards would be invalid.
                body = document.RootElement.Clone();
            }
            catch (JsonException)
            {
            }

            var error = body.ValueKind == JsonValueKind.Object ? ReadString(body, "error") : null;
            // A header such as Bearer error="invalid_token" counts as a rejection even when the
            // body is not JSON.
            var challengeRejects = response.Headers.WwwAuthenticate.Any(challenge =>
                challenge.Parameter?.Contains("error=\"invalid_token\"", StringComparison.Ordinal) == true);
            // Rejection is checked before the status, so a 400 naming invalid_grant is Rejected,
            // while a 500 with any other error is Unavailable.
            if (error is "invalid_grant" or "invalid_token" || challengeRejects)
                return (Outcome.Rejected, body);
            // A 2xx reply that carries an "error" field is still Unavailable.
            if (!response.IsSuccessStatusCode || error is not null || body.ValueKind != JsonValueKind.Object)
                return (Outcome.Unavailable, body);
            return (Outcome.Ok, body);
        }
        catch (HttpRequestException)
        {
            return (Outcome.Unavailable, default);
        }
        catch (OperationCanceledException)
        {
            // HttpClient's timeout surfaces as TaskCanceledException, which this catch also
            // handles.
            return (Outcome.Unavailable, default);
        }
    }

    /// <summary>
    /// Returns null for a missing or non-string property, and for any element that is not an
    /// object, including a default one.
    /// </summary>
    private static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private void TryDeleteCredential()
    {
        try { _credentials.Delete(_credentialTarget); }
        catch { /* Sign-out and rejected-token cleanup must complete without Credential Manager. */ }
    }

    private static AuthSignInResult Failed(string error) => new() { Success = false, ErrorMessage = error };

    private enum Outcome
    {
        Ok,
        Rejected,
        Unavailable
    }
}
