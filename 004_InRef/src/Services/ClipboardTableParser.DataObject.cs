using System.Text;
using System.Windows;

namespace InRef.Services;

public static partial class ClipboardTableParser
{
    private const int MaxClipboardChars = 4 * 1024 * 1024;

    /// <summary>
    /// Reads a table from clipboard data: an HTML table first (it keeps header cells and spans),
    /// then the CSV format, then tab-separated text.
    /// </summary>
    public static bool TryParse(IDataObject? data, out ClipboardTableData table)
    {
        table = null!;
        if (data is null) return false;
        try
        {
            return TryParseHtml(Read(data, DataFormats.Html), out table)
                || TryParseCsv(Read(data, DataFormats.CommaSeparatedValue), out table)
                || TryParseTsv(Read(data, DataFormats.UnicodeText), out table);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Clipboard", "Clipboard table data could not be read.", ex);
            return false;
        }
    }

    /// <summary>True when the data carries the CSV format or an HTML table (plain text does not count).</summary>
    public static bool HasStructuredTableData(IDataObject? data)
    {
        if (data is null) return false;
        try
        {
            return data.GetDataPresent(DataFormats.CommaSeparatedValue)
                || TryParseHtml(Read(data, DataFormats.Html), out _);
        }
        catch
        {
            // Some clipboard owners throw when a format is queried.
            return false;
        }
    }

    private static string? Read(IDataObject data, string format)
    {
        if (!data.GetDataPresent(format)) return null;
        string? text = data.GetData(format) switch
        {
            string value => value,
            Stream stream => ReadStream(stream),
            byte[] bytes => Encoding.UTF8.GetString(bytes),
            _ => null
        };
        return text is { Length: > MaxClipboardChars } ? text[..MaxClipboardChars] : text?.TrimEnd('\0');
    }

    private static string ReadStream(Stream stream)
    {
        if (stream.CanSeek) stream.Position = 0;
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var buffer = new char[MaxClipboardChars];
        return new string(buffer, 0, reader.ReadBlock(buffer, 0, buffer.Length));
    }
}
