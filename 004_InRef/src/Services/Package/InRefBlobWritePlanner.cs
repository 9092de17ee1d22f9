using InRef.Models.Assets;

namespace InRef.Services.Package;

/// <summary>
/// Decides, before a package write, which asset blobs are copied into the new bytes and which are
/// retained where they already lie, and plans the offsets of the copied ones. Records with the same
/// asset id and content share one blob (an encrypted blob is bound to its asset id, so blobs are
/// never shared across ids).
/// </summary>
internal static class InRefBlobWritePlanner
{
    public static InRefBlobWritePlan Create(
        IReadOnlyList<PackedAssetRecord> assets,
        Func<PackedAssetRecord, bool> isRetained,
        Func<PackedAssetRecord, byte[]> readBytes,
        Func<PackedAssetRecord, byte[], string> computeHash,
        bool deferSourceFileBytes)
    {
        var plan = new InRefBlobWritePlan();
        var retainedByKey = new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);
        var writtenByKey = new Dictionary<string, InRefBlobWritePlan.Operation>(StringComparer.OrdinalIgnoreCase);

        foreach (var asset in assets)
        {
            if (asset == null)
                continue;

            if (isRetained(asset))
            {
                if (!string.IsNullOrWhiteSpace(asset.ContentHash))
                    retainedByKey.TryAdd(Key(asset), asset);
                continue;
            }

            // A local source file is streamed into the package at write time; only its hash is
            // needed now, so the bytes are not kept.
            byte[]? bytes = null;
            var deferred = deferSourceFileBytes
                           && asset.TransientEncodedBytes == null
                           && !string.IsNullOrWhiteSpace(asset.SourcePathHint)
                           && File.Exists(asset.SourcePathHint);
            if (deferred)
            {
                if (string.IsNullOrWhiteSpace(asset.ContentHash))
                    asset.ContentHash = computeHash(asset, readBytes(asset));
            }
            else
            {
                bytes = readBytes(asset);
                asset.ContentHash = computeHash(asset, bytes);
            }

            var key = Key(asset);
            if (retainedByKey.TryGetValue(key, out var retained))
            {
                asset.BlobOffset = retained.BlobOffset;
                asset.BlobLength = retained.BlobLength;
                continue;
            }

            if (writtenByKey.TryGetValue(key, out var canonical))
            {
                plan.Followers.Add((asset, canonical.Asset));
                continue;
            }

            var operation = new InRefBlobWritePlan.Operation(asset, bytes);
            writtenByKey.Add(key, operation);
            plan.Operations.Add(operation);
        }

        return plan;
    }

    private static string Key(PackedAssetRecord asset) => asset.PackedAssetId + "|" + asset.ContentHash;

    internal sealed class InRefBlobWritePlan
    {
        internal sealed class Operation(PackedAssetRecord asset, byte[]? bytes)
        {
            public PackedAssetRecord Asset { get; } = asset;
            public byte[]? Bytes { get; } = bytes;
            public long? StoredLength { get; set; }
        }

        internal List<Operation> Operations { get; } = [];
        internal List<(PackedAssetRecord Follower, PackedAssetRecord Canonical)> Followers { get; } = [];

        /// <summary>
        /// Lays the copied blobs out back to back from blobOffset. The stored length of each blob
        /// is measured once (an encrypted envelope is built to measure it) and reused on later passes.
        /// </summary>
        public void AssignPlannedOffsets(long blobOffset, Func<PackedAssetRecord, byte[]?, long> storedLength)
        {
            var offset = blobOffset;
            foreach (var operation in Operations)
            {
                operation.StoredLength ??= storedLength(operation.Asset, operation.Bytes);
                operation.Asset.BlobOffset = offset;
                operation.Asset.BlobLength = operation.StoredLength.Value;
                offset += operation.StoredLength.Value;
            }

            RefreshFromWrittenCanonicals();
        }

        public long GetPlannedBlobLength() => Operations.Sum(operation => operation.StoredLength ?? 0L);

        public IReadOnlyList<(PackedAssetRecord Asset, byte[]? Blob)> GetWriteOperations() =>
            Operations.Select(operation => (operation.Asset, operation.Bytes)).ToList();

        /// <summary>Records that share a written blob take its final offset and length.</summary>
        public void RefreshFromWrittenCanonicals()
        {
            foreach (var (follower, canonical) in Followers)
            {
                follower.BlobOffset = canonical.BlobOffset;
                follower.BlobLength = canonical.BlobLength;
            }
        }
    }
}
