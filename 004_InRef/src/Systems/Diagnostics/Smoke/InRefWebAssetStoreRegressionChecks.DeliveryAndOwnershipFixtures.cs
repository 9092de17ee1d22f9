/*
 * Supplies fake HTTP handlers and account-vault clients that the web asset store regression checks
 * plug in, so delivery, resumed download, ownership and retained-original paths run without a
 * network. DeliveryFixtureHandler serves a one-item catalogue and the Png bytes. FileSetHandler
 * replays one file under modes that cut the first reply short, refuse later requests, reject a
 * range or send a shifted Content-Range. RetainedAccountFixture and RetainedCatalogueFixture share
 * one RetainedFixtureState, so a check that sets Mode or a flag on it changes the account answers
 * and the catalogue replies together. RecordingBoardBridge counts board calls so checks can assert
 * how many inserts and folder links happened.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class InRefWebAssetStoreRegressionChecks
{
    private sealed partial class DeliveryFixtureHandler : HttpMessageHandler
    {
        /// <summary>
        /// Builds the catalogue JSON as a raw interpolated string with two dollar signs, so single
        /// braces stay literal JSON and only double-braced holes insert AssetId and Png.Length. The
        /// item and its pack both carry "not-owned" ownership and a configured 400-minor-unit
        /// offer, and byteSize is tied to the served bytes so size checks agree with the download.
        /// </summary>
        private static string Catalogue()
        {
            return $$"""
            {
              "schemaVersion": 1,
              "source": "delivery-fixture",
              "checkoutMode": "live",
              "items": [{
                "id": "{{AssetId}}", "slug": "delivery-image", "packId": "pack-delivery", "kind": "image",
                "title": "Delivery Image", "description": "End-to-end delivery fixture", "creator": "NorveDor",
                "tags": ["delivery"], "licenceId": "norvedor-standard-v1",
                "licenceLabel": "NorveDor Standard Asset Licence", "revision": 3,
                "mimeType": "image/png", "originalFileName": "delivery-image.png", "byteSize": {{Png.Length}},
                "preview": { "url": null, "alt": "Delivery", "dominantColor": "#111111", "accentColor": "#222222", "highlightColor": "#eeeeee" },
                "offer": { "id": "offer-delivery", "targetKind": "asset", "targetId": "{{AssetId}}", "price": { "amountMinor": 400, "currency": "GBP", "formatted": "£4" }, "checkoutState": "configured" },
                "ownership": "not-owned"
              }],
              "packs": [{
                "id": "pack-delivery", "slug": "delivery", "title": "Delivery Pack", "description": "Fixture pack",
                "creator": "NorveDor", "kinds": ["image"], "tags": ["fixture"], "licenceId": "norvedor-standard-v1",
                "licenceLabel": "NorveDor Standard Asset Licence", "revision": 1, "coverAssetId": "{{AssetId}}",
                "memberAssetIds": ["{{AssetId}}"], "totalAssetCount": 1, "layoutManifestPath": "/packs/delivery/layout.v1.json",
                "offer": { "id": "offer-pack-delivery", "targetKind": "pack", "targetId": "pack-delivery", "price": { "amountMinor": 400, "currency": "GBP", "formatted": "£4" }, "checkoutState": "configured" },
                "ownership": "not-owned"
              }],
              "page": { "total": 1, "limit": 100, "nextCursor": null }
            }
            """;
        }

        /// <summary>
        /// Encodes the text as UTF-8 and hands it to Bytes, so JSON and binary replies share the
        /// same 200 status and explicit media type.
        /// </summary>
        private static HttpResponseMessage Json(string value)
        {
            return Bytes(Encoding.UTF8.GetBytes(value), "application/json");
        }

        private static HttpResponseMessage Bytes(byte[] bytes, string mediaType)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
            // The media type is set on the content headers, because Content-Type belongs to the
            // body in HttpClient's header model.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
            return response;
        }

        /// <summary>
        /// Public and static so checks can read the checkout address without a handler instance.
        /// </summary>
        public static readonly Uri CheckoutUri = new("https://checkout.norvedor.test/transaction/fixture");
        /// <summary>
        /// Lowercase hex SHA-256 of Png, computed once for the handler.
        /// </summary>
        private static readonly string Digest = Convert.ToHexString(SHA256.HashData(Png)).ToLowerInvariant();
    }

    /// <summary>Also the Asset Library visual smoke's board bridge, which counts its calls.</summary>
    internal class RecordingBoardBridge : ILocalAssetLibraryBoardBridge, ILinkedFolderBoardBridge
    {
        /// <summary>
        /// Holds only the most recent request; earlier inserts are overwritten and show up only in
        /// InsertCount.
        /// </summary>
        public LocalAssetLibraryInsertRequest? InsertedRequest { get; private set; }
        public int InsertCount { get; private set; }
        public int LinkFolderCount { get; private set; }
        public int RefreshLinkedFolderCount { get; private set; }
        public int PackLinkedFolderCount { get; private set; }
        /// <summary>
        /// Starts empty, so refresh or pack calls made before any link report a linked count of
        /// zero.
        /// </summary>
        public IReadOnlyList<string> LastLinkedFolderPaths { get; private set; } = [];
        public bool CanLinkFolders => true;
        /// <summary>
        /// Derived from the call count, so it turns true after the first LinkFoldersAsync even when
        /// that request listed no paths.
        /// </summary>
        public bool HasLinkedFolders => LinkFolderCount > 0;

        public Task<LinkedFolderOperationResult> LinkFoldersAsync(LinkedFolderRequest request, CancellationToken cancellationToken = default)
        {
            LinkFolderCount++;
            // ToArray takes a new array, so later changes to the request's collection do not alter
            // what checks read here.
            LastLinkedFolderPaths = request.FolderPaths.ToArray();
            // Reports success with the number of paths just linked, for example two paths give
            // LinkedFolderCount 2.
            return Task.FromResult(new LinkedFolderOperationResult { Success = true, LinkedFolderCount = LastLinkedFolderPaths.Count });
        }

        public Task<LinkedFolderOperationResult> RefreshLinkedFoldersAsync(CancellationToken cancellationToken = default)
        {
            RefreshLinkedFolderCount++;
            // Refresh re-reads nothing and echoes the count from the last link.
            return Task.FromResult(new LinkedFolderOperationResult { Success = true, LinkedFolderCount = LastLinkedFolderPaths.Count });
        }

        public Task<LinkedFolderOperationResult> PackLinkedFoldersAsync(CancellationToken cancellationToken = default)
        {
            PackLinkedFolderCount++;
            return Task.FromResult(new LinkedFolderOperationResult { Success = true, LinkedFolderCount = LastLinkedFolderPaths.Count });
        }

        /// <summary>
        /// Accepts only add-media image requests whose source file exists on disk; every other
        /// request returns false.
        /// </summary>
        public bool CanHandle(LocalAssetLibraryInsertRequest request)
            => request.Operation == LocalAssetLibraryInsertOperation.AddMediaFile
                && request.ContentKind == LocalAssetLibraryContentKind.Image
                && File.Exists(request.SourcePath);

        public Task<LocalAssetLibraryInsertResult> InsertAsync(
            LocalAssetLibraryInsertRequest request,
            CancellationToken cancellationToken = default)
        {
            // Cancellation is checked before recording, so a cancelled insert leaves
            // InsertedRequest and InsertCount unchanged.
            cancellationToken.ThrowIfCancellationRequested();
            InsertedRequest = request;
            InsertCount++;
            return Task.FromResult(LocalAssetLibraryInsertResult.Completed("Added to the current board."));
        }
    }

    /// <summary>
    /// Account client for developer access: authorizations follow AllowAccess, and any purchase
    /// throws, so a check can prove dev access never buys.
    /// </summary>
    private sealed class DeveloperVaultFixture : IInRefAccountVaultClient
    {
        public Uri AccountOrigin => InRefWebAssetStoreRegressionChecks.AccountOrigin;

        public bool AllowAccess { get; set; } = true;

        /// <summary>
        /// Runs before the snapshot is built, letting a check change fixture state in the middle of
        /// a flow.
        /// </summary>
        public Action? OnSnapshot { get; set; }

        public int PurchaseAttempts { get; private set; }

        public int AuthorizationRequests { get; private set; }

        public Task<InRefAccountVaultSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        {
            OnSnapshot?.Invoke();
            // The single offer targets the delivery asset at revision 3, the same revision the
            // delivery catalogue lists.
            IReadOnlyList<InRefAccountVaultOffer> offers =
            [
                new InRefAccountVaultOffer(
                    "dev-paid-offer",
                    "vault.asset-delivery.r3",
                    "Delivery Image",
                    "",
                    125,
                    "asset",
                    DeliveryFixtureHandler.AssetId,
                    3,
                    false,
                    true,
                    true)
            ];
            // The third argument is the ownership list, left empty so the snapshot shows nothing
            // owned.
            return Task.FromResult(new InRefAccountVaultSnapshot(500, offers, []));
        }

        public Task<InRefAccountVaultPurchase> PurchaseAsync(
            string offerId,
            string idempotencyKey,
            CancellationToken cancellationToken = default)
        {
            // Counted before throwing, so an attempted purchase stays visible even when the caller
            // catches the exception.
            PurchaseAttempts++;
            throw new InvalidOperationException("Dev access must not create purchases.");
        }

        public Task<InRefAccountVaultAuthorization> AuthorizeAsync(
            string targetKind,
            string targetId,
            int revision,
            bool original,
            CancellationToken cancellationToken = default)
        {
            AuthorizationRequests++;
            // With AllowAccess false the same call answers "Basic", a false grant and reason
            // "none" instead of "Dev" and "developer".
            return Task.FromResult(new InRefAccountVaultAuthorization(
                "dev-fixture",
                AllowAccess ? "Dev" : "Basic",
                false,
                targetKind,
                targetId,
                revision,
                original,
                AllowAccess,
                AllowAccess ? "developer" : "none"));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Serves one byte array; with a non-empty mode the first reply sends only 7 bytes while
    /// declaring the full length, forcing a resumed second request.
    /// </summary>
    private sealed class FileSetHandler(byte[] bytes, string mode = "") : HttpMessageHandler
    {
        private int _requests;

        public bool SawRange { get; private set; }

        public bool AllowRetry { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Takes the start of the single requested range; Single throws if several ranges are
            // sent, and no Range header or an open start gives offset 0.
            var offset = request.Headers.Range?.Ranges.Single().From ?? 0;
            // Latches true once any request resumes from a non-zero offset.
            SawRange |= offset > 0;
            var request_index = ++_requests;
            // In "cross-grant" mode every request after the first gets 401 until a check sets
            // AllowRetry.
            if (mode == "cross-grant" && request_index > 1 && !AllowRetry)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
            }

            // In "range-416" mode only the second request is answered 416.
            if (mode == "range-416" && request_index == 2)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable));
            }

            // "restart" ignores the range and replies 200 from byte zero.
            var partial = offset > 0 && mode != "restart";
            var response = new HttpResponseMessage(partial ? HttpStatusCode.PartialContent : HttpStatusCode.OK);
            // Example with a 20-byte file: the first request gets bytes 0 to 6 with Content-Length
            // 20; a retry at offset 7 gets 206 and bytes 7 to 19, or 200 and all 20 bytes under
            // "restart".
            var responseBytes = mode.Length > 0 && request_index == 1
                ? bytes[..7]
                : bytes[(partial ? (int)offset : 0)..];
            response.Content = new ByteArrayContent(responseBytes);
            if (mode.Length > 0 && request_index == 1)
            {
                response.Content.Headers.ContentLength = bytes.Length;
            }
            // Hashes the whole file, not the slice sent, so the ETag and digest header match on
            // every reply.
            var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            response.Headers.ETag = new EntityTagHeaderValue("\"" + digest + "\"");
            // The resumable delivery requires the digest header beside the ETag.
            response.Headers.TryAddWithoutValidation("x-inref-sha256", digest);
            if (partial)
            {
                // "invalid-range" moves the start by one, so for offset 7 the header reads 8-19/20
                // while the body still starts at byte 7.
                var start = mode == "invalid-range" ? offset + 1 : offset;
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, bytes.Length - 1, bytes.Length);
            }
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// Mutable settings shared by the retained account and catalogue fixtures; Mode 0 owns two
    /// assets, Mode 1 owns the pack, any other value owns nothing.
    /// </summary>
    private sealed class RetainedFixtureState
    {
        public int Mode { get; set; }
        public bool PublicRemoved { get; set; }
        public bool BadGrantDigest { get; set; }
        public bool FailPrivateCatalogue { get; set; }
        /// <summary>
        /// Records the last authorization as "kind:id:revision".
        /// </summary>
        public string AuthorizationTarget { get; set; } = string.Empty;
    }

    private sealed class RetainedAccountFixture(RetainedFixtureState state) : IInRefAccountVaultClient
    {
        public Uri AccountOrigin => InRefWebAssetStoreRegressionChecks.AccountOrigin;

        public Task<InRefAccountVaultSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        {
            // Builds an ownership whose offer id is "offer-" plus the id, matching the ids Offer
            // gives catalogue entries.
            InRefAccountVaultOwnership Owned(string kind, string id, int revision) => new(
                "offer-" + id,
                id,
                id,
                kind,
                id,
                revision,
                true,
                1,
                DateTimeOffset.UtcNow);
            IReadOnlyList<InRefAccountVaultOwnership> ownerships = state.Mode switch
            {
                0 => [Owned("asset", "asset-retained", 3), Owned("asset", "asset-unlisted", 3)],
                1 => [Owned("pack", "pack-retained", 2)],
                _ => []
            };
            // No offers, only the ownerships chosen by Mode.
            return Task.FromResult(new InRefAccountVaultSnapshot(1000, [], ownerships));
        }

        public Task<InRefAccountVaultPurchase> PurchaseAsync(
            string offerId,
            string idempotencyKey,
            CancellationToken cancellationToken = default)
            => throw new InvalidOperationException("Owned originals must never make another purchase.");

        public Task<InRefAccountVaultAuthorization> AuthorizeAsync(
            string targetKind,
            string targetId,
            int revision,
            bool original,
            CancellationToken cancellationToken = default)
        {
            // Written before the decision, so refused requests are recorded too.
            state.AuthorizationTarget = $"{targetKind}:{targetId}:{revision}";
            // Ownership needs an original request. Mode 0 grants any asset at revision 3, so
            // ("asset", "asset-retained", 5) is refused; Mode 1 grants only pack-retained at
            // revision 2, so asset requests fail there.
            var owned = original && state.Mode switch
            {
                0 => targetKind == "asset" && revision == 3,
                1 => targetKind == "pack" && targetId == "pack-retained" && revision == 2,
                _ => false
            };
            return Task.FromResult(new InRefAccountVaultAuthorization(
                "account-retained",
                "Basic",
                false,
                targetKind,
                targetId,
                revision,
                original,
                owned,
                owned ? "tokenOwnership" : "none"));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Routes requests by path to account, public catalogue, private catalogue and download
    /// responses built from the shared state.
    /// </summary>
    private sealed class RetainedCatalogueFixture(RetainedFixtureState state) : HttpMessageHandler
    {
        /// <summary>
        /// Revision read from the last download grant request.
        /// </summary>
        public int LastGrantRevision { get; private set; }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            // Every /api/v1/me/ path needs a Bearer header except the grant's file URL, which is
            // fetched without one.
            if (path.StartsWith("/api/v1/me/", StringComparison.Ordinal)
                && path != "/api/v1/me/downloads/retained-fixture"
                && request.Headers.Authorization?.Scheme != "Bearer")
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }
            if (path == "/api/v1/me/entitlements")
            {
                return Json(new { items = Array.Empty<object>() });
            }
            if (path == "/api/v1/catalog")
            {
                // The public listing shows asset-retained at revision 5 and not owned, or nothing
                // once PublicRemoved is set, so it never matches the owned revision 3.
                return Catalogue(state.PublicRemoved ? [] : [Asset("asset-retained", 5, false)], []);
            }
            if (path == "/api/v1/me/catalog")
            {
                // FailPrivateCatalogue makes the private catalogue answer 503.
                if (state.FailPrivateCatalogue)
                {
                    return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                }
                // In Mode 1 the asset carries container fields pointing at pack-retained revision
                // 2, and the owned pack is listed beside it.
                return state.Mode switch
                {
                    0 => Catalogue([Asset("asset-retained", 3, true), Asset("asset-unlisted", 3, true)], []),
                    1 => Catalogue([Asset("asset-retained", 3, true, true)], [Pack()]),
                    _ => Catalogue([], [])
                };
            }
            if (path == "/api/v1/me/downloads")
            {
                // Needs a JSON body with an integer revision; GetProperty throws when it is
                // absent.
                using var body = JsonDocument.Parse(await request.Content!.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
                LastGrantRevision = body.RootElement.GetProperty("revision").GetInt32();
                // Only revision 3 gets a grant, so a request for the public revision 5 gets 409.
                if (LastGrantRevision != 3)
                {
                    return new HttpResponseMessage(HttpStatusCode.Conflict);
                }
                return Json(new {
                    url = "/api/v1/me/downloads/retained-fixture",
                    expiresAt = DateTimeOffset.UtcNow.AddMinutes(5),
                    sha256 = state.BadGrantDigest ? new string('a', 64) : Digest,
                    byteSize = Png.Length,
                    mimeType = "image/png",
                    fileName = "retained.png"
                });
            }
            if (path == "/api/v1/me/downloads/retained-fixture")
            {
                // Sends the Png bytes with no content type header.
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Png) };
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// The sha256 field is filled only for owned entries, and the container fields only when
        /// container is true.
        /// </summary>
        private static object Asset(string id, int revision, bool owned, bool container = false) => new
        {
            id,
            packId = "pack-retained",
            kind = "image",
            slug = id,
            title = "Retained original",
            creator = "NorveDor",
            licenceLabel = "Beta",
            tags = Array.Empty<string>(),
            revision,
            byteSize = Png.Length,
            originalFileName = "retained.png",
            mimeType = "image/png",
            sha256 = owned ? Digest : null,
            preview = new { url = (string?)null },
            offer = Offer("asset", id),
            ownership = owned ? "owned" : "not-owned",
            containerPackId = container ? "pack-retained" : null,
            containerRevision = container ? 2 : (int?)null
        };
        /// <summary>
        /// Revision 2 matches the revision RetainedAccountFixture grants for the pack in Mode 1.
        /// </summary>
        private static object Pack() => new
        {
            id = "pack-retained",
            title = "Retained pack",
            description = "",
            creator = "NorveDor",
            licenceLabel = "Beta",
            tags = Array.Empty<string>(),
            revision = 2,
            coverAssetId = "asset-retained",
            memberAssetIds = new[] { "asset-retained" },
            totalAssetCount = 1,
            offer = Offer("pack", "pack-retained"),
            ownership = "owned"
        };
        /// <summary>
        /// Offers are marked "retired" with a price of 1 minor unit.
        /// </summary>
        private static object Offer(string kind, string id) => new
        {
            id = "offer-" + id,
            targetKind = kind,
            targetId = id,
            price = new { amountMinor = 1, currency = "GBP", formatted = "1 credit" },
            checkoutState = "retired"
        };
        private static readonly string Digest = Convert.ToHexString(SHA256.HashData(Png)).ToLowerInvariant();

        /// <summary>
        /// The page total is null and no cursor is given, so the listing is a single page.
        /// </summary>
        private static HttpResponseMessage Catalogue(object[] items, object[] packs) => Json(
            new
            {
                schemaVersion = 1,
                items,
                packs,
                page = new { total = (int?)null, nextCursor = (string?)null }
            });

        private static HttpResponseMessage Json(object value)
        {
            // Default serializer options keep the anonymous members' names as declared, which are
            // already camelCase.
            var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(value));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        }
    }
}
