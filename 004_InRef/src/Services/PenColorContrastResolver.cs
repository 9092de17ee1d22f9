/*
 * Picks a pen color that stays readable on a given background by using an sRGB relative-luminance
 * contrast ratio with a threshold of 3. The requested color is kept if it meets the threshold.
 * Otherwise the theme foreground's RGB is tried with the requested alpha, then black and then
 * white.
 */
using System;

namespace InRef.Services;

internal static class PenColorContrastResolver
{
    internal const double MinimumGraphicalContrast = 3.0d;

    internal static uint ResolveReadableColorArgb(
        uint requestedArgb,
        uint backgroundArgb,
        uint themeForegroundArgb)
    {
        if (ContrastRatio(requestedArgb, backgroundArgb) >= MinimumGraphicalContrast)
        {
            return requestedArgb;
        }

        // Every candidate takes its alpha from the requested color, so the pen keeps its
        // transparency.
        var alpha = requestedArgb & 0xFF000000u;
        var themeCompatible = alpha | (themeForegroundArgb & 0x00FFFFFFu);
        var bestContrast = ContrastRatio(themeCompatible, backgroundArgb);
        if (bestContrast >= MinimumGraphicalContrast)
        {
            return themeCompatible;
        }

        // Black and then white are compared against the best ratio so far, and only a strictly
        // higher ratio replaces it, so a tie keeps the theme color. The returned color can still
        // fall below the threshold.
        foreach (var polarity in new[] { 0x000000u, 0x00FFFFFFu })
        {
            var candidate = alpha | polarity;
            var contrast = ContrastRatio(candidate, backgroundArgb);
            if (contrast > bestContrast)
            {
                themeCompatible = candidate;
                bestContrast = contrast;
            }
        }

        return themeCompatible;
    }

    internal static double ContrastRatio(uint foregroundArgb, uint backgroundArgb)
    {
        var alpha = ((foregroundArgb >> 24) & 0xFFu) / 255.0d;
        var foregroundR = (byte)((foregroundArgb >> 16) & 0xFFu);
        var foregroundG = (byte)((foregroundArgb >> 8) & 0xFFu);
        var foregroundB = (byte)(foregroundArgb & 0xFFu);
        var backgroundR = (byte)((backgroundArgb >> 16) & 0xFFu);
        var backgroundG = (byte)((backgroundArgb >> 8) & 0xFFu);
        var backgroundB = (byte)(backgroundArgb & 0xFFu);

        // The foreground is alpha-blended over the background before luminance is measured, so a
        // fully transparent color gives a ratio of 1.
        var compositedR = (byte)Math.Round(foregroundR * alpha + backgroundR * (1.0d - alpha));
        var compositedG = (byte)Math.Round(foregroundG * alpha + backgroundG * (1.0d - alpha));
        var compositedB = (byte)Math.Round(foregroundB * alpha + backgroundB * (1.0d - alpha));

        var foregroundLuminance = RelativeLuminance(compositedR, compositedG, compositedB);
        var backgroundLuminance = RelativeLuminance(backgroundR, backgroundG, backgroundB);
        var lighter = Math.Max(foregroundLuminance, backgroundLuminance);
        var darker = Math.Min(foregroundLuminance, backgroundLuminance);
        // The 0.05 offsets keep the ratio finite. Black on white gives 1.05 / 0.05 = 21.
        return (lighter + 0.05d) / (darker + 0.05d);
    }

    private static double RelativeLuminance(byte r, byte g, byte b)
    {
        static double Linearize(byte value)
        {
            var channel = value / 255.0d;
            return channel <= 0.04045d
                ? channel / 12.92d
                : Math.Pow((channel + 0.055d) / 1.055d, 2.4d);
        }

        return 0.2126d * Linearize(r) + 0.7152d * Linearize(g) + 0.0722d * Linearize(b);
    }
}
