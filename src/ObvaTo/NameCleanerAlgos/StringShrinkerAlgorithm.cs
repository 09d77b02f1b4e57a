/*
 * Normalizes a video name and then shortens it one word at a time. InitialCleanString pads the
 * text and turns splitter characters into spaces. It then drops year-like numbers, a lone "1" or
 * "01" and every rubbish atom, and collapses the spaces. CleanString removes one word from the
 * front when reverse is set and from the end otherwise, so feeding its output back in shrinks the
 * name a word per call. The rubbish list is built once per instance from the multiword and loose
 * atom tables.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

using Hyena;
using Mono.Unix;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Configuration;

namespace ObvaTo.NameCleanerAlgos
{
    public class StringShrinkerAlgorithm
    {
    
        private ArrayList rubbish_to_erase;
        private bool reverse;

        public StringShrinkerAlgorithm (bool reverse)
        {
            this.reverse = reverse;
            rubbish_to_erase = new ArrayList();
            rubbish_to_erase.AddRange(CommonRegexps.rubbish_multiword_atoms);
            rubbish_to_erase.AddRange(CommonRegexps.loose_rubbish_atoms);
            // Atoms are applied in the order set by StringArrayLengthComparer; this order matters
            // because each removal changes the text that later atoms are matched against.
            rubbish_to_erase.Sort(new StringArrayLengthComparer());
        }
    
        protected string InitialCleanString(string dirty_string)
        {
            //Pad the string so atoms can be deleted
            string ret=" "+dirty_string+" ";
            //Erase splitting marks with no meaning at all
            string to_erase = "["+CommonRegexps.atom_stopper_splitters+CommonRegexps.atom_nonstopper_splitters+"]";
            // Both splitter tables go inside one bracket class, so every single character from
            // either table becomes a space and the surrounding text survives.
            ret = Regex.Replace(ret, to_erase, " ");
        
            //Erase "1919"-"2099" which is most likely a year, but wouldn't like to erase blindly a 1000-9000 number
            //since it is plausible to be intended on purpose on the title
            ret = Regex.Replace(ret, " [1-2][09][0-9]{2} "," ");
            //Erase trailing "1" to remove junk on avatar1 -> avatar
            ret = Regex.Replace(ret, " [0]?1 "," ");
        
            /*Erase decoration strings, that is, substrings from a rubbish strings list. In order to identify 1 hit words
         * it inserts at both sides of strings spaces. So don't get confused when padding from this function 
         * with the padding of the word searched, since there are multiple atoms that need padding*/
            foreach(string atom in rubbish_to_erase)
                ret = Regex.Replace(ret, string.Format(" {0} ",atom)," ");
        
            // Removals leave runs of spaces, and this loop shrinks them until only single spaces
            // remain; Trim then drops the outer padding.
            while(ret.Contains("  "))
                ret=ret.Replace("  "," ");
        
            return ret.Trim();
        }
    
        protected string CleanString(string dirty_string)
        {
            string[] splits = dirty_string.Split(' ');
            string ret = "";
        
            // Example: "the matrix reloaded" gives "matrix reloaded" when reverse is set and "the
            // matrix" otherwise; a one-word input gives an empty string.
            if(reverse)
                for(int i=1; i< splits.Length; i++)
                    ret+=splits[i]+" ";
            else
                for(int  i=0; i< splits.Length-1; i++)
                    ret+=splits[i]+" ";
        
            return ret.Trim();
        }
    }
}
