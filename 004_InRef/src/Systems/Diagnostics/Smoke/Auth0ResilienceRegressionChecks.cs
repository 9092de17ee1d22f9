/*
 * Runs fixed regression checks against the loopback sign-in callback receiver and against session
 * restore in the desktop auth service. The callback checks send raw HTTP text in two ways: through
 * a read-only memory stream to test the parser's limits, or over real loopback TCP clients to test
 * how the listener handles connections. The refresh checks build the service with an in-memory
 * credential store and a scripted HTTP handler. The handler answers the token request and then the
 * userinfo request in queue order. Any failed expectation throws InvalidOperationException through
 * Require.
 */
using InRef.Services.Auth;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Deterministic regressions for sign-out failures:
/// a well-formed loopback request rejected by a strict parser, an early non-GET
/// browser connection consuming the final deep-link attempt, and a transient
/// refresh timeout deleting a still-valid refresh credential.
/// </summary>
internal static class Auth0ResilienceRegressionChecks
{
    /// <summary>
    /// The checks run one after another, and the first one that throws ends the run, so the checks
    /// after it do not execute.
    /// </summary>
    internal static async Task RunAsync()
    {
        await VerifyCallbackInputBoundsAsync().ConfigureAwait(false);
        await VerifyCallbackContinuesAfterUnrelatedClientsAsync().ConfigureAwait(false);
        VerifyTransientRefreshFailuresRetainCredentials();
        VerifyExplicitOAuthRejectionsDeleteCredentials();
    }

    private static async Task VerifyCallbackInputBoundsAsync()
    {
        // This is 4097 'G' characters with no spaces, so only the length of the request line can
        // make it invalid.
        await RequireInvalidCallbackAsync("G" + new string('G', 4096) + "\r\n",
            "An over-size callback request line was accepted.").ConfigureAwait(false);
        // The request line is well-formed, and the single header value is 16 KiB long, so the
        // check isolates the header-size limit.
        await RequireInvalidCallbackAsync(
            "GET /callback/?code=code&state=state HTTP/1.1\r\nX-Oversize: " + new string('a', 16 * 1024) + "\r\n\r\n",
            "Over-size callback headers were accepted.").ConfigureAwait(false);
        // Each header is small and has a distinct name, so only the count of 64 headers can trip
        // the limit.
        var headerFlood = new StringBuilder("GET /callback/?code=code&state=state HTTP/1.1\r\n");
        for (var index = 0; index < 64; index++)
        {
            headerFlood.Append("X-Probe-").Append(index).Append(": value\r\n");
        }
        headerFlood.Append("\r\n");
        await RequireInvalidCallbackAsync(headerFlood.ToString(),
            "A callback with too many headers was accepted.").ConfigureAwait(false);
        // The state parameter appears twice with different values, and the receiver must refuse to
        // pick one.
        await RequireInvalidCallbackAsync(
            "GET /callback/?code=code&state=one&state=two HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n",
            "Ambiguous duplicate callback state values were accepted.").ConfigureAwait(false);
    }

    private static async Task VerifyCallbackContinuesAfterUnrelatedClientsAsync()
    {
        // Port 0 makes the OS pick a free loopback port, which is read back from LocalEndpoint
        // once the listener has started.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(8);
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        // The wait is started without being awaited, so the clients below can connect while it
        // runs.
        var receiveTask = Auth0LoopbackCallbackReceiver.WaitForCallbackAsync(
            listener, "expected-state", TimeSpan.FromSeconds(4), TimeSpan.FromMilliseconds(150));

        // A wrong state must get a rejection page without ending the wait for the expected
        // callback.
        var wrongState = await ExchangeCallbackAsync(port,
                "GET /callback/?code=attacker&state=wrong HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n")
            .ConfigureAwait(false);
        Require(wrongState.Contains("not accepted", StringComparison.Ordinal),
            "A wrong-state callback did not receive the rejection page.");

        // The reply to the POST is ignored; this step only requires that the receiver keeps
        // listening afterwards.
        await ExchangeCallbackAsync(port,
                "POST /callback/?code=malformed&state=expected-state HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n")
            .ConfigureAwait(false);

        // This client sends half a request line and then stays connected until the method returns,
        // so it never completes its request.
        using var stalledClient = new TcpClient(AddressFamily.InterNetwork);
        await stalledClient.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
        await stalledClient.GetStream().WriteAsync(Encoding.ASCII.GetBytes("GET /callback/")).ConfigureAwait(false);
        await stalledClient.GetStream().FlushAsync().ConfigureAwait(false);

        // The valid exchange starts before receiveTask is awaited, because the receiver only
        // completes after a matching request has arrived.
        var validExchangeTask = ExchangeCallbackAsync(port,
            "GET /callback/?code=valid-code&state=expected-state HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
        var callback = await receiveTask.ConfigureAwait(false);
        var completion = await validExchangeTask.ConfigureAwait(false);

        // Code and state must come back exactly as sent, with no error set.
        Require(callback.Code == "valid-code" && callback.State == "expected-state" && callback.Error is null,
            "A valid callback was not returned after unrelated loopback clients.");
        Require(completion.Contains("Sign-in complete", StringComparison.Ordinal),
            "The accepted callback did not receive the completion page.");
    }

    /// <summary>
    /// Each scenario starts with "stored-refresh". When the token endpoint answers before the
    /// userinfo request fails, the expected stored value is the rotated token "rotated-refresh".
    /// </summary>
    private static void VerifyTransientRefreshFailuresRetainCredentials()
    {
        AssertRefreshFailureRetainsCredential(
            "DNS/network failure",
            new ScriptedHttpHandler(_ => throw new HttpRequestException("Synthetic DNS failure.")),
            "stored-refresh");
        AssertRefreshFailureRetainsCredential(
            "timeout",
            new ScriptedHttpHandler(_ => throw new TaskCanceledException("Synthetic timeout.")),
            "stored-refresh");
        AssertRefreshFailureRetainsCredential(
            "provider outage",
            new ScriptedHttpHandler(_ => JsonResponse(HttpStatusCode.ServiceUnavailable,
                """{"error":"temporarily_unavailable","error_description":"Try again later"}""")),
            "stored-refresh");
        AssertRefreshFailureRetainsCredential(
            "userinfo network failure",
            new ScriptedHttpHandler(
                _ => TokenResponse("rotated-refresh"),
                _ => throw new HttpRequestException("Synthetic userinfo network failure.")),
            "rotated-refresh");
        AssertRefreshFailureRetainsCredential(
            "userinfo provider outage",
            new ScriptedHttpHandler(
                _ => TokenResponse("rotated-refresh"),
                _ => JsonResponse(HttpStatusCode.BadGateway, """{"error":"upstream_unavailable"}""")),
            "rotated-refresh");
    }

    /// <summary>
    /// Two cases carry the OAuth error in unusual places: invalid_grant inside a 200 body, and
    /// invalid_token only in a WWW-Authenticate challenge.
    /// </summary>
    private static void VerifyExplicitOAuthRejectionsDeleteCredentials()
    {
        AssertRefreshFailureDeletesCredential(
            "invalid_grant",
            new ScriptedHttpHandler(_ => JsonResponse(HttpStatusCode.BadRequest,
                """{"error":"invalid_grant","error_description":"Refresh token revoked"}""")));
        AssertRefreshFailureDeletesCredential(
            "invalid_grant in a malformed success response",
            new ScriptedHttpHandler(_ => JsonResponse(HttpStatusCode.OK,
                """{"error":"invalid_grant","error_description":"Refresh token revoked"}""")));
        AssertRefreshFailureDeletesCredential(
            "invalid_token at token endpoint",
            new ScriptedHttpHandler(_ => JsonResponse(HttpStatusCode.Unauthorized,
                """{"error":"invalid_token","error_description":"Refresh token invalid"}""")));
        AssertRefreshFailureDeletesCredential(
            "invalid_token at userinfo endpoint",
            new ScriptedHttpHandler(
                _ => TokenResponse("rotated-refresh"),
                _ => JsonResponse(HttpStatusCode.Unauthorized,
                    """{"error":"invalid_token","error_description":"Access token invalid"}""")));
        AssertRefreshFailureDeletesCredential(
            "invalid_token bearer challenge at userinfo endpoint",
            new ScriptedHttpHandler(
                _ => TokenResponse("rotated-refresh"),
                _ => InvalidTokenChallengeResponse()));
    }

    /// <summary>
    /// Every scenario gets a fresh store and a fresh HttpClient, so delete counts and the queued
    /// responses never leak between scenarios.
    /// </summary>
    private static void AssertRefreshFailureRetainsCredential(
        string scenario, HttpMessageHandler handler, string expectedCredential)
    {
        var credentials = new InMemoryCredentialStore("stored-refresh");
        using var httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(2) };
        var service = new Auth0DesktopAuthService(CreateConfiguration(), httpClient, credentials);

        Require(service.TryRestoreSession() is null,
            $"The {scenario} regression unexpectedly created a session.");
        // Zero deletes plus the expected secret show the credential was neither removed nor
        // overwritten with anything unexpected.
        Require(credentials.DeleteCount == 0 && credentials.Secret == expectedCredential,
            $"The {scenario} regression removed a usable refresh credential.");
    }

    private static void AssertRefreshFailureDeletesCredential(
        string scenario, HttpMessageHandler handler)
    {
        var credentials = new InMemoryCredentialStore("stored-refresh");
        using var httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(2) };
        var service = new Auth0DesktopAuthService(CreateConfiguration(), httpClient, credentials);

        Require(service.TryRestoreSession() is null,
            $"The {scenario} regression unexpectedly created a session.");
        // Exactly one delete is required, and the secret must be cleared.
        Require(credentials.DeleteCount == 1 && credentials.Secret is null,
            $"The explicit OAuth {scenario} rejection did not remove the rejected refresh credential.");
    }

    private static async Task RequireInvalidCallbackAsync(string request, string failureMessage)
    {
        // The receiver gets a stream that reaches end of input after the request text.
        await using var stream = new MemoryStream(Encoding.ASCII.GetBytes(request), writable: false);
        try
        {
            // Only InvalidDataException counts as a rejection. A normal return reaches the throw
            // below. Any other exception is not caught here, so it propagates and fails the run.
            await Auth0LoopbackCallbackReceiver.ReadCallbackAsync(stream).ConfigureAwait(false);
            throw new InvalidOperationException(failureMessage);
        }
        catch (InvalidDataException)
        {
            return;
        }
    }

    private static async Task<string> ExchangeCallbackAsync(int port, string request)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork);
        await client.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request)).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
        // Half-closing the send side marks the end of the request. ReadToEndAsync then returns
        // only once the receiver closes its side.
        client.Client.Shutdown(SocketShutdown.Send);
        // leaveOpen keeps the network stream alive for disposal by the TcpClient rather than by
        // the reader.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The hosts use the .invalid domain, and every HTTP call goes through the scripted handler
    /// anyway.
    /// </summary>
    private static Auth0DesktopConfiguration CreateConfiguration() => new(
        "auth.example.invalid",
        "https://api.example.invalid",
        "diagnostic-client",
        "google-oauth2",
        "windowslive");

    /// <summary>
    /// The raw string uses $$, so single braces stay literal JSON and the token is placed only
    /// through the double-brace hole.
    /// </summary>
    private static HttpResponseMessage TokenResponse(string refreshToken) => JsonResponse(HttpStatusCode.OK,
        $$"""{"access_token":"diagnostic-access","refresh_token":"{{refreshToken}}","expires_in":300}""");

    private static HttpResponseMessage JsonResponse(HttpStatusCode statusCode, string json)
        => new(statusCode) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static HttpResponseMessage InvalidTokenChallengeResponse()
    {
        // The body is empty JSON, so the invalid_token signal exists only in the bearer challenge
        // header.
        var response = JsonResponse(HttpStatusCode.Unauthorized, "{}");
        response.Headers.WwwAuthenticate.ParseAdd(
            "Bearer realm=\"diagnostic\", error=\"invalid_token\", error_description=\"Expired\"");
        return response;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The store ignores the target name and holds one secret. Write replaces it, and Delete clears
    /// it and counts the call.
    /// </summary>
    private sealed class InMemoryCredentialStore(string secret) : IAuth0CredentialStore, IWindowsCredentialStore
    {
        public string? Secret { get; private set; } = secret;
        public int DeleteCount { get; private set; }

        public string? Read(string target) => Secret;
        public void Write(string target, string value) => Secret = value;
        public void Delete(string target)
        {
            DeleteCount++;
            Secret = null;
        }
    }

    private sealed class ScriptedHttpHandler(
        params Func<HttpRequestMessage, HttpResponseMessage>[] responses) : HttpMessageHandler
    {
        /// <summary>
        /// The queue is built from the constructor delegates. Each request takes the next one in
        /// order, and a request made after the queue is empty throws, failing the scenario.
        /// </summary>
        private readonly Queue<Func<HttpRequestMessage, HttpResponseMessage>> _responses = new(responses);

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (_responses.Count == 0)
                throw new InvalidOperationException("The authentication regression issued an unexpected HTTP request.");
            return Task.FromResult(_responses.Dequeue()(request));
        }
    }
}
