/*
 * Defines the catalogue entries the asset library shows, along with the filter options, insert
 * requests and insert results built around them. Each entry is populated once through init-only
 * properties. Its display labels, sale state, insertability and suggested insert operation are all
 * recomputed from those stored values on every read. The one exception is the search index, which
 * is built on first read and cached. Filter options decide whether an entry is shown, either by
 * content kind or by store origin. An insert request carries an entry's identity, paths and
 * kind-specific payloads together with an operation, and the insert result reports success or
 * rejection with a message.
 */
using System.IO;

namespace InRef.Models.AssetLibrary;

/// <summary>
/// All state is set through object initializers and never reassigned, so every derived label below
/// reflects the values supplied at construction.
/// </summary>
public sealed class LocalAssetLibraryEntry
{
    /// <summary>
    /// Filled on the first read of SearchIndex and then reused. This only stays correct because no
    /// property changes after the initializer has run.
    /// </summary>
    private string? _searchIndex;
    public string AssetId { get; init; } = string.Empty;
    public int AssetRevision { get; init; }
    public string StoreAssetId { get; init; } = string.Empty;
    public int StoreAssetRevision { get; init; }
    public string StoreProviderId { get; init; } = string.Empty;
    public string PackId { get; init; } = string.Empty;
    public LocalAssetLibraryOrigin Origin { get; init; }
    public LocalAssetLibraryAvailability Availability { get; init; }
    /// <summary>
    /// Entries that are not assigned a provider fall back to the local-files provider and its
    /// display name.
    /// </summary>
    public string ProviderId { get; init; } = "local-files";
    public string ProviderDisplayName { get; init; } = "Local files";
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SearchTags { get; init; } = Array.Empty<string>();
    public string FilePath { get; init; } = string.Empty;
    public string PreviewFilePath { get; init; } = string.Empty;
    public string RemotePreviewUrl { get; init; } = string.Empty;
    public string OriginalFileName { get; init; } = string.Empty;
    public string MimeType { get; init; } = string.Empty;
    public int ImagePixelWidth { get; init; }
    public int ImagePixelHeight { get; init; }
    public long OriginalFileSizeBytes { get; init; }
    public long TokenPrice { get; init; }
    public long AccountTokenBalance { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Author { get; init; } = string.Empty;
    public string LicenceLabel { get; init; } = string.Empty;
    public string OfferLabel { get; init; } = string.Empty;
    public string TokenOfferId { get; init; } = string.Empty;
    public bool IsOwned { get; init; }
    public bool IsSubscriberIncluded { get; init; }
    public bool IsDeveloperAccessible { get; init; }
    public bool CanRequestOriginalDownload { get; init; }
    public LocalAssetLibraryUseMode UseMode { get; init; }
    public AssetStoreSale Sale { get; init; }
    public string FontFamilyName { get; init; } = string.Empty;
    public string FontFaceName { get; init; } = string.Empty;
    public string FontSourcePath { get; init; } = string.Empty;
    public LocalAssetLibraryContentKind Kind { get; init; }
    public LocalAssetMaterial Material { get; init; }
    /// <summary>
    /// Readable is the default; only entries explicitly marked unreadable switch to the
    /// package-error branches of the labels below.
    /// </summary>
    public bool IsReadable { get; init; } = true;
    public long FileSizeBytes { get; init; }
    public DateTime ModifiedUtc { get; init; }
    public LocalAssetBrushPreset BrushPreset { get; init; }
    public LocalAssetLibraryAudioRole AudioRole { get; init; }

    /// <summary>
    /// Audio entries are refined by AudioRole. Any kind without its own arm, such as
    /// UnreadablePackage, shows "NEEDS ATTENTION".
    /// </summary>
    public string KindLabel => Kind switch
    {
        LocalAssetLibraryContentKind.BoardPackage => "BOARD",
        LocalAssetLibraryContentKind.AssetPack => "PACK",
        LocalAssetLibraryContentKind.Image => "IMAGE",
        LocalAssetLibraryContentKind.Video => "VIDEO",
        LocalAssetLibraryContentKind.Model => "3D MODEL",
        LocalAssetLibraryContentKind.Material => "MATERIAL",
        LocalAssetLibraryContentKind.Audio => AudioRole switch
        {
            LocalAssetLibraryAudioRole.Music => "MUSIC",
            LocalAssetLibraryAudioRole.SoundEffect => "SFX",
            _ => "AUDIO"
        },
        LocalAssetLibraryContentKind.Font => "FONT",
        LocalAssetLibraryContentKind.Brush => "BRUSH",
        _ => "NEEDS ATTENTION"
    };

    /// <summary>
    /// Any origin not listed here is shown as "LOCAL".
    /// </summary>
    public string OriginLabel => Origin switch
    {
        LocalAssetLibraryOrigin.ManagedLibrary => "InRef LIBRARY",
        LocalAssetLibraryOrigin.WindowsInstalled => "WINDOWS",
        LocalAssetLibraryOrigin.BuiltIn => "BUILT IN",
        LocalAssetLibraryOrigin.BoardPackage => "PACKAGE",
        LocalAssetLibraryOrigin.Store => "VAULT",
        _ => "LOCAL"
    };

    /// <summary>
    /// Developer access takes precedence over every availability state. Purchasable shows the offer
    /// text when one is set, for example a formatted price, and otherwise shows "Available".
    /// </summary>
    public string AvailabilityLabel => IsDeveloperAccessible ? "Dev access" : Availability switch
    {
        LocalAssetLibraryAvailability.Installed => "Installed",
        LocalAssetLibraryAvailability.OwnedNotInstalled => "Owned",
        LocalAssetLibraryAvailability.Purchasable => string.IsNullOrWhiteSpace(OfferLabel) ? "Available" : OfferLabel,
        LocalAssetLibraryAvailability.UpdateAvailable => "Update available",
        LocalAssetLibraryAvailability.Unavailable => "Unavailable",
        _ => "Available"
    };

    /// <summary>
    /// A sale is shown only for store entries that the user neither owns nor has installed, that
    /// are not dev-accessible, and that have an offer label. The discount must be between 1 and 95
    /// percent and the regular price must be positive, so a 100 percent discount is not treated as
    /// a sale.
    /// </summary>
    public bool IsOnSale =>
        Origin == LocalAssetLibraryOrigin.Store &&
        !IsDeveloperAccessible &&
        Availability is not (LocalAssetLibraryAvailability.Installed or
            LocalAssetLibraryAvailability.OwnedNotInstalled) &&
        !string.IsNullOrWhiteSpace(OfferLabel) &&
        Sale is { DiscountPercent: > 0 and <= 95 } &&
        Sale.RegularAmountMinor > 0;

    /// <summary>
    /// A token price of zero still counts as an offer; only a negative price or a missing offer id
    /// excludes it.
    /// </summary>
    public bool HasTokenOffer =>
        Origin == LocalAssetLibraryOrigin.Store &&
        !string.IsNullOrWhiteSpace(TokenOfferId) &&
        TokenPrice >= 0;
    /// <summary>
    /// Each sale label is empty when IsOnSale is false, so the views can hide sale text simply by
    /// checking for emptiness. For example, a 30 percent discount yields "-30%".
    /// </summary>
    public string SaleDiscountLabel =>
        IsOnSale ? $"-{Sale.DiscountPercent}%" : string.Empty;
    public string SaleSummary =>
        IsOnSale ? $"{Sale.CampaignLabel} · {Sale.DiscountPercent}% off" : string.Empty;
    public string SaleAccessibilityLabel =>
        IsOnSale
            ? $"{Sale.CampaignLabel}, {Sale.DiscountPercent}% off, now {OfferLabel}, normally {Sale.FormattedRegularPrice}."
            : string.Empty;
    /// <summary>
    /// For owned entries, TrimEnd removes the trailing space when there is no sale label, so the
    /// result is just "Owned.".
    /// </summary>
    public string TileAccessibilityStatus => IsOwned
        ? ("Owned. " + SaleAccessibilityLabel).TrimEnd()
        : IsDeveloperAccessible
            ? "Dev access. No purchase required."
            : SaleAccessibilityLabel;
    public string FileName => string.IsNullOrWhiteSpace(FilePath) ? string.Empty : Path.GetFileName(FilePath);
    /// <summary>
    /// Store entries always show the provider name. Other entries show their file path when one
    /// exists, and otherwise fall back to text based on their origin.
    /// </summary>
    public string DisplaySource => Origin == LocalAssetLibraryOrigin.Store
        ? ProviderDisplayName
        : !string.IsNullOrWhiteSpace(FilePath)
            ? FilePath
            : Origin switch
            {
                LocalAssetLibraryOrigin.WindowsInstalled => "Installed in Windows",
                LocalAssetLibraryOrigin.BuiltIn => "Included with InRef",
                LocalAssetLibraryOrigin.Store => ProviderDisplayName,
                _ => ProviderDisplayName
            };
    /// <summary>
    /// Zero or unknown sizes produce an empty label, which CompactMetadata then drops.
    /// </summary>
    public string SizeLabel => FileSizeBytes > 0 ? FormatBytes(FileSizeBytes) : "";
    /// <summary>
    /// When the original size is unknown, store entries show nothing instead of borrowing the size
    /// of a local file.
    /// </summary>
    public string OriginalSizeLabel => OriginalFileSizeBytes > 0
        ? FormatBytes(OriginalFileSizeBytes)
        : Origin == LocalAssetLibraryOrigin.Store ? string.Empty : SizeLabel;
    /// <summary>
    /// The default DateTime means the date is unknown. Otherwise the UTC time is converted to local
    /// time and formatted with the current culture.
    /// </summary>
    public string ModifiedLabel => ModifiedUtc == default ? string.Empty : ModifiedUtc.ToLocalTime().ToString("dd MMM yyyy, HH:mm");
    /// <summary>
    /// Blank parts are left out. For example, a 2.5 MB file with no date becomes "2.5 MB · Local
    /// files".
    /// </summary>
    public string CompactMetadata =>
        string.Join(" · ", new[] { SizeLabel, ModifiedLabel, ProviderDisplayName }.Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// The checks run in order: fonts show their family and face, then brushes, then single
    /// non-package assets. Unreadable packages show their state message. Readable packages list
    /// their item counts, for example "12 items · 8 images · 2 videos · 1 models · 1 audio".
    /// </summary>
    public string InventoryLabel => Kind == LocalAssetLibraryContentKind.Font
        ? string.IsNullOrWhiteSpace(FontFaceName) ? FontFamilyName : FontFamilyName + " · " + FontFaceName
        : Kind == LocalAssetLibraryContentKind.Brush
            ? BrushPreset?.Summary ?? "Versioned InRef brush preset"
            : !IsPackage ? Kind switch
        {
            LocalAssetLibraryContentKind.Image => "Image asset",
            LocalAssetLibraryContentKind.Video => "Video asset · remains idle while browsing",
            LocalAssetLibraryContentKind.Model => "3D model · static while browsing",
            LocalAssetLibraryContentKind.Material => Material is null
                ? "PBR material"
                : $"PBR material · {Material.Resolution} × {Material.Resolution} · {Material.Status}",
            LocalAssetLibraryContentKind.Audio => AudioRole switch
            {
                LocalAssetLibraryAudioRole.Music => "Music asset · playback starts only after board insertion",
                LocalAssetLibraryAudioRole.SoundEffect => "Sound effect · playback starts only after board insertion",
                _ => "Audio asset · playback starts only after board insertion"
            },
            _ => StateMessage
        } : !IsReadable ? !string.IsNullOrWhiteSpace(StateMessage) ? StateMessage : "Package metadata is unavailable"
        : $"{ItemCount} items · {ImageCount} images · {VideoCount} videos · {ModelCount} models · {AudioCount} audio";
    /// <summary>
    /// Packed counts appear only for readable packages; every other entry returns an empty string,
    /// which the search index skips.
    /// </summary>
    public string PackedInventoryLabel => IsPackage && IsReadable
        ? $"{PackedAssetCount} packed assets · {PackedImageCount} images · {PackedVideoCount} videos · {PackedModelCount} models · {PackedAudioCount} audio"
        : string.Empty;
    public string PackageVersionLabel
    {
        get
        {
            // This is tested before IsPackage because an asset pack counts as a package. Without
            // this check, an unreadable pack would fall through to the container and board version
            // text.
            if (Kind == LocalAssetLibraryContentKind.AssetPack && !IsReadable)
                return "Signed asset pack delivery";
            if (!IsPackage)
                return Kind switch
                {
                    LocalAssetLibraryContentKind.Font => "Font asset",
                    LocalAssetLibraryContentKind.Brush => $"Brush schema v{BrushPreset?.SchemaVersion ?? 1}",
                    _ => "Local asset"
                };
            // Example: PackageVersion 3, no BoardVersion, encrypted, and no save kind gives
            // "Container v3 · Board locked".
            string container = !PackageVersion.HasValue
                ? "Container version unavailable"
                : $"Container v{PackageVersion.Value}";
            string board = !BoardVersion.HasValue
                ? IsEncrypted ? "Board locked" : "Board version unavailable"
                : $"Board v{BoardVersion.Value}";
            string save = string.IsNullOrWhiteSpace(PackageSaveKind) ? string.Empty : " · " + PackageSaveKind;
            return container + " · " + board + save;
        }
    }
    public string PreviewPlaceholder => Kind switch
    {
        LocalAssetLibraryContentKind.BoardPackage => "BOARD",
        LocalAssetLibraryContentKind.AssetPack => "ASSET PACK",
        LocalAssetLibraryContentKind.Image => "IMAGE",
        LocalAssetLibraryContentKind.Video => "VIDEO · STATIC",
        LocalAssetLibraryContentKind.Model => "3D MODEL · STATIC",
        LocalAssetLibraryContentKind.Material => "MATERIAL",
        LocalAssetLibraryContentKind.Audio => AudioRole switch
        {
            LocalAssetLibraryAudioRole.Music => "MUSIC · STATIC",
            LocalAssetLibraryAudioRole.SoundEffect => "SFX · STATIC",
            _ => "AUDIO · STATIC"
        },
        LocalAssetLibraryContentKind.Font => "Ag",
        LocalAssetLibraryContentKind.Brush => "BRUSH",
        _ => "NO PREVIEW"
    };
    /// <summary>
    /// UnreadablePackage counts as a package here, so it reaches the package branches in the labels
    /// above.
    /// </summary>
    public bool IsPackage => Kind is LocalAssetLibraryContentKind.BoardPackage or
        LocalAssetLibraryContentKind.AssetPack or LocalAssetLibraryContentKind.UnreadablePackage;
    public bool IsEncrypted { get; init; }
    public int? PackageVersion { get; init; }
    public int? BoardVersion { get; init; }
    public int ItemCount { get; init; }
    public int ImageCount { get; init; }
    public int VideoCount { get; init; }
    public int ModelCount { get; init; }
    public int AudioCount { get; init; }
    public int OtherItemCount { get; init; }
    public int PackedAssetCount { get; init; }
    public int PackedImageCount { get; init; }
    public int PackedVideoCount { get; init; }
    public int PackedModelCount { get; init; }
    public int PackedAudioCount { get; init; }
    public string PackageSaveKind { get; init; } = string.Empty;
    public string StateMessage { get; init; } = string.Empty;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the first clause allows entries that are readable
    /// and unencrypted, or any encrypted board package regardless of readability. Unreadable
    /// packages are always excluded. Availability must then be installed, owned or
    /// update-available; alternatively, Acquire mode permits unavailable or purchasable entries.
    /// For example, an encrypted asset pack always returns false.
    /// </summary>
    public bool CanRequestInsertion => (IsReadable && !IsEncrypted || Kind == LocalAssetLibraryContentKind.BoardPackage && IsEncrypted) &&
        Kind != LocalAssetLibraryContentKind.UnreadablePackage &&
        (Availability is LocalAssetLibraryAvailability.Installed or
            LocalAssetLibraryAvailability.OwnedNotInstalled or
            LocalAssetLibraryAvailability.UpdateAvailable ||
         (UseMode == LocalAssetLibraryUseMode.Acquire &&
          Availability is LocalAssetLibraryAvailability.Unavailable or
              LocalAssetLibraryAvailability.Purchasable));
    /// <summary>
    /// Use modes without their own arm default to adding the entry as a media file.
    /// </summary>
    public LocalAssetLibraryInsertOperation SuggestedInsertOperation => UseMode switch
    {
        LocalAssetLibraryUseMode.ApplyFont => LocalAssetLibraryInsertOperation.ApplyFont,
        LocalAssetLibraryUseMode.ApplyBrush => LocalAssetLibraryInsertOperation.ApplyBrush,
        LocalAssetLibraryUseMode.ApplyMaterial => LocalAssetLibraryInsertOperation.ApplyMaterial,
        LocalAssetLibraryUseMode.OpenPackage => LocalAssetLibraryInsertOperation.AppendBoardPackage,
        LocalAssetLibraryUseMode.Acquire => LocalAssetLibraryInsertOperation.Acquire,
        LocalAssetLibraryUseMode.Unavailable => LocalAssetLibraryInsertOperation.None,
        _ => LocalAssetLibraryInsertOperation.AddMediaFile
    };
    /// <summary>
    /// Built once from titles, names, derived labels and both tag lists. Blank parts are dropped
    /// and null tag lists are treated as empty. No case folding is done here.
    /// </summary>
    public string SearchIndex => _searchIndex ??= string.Join(" ", new[]
    {
        Title,
        FileName,
        OriginalFileName,
        KindLabel,
        OriginLabel,
        ProviderDisplayName,
        Description,
        Author,
        LicenceLabel,
        InventoryLabel,
        PackedInventoryLabel,
        FontFamilyName,
        FontFaceName,
        string.Join(" ", Tags ?? Array.Empty<string>()),
        string.Join(" ", SearchTags ?? Array.Empty<string>())
    }.Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// Each step divides by 1024. For example, 1536 gives "1.5 KB" and 5,368,709,120 gives "5 GB".
    /// Negative inputs take the first branch and are clamped to "0 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{Math.Max(0L, bytes)} B";
        double value = bytes / 1024.0; if (value < 1024) return $"{value:0.#} KB";
        value /= 1024; if (value < 1024) return $"{value:0.#} MB";
        value /= 1024; return $"{value:0.##} GB";
    }
}
/// <summary>
/// Narrows the library by content kind and shows the number of matching entries alongside the
/// filter name.
/// </summary>
public sealed class LocalAssetLibraryFilterOption
{
    public string FilterId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<LocalAssetLibraryContentKind> Kinds { get; init; } = Array.Empty<LocalAssetLibraryContentKind>();
    public int Count { get; init; }
    /// <summary>
    /// An empty Kinds list means the filter matches every entry.
    /// </summary>
    public bool Matches(LocalAssetLibraryEntry entry) => Kinds.Count == 0 || Kinds.Contains(entry.Kind);
    public string DisplayLabel => $"{Name}  {Count}";
}
/// <summary>
/// Narrows the library by where entries come from: local sources versus the store.
/// </summary>
public sealed class LocalAssetLibrarySourceFilterOption
{
    public string FilterId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public LocalAssetLibrarySourceScope Scope { get; init; }
    public int Count { get; init; }
    /// <summary>
    /// Local means any non-store origin and Vault means store origin; every other scope matches all
    /// entries.
    /// </summary>
    public bool Matches(LocalAssetLibraryEntry entry) => Scope switch
    {
        LocalAssetLibrarySourceScope.Local => entry.Origin != LocalAssetLibraryOrigin.Store,
        LocalAssetLibrarySourceScope.Vault => entry.Origin == LocalAssetLibraryOrigin.Store,
        _ => true
    };
    public string DisplayLabel => $"{Name}  {Count}";
    /// <summary>
    /// Uses the enum name of the scope, for example "AssetLibrary.Source.Vault".
    /// </summary>
    public string AutomationId => "AssetLibrary.Source." + Scope;
}
/// <summary>
/// Carries what an insert needs: the entry's identity, revision and paths, plus font, brush,
/// material or audio details, alongside the requested operation.
/// </summary>
public sealed class LocalAssetLibraryInsertRequest
{
    public string AssetId { get; init; } = string.Empty;
    public string ProviderId { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;
    public string PreviewPath { get; init; } = string.Empty;
    public LocalAssetLibraryInsertOperation Operation { get; init; }
    public LocalAssetLibraryContentKind ContentKind { get; init; }
    public int AssetRevision { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string FontFamilyName { get; init; } = string.Empty;
    public string FontSourcePath { get; init; } = string.Empty;
    public LocalAssetBrushPreset BrushPreset { get; init; }
    public LocalAssetMaterial Material { get; init; }
    public LocalAssetLibraryAudioRole AudioRole { get; init; }
}
/// <summary>
/// Created through Completed or Rejected, so Success and Message are always set together.
/// </summary>
public sealed class LocalAssetLibraryInsertResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public static LocalAssetLibraryInsertResult Completed(string message) =>
        new() { Success = true, Message = message };
    public static LocalAssetLibraryInsertResult Rejected(string message) =>
        new() { Success = false, Message = message };
}
/// <summary>
/// Describes one map file assigned to a material slot, recording its content hash, size, last write
/// time in ticks, pixel dimensions and extension. As a record, instances compare by value across
/// all of these fields.
/// </summary>
public sealed record LocalAssetMaterialMapAsset(
    string Slot,
    string Path,
    string ContentHash,
    long FileSize,
    long LastWriteUtcTicks,
    int Width,
    int Height,
    string Extension);
