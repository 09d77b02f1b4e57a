/*
 * Lazily built static lookup tables between VideoNature and strings. Each array is indexed by the
 * enum's numeric value, and the reverse dictionary is derived from the stored-key array, so all
 * three must follow the enum's member order.
 */
using System.Collections.Generic;
using System.Data;
using Banshee.Database;
using Mono.Unix;

namespace Banshee.VideoIdentifier
{
	public class VideoNatureUtilities
	{
		/// <summary>
		/// Each cache stays null until its property is first read.
		/// </summary>
		static private string[] videonature_to_catalogstring = null;
		static private string[] videonature_to_dbstring = null;
		static private Dictionary<string, VideoNature> dbstring_to_videonature = null;
		
		static public string[] VideoNatureToCatalogString {get {
				if (videonature_to_catalogstring == null) {
					// Translated once on first read and then cached, so later locale changes are
					// not reflected.
					videonature_to_catalogstring = new string[] {Catalog.GetString("Uncategorized Video"),
																 Catalog.GetString("Movie"),
																 Catalog.GetString("TV Episode")
																};
				}
				return videonature_to_catalogstring;
			}}
		
		/// <summary>
		/// The stored keys are not translated, so they read the same under every locale.
		/// </summary>
		static public string[] VideoNatureToDBString {get {
				if (videonature_to_dbstring == null) {
					videonature_to_dbstring = new string[] {"video",
															"film",
															"tvepisode",
														   };
				}
				return videonature_to_dbstring;
			}}
		
		static public Dictionary<string, VideoNature> DBStringToVideoNature { get {
				if (dbstring_to_videonature == null) {
					dbstring_to_videonature = new Dictionary<string,VideoNature>();
					// Index i becomes the enum value, for example "film" at 1 maps to Film; Add
					// throws if two keys repeat.
					for (int i = 0; i < VideoNatureToDBString.Length; i++) {
						dbstring_to_videonature.Add(VideoNatureToDBString[i], (VideoNature)i);
					}
				}
				return dbstring_to_videonature;
			}}
		
	}
}
