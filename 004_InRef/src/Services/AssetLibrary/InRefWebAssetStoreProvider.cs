/*
 * Reads the store's catalogue into records kept in memory, lists them and their packs as Store
 * entries, and buys and installs owned assets through the delivery. Each catalogue read, live or
 * bundled, refreshes the id-keyed record map, and the other operations depend on it. Acquiring,
 * creating download grants, resolving previews and resolving entries all look assets up there, so
 * an asset must have been browsed or found in the bundled catalogue first. When the account Vault
 * client is present, its snapshot adds token offers, token ownership and the balance. The store's
 * entitlements or a fresh snapshot must confirm any purchase before a download grant is requested.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Models.AssetLibrary;
using InRef.Services.Auth;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// The client of the InRef Vault web store (INREF_STORE_URL): reads the catalogue
/// (GET /api/v1/catalog, or /api/v1/me/catalog when signed in), caches previews, buys through
/// account tokens (IInRefAccountVaultClient) or the website's hosted checkout, and downloads owned
/// assets through InRefWebAssetStoreDelivery into the managed library. Ownership is always what the
/// store and the account report; nothing here grants it.
/// </summary>
public sealed class InRefWebAssetStoreProvider :
    IAssetLibraryStoreProvider,
    IPagedAssetLibraryStoreProvider,
    IAssetLibraryStoreEntryResolver,
    IAssetLibraryRemotePreviewProvider,
    IAssetStoreProvider
{
    /// <summary>
    /// Stamped on every entry and insert request as ProviderId and StoreProviderId, so these can be
    /// routed back to this provider.
    /// </summary>
    public const string ProviderId = "inref-web-store";
    /// <summary>
    /// Read only by TryCreateFromEnvironment.
    /// </summary>
    public const string StoreUrlEnvironmentVariable = "INREF_STORE_URL";
    private const string ProviderDisplayName = "InRef Vault";
    /// <summary>
    /// Limit for catalogue and entitlement bodies passed to ReadBoundedAsync: 16 × 1,048,576 =
    /// 16,777,216 bytes.
    /// </summary>
    private const int MaximumCatalogueBytes = 16 * 1_048_576;
    /// <summary>
    /// Limit for one preview image: 32 × 1,048,576 = 33,554,432 bytes.
    /// </summary>
    private const int MaximumPreviewBytes = 32 * 1_048_576;

    /// <summary>
    /// Every request URI is built from this origin, and preview URLs must resolve to its authority.
    /// </summary>
    private readonly Uri _storeOrigin;
    private readonly string _cacheRoot;
    private readonly HttpClient _http;
    private readonly InRefWebAssetStoreDelivery _delivery;
    /// <summary>
    /// Returns sign-in state, bearer token and an error message. FetchCatalogueAsync uses it to
    /// choose between the public and account endpoints. RequireAccessToken uses it to insist on a
    /// token.
    /// </summary>
    private readonly Func<(bool Success, string Token, string Message)> _accessToken;
    /// <summary>
    /// Returns false when the hosted checkout page could not be shown, and AcquireAsync then fails
    /// without waiting or reading entitlements.
    /// </summary>
    private readonly Func<Uri, bool> _openWebsiteCheckout;
    /// <summary>
    /// How long AcquireAsync waits after opening checkout before its single entitlement read.
    /// </summary>
    private readonly TimeSpan _checkoutCompletionGrace;
    /// <summary>
    /// Caps how many grant-and-install transfers in AcquireAsync run at once.
    /// </summary>
    private readonly SemaphoreSlim _transferGate;
    private readonly IInRefAccountVaultClient? _accountVault;
    /// <summary>
    /// The switches below are delegates called at each use, so a change is seen on the next browse
    /// or acquire without rebuilding the provider.
    /// </summary>
    private readonly Func<bool> _websiteTransactionAuthority;
    private readonly Func<bool> _sampleAccountLedger;
    private readonly Func<bool> _liveLedgerValidationEnabled;
    private readonly Func<bool> _contentDevelopmentEnabled;
    /// <summary>
    /// Catalogue records by id, compared ordinally. ReadCatalogue fills it. Acquire, grant revision
    /// lookup, preview resolution and pack member counts all read from it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CatalogAssetRecord> _records = new(StringComparer.Ordinal);
    /// <summary>
    /// Set once ResolveLibraryEntry has merged the bundled catalogue, so that file is read at most
    /// once per instance for that purpose.
    /// </summary>
    private bool _bundledCatalogueJoined;
    /// <summary>
    /// Preview downloads in flight, keyed by the hashed URL. The Lazy wrapper means callers that
    /// race through GetOrAdd start only one download. Failed entries are removed so a later call
    /// retries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _previews = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest account snapshot from any successful read. ResolveLibraryEntry uses it because it
    /// makes no network call.
    /// </summary>
    private InRefAccountVaultSnapshot? _lastSnapshot;
    /// <summary>
    /// True only when TryCreateFromEnvironment created the Vault client, so Dispose disposes only a
    /// client this provider made.
    /// </summary>
    private bool _ownsAccountVault;
    private bool _disposed;

    /// <summary>
    /// Optional arguments left null get defaults. The delivery is created last because it needs the
    /// HTTP client, the library root and RequireAccessToken.
    /// </summary>
    public InRefWebAssetStoreProvider(
        Uri storeOrigin,
        string cacheRoot,
        HttpMessageHandler? handler = null,
        Func<(bool Success, string Token, string Message)>? accessToken = null,
        Func<Uri, bool>? openWebsiteCheckout = null,
        TimeSpan? checkoutCompletionGrace = null,
        int maximumConcurrentOriginalTransfers = 2,
        string? managedLibraryRoot = null,
        IInRefAccountVaultClient? accountVaultClient = null,
        Func<bool>? websiteTransactionAuthority = null,
        Func<bool>? sampleAccountLedger = null,
        Func<bool>? liveLedgerValidationEnabled = null,
        Func<bool>? contentDevelopmentEnabled = null)
    {
        // The origin is validated and normalized before anything else is created, so a bad origin
        // leaves no folder or client behind.
        _storeOrigin = InRefWebAssetStoreProtocol.ValidateAndNormalizeOrigin(storeOrigin);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
        // Made absolute so preview cache paths built from it do not depend on the current
        // directory.
        _cacheRoot = Path.GetFullPath(cacheRoot);
        ManagedLibraryRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(managedLibraryRoot)
            ? LocalAssetLibraryScanner.GetDefaultLibraryRoot()
            : managedLibraryRoot);
        // The Vault library scans this folder before anything is installed into it.
        Directory.CreateDirectory(ManagedLibraryRoot);
        // An injected handler belongs to its caller: disposeHandler false keeps Dispose from
        // disposing it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // The delivery is handed this same client, so the ten-minute limit applies to its requests
        // as well.
        _http.Timeout = TimeSpan.FromMinutes(10);
        _accessToken = accessToken ?? DefaultAccessToken;
        _openWebsiteCheckout = openWebsiteCheckout ?? OpenInBrowser;
        _checkoutCompletionGrace = checkoutCompletionGrace ?? TimeSpan.FromSeconds(5);
        // Zero or negative values become one permit. For example, 0 means one transfer at a time.
        _transferGate = new SemaphoreSlim(Math.Max(1, maximumConcurrentOriginalTransfers));
        _accountVault = accountVaultClient;
        // Defaults: website transactions allowed, not a sample ledger, live ledger validation on,
        // content development off.
        _websiteTransactionAuthority = websiteTransactionAuthority ?? (static () => true);
        _sampleAccountLedger = sampleAccountLedger ?? (static () => false);
        _liveLedgerValidationEnabled = liveLedgerValidationEnabled ?? (static () => true);
        _contentDevelopmentEnabled = contentDevelopmentEnabled ?? (static () => false);
        // The delivery gets a token on demand through RequireAccessToken, which throws the sign-in
        // message when there is none.
        _delivery = new InRefWebAssetStoreDelivery(_storeOrigin, _http, ManagedLibraryRoot, RequireAccessToken);
    }

    /// <summary>
    /// Absolute folder that installs go into; it is created in the constructor.
    /// </summary>
    public string ManagedLibraryRoot { get; }

    /// <summary>
    /// Creates the provider for the store named by INREF_STORE_URL, with the signed-in account's
    /// Vault client when an account server is configured. Without the variable it refuses with a
    /// message saying so.
    /// </summary>
    public static bool TryCreateFromEnvironment(out InRefWebAssetStoreProvider? provider, out string message)
    {
        // Stays null on every failure path.
        provider = null;
        // Trimmed first, so an all-whitespace value counts as unset.
        string? value = Environment.GetEnvironmentVariable(StoreUrlEnvironmentVariable)?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            message = $"The Vault store is not configured. Set {StoreUrlEnvironmentVariable} to the store's address to browse and buy assets.";
            return false;
        }
        // A relative value such as "store.example" without a scheme fails here.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? origin))
        {
            message = $"{StoreUrlEnvironmentVariable} is not an absolute address.";
            return false;
        }
        try
        {
            // Previews are cached under the user's local application data folder.
            string cacheRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InRef", "VaultCache");
            // The Vault client is whatever TryCreateForSignedInAccount returns for the current
            // sign-in.
            provider = new InRefWebAssetStoreProvider(
                origin, cacheRoot, accountVaultClient: InRefAccountVaultClient.TryCreateForSignedInAccount());
            // This provider created the Vault client, so its Dispose disposes it.
            provider._ownsAccountVault = true;
            message = "Vault store: " + provider._storeOrigin.AbsoluteUri;
            return true;
        }
        catch (InvalidDataException exception)
        {
            message = exception.Message;
            return false;
        }
    }

    /// <summary>A catalogue asset as the store describes it; the delivery installs from it.</summary>
    internal sealed record CatalogAssetRecord
    {
        /// <summary>
        /// Ids are compared ordinally everywhere in this class, so "Tile" and "tile" are different
        /// assets.
        /// </summary>
        public string Id { get; init; } = string.Empty;
        public LocalAssetLibraryContentKind Kind { get; init; }
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string Creator { get; init; } = string.Empty;
        public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
        public string LicenceLabel { get; init; } = string.Empty;
        /// <summary>
        /// ReadAsset always replaces this default with a positive revision of at most 1,000,000.
        /// </summary>
        public int Revision { get; init; } = 1;
        public string MimeType { get; init; } = string.Empty;
        public string OriginalFileName { get; init; } = string.Empty;
        /// <summary>
        /// Zero when the catalogue item had no byteSize.
        /// </summary>
        public long ByteSize { get; init; }
        /// <summary>
        /// Lower-case hex when the store sent a valid SHA-256, otherwise empty.
        /// </summary>
        public string Sha256 { get; init; } = string.Empty;
        /// <summary>
        /// Empty when the asset is in no pack. AcquireAsync tests its length before treating a pack
        /// entitlement as ownership.
        /// </summary>
        public string PackId { get; init; } = string.Empty;
        /// <summary>
        /// May be relative; previews resolve it against the store origin.
        /// </summary>
        public string PreviewUrl { get; init; } = string.Empty;
        public AssetStoreOfferRecord? Offer { get; init; }
        public bool IsOwned { get; init; }
    }

    /// <summary>
    /// Total is never below the number of assets read. NextCursor is empty when there is no further
    /// page.
    /// </summary>
    private sealed record CataloguePage(
        IReadOnlyList<CatalogAssetRecord> Assets,
        IReadOnlyList<AssetStorePack> Packs,
        int Total,
        string NextCursor);

    /// <summary>
    /// The first page of up to 100 items of any kind; the next cursor and total are dropped.
    /// </summary>
    public async Task<NetworkTestAssetBrowseResult> BrowseLibraryEntriesAsync(CancellationToken cancellationToken = default)
    {
        AssetLibraryStoreBrowsePage page = await BrowseLibraryEntriesPageAsync(
            new AssetStoreCatalogQuery { Limit = 100 }, cancellationToken).ConfigureAwait(false);
        return new NetworkTestAssetBrowseResult(page.Entries, page.Message);
    }

    /// <summary>
    /// Lists one catalogue page with its token offers and ownership applied. If the live store
    /// cannot be read, it lists the bundled catalogue instead.
    /// </summary>
    public async Task<AssetLibraryStoreBrowsePage> BrowseLibraryEntriesPageAsync(
        AssetStoreCatalogQuery query,
        CancellationToken cancellationToken = default)
    {
        // Throws before any request once disposed.
        ObjectDisposedException.ThrowIf(_disposed, this);
        try
        {
            // Also replaces the known records, so assets on this page can be acquired afterwards.
            CataloguePage page = await FetchCatalogueAsync(query, cancellationToken).ConfigureAwait(false);
            // May be null; entries then show only the store's own ownership and offers.
            InRefAccountVaultSnapshot? snapshot = await TryGetVaultSnapshotAsync(cancellationToken).ConfigureAwait(false);
            List<LocalAssetLibraryEntry> entries = [.. page.Assets.Select(record => ToEntry(record, snapshot))];
            // Packs appear only when no kind is asked for or when packs are.
            if (query.Kind is null or LocalAssetLibraryContentKind.AssetPack)
                entries.AddRange(page.Packs.Select(pack => ToPackEntry(pack)));
            // For example, a total of 1 gives "1 store asset", and a total of 1234 gives "1,234
            // store assets" in a culture that groups thousands.
            string message = $"Vault is connected: {page.Total:N0} store asset{(page.Total == 1 ? string.Empty : "s")}.";
            return new AssetLibraryStoreBrowsePage(entries, page.NextCursor, page.Total, message);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
            or InvalidOperationException or KeyNotFoundException or TaskCanceledException
            && !cancellationToken.IsCancellationRequested)
        {
            // The bundled catalogue stays browsable while the live store cannot be read: its items
            // and packs as purchasable previews, acquired only once the store answers.
            CataloguePage bundled = ReadBundledCatalogue();
            // The bundled file is not queried, so the kind filter is applied here. Search text,
            // limit and cursor are not applied. The default replaceKnown also writes these records
            // into the map.
            List<LocalAssetLibraryEntry> entries = [.. bundled.Assets
                .Where(record => query.Kind is null || record.Kind == query.Kind)
                .Select(record => ToEntry(record, null, _contentDevelopmentEnabled(), bundledStoreOrigin: _storeOrigin))];
            if (query.Kind is null or LocalAssetLibraryContentKind.AssetPack)
                entries.AddRange(bundled.Packs.Select(pack => ToPackEntry(pack, bundled: true)));
            // No cursor, and the total is the count shown, packs included, so the fallback is one
            // complete page.
            return new AssetLibraryStoreBrowsePage(
                entries, string.Empty, entries.Count,
                "Live Vault is unavailable (it may be offline or private to signed-in accounts): " + exception.Message
                + " Showing the bundled browser catalogue.");
        }
    }

    /// <summary>
    /// Unlike the library browse, this has no bundled fallback, and failures reach the caller.
    /// IsOwned is the store's flag alone, since no snapshot is read.
    /// </summary>
    public async Task<AssetStoreCatalogPage> BrowseAsync(
        AssetStoreCatalogQuery query,
        CancellationToken cancellationToken = default)
    {
        CataloguePage page = await FetchCatalogueAsync(query, cancellationToken).ConfigureAwait(false);
        return new AssetStoreCatalogPage
        {
            Assets = [.. page.Assets.Select(record => new AssetStoreAsset
            {
                Id = record.Id,
                Kind = record.Kind,
                Title = record.Title,
                Description = record.Description,
                Creator = record.Creator,
                Revision = record.Revision,
                OfferId = record.Offer?.Id ?? string.Empty,
                FormattedPrice = record.Offer?.FormattedPrice ?? string.Empty,
                Sale = record.Offer?.Sale,
                IsOwned = record.IsOwned
            })],
            Packs = page.Packs,
            Total = page.Total,
            NextCursor = page.NextCursor
        };
    }

    /// <summary>
    /// Passed straight through to the delivery.
    /// </summary>
    public Task<AssetStoreCheckoutStart> StartCheckoutAsync(
        string targetKind,
        string targetId,
        CancellationToken cancellationToken = default) =>
        _delivery.StartCheckoutAsync(targetKind, targetId, cancellationToken);

    /// <summary>
    /// The asset and pack ids the signed-in account is entitled to, read from the store
    /// (GET /api/v1/me/entitlements), with the targets the account's Vault owns; only active
    /// entitlements count.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetEntitlementIdsAsync(CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, new Uri(_storeOrigin, "/api/v1/me/entitlements"));
        // Throws InvalidOperationException before any request when there is no token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireAccessToken());
        using HttpResponseMessage response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // The body is read within the limit before the status is checked, so an error body can go
        // into the API exception.
        byte[] body = await InRefWebAssetStoreProtocol.ReadBoundedAsync(response, MaximumCatalogueBytes, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw InRefWebAssetStoreProtocol.CreateApiException(response.StatusCode, body, "Your Vault purchases could not be read.");
        using JsonDocument document = InRefWebAssetStoreProtocol.ParseJson(body, "entitlements");
        JsonElement root = InRefWebAssetStoreProtocol.RequireObject(document.RootElement, "entitlements");
        HashSet<string> owned = new(StringComparer.Ordinal);
        // Either array name is accepted, and if both are present both are merged. A missing or
        // non-array property is skipped.
        foreach (string name in new[] { "entitlements", "items" })
        {
            if (!root.TryGetProperty(name, out JsonElement list) || list.ValueKind != JsonValueKind.Array) continue;
            foreach (JsonElement item in list.EnumerateArray())
            {
                JsonElement entitlement = InRefWebAssetStoreProtocol.RequireObject(item, "entitlement");
                // Only an exact "active" state counts; a missing or different state is skipped.
                if (InRefWebAssetStoreProtocol.ReadOptionalString(entitlement, "state", 32) is "active")
                    owned.Add(InRefWebAssetStoreProtocol.ReadSafeId(entitlement, "targetId"));
            }
        }
        // A failed snapshot read gives null and adds nothing, so store entitlements alone are
        // returned.
        InRefAccountVaultSnapshot? snapshot = await TryGetVaultSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Any target kind with quantity above zero is added, so token-owned packs count as well as
        // assets.
        owned.UnionWith(snapshot?.Ownership.Where(ownership => ownership.Quantity > 0).Select(ownership => ownership.TargetId) ?? []);
        return owned;
    }

    /// <summary>
    /// The revision comes from the loaded record, or 1 when the id has not been read. Original is
    /// always requested.
    /// </summary>
    public Task<AssetStoreDownloadGrant> CreateDownloadGrantAsync(
        string targetKind,
        string targetId,
        bool inRefPackFormat,
        CancellationToken cancellationToken = default)
    {
        int revision = _records.TryGetValue(targetId, out CatalogAssetRecord? record) ? record.Revision : 1;
        return _delivery.CreateDownloadGrantAsync(targetKind, targetId, inRefPackFormat, revision, original: true, cancellationToken);
    }

    /// <summary>
    /// True for any known record whether owned or not; AcquireAsync decides about ownership and
    /// purchase.
    /// </summary>
    public bool CanAcquire(string assetId) =>
        !_disposed && !string.IsNullOrWhiteSpace(assetId) && _records.ContainsKey(assetId);

    /// <summary>
    /// The public path may buy.
    /// </summary>
    public Task<NetworkTestAssetAcquireResult> AcquireAsync(string assetId, CancellationToken cancellationToken = default) =>
        AcquireAsync(assetId, allowPurchase: true, cancellationToken);

    /// <summary>
    /// Downloads an owned asset into the managed library. For an unowned one the account is asked
    /// first and, when it allows the original, nothing is bought. Otherwise it is bought only when
    /// allowPurchase is set: with account tokens when websiteTransactionAuthority allows them and the
    /// account holds a matching offer and enough balance, otherwise through the website's checkout,
    /// after which the store must report the asset owned before anything is downloaded.
    /// </summary>
    public async Task<NetworkTestAssetAcquireResult> AcquireAsync(
        string assetId,
        bool allowPurchase,
        CancellationToken cancellationToken = default)
    {
        // Throws when disposed instead of returning a failure.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Records come only from catalogue reads, so an id never browsed or found in the bundled
        // file is refused here.
        if (!_records.TryGetValue(assetId, out CatalogAssetRecord? record))
            return Failed(assetId, "This asset is not in the loaded Vault catalogue. Refresh Vault and try again.");
        try
        {
            // When the read fails, only the store's IsOwned flag can show ownership, and there is
            // no token offer.
            InRefAccountVaultSnapshot? snapshot = await TryGetVaultSnapshotAsync(cancellationToken).ConfigureAwait(false);
            // Matches the catalogue revision exactly. Ownership of revision 2 does not count for a
            // record at revision 3.
            InRefAccountVaultOwnership? ownership = FindOwnership(snapshot, record);
            bool owned = record.IsOwned || ownership is not null;
            // Token offers are considered only for an unowned asset.
            InRefAccountVaultOffer? tokenOffer = owned ? null : FindTokenOffer(snapshot, record);
            // The delivery publishes originals only, so a standard-only offer is refused before it is bought.
            if (allowPurchase && tokenOffer is { IncludesOriginal: false })
                return Failed(assetId, "This token offer covers only a standard rendition, which Vault does not deliver yet. No tokens were charged.");
            // Unowned, the account is asked for the original first: when it already allows it (Dev
            // access, an existing grant) the asset downloads with no purchase.
            bool boughtWithTokens = false;
            // This branch is taken only when the asset is unowned and the account does not already
            // authorize the original. Without a Vault client it is always taken for an unowned
            // asset. When authorization succeeds here, ownership stays null, so the recheck below
            // is skipped.
            if (!owned && !(_accountVault is not null && (await _accountVault.AuthorizeAsync(
                    "asset", record.Id, record.Revision, true, cancellationToken).ConfigureAwait(false)).Allowed))
            {
                // The board path passes false, so it reaches this failure instead of buying.
                if (!allowPurchase)
                    return Failed(assetId, "This asset is not owned yet. No purchase was made.");
                // Tokens are used only if every check passes. For example, with balance 40 and
                // price 50 the balance check fails and the website checkout is used. On a sample
                // ledger, live validation must also be on.
                if (tokenOffer is not null && _accountVault is not null && _websiteTransactionAuthority()
                    && snapshot!.TokenBalance >= tokenOffer.PriceTokens
                    && (!_sampleAccountLedger() || _liveLedgerValidationEnabled()))
                {
                    // Each call makes a new key of the prefix plus 32 hex digits.
                    await _accountVault.PurchaseAsync(
                        tokenOffer.Id, "vault-purchase-" + Guid.NewGuid().ToString("N"), cancellationToken).ConfigureAwait(false);
                    boughtWithTokens = true;
                    // With live validation off, no fresh snapshot confirms the purchase. The
                    // authorization recheck below still runs because boughtWithTokens is set.
                    if (_liveLedgerValidationEnabled())
                    {
                        snapshot = await _accountVault.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
                        _lastSnapshot = snapshot;
                        ownership = FindOwnership(snapshot, record);
                        if (ownership is null)
                            return Failed(assetId, "The token purchase was not confirmed by your account. Nothing was downloaded.");
                    }
                }
                else
                {
                    // Website checkout needs a store offer marked available.
                    if (record.Offer is not { CheckoutAvailable: true })
                        return Failed(assetId, "This asset cannot be bought from InRef yet. No purchase was made.");
                    AssetStoreCheckoutStart checkout = await _delivery
                        .StartCheckoutAsync("asset", record.Id, cancellationToken).ConfigureAwait(false);
                    // A missing hosted URI or a browser that cannot be opened fails before any
                    // wait.
                    if (checkout.HostedCheckoutUri is null || !_openWebsiteCheckout(checkout.HostedCheckoutUri))
                        return Failed(assetId, "The secure checkout page could not be opened.");
                    // A zero or negative grace skips the wait. Cancellation during the wait
                    // propagates.
                    if (_checkoutCompletionGrace > TimeSpan.Zero)
                        await Task.Delay(_checkoutCompletionGrace, cancellationToken).ConfigureAwait(false);
                    // Entitlements are read once with no polling. A purchase finished after this
                    // read fails with the checkout state message and must be acquired again.
                    IReadOnlySet<string> entitlements = await GetEntitlementIdsAsync(cancellationToken).ConfigureAwait(false);
                    // An active entitlement to the asset's pack also counts as ownership.
                    if (!entitlements.Contains(record.Id) && !(record.PackId.Length > 0 && entitlements.Contains(record.PackId)))
                        return Failed(assetId, checkout.StateMessage);
                }
            }

            // A token ownership without the original asks the store for its standard rendition.
            bool original = ownership?.IncludesOriginal ?? true;
            // Token ownership and a token purchase are rechecked by the account server before anything is delivered.
            if ((ownership is not null || boughtWithTokens) && _accountVault is not null)
            {
                // The same revision and rendition as the grant below are authorized.
                InRefAccountVaultAuthorization authorization = await _accountVault.AuthorizeAsync(
                    "asset", record.Id, record.Revision, original, cancellationToken).ConfigureAwait(false);
                if (!authorization.Allowed)
                    return Failed(assetId, "Your account does not authorise this download. Nothing was downloaded.");
            }
            // Waiting happens inside the try, so cancellation while queued propagates. Release
            // runs only after the wait succeeded.
            await _transferGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                AssetStoreDownloadGrant grant = await _delivery.CreateDownloadGrantAsync(
                    "asset", record.Id, false, record.Revision, original, cancellationToken).ConfigureAwait(false);
                // Returns the installed path, which is reported in the result.
                string installed = await _delivery.DownloadAndInstallAsync(record, grant, cancellationToken).ConfigureAwait(false);
                return new NetworkTestAssetAcquireResult(true, assetId, installed, $"{record.Title} is installed in your Vault library.");
            }
            finally
            {
                _transferGate.Release();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Failed(assetId, "The Vault asset could not be acquired: " + exception.Message);
        }
    }

    /// <summary>
    /// Resolves a dragged Vault material (inref://vault/v1/material/…) into a board material
    /// request: a bundled material, an installed one, or one the account owns and downloads now.
    /// Nothing is bought here.
    /// </summary>
    internal async Task<VaultAssetPreparation> AcquireMaterialForBoardAsync(
        string assetId,
        int revision,
        CancellationToken cancellationToken = default)
    {
        // Order: the bundled material at this exact revision, then an installed one the delivery
        // accepts, then a download of an owned asset.
        LocalAssetMaterial? material = BundledMaterialCatalog.IsKnownAssetRevision(assetId, revision)
            ? BundledMaterialCatalog.TryLoad(assetId, revision)
            : null;
        // Only bundled materials get a local preview path; others get an empty one.
        string previewPath = material is null ? string.Empty : BundledMaterialCatalog.TryGetBoardAssetPreviewPath(assetId);
        if (material is null)
        {
            // Returns null when nothing at this revision is installed or it no longer verifies.
            material = _delivery.TryGetInstalledMaterial(assetId, revision);
            if (material is null)
            {
                // An unknown id triggers a browse of up to 100 materials. If the store is
                // unreachable, that browse falls back to the bundled catalogue, which also fills
                // the records.
                if (!_records.ContainsKey(assetId))
                {
                    await BrowseLibraryEntriesPageAsync(
                        new AssetStoreCatalogQuery { Kind = LocalAssetLibraryContentKind.Material, Limit = 100 },
                        cancellationToken).ConfigureAwait(false);
                }
                // The dragged revision must equal the catalogue's current revision; an older tile
                // gets this message.
                if (!_records.TryGetValue(assetId, out CatalogAssetRecord? record) || record.Revision != revision)
                    return new VaultAssetPreparation(null!, "This Vault material revision is not in the catalogue. Drag the material tile again.");
                // allowPurchase is false, so an unowned material returns a failure and nothing is
                // bought.
                NetworkTestAssetAcquireResult acquired = await AcquireAsync(assetId, allowPurchase: false, cancellationToken).ConfigureAwait(false);
                if (!acquired.Success) return new VaultAssetPreparation(null!, acquired.Message);
                // Read back through the installed-material check, so a download that does not
                // verify is reported as such.
                material = _delivery.TryGetInstalledMaterial(assetId, revision);
                if (material is null)
                    return new VaultAssetPreparation(null!, "The downloaded Vault material could not be verified.");
            }
        }

        // A board insert that applies the material, carrying its revision and title.
        return new VaultAssetPreparation(new LocalAssetLibraryInsertRequest
        {
            Operation = LocalAssetLibraryInsertOperation.ApplyMaterial,
            ContentKind = LocalAssetLibraryContentKind.Material,
            AssetId = assetId,
            AssetRevision = revision,
            ProviderId = ProviderId,
            PreviewPath = previewPath,
            DisplayName = material.Title,
            Material = material
        }, $"{material.Title} is ready.");
    }

    /// <summary>
    /// Looks up one id without a network call, using the last snapshot for offers and ownership.
    /// </summary>
    public LocalAssetLibraryEntry? ResolveLibraryEntry(string assetId)
    {
        // Blank ids return null before the map is touched.
        if (string.IsNullOrWhiteSpace(assetId)) return null;
        // An id never browsed in this session (a cart restored at start) is looked up in the
        // packaged catalogue, read once, whose records join those the store has already sent.
        if (!_records.ContainsKey(assetId) && !_bundledCatalogueJoined)
        {
            // The flag is set before reading, so the bundled file is read at most once here.
            _bundledCatalogueJoined = true;
            // replaceKnown false keeps records already sent by the store; only ids missing from
            // the map are added.
            ReadBundledCatalogue(replaceKnown: false);
        }
        // Null when the id is in neither the store records nor the bundled file.
        return _records.TryGetValue(assetId, out CatalogAssetRecord? record) ? ToEntry(record, _lastSnapshot) : null;
    }

    /// <summary>The catalogue packaged with the app; an empty page when it is missing.</summary>
    private CataloguePage ReadBundledCatalogue(bool replaceKnown = true)
    {
        // A fixed path under the app's base directory.
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Store", "browser-catalog.v1.json");
        return File.Exists(path) ? ReadCatalogue(File.ReadAllBytes(path), replaceKnown) : new CataloguePage([], [], 0, string.Empty);
    }

    /// <summary>
    /// Downloads the asset's catalogue preview once into the cache (concurrent callers share one
    /// download) and returns its path; null when the asset has no preview.
    /// </summary>
    public async Task<string?> ResolvePreviewFilePathAsync(string assetId, CancellationToken cancellationToken = default)
    {
        // Returns null when the id is unknown, has no preview, or the preview URL does not resolve
        // to the store's scheme, host and port. A relative URL resolves onto the origin. An
        // absolute one on another host is refused.
        if (string.IsNullOrWhiteSpace(assetId)
            || !_records.TryGetValue(assetId, out CatalogAssetRecord? record)
            || string.IsNullOrWhiteSpace(record.PreviewUrl)
            || !Uri.TryCreate(_storeOrigin, record.PreviewUrl, out Uri? previewUri)
            || !string.Equals(previewUri.GetLeftPart(UriPartial.Authority), _storeOrigin.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The key is 64 lower-case hex digits of the SHA-256 of the absolute URL, so the same URL
        // maps to the same file in every session.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(previewUri.AbsoluteUri))).ToLowerInvariant();
        // An extension of 2 to 5 characters, dot included, is kept in lower case. For example
        // ".PNG" becomes ".png". A bare "." or ".avif2x" becomes ".img".
        string extension = Path.GetExtension(previewUri.AbsolutePath) is { Length: > 1 and <= 5 } ext ? ext.ToLowerInvariant() : ".img";
        string path = Path.Combine(_cacheRoot, "previews", key + extension);
        // A cached file is returned without any request.
        if (File.Exists(path)) return path;
        Lazy<Task<string>> download = _previews.GetOrAdd(key, _ => new Lazy<Task<string>>(() => DownloadPreviewAsync(previewUri, path)));
        try
        {
            // Cancellation only stops this caller's wait. The shared download runs without a token
            // and carries on.
            return await download.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or IOException)
        {
            // Only these failures clear the entry; cancellation is not caught here.
            _previews.TryRemove(key, out _);
            return null;
        }
    }

    /// <summary>
    /// Writes to a temporary name and then moves it into place, so the cache path never holds a
    /// partial file.
    /// </summary>
    private async Task<string> DownloadPreviewAsync(Uri previewUri, string path)
    {
        using HttpResponseMessage response = await _http.GetAsync(previewUri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // Runs without a token because the shared download must not stop when one waiting caller
        // cancels.
        byte[] bytes = await InRefWebAssetStoreProtocol.ReadBoundedAsync(response, MaximumPreviewBytes, CancellationToken.None).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || bytes.Length == 0)
            throw new InvalidDataException($"The Vault preview could not be downloaded (HTTP {(int)response.StatusCode}).");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The Guid gives each writer its own temporary file. The overwriting move lets the last
        // writer win.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(temporary, bytes).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
        return path;
    }

    /// <summary>
    /// Builds the catalogue query, sends it with or without a bearer token, and reads the bounded
    /// answer into records.
    /// </summary>
    private async Task<CataloguePage> FetchCatalogueAsync(
        AssetStoreCatalogQuery query,
        CancellationToken cancellationToken)
    {
        (bool signedIn, string token, _) = _accessToken();
        // A signed-in state with a blank token still uses the public catalogue with no
        // Authorization header.
        bool useAccount = signedIn && !string.IsNullOrWhiteSpace(token);
        StringBuilder path = new(useAccount ? "/api/v1/me/catalog" : "/api/v1/catalog");
        // The limit is clamped to 1 to 100. For example, 0 becomes 1 and 250 becomes 100, giving
        // "/api/v1/catalog?limit=100".
        path.Append("?limit=").Append(Math.Clamp(query.Limit, 1, 100).ToString(CultureInfo.InvariantCulture));
        // Uses the same lower-case names TryParseKind accepts, and "pack" for packs.
        if (query.Kind is { } kind) path.Append("&kind=").Append(KindName(kind));
        // Search text is trimmed and escaped, so "red brick " is sent as "red%20brick".
        if (!string.IsNullOrWhiteSpace(query.SearchText)) path.Append("&q=").Append(Uri.EscapeDataString(query.SearchText.Trim()));
        // The cursor is the store's nextCursor returned as it came, escaped.
        if (!string.IsNullOrEmpty(query.Cursor)) path.Append("&cursor=").Append(Uri.EscapeDataString(query.Cursor));

        using HttpRequestMessage request = new(HttpMethod.Get, new Uri(_storeOrigin, path.ToString()));
        if (useAccount) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // The body is read within the limit before the status check, so the API error can quote
        // it.
        byte[] body = await InRefWebAssetStoreProtocol.ReadBoundedAsync(response, MaximumCatalogueBytes, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw InRefWebAssetStoreProtocol.CreateApiException(response.StatusCode, body, "The Vault catalogue could not be read.");
        return ReadCatalogue(body);
    }

    /// <summary>
    /// A catalogue page (the store's answer or the bundled copy); its assets become known records,
    /// replacing those already read unless replaceKnown is false.
    /// </summary>
    private CataloguePage ReadCatalogue(byte[] body, bool replaceKnown = true)
    {
        using JsonDocument document = InRefWebAssetStoreProtocol.ParseJson(body, "catalogue");
        // A root that is not an object, or has no items array, fails the whole page.
        JsonElement root = InRefWebAssetStoreProtocol.RequireObject(document.RootElement, "catalogue");
        List<CatalogAssetRecord> assets = [];
        // Items are read in order, and each known kind is recorded immediately.
        foreach (JsonElement item in InRefWebAssetStoreProtocol.RequireArray(root, "items").EnumerateArray())
        {
            CatalogAssetRecord? record = ReadAsset(item);
            // An item of unrecognized kind is skipped instead of failing the page.
            if (record is null) continue;
            assets.Add(record);
            // A duplicate id within one page keeps its last item when replacing, and its first
            // when not.
            if (replaceKnown) _records[record.Id] = record;
            else _records.TryAdd(record.Id, record);
        }
        List<AssetStorePack> packs = [];
        // The packs array is optional; a missing or non-array value gives no packs.
        if (root.TryGetProperty("packs", out JsonElement rawPacks) && rawPacks.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in rawPacks.EnumerateArray())
            {
                JsonElement pack = InRefWebAssetStoreProtocol.RequireObject(item, "catalogue pack");
                AssetStoreOfferRecord? offer = ReadOptionalOffer(pack);
                packs.Add(new AssetStorePack
                {
                    Id = InRefWebAssetStoreProtocol.ReadSafeId(pack, "id"),
                    Title = InRefWebAssetStoreProtocol.ReadString(pack, "title", 200),
                    Description = InRefWebAssetStoreProtocol.ReadOptionalString(pack, "description", 4_000),
                    MemberAssetIds = InRefWebAssetStoreProtocol.ReadOptionalMetadataTags(pack, "memberAssetIds"),
                    OfferId = offer?.Id ?? string.Empty,
                    FormattedPrice = offer?.FormattedPrice ?? string.Empty,
                    IsOwned = InRefWebAssetStoreProtocol.ReadOwnership(pack)
                });
            }
        }
        // Starts as the number of assets read. A store total can only raise it: with 20 assets
        // read and a total of 5, the total is 20.
        int total = assets.Count;
        string nextCursor = string.Empty;
        if (root.TryGetProperty("page", out JsonElement page) && page.ValueKind == JsonValueKind.Object)
        {
            if (page.TryGetProperty("total", out JsonElement rawTotal) && rawTotal.ValueKind == JsonValueKind.Number)
                total = Math.Max(total, rawTotal.GetInt32());
            // Empty when the page object has no cursor.
            nextCursor = InRefWebAssetStoreProtocol.ReadOptionalString(page, "nextCursor", 512);
        }
        return new CataloguePage(assets, packs, total, nextCursor);
    }

    /// <summary>
    /// Turns one catalogue item into a record, or null when its kind is not one of the seven asset
    /// kinds.
    /// </summary>
    internal static CatalogAssetRecord? ReadAsset(JsonElement item)
    {
        JsonElement asset = InRefWebAssetStoreProtocol.RequireObject(item, "catalogue asset");
        // A missing kind reads as an empty string, which fails the parse like any unknown name.
        if (!TryParseKind(InRefWebAssetStoreProtocol.ReadOptionalString(asset, "kind", 32), out LocalAssetLibraryContentKind kind))
            return null;
        // Empty unless the item has a preview object with a url.
        string previewUrl = string.Empty;
        if (asset.TryGetProperty("preview", out JsonElement preview) && preview.ValueKind == JsonValueKind.Object)
            previewUrl = InRefWebAssetStoreProtocol.ReadOptionalString(preview, "url", 2_048);
        // Up to 64 characters are read. The record keeps it only when IsSha256 accepts it.
        string sha = InRefWebAssetStoreProtocol.ReadOptionalString(asset, "sha256", 64);
        return new CatalogAssetRecord
        {
            Id = InRefWebAssetStoreProtocol.ReadSafeId(asset, "id"),
            Kind = kind,
            Title = InRefWebAssetStoreProtocol.ReadString(asset, "title", 200),
            Description = InRefWebAssetStoreProtocol.ReadOptionalString(asset, "description", 4_000),
            Creator = InRefWebAssetStoreProtocol.ReadOptionalString(asset, "creator", 200),
            Tags = InRefWebAssetStoreProtocol.ReadOptionalMetadataTags(asset, "tags"),
            LicenceLabel = InRefWebAssetStoreProtocol.ReadOptionalString(asset, "licenceLabel", 200),
            Revision = InRefWebAssetStoreProtocol.ReadPositiveInt(asset, "revision", 1_000_000),
            MimeType = InRefWebAssetStoreProtocol.ReadOptionalString(asset, "mimeType", 200),
            OriginalFileName = InRefWebAssetStoreProtocol.ReadOptionalString(asset, "originalFileName", 255),
            ByteSize = asset.TryGetProperty("byteSize", out _) ? InRefWebAssetStoreProtocol.ReadNonNegativeLong(asset, "byteSize", long.MaxValue) : 0,
            Sha256 = InRefWebAssetStoreProtocol.IsSha256(sha) ? sha.ToLowerInvariant() : string.Empty,
            PackId = InRefWebAssetStoreProtocol.ReadOptionalString(asset, "packId", 200),
            PreviewUrl = previewUrl,
            Offer = ReadOptionalOffer(asset),
            IsOwned = InRefWebAssetStoreProtocol.ReadOwnership(asset)
        };
    }

    /// <summary>
    /// A missing or JSON null offer means no offer; any other value is read as an offer.
    /// </summary>
    private static AssetStoreOfferRecord? ReadOptionalOffer(JsonElement parent) =>
        parent.TryGetProperty("offer", out JsonElement offer) && offer.ValueKind != JsonValueKind.Null
            ? InRefWebAssetStoreProtocol.ReadOffer(offer)
            : null;

    /// <summary>
    /// The instance form takes developer access from the content development switch at call time.
    /// </summary>
    private LocalAssetLibraryEntry ToEntry(CatalogAssetRecord record, InRefAccountVaultSnapshot? snapshot) =>
        ToEntry(record, snapshot, _contentDevelopmentEnabled());

    /// <summary>
    /// A catalogue asset as a Store entry; material carries local maps when the caller has them.
    /// A record of the bundled catalogue (bundledStoreOrigin set) is a purchasable preview that
    /// cannot be acquired, its artwork addressed on the store.
    /// </summary>
    internal static LocalAssetLibraryEntry ToEntry(
        CatalogAssetRecord record,
        InRefAccountVaultSnapshot? snapshot,
        bool developerAccessible,
        LocalAssetMaterial? material = null,
        Uri? bundledStoreOrigin = null)
    {
        // A token offer needs a snapshot, so with a null snapshot there is none. The non-null
        // assertion on the snapshot in CanRequestOriginalDownload relies on this.
        InRefAccountVaultOffer? tokenOffer = FindTokenOffer(snapshot, record);
        // Owned by either the store flag or token ownership at this exact revision.
        bool owned = record.IsOwned || FindOwnership(snapshot, record) is not null;
        // Owned entries show as owned but not installed. Unowned ones are purchasable when bundled
        // or offered by the store or by tokens, and unavailable otherwise. Bundled entries get
        // absolute preview URLs on the store and cannot be acquired.
        return new LocalAssetLibraryEntry
        {
            AssetId = record.Id,
            AssetRevision = record.Revision,
            StoreAssetId = record.Id,
            StoreAssetRevision = record.Revision,
            StoreProviderId = ProviderId,
            PackId = record.PackId,
            Origin = LocalAssetLibraryOrigin.Store,
            Availability = owned
                ? LocalAssetLibraryAvailability.OwnedNotInstalled
                : bundledStoreOrigin is not null || record.Offer is not null || tokenOffer is not null
                    ? LocalAssetLibraryAvailability.Purchasable
                    : LocalAssetLibraryAvailability.Unavailable,
            ProviderId = ProviderId,
            ProviderDisplayName = ProviderDisplayName,
            Tags = record.Tags,
            RemotePreviewUrl = bundledStoreOrigin is null || record.PreviewUrl.Length == 0
                ? record.PreviewUrl
                : new Uri(bundledStoreOrigin, record.PreviewUrl).AbsoluteUri,
            OriginalFileName = record.OriginalFileName,
            MimeType = record.MimeType,
            OriginalFileSizeBytes = record.ByteSize,
            TokenPrice = tokenOffer?.PriceTokens ?? 0,
            TokenOfferId = tokenOffer?.Id ?? string.Empty,
            AccountTokenBalance = snapshot?.TokenBalance ?? 0,
            Title = record.Title,
            Description = record.Description,
            Author = record.Creator,
            LicenceLabel = record.LicenceLabel,
            OfferLabel = record.Offer?.FormattedPrice ?? string.Empty,
            Sale = record.Offer?.Sale!,
            IsOwned = owned,
            IsSubscriberIncluded = tokenOffer?.SubscriberIncluded ?? false,
            IsDeveloperAccessible = developerAccessible,
            // Owned, or a token offer with the original that the account balance covers; the
            // account server still decides the purchase and the download.
            CanRequestOriginalDownload = owned
                || tokenOffer is { IncludesOriginal: true } && snapshot!.TokenBalance >= tokenOffer.PriceTokens,
            UseMode = bundledStoreOrigin is null ? LocalAssetLibraryUseMode.Acquire : LocalAssetLibraryUseMode.Unavailable,
            Kind = record.Kind,
            Material = material!
        };
    }

    /// <summary>
    /// A catalogue pack as one Store product; its members carry its id as PackId and are counted by
    /// the kinds of those already read. A bundled pack is a purchasable preview like its members.
    /// </summary>
    private LocalAssetLibraryEntry ToPackEntry(AssetStorePack pack, bool bundled = false) => new()
    {
        AssetId = pack.Id,
        StoreAssetId = pack.Id,
        PackId = pack.Id,
        StoreProviderId = ProviderId,
        Origin = LocalAssetLibraryOrigin.Store,
        Availability = pack.IsOwned
            ? LocalAssetLibraryAvailability.OwnedNotInstalled
            : bundled || pack.OfferId.Length > 0 ? LocalAssetLibraryAvailability.Purchasable : LocalAssetLibraryAvailability.Unavailable,
        ProviderId = ProviderId,
        ProviderDisplayName = ProviderDisplayName,
        Title = pack.Title,
        Description = pack.Description,
        OfferLabel = pack.FormattedPrice,
        IsOwned = pack.IsOwned,
        IsDeveloperAccessible = _contentDevelopmentEnabled(),
        ItemCount = pack.MemberAssetIds.Count,
        ImageCount = CountMembers(pack, LocalAssetLibraryContentKind.Image),
        VideoCount = CountMembers(pack, LocalAssetLibraryContentKind.Video),
        ModelCount = CountMembers(pack, LocalAssetLibraryContentKind.Model),
        AudioCount = CountMembers(pack, LocalAssetLibraryContentKind.Audio),
        OtherItemCount = pack.MemberAssetIds.Count - CountMembers(pack, LocalAssetLibraryContentKind.Image,
            LocalAssetLibraryContentKind.Video, LocalAssetLibraryContentKind.Model, LocalAssetLibraryContentKind.Audio),
        UseMode = bundled ? LocalAssetLibraryUseMode.Unavailable : LocalAssetLibraryUseMode.Acquire,
        Kind = LocalAssetLibraryContentKind.AssetPack
    };

    /// <summary>
    /// Counts only members whose records are loaded. With 5 members where 2 are loaded images and 3
    /// are unknown, ImageCount is 2 and OtherItemCount is 5 − 2 = 3.
    /// </summary>
    private int CountMembers(AssetStorePack pack, params LocalAssetLibraryContentKind[] kinds) =>
        pack.MemberAssetIds.Count(id => _records.TryGetValue(id, out CatalogAssetRecord? member) && kinds.Contains(member.Kind));

    /// <summary>
    /// Null when there is no Vault client or the read fails. Cancellation and other exception types
    /// propagate.
    /// </summary>
    private async Task<InRefAccountVaultSnapshot?> TryGetVaultSnapshotAsync(CancellationToken cancellationToken)
    {
        if (_accountVault is null) return null;
        try
        {
            InRefAccountVaultSnapshot snapshot = await _accountVault.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
            // Stored for ResolveLibraryEntry, which does not fetch.
            _lastSnapshot = snapshot;
            return snapshot;
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or InvalidOperationException)
        {
            // Without the account the catalogue still shows, with no token offers or token ownership.
            return null;
        }
    }

    // Vault targets are matched case-sensitively, at the catalogue revision.
    private static InRefAccountVaultOffer? FindTokenOffer(InRefAccountVaultSnapshot? snapshot, CatalogAssetRecord record) =>
        snapshot?.Offers.FirstOrDefault(offer => offer.Active
            && offer.TargetKind == "asset"
            && string.Equals(offer.TargetId, record.Id, StringComparison.Ordinal)
            && offer.Revision == record.Revision);

    /// <summary>
    /// Only positive quantities count. Offers, by contrast, must be active and ignore quantity.
    /// </summary>
    private static InRefAccountVaultOwnership? FindOwnership(InRefAccountVaultSnapshot? snapshot, CatalogAssetRecord record) =>
        snapshot?.Ownership.FirstOrDefault(owned => owned.TargetKind == "asset"
            && string.Equals(owned.TargetId, record.Id, StringComparison.Ordinal)
            && owned.Revision == record.Revision
            && owned.Quantity > 0);

    /// <summary>
    /// Only exact lower-case names match. "Image" or "pack" returns false with the default kind.
    /// </summary>
    private static bool TryParseKind(string value, out LocalAssetLibraryContentKind kind)
    {
        switch (value)
        {
            case "image": kind = LocalAssetLibraryContentKind.Image; return true;
            case "video": kind = LocalAssetLibraryContentKind.Video; return true;
            case "model": kind = LocalAssetLibraryContentKind.Model; return true;
            case "font": kind = LocalAssetLibraryContentKind.Font; return true;
            case "brush": kind = LocalAssetLibraryContentKind.Brush; return true;
            case "audio": kind = LocalAssetLibraryContentKind.Audio; return true;
            case "material": kind = LocalAssetLibraryContentKind.Material; return true;
            default: kind = default; return false;
        }
    }

    /// <summary>
    /// AssetPack becomes "pack" and every other kind its lower-cased enum name, for example
    /// Material becomes "material".
    /// </summary>
    private static string KindName(LocalAssetLibraryContentKind kind) => kind switch
    {
        LocalAssetLibraryContentKind.AssetPack => "pack",
        _ => kind.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Returns the token or throws InvalidOperationException. The callback's message is used when
    /// it has one, otherwise a sign-in prompt.
    /// </summary>
    private string RequireAccessToken()
    {
        (bool success, string token, string message) = _accessToken();
        if (!success || string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "Sign in to buy and download Vault assets." : message);
        return token;
    }

    /// <summary>
    /// Used when no token callback is supplied; it relays the session coordinator's error on
    /// failure.
    /// </summary>
    private static (bool Success, string Token, string Message) DefaultAccessToken() =>
        AuthSessionCoordinator.TryGetFreshExternalAccessToken(out string token, out string error)
            ? (true, token, string.Empty)
            : (false, string.Empty, error);

    /// <summary>
    /// Opens the address with the shell's default handler and reports only whether starting it
    /// threw.
    /// </summary>
    private static bool OpenInBrowser(Uri uri)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            // The returned process handle is disposed at once; the browser is not waited on.
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// A failed result with an empty installed path.
    /// </summary>
    private static NetworkTestAssetAcquireResult Failed(string assetId, string message) =>
        new(false, assetId, string.Empty, message);

    /// <summary>
    /// Later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // An injected handler is left to its caller because of disposeHandler false.
        _http.Dispose();
        _transferGate.Dispose();
        // A Vault client passed in by the caller is left undisposed.
        if (_ownsAccountVault) _accountVault?.Dispose();
    }
}
