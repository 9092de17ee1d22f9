/*
 * Describes store catalog data: a query that filters by optional kind and search text and pages
 * with a cursor and limit, a page holding assets, packs, a total and the next cursor, sale pricing
 * details, and the reference and optional hosted link returned when checkout starts.
 */
namespace InRef.Models.AssetLibrary;

public sealed class AssetStoreSale
{
    public string CampaignId { get; init; } = string.Empty;

    public string CampaignLabel { get; init; } = string.Empty;

    /// <summary>
    /// The regular amount is held as a whole-number long, while a ready-made display string is
    /// stored separately in FormattedRegularPrice.
    /// </summary>
    public long RegularAmountMinor { get; init; }

    public string Currency { get; init; } = string.Empty;

    public string FormattedRegularPrice { get; init; } = string.Empty;

    public int DiscountPercent { get; init; }
}

public sealed class AssetStoreCatalogQuery
{
    public LocalAssetLibraryContentKind? Kind { get; init; }

    public string SearchText { get; init; } = string.Empty;

    /// <summary>
    /// An empty cursor and a limit of 40 are the starting values for a first page request.
    /// </summary>
    public string Cursor { get; init; } = string.Empty;

    public int Limit { get; init; } = 40;
}

public sealed class AssetStoreCatalogPage
{
    public IReadOnlyList<AssetStoreAsset> Assets { get; init; } = Array.Empty<AssetStoreAsset>();

    public IReadOnlyList<AssetStorePack> Packs { get; init; } = Array.Empty<AssetStorePack>();

    public int Total { get; init; }

    public string NextCursor { get; init; } = string.Empty;
}

public sealed class AssetStoreCheckoutStart
{
    public string TransactionReference { get; init; } = string.Empty;

    /// <summary>
    /// Null when no hosted checkout link was returned.
    /// </summary>
    public Uri? HostedCheckoutUri { get; init; }

    public string StateMessage { get; init; } = string.Empty;
}
