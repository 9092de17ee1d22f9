/*
 * Builds frozen WPF drawings of table cell text and caches them per table item, keyed by row and
 * column, evicting the least recently used entry once a fixed limit is reached. Begin must be
 * called with the current layout before Get, and a different layout discards every cached drawing.
 * Get reuses a drawing only when the cell's text, styles and header flag all match, otherwise it
 * formats, sizes and positions new text.
 */
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace InRef.Controls;

/// <summary>Cell text drawings are cached per table and rebuilt only when a cell's content or the layout changes.</summary>
internal sealed class BoardTableTextCache
{
    internal const int MaximumEntries = 4_096;
    /// <summary>
    /// The weak table ties each cache's lifetime to its item, so the cache can be collected along
    /// with it.
    /// </summary>
    private static readonly ConditionalWeakTable<ImageItemViewModel, BoardTableTextCache> Tables = new();
    private readonly Dictionary<(int Row, int Column), LinkedListNode<Entry>> _entries = [];
    /// <summary>
    /// Nodes run from least recently used at the front to most recently used at the back.
    /// </summary>
    private readonly LinkedList<Entry> _recency = [];
    private LayoutContext? _context;
    internal int BuildCount { get; private set; }
    internal int EntryCount => _entries.Count;

    internal static BoardTableTextCache For(ImageItemViewModel item) => Tables.GetValue(item, _ => new BoardTableTextCache());

    internal void Begin(LayoutContext context)
    {
        // Record struct equality compares every field, so only an identical layout keeps the
        // cached drawings.
        if (_context == context) return;
        _context = context;
        _entries.Clear();
        _recency.Clear();
    }

    internal DrawingGroup Get(ImageItemViewModel item, int row, int column, string value,
        Func<uint, Brush> getBrush)
    {
        var context = _context ?? throw new InvalidOperationException(
            "Begin a table text frame before requesting cells.");
        var key = (row, column);
        var content = new CellContent(value, item.GetTableCellTextStyle(row, column),
            item.GetTableCellFillStyle(row, column), item.TableHasHeaderRow && row == 0);
        if (_entries.TryGetValue(key, out var node))
        {
            if (node.Value.Content == content)
            {
                // Moving the node to the back marks it as most recently used.
                _recency.Remove(node);
                _recency.AddLast(node);
                return node.Value.Drawing;
            }
            // The stale entry is dropped first so the later Add cannot fail on a duplicate key.
            _recency.Remove(node);
            _entries.Remove(key);
        }

        var style = content.TextStyle;
        var family = string.IsNullOrWhiteSpace(style.FontFamilyName)
            ? context.FontFamily
            : FontFamilyCatalog.Resolve(style.FontFamilyName);
        var face = new Typeface(family,
            style.Italic ? FontStyles.Italic : FontStyles.Normal,
            style.Bold ? FontWeights.Bold : content.IsHeader ? FontWeights.SemiBold : FontWeights.Normal,
            FontStretches.Normal);
        var requested = style.FontSize > 0 ? style.FontSize : 15;
        // For example, a row height of 30 and padding of 4 leave 26.
        var availableHeight = Math.Max(1, context.RowHeight - context.Padding);
        var legacyLimit = availableHeight / Math.Max(1, family.LineSpacing);
        // Takes the smallest of three limits, with a floor of 1: 15 at scale 2 gives 30, 30 × 0.78
        // gives 23.4, and 26 / 1.2 spacing gives about 21.67.
        var fontSize = Math.Max(1, Math.Min(legacyLimit,
            Math.Min(requested * context.ObjectScale,
                context.RowHeight * (style.FontSize > 0 ? 0.78 : 0.54))));
        // Line breaks become spaces, so each cell holds one logical line.
        var text = new FormattedText(value.Replace("\r\n", " ", StringComparison.Ordinal)
                .Replace('\r', ' ').Replace('\n', ' '),
            context.Culture, FlowDirection.LeftToRight, face, fontSize,
            BoardTableRenderer.GetCellTextBrush(content.FillStyle, style, context.DefaultTextArgb, getBrush),
            context.PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, context.ColumnWidth - context.Padding * 2),
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = BoardTableRenderer.ResolveTextAlignment(style.Alignment)
        };
        if (style.Underline) text.SetTextDecorations(TextDecorations.Underline);
        var maximumLines = text.MaxLineCount;
        // Measures a single line and, if it is too tall, shrinks the font proportionally with a 1%
        // margin.
        text.MaxLineCount = 1;
        if (text.Height > availableHeight)
            text.SetFontSize(Math.Max(1, fontSize * availableHeight / text.Height * 0.99));
        text.MaxLineCount = maximumLines;
        text.MaxTextHeight = availableHeight;
        var drawing = new DrawingGroup();
        using (var context2D = drawing.Open())
            context2D.DrawText(text,
                new System.Windows.Point(column * context.ColumnWidth + context.Padding,
                    row * context.RowHeight + Math.Max(0, (context.RowHeight - text.Height) * 0.5)));
        drawing.Freeze();
        // Evicting before the insert keeps the count at or below MaximumEntries.
        if (_entries.Count == MaximumEntries && _recency.First is { } oldest)
        {
            _entries.Remove(oldest.Value.Cell);
            _recency.RemoveFirst();
        }
        _entries.Add(key, _recency.AddLast(new Entry(key, content, drawing)));
        BuildCount++;
        return drawing;
    }

    internal readonly record struct LayoutContext(FontFamily FontFamily, double ObjectScale, double RowHeight,
        double ColumnWidth, double Padding, double PixelsPerDip, uint DefaultTextArgb, CultureInfo Culture);
    private readonly record struct CellContent(string Text, TableCellTextStyle TextStyle,
        TableCellFillStyle FillStyle, bool IsHeader);
    /// <summary>
    /// Each entry stores its own key, so eviction from the list can also remove it from the
    /// dictionary.
    /// </summary>
    private sealed record Entry((int Row, int Column) Cell, CellContent Content, DrawingGroup Drawing);
}
