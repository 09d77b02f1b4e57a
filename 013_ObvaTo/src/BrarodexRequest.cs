using System;
using System.IO;
using System.Net;
using System.Text;

using Hyena;
using Hyena.Json;

namespace ObvaTo
{
    /// <summary>
    /// One JSON request to a Brarodex service address (see BrarodexServer): the data, if any, goes
    /// as a JSON body, and the answer is read as a JSON object.
    /// </summary>
    public class BrarodexRequest
    {
        private RequestMethodType method;
        private Uri uri;
        private NetworkCredential credential;
        private JsonObject data;
        private int timeout = 30000;
        private HttpStatusCode status_code;
        private string response_text;

        public BrarodexRequest (RequestMethodType method, Uri uri, NetworkCredential credential) : this (method, uri, credential, null)
        {
        }

        /// <summary>
        /// A null credential sends no Authorization header; a null data sends no body.
        /// </summary>
        public BrarodexRequest (RequestMethodType method, Uri uri, NetworkCredential credential, JsonObject data)
        {
            if (uri == null) {
                throw new ArgumentNullException ("uri");
            }
            this.method = method;
            this.uri = uri;
            this.credential = credential;
            this.data = data;
        }

        /// <summary>
        /// In milliseconds, for the connection and for the answer each.
        /// </summary>
        public int Timeout {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>
        /// The HTTP status of the last answer; 0 when none came.
        /// </summary>
        public HttpStatusCode StatusCode {
            get { return status_code; }
        }

        /// <summary>
        /// The text of the last answer; null when none came.
        /// </summary>
        public string ResponseText {
            get { return response_text; }
        }

        /// <summary>
        /// Sends the request and returns the answer as a JSON object. An error status whose body is
        /// a JSON object (for example {"response":"NOK"} with 401) returns that object, so the
        /// caller sees the server's own verdict. Returns null when no answer came, or when the
        /// answer is not a JSON object; the reason is logged.
        /// </summary>
        public JsonObject GetResponseObject ()
        {
            string text = GetResponseString ();
            if (String.IsNullOrEmpty (text)) {
                return null;
            }

            try {
                JsonObject json = new Deserializer (text).Deserialize () as JsonObject;
                if (json == null) {
                    Log.WarningFormat ("Answer from {0} is not a JSON object", uri);
                }
                return json;
            } catch (Exception e) {
                Log.WarningFormat ("Answer from {0} is not JSON: {1}", uri, e.Message);
                return null;
            }
        }

        private string GetResponseString ()
        {
            status_code = 0;
            response_text = null;

            HttpWebRequest request = (HttpWebRequest) WebRequest.Create (uri);
            // The enum's names are lowercase; HTTP methods are uppercase.
            request.Method = method.ToString ().ToUpperInvariant ();
            request.Accept = "application/json";
            request.KeepAlive = false;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            if (credential != null) {
                // Sent with the first request: the account server is not expected to challenge.
                string pair = String.Format ("{0}:{1}", credential.UserName, credential.Password);
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String (Encoding.UTF8.GetBytes (pair));
            }

            try {
                if (data != null && method != RequestMethodType.get) {
                    byte [] body = Encoding.UTF8.GetBytes (new Serializer (data).Serialize ());
                    request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream ()) {
                        stream.Write (body, 0, body.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse) request.GetResponse ()) {
                    return ReadResponse (response);
                }
            } catch (WebException e) {
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response == null) {
                    Log.WarningFormat ("{0} {1} failed: {2}", request.Method, uri, e.Message);
                    return null;
                }
                using (response) {
                    Log.WarningFormat ("{0} {1} answered {2}", request.Method, uri, (int) response.StatusCode);
                    try {
                        return ReadResponse (response);
                    } catch (Exception) {
                        return null;
                    }
                }
            } catch (Exception e) {
                Log.WarningFormat ("{0} {1} failed: {2}", request.Method, uri, e.Message);
                return null;
            }
        }

        private string ReadResponse (HttpWebResponse response)
        {
            status_code = response.StatusCode;
            // JSON is UTF-8 unless the answer names another charset; CharacterSet alone may report
            // a default that the server never sent.
            Encoding encoding = Encoding.UTF8;
            string content_type = response.ContentType ?? "";
            if (content_type.IndexOf ("charset=", StringComparison.OrdinalIgnoreCase) >= 0 &&
                !String.IsNullOrEmpty (response.CharacterSet)) {
                try {
                    encoding = Encoding.GetEncoding (response.CharacterSet);
                } catch (ArgumentException) {
                }
            }
            using (StreamReader reader = new StreamReader (response.GetResponseStream (), encoding)) {
                response_text = reader.ReadToEnd ();
            }
            return response_text;
        }
    }
}
