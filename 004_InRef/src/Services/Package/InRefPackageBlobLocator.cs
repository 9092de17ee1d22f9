/*
 * Works out which package file really holds a packed asset's blob, and reads those bytes. Inspect
 * starts from the current package and its header. When the asset's source hint is a package media
 * source that names another file, it opens that file and reads its header instead. It then builds
 * a location key, a display string and range checks against the owner's blob store. TryReadBytes
 * takes a location from Inspect and refuses to read when the owner was not resolved. Otherwise it
 * first tries the media source's own catalog-based read, then falls back to the blob store of the
 * owner path.
 */
using InRef.Models.Assets;

namespace InRef.Services.Package;

internal static class InRefPackageBlobLocator
{
    /// <summary>
    /// Result of Inspect. OwnerResolutionError is set only when a referenced package could not be
    /// opened, read or found. LocationKey pairs the owner path with offset:length, so a given range
    /// in a given file always yields the same key.
    /// </summary>
    internal sealed record AssetBlobLocation(
        string OwnerPackagePath,
        InRefPackageHeader? OwnerHeader,
        bool OwnerHeaderResolved,
        string? OwnerResolutionError,
        bool UsesReferencedPackage,
        string LocationKey,
        string DisplayLocation,
        bool HasPositiveRange,
        bool IsWithinOwnerBlobStore);

    public static AssetBlobLocation Inspect(string? currentPackagePath, InRefPackageHeader? currentHeader, PackedAssetRecord asset)
    {
        if (asset == null)
        {
            throw new ArgumentNullException(nameof(asset));
        }

        var currentPath = NormalizePath(currentPackagePath);
        var ownerPackagePath = currentPath;
        var ownerHeader = currentHeader;
        var ownerHeaderResolved = currentHeader is not null;
        string? ownerResolutionError = null;
        var usesReferencedPackage = false;

        // Only the path part of the hint is used here; the asset id and extension are discarded. A
        // hint that names the current package keeps the current header without reopening the file.
        if (InRefPackageMediaSource.TryParse(asset.SourcePathHint, out var referencedPackagePath, out _, out _))
        {
            ownerPackagePath = NormalizePath(referencedPackagePath);
            // Both paths are compared after conversion to full paths, ignoring case, so
            // differently written paths to the same file do not count as a referenced package.
            usesReferencedPackage = !PathsEqual(ownerPackagePath, currentPath);

            if (PathsEqual(ownerPackagePath, currentPath))
            {
                ownerHeader = currentHeader;
                ownerHeaderResolved = currentHeader is not null;
            }
            else if (File.Exists(ownerPackagePath))
            {
                try
                {
                    // The file is opened read-only, with ReadWrite and Delete sharing, so the
                    // header can be read while other handles are writing to or deleting the file.
                    using var stream = new FileStream(ownerPackagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // The owner counts as resolved only when TryRead succeeds and also yields a
                    // header.
                    ownerHeaderResolved = InRefPackageHeader.TryRead(stream, out var refreshedHeader) && refreshedHeader is not null;
                    ownerHeader = refreshedHeader;
                    if (!ownerHeaderResolved)
                    {
                        ownerResolutionError = "The referenced package is not a readable packed .inref package.";
                    }
                }
                catch (Exception ex)
                {
                    ownerHeaderResolved = false;
                    ownerHeader = null;
                    // Open or read failures are stored as text rather than thrown, so TryReadBytes
                    // can report them later.
                    ownerResolutionError = ex.Message;
                }
            }
            else
            {
                ownerHeaderResolved = false;
                ownerHeader = null;
                ownerResolutionError = "The referenced package file does not exist.";
            }
        }

        var ownerDisplayPath = string.IsNullOrWhiteSpace(ownerPackagePath)
            ? "(unknown package)"
            : System.IO.Path.GetFileName(ownerPackagePath);
        // For example, owner path C:\a\p.inref with offset 128 and length 64 gives the key
        // "C:\a\p.inref|128:64" and the display "p.inref @ 128:64". A blank owner path gives
        // "(unknown)|128:64".
        var assetLocationKey = $"{(string.IsNullOrWhiteSpace(ownerPackagePath) ? "(unknown)" : ownerPackagePath)}|{asset.BlobOffset}:{asset.BlobLength}";
        var assetDisplayLocation = $"{ownerDisplayPath} @ {asset.BlobOffset}:{asset.BlobLength}";
        // An offset of zero counts as not positive here, even though the containment check below
        // accepts it.
        var hasPositiveRange = asset.BlobOffset > 0 && asset.BlobLength > 0;
        var isWithinOwnerBlobStore = false;

        // If the owner's blob store starts at 100 with length 1000, it ends at 1100. An asset at
        // 1050 with length 50 ends at 1100 and is inside; with length 51 it is not. Negative
        // values skip the check and leave it false.
        if (ownerHeaderResolved && ownerHeader != null && asset.BlobOffset >= 0 && asset.BlobLength >= 0)
        {
            var ownerBlobStart = ownerHeader.BlobOffset;
            var ownerBlobEnd = ownerHeader.BlobOffset + ownerHeader.BlobLength;
            isWithinOwnerBlobStore = asset.BlobOffset >= ownerBlobStart
                && asset.BlobOffset + asset.BlobLength <= ownerBlobEnd;
        }

        return new AssetBlobLocation(
            OwnerPackagePath: ownerPackagePath,
            OwnerHeader: ownerHeader,
            OwnerHeaderResolved: ownerHeaderResolved,
            OwnerResolutionError: ownerResolutionError,
            UsesReferencedPackage: usesReferencedPackage,
            LocationKey: assetLocationKey,
            DisplayLocation: assetDisplayLocation,
            HasPositiveRange: hasPositiveRange,
            IsWithinOwnerBlobStore: isWithinOwnerBlobStore);
    }

    public static bool TryReadBytes(string? currentPackagePath, PackedAssetRecord asset, AssetBlobLocation location, out byte[] bytes, out string error)
    {
        bytes = Array.Empty<byte>();
        error = string.Empty;
        if (asset == null)
        {
            error = "The asset is null.";
            return false;
        }

        // Without a resolved owner, the error stored by Inspect is returned, or a generic message
        // when none was stored.
        if (!location.OwnerHeaderResolved || string.IsNullOrWhiteSpace(location.OwnerPackagePath))
        {
            error = string.IsNullOrWhiteSpace(location.OwnerResolutionError)
                ? "The owning package for this blob could not be resolved."
                : location.OwnerResolutionError;
            return false;
        }

        try
        {
            // This read resolves the asset again through the catalog of the package named in the
            // hint. When it returns false, for example for an unknown id or an empty blob, the
            // code falls through to the owner-path read with this record.
            if (InRefPackageMediaSource.IsPackageMediaSource(asset.SourcePathHint)
                && InRefPackageMediaSource.TryReadBytes(asset.SourcePathHint, out var digestBytes, out _))
            {
                bytes = digestBytes;
                return true;
            }

            bytes = InRefBlobStore.ReadBlob(location.OwnerPackagePath, asset);
            return true;
        }
        catch (Exception ex)
        {
            // Any read exception becomes the error text instead of propagating.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Blank input becomes empty. If GetFullPath throws, the raw input is returned, so invalid
    /// paths still compare as plain strings.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return System.IO.Path.GetFullPath(path);
        }
        catch
        {
            return path ?? string.Empty;
        }
    }

    private static bool PathsEqual(string? left, string? right)
    {
        return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
    }
}
