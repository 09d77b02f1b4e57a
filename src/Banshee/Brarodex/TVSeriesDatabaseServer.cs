/*
 * Answers UI requests about the TV series tables by building SQL, running it on the shared
 * database connection and passing the results to the base class's send methods, addressed by
 * service name. Filter clauses from GetFiltersQuery are reused by the category listings and the
 * season listing. Link tables are joined under numbered aliases so several filters of one kind can
 * coexist. Each request family keeps a static latest-query id guarded by a static lock: a new call
 * overwrites it, and -1 only records a cancellation. The season listing and the extended season
 * details share one id, so either call supersedes a running call of the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using CookComputing.XmlRpc;

using Hyena;
using Hyena.Data.Sqlite;
using Hyena.Json;

using Banshee.Base;
using Banshee.Query;
using Banshee.ServiceStack;
using Banshee.Collection.Database;
using Banshee.Collection;
using Banshee.Database;


namespace Banshee.Brarodex
{
		/// <summary>
		/// TVSeries Controller that serve informations to the UI. the calls are made
		/// using IPC calls, so the caller does not know this class.
		/// This class queries the SQlite database for information on:
		/// 1-) List of genre's that exist on this database
		/// 2-) List of persons that exists on this database
		/// 3-) List of years of the series
		/// 4-) List of series
		/// The UI must find the information on the local box (what is available), and  make 
		/// another call for a specifc query that will contain dynamic information as options are
		///  made by UI's user
		/// </summary>
		/// 
		public class TVSeriesDatabaseServer : CommonDatabaseExportJson
		{
				#region Constructor
		
				public TVSeriesDatabaseServer ()
								: base ()
				{
				}
				#endregion
				#region Public Contoller API

				/// <summary>
				/// Shared by all instances. Holds the id of the most recent filter-element request
				/// so an older request can tell it was superseded; it is passed by ref to
				/// SendElementsFromQuery.
				/// </summary>
				private static object filters_query_mutex = new Object ();
				private static int filters_query_id = 0;

				/// <summary>
				/// The four category ids sent here are the ids GetTVSeriesFilterElements switches
				/// on and GetFiltersQuery accepts as filter ids. query_id is always 0 in this
				/// reply.
				/// </summary>
				public int SendTVSeriesFilters (string service_name)
				{

						var elements = new Dictionary<string, object> [] {
								new Dictionary<string, object> {{ "id", "0" }, { "label", "SERIE" }},
								new Dictionary<string, object> {{ "id", "1" }, { "label", "ACTOR" }},
								new Dictionary<string, object> {{ "id", "2" }, { "label", "GENRE" }},
								new Dictionary<string, object> {{ "id", "3" }, { "label", "YEAR" }}
						};
						JsonObject result = new JsonObject ();
						result.Add ("elements", toJsonObject (elements));
						result.Add ("query_id", 0);

						return SendData (service_name, result);
				}

				/// <summary>
				/// Given a category, a list of filters and a query id, executes query on
				/// the TV series database and returns list of elements to be used on user
				/// interface. This call can be aborted if another call of the same
				/// function is made with a different query id.
				/// </summary>
				/// <param name="service_name">
				/// <param name="categoryID">
				/// <param name="filters">
				/// <param name="query_id">
				/// <returns>return value has no sense, since this method is async</returns>
				public int GetTVSeriesFilterElements (string service_name, string categoryID,
								JsonArray filters, int query_id)
				{
						// The id is recorded before the -1 check, so a cancel request still
						// supersedes any request in flight.
						lock (filters_query_mutex) {
								filters_query_id = query_id;
						}

						// invalid query ID == -1
						if (query_id == -1) {
								return 0;
						}

						ArrayList values = new ArrayList ();
						ArrayList tables = new ArrayList ();
						string select_clause = "";
						// Placeholders in base_query and entries in values are appended in the
						// same order, so each binding lines up with its ?. tables collects the
						// aliased link tables the filters need, and these are added to FROM below.
						string base_query = GetFiltersQuery (filters, values, tables);
						switch (categoryID) {
						case "0":
								select_clause = "TVSeries.id, TVSeries.Name";
								// Series listing: grouping on SeriesID lists each series once,
								// sorted by name.
								base_query += " AND TVSeries.id = TVEpisodes.SeriesID";
								string group_by = "GROUP BY TVEpisodes.SeriesID ORDER BY TVSeries.Name";
								string from_clause = "TVEpisodes, TVSeries";
								foreach (string table in tables) {
										from_clause += ", " + table;
								}

								string query = String.Format ("SELECT {0} \r\n" +
												"                  FROM {1}\r\n" +
												"                  WHERE {2}\r\n" +
												"                  {3}",
												select_clause, from_clause, base_query, group_by);

								return SendElementsFromQuery (categoryID, query, values,
												new string [] {"id", "label"},
												null, service_name,
												filters_query_mutex, ref filters_query_id, query_id);
							
						case "1":
								// A fresh alias gives the actor listing its own link-table
								// instance, independent of any actor filter. For example, with an
								// actor filter already on TVEpisode2Person1, this join uses
								// TVEpisode2Person2.
								string table_instance1 =
												GetTableInstanceName ("TVEpisode2Person", tables);

								select_clause = "Persons.PersonID, Persons.Name";
								// Added after the alias lookup so that the FROM loop below
								// includes Persons.
								tables.Add ("Persons");
								base_query +=
												String.Format (" AND Persons.PersonID = {0}.PersonID \r\n" +
												"                                              AND {0}.EpisodeID = TVEpisodes.id",
												table_instance1);
								string group_by1 =
												"GROUP BY Persons.PersonID ORDER BY Persons.Name";
								string from_clause1 = "TVEpisodes, TVSeries";
					
								foreach (string table in tables) {
										from_clause1 += ", " + table;
								}

								string query1 = String.Format ("SELECT {0} \r\n" +
												"                  FROM {1}\r\n" +
												"                  WHERE {2}\r\n" +
												"                  {3}",
												select_clause, from_clause1, base_query, group_by1);

								return SendElementsFromQuery (categoryID, query1, values,
												new string [] {"id", "label"},
												null, service_name,
												filters_query_mutex, ref filters_query_id, query_id);
							
						case "2":
								// Same aliasing as the actor case, using the genre link table.
								string table_instance =
												GetTableInstanceName ("TVEpisode2Genre", tables);

								select_clause = "Genres.GenreID, Genres.Name";
								tables.Add ("Genres");
								base_query +=
												String.Format (" AND Genres.GenreID = {0}.GenreID \r\n" +
												"                                              AND {0}.EpisodeID = TVEpisodes.id",
												table_instance);
								string group_by2 = "GROUP BY Genres.GenreID ORDER BY Genres.Name";
								string from_clause2 = "TVEpisodes, TVSeries";

								foreach (string table in tables) {
										from_clause2 += ", " + table;
								}

								string query2 = String.Format ("SELECT {0} \r\n" +
												"                  FROM {1}\r\n" +
												"                  WHERE {2}\r\n" +
												"                  {3}",
												select_clause, from_clause2, base_query, group_by2);

								return SendElementsFromQuery (categoryID, query2, values,
												new string [] {"id", "label"},
												null, service_name,
												filters_query_mutex, ref filters_query_id, query_id);
							
						case "3":
								// The year string serves as both id and label. substr of a NULL
								// ReleaseDate is NULL, so ifnull shows 'Unknown Year', which
								// GetFiltersQuery recognizes when it comes back as a filter value.
								select_clause = "ifnull(substr(TVSeries.ReleaseDate, 1, 4), 'Unknown Year'), \r\n" +
								                "                             ifnull(substr(TVSeries.ReleaseDate, 1, 4), 'Unknown Year')";
								base_query += " AND TVSeries.id = TVEpisodes.SeriesID";
								// Groups on the first four characters, so '2004-09-22' and
								// '2004-01-01' both fall under 2004; the newest year comes first.
								string group_by3 = "GROUP BY substr(TVSeries.ReleaseDate, 1, 4) ORDER BY substr(TVSeries.ReleaseDate, 1, 4) DESC";
								string from_clause3 = "TVEpisodes, TVSeries";

								foreach (string table in tables) {
										from_clause3 += ", " + table;
								}

								string query3 = String.Format ("SELECT {0} \r\n" +
												"                  FROM {1}\r\n" +
												"                  WHERE {2}\r\n" +
												"                  {3}",
												select_clause, from_clause3, base_query, group_by3);

								return SendElementsFromQuery (categoryID, query3, values,
												new string [] {"id", "label"},
												null, service_name,
												filters_query_mutex, ref filters_query_id, query_id);
						}
								
						// Reached only for a category id other than 0 to 3.
						return - 1;
				}

				private string GetFiltersQuery (JsonArray filters, ArrayList values, ArrayList tables)
				{
						// Starting with a true condition lets every clause below begin with AND;
						// with no filters the WHERE stays 1 = 1.
						string base_filter = "1 = 1";
						string table_instance;

						if (filters != null)
								foreach (JsonObject filter in filters) {
										// Filter ids reuse the category ids from
										// SendTVSeriesFilters. Each filter adds one ? and pushes
										// its value, except the unknown-year case.
										switch (filter ["id"].ToString ()) {
										case "0":
												base_filter += " AND TVSeries.id = TVEpisodes.SeriesID\r\n" +
																"                                             AND TVEpisodes.SeriesID = ?";
												values.Add (filter ["value"]);
												break;
										case "1":
												// Each actor filter gets its own alias, so two actor
												// filters require an episode linked to both persons
												// rather than one link row matching both ids.
												table_instance =
																GetTableInstanceName ("TVEpisode2Person", tables);
												base_filter += String.Format (" AND {0}.EpisodeID = TVEpisodes.id\r\n" +
																"                                                            AND {0}.PersonID = ?",
																table_instance);
												values.Add (filter ["value"]);
												break;
										case "2":
												table_instance =
																GetTableInstanceName ("TVEpisode2Genre", tables);
												base_filter += String.Format (" AND {0}.EpisodeID = TVEpisodes.id\r\n" +
																"                                                            AND {0}.GenreID = ?",
																table_instance);
												values.Add (filter ["value"]);
												break;
										case "3":
												// The 'Unknown Year' label matches series with no
												// release date and binds no value, which keeps
												// placeholders and values aligned.
												if (filter ["value"].Equals ("Unknown Year")) {
														base_filter += " AND TVSeries.id = TVEpisodes.SeriesID\r\n" +
														"                                                 AND TVSeries.ReleaseDate IS NULL";
														break;
												}
												else {
														base_filter += " AND TVSeries.id = TVEpisodes.SeriesID\r\n" +
																"                                                 AND TVSeries.ReleaseDate LIKE ?";
														// Prefix match on the year: the value 2004 binds
														// '2004%', which matches '2004-09-22'.
														values.Add (filter ["value"] + "%");
												}
												break;
										default:
												// An unrecognized filter id returns an empty string
												// and drops the clauses already built; values
												// already pushed stay in the list.
												return "";
										}
								}

						return base_filter;
				}

				/// <summary>
				/// Allocates the next numbered alias for a link table. It scans the table list for
				/// entries of the form 'Name NameN', reads the single digit after the alias, takes
				/// the highest, adds one, appends 'Name NameN' for the FROM clause and returns the
				/// alias. With 'TVEpisode2Genre TVEpisode2Genre1' present it adds and returns
				/// TVEpisode2Genre2; with no entry it returns TVEpisode2Genre1.
				/// </summary>
				private string GetTableInstanceName (string current_table, ArrayList current_tables)
				{
						int max_instance = 0;
						foreach (string table_name in current_tables) {
								string strRegex = String.Format ("{0} {0}([0-9])", current_table);
								Match match = Regex.Match (table_name, strRegex);
								if (match.Success) {
										int this_instance = Convert.ToInt32 (match.Groups [1].Value);
										if (this_instance > max_instance) {
												max_instance = this_instance;
										}
								}
						}
						max_instance++;
						current_tables.Add (String.Format ("{0} {0}{1}", current_table, max_instance));
						return String.Format ("{0}{1}", current_table, max_instance);
				}
				#endregion

				#region Seasons of TV Series

				/// <summary>
				/// Shared by GetTVSeasonsFiltered and GetTVSeasonExtendedInformation, so a call to
				/// either marks a running call of the other as superseded.
				/// </summary>
				private static object seasons_query_mutex = new Object ();
				private static int seasons_query_id = 0;

				public int GetTVSeasonsFiltered (string service_name, JsonArray filters,
								JsonArray columns, int query_id)
				{
						lock (seasons_query_mutex) {
								seasons_query_id = query_id;
						}

						// invalid query ID == -1
						if (query_id == -1) {
								return 0;
						}

						ArrayList values = new ArrayList ();
						ArrayList tables = new ArrayList ();

						string select_clause = DatabaseTVSeasonInfo.Provider.Select + "," + DatabaseTVSerieInfo.Provider.Select;
						// The column aliases reuse generic element names: SeasonNumber goes out as
						// ArtistName and SeriesID as FilmID. Their order must match needed_fields,
						// because rows are read by position.
						select_clause = "TVSeasons.Poster as PosterUri," +
										"TVSeries.Name as Title," +
										"TVSeasons.SeasonNumber as ArtistName," +
										"TVSeasons.SeriesID as FilmID," +
										"TVSeries.ReleaseDate as ReleaseDate";
										
						string base_query = GetFiltersQuery (filters, values, tables);
						base_query += " AND TVEpisodes.SeriesID = TVSeries.id AND TVSeasons.SeriesID = TVEpisodes.SeriesID"; 
						string group_by = "GROUP BY TVSeasons.id ORDER BY TVSeries.Name, TVSeasons.SeasonNumber";
						string from_clause = "TVEpisodes, TVSeasons, TVSeries";

						foreach (string table in tables) {
								from_clause += ", " + table;
						}
						string query = "";
						// Without filters, a plain join of seasons to series is used, needing no
						// episodes and no bindings. With filters, episodes are joined so
						// episode-level filters apply, and grouping by season id removes the
						// duplicates that one row per episode would produce.
						if ((filters == null) || (filters.Count == 0)) {
								query = String.Format (" \r\n" +
										"                                    select TVSeasons.Poster  as PosterUri,TVSeries.Name  as Title,TVSeasons.SeasonNumber as ArtistName,\r\n" +
										"                                    TVSeasons.SeriesID as FilmID,TVSeries.ReleaseDate as ReleaseDate \r\n" +
										"                                    from `TVSeasons` inner join TVSeries on (TVSeries.Id = TVSeasons.SeriesId)");
						} else {
								query = String.Format ("SELECT {0} \r\n" +
										"                  FROM {1}\r\n" +
										"                  WHERE {2}\r\n" +
										"                  {3}",
										select_clause, from_clause, base_query, group_by);
						}

						ArrayList current_dictionaries = new ArrayList ();
						List<string> needed_fields = new List<string>
						{"PosterUri","Title",
                         "ArtistName","FilmID",
                         "ReleaseDate"};
						using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (query, values.ToArray ()))) {
								while (reader.Read ()) {
										int j = 0;
										JsonObject current_element = new JsonObject ();
										foreach (var column in needed_fields) {
												string value = reader.Get<string> (j);
												// Empty and null values become a single space, which
												// also guarantees that the Substring below has a
												// character to read.
												if (value == "" || value == null) {
														value = " "; //Json can not work with null
												}
												if (column == "Title"){
												    // Only titles that start lowercase are title-cased,
												    // so 'the wire' becomes 'The Wire'; titles that
												    // start uppercase are sent unchanged.
												    if (Char.IsLower(value.Substring(0, 1), 0)) {
												            value = UpFirstCharWords(value);
												    }
												}
												current_element.Add (column, value);
												j++;
										}
										AddCoverToElement(current_element);
										current_dictionaries.Add (current_element);
										// only stream 50 elements at time
										if (current_dictionaries.Count > 50) {
												// A partial batch is sent once more than 50 elements
												// are gathered. The shared id is then checked, and
												// the method returns -1 if a newer request has
												// replaced this one.
												SendElements (service_name, "",
																current_dictionaries, seasons_query_mutex,
																seasons_query_id, query_id, false);
												lock (seasons_query_mutex) {
														if (seasons_query_id != query_id)
																return - 1;
												}
										}
								}
						}

						// This last call passes true to mark the end of the query's stream, and it
						// also runs when there were zero rows.
						SendElements (service_name, "",
										current_dictionaries, seasons_query_mutex,
										seasons_query_id, query_id, true);
						return 0;
				}
				/// <summary>
				/// Uses a fixed en-US culture without user overrides, so casing does not depend on
				/// machine settings. ToTitleCase uppercases the first letter of each word and
				/// lowercases the rest, leaving fully uppercase words alone.
				/// </summary>
				public string UpFirstCharWords(string LowerString)
				{
				   System.Globalization.CultureInfo MyCultureInfo = new System.Globalization.CultureInfo("en-US", false);
				   // Gets the TextInfo instance for the en-US culture.
				   System.Globalization.TextInfo MyTextInfo = MyCultureInfo.TextInfo;
				   // Changes a string to title case
				   return MyTextInfo.ToTitleCase(LowerString);
				}
				/// <summary>
				/// Computed once, when the class is first used: the media-art folder under the
				/// user's XDG cache directory, with .cache as the fallback.
				/// </summary>
				private static string root_path = Path.Combine (XdgBaseDirectorySpec.GetUserDirectory ("XDG_CACHE_HOME", ".cache"), "media-art");
				
				/// <summary>
				/// Adds cover lookup data to a season element from GetTVSeasonsFiltered, which must
				/// already hold Title and ArtistName. The series title plus ' (TV Show)' acts as
				/// the artist and 'Season ' plus the season number as the album. For example, Title
				/// 'Lost' and ArtistName '2' give the trimmed id for 'Lost (TV Show)' and 'Season
				/// 2', followed by '.jpg'.
				/// </summary>
				internal void AddCoverToElement(JsonObject element) {
					string season = "Season " + element["ArtistName"];
					string serie = element["Title"] + " (TV Show)";
					
					if (serie == " ") serie = null;
					string cover = CoverArtSpec.CreateArtistAlbumId (serie, season).Trim ();
					cover += ".jpg";
					string path = Banshee.Base.CoverArtSpec.RootPath;
										
					if (element.ContainsKey("PosterUri")) {
						// The poster path from the database is also offered as CoverUri.
						element.Add("CoverUri", element["PosterUri"]);
					}
					element.Add("RootPath", root_path);	
					element.Add("CoverName", cover);
				}

				#endregion

				#region Full Seasons of Episode
				public int GetTVSeasonExtendedInformation (string service_name, int query_id, int iSeasonID)
				{
						// Shares the seasons id with GetTVSeasonsFiltered, so this request
						// supersedes a running season listing and the reverse.
						lock (seasons_query_mutex) {
								seasons_query_id = query_id;
						}

						// invalid query ID == -1
						if (query_id == -1) {
								return 0;
						}

						var results = new ArrayList ();
						var seasonID = new ArrayList () {iSeasonID};

						String query_seasons = String.Format ("SELECT {0} \r\n" +
								"                  FROM TVEpisodes\r\n" +
								"                  WHERE TVEpisodes.SeasonID = ?",
							DatabaseTVEpisodeInfo.Provider.Select);

						// Episodes are loaded through the provider and serialized; TrackID and id
						// below are keys of that serialized row.
						JsonObject[] results_seasons = toJsonObject (getFromDB<DatabaseTVEpisodeInfo,
							                               BansheeModelProvider<DatabaseTVEpisodeInfo>> (query_seasons, seasonID));

						// Once gotten the query, calls phase two where is parsed to add to the field Actors and Genre.

						for (int jResult = 0; jResult < results_seasons.Length; jResult++) {

								string trackID = results_seasons [jResult]["TrackID"] as string;
								// TrackID arrives as a string from serialization and is parsed in
								// base 10 to fetch the track that supplies the URI.
								DatabaseTrackInfo trackInfo = DatabaseTrackInfo.Provider.FetchSingle (Convert.ToInt32 (trackID, 10));

								results_seasons [jResult].Add ("Uri", trackInfo.Uri.AbsoluteUri);
								// 1) Getting actors of this episode
								String query_actors = @"SELECT 
                       Persons.Name, TVEpisode2Person.Character 
                  FROM Persons, TVEpisode2Person
                  WHERE TVEpisode2Person.EpisodeID = ? AND
                        TVEpisode2Person.PersonID = Persons.PersonID
                  GROUP BY TVEpisode2Person.PersonID
                  ORDER BY TVEpisode2Person.PersonID";
								ArrayList actors = new ArrayList ();
								// The episode id from the serialized row is the only binding, for
								// the single ? in the actor query.
								using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (query_actors, results_seasons [jResult]["id"]))) {
										while (reader.Read ()) {
												JsonObject person = new JsonObject ();
												person.Add ("Name", reader.Get<string> (0));
												person.Add ("Character", reader.Get<string> (1));
												actors.Add (person);
										}
								}
								results_seasons [jResult].Add ("Actors", actors.ToArray ());

								// 2) Getting genres of this episode
								String query_genres = @"SELECT 
                       Genres.Name
                  FROM Genres, TVEpisode2Genre
                  WHERE TVEpisode2Genre.EpisodeID = ? AND
                        TVEpisode2Genre.GenreID = Genres.GenreID
                  GROUP BY TVEpisode2Genre.GenreID";
								ArrayList genres = new ArrayList ();
								using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (query_genres, results_seasons [jResult]["id"]))) {
										while (reader.Read ()) {
												genres.Add (reader.Get<string> (0));
										}
								}
								results_seasons [jResult].Add ("Genres", genres.ToArray ());

								// Fixing the query_id to make equal checks on caller function.
								results_seasons [jResult]["query_id"] = query_id;

								// Sending data to client, in smaller packets = 10.
								results.Add (results_seasons [jResult]);
								// A partial batch is sent once more than 10 episodes are
								// collected, with false marking that more may follow. The final
								// send below passes true, and its result is returned.
								if (results.Count > 10) {
										SendElements (service_name, null, results,
												seasons_query_mutex, seasons_query_id, query_id, false);
								}
						}

						return SendElements (service_name, null, results,
								seasons_query_mutex, seasons_query_id, query_id, true);
				}

				#endregion
		}
}
