/*
 * Runs a smoke check of table rendering and of its per-cell text layout cache. It throws at the
 * first failed expectation; if every check passes, it writes timing and counter figures as
 * indented JSON into the given directory. Run draws through BoardTableRenderer.Draw, first over a
 * dense table and then over a large rotated one. Between draws it reads
 * BoardTableTextCache.BuildCount and a brush-request counter to tell rebuilt layouts from reused
 * ones. All checks share one item, one cache, one visual and one brush dictionary, so their order
 * matters: each expected BuildCount is an offset from the counts left by the draws before it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using InRef.Controls;
using InRef.Models;
using InRef.ViewModels;
using SysPoint = System.Windows.Point;
using SysRect = System.Windows.Rect;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfDrawing = System.Windows.Media.Drawing;
using WpfDrawingContext = System.Windows.Media.DrawingContext;
using WpfDrawingGroup = System.Windows.Media.DrawingGroup;
using WpfDrawingVisual = System.Windows.Media.DrawingVisual;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using WpfRenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using WpfRotateTransform = System.Windows.Media.RotateTransform;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTranslateTransform = System.Windows.Media.TranslateTransform;

namespace InRef.Systems.Diagnostics.Smoke;

internal static class TableRenderingRegressionChecks
{
    internal static void Run(string outputDirectory)
    {
        // Counts every call to Brush, including dictionary hits, so it measures how many brushes
        // the renderer asks for rather than how many exist. It is reset to zero before the
        // crosshatch draw.
        var brushRequests = 0;
        // Keyed by packed ARGB, so each distinct colour gets one frozen brush that is reused by
        // every later draw.
        var brushes = new Dictionary<uint, WpfBrush>();
        var item = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            1600,
            1000,
            useTiles: false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Table,
            Scale = 1
        };
        // 40 rows by 20 columns give 800 cells, with texts "Cell 0" through "Cell 799". The bounds
        // below match the item's 1600 by 1000 size, so the whole table is inside the viewport.
        item.SetTableData(
            40,
            20,
            Enumerable.Range(0, 800).Select(index => $"Cell {index}"),
            false);
        var bounds = new SysRect(0, 0, 1600, 1000);
        var palette = new BoardTableThemePalette(
            0xFF20242C,
            0xFF242930,
            0xFF303846,
            0x88798594,
            0xD0A0AAB8,
            0xFFF0F2F6,
            0x223F8FE8,
            0xFF77AEEF);
        // The cache is fetched once and kept, so every BuildCount comparison below reads this same
        // instance.
        var cache = BoardTableTextCache.For(item);
        var visual = new WpfDrawingVisual();
        WpfBrush Brush(uint value)
        {
            brushRequests++;
            if (brushes.TryGetValue(value, out var brush))
                return brush;
            // Unpacks the ARGB value; for example, 0xFF20242C gives A=0xFF, R=0x20, G=0x24 and
            // B=0x2C.
            brush = new WpfSolidColorBrush(WpfColor.FromArgb(
                (byte)(value >> 24),
                (byte)(value >> 16),
                (byte)(value >> 8),
                (byte)value));
            // Freezing makes the brush immutable, so one instance can be handed out again on later
            // calls.
            brush.Freeze();
            brushes.Add(value, brush);
            return brush;
        }

        // Each RenderOpen replaces the visual's previous content, so only counters and cache state
        // carry over between draws. The using block closes the context once the renderer returns.
        void Draw(SysRect viewport, double zoom = 1)
        {
            using WpfDrawingContext context = visual.RenderOpen();
            BoardTableRenderer.Draw(
                context,
                item,
                bounds,
                new ViewportState(viewport, zoom),
                new System.Windows.CornerRadius(8),
                palette,
                false,
                -1,
                -1,
                1,
                Brush);
        }

        var firstDrawTimer = Stopwatch.StartNew();
        Draw(bounds);
        firstDrawTimer.Stop();
        var firstBuildCount = cache.BuildCount;
        // With the whole table visible, the first frame must lay out each of the 800 cells exactly
        // once.
        Require(
            firstBuildCount == 800,
            "The dense table did not render every initially visible cell.");
        // Fetches row 1, column 0 straight from the cache. CountCellTextPixels shifts its drawing
        // up by one 25-unit row so that the cell lands in the bitmap.
        var firstCellPixels = CountCellTextPixels(cache.Get(
            item,
            1,
            0,
            item.GetTableCell(1, 0),
            Brush));
        Require(
            firstCellPixels > 0,
            "Standard 25-pixel table rows did not paint readable text.");

        var zoomTimer = Stopwatch.StartNew();
        var zoomAllocationStart = GC.GetAllocatedBytesForCurrentThread();
        // The eight frames use zooms 0.8, 0.84 and so on up to 1.08. The allocation count covers
        // the current thread only.
        for (var frame = 0; frame < 8; frame++)
            Draw(bounds, 0.8 + frame * 0.04);
        var zoomAllocations =
            GC.GetAllocatedBytesForCurrentThread() - zoomAllocationStart;
        zoomTimer.Stop();
        var zoomFrames = 8;
        var zoomMs = zoomTimer.Elapsed.TotalMilliseconds / zoomFrames;
        // Changing only the zoom must not rebuild any layout.
        Require(
            cache.BuildCount == firstBuildCount,
            "Camera-only frames recreated table text layout.");

        // Each of the three edits below must add exactly one build: the edited cell's layout is
        // rebuilt and the other 799 are reused.
        item.SetTableCell(2, 3, "Updated cell");
        Draw(bounds);
        Require(
            cache.BuildCount == firstBuildCount + 1,
            "A cell edit did not invalidate exactly its own layout.");
        item.SetTableCellTextStyle(2, 3, TableCellTextStyle.Default with
        {
            Bold = true,
            Italic = true,
            Underline = true,
            Alignment = TableCellTextAlignment.Center,
            TextArgb = 0xFFFF8060
        });
        Draw(bounds);
        Require(
            cache.BuildCount == firstBuildCount + 2,
            "A cell style edit did not invalidate exactly its own layout.");
        // A fill change on a cell whose text did not change must still rebuild that cell's text
        // layout, which is the third extra build.
        item.SetTableCellFillStyle(
            3,
            4,
            new TableCellFillStyle(TableCellFillKind.Solid, 0xFFFFFFFF, 0xFFFFFFFF));
        Draw(bounds);
        Require(
            cache.BuildCount == firstBuildCount + 3,
            "A cell fill edit did not refresh contrast-aware text.");

        // With the header row turned off, only row 0 is rebuilt. Its 20 columns give 3 + 20 = 23
        // builds above the first count.
        item.TableHasHeaderRow = false;
        Draw(bounds);
        Require(
            cache.BuildCount == firstBuildCount + 23,
            "Header changes did not refresh only the header row.");

        // The new table has 200 × 50 = 10,000 cells. rotatedBefore is read after SetTableData, so
        // only builds made by the rotated draw are counted.
        item.SetTableData(200, 50, Enumerable.Repeat("Visible", 10_000), false);
        var rotatedBounds = new SysRect(0, 0, 5000, 6000);
        item.Rotation = 45;
        // The 500 by 500 viewport is centred at (2500, 3000), the centre of the 5000 by 6000
        // bounds. The limit of 300 builds is therefore far below the 10,000 cells in the table.
        var rotatedViewport = new SysRect(2250, 2750, 500, 500);
        var rotatedBefore = cache.BuildCount;
        using (WpfDrawingContext rotated = visual.RenderOpen())
        {
            BoardTableRenderer.Draw(
                rotated,
                item,
                rotatedBounds,
                new ViewportState(rotatedViewport, 1),
                new System.Windows.CornerRadius(8),
                palette,
                false,
                -1,
                -1,
                1,
                Brush);
        }
        var rotatedBuilt = cache.BuildCount - rotatedBefore;
        Require(
            rotatedBuilt > 0 && rotatedBuilt < 300,
            $"A rotated table should lay out a local visible subset, got {rotatedBuilt} cells.");
        // Checks the local viewport by mapping each screen-space corner back through the inverse
        // rotation about the bounds centre. Every corner must fall inside the local rectangle, so
        // culling by that rectangle keeps all visible area.
        var local = BoardTableRenderer.GetLocalViewport(
            rotatedBounds,
            item.Rotation,
            rotatedViewport);
        var inverse = new WpfRotateTransform(
            -item.Rotation,
            rotatedBounds.X + rotatedBounds.Width / 2,
            rotatedBounds.Y + rotatedBounds.Height / 2);
        foreach (var corner in new[]
        {
            rotatedViewport.TopLeft,
            rotatedViewport.TopRight,
            rotatedViewport.BottomLeft,
            rotatedViewport.BottomRight
        })
        {
            Require(
                local.Contains(inverse.Transform(corner)),
                "Rotated viewport culling lost a visible corner.");
        }
        // Keeps the same size but uses empty text and a crosshatch fill on every cell. index / 50
        // and index % 50 map 0..9,999 to rows 0..199 and columns 0..49; for example, index 4,321
        // gives row 86, column 21.
        item.SetTableData(
            200,
            50,
            Enumerable.Repeat(string.Empty, 10_000),
            false,
            cellFillStyles: Enumerable.Range(0, 10_000).Select(index =>
                new TableCellFillStyleEntry
                {
                    Row = index / 50,
                    Column = index % 50,
                    FillKind = TableCellFillKind.Crosshatch,
                    PrimaryArgb = 0xFF7090B0,
                    SecondaryArgb = 0xFF20242C
                }));
        brushRequests = 0;
        using (WpfDrawingContext constrained = visual.RenderOpen())
        {
            BoardTableRenderer.Draw(
                constrained,
                item,
                rotatedBounds,
                new ViewportState(rotatedViewport, 1),
                new System.Windows.CornerRadius(8),
                palette,
                false,
                -1,
                -1,
                1,
                Brush);
        }
        var constrainedBrushRequests = brushRequests;
        // Requires some brush requests for the visible crosshatched cells but fewer than 1,000
        // across 10,000 cells, so offscreen cells must not request pattern brushes.
        Require(
            constrainedBrushRequests > 100 && constrainedBrushRequests < 1_000,
            $"Offscreen table cells created pattern brushes: {constrainedBrushRequests} brush requests.");

        // The remaining checks call Begin and Get directly, without drawing; Begin sets the
        // context that the following Get calls use.
        var context = new BoardTableTextCache.LayoutContext(
            new WpfFontFamily("Segoe UI"),
            1,
            30,
            100,
            10,
            1,
            0xFFFFFFFF,
            CultureInfo.InvariantCulture);
        cache.Begin(context);
        var textLayout = cache.Get(item, 0, 0, item.GetTableCell(0, 0), Brush);
        Require(
            ReferenceEquals(
                textLayout,
                cache.Get(item, 0, 0, item.GetTableCell(0, 0), Brush)),
            "An unchanged cell was not reused.");
        // Each variant changes one field. textLayout is reassigned on every pass, so each layout
        // is compared with the one built under the previous context.
        foreach (var changed in new[]
        {
            context with { PixelsPerDip = 1.5 },
            context with { ColumnWidth = 120 },
            context with { RowHeight = 40 },
            context with { ObjectScale = 1.2 },
            context with { DefaultTextArgb = 0xFF000000 },
            context with { FontFamily = new WpfFontFamily("Consolas") },
            context with { Culture = CultureInfo.GetCultureInfo("fr-FR") }
        })
        {
            cache.Begin(changed);
            var changedLayout = cache.Get(
                item,
                0,
                0,
                item.GetTableCell(0, 0),
                Brush);
            Require(
                !ReferenceEquals(textLayout, changedLayout),
                "A DPI, size, theme, font or culture change reused stale text.");
            textLayout = changedLayout;
        }
        cache.Begin(context);
        // 4,296 requests cover rows 0..85 across all 50 columns, giving 4,296 distinct cells. That
        // is 200 more than the 4,096 entries the check allows.
        for (var index = 0; index < 4_296; index++)
        {
            cache.Get(
                item,
                index / 50,
                index % 50,
                "Bounded",
                Brush);
        }
        Require(
            cache.EntryCount == 4_096,
            "The table layout cache grew beyond its limit.");
        // The loop's last index, 4,295, is row 85, column 45, the most recently requested entry. A
        // further request for cell 0,0 follows, and the row 85 entry must still come back as the
        // same object afterwards.
        var retained = cache.Get(item, 85, 45, "Bounded", Brush);
        cache.Get(item, 0, 0, "Bounded", Brush);
        Require(
            ReferenceEquals(
                retained,
                cache.Get(item, 85, 45, "Bounded", Brush)),
            "Cache eviction removed a recently visible cell.");

        // Passed and CameraFrameRebuilds are constants because this line runs only when every
        // Require held, including the zero-rebuild zoom check. FrameAllocationBytes is an
        // integer-division average over the eight frames.
        var measurements = new
        {
            Passed = true,
            InitialBuildCount = firstBuildCount,
            FirstCellTextPixels = firstCellPixels,
            DenseLayoutMs = firstDrawTimer.Elapsed.TotalMilliseconds,
            CameraFrameMs = zoomMs,
            FrameAllocationBytes = zoomAllocations / zoomFrames,
            CameraFrameRebuilds = 0,
            LocalRotatedBuilds = rotatedBuilt,
            OffscreenBrushRequests = constrainedBrushRequests,
            CacheEntryCount = cache.EntryCount
        };
        File.WriteAllText(
            Path.Combine(outputDirectory, "table-rendering-performance.json"),
            JsonSerializer.Serialize(measurements, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
    }

    /// <summary>
    /// Draws the cell drawing shifted up 25 units into an 80 by 25 bitmap at 96 DPI, where one unit
    /// is one pixel. It returns the number of pixels with nonzero alpha, so 0 means nothing visible
    /// was painted there.
    /// </summary>
    private static int CountCellTextPixels(WpfDrawing drawing)
    {
        var visual = new WpfDrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.PushTransform(new WpfTranslateTransform(0, -25));
            context.DrawDrawing(drawing);
            context.Pop();
        }
        var bitmap = new WpfRenderTargetBitmap(
            80,
            25,
            96,
            96,
            WpfPixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Pbgra32 uses four bytes per pixel with alpha last, giving a stride of 320 bytes. The
        // loop therefore starts at 3 and steps by 4 to read the 2,000 alpha values.
        var pixels = new byte[80 * 25 * 4];
        bitmap.CopyPixels(
            pixels,
            80 * 4,
            0);
        var count = 0;
        for (var index = 3; index < pixels.Length; index += 4)
            if (pixels[index] != 0)
                count++;
        return count;
    }

    /// <summary>
    /// Throws InvalidOperationException with the given message, which stops Run before any JSON is
    /// written.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
