using System;
using System.Collections.Generic;

using Hyena;

using Banshee.Collection;
using Banshee.Collection.Database;

using ObvaTo.WebContentExtractor;

namespace ObvaTo.TheMovieDB
{
    /// <summary>
    /// Looks films up in TheMovieDB's XML API: a title search gives the candidates, and the
    /// film's TheMovieDB id (or, without one, its IMDb id) gives the details.
    /// </summary>
    public class TheMovieDBSource : IdentifierDataSource
    {
        private static string api_key = "YOUR_THEMOVIEDB_API_KEY";

        public TheMovieDBSource ()
        {
        }

        /// <summary>
        /// Adds one CResult per film found, with the title and the alternative title as its names.
        /// Any failure is only logged, and results keep whatever was added before it.
        /// </summary>
        public override void QueryDataSource (List<CResult> results, string search_string, string filename)
        {
            try {
                XMLFilmResults film_results = new XMLFilmResults ();
                film_results.Extract (film_results
                        .Arg ("APIKEY", api_key)
                        .Arg ("TITLE", Uri.EscapeDataString (search_string))
                    );

                if (film_results.films == null)
                    return;

                foreach (ExtractorDBFilmInfo film in film_results.films) {
                    CResult res = new CResult ();
                    res.all_names = new string [] { film.Title ?? "", film.Aka ?? "" };
                    res.released = film.ReleaseDate ?? "";
                    res.imdb = film.ImdbId ?? "";
                    int.TryParse (film.TheMovieDbId, out res.internal_id);
                    results.Add (res);
                }
            } catch (Exception e) {
                Log.WarningFormat ("TheMovieDB search for \"{0}\" failed: {1}", search_string, e.Message);
            }
        }

        /// <summary>
        /// Fills the film's empty fields from TheMovieDB and returns it; returns null when the film
        /// has no usable id, is not found, or the request fails, so other sources can still fill it.
        /// </summary>
        public override object GetMoreInfo (object boxed_film)
        {
            DatabaseFilmInfo film = boxed_film as DatabaseFilmInfo;
            if (film == null)
                return null;

            XMLFilmExtendedResults more_info;
            int tmdb_id = 0;
            try {
                // A film found by another source carries the id "0", which is no id at all.
                if (int.TryParse (film.TheMovieDbId, out tmdb_id) && tmdb_id > 0) {
                    more_info = new XMLFilmExtendedResults ();
                    more_info.Extract (more_info.Arg ("APIKEY", api_key).Arg ("TMDBID", tmdb_id.ToString ()));
                } else if (!String.IsNullOrEmpty (film.ImdbId)) {
                    more_info = new XMLFilmExtendedResultsImdb ();
                    more_info.Extract (more_info.Arg ("APIKEY", api_key).Arg ("IMDB", Uri.EscapeDataString (film.ImdbId)));
                } else {
                    return null;
                }
            } catch (Exception e) {
                Log.WarningFormat ("TheMovieDB details for \"{0}\" failed: {1}", film.Title, e.Message);
                return null;
            }

            if (more_info.results == null || more_info.results.Length == 0)
                return null;

            CompleteExtendedInfo (film, more_info.results [0]);
            return film;
        }

        /// <summary>
        /// Only fields that the film lacks are set, so what the film already holds (its chosen
        /// title, for example) is kept. Genres and persons are taken only when the film has none.
        /// </summary>
        private void CompleteExtendedInfo (DatabaseFilmInfo film, XMLFilmExtendedResult info)
        {
            if (String.IsNullOrEmpty (film.Title))
                film.Title = info.Title;
            if (String.IsNullOrEmpty (film.Aka))
                film.Aka = info.Aka;
            if (String.IsNullOrEmpty (film.Synopsis))
                film.Synopsis = info.Synopsis;
            if (String.IsNullOrEmpty (film.ImdbId))
                film.ImdbId = info.ImdbId;
            if (String.IsNullOrEmpty (film.TheMovieDbId) || film.TheMovieDbId == "0")
                film.TheMovieDbId = info.TheMovieDbId;
            if (String.IsNullOrEmpty (film.ReleaseDate))
                film.ReleaseDate = info.ReleaseDate;
            if (String.IsNullOrEmpty (film.Runtime))
                film.Runtime = info.Runtime;
            if (film.Rating == 0)
                film.Rating = info.Rating;
            if (film.TMDBScore == 0)
                film.TMDBScore = info.TMDBScore;
            if (film.Trailer == null && !String.IsNullOrEmpty (info.X_Trailer))
                film.Trailer = new SafeUri (info.X_Trailer);

            if (film.Poster == null)
                film.Poster = info.Poster;
            if (film.PosterBig == null)
                film.PosterBig = info.PosterBig;
            if (film.Posters == null || film.Posters.Length == 0)
                film.Posters = info.Posters;
            if (film.Backdrop == null)
                film.Backdrop = info.Backdrop;
            if (film.Backdrops == null || film.Backdrops.Length == 0)
                film.Backdrops = info.Backdrops;

            if (film.genres.Count == 0 && info.X_Genres != null) {
                foreach (ExtractorDBGenreInfo genre in info.X_Genres)
                    film.genres.Add (genre);
            }
            if (film.persons.Count == 0 && info.X_Persons != null) {
                foreach (ExtractorDBPersonInfo person in info.X_Persons)
                    film.persons.Add (person);
            }
        }
    }
}
