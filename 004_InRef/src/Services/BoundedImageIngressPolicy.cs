/*
 * Screens image files by size before a full decode. It reads the pixel size from the image header
 * and rejects anything outside the dimension and pixel-count limits. It then decodes a small probe
 * and applies the same limits to the size the decoder actually produced. IsGeometryWithinBounds
 * performs both checks, and GetOrientationSafeDecodeWidth picks the probe width.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace InRef.Services;

/// <summary>
/// Applies policy-only geometry gates to picked or externally supplied image
/// bytes before parent-window parsing can allocate attacker-controlled buffers.
/// This intentionally remains UI-service API independent: it only consumes the
/// existing bounded metadata reader and caller-owned decode sources.
/// </summary>
internal static class BoundedImageIngressPolicy
{
    internal const int MaximumDimension = 65535;
    internal const long MaximumDecodedPixels = 67108864L;
    private const int DecodeProbeWidth = 64;

    internal static bool IsGeometryWithinBounds(
        int width,
        int height,
        int maximumDimension = MaximumDimension,
        long maximumPixels = MaximumDecodedPixels)
    {
        // A zero or negative limit or size fails at once, so a header that reports a zero or
        // negative side never passes.
        if (maximumDimension <= 0 || maximumPixels <= 0 || width <= 0 || height <= 0)
        {
            return false;
        }

        // The product is computed in long so large sides cannot overflow int. For example, 40000
        // by 2000 passes both side checks but gives 80,000,000 pixels, which is above the default
        // limit, so it fails.
        return width <= maximumDimension &&
               height <= maximumDimension &&
               (long)width * height <= maximumPixels;
    }

    internal static int GetOrientationSafeDecodeWidth(int width, int height, int maximumWidth = DecodeProbeWidth)
    {
        // Takes the shorter side, capped at the probe width and never below 1. For example, 4000
        // by 300 gives 64, 10 by 5000 gives 10, and 0 by 0 gives 1.
        return Math.Max(1, Math.Min(maximumWidth, Math.Min(width, height)));
    }

    internal static async Task<bool> IsSafeDecodedImageAsync(
        string path,
        CancellationToken cancellationToken,
        int maximumDimension = MaximumDimension,
        long maximumPixels = MaximumDecodedPixels)
    {
        // A header that cannot be read fails the same way as oversized geometry.
        if (!WicDecode.TryReadPixelSize(path, out var width, out var height, out _) ||
            !IsGeometryWithinBounds(width, height, maximumDimension, maximumPixels))
        {
            return false;
        }

        // Cancellation is checked before the probe decode starts, and it surfaces as an exception
        // rather than a false result.
        cancellationToken.ThrowIfCancellationRequested();
        var probe = await WicDecode.DecodeToWidthAsync(
                path,
                GetOrientationSafeDecodeWidth(width, height),
                cancellationToken)
            .ConfigureAwait(false);

        // The decoder's own reported size is checked too, not just the header's. A placeholder
        // returned for a failed decode counts as unsafe.
        return !WicDecode.IsFailurePlaceholder(probe) &&
               IsGeometryWithinBounds(probe.PixelWidth, probe.PixelHeight, maximumDimension, maximumPixels);
    }
}
