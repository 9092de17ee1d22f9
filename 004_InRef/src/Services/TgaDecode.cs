namespace InRef.Services;
using System;
using System.IO;
using System.Runtime.InteropServices;


/// <summary>
/// Lightweight TGA decoder for textured-asset previews. Produces BGRA (WPF pixel-byte order) at native size.
/// </summary>
public static class TgaDecode
{
	/// <summary>
	/// Fills the whole buffer or throws; a single Stream.Read may return fewer bytes than asked, so
	/// it loops until the span is full.
	/// </summary>
	private static void ReadExactly(Stream s, Span<byte> buffer)
	{
		int off = 0;
		while (off < buffer.Length)
		{
			int n = s.Read(buffer.Slice(off));
			// A zero-byte read means the stream ended before the pixel was complete.
			if (n <= 0) throw new EndOfStreamException("Unexpected EOF.");
			off += n;
		}
	}
	/// <summary>
	/// Read one TGA pixel (pixelSize bytes) starting at reader.Position; returns BGRA + advances position.
	/// </summary>
	private static void ReadPixel(
			Span<byte> value,
			out byte b, out byte g, out byte r, out byte a,
			ref DecodeReader reader,
			ref DecodeHeaderInfo hdr)
	{
		ReadExactly(reader.stream, value[..hdr.pixelSize]);
		if (hdr.isGrayscale)
		{
			// Grayscale copies the one stored value into all three colour channels; a two-byte
			// grayscale pixel carries alpha in its second byte.
			b = g = r = value[0];
			a = hdr.pixelSize == 2 ? value[1] : (byte)255;
		}
		else
		{
			b = value[0]; g = value[1]; r = value[2];
			// Three-byte pixels have no alpha, so they are written fully opaque.
			a = hdr.pixelSize == 4 ? value[3] : (byte)255;
		}
	}
	/// <summary>Write one BGRA pixel into target and advance decoder cursor.</summary>
	private static void WritePixel(
			byte b, byte g, byte r, byte a,
			ref DecodeHeaderInfo target)
	{
		int dstX = target.originRight ? target.width - 1 - target.x : target.x;
		// Bottom-origin images store their last row first, so y counts up from the bottom of the
		// buffer.
		int dstYRow = target.originTop ? target.y : (target.height - 1 - target.y);
		int dstIdx = checked(dstYRow * target.stride + dstX * 4);
		target.pixels[dstIdx] = b;
		target.pixels[dstIdx + 1] = g;
		target.pixels[dstIdx + 2] = r;
		target.pixels[dstIdx + 3] = a;
		// Rows wrap after width pixels; the cursor then moves to the next stored row.
		if (++target.x >= target.width)
		{
			target.x = 0;
			target.y++;
		}
	}
	/// <summary>Pixel reader state, passed as ref through both format loops.</summary>
	[StructLayout(LayoutKind.Auto)]
	private struct DecodeReader
	{
		public Stream stream;
	}
	/// <summary>Parsed TGA header fields plus decoder cursor and destination state; passed by ref through both format paths.</summary>
	[StructLayout(LayoutKind.Auto)]
	private struct DecodeHeaderInfo
	{
		public int pixelSize;
		public bool isGrayscale;
		public bool originRight;
		public int width;
		public int x;
		public bool originTop;
		public int y;
		public int height;
		public int stride;
		public byte[] pixels;
	}

}
