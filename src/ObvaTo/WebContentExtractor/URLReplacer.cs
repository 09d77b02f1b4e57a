/*
 * Fills @@name@@ placeholders in a URL template from a dictionary of arguments. It warns about
 * placeholders that have no value and about arguments never used. Each matched argument moves from
 * args into used_args, so the caller's dictionary loses what the URL consumed and the leftovers
 * are exactly the unmatched ones.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

using Hyena;

namespace ObvaTo.WebContentExtractor {
    public class URLReplacer
    {
        StringDict args;
        StringDict used_args = new StringDict ();
        Regex rx;
        string url;

        public URLReplacer (string url, StringDict args)
        {
            this.args = args;
            this.url = url;
            this.rx = new Regex (@"@@([-_.A-Za-z0-9]+)@@");
        }

        string ReplaceURLParameter (Match match)
        {
            if (args == null || match.Groups.Count <= 1) {
                return match.Value;
            }

            string name = match.Groups[1].Value;
            string value = null;
            // used_args covers a name that appears more than once in the URL, because the first
            // match already removed it from args.
            if ((!args.TryGetValue (name, out value)) && (!used_args.TryGetValue (name, out value))) {
                Log.WarningFormat ("Found argument \"{0}\" in URL, but no value was provided for it.", name);
                return match.Value;
            }

            args.Remove (name);
            used_args[name] = value;
            return value;
        }

        public string Replace ()
        {
            // Example: "q=@@title@@&y=@@year@@" with title=a and lang=en gives "q=a&y=@@year@@",
            // and warns that year has no value and that lang was not matched.
            string retval = rx.Replace (url, ReplaceURLParameter);

            if (args != null && args.Count > 0) {
                StringBuilder builder = new StringBuilder ();
                foreach (string key in args.Keys) {
                    builder.AppendFormat ("{0}{1}", builder.Length > 0 ? ", " : "", key);
                }

                Log.WarningFormat ("The following arguments were not matched in URL: {0}", builder);
            }

            return retval;
        }
    }

    public class StringList : System.Collections.Generic.List<string> {}
    public class StringDict : System.Collections.Generic.Dictionary<string,string> {}
}
