/*
 * Scores candidate titles against a search string and picks the better of two candidates.
 * SelectBestAka scores each distinct non-empty entry of all_names with PrivateScore and stores the
 * winner in result, score and internal_score. PrivateScore normalizes both strings with
 * CleanBeforeCompare, scales a Levenshtein ratio to 0–1000 and halves it when trailing version
 * numbers differ. GetBestResult then ranks two filled-in results, so the scoring fields must be
 * set before it runs.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
namespace ObvaTo
{
	public class CResult
	{
		/// <summary>
		/// Checks run in a fixed order: a result2 scoring under 900 never wins, even over a null
		/// result1. After that come higher tags, year, non-empty imdb, internal_score and, last,
		/// the later year. A negative movie_year skips the year step. Example: movie_year 2000 with
		/// years 1998 and 2001 gives year_diff 2 - 1 = 1, so result2 wins as the closer year.
		/// </summary>
		public static CResult GetBestResult (CResult result1, CResult result2, int movie_year)
		{
			if (result2 == null) {
				return result1;
			}
			if (result2.score < 900) {
				return result1;
			}
			if (result1 == null) {
				return result2;
			}
			/* is the tag (v2, v3, v4) the same? */
			if (result2.tags > result1.tags) {
				return result2;
			} else if (result1.tags > result2.tags) {
				return result1;
			}
			/* calculate year */
			int year_diff = 0;
			if (movie_year >= 0) {
				// With movie_year 0 the year_diff is only used at the final fallback, where the
				// later year wins.
				if (movie_year == 0) {
					year_diff = result2.year - result1.year;
				} else {
					year_diff = System.Math.Abs (result1.year - movie_year) - System.Math.Abs (result2.year - movie_year);
				}
			}
			if (movie_year != 0 && year_diff > 0) {
				return result2;
			} else if (movie_year != 0 && year_diff < 0) {
				return result1;
			}
			/* any has imdb id? */
			if (result2.imdb.Length > 0 && result1.imdb.Length == 0) {
				return result2;
			} else if (result1.imdb.Length > 0 && result2.imdb.Length == 0) {
				return result1;
			}

			int internal_diff = result2.internal_score - result1.internal_score;
			if (internal_diff > 0) {
				return result2;
			} else if (internal_diff < 0) {
				return result1;
			}
			/* same is the closest one to the result_year */
			if (year_diff > 0) {
				return result2;
			}
			return result1;
		}

		public int year;

		public int internal_id;

		public string search_string;

		public string result;

		
		/// <summary>
		/// Score on the 0–1000 scale, or -1 when SelectBestAka found no non-empty name.
		/// </summary>
		public int score;
		
		public int internal_score;
		
		public int tags;
		
		public string released = "";
		
		public string [] all_names;
		
		public string imdb = "";
		
		public void SelectBestAka (string search, bool index_akas)
		{
			// If every name is empty, the fields end as "", -1 and -1.
			int best_score = -1;
			string best_result = "";
			int best_internal_score = -1;
			for (int i = 0; i < all_names.Length; i++) {
				bool dont_compare = false;
				string name = all_names [i];
				if (name.Length == 0) {
					continue;
				}
				// Skips a name already seen earlier in the array, so duplicates are scored once.
				for (int j = 0; j < i; j++) {
					if (name == all_names [j]) {
						dont_compare = true;
						break;
					}
				}
				if (!dont_compare) {
					int score_original = PrivateScore (name, search, index_akas);
					// Squaring favours high ratios, and subtracting the length breaks ties toward
					// shorter names. Example: score 950, search length 10, name length 12 gives
					// 902 * 10 - 12 = 9008.
					int internal_score = ((score_original * score_original) / 1000) * System.Math.Min (search.Length, name.Length) - name.Length;
					if (internal_score > best_internal_score) {
						best_result = name;
						best_score = score_original;
						best_internal_score = internal_score;
					}
				}
			}
			result = best_result;
			score = best_score;
			internal_score = best_internal_score;
		}
		public int PrivateScore (string result, string search)
		{
			return PrivateScore (result, search, false);
		}
		
		public int PrivateScore (string result, string search, bool index_akas)
		{
			// An empty name or search scores 0 and skips normalization.
			if (result.Length <= 0 || search.Length <= 0) {
				return 0;
			}
			search = CleanBeforeCompare (search);
			result = CleanBeforeCompare (result);
			
			int score_original = (int)(Levenshtein.Ratio (result.ToLower (), search.ToLower ()) * 1000);
			
			if (score_original < 900) {
				/* check for some fake difference */
				if (index_akas && result.Length >= 9 && search.Length >= 9 && result.ToUpper ().IndexOf (search.ToUpper ()) >= 0) {
					score_original = 1000;
				}
			}

			// Halving keeps a near-identical title with another sequel number below the 900
			// threshold used by GetBestResult.
			if (!IsTheSameVersion (search, result)) {
				/* Brarodex bug - if is not the same tag (v1, v2) then does not matters */
				score_original = score_original / 2;
			}
			return score_original;
		}
		
		/// <summary>
		/// Trailing digits are read as the version, with 1 as the default. Values over 10 fall back
		/// to 1. If one name contains the other, they count as the same version. Example: "Alien 3"
		/// against "Alien" gives 3 against 1, so false.
		/// </summary>
		public bool IsTheSameVersion (string name1, string name2)
		{
			int v1 = 1;
			int v2 = 1;
			Match match;
			match = System.Text.RegularExpressions.Regex.Match (name1, "[0-9]+$");
			if (match.Success) {
				/* extra check in case its like seven 7 => its the same */
				if (name2.ToLower ().IndexOf (name1.ToLower ()) >= 0) {
					return true;
				}
				v1 = System.Convert.ToInt32 (match.ToString ());
				if (v1 > 10) {
					/* tags can not be greater than 10 => its probably the year => reset tag */
					v1 = 1;
				}
			}
			match = System.Text.RegularExpressions.Regex.Match (name2, "[0-9]+$");
			if (match.Success) {
				/* extra check in case its like seven 7 => its the same */
				if (name1.ToLower ().IndexOf (name2.ToLower ()) >= 0) {
					return true;
				}
				v2 = System.Convert.ToInt32 (match.ToString ());
				if (v2 > 10) {
					/* tags can not be greater than 10 => its probably the year => reset tag */
					v2 = 1;
				}
			}
			return v1 == v2;
		}
		
		public string CleanBeforeCompare (string text)
		{
			
			// If a regex throws, the partly cleaned text still gets the final whitespace collapse.
			try {
				text = Utf8ToUnicode (text);
				// remove somemany delimiters chars
				text = System.Text.RegularExpressions.Regex.Replace (text, @"[:,\.!-]", " ");
				
				// remove any string in brackets, will remove years
				text = System.Text.RegularExpressions.Regex.Replace (text, @"(['])|\([^\)]*\)", "");
				
				text = MediaIdentifier.ConvertRomanicNumbers (text);

				//convert to tags
				text = System.Text.RegularExpressions.Regex.Replace (text, @"1$", "");
				
				// match 'and' '&' strings as the same
				text = System.Text.RegularExpressions.Regex.Replace (text, @"\s(and|And|AND|&)\s", "&");
				
				// replace special language letters
				text = System.Text.RegularExpressions.Regex.Replace (text, @"\u00e0|\u00e1|\u00e2|\u00e3|\u00e4|\u00e5|\u00e6", "a");
				text = System.Text.RegularExpressions.Regex.Replace (text, @"\u00e8|\u00e9|\u00ea|\u00eb", "e");
				text = System.Text.RegularExpressions.Regex.Replace (text, @"\u00ec|\u00ed|\u00ee|\u00ef", "i");
				text = System.Text.RegularExpressions.Regex.Replace (text, @"\u00f2|\u00f3|\u00f4|\u00f5|\u00f6", "o");
				text = System.Text.RegularExpressions.Regex.Replace (text, @"\u00f9|\u00fa|\u00fb|\u00fc", "u");
				
			} catch (Exception e) {
				Console.Write ("Parsing error in RegExp\n");
				Console.Write (e.ToString ());
			}
			// Collapses runs of whitespace to one space and trims the ends.
			return System.Text.RegularExpressions.Regex.Replace (text, @"\s(\s)*", " ").Trim ();
		}

		static string Utf8ToUnicode (string utf8)
		{
			// Round-trips the text through UTF-8 and UTF-16 bytes and returns the decoded string.
			return Encoding.Unicode.GetString (Encoding.Convert (Encoding.UTF8, Encoding.Unicode, Encoding.UTF8.GetBytes (utf8)));
		}

	}
}
