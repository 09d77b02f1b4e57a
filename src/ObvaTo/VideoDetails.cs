/*
 * Holds what could be worked out about a video file: whether it looks like a TV episode or a
 * movie, plus date, season, episode and disc part as text, all false or empty until set.
 */
namespace ObvaTo
{
    public class VideoDetails
    {
        public bool IsTVEpisode = false;
        public bool IsMovie  = false;
        public string PossibleDate  = "";
        public string SeasonNo = "";
        public string EpisodeNo = "";
        public string CdPart  = "";

        public VideoDetails ()
        {
            IsTVEpisode = false;
            IsMovie = false;
            PossibleDate = "";
            SeasonNo = "";
            EpisodeNo = "";
            CdPart = "";
        }
    }       
}
