/*
 * Fetches extended film data from a service that needs a key pair, and keeps track of which imdb
 * ids the account owns. GetMoreInfo first checks ownership with IsResourceOwned and registers the
 * film with AddResource when it is not owned. It then extracts the extended record and merges it
 * into the film with CompleteExtendedInfo. The owned-id list is static, shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Banshee.Base;
using Banshee.Collection.Database;
using Banshee.ServiceStack;

using ObvaTo.WebContentExtractor;


namespace ObvaTo.IMDB
{
	public class IMDBService : IdentifierDataSource, IExtensionService, IService, IDisposable
	{
        private static bool Initialized = false;

		private static string amazon_key = "YOUR_AMAZON_ACCESS_KEY";
		private static string amazon_secret = "YOUR_AMAZON_SECRET_KEY";
        private static List <string> list_of_owned_resources = null;

		public IMDBService ()
		{
			// Resets the shared cache, so every new service instance makes the next ownership
			// check download the list again.
			list_of_owned_resources = new List <string> ();
		}

        #region IDisposable implementation

        public void Dispose ()
        {
            
        }
        #endregion
		#region IService implementation

		void IExtensionService.Initialize ()
		{
			if (!Initialized)
				Initialized = true;
		}

        string IService.ServiceName {
            get { return service_name;}
        }
        private static string service_name = "IMDBService";

		#endregion

		public object Search (DatabaseVideosIdentified video, string filename)
		{
            return null; 
		}
		
		private ArrayList GetSearchResultsXML (DatabaseVideosIdentified video)
		{
			return null;
		}
		
		/// <summary>
		/// Answers from the cached ids when there are any, and an id missing from a non-empty cache
		/// counts as not owned without asking the service again. With an empty cache the full list
		/// is downloaded, cached and searched, so an account that owns nothing downloads it on
		/// every call.
		/// </summary>
		private bool IsResourceOwned (DatabaseFilmInfo film)
		{
			string imdb = film.ImdbId;
			
			if (list_of_owned_resources.Count > 0) {
				if (list_of_owned_resources.Contains (imdb))
					return true;
				else
					return false;
			}


			bool owned = false;

			XMLListResources x_list_resources = new XMLListResources ();
			x_list_resources.Extract (x_list_resources
                    .Arg ("amazon_key", amazon_key)
                    .Arg ("amazon_secret", amazon_secret)
                );

			foreach (Resource r in x_list_resources.resources) {
				list_of_owned_resources.Add (r.ResourceId);
                if (r.ResourceId.Equals (imdb))
					owned = true;
			}


			return owned;
			
		}
		
		private void AddResource (DatabaseFilmInfo film)
		{
			string imdb = film.ImdbId;
			
			
			XMLFilmAddResult result = new XMLFilmAddResult ();
			result.Extract (result.Arg ("IMDBID", imdb)
                    .Arg ("amazon_key", amazon_key)
                    .Arg ("amazon_secret", amazon_secret)
                );

			// The id is cached only when the service echoes back the same imdb id; otherwise
			// nothing is recorded.
			if (!result.ResourceId.Equals (imdb))
				return;
			
			list_of_owned_resources.Add (imdb);
		}

		/// <summary>
		/// Returns null when given anything but a DatabaseFilmInfo; otherwise fills and returns the
		/// same object.
		/// </summary>
		public override object GetMoreInfo (object boxed_film)
		{
			DatabaseFilmInfo film = boxed_film as DatabaseFilmInfo;

			if (film == null) 
				return null;

			// Check if the resource is owned
			if (!IsResourceOwned (film))
				AddResource (film);
			
			XMLFilmExtendedResult info = new XMLFilmExtendedResult ();
            info.Extract (info
                    .Arg ("IMDBID", film.ImdbId)
                    .Arg ("amazon_key", amazon_key)
                    .Arg ("amazon_secret", amazon_secret)
                );
			CompleteExtendedInfo (film, info);
            return film;
        }

        /// <summary>
        /// Genres and persons are appended to what the film already holds, and each person's Role
        /// is set from the list it came from. Synopsis is always overwritten. Posters change only
        /// when a poster address is present, and then both sizes use it.
        /// </summary>
        private void CompleteExtendedInfo (DatabaseFilmInfo film, XMLFilmExtendedResult more_info)
        {
			if (!String.IsNullOrEmpty (more_info.Poster)) {
				film.PosterBig = new SafeUri (more_info.Poster);
				film.Poster = new SafeUri (more_info.Poster);
			}
            film.Synopsis = more_info.Synopsis;
            foreach (DatabaseGenreInfo g in more_info.genres) {
              film.genres.Add (g);
            }
            foreach (DatabasePersonInfo p in more_info.cast) {
              p.Role = "Actor";
              film.persons.Add (p);
            }
            foreach (DatabasePersonInfo p in more_info.directors) {
              p.Role = "Director";
              film.persons.Add (p);
            }
        }
    }
}
