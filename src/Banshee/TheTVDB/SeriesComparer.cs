                              /*
                               * Ranks TV series search results for a video. ScoreOne rates a
                               * series by the Levenshtein ratio between its name and the video's
                               * cleaned name, ignoring case and a leading "the ". The comparer
                               * sorts by that score, highest first. On a tie, it favors a series
                               * whose release year matches the year guessed for the video.
                               */
                              using System;
using System.Collections;
using System.Text.RegularExpressions;

using Banshee.Collection.Database;
using ObvaTo;

namespace Banshee.TheTVDB
{
    public class SeriesComparer : IComparer
    {
        private int Compare (DatabaseTVSerieInfo x, DatabaseTVSerieInfo y)
        {
            int x_score = Compare (x.Score, y.Score);
            
            // sometimes the API gives us dates, lets take advantage of them.
            if (x_score == 0 &&
                !string.IsNullOrEmpty (x.PossibleDate) &&
                !string.IsNullOrEmpty (x.ReleaseDate) &&
                !string.IsNullOrEmpty (y.PossibleDate) &&
                !string.IsNullOrEmpty (y.ReleaseDate)) {
                
                // A matching year moves that series forward, and if both series match, the
                // adjustments cancel out. E.g. x matches and y doesn't: 0 - 2 = -2, so x sorts
                // first.
                if (x.PossibleDate == x.ReleaseDate.Substring (0,4)) {
                    x_score -= 2;
                }
                if (y.PossibleDate == y.ReleaseDate.Substring (0,4)) {
                    x_score += 2;
                }
            }
            
            return x_score;
        }

        private int Compare (float a, float b)
        {     
            // Higher scores return -1, so the best match ends up at index 0 after sorting.
            if (a > b)
                return -1;
            if (a < b)
                return 1;
            return 0;
        }

        public static float ScoreOne (DatabaseTVSerieInfo serie)
        {
            // Name is trimmed, but CleanName is only lowered.
            string db   = Regex.Replace (serie.Name.ToLower().Trim(),   "^the ", "");
            string file = Regex.Replace (serie.CleanName.ToLower(), "^the ", "");
            
            return Levenshtein.Ratio (db, file);
        }

        public int Compare (object x, object y)
        {
            return Compare (x as DatabaseTVSerieInfo, y as DatabaseTVSerieInfo);
        }
    }
}
