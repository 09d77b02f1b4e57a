using System;
using System.IO;
using System.Text;

namespace Brarodex.Tests
{
	// Small media files for the tests: silent PCM WAV files with their tags set through taglib.
	public static class Media
	{
		public static string Wav (string dir, string name, int seconds, string title, string artist, string album = null, string genre = null)
		{
			string path = Path.Combine (dir, name);
			int rate = 8000;
			int data_size = rate * seconds;
			using (BinaryWriter writer = new BinaryWriter (File.Create (path))) {
				writer.Write (Encoding.ASCII.GetBytes ("RIFF"));
				writer.Write (36 + data_size);
				writer.Write (Encoding.ASCII.GetBytes ("WAVEfmt "));
				writer.Write (16);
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
				file.Tag.Genres = genre == null ? new string [0] : new string[] { genre };
				file.Save ();
			}
			return path;
		}
	}
}
