// Stand-in for the host framework's query fields (Banshee.Query.BansheeQuery): the track fields
// that the project names when it saves a track.
using Hyena.Query;
using Mono.Unix;

namespace Banshee.Query
{
	public static class BansheeQuery
	{
		public static readonly QueryField RatingField = new QueryField (
			"rating", "Rating", Catalog.GetString ("Rating"), "CoreTracks.Rating", typeof (IntegerQueryValue), "rating", "stars");
	}
}
