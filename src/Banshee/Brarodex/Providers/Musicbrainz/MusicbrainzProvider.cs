/*
 * Maps MusicBrainz web-service XML onto plain objects. Each Extractable class pairs a SourceURL
 * template with XPath-tagged fields. One query lists releases by album title and artist, and
 * another lists the tracks of one release by its id.
 */
using ObvaTo.WebContentExtractor;

namespace Banshee.Brarodex.Providers.Musicbrainz {
	[SourceURL("http://musicbrainz.org/ws/1/release/?type=xml&title=@@album@@&artist=@@artist@@")]
	public class AlbumsByArtistOrTitle : Extractable
	{
        [XPath("//_:release")]
        public Album[] albums;
    }
    
    public class Album
    {
    	[XPath("@id")]
        public string id;
    	
    	[XPath("_:title/text()")]
        public string title;
        
        [XPath("_:asin/text()")]
        public string amazon_id;
        
        [XPath("_:artist")]
        public Artist artist;
        
        [XPath("_:track-list/@count")]
        public int total_tracks;
    }
    
    public class Artist
    {
    	[XPath("@id")]
        public string id;
        
    	[XPath("_:name/text()")]
        public string name;
    }
    
    [SourceURL("http://musicbrainz.org/ws/1/release/@@album_id@@?type=xml&inc=tracks")]
	public class AlbumTracks : Extractable
	{
        [XPath("//_:track")]
        public Track[] tracks;
    }
    
    public class Track
    {
    	[XPath("@id")]
        public string id;
    	
    	[XPath("_:title/text()")]
        public string title;
        
        [XPath("_:duration/text()")]
        public int duration;
    }
}
