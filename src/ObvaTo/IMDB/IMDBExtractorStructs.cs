/*
 * Maps a resource-listing XML response onto objects: the resources XPath selects each Resource
 * element, and that element's ResourceId text fills one Resource.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using ObvaTo.WebContentExtractor;

namespace ObvaTo.IMDB
{
	public class Resource
	{
        [XPath("_:ResourceId/text()")]
		public string ResourceId ;
	}

	[SourceURL("http://webservice.imdb.com/?Action=ListResources")]
    public class XMLListResources : AmazonAuthExtractable
	{
        [XPath("/_:ListResourcesResponse/_:ListResourcesResults/_:Resources/_:Resource")]
        public Resource[] resources;	
	}

	
}
