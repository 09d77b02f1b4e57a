/*
 * Looks up films in a remote movie web service that answers in XML, in two steps. QueryDataSource
 * sends the lower-cased search text with the user's UI language, and GetResponseMDB turns each
 * returned movie into a CResult scored by how many of its tags occur in the file name. Later,
 * GetMoreInfo takes a chosen DatabaseFilmInfo and fetches its full record by imdb id through
 * GetMoreInfoMDB. GetResMoreInfoMDB parses that record into an XMLFilmExtendedResult, and
 * FormatFilmForDBGetInfo copies it onto the same film. Language-dependent fields prefer the user's
 * two-letter language and fall back to English.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using System.Net;
using System.Security.Cryptography;
using System.Xml;
using System.IO;
using Hyena;
using Banshee.Base;
using Banshee.Collection.Database;
using Banshee.Collection;

using ObvaTo.TheMovieDB;

namespace ObvaTo.BrarodexDB
{
    public class BrarodexDBSource : IdentifierDataSource
    {
        public BrarodexDBSource ()
        {
        }        

        /// <summary>
        /// Appends matches to results rather than replacing them. Any failure, network or parsing,
        /// is written to the console and swallowed, so the caller sees only the entries added
        /// before the error, possibly none.
        /// </summary>
        public override void QueryDataSource (List<CResult> results, string search_string, string filename)
        {
            try {
                // Two-letter code of the UI culture, e.g. "es"; sent as lang so the service can
                // answer in that language.
                string userlang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                string strResp = "";

                // The search text is lower-cased and escaped, so "Blade Runner" goes out as
                // "blade%20runner".
                string real_request = string.Format ("http://api.moviedata.example/3.0/movies?q={0}&lang={1}&format=xml", Uri.EscapeDataString (search_string.ToLower()), userlang);
                HttpWebRequest request = WebRequest.Create (real_request) as HttpWebRequest;
                strResp = string.Empty;
                request.KeepAlive = true;

                Console.WriteLine (real_request);
                // Blocks until the whole body is read; the using blocks close the response and
                // reader even if reading throws.
                using (HttpWebResponse response = request.GetResponse () as HttpWebResponse) 
                { 
                    using (StreamReader objReader = new StreamReader(response.GetResponseStream())) 
                        strResp = objReader.ReadToEnd (); 
                } 
                GetResponseMDB(results, strResp, filename);
            }
            catch (Exception ex)
            {
                Console.WriteLine (ex.Message);
                Console.WriteLine (ex.StackTrace);
            }
        }   

        /// <summary>
        /// Builds one CResult per /movies/movie element. Each movie must carry year,
        /// original_title, aka_title, userlang_title and imdb children; a missing one throws on
        /// InnerText, the exception reaches the handler in QueryDataSource, and the movies before
        /// it stay added.
        /// </summary>
        private void GetResponseMDB (List<CResult> results, string strResp, string filename)
        {
            if (strResp == "")
                return;

            // Lower-cased once so the tag check below is case-insensitive on both sides.
            filename = filename.ToLower();
            
            new StringReader (strResp);
            XmlDocument doc = new XmlDocument ();
            // With no resolver, external DTDs and entities named in the response are not fetched.
            doc.XmlResolver = null;
            doc.LoadXml (strResp);
            XmlNodeList list = doc.SelectNodes ("/movies/movie");
            
            foreach (XmlNode node in list) {
                CResult res = new CResult ();
                res.released = node ["year"].InnerText;
                // All three title variants are kept in a fixed order: original, aka, then the
                // user-language title.
                res.all_names = new string []{node ["original_title"].InnerText, 
                                                node ["aka_title"].InnerText, 
                                                node ["userlang_title"].InnerText};
                res.imdb = node ["imdb"].InnerText;
                XmlNodeList lista_tags = node.SelectNodes ("tags/tag");
                // Scores the match: each tag whose lower-cased text occurs anywhere in the file
                // name adds one, so for "alien.1979.dvdrip.avi" and tags "Alien" and "1979" the
                // film gains 2.
                foreach (XmlNode tag in lista_tags)
                {
                    string t_txt = tag.InnerText;
                    if (filename.IndexOf(t_txt.ToLower()) >= 0)
                        res.tags += 1;
                }   
                results.Add (res);
            }
        }


        /// <summary>
        /// Copies the extended record onto the database film. Scalar fields are overwritten and
        /// TitleSort takes the title. Genres and persons are cleared first, so when the extended
        /// record has none the film ends with empty lists rather than keeping its old ones.
        /// </summary>
        private void FormatFilmForDBGetInfo (XMLFilmExtendedResult film_extended_info,
                                                 DatabaseFilmInfo film)
        {
            film.Trailer = film_extended_info.Trailer;
            film.ReleaseDate = film_extended_info.ReleaseDate;
            film.Runtime = film_extended_info.Runtime;
            film.Poster = film_extended_info.Poster;
            film.PosterBig = film_extended_info.PosterBig;
            film.Posters = film_extended_info.Posters;
            film.Synopsis = film_extended_info.Synopsis;
            film.Aka = film_extended_info.Aka;
            film.Title = film_extended_info.Title;
            film.TitleSort = film_extended_info.Title;
            film.genres.Clear ();
            if (film_extended_info.X_Genres != null) {
                foreach (ObvaTo.TheMovieDB.ExtractorDBGenreInfo gen in film_extended_info.X_Genres) {
                  film.genres.Add (gen);
                }
            }
            film.persons.Clear ();
            if (film_extended_info.X_Persons != null) {
            	foreach (ObvaTo.TheMovieDB.ExtractorDBPersonInfo person in film_extended_info.X_Persons)
                    film.persons.Add (person);
            }
        }

        /// <summary>
        /// Turns a /movies/movie search response into an ArrayList of ExtractorDBFilmInfo with
        /// title, aka, imdb id and year; returns null for an empty response.
        /// </summary>
        private ArrayList GetResponseManual_MDB (string strResp)
        {
            if (strResp == "")
                return null;

            new StringReader (strResp);
            XmlDocument doc = new XmlDocument ();
            doc.XmlResolver = null;
            
            doc.LoadXml (strResp);
            XmlNodeList list = doc.SelectNodes ("/movies/movie");
                     
            ArrayList films = new ArrayList ();
            
            foreach (XmlNode node in list) {
                ObvaTo.TheMovieDB.ExtractorDBFilmInfo film = 
                        new ObvaTo.TheMovieDB.ExtractorDBFilmInfo ();
                
                film.Title = node ["original_title"].InnerText;
                film.Aka = node ["aka_title"].InnerText;
                film.ImdbId = node ["imdb"].InnerText;
                film.ReleaseDate = node ["year"].InnerText;
         
               
                // levenshtein must parse as an integer or Convert throws. Only positive values set
                // Score, scaled by 100, so 85 gives 0.85; zero or negative leaves Score at its
                // default.
                if (Convert.ToInt32 (node ["levenshtein"].InnerText) >0 )
                    film.Score = float.Parse (node ["levenshtein"].InnerText) / 100.0f;
                
                films.Add (film);
                                
            }
            return films;
        }


        /// <summary>
        /// Returns the same object it was given, filled in place when the service knows the film; a
        /// null result from the lookup leaves the film untouched. Errors from the lookup propagate
        /// to the caller.
        /// </summary>
        public override object GetMoreInfo (object boxed_film)
        {
            string userlang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            DatabaseFilmInfo film = boxed_film as DatabaseFilmInfo;
            try
            {
                var more_info = new XMLFilmExtendedResult ();
                more_info = GetMoreInfoMDB(film.ImdbId, userlang);
                if (more_info != null)
                    FormatFilmForDBGetInfo (more_info, film);

            }
            catch (Exception e)
            {
                throw e; 
            }
            return film;
        }

        /// <summary>
        /// Fetches and parses one movie by imdb id. Returns null for a null or empty id, an HTTP
        /// 404, an empty body, or a body without /movie/title; other web and parsing errors are
        /// rethrown.
        /// </summary>
        public ObvaTo.TheMovieDB.XMLFilmExtendedResult GetMoreInfoMDB (string imdb, string userLang)
        {
            if (imdb == null || imdb == "")
                return null;
            


            try
            {
            string real_request = "";
            string strResp = "";
            string url = "http://api.moviedata.example/3.0/movies/{0}?format=xml";
                real_request = string.Format (url, imdb);
                HttpWebRequest request = WebRequest.Create (real_request) as HttpWebRequest;
                strResp = string.Empty;

                using (WebResponse response = request.GetResponse ()) 
                { 
                    using (StreamReader objReader = new StreamReader(response.GetResponseStream())) 
                        strResp = objReader.ReadToEnd (); 
                } 
                if (strResp != "")
                {
                    ObvaTo.TheMovieDB.XMLFilmExtendedResult resp;
                    resp = GetResMoreInfoMDB(strResp,userLang);
                    if (resp != null)
                        return resp;
                }

            }
            catch (WebException ex) {
                // A 404 means the service has no record for this id, which is reported as null
                // instead of an error.
                var response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound) {
                    return null;
                }
                throw ex;
            }
            catch (Exception e)
            {
                throw e; 

            }
            return null;
        }

        /// <summary>
        /// Parses a single /movie document. The title element is required; without it the method
        /// returns null before reading anything else.
        /// </summary>
        private ObvaTo.TheMovieDB.XMLFilmExtendedResult GetResMoreInfoMDB (string strResp, string Userlang)
        {
            if (strResp =="")
                return null;

            try
            {

            ObvaTo.TheMovieDB.XMLFilmExtendedResult film = new ObvaTo.TheMovieDB.XMLFilmExtendedResult ();              
            
            new StringReader (strResp);
            XmlDocument doc = new XmlDocument ();
            doc.XmlResolver = null;
            doc.LoadXml (strResp);
            XmlNode node = doc.SelectSingleNode ("/movie/title");
            if (node == null)
                return null;

                //release_date
                XmlNode dateNode = doc.SelectSingleNode ("/movie/release_date");
                // release_date wins; year is only read when release_date is absent.
                if (dateNode != null)
                    film.ReleaseDate = dateNode.InnerText;
                else
                {
                    dateNode = doc.SelectSingleNode ("/movie/year");
                    if (dateNode != null)
                        film.ReleaseDate =dateNode.InnerText;
                }

                //Genres
                XmlNodeList list = doc.SelectNodes ("/movie/genres/genre");
                ArrayList generos = new ArrayList ();
                foreach (XmlNode generoNode in list) {
                    ObvaTo.TheMovieDB.ExtractorDBGenreInfo genero = new ObvaTo.TheMovieDB.ExtractorDBGenreInfo ();
                    genero.Name = generoNode.InnerText;
                    generos.Add (genero);
                }


                //Posters
                list = doc.SelectNodes ("/movie/posters/image");
                var posters = new List<string> ();

                // Every poster src goes into Posters in document order, and the first also becomes
                // PosterBig and Poster. Each image needs a src attribute or this throws. With no
                // images Poster stays null and Posters is empty.
                foreach (XmlNode posterNode in list) {

                string url = posterNode.Attributes["src"].Value;
                posters.Add (url);
                if (film.PosterBig == null)
                    film.PosterBig = new SafeUri (url);
                }

                film.Poster = film.PosterBig;
                film.Posters = posters.ToArray ();

                //Get AKAs
                string userAka = "";
                string enAka = "";
                list = doc.SelectNodes ("/movie/akas/aka");
                // Keeps the first English aka and, among akas in the user's language, the longest:
                // for "Alien" and "Alien, el octavo pasajero" both tagged es, the second wins.
                // Each aka needs a lang attribute.
                foreach (XmlNode akaNode in list) {
                    if (akaNode.Attributes["lang"].Value == "en"&&  enAka == "")
                    enAka = akaNode.InnerText;
                    if (akaNode.Attributes["lang"].Value == Userlang) {
                        if (userAka == "")
                        userAka = akaNode.InnerText;

                        if (userAka.Length < akaNode.InnerText.Length)
                        userAka = akaNode.InnerText;
                    }
                }
                    // The English aka is used only when none matched the user's language;
                    // otherwise Aka gets the user-language aka, which is empty when neither
                    // exists.
                    if (userAka == "" && enAka != "") {
                        film.Aka = enAka;
                    }
                    else if (Userlang == "es") {
                        film.Aka = userAka;
                    } else {
                        film.Aka = userAka;
                    }
                    //Original Title
                    film.Title = node.InnerText;
                    //sinopsis
                    list = doc.SelectNodes ("/movie/plots/plot");
                    string enOverview = "";
                    string UsrOverview = "";
                    // Unlike akas, a later plot in the same language replaces an earlier one, so
                    // the last en and the last user-language plot are kept.
                    foreach (XmlNode plotNode in list) {
                        if (plotNode.Attributes["lang"].Value == "en")
                            enOverview = plotNode.InnerText;
                        if (plotNode.Attributes["lang"].Value == Userlang)
                            UsrOverview = plotNode.InnerText;
                    }
                    // User-language synopsis preferred, English as fallback, empty when neither is
                    // present.
                    if (UsrOverview == "" && enOverview != "")
                        film.Synopsis = enOverview;
                    else
                        film.Synopsis = UsrOverview;

                    //people
                    list = doc.SelectNodes ("/movie/actors/actor");
                    ArrayList personajes = new ArrayList ();
                    // Actors are added in document order; each needs name and imdb children.
                    foreach (XmlNode castNode in list) {
                        ObvaTo.TheMovieDB.ExtractorDBPersonInfo person = new ObvaTo.TheMovieDB.ExtractorDBPersonInfo ();
                        person.Name = castNode ["name"].InnerText;
                        person.Role = "Actor";
                        person.IMDB = castNode ["imdb"].InnerText;
                        personajes.Add (person);
                    }
                    list = doc.SelectNodes ("/movie/directors/director");
                    foreach (XmlNode castNode in list) {
                        ObvaTo.TheMovieDB.ExtractorDBPersonInfo person = new ObvaTo.TheMovieDB.ExtractorDBPersonInfo ();
                        person.Name = castNode ["name"].InnerText;
                        person.IMDB = castNode ["imdb"].InnerText;
                        person.Role = "Director";
                        personajes.Add (person);
                        // Stops after the first director, so at most one director follows the
                        // actors.
                        break;
                    }


                // The lists become typed arrays only when non-empty; otherwise X_Genres and
                // X_Persons stay null, which FormatFilmForDBGetInfo checks for.
                if (generos.Count > 0) {
                    ObvaTo.TheMovieDB.ExtractorDBGenreInfo [] objGeneros =
                         new ObvaTo.TheMovieDB.ExtractorDBGenreInfo [generos.Count];

                    for (int i = 0; i < generos.Count; i++) {
                        objGeneros [i] = generos [i] as ObvaTo.TheMovieDB.ExtractorDBGenreInfo;
                    }

                            film.X_Genres = objGeneros;
                }


                if (personajes.Count > 0) {
                     ObvaTo.TheMovieDB.ExtractorDBPersonInfo [] objPersonajes =
                             new ObvaTo.TheMovieDB.ExtractorDBPersonInfo [personajes.Count];

                     for (int i = 0; i < personajes.Count; i++) {
                         objPersonajes [i] = personajes [i] as ObvaTo.TheMovieDB.ExtractorDBPersonInfo;
                     }

                    film.X_Persons = objPersonajes;
                }

                return film;
            }
            catch (Exception e) {
                throw e;
            }

        }
    }
}
