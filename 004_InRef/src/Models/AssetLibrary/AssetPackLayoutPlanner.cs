namespace InRef.Models.AssetLibrary;

/// <summary>
/// One payload's cell in an asset-pack layout, relative to the top-left corner of the grid.
/// PayloadIndex points into the payload list the layout was planned from.
/// </summary>
public sealed record AssetPackLayoutItem(int PayloadIndex, double X, double Y, double Width, double Height);

/// <summary>
/// The planned grid of an asset pack: its cells, the size of the grid and the padding around it.
/// </summary>
public sealed class AssetPackLayout
{
    public required IReadOnlyList<AssetPackLayoutItem> Items { get; init; }
    public double ContentWidth { get; init; }
    public double ContentHeight { get; init; }
    public double OuterPadding { get; init; }
    /// <summary>True when every payload carries the rectangle its author placed it in.</summary>
    public bool UsesAuthoredPlacements { get; init; }
}

/// <summary>
/// Plans where an asset pack's payloads go on the board: at the authored rectangles when every
/// payload has one, otherwise on a deterministic square-tile grid in payload order.
/// </summary>
public static class AssetPackLayoutPlanner
{
    /// <summary>Largest virtual pixel edge an authored item gets; bigger rectangles are scaled up to it.</summary>
    private const int MaximumIntrinsicEdge = 8192;
    private const int MaximumColumns = 12;

    public static bool TryValidatePayloads(IReadOnlyList<ResolvedAssetPackPayload> payloads, out string error)
    {
        int authored = 0;
        for (int i = 0; i < payloads.Count; i++)
        {
            var placement = payloads[i]?.AuthoredPlacement;
            if (placement is null)
                continue;
            authored++;
            if (!double.IsFinite(placement.X) || !double.IsFinite(placement.Y) ||
                !double.IsFinite(placement.Width) || !double.IsFinite(placement.Height) ||
                placement.Width <= 0 || placement.Height <= 0)
            {
                error = $"Pack payload {i + 1} has an invalid authored rectangle.";
                return false;
            }
        }
        // Authored rectangles are used only as a complete set; a partial set cannot be laid out.
        if (authored != 0 && authored != payloads.Count)
        {
            error = "Either every pack payload or none must carry an authored rectangle.";
            return false;
        }
        error = string.Empty;
        return true;
    }

    public static bool TryNormalizePlacement(AssetPackPlacementRequest placement, out AssetPackPlacementRequest normalized, out string error)
    {
        normalized = placement;
        if (placement.SchemaVersion != 1)
        {
            error = "The pack placement request uses an unsupported schema version.";
            return false;
        }
        if (!double.IsFinite(placement.CenterWorldX) || !double.IsFinite(placement.CenterWorldY))
        {
            error = "The pack placement centre is not a finite world point.";
            return false;
        }
        if (!double.IsFinite(placement.TileWorldSize) || placement.TileWorldSize <= 0 ||
            !double.IsFinite(placement.GapWorld) || placement.GapWorld < 0 ||
            !double.IsFinite(placement.OuterPaddingWorld) || placement.OuterPaddingWorld < 0)
        {
            error = "The pack placement tile size, gap or padding is invalid.";
            return false;
        }
        normalized = new AssetPackPlacementRequest
        {
            SchemaVersion = placement.SchemaVersion,
            CenterWorldX = placement.CenterWorldX,
            CenterWorldY = placement.CenterWorldY,
            PreferredColumns = Math.Clamp(placement.PreferredColumns, 1, MaximumColumns),
            TileWorldSize = placement.TileWorldSize,
            GapWorld = placement.GapWorld,
            OuterPaddingWorld = placement.OuterPaddingWorld
        };
        error = string.Empty;
        return true;
    }

    public static bool TryCreate(
        IReadOnlyList<ResolvedAssetPackPayload> payloads,
        AssetPackAuthoredFrame? frame,
        AssetPackPlacementRequest placement,
        out AssetPackLayout layout,
        out string message)
    {
        layout = null!;
        if (payloads.Count == 0)
        {
            message = "The pack contains no board media.";
            return false;
        }
        if (!TryValidatePayloads(payloads, out message))
            return false;

        var items = new AssetPackLayoutItem[payloads.Count];
        if (payloads[0].AuthoredPlacement is not null)
        {
            // Authored rectangles keep their relative positions; the grid origin is their common
            // top-left corner.
            double minX = payloads.Min(p => p.AuthoredPlacement!.X);
            double minY = payloads.Min(p => p.AuthoredPlacement!.Y);
            double maxX = payloads.Max(p => p.AuthoredPlacement!.X + p.AuthoredPlacement.Width);
            double maxY = payloads.Max(p => p.AuthoredPlacement!.Y + p.AuthoredPlacement.Height);
            for (int i = 0; i < payloads.Count; i++)
            {
                var rect = payloads[i].AuthoredPlacement!;
                items[i] = new AssetPackLayoutItem(i, rect.X - minX, rect.Y - minY, rect.Width, rect.Height);
            }
            layout = new AssetPackLayout
            {
                Items = items,
                ContentWidth = maxX - minX,
                ContentHeight = maxY - minY,
                OuterPadding = frame?.Padding ?? placement.OuterPaddingWorld,
                UsesAuthoredPlacements = true
            };
            message = string.Empty;
            return true;
        }

        // An authored frame, when present, decides the column count, gap and padding of the grid.
        int columns = Math.Clamp(frame?.Columns ?? placement.PreferredColumns, 1, MaximumColumns);
        columns = Math.Min(columns, payloads.Count);
        double gap = frame?.Gap ?? placement.GapWorld;
        double tile = placement.TileWorldSize;
        int rows = (payloads.Count + columns - 1) / columns;
        for (int i = 0; i < payloads.Count; i++)
        {
            int column = i % columns;
            int row = i / columns;
            items[i] = new AssetPackLayoutItem(i, column * (tile + gap), row * (tile + gap), tile, tile);
        }
        layout = new AssetPackLayout
        {
            Items = items,
            ContentWidth = columns * tile + (columns - 1) * gap,
            ContentHeight = rows * tile + (rows - 1) * gap,
            OuterPadding = frame?.Padding ?? placement.OuterPaddingWorld,
            UsesAuthoredPlacements = false
        };
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// The virtual pixel size and scale that make an item fill its authored rectangle exactly:
    /// scale 1 up to MaximumIntrinsicEdge pixels, a larger scale beyond it.
    /// </summary>
    public static void GetAuthoredIntrinsicSize(AssetPackLayoutItem item, out int targetWidth, out int targetHeight, out double scale)
    {
        scale = Math.Max(1.0, Math.Max(item.Width, item.Height) / MaximumIntrinsicEdge);
        targetWidth = Math.Max(1, (int)Math.Round(item.Width / scale));
        targetHeight = Math.Max(1, (int)Math.Round(item.Height / scale));
    }
}
