/*
 * Draws a table item onto a WPF DrawingContext in the item's local coordinates, in this order: a
 * rounded, clipped surface with header and alternate-row stripes, per-cell fills, interior grid
 * lines, the active-cell highlight and the visible cell text, then an unclipped rounded border.
 * Draw computes the row and column sizes and a world-space corner radius once, and passes them on
 * to DrawVisibleCellText. GetLocalViewport maps the visible world rectangle back through the
 * item's rotation and reflection, so cell fills and text outside the view are skipped. Plain
 * colors come from the caller's getBrush callback, while gradient and pattern brushes are built
 * and frozen here. Text on filled cells gets a dark or white color chosen by the fill's luminance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using InRef.Models;
using InRef.ViewModels;

namespace InRef.Controls;

static class BoardTableRenderer
{
    /// <summary>
    /// Corner radius in screen pixels, used when the theme supplies no CornerRadius; Draw converts
    /// it to world units.
    /// </summary>
    const double DefaultCornerRadiusScreenPixels = 8.0;

    internal static void Draw(
        DrawingContext drawingContext,
        ImageItemViewModel item,
        Rect bounds,
        ViewportState view,
        CornerRadius? themeCornerRadius,
        BoardTableThemePalette theme,
        bool drawActiveCell,
        int activeRow,
        int activeColumn,
        double pixelsPerDip,
        Func<uint, Brush> getBrush)
    {
        // Clamping to at least one row and one column keeps the height and width divisions below
        // from dividing by zero.
        int rows = Math.Max(1, item.TableRowCount);
        int columns = Math.Max(1, item.TableColumnCount);
        double rowHeight = bounds.Height / rows;
        double columnWidth = bounds.Width / columns;
        // The 0.01 floor keeps pen widths and font sizes derived from the item scale positive.
        double objectScale = Math.Max(0.01, item.Scale);
        // The largest of the four theme corners becomes one uniform radius, because
        // RectangleGeometry and DrawRoundedRectangle take a single X and Y radius.
        double cornerRadiusScreen = themeCornerRadius is { } radius
            ? Math.Max(Math.Max(radius.TopLeft, radius.TopRight), Math.Max(radius.BottomRight, radius.BottomLeft))
            : DefaultCornerRadiusScreenPixels;
        // Dividing by the zoom keeps corners the same size on screen, capped at 20% of the shorter
        // side; e.g. 8 px at scale 0.5 gives 16 world units, but a 60x40 table caps it at 8.
        double cornerRadius = Math.Min(
            cornerRadiusScreen / Math.Max(0.01, view.WorldToScreenScale),
            Math.Min(bounds.Width, bounds.Height) * 0.2);
        // The clip stays pushed until the Pop after the text, so stripes, fills, grid and text are
        // cut to the rounded shape; the border is drawn after the Pop so its stroke is not
        // clipped.
        var contentClip = new RectangleGeometry(bounds, cornerRadius, cornerRadius);
        contentClip.Freeze();
        drawingContext.PushClip(contentClip);
        drawingContext.DrawRectangle(getBrush(theme.SurfaceArgb), null, bounds);

        // The header row, when enabled, takes the header color even though row 0 is even; odd rows
        // get the alternate color and other even rows keep the surface drawn above.
        for (int row = 0; row < rows; row++)
        {
            var stripe = new Rect(bounds.Left, bounds.Top + row * rowHeight, bounds.Width, rowHeight);
            if (item.TableHasHeaderRow && row == 0)
                drawingContext.DrawRectangle(getBrush(theme.HeaderSurfaceArgb), null, stripe);
            else if ((row & 1) == 1)
                drawingContext.DrawRectangle(getBrush(theme.AlternateSurfaceArgb), null, stripe);
        }

        // The viewport is mapped into the item's unrotated, unreflected frame so it can be tested
        // against axis-aligned cell rectangles.
        Rect localViewport = GetLocalViewport(item, bounds, view.VisibleWorldRect);
        var cellStyles = item.GetTableCellFillStyleEnumerator();
        while (cellStyles.MoveNext())
        {
            var cellStyle = cellStyles.Current;
            // Stored styles for cells outside the current row and column counts are ignored rather
            // than drawn outside the table.
            if (cellStyle.Key.Row < 0 || cellStyle.Key.Row >= rows || cellStyle.Key.Column < 0 || cellStyle.Key.Column >= columns)
                continue;
            if (cellStyle.Value.FillKind == TableCellFillKind.Default)
                continue;
            var cellRect = new Rect(bounds.Left + cellStyle.Key.Column * columnWidth, bounds.Top + cellStyle.Key.Row * rowHeight, columnWidth, rowHeight);
            // Cells fully outside the view are skipped, so no brush is built for them.
            if (cellRect.IntersectsWith(localViewport))
                drawingContext.DrawRectangle(CreateCellFillBrush(cellStyle.Value, view.WorldToScreenScale, getBrush), null, cellRect);
        }

        // Line width follows the object scale with a 0.6 floor; the loops start at index 1, so
        // only interior lines are drawn and the outer edge is left to the border.
        var gridPen = new Pen(getBrush(theme.GridArgb), Math.Max(0.6, objectScale));
        gridPen.Freeze();
        for (int column = 1; column < columns; column++)
        {
            double x = bounds.Left + column * columnWidth;
            drawingContext.DrawLine(gridPen, new Point(x, bounds.Top), new Point(x, bounds.Bottom));
        }
        for (int row = 1; row < rows; row++)
        {
            double y = bounds.Top + row * rowHeight;
            drawingContext.DrawLine(gridPen, new Point(bounds.Left, y), new Point(bounds.Right, y));
        }
        // Drawn after the grid so its border sits on top of the grid lines; out-of-range indices
        // skip the highlight.
        if (drawActiveCell && activeRow >= 0 && activeRow < rows && activeColumn >= 0 && activeColumn < columns)
        {
            var activeRect = new Rect(bounds.Left + activeColumn * columnWidth, bounds.Top + activeRow * rowHeight, columnWidth, rowHeight);
            var selectionPen = new Pen(getBrush(theme.SelectionBorderArgb), Math.Max(1.5, 2.0 * objectScale));
            selectionPen.Freeze();
            drawingContext.DrawRectangle(getBrush(theme.SelectionArgb), selectionPen, activeRect);
        }

        DrawVisibleCellText(
            drawingContext,
            item,
            bounds,
            view,
            rows,
            columns,
            rowHeight,
            columnWidth,
            objectScale,
            pixelsPerDip,
            theme.TextArgb,
            getBrush);

        // Pops the rounded content clip pushed before the surface was drawn.
        drawingContext.Pop();
        var borderPen = new Pen(getBrush(theme.BorderArgb), Math.Max(1.0, 1.25 * objectScale)) { LineJoin = PenLineJoin.Round };
        borderPen.Freeze();
        drawingContext.DrawRoundedRectangle(null, borderPen, bounds, cornerRadius, cornerRadius);
    }

    /// <summary>
    /// Draws text only for cells overlapping the local viewport, taking each cell's drawing from
    /// BoardTableTextCache, and draws nothing when cells are too small on screen or too many are
    /// visible.
    /// </summary>
    static void DrawVisibleCellText(
        DrawingContext drawingContext,
        ImageItemViewModel item,
        Rect bounds,
        ViewportState view,
        int rows,
        int columns,
        double rowHeight,
        double columnWidth,
        double objectScale,
        double pixelsPerDip,
        uint defaultTextArgb,
        Func<uint, Brush> getBrush)
    {
        double visibleCellWidth = columnWidth * view.WorldToScreenScale;
        double visibleCellHeight = rowHeight * view.WorldToScreenScale;
        // Below 14 by 9 screen pixels per cell no text is drawn.
        if (visibleCellWidth < 14 || visibleCellHeight < 9)
            return;

        Rect local = GetLocalViewport(item, bounds, view.VisibleWorldRect);
        if (!local.IntersectsWith(bounds))
            return;
        // First index uses floor and last uses ceiling, both clamped to the table; e.g. rowHeight
        // 20 with the view spanning 35 to 95 below the top gives rows 1 through 5, or fewer if the
        // table is shorter.
        int firstRow = Math.Clamp((int)Math.Floor((local.Top - bounds.Top) / rowHeight), 0, rows - 1);
        int lastRow = Math.Clamp((int)Math.Ceiling((local.Bottom - bounds.Top) / rowHeight), 0, rows - 1);
        int firstColumn = Math.Clamp((int)Math.Floor((local.Left - bounds.Left) / columnWidth), 0, columns - 1);
        int lastColumn = Math.Clamp((int)Math.Ceiling((local.Right - bounds.Left) / columnWidth), 0, columns - 1);
        int visibleCellCount = (lastRow - firstRow + 1) * (lastColumn - firstColumn + 1);
        // With more than 2500 candidate cells, as when a large table is zoomed out, text is
        // skipped for this frame.
        if (visibleCellCount > 2500)
            return;

        // Font size is 10 at scale 1, growing with the object but no more than 12% of the column
        // width with a floor of 1; e.g. scale 1 and width 50 gives min(10, 6) = 6.
        double textFontSize = Math.Min(10.0 * objectScale, Math.Max(1.0, columnWidth * 0.12));
        var textFontFamily = Services.FontFamilyCatalog.Resolve(item.TextFontFamilyName, item.TextFontSourcePath, item.TextFontAssetId);

        // The item's cache receives the current layout inputs through Begin before the Get calls
        // below.
        var textCache = BoardTableTextCache.For(item);
        textCache.Begin(new BoardTableTextCache.LayoutContext(
            textFontFamily,
            objectScale,
            rowHeight,
            columnWidth,
            textFontSize,
            pixelsPerDip,
            defaultTextArgb,
            CultureInfo.CurrentUICulture));
        // Shifts the origin to the table's top-left corner for the cached cell drawings; the Pop
        // after the loops removes it.
        drawingContext.PushTransform(new TranslateTransform(bounds.Left, bounds.Top));
        for (int row = firstRow; row <= lastRow; row++)
        {
            for (int column = firstColumn; column <= lastColumn; column++)
            {
                // Null and empty cells produce no drawing.
                if (item.GetTableCell(row, column) is not { Length: > 0 } cellText)
                    continue;
                drawingContext.DrawDrawing(textCache.Get(item, row, column, cellText, getBrush));
            }
        }

        drawingContext.Pop();
    }

    /// <summary>
    /// Undoes rotation about the bounds center, treating rotations within 0.0001 as none;
    /// TransformBounds returns the axis-aligned box around the rotated rectangle, so the result can
    /// cover more than the visible area.
    /// </summary>
    internal static Rect GetLocalViewport(Rect bounds, double rotation, Rect viewport)
    {
        if (Math.Abs(rotation) <= 0.0001)
            return viewport;
        return new RotateTransform(-rotation, bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5)
            .TransformBounds(viewport);
    }

    /// <summary>
    /// Undoes rotation first, then applies the item's reflection transform when the item has one.
    /// </summary>
    internal static Rect GetLocalViewport(ImageItemViewModel item, Rect bounds, Rect viewport)
    {
        Rect rotated = GetLocalViewport(bounds, item.Rotation, viewport);
        if (!item.HasReflection)
            return rotated;
        return item.CreateReflectionTransform().TransformBounds(rotated);
    }

    /// <summary>
    /// Solid fills reuse the shared brush; gradients run from top-left to bottom-right of each cell
    /// in relative coordinates; other kinds become a tiled pattern of dots or diagonal lines, with
    /// crosshatch adding a second direction.
    /// </summary>
    internal static Brush CreateCellFillBrush(TableCellFillStyle style, double worldToScreenScale, Func<uint, Brush> getBrush)
    {
        if (style.FillKind == TableCellFillKind.Solid)
            return getBrush(style.PrimaryArgb);
        if (style.FillKind == TableCellFillKind.LinearGradient)
        {
            var gradient = new LinearGradientBrush(ColorFromArgb(style.PrimaryArgb), ColorFromArgb(style.SecondaryArgb), new Point(0, 0), new Point(1, 1));
            gradient.Freeze();
            return gradient;
        }

        // Aims for a 9-pixel tile on screen, clamped to 2 to 28 world units; e.g. scale 1 gives 9,
        // scale 0.2 gives 45 clamped to 28, and scale 4 gives 2.25.
        double tileSize = Math.Clamp(9.0 / Math.Max(0.01, worldToScreenScale), 2.0, 28.0);
        Brush foreground = getBrush(style.PrimaryArgb);
        Brush background = getBrush(style.SecondaryArgb);
        var tileBounds = new Rect(0, 0, tileSize, tileSize);
        var pattern = new DrawingGroup();
        // The secondary color fills the whole tile, with the primary-colored dot or lines drawn
        // over it.
        pattern.Children.Add(new GeometryDrawing(background, null, new RectangleGeometry(tileBounds)));
        if (style.FillKind == TableCellFillKind.Dots)
        {
            // A centered dot with a radius of 16% of the tile.
            double radius = tileSize * 0.16;
            pattern.Children.Add(new GeometryDrawing(foreground, null, new EllipseGeometry(new Point(tileSize * 0.5, tileSize * 0.5), radius, radius)));
        }
        else
        {
            // Square caps extend each line past its endpoints, so diagonals in neighboring tiles
            // join without gaps at the tile edges.
            var linePen = new Pen(foreground, Math.Max(0.6, tileSize * 0.18))
            {
                StartLineCap = PenLineCap.Square,
                EndLineCap = PenLineCap.Square,
            };
            linePen.Freeze();
            var lines = new GeometryGroup();
            AddPatternDiagonal(lines, tileSize, descending: true);
            if (style.FillKind == TableCellFillKind.Crosshatch)
                AddPatternDiagonal(lines, tileSize, descending: false);
            pattern.Children.Add(new GeometryDrawing(null, linePen, lines));
        }
        pattern.Freeze();

        // Absolute viewbox and viewport equal to the tile bounds make each tile tileSize world
        // units wide instead of stretching the pattern across the cell.
        var brush = new DrawingBrush(pattern)
        {
            TileMode = TileMode.Tile,
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = tileBounds,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = tileBounds,
            Stretch = Stretch.Fill,
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Adds three parallel diagonals at offsets of minus one, zero and plus one tile; the outer two
    /// cross the tile corners, so stripes carry on across tile edges. Descending lines run from
    /// bottom-left to top-right.
    /// </summary>
    static void AddPatternDiagonal(GeometryGroup lines, double tileSize, bool descending)
    {
        for (double offset = -tileSize; offset <= tileSize; offset += tileSize)
        {
            Point start = descending ? new Point(offset, tileSize) : new Point(offset, 0);
            Point end = descending ? new Point(offset + tileSize, 0) : new Point(offset + tileSize, tileSize);
            lines.Children.Add(new LineGeometry(start, end));
        }
    }

    /// <summary>
    /// An explicit text color wins, then the theme default for default fills; otherwise the fill's
    /// weighted luminance picks dark or white text.
    /// </summary>
    internal static Brush GetCellTextBrush(TableCellFillStyle fillStyle, TableCellTextStyle textStyle, uint defaultTextArgb, Func<uint, Brush> getBrush)
    {
        if (textStyle.TextArgb is { } explicitArgb)
            return getBrush(explicitArgb);
        if (fillStyle.IsDefault)
            return getBrush(defaultTextArgb);

        Color primary = ColorFromArgb(fillStyle.PrimaryArgb);
        Color secondary = ColorFromArgb(fillStyle.SecondaryArgb);
        // Weights stand for how much of the cell the primary color covers: all of a solid fill,
        // half a gradient, and only the dots or lines of a pattern.
        double primaryWeight = fillStyle.FillKind switch
        {
            TableCellFillKind.Solid => 1.0,
            TableCellFillKind.LinearGradient => 0.5,
            TableCellFillKind.DiagonalStripes => 0.25,
            TableCellFillKind.Dots => 0.12,
            TableCellFillKind.Crosshatch => 0.24,
            _ => 0.5,
        };
        double representativeLuminance = primaryWeight * RelativeLuminance(primary) + (1.0 - primaryWeight) * RelativeLuminance(secondary);
        // Luminance at or above 0.43 gets dark text, anything lower gets white; e.g. a solid white
        // fill has luminance 1.0 and gets dark text.
        return getBrush(representativeLuminance >= 0.43 ? 0xFF11151Bu : 0xFFFFFFFFu);
    }

    internal static TextAlignment ResolveTextAlignment(TableCellTextAlignment alignment) => alignment switch
    {
        TableCellTextAlignment.Center => TextAlignment.Center,
        TableCellTextAlignment.Right => TextAlignment.Right,
        _ => TextAlignment.Left,
    };

    /// <summary>
    /// sRGB relative luminance: each channel is linearized, then weighted 0.2126, 0.7152 and
    /// 0.0722.
    /// </summary>
    static double RelativeLuminance(Color color)
    {
        double Linear(byte component)
        {
            double value = component / 255.0;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
    }

    static Color ColorFromArgb(uint argb)
    {
        // Unpacks 0xAARRGGBB, alpha in the top byte and blue in the lowest.
        return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
