/*
 * Runs a command-line smoke check of the web asset store delivery path. An image is downloaded and
 * installed through InRefWebAssetStoreDelivery, using an HttpClient built on FileSetHandler. It is
 * then scanned from disk, merged with a store catalogue entry and filtered by source. Later steps
 * tamper with the installed receipt and file and expect the store association to be dropped.
 * TryRunFromArgs is the entry point: it runs the checks only when the switch is present and turns
 * any exception into a failing exit code.
 */
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using System.Net.Http;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class InRefWebAssetStoreRegressionChecks
{
    /// <summary>
    /// Compared against each argument, ignoring case, in TryRunFromArgs.
    /// </summary>
    public const string CommandLineSwitch = "--web-asset-store-smoke";

    /// <summary>
    /// The asserts run in order on one library folder under root, and later steps depend on earlier
    /// ones. The tamper steps reuse the receipt written by the download and the ModifiedUtc
    /// captured from the first scan.
    /// </summary>
    private static async Task AssertDownloadedImageCatalogueIdentityAsync(string root)
    {
        var library = Path.Combine(root, "catalogue-identity");
        using var client = new HttpClient(new FileSetHandler(Png));
        var delivery = new InRefWebAssetStoreDelivery(
            StoreOrigin,
            client,
            library,
            static () => "fixture-token");
        // Title is set with a with-expression so the scan can be checked to carry the catalogue
        // title rather than the downloaded file name.
        var asset = FileSetAsset("ir-img-fruit-005", LocalAssetLibraryContentKind.Image) with { Title = "Banana" };
        var installed = await delivery.DownloadAndInstallAsync(
            asset,
            FileSetGrant(Png, "IR_IMG_Fruit_Banana_001.png"),
            CancellationToken.None).ConfigureAwait(false);
        var scanner = new LocalAssetLibraryScanner();
        var firstScan = await scanner.ScanAsync(library, CancellationToken.None).ConfigureAwait(false);
        // Single fails if the scan yields zero or several entries for the installed path.
        var local = firstScan.Entries.Single(entry => entry.FilePath == installed);
        // The downloaded copy must keep its store identity at revision 1 yet report no ownership,
        // developer access or original-download right; those belong only to the store entry.
        Require(
            local.Title == "Banana" &&
                local.StoreAssetId == "ir-img-fruit-005" &&
                local.StoreAssetRevision == 1 &&
                local.StoreProviderId == "inref-web-store" &&
                local.Origin == LocalAssetLibraryOrigin.ManagedLibrary &&
                local.CanRequestInsertion &&
                local.FilePath == installed &&
                local.IsOwned == false &&
                local.IsDeveloperAccessible == false &&
                local.CanRequestOriginalDownload == false,
            "A verified downloaded image lost its catalogue metadata or incorrectly granted online ownership.");
        // Reference equality, not value equality, shows that the entry for the unchanged file was
        // reused rather than rebuilt.
        var secondScan = await scanner.ScanAsync(library, CancellationToken.None).ConfigureAwait(false);
        Require(
            ReferenceEquals(
                local,
                secondScan.Entries.Single(entry => entry.FilePath == installed)),
            "Refreshing an unchanged downloaded image repeated receipt validation and original hashing.");
        var storeEntry = new LocalAssetLibraryEntry
        {
            AssetId = "ir-img-fruit-005",
            AssetRevision = 1,
            Title = "Banana",
            Kind = LocalAssetLibraryContentKind.Image,
            ProviderId = "inref-web-store",
            Origin = LocalAssetLibraryOrigin.Store,
            IsOwned = true,
            Availability = LocalAssetLibraryAvailability.OwnedNotInstalled,
            UseMode = LocalAssetLibraryUseMode.Acquire,
        };
        // Merge keeps both entries, two in total. ForDisplay collapses the pair to the store entry
        // because they share provider and asset id.
        var merged = LocalAssetLibraryCatalogMerger.Merge(
            new[] { local },
            new[] { storeEntry });
        Require(
            merged.Count == 2 &&
                LocalAssetLibraryCatalogMerger.ForDisplay(merged)
                    .SequenceEqual(new[] { storeEntry }),
            "All sources still showed the downloaded filename tile beside its catalogue image.");
        var localOption = new LocalAssetLibrarySourceFilterOption
        {
            Scope = LocalAssetLibrarySourceScope.Local,
        };
        var vaultOption = new LocalAssetLibrarySourceFilterOption
        {
            Scope = LocalAssetLibrarySourceScope.Vault,
        };
        // After filtering by scope, ForDisplay must leave the local copy under Local and the store
        // entry under Vault. A local entry alone must still be shown when no store entry is
        // present.
        Require(
            LocalAssetLibraryCatalogMerger.ForDisplay(merged.Where(localOption.Matches))
                    .SequenceEqual(new[] { local }) &&
                LocalAssetLibraryCatalogMerger.ForDisplay(merged.Where(vaultOption.Matches))
                    .SequenceEqual(new[] { storeEntry }) &&
                LocalAssetLibraryCatalogMerger.ForDisplay(new[] { local })
                    .SequenceEqual(new[] { local }),
            "Catalogue deduplication removed offline local access or the Vault-only product.");
        var differentPublisher = new LocalAssetLibraryEntry
        {
            AssetId = "ir-img-fruit-005",
            Title = "Different publisher's banana",
            Kind = LocalAssetLibraryContentKind.Image,
            ProviderId = "another-store",
            Origin = LocalAssetLibraryOrigin.Store,
        };
        // The same asset id under another ProviderId must not collapse: two entries in, two out.
        Require(
            LocalAssetLibraryCatalogMerger.ForDisplay(
                new[] { local, differentPublisher }).Count == 2,
            "The receipt association hid a different provider's asset with the same identifier.");
        var caseVariant = new LocalAssetLibraryEntry
        {
            AssetId = "ir-img-fruit-005".ToUpperInvariant(),
            Kind = LocalAssetLibraryContentKind.Image,
            ProviderId = "inref-web-store".ToUpperInvariant(),
            Origin = LocalAssetLibraryOrigin.Store,
        };
        // The upper-cased id and provider still match the local copy, so only the variant survives
        // display.
        Require(
            LocalAssetLibraryCatalogMerger.ForDisplay(
                new[] { local, caseVariant })
                    .SequenceEqual(new[] { caseVariant }),
            "Catalogue identity casing reintroduced a downloaded-image duplicate.");
        // ResolveSelection takes the candidates, the current selection and an explicit id. A
        // current local among differentPublisher and storeEntry maps to storeEntry. A current
        // storeEntry maps back to local when only local is offered. An explicit id equal to the
        // asset picks the store entry, with or without a current item. A list holding only the
        // other provider gives null, and an unmatched explicit id gives null rather than falling
        // back to the current item.
        Require(
            ReferenceEquals(
                    LocalAssetLibraryCatalogMerger.ResolveSelection(
                        new[] { differentPublisher, storeEntry },
                        local,
                        null),
                    storeEntry) &&
                ReferenceEquals(
                    LocalAssetLibraryCatalogMerger.ResolveSelection(
                        new[] { local },
                        storeEntry,
                        null),
                    local) &&
                ReferenceEquals(
                    LocalAssetLibraryCatalogMerger.ResolveSelection(
                        new[] { storeEntry },
                        local,
                        local.AssetId),
                    storeEntry) &&
                ReferenceEquals(
                    LocalAssetLibraryCatalogMerger.ResolveSelection(
                        new[] { storeEntry },
                        null,
                        storeEntry.AssetId),
                    storeEntry) &&
                LocalAssetLibraryCatalogMerger.ResolveSelection(
                    new[] { differentPublisher },
                    storeEntry,
                    null) is null &&
                LocalAssetLibraryCatalogMerger.ResolveSelection(
                    new[] { storeEntry },
                    local,
                    "different-explicit-item") is null,
            "Switching Local/All/Vault lost the selected downloaded image or overrode an explicit selection request.");
        // The receipt is read from the delivery folder beside the installed file.
        var receiptPath = Path.Combine(
            Path.GetDirectoryName(installed)!,
            ".vault-asset.json");
        var receipt = File.ReadAllText(receiptPath);
        // Copying the file and an identical receipt into another folder must not confer store
        // identity; every image found there needs an empty StoreAssetId.
        var importRoot = Path.Combine(library, "imported");
        Directory.CreateDirectory(importRoot);
        File.Copy(installed, Path.Combine(importRoot, Path.GetFileName(installed)));
        File.WriteAllText(
            Path.Combine(importRoot, ".vault-asset.json"),
            receipt);
        var importScan = await scanner.ScanAsync(importRoot, CancellationToken.None).ConfigureAwait(false);
        Require(
            importScan.Entries
                .Where(static entry => entry.Kind == LocalAssetLibraryContentKind.Image)
                .All(static entry => entry.StoreAssetId.Length == 0),
            "An arbitrary adjacent receipt associated an imported file with a store product.");
        // Bumping the receipt's revision to 2 puts it out of step with the revision-1 delivery.
        // The ordinal Replace only changes text written exactly as "Revision":1 with no spaces;
        // otherwise the file is rewritten unchanged.
        File.WriteAllText(receiptPath, receipt.Replace("\"Revision\":1", "\"Revision\":2", StringComparison.Ordinal));
        var revisionScan = await scanner.ScanAsync(
            Path.GetDirectoryName(installed)!,
            CancellationToken.None).ConfigureAwait(false);
        Require(
            revisionScan.Entries.Single(entry => entry.FilePath == installed).StoreAssetId.Length == 0,
            "A receipt whose revision did not match its delivery folder was accepted.");
        // The receipt is restored first so that only the content change below can explain a
        // rejection.
        File.WriteAllText(receiptPath, receipt);
        var modified = Png.ToArray();
        // Flipping the lowest bit of the last byte changes the content but keeps the length the
        // same.
        modified[^1] ^= 0x01;
        File.WriteAllBytes(installed, modified);
        // Moving the write time two seconds past the first scan's ModifiedUtc means an unchanged
        // timestamp cannot vouch for the file; with the length equal, only the recorded digest can
        // reveal the edit.
        File.SetLastWriteTimeUtc(installed, local.ModifiedUtc.AddSeconds(2));
        var afterLocalModification = await scanner.ScanAsync(
            Path.GetDirectoryName(installed)!,
            CancellationToken.None).ConfigureAwait(false);
        Require(
            afterLocalModification.Entries.Single(entry => entry.FilePath == installed).StoreAssetId.Length == 0,
            "A locally modified image with unchanged length was hidden using an obsolete receipt digest.");
        Console.WriteLine(
            "PASS: Banana download/catalogue identity; combined deduplication; Local/Vault/offline access; provider isolation; arbitrary receipt, revision and digest rejection");
    }

    /// <summary>
    /// Returns false with exitCode 0 when the switch is absent, and null args count as empty.
    /// Returns true once the checks have run, whether they passed or not.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (!Array.Exists(
                args ?? Array.Empty<string>(),
                arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        try
        {
            // Blocks on the async checks because this method is synchronous.
            RunAsync().GetAwaiter().GetResult();
            Console.WriteLine("PASS: " + nameof(InRefWebAssetStoreRegressionChecks));
        }
        catch (Exception ex)
        {
            // Any exception is written with its full text and sets exitCode to 1.
            Console.Error.WriteLine("FAIL: " + nameof(InRefWebAssetStoreRegressionChecks) + " - " + ex);
            exitCode = 1;
        }

        return true;
    }
}
