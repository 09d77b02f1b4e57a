/*
 * Holds one XML-RPC result set together with the id of the query that produced it, so later pages
 * of the same query can be sliced from memory.
 */
using System;

using Banshee.Collection;
using Banshee.Playlists.Formats;

using CookComputing.XmlRpc;

namespace Banshee.Brarodex
{
    class XmlRPCElementsCache
    {
     private XmlRpcStruct[] cache;
     private int query_id;

        /// <summary>
        /// Offset 0 always counts as a new query, and a stored id of 0 never matches, so the cache
        /// is reused only for later pages of a nonzero query id.
        /// </summary>
        public bool IsSameQuery(int id, int offset)
        {
           if(query_id == 0 || offset == 0)
            {
                return false;
            }
            return id == query_id; 
        }

        public XmlRpcStruct[] getCache()
        {
            return cache;
        }

        /// <summary>
        /// Copies up to limit entries starting at offset. With 10 cached entries, offset 8 and
        /// limit 5 give 2. An offset at or past the end, or an empty cache, returns a struct with
        /// no "elements" key.
        /// </summary>
        public XmlRpcStruct GetCacheElements(int offset, int limit)
        {
            XmlRpcStruct ret_elements = new XmlRpcStruct();
            if (cache != null && offset < cache.Length)
            {
                int len = Math.Min(cache.Length - offset, limit);
                XmlRpcStruct[] new_cache = new XmlRpcStruct[len];
                for (int i = 0; i < len; i++)
                {
                    new_cache[i]=cache[offset+i];
                }
                ret_elements.Add("elements", new_cache);

            }
            
            return  ret_elements;
        }



        public void SetCache(int id,XmlRpcStruct[] new_cache)
        {
            query_id = id;
            cache = new_cache;
        }


    }
}
