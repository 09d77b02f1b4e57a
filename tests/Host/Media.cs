/*
 * Writes the media files the tests import, by hand, byte by byte, in the RIFF layout shared by WAV
 * and AVI. Wav writes the header and data and then lets taglib add the tags. Avi builds the nested
 * header chunks in memory with Chunk and List, then writes them under one RIFF header and pads the
 * file to the asked size.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Brarodex.Tests
{
	// Small media files for the tests: silent PCM WAV files with their tags set through taglib, and
	// AVI files of a given length and picture (headers and no frames), made as large as asked with
	// a sparse JUNK chunk, since the identification passes over films smaller than a real one.
	public static class Media
	{
		public static string Wav (string dir, string name, int seconds, string title, string artist, string album = null, string genre = null)
		{
			string path = Path.Combine (dir, name);
			int rate = 8000;
			// The file has 8000 one-byte mono samples per second, so a 60-second file has 480000
			// data bytes.
			int data_size = rate * seconds;
			using (BinaryWriter writer = new BinaryWriter (File.Create (path))) {
				writer.Write (Encoding.ASCII.GetBytes ("RIFF"));
				// The RIFF size counts everything after this field: WAVE (4 bytes), the fmt chunk
				// (24) and the data header (8) make up the 36.
				writer.Write (36 + data_size);
				writer.Write (Encoding.ASCII.GetBytes ("WAVEfmt "));
				writer.Write (16);
				// PCM format with one channel, 8000 samples and 8000 bytes per second, and 1-byte
				// blocks of 8 bits.
				writer.Write ((short) 1);
				writer.Write ((short) 1);
				writer.Write (rate);
				writer.Write (rate);
				writer.Write ((short) 1);
				writer.Write ((short) 8);
				writer.Write (Encoding.ASCII.GetBytes ("data"));
				writer.Write (data_size);
				writer.Write (new byte[data_size]);
			}
			using (TagLib.File file = TagLib.File.Create (path)) {
				file.Tag.Title = title;
				file.Tag.Performers = new string[] { artist };
				file.Tag.Album = album;
				// A null genre gives an empty genre list.
				file.Tag.Genres = genre == null ? new string [0] : new string[] { genre };
				file.Save ();
			}
			return path;
		}

		public static string Avi (string dir, string name, int seconds, int width, int height, long size = 0)
		{
			string path = Path.Combine (dir, name);
			int fps = 25;
			using (MemoryStream strl = new MemoryStream ())
			using (BinaryWriter w = new BinaryWriter (strl)) {
				w.Write (Encoding.ASCII.GetBytes ("strh"));
				w.Write (56);
				w.Write (Encoding.ASCII.GetBytes ("vidsMJPG"));
				// Stream header: scale 1 and rate fps give fps frames per second, and the length
				// is seconds * fps frames, for example 250 frames for 10 seconds at 25.
				w.Write (new int [] { 0, 0, 0, 1, fps, 0, seconds * fps, 0, -1, 0 }.SelectMany (BitConverter.GetBytes).ToArray ());
				w.Write (new short [] { 0, 0, (short) width, (short) height }.SelectMany (BitConverter.GetBytes).ToArray ());
				w.Write (Encoding.ASCII.GetBytes ("strf"));
				w.Write (40);
				// A 40-byte bitmap header: its size, width, height, one plane, 24 bits, MJPG
				// compression, then five zeroed fields.
				w.Write (new int [] { 40, width, height }.SelectMany (BitConverter.GetBytes).ToArray ());
				w.Write ((short) 1);
				w.Write ((short) 24);
				w.Write (Encoding.ASCII.GetBytes ("MJPG"));
				w.Write (new byte [20]);
				// Main header: 1000000 / 25 = 40000 microseconds per frame, the same frame count,
				// one stream and the picture size.
				byte [] avih = new int [] { 1000000 / fps, 0, 0, 0, seconds * fps, 0, 1, 0, width, height, 0, 0, 0, 0 }
					.SelectMany (BitConverter.GetBytes).ToArray ();
				byte [] hdrl = Chunk ("avih", avih).Concat (List ("strl", strl.ToArray ())).ToArray ();
				byte [] avi = Encoding.ASCII.GetBytes ("AVI ").Concat (List ("hdrl", hdrl)).Concat (List ("movi", new byte [0])).ToArray ();
				// The RIFF header and the JUNK header take 8 bytes each. For example, a size of 0
				// or anything below the headers gives no junk.
				long junk = Math.Max (0, size - 8 - avi.Length - 8);
				using (FileStream file = File.Create (path)) {
					BinaryWriter writer = new BinaryWriter (file);
					writer.Write (Encoding.ASCII.GetBytes ("RIFF"));
					writer.Write ((int) (avi.Length + 8 + junk));
					writer.Write (avi);
					writer.Write (Encoding.ASCII.GetBytes ("JUNK"));
					writer.Write ((int) junk);
					writer.Flush ();
					// The JUNK data is never written. Extending the file's length supplies those
					// bytes.
					file.SetLength (file.Length + junk);
				}
			}
			return path;
		}

		static byte [] Chunk (string id, byte [] data)
		{
			// A chunk is its four-letter id, a 32-bit length and then the data.
			return Encoding.ASCII.GetBytes (id).Concat (BitConverter.GetBytes (data.Length)).Concat (data).ToArray ();
		}

		static byte [] List (string type, byte [] data)
		{
			// A LIST chunk's data begins with its own four-letter type.
			return Chunk ("LIST", Encoding.ASCII.GetBytes (type).Concat (data).ToArray ());
		}
	}
}
