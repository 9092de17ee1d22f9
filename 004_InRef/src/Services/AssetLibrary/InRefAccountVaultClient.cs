/*
 * Talks to the account server's Vault endpoints over HTTP with JSON bodies. Every request goes
 * through SendAsync, which first asks the token callback for a bearer token, then sends the
 * request, reads at most 1 MiB of the answer and turns failures into exceptions. GetSnapshotAsync
 * runs its three reads concurrently, and PurchaseAsync buys one unit of an offer. AuthorizeAsync
 * allows a download only when the answer echoes the exact target asked about.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// HTTP client of the account server's Vault: the token wallet (GET /v1/wallet), token offers
/// (GET /v1/token-offers), ownership (GET /v1/ownership), token purchases (POST /v1/purchases) and
/// download authorisation (POST /v1/vault/authorize). Every call carries the account bearer token
/// returned by the token callback; without one the call fails.
/// </summary>
public sealed class InRefAccountVaultClient : IInRefAccountVaultClient
{
    /// <summary>
    /// 1,048,576 bytes is 1 MiB. Every answer, whether success or error, is read through
    /// ReadBoundedAsync with this cap.
    /// </summary>
    private const int MaximumResponseBytes = 1_048_576;
    /// <summary>
    /// Web defaults match the server's camelCase JSON names to these PascalCase records without
    /// regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    /// <summary>
    /// Invoked before each request rather than once, so each call uses whatever token the callback
    /// currently returns.
    /// </summary>
    private readonly Func<(bool Success, string Token, string Message)> _accessToken;

    public InRefAccountVaultClient(
        Uri accountOrigin,
        Func<(bool Success, string Token, string Message)> accessToken,
        HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(accountOrigin);
        AccountOrigin = InRefWebAssetStoreProtocol.ValidateAndNormalizeOrigin(accountOrigin);
        _accessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
        // A handler passed in is not disposed with this client, so the caller keeps ownership of
        // it. Without one, the HttpClient creates and owns its own handler.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // A request that takes longer than 30 seconds is cancelled by HttpClient.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public Uri AccountOrigin { get; }

    /// <summary>
    /// Creates a client for the configured account server, with the signed-in account's token;
    /// returns null when no account server is configured.
    /// </summary>
    internal static InRefAccountVaultClient? TryCreateForSignedInAccount()
    {
        // A failed load and a null configuration both mean no client, and the load's error text is
        // discarded.
        if (!InRef.Services.Auth.AccountServerClientConfiguration.TryLoad(out var configuration, out _) || configuration is null)
            return null;
        // On every request, the static lambda fetches a fresh token from the session coordinator
        // and hands any failure text back as the callback's message.
        return new InRefAccountVaultClient(configuration.ApiOrigin, static () =>
            InRef.Services.Auth.AuthSessionCoordinator.TryGetFreshAccountServerAccessToken(out string token, out string error)
                ? (true, token, string.Empty)
                : (false, string.Empty, error));
    }

    public async Task<InRefAccountVaultSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // All three reads start before any await, so they run concurrently. WhenAll rethrows a
        // failure from any of them, and .Result after it no longer blocks.
        Task<WalletResponse> wallet = SendAsync<WalletResponse>(HttpMethod.Get, "/v1/wallet", null, cancellationToken);
        Task<OffersResponse> offers = SendAsync<OffersResponse>(HttpMethod.Get, "/v1/token-offers", null, cancellationToken);
        Task<OwnershipResponse> ownership = SendAsync<OwnershipResponse>(HttpMethod.Get, "/v1/ownership", null, cancellationToken);
        await Task.WhenAll(wallet, offers, ownership).ConfigureAwait(false);
        // A missing offer or ownership list becomes an empty list.
        return new InRefAccountVaultSnapshot(
            wallet.Result.Balance,
            offers.Result.Offers ?? [],
            ownership.Result.Ownership ?? []);
    }

    public async Task<InRefAccountVaultPurchase> PurchaseAsync(
        string offerId,
        string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(offerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        // The quantity is always 1, and the idempotency key travels in the body next to the offer
        // id.
        PurchaseResponse purchase = await SendAsync<PurchaseResponse>(
            HttpMethod.Post, "/v1/purchases", new { offerId, quantity = 1, idempotencyKey }, cancellationToken).ConfigureAwait(false);
        return new InRefAccountVaultPurchase(
            purchase.Id, purchase.AccountId, purchase.Offer, purchase.Quantity, purchase.TotalTokens,
            purchase.BalanceAfter, purchase.IdempotencyKey, purchase.CreatedAt);
    }

    public async Task<InRefAccountVaultAuthorization> AuthorizeAsync(
        string targetKind,
        string targetId,
        int revision,
        bool original,
        CancellationToken cancellationToken = default)
    {
        InRefWebAssetStoreProtocol.ValidateTarget(targetKind, targetId);
        AuthorizationResponse answer = await SendAsync<AuthorizationResponse>(
            HttpMethod.Post, "/v1/vault/authorize", new { targetKind, targetId, revision, original }, cancellationToken).ConfigureAwait(false);
        // Only an answer for the very target asked about can allow it.
        bool allowed = answer.WithinScope
            && string.Equals(answer.TargetKind, targetKind, StringComparison.Ordinal)
            && string.Equals(answer.TargetId, targetId, StringComparison.Ordinal)
            && answer.Revision == revision
            && answer.Original == original;
        // If revision 3 was asked for and an in-scope answer names revision 2, allowed is false.
        // ProPlus access is matched case-insensitively, and a missing grant source reads as none.
        return new InRefAccountVaultAuthorization(
            answer.AccountId ?? string.Empty, answer.AccessMode ?? string.Empty,
            string.Equals(answer.AccessMode, "ProPlus", StringComparison.OrdinalIgnoreCase),
            targetKind, targetId, revision, original, allowed, answer.GrantSource ?? "none");
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        (bool success, string token, string message) = _accessToken();
        // A failed or blank token stops the call before any network traffic. The callback's
        // message is used when it has one; otherwise a default sign-in message is used.
        if (!success || string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "Sign in to use Vault tokens." : message);
        using HttpRequestMessage request = new(method, new Uri(AccountOrigin, path));
        // Because the path starts with a slash, it resolves from the root of AccountOrigin.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
        {
            // The body is serialized with default options, not JsonOptions, so anonymous-object
            // names such as offerId are sent exactly as written.
            request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        using HttpResponseMessage response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // Completing on headers lets the body stream through the bounded reader. The body is read
        // before the status check, so an error response's content can feed the exception.
        byte[] bytes = await InRefWebAssetStoreProtocol.ReadBoundedAsync(response, MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw InRefWebAssetStoreProtocol.CreateApiException(response.StatusCode, bytes, "The account Vault request failed.");
        try
        {
            // A JSON null answer and malformed JSON both surface as InvalidDataException.
            return JsonSerializer.Deserialize<T>(bytes, JsonOptions)
                ?? throw new InvalidDataException("The account Vault returned an empty answer.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The account Vault answer is not valid JSON.", exception);
        }
    }

    /// <summary>
    /// Disposes the HttpClient only; a handler supplied to the constructor stays with its owner.
    /// </summary>
    public void Dispose() => _http.Dispose();

    private sealed record WalletResponse(long Balance);
    private sealed record OffersResponse(List<InRefAccountVaultOffer>? Offers);
    private sealed record OwnershipResponse(List<InRefAccountVaultOwnership>? Ownership);
    private sealed record PurchaseResponse(
        string Id, string AccountId, InRefAccountVaultOffer Offer, int Quantity, long TotalTokens,
        long BalanceAfter, string IdempotencyKey, DateTimeOffset CreatedAt);
    /// <summary>
    /// AuthorizeAsync compares the echoed kind, id, revision and original flag against the request
    /// before it allows access.
    /// </summary>
    private sealed record AuthorizationResponse(
        string? AccountId, string? AccessMode, string TargetKind, string TargetId,
        int Revision, bool Original, bool WithinScope, string? GrantSource);
}
