/*
 * Cart entry recording an asset, its kind and the offer label seen when it was added, plus a
 * simple label and detail badge.
 */
namespace InRef.Models.AssetLibrary;

public sealed record LocalAssetCartItem(
    string ProviderId,
    string AssetId,
    string Title,
    string OfferLabel,
    LocalAssetLibraryContentKind Kind,
    DateTime AddedUtc)
{
    /// <summary>
    /// An empty or whitespace-only offer label shows fixed fallback text.
    /// </summary>
    public string OfferSnapshotLabel =>
        string.IsNullOrWhiteSpace(OfferLabel)
            ? "Offer not captured when added"
            : OfferLabel + " when added";
}

public sealed record LocalAssetFeatureBadge(string Label, string Detail);
