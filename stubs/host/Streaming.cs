// Stand-in for the host framework's tag reader (Banshee.Streaming.StreamTagger): a track's file
// read by taglib-sharp.
using Hyena;

namespace Banshee.Streaming
{
	public static class StreamTagger
	{
		public static TagLib.File ProcessUri (SafeUri uri)
		{
			return TagLib.File.Create (uri.LocalPath);
		}
	}
}
