using System;
using System.Windows;

namespace InRef.Controls;

/// <summary>
/// Defines the world-space cells used to organize production viewport scene content.
/// </summary>
internal static class SceneCellLayout
{
    public const double CellWidth = 2048;
    public const double CellHeight = 1024;
    /// <summary>
    /// A coarse cell covers 16 by 16 fine cells, which is 32768 by 16384 units.
    /// </summary>
    public const int CoarseMultiplier = 16;
    public const double CoarseCellWidth = CellWidth * CoarseMultiplier;
    public const double CoarseCellHeight = CellHeight * CoarseMultiplier;

    /// <summary>
    /// The clamp keeps every cell index within int range before the cast.
    /// </summary>
    private const double MinCell = -1e6;
    private const double MaxCell = 1e6;

    /// <summary>
    /// Returns the canonical south-west inclusive and north-east inclusive-adjacent cell boundary.
    /// Content spanning a shared edge is assigned to the cell on the south/west side of that edge.
    /// </summary>
    internal static CellRange GetRange(Rect bounds, bool coarse = false)
    {
        double cellWidth = coarse ? CoarseCellWidth : CellWidth;
        double cellHeight = coarse ? CoarseCellHeight : CellHeight;

        int x0 = ToCell(bounds.Left, cellWidth);
        int y0 = ToCell(bounds.Top, cellHeight);
        // Math.Max keeps the end from falling before the start. A zero or negative size collapses
        // to the single start cell.
        int x1 = bounds.Width > 0 ? Math.Max(x0, ToExclusiveEndCell(bounds.Right, cellWidth)) : x0;
        int y1 = bounds.Height > 0 ? Math.Max(y0, ToExclusiveEndCell(bounds.Bottom, cellHeight)) : y0;
        return new CellRange(x0, y0, x1, y1);
    }

    private static int ToCell(double coordinate, double cellSize) =>
        (int)Math.Clamp(Math.Floor(coordinate / cellSize), MinCell, MaxCell);

    /// <summary>
    /// Ceiling minus one keeps an edge that lies exactly on a boundary in the lower cell: Right
    /// 2048 gives cell 0, while Right 2049 gives cell 1.
    /// </summary>
    private static int ToExclusiveEndCell(double coordinate, double cellSize) =>
        (int)Math.Clamp(Math.Ceiling(coordinate / cellSize) - 1, MinCell, MaxCell);

    internal readonly record struct CellRange(int X0, int Y0, int X1, int Y1)
    {
        /// <summary>
        /// Long arithmetic avoids overflow, since each side can span 2,000,001 cells.
        /// </summary>
        public long CellCount => ((long)X1 - X0 + 1) * ((long)Y1 - Y0 + 1);

        public bool Contains(int x, int y) => x >= X0 && x <= X1 && y >= Y0 && y <= Y1;
    }
}
