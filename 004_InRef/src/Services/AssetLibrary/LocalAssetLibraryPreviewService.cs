using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// A decoded Vault preview: the frozen image (null when none could be made), the file it came
/// from, the source's pixel size and a status line.
/// </summary>
public sealed class LocalAssetLibraryPreviewResult
{
    public ImageSource? Image { get; init; }

    public string SourcePath { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public bool Success { get; init; }

    public int SourcePixelWidth { get; init; }

    public int SourcePixelHeight { get; init; }

    public bool HasRelatedPreviews { get; init; }

    /// <summary>True when the Store watermark was drawn over an unowned preview.</summary>
    public bool IsWatermarked { get; init; }
}

/// <summary>
/// Decodes Vault tile and detail previews off the UI thread. The source is the entry's own image
/// file, the downloaded remote preview or the entry's preview file, decoded no larger than the
/// requested longest axis. Unowned Store images and pack covers are watermarked unless the
/// account has subscription or developer access; the source file is never changed.
/// </summary>
public sealed class LocalAssetLibraryPreviewService
{
    public const int TileDecodePixelWidth = 720;
    public const int DetailDecodePixelWidth = 1600;
    private const int MaximumCachedPreviews = 256;
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".ico", ".jxr", ".wdp", ".heic", ".avif"
    };

    private readonly ConcurrentDictionary<string, LocalAssetLibraryPreviewResult> _cache = new(StringComparer.OrdinalIgnoreCase);

    public Task<LocalAssetLibraryPreviewResult> LoadAsync(
        LocalAssetLibraryEntry entry,
        int longestAxis,
        CancellationToken cancellationToken = default) =>
        LoadAsync(entry, longestAxis, string.Empty, cancellationToken);

    public Task<LocalAssetLibraryPreviewResult> LoadAsync(
        LocalAssetLibraryEntry entry,
        int longestAxis,
        string? remotePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return Task.Run(() => Load(entry, Math.Clamp(longestAxis, 16, 8192), remotePath, cancellationToken), cancellationToken);
    }

    public Task<LocalAssetLibraryPreviewResult> LoadDetailAsync(
        LocalAssetLibraryEntry entry,
        string? remotePath,
        CancellationToken cancellationToken = default) =>
        LoadAsync(entry, DetailDecodePixelWidth, remotePath, cancellationToken);

    private LocalAssetLibraryPreviewResult Load(
        LocalAssetLibraryEntry entry,
        int longestAxis,
        string? remotePath,
        CancellationToken cancellationToken)
    {
        string? path = ResolveSourcePath(entry, remotePath);
        if (path is null)
        {
            return new LocalAssetLibraryPreviewResult
            {
                Message = entry.Origin == LocalAssetLibraryOrigin.Store
                    ? "The Vault preview is not available yet."
                    : $"No preview is available for this {entry.KindLabel.ToLowerInvariant()}."
            };
        }

        bool watermark = NeedsWatermark(entry);
        FileInfo info = new(path);
        string key = string.Join('|', info.FullName, info.Length, info.LastWriteTimeUtc.Ticks, longestAxis, watermark);
        if (_cache.TryGetValue(key, out LocalAssetLibraryPreviewResult? cached)) return cached;
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            (BitmapSource image, int sourceWidth, int sourceHeight) = Decode(info.FullName, longestAxis);
            if (watermark) image = ApplyWatermark(image);
            LocalAssetLibraryPreviewResult result = new()
            {
                Image = image,
                SourcePath = info.FullName,
                SourcePixelWidth = sourceWidth,
                SourcePixelHeight = sourceHeight,
                Success = true,
                IsWatermarked = watermark,
                Message = watermark
                    ? $"{sourceWidth:N0} × {sourceHeight:N0} preview. Buy it to use the clean original."
                    : $"{sourceWidth:N0} × {sourceHeight:N0} preview."
            };
            if (_cache.Count >= MaximumCachedPreviews) _cache.Clear();
            return _cache.GetOrAdd(key, result);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return new LocalAssetLibraryPreviewResult
            {
                SourcePath = info.FullName,
                Message = "Preview unavailable: " + exception.Message
            };
        }
    }

    /// <summary>
    /// The entry's own image file comes first, then the downloaded remote preview, then its
    /// preview file; only files that exist count.
    /// </summary>
    private static string? ResolveSourcePath(LocalAssetLibraryEntry entry, string? remotePath)
    {
        string?[] candidates =
        [
            entry.Kind == LocalAssetLibraryContentKind.Image && IsImagePath(entry.FilePath) ? entry.FilePath : null,
            remotePath,
            entry.PreviewFilePath
        ];
        return candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate));
    }

    private static bool IsImagePath(string path) =>
        !string.IsNullOrWhiteSpace(path) && ImageExtensions.Contains(Path.GetExtension(path));

    private static bool NeedsWatermark(LocalAssetLibraryEntry entry) =>
        entry.Origin == LocalAssetLibraryOrigin.Store
        && entry.Kind is LocalAssetLibraryContentKind.Image or LocalAssetLibraryContentKind.AssetPack
        && !entry.IsOwned
        && !entry.IsSubscriberIncluded
        && !entry.IsDeveloperAccessible;

    private static (BitmapSource Image, int Width, int Height) Decode(string path, int longestAxis)
    {
        int width;
        int height;
        using (FileStream probe = File.OpenRead(path))
        {
            BitmapFrame frame = BitmapDecoder.Create(probe, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            width = frame.PixelWidth;
            height = frame.PixelHeight;
        }

        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.UriSource = new Uri(path, UriKind.Absolute);
        // Only shrink: a source smaller than the requested axis keeps its own pixels.
        if (width >= height && width > longestAxis) image.DecodePixelWidth = longestAxis;
        else if (height > width && height > longestAxis) image.DecodePixelHeight = longestAxis;
        image.EndInit();
        image.Freeze();
        return (image, width, height);
    }

    /// <summary>
    /// Lightens diagonal bands across a copy of the pixels; the result is a new frozen bitmap.
    /// </summary>
    private static BitmapSource ApplyWatermark(BitmapSource source)
    {
        FormatConvertedBitmap converted = new(source, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        int stride = width * 4;
        byte[] pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);
        int period = Math.Max(24, Math.Max(width, height) / 6);
        int band = Math.Max(6, period / 4);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if ((x + y) % period >= band) continue;
                int offset = y * stride + x * 4;
                for (int channel = 0; channel < 3; channel++)
                    pixels[offset + channel] = (byte)(pixels[offset + channel] + ((255 - pixels[offset + channel]) * 45 / 100));
            }
        }
        BitmapSource result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }
}
