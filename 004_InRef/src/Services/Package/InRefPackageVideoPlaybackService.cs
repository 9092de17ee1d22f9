using System.IO;
using System.Security.Cryptography;
using System.Threading;
using InRef.Models.Assets;
using InRef.ViewModels;

namespace InRef.Services.Package;

/// <summary>
/// Extracts packed videos into a content-addressed playback cache so a media player can open them
/// as files. Every cache hit is checked against the asset's content hash and rebuilt from the
/// package when it differs; paths built from catalog values always stay below the versioned cache
/// root. Videos of encrypted packages are extracted into a per-session temp folder that is removed
/// on Dispose, never into the shared cache.
/// </summary>
internal sealed class InRefPackageVideoPlaybackService : IDisposable
{
    private const string ManagedCacheKey = "packed-video-playback";
    private const string CacheVersion = "v1";
    private readonly string _rootDirectory;
    private readonly string _encryptedSessionsRoot;
    private readonly DiskCacheManager? _diskCache;
    private readonly object _materializeLock = new();
    private string? _encryptedSessionDirectory;
    private FileStream? _encryptedSessionLifetimeLock;
    private int _disposed;

    public InRefPackageVideoPlaybackService(string rootDirectory, DiskCacheManager? diskCache = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        _rootDirectory = Path.GetFullPath(rootDirectory);
        _diskCache = diskCache;
        Directory.CreateDirectory(_rootDirectory);
        _encryptedSessionsRoot = Path.Combine(Path.GetTempPath(), "InRef", "PackedVideoPlayback");
    }

    /// <summary>
    /// The cache file for a packed video: named by its content hash when it has a valid one, else by
    /// package and asset id, under the versioned root.
    /// </summary>
    public static string GetPlaybackPath(string materializedRoot, string packagePath, PackedAssetRecord asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var normalizedRoot = Path.GetFullPath(Path.Combine(materializedRoot, CacheVersion));
        var hash = NormalizeSha256(asset.ContentHash);
        var safeAssetId = MakeSafeFileName(asset.PackedAssetId);
        if (string.IsNullOrWhiteSpace(safeAssetId)) safeAssetId = "asset";
        var cacheKey = hash.Length > 0 ? hash : ComputeStableKey(packagePath) + "_" + safeAssetId;
        var safeName = MakeSafeFileName(Path.GetFileNameWithoutExtension(asset.OriginalName ?? string.Empty));
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "video";
        var path = Path.GetFullPath(Path.Combine(
            normalizedRoot,
            cacheKey[..2],
            safeName + "_" + cacheKey + NormalizeExtension(asset.Extension, asset.OriginalName)));
        var rootWithSeparator = normalizedRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                + Path.DirectorySeparatorChar;
        if (!path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The packed video cache path was invalid.");
        return path;
    }

    /// <summary>
    /// A package-less video's runtime file is only trusted while its bytes still hash to the
    /// recorded content hash.
    /// </summary>
    public static bool TryValidateTransientPlaybackHint(string? hint, string? expectedHash, out string path)
    {
        path = string.Empty;
        var expected = NormalizeSha256(expectedHash);
        if (string.IsNullOrWhiteSpace(hint) || expected.Length == 0) return false;
        try
        {
            var fullPath = Path.GetFullPath(hint);
            if (!File.Exists(fullPath) || !string.Equals(ComputeHashFromFile(fullPath), expected, StringComparison.Ordinal))
                return false;
            path = fullPath;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Gives a playable file for a video item: from its package when it has one (a stale runtime hint
    /// is never trusted then), else from its hash-checked runtime file. The item's materialized path
    /// is updated to the result, or cleared when there is none.
    /// </summary>
    public bool TryEnsurePlaybackPath(ImageItemViewModel item, out string path)
    {
        ArgumentNullException.ThrowIfNull(item);
        path = string.Empty;
        var packagePath = item.PackedPackagePath;
        var assetId = item.PackedAssetId;
        if ((string.IsNullOrWhiteSpace(packagePath) || string.IsNullOrWhiteSpace(assetId)) &&
            InRefPackageMediaSource.TryParse(item.Path, out var sourcePackage, out var sourceAssetId, out _))
        {
            packagePath = sourcePackage;
            assetId = sourceAssetId;
        }
        bool ok = !string.IsNullOrWhiteSpace(packagePath) && !string.IsNullOrWhiteSpace(assetId) && File.Exists(packagePath)
            ? TryMaterializePlaybackPath(packagePath, assetId, item.PackedOriginalName, out path)
            : TryValidateTransientPlaybackHint(item.PackedVideoMaterializedPath, item.PackedContentHash, out path);
        item.PackedVideoMaterializedPath = ok ? path : string.Empty;
        return ok;
    }

    public bool TryMaterializePlaybackPath(
        string? packagePath,
        string? packedAssetId,
        string? originalName,
        out string path,
        CancellationToken cancellationToken = default)
    {
        path = string.Empty;
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrWhiteSpace(packagePath) ||
            string.IsNullOrWhiteSpace(packedAssetId))
            return false;
        try
        {
            var source = InRefPackageMediaSource.Create(packagePath, packedAssetId, null, originalName);
            if (!InRefPackageMediaSource.TryResolveAsset(source, out var resolvedPackagePath, out var asset) ||
                asset is null || asset.Kind != PackedAssetKind.Video)
                return false;
            cancellationToken.ThrowIfCancellationRequested();
            path = Materialize(Path.GetFullPath(resolvedPackagePath), asset, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn("PackedVideo", $"Could not materialize packed video '{packedAssetId}'.", ex);
            path = string.Empty;
            return false;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _encryptedSessionLifetimeLock?.Dispose(); } catch { }
        _encryptedSessionLifetimeLock = null;
        EncryptedMediaSessionDirectoryPolicy.TryDeleteSession(_encryptedSessionsRoot, _encryptedSessionDirectory);
        _encryptedSessionDirectory = null;
    }

    private string Materialize(string packagePath, PackedAssetRecord asset, CancellationToken cancellationToken)
    {
        lock (_materializeLock)
        {
            var encrypted = InRefPackageReader.IsEncryptedPackage(packagePath);
            var cacheRoot = encrypted ? EnsureEncryptedSessionDirectory() : _rootDirectory;
            var cachedPath = GetPlaybackPath(cacheRoot, packagePath, asset);
            var expectedHash = NormalizeSha256(asset.ContentHash);
            if (IsValidCachedFile(cachedPath, expectedHash))
            {
                if (!encrypted) _diskCache?.Touch(ManagedCacheKey);
                return cachedPath;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(cachedPath)!);
            // A per-operation temp name, then an atomic replace, because other processes share the
            // cache.
            var workingPath = cachedPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(workingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                           1024 * 1024, FileOptions.SequentialScan))
                {
                    if (asset.TransientEncodedBytes is { Length: > 0 } transient)
                        output.Write(transient, 0, transient.Length);
                    else
                        InRefBlobStore.CopyBlobToStream(packagePath, asset, output);
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (new FileInfo(workingPath).Length <= 0)
                    throw new InvalidDataException("The packed video payload was empty.");
                if (expectedHash.Length > 0 &&
                    !string.Equals(ComputeHashFromFile(workingPath), expectedHash, StringComparison.Ordinal))
                    throw new InvalidDataException("The packed video did not match its recorded content hash.");
                File.Move(workingPath, cachedPath, overwrite: true);
                if (!encrypted && _diskCache != null)
                {
                    // Recording the size may evict entries, this one included.
                    _diskCache.RecordSize(ManagedCacheKey, _diskCache.ComputeDirSizeBytes(_rootDirectory));
                    if (!File.Exists(cachedPath))
                        throw new IOException("The video playback cache entry was evicted while it was being created.");
                }
                return cachedPath;
            }
            finally
            {
                try { if (File.Exists(workingPath)) File.Delete(workingPath); } catch { }
            }
        }
    }

    private string EnsureEncryptedSessionDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_encryptedSessionDirectory))
            return _encryptedSessionDirectory!;
        var session = EncryptedMediaSessionDirectoryPolicy.CreateSession(_encryptedSessionsRoot);
        _encryptedSessionDirectory = session.Directory;
        _encryptedSessionLifetimeLock = session.LifetimeLock;
        return _encryptedSessionDirectory;
    }

    private static bool IsValidCachedFile(string path, string expectedHash)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length <= 0) return false;
            // Without a recorded hash a cached copy can't be checked, so it is extracted again.
            return expectedHash.Length > 0 &&
                   string.Equals(ComputeHashFromFile(path), expectedHash, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static string ComputeHashFromFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string NormalizeSha256(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var upper = value.Trim().ToUpperInvariant();
        return upper.Length == 64 && upper.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F') ? upper : string.Empty;
    }

    private static string ComputeStableKey(string packagePath) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            Path.GetFullPath(packagePath).ToUpperInvariant())))[..16];

    private static string MakeSafeFileName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Trim().Select(c => invalid.Contains(c) || c is '\\' or '/' ? '_' : c).ToArray())
            .Trim(' ', '.');
        return cleaned.Length <= 80 ? cleaned : cleaned[..80];
    }

    /// <summary>A short ASCII extension that names a supported direct video, else ".bin".</summary>
    private static string NormalizeExtension(string? extension, string? originalName)
    {
        foreach (var candidate in new[] { extension, Path.GetExtension(originalName ?? string.Empty) })
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            var normalized = candidate.Trim();
            if (!normalized.StartsWith('.')) normalized = "." + normalized;
            if (normalized.Length <= 10 && normalized.Skip(1).All(char.IsAsciiLetterOrDigit) &&
                VideoUrlParser.HasSupportedDirectVideoExtension("video" + normalized))
                return normalized.ToLowerInvariant();
        }
        return ".bin";
    }
}
