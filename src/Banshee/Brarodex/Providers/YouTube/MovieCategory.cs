/*
 * Maps the movie category menu of a YouTube page to XPath-bound fields, each link giving a
 * category title and a numeric id.
 */
using System;
using System.Text.RegularExpressions;
using ObvaTo.WebContentExtractor;

namespace Banshee.Brarodex.Providers.YouTube
{
    [SourceURLAttribute("http://www.youtube.com/movies?hl=en-GB", SourceDocFormat.HTML)]
    public class MovieCategoryList : Extractable
	{
        [XPathAttribute("//div[@id='shmoovies-category-menu-container']//a")]
        public MovieCategory[] categories;
    }

	public class MovieCategory
	{
		string _id;
		[XPathAttribute("text()")]
		public string title;

		[XPathAttribute("@href")]
		public string id
		{
			get {
				return _id;
			}

			set {
				// Keeps only the digits after "b=", so "/movies?b=12&p=1" gives "12"; a value
				// without a match is stored unchanged.
				_id = Regex.Replace(value, ".*b=(?<id>[0-9]+).*", "${id}");
			}
		}

		public bool has_children
		{
			get {
				return false;
			}
		}
	}
}
