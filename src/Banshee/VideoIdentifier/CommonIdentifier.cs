                              /*
                               * Hands video identification to a film identifier and a TV-show
                               * identifier, which it creates and owns. Data sources are routed by
                               * the nature they support. Identify and listing calls are routed by
                               * the video's Type, and result calls by the runtime class of the
                               * result object (DatabaseFilmInfo or DatabaseTVEpisodeInfo).
                               * Anything matching neither gets false, null or an empty list.
                               * Removing a result also drops orphan album and artist rows and
                               * resets the track's tags, through the base class.
                               */
                              using System;
using System.Collections;

using Banshee.VideoIdentifier;

using Banshee.Collection.Database;
using Banshee.ServiceStack;

namespace Banshee.VideoIdentifier
{
    /// <summary>
    /// Generic class for identification of video within Banshee Sources
    /// </summary>    
    public class CommonIdentifier : Identifier
    {
        /// <summary>
        /// Created once in the constructor; every call that matches its type is forwarded to it.
        /// </summary>
        private FilmIdentifier      film_identifier;
        private TVShowsIdentifier   tvshows_identifier;

        public CommonIdentifier () : base ()
        {
            film_identifier     = new FilmIdentifier ();
            tvshows_identifier  = new TVShowsIdentifier ();
        }
        
        public override void AddDataSource (IVideoDataSource data_source)
        {
            // A source that supports neither films nor episodes is kept nowhere. The base
            // AddDataSource is not called here, so this object's own source list stays empty.
            if (data_source.SupportedVideoNature == VideoNature.Film) {
                film_identifier.AddDataSource (data_source);
            }
            if (data_source.SupportedVideoNature == VideoNature.TVEpisode) {
                tvshows_identifier.AddDataSource (data_source);
            }
        }
        
        /// <summary>
        /// Film and TVEpisode are the only types forwarded; any other Type, including
        /// Uncategorized, reports false without a lookup.
        /// </summary>
        public override bool Identify (DatabaseTrackInfo track, DatabaseVideosIdentified video)
        {
            if (video.Type == VideoNature.Film) {
                return film_identifier.Identify (track, video);
            } else if (video.Type == VideoNature.TVEpisode) {
              return tvshows_identifier.Identify (track, video);
            }
            else
                return false;
        }
        
        public override bool WriteResult (DatabaseTrackInfo track, object result)
        {
            if (result is DatabaseFilmInfo) {
                return film_identifier.WriteResult (track, result);
            } else if (result is DatabaseTVEpisodeInfo) {
                return tvshows_identifier.WriteResult (track, result);
            } else
                return false;
        }
        
        public override bool RemoveResultFromDB (DatabaseTrackInfo track, object result)
        {
            // Starts true, so the result is the AND of every step that ran. Because &= does not
            // short-circuit, the later steps still run after one returns false. A result of
            // neither type still goes through orphan cleanup and uncategorizing.
            bool ret = true;
            
            if (result is DatabaseFilmInfo) {
                ret &= film_identifier.RemoveResultFromDB (track, result);
            }
            
            if (result is DatabaseTVEpisodeInfo) {
                ret &= tvshows_identifier.RemoveResultFromDB (track, result);
            }
            
            // Orphan cleanup runs before UncategorizeTrack, while the track still points at its
            // old album and artist.
            ret &= RemoveOrphans (track);
            ret &= UncategorizeTrack (track);
            
            return ret;
        }
        
        public override bool RemoveOrphansFromDB ()
        {
            // && short-circuits: if the film cleanup returns false, the TV and base cleanups are
            // skipped.
            return film_identifier.RemoveOrphansFromDB () &&
                   tvshows_identifier.RemoveOrphansFromDB () &&
                   base.RemoveOrphansFromDB ();
        }
        
        public override bool ConstructResultFromDB (object result)
        {
            if (result is DatabaseFilmInfo) {
                return film_identifier.ConstructResultFromDB (result);
            } else if (result is DatabaseTVEpisodeInfo) {
                return tvshows_identifier.ConstructResultFromDB (result);
            } else
                return false;
        }
        
        public override ArrayList GetAllResults (DatabaseVideosIdentified video)
        {
            // Same routing as Identify; an unknown type gets a new empty list rather than null.
            if (video.Type == VideoNature.Film) {
                return film_identifier.GetAllResults (video);
            } else if (video.Type == VideoNature.TVEpisode) {
              return tvshows_identifier.GetAllResults (video);
            }
            else
                return new ArrayList ();
        }
        
        /// <summary>
        /// Anything other than a film or an episode gets null.
        /// </summary>
        public override object CompleteSearchResult (object result)
        {
            if (result is DatabaseFilmInfo) {
                return film_identifier.CompleteSearchResult (result);
            } else if (result is DatabaseTVEpisodeInfo) {
                return tvshows_identifier.CompleteSearchResult (result);
            } else
                return null;
        }
    }
}
