/*
 * Reads a YouTube watch page. The "t" token comes from the SWF_ARGS script and the fmt_url_map
 * entries become streams. stream_url joins the token with the "id" entry of inputArgs into a
 * get_video address.
 */
using System;
using System.Web;
using HttpUtility = System.Net.WebUtility; // Hyena.dll also defines a System.Web.HttpUtility
using System.Text.RegularExpressions;

using ObvaTo.WebContentExtractor;

namespace Banshee.Brarodex.Providers.YouTube
{
    // The information will be here as javascript code (to simplify parsing use Mozilla and Firebug for example)
    [SourceURLAttribute("http://www.youtube.com/watch?v=@@id@@", SourceDocFormat.HTML)]
    public class VideoDetails : Extractable
	{
		protected StringDict inputArgs;

		[XPathAttribute("//script[contains(text(), 'SWF_ARGS')]/text()")]
		string tparam
		{
			set
			{
				var matches = Regex.Match(value, "\"t\": \"([^\"]+)\"");
				// When the token is not found it is stored as an empty string, and stream_url then
				// returns an empty string.
				this._tparam = matches.Groups.Count > 1 ? matches.Groups[1].Value : "";
			}
		}
		string _tparam;

		public string stream_url
		{
			get	{
				string video_id = string.Empty;
				inputArgs.TryGetValue("id", out video_id);
				// Both the id and the token must be present; otherwise an empty string is returned
				// instead of a partial URL.
				if (string.IsNullOrEmpty(video_id) || string.IsNullOrEmpty(this._tparam))
				{
					return string.Empty;
				}

				return string.Format("http://www.youtube.com/get_video?video_id={0}&t={1}", video_id, this._tparam);
			}
		}

		[XPathAttribute("//script[contains(text(), 'fmt_url_map')]/text()")]
		string fmtmap
		{
			set
			{
				// matching the map for substituting the var within brackets
				var matches = Regex.Match(value, @"fmt_url_map=([^\&]+)\&");
				string url_map = matches.Groups.Count > 1 ? matches.Groups[1].Value : "";
				url_map = HttpUtility.UrlDecode(url_map);
				// Without a map the video keeps no streams.
				if (url_map == "")
					return;

				string[] smaps = url_map.Split(",".ToCharArray());
				streams = new VideoStream[smaps.Length];
				for(int i=0; i < streams.Length; i++)
				{
					string[] emaps = smaps[i].Split("|".ToCharArray());
					VideoStream stream = new VideoStream();
					stream.format_code = int.Parse(emaps[0]);
					stream.url = emaps[1];

					streams[i] = stream;
				}
			}
		}

		public VideoStream[] streams;

		public VideoDetails()
		{
			// Starts with an empty array so a page without a map yields zero streams rather than
			// null.
			streams = new VideoStream[0];
        }
    }

	public class VideoStream
	{
		public int format_code;
		public string url;
   }
}
