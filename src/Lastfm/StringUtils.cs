using System;
using System.Text;

namespace Lastfm
{
	public sealed class StringUtils
	{
		public StringUtils ()
		{
		}

		public static String StringToUTF8 (String s)
		{
			// The string's UTF-8 bytes, read back as UTF-8; null s throws ArgumentNullException.
			byte[] data = new UTF8Encoding ().GetBytes (s);
			return Encoding.UTF8.GetString (data);
		}
	}
}
