/*
 * Answers XML-RPC requests for the film library. It lists four fixed filter categories, the
 * distinct actors, directors, genres or years found among the currently filtered films, the
 * filtered films themselves with local cover paths, and full details for one film found by track
 * ID. ApplyFilters turns the filter lists sent by the client into a WHERE clause with ?
 * placeholders and an ordered value list, and GetTableInstanceName gives every joined link table
 * its own alias. Results are fetched whole from the database, kept in XmlRPCElementsCache objects
 * tied to the client's query_id, and handed back one page at a time through offset and limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Hyena.Data.Sqlite;
using Hyena;
using CookComputing.XmlRpc;
using Banshee.Base;
using Banshee.Collection.Database;
using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Brarodex
{
	internal class FilmServer
	{
		#region filtered results

		/// <summary>
		/// Holds the full film list of the last query served by GetFilmsFiltered, and is also the
		/// lock object for that method.
		/// </summary>
		XmlRPCElementsCache movies_cache = new XmlRPCElementsCache();
		/// <summary>
		/// query_id whose category results are held in filters_cache; a request with a different id
		/// clears them.
		/// </summary>
		int filter_query_id;
		/// <summary>
		/// Category results for the current filter_query_id, keyed by category ID.
		/// </summary>
		Dictionary<string, XmlRPCElementsCache> filters_cache = new Dictionary<string, XmlRPCElementsCache>();
		#endregion

		#region filter categories
		/// <summary>
		/// Returns the category codes "0" to "3", which are the same codes that
		/// GetFilmsFilterCategoriesElements takes as categoryID and ApplyFilters reads from each
		/// filter's "id".
		/// </summary>
		internal XmlRpcStruct[] GetFilmsFilterCategories()
		{
			return CommonDatabaseExport.toXmlRpcStruct(new Dictionary<string, string>[]{ new Dictionary<string, string>{ { "id", "0" }, //ID
				                                { "label", "ACTOR" } },  //label
				new Dictionary<string, string>{ { "id", "1" }, 
					{ "label", "DIRECTOR" } }, 
				new Dictionary<string, string>{ { "id", "2" },
					{ "label", "GENRE" } },
				new Dictionary<string, string>{ { "id", "3" },
					{ "label", "YEAR" } }});
		}
		#endregion

		#region filter categories elements
		internal XmlRpcStruct GetFilmsFilterCategoriesElements(string categoryID, object[] filters, int query_id, int offset, int limit)
		{
			// Locks the whole instance so that the check and replacement of filter_query_id and
			// filters_cache cannot interleave between callers.
			lock (this) { 
			// A changed query_id drops every cached category. With an unchanged id, a category
			// that is already cached is served from memory and the filters argument is not read
			// again.
			if (query_id != filter_query_id)
			{
				//new query..
				filter_query_id = query_id;
				filters_cache = new Dictionary<string, XmlRPCElementsCache>();
			}
			XmlRPCElementsCache cache = null; //cache for whole query data;
			if (filters_cache.ContainsKey(categoryID))
				cache = filters_cache[categoryID];
			else
			{ 
				cache = new XmlRPCElementsCache();
				//first of all the data is completly get from the database
				//id is the id of the category like actor or director..
				String fields, where, group_by;
				// values collects the ? parameters in the order they appear in the WHERE clause;
				// tables collects the extra FROM entries, aliases included.
				ArrayList values = new ArrayList();
				ArrayList tables = new ArrayList();

				//first of all we apply filters
				where = ApplyFilters(filters, values, tables);
				//the rest..
				switch (categoryID)
				{
					// Each category join takes a fresh Film2Person or Film2Genre alias. Reusing an
					// alias already bound by a filter would force the listed person or genre to
					// equal the filtered one.
					case "0":
					//actor
						string ActorTable = GetTableInstanceName("Film2Person", tables);
						fields = @"Persons.PersonID, Persons.Name";
						tables.Add("Persons");
						where += string.Format(@" AND Persons.PersonID = {0}.PersonID 
                                                           AND {0}.Role = 'Actor'
                                                           AND {0}.FilmID = Films.FilmID", ActorTable);
						group_by = "GROUP BY Persons.PersonID ORDER BY Persons.Name";
						break;
					case "1":
						//director
						string DirectorTable = GetTableInstanceName("Film2Person", tables);
						fields = @"Persons.PersonID, Persons.Name"; 
						tables.Add("Persons");
						where += string.Format(@" AND Persons.PersonID = {0}.PersonID 
                                                           AND {0}.Role = 'Director'
                                                           AND {0}.FilmID = Films.FilmID", DirectorTable);
						group_by = "GROUP BY Persons.PersonID ORDER BY Persons.Name";
						break;
					case "2":
						string GenreTable = GetTableInstanceName("Film2Genre", tables);
						fields = @"Genres.GenreID, Genres.Name";
						tables.Add("Genres");
						where += string.Format(@" AND Genres.GenreID = {0}.GenreID 
                                                           AND Films.FilmID = {0}.FilmID", GenreTable);
						group_by = "GROUP BY Genres.GenreID ORDER BY Genres.Name";
						break;
					// Years need no extra table. The first four characters of ReleaseDate serve as
					// both id and label, 'Unknown Year' stands in for a null date, and the list
					// runs newest first, so '2004-05-01' gives '2004'.
					case "3":
					//year
						fields = @"ifnull(substr(Films.ReleaseDate, 1, 4), 'Unknown Year'), 
                                     ifnull(substr(Films.ReleaseDate, 1, 4), 'Unknown Year')";
						group_by = "GROUP BY substr(Films.ReleaseDate, 1, 4) ORDER BY substr(Films.ReleaseDate, 1, 4) DESC";
					break;
					// An unknown category returns an empty struct and caches nothing.
					default:
						return new XmlRpcStruct();
				}
				//create query
				//first of all table names
				string tableNames = "Films";
				// Every entry, including aliased ones such as 'Film2Person Film2Person1', becomes
				// a comma join, so all the join logic lives in the WHERE conditions.
				foreach (string t in tables)
				{
					tableNames = tableNames + ", " + t;
				}
				string query = string.Format(@"SELECT {0} 
                          FROM {1}
                          WHERE {2}
                          {3}", fields, tableNames, where, group_by);

				// The complete result is stored under query_id; only the requested page is
				// returned below.
				cache.SetCache(query_id, CommonDatabaseExport.toXmlRpcStruct(CommonDatabaseExport.QueryFilterElementCategory(query, values)));
				filters_cache[categoryID] = cache;
			}
			return cache.GetCacheElements(offset, limit);
			}

		}

		/// <summary>
		/// Builds the WHERE clause shared by the category and film queries. Each filter is an
		/// XmlRpcStruct with an 'id' category code and a 'value', and it adds one AND condition,
		/// appending its value to values in the same position as its ? placeholder. Filters combine
		/// with AND, so two actor filters keep only films that have both actors.
		/// </summary>
		private string ApplyFilters(object[] filters, ArrayList values, ArrayList tables)
		{
			// '1 = 1' lets every condition start with AND, and it is the whole clause when filters
			// is null or empty.
			string where = "1 = 1";
			if (filters != null)
			{
				foreach (XmlRpcStruct filter in filters)
				{
					string table;
					switch (filter["id"].ToString())
					{
						case "0":
						//actor
							table = GetTableInstanceName("Film2Person", tables);
							where += string.Format(@" AND ( {0}.FilmID = Films.FilmID 
                                                      AND {0}.PersonID = ? 
                                                      AND {0}.Role = 'Actor')", table);
							values.Add(filter["value"]);
							break;
						case "1":
						//director
							table = GetTableInstanceName("Film2Person", tables);
							where += string.Format(@" AND (  {0}.FilmID = Films.FilmID 
                                                      AND {0}.PersonID = ? 
                                                      AND {0}.Role = 'Director')", table);
							values.Add(filter["value"]);
							break;
						case "2":
						//genre
							table = GetTableInstanceName("Film2Genre", tables);
							where += string.Format(@" AND ( {0}.FilmID = Films.FilmID 
                                                               AND   {0}.GenreID = ?)", table);
							values.Add(filter["value"]);
							break;
						// 'Unknown Year' matches films without a release date; any other value is
						// a prefix match, so '1999' is bound as '1999%'.
						case "3":
						//year
							if (filter["value"].Equals("Unknown Year"))
							{
								where += " AND Films.ReleaseDate IS NULL";
							}
							else
							{
								where += " AND Films.ReleaseDate LIKE ?";
								values.Add(filter["value"] + "%");
							}
							break;
						default:
							return "";
					}
				}
			}
			return where;
		}

		/// <summary>
		/// Registers a new alias for current_table in current_tables and returns it. It scans the
		/// existing entries of the form 'T Tn', takes the highest n and adds one. With 'Film2Person
		/// Film2Person1' present, it adds 'Film2Person Film2Person2' and returns 'Film2Person2';
		/// with no such entry, it returns 'Film2Person1'.
		/// </summary>
		private string GetTableInstanceName(string current_table, ArrayList current_tables)
		{
			int max_index = 0;
			foreach (string table in current_tables)
			{
				string pattern = string.Format("{0} {1}([0-9])", current_table, current_table);
				Match match = Regex.Match(table, pattern);
				if (match.Success)
				{
					int index = Convert.ToInt32(match.Groups[1].Value);
					if (index > max_index)
						max_index = index;
				}
			}
			max_index++;
			current_tables.Add(string.Format("{0} {1}{2}", current_table, current_table, max_index));
			return string.Format("{0}{1}", current_table, max_index);
		}
		
		#endregion

		#region Main Screen Datasource
		/// <summary>
		/// Returns one page of the films that match filters, and passes columns on to getFromDB.
		/// The database is queried again only when movies_cache does not report the same query for
		/// this query_id and offset.
		/// </summary>
		internal XmlRpcStruct GetFilmsFiltered(object[] filters, string[] columns, int query_id, int offset, int limit)
		{
			lock (movies_cache)
			{
				if (!movies_cache.IsSameQuery(query_id, offset))
				{
				//first of all the data is completly get from the database
				//for the moment we only apply the filters

				//films fields
				ArrayList values = new ArrayList();
				ArrayList tables = new ArrayList();
				// Selects the film columns defined by the DatabaseFilmInfo provider.
				string fields = DatabaseFilmInfo.Provider.Select;
				
				//we apply filters
				string where = ApplyFilters(filters, values, tables);
				//the rest..
				string postfix = "GROUP BY Films.FilmID ORDER BY Films.Title";

				// The GROUP BY Films.FilmID in the postfix keeps one row per film when joins
				// through alias tables would repeat it.
				string tableNames = "Films";
				foreach (string t in tables)
				{
					tableNames = tableNames + ", " + t;
				}
				string query = string.Format(@"SELECT {0} 
                          FROM {1}
                          WHERE {2}
                          {3}", fields, tableNames, where, postfix);

				movies_cache.SetCache(query_id, CommonDatabaseExport.toXmlRpcStruct(CommonDatabaseExport.getFromDB<DatabaseFilmInfo, BansheeModelProvider<DatabaseFilmInfo>>(query, values, columns)));

				}
				XmlRpcStruct res = movies_cache.GetCacheElements(offset, limit);
				// Cover paths are looked up only for the rows of the returned page, not for the
				// whole cached result.
				if (res["elements"] != null)
				{
					XmlRpcStruct[] cache = (XmlRpcStruct[])res["elements"];
					//add covers
					AddCoversToCache(cache);
				};
				return res;
			}
		}
		
		/// <summary>
		/// Adds 'CoverUri' and 'BigCoverUri' to each film whose PosterField or PosterBigField maps
		/// to a file present in the local cover folder; a film with neither file gets neither key.
		/// </summary>
		internal void AddCoversToCache(XmlRpcStruct[] cache)
		{
			for (int i = 0; i < cache.Length; i++)
			{
				XmlRpcStruct film = cache[i];
				object CoverStructure = film["PosterField"];
				if (CoverStructure != null)
				{
					string resource = GetCoverUri(CoverStructure.ToString());
					if (resource != null)
						film.Add("CoverUri", resource);
				}
				CoverStructure = film["PosterBigField"];
				if (CoverStructure != null)
				{
					string resource = GetCoverUri(CoverStructure.ToString());
					if (resource != null)
						film.Add("BigCoverUri", resource);
				}
			}
		}

		/// <summary>
		/// The cover folder is media-art under the XDG cache directory, which falls back to .cache
		/// in the home directory.
		/// </summary>
		private static string root_path = Path.Combine(XdgBaseDirectorySpec.GetUserDirectory("XDG_CACHE_HOME", ".cache"), 
		                                               "media-art");

		/// <summary>
		/// Maps a poster URL to its cached file name, which is the MD5 of the URL in UTF-8 plus the
		/// URL's own extension, so a URL ending in '.jpg' maps to '&lt;md5&gt;.jpg' in root_path.
		/// Returns null for a null URL or when that file does not exist.
		/// </summary>
		internal string GetCoverUri(string url)
		{
			if (url == null)
				return null;
			string cover_filename = CryptoUtil.Md5Encode (url, System.Text.Encoding.UTF8);
			string uri = System.IO.Path.Combine (root_path, cover_filename + System.IO.Path.GetExtension (url));
	 		if (!Banshee.IO.File.Exists (new SafeUri (uri)))
				return null;
			return uri;
		}
		
		#endregion
		
		#region media player DataSource

		/// <summary>
		/// Returns full details of the film linked to the given track ID, or an empty struct when
		/// either the track or its film is missing. The result carries the film columns plus Uri,
		/// Actors (each with Name and Character), Director, Genres and TrailerField.
		/// </summary>
		internal XmlRpcStruct GetFilesForFilm(string iTrackID)
		{
			//first of all parameters
			ArrayList values = new ArrayList();
			// The same values list later binds Films.TrackID, since both queries take the track ID
			// as their only parameter.
			values.Add(iTrackID);
			string where = @"CoreTracks.TrackID = ?";

			string query = string.Format(@"SELECT {0} 
                  FROM {1} 
                  WHERE {2} AND {3}",
				                             DatabaseTrackInfo.Provider.Select, 
				                             DatabaseTrackInfo.Provider.From, 
				                             DatabaseTrackInfo.Provider.Where, where);
			var track = CommonDatabaseExport.toXmlRpcStruct(CommonDatabaseExport.getFromDB<DatabaseTrackInfo, BansheeModelProvider<DatabaseTrackInfo>>(query, values));
				
			XmlRpcStruct res = new XmlRpcStruct();

			if (track.Length > 0)//film was found
			{
				//film was found get the trianers..
				string track_uri = track[0]["UriField"].ToString();
				
				query = string.Format(@"SELECT {0} 
                      FROM Films
                      WHERE Films.TrackID = ?", DatabaseFilmInfo.Provider.Select);
				var films = CommonDatabaseExport.toXmlRpcStruct(CommonDatabaseExport.getFromDB<DatabaseFilmInfo, BansheeModelProvider<DatabaseFilmInfo>>(query, values));
				if (films.Length > 0)
				{
					// The playable location comes from the track's UriField, not from the film
					// row.
					films[0].Add("Uri", track_uri);
					string query_actors = @"SELECT 
                           Persons.Name, Film2Person.Character 
                      FROM Persons, Film2Person, Films
                      WHERE Film2Person.FilmID = ? AND
                            Film2Person.PersonID = Persons.PersonID AND
                            Film2Person.Role = 'Actor'
                      GROUP BY Film2Person.PersonID
                      ORDER BY Film2Person.PersonID";

					ArrayList actors = new ArrayList();
					// Actors come back one entry per person, in PersonID order.
					using (var reader = new HyenaDataReader(ServiceManager.DbConnection.Query(query_actors, films[0]["FilmID"])))
                        while (reader.Read ()) {
                            var actor = new XmlRpcStruct();
                            actor.Add("Name", reader.Get<string>(0));
                            actor.Add("Character", reader.Get<string>(1));
                            actors.Add(actor);
                        }
					films[0].Add("Actors", actors.ToArray());
				   // add directors
					string query_directors = @"SELECT 
                           Persons.Name
                      FROM Persons, Film2Person, Films
                      WHERE Film2Person.FilmID = ? AND
                            Film2Person.PersonID = Persons.PersonID AND
                            Film2Person.Role = 'Director'
                      GROUP BY Film2Person.PersonID";

					// Query<string> yields a single value, so at most one director is reported,
					// and 'Unknown' is used when there is none.
					string director = ServiceManager.DbConnection.Query<string>(query_directors, films[0]["FilmID"]);
					if (director == null)
						films[0].Add("Director", "Unknown");
					else
                    	films[0].Add("Director", director);
                    //add genres
                    string query_genres = @"SELECT 
                           Genres.Name
                      FROM Genres, Film2Genre, Films
                      WHERE Film2Genre.FilmID = ? AND
                            Film2Genre.GenreID = Genres.GenreID
                      GROUP BY Film2Genre.GenreID";
					ArrayList genres = new ArrayList();
					using (var reader = new HyenaDataReader(ServiceManager.DbConnection.Query(query_genres, films[0]["FilmID"])))
						while (reader.Read ()) {
							genres.Add(reader.Get<string>(0));
						}
                    films[0].Add("Genres", genres.ToArray());

                    //translate from brarodex id to real uri of the trailer
					string realUri = null;
                    // A missing or empty trailer, and one that TrailerToPlayable cannot resolve,
                    // are both reported as 'None'.
                    if (films[0].Contains("TrailerField") 
						&& films[0]["TrailerField"] != null 
						&& !films[0]["TrailerField"].Equals(""))
                    {
                        realUri = TrailerToPlayable(films[0]["TrailerField"].ToString());
                    }
                    films[0]["TrailerField"] = (realUri == null) ? "None" : realUri;
					
					res = films[0];
                }
			}
			return res;
		}

		protected string TrailerToPlayable(string uri)
		{
			return null;
		}
		#endregion
		
	}
}
