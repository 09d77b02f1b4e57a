/*
 * Computes the Levenshtein edit distance with a full dynamic-programming table and turns it into a
 * similarity ratio between 0 and 1.
 */
using System;

namespace ObvaTo
{

    public class Levenshtein
    {

        /// <summary>
        /// n and m must be the lengths of a and b. If either is zero the distance is the other
        /// length.
        /// </summary>
        private static int Distance(string a, string b, int n, int m)
        {
            int[,] d = new int[n + 1, m + 1];
            int cost;

            if (n == 0) return m;
            if (m == 0) return n;

            // The first column and row hold the cost of deleting or inserting every character up
            // to that point.
            for (int i = 0; i <= n; d[i, 0] = i++) ;
            for (int j = 0; j <= m; d[0, j] = j++) ;

            for (int i = 1; i <= n; ++i)
            {
                for (int j = 1; j <= m; ++j)
                {
                    // One-character substrings are compared exactly, so case matters.
                    cost = (((b.Substring(j - 1, 1) == a.Substring(i - 1, 1)) ? 0 : 1));
                    // Cheapest of a deletion, an insertion, or a substitution that costs 0 when
                    // the characters match.
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }

            }
            return d[n, m];
        }
        /// <summary>
        /// Shorter string goes first; result is (n + m - distance) / (n + m). Example: "abc" vs
        /// "abd" gives (6 - 1) / 6 = 0.833. Two empty strings are equal: 1.
        /// </summary>
        public static float Ratio(string s,string t)
        {
            string s1;
            string s2;

            if (s.Length > t.Length)
            {
                s1 = t;
                s2 = s;
            }
            else
            {
                s1 = s;
                s2 = t;
            }
            int n = s1.Length;
            int m = s2.Length;

            float distance = Distance(s1, s2, n, m);
            float totalLength = n + m;
            if (totalLength == 0)
                return 1;
            return (totalLength - distance) / totalLength;

        }
    }

}
