/*
 * Turns one library entry into at most ten short badges, each a label plus a detail sentence, and
 * summarises asset packs into a PackMetadata record. Build picks a builder by entry kind, and each
 * builder adds badges in a fixed priority order through a local helper that drops blank labels,
 * case-insensitive duplicates and anything past the cap, so earlier badges win. Pack badges come
 * from DescribePack, which collects member entries by pack and provider id and aggregates size,
 * resolution and formats only when the published item count matches the members found. Image
 * dimensions come either from the catalogue for store items or from a preview whose source path
 * matches the entry's file.
 */
using System.Globalization;
using System.IO;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;

namespace InRef.ViewModels.AssetLibrary;

// Derives badges and pack metadata strictly from catalogue/local metadata.

internal static class LocalAssetFeatureBadgeBuilder
{
    /// <summary>
    /// Cap enforced by every Add helper; the tag loops also stop early once it is reached, so any
    /// badge queued after the tags (the material licence) is lost when tags fill the list.
    /// </summary>
    private const int MaximumBadges = 10;
    /// <summary>
    /// Normalised tags (lower case, hyphens and underscores turned into single spaces) found here
    /// are rejected by SubjectLabel, so format, resolution, licence, status and kind words never
    /// appear as subject badges.
    /// </summary>
    private static readonly HashSet<string> NonSubjectTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "image", "images", "asset", "assets", "local", "store", "vault", "catalog", "catalogue", "preview", "preview only", "original",
        "available", "installed", "owned", "purchasable", "managed", "built in", "builtin", "windows", "network",
        "network test", "test", "fixture", "font", "brush", "model", "3d", "audio", "video", "board", "package", "pack",
        "png", "jpg", "jpeg", "tiff", "tif", "webp", "gif", "bmp", "tga", "avif", "heic", "exr", "high res",
        "high resolution", "hi res", "hires", "highres", "hd", "uhd", "ultra hd", "fhd", "commercial", "commercial use",
        "commercial licence", "royalty free", "copyright free", "cc0", "cc by", "seamless", "tileable", "pbr", "hdr",
        "hdri", "transparent", "alpha", "animated"
    };

    /// <summary>
    /// A null entry has a null Kind and falls to the default arm; BuildImage then returns an empty
    /// array, as it does for video, font, model and the other non-image kinds. The preview is used
    /// only for images and the entry list only for packs.
    /// </summary>
    internal static IReadOnlyList<LocalAssetFeatureBadge> Build(
        LocalAssetLibraryEntry entry,
        LocalAssetLibraryPreviewResult preview = null,
        IEnumerable<LocalAssetLibraryEntry> entries = null) => entry?.Kind switch
        {
            LocalAssetLibraryContentKind.AssetPack => BuildPack(entry, entries),
            LocalAssetLibraryContentKind.Material => BuildMaterial(entry),
            _ => BuildImage(entry, preview)
        };

    private static IReadOnlyList<LocalAssetFeatureBadge> BuildMaterial(LocalAssetLibraryEntry entry)
    {
        // Badge order here is resolution, map count, map format, upscaled, status, tags, then
        // licence.
        var badges = new List<LocalAssetFeatureBadge>(MaximumBadges);
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var material = entry.Material;
        // Material resolution is one side length used for both axes, so materials are treated as
        // square; when it yields null the entry's image pixel size is used instead.
        var width = material?.Resolution ?? entry.ImagePixelWidth;
        var height = material?.Resolution ?? entry.ImagePixelHeight;
        if (width > 0 && height > 0)
        {
            // A 2048 resolution gives the label "2K"; a 3000 resolution gives "3000 × 3000".
            AddMaterial(
                ResolutionBadgeLabel(width, height),
                $"Material map resolution: {width} × {height} px; the preview is rendered separately." +
                (material is { IsUpscaled: true } ? $" Upscaled from {material.SourceResolution} × {material.SourceResolution} px source artwork." : string.Empty));
        }
        if (material is not null)
        {
            // A metallic map path decides between the six-map and five-map wording.
            var hasMetallicMap = !string.IsNullOrWhiteSpace(material.Settings.MetallicPath);
            AddMaterial(
                hasMetallicMap ? "6 Maps" : "5 Maps",
                hasMetallicMap
                    ? "Colour, roughness, ambient occlusion, normal, height and metallic maps in the validated material bundle."
                    : "Colour, roughness, ambient occlusion, normal and height maps in the validated material bundle.");
            // The whole MapFormat string becomes one label; a blank value is silently dropped by
            // AddMaterial.
            AddMaterial(material.MapFormat, "Validated texture map formats: " + material.MapFormat + ".");
            if (material.IsUpscaled)
            {
                AddMaterial(
                    "Upscaled",
                    $"The {material.Resolution} × {material.Resolution} maps preserve {material.SourceResolution} × {material.SourceResolution} source artwork; this is not newly authored detail.");
            }
            if (!string.IsNullOrWhiteSpace(material.Status))
            {
                // Invariant title casing turns "published" into "Published".
                AddMaterial(
                    CultureInfo.InvariantCulture.TextInfo.ToTitleCase(material.Status),
                    "Published material status: " + material.Status + ".");
            }
        }
        foreach (var tag in entry.Tags)
        {
            if (badges.Count == MaximumBadges)
            {
                break;
            }
            var normalizedTag = tag.Trim();
            // PBR and POM are matched before SubjectLabel because "pbr" is in the non-subject set
            // and would be dropped, and "pom" would otherwise be title-cased to "Pom".
            var label = normalizedTag.Equals("pbr", StringComparison.OrdinalIgnoreCase)
                ? "PBR"
                : normalizedTag.Equals("pom", StringComparison.OrdinalIgnoreCase)
                    ? "POM"
                    : SubjectLabel(tag);
            // A "material" tag comes back as "Material" and is skipped because the entry is
            // already a material.
            if (label != "Material" && !string.IsNullOrWhiteSpace(label))
            {
                AddMaterial(label, "Material tag: " + tag + ".");
            }
        }
        if (!string.IsNullOrWhiteSpace(entry.LicenceLabel))
        {
            AddMaterial(
                entry.LicenceLabel.Trim(),
                "Published licence: " + entry.LicenceLabel.Trim() + ". See its terms for permitted uses.");
        }
        return badges.ToArray();

        void AddMaterial(string label, string detail)
        {
            // The label set is case-insensitive, so "png" after "PNG" is ignored and the first
            // detail text is kept.
            if (string.IsNullOrWhiteSpace(label) || badges.Count >= MaximumBadges || !labels.Add(label))
            {
                return;
            }
            badges.Add(new LocalAssetFeatureBadge(label, detail));
        }
    }

    private static IReadOnlyList<LocalAssetFeatureBadge> BuildImage(LocalAssetLibraryEntry entry, LocalAssetLibraryPreviewResult preview)
    {
        // Also rejects a null entry, which Build routes here through its default arm.
        if (entry?.Kind != LocalAssetLibraryContentKind.Image)
        {
            return Array.Empty<LocalAssetFeatureBadge>();
        }
        var badges = new List<LocalAssetFeatureBadge>(MaximumBadges);
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var (width, height, fromCatalogue, fromPreview) = ResolveOriginalImage(entry, preview);
        if (width > 0 && height > 0)
        {
            var dimensions = $"{width} × {height}";
            var detail = fromCatalogue
                ? "Catalogue original: " + dimensions + " px; preview shown above."
                : "Original image: " + dimensions + " px, read from the source file before preview resizing.";
            // High Res needs a long side of at least 2048 and a short side of at least 1024: 3000
            // × 1500 gives "High Res", while 2048 × 900 gives "2048 × 900". Both size badges share
            // one detail sentence.
            AddImage(Math.Max(width, height) >= 2048 && Math.Min(width, height) >= 1024 ? "High Res" : dimensions, detail);
            AddImage(width == height ? "Square" : width > height ? "Landscape" : "Portrait", detail);
        }
        // The file name used for the format is the catalogue original for store items, the local
        // file when the preview confirmed it, and nothing otherwise, so no format badge appears
        // when dimensions are unconfirmed.
        var sourceName = fromCatalogue
            ? entry.OriginalFileName
            : fromPreview
                ? entry.FileName
                : string.Empty;
        var format = fromCatalogue || fromPreview ? ImageFormat(entry.MimeType, sourceName) : string.Empty;
        if (!string.IsNullOrEmpty(format))
        {
            AddImage(
                format,
                fromCatalogue
                    ? "Catalogue original format: " + format + "; the displayed preview may use a different format."
                    : "Original image file: " + sourceName + ".");
        }
        if (!string.IsNullOrWhiteSpace(entry.LicenceLabel))
        {
            AddImage(
                entry.LicenceLabel.Trim(),
                "Published licence: " + entry.LicenceLabel.Trim() + ". See its terms for permitted uses.");
        }
        // Subject tags come last for images, after the licence, so the licence is never squeezed
        // out by tags.
        foreach (var tag in entry.Tags)
        {
            if (badges.Count == MaximumBadges)
            {
                break;
            }
            var label = SubjectLabel(tag);
            if (!string.IsNullOrEmpty(label))
            {
                AddImage(label, "Asset subject tag: " + tag + ".");
            }
        }
        return badges.ToArray();

        void AddImage(string label, string detail)
        {
            if (string.IsNullOrWhiteSpace(label) || badges.Count >= MaximumBadges || !labels.Add(label))
            {
                return;
            }
            badges.Add(new LocalAssetFeatureBadge(label, detail));
        }
    }

    internal static LocalAssetFeatureBadgeBuilder.PackMetadata DescribePack(
        LocalAssetLibraryEntry entry,
        IEnumerable<LocalAssetLibraryEntry> entries = null)
    {
        // Non-pack entries (including null) get a placeholder record with zero items and every
        // text field set to "Not published".
        if (entry?.Kind != LocalAssetLibraryContentKind.AssetPack)
        {
            return new PackMetadata(0, false, "Asset Pack", "Not published", "Not published", "Not published", "Not published", false);
        }
        // A pack without its own pack id is identified by its asset id.
        var packId = string.IsNullOrWhiteSpace(entry.PackId) ? entry.AssetId : entry.PackId;
        // Members are non-package entries with an asset id whose pack and provider ids match the
        // pack's, compared case-insensitively; duplicates by asset id keep the first. A blank pack
        // id or a null list yields no members.
        var members = (entries ?? [])
            .Where(item => !item.IsPackage
                && !string.IsNullOrWhiteSpace(item.AssetId)
                && !string.IsNullOrWhiteSpace(packId)
                && string.Equals(item.PackId, packId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.ProviderId, entry.ProviderId, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(item => item.AssetId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The published count wins; the listed member count is used only when nothing was
        // published.
        var itemCount = entry.ItemCount > 0 ? entry.ItemCount : members.Length;
        // Membership counts as complete only when a positive published count equals the members
        // found: 12 published with 12 listed is complete, 12 with 10 is not, and an unpublished
        // count never is.
        var hasCompleteMembers = entry.ItemCount > 0 && members.Length == entry.ItemCount;
        // Groups are ordered by the enum value of the kind, which fixes the order of the contents
        // text.
        var kindGroups = members
            .GroupBy(item => item.Kind)
            .OrderBy(group => group.Key)
            .ToArray();
        // For example, three images and two materials give "3 images · 2 materials".
        var contents = string.Join(" · ", kindGroups.Select(group => $"{group.Count()} {ContentNoun(group.Key, group.Count())}"));
        if (!hasCompleteMembers)
        {
            // Incomplete cases: no count at all gives "Not published"; 12 published with 10 listed
            // gives "12 assets · 10 listed: 8 images · 2 materials"; 12 published with none listed
            // gives "12 assets"; 5 unpublished listed gives "5 listed: 5 images".
            contents = itemCount == 0
                ? "Not published"
                : entry.ItemCount > 0
                    ? $"{itemCount} assets{(members.Length == 0 ? string.Empty : $" · {members.Length} listed: {contents}")}"
                    : $"{members.Length} listed: {contents}";
        }
        // A complete single-kind pack is named after that kind, such as "Image Pack" or "Brush
        // Pack"; mixed or incomplete packs stay "Asset Pack".
        var typeLabel = hasCompleteMembers && kindGroups.Length == 1
            ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(ContentNoun(kindGroups[0].Key, 1)) + " Pack"
            : "Asset Pack";
        // Each member's size is its published original size, else its local file size when it is
        // non-store, readable and unencrypted, else 0, which blocks the total below.
        var sizeBytes = members.Select(item => item.OriginalFileSizeBytes > 0
            ? item.OriginalFileSizeBytes
            : item.Origin != LocalAssetLibraryOrigin.Store && item.IsReadable && !item.IsEncrypted ? item.FileSizeBytes : 0).ToArray();
        // The pack's own published size takes precedence over any computed total.
        var size = entry.OriginalFileSizeBytes > 0 ? entry.OriginalSizeLabel : "Not published";
        if (size == "Not published" && hasCompleteMembers && sizeBytes.All(bytes => bytes > 0))
        {
            // Summing as decimal keeps a large total from wrapping; a total beyond long.MaxValue
            // leaves the size as "Not published".
            var total = sizeBytes.Sum(bytes => (decimal)bytes);
            if (total <= long.MaxValue)
            {
                // A throwaway entry is built only to reuse its OriginalSizeLabel formatting for
                // the total.
                size = new LocalAssetLibraryEntry { OriginalFileSizeBytes = (long)total }.OriginalSizeLabel;
            }
        }
        var imageMembers = members.Where(item => item.Kind == LocalAssetLibraryContentKind.Image).ToArray();
        // Uses the same High Res thresholds as single images, and requires complete membership, at
        // least one image and known dimensions for every image.
        var allImagesHighResolution = hasCompleteMembers
            && imageMembers.Length != 0
            && imageMembers.All(item => item.ImagePixelWidth > 0 && item.ImagePixelHeight > 0)
            && imageMembers.All(item => Math.Max(item.ImagePixelWidth, item.ImagePixelHeight) >= 2048
                && Math.Min(item.ImagePixelWidth, item.ImagePixelHeight) >= 1024);
        var materialMembers = members.Where(item => item.Kind == LocalAssetLibraryContentKind.Material).ToArray();
        // Image and material members are combined; a material's single resolution is used for both
        // width and height.
        var materialDimensions = imageMembers.Concat(materialMembers)
            .Select(item => (Width: item.Material?.Resolution ?? item.ImagePixelWidth, Height: item.Material?.Resolution ?? item.ImagePixelHeight))
            .ToArray();
        var allDimensionsKnown = hasCompleteMembers
            && materialDimensions.Length != 0
            && materialDimensions.All(item => item.Width > 0 && item.Height > 0);
        // Distinct sizes are sorted by area, then width, so 1024 × 1024 lists before 2048 × 2048.
        var distinctDimensions = materialDimensions
            .Distinct()
            .OrderBy(item => (long)item.Width * item.Height)
            .ThenBy(item => item.Width)
            .ToArray();
        // "Not applicable" means a complete pack with no image or material members; every other
        // case stays "Not published" unless all dimensions are known.
        var resolution = hasCompleteMembers && materialDimensions.Length == 0 ? "Not applicable" : "Not published";
        if (allDimensionsKnown)
        {
            // At most three sizes are listed: five distinct sizes show the smallest three followed
            // by " · 2 more sizes".
            resolution = distinctDimensions.Length == 1
                ? $"{distinctDimensions[0].Width} × {distinctDimensions[0].Height} px"
                : string.Join(" · ",
                    distinctDimensions.Take(3).Select(item => $"{item.Width} × {item.Height} px")) +
                  (distinctDimensions.Length > 3 ? $" · {distinctDimensions.Length - 3} more sizes" : string.Empty);
        }
        // Any member with no derivable format makes the whole aggregate "Not published".
        var formats = members.Select(OriginalFormat).ToArray();
        // Comma-joined formats from material map lists are split and then merged into one
        // case-insensitive sorted list, such as "EXR, JPEG, PNG".
        var aggregateFormats = hasCompleteMembers && formats.All(format => !string.IsNullOrWhiteSpace(format))
            ? string.Join(", ", formats.SelectMany(format => format.Split(", ", StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(format => format, StringComparer.OrdinalIgnoreCase))
            : "Not published";
        // The shared-resolution badge needs every member to be a material with one common size;
        // the upscaled flag also needs complete membership.
        return new PackMetadata(
            itemCount,
            hasCompleteMembers,
            typeLabel,
            contents,
            size,
            resolution,
            aggregateFormats,
            allImagesHighResolution)
        {
            MaterialResolutionBadge = allDimensionsKnown
                && materialMembers.Length == members.Length
                && distinctDimensions.Length == 1
                    ? ResolutionBadgeLabel(distinctDimensions[0].Width, distinctDimensions[0].Height)
                    : string.Empty,
            HasUpscaledMaterials = hasCompleteMembers
                && materialMembers.Any(item => item.Material is { IsUpscaled: true })
        };
    }

    private static IReadOnlyList<LocalAssetFeatureBadge> BuildPack(LocalAssetLibraryEntry entry, IEnumerable<LocalAssetLibraryEntry> entries)
    {
        // Pack badge order is type, count, High Res, material resolution, upscaled, up to three
        // formats, licence, then tags.
        var badges = new List<LocalAssetFeatureBadge>(MaximumBadges);
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var metadata = DescribePack(entry, entries);
        // TypeLabel is never blank, so the type badge is always first.
        AddPack(metadata.TypeLabel, "Pack contents: " + metadata.Contents + ".");
        if (metadata.ItemCount > 0)
        {
            // The detail wording distinguishes a published total from a count of currently listed
            // members.
            AddPack(
                $"{metadata.ItemCount} Assets",
                entry.ItemCount > 0
                    ? $"Published pack size: {metadata.ItemCount} assets. {metadata.Contents}."
                    : $"{metadata.ItemCount} members are currently listed; the total pack size has not been published.");
        }
        if (metadata.AllImagesHighResolution)
        {
            AddPack("High Res", "All image originals in this pack: " + metadata.Resolution + ". Cover dimensions are not used.");
        }
        // When the pack has no shared material size the badge label is empty and AddPack discards
        // it.
        AddPack(metadata.MaterialResolutionBadge, "Validated material map resolution: " + metadata.Resolution + ". Cover dimensions are not used.");
        if (metadata.HasUpscaledMaterials)
        {
            AddPack("Upscaled", "This pack includes maps resized from smaller source artwork; see each material's source resolution.");
        }
        // "Not published" acts as the sentinel for unknown formats; otherwise the first three
        // alphabetical formats become badges.
        if (metadata.Formats != "Not published")
        {
            foreach (var format in metadata.Formats.Split(", ", StringSplitOptions.None).Take(3))
            {
                AddPack(format, "Original formats across the complete pack: " + metadata.Formats + ". The cover may use a different format.");
            }
        }
        if (!string.IsNullOrWhiteSpace(entry.LicenceLabel))
        {
            AddPack(
                entry.LicenceLabel.Trim(),
                "Published pack licence: " + entry.LicenceLabel.Trim() + ". See its terms for permitted uses.");
        }
        foreach (var tag in entry.Tags)
        {
            if (badges.Count == MaximumBadges)
            {
                break;
            }
            var label = SubjectLabel(tag);
            if (!string.IsNullOrEmpty(label))
            {
                AddPack(label, "Pack subject tag: " + tag + ".");
            }
        }
        return badges.ToArray();

        void AddPack(string label, string detail)
        {
            if (string.IsNullOrWhiteSpace(label) || badges.Count >= MaximumBadges || !labels.Add(label))
            {
                return;
            }
            badges.Add(new LocalAssetFeatureBadge(label, detail));
        }
    }

    /// <summary>
    /// Text fields use "Not published" as their unknown value, which BuildPack compares against.
    /// </summary>
    internal sealed record PackMetadata(
        int ItemCount,
        bool HasCompleteMembers,
        string TypeLabel,
        string Contents,
        string Size,
        string Resolution,
        string Formats,
        bool AllImagesHighResolution)
    {
        public string MaterialResolutionBadge { get; init; } = string.Empty;
        public bool HasUpscaledMaterials { get; init; }
    }

    private static string ContentNoun(LocalAssetLibraryContentKind kind, int count)
    {
        var noun = kind switch
        {
            LocalAssetLibraryContentKind.Image => "image",
            LocalAssetLibraryContentKind.Video => "video",
            LocalAssetLibraryContentKind.Model => "3D model",
            LocalAssetLibraryContentKind.Font => "font",
            LocalAssetLibraryContentKind.Brush => "brush",
            LocalAssetLibraryContentKind.Audio => "audio file",
            LocalAssetLibraryContentKind.Material => "material",
            _ => "asset"
        };
        // Plurals add "s" except "brush", so "audio file" becomes "audio files"; a count of zero
        // also takes the plural.
        return count == 1 ? noun : noun == "brush" ? "brushes" : noun + "s";
    }

    /// <summary>
    /// Returns a display format for one pack member, or an empty string when none can be derived.
    /// </summary>
    private static string OriginalFormat(LocalAssetLibraryEntry entry)
    {
        if (entry.Kind == LocalAssetLibraryContentKind.Material && entry.Material is { } material)
        {
            return material.MapFormat;
        }
        // A store entry without an original name gets no file name, because its local file is not
        // treated as the original.
        var originalName = !string.IsNullOrWhiteSpace(entry.OriginalFileName)
            ? entry.OriginalFileName
            : entry.Origin != LocalAssetLibraryOrigin.Store ? entry.FileName : string.Empty;
        if (entry.Kind == LocalAssetLibraryContentKind.Image)
        {
            return ImageFormat(entry.MimeType, originalName);
        }
        // Non-image kinds use the extension in upper case when it is 1 to 16 letters or digits:
        // "model.fbx" gives "FBX" and "a.tar.gz" gives "GZ".
        var extension = Path.GetExtension(originalName).TrimStart('.');
        return extension.Length is > 0 and <= 16 && extension.All(char.IsLetterOrDigit)
            ? extension.ToUpperInvariant()
            : string.Empty;
    }

    /// <summary>
    /// Only square 1024, 2048, 4096 and 8192 sides get the short form, such as "4K"; anything else
    /// stays as "width × height".
    /// </summary>
    private static string ResolutionBadgeLabel(int width, int height) =>
        width == height && width is 1024 or 2048 or 4096 or 8192
            ? $"{width / 1024}K"
            : $"{width} × {height}";

    internal static (int Width, int Height, bool FromCatalogue, bool FromPreview) ResolveOriginalImage(
        LocalAssetLibraryEntry entry,
        LocalAssetLibraryPreviewResult preview)
    {
        // Store items trust the catalogue's dimensions, which may be zero.
        var fromCatalogue = entry.Origin == LocalAssetLibraryOrigin.Store;
        // Other entries take dimensions only from a preview of the same readable, unencrypted file
        // that reported positive source sizes; otherwise both sizes are 0 and both flags false, so
        // no size badges are built.
        var fromPreview = !fromCatalogue
            && entry.IsReadable
            && !entry.IsEncrypted
            && preview is not null
            && preview.SourcePixelWidth > 0
            && preview.SourcePixelHeight > 0
            && SamePath(entry.FilePath, preview.SourcePath);
        return (fromCatalogue
            ? entry.ImagePixelWidth
            : fromPreview ? preview.SourcePixelWidth : 0,
            fromCatalogue
                ? entry.ImagePixelHeight
                : fromPreview ? preview.SourcePixelHeight : 0,
            fromCatalogue,
            fromPreview);
    }

    /// <summary>
    /// Tags longer than 64 characters or containing other punctuation are dropped.
    /// </summary>
    private static string SubjectLabel(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag) || tag.Length > 64)
        {
            return string.Empty;
        }
        // Hyphens and underscores become spaces and runs of whitespace collapse, so "Sci-Fi__City"
        // becomes "sci fi city" and then "Sci Fi City".
        var normalized = string.Join(' ',
            tag.Replace('-', ' ').Replace('_', ' ').Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        // Tags like "4k" or "16K" are rejected as resolution markers, along with any word in the
        // non-subject set such as "high-res".
        return NonSubjectTags.Contains(normalized)
            || !normalized.All(character => char.IsLetterOrDigit(character) || character == ' ')
            || normalized.EndsWith('k') && int.TryParse(normalized.AsSpan(0, normalized.Length - 1), out _)
            ? string.Empty
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(normalized);
    }

    private static string ImageFormat(string mimeType, string originalName)
    {
        // The MIME type is checked first; the file extension is only a fallback, and unknown
        // values give an empty string so no badge is added.
        var format = mimeType.ToLowerInvariant() switch
        {
            "image/jpeg" => "JPEG",
            "image/png" => "PNG",
            "image/webp" => "WebP",
            "image/tiff" => "TIFF",
            "image/gif" => "GIF",
            "image/bmp" => "BMP",
            "image/avif" => "AVIF",
            "image/heic" => "HEIC",
            "image/heif" => "HEIF",
            "image/x-exr" => "EXR",
            "image/x-tga" => "TGA",
            _ => string.Empty
        };
        return string.IsNullOrEmpty(format)
            ? Path.GetExtension(originalName).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "JPEG",
                ".png" => "PNG",
                ".webp" => "WebP",
                ".tif" or ".tiff" => "TIFF",
                ".gif" => "GIF",
                ".bmp" => "BMP",
                ".avif" => "AVIF",
                ".heic" => "HEIC",
                ".heif" => "HEIF",
                ".exr" => "EXR",
                ".tga" => "TGA",
                _ => string.Empty
            }
            : format;
    }

    private static bool SamePath(string left, string right)
    {
        // Blank paths never match.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }
        try
        {
            // Both paths are expanded to full paths (relative ones against the current directory)
            // and compared case-insensitively; malformed paths count as different instead of
            // throwing.
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
