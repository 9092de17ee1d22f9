using System.Buffers.Binary;

namespace InRef.Services.AssetLibrary;

public static partial class LocalAssetMaterialFile
{
    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Reads a material PNG's size from its IHDR header without decoding pixels. The map must be a
    /// square, non-interlaced 8- or 16-bit grayscale, grayscale-alpha, RGB or RGBA image of
    /// 1-8192 pixels.
    /// </summary>
    internal static int ReadPngResolution(Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!stream.CanSeek || stream.Length < 33)
            throw new InvalidDataException("A material PNG has a truncated header or cannot be inspected.");

        Span<byte> header = stackalloc byte[33];
        stream.ReadExactly(header);
        // Signature, then the first chunk: length 13, type IHDR.
        if (!header[..8].SequenceEqual(PngSignature)
            || BinaryPrimitives.ReadUInt32BigEndian(header[8..12]) != 13
            || !header[12..16].SequenceEqual("IHDR"u8))
        {
            throw new InvalidDataException("A material map is not a valid PNG.");
        }

        uint width = BinaryPrimitives.ReadUInt32BigEndian(header[16..20]);
        uint height = BinaryPrimitives.ReadUInt32BigEndian(header[20..24]);
        byte bitDepth = header[24];
        byte colorType = header[25];
        byte interlace = header[28];
        if (bitDepth is not (8 or 16) || colorType is not (0 or 2 or 4 or 6) || interlace != 0)
        {
            throw new InvalidDataException("Material PNGs require non-interlaced 8- or 16-bit grayscale, RGB or RGBA pixels, without a palette.");
        }
        if (width == 0 || width > MaximumResolution || width != height)
        {
            throw new InvalidDataException("Material PNGs must be supported square images of 1-8192 pixels.");
        }
        return (int)width;
    }
}
