using System;
using System.Buffers.Binary;
using System.Linq;
using System.Numerics;
using System.IO;
using System.IO.Compression;

namespace Fenrefen.Cli.Services;

/// <summary>
/// Writes a PNG by hand: every row is stored with the "Sub" filter and the rows are deflated through a zlib
/// stream into a single IDAT chunk.
/// </summary>
internal static class PngEncoder
{
	private static readonly uint[] CrcTable = BuildCrcTable();

	/// <summary>
	/// The picture as PNG: <paramref name="pixels"/> is rows top to bottom, three or four bytes a pixel.
	/// </summary>
	public static byte[] Encode(int width, int height, ReadOnlySpan<byte> pixels, bool hasAlpha)
	{
		var bytesPerPixel = hasAlpha ? 4 : 3;
		// Three bytes a pixel without alpha, four with. For example, 2 by 2 RGB needs exactly 12
		// bytes.
		if (width <= 0 || height <= 0 || pixels.Length != width * height * bytesPerPixel)
		{
			throw new ArgumentException("The pixels don't match the size.", nameof(pixels));
		}

		// Every row leads with filter byte 1 ("Sub"): each byte past the first pixel is stored as its difference,
		// mod 256, from the same channel of the pixel to its left.
		var filtered = new byte[(width * bytesPerPixel + 1) * height];
		for (var y = 0; y < height; y++)
		{
			var row = pixels.Slice(y * width * bytesPerPixel, width * bytesPerPixel);
			// Filtered rows are one byte longer than pixel rows, for the filter byte. Two RGB
			// pixels give 7 bytes a row.
			var target = y * (width * bytesPerPixel + 1);
			filtered[target] = 1;
			for (var x = 0; x < row.Length; x++)
			{
				// The first pixel's bytes subtract 0 and are stored unchanged. The difference
				// wraps, so 10 after 200 is stored as 66.
				filtered[target + 1 + x] = unchecked((byte)(row[x] - (x >= bytesPerPixel ? row[x - bytesPerPixel] : 0)));
			}
		}

		using var deflated = new MemoryStream();

		// The filtered rows go through zlib into one buffer, which becomes the IDAT chunk.
		using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
		{
			// Disposing the zlib stream at the end of this block writes the final block and
			// checksum. leaveOpen keeps the buffer readable for ToArray afterwards.
			zlib.Write(filtered);
		}

		using var png = new MemoryStream();
		// The fixed eight-byte PNG signature.
		png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

		var ihdr = new byte[13];
		BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
		BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
		// Bit depth is 8 per channel. Bytes 10 to 12 stay 0, for deflate compression, standard
		// filtering and no interlace.
		ihdr[8] = 8;
		// Colour type 6 is RGBA and 2 is RGB, matching bytesPerPixel above.
		ihdr[9] = (byte)(hasAlpha ? 6 : 2);
		// IHDR must come first and IEND last.
		Chunk(png, "IHDR", ihdr);
		Chunk(png, "IDAT", deflated.ToArray());
		Chunk(png, "IEND", Array.Empty<byte>());

		return png.ToArray();
	}

	private static void Chunk(Stream png, string type, byte[] data)
	{
		Span<byte> length = stackalloc byte[4];
		// The length counts only the data, not the type or the checksum.
		BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
		png.Write(length);
		var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
		png.Write(typeBytes);
		png.Write(data);

		// The CRC covers the type and data but not the length. It starts at all ones and is
		// inverted at the end, as PNG requires.
		var checksum = Crc32(Crc32(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF;
		Span<byte> checksumBytes = stackalloc byte[4];
		BinaryPrimitives.WriteUInt32BigEndian(checksumBytes, checksum);
		png.Write(checksumBytes);
	}

	private static uint[] BuildCrcTable()
	{
		var table = new uint[256];
		for (uint n = 0; n < 256; n++)
		{
			var c = n;
			for (var k = 0; k < 8; k++)
			{
				// The reflected CRC-32 polynomial, the one PNG and zlib use.
				c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			}
			table[n] = c;
		}
		return table;
	}

	private static uint Crc32(uint crc, ReadOnlySpan<byte> data)
	{
		foreach (var b in data)
		{
			crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
		}
		return crc;
	}

	/// <summary>
	/// A device-independent bitmap from the clipboard as PNG: a BITMAPINFOHEADER or a larger header, bottom-up or
	/// top-down, 24 or 32 bits a pixel, uncompressed or with bit-field masks. Anything else is refused, with the
	/// reason in <paramref name="problem"/>.
	/// </summary>
	public static byte[]? FromDib(ReadOnlySpan<byte> dib, out string? problem)
	{
		problem = null;
		// 40 bytes is the smallest header this reads, so every field read below is in range.
		if (dib.Length < 40)
		{
			problem = "the clipboard's bitmap is cut short";
			return null;
		}

		var headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
		var width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
		var signedHeight = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
		var bitsPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
		var compression = BinaryPrimitives.ReadInt32LittleEndian(dib[16..]);
		var colorsUsed = BinaryPrimitives.ReadInt32LittleEndian(dib[32..]);
		// A negative height marks rows stored top to bottom. Otherwise the bottom row comes first.
		var topDown = signedHeight < 0;
		var height = Math.Abs(signedHeight);
		// The 20,000 cap keeps the RGBA buffer within an int: 20,000 × 20,000 × 4 is 1.6 billion
		// bytes.
		if (headerSize < 40 || width <= 0 || height <= 0 || width > 20_000 || height > 20_000)
		{
			problem = "the clipboard's bitmap has a size this can't read";
			return null;
		}

		if ((bitsPerPixel != 24 && bitsPerPixel != 32) || (compression != 0 && compression != 3))
		{
			problem = $"the clipboard's bitmap is {bitsPerPixel}-bit{(compression is 0 or 3 ? "" : ", compressed")}, which this can't read";
			return null;
		}

		// Bit-field masks follow a 40-byte header, or sit inside a larger one from offset 40; a header of 56 bytes
		// or more carries an alpha mask too.
		uint redMask = 0x00FF0000, greenMask = 0x0000FF00, blueMask = 0x000000FF, alphaMask = bitsPerPixel == 32 ? 0xFF000000u : 0;
		// A colour table of colorsUsed four-byte entries sits between the header and the pixels.
		var pixelsAt = headerSize + colorsUsed * 4;
		if (compression == 3)
		{
			var masks = headerSize >= 52 ? dib[40..] : dib[headerSize..];
			if (masks.Length < 12)
			{
				problem = "the clipboard's bitmap is cut short";
				return null;
			}
			redMask = BinaryPrimitives.ReadUInt32LittleEndian(masks);
			greenMask = BinaryPrimitives.ReadUInt32LittleEndian(masks[4..]);
			blueMask = BinaryPrimitives.ReadUInt32LittleEndian(masks[8..]);
			alphaMask = headerSize >= 56 ? BinaryPrimitives.ReadUInt32LittleEndian(dib[52..]) : 0;
			if (headerSize == 40)
			{
				// With a 40-byte header, the three masks take 12 bytes ahead of the pixels. Larger
				// headers hold them within headerSize.
				pixelsAt += 12;
			}
		}

		// Rows are padded to a multiple of 4 bytes: 3 pixels at 24 bits is 9 bytes, stored as 12.
		var rowBytes = (width * bitsPerPixel / 8 + 3) & ~3;
		if (dib.Length < pixelsAt + rowBytes * height)
		{
			problem = "the clipboard's bitmap is cut short";
			return null;
		}

		var bytesPerPixel = bitsPerPixel / 8;
		var rgba = new byte[width * height * 4];
		var anyAlpha = false;
		for (var y = 0; y < height; y++)
		{
			// Bottom-up bitmaps store the picture's last row first, so the source row is flipped.
			// Each row's padding is left out.
			var row = dib.Slice(pixelsAt + (topDown ? y : height - 1 - y) * rowBytes, width * bytesPerPixel);
			for (var x = 0; x < width; x++)
			{
				var pixel = row.Slice(x * bytesPerPixel, bytesPerPixel);
				// A 24-bit pixel is blue, green, red in memory. It reads as 0xRRGGBB, which fits
				// the default masks.
				var value = bytesPerPixel == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(pixel) : (uint)(pixel[0] | (pixel[1] << 8) | (pixel[2] << 16));
				var target = (y * width + x) * 4;
				rgba[target] = Channel(value, redMask);
				rgba[target + 1] = Channel(value, greenMask);
				rgba[target + 2] = Channel(value, blueMask);
				// Without an alpha mask, every pixel is fully opaque.
				rgba[target + 3] = alphaMask == 0 ? (byte)255 : Channel(value, alphaMask);
				if (alphaMask != 0 && rgba[target + 3] != 0)
				{
					anyAlpha = true;
				}
			}
		}

		// With no alpha at all, as when a 32-bit bitmap's fourth byte is padding, or with every pixel fully
		// opaque, the picture is written without an alpha channel.
		if (!anyAlpha || rgba.Where((_, i) => i % 4 == 3).All(a => a == 255))
		{
			var opaque = new byte[width * height * 3];
			for (int i = 0, j = 0; i < rgba.Length; i += 4, j += 3)
			{
				opaque[j] = rgba[i];
				opaque[j + 1] = rgba[i + 1];
				opaque[j + 2] = rgba[i + 2];
			}
			return Encode(width, height, opaque, hasAlpha: false);
		}

		return Encode(width, height, rgba, hasAlpha: true);
	}

	private static byte Channel(uint value, uint mask)
	{
		// An absent mask gives 0 for that channel.
		if (mask == 0)
		{
			return 0;
		}
		var shift = BitOperations.TrailingZeroCount(mask);
		var width = BitOperations.PopCount(mask);
		var channel = (value & mask) >> shift;
		// Narrow channels are scaled to the full range, so a 5-bit 31 becomes 255 and 16 becomes
		// 131. Wider ones keep their top 8 bits.
		return width < 8 ? (byte)(channel * 255 / ((1 << width) - 1)) : (byte)(channel >> (width - 8));
	}
}
