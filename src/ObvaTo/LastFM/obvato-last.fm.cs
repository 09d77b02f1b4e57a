/*
 * Looks up a music track on the Last.fm web service and writes what it finds back into the library
 * database. Search tries artist/title pairs taken from the file name split at '-', then from the
 * track's tags. It tries artist top albums and album track lists first, then a plain artist
 * search. Each request goes through GetXmlRequest, which caches parsed documents per URL under a
 * lock. A candidate is accepted only when GetRatio scores it above 900, and every accepted match
 * ends in SaveExtendedAlbum. That method updates the track, its album, the extended album info and
 * the album-genre links.
 */
using System;
using System.Xml ;
using System.Net ;
using System.IO;
using System.Collections.Generic ;
using System.Text.RegularExpressions ;
using System.Security.Cryptography.X509Certificates ;
using System.Web;
using HttpUtility = System.Net.WebUtility; // Hyena.dll also defines a System.Web.HttpUtility

using Mono.Unix ;

using Hyena;
using Hyena.Data.Sqlite ;

using Banshee.Base ;
using Banshee.MediaEngine ;
using Banshee.Sources ;
using Banshee.Gui ;
using Banshee.Widgets ;
using Banshee.ServiceStack ;
using Banshee.Collection.Database ;
using Banshee.Collection ;
using Banshee.Configuration ;
using Banshee.Configuration.Schema ;

namespace ObvaTo.LastFM
{
    /// <summary>
    /// LastFM is used to find information about songs (real music)
    /// Given an artist and title of a song, or alternatively an AlbumTrack
    /// or an ArtistAlbum (if we cannot discern the actual song) we can find
    /// things like the mbid of the artist or album and its year
    /// </summary>
    public class LastFMSource : IdentifierDataSource
    {
        /// <summary>
        /// A URL whose request once returned a non-empty body is not fetched again by this
        /// instance.
        /// </summary>
        public LastFMSource()
        {
            // This dictionary keeps the last results in memory so we do not
            // need to go to the result twice if we query
            // the database twice for different fields
            succesfull_searches = new Dictionary<string, XmlDocument> ();
        }
        /// <summary>
        /// Returns a similarity the code treats as per-mille, with 900 meaning 90%. Both strings
        /// are lowercased, each standalone word "the" is replaced by a space, and the Levenshtein
        /// ratio is multiplied by 1000 and truncated. When index is true and the score is below
        /// 900, strings of at least 9 characters where one contains the other (raw or cleaned)
        /// score 1000. For example, "abbey road" inside "abbey road remastered" scores 1000 on that
        /// pass.
        /// </summary>
        public int GetRatio(string search, string result, bool index)
        {
            string _search = Regex.Replace(search.ToLower(), "(\\s|^)(the)(\\s|$)", " ");
            string _result = Regex.Replace(result.ToLower(), "(\\s|^)(the)(\\s|$)", " ");

            int ratio = (int)(Levenshtein.Ratio(_result, _search)*1000) ;

            if (ratio < 900) // 90%
            {
                // this is a very ugly hack
                // do not get into this...
                if (index && result.Length >= 9 && search.Length >= 9 && // do not get into nonsense
                    (result.IndexOf(search) >= 0 ||
                     search.IndexOf(result) >= 0 ||
                     _result.IndexOf(_search) >= 0 ||
                     _search.IndexOf(_result) >= 0 ))
                    ratio = 1000 ;
            }
            return ratio ;
        }

        /// <summary>
        /// Keyed by the full request URL, and read and written only inside lock(this) in
        /// GetXmlRequest.
        /// </summary>
        protected Dictionary<string, XmlDocument> succesfull_searches ;

        /// <summary>
        /// Stops at the first strategy that saves a result. A file name with exactly one '-' is
        /// tried as artist-title, then as title-artist (trimmed), before the tagged artist and
        /// title. The same order then repeats with SearchArtist, whose halves are passed untrimmed.
        /// For example, "Queen - Bohemian Rhapsody" first tries artist "Queen" with track "Bohemian
        /// Rhapsody".
        /// </summary>
        public bool Search (DatabaseTrackInfo db_track)
        {
            string artist = db_track.ArtistName ;
            string album = db_track.AlbumTitle ;
            string track = db_track.TrackTitle ;
            string filename = System.IO.Path.GetFileNameWithoutExtension (db_track.Uri.AbsolutePath) ;

            string [] res = filename.Split ('-') ;
            if (res.Length == 2)
            {
                if (SearchArtistTrack (db_track, res[0].Trim (), res[1].Trim ()))
                    return true ;
                if (SearchArtistTrack (db_track, res[1].Trim (), res[0].Trim ()))
                    return true ;
            }
            if (SearchArtistTrack (db_track, artist, track) == true)
                return true ;
            if (res.Length == 2)
            {
                if (SearchArtist (db_track, res[0], res[1]) == true)
                    return true ;
                if (SearchArtist (db_track, res[1], res[0]) == true)
                    return true ;
            }
            if (SearchArtist (db_track, artist, track) == true)
                return true ;
            return false ;
        }

        /// <summary>
        /// Searches albums by title only, then requires both the artist and the album to score
        /// above 900. With a track name, the album's track list decides, and a miss keeps scanning.
        /// Without one, the first matching album is saved directly.
        /// </summary>
        public bool SearchArtistAlbum (DatabaseTrackInfo db_track, string artist, string album, string track)
        {
            if (artist == null || album == null)
                return false ;

            string xquery = string.Format ("http://ws.audioscrobbler.com/2.0/?method=album.search&album={0}&api_key=YOUR_LASTFM_API_KEY",
                    HttpUtility.UrlEncode (album )) ;

            XmlDocument xd = GetXmlRequest (xquery) ;
            if (xd != null)
            {
                XmlNodeList albums = xd.SelectNodes ("/lfm/results/albummatches/album") ;
                // The two passes cover the same nodes. The first uses pure edit-distance ratios,
                // and the second also accepts GetRatio's containment rule. This way candidates
                // that match by edit distance are tried before those that only match by
                // containment.
                for (int i = 0 ; i < 2 ; i++)
                {
                    foreach (XmlNode node in albums)
                    {
                        string found_artist = GetValue (node, "artist") ;
                        string found_album = GetValue (node, "name") ;

                        int ratio_artist = GetRatio (found_artist, artist, (i==1)) ;
                        int ratio_album = GetRatio (found_album, album, (i==1)) ;
                        if (ratio_artist > 900 && ratio_album > 900)
                        {
                            if (track != null)
                            {
                                // Even tho we have the album, we are looking for a specific track
                                if (SearchTrack (db_track, found_artist, found_album, track))
                                    return true ;
                            }
                            else
                            {
                                return SaveExtendedAlbum (db_track, found_artist, found_album, track, null, node, null) ;
                            }
                        }
                    }
                }
            }
            return false ;
        }

        public bool SearchArtistTrack (DatabaseTrackInfo db_track, string artist, string track)
        {
            if (artist == null || track == null)
                return false ;

            // This calls artist.gettopalbums with the artist name, then keeps the albums whose
            // artist is close enough.
            string xquery = string.Format ("http://ws.audioscrobbler.com/2.0/?method=artist.gettopalbums&artist={0}&api_key=YOUR_LASTFM_API_KEY",
                    HttpUtility.UrlEncode (artist)) ;

            XmlDocument xd = GetXmlRequest (xquery) ;
            if (xd != null)
            {
                XmlNodeList albums = xd.SelectNodes ("/lfm/topalbums/album") ;
                for (int i = 0 ; i < 2 ; i++)
                {
                    foreach (XmlNode node in albums)
                    {
                        // Top-album entries nest the artist name under an artist element, whereas
                        // album.search results hold it as direct text.
                        string found_artist = GetValue (node["artist"], "name") ;
                        string found_album = GetValue (node, "name") ;

                        int ratio_artist = GetRatio (found_artist, artist, (i==1)) ;
                        if (ratio_artist > 900)
                        {
                            if (SearchTrack (db_track, found_artist, found_album, track))
                                return true ;
                        }
                    }
                }
            }
            return false ;
        }

        /// <summary>
        /// Returns the inner text of the first child element with that name, or an empty string
        /// when there is none, so callers can compare or store the value without null checks.
        /// </summary>
        string GetValue (XmlNode xn, string value)
        {
            if (xn[value] != null)
            {
                return xn[value].InnerText ;
            }
            return "" ;
        }


        /// <summary>
        /// The first artist scoring above 900 is looked up with artist.getinfo and saved with no
        /// album node. Only the artist name, the given track title, the artist's tags and the
        /// artist's bio are written from it.
        /// </summary>
        public bool SearchArtist (DatabaseTrackInfo db_track, string artist, string track)
        {
            if (artist == null)
                return false ;

            string xquery = string.Format ("http://ws.audioscrobbler.com/2.0/?method=artist.search&artist={0}&api_key=YOUR_LASTFM_API_KEY",
                    HttpUtility.UrlEncode (artist)) ;

            XmlDocument xd = GetXmlRequest (xquery) ;
            if (xd != null)
            {
                XmlNodeList albums = xd.SelectNodes ("/lfm/results/artistmatches/artist") ;
                for (int i = 0 ; i < 2 ; i++)
                {
                    foreach (XmlNode node in albums)
                    {
                        string found_artist = GetValue (node, "name") ;

                        int ratio_artist = GetRatio (found_artist, artist, (i==1)) ;
                        if (ratio_artist > 900)
                        {
                            xquery = string.Format ("http://ws.audioscrobbler.com/2.0/?method=artist.getinfo&artist={0}&api_key=YOUR_LASTFM_API_KEY",
                                            HttpUtility.UrlEncode (found_artist)) ;
                            XmlDocument detail = GetXmlRequest (xquery) ;
                            // Takes the first artist that matches; detail is null if the getinfo
                            // request failed, and the artist is then saved without its details.
                            return SaveExtendedAlbum (db_track, found_artist, null, track, detail == null ? null : detail["lfm"]["artist"], null, null) ;
                        }
                    }
                }
            }
            return false ;
        }
	 /// <summary>
	 /// Fetches the album's track list and saves the first track whose name scores above 900. The
	 /// whole album node is passed along so its tags, track count, mbid and wiki summary get
	 /// stored.
	 /// </summary>
	 public bool SearchTrack (DatabaseTrackInfo db_track, string artist, string album, string track)
        {
            string xquery = string.Format ("http://ws.audioscrobbler.com/2.0/?method=album.getinfo&api_key=YOUR_LASTFM_API_KEY&artist={0}&album={1}",
                                           HttpUtility.UrlEncode (artist), HttpUtility.UrlEncode (album)) ;

            XmlDocument xd = GetXmlRequest (xquery) ;
            if (xd != null)
            {
                for (int i = 0 ; i < 2 ; i++)
                {
                    XmlNodeList tracks = xd.SelectNodes ("/lfm/album/tracks/track") ;
                    foreach (XmlNode node in tracks)
                    {
                        string found_track = GetValue (node, "name") ;
                        int ratio = GetRatio (found_track, track, (i==1)) ;
                        if (ratio > 900)
				{
                            return SaveExtendedAlbum (db_track, artist, album, found_track, null,
                                                            xd["lfm"]["album"], node) ;
				}
                    }
                }
            }
            return false ;
        }

        // Do not call against album (it will get a mess of tags
        private bool SaveExtendedAlbum (DatabaseTrackInfo db_track, string artist, string album,
                                        string track, XmlNode xn_artist, XmlNode xn_album, XmlNode xn_track)
        {
            // Artist tags take precedence over album tags because they are checked second and
            // overwrite tags. Likewise, the artist bio further down overwrites the album wiki
            // summary.
            XmlNode tags = null ;

            if (xn_album != null && xn_album["toptags"] != null)
            {
                tags = xn_album["toptags"] ;
            }
            if (xn_artist != null && xn_artist["tags"] != null)
            {
                tags = xn_artist["tags"] ;
            }
            // First the track
            db_track.ArtistName = artist == null ? "" : artist ;
            // Unlike the artist name just above, album and track titles stay unchanged when null
            // is passed.
            if (album != null)
                db_track.AlbumTitle = album ;
            if (track != null)
                db_track.TrackTitle = track ;

            if (xn_album != null && xn_album["tracks"] != null)
            {
                db_track.TrackCount = xn_album["tracks"].ChildNodes.Count ;
            }
            if (xn_track != null)
            {
                db_track.MusicBrainzId = GetValue (xn_track, "mbid") ;
                if (xn_track.Attributes["rank"] != null)
                {
                    // The track's rank attribute within the album listing becomes its track
                    // number.
                    db_track.TrackNumber = int.Parse (xn_track.Attributes["rank"].InnerText) ;
                }
            }
            if ((tags != null) && (tags.ChildNodes.Count > 0))
            {
                // Only the first tag becomes the track's genre; every tag is linked to the album
                // further down.
                db_track.Genre = tags.ChildNodes[0]["name"].InnerText ;
            }
            db_track.Save () ;

            // Then the album
            DatabaseAlbumInfo dai = db_track.Album ;
            if (xn_album != null)
            {
                dai.MusicBrainzId = GetValue (xn_album, "mbid") ;
            }
            dai.Save () ;

            // And now extended info
            DatabaseAlbumExt outdae = DatabaseAlbumExt.FindOrCreate (dai.DbId) ;
            if (xn_album != null && xn_album["wiki"] != null)
            {
                outdae.Synopsis = GetValue (xn_album["wiki"], "summary") ;
            }
            if (xn_artist != null && xn_artist["bio"] != null)
            {
                outdae.Synopsis = GetValue (xn_artist["bio"], "summary") ;
            }
            outdae.Category = "Album" ;
            // The year comes from the track's existing ReleaseDate, which this method does not
            // change.
            outdae.Year = db_track.ReleaseDate.Year ;
            outdae.Director = artist ;
            outdae.TrackCount = db_track.TrackCount ;
            outdae.Part = 0 ;
            outdae.Save () ;

            // now tags
            if (tags != null)
            {
                // Each tag becomes a genre record via FindOrCreate. The album-genre link is
                // inserted only when no row exists for that album and genre, so repeated saves do
                // not duplicate links.
                foreach (XmlNode tag in tags.ChildNodes)
                {
                    string tag_name = GetValue (tag, "name") ;

                    DatabaseGenreInfo dgi = DatabaseGenreInfo.FindOrCreate (tag_name) ;
                    DatabaseAlbumGenre dag = DatabaseAlbumGenre.Provider.FetchFirstMatching (
                                                     "AlbumGenre.AlbumID = ? and AlbumGenre.GenreID = ?",
                                                     db_track.AlbumId, dgi.DbId) ;
                    if (dag == null)
                    {
                        dag = new DatabaseAlbumGenre ();
                        dag.AlbumId = db_track.AlbumId ;
                        dag.GenreId = dgi.DbId ;
                        dag.Save () ;
                    }
                }
            }
            return true ;
        }

        /// <summary>
        /// Returns the cached document for a URL, or performs a blocking GET, parses the body and
        /// caches it. The cache check and the insert take the lock separately, so the request
        /// itself runs unlocked. Two threads may therefore fetch the same URL, and the ContainsKey
        /// check skips the second insert. Any exception (network, HTTP status or XML parsing)
        /// yields null, as does an empty body. Failures are not cached, so a later call retries.
        /// </summary>
        XmlDocument GetXmlRequest (string url)
        {
            try
            {
                lock (this)
                {
                    if (succesfull_searches.ContainsKey (url))
                        return succesfull_searches[url] ;
                }

                HttpWebRequest webRequest = WebRequest.Create (url) as HttpWebRequest;
                string xml = string.Empty ;

                webRequest.KeepAlive = true ;
                HttpWebResponse webResponse = webRequest.GetResponse () as HttpWebResponse ;
                using (StreamReader sr = new System.IO.StreamReader (webResponse.GetResponseStream ()))
                {
                    xml = sr.ReadToEnd () ;
                }
                if (xml != "")
                {
                    XmlDocument xd = new XmlDocument () ;
                    xd.LoadXml(xml) ;
                    lock (this)
                    {
                        if (!succesfull_searches.ContainsKey (url))
                            succesfull_searches.Add (url, xd) ;
                    }
                    return xd ;
                }
            }
            catch (Exception)
            {

            }
            return null ;
        }
    }
}
