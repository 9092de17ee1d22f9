/*
 * Simulated HTTP endpoints and a stub account-vault client stand in for the web asset store, the
 * account wallet and the delivery service during smoke regression checks, so the checks never use
 * the network. Each handler routes on the request's absolute path, builds its JSON or image reply
 * in memory, and answers 404 to any path it does not know. Several handlers record what they saw,
 * such as preview request counts, peak concurrency, purchases, checkouts and redeemed downloads,
 * in fields the checks read afterwards. Some also change their replies from that state: wallet
 * balance, ownership and authorization scope only change after a successful purchase call, and
 * cash entitlements only appear after checkout.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using InRef.Services.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class InRefWebAssetStoreRegressionChecks
{
    private sealed partial class FixtureHandler : HttpMessageHandler
    {
        /// <summary>
        /// Serves one preview image and a paged catalogue whose contents depend on substrings of
        /// the query. With no filter and no cursor it returns the image and model assets, total 5
        /// and nextCursor "2". A query containing "cursor=2" returns the video, font and brush
        /// assets with a null cursor, so the two pages together hold the five items that total and
        /// the pack promise. A query containing "kind=brush" returns only the brush asset, with
        /// total 1.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // A cancelled token throws here, before any counter changes or any reply is built.
            cancellationToken.ThrowIfCancellationRequested();
            var requestUri = request.RequestUri
                ?? throw new InvalidOperationException("The fixture request had no URI.");
            if (requestUri.AbsolutePath == "/catalog/preview.png")
            {
                // Interlocked because the client may fetch previews concurrently; checks read this
                // count to see how many image downloads happened.
                Interlocked.Increment(ref _previewRequestCount);
                return Task.FromResult(Bytes(Png, "image/png"));
            }
            // AbsolutePath excludes the query, so every catalogue variant reaches the code below
            // and only other paths get 404.
            if (requestUri.AbsolutePath != "/api/v1/catalog")
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            }

            var query = requestUri.Query;
            // The ordinal substring match finds the parameter anywhere in the query, so parameter
            // order doesn't matter. The filter is tested first, so a query with both "kind=brush"
            // and "cursor=2" gets the filtered reply.
            var filteredResponse = query.Contains(
                "kind=brush",
                StringComparison.Ordinal);
            var secondPage = query.Contains(
                "cursor=2",
                StringComparison.Ordinal);
            var assetsJson = filteredResponse
                ? Asset(id: "asset-brush", kind: "brush",
                    title: "Cloud Brush")
                : secondPage
                    ? string.Join(',',
                        Asset(id: "asset-video", kind: "video",
                            title: "Motion"),
                        Asset(id: "asset-font", kind: "font",
                            title: "Field Font"),
                        Asset(id: "asset-brush", kind: "brush",
                            title: "Cloud Brush"))
                    : string.Join(',',
                        Asset(id: "asset-image", kind: "image",
                            title: "Reference Image", preview: true),
                        Asset(id: "asset-model", kind: "model", title: "Model"));
            var total = filteredResponse ? 1 : 5;
            // The value is spliced into the JSON unquoted, so the string case carries its own
            // quotes and the other case is the JSON literal null.
            var nextCursor = filteredResponse || secondPage ? "null" : "\"2\"";
            // With $$ raw strings, double braces interpolate and single braces stay literal JSON
            // braces.
            var json = $$"""
            {
              "schemaVersion": 1,
              "source": "fixture",
              "checkoutMode": "preview",
              "items": [{{assetsJson}}],
              "packs": [{{Pack()}}],
              "page": { "total": {{total}}, "limit": 100, "nextCursor": {{nextCursor}} }
            }
            """;
            return Task.FromResult(Bytes(
                Encoding.UTF8.GetBytes(json), "application/json"));
        }

        /// <summary>
        /// Builds one catalogue item. The id is reused as slug, offer target and part of the offer
        /// id. Every item is priced in preview checkout mode at 300 minor units on sale from 400,
        /// which matches the 25 percent discount (400 × 0.75 = 300).
        /// </summary>
        private static string Asset(
            string id,
            string kind,
            string title,
            bool preview = false)
        {
            // Only items built with preview set get a relative preview URL that this handler
            // serves; all others carry JSON null, so only the image asset can trigger a preview
            // request.
            var previewUrl = preview ? "\"/catalog/preview.png\"" : "null";
            return $$"""
            {
              "id": "{{id}}", "slug": "{{id}}", "packId": "pack-complete", "kind": "{{kind}}",
              "title": "{{title}}", "description": "Fixture description", "creator": "NorveDor",
              "tags": ["fixture", "cloud"], "licenceId": "norvedor-standard-v1",
              "licenceLabel": "NorveDor Standard Asset Licence", "revision": 1,
              "mimeType": "application/octet-stream", "originalFileName": "fixture.bin", "byteSize": 1024,
              "preview": { "url": {{previewUrl}}, "alt": "Preview", "dominantColor": "#111111", "accentColor": "#222222", "highlightColor": "#eeeeee" },
              "offer": {
                "id": "offer-asset-{{id}}", "targetKind": "asset", "targetId": "{{id}}",
                "price": { "amountMinor": 300, "currency": "GBP", "formatted": "£3" },
                "sale": {
                  "campaignId": "fixture-sale", "campaignLabel": "Fixture Sale",
                  "regularPrice": { "amountMinor": 400, "currency": "GBP", "formatted": "£4" },
                  "discountPercent": 25
                },
                "checkoutState": "preview"
              },
              "ownership": "not-owned"
            }
            """;
        }

        /// <summary>
        /// One pack lists all five asset ids across both pages. Its cover is asset-image, the only
        /// item with a preview URL.
        /// </summary>
        private static string Pack() => """
            {
              "id": "pack-complete", "slug": "complete", "title": "Complete Pack", "description": "All fixtures",
              "creator": "NorveDor", "kinds": ["image", "model", "video", "brush", "font"], "tags": ["fixture"],
              "licenceId": "norvedor-standard-v1", "licenceLabel": "NorveDor Standard Asset Licence", "revision": 1,
              "coverAssetId": "asset-image", "memberAssetIds": ["asset-image", "asset-model", "asset-video", "asset-font", "asset-brush"],
              "totalAssetCount": 5, "layoutManifestPath": "/packs/complete/layout.v1.json",
              "offer": { "id": "offer-pack-complete", "targetKind": "pack", "targetId": "pack-complete", "price": { "amountMinor": 1200, "currency": "GBP", "formatted": "£12" }, "checkoutState": "preview" },
              "ownership": "not-owned"
            }
            """;

        /// <summary>
        /// Wraps raw bytes in a 200 response whose Content-Type is set explicitly, so clients that
        /// branch on media type see image/png or application/json.
        /// </summary>
        private static HttpResponseMessage Bytes(byte[] bytes, string mediaType)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(bytes),
            };
            response.Content.Headers.ContentType =
                new MediaTypeHeaderValue(mediaType);
            return response;
        }
    }

    /// <summary>
    /// Serves a single-page catalogue of image assets, each with its own preview URL. It holds
    /// every preview request open briefly, so the check can measure how many previews the client
    /// downloads at the same time.
    /// </summary>
    private sealed class PreviewConcurrencyHandler : HttpMessageHandler
    {
        /// <summary>
        /// Drives both the number of generated items and the page total, so the two always agree.
        /// </summary>
        public const int AssetCount = 8;
        /// <summary>
        /// Rises when a preview request starts and falls when it finishes; its peak is copied into
        /// the maximum field below.
        /// </summary>
        private int _activePreviewRequests;
        private int _maximumConcurrentPreviewRequests;
        private int _previewRequestCount;

        /// <summary>
        /// Volatile reads let a check on another thread see the latest values written with
        /// Interlocked.
        /// </summary>
        public int MaximumConcurrentPreviewRequests =>
            Volatile.Read(ref _maximumConcurrentPreviewRequests);

        public int PreviewRequestCount => Volatile.Read(ref _previewRequestCount);

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var requestUri = request.RequestUri
                ?? throw new InvalidOperationException("The fixture request had no URI.");
            if (requestUri.AbsolutePath == "/api/v1/catalog")
            {
                return Bytes(Encoding.UTF8.GetBytes(Catalogue()), "application/json");
            }
            if (!requestUri.AbsolutePath.StartsWith(
                "/catalog/concurrency-",
                StringComparison.Ordinal))
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            // Interlocked.Increment returns the new in-flight count, and that count is the
            // candidate maximum. For example, three overlapping requests produce 1, 2 and 3,
            // leaving a maximum of 3.
            Interlocked.Increment(ref _previewRequestCount);
            UpdateMaximum(Interlocked.Increment(ref _activePreviewRequests));
            try
            {
                // The 35 ms delay keeps each request in flight long enough for concurrent requests
                // to overlap. Cancellation during the delay throws out of the method.
                await Task.Delay(35, cancellationToken).ConfigureAwait(false);
                return Bytes(Png, "image/png");
            }
            finally
            {
                // Runs on success and on cancellation alike, so the in-flight count returns to
                // zero and later measurements are not inflated.
                Interlocked.Decrement(ref _activePreviewRequests);
            }
        }

        /// <summary>
        /// Raises the stored maximum without a lock. For example, if it observes 2 and the
        /// candidate is 3, the compare-exchange stores 3 only if the value is still 2. If another
        /// thread has meanwhile stored 4, the exchange fails, the loop rereads 4 and returns
        /// because 3 &lt;= 4.
        /// </summary>
        private void UpdateMaximum(int candidate)
        {
            while (true)
            {
                var observed = Volatile.Read(
                    ref _maximumConcurrentPreviewRequests);
                if (candidate <= observed)
                {
                    return;
                }
                if (Interlocked.CompareExchange(
                    ref _maximumConcurrentPreviewRequests,
                    candidate,
                    observed) == observed)
                {
                    return;
                }
            }
        }

        private static string Catalogue()
        {
            // Range(1, AssetCount) yields indexes 1 to 8, and each index names the asset, its file
            // and its preview path under /catalog/concurrency-. The byte size equals the PNG
            // actually served.
            var assets = string.Join(',', Enumerable.Range(1, AssetCount)
                .Select(index => $$"""
                {
                  "id":"concurrency-{{index}}","slug":"concurrency-{{index}}","packId":"pack-concurrency","kind":"image",
                  "title":"Concurrency {{index}}","description":"Bounded preview fixture","creator":"NorveDor",
                  "tags":["fixture"],"licenceId":"norvedor-standard-v1","licenceLabel":"Fixture licence","revision":1,
                  "mimeType":"image/png","originalFileName":"concurrency-{{index}}.png","byteSize":{{Png.Length}},
                  "preview":{"url":"/catalog/concurrency-{{index}}.png","alt":"Preview","dominantColor":"#111111","accentColor":"#222222","highlightColor":"#eeeeee"},
                  "offer":{"id":"offer-concurrency-{{index}}","targetKind":"asset","targetId":"concurrency-{{index}}","price":{"amountMinor":0,"currency":"GBP","formatted":"Free"},"checkoutState":"preview"},
                  "ownership":"not-owned"
                }
                """));
            // The limit of 40 exceeds the eight items and the cursor is null, so the client never
            // asks for a second page.
            return $$"""
            {
              "schemaVersion":1,"source":"concurrency-fixture","checkoutMode":"preview",
              "items":[{{assets}}],"packs":[],
              "page":{"total":{{AssetCount}},"limit":40,"nextCursor":null}
            }
            """;
        }

        private static HttpResponseMessage Bytes(byte[] bytes, string mediaType)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(bytes),
            };
            response.Content.Headers.ContentType =
                new MediaTypeHeaderValue(mediaType);
            return response;
        }
    }

    /// <summary>
    /// Answers 401 to every request, whatever its path or headers, so a check can exercise the
    /// client's unauthorized handling.
    /// </summary>
    private sealed class UnauthorizedHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
    }

    /// <summary>
    /// Account-vault client stub that only answers snapshot reads. Purchase and authorization
    /// throw, so a check fails loudly if browsing ownership ever tries to buy or download.
    /// </summary>
    private sealed class OwnershipSnapshotFixture : IInRefAccountVaultClient
    {
        public Uri AccountOrigin => InRefWebAssetStoreRegressionChecks.AccountOrigin;
        /// <summary>
        /// Starts as an empty snapshot: zero as the first argument, with no offers and no
        /// ownerships. A check can assign a different snapshot before the code under test reads it.
        /// </summary>
        public InRefAccountVaultSnapshot Snapshot { get; set; } =
            new(0, Array.Empty<InRefAccountVaultOffer>(),
                Array.Empty<InRefAccountVaultOwnership>());

        public Task<InRefAccountVaultSnapshot> GetSnapshotAsync(
            CancellationToken cancellationToken = default) =>
            Task.FromResult(Snapshot);

        /// <summary>
        /// These members are not async, so the exception is thrown at the call itself rather than
        /// returned as a faulted task.
        /// </summary>
        public Task<InRefAccountVaultPurchase> PurchaseAsync(
            string offerId,
            string idempotencyKey,
            CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException(
                "Ownership browsing must not create a purchase.");

        public Task<InRefAccountVaultAuthorization> AuthorizeAsync(
            string targetKind,
            string targetId,
            int revision,
            bool original,
            CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException(
                "Ownership browsing must not request a download.");

        /// <summary>
        /// Holds no resources, so disposal has nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Simulates the account wallet, token offers, ownership, purchases and vault authorization
    /// behind one bearer token. A successful purchase changes later replies: the balance drops from
    /// 500 to 375 tokens and the ownership list gains the purchased offer.
    /// </summary>
    private sealed class AccountVaultFixtureHandler : HttpMessageHandler
    {
        public const long InitialBalance = 500;
        public const long PriceTokens = 125;

        /// <summary>
        /// Ints stand in for flags because Interlocked has no bool overloads; 1 means the event
        /// happened, and it is never reset.
        /// </summary>
        private int _purchaseCreated;
        private int _sawAuthenticatedRequest;
        private int _sawOriginalAuthorizationDenied;
        private int _sawOriginalAuthorizationAllowed;
        private readonly bool _includeTokenOffer;
        private readonly bool _includeOriginal;
        private readonly string _offerTargetId;

        /// <summary>
        /// The defaults give a token offer that includes the original file, targeting
        /// asset-delivery. Passing a different target id makes the purchase cover another asset, so
        /// authorization for asset-delivery falls outside scope.
        /// </summary>
        public AccountVaultFixtureHandler(
            bool includeTokenOffer = true,
            bool includeOriginal = true,
            string? offerTargetId = null)
        {
            _includeTokenOffer = includeTokenOffer;
            _includeOriginal = includeOriginal;
            _offerTargetId = offerTargetId ?? "asset-delivery";
        }

        public bool PurchaseCreated => Volatile.Read(ref _purchaseCreated) != 0;
        public bool SawAuthenticatedRequest =>
            Volatile.Read(ref _sawAuthenticatedRequest) != 0;
        public bool SawOriginalAuthorizationDenied =>
            Volatile.Read(ref _sawOriginalAuthorizationDenied) != 0;
        public bool SawOriginalAuthorizationAllowed =>
            Volatile.Read(ref _sawOriginalAuthorizationAllowed) != 0;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var authorization = request.Headers.Authorization;
            // The scheme must be exactly "Bearer" (an ordinal, case-sensitive match) and the token
            // must match exactly. Any other request gets 401 before routing, so it never sets a
            // flag.
            if (authorization == null ||
                !string.Equals(authorization.Scheme, "Bearer",
                    StringComparison.Ordinal) ||
                authorization.Parameter != "fixture-account-token-123")
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }
            Interlocked.Exchange(ref _sawAuthenticatedRequest, 1);
            // A request without a URI gets an empty path, which matches no route and falls through
            // to 404.
            var path = request.RequestUri?.AbsolutePath ?? string.Empty;
            if (path == "/v1/wallet")
            {
                // The balance is derived rather than stored: 500 before any purchase and 500 - 125
                // = 375 after, however many purchases are made.
                return Json(JsonSerializer.Serialize(new
                {
                    balance = PurchaseCreated
                        ? InitialBalance - PriceTokens
                        : InitialBalance,
                    ledger = Array.Empty<object>(),
                }));
            }
            if (path == "/v1/token-offers")
            {
                // With the offer switched off, the list is empty, so the client has nothing to
                // buy.
                var offers = _includeTokenOffer
                    ? $"{{\"offers\":[{OfferJson()}]}}"
                    : "{\"offers\":[]}";
                return Json(offers);
            }
            if (path == "/v1/ownership")
            {
                // Ownership appears only after a purchase. includesOriginal is serialized as a
                // JSON true or false, and acquiredAt is the current UTC time in round-trip format.
                var ownership = PurchaseCreated
                    ? $"[{{\"offerId\":\"offer-token-delivery\",\"sku\":\"vault.asset-delivery.r3\",\"name\":\"Delivery Image\",\"targetKind\":\"asset\",\"targetId\":\"{_offerTargetId}\",\"revision\":3,\"includesOriginal\":{JsonSerializer.Serialize(_includeOriginal)},\"quantity\":1,\"acquiredAt\":\"{DateTimeOffset.UtcNow:O}\"}}]"
                    : "[]";
                return Json("{\"ownership\":" + ownership + "}");
            }
            if (path == "/v1/purchases")
            {
                // A request with no content reads as an empty array, which JsonDocument.Parse
                // rejects with a JsonException rather than the handler answering 400.
                using var document = JsonDocument.Parse(
                    await ReadBodyAsync(request, cancellationToken)
                        .ConfigureAwait(false));
                var root = document.RootElement;
                // The purchase must name the delivery offer, a quantity of exactly 1 and an
                // idempotency key starting with "vault-purchase-". A missing property throws from
                // GetProperty instead of producing 400.
                if (root.GetProperty("offerId").GetString() !=
                        "offer-token-delivery" ||
                    root.GetProperty("quantity").GetInt32() != 1 ||
                    !root.GetProperty("idempotencyKey").GetString()!
                        .StartsWith("vault-purchase-", StringComparison.Ordinal))
                {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);
                }
                // The flag is set before the reply is built, so any wallet, ownership or authorize
                // request after this one sees the purchased state.
                Interlocked.Exchange(ref _purchaseCreated, 1);
                return Json($$"""
                {
                  "id":"purchase-fixture","accountId":"account-fixture","offer":{{OfferJson()}},
                  "quantity":1,"totalTokens":{{PriceTokens}},"balanceAfter":{{InitialBalance - PriceTokens}},
                  "idempotencyKey":"{{root.GetProperty("idempotencyKey").GetString()}}","createdAt":"{{DateTimeOffset.UtcNow:O}}"
                }
                """);
            }
            if (path == "/v1/vault/authorize")
            {
                using var document = JsonDocument.Parse(
                    await ReadBodyAsync(request, cancellationToken)
                        .ConfigureAwait(false));
                var root = document.RootElement;
                var targetKind = root.GetProperty("targetKind").GetString();
                var targetId = root.GetProperty("targetId").GetString();
                var revision = root.GetProperty("revision").GetInt32();
                var original = root.GetProperty("original").GetBoolean();
                // Only asset-delivery at revision 3 is accepted; any other target is a malformed
                // request, not an out-of-scope one.
                if (targetKind != "asset" || targetId != "asset-delivery" ||
                    revision != 3)
                {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);
                }
                // Scope needs a completed purchase and an offer targeting this asset. An original
                // file also needs the offer to include originals. For example, with
                // includeOriginal false and a purchase made, a request for the original gets
                // withinScope false and sets the denied flag, while a non-original request is
                // within scope. Non-original requests never set either flag.
                var withinScope = PurchaseCreated &&
                    string.Equals(targetId, _offerTargetId,
                        StringComparison.Ordinal) &&
                    (!original || _includeOriginal);
                if (original && !withinScope)
                {
                    Interlocked.Exchange(
                        ref _sawOriginalAuthorizationDenied, 1);
                }
                if (original && withinScope)
                {
                    Interlocked.Exchange(
                        ref _sawOriginalAuthorizationAllowed, 1);
                }
                // Anonymous-object property names are serialized as written, so they already match
                // the camelCase wire names. purchaseId and grantSource name the purchase only when
                // the request is within scope.
                return Json(JsonSerializer.Serialize(new
                {
                    accountId = "account-fixture",
                    accessMode = "Basic",
                    localAccess = false,
                    targetKind,
                    targetId,
                    revision,
                    original,
                    withinScope,
                    grantSource = withinScope
                        ? "tokenOwnership"
                        : "none",
                    purchaseId = withinScope ? "offer-token-delivery" : null,
                    expiresAt = (string?)null,
                    issuedAt = DateTimeOffset.UtcNow,
                }));
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Built on each call, so the target id and original flag follow the constructor options,
        /// and the timestamps are the time of the request.
        /// </summary>
        private string OfferJson() => $$"""
        {
          "id":"offer-token-delivery","sku":"vault.asset-delivery.r3","name":"Delivery Image",
          "description":"Token-backed delivery fixture","targetKind":"asset","targetId":"{{_offerTargetId}}",
          "revision":3,"subscriberIncluded":false,"includesOriginal":{{JsonSerializer.Serialize(_includeOriginal)}},"priceTokens":{{PriceTokens}},"active":true,
          "createdAt":"{{DateTimeOffset.UtcNow:O}}","updatedAt":"{{DateTimeOffset.UtcNow:O}}"
        }
        """;

        private static async Task<byte[]> ReadBodyAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken) =>
            request.Content == null
                ? Array.Empty<byte>()
                : await request.Content.ReadAsByteArrayAsync(
                    cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// Encodes the text as UTF-8 and labels it application/json with status 200.
        /// </summary>
        private static HttpResponseMessage Json(string value)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(Encoding.UTF8.GetBytes(value)),
            };
            response.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
            return response;
        }
    }

    private sealed partial class DeliveryFixtureHandler : HttpMessageHandler
    {
        /// <summary>
        /// The only asset id this handler grants downloads for; grant requests for other targets
        /// get 400.
        /// </summary>
        public const string AssetId = "asset-delivery";
        private readonly bool _activateCashEntitlementAfterCheckout;
        private readonly Func<bool>? _accountOwnershipActive;
        private readonly Func<bool>? _openCheckout;

        /// <summary>
        /// The callbacks are read on every request, not once, so a check can flip account ownership
        /// or observe checkout while the client is running. A missing callback counts as no
        /// ownership and no checkout hook.
        /// </summary>
        public DeliveryFixtureHandler(
            bool activateCashEntitlementAfterCheckout = false,
            Func<bool>? accountOwnershipActive = null,
            Func<bool>? openCheckout = null)
        {
            _activateCashEntitlementAfterCheckout =
                activateCashEntitlementAfterCheckout;
            _accountOwnershipActive = accountOwnershipActive;
            _openCheckout = openCheckout;
        }

        /// <summary>
        /// These are plain properties written without synchronization; checks read them after the
        /// client's calls have completed.
        /// </summary>
        public bool SawAuthenticatedRequest { get; private set; }
        public bool CheckoutCreated { get; private set; }
        public bool DownloadRedeemed { get; private set; }
        public int RequestedRevision { get; private set; }
        public bool RequestedOriginal { get; private set; }
        public string RequestedTargetKind { get; private set; } = string.Empty;
        public string RequestedTargetId { get; private set; } = string.Empty;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var uri = request.RequestUri
                ?? throw new InvalidOperationException(
                    "The delivery fixture request had no URI.");
            // Both catalogue paths return the same catalogue and skip the bearer check, so
            // browsing works signed out.
            if (uri.AbsolutePath is "/api/v1/catalog" or "/api/v1/me/catalog")
            {
                return Task.FromResult(Json(Catalogue()));
            }
            if (uri.AbsolutePath is "/api/v1/checkout" or "/api/v1/me/downloads" or "/api/v1/me/entitlements")
            {
                // The property pattern fails on a missing header, a scheme other than exactly
                // "Bearer" or any other token. Only these three paths reach it.
                var authenticated = request.Headers.Authorization is
                {
                    Scheme: "Bearer",
                    Parameter: "fixture-account-token-123",
                };
                // OR-assignment keeps the flag true once any authenticated request has arrived,
                // even if later ones fail.
                SawAuthenticatedRequest |= authenticated;
                if (!authenticated)
                {
                    return Task.FromResult(new HttpResponseMessage(
                        HttpStatusCode.Unauthorized));
                }
            }
            if (uri.AbsolutePath == "/api/v1/me/entitlements")
            {
                // Account ownership takes precedence over a cash entitlement. Comparing with true
                // turns a missing callback's null into false.
                var ownershipActive = _accountOwnershipActive?.Invoke() == true;
                // A cash entitlement appears only when the constructor enabled it and a checkout
                // has already been created, which models payment finishing after checkout.
                var cashActive = _activateCashEntitlementAfterCheckout &&
                    CheckoutCreated;
                var json = ownershipActive
                    ? """
                    {"entitlements":[{"id":"account:offer-token-delivery","targetKind":"asset","targetId":"asset-delivery","state":"active"}]}
                    """
                    : cashActive
                        ? """
                        {"entitlements":[{"id":"entitlement-cash-fixture","targetKind":"asset","targetId":"asset-delivery","state":"active"}]}
                        """
                        : "{\"entitlements\":[]}";
                return Task.FromResult(Json(json));
            }
            if (uri.AbsolutePath == "/api/v1/checkout")
            {
                // The flag is set before the callback runs, so a callback that reads handler state
                // already sees the checkout. The callback's return value is ignored.
                CheckoutCreated = true;
                _openCheckout?.Invoke();
                return Task.FromResult(Json(JsonSerializer.Serialize(
                    new
                    {
                        transactionId = "txn_fixture_delivery",
                        checkoutUrl = CheckoutUri.AbsoluteUri,
                    })));
            }
            if (uri.AbsolutePath == "/api/v1/me/downloads")
            {
                // The method is not async, so the body is read synchronously; a request with no
                // content throws instead of getting 400.
                var content = request.Content == null
                    ? null
                    : request.Content.ReadAsStringAsync(
                        cancellationToken).GetAwaiter().GetResult();
                if (content == null)
                {
                    throw new InvalidOperationException(
                        "The grant request had no body.");
                }
                using var document = JsonDocument.Parse(content);
                var root = document.RootElement;
                // The requested values are stored before validation, so a check can see what the
                // client sent even when the request is rejected with 400.
                RequestedTargetKind = root.GetProperty("targetKind").GetString()
                    ?? string.Empty;
                RequestedTargetId = root.GetProperty("targetId").GetString()
                    ?? string.Empty;
                RequestedRevision = root.GetProperty("revision").GetInt32();
                RequestedOriginal = root.GetProperty("acceptOriginal").GetBoolean();
                // The grant request must be an object of exactly five properties with the licence
                // included, for the original file of the delivery asset at revision 3; any extra
                // field is rejected.
                if (root.ValueKind != JsonValueKind.Object ||
                    root.EnumerateObject().Count() != 5 ||
                    !root.GetProperty("includeLicence").GetBoolean() ||
                    RequestedTargetKind != "asset" ||
                    RequestedTargetId != AssetId || RequestedRevision != 3 ||
                    !RequestedOriginal)
                {
                    return Task.FromResult(new HttpResponseMessage(
                        HttpStatusCode.BadRequest));
                }
                // The grant advertises the digest and size of the same bytes the grant URL
                // serves, so a client verifying the download against them succeeds.
                return Task.FromResult(Json(JsonSerializer.Serialize(
                    new
                    {
                        url = "/api/v1/me/downloads/fixture-grant",
                        expiresAt = DateTimeOffset.UtcNow.AddMinutes(5).ToString("O"),
                        sha256 = Digest,
                        byteSize = (long)Png.Length,
                        mimeType = "image/png",
                        fileName = "delivery-image.png",
                    })));
            }
            // Redeeming the grant URL marks the download as redeemed and returns the PNG bytes,
            // with their digest repeated in a response header.
            if (uri.AbsolutePath ==
                "/api/v1/me/downloads/fixture-grant")
            {
                DownloadRedeemed = true;
                var response = Bytes(Png, "image/png");
                response.Headers.TryAddWithoutValidation(
                    "x-inref-sha256", Digest);
                return Task.FromResult(response);
            }
            // Any other path, including unknown paths under /api/v1/me, gets 404.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
