/*
 * Decodes encoded still images through SkiaSharp at a bounded size and encodes WPF bitmaps as
 * lossy WebP. Each decode path first checks the stream, which must be readable and seekable with 1
 * byte to 256 MiB left, and then the frame header. It then opens an SKCodec over that same stream.
 * DecodeToWidth maps the caller's upright width back to the encoded axes and asks the codec for a
 * nearby scaled size. It enforces the pixel budget on that size, rescales to the exact target if
 * needed, and applies the encoded orientation last through WicDecode. EncodeWebp goes the other
 * way, copying WPF pixels into a pinned buffer for the Skia encoder.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace InRef.Services;

/// <summary>
/// Native image-codec boundary. SkiaSharp decodes a still frame at a bounded, downscaled size and the
/// encoded orientation is applied afterwards; the same boundary also encodes lossy WebP.
/// </summary>
internal static class BoundedNativeImageCodec
{
    /// <summary>Largest encoded input accepted before an allocator. SkiaSharp only borrows this stream.</summary>
    internal const long MaximumEncodedBytes = 256L * 1024 * 1024;

    /// <summary>Largest decoded pixel count accepted for an individual browser bitmap (about 268 MiB BGRA).</summary>
    internal const long MaximumDecodedPixels = 64L * 1024 * 1024;

    /// <summary>Generous rectangular-dimension cap; the pixel budget remains the real allocation bound.</summary>
    internal const int MaximumDimension = 65_535;

    /// <summary>
    /// Reads an orientation-corrected pixel size without retaining or materializing the full-resolution bitmap.
    /// </summary>
    internal static bool TryReadPixelSize(Stream encoded, out int width, out int height, out Exception? error)
    {
        // The out values are zeroed first, so a caller sees 0×0 and a non-null error whenever any
        // step below throws.
        width = height = 0;
        error = null;
        try
        {
            ValidateEncodedStream(encoded);
            using var codec = CreateCodec(encoded);
            var info = codec.Info;
            // Only the header has been read, so only the per-axis range is checked here. The pixel
            // budget applies to what is actually allocated.
            ValidateGeometry(info.Width, info.Height, enforcePixelBudget: false);
            width = info.Width;
            height = info.Height;
            // The size is reported upright. For example, a 4000×3000 frame with a RightTop origin
            // returns 3000×4000.
            if (SwapsDimensions(codec.EncodedOrigin))
            {
                (width, height) = (height, width);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Every exception, including argument errors from the stream checks, is turned into a
            // false result.
            error = ex;
            return false;
        }
    }

    /// <summary>
    /// Decodes one still frame into a frozen upright Pbgra32 bitmap whose width is approximately
    /// <paramref name="decodeWidth"/> on the requested oriented-image axis. Memory remains bounded by
    /// <c>min(decodeWidth, sourceWidth)</c>, not by the source image dimensions.
    /// </summary>
    internal static BitmapSource DecodeToWidth(Stream encoded, int decodeWidth)
    {
        ValidateEncodedStream(encoded);
        using var codec = CreateCodec(encoded);
        var info = codec.Info;
        ValidateGeometry(info.Width, info.Height, enforcePixelBudget: false);

        // decodeWidth refers to the upright image, so a rotated origin measures it against the
        // encoded height.
        var swapsDimensions = SwapsDimensions(codec.EncodedOrigin);
        var (targetPreOrientationWidth, preOrientationHeight) = GetPreOrientationTargetSize(
            info.Width,
            info.Height,
            swapsDimensions,
            decodeWidth);

        // The codec scale is expressed relative to the encoded (pre-orientation) frame.
        var encodedScale = (float)targetPreOrientationWidth / info.Width;
        // Codec scaling is only used to shrink. A scale of 1 or more decodes at full encoded size.
        // The scaled size is the codec's nearest supported size, which the check further down
        // compares against the exact target.
        var bounded = encodedScale < 1f
            ? codec.GetScaledDimensions(encodedScale)
            : new SKSizeI(info.Width, info.Height);
        // The budget is checked on the codec output, so a huge source is accepted as long as its
        // scaled decode stays within 64 Mi pixels.
        ValidateGeometry(bounded.Width, bounded.Height, enforcePixelBudget: true);

        var destinationInfo = new SKImageInfo(
            bounded.Width,
            bounded.Height,
            SKColorType.Bgra8888,
            SKAlphaType.Premul);
        // This is 4 bytes per BGRA pixel. The pixel budget keeps the buffer at or below 256 MiB,
        // and the checked cast throws rather than wrapping.
        var pixels = new byte[checked((int)((long)destinationInfo.Width * destinationInfo.Height * 4L))];
        var result = codec.GetPixels(destinationInfo, pixels);
        if (result != SKCodecResult.Success)
        {
            throw new InvalidDataException($"The native image decoder failed with result '{result}'.");
        }

        var source = BitmapSource.Create(
            destinationInfo.Width,
            destinationInfo.Height,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32,
            null,
            pixels,
            checked(destinationInfo.Width * 4));
        // The buffer is frozen so the bitmap can be handed to other threads.
        source.Freeze();

        // Example: a 4000×3000 frame with decodeWidth 1000 targets 1000×750. If the codec returned
        // 2000×1500, a 0.5 scale transform closes the gap.
        if (destinationInfo.Width != targetPreOrientationWidth ||
            destinationInfo.Height != preOrientationHeight)
        {
            var transformed = new TransformedBitmap(
                source,
                new System.Windows.Media.ScaleTransform(
                    targetPreOrientationWidth / (double)destinationInfo.Width,
                    preOrientationHeight / (double)destinationInfo.Height));
            transformed.Freeze();

            // When the codec output is more than twice the target, copy the scaled pixels so the
            // larger decoded source is not retained behind the lazy transform.
            var codecPixels = (long)destinationInfo.Width * destinationInfo.Height;
            var targetPixels = (long)targetPreOrientationWidth * preOrientationHeight;
            // With a 2000×1500 codec output (3,000,000 pixels) against a 750,000-pixel target,
            // 3,000,000 exceeds 1,500,000, so the scaled pixels are copied out.
            source = codecPixels > targetPixels * 2
                ? MaterializeDetached(transformed)
                : transformed;
        }

        // EXIF value 1 means no change. Orientation is applied after scaling, so the rotation
        // works on the smaller bitmap.
        var exifOrientation = ToExifOrientation(codec.EncodedOrigin);
        if (exifOrientation != 1)
        {
            source = WicDecode.ApplyNativeCodecOrientation(source, exifOrientation);
        }
        // This freezes whichever bitmap the branches above produced, including the result of the
        // orientation call.
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Converts the caller's oriented-axis width budget to a target size on the encoded (pre-orientation) axes.
    /// </summary>
    internal static (int Width, int Height) GetPreOrientationTargetSize(
        int encodedWidth,
        int encodedHeight,
        bool swapsDimensions,
        int requestedOrientedWidth)
    {
        ValidateGeometry(encodedWidth, encodedHeight, enforcePixelBudget: false);
        var orientedWidth = swapsDimensions ? encodedHeight : encodedWidth;
        // A request of zero or less, or int.MaxValue, means full width. Math.Min prevents any
        // upscaling.
        var targetOrientedWidth = requestedOrientedWidth > 0 && requestedOrientedWidth < int.MaxValue
            ? Math.Min(orientedWidth, requestedOrientedWidth)
            : orientedWidth;
        // Example: a 3000×4000 encoded frame with swapped axes and a request of 1500 gives
        // orientedWidth 4000 and scale 0.375. The result is (1125, 1500), which becomes 1500 wide
        // once rotated.
        var scale = (double)targetOrientedWidth / orientedWidth;
        // Math.Max keeps extreme aspect ratios from rounding an axis down to zero pixels.
        return (
            Math.Max(1, (int)Math.Round(encodedWidth * scale)),
            Math.Max(1, (int)Math.Round(encodedHeight * scale)));
    }

    /// <summary>
    /// Copies the pixels of a lazy transformed bitmap into a new frozen Pbgra32 bitmap that owns
    /// only its own buffer. The transform is evaluated during CopyPixels.
    /// </summary>
    private static BitmapSource MaterializeDetached(BitmapSource source)
    {
        var converted = source.Format == System.Windows.Media.PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        converted.Freeze();
        var stride = checked(converted.PixelWidth * 4);
        var pixels = new byte[checked(stride * converted.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        var detached = BitmapSource.Create(
            converted.PixelWidth,
            converted.PixelHeight,
            converted.DpiX > 0 ? converted.DpiX : 96,
            converted.DpiY > 0 ? converted.DpiY : 96,
            System.Windows.Media.PixelFormats.Pbgra32,
            null,
            pixels,
            stride);
        detached.Freeze();
        return detached;
    }

    /// <summary>Encodes an already-oriented bitmap of any visible size as lossy WebP.</summary>
    internal static void EncodeWebp(BitmapSource source, Stream destination, float quality)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
        {
            throw new ArgumentException("The WebP destination stream is not writable.", nameof(destination));
        }
        // The full pixel copy below is allocated, so the budget is enforced here as well.
        ValidateGeometry(source.PixelWidth, source.PixelHeight, enforcePixelBudget: true);
        // Out-of-range quality values are clamped into 0–100 instead of being rejected.
        quality = Math.Clamp(quality, 0f, 100f);

        BitmapSource normalized = source;
        // Bgra32 and Pbgra32 already match Skia's Bgra8888 byte layout. Every other format is
        // converted to Pbgra32.
        if (source.Format != System.Windows.Media.PixelFormats.Bgra32 &&
            source.Format != System.Windows.Media.PixelFormats.Pbgra32)
        {
            normalized = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            normalized.Freeze();
        }

        var stride = checked(normalized.PixelWidth * 4);
        var pixels = new byte[checked(stride * normalized.PixelHeight)];
        normalized.CopyPixels(pixels, stride, 0);

        // The alpha type follows the WPF format: Pbgra32 is premultiplied and Bgra32 is straight
        // alpha.
        var info = new SKImageInfo(
            normalized.PixelWidth,
            normalized.PixelHeight,
            SKColorType.Bgra8888,
            normalized.Format == System.Windows.Media.PixelFormats.Pbgra32
                ? SKAlphaType.Premul
                : SKAlphaType.Unpremul);

        // Pinning keeps the array at a fixed address while the native pixmap reads it. The finally
        // block unpins it even when encoding throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels,
            System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var pixmap = new SKPixmap(info, handle.AddrOfPinnedObject(), stride);
            using var data = pixmap.Encode(
                new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossy, quality));
            // A null or empty encoder result is treated as a failure, so nothing is written to the
            // destination.
            if (data is null || data.Size <= 0)
            {
                throw new InvalidDataException("The native WebP encoder produced no data.");
            }
            data.SaveTo(destination);
        }
        finally
        {
            handle.Free();
        }
    }

    private static SKCodec CreateCodec(Stream encoded)
    {
        var codec = SKCodec.Create(encoded, out var result);
        // Both checks are needed, because a codec object with a non-success result is disposed
        // here rather than returned.
        if (codec is null || result != SKCodecResult.Success)
        {
            codec?.Dispose();
            throw new InvalidDataException($"The native image codec rejected the input with result '{result}'.");
        }
        return codec;
    }

    private static void ValidateEncodedStream(Stream encoded)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        if (!encoded.CanRead || !encoded.CanSeek)
        {
            throw new ArgumentException("The native image codec requires a readable, seekable stream.", nameof(encoded));
        }
        // Only the bytes from the current position onward are counted, so the caller's stream
        // position decides what is decoded. A position past the end yields a non-positive value,
        // which is rejected.
        var remaining = checked(encoded.Length - encoded.Position);
        if (remaining <= 0 || remaining > MaximumEncodedBytes)
        {
            throw new InvalidDataException(
                $"The encoded image is empty or exceeds the {MaximumEncodedBytes / 1048576L} MiB native-codec limit.");
        }
    }

    private static void ValidateGeometry(int width, int height, bool enforcePixelBudget)
    {
        // Each axis must be in 1..65,535. Any pixel budget is optional and left to the caller.
        if (width <= 0 || width > MaximumDimension || height <= 0 || height > MaximumDimension)
        {
            throw new InvalidDataException(
                $"The image dimensions must each be between 1 and {MaximumDimension:N0} pixels.");
        }
        // Even 65,535 × 65,535 fits in a long, so this checked product cannot overflow.
        var pixels = checked((long)width * height);
        if (enforcePixelBudget && pixels > MaximumDecodedPixels)
        {
            throw new InvalidDataException(
                $"The image requires {pixels:N0} pixels; the native-codec limit is {MaximumDecodedPixels:N0} pixels.");
        }
    }

    /// <summary>
    /// These four origins involve a 90° turn, so the upright width is the encoded height.
    /// </summary>
    private static bool SwapsDimensions(SKEncodedOrigin origin) =>
        origin is SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom
                  or SKEncodedOrigin.LeftBottom or SKEncodedOrigin.LeftTop;

    /// <summary>
    /// Maps Skia origins to EXIF values 2–8. TopLeft and any unlisted value map to 1, which callers
    /// treat as no reorientation.
    /// </summary>
    private static ushort ToExifOrientation(SKEncodedOrigin origin) => origin switch
    {
        SKEncodedOrigin.TopRight => 2,
        SKEncodedOrigin.BottomRight => 3,
        SKEncodedOrigin.BottomLeft => 4,
        SKEncodedOrigin.LeftTop => 5,
        SKEncodedOrigin.RightTop => 6,
        SKEncodedOrigin.RightBottom => 7,
        SKEncodedOrigin.LeftBottom => 8,
        _ => 1
    };
}
