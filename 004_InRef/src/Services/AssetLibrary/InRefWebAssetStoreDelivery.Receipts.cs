using System.Security.Cryptography;
using System.Text.Json;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// Reading back what an earlier delivery installed: an installed revision is trusted only when its
/// receipt names the same asset and revision and every file it lists still has its recorded size
/// and SHA-256.
/// </summary>
internal sealed partial class InRefWebAssetStoreDelivery
{
    /// <summary>
    /// Returns the installed material of this revision and its receipt, or null when there is
    /// none or it no longer matches its receipt.
    /// </summary>
    private LocalAssetMaterial? TryReadInstalledMaterial(string assetId, int revision, out MaterialInstallReceipt? receipt)
    {
        receipt = null;
        try
        {
            var root = GetMaterialRevisionRoot(assetId, revision);
            var receiptPath = Path.Combine(root, MaterialReceiptFileName);
            if (!File.Exists(receiptPath)) return null;
            LocalAssetMaterialFile.EnsureNoReparsePoints(root);
            var length = new FileInfo(receiptPath).Length;
            if (length <= 0 || length > MaximumMaterialReceiptBytes) return null;
            var read = JsonSerializer.Deserialize<MaterialInstallReceipt>(File.ReadAllBytes(receiptPath));
            if (read is null || read.SchemaVersion != 1 ||
                !string.Equals(read.AssetId, assetId, StringComparison.Ordinal) || read.Revision != revision ||
                !InRefWebAssetStoreProtocol.IsSha256(read.PackageSha256) || read.PackageByteSize <= 0 ||
                string.IsNullOrWhiteSpace(read.ManifestPath))
            {
                return null;
            }
            var manifest = GetMaterialArchiveTarget(root, read.ManifestPath, false);
            if (!File.Exists(manifest) ||
                !string.Equals(HashMaterialManifest(manifest), read.ManifestSha256, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var material = LocalAssetMaterialFile.Load(manifest, CancellationToken.None);
            RequireHashedMaterialMaps(material);
            receipt = read;
            return material;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the entry point of the file set installed at destinationRoot when its receipt
    /// matches this asset revision and grant and every listed file verifies; otherwise null.
    /// </summary>
    private static string? TryReadInstalledFileSet(
        string destinationRoot,
        InRefWebAssetStoreProvider.CatalogAssetRecord asset,
        AssetStoreDownloadGrant grant,
        CancellationToken cancellationToken)
    {
        try
        {
            var receiptPath = Path.Combine(destinationRoot, AssetReceiptFileName);
            if (!File.Exists(receiptPath)) return null;
            LocalAssetMaterialFile.EnsureNoReparsePoints(destinationRoot);
            var length = new FileInfo(receiptPath).Length;
            if (length <= 0 || length > MaximumAssetManifestBytes) return null;
            var receipt = JsonSerializer.Deserialize<AssetInstallReceipt>(File.ReadAllBytes(receiptPath));
            if (receipt is null || receipt.SchemaVersion != 1 ||
                !string.Equals(receipt.AssetId, asset.Id, StringComparison.Ordinal) || receipt.Revision != asset.Revision ||
                !string.Equals(receipt.PackageSha256, grant.Sha256, StringComparison.OrdinalIgnoreCase) ||
                receipt.PackageByteSize != grant.ByteSize ||
                receipt.Files is not { Length: > 0 and <= MaximumFileSetEntries } ||
                string.IsNullOrWhiteSpace(receipt.EntryPoint))
            {
                return null;
            }
            foreach (var file in receipt.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = GetMaterialArchiveTarget(destinationRoot, file.Path, false);
                if (!File.Exists(path) || new FileInfo(path).Length != file.ByteSize) return null;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            var entryPoint = GetMaterialArchiveTarget(destinationRoot, receipt.EntryPoint, false);
            return File.Exists(entryPoint) ? entryPoint : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
