/*
 * Maps localized source names back to their English originals, so that stats can name sources
 * independently of the user's language. The table is built lazily from original_names by
 * translating each entry with Catalog.GetString. getSourceNameOrType uses the source's type name
 * when its display name is not in the table.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Banshee.Sources;

using Mono.Unix;


namespace Banshee.Brarodex.Stats
{
    public class ReverseTranslationLookup
    {
        // This is very crappy. Just to Hackish way to quickly figure it out. 
        public static string default_unknown_controller = "Unknown Controller";

        /// <summary>
        /// A name must be listed here to be recognised; any other display name counts as unknown.
        /// </summary>
        public static string[] original_names = new string[]   
        {"Now Playing","Play Queue","Music","Favorites", 
         "Recent Favorites", "Recently Added","Unheard","Videos",
         "Movies", "TV Episodes","Uncategorized", "Unwatched",
         "Brarodex", "YouTube Video Plugin", "Premium Content Plugin", 
         "Free Plugin", "Podcasts", "Last.fm", "Creative Commons",
         "Loved","Brarodex Group","Neighbors","Personal",
         "Recommended", "Radio"
        };

        public static Dictionary<string, string> source_translation;

        public static Dictionary<string, string> SourceTranslation
        {
            get
            {
                // The table is built on first access and then reused, so translations loaded later
                // are not picked up.
                if (null == source_translation)
                {
                    source_translation = new Dictionary<string, string>();
                    foreach (string name in original_names)
                    {
                        // Keyed by the translated text; if two originals translate to the same
                        // string, the later one overwrites the earlier.
                        source_translation[Catalog.GetString(name)] = name;
                    }
                }
                return source_translation;
            }

        }


        #region Public methodes

        /// <summary>
        /// Unlisted names return default_unknown_controller rather than null.
        /// </summary>
        public static string getOriginalString(string translated_string)
        {
            if (SourceTranslation.ContainsKey(translated_string))
            {
                return SourceTranslation[translated_string];
            }
            return default_unknown_controller;
        }
        /// <summary>
        /// A source with an unlisted name, such as a user playlist called "Road trip", is reported
        /// by its TypeName instead.
        /// </summary>
        public static string getSourceNameOrType(Source source)
        {  
           string original_name=ReverseTranslationLookup.getOriginalString(source.Name);
           if (original_name.Equals(ReverseTranslationLookup.default_unknown_controller))
           {
               return source.TypeName;
           }
           else
           {
               return original_name;
           }
           
        }
        #endregion

    }
}
