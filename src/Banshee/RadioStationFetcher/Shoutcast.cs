namespace Banshee.RadioStationFetcher
{
	/// <summary>
	/// The SHOUTcast station directory, which RadioFetcherJob creates and never fetches: it reads
	/// no genres.
	/// </summary>
	public class Shoutcast : FetcherDialog
	{
		public override void FillGenreList ()
		{
		}
	}
}
