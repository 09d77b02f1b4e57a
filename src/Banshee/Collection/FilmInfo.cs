/*
 * Holds the metadata of one film as a CacheableItem: titles, identifiers, synopsis, rating, dates,
 * runtime, URIs for trailer and artwork, two scores, and name-cleaning results. Nearly all members
 * are plain get/set pairs over private fields with no validation, so callers may fill them in any
 * order. TitleSort and DisplayTitle are the only members with logic. TitleSort stores empty
 * strings as null, and DisplayTitle supplies a translated fallback when there is no title.
 */
using System;
using System.Collections;
using Hyena;

using Banshee.Base;

namespace Banshee.Collection
{
    /// <summary>
    /// Most properties are virtual, so a subclass can override them; IsExtended, Count and
    /// DisplayTitle are not virtual.
    /// </summary>
    public class FilmInfo : CacheableItem
    {
        private string title;
        private string title_sort;
        private string aka;
        private SafeUri described_in;
        private string imdb_id;
        private string synopsis;
        private int rating;
        private string release_date;
        private string runtime;
        private SafeUri trailer;

        private SafeUri poster;
        private SafeUri poster_big;
        private SafeUri backdrop;

        private string themoviedb_id;

        /// <summary>
        /// These are two separate scores: themoviedb_score backs TMDBScore and score backs Score,
        /// and nothing in this class derives one from the other.
        /// </summary>
        private float themoviedb_score;
        private float score;

        /// <summary>
        /// These back CleanName, InitialCleanName and PossibleDate; this class only stores them and
        /// computes none of them.
        /// </summary>
        private string clean_name;
        private string initial_clean_name;
        private string possible_date;

        /// <summary>
        /// These are public and untyped, so any object can be added. Both constructors create them,
        /// so a new instance starts with two empty lists rather than null.
        /// </summary>
        public ArrayList genres;
        public ArrayList persons;

        private bool is_extended;

        private int count;

        /// <summary>
        /// Leaves every other field at its default, with Title null.
        /// </summary>
        public FilmInfo ()
        {
            genres = new ArrayList ();
            persons = new ArrayList ();
        }

        public FilmInfo (string title)
        {
            this.title = title;
            genres = new ArrayList ();
            persons = new ArrayList ();
        }

        public virtual string Title
        {
            get { return title; }
            set { title = value; }
        }

        public virtual string TitleSort
        {
            get { return title_sort; }
            // Empty strings are stored as null, so setting "" and then reading returns null, and
            // readers only need to test for null.
            set { title_sort = String.IsNullOrEmpty (value) ? null : value; }
        }

        public virtual SafeUri DescribedIn
        {
            get { return described_in; }
            set { described_in = value; }
        }

        public virtual string Aka
        {
            get { return aka; }
            set { aka = value; }
        }

        public virtual string ImdbId
        {
            get { return imdb_id; }
            set { imdb_id = value; }
        }

        public virtual string Synopsis
        {
            get { return synopsis; }
            set { synopsis = value; }
        }

        public virtual int Rating
        {
            get { return rating; }
            set { rating = value; }
        }

        public virtual string ReleaseDate
        {
            get { return release_date; }
            set { release_date = value; }
        }

        public virtual string Runtime
        {
            get { return runtime; }
            set { runtime = value; }
        }

        public virtual SafeUri Trailer
        {
            get { return trailer; }
            set { trailer = value; }
        }

        public virtual SafeUri Poster
        {
            get { return poster; }
            set { poster = value; }
        }

        public virtual SafeUri PosterBig
        {
            get { return poster_big; }
            set { poster_big = value; }
        }

        public virtual SafeUri Backdrop
        {
            get { return backdrop; }
            set { backdrop = value; }
        }

        public virtual string TheMovieDbId
        {
            get { return themoviedb_id; }
            set { themoviedb_id = value; }
        }

        public virtual string CleanName
        {
            get { return clean_name; }
            set { clean_name = value; }
        }

        public virtual string InitialCleanName
        {
            get { return initial_clean_name; }
            set { initial_clean_name = value; }
        }

        public virtual string PossibleDate
        {
            get { return possible_date; }
            set { possible_date = value; }
        }

        public virtual float Score
        {
            get { return score; }
            set { score = value; }
        }

        public virtual float TMDBScore
        {
            get { return themoviedb_score; }
            set { themoviedb_score = value; }
        }

        public bool IsExtended
        {
            get { return is_extended; }
            set { is_extended = value; }
        }

        public int Count
        {
            get { return count; }
            set { count = value; }
        }

        /// <summary>
        /// Read-only and recomputed on every read from Title, with UnknownFilmName passed to
        /// StringUtil.MaybeFallback as the fallback; it has no backing field.
        /// </summary>
        public string DisplayTitle
        {
            get { return StringUtil.MaybeFallback (Title, UnknownFilmName); }
        }

        /// <summary>
        /// Translated once through Mono.Unix.Catalog when the type is initialized, so it keeps the
        /// catalog text in effect at that moment.
        /// </summary>
        public static readonly string UnknownFilmName = Mono.Unix.Catalog.GetString ("Unknown Movie");
    }
}
