/*
 * Decides whether a font file may be copied into a package, builds the packed asset record for it,
 * and restores packed fonts to a local cache file. AssessEmbedding loads every typeface in the
 * file through WPF and allows embedding only when each face reports an editable-document right.
 * BuildAssetRecord first tries to reuse a record already held by a package, either remembered per
 * item through RememberPackedSource or found in a preferred package's catalog, and only then
 * hashes the local file. Records use the lowercase hex SHA-256 of the font bytes as their content
 * hash, and MaterializeAssetToCache names and verifies cache files by that same hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Windows.Media;
using InRef.Models.Assets;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Converts a locally picked text font file into portable font assets.
///
/// A browsable font face is always retained as a family reference. The original
/// file bytes are additionally embedded only when WPF reports rights that permit
/// an editable document; unlike images, poster images and media/image previews,
/// the original font blob is never transcoded or certified as an equivalent.
/// </summary>
public sealed class InRefFontImportService
{
    /// <summary>
    /// Matching is case-insensitive, so a name ending in ".TTC" counts as supported.
    /// </summary>
    private static readonly string[] SupportedExtensions = [".ttf", ".otf", ".ttc"];
    private readonly object _retainedOriginsLock = new();
    /// <summary>
    /// Holds one remembered package origin per item Id, guarded by the lock above. A later
    /// RememberPackedSource for the same item replaces the earlier entry, and nothing here removes
    /// entries.
    /// </summary>
    private readonly Dictionary<Guid, RetainedFontOrigin> _retainedOriginsByItemId = new();

    /// <summary>
    /// Checks only the extension, never the file contents. Null or whitespace paths return false.
    /// </summary>
    public static bool IsSupportedPath(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) &&
               SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each rejection returns CanEmbedForEditing false with a message, so callers fall back to
    /// keeping only the family reference. Failures inside the font loading step are also turned
    /// into such a result.
    /// </summary>
    public FontEmbeddingAssessment AssessEmbedding(string? sourcePath, string? expectedFamilyName = null)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return new FontEmbeddingAssessment(
                false,
                null,
                "The managed font file is unavailable, so only its family reference can be saved.");
        }

        if (!IsSupportedPath(sourcePath))
        {
            return new FontEmbeddingAssessment(
                false,
                null,
                "This font-file format is not supported by the managed font library.");
        }

        try
        {
            var fullPath = Path.GetFullPath(sourcePath);
            var directoryPath = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return new FontEmbeddingAssessment(
                    false,
                    null,
                    "The managed font location could not be resolved.");
            }

            // The base URI needs a trailing separator to count as a folder. Without it, relative
            // resolution of the file name would replace the last directory segment.
            var formattedDirectoryPath = AppendDirectorySeparator(directoryPath);
            var folder = new Uri(formattedDirectoryPath, UriKind.Absolute);
            var families = Fonts.GetFontFamilies(folder, Path.GetFileName(fullPath)).ToList();

            if (families.Count == 0)
            {
                return new FontEmbeddingAssessment(
                    false,
                    null,
                    "Windows could not read a font family from this file.");
            }

            // When a family name is given, the file must provide that family, matched either by
            // source suffix or by any localized name.
            if (!string.IsNullOrWhiteSpace(expectedFamilyName) &&
                !families.Any(candidate => FamilyMatches(candidate, expectedFamilyName)))
            {
                return new FontEmbeddingAssessment(
                    false,
                    null,
                    $"The selected family '{expectedFamilyName.Trim()}' is not provided by this font file.");
            }

            // Stable ordering moves matching families to the front and keeps file order otherwise.
            // As a result, the first collected right comes from the requested family.
            var selectedFamilies = string.IsNullOrWhiteSpace(expectedFamilyName)
                ? families
                : families
                    .OrderByDescending(candidate => FamilyMatches(candidate, expectedFamilyName))
                    .ToList();

            // Evaluate every face, including synthetic italic, bold and oblique
            // typefaces. A family-level EmbeddingRights value is not sufficient.
            var typefaces = selectedFamilies
                .SelectMany(family => family.GetTypefaces())
                .ToList();
            var rights = new List<FontEmbeddingRight>(typefaces.Count);
            foreach (var typeface in typefaces)
            {
                // If any single face cannot load its glyph typeface, the whole file is rejected
                // rather than judged on the remaining faces.
                if (!typeface.TryGetGlyphTypeface(out var glyphTypeface) || glyphTypeface is null)
                {
                    return new FontEmbeddingAssessment(
                        false,
                        null,
                        "Windows could not verify the embedding rights for every face in this font file.");
                }

                rights.Add(glyphTypeface.EmbeddingRights);
            }

            if (rights.Count == 0)
            {
                return new FontEmbeddingAssessment(
                    false,
                    null,
                    "Windows could not resolve an embeddable face from this font file.");
            }

            // This is the right of the first face that does not allow editable embedding. It is
            // only reported when the check below fails.
            var mostRestrictiveRight = rights.FirstOrDefault(right => !AllowsEditableDocumentEmbedding(right));
            // When every face allows embedding, the first face's right is reported as
            // representative.
            if (rights.All(AllowsEditableDocumentEmbedding))
            {
                var allowedRight = rights[0];
                return new FontEmbeddingAssessment(
                    true,
                    allowedRight,
                    $"Font embedding is allowed for editable documents ({allowedRight}).");
            }

            return new FontEmbeddingAssessment(
                false,
                mostRestrictiveRight,
                $"The font licence reports {mostRestrictiveRight}; InRef will keep a local family reference instead of copying it into an editable board.");
        }
        catch (Exception ex)
        {
            return new FontEmbeddingAssessment(
                false,
                null,
                "The font embedding rights could not be read: " + ex.Message);
        }
    }

    public PackedAssetRecord? BuildAssetRecord(ImageItemViewModel item, out FontEmbeddingAssessment assessment)
    {
        return BuildAssetRecord(item, null, out assessment);
    }

    /// <summary>
    /// A record already retained by a package is reused before the local file is assessed. In that
    /// case the assessment reports success with no specific right.
    /// </summary>
    public PackedAssetRecord? BuildAssetRecord(
        ImageItemViewModel item,
        string? preferredPackagePath,
        out FontEmbeddingAssessment assessment)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        var retained = TryBuildRetainedAssetRecord(item, preferredPackagePath);
        if (retained is not null)
        {
            assessment = new FontEmbeddingAssessment(
                true,
                null,
                "Reusing the font blob already retained by this package.");
            return retained;
        }

        var sourcePath = item.TextFontSourcePath;
        assessment = AssessEmbedding(sourcePath, item.TextFontFamilyName);
        // Besides passing the assessment, the file must still exist, because it is hashed and
        // recorded as the source hint.
        if (!assessment.CanEmbedForEditing || string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        var fullPath = Path.GetFullPath(sourcePath);
        // The identifier is derived from the file bytes, so two copies of the same font yield the
        // same "font-" plus hash id. The MIME type follows the extension and defaults to TrueType.
        var hash = ComputeSha256(fullPath);
        return new PackedAssetRecord
        {
            PackedAssetId = "font-" + hash,
            ContentHash = hash,
            Kind = PackedAssetKind.Font,
            OriginalName = Path.GetFileName(fullPath),
            MimeType = Path.GetExtension(fullPath).ToLowerInvariant() switch
            {
                ".otf" => "font/otf",
                ".ttc" => "font/collection",
                _ => "font/ttf"
            },
            Extension = Path.GetExtension(fullPath).ToLowerInvariant(),
            SourcePathHint = fullPath
        };
    }

    /// <summary>
    /// Silently ignores an empty id, an empty package path, or a non-font or unnamed asset. A
    /// source hint that is already a package media reference is kept as is, and otherwise one is
    /// built from the package path and the asset.
    /// </summary>
    public void RememberPackedSource(Guid itemId, string packagePath, PackedAssetRecord asset)
    {
        if (itemId == Guid.Empty ||
            string.IsNullOrWhiteSpace(packagePath) ||
            asset is null ||
            asset.Kind != PackedAssetKind.Font ||
            string.IsNullOrWhiteSpace(asset.PackedAssetId))
        {
            return;
        }

        var source = asset.SourcePathHint;
        if (!InRefPackageMediaSource.TryParse(source, out _, out _, out _))
        {
            source = InRefPackageMediaSource.Create(packagePath, asset);
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            return;
        }

        lock (_retainedOriginsLock)
        {
            _retainedOriginsByItemId[itemId] = new RetainedFontOrigin(
                source,
                asset.PackedAssetId,
                asset.ContentHash);
        }
    }

    /// <summary>
    /// Returns a cache path named by the content hash. An existing file with a matching hash, or
    /// any existing file when no hash is recorded, is reused. A mismatched file is deleted and
    /// rewritten.
    /// </summary>
    public string MaterializeAssetToCache(string packagePath, PackedAssetRecord asset)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            throw new ArgumentException("A source package is required.", nameof(packagePath));
        }

        if (asset is null)
        {
            throw new ArgumentNullException(nameof(asset));
        }

        if (asset.Kind != PackedAssetKind.Font)
        {
            throw new InvalidDataException("The packed asset is not a font.");
        }

        // Prefixing "font" lets the extension go through the same supported-type check. A null or
        // unknown extension, which leaves just "font" or an unsupported suffix, falls back to
        // ".ttf".
        var extension = IsSupportedPath("font" + asset.Extension)
            ? asset.Extension.ToLowerInvariant()
            : ".ttf";
        // Keeps only letters, digits, '-' and '_', so the name cannot leave the cache folder. For
        // example, "font-ab/../c" becomes "font-abc".
        var safeHash = new string(((string.IsNullOrWhiteSpace(asset.ContentHash) ? asset.PackedAssetId : asset.ContentHash) ?? string.Empty)
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .ToArray());
        if (string.IsNullOrWhiteSpace(safeHash))
        {
            // A random name is used when nothing usable remains, so such a file is never found
            // again by a later call.
            safeHash = Guid.NewGuid().ToString("N");
        }

        var cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "FontCache");
        Directory.CreateDirectory(cacheDirectory);
        var destinationPath = Path.Combine(cacheDirectory, safeHash + extension);
        if (File.Exists(destinationPath) &&
            (string.IsNullOrWhiteSpace(asset.ContentHash) ||
             string.Equals(ComputeSha256(destinationPath), asset.ContentHash, StringComparison.OrdinalIgnoreCase)))
        {
            return destinationPath;
        }
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        byte[] bytes;
        // Bytes come from the first available source: in-memory encoded bytes, then the package
        // media reference in the source hint, then the package blob store.
        if (asset.TransientEncodedBytes is { Length: > 0 })
        {
            bytes = asset.TransientEncodedBytes;
        }
        else if (!string.IsNullOrWhiteSpace(asset.SourcePathHint) &&
                 InRefPackageMediaSource.TryReadBytes(asset.SourcePathHint, out var sourceBytes, out _))
        {
            bytes = sourceBytes;
        }
        else
        {
            bytes = InRefBlobStore.ReadBlob(packagePath, asset);
        }

        // The bytes are verified before anything is written, so a mismatched blob never reaches
        // the cache.
        if (!string.IsNullOrWhiteSpace(asset.ContentHash))
        {
            var actualHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (!string.Equals(actualHash, asset.ContentHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The packed font did not match its recorded content hash.");
            }
        }

        // The file is written to a unique temporary name and then moved without overwrite. If a
        // concurrent writer creates the destination first, the move's IOException is accepted, and
        // the final hash check still verifies whatever file won.
        var tempPath = destinationPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(tempPath, bytes);
            File.Move(tempPath, destinationPath, overwrite: false);
        }
        catch (IOException) when (File.Exists(destinationPath))
        {
            // A concurrent component rehydration already wrote an identical file.
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so they cannot mask the main outcome. After a
                // successful move the temporary file no longer exists.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch { }
        }

        if (!File.Exists(destinationPath))
        {
            throw new IOException("The packed font could not be materialized to the local cache.");
        }

        if (!string.IsNullOrWhiteSpace(asset.ContentHash) &&
            !string.Equals(ComputeSha256(destinationPath), asset.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The materialized font cache file did not match its recorded content hash.");
        }

        return destinationPath;
    }

    /// <summary>
    /// Only these four rights permit editable embedding. Any other right is treated as not allowing
    /// a copy.
    /// </summary>
    private static bool AllowsEditableDocumentEmbedding(FontEmbeddingRight right)
    {
        return right is FontEmbeddingRight.Installable
            or FontEmbeddingRight.InstallableButNoSubsetting
            or FontEmbeddingRight.Editable
            or FontEmbeddingRight.EditableButNoSubsetting;
    }

    /// <summary>
    /// The remembered origin takes priority. Otherwise the preferred package's catalog is searched
    /// for a font with the item's asset id, and any failure while reading the package yields null,
    /// so a fresh record is built.
    /// </summary>
    private PackedAssetRecord? TryBuildRetainedAssetRecord(ImageItemViewModel item, string? preferredPackagePath)
    {
        var rememberedAsset = TryBuildRememberedAssetRecord(item);
        if (rememberedAsset is not null)
        {
            return rememberedAsset;
        }

        if (string.IsNullOrWhiteSpace(preferredPackagePath) ||
            string.IsNullOrWhiteSpace(item.TextFontAssetId))
        {
            return null;
        }

        try
        {
            var fullPackagePath = Path.GetFullPath(preferredPackagePath);
            if (!File.Exists(fullPackagePath) ||
                !InRefPackageReader.IsPackedPackage(fullPackagePath))
            {
                return null;
            }

            var catalog = InRefPackageReader.ReadCatalog(fullPackagePath);
            var matching = catalog.Assets.FirstOrDefault(asset =>
                asset.Kind == PackedAssetKind.Font &&
                string.Equals(asset.PackedAssetId, item.TextFontAssetId, StringComparison.OrdinalIgnoreCase));
            if (matching is null)
            {
                return null;
            }

            // A local font file whose bytes no longer match the packed hash blocks reuse, so the
            // edited font gets hashed anew.
            if (!LocalSourceStillMatches(item, matching.ContentHash))
            {
                return null;
            }

            return CloneAsset(matching);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The remembered origin is reused only when the item still points at the same asset id and the
    /// source still resolves to a font with that id. Its hash must also match any remembered hash
    /// and the local file.
    /// </summary>
    private PackedAssetRecord? TryBuildRememberedAssetRecord(ImageItemViewModel item)
    {
        RetainedFontOrigin retained;
        lock (_retainedOriginsLock)
        {
            if (!_retainedOriginsByItemId.TryGetValue(item.Id, out retained))
            {
                return null;
            }
        }

        if (string.IsNullOrWhiteSpace(item.TextFontAssetId) ||
            !string.Equals(item.TextFontAssetId, retained.PackedAssetId, StringComparison.OrdinalIgnoreCase) ||
            !InRefPackageMediaSource.TryResolveAsset(retained.Source, out _, out var asset) ||
            asset is null ||
            asset.Kind != PackedAssetKind.Font ||
            !string.Equals(asset.PackedAssetId, retained.PackedAssetId, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(retained.ContentHash) &&
             !string.Equals(asset.ContentHash, retained.ContentHash, StringComparison.OrdinalIgnoreCase)) ||
            !LocalSourceStillMatches(item, asset.ContentHash))
        {
            return null;
        }

        return CloneAsset(asset);
    }

    /// <summary>
    /// Returns false only when a readable local file hashes differently from a non-empty expected
    /// hash. A missing file, an empty expected hash, or a read failure all allow reuse.
    /// </summary>
    private static bool LocalSourceStillMatches(ImageItemViewModel item, string? expectedHash)
    {
        if (string.IsNullOrWhiteSpace(item.TextFontSourcePath) || !File.Exists(item.TextFontSourcePath))
        {
            return true;
        }

        try
        {
            var localHash = ComputeSha256(item.TextFontSourcePath);
            return string.IsNullOrWhiteSpace(expectedHash) ||
                   string.Equals(localHash, expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Copies each field into a new record so callers can change it without touching the catalog or
    /// resolved instance. The encoded byte array itself is shared by reference.
    /// </summary>
    private static PackedAssetRecord CloneAsset(PackedAssetRecord asset)
    {
        return new PackedAssetRecord
        {
            PackedAssetId = asset.PackedAssetId,
            ContentHash = asset.ContentHash,
            Kind = asset.Kind,
            OriginalName = asset.OriginalName,
            MimeType = asset.MimeType,
            Extension = asset.Extension,
            Width = asset.Width,
            Height = asset.Height,
            Duration = asset.Duration,
            BlobOffset = asset.BlobOffset,
            BlobLength = asset.BlobLength,
            PreviewAssetId = asset.PreviewAssetId,
            PosterAssetId = asset.PosterAssetId,
            SourcePathHint = asset.SourcePathHint,
            TransientEncodedBytes = asset.TransientEncodedBytes
        };
    }

    /// <summary>
    /// Compares the trimmed name with current-culture case-insensitive rules against the source's
    /// family part and then against every localized family name.
    /// </summary>
    private static bool FamilyMatches(FontFamily family, string expectedFamilyName)
    {
        var expected = expectedFamilyName.Trim();
        if (string.Equals(TrimFamilySource(family.Source), expected, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        return family.FamilyNames.Values.Any(name =>
            string.Equals(name, expected, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Takes the text after the last '#', so "folder/#Example Sans" gives "Example Sans". A source
    /// with no '#' or a trailing '#' is returned whole.
    /// </summary>
    private static string TrimFamilySource(string source)
    {
        var value = source ?? string.Empty;
        var hashIndex = value.LastIndexOf('#');
        return hashIndex < 0 || hashIndex + 1 >= value.Length
            ? value
            : value[(hashIndex + 1)..];
    }

    private static string AppendDirectorySeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Uses the same lowercase hex format as the hash of in-memory bytes, so the two can be
    /// compared directly. The file is shared for reading while it is hashed.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Stores the package media source string together with the asset id and hash that were current
    /// when remembered, so each can be checked again later.
    /// </summary>
    private readonly record struct RetainedFontOrigin(
        string Source,
        string PackedAssetId,
        string? ContentHash);
}
