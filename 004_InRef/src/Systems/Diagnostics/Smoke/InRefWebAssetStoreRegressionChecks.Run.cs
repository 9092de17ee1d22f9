/*
 * Runs the web asset store provider through a fixed sequence of regression scenarios, each driven
 * by fixture HTTP handlers that answer the provider's requests and record what they saw. A unique
 * temporary root is created first and handed to every helper check, and the inline providers built
 * here keep their caches and managed libraries in separate subfolders of it. The scenarios run
 * strictly in order: anonymous browsing and paging, preview caching, drag payload gating, the
 * library view model, preview concurrency, then token, standard-only, case-mismatched and cash
 * acquisition, and finally the unauthorized fallback to the bundled catalogue. Each expectation is
 * checked through Require with a message naming the broken behaviour, and the temporary tree is
 * deleted in the outer finally block.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Verifies the real product-library store provider through its HTTP contract.
/// No external store, account, or file-system roots are touched.
/// </summary>
public static partial class InRefWebAssetStoreRegressionChecks
{
    /// <summary>
    /// Every step is awaited one after another, so the helper checks and inline scenarios never
    /// overlap and each sees only the files it writes under the shared root.
    /// </summary>
    public static async Task RunAsync()
    {
        // Both synchronous contract checks run before any directory exists, so a failure here
        // leaves nothing on disk to clean up.
        AssertSaleContract();
        AssertDeveloperOriginalGate();

        // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder
        // under the system temp path, so leftover files from another run cannot be picked up as
        // cached data.
        var root = Path.Combine(
            Path.GetTempPath(),
            "InRef-WebAssetStoreSmoke",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);

        try
        {
            // The helper checks run before the inline scenarios and each receives the shared root;
            // the first one that fails ends the run before anything below executes.
            await AssertDownloadedImageCatalogueIdentityAsync(root).ConfigureAwait(false);
            await AssertUnifiedFileSetDeliveryAsync(root).ConfigureAwait(false);
            await AssertAuthoredPackageIfConfiguredAsync(root).ConfigureAwait(false);
            await AssertResumableFileDeliveryAsync(root).ConfigureAwait(false);
            await AssertRetainedOwnershipAsync(root).ConfigureAwait(false);
            await AssertLiveRetainedOwnershipIfConfiguredAsync(root).ConfigureAwait(false);
            await AssertOwnershipMappingAsync(root).ConfigureAwait(false);
            // The Func<Task> overload of Task.Run unwraps the helper's task, so this await waits
            // for the board-access check itself to finish, not merely for it to start on a pool
            // thread.
            await Task.Run(() => AssertDeveloperBoardAccessAsync(root)).ConfigureAwait(false);

            // FixtureHandler answers the provider's HTTP requests and counts preview downloads;
            // that counter is read twice below, expected at zero after browsing and at one after
            // an explicit preview request.
            var handler = new FixtureHandler();
            using var provider = new InRefWebAssetStoreProvider(
                StoreOrigin,
                root,
                handler,
                managedLibraryRoot: Path.Combine(root, "preview-managed"));

            // Browsing fetches metadata only: the first page must yield three entries while the
            // preview counter stays at zero, showing that no artwork is downloaded during a
            // refresh.
            var browse = await provider.BrowseLibraryEntriesAsync().ConfigureAwait(false);
            Require(
                browse.Entries.Count == 3 && handler.PreviewRequestCount == 0,
                "The desktop refresh did not stop after one metadata-only Vault page.");

            // The next page is addressed by an explicit cursor and a limit of 2 rather than by a
            // value read from the first page's result.
            var nextPage = await provider.BrowseLibraryEntriesPageAsync(
                new AssetStoreCatalogQuery
                {
                    Cursor = "2",
                    Limit = 2
                }).ConfigureAwait(false);
            // Entries from both pages are merged and deduplicated by AssetId ignoring case, so an
            // id returned on both pages counts once; the total of six therefore means six distinct
            // assets and packs across the two responses.
            var entries = browse.Entries.Concat(nextPage.Entries)
                .DistinctBy(entry => entry.AssetId, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            Require(entries.Length == 6, "Two cursor pages did not map five assets and one pack.");
            Require(entries.Count(entry =>
                    entry.Origin == LocalAssetLibraryOrigin.Store) == 6,
                "A browser catalogue item lost its Store origin.");
            // This provider is built without the account-token argument the delivery providers
            // receive further down, and every entry it maps must stay unowned.
            Require(entries.All(entry => !entry.IsOwned),
                "An unauthenticated catalogue entry was marked as account-owned.");

            // A second provider with a new handler and its own empty folders has not browsed
            // anything, yet must resolve a known id with Store origin and a positive revision; an
            // unknown id must come back as null.
            using (var coldProvider = new InRefWebAssetStoreProvider(
                StoreOrigin,
                Path.Combine(root, "cold-cart-resolver"),
                new FixtureHandler(),
                managedLibraryRoot: Path.Combine(root, "cold-cart-managed")))
            {
                var persistedTarget = coldProvider.ResolveLibraryEntry("asset-basalt-fracture");
                Require(
                    persistedTarget is not null &&
                    persistedTarget.AssetId == "asset-basalt-fracture" &&
                    persistedTarget.ProviderId == "inref-web-store" &&
                    persistedTarget.Origin == LocalAssetLibraryOrigin.Store &&
                    persistedTarget.AssetRevision > 0 &&
                    coldProvider.ResolveLibraryEntry("missing-restored-cart-target") is null,
                    "A cold provider could not resolve a persisted off-page cart target from the packaged catalogue.");
            }

            // First picks the earliest pack in the merged list and expects its ItemCount to be 5,
            // matching the five non-pack entries across the two pages.
            Require(entries.First(entry =>
                        entry.Kind == LocalAssetLibraryContentKind.AssetPack)
                    .ItemCount == 5,
                "The paged browser pack total did not reach the desktop pack tile.");
            // Single throws when the merged pages hold zero or several images, which ends the run
            // with an exception instead of one of the messages in this method.
            var imageEntry = entries.Single(entry =>
                entry.Kind == LocalAssetLibraryContentKind.Image);
            // The image must carry only a remote preview URL, no local file, plus the server's
            // offer: £3 now against a regular £4 is a £1 cut, a quarter of £4, which matches the
            // "-25%" label and the summary text.
            Require(
                string.IsNullOrWhiteSpace(imageEntry.PreviewFilePath) &&
                string.Equals(
                    imageEntry.RemotePreviewUrl,
                    "https://store.inref.test/catalog/preview.png",
                    StringComparison.Ordinal) &&
                imageEntry.OfferLabel == "£3" &&
                imageEntry.IsOnSale &&
                imageEntry.SaleDiscountLabel == "-25%" &&
                imageEntry.Sale?.FormattedRegularPrice == "£4" &&
                imageEntry.SaleSummary == "Fixture Sale · 25% off" &&
                imageEntry.SaleAccessibilityLabel.Contains(
                    "now £3, normally £4", StringComparison.Ordinal),
                "The browser artwork or server-authored offer did not reach the desktop tile.");
            // Being shown with an offer does not make the image usable: purchasable and unowned,
            // it cannot be inserted, has no file path and is not acquirable through this provider.
            Require(!imageEntry.CanRequestInsertion &&
                    imageEntry.Availability == LocalAssetLibraryAvailability.Purchasable &&
                    imageEntry.UseMode == LocalAssetLibraryUseMode.Unavailable &&
                    string.IsNullOrWhiteSpace(imageEntry.FilePath) &&
                    !provider.CanAcquire(imageEntry.AssetId),
                "An unowned preview-only store image was incorrectly made available to the board.");

            // Asking for the preview path is what triggers the download: the counter moves from
            // zero to exactly one and the returned path must exist on disk.
            var previewFile = await provider.ResolvePreviewFilePathAsync(imageEntry.AssetId).ConfigureAwait(false);
            Require(File.Exists(previewFile) && handler.PreviewRequestCount == 1,
                "The selected remote preview was not cached exactly when requested.");
            // The entry claims Available and InsertOnBoard and points at a real cached file, so
            // refusal here has to come from its Store origin and unowned state rather than from
            // those flags.
            Require(!LocalAssetLibraryWindow.TryCreateBoardAssetDragData(
                        new LocalAssetLibraryEntry
                        {
                            AssetId = "asset-unowned-preview",
                            ProviderId = "inref-web-store",
                            Origin = LocalAssetLibraryOrigin.Store,
                            Availability = LocalAssetLibraryAvailability.Available,
                            UseMode = LocalAssetLibraryUseMode.InsertOnBoard,
                            Kind = LocalAssetLibraryContentKind.Image,
                            FilePath = previewFile,
                            PreviewFilePath = previewFile,
                            Title = "Unowned preview"
                        },
                        out var unownedDragData,
                        RefuseDragAcquisition),
                "An unowned store preview produced a board-drag payload.");

            // Two local media kinds go through the same drag check, video with an unspecified
            // audio role and audio with the Music role, so both the kind and the role must survive
            // the payload round trip.
            foreach (var mediaCase in new[]
                     {
                         (Kind: LocalAssetLibraryContentKind.Video,
                          Extension: ".mp4",
                          Role: LocalAssetLibraryAudioRole.Unspecified),
                         (Kind: LocalAssetLibraryContentKind.Audio,
                          Extension: ".wav",
                          Role: LocalAssetLibraryAudioRole.Music)
                     })
            {
                // The path is built under the temp root but never created, so the check below
                // confirms that building a drag payload for local media does not need the file to
                // exist.
                var missingReference = Path.Combine(
                    root,
                    "missing-drag" + mediaCase.Extension);
                var entry = new LocalAssetLibraryEntry
                {
                    AssetId = "local-drag" + mediaCase.Extension,
                    Origin = LocalAssetLibraryOrigin.LocalFile,
                    Availability = LocalAssetLibraryAvailability.Installed,
                    UseMode = LocalAssetLibraryUseMode.InsertOnBoard,
                    Kind = mediaCase.Kind,
                    FilePath = missingReference,
                    AudioRole = mediaCase.Role,
                    Title = "Local media drag"
                };
                // Declared outside the try so the finally block can release the payload, and
                // initialised to null for the case where the condition stops before the drag call
                // runs.
                DataObject? mediaDragData = null;

                try
                {
                    // The condition short-circuits in order: the file must be absent, the payload
                    // created and resolvable through the registry, its request must carry the
                    // case's kind and role, and the drop router must not ask for material target
                    // evaluation.
                    Require(!File.Exists(missingReference) &&
                            LocalAssetLibraryWindow.TryCreateBoardAssetDragData(
                                entry,
                                out mediaDragData,
                                RefuseDragAcquisition) &&
                            mediaDragData is not null &&
                            VaultDragPayloadRegistry.TryResolve(
                                    mediaDragData,
                                    out var mediaRequest) &&
                            mediaRequest?.ContentKind == mediaCase.Kind &&
                            mediaRequest.AudioRole == mediaCase.Role &&
                            !VaultBoardDropRouter.RequiresMaterialTargetEvaluation(
                                mediaDragData),
                        $"A local {mediaCase.Kind} did not produce a cheap trusted board-drag payload.");
                }
                finally
                {
                    // Release sits in finally so a registered payload is handed back whether or
                    // not the check passes.
                    VaultDragPayloadRegistry.Release(mediaDragData);
                }
            }

            // The lower-level BrowseAsync receives kind, search text and limit directly; a brush
            // search for "cloud" must return exactly one brush, on sale at 25% in the fixture
            // campaign, plus one pack.
            var brushPage = await provider.BrowseAsync(new AssetStoreCatalogQuery
            {
                Kind = LocalAssetLibraryContentKind.Brush,
                SearchText = "cloud",
                Limit = 40
            }).ConfigureAwait(false);
            Require(brushPage.Assets.Count == 1 &&
                    brushPage.Assets[0].Kind == LocalAssetLibraryContentKind.Brush &&
                    brushPage.Assets[0].Sale is { DiscountPercent: 25, CampaignId: "fixture-sale" } &&
                    brushPage.Packs.Count == 1,
                "The provider-neutral browse contract lost the browser API query or pack mapping.");

            // The view model gets the same provider and its managed root, together with a
            // recording bridge whose InsertedRequest shows whether any insertion reached the board
            // side.
            var previewBoardBridge = new RecordingBoardBridge();
            var previewLibrary = new LocalAssetLibraryViewModel(
                provider.ManagedLibraryRoot,
                previewBoardBridge,
                initialKind: LocalAssetLibraryContentKind.Image,
                assetStoreProvider: provider);
            try
            {
                // Refresh loads the first page; ensuring the preview of the image tile is then
                // expected to pull in the next cursor page, taking Store entries in DetailEntries
                // from three to six.
                await previewLibrary.RefreshAsync().ConfigureAwait(false);
                var previewTile = previewLibrary.VisibleTiles.Single(tile =>
                    tile.Entry.Origin == LocalAssetLibraryOrigin.Store &&
                    tile.Entry.AssetId == "asset-image");
                await previewLibrary.EnsureTilePreviewAsync(previewTile)
                    .ConfigureAwait(false);
                Require(previewLibrary.DetailEntries.Count(entry =>
                        entry.Origin == LocalAssetLibraryOrigin.Store) == 6,
                    "Reaching the gallery tail did not append exactly the next cursor page.");
                // Selecting the unowned image and requesting insertion must leave the bridge
                // untouched; InsertedRequest staying null shows the request never reached the
                // importer.
                previewLibrary.SelectedEntry = previewLibrary.VisibleEntries.Single(entry =>
                    entry.Origin == LocalAssetLibraryOrigin.Store &&
                    entry.AssetId == "asset-image");
                await previewLibrary.RequestSelectedInsertionAsync()
                    .ConfigureAwait(false);
                Require(previewBoardBridge.InsertedRequest is null,
                    "An unowned catalogue preview was handed to the active board importer.");
            }
            finally
            {
                // Disposed here before the same variable is reused for the delivery scenario's
                // view model.
                previewLibrary.Dispose();
            }

            // A separate provider and handler measure overlap: the handler records how many
            // preview requests are in flight at the same moment.
            var concurrencyHandler = new PreviewConcurrencyHandler();
            var concurrencyProvider = new InRefWebAssetStoreProvider(
                StoreOrigin,
                Path.Combine(root, "preview-concurrency"),
                concurrencyHandler);
            try
            {
                // One page of up to 40 entries supplies the images whose previews are then
                // requested all at once through Task.WhenAll.
                var concurrencyBrowse = await concurrencyProvider
                    .BrowseLibraryEntriesPageAsync(new AssetStoreCatalogQuery { Limit = 40 })
                    .ConfigureAwait(false);
                await Task.WhenAll(concurrencyBrowse.Entries
                    .Where(entry => entry.Kind == LocalAssetLibraryContentKind.Image)
                    .Select(entry =>
                        concurrencyProvider.ResolvePreviewFilePathAsync(entry.AssetId)))
                    .ConfigureAwait(false);
                // Eight preview requests in total must be made with at most four in flight; the
                // lower bound of 2 shows the requests did overlap, so the limit was actually
                // exercised rather than met by downloads running one at a time.
                Require(concurrencyHandler.PreviewRequestCount == 8 &&
                        concurrencyHandler.MaximumConcurrentPreviewRequests is >= 2 and <= 4,
                    "On-demand Vault preview downloads did not respect the four-request concurrency bound.");
            }
            finally
            {
                concurrencyProvider.Dispose();
            }

            // The delivery scenario wires two fixture handlers, one for the account vault's wallet
            // purchases and one for grants and downloads; both record flags that the checks after
            // acquisition read.
            var accountHandler = new AccountVaultFixtureHandler(true, true);
            bool checkoutOpened;
            var deliveryHandler = new DeliveryFixtureHandler(
                activateCashEntitlementAfterCheckout: false,
                openCheckout: () =>
                {
                    checkoutOpened = true;
                    return true;
                });
            // checkoutOpened must be definitely assigned before it is read below; the two lambdas
            // only write it, and either one setting it to true fails the token check, because a
            // token purchase must not open cash checkout.
            checkoutOpened = false;
            // The token getter always reports success with the same fixture token, so the account
            // client sends authenticated requests, which the account handler later confirms it
            // saw.
            using var accountVaultClient = new InRefAccountVaultClient(
                AccountOrigin,
                () => (true, "fixture-account-token-123", string.Empty),
                accountHandler);
            // Checkout grace is zero and at most two originals transfer at once; website
            // authority, sample ledger and live ledger validation all return true while content
            // development returns false, and with these settings the asset must surface as a token
            // offer.
            using var deliveryProvider = new InRefWebAssetStoreProvider(
                StoreOrigin,
                Path.Combine(root, "delivery"),
                deliveryHandler,
                () =>
                {
                    return (true, "fixture-account-token-123", string.Empty);
                },
                openWebsiteCheckout: uri =>
                {
                    checkoutOpened = true;
                    return true;
                },
                checkoutCompletionGrace: TimeSpan.Zero,
                maximumConcurrentOriginalTransfers: 2,
                managedLibraryRoot: Path.Combine(root, "managed"),
                accountVaultClient: accountVaultClient,
                websiteTransactionAuthority: () => true,
                sampleAccountLedger: () => true,
                liveLedgerValidationEnabled: () => true,
                contentDevelopmentEnabled: () => false);

            var browsedDelivery = await deliveryProvider.BrowseLibraryEntriesAsync().ConfigureAwait(false);
            var tokenOfferEntry = browsedDelivery.Entries.Single(entry =>
                entry.AssetId == "asset-delivery");
            // A price of 125 against a balance of 500 leaves 375 tokens after purchase, and the
            // entry must be acquirable, downloadable as an original and insertable while still
            // unowned.
            Require(
                tokenOfferEntry.UseMode == LocalAssetLibraryUseMode.Acquire &&
                !tokenOfferEntry.IsOwned &&
                tokenOfferEntry.Availability == LocalAssetLibraryAvailability.Purchasable &&
                tokenOfferEntry.HasTokenOffer &&
                tokenOfferEntry.TokenPrice == 125 &&
                tokenOfferEntry.AccountTokenBalance == 500 &&
                tokenOfferEntry.CanRequestOriginalDownload &&
                tokenOfferEntry.CanRequestInsertion &&
                deliveryProvider.CanAcquire(tokenOfferEntry.AssetId),
                "An account-backed token offer did not become an actionable desktop acquisition.");

            // Acquisition runs the token path end to end; Success alone is not taken as proof, so
            // the destination file is checked to exist as well.
            var acquired = await deliveryProvider.AcquireAsync(tokenOfferEntry.AssetId).ConfigureAwait(false);
            Require(acquired.Success && File.Exists(acquired.DestinationPath),
                "The website purchase did not install its verified original in the managed library.");
            // Comparing the SHA-256 digests of the installed file and the Png fixture bytes
            // confirms the content was written unchanged, byte for byte.
            Require(
                SHA256.HashData(await File.ReadAllBytesAsync(acquired.DestinationPath).ConfigureAwait(false))
                    .SequenceEqual(SHA256.HashData(Png)),
                "The installed website original changed after grant verification.");
            Require(
                !checkoutOpened &&
                deliveryHandler.SawAuthenticatedRequest &&
                deliveryHandler.DownloadRedeemed,
                "The token acquisition opened cash checkout or skipped bearer grant issuance/private redemption.");
            // The account handler must have seen both a denied and an allowed original
            // authorization, and the delivery grant must name revision 3 of "asset-delivery" as an
            // original of kind "asset".
            Require(
                accountHandler.SawAuthenticatedRequest &&
                accountHandler.PurchaseCreated &&
                accountHandler.SawOriginalAuthorizationDenied &&
                accountHandler.SawOriginalAuthorizationAllowed &&
                deliveryHandler.RequestedRevision == 3 &&
                deliveryHandler.RequestedOriginal &&
                deliveryHandler.RequestedTargetKind == "asset" &&
                deliveryHandler.RequestedTargetId == "asset-delivery",
                "The desktop path skipped account wallet purchase or the exact server-authorized original grant request.");
            // The purchased id must now appear among the provider's entitlement ids.
            var activeEntitlements = await deliveryProvider.GetEntitlementIdsAsync().ConfigureAwait(false);
            Require(activeEntitlements.Contains("asset-delivery"),
                "The completed website purchase was not retained as an active desktop entitlement.");

            // A new view model over the delivery provider checks the other side of the gate: once
            // owned, the refreshed tile is marked owned and insertion reaches the board.
            var boardBridge = new RecordingBoardBridge();
            previewLibrary = new LocalAssetLibraryViewModel(
                deliveryProvider.ManagedLibraryRoot,
                boardBridge,
                initialKind: LocalAssetLibraryContentKind.Image,
                assetStoreProvider: deliveryProvider);
            try
            {
                await previewLibrary.RefreshAsync().ConfigureAwait(false);
                previewLibrary.SelectedEntry = previewLibrary.VisibleEntries.Single(entry =>
                    entry.Origin == LocalAssetLibraryOrigin.Store &&
                    entry.AssetId == "asset-delivery");
                Require(previewLibrary.SelectedEntry.IsOwned,
                    "A completed account purchase did not update the refreshed store tile's ownership marker.");
                await previewLibrary.RequestSelectedInsertionAsync().ConfigureAwait(false);
                var inserted = boardBridge.InsertedRequest;
                // Insertion hands the installed original to the board as a media file for an image.
                Require(
                    inserted is not null &&
                    inserted.Operation == LocalAssetLibraryInsertOperation.AddMediaFile &&
                    inserted.ContentKind == LocalAssetLibraryContentKind.Image &&
                    File.Exists(inserted.SourcePath),
                    "The verified website original was installed but not handed to the active board importer.");
                // The status message must report the board addition, matched without regard to
                // case.
                Require(
                    previewLibrary.StatusText.Contains("Added to the current board", StringComparison.OrdinalIgnoreCase),
                    "The Asset Library did not report completion of the download-to-board path.");
            }
            finally
            {
                previewLibrary.Dispose();
            }

            // False for activateCashEntitlementAfterCheckout and a checkout callback that throws
            // mean any attempt to open cash checkout surfaces as an exception, while the sample
            // ledger switch is off for this provider.
            var standardDeliveryHandler = new DeliveryFixtureHandler(false);
            var standardAccountHandler = new AccountVaultFixtureHandler(true, false);
            using var standardAccountClient = new InRefAccountVaultClient(
                AccountOrigin,
                () => (true, "fixture-account-token-123", string.Empty),
                standardAccountHandler);
            using var standardOnlyProvider = new InRefWebAssetStoreProvider(
                StoreOrigin,
                Path.Combine(root, "standard-delivery"),
                standardDeliveryHandler,
                () => (true, "fixture-account-token-123", string.Empty),
                uri =>
                {
                    throw new InvalidOperationException(
                        "Standard-only tokens must not open cash checkout.");
                },
                TimeSpan.Zero,
                maximumConcurrentOriginalTransfers: 1,
                managedLibraryRoot: Path.Combine(root, "standard-managed"),
                accountVaultClient: standardAccountClient,
                websiteTransactionAuthority: () => true,
                sampleAccountLedger: () => false,
                liveLedgerValidationEnabled: () => true,
                contentDevelopmentEnabled: () => false);
            var standardBrowse = await standardOnlyProvider.BrowseLibraryEntriesAsync().ConfigureAwait(false);
            var standardEntry = standardBrowse.Entries.Single(entry =>
                entry.AssetId == "asset-delivery");
            var standardAcquire = await standardOnlyProvider.AcquireAsync(standardEntry.AssetId).ConfigureAwait(false);
            // Acquisition must fail with a message saying no tokens were charged, create no wallet
            // purchase and never ask delivery for a target, so RequestedTargetId stays empty.
            Require(
                !standardAcquire.Success &&
                standardAcquire.Message.Contains("No tokens were charged", StringComparison.Ordinal) &&
                !standardAccountHandler.PurchaseCreated &&
                string.IsNullOrEmpty(standardDeliveryHandler.RequestedTargetId),
                "A standard-only token offer was charged or forwarded into the original-only Web delivery path.");

            // The account offer is given the upper-cased asset id, so it differs from the
            // catalogue id only by case.
            var mismatchedCaseAccountHandler = new AccountVaultFixtureHandler(
                true,
                true,
                offerTargetId: tokenOfferEntry.AssetId.ToUpperInvariant());
            using var mismatchedCaseAccountClient = new InRefAccountVaultClient(
                AccountOrigin,
                () => (true, "fixture-account-token-123", string.Empty),
                mismatchedCaseAccountHandler);
            // Only browsing runs against this provider; no acquisition is attempted.
            using var mismatchedCaseProvider = new InRefWebAssetStoreProvider(
                StoreOrigin,
                Path.Combine(root, "mismatched-case-delivery"),
                new DeliveryFixtureHandler(false),
                () => (true, "fixture-account-token-123", string.Empty),
                checkoutCompletionGrace: TimeSpan.Zero,
                maximumConcurrentOriginalTransfers: 1,
                managedLibraryRoot: Path.Combine(root, "mismatched-case-managed"),
                accountVaultClient: mismatchedCaseAccountClient,
                websiteTransactionAuthority: () => false,
                sampleAccountLedger: () => false,
                liveLedgerValidationEnabled: () => true,
                contentDevelopmentEnabled: () => false);
            var mismatchedCaseBrowse = await mismatchedCaseProvider.BrowseLibraryEntriesAsync().ConfigureAwait(false);
            // Offer matching is case-sensitive: the upper-cased target must not attach a token
            // offer to "asset-delivery", and browsing alone must not create a purchase, unlike the
            // case-insensitive merge of catalogue pages above.
            Require(
                !mismatchedCaseBrowse.Entries.Single(entry =>
                    entry.AssetId == "asset-delivery").HasTokenOffer &&
                !mismatchedCaseAccountHandler.PurchaseCreated,
                "A differently-cased account offer was attached to a case-sensitive Vault target.");

            // True for activateCashEntitlementAfterCheckout lets the cash path end in an active
            // entitlement, and with the account handler's first flag false the entry must show no
            // token offer.
            var cashDeliveryHandler = new DeliveryFixtureHandler(true);
            var cashAccountHandler = new AccountVaultFixtureHandler(false, true);
            bool cashCheckoutOpened;
            // Assigned before use so the later read of cashCheckoutOpened is definitely assigned;
            // only the checkout lambda sets it to true.
            cashCheckoutOpened = false;
            using var cashAccountClient = new InRefAccountVaultClient(
                AccountOrigin,
                () => (true, "fixture-account-token-123", string.Empty),
                cashAccountHandler);
            // With website authority, sample ledger and live ledger validation all off,
            // acquisition is expected to go through the checkout callback, which records that it
            // was opened.
            using var cashOnlyProvider = new InRefWebAssetStoreProvider(
                StoreOrigin,
                Path.Combine(root, "cash-delivery"),
                cashDeliveryHandler,
                () => (true, "fixture-account-token-123", string.Empty),
                uri =>
                {
                    cashCheckoutOpened = true;
                    return true;
                },
                TimeSpan.Zero,
                maximumConcurrentOriginalTransfers: 2,
                managedLibraryRoot: Path.Combine(root, "cash-managed"),
                accountVaultClient: cashAccountClient,
                websiteTransactionAuthority: () => false,
                sampleAccountLedger: () => false,
                liveLedgerValidationEnabled: () => false,
                contentDevelopmentEnabled: () => false);
            var cashBrowse = await cashOnlyProvider.BrowseLibraryEntriesAsync().ConfigureAwait(false);
            var cashEntry = cashBrowse.Entries.Single(entry => entry.AssetId == "asset-delivery");
            Require(
                !cashEntry.HasTokenOffer &&
                cashOnlyProvider.CanAcquire(cashEntry.AssetId),
                "A cash-only Vault offer was not available through the authenticated desktop provider.");
            var cashAcquire = await cashOnlyProvider.AcquireAsync(cashEntry.AssetId).ConfigureAwait(false);
            // Success requires checkout to be opened and created, the grant to name revision 3 as
            // an original, and no wallet purchase, so the cash route leaves the account ledger
            // untouched.
            Require(
                cashAcquire.Success &&
                cashCheckoutOpened &&
                cashDeliveryHandler.CheckoutCreated &&
                cashDeliveryHandler.RequestedRevision == 3 &&
                cashDeliveryHandler.RequestedOriginal &&
                !cashAccountHandler.PurchaseCreated,
                "The cash checkout entitlement was not polled from Web and delivered under server authorization.");

            // A provider whose handler refuses authorization, built with no other options,
            // exercises the fallback to the catalogue file shipped with the app.
            using var privateProvider = new InRefWebAssetStoreProvider(
                StoreOrigin,
                Path.Combine(root, "private"),
                new UnauthorizedHandler());
            var privateFallback = await privateProvider.BrowseLibraryEntriesAsync().ConfigureAwait(false);
            // The expected counts come from the bundled catalogue JSON in the app's base
            // directory, so the check follows that file's contents rather than fixed numbers.
            var bundledResult = await File.ReadAllTextAsync(Path.Combine(
                AppContext.BaseDirectory,
                "Assets",
                "Store",
                "browser-catalog.v1.json")).ConfigureAwait(false);
            using var bundled = JsonDocument.Parse(bundledResult);
            var bundledItemCount = bundled.RootElement.GetProperty("items").GetArrayLength();
            var bundledPackCount = bundled.RootElement.GetProperty("packs").GetArrayLength();
            // Every item and pack in the file must map to one entry: entries equal items plus
            // packs, and pack entries equal the length of the packs array.
            Require(
                privateFallback.Entries.Count == bundledItemCount + bundledPackCount &&
                privateFallback.Entries.Count(entry =>
                    entry.Kind == LocalAssetLibraryContentKind.AssetPack) == bundledPackCount,
                "The private Sites gate did not fall back to the complete browser catalogue snapshot.");
            // Children are found by PackId, ignoring case, among non-pack entries, and the pack
            // must report ItemCount and OtherItemCount of 9 with exactly nine children present.
            var fantasyPack = privateFallback.Entries.Single(entry =>
                entry.AssetId == "pack-fantasy-wood-stone");
            var fantasyChildren = privateFallback.Entries.Where(entry =>
                entry.Kind != LocalAssetLibraryContentKind.AssetPack &&
                string.Equals(entry.PackId, fantasyPack.AssetId, StringComparison.OrdinalIgnoreCase)).ToArray();
            // GetLeftPart(UriPartial.Authority) keeps scheme, host and port, so each child's
            // preview must come from the store's own origin, and no child may carry a material, a
            // local file or an insert operation.
            Require(
                fantasyPack.ItemCount == 9 &&
                fantasyPack.OtherItemCount == 9 &&
                fantasyChildren.Length == 9 &&
                fantasyChildren.All(entry => entry.Material is null) &&
                fantasyChildren.All(entry =>
                    entry.Availability == LocalAssetLibraryAvailability.Purchasable &&
                    entry.UseMode == LocalAssetLibraryUseMode.Unavailable &&
                    entry.SuggestedInsertOperation == LocalAssetLibraryInsertOperation.None &&
                    !entry.CanRequestInsertion &&
                    string.IsNullOrEmpty(entry.FilePath) &&
                    string.IsNullOrEmpty(entry.PreviewFilePath) &&
                    new Uri(entry.RemotePreviewUrl).GetLeftPart(UriPartial.Authority) ==
                        StoreOrigin.GetLeftPart(UriPartial.Authority)),
                "The metadata-only Hand Painted Fantasy Starter pack did not retain nine ownership-gated remote previews without bundled maps.");
            // The fallback result's message must name the bundled catalogue, compared without
            // regard to case, so the status can be told apart from a live read.
            Require(privateFallback.Message.Contains(
                        "bundled browser catalogue",
                        StringComparison.OrdinalIgnoreCase),
                "The UI status did not distinguish bundled catalogue parity from a live API read.");
            // new Uri(StoreOrigin, "/catalog/") resolves the leading slash from the origin's root;
            // at least one preview must sit under that path while no entry has a local preview
            // file.
            Require(privateFallback.Entries.All(entry =>
                        string.IsNullOrEmpty(entry.PreviewFilePath)) &&
                    privateFallback.Entries.Any(entry =>
                        entry.RemotePreviewUrl.StartsWith(
                            new Uri(StoreOrigin, "/catalog/").AbsoluteUri,
                            StringComparison.Ordinal)),
                "The metadata-only browser catalogue did not use lazy same-origin server artwork.");
            // Exactly four entries may be on sale, each named id with its own discount label: 50,
            // 30, 20 and 40 percent.
            var saleEntries = privateFallback.Entries.Where(entry => entry.IsOnSale).ToArray();
            Require(saleEntries.Length == 4 &&
                    saleEntries.Any(entry =>
                        entry.AssetId == "asset-armoured-front-quarter" &&
                        entry.SaleDiscountLabel == "-50%") &&
                    saleEntries.Any(entry =>
                        entry.AssetId == "asset-deck-hardware" &&
                        entry.SaleDiscountLabel == "-30%") &&
                    saleEntries.Any(entry =>
                        entry.AssetId == "asset-dry-meadow-backlight" &&
                        entry.SaleDiscountLabel == "-20%") &&
                    saleEntries.Any(entry =>
                        entry.AssetId == "asset-basalt-fracture" &&
                        entry.SaleDiscountLabel == "-40%"),
                "The bundled Vault catalogue did not retain its four authoritative Summer Studio sale offers.");
        }
        finally
        {
            // Cleanup ignores IO and access errors so a locked file cannot replace an earlier
            // check's exception or fail a run that passed; any other exception type still
            // propagates.
            try
            {
                if (Directory.Exists(root))
                    Directory.Delete(root, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
