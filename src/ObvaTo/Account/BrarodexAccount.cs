/*
 * Logs a user in to the account server and keeps the outcome. Login sends an authenticated GET for
 * the user's resource. On a usable reply it sets the logged-in flag and fills the single
 * BrarodexUser held in the user field, which the read-only properties then expose. AutoLogin
 * accepts the Base64 "username:password" text made by GenerateBasicAuthentication, splits it back
 * into its two parts and passes them to Login. GetUsername and GetPassword decode that same text
 * for callers that need only one part.
 */
using System;
using System.Net;
using System.Text;
using Hyena;
using Hyena.Json;
using Gtk;

namespace ObvaTo.Account
{
    public class BrarodexAccount
    {
        BrarodexServer server = new BrarodexServer();
        BrarodexUser user = new BrarodexUser();
        private bool user_logged;

        public static string RegisterUrl
        {
            get { return "https://www2.brarodex.com/account/register/"; }
        }

        public bool UserLogged
        {
            get { return user_logged; }
        }

        public string Username
        {
            get { return user.username; }
        }

        public string Country
        {
            get { return user.country; }
        }

        public string Language
        {
            get { return user.language; }
        }

        public int Wallet
        {
            get { return user.wallet; }
        }

        /// <summary>
        /// Each call first clears user_logged, so an empty, failed or refused attempt leaves the
        /// account logged out. The method returns null in those cases. On success it returns the
        /// user instance the account already holds, not a new object.
        /// </summary>
        public BrarodexUser Login (string username, string password)
        {
            user_logged = false;
            // Logout
            if (string.IsNullOrEmpty (username) || string.IsNullOrEmpty (password)) {
                return null;
            }

            Log.InformationFormat ("Performing login of user: {0}", username);

            // The username is appended as a path segment to the server's user URI, e.g. base URI
            // plus "/alice".
            Uri uri = new Uri (String.Format ("{0}/{1}", server.UserUri, username));
            NetworkCredential credential = new NetworkCredential (username, password);
            BrarodexRequest request = new BrarodexRequest (RequestMethodType.get, uri, credential);

            JsonObject json = request.GetResponseObject();
            if (json == null) {
                return null;
            }

            // A reply that parses but whose "response" value equals "NOK" counts as a refused
            // login.
            if (json.ContainsKey ("response") && json["response"].Equals ("NOK")) {
                return null;
            }

            // Log
            Log.InformationFormat ("User {0} logged in.", username);
            user_logged = true;

            // Deserialize JsonObject
            JsonToObjectUtil.deserializeObject<BrarodexUser> ((JsonObject) json["user"], user);
            return user;
        }

        public BrarodexUser AutoLogin (string basic_auth)
        {
            Log.Information ("Looking for credentials to perform autologin...");
            // Invalid Base64 makes Convert.FromBase64String throw, and nothing here catches it, so
            // the exception reaches the caller.
            NetworkCredential credentials = DecodeBasicAuthentication (basic_auth);
            Log.InformationFormat ("Credentials found for {0}", credentials.UserName);
            return Login (credentials.UserName, credentials.Password);
        }

        /// <summary>
        /// Uses Encoding.Default, the same encoding the decoders use. For example, "bob:pw" becomes
        /// "Ym9iOnB3".
        /// </summary>
        public static string GenerateBasicAuthentication (string username, string password)
        {
            byte[] pack = Encoding.Default.GetBytes (username + ":" + password);
            return Convert.ToBase64String (pack);
        }

        /// <summary>
        /// The password is the text after the first colon, colons of its own included.
        /// </summary>
        public static string GetPassword (string basic_auth)
        {
            byte[] decodedString = Convert.FromBase64String (basic_auth);
            Encoding encoder = Encoding.Default;
            string[] credentialParts = encoder.GetString (decodedString).Split (new char[]{ ':' }, 2);
            return credentialParts[credentialParts.Length - 1];
        }

        /// <summary>
        /// The username is the text before the first colon, so "a:b:pw" gives the username "a".
        /// </summary>
        public static string GetUsername (string basic_auth)
        {
            byte[] decodedString = Convert.FromBase64String (basic_auth);
            Encoding encoder = Encoding.Default;
            string[] credentialParts = encoder.GetString (decodedString).Split (new char[]{ ':' }, 2);
            StringBuilder username = new StringBuilder ();
            for (int i = 0; i < credentialParts.Length - 1; i++) {
                username.Append (credentialParts[i]);     
            }
            return username.ToString ();
        }
        
        /// <summary>
        /// Combines GetUsername and GetPassword in one pass. Because the split stops at the first
        /// colon, "a:b:pw" gives user "a" and password "b:pw". Text with no colon gives an empty
        /// username, and the whole text becomes the password.
        /// </summary>
        private NetworkCredential DecodeBasicAuthentication (string basic_auth)
        {
            byte[] decodedString = Convert.FromBase64String (basic_auth);
            Encoding encoder = Encoding.Default;
            string[] credentialParts = encoder.GetString (decodedString).Split (new char[]{ ':' }, 2);
            string password = credentialParts[credentialParts.Length - 1];
            StringBuilder username = new StringBuilder ();
            for (int i = 0; i < credentialParts.Length - 1; i++) {
                username.Append (credentialParts[i]);     
            }
            return new NetworkCredential (username.ToString (), password);
        }
    }
}
