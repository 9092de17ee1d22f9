/*
 * Lays out children on a grid of square cells, sharing the available width among ColumnCount
 * columns with Gap between them. Each child's cell and span come from attached properties, clamped
 * so the child stays inside the grid. Changing any of them re-runs the parent's measure and
 * arrange. Measure reports the full height for RowCount rows. Arrange recomputes the cell size
 * from the final width and places each child by the same rule.
 */
using System.Windows;
using System.Windows.Controls;

namespace InRef.Controls;

/// <summary>A uniform-cell mosaic whose children are placed by column, row and span,
/// clamped to its finite columns and rows.</summary>
public sealed class AssetLibraryMosaicPanel : Panel
{
    #region Other declarations

    public static readonly DependencyProperty ColumnCountProperty = DependencyProperty.Register(
        nameof(ColumnCount), typeof(int), typeof(AssetLibraryMosaicPanel),
        new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty RowCountProperty = DependencyProperty.Register(
        nameof(RowCount), typeof(int), typeof(AssetLibraryMosaicPanel),
        new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(AssetLibraryMosaicPanel),
        new FrameworkPropertyMetadata(3d, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    /// <summary>
    /// These per-child values carry the Parent flags, so changing one on a child re-measures and
    /// re-arranges the containing panel.
    /// </summary>
    public static readonly DependencyProperty ColumnProperty =
        DependencyProperty.RegisterAttached("Column", typeof(int), typeof(AssetLibraryMosaicPanel),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static readonly DependencyProperty RowProperty =
        DependencyProperty.RegisterAttached("Row", typeof(int), typeof(AssetLibraryMosaicPanel),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static readonly DependencyProperty ColumnSpanProperty =
        DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(AssetLibraryMosaicPanel),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static readonly DependencyProperty RowSpanProperty =
        DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(AssetLibraryMosaicPanel),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public int ColumnCount
    {
        get => (int)GetValue(ColumnCountProperty);
        set => SetValue(ColumnCountProperty, value);
    }

    public int RowCount
    {
        get => (int)GetValue(RowCountProperty);
        set => SetValue(RowCountProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public static int GetColumn(DependencyObject element) => (int)element.GetValue(ColumnProperty);
    public static void SetColumn(DependencyObject element, int value) => element.SetValue(ColumnProperty, value);
    public static int GetRow(DependencyObject element) => (int)element.GetValue(RowProperty);
    public static void SetRow(DependencyObject element, int value) => element.SetValue(RowProperty, value);
    public static int GetColumnSpan(DependencyObject element) => (int)element.GetValue(ColumnSpanProperty);
    public static void SetColumnSpan(DependencyObject element, int value) => element.SetValue(ColumnSpanProperty, value);
    public static int GetRowSpan(DependencyObject element) => (int)element.GetValue(RowSpanProperty);
    public static void SetRowSpan(DependencyObject element, int value) => element.SetValue(RowSpanProperty, value);

    #endregion

    #region Protected user interface processing services

    protected override Size MeasureOverride(Size availableSize)
    {
        int columns = System.Math.Max(1, ColumnCount);
        int rows = System.Math.Max(1, RowCount);
        double gap = System.Math.Max(0, Gap);
        double cellGap = gap * (columns - 1);
        // With a finite width, the width is raised if needed so each cell gets at least one unit.
        // With an unbounded width, each column gets 188 units. Example: 4 columns, gap 3 and 600
        // available give cellGap 9 and cellSize (600 − 9) / 4 = 147.75.
        double width = double.IsFinite(availableSize.Width)
            ? System.Math.Max(columns + cellGap, availableSize.Width)
            : columns * 188d + cellGap;
        double cellSize = System.Math.Max(1d, (width - cellGap) / columns);
        foreach (UIElement child in InternalChildren)
        {
            // Column and row clamp into the grid, then spans shrink to the cells that are left. In
            // 4 columns, column 5 with span 2 becomes column 3 with span 1.
            int column = System.Math.Clamp(GetColumn(child), 0, columns - 1);
            int row = System.Math.Clamp(GetRow(child), 0, rows - 1);
            int columnSpan = System.Math.Clamp(GetColumnSpan(child), 1, columns - column);
            int rowSpan = System.Math.Clamp(GetRowSpan(child), 1, rows - row);
            // A span's size includes the gaps it crosses, so two cells of 147.75 with gap 3
            // measure 298.5.
            child.Measure(new Size(cellSize * columnSpan + gap * (columnSpan - 1),
                cellSize * rowSpan + gap * (rowSpan - 1)));
        }

        // Rows are as tall as cells are wide, so 2 rows in the example give 147.75 × 2 + 3 =
        // 298.5. Children's desired sizes do not change this.
        return new Size(width, cellSize * rows + gap * (rows - 1));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int columns = System.Math.Max(1, ColumnCount);
        int rows = System.Math.Max(1, RowCount);
        double gap = System.Math.Max(0, Gap);
        // The cell size is recomputed from the final width, not reused from measure, so a final
        // width that differs from the measured one rescales every cell. The height of finalSize is
        // not used.
        double cellSize = System.Math.Max(1d, (finalSize.Width - gap * (columns - 1)) / columns);
        foreach (UIElement child in InternalChildren)
        {
            int column = System.Math.Clamp(GetColumn(child), 0, columns - 1);
            int row = System.Math.Clamp(GetRow(child), 0, rows - 1);
            int columnSpan = System.Math.Clamp(GetColumnSpan(child), 1, columns - column);
            int rowSpan = System.Math.Clamp(GetRowSpan(child), 1, rows - row);
            // A cell's left edge is column × (cellSize + gap), so column 2 with cellSize 147.75
            // and gap 3 starts at 301.5.
            child.Arrange(new Rect(column * (cellSize + gap), row * (cellSize + gap),
                cellSize * columnSpan + gap * (columnSpan - 1),
                cellSize * rowSpan + gap * (rowSpan - 1)));
        }

        return finalSize;
    }

    #endregion
}
