/*
 * Builds the table colors from WPF resources, looking first on the owner element, then on the
 * application, and otherwise using built-in ARGB defaults. Each color is packed as a 0xAARRGGBB
 * uint for BoardTableRenderer's brush lookup, and Resolve looks up all eight keys on every call.
 */
using System.Windows;
using System.Windows.Media;

namespace InRef.Controls;

readonly record struct BoardTableThemePalette(uint SurfaceArgb, uint AlternateSurfaceArgb, uint HeaderSurfaceArgb, uint GridArgb, uint BorderArgb, uint TextArgb, uint SelectionArgb, uint SelectionBorderArgb)
{
    internal static BoardTableThemePalette Resolve(FrameworkElement owner)
    {
        return new BoardTableThemePalette(
            ResolveArgb(owner, "Brush.PanelBg", 0xFF20242C),
            ResolveArgb(owner, "Brush.PanelBg2", 0xFF242930),
            ResolveArgb(owner, "Brush.PanelBg3", 0xFF303846),
            ResolveArgb(owner, "Brush.BorderSoft", 0x88798594),
            ResolveArgb(owner, "Brush.Border", 0xD0A0AAB8),
            ResolveArgb(owner, "Brush.Text", 0xFFF0F2F6),
            ResolveArgb(owner, "Brush.SelectionBg", 0x223F8FE8),
            ResolveArgb(owner, "Brush.SelectionBorder", 0xFF77AEEF));
    }

    private static uint ResolveArgb(FrameworkElement owner, string resourceKey, uint fallback)
    {
        object? value = null;
        try
        {
            value = owner.TryFindResource(resourceKey) ?? Application.Current?.TryFindResource(resourceKey);
        }
        catch
        {
            // Rendering can be driven outside a complete WPF resource chain; semantic fallbacks are used then.
        }

        // A resource can be a SolidColorBrush or a raw Color; a missing key, a lookup that threw,
        // or any other resource type uses the fallback.
        Color color = value switch
        {
            SolidColorBrush brush => brush.Color,
            Color raw => raw,
            _ => ColorFromArgb(fallback),
        };

        // Packs back into 0xAARRGGBB, the layout ColorFromArgb reads, so a fallback comes back
        // unchanged.
        return (uint)(color.A << 24) | (uint)(color.R << 16) | (uint)(color.G << 8) | color.B;
    }

    private static Color ColorFromArgb(uint argb)
    {
        return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
