                              /*
                               * Holds series entries extracted from a series-search XML reply and
                               * ranks them against an identified video. GetMatches stamps each
                               * entry with the video's cleaned string and guessed date, scores it
                               * with SeriesComparer.ScoreOne and sorts the list best first.
                               * GetBestMatch takes the head of that list, or null when nothing
                               * came back.
                               */
                              using System;
using System.Collections;

using ObvaTo.WebContentExtractor;

using Banshee.VideoIdentifier;

namespace Banshee.TheTVDB
{
    [SourceURL ("http://www.thetvdb.com/api/GetSeries.php?seriesname=@@SERIESNAME@@")]
    public class XMLSeriesResults : Extractable
    {
        [XPath ("/Data/Series")]
        public ExtractorDBSerieInfo [] series;

        public ArrayList GetMatches (DatabaseVideosIdentified video)
        {
            ArrayList results = new ArrayList ();
            
            // These fields must be set before sorting, because the comparer reads Score,
            // PossibleDate and the release date.
            foreach (DatabaseTVSerieInfo sr in series) {
                sr.CleanName = video.CurrentString;
                sr.PossibleDate = video.PossibleDate;
                sr.Score = SeriesComparer.ScoreOne (sr);
                results.Add (sr);
            }
            
            if (results.Count == 0)
                return results;
                        
            results.Sort (new SeriesComparer ());
            return results;
        }
        
        public DatabaseTVSerieInfo GetBestMatch (DatabaseVideosIdentified video)
        {            
            ArrayList matches = GetMatches (video);
            
            if (matches == null || matches.Count == 0)
                return null;
            
            // Index 0 holds the highest score after the SeriesComparer sort.
            return matches [0] as DatabaseTVSerieInfo;
        }
    }
}
