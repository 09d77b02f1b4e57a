using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Hyena;

using Banshee.Collection;
using Banshee.Collection.Database;

using ObvaTo.WebContentExtractor;

namespace ObvaTo.TheTVDB
{
    /// <summary>
    /// Looks series up in TheTVDB's XML API. A name search gives the candidates; a series' full
    /// record (a zip of en.xml and banners.xml, kept in a cache folder) gives its seasons,
    /// episodes, genres, actors and posters.
    /// </summary>
    public class TheTVDBSource : IdentifierDataSource
    {
        private static string api_key = "YOUR_THETVDB_API_KEY";

        // Fetched once; a failed fetch is tried again on the next use.
        private static Mirrors mirrors = null;
        private static readonly object mirrors_lock = new object ();
        // One download or unzip of the cache folder at a time.
        private static readonly object record_lock = new object ();

        public TheTVDBSource ()
        {
        }

        /// <summary>
        /// Adds one CResult per series found, with the series name and its alias names as its
        /// names. Any failure is only logged, and results keep whatever was added before it.
        /// </summary>
        public override void QueryDataSource (List<CResult> results, string search_string, string filename)
        {
            try {
                XMLSeriesResults series_results = new XMLSeriesResults ();
                series_results.Extract (series_results.Arg ("SERIESNAME", Uri.EscapeDataString (search_string)));

                if (series_results.series == null)
                    return;

                foreach (ExtractorDBSerieInfo serie in series_results.series) {
                    List<string> names = new List<string> ();
                    names.Add (serie.Name ?? "");
                    if (!String.IsNullOrEmpty (serie.X_AliasNames)) {
                        foreach (string alias in serie.X_AliasNames.Split ('|')) {
                            if (alias.Trim ().Length > 0)
                                names.Add (alias.Trim ());
                        }
                    }

                    CResult res = new CResult ();
                    res.all_names = names.ToArray ();
                    res.released = serie.ReleaseDate ?? "";
                    res.imdb = serie.IMDBID ?? "";
                    res.internal_id = serie.TheTVDBID;
                    results.Add (res);
                }
            } catch (Exception e) {
                Log.WarningFormat ("TheTVDB search for \"{0}\" failed: {1}", search_string, e.Message);
            }
        }

        /// <summary>
        /// Fills the series from its full record: seasons with their episodes and posters, and,
        /// where the series lacks them, name, synopsis, air date, rating, status, poster, genres and
        /// actors. Returns the series, or null when it has no TheTVDB id. A failed download throws.
        /// </summary>
        public override object GetMoreInfo (object boxed_serie)
        {
            DatabaseTVSerieInfo serie = boxed_serie as DatabaseTVSerieInfo;
            if (serie == null || serie.TheTVDBID <= 0)
                return null;

            string folder = FetchSeriesRecord (serie.TheTVDBID);

            XMLEpisodesResults record = new XMLEpisodesResults ();
            record.Extract (record.Arg ("FILE", Path.Combine (folder, "en.xml")));

            ExtractorDBSeasonInfo[] banner_seasons = new ExtractorDBSeasonInfo [0];
            string banners_file = Path.Combine (folder, "banners.xml");
            if (File.Exists (banners_file)) {
                XMLBannersResults banners = new XMLBannersResults ();
                banners.Extract (banners.Arg ("FILE", banners_file));
                if (banners.seasons != null)
                    banner_seasons = banners.seasons;
            }

            if (String.IsNullOrEmpty (serie.Name))
                serie.Name = record.SeriesName;
            if (String.IsNullOrEmpty (serie.Synopsis))
                serie.Synopsis = record.Overview;
            if (String.IsNullOrEmpty (serie.ReleaseDate))
                serie.ReleaseDate = record.FirstAired;
            if (String.IsNullOrEmpty (serie.Rating))
                serie.Rating = record.Rating;
            if (String.IsNullOrEmpty (serie.Status))
                serie.Status = record.Status;
            if (String.IsNullOrEmpty (serie.Poster))
                serie.Poster = BannerUrl (record.Poster);
            if ((serie.genres == null || serie.genres.Count == 0) && record.Genres != null)
                serie.genres = record.CreateGenres ();
            if ((serie.persons == null || serie.persons.Count == 0) && record.Actors != null)
                serie.persons = record.CreateActors ();

            if (record.episodes != null) {
                serie.seasons = record.CreateSeasonsFromEpisodes (banner_seasons);
                foreach (DatabaseTVSeasonInfo season in serie.seasons.Values) {
                    season.Poster = BannerUrl (season.Poster);
                    season.serie = serie;
                    foreach (DatabaseTVEpisodeInfo episode in season.episodes)
                        episode.serie = serie;
                }
            }

            return serie;
        }

        /// <summary>
        /// Downloads the series' full record into the cache folder unless it is there, and unzips
        /// it. Returns the folder that holds en.xml and banners.xml.
        /// </summary>
        private string FetchSeriesRecord (int tvdb_id)
        {
            lock (record_lock) {
                string zip_path = Path.Combine (Paths.Combine (Paths.ExtensionCacheRoot, "thetvdb"), tvdb_id.ToString () + ".zip");
                if (!File.Exists (zip_path)) {
                    string uri = String.Format ("{0}/api/{1}/series/{2}/all/en.zip",
                        MirrorPath (MirrorType.ZIP), api_key, tvdb_id);
                    NetworkUtilities.getUriToFile (uri, zip_path);
                }
                return NetworkUtilities.UncompressZipFile (zip_path);
            }
        }

        /// <summary>
        /// The address of the mirror list's banner or zip mirror, without a trailing slash.
        /// </summary>
        private static string MirrorPath (MirrorType type)
        {
            lock (mirrors_lock) {
                if (mirrors == null) {
                    Mirrors fetched = new Mirrors ();
                    fetched.Extract (fetched.Arg ("APIKEY", api_key));
                    mirrors = fetched;
                }

                Mirror mirror = type == MirrorType.BANNER ? mirrors.BannerMirror : mirrors.ZipMirror;
                return mirror.Path.TrimEnd ('/');
            }
        }

        /// <summary>
        /// Banner paths in a record are relative to the mirror's banners folder, for example
        /// "seasons/73739-1.jpg"; empty and absolute ones are kept as they are.
        /// </summary>
        private static string BannerUrl (string path)
        {
            if (String.IsNullOrEmpty (path) || path.StartsWith ("http://") || path.StartsWith ("https://"))
                return path;
            return String.Format ("{0}/banners/{1}", MirrorPath (MirrorType.BANNER), path.TrimStart ('/'));
        }
    }
}
