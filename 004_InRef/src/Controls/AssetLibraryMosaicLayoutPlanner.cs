/*
 * Turns an ordered list of library tiles into bands for a mosaic of fixed width. Build first picks
 * up to two promoted tiles. It walks the promotion id list in priority order and takes the first
 * tile that matches each id and passes IsPromotionCandidate. Each promoted tile opens its own
 * two-row band at the top, with other tiles filling the cells to its right. Every leftover tile
 * then goes into one-row bands, in catalogue order.
 */
namespace InRef.Controls;

/// <summary>Immutable placement for one library tile.</summary>
public sealed class AssetLibraryTilePlacement
{
    #region Constructors

    /// <summary>
    /// Negative positions clamp to 0 and spans below 1 clamp to 1, so every placement covers at
    /// least one cell. No upper bound is checked here.
    /// </summary>
    public AssetLibraryTilePlacement(InRef.ViewModels.AssetLibrary.LocalAssetLibraryTileViewModel tile, int column, int row, int columnSpan = 1, int rowSpan = 1)
    {
        Tile = tile ?? throw new System.ArgumentNullException(nameof(tile));
        Column = System.Math.Max(0, column);
        Row = System.Math.Max(0, row);
        ColumnSpan = System.Math.Max(1, columnSpan);
        RowSpan = System.Math.Max(1, rowSpan);
    }

    #endregion

    #region Public behaviour

    public InRef.ViewModels.AssetLibrary.LocalAssetLibraryTileViewModel Tile { get; }

    public int Column { get; }

    public int Row { get; }

    public int ColumnSpan { get; }

    public int RowSpan { get; }

    /// <summary>
    /// True only for an exact 2×2 span, which is the shape Build gives promoted tiles. A 2×1 or 1×2
    /// placement does not count.
    /// </summary>
    public bool IsPromotion => ColumnSpan == 2 && RowSpan == 2;

    #endregion
}

/// <summary>One packed row/column band of the adaptive mosaic.</summary>
public sealed class AssetLibraryMosaicBand
{
    #region Constructors

    /// <summary>
    /// Counts below 1 become 1. Build passes the full column count even when a band holds fewer
    /// placements, so a short last row reports the same width as full rows.
    /// </summary>
    public AssetLibraryMosaicBand(System.Collections.Generic.IReadOnlyList<AssetLibraryTilePlacement> placements, int columnCount, int rowCount)
    {
        Placements = placements ?? throw new System.ArgumentNullException(nameof(placements));
        ColumnCount = System.Math.Max(1, columnCount);
        RowCount = System.Math.Max(1, rowCount);
    }

    #endregion

    #region Public behaviour

    public System.Collections.Generic.IReadOnlyList<AssetLibraryTilePlacement> Placements { get; }

    public int ColumnCount { get; }

    public int RowCount { get; }

    #endregion
}

/// <summary>Plans a deterministic magazine layout while preserving catalogue order.</summary>
public static class AssetLibraryMosaicLayoutPlanner
{
    #region Other declarations

    /// <summary>Store asset ids eligible for a promoted tile, in priority order.
    /// Matched on asset identity.</summary>
    private static readonly string[] PromotionAssetIds =
    [
        "asset-ashley-engine-geometry",
        "asset-environment-rock-fracture",
        "asset-oathcarve-regular",
    ];

    /// <summary>At most two promoted tiles per view. Order within
    /// <see cref="PromotionAssetIds"/> breaks the tie.</summary>
    private const int MaximumPromotionsPerView = 2;

    /// <summary>
    /// A null entry gives false, because the null-propagated origin never equals Store. Ids compare
    /// ordinally and ignore case.
    /// </summary>
    public static bool IsPromotionCandidate(InRef.Models.AssetLibrary.LocalAssetLibraryEntry entry) =>
        entry?.Origin == InRef.Models.AssetLibrary.LocalAssetLibraryOrigin.Store
        && System.Array.Exists(PromotionAssetIds, id =>
            string.Equals(entry.AssetId, id, System.StringComparison.OrdinalIgnoreCase));

    public static System.Collections.Generic.IReadOnlyList<AssetLibraryMosaicBand> Build(
        System.Collections.Generic.IReadOnlyList<InRef.ViewModels.AssetLibrary.LocalAssetLibraryTileViewModel> tiles,
        int columnCount,
        bool includePromotions)
    {
        System.ArgumentNullException.ThrowIfNull(tiles);
        // Column counts outside 1–10 are clamped, so 0 becomes 1 and 12 becomes 10. With one
        // column no promotion can fit, and the limit never exceeds two.
        int columns = System.Math.Clamp(columnCount, 1, 10);
        int promotionLimit = System.Math.Min(MaximumPromotionsPerView, columns);
        System.Collections.Generic.List<InRef.ViewModels.AssetLibrary.LocalAssetLibraryTileViewModel> promotions =
            new(promotionLimit);
        if (includePromotions && columns >= 2)
        {
            // The outer loop runs over ids, so priority order, not catalogue position, decides
            // which promotions win. The inner break takes only the first matching tile per id, so
            // a repeated id is promoted once.
            foreach (string promotionAssetId in PromotionAssetIds)
            {
                foreach (InRef.ViewModels.AssetLibrary.LocalAssetLibraryTileViewModel tile in tiles)
                {
                    if (promotions.Count >= promotionLimit) break;

                    if (string.Equals(tile.Entry.AssetId, promotionAssetId,
                            System.StringComparison.OrdinalIgnoreCase)
                        && IsPromotionCandidate(tile.Entry))
                    {
                        promotions.Add(tile);
                        break;
                    }
                }

                if (promotions.Count >= promotionLimit) break;
            }
        }

        System.Collections.Generic.HashSet<InRef.ViewModels.AssetLibrary.LocalAssetLibraryTileViewModel> promoted =
            new(promotions);
        System.Collections.Generic.List<InRef.ViewModels.AssetLibrary.LocalAssetLibraryTileViewModel> remaining =
            new(System.Math.Max(0, tiles.Count - promotions.Count));
        foreach (InRef.ViewModels.AssetLibrary.LocalAssetLibraryTileViewModel tile in tiles)
        {
            if (!promoted.Contains(tile)) remaining.Add(tile);
        }

        System.Collections.Generic.List<AssetLibraryMosaicBand> bands = [];
        int index = 0;
        // Each promotion band holds the 2×2 tile plus up to (columns − 2) × 2 others. With 4
        // columns it fills columns 2–3 of row 0, then of row 1, using four tiles. With 2 columns
        // the promoted tile is alone. index carries over, so the next band continues where this
        // one stopped.
        foreach (InRef.ViewModels.AssetLibrary.LocalAssetLibraryTileViewModel promotion in promotions)
        {
            // The promoted tile takes the band's first 2×2 cells; the remaining
            // cells fill left-to-right in catalogue order.
            System.Collections.Generic.List<AssetLibraryTilePlacement> placements =
                new(1 + System.Math.Max(0, (columns - 2) * 2))
                {
                    new AssetLibraryTilePlacement(promotion, column: 0, row: 0, columnSpan: 2, rowSpan: 2),
                };

            for (int row = 0; row < 2; row++)
            {
                for (int column = 2; column < columns && index < remaining.Count; column++)
                {
                    placements.Add(new AssetLibraryTilePlacement(remaining[index++], column, row));
                }
            }

            bands.Add(new AssetLibraryMosaicBand(placements, columns, 2));
        }

        // Leftover tiles go into single-row bands of up to columns tiles, so 10 tiles over 4
        // columns give bands of 4, 4 and 2. An empty input returns an empty list.
        while (index < remaining.Count)
        {
            int bandCount = System.Math.Min(columns, remaining.Count - index);
            System.Collections.Generic.List<AssetLibraryTilePlacement> placements = new(bandCount);
            for (int column = 0; column < bandCount; column++)
                placements.Add(new AssetLibraryTilePlacement(remaining[index++], column, 0));

            bands.Add(new AssetLibraryMosaicBand(placements, columns, 1));
        }

        return bands;
    }

    #endregion
}
