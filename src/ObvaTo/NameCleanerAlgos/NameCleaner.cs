/*
 * Reduces a messy file name to a likely title. AtomStopperAlgorithm can first prefix parent
 * directory names taken from the context path. It then splits the text at separator characters and
 * walks the pieces, front to back or back to front. It keeps words until it meets a stopper: a
 * bracket, a year, an episode marker or a listed release tag. Finally it strips multiword tags
 * from the kept words. CommonRegexps holds the shared patterns and tag lists, and
 * StringArrayLengthComparer orders the multiword patterns before they are applied.
 */
using System;
using System.IO;
using System.Collections;
using System.Web;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ObvaTo.WebContentExtractor;
using ObvaTo.TheMovieDB;

namespace ObvaTo.NameCleanerAlgos
{
    /// <summary>
    /// Sorts longer strings first and breaks ties with String.Compare, so "dual audio" (10 chars)
    /// comes before "5 1" (3 chars).
    /// </summary>
    public class StringArrayLengthComparer : System.Collections.IComparer
    {
        public int Compare(object x, object y)          
        {         
            string x_s = x as string;
            string y_s = y as string;

            return Compare(x_s, y_s);
        }  

        public int Compare(string x, string y)          
        {                      
            int x_len = x.Length;
            int y_len = y.Length;

            if(x_len > y_len)
                return -1;
            else if (x_len < y_len)
                return 1;
            else
                return String.Compare(x, y);
        }


    }

    public class CommonRegexps
    {
        /// <summary>
        /// These guards make a number match only when no other digit is glued to it. That is why
        /// the year pattern finds nothing in "12345".
        /// </summary>
        public static string no_more_digits_after = @"([^0-9]+|$)";
        public static string no_more_digits_before = @"([^0-9]+|^)";
        /// <summary>
        /// The first digit must be 1 or 2 and the second 0 or 9, followed by two more digits. So
        /// "1999" and "2010" match, but "1850" does not.
        /// </summary>
        public static string year_finder = no_more_digits_before + "([1-2][09][0-9]{2})" + no_more_digits_after;

        /// <summary>
        /// The brackets are escaped for use inside a character class; when one of them appears as
        /// an atom, the title ends there.
        /// </summary>
        public static string atom_stopper_splitters = "\\{\\[\\(\\)\\]\\}";
        /// <summary>
        /// These separators split words without ending the title.
        /// </summary>
        public static string atom_nonstopper_splitters = "\\-_ \\.,~:";
        public static string non_meaningful_characters = "[" + atom_stopper_splitters + atom_nonstopper_splitters + "]*";

        public static char[] directory_separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        /// <summary>
        /// Each letter after "s" is optional but must come in order, so "s", "se" and "season" all
        /// match.
        /// </summary>
        public static string season_matcher = "[s][e]?[a]?[s]?[o]?[n]?";
        public static string episode_matcher = "[e][p]?[i]?[s]?[o]?[d]?[e]?";

        public static string two_digits = "([0-9]{1,2})";

        public static string cd_part = String.Format("[{0}]cd([1-9])[{0}]*", atom_nonstopper_splitters);

        /// <summary>
        /// Each pattern is anchored to a whole atom, e.g. "s01", "e05", "1x02" or "s01e02".
        /// two_digits accepts one or two digits.
        /// </summary>
        public static string[] tvshows_stopper = { "^" + season_matcher + two_digits + "$" , 
                                                   "^" + episode_matcher + two_digits + "$" ,  
                                                   "^" + two_digits + "x" + two_digits + "$" , 
                                                   "^" + season_matcher + two_digits +  
                                                     episode_matcher + two_digits + "$" ,
                                                 };

        /// <summary>
        /// These are not anchored and allow separators between the parts, so "season 1 episode 2"
        /// matches the first one.
        /// </summary>
        public static string[] tvshows_matcher = { season_matcher + non_meaningful_characters + two_digits + non_meaningful_characters +
                                                   episode_matcher + non_meaningful_characters + two_digits + no_more_digits_after , 
                                                   two_digits + "x" + two_digits + no_more_digits_after
                                                 } ;


        /// <summary>
        /// Atoms are compared to this list by exact, case-sensitive equality.
        /// </summary>
        public static string[] loose_rubbish_atoms = { "ac3", "dc", "divx", "dsr", "dsrip", "dvd", "dvdrip", "dvdscr", "dvdscreener", "fs", "hdtv", 
                                                      "multisubs", "ntsc", "ogg", "ogm", "pdtv", "proper", "repack", "rerip", "r3", "r5", "svcd", 
                                                      "nfofix", "unrated", "ws", "telesync", "telecine", "bdrip", "720p", "1080p", "hddvd", "bluray",
                                                      "xvid", "screener", "repack", "aac", "hls", "dd", "eng", "fra", "mp3", "rip", "2ch", 
                                                      "x264", "vo", "dvdr", "vf", "dts+vo", "ac3+stfr", "blurayrip", "multi", "extended", "fhd", 
                                                      "klaxxon", "axxo", "stealthmaster", "nikonxp", "rock&blueladyrg", "keltz", "fxg", "binladen100", 
                                                      "phrax", "dxo", "ekolb", "saais", "wolvish", "wal", "headcna", "zektorm", "fxm", "larceny", 
                                                      "moh", "greenbud1969", "westy1983", "bigbro", "westy1983", "imacruel1", "kookoo", "h33t", "tlotr"  };
        public static string[] strict_rubbish_atoms = { "custom", "internal", "limited", "pal", "proper", "retail", "fragment", "release", 
                                                       "unrated", "dutch", "swedish", "german", "french", "italian", "spanish", "xxx", "real" };

        /// <summary>
        /// These are regular expressions, matched only against whole space-delimited words of the
        /// assembled name.
        /// </summary>
        public static ArrayList rubbish_multiword_atoms = new ArrayList(new string[]{"dual audio", "5 1", @"cd[1-9]", "h.{0,1}264", @"[25][ ]{0,1}ch", "(special )*(extended|collector's) ed(ition)*", "(special|unrated) ed(ition)+", 
                                                                               "(exclusive )*director('s|s) cut( edition)*", "the movie", "vos[a-z]", "torrent y net", "read nfo", "1337x noir"});
        public CommonRegexps()
        {
        }
    }

    public class AtomStopperAlgorithm : ICleanNameAlgorithm, IDisposable
    {

        private bool reverse;

        private int context_level;

        public AtomStopperAlgorithm(bool reverse):this(reverse, 0)
        {
        }

        public AtomStopperAlgorithm(bool reverse, int context_level)
        {
            this.reverse = reverse;
            this.context_level = context_level;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// context is read only when context_level is above 0. An empty result means the first
        /// scanned atom was already a stopper.
        /// </summary>
        public string CleanName(string dirty_string, string context)
        {

            string pattern = "([" + CommonRegexps.atom_stopper_splitters + CommonRegexps.atom_nonstopper_splitters + "])";

            if (context_level > 0)
            {
                // For "/films/Alien/alien.avi" the parts are "", "films", "alien" and "alien.avi".
                // Level 1 prefixes "alien", level 2 prefixes "films", and index 0 is never used.
                string[] context_splitted = context.ToLower().Split(CommonRegexps.directory_separators);

                for (int i = 1; i <= context_level; i++)
                {
                    int dir_num = context_splitted.Length - (i + 1);
                    if (dir_num <= 0)
                        break;
                    dirty_string = String.Format("{0} {1}", context_splitted[dir_num], dirty_string);
                }
            }

            // The capturing group keeps each separator as its own element, and adjacent separators
            // produce empty strings; the loop skips both kinds.
            string[] atoms = System.Text.RegularExpressions.Regex.Split(dirty_string, pattern);

            // When reversed, the scan stops at the last stopper in the text, and prepending keeps
            // the original word order. For "show.s01e02.title" the scan reads "title", then stops
            // at "s01e02", giving "title".
            if (reverse)
                Array.Reverse(atoms);

            string the_name = "";

            foreach (string atom in atoms)
            {
                if (isAtomStopper(atom))
                    break;
                
                // Every kept word is added together with a space, so the_name starts with a space
                // in forward mode as well.
                if ( atom != "" && !isAtomNonStopper(atom) )
                {
                    if(reverse)
                      the_name = String.Format(" {0}{1}", atom, the_name);
                    else
                      the_name = String.Format("{0} {1}", the_name, atom);
                }
            }

            if (the_name.Equals(""))
            {
                return the_name;
            }

            // A trailing space is added so a tag at the end has spaces on both sides, just like a
            // tag in the middle.
            string cleaned_name = the_name + " ";
            
            ArrayList multiword_atoms = CommonRegexps.rubbish_multiword_atoms;
            multiword_atoms.Sort(new StringArrayLengthComparer());

            foreach(string rubbish_string in multiword_atoms)
            {
                // Matching requires spaces on both sides, so only whole words are removed. For
                // example, " alien director's cut " becomes " alien ", which is then trimmed to
                // "alien".
                cleaned_name = Regex.Replace(cleaned_name, String.Format(" {0} ", rubbish_string), " ");
            }

            return cleaned_name.Trim();
        }

        private bool isAtomNonStopper(string atom)
        {
            string atom_nonstopper_pattern = "[" + CommonRegexps.atom_nonstopper_splitters + "]";
            Match atom_nonstopper_match = Regex.Match(atom, atom_nonstopper_pattern);

            return atom_nonstopper_match.Success;
        }

        /// <summary>
        /// Returns true if any single test hits: a bracket anywhere in the atom, an exact tag
        /// match, a whole-atom episode marker, or a year such as "1999" found inside the atom.
        /// </summary>
        private bool isAtomStopper(string atom)
        {
            bool not_stopper = true;

            string atom_stopper_pattern = "[" + CommonRegexps.atom_stopper_splitters + "]";
            Match atom_stopper_match = Regex.Match(atom, atom_stopper_pattern);

            if (atom_stopper_match.Success)
                not_stopper = false;


            foreach (string rubbish in CommonRegexps.strict_rubbish_atoms)
            {
                if (atom.Equals(rubbish))
                    not_stopper = false;
            }

            foreach (string rubbish in CommonRegexps.loose_rubbish_atoms)
            {

                if (atom.Equals(rubbish))
                    not_stopper = false;
            }

            foreach (string tvshow_regexp in CommonRegexps.tvshows_stopper)
            {
                Match tv_shows = System.Text.RegularExpressions.Regex.Match(atom, tvshow_regexp);
                if (tv_shows.Success)
                {

                    not_stopper = false;
                }

            }

            Match year = System.Text.RegularExpressions.Regex.Match(atom, CommonRegexps.year_finder);

            if (year.Success)
            {
                not_stopper = false;
            }
            return !not_stopper;
        }

    }
}
