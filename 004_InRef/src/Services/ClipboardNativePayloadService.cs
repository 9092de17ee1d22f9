using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Reads clipboard and drag payloads: any text-like format as a bounded string, and the app's own
/// item/link formats as validated clipboard items.
/// </summary>
internal static class ClipboardNativePayloadService
{
    /// <summary>
    /// Returns a clipboard value as text: a string, the first of a string list, or the bytes of a
    /// stream or array (UTF-16 when the bytes look like it, else UTF-8), without trailing NULs.
    /// A value longer than <paramref name="maxChars"/> is refused with null.
    /// </summary>
    internal static string? ReadDataAsString(object? value, int maxChars)
    {
        string? text = value switch
        {
            string s => s,
            string[] list => list.FirstOrDefault(),
            byte[] bytes => DecodeBytes(bytes, bytes.Length),
            Stream stream => ReadStream(stream, maxChars),
            _ => null
        };
        if (text is null)
            return null;
        text = text.TrimEnd('\0');
        return text.Length <= maxChars ? text : null;
    }

    private static string? ReadStream(Stream stream, int maxChars)
    {
        // UTF-16 takes two bytes a character; one more character lets an oversized value be seen.
        long limit = ((long)maxChars + 1) * 2;
        if (stream.CanSeek)
            stream.Position = 0;
        var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > limit)
                return null;
        }
        return DecodeBytes(buffer.GetBuffer(), (int)buffer.Length);
    }

    private static string DecodeBytes(byte[] bytes, int length)
    {
        // Windows' wide formats (UniformResourceLocatorW, text/x-moz-url) hold UTF-16 with zero
        // high bytes for ASCII text.
        bool utf16 = length >= 2 && length % 2 == 0 && bytes[1] == 0;
        return utf16
            ? Encoding.Unicode.GetString(bytes, 0, length)
            : Encoding.UTF8.GetString(bytes, 0, length);
    }

    /// <summary>
    /// Reads the app's own selection (V2 envelope, with links) or item list (V1) from a data object.
    /// The app's own latest copy, either the stored data object itself or a system clipboard whose
    /// sequence number still matches that copy, is read from the stored JSON and keeps its source
    /// paths; anything else is read from the data object and treated as external input.
    /// </summary>
    internal static bool TryRead(
        IDataObject data,
        string selectionFormat,
        string itemsFormat,
        IDataObject? internalData,
        uint? internalSequenceNumber,
        string? internalSelectionJson,
        string? internalItemsJson,
        out List<MainViewModel.ClipboardItem> items,
        out List<MainViewModel.ClipboardLink> links)
    {
        items = [];
        links = [];
        if (data is null)
            return false;

        bool ownCopy = ReferenceEquals(data, internalData)
            || (internalSequenceNumber is not null
                && (internalSelectionJson is not null || internalItemsJson is not null)
                && ClipboardUtil.TryGetSequenceNumber() == internalSequenceNumber
                && (data.GetDataPresent(selectionFormat) || data.GetDataPresent(itemsFormat)));

        string? selectionJson = ownCopy ? internalSelectionJson : null;
        string? itemsJson = ownCopy ? internalItemsJson : null;
        try
        {
            if (selectionJson is null && data.GetDataPresent(selectionFormat))
            {
                selectionJson = ReadDataAsString(
                    data.GetData(selectionFormat),
                    ClipboardExternalInputPolicy.MaximumNativeClipboardJsonChars);
            }
            if (!string.IsNullOrWhiteSpace(selectionJson))
            {
                var envelope = JsonSerializer.Deserialize<SelectionEnvelope>(
                    selectionJson,
                    ClipboardExternalInputPolicy.ClipboardJsonOptions);
                if (ClipboardExternalInputPolicy.TryNormalizeNativeClipboardPayload(
                        envelope?.Items, envelope?.Links, ownCopy, out items, out links))
                {
                    return true;
                }
            }

            if (itemsJson is null && data.GetDataPresent(itemsFormat))
            {
                itemsJson = ReadDataAsString(
                    data.GetData(itemsFormat),
                    ClipboardExternalInputPolicy.MaximumNativeClipboardJsonChars);
            }
            if (!string.IsNullOrWhiteSpace(itemsJson))
            {
                return ClipboardExternalInputPolicy.TryNormalizeNativeClipboardPayload(
                    JsonSerializer.Deserialize<List<MainViewModel.ClipboardItem>>(
                        itemsJson,
                        ClipboardExternalInputPolicy.ClipboardJsonOptions),
                    null,
                    ownCopy,
                    out items,
                    out links);
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or IOException
                                       or System.Runtime.InteropServices.COMException)
        {
            AppLog.Warn("Clipboard", "The board clipboard payload could not be read.", ex);
        }

        items = [];
        links = [];
        return false;
    }

    private sealed class SelectionEnvelope
    {
        public int Version { get; set; }
        public List<MainViewModel.ClipboardItem>? Items { get; set; }
        public List<MainViewModel.ClipboardLink>? Links { get; set; }
    }
}
