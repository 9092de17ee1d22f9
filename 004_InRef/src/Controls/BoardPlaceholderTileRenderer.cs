/*
 * Draws placeholder visuals for image items. A missing file gets a tinted box with a caption. A
 * file that cannot be shown gets a tinted, striped box with the reason. The third method draws the
 * cached pyramid tiles that cover the visible area. Text sizes and padding are divided by the
 * world scale so they keep a steady size on screen, and tiles are drawn only when the streaming
 * manager's cache already holds them.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using InRef.Services;
using InRef.ViewModels;
using PyramidLevel = InRef.Services.TilePyramidManifest.Level;

namespace InRef.Controls;

/// <summary>
/// Renders missing and unsupported image placeholders plus decoded pyramid tiles.
/// </summary>
internal static class BoardPlaceholderTileRenderer
{
    internal static void DrawMissing(DrawingContext drawingContext, ImageItemViewModel item, Rect bounds, double worldScale, double pixelsPerDip)
    {
        drawingContext.DrawRectangle(new SolidColorBrush(Color.FromArgb(34, 255, 68, 68)), null, bounds);
        // Flooring the scale at 0.001 keeps the divisions for font size and padding finite.
        double safeScale = Math.Max(0.001, worldScale);
        var text = new FormattedText(
            $"Missing file\n{Path.GetFileName(item.Path)}",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            16.0 / safeScale,
            new SolidColorBrush(Color.FromArgb(238, 255, 204, 204)),
            pixelsPerDip);
        drawingContext.DrawText(text, new Point(bounds.X + 10.0 / safeScale, bounds.Y + 10.0 / safeScale));
    }

    internal static void DrawUnsupported(DrawingContext drawingContext, ImageItemViewModel item, Rect bounds, double worldScale, double pixelsPerDip)
    {
        drawingContext.DrawRectangle(new SolidColorBrush(Color.FromArgb(34, 255, 187, 51)), null, bounds);
        double safeScale = Math.Max(0.001, worldScale);
        string fileName = Path.GetFileName(item.Path);
        string reason = string.IsNullOrWhiteSpace(item.UnsupportedReason) ? "Unsupported format" : item.UnsupportedReason;
        var text = new FormattedText(
            $"Unsupported file\n{fileName}\n\n{reason}",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            14.0 / safeScale,
            new SolidColorBrush(Color.FromArgb(238, 255, 255, 255)),
            pixelsPerDip)
        {
            // Wraps the text to the box width less the padding on both sides, and never below
            // zero.
            MaxTextWidth = Math.Max(0, bounds.Width - 12.0 / safeScale * 2.0)
        };
        double padding = 12.0 / safeScale;
        drawingContext.DrawText(text, new Point(bounds.X + padding, bounds.Y + padding));
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(68, 0, 0, 0)), 1.0 / safeScale);
        // Stripe spacing stays 18 units on screen but never falls below 10 world units; for
        // example, a scale of 2 gives 9, which is raised to 10.
        double slash = Math.Max(10.0, 18.0 / safeScale);
        // Each stripe is a 45° line, so starting one box-height to the left lets stripes cover the
        // lower-left corner.
        for (double x = bounds.X - bounds.Height; x < bounds.X + bounds.Width; x += slash)
        {
            drawingContext.DrawLine(pen, new Point(x, bounds.Y), new Point(x + bounds.Height, bounds.Y + bounds.Height));
        }
    }

    internal static void DrawTiles(DrawingContext drawingContext, ImageStreamingManager streamer, ImageItemViewModel item, PyramidLevel level, Rect visibleWorldRect)
    {
        // World size of one tile at this level; for example, a tile size of 256, downscale 4 and
        // item scale 0.5 give 512.
        double tileSize = item.Manifest.TileSize * level.Downscale * item.Scale;
        if (tileSize <= 0) return;

        var visibleUnrotatedWorldRect = item.GetVisibleUnrotatedImageWorldRect(visibleWorldRect);
        if (visibleUnrotatedWorldRect.IsEmpty) return;

        // A small tolerance keeps a viewport that exactly meets a tile edge from including the next tile.
        double edgeTolerance = Math.Max(1e-9, tileSize * 1e-9);
        // Example: with tiles of 512 and a visible span from 600 to 1024 past the item origin, the
        // first tile is 1, and the last is floor((1024 − tolerance) / 512) = 1, not 2.
        int firstTileX = Math.Max(0, (int)Math.Floor((visibleUnrotatedWorldRect.X - item.X) / tileSize));
        int firstTileY = Math.Max(0, (int)Math.Floor((visibleUnrotatedWorldRect.Y - item.Y) / tileSize));
        int lastTileX = Math.Min(level.TilesX - 1, (int)Math.Floor((visibleUnrotatedWorldRect.Right - item.X - edgeTolerance) / tileSize));
        int lastTileY = Math.Min(level.TilesY - 1, (int)Math.Floor((visibleUnrotatedWorldRect.Bottom - item.Y - edgeTolerance) / tileSize));

        for (int y = firstTileY; y <= lastTileY; y++)
        {
            for (int x = firstTileX; x <= lastTileX; x++)
            {
                var key = new UnifiedBitmapCache.Key(UnifiedBitmapCache.Kind.Tile, item.PyramidId, level.Downscale, x, y);
                // Tiles not yet in the cache are skipped, so that area stays empty.
                if (streamer.Cache.TryGet(key, out var image))
                {
                    // The size comes from the decoded image, not tileSize, so smaller tiles at the
                    // edges are drawn at their real extent.
                    var drawRect = new Rect(item.X + x * tileSize, item.Y + y * tileSize, image.PixelWidth * level.Downscale * item.Scale, image.PixelHeight * level.Downscale * item.Scale);
                    drawingContext.DrawImage(image, drawRect);
                }
            }
        }
    }
}
