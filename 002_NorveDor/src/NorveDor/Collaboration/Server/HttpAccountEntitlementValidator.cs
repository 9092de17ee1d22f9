/*
 * Posts the claim to the authority's introspection endpoint, bounds the reply, and turns it into
 * an accept carrying the user's GUID or a reject with one of two codes. A transport failure, a
 * timeout, a non-success status, or an oversized or malformed reply maps to
 * account_authority_unavailable. A reply that parses but fails any entitlement check maps to
 * pro_required.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace NorveDor.Collaboration.Server;

/// <summary>
/// Checks a Pro claim (an account access token) with the account authority: POST
/// {"accessToken"} to /v1/auth/introspect. Accepted only for an active account with a GUID
/// subject, the collaboration.multiplayer capability and an unexpired token; an unreachable or
/// failing authority refuses without echoing the token.
/// </summary>
internal sealed class HttpAccountEntitlementValidator : IProClaimValidator, IDisposable
{
    private const string IntrospectPath = "v1/auth/introspect";
    private const string MultiplayerCapability = "collaboration.multiplayer";
    private const int MaximumResponseBytes = 64 * 1024;
    private readonly HttpClient _client;
    private readonly Uri _introspectUri;
    private readonly TimeProvider _time;

    /// <summary>
    /// The default handler follows no redirects, so a 3xx answer counts as non-success and is
    /// reported as unavailable.
    /// </summary>
    public HttpAccountEntitlementValidator(Uri accountAuthorityOrigin)
        : this(accountAuthorityOrigin, new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }, TimeProvider.System)
    {
    }

    public HttpAccountEntitlementValidator(Uri accountAuthorityOrigin, HttpMessageHandler handler, TimeProvider time)
    {
        _client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        // The relative path has no leading slash, so under standard Uri rules it is appended only
        // when the origin's path ends in '/'; otherwise it replaces the last segment.
        _introspectUri = new Uri(accountAuthorityOrigin, IntrospectPath);
        _time = time;
    }

    public async ValueTask<ProClaimValidationResult> ValidateAsync(
        ProClaimValidationRequest request,
        CancellationToken cancellationToken)
    {
        IntrospectionResponse? response;
        try
        {
            using var message = await _client.PostAsJsonAsync(
                _introspectUri,
                new { accessToken = request.ProClaim ?? string.Empty },
                cancellationToken).ConfigureAwait(false);
            // A missing Content-Length compares as false here, which is why the length actually
            // read is checked again below.
            if (!message.IsSuccessStatusCode || message.Content.Headers.ContentLength > MaximumResponseBytes)
            {
                return Unavailable();
            }
            var body = await message.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (body.Length > MaximumResponseBytes)
            {
                return Unavailable();
            }
            response = JsonSerializer.Deserialize<IntrospectionResponse>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // This covers HTTP errors, bad JSON and the 15-second client timeout; the filter also
            // requires that the caller's token was not cancelled, so a caller's cancellation
            // propagates instead.
            return Unavailable();
        }

        // Every failing condition gives the same rejection: an inactive or null reply, a non-GUID
        // user id, no exact-case multiplayer capability, or an expiry that is missing or not after
        // the injected clock's current time.
        if (response is not { Active: true } ||
            !Guid.TryParse(response.UserId, out var userId) ||
            response.Capabilities?.Contains(MultiplayerCapability, StringComparer.Ordinal) != true ||
            response.ExpiresAtUtc is not { } expiresAt ||
            expiresAt <= _time.GetUtcNow())
        {
            return ProClaimValidationResult.Reject(
                "pro_required",
                "An active, server-verifiable InRef Pro entitlement is required.");
        }
        // The GUID is rendered again in hyphenated "D" form, so differently cased or braced
        // subjects yield one id.
        return ProClaimValidationResult.Accept(userId.ToString("D"));
    }

    public void Dispose() => _client.Dispose();

    private static ProClaimValidationResult Unavailable() =>
        ProClaimValidationResult.Reject(
            "account_authority_unavailable",
            "The account authority could not verify the entitlement.");

    private sealed record IntrospectionResponse(
        bool Active,
        string? UserId,
        string[]? Capabilities,
        DateTimeOffset? ExpiresAtUtc);
}
