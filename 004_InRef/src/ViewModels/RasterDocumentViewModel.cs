/*
 * Provides the pieces a layered raster canvas uses to paint and track strokes. Brush dynamics add
 * seeded random size, scatter and angle changes to each dab and carry dab spacing from one segment
 * to the next. Tip masks turn a small image file into per-pixel coverage, and repeat loads come
 * from a cache. A stroke capture copies each 64-pixel tile the first time a stroke reaches it:
 * CaptureBefore must run before those pixels change, CaptureAfter after they are painted, and
 * TryClose ends the capture. Layers hold a BGRA32 pixel array, raise Changed when a property
 * changes, and build their thumbnail lazily.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using InRef.Foundation;
using InRef.Services;
using SkiaSharp;

namespace InRef.ViewModels;

/// <summary>
/// Per-stroke dab state: a pseudo-random sequence from a fixed seed, plus the spacing distance
/// still owed before the next dab.
/// </summary>
public sealed class RasterBrushDynamics
{
    /// <summary>
    /// Kept so Reset can replay the same sequence from its start.
    /// </summary>
    private readonly uint _seed;
    private uint _random;
    /// <summary>
    /// Distance along the path to the next dab, carried over between segments.
    /// </summary>
    private double _distanceToNextDab;
    /// <summary>
    /// Set once any dab has been painted since Reset; AdvanceSpacing only ever sets it, never
    /// clears it.
    /// </summary>
    private bool _hasDab;

    public double Scatter { get; }
    public double AngleJitterDegrees { get; }
    public double SizeJitter { get; }
    public bool FollowStroke { get; }
    public bool PressureSize { get; }
    public bool PressureOpacity { get; }

    public RasterBrushDynamics(
        double scatter = 0,
        double angleJitterDegrees = 0,
        double sizeJitter = 0,
        bool followStroke = false,
        bool pressureSize = false,
        bool pressureOpacity = true,
        uint seed = 1)
    {
        // Scatter is a multiple of the dab diameter. A non-finite input becomes the minimum, so
        // NaN gives no scatter.
        Scatter = Normalize(scatter, 0, 2);
        AngleJitterDegrees = Normalize(angleJitterDegrees, 0, 180);
        SizeJitter = Normalize(sizeJitter, 0, 1);
        FollowStroke = followStroke;
        PressureSize = pressureSize;
        PressureOpacity = pressureOpacity;
        // A seed of zero is replaced by 1, so seeds 0 and 1 give the same sequence.
        _seed = seed == 0 ? 1U : seed;
        Reset();
    }

    public void Reset()
    {
        _random = _seed;
        _distanceToNextDab = 0;
        _hasDab = false;
    }

    /// <summary>
    /// Before the first dab, returns 0 to place a dab at the segment start, or one full spacing
    /// otherwise. After that, returns the distance carried from the previous segment.
    /// </summary>
    internal double FirstDabDistance(double spacing, bool includeStart)
        => _hasDab ? _distanceToNextDab : includeStart ? 0 : spacing;

    internal void AdvanceSpacing(double nextDistance, bool painted)
    {
        _distanceToNextDab = nextDistance;
        _hasDab |= painted;
    }

    /// <summary>
    /// Copies the settings with fresh state. A generated seed lies in 1..int.MaxValue-1, so it is
    /// never the zero case.
    /// </summary>
    public RasterBrushDynamics CreateStroke(uint? seed = null)
        => new(Scatter, AngleJitterDegrees, SizeJitter, FollowStroke, PressureSize, PressureOpacity,
            seed ?? unchecked((uint)System.Random.Shared.Next(1, int.MaxValue)));

    /// <summary>
    /// Each enabled feature draws from the sequence in a fixed order (size, scatter distance,
    /// scatter angle, angle jitter). Turning one feature on therefore shifts the values the later
    /// features receive.
    /// </summary>
    public void Apply(ref Point center, ref double radius, ref double angle, Vector direction)
    {
        // Taken before size jitter, so the scatter reach uses the unjittered diameter.
        var diameter = radius * 2;
        if (SizeJitter > 0)
            radius = Math.Max(0.25, radius * (1 - Next() * SizeJitter));
        if (Scatter > 0)
        {
            // The square root spreads offsets evenly over the disk's area rather than bunching
            // them at the centre. With diameter 20 and Scatter 1, the offset is at most 20.
            var distance = Math.Sqrt(Next()) * diameter * Scatter;
            var scatterAngle = Next() * Math.PI * 2;
            center += new Vector(Math.Cos(scatterAngle) * distance, Math.Sin(scatterAngle) * distance);
        }
        // Adds the stroke heading in degrees. Directions shorter than 0.001 are ignored because
        // their heading is not meaningful.
        if (FollowStroke && direction.LengthSquared > 0.000001)
            angle += Math.Atan2(direction.Y, direction.X) * 180 / Math.PI;
        if (AngleJitterDegrees > 0)
            angle += (Next() * 2 - 1) * AngleJitterDegrees;
    }

    private double Next()
    {
        // A linear congruential step that wraps modulo 2^32 because of unchecked.
        _random = unchecked(_random * 1664525U + 1013904223U);
        // Dividing by 2^32 gives a value in [0, 1); 1.0 is never reached.
        return _random / 4294967296.0;
    }

    private static double Normalize(double value, double minimum, double maximum)
        => double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : minimum;
}

/// <summary>Immutable grayscale coverage sampled from a bounded, user-selected image file.</summary>
public sealed class RasterBrushTipMask
{
    private const int MaximumDimension = 2048;
    private const long MaximumFileBytes = 4L * 1024 * 1024;
    /// <summary>
    /// The key includes length and last-write time, so an edited file is decoded again. The whole
    /// cache is cleared once it holds more than 32 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RasterBrushTipMask> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One byte per pixel, row-major, Width × Height long, where 255 means full coverage.
    /// </summary>
    private readonly byte[] _coverage;

    private RasterBrushTipMask(int width, int height, byte[] coverage)
    {
        Width = width; Height = height; _coverage = coverage;
    }

    public int Width { get; }
    public int Height { get; }
    public double AspectRatio => Height > 0 ? (double)Width / Height : 1;

    /// <summary>Loads a same-version cache entry or decodes it through WIC's file frame APIs.</summary>
    public static bool TryLoad(string path, out RasterBrushTipMask? mask, out string error)
    {
        mask = null;
        error = string.Empty;
        // A blank path succeeds with a null mask, meaning no tip image.
        if (string.IsNullOrWhiteSpace(path)) return true;
        try
        {
            var info = new FileInfo(Path.GetFullPath(path));
            if (!info.Exists) { error = "Brush tip asset no longer exists."; return false; }
            if (info.Length <= 0 || info.Length > MaximumFileBytes)
            { error = "Brush tip asset exceeds the 4 MB safety limit."; return false; }
            // The full path, length and write ticks make up the cache key.
            var key = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            if (Cache.TryGetValue(key, out mask)) return true;

            using var stream = new FileStream(
                info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var frame = BitmapFrame.Create(stream,
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ||
                frame.PixelWidth > MaximumDimension || frame.PixelHeight > MaximumDimension)
            {
                error = $"Brush tip dimensions must be between 1 and {MaximumDimension} pixels.";
                return false;
            }
            var source = frame as BitmapSource;
            if (source!.Format != PixelFormats.Bgra32)
                source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            // Checked arithmetic turns an oversize buffer into an OverflowException, which the
            // catch below handles.
            var stride = checked(source.PixelWidth * 4);
            var pixels = new byte[checked(stride * source.PixelHeight)];
            source.CopyPixels(pixels, stride, 0);
            var coverage = new byte[checked(source.PixelWidth * source.PixelHeight)];
            var transparent = false;
            // Alpha becomes the coverage. If even one pixel is not fully opaque, alpha is kept for
            // the whole image.
            for (var i = 0; i < coverage.Length; i++)
            {
                var offset = i * 4;
                var alpha = pixels[offset + 3];
                transparent |= alpha < 255;
                coverage[i] = alpha;
            }
            // A fully opaque image uses inverted luminance instead, so dark areas paint. The
            // weights 54, 183 and 19 sum to 256, so >> 8 normalises: black gives coverage 255 and
            // white gives (255 × 256) >> 8 = 255, so coverage 0.
            if (!transparent)
                for (var i = 0; i < coverage.Length; i++)
                {
                    var offset = i * 4;
                    var luma = (pixels[offset + 2] * 54 + pixels[offset + 1] * 183 + pixels[offset] * 19) >> 8;
                    coverage[i] = (byte)(255 - luma);
                }
            mask = new RasterBrushTipMask(source.PixelWidth, source.PixelHeight, coverage);
            if (Cache.Count > 32) Cache.Clear();
            Cache[key] = mask;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException or ArgumentException or OverflowException)
        { error = exception.Message; return false; }
    }

    /// <summary>
    /// Bilinear sample, returning 0..1; coordinates outside [0, 1] read as empty. With Width 3, u =
    /// 0.25 gives x = 0.5, the average of pixels 0 and 1.
    /// </summary>
    public double Sample(double u, double v)
    {
        if (u is < 0 or > 1 || v is < 0 or > 1 || Width <= 0 || Height <= 0) return 0;
        var x = u * (Width - 1);
        var y = v * (Height - 1);
        var left = Math.Clamp((int)Math.Floor(x), 0, Width - 1);
        var top = Math.Clamp((int)Math.Floor(y), 0, Height - 1);
        // Clamped so the last column and row reuse themselves instead of reading past the edge.
        var right = Math.Min(Width - 1, left + 1);
        var bottom = Math.Min(Height - 1, top + 1);
        var tx = x - left;
        var ty = y - top;
        var a = _coverage[top * Width + left] * (1 - tx) + _coverage[top * Width + right] * tx;
        var b = _coverage[bottom * Width + left] * (1 - tx) + _coverage[bottom * Width + right] * tx;
        return (a * (1 - ty) + b * ty) / 255;
    }
}

/// <summary>
/// Flags carried with a document change. By default a change commits the document and is not a
/// stroke commit.
/// </summary>
public sealed class RasterDocumentChangedEventArgs : EventArgs
{
    public RasterDocumentChangedEventArgs(
        bool affectsComposite,
        bool commitsDocument = true,
        bool isStrokeCommit = false)
    {
        AffectsComposite = affectsComposite;
        CommitsDocument = commitsDocument;
        IsStrokeCommit = isStrokeCommit;
    }

    public bool AffectsComposite { get; }
    public bool CommitsDocument { get; }
    public bool IsStrokeCommit { get; }
}

internal sealed class RasterLayerChangedEventArgs : EventArgs
{
    /// <summary>
    /// True for visibility, opacity and blend-mode changes; false for name and lock changes.
    /// </summary>
    public RasterLayerChangedEventArgs(bool affectsComposite) => AffectsComposite = affectsComposite;
    public bool AffectsComposite { get; }
}

internal sealed record RasterStrokeTilePatch(Int32Rect Region, byte[] Before, byte[] After);

/// <summary>
/// Immutable record of one stroke on one layer. LayerId is copied at construction.
/// </summary>
internal sealed class RasterStrokePatch
{
    internal RasterStrokePatch(
        RasterDocumentViewModel owner,
        RasterLayerViewModel layer,
        IReadOnlyList<RasterStrokeTilePatch> tiles)
    {
        Owner = owner;
        Layer = layer;
        LayerId = layer.Id;
        Tiles = tiles;
        long total = 0;
        foreach (var tile in tiles)
            total = checked(total + tile.Before.LongLength + tile.After.LongLength);
        ByteCount = total;
    }

    internal RasterDocumentViewModel Owner { get; }
    internal RasterLayerViewModel Layer { get; }
    internal Guid LayerId { get; }
    internal IReadOnlyList<RasterStrokeTilePatch> Tiles { get; }
    internal long ByteCount { get; }
}

/// <summary>
/// Records the original pixels of each tile a stroke touches, so untouched
/// canvas regions cost no memory.
/// </summary>
internal sealed class RasterStrokeCapture
{
    /// <summary>
    /// Before and After are the same size. After starts as a clone of Before, so parts of the tile
    /// the stroke never reached already hold their original values.
    /// </summary>
    internal sealed record CapturedTile(Int32Rect Region, byte[] Before, byte[] After);
    private const int TileSize = 64;
    /// <summary>
    /// Ceiling division, so a partial tile counts: width 130 gives 3 tiles across.
    /// </summary>
    private readonly int _tilesAcross;
    /// <summary>
    /// Keyed by tileRow × _tilesAcross + tileColumn.
    /// </summary>
    private readonly Dictionary<int, CapturedTile> _tiles = new();

    internal RasterStrokeCapture(RasterDocumentViewModel owner, RasterLayerViewModel layer)
    {
        Owner = owner;
        Layer = layer;
        _tilesAcross = (layer.PixelWidth + TileSize - 1) / TileSize;
    }

    internal RasterDocumentViewModel Owner { get; }
    internal RasterLayerViewModel Layer { get; }
    internal bool IsClosed { get; private set; }
    internal IEnumerable<CapturedTile> Tiles => _tiles.Values;

    /// <summary>
    /// Returns a pixel as it was before the stroke. It reads the saved Before copy if the tile was
    /// captured, otherwise the live layer, which is unchanged because capture precedes painting.
    /// Bytes pack as B in the low byte through A in the high byte; out of range gives 0.
    /// </summary>
    internal uint ReadOriginalPixel(int x, int y)
    {
        if ((uint)x >= (uint)Layer.PixelWidth || (uint)y >= (uint)Layer.PixelHeight)
            return 0;
        int key = (y / TileSize) * _tilesAcross + (x / TileSize);
        byte[] pixels = Layer.Pixels;
        int offset = (y * Layer.PixelWidth + x) * 4;
        if (_tiles.TryGetValue(key, out var tile))
        {
            pixels = tile.Before;
            offset = ((y - tile.Region.Y) * tile.Region.Width + x - tile.Region.X) * 4;
        }
        return pixels[offset] | ((uint)pixels[offset + 1] << 8)
            | ((uint)pixels[offset + 2] << 16) | ((uint)pixels[offset + 3] << 24);
    }

    internal bool Matches(RasterDocumentViewModel owner, RasterLayerViewModel layer)
        => !IsClosed && ReferenceEquals(Owner, owner) && ReferenceEquals(Layer, layer);

    /// <summary>
    /// Clips the region to the layer and copies each touched tile once. A tile already captured is
    /// skipped, so its first-seen original survives later calls.
    /// </summary>
    internal void CaptureBefore(Int32Rect region)
    {
        if (IsClosed || region.IsEmpty) return;
        int left = Math.Max(0, region.X), top = Math.Max(0, region.Y);
        int right = Math.Min(Layer.PixelWidth, region.X + region.Width);
        int bottom = Math.Min(Layer.PixelHeight, region.Y + region.Height);
        if (right <= left || bottom <= top) return;
        int firstX = left / TileSize, lastX = (right - 1) / TileSize;
        int firstY = top / TileSize, lastY = (bottom - 1) / TileSize;
        for (int ty = firstY; ty <= lastY; ty++)
            for (int tx = firstX; tx <= lastX; tx++)
            {
                int key = checked(ty * _tilesAcross + tx);
                if (_tiles.ContainsKey(key)) continue;
                int tileLeft = tx * TileSize, tileTop = ty * TileSize;
                // Edge tiles are cut at the layer bounds: with width 130, tile column 2 starts at
                // 128 and is 2 pixels wide.
                var tileRegion = new Int32Rect(
                    tileLeft,
                    tileTop,
                    Math.Min(TileSize, Layer.PixelWidth - tileLeft),
                    Math.Min(TileSize, Layer.PixelHeight - tileTop));
                var before = CopyRegion(Layer.Pixels, Layer.PixelWidth, tileRegion);
                _tiles.Add(key, new CapturedTile(tileRegion, before, (byte[])before.Clone()));
            }
    }

    /// <summary>
    /// Copies the live pixels into After, limited to where the region overlaps each tile. Tiles
    /// that CaptureBefore never captured are skipped.
    /// </summary>
    internal void CaptureAfter(Int32Rect region)
    {
        if (IsClosed || region.IsEmpty) return;
        int left = Math.Max(0, region.X), top = Math.Max(0, region.Y);
        int right = Math.Min(Layer.PixelWidth, region.X + region.Width);
        int bottom = Math.Min(Layer.PixelHeight, region.Y + region.Height);
        if (right <= left || bottom <= top) return;
        int firstX = left / TileSize, lastX = (right - 1) / TileSize;
        int firstY = top / TileSize, lastY = (bottom - 1) / TileSize;
        for (int ty = firstY; ty <= lastY; ty++)
            for (int tx = firstX; tx <= lastX; tx++)
            {
                int key = checked(ty * _tilesAcross + tx);
                if (!_tiles.TryGetValue(key, out var tile)) continue;
                int copyLeft = Math.Max(left, tile.Region.X), copyTop = Math.Max(top, tile.Region.Y);
                int copyRight = Math.Min(right, tile.Region.X + tile.Region.Width);
                int copyBottom = Math.Min(bottom, tile.Region.Y + tile.Region.Height);
                int rowBytes = checked((copyRight - copyLeft) * 4);
                for (int y = copyTop; y < copyBottom; y++)
                {
                    int sourceOffset = checked((y * Layer.PixelWidth + copyLeft) * 4);
                    // Row offset inside the tile's own buffer, whose stride is the tile width.
                    int tileOffset = checked((checked((y - tile.Region.Y) * tile.Region.Width + copyLeft) - tile.Region.X) * 4);
                    Buffer.BlockCopy(Layer.Pixels, sourceOffset, tile.After, tileOffset, rowBytes);
                }
            }
    }

    /// <summary>
    /// Only the first call returns true. Once closed, both capture methods do nothing and Matches
    /// is false.
    /// </summary>
    internal bool TryClose()
    {
        if (IsClosed) return false;
        IsClosed = true;
        return true;
    }

    /// <summary>
    /// Copies a region that must lie inside the source, one row at a time, into a tightly packed
    /// buffer.
    /// </summary>
    internal static byte[] CopyRegion(byte[] source, int sourceWidth, Int32Rect region)
    {
        int rowBytes = checked(region.Width * 4);
        var result = new byte[checked(rowBytes * region.Height)];
        for (int row = 0; row < region.Height; row++)
        {
            int sourceOffset = checked(((region.Y + row) * sourceWidth + region.X) * 4);
            Buffer.BlockCopy(source, sourceOffset, result, row * rowBytes, rowBytes);
        }
        return result;
    }
}

public sealed class RasterLayerViewModel : ObservableObject
{
    private string _name;
    private bool _isVisible = true;
    private bool _isLocked;
    private double _opacity = 1;
    private RasterBlendMode _blendMode;
    private BitmapSource? _thumbnail;

    internal string PixelAssetId { get; set; } = string.Empty;

    public RasterLayerViewModel(Guid id, string name, int pixelWidth, int pixelHeight, byte[] bgraPixels)
    {
        // Checked multiplication below throws OverflowException for canvases too large to address.
        if (pixelWidth <= 0 || pixelHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        if (bgraPixels == null || bgraPixels.Length != checked(pixelWidth * pixelHeight * 4))
            throw new ArgumentException("Layer pixels must be a complete BGRA32 canvas.", nameof(bgraPixels));
        // An empty Guid is replaced by a new one; a blank name becomes "Layer".
        Id = id == Guid.Empty ? Guid.NewGuid() : id;
        _name = string.IsNullOrWhiteSpace(name) ? "Layer" : name.Trim();
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        Pixels = bgraPixels;
    }

    public Guid Id { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }
    /// <summary>
    /// The live array that painting writes into. Outside callers get a copy through CopyPixels.
    /// </summary>
    internal byte[] Pixels { get; private set; }

    public string Name
    {
        get => _name;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? "Layer" : value.Trim();
            if (SetField(ref _name, normalized))
                Changed?.Invoke(this, new RasterLayerChangedEventArgs(false));
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (SetField(ref _isVisible, value))
                Changed?.Invoke(this, new RasterLayerChangedEventArgs(true));
        }
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (SetField(ref _isLocked, value))
                Changed?.Invoke(this, new RasterLayerChangedEventArgs(false));
        }
    }

    public double Opacity
    {
        get => _opacity;
        set
        {
            // A non-finite opacity becomes 1; other values are clamped to 0..1.
            var normalized = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 1;
            if (SetField(ref _opacity, normalized))
                Changed?.Invoke(this, new RasterLayerChangedEventArgs(true));
        }
    }

    public RasterBlendMode BlendMode
    {
        get => _blendMode;
        set
        {
            // An undefined enum value falls back to Normal.
            var normalized = Enum.IsDefined(value) ? value : RasterBlendMode.Normal;
            if (SetField(ref _blendMode, normalized))
                Changed?.Invoke(this, new RasterLayerChangedEventArgs(true));
        }
    }

    /// <summary>
    /// Built on first read and reused until InvalidatePixels clears it.
    /// </summary>
    public BitmapSource Thumbnail => _thumbnail ??= CreateThumbnail();

    internal event EventHandler<RasterLayerChangedEventArgs>? Changed;

    public byte[] CopyPixels() => (byte[])Pixels.Clone();

    /// <summary>The layer as PNG bytes, the form its packed asset holds.</summary>
    internal byte[] PixelBytes => RasterDocumentViewModel.EncodeLayerPng(this);

    /// <summary>
    /// The length must match the current canvas. A clone is stored, so the caller's array stays
    /// separate from the layer.
    /// </summary>
    internal void RestorePixels(byte[] pixels)
    {
        if (pixels == null || pixels.Length != Pixels.Length)
            throw new ArgumentException("The restored layer has the wrong pixel dimensions.", nameof(pixels));
        Pixels = (byte[])pixels.Clone();
        InvalidatePixels();
    }

    /// <summary>
    /// Call after changing Pixels so the thumbnail is rebuilt and bindings are notified.
    /// </summary>
    internal void InvalidatePixels()
    {
        _thumbnail = null;
        Raise(nameof(Thumbnail));
    }

    private BitmapSource CreateThumbnail()
    {
        const int Maximum = 48;
        // Nearest-neighbour downscale, longest side at most 48 pixels, never enlarged. For 200 ×
        // 100, scale is 0.24, giving 48 × 24, and thumbnail x maps to source x / 0.24.
        double scale = Math.Min(1, Maximum / (double)Math.Max(PixelWidth, PixelHeight));
        int width = Math.Max(1, (int)Math.Round(PixelWidth * scale));
        int height = Math.Max(1, (int)Math.Round(PixelHeight * scale));
        int stride = width * 4;
        var pixels = new byte[stride * height];
        for (int y = 0; y < height; y++)
        {
            int sy = Math.Min(PixelHeight - 1, (int)(y / scale));
            for (int x = 0; x < width; x++)
            {
                int sx = Math.Min(PixelWidth - 1, (int)(x / scale));
                int sourceOffset = (sy * PixelWidth + sx) * 4;
                int destinationOffset = (y * width + x) * 4;
                Buffer.BlockCopy(Pixels, sourceOffset, pixels, destinationOffset, 4);
            }
        }
        var image = BitmapSource.Create(
            width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        // Frozen so the bitmap can be shared across threads and bound without copying.
        image.Freeze();
        return image;
    }
}
