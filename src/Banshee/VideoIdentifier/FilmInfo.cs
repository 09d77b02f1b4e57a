/*
 * Holds descriptive metadata for one film in memory: titles, identifiers, synopsis, dates,
 * runtime, media URIs, match scores and genre and person lists. Unlike DatabaseTVSerieInfo, no
 * member carries a DatabaseColumn attribute, so nothing here maps to a table. Most properties are
 * virtual passthroughs over private fields, so subclasses can override them. Only TitleSort and
 * DisplayTitle add any logic.
 */
using System;
using System.Collections;

using Banshee.Base;
using Banshee.Collection;
using Banshee.ServiceStack;
using Banshee.Database;

using Hyena.Data.Sqlite;

using Mono.Unix;
using Hyena;

namespace Banshee.VideoIdentifier
{
    /// <summary>
    /// Contains all informations about a film
    /// </summary>
    public class FilmInfo : CacheableItem
    {

        private string title;
        private string title_sort;
	private string aka;
        private SafeUri described_in;
	private string imdb_id;
        private string synopsis;
	private string release_date;
        private string runtime;
	private SafeUri trailer;
	private SafeUri poster;
	private SafeUri poster_big;
	private SafeUri backdrop;

	private string themoviedb_id;
	
	/// <summary>
	/// Kept apart from score, and exposed separately as TMDBScore and Score.
	/// </summary>
	private float themoviedb_score;
	private float score;
	
	private string clean_name;
	/// <summary>
	/// Exposed as InitialCleanName next to CleanName, so two cleaned-name values can be held at
	/// once.
	/// </summary>
	private string initial_clean_name;
	private string possible_date;
        private string cd_part;

	public ArrayList genres;
	public ArrayList persons;

	/// <summary>
	/// Defaults to false until IsExtended is set.
	/// </summary>
	private bool is_extended;

        /// <summary>
	/// Create an empty Film Info
	/// </summary>
	public FilmInfo()
        {
		// Both constructors create the lists, so genres and persons are non-null whichever one is
		// used.
		genres = new ArrayList ();
                persons = new ArrayList ();
        }

        /// <summary>
	/// Create a filminfo, with a given name
	/// </summary>
        public FilmInfo(string title)
        {
            // Only the title is set. Every other field keeps its default: null strings and URIs,
            // zero scores, false for IsExtended.
            this.title = title;
		genres = new ArrayList ();
                persons = new ArrayList ();
        }
        #region Public Membres

        public virtual string Title
        {
            get { return title; }
            set { title = value; }
        }

        public virtual string TitleSort
        {
            get { return title_sort; }
            // An empty string is stored as null, so code reading TitleSort only has to test for
            // null. For example, setting "" and then reading gives null.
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

	public string CdPart
        {
            get { return cd_part; }
            set { cd_part = value; }
        }

	public bool IsExtended
        {
            get { return is_extended; }
            set { is_extended = value; }
        }

        public string DisplayTitle {
            // Computed on every read from StringUtil.MaybeFallback. It substitutes the localized
            // UnknownFilmName when Title supplies no value, so a film without a title still has a
            // label to show.
            get { return StringUtil.MaybeFallback (Title, UnknownFilmName); }
        }

	/// <summary>
	/// Localized once through Catalog.GetString when the type is initialized. DisplayTitle reuses
	/// this same string for every untitled film.
	/// </summary>
	public static readonly string UnknownFilmName = Catalog.GetString ("Unknown Film");

	
	
        #endregion
    }
}
