/*
 * Computes top-left positions for a set of board items laid out in one of several patterns, and
 * returns them keyed by item id. Plan first pulls the pattern and spacing values into range and
 * derives a padding from the median of each item's longer side. It then passes the list to one
 * placement routine, which fills a shared dictionary in place relative to the anchor rectangle.
 * NormalizeToAnchor then shifts the whole result so its bounding box starts at the anchor's
 * top-left corner, or, for the radial pattern, shares the anchor's centre. Items are placed in
 * input-list order.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application;

/// <summary>
/// Size of one item to arrange, together with the id under which its position is returned.
/// </summary>
internal readonly record struct BoardArrangementLayoutUnit(
    Guid Id,
    double Width,
    double Height);

internal static class BoardArrangementPlanner
{
    /// <summary>
    /// Returns an empty dictionary for an empty list, and otherwise one entry per target id holding
    /// the item's top-left corner.
    /// </summary>
    public static IReadOnlyDictionary<Guid, Point> Plan(
        IReadOnlyList<BoardArrangementLayoutUnit> targets,
        Rect anchorBounds,
        BoardArrangementPattern pattern,
        BoardArrangementSpacing spacing)
    {
        var placements = new Dictionary<Guid, Point>(targets.Count);
        if (targets.Count == 0)
            return placements;

        // Out-of-range values are pulled to the nearest end of 0..5 and 0..2 instead of failing.
        pattern = (BoardArrangementPattern)Math.Clamp((int)pattern, 0, 5);
        spacing = (BoardArrangementSpacing)Math.Clamp((int)spacing, 0, 2);
        // Each item's longer side, at least 1, sorted ascending so MedianSorted can read the
        // middle directly.
        var sizes = targets
            .Select(target => Math.Max(1.0, Math.Max(Math.Max(1.0, target.Width), Math.Max(1.0, target.Height))))
            .OrderBy(side => side)
            .ToList();
        var medianMax = Math.Max(1.0, MedianSorted(sizes));
        // At each spacing level the compact grid uses a smaller fraction of the median side than
        // the other patterns; any other spacing value falls back to 0.08.
        var multiplier = spacing switch
        {
            BoardArrangementSpacing.Tight => pattern == BoardArrangementPattern.CompactGrid ? 0.035 : 0.05,
            BoardArrangementSpacing.Balanced => pattern == BoardArrangementPattern.CompactGrid ? 0.05 : 0.08,
            BoardArrangementSpacing.Airy => pattern == BoardArrangementPattern.CompactGrid ? 0.11 : 0.16,
            _ => 0.08
        };
        var minimum = spacing == BoardArrangementSpacing.Tight ? 6.0 : 8.0;
        var maximum = spacing == BoardArrangementSpacing.Airy ? 120.0 : 72.0;
        // Padding scales with typical item size but stays within fixed bounds. For example,
        // medianMax 400 at Balanced on a non-compact pattern gives 400 × 0.08 = 32, which is
        // inside 8..72, while Tight on a compact grid gives 14.
        var padding = Math.Clamp(medianMax * multiplier, minimum, maximum);

        // A single item needs no pattern: radial centres it on the anchor, and every other pattern
        // puts it at the anchor's top-left.
        if (targets.Count == 1)
        {
            var target = targets[0];
            placements[target.Id] = pattern == BoardArrangementPattern.Radial
                ? new Point(
                    CentreX(anchorBounds) - (target.Width * 0.5),
                    CentreY(anchorBounds) - (target.Height * 0.5))
                : new Point(anchorBounds.Left, anchorBounds.Top);
        }
        else
        {
            switch (pattern)
            {
                case BoardArrangementPattern.CompactGrid:
                    PlaceCompactGrid(targets, anchorBounds, padding, medianMax, placements);
                    break;
                case BoardArrangementPattern.UniformGrid:
                    PlaceUniformGrid(targets, anchorBounds, padding, placements);
                    break;
                case BoardArrangementPattern.HorizontalRow:
                    PlaceHorizontalRow(targets, anchorBounds, padding, placements);
                    break;
                case BoardArrangementPattern.VerticalColumn:
                    PlaceVerticalColumn(targets, anchorBounds, padding, placements);
                    break;
                case BoardArrangementPattern.Masonry:
                    PlaceMasonry(targets, anchorBounds, padding, placements);
                    break;
                case BoardArrangementPattern.Radial:
                    PlaceRadial(targets, anchorBounds, padding, medianMax, placements);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(pattern), pattern, null);
            }
        }

        // This also runs for single-item results, and the radial flag selects centre alignment to
        // match how that pattern was placed.
        NormalizeToAnchor(targets, placements, anchorBounds, pattern == BoardArrangementPattern.Radial);
        return placements;
    }

    private static void PlaceCompactGrid(
        IReadOnlyList<BoardArrangementLayoutUnit> targets,
        Rect anchor,
        double padding,
        double medianMax,
        Dictionary<Guid, Point> placements)
    {
        // Wrap width grows with the square root of total area so the block comes out roughly
        // square, held between 2 and 12 median sides. Example: four 100×100 items give sqrt(40000)
        // × 1.15 = 230, inside 200..1200; with padding 6 the second item ends at 206 and fits, and
        // the third would end at 312, so it wraps.
        var totalArea = targets.Sum(target => Math.Max(1.0, target.Width) * Math.Max(1.0, target.Height));
        var wrapWidth = Math.Clamp(Math.Sqrt(Math.Max(1.0, totalArea)) * 1.15, medianMax * 2.0, medianMax * 12.0);
        double x = 0;
        double y = 0;
        double rowHeight = 0;
        foreach (var target in targets)
        {
            var width = Math.Max(1.0, target.Width);
            var height = Math.Max(1.0, target.Height);
            // The x > 0 test lets an item wider than the wrap width still start a row, instead of
            // leaving an empty row above it.
            if (x > 0 && x + width > wrapWidth)
            {
                // The next row starts below the tallest item of the finished row, plus padding.
                y += rowHeight + padding;
                x = 0;
                rowHeight = 0;
            }
            placements[target.Id] = new Point(anchor.Left + x, anchor.Top + y);
            x += width + padding;
            rowHeight = Math.Max(rowHeight, height);
        }
    }

    private static void PlaceUniformGrid(
        IReadOnlyList<BoardArrangementLayoutUnit> targets,
        Rect anchor,
        double padding,
        Dictionary<Guid, Point> placements)
    {
        // The column count is about sqrt(1.35 × n), so grids come out slightly wider than tall;
        // for example, 6 items give ceil(2.85) = 3 columns and 2 rows. The clamp caps it at n.
        var columns = Math.Clamp((int)Math.Ceiling(Math.Sqrt(targets.Count * 1.35)), 1, targets.Count);
        // Every cell takes the largest width and the largest height, and each item is centred
        // inside its cell.
        var cellWidth = targets.Max(target => Math.Max(1.0, target.Width));
        var cellHeight = targets.Max(target => Math.Max(1.0, target.Height));
        for (var index = 0; index < targets.Count; index++)
        {
            var target = targets[index];
            var column = index % columns;
            var row = index / columns;
            placements[target.Id] = new Point(
                anchor.Left + (column * (cellWidth + padding)) + ((cellWidth - target.Width) * 0.5),
                anchor.Top + (row * (cellHeight + padding)) + ((cellHeight - target.Height) * 0.5));
        }
    }

    private static void PlaceHorizontalRow(
        IReadOnlyList<BoardArrangementLayoutUnit> targets,
        Rect anchor,
        double padding,
        Dictionary<Guid, Point> placements)
    {
        // Items run left to right, each vertically centred against the tallest item's height.
        var rowHeight = targets.Max(target => Math.Max(1.0, target.Height));
        var x = anchor.Left;
        foreach (var target in targets)
        {
            placements[target.Id] = new Point(x, anchor.Top + ((rowHeight - target.Height) * 0.5));
            x += Math.Max(1.0, target.Width) + padding;
        }
    }

    private static void PlaceVerticalColumn(
        IReadOnlyList<BoardArrangementLayoutUnit> targets,
        Rect anchor,
        double padding,
        Dictionary<Guid, Point> placements)
    {
        // Items stack top to bottom, each horizontally centred within the widest item's width.
        var columnWidth = targets.Max(target => Math.Max(1.0, target.Width));
        var y = anchor.Top;
        foreach (var target in targets)
        {
            placements[target.Id] = new Point(anchor.Left + ((columnWidth - target.Width) * 0.5), y);
            y += Math.Max(1.0, target.Height) + padding;
        }
    }

    private static void PlaceMasonry(
        IReadOnlyList<BoardArrangementLayoutUnit> targets,
        Rect anchor,
        double padding,
        Dictionary<Guid, Point> placements)
    {
        // The minimum is 2 columns. Plan calls this only with two or more targets, which keeps the
        // lower bound at or under the upper one, since Math.Clamp throws otherwise. For example, 5
        // items give ceil(sqrt(6)) = 3 columns.
        var columns = Math.Clamp((int)Math.Ceiling(Math.Sqrt(targets.Count * 1.2)), 2, targets.Count);
        var columnWidth = targets.Max(target => Math.Max(1.0, target.Width));
        // Running height of each column below the anchor top, including the padding after each
        // item.
        var columnBottoms = new double[columns];

        foreach (var target in targets)
        {
            var column = 0;
            // Picks the shortest column; strict < keeps the lowest index on ties, so the first
            // items fill columns left to right.
            for (var index = 1; index < columns; index++)
            {
                if (columnBottoms[index] < columnBottoms[column])
                    column = index;
            }
            placements[target.Id] = new Point(
                anchor.Left + (column * (columnWidth + padding)) + ((columnWidth - target.Width) * 0.5),
                anchor.Top + columnBottoms[column]);
            columnBottoms[column] += Math.Max(1.0, target.Height) + padding;
        }
    }

    private static void PlaceRadial(
        IReadOnlyList<BoardArrangementLayoutUnit> targets,
        Rect anchor,
        double padding,
        double medianMax,
        Dictionary<Guid, Point> placements)
    {
        // The radius is the largest of three lower bounds: 1.1 median sides; the radius whose
        // circumference fits every item's longer side plus padding; and the radius at which
        // neighbouring centres, a chord of 2r·sin(step/2) apart, are at least the largest diagonal
        // plus padding. Example: four 100×100 items with padding 8 give 110, 68.8 and 149.4 /
        // 1.414 ≈ 105.7, so the radius is 110.
        var circumference = targets.Sum(target => Math.Max(target.Width, target.Height) + padding);
        var largestDiameter = targets.Max(target => Math.Sqrt((target.Width * target.Width) + (target.Height * target.Height)));
        var maximumAngularSpan = Math.PI * 2.0 / targets.Count;
        // Max(0.001, …) keeps the divisor positive.
        var perimeterRadius = (largestDiameter + padding) / Math.Max(0.001, 2.0 * Math.Sin(maximumAngularSpan * 0.5));
        var radius = Math.Max(Math.Max(medianMax * 1.1, circumference / (Math.PI * 2.0)), perimeterRadius);
        var centre = new Point(CentreX(anchor), CentreY(anchor));
        // Starting at -π/2 puts the first item straight above the centre; because y grows
        // downward, increasing angles run clockwise.
        var angle = -Math.PI * 0.5;
        var angleStep = Math.PI * 2.0 / targets.Count;
        for (var index = 0; index < targets.Count; index++)
        {
            var target = targets[index];
            var theta = angle + (index * angleStep);
            // Subtracting half the size centres each item on its point on the circle.
            placements[target.Id] = new Point(
                centre.X + (Math.Cos(theta) * radius) - (target.Width * 0.5),
                centre.Y + (Math.Sin(theta) * radius) - (target.Height * 0.5));
        }
    }

    private static void NormalizeToAnchor(
        IReadOnlyList<BoardArrangementLayoutUnit> targets,
        Dictionary<Guid, Point> placements,
        Rect anchor,
        bool centreAnchor)
    {
        // Union of all placed rectangles, built from the unclamped sizes.
        Rect? resultBounds = null;
        foreach (var target in targets)
        {
            var point = placements[target.Id];
            var bounds = new Rect(point.X, point.Y, target.Width, target.Height);
            resultBounds = resultBounds is { } current ? Rect.Union(current, bounds) : bounds;
        }
        // This stays null only for an empty target list, which Plan has already returned for.
        if (!resultBounds.HasValue)
            return;

        var bounds2 = resultBounds.Value;
        // One delta applied to every item keeps their relative positions intact while aligning the
        // union's left and top edges, or its centre, with the anchor.
        var deltaX = centreAnchor ? CentreX(anchor) - CentreX(bounds2) : anchor.Left - bounds2.Left;
        var deltaY = centreAnchor ? CentreY(anchor) - CentreY(bounds2) : anchor.Top - bounds2.Top;
        foreach (var target in targets)
        {
            var point = placements[target.Id];
            placements[target.Id] = new Point(point.X + deltaX, point.Y + deltaY);
        }
    }

    private static double CentreX(Rect bounds) => bounds.Left + (bounds.Width * 0.5);

    private static double CentreY(Rect bounds) => bounds.Top + (bounds.Height * 0.5);

    /// <summary>
    /// Expects ascending input. It returns 0 for an empty list, the middle element for an odd
    /// count, and the mean of the two middle elements for an even count; for example, [1,3,5,7]
    /// gives 4.
    /// </summary>
    private static double MedianSorted(IReadOnlyList<double> sorted)
    {
        if (sorted.Count == 0)
            return 0;

        var middle = sorted.Count / 2;
        return (sorted.Count & 1) == 1
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) * 0.5;
    }
}
