/*
 * Builds a read-only, in-memory brush catalog from a root directory and hands validated files back
 * to callers. Load parses catalog.json with strict shape rules, then ParseAsset checks each
 * entry's text fields, resolves its preview and package paths inside the root without links,
 * sniffs the preview's image signature, matches the package's size and SHA-256, and opens the ZIP
 * to require a fixed brush layout. The resulting NetworkTestAsset records keep the verified sizes
 * and hashes so that OpenValidatedPreview and OpenValidatedPackage can check them again on every
 * open. AssetStoreIdRules supplies the identifier grammar used for catalog ids, lookups, ZIP
 * folder names and manifest names.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorveDor.Collaboration.Server;

/// <summary>
/// Immutable index of deliberately public brush listings. The catalog is loaded entirely at startup, giving
/// the listing and download endpoints a read-only in-memory view with no database dependency. Static files
/// are resolved against the configured root and each package is checked against its declared size and hash.
/// </summary>
internal sealed class NetworkTestAssetStore
{
    /// <summary>
    /// The only catalog version accepted; Load rejects any other value, including a non-integer
    /// one.
    /// </summary>
    public const int SchemaVersion = 1;
    public const int MaximumAssetCount = 5000;
    /// <summary>
    /// Checked against the file length before the whole catalog is read into memory and parsed.
    /// </summary>
    private const int MaximumCatalogBytes = 4 * 1024 * 1024;
    private const long MaximumPreviewBytes = 16L * 1024 * 1024;
    private const long MaximumPackageBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Caps the summed declared uncompressed size of a package's files, well below the 512 MiB
    /// allowed for the compressed package itself.
    /// </summary>
    private const long MaximumExpandedPackageBytes = 32L * 1024 * 1024;
    /// <summary>
    /// An early bound checked before any per-entry work; a valid package holds at most four entries
    /// (three files and one optional folder entry).
    /// </summary>
    private const int MaximumPackageEntries = 16;

    /// <summary>
    /// Ordinal lookup from asset id to asset, so "Brush" and "brush" are different keys.
    /// </summary>
    private readonly IReadOnlyDictionary<string, NetworkTestAsset> _byId;

    private NetworkTestAssetStore(string rootPath, IReadOnlyList<NetworkTestAsset> assets)
    {
        RootPath = rootPath;
        Assets = assets;
        // ToDictionary would throw on a repeated id, but Load has already rejected duplicates with
        // a clearer message before it gets here.
        _byId = assets.ToDictionary(asset => asset.Id, StringComparer.Ordinal);
    }

    public string RootPath { get; }
    public IReadOnlyList<NetworkTestAsset> Assets { get; }

    /// <summary>Return an exact-match asset while rejecting identifiers outside the catalog grammar.</summary>
    public bool TryGet(string assetId, out NetworkTestAsset asset)
    {
        // The grammar check runs first, so malformed ids never reach the dictionary; a caller must
        // test the return value because the out value is null on failure.
        if (AssetStoreIdRules.IsValid(assetId) && _byId.TryGetValue(assetId, out var found))
        {
            asset = found;
            return true;
        }

        asset = null!;
        return false;
    }

    /// <summary>
    /// The only way to build a store, because the constructor is private; any invalid entry aborts
    /// the whole load with an exception instead of skipping that asset.
    /// </summary>
    public static NetworkTestAssetStore Load(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException("assetStore.rootPath is required.");
        }

        // The root is made absolute once here, and every later containment check and resolved path
        // is built from this value.
        var root = Path.GetFullPath(rootPath);
        if (!Directory.Exists(root))
        {
            throw new ArgumentException("The configured asset-store root does not exist.");
        }
        RejectReparsePoint(root, "asset-store root");

        // The catalog itself goes through the same relative-path, containment and link checks as
        // the asset files.
        var catalogPath = ResolveContainedFile(root, "catalog.json", "asset-store catalog");
        var catalogInfo = new FileInfo(catalogPath);
        // A zero-length catalog is rejected here, before parsing, rather than surfacing as a JSON
        // parse error.
        if (catalogInfo.Length <= 0 || catalogInfo.Length > MaximumCatalogBytes)
        {
            throw new InvalidDataException("catalog.json is empty or exceeds the 4 MiB limit.");
        }

        // MaxDepth 8 is ample for root, array, asset object and tags array, and comments or
        // trailing commas make the parse throw.
        using var document = JsonDocument.Parse(File.ReadAllBytes(catalogPath), new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8,
        });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("catalog.json must contain a JSON object.");
        }
        // This must run before the GetProperty calls below, which throw on a missing name; after
        // it, both properties are known to exist exactly once.
        RequireExactProperties(document.RootElement, "catalog.json", "schemaVersion", "assets");

        if (!document.RootElement.GetProperty("schemaVersion").TryGetInt32(out var schemaVersion)
            || schemaVersion != SchemaVersion)
        {
            throw new InvalidDataException("catalog.json must declare schemaVersion 1.");
        }

        // The pattern both checks the kind and binds the array, so a null or object value falls
        // into the error branch.
        if (document.RootElement.GetProperty("assets") is not { ValueKind: JsonValueKind.Array } assetsElement)
        {
            throw new InvalidDataException("catalog.json assets must be an array.");
        }
        // The count is checked before any entry is parsed, so an oversized catalog fails before
        // any file is hashed or opened.
        var count = assetsElement.GetArrayLength();
        if (count > MaximumAssetCount)
        {
            throw new InvalidDataException($"catalog.json exceeds the {MaximumAssetCount} asset limit.");
        }

        var assets = new List<NetworkTestAsset>(count);
        // Tracks ids already accepted; the first repeat, compared ordinally, aborts the load and
        // names the id.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in assetsElement.EnumerateArray())
        {
            var asset = ParseAsset(root, element);
            if (!identifiers.Add(asset.Id))
            {
                throw new InvalidDataException("catalog.json contains duplicate asset id '" + asset.Id + "'.");
            }

            assets.Add(asset);
        }

        // The list is wrapped read-only so callers of Assets cannot add or remove entries.
        return new NetworkTestAssetStore(root, assets.AsReadOnly());
    }

    /// <summary>
    /// Cheap metadata checks come first and file work last; of the file steps, the package size
    /// comparison runs before hashing, and hashing before the ZIP is opened.
    /// </summary>
    private static NetworkTestAsset ParseAsset(string root, JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Every catalog asset must be a JSON object.");
        }
        RequireExactProperties(
            element,
            "catalog asset",
            "id",
            "title",
            "description",
            "creator",
            "kind",
            "tags",
            "revision",
            "previewFile",
            "packageFile",
            "fileName",
            "sha256",
            "sizeBytes");

        // Length 128 matches the grammar's own limit, so an over-long id is reported by
        // RequiredString before the grammar check.
        var id = RequiredString(element, "id", 128);
        if (!AssetStoreIdRules.IsValid(id))
        {
            throw new InvalidDataException("An asset id must match lowercase ^[a-z0-9]+(?:[._-][a-z0-9]+)*$ and contain at most 128 characters.");
        }
        var title = RequiredString(element, "title", 256);
        var description = RequiredString(element, "description", 4096, allowEmpty: true);
        var creator = RequiredString(element, "creator", 256);
        // Only the exact lowercase "brush" passes; NetworkTestAsset then hard-codes Kind instead
        // of storing it.
        if (!string.Equals(RequiredString(element, "kind", 32), "brush", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Asset '" + id + "' kind must be exactly 'brush'.");
        }
        // Rejects zero, negatives and values outside the Int32 range; a revision given as 1.5 also
        // fails TryGetInt32.
        if (!element.GetProperty("revision").TryGetInt32(out var revision) || revision <= 0)
        {
            throw new InvalidDataException("Asset '" + id + "' revision must be a positive integer.");
        }

        var tags = ReadTags(element.GetProperty("tags"), id);
        var previewFile = RequiredString(element, "previewFile", 512);
        var packageFile = RequiredString(element, "packageFile", 512);
        var fileName = RequiredString(element, "fileName", 255);
        // The download name is tied to the id, e.g. id "soft-round" requires fileName
        // "soft-round.zip".
        ValidateDownloadFileName(fileName, id);
        if (!string.Equals(Path.GetExtension(packageFile), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Asset '" + id + "' packageFile must identify a .zip file.");
        }
        // Together with the check above, packageFile "packages/soft-round.zip" passes for fileName
        // "soft-round.zip", while "packages/other.zip" fails.
        if (!string.Equals(Path.GetFileName(packageFile), fileName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Asset '" + id + "' packageFile leaf must match fileName.");
        }

        // Lower-casing lets the catalog use upper-case hex while still comparing equal to the
        // lower-case hash ComputeSha256 produces; shorter values pass the length cap and are
        // caught by the 64-character test.
        var sha256 = RequiredString(element, "sha256", 64).ToLowerInvariant();
        if (sha256.Length != 64 || sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("Asset '" + id + "' sha256 must contain 64 hexadecimal characters.");
        }
        // A non-integer, zero, negative or over-512 MiB size is rejected before any file on disk
        // is touched.
        if (!element.GetProperty("sizeBytes").TryGetInt64(out var declaredSize) || declaredSize <= 0 || declaredSize > MaximumPackageBytes)
        {
            throw new InvalidDataException("Asset '" + id + "' sizeBytes is outside the supported range.");
        }

        // Both paths must exist as regular files inside the root with no link in any path
        // component, or the load fails.
        var previewPath = ResolveContainedFile(root, previewFile, "asset '" + id + "' preview");
        var packagePath = ResolveContainedFile(root, packageFile, "asset '" + id + "' package");
        var previewInfo = new FileInfo(previewPath);
        if (previewInfo.Length <= 0 || previewInfo.Length > MaximumPreviewBytes)
        {
            throw new InvalidDataException("Asset '" + id + "' preview is empty or exceeds 16 MiB.");
        }
        // The content type is fixed now from extension plus header, so serving a preview later
        // needs no sniffing.
        var previewContentType = DetectPreviewContentType(previewPath);
        // The preview hash and length are kept so OpenValidatedPreview can detect a file replaced
        // after startup.
        var previewSha256 = ComputeSha256(previewPath);

        var packageInfo = new FileInfo(packagePath);
        // Comparing lengths first avoids hashing up to 512 MiB when the size already disagrees.
        if (packageInfo.Length != declaredSize)
        {
            throw new InvalidDataException("Asset '" + id + "' sizeBytes does not match packageFile.");
        }
        var actualSha256 = ComputeSha256(packagePath);
        if (!FixedTimeEqualsHex(sha256, actualSha256))
        {
            throw new InvalidDataException("Asset '" + id + "' sha256 does not match packageFile.");
        }
        // Runs only after the hash matches, so the archive being inspected is exactly the one the
        // catalog declared.
        ValidateBrushPackage(packagePath, id);

        // Stores the computed hash and the on-disk length rather than the catalog strings, though
        // both have just been shown equal.
        return new NetworkTestAsset(
            id,
            title,
            description,
            creator,
            tags,
            revision,
            previewPath,
            previewContentType,
            previewInfo.Length,
            previewSha256,
            packagePath,
            fileName,
            actualSha256,
            packageInfo.Length);
    }

    /// <summary>
    /// Tags keep catalog order; duplicates are found case-insensitively, so "Ink" followed by "ink"
    /// fails the asset.
    /// </summary>
    private static IReadOnlyList<string> ReadTags(JsonElement element, string assetId)
    {
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > 32)
        {
            throw new InvalidDataException("Asset '" + assetId + "' tags must be an array of at most 32 values.");
        }

        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                throw new InvalidDataException("Asset '" + assetId + "' contains a non-string tag.");
            }

            var tag = item.GetString() ?? string.Empty;
            // Each tag must be 1 to 64 characters with no leading or trailing whitespace and no
            // control characters.
            if (!IsBoundedText(tag, 64, allowEmpty: false) || !seen.Add(tag))
            {
                throw new InvalidDataException("Asset '" + assetId + "' contains an invalid or duplicate tag.");
            }
            result.Add(tag);
        }

        return result.AsReadOnly();
    }

    /// <summary>
    /// The error names only the JSON property, not the asset, since the id may not be known yet
    /// when this runs.
    /// </summary>
    private static string RequiredString(JsonElement element, string name, int maximumLength, bool allowEmpty = false)
    {
        if (element.GetProperty(name) is not { ValueKind: JsonValueKind.String } value)
        {
            throw new InvalidDataException(name + " must be a string.");
        }

        // A JSON string never yields null here; the fallback only satisfies the nullable return
        // type.
        var text = value.GetString() ?? string.Empty;
        if (!IsBoundedText(text, maximumLength, allowEmpty))
        {
            throw new InvalidDataException(name + " is empty, too long, or contains unsafe whitespace/control characters.");
        }
        return text;
    }

    private static bool IsBoundedText(string value, int maximumLength, bool allowEmpty)
    {
        // Trim equality rejects values like " Soft" or "Soft\t"; a value of only spaces fails too,
        // because it differs from its trimmed form.
        return value.Length <= maximumLength && (allowEmpty || value.Length > 0)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);
    }

    private static void ValidateDownloadFileName(string value, string assetId)
    {
        // The id grammar already keeps separators and invalid characters out of the id, so in
        // practice the first test decides.
        if (!string.Equals(value, assetId + ".zip", StringComparison.Ordinal)
            || !string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal)
            || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidDataException($"Asset '{assetId}' fileName must be exactly '{assetId}.zip'.");
        }
    }

    /// <summary>Resolve a POSIX-style relative path without allowing rooted values, drive components, or backslashes.</summary>
    private static string ResolveContainedFile(string root, string relativePath, string description)
    {
        // Rejects rooted paths, drive colons, backslashes and empty, "." or ".." segments before
        // any filesystem call.
        if (!IsSafeRelativePath(relativePath))
        {
            throw new InvalidDataException("The " + description + " path is not a safe relative path.");
        }

        // Forward slashes become the platform separator, so catalog paths are written POSIX-style
        // on every OS.
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "/srv/assets2/x" from passing as inside
        // root "/srv/assets".
        var containedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Windows compares case-insensitively here, matching its file system; other platforms
        // compare ordinally.
        if (!candidate.StartsWith(containedRoot, PathComparison))
        {
            throw new InvalidDataException("The " + description + " path escapes assetStore.rootPath.");
        }
        if (!File.Exists(candidate))
        {
            throw new InvalidDataException("The " + description + " file does not exist.");
        }
        // Existence is tested first because RejectReparsePath reads attributes of every component
        // and would throw a less clear error on a missing file.
        RejectReparsePath(root, candidate, description);

        return candidate;
    }

    /// <summary>
    /// Shared by catalog paths and ZIP entry names, so both follow the same segment rules.
    /// </summary>
    private static bool IsSafeRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > 512
            || Path.IsPathRooted(value)
            || value.Contains(':')
            || value.Contains('\\')
            || value.Any(char.IsControl))
        {
            return false;
        }

        var parts = value.Split('/');
        // Splitting "a//b" or "a/" yields an empty part, so doubled or trailing slashes are
        // rejected.
        return parts.Length > 0 && parts.All(part => part.Length > 0 && part != "." && part != "..");
    }

    /// <summary>
    /// Checks the root and then each step toward the file, e.g. "previews", then "previews/a.png",
    /// so a linked folder anywhere in between fails.
    /// </summary>
    private static void RejectReparsePath(string root, string filePath, string description)
    {
        RejectReparsePoint(root, "asset-store root");
        // The file is already known to be under root, so the relative path has no ".." segments to
        // walk.
        var remainder = Path.GetRelativePath(root, filePath);
        var current = root;
        foreach (var part in remainder.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            current = Path.Combine(current, part);
            RejectReparsePoint(current, description);
        }
    }

    private static void RejectReparsePoint(string path, string description)
    {
        // Follows no link itself; it reports the attributes of the entry named by the path, which
        // is how links are detected.
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("The " + description + " cannot use a symbolic link, junction, or reparse point.");
        }
    }

    /// <summary>Validate image signatures instead of trusting client metadata or file extensions alone.</summary>
    private static string DetectPreviewContentType(string path)
    {
        // Twelve bytes cover the longest signature checked, the WebP RIFF header.
        Span<byte> header = stackalloc byte[12];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A single Read may return fewer bytes than asked for; each format below checks the count
        // it needs.
        var read = stream.Read(header);

        // The extension picks the format and the header must confirm it, so a PNG renamed to .gif
        // is rejected.
        var extension = Path.GetExtension(path);
        if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            && read >= 8
            && header[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            return "image/png";
        }
        // This tests four exact extension spellings rather than a case-insensitive comparison like
        // the other formats.
        if ((extension == ".jpg" || extension == ".jpeg" || extension == ".JPG" || extension == ".JPEG")
            && read >= 3
            && header[0] == 0xFF
            && header[1] == 0xD8
            && header[2] == 0xFF)
        {
            return "image/jpeg";
        }
        if (extension.Equals(".gif", StringComparison.OrdinalIgnoreCase)
            && read >= 6
            && Encoding.ASCII.GetString(header[..6]) is "GIF87a" or "GIF89a")
        {
            return "image/gif";
        }
        // Bytes 4 to 8 of a RIFF header hold a length and are not checked; only the "RIFF" and
        // "WEBP" tags are.
        if (extension.Equals(".webp", StringComparison.OrdinalIgnoreCase)
            && read >= 12
            && Encoding.ASCII.GetString(header[..4]) == "RIFF"
            && Encoding.ASCII.GetString(header[8..12]) == "WEBP")
        {
            return "image/webp";
        }

        throw new InvalidDataException("Asset preview extension and file signature must identify PNG, JPEG, GIF, or WebP.");
    }

    /// <summary>
    /// Accepts only a folder named after the id holding exactly one manifest, one tip.png and one
    /// thumbnail.png, with limited expanded size.
    /// </summary>
    private static void ValidateBrushPackage(string path, string assetId)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);

        // The archive is opened over the stream in read mode; disposing it also closes the stream
        // because leaveOpen is false.
        var entryCount = archive.Entries.Count;
        if (entryCount <= 0 || entryCount > MaximumPackageEntries)
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP has an invalid entry count.");
        }

        // Entries whose names end in "/" are folders; at most one is allowed and it must be
        // exactly "<id>/".
        var directoryEntries = archive.Entries.Where(entry => entry.FullName.EndsWith("/", StringComparison.Ordinal)).ToArray();
        if (directoryEntries.Length > 1 || directoryEntries.Any(entry => !string.Equals(entry.FullName, assetId + "/", StringComparison.Ordinal)))
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP contains an unexpected directory entry.");
        }
        if (directoryEntries.Any(IsSymbolicLink))
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP cannot contain symbolic links.");
        }

        var fileEntries = archive.Entries.Where(entry => !entry.FullName.EndsWith("/", StringComparison.Ordinal)).ToArray();
        // Three files plus the three flags below mean exactly one of each kind; two manifests
        // would leave a flag unset and fail after the loop.
        if (fileEntries.Length != 3)
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP must contain exactly a brush manifest, tip.png, and thumbnail.png.");
        }

        // Case-insensitive, so "x/Tip.png" and "x/tip.png" count as duplicates even though ZIP
        // names are case-sensitive.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? topFolder = null;
        var hasManifest = false;
        var hasTip = false;
        var hasThumbnail = false;
        long totalUncompressed = 0;
        foreach (var entry in fileEntries)
        {
            // After this call every file is known to sit directly under "<id>/".
            ValidateZipEntryPath(entry.FullName, assetId, ref topFolder);
            if (!paths.Add(entry.FullName))
            {
                throw new InvalidDataException("Asset '" + assetId + "' ZIP contains duplicate paths.");
            }
            if (IsSymbolicLink(entry))
            {
                throw new InvalidDataException("Asset '" + assetId + "' ZIP cannot contain symbolic links.");
            }

            // Uses each entry's declared uncompressed length; checked arithmetic throws
            // OverflowException rather than wrapping, and DrainZipEntry later holds each entry to
            // that declared length.
            totalUncompressed = checked(totalUncompressed + entry.Length);
            if (totalUncompressed > MaximumExpandedPackageBytes)
            {
                throw new InvalidDataException("Asset '" + assetId + "' ZIP expands beyond 32 MiB.");
            }

            var filename = Path.GetFileName(entry.FullName);
            // ".inrefbrush" is 11 characters, so "soft.inrefbrush" leaves "soft" for the grammar
            // check, while a bare ".inrefbrush" leaves "" and fails.
            var isManifest = filename.EndsWith(".inrefbrush", StringComparison.Ordinal)
                && AssetStoreIdRules.IsValid(filename[..^".inrefbrush".Length]);
            var isTip = string.Equals(filename, "tip.png", StringComparison.Ordinal);
            var isThumbnail = string.Equals(filename, "thumbnail.png", StringComparison.Ordinal);
            if (!isManifest && !isTip && !isThumbnail)
            {
                throw new InvalidDataException("Asset '" + assetId + "' ZIP contains an unexpected file.");
            }
            hasManifest |= isManifest;
            hasTip |= isTip;
            hasThumbnail |= isThumbnail;
            // Decompresses the whole entry, so corrupt data or a size that differs from the header
            // is caught at startup.
            DrainZipEntry(entry, assetId, requirePng: isTip || isThumbnail, requireNonEmpty: isManifest);
        }

        // Reached only when every file was individually valid; reports a missing kind that the
        // count check could not catch alone.
        if (!hasManifest || !hasTip || !hasThumbnail)
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP is missing its brush manifest, tip.png, or thumbnail.png.");
        }
    }

    private static void ValidateZipEntryPath(string value, string assetId, ref string? topFolder)
    {
        if (!IsSafeRelativePath(value))
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP contains an unsafe path.");
        }

        var parts = value.Split('/');
        if (parts.Length != 2 || !AssetStoreIdRules.IsValid(parts[0]) || !string.Equals(parts[0], assetId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP files must share one safe top-level folder.");
        }
        // The first file sets topFolder; since each folder must equal the id, later files can only
        // match it.
        topFolder ??= parts[0];
        if (!string.Equals(topFolder, parts[0], StringComparison.Ordinal))
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP contains more than one top-level folder.");
        }
    }

    /// <summary>
    /// The upper 16 bits of ExternalAttributes hold the Unix mode for archives written on Unix;
    /// file type bits 0xA000 mean a symbolic link.
    /// </summary>
    private static bool IsSymbolicLink(ZipArchiveEntry entry)
    {
        // Unsigned shift keeps a set high bit from spreading ones into the mode.
        return (entry.ExternalAttributes >>> 16) is var unixMode && (unixMode & 0xF000) == 0xA000;
    }

    /// <summary>
    /// Reads to the end without storing anything, keeping only the first eight bytes for the PNG
    /// check.
    /// </summary>
    private static void DrainZipEntry(ZipArchiveEntry entry, string assetId, bool requirePng, bool requireNonEmpty)
    {
        using var input = entry.Open();
        var buffer = new byte[8192];
        long written = 0;
        int count;
        var signature = new byte[8];
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The signature fills across reads: if the first read returns 5 bytes and the next
            // 8192, the second copies 3 bytes at offset 5.
            if (written < signature.Length)
            {
                Buffer.BlockCopy(buffer, 0, signature, (int)written, Math.Min(count, signature.Length - (int)written));
            }
            written += count;
            // Stops decompressing as soon as output passes the declared length or the 32 MiB cap,
            // instead of reading the stream to its end first.
            if (written > entry.Length || written > MaximumExpandedPackageBytes)
            {
                throw new InvalidDataException("Asset '" + assetId + "' ZIP entry exceeds its declared safe size.");
            }
        }
        // Fewer bytes than declared means the stream ended early.
        if (written != entry.Length)
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP contains a truncated entry.");
        }
        if (requireNonEmpty && written == 0)
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP brush manifest is empty.");
        }
        // Files shorter than eight bytes fail here, as does any file not starting with the PNG
        // signature.
        if (requirePng && (written < signature.Length || !signature.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })))
        {
            throw new InvalidDataException("Asset '" + assetId + "' ZIP tip and thumbnail files must be valid PNG images.");
        }
    }

    /// <summary>
    /// Every listed name must appear exactly once and nothing else may; JSON duplicates are caught
    /// because enumeration yields each occurrence.
    /// </summary>
    private static void RequireExactProperties(JsonElement element, string description, params string[] required)
    {
        var requiredSet = new HashSet<string>(required, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!requiredSet.Contains(property.Name) || !seen.Add(property.Name))
            {
                throw new InvalidDataException("The " + description + " contains an unknown or duplicate property.");
            }
        }
        // Seen names are a subset of the required set, so equal counts prove all of them are
        // present.
        if (seen.Count != requiredSet.Count)
        {
            throw new InvalidDataException("The " + description + " is missing a required property.");
        }
    }

    internal static string ComputeSha256(string path)
    {
        // A 1 MiB buffer with sequential-scan access, since the whole file is read once from start
        // to end.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        // Lowercase hex, the form ParseAsset normalises catalog hashes to before comparing.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static bool FixedTimeEqualsHex(string expected, string actual)
    {
        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        var actualBytes = Encoding.ASCII.GetBytes(actual);
        // Different lengths simply compare unequal; both inputs are 64 characters here.
        return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    /// <summary>
    /// Matches the case rules of the platform file system for containment checks.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}

/// <summary>
/// A validated public brush asset. When a preview or package is opened, the file is rechecked for reparse
/// points, then its size and hash are verified on the already opened stream, which is returned rewound.
/// </summary>
internal sealed class NetworkTestAsset
{
    public NetworkTestAsset(
        string id,
        string title,
        string description,
        string creator,
        IReadOnlyList<string> tags,
        int revision,
        string previewPath,
        string previewContentType,
        long previewSizeBytes,
        string previewSha256,
        string packagePath,
        string fileName,
        string packageSha256,
        long packageSizeBytes)
    {
        Id = id;
        Title = title;
        Description = description;
        Creator = creator;
        Tags = tags;
        Revision = revision;
        PreviewPath = previewPath;
        PreviewContentType = previewContentType;
        PreviewSizeBytes = previewSizeBytes;
        PreviewSha256 = previewSha256;
        PackagePath = packagePath;
        FileName = fileName;
        PackageSha256 = packageSha256;
        PackageSizeBytes = packageSizeBytes;
    }

    public string Id { get; }
    public string Title { get; }
    public string Description { get; }
    public string Creator { get; }
    /// <summary>
    /// Constant because ParseAsset accepts no other kind.
    /// </summary>
    public string Kind => "brush";
    public IReadOnlyList<string> Tags { get; }
    public int Revision { get; }
    public string PreviewPath { get; }
    public string PreviewContentType { get; }
    public long PreviewSizeBytes { get; }
    public string PreviewSha256 { get; }
    public string PackagePath { get; }
    public string FileName { get; }
    public string PackageSha256 { get; }
    public long PackageSizeBytes { get; }

    /// <summary>
    /// Each call opens, checks and returns a new stream that the caller must dispose.
    /// </summary>
    public FileStream OpenValidatedPreview() => OpenValidated(PreviewPath, PreviewSizeBytes, PreviewSha256, "preview");
    public FileStream OpenValidatedPackage() => OpenValidated(PackagePath, PackageSizeBytes, PackageSha256, "package");

    /// <summary>
    /// The hash is computed over the same handle that is returned, and FileShare.Read bars writers
    /// while it is open, so what passed the check is what gets read.
    /// </summary>
    private FileStream OpenValidated(string path, long expectedSize, string expectedSha256, string description)
    {
        FileStream? stream = null;
        try
        {
            // A link created after startup fails before the file is opened.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException($"Asset '{Id}' {description} became a reparse point.");
            }
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
            // A size mismatch is cheap to detect and skips hashing a file known to be different.
            if (stream.Length != expectedSize)
            {
                throw new InvalidDataException($"Asset '{Id}' {description} size changed after startup.");
            }
            // Hashing reads to the end, leaving the position at the end of the file.
            var actualSha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(expectedSha256),
                    Encoding.ASCII.GetBytes(actualSha256)))
            {
                throw new InvalidDataException($"Asset '{Id}' {description} changed after startup.");
            }
            // Without the rewind the caller would read nothing.
            stream.Position = 0;
            return stream;
        }
        catch
        {
            // On any failure the stream is closed before rethrowing; on success ownership passes
            // to the caller.
            stream?.Dispose();
            throw;
        }
    }
}

internal static class AssetStoreIdRules
{
    /// <summary>
    /// Accepts lowercase ASCII letters and digits in runs joined by single '-', '.' or '_'; e.g.
    /// "a.b-c" passes while "a..b", "-a", "a-" and "Abc" fail.
    /// </summary>
    public static bool IsValid(string value)
    {
        // The "." and ".." test is also covered by the first-character rule below.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value is "." or "..")
        {
            return false;
        }

        var previousWasSeparator = false;
        foreach (var character in value)
        {
            var isSeparator = character is '-' or '.' or '_';
            var valid = IsLowerAsciiLetterOrDigit(character) || isSeparator;
            // Two separators in a row fail, whichever kinds, so "a-_b" is rejected.
            if (!valid || (isSeparator && previousWasSeparator))
            {
                return false;
            }
            previousWasSeparator = isSeparator;
        }

        // Non-empty is guaranteed by the first check, so both indexes are in range.
        return IsLowerAsciiLetterOrDigit(value[0]) && IsLowerAsciiLetterOrDigit(value[^1]);
    }

    private static bool IsLowerAsciiLetterOrDigit(char value) =>
        (value >= 'a' && value <= 'z') || (value >= '0' && value <= '9');
}
