// Part of the web services stand-in (see Server.cs): the binary answers made in code, so the data
// set ships no binary file. Poster, backdrop and banner images are plain PNG pictures of one
// colour.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace WebServices
{
	public static class Media
	{
		// GET /images/.../NAME-WxH.png and /banners/.../NAME-WxH.png (any host): a W by H picture,
		// its colour taken from the address without the size, so every size of one poster matches.
		public static Reply Image (Request request)
		{
			Match size = Regex.Match (request.Path, @"^(.*)-(\d{1,4})x(\d{1,4})\.png$");
			if (!size.Success)
				return null;
			int width = int.Parse (size.Groups[2].Value);
			int height = int.Parse (size.Groups[3].Value);
			if (width < 1 || height < 1 || width > 2000 || height > 2000)
				return null;
			uint hash = 2166136261;
			foreach (char c in size.Groups[1].Value)
				hash = (hash ^ c) * 16777619;
			return Reply.Bytes ("image/png", Png (width, height, (byte) (hash >> 16), (byte) (hash >> 8), (byte) hash));
		}

		// A PNG picture of one colour (8-bit RGB, one deflated IDAT chunk).
		public static byte[] Png (int width, int height, byte red, byte green, byte blue)
		{
			byte[] row = new byte[1 + width * 3];
			for (int x = 0; x < width; x++) {
				row[1 + x * 3] = red;
				row[2 + x * 3] = green;
				row[3 + x * 3] = blue;
			}

			MemoryStream zlib = new MemoryStream ();
			zlib.WriteByte (0x78);
			zlib.WriteByte (0x9c);
			uint s1 = 1, s2 = 0;
			using (DeflateStream deflate = new DeflateStream (zlib, CompressionMode.Compress, true)) {
				for (int y = 0; y < height; y++) {
					deflate.Write (row, 0, row.Length);
					foreach (byte b in row) {
						s1 = (s1 + b) % 65521;
						s2 = (s2 + s1) % 65521;
					}
				}
			}
			WriteUInt (zlib, (s2 << 16) | s1);

			MemoryStream png = new MemoryStream ();
			png.Write (new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			MemoryStream header = new MemoryStream ();
			WriteUInt (header, (uint) width);
			WriteUInt (header, (uint) height);
			header.Write (new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
			WriteChunk (png, "IHDR", header.ToArray ());
			WriteChunk (png, "IDAT", zlib.ToArray ());
			WriteChunk (png, "IEND", new byte[0]);
			return png.ToArray ();
		}

		static void WriteChunk (Stream stream, string type, byte[] data)
		{
			byte[] name = Encoding.ASCII.GetBytes (type);
			WriteUInt (stream, (uint) data.Length);
			stream.Write (name, 0, 4);
			stream.Write (data, 0, data.Length);
			uint crc = 0xffffffff;
			foreach (byte[] part in new byte[][] { name, data }) {
				foreach (byte b in part) {
					crc ^= b;
					for (int k = 0; k < 8; k++)
						crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
				}
			}
			WriteUInt (stream, crc ^ 0xffffffff);
		}

		static void WriteUInt (Stream stream, uint value)
		{
			stream.Write (new byte[] { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value }, 0, 4);
		}
	}
}
