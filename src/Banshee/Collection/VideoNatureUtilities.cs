/*
 * Defines the video kinds and the string tables that translate them for display and storage.
 * VideoNatureToCatalogString and VideoNatureToDBString are built on first read and cached in
 * static fields. DBStringToVideoNature builds its reverse dictionary from the DB array, using each
 * string's index as the enum value, so that array's order must follow the enum's numeric order.
 */
using System.Collections.Generic;

using Mono.Unix;

namespace Banshee.Collection
{
    /// <summary>
    /// There are only three distinct values: 0, 1 and 2. Every alias shares one of those numbers,
    /// so a cast or a stored number cannot tell an alias from its base name.
    /// </summary>
    public enum VideoNature
    {
        Uncategorized = 0,
        Film,
        TVEpisode,
        // The names the identifiers use for the same three values.
        Unknown = Uncategorized, Unidentified = Uncategorized,
        Movie = Film, MOVIE = Film,
        TVShow = TVEpisode, TV_SHOW = TVEpisode
    }

    public class VideoNatureUtilities
    {
        private static string[] videonature_to_catalogstring;

        public static string[] VideoNatureToCatalogString
        {
            get
            {
                if (videonature_to_catalogstring == null)
                {
                    // Holds two entries, the translated texts for a movie and a TV episode; there
                    // is no entry for Uncategorized.
                    videonature_to_catalogstring = new string[] {
                        Catalog.GetString ("Movie"),
                        Catalog.GetString ("TV Episode")
                    };
                }
                return videonature_to_catalogstring;
            }
        }

        private static string[] videonature_to_dbstring;

        public static string[] VideoNatureToDBString
        {
            get
            {
                if (videonature_to_dbstring == null)
                {
                    // Indexes 0, 1 and 2 line up with Uncategorized, Film and TVEpisode. Each
                    // entry passes through Catalog.GetString, so these are the translated forms.
                    videonature_to_dbstring = new string[] {
                        Catalog.GetString ("video"),
                        Catalog.GetString ("film"),
                        Catalog.GetString ("tvepisode")
                    };
                }
                return videonature_to_dbstring;
            }
        }

        private static Dictionary<string, VideoNature> dbstring_to_videonature;

        public static Dictionary<string, VideoNature> DBStringToVideoNature
        {
            get
            {
                if (dbstring_to_videonature == null)
                {
                    dbstring_to_videonature = new Dictionary<string, VideoNature> ();
                    // Casts each index to VideoNature, e.g. the entry at index 1 maps to Film.
                    // Keys are the translated strings, so lookups must use the same translation.
                    for (int i=0; i < VideoNatureToDBString.Length; i++)
                    {
                        dbstring_to_videonature.Add (VideoNatureToDBString[i], (VideoNature) i);
                    }
                }
                return dbstring_to_videonature;
            }
        }
    }
}
