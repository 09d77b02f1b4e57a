/*
 * Mutable set of descriptive fields that BrarodexService.RegisterTrack fills and passes to
 * Stats.RegisterPlaybackEvent.
 */
using Banshee.Brarodex.Stats;

namespace Banshee.Collection
{
    public class PlaybackDetails {
       public string artist;
       public string collection;
       public string entry;
          public int year;
          public string language;
          public string source;
          public string [] tags;
    }
}  //namespace Banshee.Collection
