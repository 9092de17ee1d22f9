/*
 * Writes a packed asset's in-memory bytes to a per-user cache folder
 * (LocalApplicationData/InRef/TransientPackedMedia) so that code needing a file path can use them.
 * Each file is named by the uppercase-hex SHA-256 of its content, lowercased, plus a cleaned
 * extension, so identical bytes share one file. Bytes are checked against the asset's recorded
 * hash before use. An existing hinted or target file is reused only after its length and hash
 * match, and new files are written to a temporary name and then moved into place. Model payloads
 * go through Model3DIngressPolicy instead and are always written again.
 */
using System.IO;
using System.Security.Cryptography;
using InRef.Models.Assets;
using InRef.Services;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Returns an empty string when there are no transient bytes. Throws InvalidDataException on a
    /// hash mismatch or a path outside the cache root, and on success records the path in
    /// MaterializedPathHint.
    /// </summary>
    private static string MaterializeTransientPackedAsset(PackedAssetRecord? asset)
    {
        var bytes = asset?.TransientEncodedBytes;
        if (bytes == null || bytes.Length <= 0)
            return string.Empty;

        var cacheRoot = GetTransientPackedMediaRoot();
        // Convert.ToHexString gives uppercase hex, so the recorded hash and cached-file hashes are
        // compared case-insensitively.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        // An empty recorded hash skips this check; any other value must equal the computed digest.
        if (!string.IsNullOrWhiteSpace(asset!.ContentHash)
            && !string.Equals(asset.ContentHash, hash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Packed asset '{asset.PackedAssetId}' does not match its recorded content hash.");
        }

        if (asset.Kind == PackedAssetKind.Model && Model3DIngressPolicy.IsPortableModelPayload(bytes))
        {
            // Do not trust a cached OBJ/MTL/texture group after a restart.
            var modelExtension = NormalizeTransientPackedExtension(asset.Extension);
            Directory.CreateDirectory(cacheRoot);
            // The name comes from the content hash, so the containment check guards against an
            // extension or name that resolves outside the root.
            var modelTarget = Path.GetFullPath(Path.Combine(cacheRoot, hash.ToLowerInvariant() + modelExtension));
            if (!IsContainedPath(cacheRoot, modelTarget))
                throw new InvalidDataException("The transient packed-model cache path escaped its managed root.");
            // The path stored in the hint is the one the policy returns, which is not necessarily
            // modelTarget.
            var materialized = Model3DIngressPolicy.MaterializePortableModelPayload(bytes, modelTarget);
            asset.MaterializedPathHint = materialized;
            return materialized;
        }

        // A stale hint is used only if it lies inside the cache root, exists, and matches in both
        // length and hash. The cheap length test comes first, so the file is hashed only when the
        // sizes agree.
        if (!string.IsNullOrWhiteSpace(asset.MaterializedPathHint))
        {
            var hinted = Path.GetFullPath(asset.MaterializedPathHint);
            if (IsContainedPath(cacheRoot, hinted) && File.Exists(hinted)
                && new FileInfo(hinted).Length == bytes.Length
                && string.Equals(ComputeFileSha256(hinted), hash, StringComparison.OrdinalIgnoreCase))
            {
                return hinted;
            }
        }

        var extension = NormalizeTransientPackedExtension(asset.Extension);
        Directory.CreateDirectory(cacheRoot);
        var target = Path.GetFullPath(Path.Combine(cacheRoot, hash.ToLowerInvariant() + extension));
        if (!IsContainedPath(cacheRoot, target))
            throw new InvalidDataException("The transient packed-media cache path escaped its managed root.");

        // Deterministic names make repeated use of the same clipboard media reuse one
        // immutable copy rather than allocating an ever-growing temporary-file set.
        if (File.Exists(target) && new FileInfo(target).Length == bytes.Length
            && string.Equals(ComputeFileSha256(target), hash, StringComparison.OrdinalIgnoreCase))
        {
            asset.MaterializedPathHint = target;
            return target;
        }

        // Writing to a uniquely suffixed sibling and then moving it means the target name never
        // holds a half-written file.
        var temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temp name no longer exists; this only removes leftovers
            // from a failed write or move, and ignores any error doing so.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch { }
        }

        asset.MaterializedPathHint = target;
        return target;
    }

    private static string GetTransientPackedMediaRoot()
    {
        return Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "TransientPackedMedia"));
    }

    /// <summary>
    /// Adds exactly one trailing separator before the prefix test. For example, root C:\Cache
    /// matches C:\Cache\a.png but not C:\CacheOther\a.png, and does not match the root path itself.
    /// </summary>
    private static bool IsContainedPath(string root, string path)
    {
        var normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
#pragma warning disable MA0001, MA0002 // File-system case sensitivity doubles as Windows path identity; culture rules would overreach here.
        return path.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
#pragma warning restore MA0001, MA0002
    }

    /// <summary>
    /// Returns a lowercase dot-prefixed extension of 1 to 11 ASCII letters or digits, otherwise
    /// ".bin". For example, "PNG" gives ".png", "" becomes "." and so ".bin", and "tar.gz" gives
    /// ".bin" because of the inner dot.
    /// </summary>
    private static string NormalizeTransientPackedExtension(string? extension)
    {
        var value = (extension ?? string.Empty).Trim();
        if (!value.StartsWith(".", StringComparison.Ordinal))
            value = "." + value;
        if (value.Length < 2 || value.Length > 12)
            return ".bin";
        for (var i = 1; i < value.Length; i++)
        {
            var c = value[i];
            if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9'))
                return ".bin";
        }
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Shares read, write and delete access so other open handles do not make the open fail; reads
    /// sequentially with a 1 MiB buffer and returns uppercase hex.
    /// </summary>
    private static string ComputeFileSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
