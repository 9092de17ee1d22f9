using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace InRef.Services;

/// <summary>The images read out of a .pur scene: the folder they were written to, their paths in scene order, and the scene's version text when its header names one.</summary>
internal sealed record PureRefSceneExportResult(string ExportDirectory, IReadOnlyList<string> ImagePaths, string? SceneVersion);

/// <summary>
/// Reads the images embedded in a PureRef scene (.pur) so they can be placed on a board. The scene
/// is read directly, without PureRef: every complete PNG and JPEG stream found in the file is
/// written out as its own file, in the order the scene stores them.
/// </summary>
internal static class PureRefSceneImportService
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static bool IsPureRefScenePath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetExtension(path.Trim()), ".pur", StringComparison.OrdinalIgnoreCase);

    /// <summary>The version text in the scene header (such as "1.11"), or null when none is found.</summary>
    public static string? TryReadSceneVersion(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[Math.Min(512, stream.Length)];
            stream.ReadExactly(header);
            foreach (var text in new[] { Encoding.ASCII.GetString(header), Encoding.BigEndianUnicode.GetString(header), Encoding.Unicode.GetString(header) })
            {
                var match = Regex.Match(text, @"\d+\.\d+(\.\d+)?");
                if (match.Success)
                    return match.Value;
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static Task<PureRefSceneExportResult> ExportEditableImagesAsync(string scenePath, string importsRoot, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            var bytes = File.ReadAllBytes(scenePath);
            var directory = Path.Combine(importsRoot, "pureref_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var paths = new List<string>();
            try
            {
                var offset = 0;
                while (offset < bytes.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var (start, length, extension) = FindNextImage(bytes, offset);
                    if (start < 0)
                        break;
                    var imagePath = Path.Combine(directory, $"image_{paths.Count + 1:D3}{extension}");
                    File.WriteAllBytes(imagePath, bytes.AsSpan(start, length).ToArray());
                    paths.Add(imagePath);
                    offset = start + length;
                }

                if (paths.Count == 0)
                    throw new InvalidDataException($"{Path.GetFileName(scenePath)} holds no embedded PNG or JPEG images.");
                return new PureRefSceneExportResult(directory, paths, TryReadSceneVersion(scenePath));
            }
            catch
            {
                DeleteDirectoryBestEffort(directory);
                throw;
            }
        }, cancellationToken);

    public static void DeleteDirectoryBestEffort(string? directory)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file still open elsewhere keeps the folder until the next clean-up.
        }
    }

    /// <summary>The next complete image at or after offset; start is -1 when there is none.</summary>
    private static (int Start, int Length, string Extension) FindNextImage(byte[] data, int offset)
    {
        for (var i = offset; i + 3 < data.Length; i++)
        {
            if (data[i] == 0x89 && data.AsSpan(i).StartsWith(PngSignature) && TryMeasurePng(data, i, out var pngLength))
                return (i, pngLength, ".png");
            if (data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF && TryMeasureJpeg(data, i, out var jpegLength))
                return (i, jpegLength, ".jpg");
        }

        return (-1, 0, string.Empty);
    }

    /// <summary>Walks the PNG chunks (length, type, data, CRC) up to and including IEND.</summary>
    private static bool TryMeasurePng(byte[] data, int start, out int length)
    {
        length = 0;
        long position = start + PngSignature.Length;
        while (position + 12 <= data.Length)
        {
            var chunkLength = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan((int)position, 4));
            var type = Encoding.ASCII.GetString(data, (int)position + 4, 4);
            var next = position + 12 + chunkLength;
            if (next > data.Length)
                return false;
            position = next;
            if (type == "IEND")
            {
                length = (int)(position - start);
                return true;
            }
        }

        return false;
    }

    /// <summary>Skips the JPEG header segments by their lengths, then scans the coded data for the end marker.</summary>
    private static bool TryMeasureJpeg(byte[] data, int start, out int length)
    {
        length = 0;
        var position = start + 2;
        while (position + 4 <= data.Length)
        {
            if (data[position] != 0xFF)
                return false;
            var marker = data[position + 1];
            if (marker == 0xFF) { position++; continue; }
            if (marker == 0xD9)
            {
                length = position + 2 - start;
                return true;
            }

            var segmentLength = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(position + 2, 2));
            if (segmentLength < 2)
                return false;
            position += 2 + segmentLength;
            if (marker != 0xDA)
                continue;

            // Entropy-coded data: FF00 is a stuffed byte and FFD0-FFD7 are restart markers.
            while (position + 1 < data.Length)
            {
                if (data[position] == 0xFF && data[position + 1] != 0x00 && data[position + 1] is < 0xD0 or > 0xD7)
                    break;
                position++;
            }
        }

        return false;
    }
}
