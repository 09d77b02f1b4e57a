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
			// Little-endian UTF-16, two bytes per char; null s throws ArgumentNullException.
			byte[] data = new UnicodeEncoding ().GetBytes (s);
			return Encoding.UTF8.GetString (data);
		}
	}
}
