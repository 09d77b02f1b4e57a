/*
 * Maps a YouTube movie listing page for one category and page number to movie entries with title,
 * thumbnail, description and video id. It also reads the current and last page numbers from the
 * pager.
 */
using System;
using System.Text.RegularExpressions;
using ObvaTo.WebContentExtractor;

namespace Banshee.Brarodex.Providers.YouTube
{
    [SourceURLAttribute("http://www.youtube.com/movies?hl=en-GB&b=@@category@@&p=@@page@@", SourceDocFormat.HTML)]
    public class MoviesInCategory : Extractable
	{
		[XPathAttribute("//div[starts-with(@class, 'movie-entry')]")]
		public Movie[] movies;

		// paging information
		[XPathAttribute("//div[@class='yt-uix-pager']")]
		public PageInfo page_info;
	}

	public class Movie
	{
		string _id;
        [XPathAttribute("div[@class='yt-uix-hovercard-content']/strong[@class='hovercard-title']/text()")]
		public string title;
		[XPathAttribute(".//img[contains(@class, 'vimgTrailer')]/@src")]
		public string thumbnail;
		[XPathAttribute("div[@class='yt-uix-hovercard-content']/p[@class='hovercard-description']/text()")]
		public string description;

		[XPathAttribute("div[@class='vTrailerEntry']/a/@href")]
		public string id
		{
			get {
				return _id;
			}

			set	{
				// Keeps what follows the last "v=", so "/watch?v=abc" gives "abc"; null stays
				// null.
				_id = value == null ? null : Regex.Replace(value, ".*v=(?<id>.*)", "${id}");
			}
		}
    }

	public class PageInfo
	{
		[XPathAttribute("//button[contains(@class, 'yt-uix-pager-selected')]/text()")]
		public int page_current;

		/// <summary>
		/// The text of the last pager button is read as the page total.
		/// </summary>
		[XPathAttribute("//button[contains(@class, 'yt-uix-button')][last()]/text()")]
		public int page_total;
	}
}
