namespace InRef.Services;

/// <summary>
/// A table read from the clipboard: rectangular rows of cell text (short rows are padded with
/// empty cells), cut to the largest table a board item holds.
/// </summary>
public sealed class ClipboardTableData
{
    public const int MaxRows = 200;
    public const int MaxColumns = 50;

    public ClipboardTableData(IEnumerable<IReadOnlyList<string>> rows, bool hasHeaderRow)
    {
        var all = rows.ToList();
        var columnCount = all.Count == 0 ? 0 : all.Max(row => row.Count);
        WasTruncated = all.Count > MaxRows || columnCount > MaxColumns;
        ColumnCount = Math.Min(columnCount, MaxColumns);
        Rows = all.Take(MaxRows)
            .Select(row => (IReadOnlyList<string>)Enumerable.Range(0, ColumnCount)
                .Select(column => column < row.Count ? row[column] ?? string.Empty : string.Empty)
                .ToArray())
            .ToArray();
        HasHeaderRow = hasHeaderRow;
    }

    public IReadOnlyList<IReadOnlyList<string>> Rows { get; }
    public int RowCount => Rows.Count;
    public int ColumnCount { get; }
    public bool HasHeaderRow { get; }
    public bool WasTruncated { get; }

    /// <summary>Every cell, row by row.</summary>
    public IEnumerable<string> FlattenedCells() => Rows.SelectMany(row => row);
}
