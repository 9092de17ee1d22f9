/*
 * Checks that bound what a package may contain: supported versions, section and blob ranges
 * against the file length, and legacy archive entry sizes and compression ratio. Further checks
 * cover counts and bookmark camera values in a board document and the catalog's asset count. Each
 * failure throws InvalidDataException naming the limit; passing checks return silently.
 */
using InRef.Models;

namespace InRef.Services.Package;

internal static class InRefPackageReadLimits
{
    public const long MaximumMetadataBytes = 1L * 1024 * 1024;
    public const long MaximumBoardJsonBytes = 256L * 1024 * 1024;
    public const long MaximumCatalogJsonBytes = 128L * 1024 * 1024;
    public const int MaximumLegacyArchiveEntries = 25_000;
    public const int MaximumArchiveCompressionRatio = 200;
    public const int MaximumBoardItems = 100_000;
    public const int MaximumBoardLinks = 200_000;
    public const int MaximumFeedbackNotes = 100_000;
    public const int MaximumViewBookmarks = 64;
    public const int MaximumViewBookmarkNameLength = 80;
    public const double MaximumViewBookmarkCoordinateMagnitude = 1_000_000_000;
    public const double MaximumViewBookmarkZoomScale = 32;
    public const int MaximumPackedAssets = 100_000;
    public const int MaximumCollaborationCheckpointScopes = 64;
    public const int MaximumCollaborationCheckpointEntities = 400_001;
    public const int MaximumCheckpointChainLength = 4096;
    public const int MaximumCheckpointCandidates = 4096;
    public const long MaximumCheckpointRecoveryScanBytes = 512L * 1024 * 1024;

    public static void ValidatePackageVersion(int version, string source)
    {
        // Accepts 4 through the current version: 4, 5 and 6 pass, while 3 and 7 fail.
        if (version < 4 || version > InRefPackageConstants.PackageVersion)
        {
            throw new InvalidDataException(
                $"{source} package version {version} is not supported. " +
                $"This build supports packed package versions 4 through {InRefPackageConstants.PackageVersion}.");
        }
    }

    public static void ValidateLegacyPackageVersion(int version)
    {
        // Only version 1 passes.
        if (version <= 0 || version > 1)
        {
            throw new InvalidDataException(
                $"Legacy package version {version} is not supported. " +
                "This build supports legacy package version 1.");
        }
    }

    public static void ValidateDocument(BoardDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Document versions 1 through 57 pass; 0, negative values and 58 or more fail.
        if (document.Version <= 0 || document.Version > 57)
        {
            throw new InvalidDataException(
                $"Board document version {document.Version} is not supported. " +
                "This build supports document versions through 57; " +
                "a newer document will not be downgraded or overwritten.");
        }

        // A missing collection counts as 0, and a count equal to its maximum passes.
        ValidateCount(document.Items?.Count ?? 0, MaximumBoardItems, "board items");
        ValidateCount(document.Links?.Count ?? 0, MaximumBoardLinks, "board links");
        ValidateCount(document.FeedbackNotes?.Count ?? 0, MaximumFeedbackNotes, "feedback notes");
        ValidateCount(document.ViewBookmarks?.Count ?? 0, MaximumViewBookmarks, "view bookmarks");
        ValidateCount(document.PackedAssets?.Count ?? 0, MaximumPackedAssets, "packed assets");
        foreach (var bookmark in document.ViewBookmarks ?? [])
        {
            // A null bookmark fails. Centers must be finite with magnitude at most 1e9, and the
            // scale must be finite, positive and at most 32; for example, 0 and 32.5 fail while 32
            // passes.
            if (bookmark == null ||
                !double.IsFinite(bookmark.CenterX) ||
                !double.IsFinite(bookmark.CenterY) ||
                Math.Abs(bookmark.CenterX) > MaximumViewBookmarkCoordinateMagnitude ||
                Math.Abs(bookmark.CenterY) > MaximumViewBookmarkCoordinateMagnitude ||
                !double.IsFinite(bookmark.WorldToScreenScale) ||
                bookmark.WorldToScreenScale <= 0 ||
                bookmark.WorldToScreenScale > MaximumViewBookmarkZoomScale)
            {
                throw new InvalidDataException("A view bookmark contains an invalid board camera.");
            }

            // A null name counts as length 0.
            if ((bookmark.Name?.Length ?? 0) > MaximumViewBookmarkNameLength)
            {
                throw new InvalidDataException("A view bookmark name exceeds the safe length limit.");
            }
        }
        ValidateCount(
            document.CollaborationCheckpoints?.Count ?? 0,
            MaximumCollaborationCheckpointScopes,
            "collaboration checkpoint scopes");
        // The single legacy checkpoint and each checkpoint in the list are limited separately, and
        // a null checkpoint in the list counts as 0 entities.
        if (document.CollaborationCheckpoint is not null)
        {
            ValidateCount(
                document.CollaborationCheckpoint.Entities?.Count ?? 0,
                MaximumCollaborationCheckpointEntities,
                "legacy collaboration checkpoint entities");
        }

        foreach (var checkpoint in document.CollaborationCheckpoints ?? [])
        {
            ValidateCount(
                checkpoint?.Entities?.Count ?? 0,
                MaximumCollaborationCheckpointEntities,
                "collaboration checkpoint entities");
        }
    }

    public static void ValidateCatalog(InRefAssetCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ValidateCount(catalog.Assets?.Count ?? 0, MaximumPackedAssets, "catalog assets");
    }

    /// <summary>
    /// Requires a section to start at or after the header end, stay within its size cap and end
    /// inside the stream. Empty sections fail unless requireNonEmpty is false.
    /// </summary>
    public static void ValidateSectionRange(
        long streamLength,
        long offset,
        long length,
        long maximumLength,
        string sectionName,
        bool requireNonEmpty = true)
    {
        if (streamLength < 0)
        {
            throw new InvalidDataException("The package stream length is invalid.");
        }
        if (offset < InRefPackageConstants.HeaderSize)
        {
            throw new InvalidDataException($"The {sectionName} section begins before the package header ends.");
        }
        if (length < 0 || (requireNonEmpty && length == 0))
        {
            throw new InvalidDataException($"The {sectionName} section length is invalid.");
        }
        if (length > maximumLength)
        {
            throw new InvalidDataException(
                $"The {sectionName} section is {length:N0} bytes; the safe limit is {maximumLength:N0} bytes.");
        }
        // Compared as length > streamLength - offset rather than offset + length, which cannot
        // overflow. For example, stream 1000, offset 900, length 200 gives 200 > 100 and fails.
        if (offset > streamLength || length > streamLength - offset)
        {
            throw new InvalidDataException($"The {sectionName} section extends beyond the end of the package.");
        }
    }

    /// <summary>
    /// Like ValidateSectionRange but with no size cap and with zero length allowed. An empty range
    /// at the very end, where offset equals streamLength, passes.
    /// </summary>
    public static void ValidateBlobRange(long streamLength, long offset, long length, string sectionName)
    {
        if (offset < InRefPackageConstants.HeaderSize || length < 0)
        {
            throw new InvalidDataException($"The {sectionName} range is invalid.");
        }

        if (offset > streamLength || length > streamLength - offset)
        {
            throw new InvalidDataException($"The {sectionName} range extends beyond the end of the package.");
        }
    }

    public static void ValidateLegacyEntry(
        long uncompressedLength,
        long compressedLength,
        long maximumLength,
        string entryName)
    {
        if (uncompressedLength < 0 || compressedLength < 0)
        {
            throw new InvalidDataException($"Legacy entry '{entryName}' has invalid lengths.");
        }
        if (uncompressedLength > maximumLength)
        {
            throw new InvalidDataException(
                $"Legacy entry '{entryName}' is {uncompressedLength:N0} bytes; " +
                $"the safe limit is {maximumLength:N0} bytes.");
        }
        // An empty entry passes whatever its compressed length.
        if (uncompressedLength == 0)
        {
            return;
        }

        // For example, 10 compressed bytes allow up to 2000 uncompressed, so 2001 fails. Any
        // nonzero size with zero compressed bytes fails.
        if (compressedLength == 0 ||
            uncompressedLength > compressedLength * MaximumArchiveCompressionRatio)
        {
            throw new InvalidDataException(
                $"Legacy entry '{entryName}' exceeds the maximum " +
                $"{MaximumArchiveCompressionRatio}:1 decompression ratio.");
        }
    }

    public static void ValidateLooseBoardLength(long length)
    {
        // The loose board length must be 0 through 256 MiB.
        if (length < 0 || length > MaximumBoardJsonBytes)
        {
            throw new InvalidDataException(
                $"The board document is {length:N0} bytes; the safe limit is {MaximumBoardJsonBytes:N0} bytes.");
        }
    }

    private static void ValidateCount(int count, int maximum, string description)
    {
        if (count > maximum)
        {
            throw new InvalidDataException(
                $"The package contains {count:N0} {description}; the safe limit is {maximum:N0}.");
        }
    }
}
