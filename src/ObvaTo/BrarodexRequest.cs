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

        public BrarodexRequest (RequestMethodType method, Uri uri, NetworkCredential credential) : this (method, uri, credential, null)
        {
        }

        /// <summary>
        /// A null credential sends no Authorization header; a null data sends no body.
        /// </summary>
        public BrarodexRequest (RequestMethodType method, Uri uri, NetworkCredential credential, JsonObject data)
        {
            this.method = method;
            this.uri = uri;
            this.credential = credential;
            this.data = data;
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
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create (uri);
            // The enum's names are lowercase; HTTP methods are uppercase.
            request.Method = method.ToString ().ToUpperInvariant ();
            request.Accept = "application/json";
            request.KeepAlive = false;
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
            using (StreamReader reader = new StreamReader (response.GetResponseStream ())) {
                return reader.ReadToEnd ();
            }
        }
    }
}
