/*
 * Lets XPath-driven extraction fill a film record from one movie XML node: each X_ property is
 * bound to a child element and forwards its text to the inherited field. Score and rating are
 * parsed on the way in, and image lists are filtered by their size attribute into poster,
 * thumbnail and backdrop URLs.
 */
using System;
using System.Web;
using System.Globalization;
using System.Collections.Generic;

using ICSharpCode.SharpZipLib.Zip;

using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Base;
using Banshee.Gui.Dialogs;

using Hyena;
using Hyena.Collections;

using Mono.Unix;

using ObvaTo.WebContentExtractor;
using ObvaTo.IMDB;

namespace ObvaTo.TheMovieDB
{
	public class ExtractorDBFilmInfo : DatabaseFilmInfo {

		[XPath("name/text()")]
		public string X_Title { get { return Title; } set { Title = value; } }

		[XPath("alternative_name/text()")]
		public string X_Aka { get { return Aka; } set { Aka = value; } }

		[XPath("overview/text()")]
		public string X_Synopsis { get { return Synopsis; } set { Synopsis = value; } }
		
		[XPath("id/text()")]
		public string X_TheMovieDbId { get { return TheMovieDbId; } set { TheMovieDbId = value; } }

		[XPath("imdb_id/text()")]
		public string X_ImdbId { get { return ImdbId; } set { ImdbId = value; } }
		
		[XPath("score/text()")]
		public string X_TMDBScore {
			// Parsed with en-US culture so '.' is the decimal point under any system locale; text
			// that fails to parse sets TMDBScore to 0.
			set { float score=0;float.TryParse(value,NumberStyles.Float, new CultureInfo("en-US"), out score);TMDBScore=score; }   
		}
		
		[XPath("rating/text()")]
		public string X_TMDBRating {
		    set { float tmdb_rating=0;float.TryParse(value,NumberStyles.Float, new CultureInfo("en-US"), out tmdb_rating);
		        // The rating is halved and rounded, so 7.4 gives 3.7 and then 4; Math.Round sends
		        // halves to the even number, so 5.0 gives 2.5 and then 2. Text that fails to parse
		        // gives 0.
		        Rating=(int)System.Math.Round(tmdb_rating/2); }   
		}
		
		[XPath("released/text()")]
		public string X_ReleaseDate { get { return ReleaseDate; } set { ReleaseDate = value; } }
 
 		//Sizes order, small, mid, cover, cover_big. Important, this take the poster with name size="mid".
 		//this should be best than cover_big and faster downloaded
		[XPath("images/image[@type=\"poster\"]")]
		public ExtractorDBPosterInfo[] X_Posters {
			// Posters gets every mid URL in document order, PosterBig the first of them and Poster
			// the first thumb; with no match Posters becomes empty and the other two keep their
			// earlier value.
			set {
				List<string> image_urls = new List<string>();
				for (int i=0;i<value.Length;i++) {
				
					if (value[i].size == "mid") {
						image_urls.Add(value[i].url);
					}
				}
				this.Posters = image_urls.ToArray();
				for (int i=0;i<value.Length;i++) {
					if (value[i].size == "mid") {
						PosterBig = new SafeUri (value[i].url);
						break;
					}
				}
				for (int i=0;i<value.Length;i++) {
					if (value[i].size == "thumb") {
						Poster = new SafeUri(value[i].url);
						break;
					}
				}
			}
		}
		
		[XPath("images/image[@type=\"backdrop\"]")]
		public ExtractorDBPosterInfo[] X_Backdrops {
			// Same pattern for backdrops, keeping only original-size URLs; Backdrop is the first
			// of them and is left unchanged when there is none.
			set {
				List<string> image_urls = new List<string>();
				for (int i=0;i<value.Length;i++) {
				
					if (value[i].size == "original") {
						image_urls.Add(value[i].url);
					}
				}
				this.Backdrops = image_urls.ToArray();
				for (int i=0;i<value.Length;i++) {
					if (value[i].size == "original") {
                        Backdrop = new SafeUri(value[i].url);
						break;
					}
				}
			}
		}

	}

}
