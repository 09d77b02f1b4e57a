// Stand-in for the host framework's in-memory track model (Banshee.Collection.MemoryTrackListModel):
// a list of tracks that its owner fills, with no database behind it.
namespace Banshee.Collection
{
	public class MemoryTrackListModel : TrackListModel
	{
	}
}
