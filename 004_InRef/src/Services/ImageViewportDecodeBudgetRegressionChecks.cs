/*
 * Runs viewport decode scenarios against a fresh temporary fixture folder and throws on the first
 * expectation that fails. It builds a streaming stack with 64 MiB cache budgets and seeds preview
 * and LOD bitmaps into the cache. Then, as sharper tiers are added, it checks which bitmap
 * GetBestBitmap picks. It also checks portrait and cropped decode widths, a TGA preview decode and
 * a tall portrait overview. Cleanup runs in finally, so the folder is removed whether the checks
 * pass or throw.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Cheap viewport scenarios that would have caught oversized LOD retention and portrait density escalation.
/// </summary>
internal static class ImageViewportDecodeBudgetRegressionChecks
{
    internal static void Run()
    {
        // A new GUID folder per run keeps cached files and posters from earlier or concurrent runs
        // out of the results.
        string fixtureRoot = Path.Combine(Path.GetTempPath(), "InRef-ImageViewportBudget",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixtureRoot);
        try
        {
            using var diskCache = new DiskCacheManager(fixtureRoot, 64L * 1024 * 1024);
            var cache = new UnifiedBitmapCache(budgetBytes: 64L * 1024 * 1024);
            var pyramids = new TilePyramidStore(fixtureRoot, diskCache);
            using var streamer = new ImageStreamingManager(cache, pyramids, diskCache, workerCount: 1);
            using var videoThumbnails = new VideoThumbnailService(Path.Combine(fixtureRoot, "posters"));
            var settings = new BoardSettings();
            var viewport = new ViewportState(new Rect(0, 0, 1920, 1080), 1.0);
            string sourcePath = Path.Combine(fixtureRoot, "viewport.jpg");
            // Cache keys carry the width as B, so only width matters; the bitmaps are one pixel
            // tall to stay tiny.
            BitmapSource readyPreview = CreateBitmap(512);
            BitmapSource oversizedLod = CreateBitmap(8192);
            cache.Add(new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Preview, sourcePath,
                B: 512, C: 0, D: 0), readyPreview);
            cache.Add(new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Lod, sourcePath,
                B: 8192, C: 0, D: 0), oversizedLod);
            // 8192 px wide at scale 0.125 projects to 1024 screen pixels, which makes the 1024 LOD
            // the screen-sized tier.
            var item = new ImageItemViewModel(sourcePath, default, pixelW: 8192,
                pixelH: 4096, useTiles: false, isMissing: false)
            { Scale = 0.125 };

            // With only the 512 preview and the 8192 LOD cached, the expected pick is the preview,
            // not the oversized texture.
            Require(item.GetBestBitmap(streamer, videoThumbnails, settings, viewport)
                == readyPreview, "Zooming away from an 8192px inspection retained its oversized texture instead of the ready preview.");

            BitmapSource replacementLod = CreateBitmap(2048);
            cache.Add(new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Lod, sourcePath,
                B: 2048, C: 0, D: 0), replacementLod);
            // While 1024 is absent, the nearby 2048 LOD must be used in place of falling back to
            // the 512 preview.
            Require(item.GetBestBitmap(streamer, videoThumbnails, settings, viewport)
                == replacementLod, "A nearby sharper fallback was discarded while the requested tier was loading.");

            BitmapSource exactLod = CreateBitmap(1024);
            cache.Add(new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Lod, sourcePath,
                B: 1024, C: 0, D: 0), exactLod);
            // Once the exact 1024 tier exists, it must win over the 2048 fallback.
            Require(item.GetBestBitmap(streamer, videoThumbnails, settings, viewport) == exactLod,
                "The requested screen-sized tier did not replace its fallback.");

            // 2048 x 8192 at scale 0.25 projects to 512 x 2048 on screen, so the desired width
            // must follow the 512 width, not the 2048 height.
            var portrait = new ImageItemViewModel(sourcePath, default, pixelW: 2048,
                pixelH: 8192, useTiles: false, isMissing: false)
            { Scale = 0.25 };
            double uncroppedDecodeWidth = CropStreamingMetrics.GetDesiredDecodeWidth(portrait, viewport);
            Require(uncroppedDecodeWidth == 512,
                "Portrait decode width was based on its projected height.");
            // Choosing the 2048 LOD would decode 2048 x 8192 pixels in place of 512 x 2048,
            // sixteen times as many.
            Require(portrait.GetBestBitmap(streamer, videoThumbnails, settings, viewport) == readyPreview,
                "A 512px-wide portrait selected the 2048px LOD and multiplied decoded pixels by 16.");

            // Only the left half of the source width stays visible, and the expected decode width
            // doubles from 512 to 1024.
            portrait.SetCropNormalized(0, 0, 0.5, 1);
            double croppedDecodeWidth = CropStreamingMetrics.GetDesiredDecodeWidth(portrait, viewport);
            Require(croppedDecodeWidth == 1024,
                "Cropping lost the original source pixel density.");

            CheckDetachedTgaPreview(fixtureRoot);
            CheckBoundedPortraitOverview(fixtureRoot, streamer, cache, videoThumbnails, settings);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace an exception thrown by a failed
            // check.
            try
            {
                Directory.Delete(fixtureRoot, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Builds a zero-filled width x 1 Bgra32 bitmap with a 4-byte-per-pixel stride; freezing makes
    /// it usable from the streamer's worker thread.
    /// </summary>
    private static BitmapSource CreateBitmap(int width)
    {
        var bitmap = BitmapSource.Create(width, 1, 96, 96, PixelFormats.Bgra32,
            palette: null, new byte[width * 4], width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    private static void CheckBoundedPortraitOverview(string fixtureRoot, ImageStreamingManager streamer,
        UnifiedBitmapCache cache, VideoThumbnailService videoThumbnails, BoardSettings settings)
    {
        // A tall portrait shown as a 64px overview must decode a narrow bounded preview,
        // while normal zoomed-in requests still refine to full detail.
        string path = Path.Combine(fixtureRoot, "tall-overview.png");
        // A 96 x 1024 all-zero PNG gives a strongly tall aspect without meaningful content.
        BitmapSource tall = BitmapSource.Create(96, 1024, 96, 96, PixelFormats.Bgra32,
            palette: null, new byte[96 * 1024 * 4], 96 * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(tall));
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }

        // Captured before any decode so the final check can show the source file was left
        // untouched.
        FileStamp stamp = FileStamp.FromPath(path);
        var item = new ImageItemViewModel(path, stamp, pixelW: 96,
            pixelH: 1024, useTiles: false, isMissing: false);
        var viewport = new ViewportState(new Rect(0, 0, 1920, 1080), 1.0);

        // At 4 px wide, the 96 x 1024 aspect gives about 43 px of height, within 64, whereas a 64
        // px wide decode would be about 683 px tall.
        int compactWidth = item.GetOverviewPreviewDecodeWidth(64);
        Require(compactWidth == 4, "A tall overview did not choose a bounded power-of-two width.");
        // The call passes 64 and true, the compact overview request; the decode itself finishes
        // later on the streamer's worker.
        Require(item.RequestContent(streamer, videoThumbnails, viewport, settings, 1, 64, true, null),
            "The compact portrait preview was not admitted.");
        var compactKey = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Preview, path,
            B: compactWidth, C: 0, D: 0);
        // Polls the cache for up to five seconds because admission only queues the decode.
        Require(SpinWait.SpinUntil(() => cache.TryGet(compactKey, out _), TimeSpan.FromSeconds(5)),
            "The compact portrait preview did not complete.");
        // The null-forgiving access relies on the SpinUntil check above having found the entry.
        cache.TryGet(compactKey, out var compact);
        Require(compact!.PixelWidth == 4 && compact.PixelHeight <= 64,
            "The 64px overview still decoded a 683px-tall portrait.");
        Require(item.GetBestBitmap(streamer, videoThumbnails, settings, viewport) == compact,
            "The renderer could not find a compact preview narrower than 16px.");

        // Passing null and false makes a normal request, which must still queue full detail even
        // though the compact preview is cached.
        Require(item.RequestContent(streamer, videoThumbnails, viewport, settings, 1, null, false, null),
            "A compact overview suppressed normal zoomed-in detail refinement.");
        var detailKey = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Preview, path,
            B: 64, C: 0, D: 0);
        Require(SpinWait.SpinUntil(() => cache.TryGet(detailKey, out _), TimeSpan.FromSeconds(5)),
            "Normal portrait detail did not replace its overview fallback.");
        cache.TryGet(detailKey, out var detail);
        Require(detail!.PixelWidth == 64 && detail.PixelHeight > 64,
            "The overview bound incorrectly constrained normal portrait detail.");
        // Equal stamps before and after show that neither decode rewrote the source PNG.
        Require(stamp == FileStamp.FromPath(path), "Overview decoding modified its source image.");
    }

    private static void CheckDetachedTgaPreview(string fixtureRoot)
    {
        // WIC can temporarily wrap a small TGA preview in a transform over the TGA decoder's
        // full-resolution frame. Caching that wrapper would retain the full source.
        // WicDecode must return an independent bounded bitmap.
        string path = Path.Combine(fixtureRoot, "preview-source.tga");
        byte[] header = new byte[18];
        header[2] = 2; // Uncompressed true color.
        header[12] = 0; // 1024 px.
        header[13] = 4;
        header[14] = 0; // 768 px.
        header[15] = 3;
        header[16] = 24;
        header[17] = 32; // Top-left origin.
        using (var stream = File.Create(path))
        {
            stream.Write(header);
            stream.Write(new byte[1024 * 768 * 3]);
        }

        // Blocks on the async decode; 64 px wide from 1024 x 768 keeps the 4:3 aspect, giving 64 *
        // 768 / 1024 = 48 px tall.
        BitmapSource preview = WicDecode.DecodeToWidthAsync(path, decodeWidth: 64,
            CancellationToken.None).GetAwaiter().GetResult();
        Require(preview.PixelWidth == 64 && preview.PixelHeight == 48 && preview.IsFrozen,
            "The TGA preview did not preserve the requested size and aspect ratio.");
        // Excluding the failure placeholder stops a failed decode from passing the
        // transformed-bitmap check.
        Require(preview is not TransformedBitmap && !WicDecode.IsFailurePlaceholder(preview),
            "The 64px TGA cache entry retained its full 1024px source through a transformed bitmap.");
        // Expected length is the 18-byte header plus 2,359,296 pixel bytes.
        Require(new FileInfo(path).Length == header.Length + 1024L * 768 * 3,
            "Preview decoding modified the full-resolution source.");
    }

    /// <summary>
    /// Throws on the first failed expectation, which stops the remaining checks; Run's finally
    /// still deletes the fixture.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
