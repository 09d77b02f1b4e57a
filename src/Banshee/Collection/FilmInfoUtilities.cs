/*
 * Produces ASCII-friendly forms of film titles and extracts years from release-date strings.
 * CreateKeys lazily builds one shared static table that maps every character code from 128 to 255
 * to a replacement string. FilterString walks a string and swaps each such code through that
 * table, leaving other characters as they are. FilterTitle calls CreateKeys first, then filters
 * only the first character and uppercases it. GetYearFromString does not use the table.
 */
using System;
using System.Collections.Generic;

using Hyena;

namespace Banshee.Collection
{
    public class FilmInfoUtilities
    {
        /// <summary>
        /// Shared by all callers and filled once by CreateKeys; it is null until then, and
        /// protected so subclasses can read it.
        /// </summary>
        protected static Dictionary<int, string> private_keys;

        /// <summary>
        /// The null check makes every call after the first do nothing, so callers can invoke it
        /// before each use.
        /// </summary>
        public static void CreateKeys ()
        {
            if (private_keys == null)
            {
                // Explicit entries cover codes 192 to 255. Some replacements are two characters
                // long, e.g. 198 maps to "AE", so filtered text can be longer than its input.
                private_keys = new Dictionary<int, string>();
                private_keys.Add(192, @"A");
                private_keys.Add(193, @"A");
                private_keys.Add(194, @"A");
                private_keys.Add(195, @"A");
                private_keys.Add(196, @"A");
                private_keys.Add(197, @"A");
                private_keys.Add(198, @"AE");
                private_keys.Add(199, @"C");
                private_keys.Add(200, @"E");
                private_keys.Add(201, @"E");
                private_keys.Add(202, @"E");
                private_keys.Add(203, @"E");
                private_keys.Add(204, @"I");
                private_keys.Add(205, @"I");
                private_keys.Add(206, @"I");
                private_keys.Add(207, @"I");
                private_keys.Add(208, @"D");
                private_keys.Add(209, @"N");
                private_keys.Add(210, @"O");
                private_keys.Add(211, @"O");
                private_keys.Add(212, @"O");
                private_keys.Add(213, @"O");
                private_keys.Add(214, @"O");
                private_keys.Add(215, @"x");
                private_keys.Add(216, @"O");
                private_keys.Add(217, @"U");
                private_keys.Add(218, @"U");
                private_keys.Add(219, @"U");
                private_keys.Add(220, @"U");
                private_keys.Add(221, @"Y");
                private_keys.Add(222, @"P");
                private_keys.Add(223, @"B");
                private_keys.Add(224, @"a");
                private_keys.Add(225, @"a");
                private_keys.Add(226, @"a");
                private_keys.Add(227, @"a");
                private_keys.Add(228, @"a");
                private_keys.Add(229, @"a");
                private_keys.Add(230, @"ae");
                private_keys.Add(231, @"c");
                private_keys.Add(232, @"e");
                private_keys.Add(233, @"e");
                private_keys.Add(234, @"e");
                private_keys.Add(235, @"e");
                private_keys.Add(236, @"i");
                private_keys.Add(237, @"i");
                private_keys.Add(238, @"i");
                private_keys.Add(239, @"i");
                private_keys.Add(240, @"o");
                private_keys.Add(241, @"n");
                private_keys.Add(242, @"o");
                private_keys.Add(243, @"o");
                private_keys.Add(244, @"o");
                private_keys.Add(245, @"o");
                private_keys.Add(246, @"o");
                private_keys.Add(247, @"/");
                private_keys.Add(248, @"o");
                private_keys.Add(249, @"u");
                private_keys.Add(250, @"u");
                private_keys.Add(251, @"u");
                private_keys.Add(252, @"u");
                private_keys.Add(253, @"y");
                private_keys.Add(254, @"p");
                private_keys.Add(255, @"y");
                // Fills the remaining codes 128 to 191 with "?", so FilterString finds a key for
                // every code in its 128–255 range. The ContainsKey test is needed because Add
                // would throw on keys already set above.
                for (int i = 128; i < 256; i++)
                {
                    if (!private_keys.ContainsKey(i))
                    {
                        private_keys.Add(i, @"?");
                    }
                }
            }
        }

        /// <summary>
        /// Filters and uppercases only the first character and appends the rest unchanged; e.g. a
        /// title starting with code 233 becomes "E" followed by the remaining characters. An empty
        /// title returns an empty string.
        /// </summary>
        public static string FilterTitle (string title)
        {
            CreateKeys ();
            if (title.Length == 0)
                return "";

            // One character can become two, e.g. code 230 gives "ae" and then "AE", which is why
            // first_char is a string and not a char.
            string first_char = FilterString (title.Substring(0, 1)).ToUpper();

            return first_char + title.Substring(1);
        }

        /// <summary>
        /// CreateKeys must have run first, because this indexes private_keys directly. Codes below
        /// 128 or above 255 pass through unchanged.
        /// </summary>
        public static string FilterString (string title)
        {
            string converted_title = "";
            char[] chars = title.ToCharArray();
            foreach (char ch in chars)
            {
                int code = Convert.ToInt32(ch);
                if ((code >= 128) && (code <= 255))
                {
                    converted_title += private_keys[code];
                }
                else
                {
                    converted_title += ch;
                }
            }
            return converted_title;
        }

        /// <summary>
        /// Accepts a four-character year, or a ten-character string whose first four characters are
        /// the year; e.g. "1999-05-21" gives 1999. Null and any other length give 0, and non-digits
        /// in the parsed part make Convert.ToInt32 throw a FormatException.
        /// </summary>
        public static int GetYearFromString (string release_date)
        {
            if (release_date != null)
            {
                if (release_date.Length == 4)
                {
                    return Convert.ToInt32(release_date);
                }
                else if (release_date.Length == 10)
                {
                    return Convert.ToInt32(release_date.Substring(0, 4));
                }
            }
            return 0;
        }
    }
}
