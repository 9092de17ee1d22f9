using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>Exercises the native Store contract against the real web harness.</summary>
public static partial class InRefWebAssetStoreRegressionChecks
{
    private static readonly Uri StoreOrigin = new("https://store.inref.test/");
    private static readonly Uri AccountOrigin = new("https://account.inref.test/");

    /// <summary>A 1x1 PNG: the original every fixture serves and every check hashes.</summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>A catalogue record at revision 1 with no catalogue digest, so only the grant is checked.</summary>
    private static InRefWebAssetStoreProvider.CatalogAssetRecord FileSetAsset(string id, LocalAssetLibraryContentKind kind)
        => new() { Id = id, Kind = kind, Revision = 1, Title = id };

    /// <summary>A five-minute grant for bytes served by FileSetHandler under the store origin.</summary>
    private static AssetStoreDownloadGrant FileSetGrant(byte[] bytes, string fileName, bool resumable = true)
    {
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return new AssetStoreDownloadGrant
        {
            DownloadUri = new Uri(StoreOrigin, "/api/v1/me/downloads/file-set"),
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5),
            Sha256 = sha,
            ByteSize = bytes.Length,
            FileName = fileName,
            Resumable = resumable,
            ETag = resumable ? $"\"{sha}\"" : null
        };
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// A sale shows only on a purchasable store item: owned and Dev-access items never advertise
    /// it, and a discount outside 1-95% or without a regular price is not a sale.
    /// </summary>
    private static void AssertSaleContract()
    {
        LocalAssetLibraryEntry Entry(bool owned = false, bool developer = false, int discount = 25, long regular = 400) => new()
        {
            AssetId = "asset-sale",
            Origin = LocalAssetLibraryOrigin.Store,
            Availability = owned ? LocalAssetLibraryAvailability.OwnedNotInstalled : LocalAssetLibraryAvailability.Purchasable,
            IsOwned = owned,
            IsDeveloperAccessible = developer,
            OfferLabel = "£3",
            Sale = new AssetStoreSale
            {
                CampaignId = "fixture-sale", CampaignLabel = "Fixture Sale", RegularAmountMinor = regular,
                Currency = "GBP", FormattedRegularPrice = "£4", DiscountPercent = discount
            }
        };
        var onSale = Entry();
        Require(onSale.IsOnSale && onSale.SaleDiscountLabel == "-25%" && onSale.SaleSummary == "Fixture Sale · 25% off"
                && onSale.SaleAccessibilityLabel == "Fixture Sale, 25% off, now £3, normally £4.",
            "A purchasable store sale did not expose its server-authored discount labels.");
        Require(!Entry(owned: true).IsOnSale && Entry(owned: true).TileAccessibilityStatus == "Owned.",
            "An owned asset still advertised a sale.");
        Require(!Entry(developer: true).IsOnSale && Entry(developer: true).TileAccessibilityStatus == "Dev access. No purchase required.",
            "A Dev-access asset advertised a sale instead of its free access.");
        Require(!Entry(discount: 0).IsOnSale && !Entry(discount: 96).IsOnSale && !Entry(regular: 0).IsOnSale
                && Entry(discount: 0).SaleSummary.Length == 0,
            "A discount outside 1-95% or without a regular price was shown as a sale.");
        Console.WriteLine("PASS: sale contract: purchasable-only, owned and Dev access exempt, discount bounds");
    }

    /// <summary>
    /// Replays an authored customer ZIP, or a saved legacy Material map ZIP, through the native
    /// delivery paths and verifies every original file. An unset or blank
    /// INREF_VAULT_PACKAGE_SMOKE_FILE skips the whole check.
    /// </summary>
    private static async Task AssertAuthoredPackageIfConfiguredAsync(string root)
    {
        var packagePath = Environment.GetEnvironmentVariable("INREF_VAULT_PACKAGE_SMOKE_FILE");
        if (string.IsNullOrWhiteSpace(packagePath))
            return;
        var packageBytes = File.ReadAllBytes(packagePath);
        using var packageStream = new MemoryStream(packageBytes);
        using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read);
        var manifestEntry = archive.GetEntry("inref-asset.json");
        // A ZIP without inref-asset.json at its root is treated as a saved legacy Material
        // package; anything carrying the manifest takes the authored customer path.
        if (manifestEntry is null)
        {
            // The handler serves the package bytes themselves, so the delivery downloads exactly
            // the file read from disk and the hashes below compare like with like.
            using var legacyClient = new HttpClient(new FileSetHandler(packageBytes, string.Empty));
            var legacyDelivery = new InRefWebAssetStoreDelivery(StoreOrigin, legacyClient,
                Path.Combine(root, "authored-legacy-material"), () => "fixture-token");
            var legacyAsset = FileSetAsset("legacy-authored-fixture", LocalAssetLibraryContentKind.Material);
            var legacyGrant = FileSetGrant(packageBytes, "legacy-material.zip", false);
            var manifestPath = await legacyDelivery.DownloadAndInstallAsync(legacyAsset, legacyGrant, CancellationToken.None)
                .ConfigureAwait(false);
            // Revision 1 here has to match the revision FileSetAsset gives the legacy record, or
            // the lookup finds no installed material.
            var material = legacyDelivery.TryGetInstalledMaterial(
                legacyAsset.Id, 1, legacyGrant.Sha256, legacyGrant.ByteSize);
            // The manifest path has to be the one the install returned, and at least one
            // companion map has to exist, so a manifest-only install does not pass.
            Require(material is not null && material.SourceManifestPath == manifestPath
                && material.CompanionPaths.Count > 0, "The legacy authored material did not reach the native material consumer with verified maps.");
            // Directory entries end in '/' and have no bytes, so they are left out; every other
            // entry has to map to exactly one installed file.
            foreach (var entry in archive.Entries.Where(entry => !entry.FullName.EndsWith('/')))
            {
                using var stream = entry.Open();
                var installedPath = material!.CompanionPaths.Append(material.SourceManifestPath)
                    .Single(path => Path.GetFileName(path) == Path.GetFileName(entry.FullName));
                Require(SHA256.HashData(stream).SequenceEqual(SHA256.HashData(File.ReadAllBytes(installedPath))),
                    "The legacy material download changed an authored original map or manifest.");
            }

            Console.WriteLine("PASS: authored legacy material ZIP installs original maps through the native material adapter: " + Path.GetFileName(packagePath));
            return;
        }

        using var manifestStream = manifestEntry.Open();
        using var manifest = JsonDocument.Parse(manifestStream);
        // Only the first element of "assets" is installed and verified; any further assets in
        // the manifest are ignored.
        var member = manifest.RootElement.GetProperty("assets")[0];
        var assetId = member.GetProperty("id").GetString()!;
        // The manifest's kind string maps one to one onto the content kind, and any unknown or
        // differently cased value stops the check with InvalidDataException.
        var kind = member.GetProperty("kind").GetString() switch
        {
            "image" => LocalAssetLibraryContentKind.Image,
            "model" => LocalAssetLibraryContentKind.Model,
            "material" => LocalAssetLibraryContentKind.Material,
            "video" => LocalAssetLibraryContentKind.Video,
            "brush" => LocalAssetLibraryContentKind.Brush,
            "font" => LocalAssetLibraryContentKind.Font,
            "audio" => LocalAssetLibraryContentKind.Audio,
            _ => throw new InvalidDataException("The authored fixture kind is invalid.")
        };
        using var fileSetClient = new HttpClient(new FileSetHandler(packageBytes, string.Empty));
        var delivery = new InRefWebAssetStoreDelivery(
            StoreOrigin, fileSetClient, Path.Combine(root, "authored-file-set"), () => "fixture-token");
        // The catalogue record takes the manifest's revision so the delivery installs under the
        // same revision the authored package declares.
        var asset = FileSetAsset(assetId, kind) with { Revision = member.GetProperty("revision").GetInt32() };
        var installedFile = await delivery.DownloadAndInstallAsync(
            asset, FileSetGrant(packageBytes, "authored-fixture.zip", false), CancellationToken.None).ConfigureAwait(false);
        // The install returns the asset's entry point, so the manifest's files array has to hold
        // exactly one entry with that id; none or several makes Single throw.
        var file = manifest.RootElement.GetProperty("files").EnumerateArray().Single(item =>
            item.GetProperty("id").GetString() == member.GetProperty("entryPoint").GetString());
        var installedHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installedFile)));
        // The comparison ignores case because the manifest may store the hash in lower case while
        // ToHexString returns upper case.
        Require(installedHash.Equals(file.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase),
            "The cross-language authored package changed its original bytes.");
        Console.WriteLine("PASS: authored customer ZIP installs through the desktop verified delivery contract: " + Path.GetFileName(packagePath));
    }

    /// <summary>
    /// Runs the owned-original check against a live store when INREF_STORE_URL,
    /// INREF_VAULT_LIVE_TOKEN and INREF_VAULT_LIVE_ASSET_ID are all set; otherwise it is skipped.
    /// </summary>
    private static async Task AssertLiveRetainedOwnershipIfConfiguredAsync(string root)
    {
        var origin = Environment.GetEnvironmentVariable("INREF_STORE_URL");
        var token = Environment.GetEnvironmentVariable("INREF_VAULT_LIVE_TOKEN");
        var assetId = Environment.GetEnvironmentVariable("INREF_VAULT_LIVE_ASSET_ID");
        if (string.IsNullOrWhiteSpace(origin) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(assetId))
            return;
        var webOrigin = new Uri(origin);
        using var http = new HttpClient();
        using var provider = new InRefWebAssetStoreProvider(
            webOrigin,
            Path.Combine(root, "live-retained"),
            new HttpClientHandler(),
            () => (true, token, string.Empty),
            managedLibraryRoot: Path.Combine(root, "live-retained-managed"));
        await VerifyOwnedOriginalAsync(http, webOrigin, token, assetId, provider, "The live retained-ownership check")
            .ConfigureAwait(false);
        Console.WriteLine("PASS: live retained ownership shows the owned tile and downloads the verified original");
    }

    /// <summary>
    /// Proves an already-owned catalogue item is visible as an owned desktop tile and that its
    /// original download matches the catalogue hash, against a live store.
    /// </summary>
    private static async Task VerifyOwnedOriginalAsync(
        HttpClient http, Uri webOrigin, string token, string assetId, IAssetLibraryStoreProvider provider, string label)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(webOrigin, "/api/v1/me/catalog?limit=100"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
        // Single requires the asset to appear exactly once in the first page of up to 100
        // catalogue items; an asset that is absent, listed twice or beyond that page fails.
        var catalogItem = json.RootElement.GetProperty("items").EnumerateArray()
            .Single(item => item.GetProperty("id").GetString() == assetId);
        // The catalogue's revision and hash are the reference values: the tile has to show this
        // same revision, and the download has to hash to this value.
        var revision = catalogItem.GetProperty("revision").GetInt32();
        var hash = catalogItem.GetProperty("sha256").GetString();
        var entries = (await provider.BrowseLibraryEntriesAsync().ConfigureAwait(false)).Entries;
        Require(entries.Any(entry => entry.AssetId == assetId && entry.IsOwned && entry.AssetRevision == revision),
            label + " could not see the retained owned desktop tile.");
        // The result counts only if it reports success and the destination file exists on disk;
        // no purchase is allowed.
        var result = await provider.AcquireAsync(assetId, false).ConfigureAwait(false);
        var ownedOpenFile = result.Success && File.Exists(result.DestinationPath) &&
            string.Equals(Convert.ToHexString(SHA256.HashData(
                await File.ReadAllBytesAsync(result.DestinationPath).ConfigureAwait(false))), hash,
                StringComparison.OrdinalIgnoreCase);
        Require(ownedOpenFile, label + " failed real original download verification.");
    }

    private sealed partial class FixtureHandler
    {
        private int _previewRequestCount;

        public int PreviewRequestCount => Volatile.Read(ref _previewRequestCount);
    }
}
