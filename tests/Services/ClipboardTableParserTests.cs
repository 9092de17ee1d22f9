/*
 * Checks ClipboardTableParser on HTML, CSV and TSV clipboard text. An HTML table wrapped in the
 * clipboard envelope keeps its header row, column spans, entities and line breaks, and the
 * envelope's header offsets count UTF-8 bytes. Quoted CSV fields keep commas, newlines and doubled
 * quotes. TSV needs at least two columns. Oversized tables are cut to 200 rows by 50 columns.
 */
using System.Text;
using InRef.Services;
using Xunit;

namespace InRef.Tests.Services;

public class ClipboardTableParserTests
{
    /// <summary>
    /// The header spans two columns, so "Plan" is followed by an empty cell. The "£" takes two
    /// bytes in UTF-8, so character and byte offsets differ after it.
    /// </summary>
    private const string Html =
        "<table><tr><th>Name</th><th colspan='2'>Plan</th></tr><tr><td>A &amp; B</td><td>Ready<br>Today</td><td>£3</td></tr></table>";

    [Fact]
    public void HtmlTableInClipboardEnvelopeKeepsHeaderSpansAndText()
    {
        var envelope = ClipboardTableParser.CreateClipboardHtml(Html);

        Assert.True(ClipboardTableParser.TryParseHtml(envelope, out var table));
        Assert.True(table.HasHeaderRow);
        Assert.Equal(new[] { "Name", "Plan", "" }, table.Rows[0]);
        Assert.Equal(new[] { "A & B", "Ready\nToday", "£3" }, table.Rows[1]);

        // The header's byte offsets must frame exactly the fragment, in UTF-8.
        int Offset(string name) => int.Parse(envelope.Split(name + ":")[1][..10]);
        var bytes = Encoding.UTF8.GetBytes(envelope);
        var fragment = Encoding.UTF8.GetString(bytes, Offset("StartFragment"), Offset("EndFragment") - Offset("StartFragment"));
        Assert.Equal(Html, fragment);
        // EndHTML must equal the envelope's whole length in UTF-8 bytes.
        Assert.Equal(bytes.Length, Offset("EndHTML"));
    }

    [Fact]
    public void DelimitedTextHonoursQuotesAndNeedsTwoColumnsForTsv()
    {
        Assert.True(ClipboardTableParser.TryParseCsv("Name,Notes\r\nAlpha,\"Line 1\nLine 2, \"\"quoted\"\"\"\r\n", out var csv));
        Assert.Equal(2, csv.RowCount);
        Assert.Equal("Line 1\nLine 2, \"quoted\"", csv.Rows[1][1]);

        // The short second row is padded with an empty cell to match the two-column first row.
        Assert.True(ClipboardTableParser.TryParseTsv("a\tb\r\nc", out var tsv));
        Assert.Equal(new[] { "c", "" }, tsv.Rows[1]);
        Assert.False(ClipboardTableParser.TryParseTsv("just one line of text", out _));
        Assert.False(ClipboardTableParser.TryParseHtml("<p>no table</p>", out _));
    }

    [Fact]
    public void OversizedTablesAreCutToTheBoardLimits()
    {
        // 60 values per row over 250 rows exceeds both limits, so the result is cut to 200 rows of
        // 50 cells, 10000 cells in all.
        var row = string.Join(",", Enumerable.Range(0, 60));
        var text = string.Join("\n", Enumerable.Repeat(row, 250));

        Assert.True(ClipboardTableParser.TryParseCsv(text, out var table));
        Assert.True(table.WasTruncated);
        Assert.Equal(200, table.RowCount);
        Assert.Equal(50, table.ColumnCount);
        Assert.Equal(200 * 50, table.FlattenedCells().Count());
    }
}
