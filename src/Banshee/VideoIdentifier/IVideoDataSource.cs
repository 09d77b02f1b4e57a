/*
 * A video metadata source: it searches for a video, expands one result, lists candidate results,
 * and reports its supported nature and priority.
 */
using System.Collections;

namespace Banshee.VideoIdentifier
{
    public interface IVideoDataSource
    {
        object Search(DatabaseVideosIdentified video);
        object GetMoreInfo(object result);
        ArrayList GetSearchResults(DatabaseVideosIdentified video);
		
        VideoNature SupportedVideoNature { get; }
        int Priority { get; }
    }
}
