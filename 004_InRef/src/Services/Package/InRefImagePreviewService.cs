using System;
using System.IO;
using System.Threading;

namespace InRef.Services.Package;

/// <summary>Generates preview PNG bytes from an imported image on disk via WIC.</summary>
internal sealed class InRefImagePreviewService
{
    /// <summary>
    /// Decodes at a reduced size and encodes to PNG.
    /// </summary>
    public byte[]? TryCreatePreviewPngBytes(
        string sourcePath,
        int previewDecodeWidth,
        out int width,
        out int height)
    {
        // Outputs stay 0 whenever null is returned.
        width = 0;
        height = 0;
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        try
        {
            // Blocks the caller until decoding finishes; the decode width is floored at 64, so a
            // request of 0 or 10 still decodes at 64 pixels wide.
            var bmp = WicDecode.DecodeToWidthAsync(
                    sourcePath,
                    Math.Max(64, previewDecodeWidth),
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            if (WicDecode.IsFailurePlaceholder(bmp))
            {
                return null;
            }

            // Reports the decoded bitmap's size, not the source file's.
            width = bmp.PixelWidth;
            height = bmp.PixelHeight;
            return WicDecode.EncodePng(bmp);
        }
        catch
        {
            // Any decode or encode exception yields null instead of propagating.
            return null;
        }
    }
}
