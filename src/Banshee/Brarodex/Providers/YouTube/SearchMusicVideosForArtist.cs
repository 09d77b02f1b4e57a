/*
 * Maps a YouTube disco page for one artist to all of its list-item videos plus the artist name
 * from the page heading.
 */
using System;
using ObvaTo.WebContentExtractor;

namespace Banshee.Brarodex.Providers.YouTube
{
    [SourceURLAttribute("http://www.youtube.com/disco?search_query=@@artist@@&aq=f&ajax=1", SourceDocFormat.HTMLDocFormat)]
    public class SearchMusicVideosForArtist : ObvaTo.WebContentExtractor.Extractable
    {
        private string _artist;  

        [XPathAttribute("//li[contains(@id, 'watch-disco-artist-videos')]")]
        public MusicVideo[] videos;

        [XPathAttribute("//div[@class='watch-disco-album-videos']//h4/text()")]
        public string artist
        {
            get
            {
                return _artist;
            }
            set
            {
                // Only the prefix is removed; unlike the artist-and-track search, the case is
                // kept.
                _artist = value.Replace("YouTube Mix for ", "");
            }
        }
    }
}
