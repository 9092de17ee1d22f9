using System.Buffers.Binary;

namespace InRef.Services;

/// <summary>Which audio files the board accepts, their MIME types, and their length where the header gives it.</summary>
internal static class AudioFileSupport
{
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".wav"] = "audio/wav",
        [".mp3"] = "audio/mpeg",
        [".wma"] = "audio/x-ms-wma",
        [".m4a"] = "audio/mp4",
        [".aac"] = "audio/aac",
        [".flac"] = "audio/flac",
        [".ogg"] = "audio/ogg",
        [".opus"] = "audio/opus",
        [".aif"] = "audio/aiff",
        [".aiff"] = "audio/aiff",
    };

    public static bool IsSupportedPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && MimeTypes.ContainsKey(Path.GetExtension(path.Trim()));

    public static string GuessMimeType(string? path) =>
        !string.IsNullOrWhiteSpace(path) && MimeTypes.TryGetValue(Path.GetExtension(path.Trim()), out var mimeType)
            ? mimeType
            : "application/octet-stream";

    /// <summary>
    /// Seconds of audio in a PCM WAV file (data size divided by the byte rate of its fmt chunk);
    /// null for other formats and for files whose header can't be read.
    /// </summary>
    public static double? TryReadDurationSeconds(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[12];
            if (stream.Read(header) != 12 || !header[..4].SequenceEqual("RIFF"u8) || !header[8..12].SequenceEqual("WAVE"u8))
                return null;

            uint byteRate = 0;
            Span<byte> chunk = stackalloc byte[8];
            Span<byte> format = stackalloc byte[16];
            while (stream.Read(chunk) == 8)
            {
                var size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
                if (chunk[..4].SequenceEqual("fmt "u8) && size >= 16)
                {
                    stream.ReadExactly(format);
                    byteRate = BinaryPrimitives.ReadUInt32LittleEndian(format[8..12]);
                    stream.Seek(size - 16 + (size & 1), SeekOrigin.Current);
                    continue;
                }

                if (chunk[..4].SequenceEqual("data"u8))
                    return byteRate > 0 ? (double)Math.Min(size, stream.Length - stream.Position) / byteRate : null;
                stream.Seek(size + (size & 1), SeekOrigin.Current);
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EndOfStreamException)
        {
            return null;
        }
    }
}
