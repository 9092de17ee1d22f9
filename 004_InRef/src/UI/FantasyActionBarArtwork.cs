using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.Services;

namespace InRef.UI;

/// <summary>
/// The Fantasy theme's painted action-bar artwork, drawn in code: one emblem tile per tool icon
/// (transparent outside the emblem) and the ornamental endcap. Under the Fantasy theme,
/// ResolveIcon gives a tool icon drawn on its tile; otherwise, and for other icons, it gives null
/// and the plain icon is used.
/// </summary>
public static class FantasyActionBarArtwork
{
    private const int CellSize = 64;
    private static readonly Lazy<ImageSource[]> ToolIcons = new(() =>
    [
        Icons.ToolSelect, Icons.ToolPen, Icons.ToolBrush, Icons.ToolHighlighter, Icons.ToolEraser, Icons.ToolSnip,
        Icons.ToolEyedropper, Icons.ToolText, Icons.ToolNote, Icons.ToolFeedbackNote, Icons.ToolTable, Icons.ToolCodeBlock,
        Icons.ToolMesh, Icons.ToolConnector, Icons.ToolShapes, Icons.ToolLibrary, Icons.ToolGroup, Icons.ToolSmudge,
        Icons.ToolStamp, Icons.ToolLaser, Icons.ToolClone, Icons.ToolbarVault
    ]);
    private static readonly Lazy<BitmapSource[]> Cells = new(() =>
        Enumerable.Range(0, 22).Select(index => PaintCell(index * 360.0 / 22)).ToArray());
    private static readonly Lazy<BitmapSource> EndcapBitmap = new(PaintEndcap);
    private static readonly Dictionary<int, ImageSource> Resolved = new();

    /// <summary>The ornament drawn at each end of the action bar.</summary>
    public static ImageSource Endcap => EndcapBitmap.Value;

    public static IReadOnlyList<BitmapSource> GetCellsForDiagnostics() => Cells.Value;

    public static ImageSource? ResolveIcon(ImageSource? source)
    {
        if (source is null || !string.Equals(ThemeManager.CurrentThemeId, BuiltInThemeIds.Fantasy, StringComparison.Ordinal))
            return null;
        var index = Array.FindIndex(ToolIcons.Value, icon => ReferenceEquals(icon, source));
        if (index < 0) return null;
        lock (Resolved)
        {
            if (Resolved.TryGetValue(index, out var image)) return image;
            var group = new DrawingGroup();
            using (var context = group.Open())
            {
                context.DrawImage(Cells.Value[index], new Rect(0, 0, CellSize, CellSize));
                // The icon is a white alpha mask: it is painted in ink through its own alpha.
                context.PushOpacityMask(new ImageBrush(source));
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x2A, 0x1C, 0x0E)), null, new Rect(16, 16, 32, 32));
                context.Pop();
            }

            image = new DrawingImage(group);
            image.Freeze();
            Resolved[index] = image;
            return image;
        }
    }

    /// <summary>A round emblem in a hue, shaded from a light rim to a dark edge, on transparency.</summary>
    private static BitmapSource PaintCell(double hue)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var fill = new RadialGradientBrush(FromHsl(hue, 0.55, 0.72), FromHsl(hue, 0.6, 0.32))
            {
                GradientOrigin = new Point(0.35, 0.3)
            };
            var rim = new Pen(new SolidColorBrush(Color.FromRgb(0xC9, 0x9A, 0x3E)), 3);
            context.DrawEllipse(fill, rim, new Point(CellSize / 2.0, CellSize / 2.0), 27, 27);
        }

        return Render(visual, CellSize, CellSize);
    }

    /// <summary>A tall bronze scroll ornament on transparency.</summary>
    private static BitmapSource PaintEndcap()
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var fill = new LinearGradientBrush(Color.FromRgb(0xE3, 0xB4, 0x5A), Color.FromRgb(0x6B, 0x54, 0x34), 90);
            var rim = new Pen(new SolidColorBrush(Color.FromRgb(0x3D, 0x31, 0x26)), 2);
            context.DrawRoundedRectangle(fill, rim, new Rect(6, 4, 24, 84), 12, 12);
            context.DrawEllipse(fill, rim, new Point(18, 10), 9, 9);
            context.DrawEllipse(fill, rim, new Point(18, 82), 9, 9);
        }

        return Render(visual, 36, 92);
    }

    private static BitmapSource Render(Visual visual, int width, int height)
    {
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static Color FromHsl(double hue, double saturation, double lightness)
    {
        var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var h = hue / 60 % 6;
        var x = chroma * (1 - Math.Abs(h % 2 - 1));
        var (r, g, b) = h switch
        {
            < 1 => (chroma, x, 0d),
            < 2 => (x, chroma, 0d),
            < 3 => (0d, chroma, x),
            < 4 => (0d, x, chroma),
            < 5 => (x, 0d, chroma),
            _ => (chroma, 0d, x)
        };
        var m = lightness - chroma / 2;
        return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}
