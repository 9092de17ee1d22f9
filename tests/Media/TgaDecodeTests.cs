using InRef.Services;
using Xunit;

namespace InRef.Tests.Media;

public sealed class TgaDecodeTests
{
    private static byte[] Tga(byte imageType, int width, int height, byte bitsPerPixel, byte descriptor, params byte[] pixels)
    {
        var header = new byte[18];
        header[2] = imageType;
        header[12] = (byte)width;
        header[13] = (byte)(width >> 8);
        header[14] = (byte)height;
        header[15] = (byte)(height >> 8);
        header[16] = bitsPerPixel;
        header[17] = descriptor;
        return [.. header, .. pixels];
    }

    private static byte[] Decode(byte[] file, out int width, out int height) =>
        TgaDecode.Decode(new MemoryStream(file), out width, out height);

    [Fact]
    public void Bottom_origin_true_colour_decodes_to_top_down_opaque_bgra()
    {
        // Stored bottom row first: red, green; then the top row: blue, white.
        byte[] file = Tga(2, 2, 2, 24, 0, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255);

        Assert.Equal((2, 2), TgaDecode.ReadSize(new MemoryStream(file)));
        byte[] bgra = Decode(file, out int width, out int height);

        Assert.Equal((2, 2), (width, height));
        Assert.Equal(new byte[] { 255, 0, 0, 255, 255, 255, 255, 255, 0, 0, 255, 255, 0, 255, 0, 255 }, bgra);
    }

    [Fact]
    public void Run_length_grayscale_expands_runs_and_raw_packets_with_right_origin()
    {
        // Top-left origin with bit 4 set: columns are stored right to left. One repeated
        // packet of two pixels (value 10), then a raw packet of one pixel (value 200).
        byte[] file = Tga(11, 3, 1, 8, 0x30, 0x81, 10, 0x00, 200);

        byte[] bgra = Decode(file, out _, out _);

        Assert.Equal(new byte[] { 200, 200, 200, 255, 10, 10, 10, 255, 10, 10, 10, 255 }, bgra);
    }

    [Fact]
    public void Malformed_files_are_rejected()
    {
        // A run of three pixels in a two-pixel image.
        Assert.Throws<InvalidDataException>(() => Decode(Tga(11, 2, 1, 8, 0, 0x82, 7), out _, out _));
        // Colour-mapped and 16-bit true-colour images are not decoded.
        Assert.Throws<NotSupportedException>(() => Decode(Tga(1, 1, 1, 8, 0, 0), out _, out _));
        Assert.Throws<NotSupportedException>(() => Decode(Tga(2, 1, 1, 16, 0, 0, 0), out _, out _));
        // Pixel data that ends early.
        Assert.Throws<EndOfStreamException>(() => Decode(Tga(2, 2, 1, 24, 0, 1, 2, 3), out _, out _));
        Assert.Throws<InvalidDataException>(() => TgaDecode.ReadSize(new MemoryStream(Tga(2, 0, 4, 24, 0))));
    }
}
