/*
 * Encodes references to assets inside a packed package as strings of the form prefix|escaped full
 * path|escaped asset id|escaped extension, and parses them back. It also resolves such strings to
 * catalog records and blob bytes. Two process-wide caches, keyed by full path ignoring case, hold
 * each package's catalog index and file stamp. RegisterCatalog fills both, TryResolveAsset and
 * TryGetOpenMediaSource load catalogs on first use, and the invalidation methods clear both
 * together with the blob store's own cache. Cached entries stay until invalidated; nothing here
 * compares them with the file on disk again.
 */
using System.Linq;
using System.Collections.Concurrent;
using System.IO;
using InRef.Models;
using InRef.Models.Assets;

namespace InRef.Services.Package;

internal static class InRefPackageMediaSource
{
    private const string Prefix = "inrefpkg|";
    /// <summary>
    /// Indexes assets by id, ignoring case. Records with blank ids are dropped. When ids repeat, as
    /// with "A1" and "a1", the first record in enumeration order wins.
    /// </summary>
    private sealed class CatalogIndex
    {
        public CatalogIndex(IEnumerable<PackedAssetRecord> assets)
        {
            var items = assets;
            AssetsById = items
                .Where(asset => !string.IsNullOrWhiteSpace(asset.PackedAssetId))
                .GroupBy(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }

        public IReadOnlyDictionary<string, PackedAssetRecord> AssetsById { get; }
    }

    private static readonly ConcurrentDictionary<string, CatalogIndex> CatalogCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the package stamp taken at registration or at the first CreateSourceStamp call; it is
    /// not refreshed until the package is invalidated.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FileStamp> PackageStampCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The second count is the stamp cache, reported under the name RecordSets.
    /// </summary>
    internal static (int Catalogs, int RecordSets) CacheCountsForDiagnostics => (CatalogCache.Count, PackageStampCache.Count);

    /// <summary>
    /// Replaces both cache entries for the package. Unlike InvalidatePackage, an invalid path lets
    /// the GetFullPath exception escape.
    /// </summary>
    public static void RegisterCatalog(string? packagePath, IEnumerable<PackedAssetRecord>? assets)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || assets is null)
        {
            return;
        }

        var normalized = System.IO.Path.GetFullPath(packagePath!);
        CatalogCache[normalized] = new CatalogIndex(assets);
        PackageStampCache[normalized] = FileStamp.FromPath(normalized);
    }

    public static void InvalidatePackage(string? packagePath)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            return;
        }

        try
        {
            var normalized = System.IO.Path.GetFullPath(packagePath!);
            CatalogCache.TryRemove(normalized, out _);
            PackageStampCache.TryRemove(normalized, out _);
            InRefBlobStore.InvalidatePackage(normalized);
        }
        catch
        {
            // Ignore malformed cache invalidation requests.
        }
    }

    internal static void InvalidateAllPackages()
    {
        // Keys are copied into an array first, because InvalidatePackage removes entries from
        // these same dictionaries during the loop.
        var paths = CatalogCache.Keys
            .Concat(PackageStampCache.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var path in paths)
        {
            InvalidatePackage(path);
        }

        // The whole blob store cache is cleared, including packages that were never registered
        // here.
        InRefBlobStore.InvalidateAllPackages();
    }

    public static bool IsPackageMediaSource(string? source)
    {
        return !string.IsNullOrWhiteSpace(source)
            && source!.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
    }

    public static string Create(string packagePath, PackedAssetRecord asset)
    {
        // A null asset yields an empty string, just like a blank path or id in the overload below.
        return asset is null
            ? string.Empty
            : Create(packagePath, asset.PackedAssetId, asset.Extension, asset.OriginalName);
    }

    /// <summary>
    /// EscapeDataString encodes '|', so the separators cannot appear inside a field. For example,
    /// path C:\p.inref, id "a b" and extension "png" give "inrefpkg|C%3A%5Cp.inref|a%20b|.png".
    /// </summary>
    public static string Create(string? packagePath, string? assetId, string? extension, string? originalName = null)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || string.IsNullOrWhiteSpace(assetId))
        {
            return string.Empty;
        }

        var normalizedExtension = NormalizeExtension(extension, originalName);
        var path = System.IO.Path.GetFullPath(packagePath!);
        return Prefix +
               Uri.EscapeDataString(path) +
               "|" +
               Uri.EscapeDataString(assetId!) +
               "|" +
               Uri.EscapeDataString(normalizedExtension);
    }

    public static bool TryParse(string? source, out string packagePath, out string assetId, out string extension)
    {
        packagePath = string.Empty;
        assetId = string.Empty;
        extension = string.Empty;
        // The prefix match ignores case. At least the path and id parts are needed; the extension
        // part is optional, and any parts past the third are ignored.
        if (!IsPackageMediaSource(source))
        {
            return false;
        }

        var payload = source![Prefix.Length..];
        var parts = payload.Split('|');
        if (parts.Length < 2)
        {
            return false;
        }

        try
        {
            packagePath = Uri.UnescapeDataString(parts[0]);
            assetId = Uri.UnescapeDataString(parts[1]);
            extension = parts.Length >= 3 ? Uri.UnescapeDataString(parts[2]) : string.Empty;
            return !string.IsNullOrWhiteSpace(packagePath) && !string.IsNullOrWhiteSpace(assetId);
        }
        catch
        {
            // Outputs are reset on an unescape failure, so a false result never leaves partly
            // filled values.
            packagePath = string.Empty;
            assetId = string.Empty;
            extension = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// This uses the encoded extension when there is one; otherwise it falls back to
    /// Path.GetExtension of the whole string, which also covers ordinary file paths.
    /// </summary>
    public static string GetLogicalExtension(string? source)
    {
        if (TryParse(source, out _, out _, out var extension) && !string.IsNullOrWhiteSpace(extension))
        {
            return extension;
        }

        try
        {
            return string.IsNullOrWhiteSpace(source)
                ? string.Empty
                : System.IO.Path.GetExtension(source!) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static bool TryResolveAsset(string? source, out string packagePath, out PackedAssetRecord? asset)
    {
        asset = null;
        packagePath = string.Empty;
        if (!TryParse(source, out packagePath, out var assetId, out _))
        {
            return false;
        }

        // A missing file fails before the cache is consulted, even when a catalog for that path is
        // still cached.
        if (!File.Exists(packagePath))
        {
            return false;
        }

        try
        {
            var normalizedPath = System.IO.Path.GetFullPath(packagePath);
            // On a cache miss the catalog is read from disk. If several calls race, the factory
            // may run more than once, but only one index is kept.
            var index = CatalogCache.GetOrAdd(normalizedPath, path =>
            {
                var catalog = InRefPackageReader.ReadCatalog(path);
                return new CatalogIndex(catalog.Assets);
            });

            if (!index.AssetsById.TryGetValue(assetId, out var match))
            {
                return false;
            }

            asset = match;
            return true;
        }
        catch
        {
            asset = null;
            return false;
        }
    }

    /// <summary>
    /// Opens the package's asset index (its catalog), reading it once and keeping it until the
    /// package is invalidated; false when the file is missing or its catalog cannot be read.
    /// </summary>
    public static bool TryGetOpenMediaSource(string? packagePath, out IReadOnlyDictionary<string, PackedAssetRecord> assetsById)
    {
        // On failure an empty dictionary is returned, so callers can still enumerate the result
        // safely.
        assetsById = new Dictionary<string, PackedAssetRecord>();
        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
        {
            return false;
        }

        try
        {
            var normalizedPath = System.IO.Path.GetFullPath(packagePath);
            // This shares the cache entry with TryResolveAsset, so either one loads the catalog
            // for both.
            assetsById = CatalogCache.GetOrAdd(normalizedPath, path => new CatalogIndex(InRefPackageReader.ReadCatalog(path).Assets)).AssetsById;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryReadBytes(string? source, out byte[] bytes, out PackedAssetRecord? asset)
    {
        bytes = Array.Empty<byte>();
        if (!TryResolveAsset(source, out var packagePath, out asset) || asset is null)
        {
            return false;
        }

        try
        {
            bytes = InRefBlobStore.ReadBlob(packagePath, asset);
            // An empty blob counts as failure, but the resolved asset is still returned in that
            // case; only an exception clears it.
            return bytes.Length > 0;
        }
        catch
        {
            bytes = Array.Empty<byte>();
            asset = null;
            return false;
        }
    }

    /// <summary>
    /// Builds a change stamp for one asset from its package stamp. It combines the package's
    /// last-write ticks with the package size plus the blob length. For example, a 10,000-byte
    /// package and a 256-byte blob give size 10,256.
    /// </summary>
    public static FileStamp CreateSourceStamp(string? packagePath, PackedAssetRecord? asset)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            return new FileStamp(0, Math.Max(0, asset?.BlobLength ?? 0));
        }

        try
        {
            var normalizedPath = System.IO.Path.GetFullPath(packagePath!);
            var packageStamp = PackageStampCache.GetOrAdd(normalizedPath, FileStamp.FromPath);
            // An all-zero package stamp, like a blank path or an exception, falls back to zero
            // ticks and the blob length alone. Negative lengths are clamped to 0.
            if (packageStamp.LastWriteTicks == 0 && packageStamp.FileSize == 0)
            {
                return new FileStamp(0, Math.Max(0, asset?.BlobLength ?? 0));
            }

            var stableSize = packageStamp.FileSize + Math.Max(0, asset?.BlobLength ?? 0);
            return new FileStamp(packageStamp.LastWriteTicks, stableSize);
        }
        catch
        {
            return new FileStamp(0, Math.Max(0, asset?.BlobLength ?? 0));
        }
    }

    /// <summary>
    /// For example, "png" becomes ".png", and a null extension with the name "photo.JPG" gives
    /// ".JPG". Case is kept, and blank input with no name gives an empty string.
    /// </summary>
    private static string NormalizeExtension(string? extension, string? originalName)
    {
        var normalized = extension ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized) && !string.IsNullOrWhiteSpace(originalName))
        {
            normalized = System.IO.Path.GetExtension(originalName) ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (!normalized.StartsWith('.'))
        {
            normalized = "." + normalized;
        }

        return normalized;
    }
}
