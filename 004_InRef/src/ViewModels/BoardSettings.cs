namespace InRef.ViewModels;

public sealed class BoardSettings
{
    public bool ShowGrid { get; set; }
    public BoardGridStyle GridStyle { get; set; }
    public bool SnapEnabled { get; set; }
    public BoardViewportOverride ViewportOverride { get; set; }

    /// <summary>Rounds a size up to the next power of two, clamped to [64, 2^30].</summary>
    public int QuantizePow2(int v)
    {
        // Clamping first bounds the loop: 1 << 30 is the largest power of two an int can hold, so
        // shifting never overflows. For example, 100 becomes 128, 64 stays 64, and 0 becomes 64.
        v = Math.Clamp(v, 64, 1 << 30);
        var size = 64;
        while (size < v)
            size <<= 1;
        return size;
    }

    /// <summary>
    /// Above this width, a media object is treated as “huge”.
    /// </summary>
    public int HugeImageThreshold { get; set; } = 8192;

    /// <summary>Lightweight thumbnail width for placeholders.</summary>
    public int PreviewDecodeWidth { get; set; } = 512;

    /// <summary>Upper bound on decode width for close-zoom viewing.</summary>
    public int MaxLodDecodeWidth { get; set; } = 8192;

    /// <summary>
    /// Tile edge length in source pixels.
    /// </summary>
    public int TileSize { get; set; } = 256;

    /// <summary>
    /// Largest detail level built ahead of time for tiled viewing.
    /// </summary>
    public int PyramidPrebuildMaxDetail { get; set; } = 4096;

    /// <summary>
    /// Extra tiles to decode outside the viewport at the same LOD.
    /// </summary>
    public int PrefetchTileRing { get; set; } = 1;

    /// <summary>
    /// Requests for media smaller than this many screen pixels are suppressed.
    /// </summary>
    public double MinMediaRequestScreenPixels { get; set; } = 12;

    /// <summary>
    /// Minimum on-screen size, in pixels, at which media chrome is shown.
    /// </summary>
    public double MediaChromeMinScreenPixels { get; set; } = 48;

    /// <summary>
    /// Zoom scale at or below which the board switches to the cell overview.
    /// </summary>
    public double CellOverviewScaleThreshold { get; set; } = 0.08;

    /// <summary>
    /// When set, paths under the project's root are stored relative to that root,
    /// so the project can be moved as a whole without breaking image and board links.
    /// </summary>
    public bool UseRelativePaths { get; set; } = true;
    /// <summary>
    /// Grid and snap steps are in board units and are independent of each other.
    /// </summary>
    public double GridStep { get; set; } = 10;
    public double SnapStep { get; set; } = 10;

    public bool AutoParentOnDrop { get; set; } = true;
}
