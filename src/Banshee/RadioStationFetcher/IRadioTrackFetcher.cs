/*
 * Two separate search contracts, so a station fetcher can support genre search, free-text search
 * or both, each returning stations as DatabaseTrackInfo lists.
 */
using System.Collections.Generic;
using Banshee.Collection;
using Banshee.Collection.Database;


namespace Banshee.RadioStationFetcher 
{
	public interface IGenreSearchable
	{
		//list fetch by genre
		List<DatabaseTrackInfo> FetchStationsByGenre (string genre);		
	}
	
	public interface IFreetextSearchable
	{
		//list fetch by text
		List<DatabaseTrackInfo> FetchStationsByFreetext (string text);		
	}
	
}
