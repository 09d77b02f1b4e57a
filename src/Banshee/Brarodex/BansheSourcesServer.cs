/*
 * Builds a JSON list of the video library and its direct child sources and sends it to a named
 * service through the inherited SendData. SendBansheeSources walks the source manager's sources,
 * keeps those IsValidSource accepts, and tags each with a category from GetSourceCategory. For
 * each kept source it records the name, id, track count, parent id when there is one, and icon
 * name when one is set. The list goes out under "elements" with a query_id of 0. Instance is one
 * shared object created when the class loads.
 */
using System;
using System.Collections;
using Banshee.ServiceStack;
using Banshee.Sources;
using Hyena.Data.Sqlite;
using Hyena.Json;
using Brarodex;

namespace Banshee.Brarodex
{
    public class BansheSourcesServer : CommonDatabaseExportJson
    {
        public static BansheSourcesServer Instance = new BansheSourcesServer();

        public int SendBansheeSources(string service_name)
        {
            ArrayList sources = new ArrayList();
            foreach (Source source in ServiceManager.SourceManager.Sources)
            {
                if (!IsValidSource(source))
                {
                    continue;
                }

                string album_category;
                GetSourceCategory(source, out album_category);

                JsonObject json_source = new JsonObject();
                json_source.Add("name", source.Name);
                json_source.Add("category", album_category);
                json_source.Add("id", source.UniqueId);
                json_source.Add("track_count", source.Count);
                if (source.Parent != null)
                {
                    json_source.Add("parent_id", source.Parent.UniqueId);
                }
                // Icon.Name may hold either one name or an array of names; for an array only the
                // first entry is sent, and any other type or a missing value leaves icon_name out.
                if (source.Properties.GetType("Icon.Name") == typeof(string))
                {
                    json_source.Add("icon_name", source.Properties.Get<string>("Icon.Name"));
                }
                else if (source.Properties.GetType("Icon.Name") == typeof(string[]))
                {
                    json_source.Add("icon_name", source.Properties.Get<string[]>("Icon.Name")[0]);
                }

                sources.Add(json_source);
            }

            JsonObject _ret = new JsonObject();
            _ret.Add("elements", toJsonObject(sources));
            _ret.Add("query_id", 0);

            // The result is whatever SendData reports for this service name and payload.
            return SendData(service_name, _ret);

        }


        /// <summary>
        /// Returns "video" for the video library or a direct child of it and "music" for everything
        /// else; the return value is always true.
        /// </summary>
        public static bool GetSourceCategory(Source source, out string album_category)
        {
            album_category = "";
            if (source == ServiceManager.SourceManager.VideoLibrary || source.Parent == ServiceManager.SourceManager.VideoLibrary)
            {
                album_category = "video";
            }
            else
            {
                album_category = "music";
            }
            return true;
        }
        /// <summary>
        /// Accepts a source only when its own type name is VideoLibrarySource or its parent's is.
        /// The music library, top-level sources of any other type, and children of any other parent
        /// are all rejected. Types are matched by type name strings, so a renamed source class
        /// would stop matching.
        /// </summary>
        public static bool IsValidSource(Source source)
        {
            if (source.TypeName == "VideoLibrarySource")
            {
                return true;
            }
            else if (source.TypeName == "MusicLibrarySource")
            {
                return false;
            }
            else
            {
                if (source.Parent == null)
                {
                    return false;
                }
                if (source.Parent.TypeName == "VideoLibrarySource")
                {
                    return true;
                }
                else if (source.Parent.TypeName == "MusicLibrarySource")
                {
                    return false;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
