/*
 * Serves an XML-RPC request for cover images. Each requested URL is resolved through
 * ImageCacheQueryJob to a file in a media-art folder under the user's XDG cache directory. The
 * result is described by a GetCoversResponse struct holding the url, the local file path and an
 * error flag.
 */
using System;
using System.IO;
using CookComputing.XmlRpc;
using Hyena;
using Banshee.Metadata;
using Banshee.Base;

namespace Banshee.Brarodex
{
        public class CoversManager
        {
			private static string root_path = Path.Combine (
				XdgBaseDirectorySpec.GetUserDirectory ("XDG_CACHE_HOME", ".cache"),
					"media-art");
			
            public XmlRpcStruct GetCoversFromCache (XmlRpcStruct param)
            {
				// param must hold 'urls', an array of structs with url, resize and max_width; an
				// empty array yields null rather than an empty struct.
				Object[] params_to_request = (Object[]) param["urls"];
				if (params_to_request.Length == 0) {
					return null;
				}
				
				XmlRpcStruct covers = new XmlRpcStruct ();
				for (int i = 0; i < params_to_request.Length; i++) {
					XmlRpcStruct current_cover = (XmlRpcStruct) params_to_request [i];
                	XmlRpcStruct output = GetImageFromCache ((string) current_cover["url"], 
						    root_path,
							(bool)current_cover["resize"],
							(int)current_cover["max_width"]);
             	    // Results are keyed by 1-based position as strings, '1', '2', and so on,
             	    // following the request order.
             	    covers.Add (((i + 1)).ToString(), output);
				}
				return covers;
            }

			/// <summary>
			/// Job failures never escape. data is the path the image is cached at, and error is set
			/// when the job reports no file or throws, which is logged.
			/// </summary>
			public XmlRpcStruct GetImageFromCache (string url, string base_path, bool resize, int max_width)
			{
                  var info = new GetCoversResponse (url);
                  try {
                        var job = new ImageCacheQueryJob (url, base_path, resize, max_width);
                        job.Run ();
                        info.data = job.filename;
                        if (!job.result) {
                              info.error = true;
                        }
                  } catch (Exception e) {
                        Log.ErrorFormat ("Error 'ImageCacheQueryJob': {0}", e.ToString ());
                        info.error = true;
                  }
                  return info.Serialize ();
            }

            public class GetCoversResponse
            {
                  public bool error = false;
                  public string url = "";
                  public string data = "";

                  public GetCoversResponse (string cover_url)
                  {
                        url = cover_url;
                  }

                  public XmlRpcStruct Serialize ()
                  {
                        XmlRpcStruct response = new XmlRpcStruct ();
                        response.Add ("url", url);
                        response.Add ("data", data);
                        response.Add ("error", error);
                        return response;
                  }
            }
        }
}
