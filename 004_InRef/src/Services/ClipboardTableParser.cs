using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace InRef.Services;

/// <summary>
/// Reads tables from clipboard text: an HTML table (as spreadsheets and browsers copy it), CSV,
/// or tab-separated text; and wraps an HTML fragment in the clipboard's HTML envelope.
/// </summary>
public static partial class ClipboardTableParser
{
    private static readonly Regex TableRegex = new(@"<table\b.*?</table\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex RowRegex = new(@"<tr\b[^>]*>(.*?)(?=<tr\b|</table|</tbody|</thead|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex CellRegex = new(@"<(td|th)\b([^>]*)>(.*?)(?=<td\b|<th\b|</tr|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex ColspanRegex = new(@"colspan\s*=\s*[""']?(\d+)", RegexOptions.IgnoreCase);
    private static readonly Regex BreakRegex = new(@"<br\s*/?>|</p\s*>", RegexOptions.IgnoreCase);
    private static readonly Regex TagRegex = new(@"<[^>]*>", RegexOptions.Singleline);
    private static readonly Regex WhitespaceRegex = new(@"\s+");

    /// <summary>
    /// Reads the first table of an HTML text (a bare fragment or a clipboard envelope). A colspan
    /// becomes that many cells, the first holding the text; the first row is a header when its cells
    /// are all th.
    /// </summary>
    public static bool TryParseHtml(string? html, out ClipboardTableData table)
    {
        table = null!;
        if (string.IsNullOrEmpty(html)) return false;
        var tableMatch = TableRegex.Match(html);
        if (!tableMatch.Success) return false;

        var rows = new List<IReadOnlyList<string>>();
        var headerRow = false;
        foreach (Match rowMatch in RowRegex.Matches(tableMatch.Value))
        {
            var cells = new List<string>();
            var allHeaders = true;
            foreach (Match cellMatch in CellRegex.Matches(rowMatch.Groups[1].Value))
            {
                allHeaders &= cellMatch.Groups[1].Value.Equals("th", StringComparison.OrdinalIgnoreCase);
                cells.Add(CellText(cellMatch.Groups[3].Value));
                var span = ColspanRegex.Match(cellMatch.Groups[2].Value);
                var extra = span.Success && int.TryParse(span.Groups[1].Value, out var colspan) ? Math.Min(colspan, ClipboardTableData.MaxColumns) - 1 : 0;
                for (var i = 0; i < extra; i++) cells.Add(string.Empty);
            }

            if (cells.Count == 0) continue;
            if (rows.Count == 0) headerRow = allHeaders;
            rows.Add(cells);
        }

        if (rows.Count == 0) return false;
        table = new ClipboardTableData(rows, headerRow);
        return true;
    }

    public static bool TryParseCsv(string? text, out ClipboardTableData table) => TryParseDelimited(text, ',', out table);

    /// <summary>Tab-separated text counts as a table only with at least two columns.</summary>
    public static bool TryParseTsv(string? text, out ClipboardTableData table)
        => TryParseDelimited(text, '\t', out table) && table.ColumnCount >= 2;

    /// <summary>
    /// Wraps an HTML fragment in the clipboard HTML envelope, whose header gives the UTF-8 byte
    /// offsets of the document and of the fragment.
    /// </summary>
    public static string CreateClipboardHtml(string fragment)
    {
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        const string prefix = "<html><body>\r\n<!--StartFragment-->";
        const string suffix = "<!--EndFragment-->\r\n</body></html>";
        var headerLength = Encoding.UTF8.GetByteCount(string.Format(header, 0, 0, 0, 0));
        var startFragment = headerLength + Encoding.UTF8.GetByteCount(prefix);
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment ?? string.Empty);
        var endHtml = endFragment + Encoding.UTF8.GetByteCount(suffix);
        return string.Format(header, headerLength, endHtml, startFragment, endFragment) + prefix + fragment + suffix;
    }

    private static string CellText(string html)
    {
        var text = WhitespaceRegex.Replace(html, " ");
        text = BreakRegex.Replace(text, "\n");
        text = WebUtility.HtmlDecode(TagRegex.Replace(text, string.Empty));
        return string.Join("\n", text.Split('\n').Select(line => line.Trim())).Trim('\n');
    }

    /// <summary>
    /// Splits delimited text into rows and cells. Quoted cells may hold the delimiter, line breaks
    /// and doubled quotes; one line break at the very end ends the last row.
    /// </summary>
    private static bool TryParseDelimited(string? text, char delimiter, out ClipboardTableData table)
    {
        table = null!;
        if (string.IsNullOrEmpty(text)) return false;
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"' && cell.Length == 0) quoted = true;
            else if (c == delimiter) { row.Add(cell.ToString()); cell.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add(row);
                row = new List<string>();
            }
            else cell.Append(c);
        }

        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }

        if (rows.Count == 0) return false;
        table = new ClipboardTableData(rows, hasHeaderRow: false);
        return true;
    }
}
