using System;

namespace ObvaTo.NameCleanerAlgos
{
    /// <summary>
    /// Cleans a name by removing separators, a year, a trailing "1" and the known rubbish words,
    /// then drops one word: the last one, or the first one in reverse mode. For example
    /// "Some.Film.2004.xvid" gives "Some". A single word gives "".
    /// </summary>
    public class StringStripperAlgorithm : StringShrinkerAlgorithm, ICleanNameAlgorithm, IDisposable
    {
        public StringStripperAlgorithm (bool reverse) : base (reverse)
        {
        }

        public void Dispose ()
        {
        }

        /// <summary>
        /// The context is not used: only the name itself is stripped.
        /// </summary>
        public string CleanName (string dirty_string, string context)
        {
            return CleanString (InitialCleanString (dirty_string));
        }
    }
}
