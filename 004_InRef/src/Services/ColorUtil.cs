using System.Globalization;
using System.Windows.Media;

namespace InRef.Services;

/// <summary>Hex text for colours: RRGGBB, with the alpha first (AARRGGBB) when it is not opaque.</summary>
public static class ColorUtil
{
    public static string ToHex(Color color, bool withHash = true)
    {
        var hex = color.A == 255
            ? $"{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        return withHash ? "#" + hex : hex;
    }

    /// <summary>Reads RGB, RRGGBB or AARRGGBB, with or without a leading '#'.</summary>
    public static bool TryParseHex(string text, out Color color)
    {
        color = default;
        var hex = (text ?? string.Empty).Trim().TrimStart('#');
        if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length == 6) hex = "FF" + hex;
        if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var argb))
            return false;
        color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        return true;
    }
}
