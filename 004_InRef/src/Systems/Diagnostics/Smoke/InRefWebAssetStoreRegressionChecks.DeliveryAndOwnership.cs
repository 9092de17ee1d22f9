/*
 * Holds the developer-access, delivery and account-ownership checks of
 * InRefWebAssetStoreRegressionChecks. Each check builds an InRefWebAssetStoreProvider or
 * InRefWebAssetStoreDelivery over in-process handlers and account-vault objects, changes their
 * state between calls, and asserts the resulting catalogue entries, installed files and recorded
 * requests with Require. Delivery results are judged by RefusedAsync and by comparing the SHA-256
 * of the installed file with that of Png. SignedIn and SignedOut are the sign-in delegates given
 * to providers. Each check prints its own PASS line only after all of its assertions hold.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Developer access, file-set and resumable delivery, and account ownership, each against the
/// in-process fixtures. Only a fixture's own answer ever makes an asset owned or authorised.
/// </summary>
public static partial class InRefWebAssetStoreRegressionChecks
{
    /// <summary>
    /// Sign-in result as (Success, Token, Message): not signed in, with no token.
    /// </summary>
    private static (bool Success, string Token, string Message) SignedOut() => (false, string.Empty, string.Empty);

    /// <summary>
    /// Signed in with a fixed token. AssertRetainedOwnershipAsync passes the same token to its own
    /// HTTP verification.
    /// </summary>
    private static (bool Success, string Token, string Message) SignedIn() => (true, "fixture-account-token-123", string.Empty);

    /// <summary>
    /// Always completes with a preparation that holds no result and a message naming the asset.
    /// </summary>
    private static Task<VaultAssetPreparation> RefuseDragAcquisition(LocalAssetLibraryEntry entry)
        => Task.FromResult(new VaultAssetPreparation(null!, $"The web store check cannot acquire {entry.AssetId}."));

    /// <summary>True when the delivery refused: a failed transfer or a failed verification.</summary>
    private static async Task<bool> RefusedAsync(Func<Task> action)
    {
        // Only InvalidDataException and HttpRequestException count as a refusal. Any other
        // exception escapes and fails the whole check, so an unexpected error is never taken for a
        // proper refusal.
        try
        {
            await action().ConfigureAwait(false);
            return false;
        }
        catch (Exception exception) when (exception is InvalidDataException or HttpRequestException)
        {
            return true;
        }
    }

    /// <summary>
    /// Dev access marks the catalogue but never stands for ownership: the original stays gated,
    /// nothing is sold, and without the flag no entry claims Dev access.
    /// </summary>
    private static void AssertDeveloperOriginalGate()
    {
        // Each call makes and disposes its own signed-out provider over the same temp folder. Only
        // the contentDevelopmentEnabled answer differs.
        IReadOnlyList<LocalAssetLibraryEntry> Browse(bool developer)
        {
            using var provider = new InRefWebAssetStoreProvider(
                StoreOrigin,
                Path.Combine(Path.GetTempPath(), "InRef-WebAssetStoreSmoke", "developer-gate"),
                new FixtureHandler(),
                SignedOut,
                contentDevelopmentEnabled: () => developer);
            // Blocks on the task because this check is synchronous.
            return provider.BrowseLibraryEntriesAsync().GetAwaiter().GetResult().Entries;
        }

        var developerEntries = Browse(developer: true);
        // Count > 0 is needed because All is true on an empty list, which would pass without
        // checking any entry.
        Require(developerEntries.Count > 0 && developerEntries.All(entry =>
                    entry.IsDeveloperAccessible &&
                    !entry.IsOwned &&
                    !entry.CanRequestOriginalDownload &&
                    !entry.IsOnSale &&
                    entry.AvailabilityLabel == "Dev access"),
            "Dev access granted ownership or original download, or still advertised a sale.");
        // The off case uses All alone, so an empty catalogue also passes here.
        Require(Browse(developer: false).All(entry => !entry.IsDeveloperAccessible),
            "A catalogue entry claimed Dev access while content development was off.");
        Console.WriteLine("PASS: Dev access gate: no ownership, no original download, no sale; off by default");
    }

    /// <summary>
    /// A ZIP file set with its inref-asset.json manifest installs through the same delivery call
    /// as a single file, verifies its original, and a repeated install reuses the verified copy.
    /// </summary>
    private static async Task AssertUnifiedFileSetDeliveryAsync(string root)
    {
        // The manifest's digest is lower-case hex SHA-256 of Png, alongside its byteSize, so the
        // installed original can be checked against both.
        var sha = Convert.ToHexString(SHA256.HashData(Png)).ToLowerInvariant();
        // One asset whose entry point is the file with id "original", stored and exported as
        // file-set.png.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            minimumReaderVersion = 1,
            format = "inref-asset-package",
            requiredFeatures = Array.Empty<string>(),
            packageId = "package-file-set",
            revision = 1,
            assets = new[]
            {
                new
                {
                    id = "ir-img-file-set",
                    revision = 1,
                    kind = "image",
                    entryPoint = "original",
                    files = new[] { "original" },
                    dependencies = Array.Empty<string>()
                }
            },
            files = new[]
            {
                new
                {
                    id = "original",
                    path = "file-set.png",
                    exportPath = "file-set.png",
                    role = "original",
                    mimeType = "image/png",
                    byteSize = Png.Length,
                    sha256 = sha
                }
            },
            licences = Array.Empty<object>()
        });
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, which finishes
        // the ZIP. ToArray is therefore taken only after the using block.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes) in new[] { ("inref-asset.json", manifest), ("file-set.png", Png) })
            {
                using var stream = archive.CreateEntry(name).Open();
                stream.Write(bytes);
            }
        }
        var package = zip.ToArray();
        // FileSetHandler answers with the package bytes.
        using var client = new HttpClient(new FileSetHandler(package));
        var delivery = new InRefWebAssetStoreDelivery(
            StoreOrigin, client, Path.Combine(root, "file-set"), () => "fixture-token");
        var asset = FileSetAsset("ir-img-file-set", LocalAssetLibraryContentKind.Image);
        var grant = FileSetGrant(package, "file-set.zip", false);
        // The installed file must be named after the manifest entry point and hash to Png.
        var installed = await delivery.DownloadAndInstallAsync(asset, grant, CancellationToken.None).ConfigureAwait(false);
        Require(
            Path.GetFileName(installed) == "file-set.png" &&
                SHA256.HashData(await File.ReadAllBytesAsync(installed).ConfigureAwait(false)).SequenceEqual(SHA256.HashData(Png)),
            "The file-set delivery did not install its verified original as the entry point.");
        // A second install with the same grant must return the same path.
        var again = await delivery.DownloadAndInstallAsync(asset, grant, CancellationToken.None).ConfigureAwait(false);
        Require(again == installed,
            "A repeated file-set delivery did not reuse the verified installed release.");
        Console.WriteLine("PASS: unified file-set delivery installs and reuses the verified original");
    }

    /// <summary>
    /// A transfer cut short never installs; a server that restarts, refuses the range or answers
    /// with a misplaced range still ends in the exact original, and a retry the server refuses
    /// (another grant) installs nothing until the server allows it.
    /// </summary>
    private static async Task AssertResumableFileDeliveryAsync(string root)
    {
        // Each mode gets its own library folder, so NothingInstalled sees only files from that
        // mode.
        foreach (var mode in new[] { "restart", "range-416", "invalid-range", "cross-grant" })
        {
            var library = Path.Combine(root, "resumable-" + mode);
            var handler = new FileSetHandler(Png, mode);
            using var client = new HttpClient(handler);
            var delivery = new InRefWebAssetStoreDelivery(StoreOrigin, client, library, () => "fixture-token");
            var asset = FileSetAsset("ir-img-resume-" + mode, LocalAssetLibraryContentKind.Image);
            var grant = FileSetGrant(Png, "resume.png");
            Task Install() => delivery.DownloadAndInstallAsync(asset, grant, CancellationToken.None);
            // A library folder that was never created also counts as nothing installed.
            bool NothingInstalled() => !Directory.Exists(library) ||
                !Directory.EnumerateFiles(library, "*.png", SearchOption.AllDirectories).Any();

            // The first attempt must be refused in every mode and leave no PNG behind.
            Require(await RefusedAsync(Install).ConfigureAwait(false) && NothingInstalled(),
                $"A truncated {mode} transfer was installed.");
            // In these two modes the handler still refuses a second attempt. That refusal must
            // also leave no file.
            if (mode is "range-416" or "cross-grant")
            {
                Require(await RefusedAsync(Install).ConfigureAwait(false) && NothingInstalled(),
                    $"A {mode} retry the server refused left an installed file.");
            }
            // With AllowRetry set, the next attempt must succeed. installed is set inside the
            // lambda so the hash check can read the file it returned.
            handler.AllowRetry = true;
            string installed = string.Empty;
            Require(!await RefusedAsync(async () => installed = await delivery
                        .DownloadAndInstallAsync(asset, grant, CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(false) &&
                    SHA256.HashData(await File.ReadAllBytesAsync(installed).ConfigureAwait(false)).SequenceEqual(SHA256.HashData(Png)),
                $"The {mode} retry did not install the exact verified original.");
        }
        Console.WriteLine("PASS: resumable delivery: truncation, restart, 416, misplaced range and refused retry");
    }

    /// <summary>
    /// What the account already owns stays visible and downloadable at its owned revision, even
    /// when the public listing moved on or dropped it; a grant whose digest disagrees installs
    /// nothing, and without ownership nothing downloads. No purchase is ever made.
    /// </summary>
    private static async Task AssertRetainedOwnershipAsync(string root)
    {
        // The catalogue handler, the HTTP client's handler and the account fixture all share this
        // state, so one flag changes every view of the account.
        var state = new RetainedFixtureState();
        var catalogue = new RetainedCatalogueFixture(state);
        // Each provider has its own root and managed root, so files from one scenario cannot
        // satisfy another's check.
        InRefWebAssetStoreProvider Provider(string name) => new(
            StoreOrigin,
            Path.Combine(root, name),
            catalogue,
            SignedIn,
            managedLibraryRoot: Path.Combine(root, name + "-managed"),
            accountVaultClient: new RetainedAccountFixture(state));
        using var http = new HttpClient(new RetainedCatalogueFixture(state));

        using (var provider = Provider("retained"))
        {
            await VerifyOwnedOriginalAsync(http, StoreOrigin, "fixture-account-token-123", "asset-retained", provider,
                "The retained-ownership fixture").ConfigureAwait(false);
            // Set after the listed asset is verified. The unlisted one must still verify through
            // ownership alone.
            state.PublicRemoved = true;
            await VerifyOwnedOriginalAsync(http, StoreOrigin, "fixture-account-token-123", "asset-unlisted", provider,
                "The unlisted retained-ownership fixture").ConfigureAwait(false);
            // The recorded authorisation target and the last grant must both carry revision 3 for
            // the unlisted asset.
            Require(state.AuthorizationTarget == "asset:asset-unlisted:3" && catalogue.LastGrantRevision == 3,
                "A retained original was not authorised and granted at its owned revision.");
        }

        using (var provider = Provider("retained-bad-digest"))
        {
            // Reset right after the acquire, so the scenarios that follow get matching digests
            // again.
            state.BadGrantDigest = true;
            await provider.BrowseLibraryEntriesAsync().ConfigureAwait(false);
            var result = await provider.AcquireAsync("asset-retained", false).ConfigureAwait(false);
            state.BadGrantDigest = false;
            // The failed acquire must leave no PNG anywhere under the managed root.
            Require(!result.Success && !Directory.EnumerateFiles(
                    provider.ManagedLibraryRoot, "*.png", SearchOption.AllDirectories).Any(),
                "A grant whose digest disagreed with the owned catalogue version was installed.");
        }

        using (var provider = Provider("retained-pack"))
        {
            // state.Mode changes what the account fixture reports. Under this value both the asset
            // and the pack must browse as owned, and the pack must keep its AssetPack kind.
            state.Mode = 1;
            var entries = (await provider.BrowseLibraryEntriesAsync().ConfigureAwait(false)).Entries;
            Require(entries.Any(entry => entry.AssetId == "asset-retained" && entry.IsOwned) &&
                    entries.Any(entry => entry.AssetId == "pack-retained" && entry.IsOwned &&
                        entry.Kind == LocalAssetLibraryContentKind.AssetPack),
                "An owned pack or its member lost its ownership marker.");
        }

        using (var provider = Provider("retained-none"))
        {
            // Under this value no entry may be owned, and acquiring the asset must fail.
            state.Mode = 2;
            var entries = (await provider.BrowseLibraryEntriesAsync().ConfigureAwait(false)).Entries;
            var result = await provider.AcquireAsync("asset-retained", false).ConfigureAwait(false);
            Require(!entries.Any(entry => entry.IsOwned) && !result.Success,
                "An account without ownership still saw or downloaded a retained original.");
        }
        Console.WriteLine("PASS: retained ownership: owned revision, unlisted asset, digest mismatch, pack, lapsed ownership");
    }

    /// <summary>
    /// The account snapshot maps onto catalogue entries only for the exact target (case-sensitive
    /// id, same revision, positive quantity), token offers carry their price and balance, and a
    /// later snapshot without the ownership takes it away again. Browsing never buys.
    /// </summary>
    private static async Task AssertOwnershipMappingAsync(string root)
    {
        // EntryAsync browses again on every call, so each entry reflects whatever Snapshot holds
        // at that moment.
        var vault = new OwnershipSnapshotFixture();
        using var provider = new InRefWebAssetStoreProvider(
            StoreOrigin,
            Path.Combine(root, "ownership-mapping"),
            new FixtureHandler(),
            SignedOut,
            managedLibraryRoot: Path.Combine(root, "ownership-mapping-managed"),
            accountVaultClient: vault);
        // Builds an ownership record in which only the target id, revision and quantity vary
        // between cases.
        InRefAccountVaultOwnership Owned(string id, int revision = 1, int quantity = 1) =>
            new("offer-" + id, "vault." + id, id, "asset", id, revision, true, quantity, DateTimeOffset.UtcNow);
        var modelOffer = new InRefAccountVaultOffer(
            "offer-token-model", "vault.asset-model.r1", "Model", string.Empty, 40, "asset", "asset-model", 1, false, true, true);
        async Task<LocalAssetLibraryEntry> EntryAsync(string id) =>
            (await provider.BrowseLibraryEntriesAsync().ConfigureAwait(false)).Entries.Single(entry => entry.AssetId == id);

        // A balance of 200 with one token offer for asset-model and ownership of asset-image at
        // revision 1.
        vault.Snapshot = new InRefAccountVaultSnapshot(200, [modelOffer], [Owned("asset-image")]);
        var image = await EntryAsync("asset-image").ConfigureAwait(false);
        var model = await EntryAsync("asset-model").ConfigureAwait(false);
        Require(
            image.IsOwned &&
                image.Availability == LocalAssetLibraryAvailability.OwnedNotInstalled &&
                image.CanRequestOriginalDownload &&
                !image.IsOnSale &&
                !model.IsOwned &&
                model.HasTokenOffer &&
                model.TokenPrice == 40 &&
                model.AccountTokenBalance == 200 &&
                model.Availability == LocalAssetLibraryAvailability.Purchasable,
            "Account ownership or a token offer did not map onto its catalogue entry.");

        // Each record differs from asset-image r1 x1 in one field: letter case, revision 2, or
        // quantity 0.
        foreach (var mismatch in new[] { Owned("ASSET-IMAGE"), Owned("asset-image", revision: 2), Owned("asset-image", quantity: 0) })
        {
            vault.Snapshot = new InRefAccountVaultSnapshot(200, [], [mismatch]);
            Require(!(await EntryAsync("asset-image").ConfigureAwait(false)).IsOwned,
                $"Ownership of {mismatch.TargetId} r{mismatch.Revision} x{mismatch.Quantity} was mapped onto asset-image r1.");
        }

        // An empty snapshot must remove the ownership that the earlier snapshots reported.
        vault.Snapshot = new InRefAccountVaultSnapshot(0, [], []);
        Require(!(await EntryAsync("asset-image").ConfigureAwait(false)).IsOwned,
            "Ownership outlived the account snapshot that reported it.");
        Console.WriteLine("PASS: ownership mapping: exact target, revision and quantity; token offers; no stale ownership");
    }

    /// <summary>
    /// Dev access reaches the board only when the account server authorises it: a refusal adds
    /// nothing and downloads nothing, an authorisation adds the verified original, and neither
    /// makes a purchase.
    /// </summary>
    private static async Task AssertDeveloperBoardAccessAsync(string root)
    {
        // Access starts refused, so the first insertion request tests the refusal path.
        var vault = new DeveloperVaultFixture { AllowAccess = false };
        var handler = new DeliveryFixtureHandler();
        using var provider = new InRefWebAssetStoreProvider(
            StoreOrigin,
            Path.Combine(root, "developer-board"),
            handler,
            SignedIn,
            checkoutCompletionGrace: TimeSpan.Zero,
            managedLibraryRoot: Path.Combine(root, "developer-board-managed"),
            accountVaultClient: vault,
            contentDevelopmentEnabled: () => true);
        // The bridge keeps the last insertion request in InsertedRequest, which the checks read.
        var bridge = new RecordingBoardBridge();
        var library = new LocalAssetLibraryViewModel(
            provider.ManagedLibraryRoot,
            bridge,
            initialKind: LocalAssetLibraryContentKind.Image,
            assetStoreProvider: provider);
        try
        {
            // Single throws when there is no matching store entry or more than one, which fails
            // the check.
            await library.RefreshAsync().ConfigureAwait(false);
            library.SelectedEntry = library.VisibleEntries.Single(entry =>
                entry.Origin == LocalAssetLibraryOrigin.Store &&
                entry.AssetId == DeliveryFixtureHandler.AssetId);
            Require(library.SelectedEntry.IsDeveloperAccessible && !library.SelectedEntry.IsOwned,
                "The Dev-access fixture entry was not marked for Dev access.");

            // Under refusal there must be no insertion, no redeemed download and no purchase
            // attempt.
            await library.RequestSelectedInsertionAsync().ConfigureAwait(false);
            Require(bridge.InsertedRequest is null && !handler.DownloadRedeemed && vault.PurchaseAttempts == 0,
                "Refused Dev access reached the board, a download or a purchase.");

            // The same selected entry is requested again once access is allowed. It must insert an
            // image whose source file exists, after at least one authorisation request and still
            // with no purchase.
            vault.AllowAccess = true;
            await library.RequestSelectedInsertionAsync().ConfigureAwait(false);
            Require(
                bridge.InsertedRequest is { ContentKind: LocalAssetLibraryContentKind.Image } inserted &&
                    File.Exists(inserted.SourcePath) &&
                    vault.AuthorizationRequests > 0 &&
                    vault.PurchaseAttempts == 0,
                "Authorised Dev access did not add the verified original to the board without a purchase.");
        }
        finally
        {
            // Disposed in finally, so it runs even when a Require throws.
            library.Dispose();
        }
        Console.WriteLine("PASS: Dev access board path: account-authorised, refusals add nothing, no purchase");
    }
}
