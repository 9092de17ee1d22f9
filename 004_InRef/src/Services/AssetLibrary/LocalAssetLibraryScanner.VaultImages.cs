using System.Security.Cryptography;
using System.Text.Json;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

public sealed partial class LocalAssetLibraryScanner
{
    private const string VaultAssetReceiptFileName = ".vault-asset.json";
    private const long MaximumVaultReceiptBytes = 8L * 1_048_576;
    private const int VaultReceiptSearchDepth = 4;

    /// <summary>
    /// An image that a Vault delivery installed (a .vault-asset.json receipt in its folder or a
    /// parent up to the revision folder) is listed with its catalogue title and store identity,
    /// once its size and SHA-256 match the receipt. It is a managed file: it grants no ownership.
    /// The result is kept while neither the image nor the receipt changes, so an unchanged file
    /// is not hashed again. Returns null for any other image.
    /// </summary>
    private LocalAssetLibraryEntry? TryInspectVaultImage(FileInfo info, CancellationToken cancellationToken)
    {
        if (!IsManagedLibraryPath(info.FullName) || FindVaultReceipt(info) is not { } receiptInfo) return null;
        VaultImageReceiptStamp stamp = new(
            info.Length, info.LastWriteTimeUtc.Ticks, receiptInfo.Length, receiptInfo.LastWriteTimeUtc.Ticks);
        if (_vaultImageReceipts.TryGetValue(info.FullName, out VaultImageReceiptCache? cached) && cached.Stamp == stamp)
            return cached.Entry;
        if (receiptInfo.Length <= 0 || receiptInfo.Length > MaximumVaultReceiptBytes) return null;

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(receiptInfo.FullName));
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("SchemaVersion", out JsonElement schema) || schema.ValueKind != JsonValueKind.Number || schema.GetInt32() != 1
                || !TryReceiptString(root, "AssetId", 200, out string assetId)
                || !root.TryGetProperty("Revision", out JsonElement revisionValue) || !revisionValue.TryGetInt32(out int revision) || revision < 1
                || !root.TryGetProperty("Files", out JsonElement files) || files.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            string relative = Path.GetRelativePath(receiptInfo.DirectoryName!, info.FullName).Replace('\\', '/');
            JsonElement? listed = files.EnumerateArray().Cast<JsonElement?>().FirstOrDefault(file =>
                TryReceiptString(file!.Value, "Path", 512, out string path) && string.Equals(path, relative, StringComparison.OrdinalIgnoreCase));
            if (listed is not { } file
                || !file.TryGetProperty("ByteSize", out JsonElement size) || !size.TryGetInt64(out long byteSize) || byteSize != info.Length
                || !TryReceiptString(file, "Sha256", 64, out string sha256))
            {
                return null;
            }
            cancellationToken.ThrowIfCancellationRequested();
            using (FileStream stream = new(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase))
                    return null;
            }

            JsonElement metadata = root.TryGetProperty("Metadata", out JsonElement rawMetadata) ? rawMetadata : default;
            string title = TryReceiptString(metadata, "Title", 200, out string metadataTitle)
                ? metadataTitle
                : Path.GetFileNameWithoutExtension(info.Name);
            TryReceiptString(metadata, "Description", 4_000, out string description);
            TryReceiptString(metadata, "Creator", 200, out string creator);
            TryReceiptString(metadata, "LicenceLabel", 200, out string licence);
            List<string> tags = ["image", "vault", "managed"];
            if (metadata.ValueKind == JsonValueKind.Object && metadata.TryGetProperty("Tags", out JsonElement rawTags) && rawTags.ValueKind == JsonValueKind.Array)
            {
                tags.AddRange(rawTags.EnumerateArray()
                    .Where(tag => tag.ValueKind == JsonValueKind.String)
                    .Select(tag => tag.GetString()!)
                    .Where(tag => tag.Length is > 0 and <= 64)
                    .Take(64));
            }

            LocalAssetLibraryEntry entry = new()
            {
                AssetId = CreatePathAssetId(info.FullName),
                StoreAssetId = assetId,
                StoreAssetRevision = revision,
                StoreProviderId = InRefWebAssetStoreProvider.ProviderId,
                ProviderId = "inref-managed",
                ProviderDisplayName = "InRef library",
                Origin = LocalAssetLibraryOrigin.ManagedLibrary,
                Availability = LocalAssetLibraryAvailability.Installed,
                UseMode = LocalAssetLibraryUseMode.InsertOnBoard,
                Tags = tags,
                FilePath = info.FullName,
                OriginalFileName = info.Name,
                Title = title,
                Description = description,
                Author = creator,
                LicenceLabel = licence,
                Kind = LocalAssetLibraryContentKind.Image,
                FileSizeBytes = info.Length,
                ModifiedUtc = info.LastWriteTimeUtc
            };
            _vaultImageReceipts[info.FullName] = new VaultImageReceiptCache(stamp, entry);
            return entry;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    private static FileInfo? FindVaultReceipt(FileInfo image)
    {
        DirectoryInfo? directory = image.Directory;
        for (int depth = 0; directory is not null && depth < VaultReceiptSearchDepth; depth++, directory = directory.Parent)
        {
            FileInfo receipt = new(Path.Combine(directory.FullName, VaultAssetReceiptFileName));
            if (receipt.Exists) return receipt;
        }
        return null;
    }
}
