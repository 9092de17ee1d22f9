namespace InRef.Services;
using System;
using System.IO;
using System.Runtime.InteropServices;


/// <summary>
/// Lightweight TGA decoder for textured-asset previews. Produces BGRA (WPF pixel-byte order) at native size.
/// </summary>
public static class TgaDecode
{
	/// <summary>Reads the image size from the 18-byte header without decoding pixels.</summary>
	public static (int Width, int Height) ReadSize(Stream s)
	{
		Span<byte> header = stackalloc byte[18];
		ReadExactly(s, header);
		int width = header[12] | header[13] << 8;
		int height = header[14] | header[15] << 8;
		if (width <= 0 || height <= 0) throw new InvalidDataException("The TGA image has no pixels.");
		return (width, height);
	}

	/// <summary>
	/// Decodes an uncompressed or run-length (types 2, 3, 10, 11) true-colour or grayscale TGA into
	/// top-left-origin BGRA rows of <paramref name="width"/> * 4 bytes.
	/// </summary>
	public static byte[] Decode(Stream s, out int width, out int height)
	{
		Span<byte> header = stackalloc byte[18];
		ReadExactly(s, header);
		int imageType = header[2];
		if (imageType is not (2 or 3 or 10 or 11))
			throw new NotSupportedException($"TGA image type {imageType} is not supported.");
		bool rle = imageType >= 10;
		var hdr = new DecodeHeaderInfo
		{
			isGrayscale = imageType is 3 or 11,
			pixelSize = header[16] / 8,
			width = header[12] | header[13] << 8,
			height = header[14] | header[15] << 8,
			// Descriptor bit 4 puts column 0 on the right, bit 5 puts row 0 at the top.
			originRight = (header[17] & 0x10) != 0,
			originTop = (header[17] & 0x20) != 0,
		};
		if (hdr.width <= 0 || hdr.height <= 0) throw new InvalidDataException("The TGA image has no pixels.");
		if (hdr.isGrayscale ? hdr.pixelSize is not (1 or 2) : hdr.pixelSize is not (3 or 4))
			throw new NotSupportedException($"TGA images of {header[16]} bits per pixel are not supported.");
		// The image ID and any colour map precede the pixels; true-colour and grayscale images
		// don't use the map.
		int colorMapBytes = header[1] == 1 ? (header[5] | header[6] << 8) * ((header[7] + 7) / 8) : 0;
		Span<byte> skip = new byte[header[0] + colorMapBytes];
		ReadExactly(s, skip);
		hdr.stride = checked(hdr.width * 4);
		hdr.pixels = new byte[checked(hdr.stride * hdr.height)];
		var reader = new DecodeReader { stream = s };
		Span<byte> value = stackalloc byte[4];
		long total = (long)hdr.width * hdr.height;
		Span<byte> packet = stackalloc byte[1];
		for (long written = 0; written < total;)
		{
			// A raw image is one long raw run; an RLE packet header holds a repeat flag and a
			// count of 1 to 128.
			int count = 1;
			bool repeat = false;
			if (rle)
			{
				ReadExactly(s, packet);
				count = (packet[0] & 0x7F) + 1;
				repeat = (packet[0] & 0x80) != 0;
				if (written + count > total) throw new InvalidDataException("A TGA run-length packet runs past the image.");
			}
			byte b = 0, g = 0, r = 0, a = 0;
			for (int k = 0; k < count; k++)
			{
				if (k == 0 || !repeat) ReadPixel(value, out b, out g, out r, out a, ref reader, ref hdr);
				WritePixel(b, g, r, a, ref hdr);
			}
			written += count;
		}
		width = hdr.width;
		height = hdr.height;
		return hdr.pixels;
	}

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
