using System;
using System.IO;
using System.Text;

namespace Brarodex.Tests
{
	// Small video files for the tests: an AVI file (RIFF 'AVI ' with its header list and one video
	// stream) that taglib reads as video, made as large as asked with a sparse JUNK chunk, since
	// the identification passes over films and episodes smaller than a real one.
	public static class Videos
	{
		public static string Avi (string dir, string name, long size)
		{
			const int width = 32, height = 24, frames = 25;
			byte[] main_header = Ints (40000, 0, 0, 0x10, frames, 0, 1, 0, width, height, 0, 0, 0, 0);
			MemoryStream stream_header = new MemoryStream ();
			BinaryWriter writer = new BinaryWriter (stream_header);
			writer.Write (Encoding.ASCII.GetBytes ("vidsDIB "));
			writer.Write (Ints (0, 0, 0, 1, 25, 0, frames, 0, -1, 0));
			foreach (short frame_edge in new short[] { 0, 0, width, height })
				writer.Write (frame_edge);
			byte[] format = Ints (40, width, height, 1 | (24 << 16), 0, width * height * 3, 0, 0, 0, 0);
			byte[] headers = Chunk ("LIST", "hdrl", Chunk ("avih", null, main_header),
				Chunk ("LIST", "strl", Chunk ("strh", null, stream_header.ToArray ()), Chunk ("strf", null, format)));
			byte[] movie = Chunk ("LIST", "movi");

			string path = Path.Combine (dir, name);
			long junk = Math.Max (0, size - 12 - headers.Length - movie.Length - 8);
			using (FileStream file = File.Create (path)) {
				BinaryWriter avi = new BinaryWriter (file);
				avi.Write (Encoding.ASCII.GetBytes ("RIFF"));
				avi.Write ((int) (4 + headers.Length + movie.Length + 8 + junk));
				avi.Write (Encoding.ASCII.GetBytes ("AVI "));
				avi.Write (headers);
				avi.Write (movie);
				avi.Write (Encoding.ASCII.GetBytes ("JUNK"));
				avi.Write ((int) junk);
				avi.Flush ();
				file.SetLength (file.Length + junk);
			}
			return path;
		}

		// A chunk: its id, size and data; a LIST's data starts with its type.
		static byte[] Chunk (string id, string list_type, params byte[][] parts)
		{
			MemoryStream data = new MemoryStream ();
			if (list_type != null)
				data.Write (Encoding.ASCII.GetBytes (list_type), 0, 4);
			foreach (byte[] part in parts)
				data.Write (part, 0, part.Length);
			MemoryStream chunk = new MemoryStream ();
			BinaryWriter writer = new BinaryWriter (chunk);
			writer.Write (Encoding.ASCII.GetBytes (id));
			writer.Write ((int) data.Length);
			writer.Write (data.ToArray ());
			return chunk.ToArray ();
		}

		static byte[] Ints (params int[] values)
		{
			MemoryStream data = new MemoryStream ();
			BinaryWriter writer = new BinaryWriter (data);
			foreach (int value in values)
				writer.Write (value);
			return data.ToArray ();
		}
	}
}
