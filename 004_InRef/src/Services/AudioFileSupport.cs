using System.IO;
using System.Text;

namespace InRef.Services;

/// <summary>
/// The audio formats board audio items accept (those the Windows media player plays), their MIME
/// types, and the duration of PCM WAV files read from the file header.
/// </summary>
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
    };

    /// <summary>True when the path names a supported audio extension; the file itself isn't checked.</summary>
    public static bool IsSupportedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            return MimeTypes.ContainsKey(Path.GetExtension(path.Trim()));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static string GuessMimeType(string? path) =>
        IsSupportedPath(path) ? MimeTypes[Path.GetExtension(path!.Trim())] : "application/octet-stream";

    /// <summary>
    /// Seconds of audio in a WAV file (data bytes over the format's byte rate); null for other
    /// formats and for files whose header can't be read.
    /// </summary>
    public static double? TryReadDurationSeconds(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            !string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
            if (stream.Length < 12 || new string(reader.ReadChars(4)) != "RIFF") return null;
            reader.ReadUInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") return null;
            uint byteRate = 0;
            while (stream.Position + 8 <= stream.Length)
            {
                var id = new string(reader.ReadChars(4));
                long size = reader.ReadUInt32();
                long body = stream.Position;
                if (id == "fmt " && size >= 16)
                {
                    reader.ReadBytes(8);
                    byteRate = reader.ReadUInt32();
                }
                else if (id == "data")
                {
                    // A streamed file may leave the size unset; the rest of the file is the data.
                    long dataBytes = size == uint.MaxValue || body + size > stream.Length ? stream.Length - body : size;
                    return byteRate > 0 ? dataBytes / (double)byteRate : null;
                }
                // Chunks are padded to an even length.
                stream.Position = body + size + (size & 1);
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
