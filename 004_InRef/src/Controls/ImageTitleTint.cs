/*
 * Tints a background color toward a packed border color by 40% scaled by the border's alpha,
 * keeping the background's alpha; e.g. a full-alpha border with red 200 over red 0 gives 80.
 */
using System.Windows.Media;

namespace InRef.Controls;

internal static class ImageTitleTint
{
    internal static uint Blend(Brush background, Color fallback, uint borderArgb)
    {
        var source = background is SolidColorBrush brush ? brush.Color : fallback;
        byte Channel(byte from, byte to, double amount)
            => (byte)Math.Clamp((int)Math.Round(from + (to - from) * amount), 0, 255);

        var borderAlpha = (byte)(borderArgb >> 24);
        const double TintAmount = 0.4;
        var amount = TintAmount * (borderAlpha / 255.0);
        return
            (uint)source.A << 24
            | (uint)Channel(source.R, (byte)(borderArgb >> 16), amount) << 16
            | (uint)Channel(source.G, (byte)(borderArgb >> 8), amount) << 8
            | Channel(source.B, (byte)borderArgb, amount);
    }
}
