using System;
using Hyena;

using System.Text;
using System.Security.Cryptography;

namespace ObvaTo.WebContentExtractor
{
    public class AmazonAuthExtractable : Extractable
    {
        #region PublicMethods
        
        /// <summary>
        /// Adds a timestamped HMAC-SHA1 signature to the source URL before fetching; without both
        /// credential arguments or an Action parameter the URL is left unsigned.
        /// </summary>
        public void PreFetch(Extractor extractor)
        {
            // check if amazon_key and amazon_secret are defined
            if (!extractor.args.ContainsKey("amazon_key") || !extractor.args.ContainsKey("amazon_secret"))
            {
                Log.Warning("No amazon_key and/or amazon_secret argument(s). Can't authenticate.");
                return;
            }

            // get the amazon credentials and the source url
            string amazon_key = extractor.args["amazon_key"];
            string amazon_secret = extractor.args["amazon_secret"];
            DateTime currDate = DateTime.UtcNow;

            // Sortable UTC form with a Z suffix, e.g. "2010-05-01T12:00:00Z"; the same string is
            // both signed and sent.
            string timestamp = currDate.ToString("s")+"Z";

            string action = null;

            Uri uri = new Uri(extractor.source_location);
            // get the parameters and cut off the leading ?
            string[] parameters = uri.Query.TrimStart('?').Split("&".ToCharArray());
            foreach (string param in parameters)
            {
                string[] keyVal = param.Split("=".ToCharArray(), 2);
                Console.WriteLine(keyVal[0]);
                if (keyVal[0] == "Action")
                {
                    action = keyVal[1];
                    break;
                }
            }
            if (action == null)
            {
                Log.Warning("No Action parameter in SourceURL, can't create authentication hash.");
                return;
            }

            ASCIIEncoding encoding = new ASCIIEncoding();
            // HMAC = Keyed-Hashing for Message Authentication; a 
            // protocol for message authentication using cryptographic
            // hash functions
            HMACSHA1 hmacSHA1 = new HMACSHA1(encoding.GetBytes(amazon_secret));
            // The signed text is the Action value followed directly by the timestamp.
            string signature = Convert.ToBase64String(hmacSHA1.ComputeHash(encoding.GetBytes((action + timestamp).ToCharArray())));

            // Need to encode the + signs for the URL
            signature = signature.Replace("+", "%2B");

            // Appends with '&', which relies on the source URL already having a query.
            extractor.source_location += "&" + "Version=2006-12-15" + "&" + "AWSAccessKeyId=" + amazon_key + "&" + "Timestamp=" + timestamp + "&" + "Signature=" + signature;
        }
        #endregion
    }
}
