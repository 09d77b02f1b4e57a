using System.Linq;
using ObvaTo.WebContentExtractor;

namespace Banshee.BrarodexContent {
	/// <summary>
	/// Describes the XML answer of the place search URI and the places
	/// read from it.
	/// </summary>
	[SourceURL ("http://where.yahooapis.com/v1/places.q('@@query@@');start=@@start@@;count=@@count@@?format=xml&appid=YOUR_APP_ID")]
	[ArgumentDefault ("start", "0")]
	[ArgumentDefault ("query", "")]
	[ArgumentDefault ("count", "10")]
	public class GeographySearch : Extractable {
		/// <summary>
		/// Receives one Place for each place element found anywhere in the response.
		/// </summary>
		[XPath ("//_:place")]
		public Place[] places;
	}
}
