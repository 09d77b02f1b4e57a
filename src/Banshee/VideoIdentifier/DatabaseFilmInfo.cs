                              /*
                               * Stores film metadata in the Films table through a Banshee model
                               * provider, one row per film, linked to a track by TrackID. The
                               * columns come from the attributed properties: URIs are stored as
                               * absolute strings, scores as integer hundredths, and the sort and
                               * search keys are written from the title but never read back. Static
                               * helpers look films up by track, by title, or as orphans whose
                               * track is gone. ConstructFilmTree fills in a film's genres and
                               * people from the link tables. FindOrCreate caches the last title it
                               * resolved in static fields, and Reset clears that cache.
                               */
                              using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;

using Mono.Unix;
using Gdk;

using Hyena.Data.Sqlite;

using Banshee.Base;
using Banshee.Database;
using Banshee.Gui;
using Banshee.ServiceStack;
using Banshee.Widgets;
using Banshee.Collection;
using Banshee.Collection.Database;

namespace Banshee.VideoIdentifier
{
    public class DatabaseFilmInfo : FilmInfo
    {
        /// <summary>
        /// Primary key of the row. UpdateOrCreate copies it from the row that was found into the
        /// film it is passed, before saving.
        /// </summary>
        [DatabaseColumn ("FilmID", Constraints=DatabaseColumnConstraints.PrimaryKey)]
        private int dbid;
        
        [DatabaseColumn ("TrackID")]
        private int track_id;

        /// <summary>
        /// Cache for FindOrCreate: the title resolved last and the film it resolved to. It is
        /// shared by all callers and cleared only by Reset.
        /// </summary>
        private static string last_title;
        private static DatabaseFilmInfo last_film;

        public static void Reset ()
        {
            last_title = null;
            last_film = null;
        }
        
        public static BansheeModelProvider<DatabaseFilmInfo> Provider {
            get { return provider; }
        }
        
        /// <summary>
        /// Appends to the film's existing genre and person lists, so it should run once per loaded
        /// film, or entries are added again. Each link row costs one extra FetchSingle.
        /// </summary>
        public static void ConstructFilmTree (DatabaseFilmInfo film)
        {
            foreach (DatabaseFilm2GenreInfo relation in DatabaseFilm2GenreInfo.Provider.FetchAllMatching ("Film2Genre.FilmID = ?",
                film.DbId)) {
                film.genres.Add (DatabaseGenreInfo.Provider.FetchSingle (relation.GenreId));
            }
            
            DatabasePersonInfo person;
            foreach (DatabaseFilm2PersonInfo relation in DatabaseFilm2PersonInfo.Provider.FetchAllMatching ("Film2Person.FilmID = ?",
                    film.DbId)) {
                person = DatabasePersonInfo.Provider.FetchSingle (relation.PersonId);
                // Character and Role are stored on the link row, not on the person row, so they
                // are copied onto the fetched person object.
                person.Character = relation.Character;
                person.Role = relation.Role;
                film.persons.Add (person);
            }
        }

        /// <summary>
        /// This is a static field initializer, and it appears before the command fields below, so
        /// it runs first. Those commands read provider.Select, From and Where while they are being
        /// built, so moving it below them would break them.
        /// </summary>
        private static BansheeModelProvider<DatabaseFilmInfo> provider
            = new BansheeModelProvider<DatabaseFilmInfo> (ServiceManager.DbConnection, "Films", true);
        
        /// <summary>
        /// When the provider has no Where clause, "1=1" keeps the "WHERE ... AND" syntax valid.
        /// </summary>
        private static HyenaSqliteCommand default_select_command = new HyenaSqliteCommand (String.Format (
            "SELECT {0} FROM {1} WHERE {2} AND Films.Title = ?",
            provider.Select, provider.From, String.IsNullOrEmpty (provider.Where)
                ? "1=1"
                : provider.Where
        ));
        
        /// <summary>
        /// A separate command is needed because SQL "Title = NULL" never matches a row.
        /// FindOrCreate stores empty titles as NULL.
        /// </summary>
        private static HyenaSqliteCommand null_select_command = new HyenaSqliteCommand (String.Format (
            "SELECT {0} FROM {1} WHERE {2} AND Films.Title IS NULL",
            provider.Select, provider.From, String.IsNullOrEmpty (provider.Where)
                ? "1=1"
                : provider.Where
        ));
        
        private static IDataReader FindWithTitle (string title)
        {
            if (title == null) {
                return ServiceManager.DbConnection.Query (null_select_command);
            } else
                return ServiceManager.DbConnection.Query (default_select_command, title);
        }
        
        /////////////////////////////////////////////////
        // FIND ORPHANS TRACK FROM FILMS
        /////////////////////////////////////////////////
        
        private static HyenaSqliteCommand select_orphans_command = new HyenaSqliteCommand (String.Format (
                "SELECT {0} FROM {1} WHERE {2} AND Films.TrackID NOT IN (SELECT TrackID FROM CoreTracks)",
                provider.Select, provider.From, String.IsNullOrEmpty (provider.Where)
                    ? "1=1"
                    : provider.Where
            ));
    
        /// <summary>
        /// Lazy: the query runs when enumeration starts, and the reader closes when enumeration
        /// ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<DatabaseFilmInfo> FindOrphans ()
        {
            using (IDataReader reader = ServiceManager.DbConnection.Query (select_orphans_command)) {
                while (reader.Read ()) {
                    yield return provider.Load (reader);
                }
            }
        }
        
        public static DatabaseFilmInfo FindForTrack (Banshee.Collection.TrackInfo track)
        {
            // Turns the track's URI into its track id, then searches Films by that TrackID.
            return FindForTrack (DatabaseTrackInfo.GetTrackIdForUri (track.Uri.AbsoluteUri));
        }

        public static DatabaseFilmInfo FindForTrack (int track_id)
        {
            return Provider.FetchFirstMatching ("Films.TrackID = ?", track_id);
        }

        public static DatabaseFilmInfo FindOrCreate (string title, string title_sort)
        {
            return FindOrCreate (new DatabaseFilmInfo () { Title = title, TitleSort = title_sort });
        }

        public static DatabaseFilmInfo FindOrCreate (DatabaseFilmInfo film)
        {
            // A cache hit returns the cached film without touching the database, and the
            // argument's TitleSort is ignored. This check runs before the title is normalized, so
            // an empty title does not match a cached null, but a null title does.
            if (film.Title == last_title && last_film != null) {
                return last_film;
            }

            if (String.IsNullOrEmpty (film.Title) || film.Title.Trim () == String.Empty) {
                film.Title = null;
            }

            using (var reader = FindWithTitle (film.Title)) {
                // Only the first row with that title is used. Its TitleSort is replaced by the
                // argument's and saved only when it differs.
                if (reader.Read ()) {
                    bool needs_save = false;
                    last_film = provider.Load (reader);

                    if (last_film.TitleSort != film.TitleSort) {
                        last_film.TitleSort = film.TitleSort;
                        needs_save = true;
                    }

                    if (needs_save) {
                        last_film.Save ();
                    }
                } else {
                    // No row matched, so the object that was passed is saved and cached, and the
                    // caller gets back the same instance.
                    film.Save ();
                    last_film = film;
                }
            }
            
            last_title = film.Title;
            return last_film;
        }

        public static DatabaseFilmInfo UpdateOrCreate (DatabaseFilmInfo film)
        {
            // This local hides the static cache field of the same name.
            DatabaseFilmInfo last_film = DatabaseFilmInfo.FindOrCreate (film);

            // The casts force a reference comparison. The same instance means FindOrCreate already
            // saved this object as a new row.
            if ((object) last_film != (object) film) {
                // The film keeps its own track, scores and URIs, but takes the found row's title,
                // sort title and id before it is saved.
                film.Title          = last_film.Title;
                film.TitleSort      = last_film.TitleSort;
                film.dbid           = last_film.DbId;
                film.Save ();
            }

            return film;
        }

        public DatabaseFilmInfo () : base (null)
        {
        }

        public void Save ()
        {
            Provider.Save (this);
        }

        public int DbId {
            get { return dbid; }
        }

        public int TrackId {
            get { return track_id; }
            set { track_id = value; }
        }

        [DatabaseColumn ("ImdbID")]
        public override string ImdbId {
            get { return base.ImdbId; }
            set { base.ImdbId = value; }
        }

        [DatabaseColumn]
        public override string ReleaseDate {
            get { return base.ReleaseDate; }
            set { base.ReleaseDate = value; }
        }

        /// <summary>
        /// Holds the URI's absolute string, or null when there is none; the trailer, poster and
        /// backdrop columns below work the same way.
        /// </summary>
        [DatabaseColumn ("DescribedInUri")]
        protected string DescribedInField {
            get { return DescribedIn == null ? null : DescribedIn.AbsoluteUri; }
            set { DescribedIn = value == null ? null : new SafeUri (value); }
        }

        [DatabaseColumn]
        public override string Title {
            get { return base.Title; }
            set { base.Title = value; }
        }

        [DatabaseColumn]
        public override string TitleSort {
            get { return base.TitleSort; }
            set { base.TitleSort = value; }
        }

        /// <summary>
        /// Select=false: written on save but not read back. It derives from TitleSort, or from
        /// DisplayTitle when TitleSort is null.
        /// </summary>
        [DatabaseColumn (Select=false)]
        internal byte [] TitleSortKey {
            get { return Hyena.StringUtil.SortKey (TitleSort ?? DisplayTitle); }
        }

        /// <summary>
        /// Search key of DisplayTitle, also written on save only.
        /// </summary>
        [DatabaseColumn (Select=false)]
        internal string TitleLowered {
            get { return Hyena.StringUtil.SearchKey (DisplayTitle); }
        }

        [DatabaseColumn]
        public override string Aka {
            get { return base.Aka; }
            set { base.Aka = value; }
        }

        [DatabaseColumn]
        public override string Synopsis {
            get { return base.Synopsis; }
            set { base.Synopsis = value; }
        }

        /// <summary>
        /// Score is stored as integer hundredths, and the cast truncates: 0.876 is stored as 87 and
        /// read back as 0.87.
        /// </summary>
        [DatabaseColumn]
        public int BrarodexScore {
            get { return (int) (base.Score*100) ; }
            set { base.Score = value/100f; }
        }

        /// <summary>
        /// Same hundredths encoding as BrarodexScore.
        /// </summary>
        [DatabaseColumn ("TMDBScore")]
        public int TMDBScoreI {
            get { return (int) (base.TMDBScore*100) ; }
            set { base.TMDBScore = value/100f; }
        }

        [DatabaseColumn]
        public override string Runtime {
            get { return base.Runtime; }
            set { base.Runtime = value; }
        }

        [DatabaseColumn ("Trailer")]
        protected string TrailerField {
            get { return Trailer == null ? null : Trailer.AbsoluteUri; }
            set { Trailer = value == null ? null : new SafeUri (value); }
        }

        [DatabaseColumn ("PosterUri")]
        protected string PosterField {
            get { return Poster == null ? null : Poster.AbsoluteUri; }
            set { Poster = value == null ? null : new SafeUri (value); }
        }

        [DatabaseColumn ("PosterBigUri")]
        protected string PosterBigField {
            get { return PosterBig == null ? null : PosterBig.AbsoluteUri; }
            set { PosterBig = value == null ? null : new SafeUri (value); }
        }

        [DatabaseColumn ("BackdropUri")]
        protected string BackdropField {
            get { return Backdrop == null ? null : Backdrop.AbsoluteUri; }
            set { Backdrop = value == null ? null : new SafeUri (value); }
        }

        public override string ToString ()
        {
            return String.Format ("<LibraryFilmInfo Title={0} DbId={1} Score={2}>", Title, DbId, Score);
        }
    }
}
