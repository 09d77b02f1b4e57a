/*
 * Stores TV series records in the TVSeries table through a shared BansheeModelProvider, with only
 * the properties marked DatabaseColumn (plus the id primary key) stored as columns. FindOrCreate
 * is the main entry point. It queries by TheTVDBID with a prepared select and loads the first
 * matching row if there is one. It then saves the result, so each call either inserts a new row or
 * writes the loaded one back. The public fields CleanName, PossibleDate, Score, genres, persons
 * and seasons have no column attribute, so they live only in memory.
 */
using System;

using System.Data;

using System.Collections;

using System.Collections.Generic;

 

using Hyena.Data.Sqlite;


using Banshee.Configuration;
using Banshee.ServiceStack;
using Banshee.Base;
using Banshee.Database;
using Banshee.Kernel;
using Banshee.Collection;

 

using Mono.Unix;

using Hyena;


namespace Banshee.VideoIdentifier {

 

    public class DatabaseTVSerieInfo : CacheableItem {
	
        /// <summary>
        /// Static initializers run in textual order, so this must stay above
        /// default_select_command, which reads Provider.Select, From and Where while it is built.
        /// </summary>
        private static BansheeModelProvider<DatabaseTVSerieInfo> provider = new BansheeModelProvider<DatabaseTVSerieInfo> (ServiceManager.DbConnection, "TVSeries", true);

 

        public static BansheeModelProvider<DatabaseTVSerieInfo> Provider {
            get { return provider; }
        }
	/// <summary>
	/// When the provider has no Where clause, "1=1" is substituted so the appended "AND
	/// TVSeries.TheTVDBID = ?" still forms valid SQL. The single ? is bound by FindWithId.
	/// </summary>
	private static HyenaSqliteCommand default_select_command = new HyenaSqliteCommand (String.Format (
            "SELECT {0} FROM {1} WHERE {2} AND TVSeries.TheTVDBID = ?",
            Provider.Select, Provider.From,
            String.IsNullOrEmpty (Provider.Where) ? "1=1" : Provider.Where
        ));

        

 

        /// <summary>
        /// Mapped to the "id" primary key column, and exposed through DbId.
        /// </summary>
        [DatabaseColumn ("id", Constraints = DatabaseColumnConstraints.PrimaryKey)]

        private int dbid;

        public int thetvdb_id;

        public string name;

        public string language;

        public string synopsis;

        public string release_date;
	
        public string imdb_id;

        public string status;

        public string poster;
		
        public string CleanName;

        public string PossibleDate;

        public float Score;

 

        public ArrayList genres;

        public ArrayList persons;

        /// <summary>
        /// The constructor never assigns this, unlike genres and persons.
        /// </summary>
        public Dictionary<int, DatabaseTVSeasonInfo> seasons;

         
        /// <summary>
        /// create a DatabaseTVSerieInfo, with useful vars
        /// </summary>

        public DatabaseTVSerieInfo ()
        {
		// Both lists are created here so callers can add to them straight after construction.
		genres = new ArrayList ();
                persons = new ArrayList ();
        }

 

         /// <summary>
        /// save the entry to bdd
        /// </summary>

        public void Save ()
        {
            // Passes this instance to the shared provider, which writes its DatabaseColumn
            // properties and the id key.
            provider.Save (this);
        }

 

        /// <summary>
        /// find a DatabaseTVSerieInfo, with its tvdb identification number
        /// </summary>
        /// <param name="id">The tvdb identification number of the serie</param>
        /// <returns>an IDataReader that contains the requested serie</returns>

        private static IDataReader FindWithId (int id)
        {
            // Binds id to the ? parameter of the prepared select. The caller owns the returned
            // reader and must dispose it.
            return ServiceManager.DbConnection.Query (default_select_command, id);
        }

 

        /// <summary>
        /// find a Serie, or create it if it doesn't exist.
        /// </summary>
        /// <param name="tvdb_id">the tvdb identification number of wanted serie</param>
        /// <returns>The requested DatabaseTVSerieInfo</returns>

        static public DatabaseTVSerieInfo FindOrCreate (int tvdb_id)
        {
            // The temporary object carries only TheTVDBID. If no row exists, it is what gets
            // saved, with every other column left at its default.
            return FindOrCreate (new DatabaseTVSerieInfo() {TheTVDBID = tvdb_id});
        }

 

        /// <summary>
        /// find a Serie, or create it if it doesn't exist.
        /// </summary>
        /// <param name="serie">the DatabaseTVSerieInfo to find/create</param>
        /// <returns>The requested (updated) DatabaseTVSerieInfo</returns>

        static public DatabaseTVSerieInfo FindOrCreate (DatabaseTVSerieInfo serie)
        {
		// The using block disposes the reader before Save runs, so the read is closed before the
		// write.
		using (IDataReader reader = FindWithId(serie.TheTVDBID)) {
			if (reader.Read ()) {
		        	// The argument is replaced by the loaded row. Any values set on the passed
		        	// object, such as Name, are discarded when a match exists. Only the first
		        	// matching row is used.
		        	serie = DatabaseTVSerieInfo.provider.Load (reader);
		    	}
		}
            	// Runs in both branches. A missing series is inserted, and a found one is saved
            	// again unchanged.
            	serie.Save();
            	return serie;
        }
        public int DbId {
		get { return dbid; }
		set { dbid = value; }
        }

 

        [DatabaseColumn]
        public int TheTVDBID {
            get { return thetvdb_id; }
            set { thetvdb_id = value; }
        }

 

        [DatabaseColumn]
        public string Name {
            get { return name; }
            set { name = value; }
        }

 

        [DatabaseColumn]
        public string Language {
            get { return language; }
            set { language = value; }
        }

 

        [DatabaseColumn]
        public string Synopsis {
            get { return synopsis; }
            set { synopsis = value; }
        }

 

        [DatabaseColumn]
        public string ReleaseDate {
            get { return release_date; }
            set { release_date = value; }
        }

 

        [DatabaseColumn]
        public string IMDBID {
            get { return imdb_id; }
            set { imdb_id = value; }
        }
	
	[DatabaseColumn]
        public string Status {
            get { return status; }
            set { status = value; }
        }

 

        [DatabaseColumn]
        public string Poster {
            get { return poster; }
            set { poster = value; }
        }

        public override string ToString ()
        {
            // Reports only the database key, e.g. "<DatabaseTVSerieInfo DbId=7>", not the TVDB id
            // or name.
            return String.Format ("<DatabaseTVSerieInfo DbId={0}>", DbId);
        }

 
    }
}
