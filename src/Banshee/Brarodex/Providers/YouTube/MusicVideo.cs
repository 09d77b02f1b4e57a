/*
 * Holds one video entry scraped from a YouTube disco HTML list item and cleans up values as the
 * extractor assigns them.
 */
using System;
using ObvaTo.WebContentExtractor;
using System.Text.RegularExpressions;

namespace Banshee.Brarodex.Providers.YouTube
{
    public class MusicVideo
    {
        protected internal string _title;

        protected internal string _id;

        [XPathAttribute("span[@class='hand']/text()")]
        public string title
        {
            get
            {
                return _title;
            }
            set
            {
                // Surrounding whitespace from the span text is dropped.
                _title = value.Trim();
            }
        }

        [XPathAttribute("span[@class='hand']/@onclick")]
        public string id 
        { 
            get
            { 
                return _id; 
            }
            set
            {
                // Takes the second, quoted argument of the clickedAddIcon call in the onclick
                // text; for example, "clickedAddIcon(this, 'abc')" gives "abc". Text without that
                // call leaves _id as an empty string.
                GroupCollection groups = Regex.Match(value, @"clickedAddIcon\(.*?, '(.*?)'").Groups;
                _id = (groups.Count > 1) ? groups[1].Value : "";
            }
        }
    }
}
