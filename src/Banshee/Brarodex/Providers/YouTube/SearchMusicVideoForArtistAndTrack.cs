/*
 * Fetches a YouTube disco page for an artist and a track and picks out the one video whose title
 * matches the requested track. The page heading and the list items fill the private fields.
 * PostExtract then compares them with the "artist" and "track" values in the extractor's args and
 * fills the public video field.
 */
using System;
using ObvaTo.WebContentExtractor;

namespace Banshee.Brarodex.Providers.YouTube
{
    [SourceURLAttribute("http://www.youtube.com/disco?search_query=@@artist@@ @@track@@&aq=f&ajax=1", SourceDocFormat.HTMLDocFormat)]
    public class SearchMusicVideoForArtistAndTrack : ObvaTo.WebContentExtractor.Extractable
    {
        [XPathAttribute("//div[@class='watch-disco-album-videos']//h4/text()")]
        private string artist;
        [XPathAttribute("//li[contains(@id, 'watch-disco-artist-videos')]")]
        private MusicVideo[] videos;

        public MusicVideo video;

        void PostExtract(Extractor extractor)
        {
            // video is reset to an empty id and title first, so it is never null after this runs,
            // even when nothing matches.
            video = new MusicVideo();
            video._id = "";
            video._title = "";
            // A page without an artist heading found no artist.
            if (this.artist == null)
                return;
            // The heading prefix is removed and the result is lowercased, so "YouTube Mix for Foo"
            // becomes "foo" before the case-insensitive comparison with the requested artist.
            string artist_cleaned = this.artist.Replace("YouTube Mix for ", "").ToLower();
            string artist_from_search;
            String track_from_search;

            extractor.args.TryGetValue("artist", out artist_from_search);

            // Videos are searched only when the page's artist equals the requested artist;
            // otherwise the empty result stands.
            if (artist_from_search != null && artist_cleaned == artist_from_search.ToLower())
            {
                extractor.args.TryGetValue("track", out track_from_search);
                if (track_from_search != null)
                {
                    track_from_search = track_from_search.ToLower();
                }
                // The first video whose lowercased title equals the lowercased track wins. When no
                // track argument was given, the comparison is with null and nothing matches.
                foreach (MusicVideo v in this.videos)
                {
                    if (v.title.ToLower() == track_from_search)
                    {
                        video._id = v.id;
                        video._title = v.title;
                        break;
                    }
                }
            }
        }
    }
}
