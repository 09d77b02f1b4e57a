/*
 * Lets a JSON front end browse the film and music albums of one Banshee source, narrowed by filter
 * choices. UpdateAlbumsSelectedTable fills the temp table AlbumsSelected with the matching album
 * IDs. GetFilmsFiltered then streams those albums in batches, and SendFilterElements lists the
 * values each filter category still offers within the selection. The static films_query_id,
 * guarded by films_query_mutex, records the newest query, so a later call or ClearFilmQueries
 * makes a running stream stop early. Film details with tracks and saved playback positions, and
 * the per-track position marks of LastPlayPosition, are served from the same database.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Banshee.ServiceStack;
using ObvaTo;
using Hyena.Data.Sqlite;
using Banshee.Query;
using Banshee.PlaybackController;
using Hyena;
using Hyena.Json;

namespace Banshee.Brarodex 
{
    public class FilmDatabaseServer: CommonDatabaseExportJson 
    {
        /// <summary>
        /// Static lock object shared by every instance; it guards films_query_id.
        /// </summary>
        static object films_query_mutex = new object();
        /// <summary>
        /// Id of the newest film query; GetFilmsFiltered sets it and ClearFilmQueries sets it to
        /// -1, and a stream in progress compares it with its own id to see whether it has been
        /// replaced.
        /// </summary>
        static int films_query_id = 0;
        /// <summary>
        /// Resolved once when the type is initialised: the XDG_CACHE_HOME directory, or ".cache" as
        /// the fallback, with "media-art" appended.
        /// </summary>
        static string root_path = System.IO.Path.Combine(XdgBaseDirectorySpec.GetUserDirectory ("XDG_CACHE_HOME", ".cache"), "media-art");
        
        /// <summary>
        /// The ids "0" to "3" sent here are the same keys that UpdateAlbumsSelectedTable reads from
        /// filter["id"] and that SendFilterElements receives as categoryID.
        /// </summary>
        public int SendFilmFilters(string service_name) {
                var elements = new [] { 
                    new Dictionary<string, object>() {{"id","0"}, {"label", "ACTOR"}},
                    new Dictionary<string, object>() {{"id","1"}, {"label", "DIRECTOR"}},
                    new Dictionary<string, object>() {{"id","2"}, {"label", "GENRE"}},
                    new Dictionary<string, object>() {{"id","3"}, {"label", "YEAR"}}                                          
                    };
                
                var elements_filters = new JsonObject();
                elements_filters.Add("elements",toJsonObject(elements));
                // Filter categories always go out with query_id 0, whatever film query is current.
                elements_filters.Add("query_id",0);
                return  SendData(service_name, elements_filters);
        }
        
        public int ClearFilmQueries(){
            lock(films_query_mutex){
                // -1 never equals a real query id, so a GetFilmsFiltered loop running now sees it
                // at its next batch check and returns -1.
                films_query_id = -1;
            }
            return 0;
        }
        
        /// <summary>
        /// Finds the highest numbered alias already registered for current_table, records the next
        /// one and returns it. Example: with "T T1" and "T T3" in the list, last becomes 3, then 4;
        /// "T T4" is added and "T4" is returned. The group captures a single digit.
        /// </summary>
        private string GetTableInstanceName(string current_table, ArrayList current_tables){
            int last = 0;
            foreach(string table in current_tables){
                var match_string = String.Format("{0} {1}([0-9])", current_table, current_table);
                var tmatch = System.Text.RegularExpressions.Regex.Match(table, match_string);
                if(tmatch.Success){
                    var index = Convert.ToInt32(tmatch.Groups[1].Value);
                    if ( index > last){
                        last = index;
                    }
                }
            }
            last++;
            current_tables.Add(String.Format("{0} {1}{2}", current_table, current_table, last));
            return String.Format("{0}{1}", current_table, last);
        }
        
        /// <summary>
        /// Linear scan of all sources by UniqueId; returns null when none matches.
        /// </summary>
        public Banshee.Sources.Source GetSourceByName(string source_id){
            foreach(var candidate_source in ServiceManager.SourceManager.Sources){
                if (candidate_source.UniqueId == source_id){
                    return candidate_source;
                }
            }	 
            return null;
        }
        
        
        
        /// <summary>
        /// Rebuilds AlbumsSelected with the distinct album IDs from the source's tracks that pass
        /// every filter except one in ignore_category. The table is emptied on every call, so it is
        /// left empty when the source is unknown or of an unsupported type.
        /// </summary>
        public void UpdateAlbumsSelectedTable(JsonArray filters, string albumext_category, string ignore_category, string source_id)
        {       
            var cnn = ServiceManager.DbConnection;
            if(!cnn.TableExists("AlbumsSelected")){
                // A temp table lasts only for this connection, so its existence is checked each
                // time.
                cnn.Execute("create temp table AlbumsSelected (AlbumID INTEGER PRIMARY KEY)");
            }
            cnn.Execute("delete from AlbumsSelected");

            var source = GetSourceByName(source_id);
            if(source == null){
                return;
            }
            
            var smartplsource = source as Banshee.SmartPlaylist.SmartPlaylistSource;
            var plsource = source as Banshee.Playlist.PlaylistSource;
            var libsource = source as Banshee.Library.LibrarySource;
            
            string source_constraint = "";
            if (libsource != null) {
                // Library sources use their own attribute condition and keep only tracks whose
                // LastStreamError is '0'.
                source_constraint = libsource.AttributesCondition + " AND CoreTracks.LastStreamError='0'";
            }
            else if (smartplsource != null ) {
                // The playlist id is whatever follows the source's TypeName plus one more
                // character in source_id.
                source_constraint = String.Format("CoreTracks.TrackID IN (select CoreSmartPlaylistEntries.TrackID from CoreSmartPlaylistEntries WHERE CoreSmartPlaylistEntries.SmartPlaylistId='{0}')", source_id.Substring(source.TypeName.Length+1));
            }
            else if (plsource != null) {
                source_constraint = String.Format("CoreTracks.TrackID IN (select CorePlaylistEntries.TrackID from CorePlaylistEntries WHERE CorePlaylistEntries.PlaylistID='{0}')", source_id.Substring(source.TypeName.Length+1));
                
            }else {
                // A source that is none of library, smart playlist or playlist leaves
                // AlbumsSelected empty.
                return;
            }
            
            // No filters at all: every album in the source is selected.
            if (filters.Count == 0){
                string sql = String.Format("insert into AlbumsSelected select distinct(CoreTracks.AlbumID) FROM CoreTracks WHERE {0}", source_constraint);

                cnn.Execute(sql);
                return;
            }
            
            string filtered = ""; 
            // Values are appended in the same order as the ? placeholders added to filtered, which
            // is the order Execute binds them in.
            var filter_params = new List<object>();
            
            // Each filter is an object with "id" (the category key) and "value"; each kept filter
            // adds one " and (...)" clause, so all filters must hold together.
            foreach(JsonObject filter in filters){
                var filter_key = filter["id"].ToString();
                var filter_value = filter["value"].ToString();
                
                // identical means Clicked on the same Wall! So ignore it! cf band wall
                if((ignore_category !=null) && (filter_key == ignore_category)){
                    continue;
                }
                // If every filter is skipped, filtered stays empty and the insert below keeps only
                // source_constraint.
                filtered += " and (";
                
                // For music, the keys map onto CoreTracks columns directly; key "0" has no music
                // meaning and adds an always-true clause with no parameter.
                if(albumext_category=="music"){
                    switch(filter_key){
                        case "0":
                            filtered += "1 = 1";
                            break;
                        case "1":
                            filtered +=  String.Format("CoreTracks.{0} = ?", "ArtistID");
                            filter_params.Add(filter_value);
                            break;
                        case "2":
                            filtered +=  String.Format("CoreTracks.{0} = ?", "Genre");
                            filter_params.Add(filter_value);
                            break;
                        case "3":
                            filtered += String.Format("CoreTracks.{0}=?", "Year");
                            filter_params.Add(filter_value);
                            break;
                    }
                }else{
                    // For films, actor, director and genre choices are matched through the
                    // AlbumPerson and AlbumGenre link tables, and year through AlbumExt.
                    switch(filter_key){
                        case "0":
                            filtered +=  "AlbumExt.AlbumID in (Select distinct(AlbumPerson.AlbumID) from AlbumPerson where AlbumPerson.PersonID=? and AlbumPerson.Role='Actor')";
                            filter_params.Add(filter_value);
                            break;
                        case "1":
                            filtered +=  "AlbumExt.AlbumID in (Select distinct(AlbumPerson.AlbumID) from AlbumPerson where AlbumPerson.PersonID=? and AlbumPerson.Role='Director')";
                            filter_params.Add(filter_value);
                            break;
                        case "2":
                            filtered +=  "AlbumExt.AlbumID in (Select distinct(AlbumGenre.AlbumID) from AlbumGenre where AlbumGenre.GenreID=?)";
                            filter_params.Add(filter_value);
                            break;
                        case "3":
                            filtered +=  "AlbumExt.Year=?";
                            filter_params.Add(filter_value);
                            break;
                    }
                }
                filtered += ")";
            }
            if(albumext_category=="music"){
                string sql = String.Format("insert into AlbumsSelected select distinct(CoreTracks.AlbumID) FROM CoreTracks Where {0} {1}", source_constraint, filtered);
                cnn.Execute(sql, filter_params.ToArray());
                return;
            }else{
                // The inner join drops albums that have no AlbumExt row, so films without extended
                // data cannot be selected.
                string sql = String.Format("insert into AlbumsSelected select distinct(CoreTracks.AlbumID) FROM CoreTracks inner join AlbumExt on (CoreTracks.AlbumID = AlbumExt.AlbumID) Where {0} {1}", source_constraint, filtered);
                cnn.Execute(sql, filter_params.ToArray());
            }
            
        }
        
        /// <summary>
        /// Rebuilds AlbumsSelected without this category's own filter, so the list shows every
        /// value still open in this category while all other filters apply. Example: with GENRE and
        /// YEAR chosen, the genre list is built from albums that pass the year filter only.
        /// </summary>
        private int SendFilterElements(int categoryID, int query_id, JsonArray filters, string albumext_category, string source_id){
            var filtered_query = "";
            var filter_sorting = "";
            
            // With no filters the table is not rebuilt and the selection from the last
            // UpdateAlbumsSelectedTable call is reused.
            if(filters.Count > 0){
                UpdateAlbumsSelectedTable(filters, albumext_category, categoryID.ToString(), source_id);
            }
            
            
            
            if(albumext_category =="music"){
                switch(categoryID){
                    case 0:
                        // A query that returns no rows, so music gets an empty actor list.
                        filtered_query = "select 0 where 1 = 0";
                        break;// don't do this filters
                    case 1: //artist
                        filtered_query = "select distinct(CoreAlbums.ArtistID) as ID, CoreAlbums.ArtistName as Name from CoreAlbums where CoreAlbums.AlbumID in (select AlbumID from AlbumsSelected)";
                        filter_sorting = " order by Name";
                        break;
                   case 2: //genre
                        filtered_query = "select distinct(CoreTracks.Genre) as ID, CoreTracks.Genre as Name from CoreTracks where CoreTracks.AlbumID in (select AlbumID from AlbumsSelected)";
                        filter_sorting = " order by Name";
                        break;
                    case 3://year
                        filtered_query = "select distinct(CoreAlbums.Year) as ID, CoreAlbums.Year as Name from CoreAlbums where CoreAlbums.AlbumID in (select AlbumID from AlbumsSelected)";
                        filter_sorting = " order by Name Desc";
                        break;
                }

            }else{
                switch(categoryID){
                    case 0: //Actors
                        filtered_query = "select distinct(Persons.PersonID) as ID, Persons.Name as Name from Persons inner join AlbumPerson on (AlbumPerson.PersonID = Persons.PersonID and AlbumPerson.Role = 'Actor' and AlbumPerson.AlbumID in (select AlbumID from AlbumsSelected))";
                        filter_sorting = " order by Name";
                        break;
                   case 1://Director
                        filtered_query = "select distinct(Persons.PersonID) as ID, Persons.Name as Name from Persons inner join AlbumPerson on (AlbumPerson.PersonID = Persons.PersonID and AlbumPerson.Role = 'Director' and AlbumPerson.AlbumID in (select AlbumID from AlbumsSelected))";
                        filter_sorting = " order by Name";
                        break;
                   case 2://Genre
                        filtered_query = "select distinct(Genres.GenreID) as ID, Genres.Name as Name from Genres inner join AlbumGenre on (AlbumGenre.GenreID = Genres.GenreID and AlbumGenre.AlbumID in (select AlbumID from AlbumsSelected))";
                        filter_sorting = " order by Name";
                        break;
                   case 3://Year
                        // Year 0 or below is left out of the film year list.
                        filtered_query = "select distinct(Year) as ID, Year as Name from AlbumExt inner join AlbumsSelected on (AlbumsSelected.AlbumID = AlbumExt.AlbumID) where Year > 0";
                        filter_sorting = " order by Name Desc";
                        break;
                }

            }
        
            var parameters = new ArrayList();
            
            // The category id is sent as the element group name, and each row's ID and Name become
            // "id" and "label". The shared lock, the newest id by reference and this call's
            // query_id are passed along.
            return SendElementsFromQuery(categoryID.ToString(), filtered_query+filter_sorting, parameters, new string[] { "id" , "label" }, null, "FilmFilterElements", films_query_mutex, ref films_query_id, query_id);
        }
        
        /// <summary>
        /// Same schema as LastPlayPosition.CreateTable. GetTracksInAlbum left joins this table, so
        /// GetFilmExtendedInformation calls this first.
        /// </summary>
        private void CreatePositionMarks ()
        {
            if (!ServiceManager.DbConnection.TableExists ("LastPositionMarks")) {
                ServiceManager.DbConnection.Execute (@"CREATE TABLE LastPositionMarks (
                                                            BookmarkID          INTEGER PRIMARY KEY,
                                                            TrackID             INTEGER NOT NULL,
                                                            Position            INTEGER NOT NULL,
                                                            CreatedAt           INTEGER NOT NULL
                                                            )");
        }
        
        
        
     }
        
        
         /// <summary>
         /// Turns the current row into a JSON object with every column read as a string. Null or
         /// empty values are left out rather than added blank, so callers test with ContainsKey.
         /// For example, AlbumExt columns of an album with no AlbumExt row are absent.
         /// </summary>
         private JsonObject GetJsonFromReader(HyenaDataReader reader){
            var json_row = new JsonObject();
            for(var i=0; i < reader.Reader.FieldCount; i++){
                 var key = reader.Reader.GetName(i); 
                 var value = reader.Get<string>(i);
                 if(value == null || value == ""){
                     continue;
                 }
                 json_row.Add(key,value);
            }
            return json_row;
        }
        

        /// <summary>
        /// Streams the albums of the source that match the filters, then sends the genre, year,
        /// director and actor lists. Returns 0 when finished or cleared, and -1 when superseded or
        /// on any error.
        /// </summary>
        public int GetFilmsFiltered(string service_name, JsonArray filters, JsonArray columns, int query_id, string category, string source_id)
        {
            
            try{
            lock(films_query_mutex){
                // Recording this id makes any earlier query still streaming return -1 at its next
                // batch check.
                films_query_id = query_id;
            }
            // Id -1 only clears: the id is stored and nothing is sent.
            if (query_id == -1){
                return 0;
            }
            var albums = new ArrayList();
            
            
            string albumext_category = category; //e.g FilmGenre
            // Called before the album query, since that query reads AlbumsSelected.
            UpdateAlbumsSelectedTable(filters, albumext_category, null, source_id);
            
            var selected_albums_fields = "CoreAlbums.Title as OriginalTitle, ifnull(CoreAlbums.TitleSort, CoreAlbums.Title) as Title, ifnull(CoreAlbums.ArtistName, '') as ArtistName, ifnull(AlbumExt.Director, '') as Director, CoreAlbums.AlbumID as FilmID, AlbumExt.ArtworkID as ArtworkID, AlbumExt.ReleaseDate as ReleaseDate, AlbumExt.Year as Year, AlbumExt.Runtime as Runtime, AlbumExt.Rating as Rating, AlbumExt.Part as Part, AlbumExt.TrackCount as TrackCount";
            // Sorts on the binary value of the first character of Title, then on the upper-cased
            // title.
            var selected_albums = String.Format("select {0} from CoreAlbums left join AlbumExt on (AlbumExt.AlbumID = CoreAlbums.AlbumID) where CoreAlbums.AlbumID in (select AlbumID from AlbumsSelected) order by CAST(substr(Title,1,1) AS BINARY), UPPER(Title)", selected_albums_fields);

            using (var sreader = new HyenaDataReader (ServiceManager.DbConnection.Query (selected_albums))) {
                            
                    
                    while (sreader.Read ()) {
                        var json_ret = this.GetJsonFromReader(sreader);
                        // Rows with no title are not sent.
                        if(json_ret.ContainsKey("Title") && (json_ret["Title"].ToString() != "")){
                            json_ret.Add("RootPath", Banshee.Base.CoverArtSpec.RootPath);
                            if (!json_ret.ContainsKey("ArtworkID")){
                                // With no stored ArtworkID, an id is derived from artist and
                                // original title. ArtistName that ifnull turned into '' was
                                // dropped by GetJsonFromReader, so null is passed then.
                                json_ret["ArtworkID"] = Banshee.Base.CoverArtSpec.CreateArtistAlbumId(json_ret.ContainsKey("ArtistName")?json_ret["ArtistName"].ToString():null, 
                                json_ret.ContainsKey("OriginalTitle")?json_ret["OriginalTitle"].ToString():null);
                            }
                                
                            json_ret["Title"] = NameCleaner.FilterTitle(json_ret["Title"].ToString());
                            
                            
                            albums.Add(json_ret);
                            
                            // Once more than ten albums are buffered they go out as a non-final
                            // batch, followed by a check whether this query is still the newest.
                            if(albums.Count > 10){
                                SendElements(service_name, "", albums, films_query_mutex, films_query_id, query_id, false);
                                lock(films_query_mutex){
                                    if ((films_query_id != query_id)){
                                        return -1;
                                    }
                                }
                            }                        
                        }
                    }	 
            }
            // The final send goes out before the filter lists, because each SendFilterElements
            // call may rebuild AlbumsSelected.
            SendElements(service_name, "", albums, films_query_mutex, films_query_id, query_id, true);
            // These calls run in the order genre, year, director (1), actor (0).
            SendFilterElements(2, query_id, filters, albumext_category, source_id);//GENRE
            SendFilterElements(3, query_id, filters, albumext_category, source_id);//YEAR
            SendFilterElements(1, query_id, filters, albumext_category, source_id);//PEOPLE
            SendFilterElements(0, query_id, filters, albumext_category, source_id);//PEOPLE
            }catch (Exception e){
                System.Console.WriteLine("ERR: "+e.Message+" : "+e.StackTrace);
                return -1;
            }
            return 0;
            
                        
        }
        
        /// <summary>
        /// Title-cases the text with the en-US culture without user overrides; .NET leaves
        /// all-uppercase words as they are. Each slash, backslash, bracket, parenthesis, newline,
        /// carriage return, dot, comma, hyphen, underscore, colon, space or plus then becomes one
        /// space. Example: "Alien: Resurrection" gives "Alien  Resurrection", with two spaces.
        /// </summary>
        public string UpFirstCharWords(string LowerString)
        {
            System.Globalization.TextInfo usTextInfo = (new System.Globalization.CultureInfo("en-US",false)).TextInfo;
    
            string nextString = usTextInfo.ToTitleCase(LowerString);
            nextString = System.Text.RegularExpressions.Regex.Replace(nextString, @"\\|[/]|\[|\]|\(|\)|\n|\r|\.|\,|-|_|:| |\+", " ");
            return nextString;

        }
    
      
    
        
        /// <summary>
        /// Returns one JSON object per track of the album. Position and BookmarkID are present only
        /// when the track has a saved mark.
        /// </summary>
        private ArrayList GetTracksInAlbum(string album_id)
        {
            var tracks = new ArrayList();
            var sql = "select CoreTracks.TrackID as TrackID, CoreTracks.BitRate as BitRate, CoreTracks.TrackNumber as TrackNumber, CoreTracks.Uri as Uri, LastPositionMarks.Position as Position, LastPositionMarks.BookmarkID as BookmarkID from CoreTracks left join LastPositionMarks on (CoreTracks.TrackId = LastPositionMarks.TrackId) where CoreTracks.AlbumID = ?";
            using (HyenaDataReader trackreader = new HyenaDataReader (ServiceManager.DbConnection.Query (sql, album_id))) {  
                while(trackreader.Read()) {
                        var track = GetJsonFromReader(trackreader);
                        var uri = track["Uri"].ToString();
                        // The displayed title is the file name taken from the URI's absolute path.
                        // A row without Uri throws here, which the caller catches.
                        var trackname = System.IO.Path.GetFileName(new Hyena.SafeUri(uri).AbsolutePath);
                        
                        track.Add("Title", trackname);
                        tracks.Add(track);
                }
             }
            return tracks;
        }
        
        /// <summary>
        /// Sends one message with the film's details, genres, actors and tracks and returns the
        /// result of SendData. Returns -1 when no album has this id or on any error, such as an
        /// album_id that is not an integer.
        /// </summary>
        public int GetFilmExtendedInformation(string service_name, int query_id, string album_id, string category)
        {
            try{
                 CreatePositionMarks();
                 var selected_albums_fields = "CoreAlbums.Title as OriginalTitle, ifnull(CoreAlbums.TitleSort, CoreAlbums.Title) as Title, ifnull(CoreAlbums.ArtistName, '') as ArtistName, ifnull(AlbumExt.Director, '') as Director, CoreAlbums.AlbumID as FilmID, AlbumExt.ArtworkID as ArtworkID, AlbumExt.ReleaseDate as ReleaseDate, AlbumExt.Year as Year, AlbumExt.Runtime as Runtime, AlbumExt.Rating as Rating, AlbumExt.Synopsis as Synopsis, AlbumExt.Part as Part, AlbumExt.TrackCount as TrackCount, AlbumExt.Trailer as TrailerSource";
                 var selected_albums = String.Format("select {0} from CoreAlbums left join AlbumExt on (AlbumExt.AlbumID = CoreAlbums.AlbumID) where CoreAlbums.AlbumID = ?", selected_albums_fields);
    
                using (var sreader = new HyenaDataReader (ServiceManager.DbConnection.Query (selected_albums, album_id))) {
                    
                        // Only the first row is used, since the method returns inside the loop.
                        while (sreader.Read ()) {
                            var json_ret = this.GetJsonFromReader(sreader);
                            
                            var genres = Banshee.Collection.Database.DatabaseAlbumGenre.GetGenresFromAlbumStrings(int.Parse(album_id));
                            if(genres.Count > 0){
                                json_ret.Add("Genres", genres);
                            }
                            
                            var actors = Banshee.Collection.Database.DatabaseAlbumPerson.GetPersonsFromAlbumStrings(int.Parse(album_id), "Actor");
                            if(actors.Count > 0){
                                json_ret.Add("Actors", actors);
                            }
                            var tracks = GetTracksInAlbum(album_id);
                            json_ret.Add("Tracks", tracks);
                            json_ret.Add("query_id", query_id);                        
                            // Trailer streams are cached per TrailerSource key in youtube_links,
                            // which lasts as long as this instance.
                            if (json_ret.ContainsKey("TrailerSource")){
                                var trailer_key = json_ret["TrailerSource"].ToString();
                                if(youtube_links.ContainsKey(trailer_key)){
                                    json_ret.Add("TrailerField", youtube_links[trailer_key]);
                                }else{
                                    //Make sure this gets to front end - need to finish streaming
                                    SendData(service_name, json_ret);
                                    var source = Banshee.Collection.Database.DatabaseFilmInfo.GetTrailerStream(trailer_key);
                                    if (source == null ){
                                            // A failed lookup is cached as "", so that key is not
                                            // looked up again by this instance.
                                            source = "";
                                    }
                                    youtube_links.Add(trailer_key, source);
                                    json_ret.Add("TrailerField", source);
                                }
                                
                            }else{
                                json_ret.Add("TrailerField", "");
                            }
                            return SendData(service_name, json_ret);
                        }
                }                
            }catch(Exception e){
                System.Console.WriteLine("immersed ERR: "+e.Message);
            }
            return -1;

        }
        
       
        /// <summary>
        /// Maps a TrailerSource key to its resolved stream, or to "" when none was found.
        /// </summary>
        private Dictionary<string, string> youtube_links = new Dictionary<string, string>();

    }
    
    /// <summary>
    /// Stores and reports a saved playback position per track in LastPositionMarks.
    /// </summary>
    public class LastPlayPosition: CommonDatabaseExportJson 
    {
        /// <summary>
        /// Creates the table if needed and stores the position through AddMark; its success result
        /// is ignored.
        /// </summary>
        internal void SetLastPositionForTrack(string service_name, int track_id, int position)
        {
            if (!ServiceManager.DbConnection.TableExists ("LastPositionMarks")) {
                CreateTable();
            }
            
            var date = System.DateTime.Now;
            AddMark (track_id, (uint)position);
        }

        /// <summary>
        /// Replies with the TrackID and its stored Position.
        /// </summary>
        internal int GetLastPositionForTrack(string service_name, int track_id)
        {
            CreateTable();
            JsonObject response = new JsonObject ();
            response.Add ("TrackID", track_id);
            response.Add ("Position", ServiceManager.DbConnection.Query<int> (
                "SELECT Position FROM LastPositionMarks WHERE TrackID = ?", track_id));
            return SendData (service_name, response);
        }
        
        /// <summary>
        /// Creates LastPositionMarks only when it is missing, so calling it again is harmless.
        /// </summary>
        public static void CreateTable ()
        {
            if (!ServiceManager.DbConnection.TableExists ("LastPositionMarks")) {
                ServiceManager.DbConnection.Execute (@"
                       CREATE TABLE LastPositionMarks (
                           BookmarkID          INTEGER PRIMARY KEY,
                           TrackID             INTEGER NOT NULL,
                           Position            INTEGER NOT NULL,
                           CreatedAt           INTEGER NOT NULL
                       )
                   ");
           }
        }
        
        /// <summary>
        /// Deletes any earlier mark for the track before inserting, so at most one mark per track
        /// is kept. Position is stored unchanged, in the units the caller passes. If the delete
        /// fails, the insert is skipped and false is returned.
        /// </summary>
        public  bool AddMark (int track_id, uint position)
        {
            // A failed delete or insert is logged and returns false.
            try{
                if(Remove(track_id)){
                    System.Console.WriteLine("LastPositionMarks, main thread? {0}", Hyena.ThreadAssist.InMainThread);
                    var date = System.DateTime.Now;
                    // Position is written without conversion; seconds is not used by the insert.
                    var seconds = position / 1000;
                    ServiceManager.DbConnection.Execute (new HyenaSqliteCommand (@"
                    INSERT INTO LastPositionMarks
                    (TrackID, Position, CreatedAt)
                    VALUES (?, ?, ?)", track_id, position, Hyena.DateTimeUtil.FromDateTime (date)));
                }
                else
                    return false;

            } catch(Exception e) {
                System.Console.WriteLine("ERR add mark:"+e.Message);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Deletes every mark whose TrackID is id. It returns false only when Execute throws, so
        /// deleting nothing still returns true.
        /// </summary>
        public  bool Remove (int id)
        {
            try {
                ServiceManager.DbConnection.Execute (String.Format("DELETE FROM LastPositionMarks WHERE TrackID = {0}", id));
            } catch(Exception e) {
                System.Console.WriteLine("Error Removing Bookmark",e.ToString ());
                return false;
            }
            return true;
        }
        
        
         

    }
}
