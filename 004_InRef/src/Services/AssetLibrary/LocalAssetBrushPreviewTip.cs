using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.ViewModels;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// Loads the public preview tip of a brush that is not installed: the image at its web address is
/// downloaded (at most 4 MB), reduced to at most 512 pixels on its longer side and cached as a PNG
/// under the local application data, then read as a tip mask.
/// </summary>
public static class LocalAssetBrushPreviewTip
{
    private const int MaximumPreviewDimension = 512;
    private const long MaximumDownloadBytes = 4L * 1024 * 1024;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<RasterBrushTipMask> LoadAsync(string url, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new InvalidDataException("The brush preview tip needs a web address.");

        string cacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InRef", "BrushPreviewTips");
        // The cache file is named by the SHA-256 of the absolute URI as 64 lowercase hex digits,
        // so one address always maps to one file.
        string cachePath = Path.Combine(cacheRoot,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri))).ToLowerInvariant() + ".png");
        // A cached file that fails to load is downloaded again and replaced.
        if (File.Exists(cachePath) && RasterBrushTipMask.TryLoad(cachePath, out RasterBrushTipMask? cached, out _) && cached is not null)
            return cached;

        // Headers are read first so the body can be streamed and counted. Content-Length may be
        // absent, so the loop below enforces the 4 MB limit as well.
        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > MaximumDownloadBytes)
            throw new InvalidDataException("The brush preview tip is larger than 4 MB.");
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaximumDownloadBytes)
                throw new InvalidDataException("The brush preview tip is larger than 4 MB.");
            buffer.Write(chunk, 0, read);
        }

        buffer.Position = 0;
        // OnLoad decodes the image fully while the buffer is still open.
        BitmapSource frame = BitmapFrame.Create(buffer, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // A 2048×1024 image gives scale 0.25 and becomes 512×256. Images already within 512 keep
        // their size.
        double scale = Math.Min(1, MaximumPreviewDimension / (double)Math.Max(frame.PixelWidth, frame.PixelHeight));
        if (scale < 1)
            frame = new TransformedBitmap(frame, new ScaleTransform(scale, scale));

        Directory.CreateDirectory(cacheRoot);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        // The PNG is written to a uniquely named temporary file and then moved, so a concurrent
        // load never reads a half-written cache file.
        string temporary = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var output = File.Create(temporary))
            encoder.Save(output);
        File.Move(temporary, cachePath, overwrite: true);

        if (!RasterBrushTipMask.TryLoad(cachePath, out RasterBrushTipMask? mask, out string error) || mask is null)
            throw new InvalidDataException(error.Length > 0 ? error : "The brush preview tip could not be read.");
        return mask;
    }
}
