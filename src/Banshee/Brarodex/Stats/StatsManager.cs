/*
 * Records user activity events in local database tables and later reports them to the statistics
 * server. The Register methods save navigation, playback and video-identification events, each
 * tagged with the current activity id and its local timestamp. SendPendingStatistics finds each
 * (activity id, timestamp) pair with stored events, except the current activity. For each pair it
 * builds a JSON payload of navigation usage and playback entries, posts it, and deletes that
 * pair's rows from all three tables only when the post is accepted. The navigation_events and
 * playback_events fields hold state only during one preparation pass, being loaded and then
 * cleared.
 */
using System;
using System.Collections;
using System.Management;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;
using Mono.Addins;
using Hyena.Data;

using Hyena.Gui;
using Hyena.Xml;
using Hyena.Json;

using ObvaTo;
using Banshee.Sources;

using Banshee.Base;
using Banshee.Hardware;
using Banshee.Streaming;
using Banshee.Gui.Dialogs;
using Banshee.MediaProfiles;
using Banshee.MediaEngine;

using Banshee.Library;
using Banshee.Kernel;
using Banshee.ServiceStack;
using Banshee.Collection;
using Banshee.Collection.Database;

using Banshee.Preferences;
using Banshee.PlaybackController;

using Banshee.Brarodex;

namespace Banshee.Brarodex.Stats
{
    public class StatsManager
    {
        /// <summary>
        /// Chooses how the end of the last navigation is estimated: pending closes it one second
        /// after the last event's start, while any other value uses the current time.
        /// </summary>
        enum StatsProcesingType
        {
            full,
            midnight,
            pending
        }


        /// <summary>
        /// Supplies the statistics endpoint URI used by SendStatsToServer.
        /// </summary>
        private BrarodexServer server = new BrarodexServer();


        /// <summary>
        /// Working lists for one preparation pass: PrepareNavigationStatistics and
        /// PreparePlaybackStatistics load them from the database, and they are cleared once they
        /// have been converted to JSON.
        /// </summary>
        private ArrayList		navigation_events = new ArrayList();
        private ArrayList		playback_events = new ArrayList();

        public StatsManager()
        {
            // Runs in the constructor, so it happens before any register or send method of this
            // instance touches the statistics tables.
            StatsDBModel.CreateStatDBModel();
        }

        public void Startup()
        {
            ServiceManager.Contains("VideoService");
        }

        /// <summary>
        /// Returns -1 without sending when no instance id is configured, otherwise 0 whatever the
        /// outcome of individual posts; activities whose post fails keep their rows and are tried
        /// again on the next call.
        /// </summary>
        public int SendPendingStatistics()
        {
            string instance_id = BrarodexConfigurationClient.InstanceSchema.Get();
            if(String.IsNullOrEmpty(instance_id) == true)
                return -1;

            // The current activity is excluded so that events still being recorded are neither
            // sent nor deleted partway through the activity.
            ArrayList pending_acts = GetPendingActivities(BrarodexService.Activity.CurrentActivity);
            foreach(Simple_Activity act in pending_acts)
            {
                int act_id = act.id;
                DateTime act_ts = act.timestamp;

                JsonObject stats = PrepareStatistics(StatsProcesingType.pending, act_id, act_ts);
                // An activity with no navigation or playback events gives an empty payload, which
                // SendStatsToServer reports as sent, so its rows are still deleted; for example,
                // one that has only video-identification events.
                if(SendStatsToServer(stats) == true)
                {
                    DeleteActivityStats(act_id, act_ts);
                    Hyena.Log.InformationFormat("Pending statistics for <ActivityID={0}, ActivityTimestamp={1}> sent", act_id, act_ts.ToString());
                }
            }
            return 0;
        }

        /// <summary>
        /// Merges the activity pairs from all three event tables, keeping one entry per (id,
        /// timestamp) pair. Only the id is compared with current_activity_id, so every timestamp of
        /// that id is skipped. Example: current 7, navigation (5,T1), playback (5,T1) and (5,T2),
        /// video (7,T3) gives (5,T1) and (5,T2).
        /// </summary>
        private ArrayList GetPendingActivities(int current_activity_id)
        {
            ArrayList nav_acts = DBNavigationEvent.getActivities();
            ArrayList playback_acts = DBPlaybackEvent.getActivities();
            ArrayList video_identification_acts = DBVideoIdentificationEvent.getActivities();

            ArrayList pending_acts = new ArrayList();
            if( (nav_acts.Count == 0) &&
                (playback_acts.Count == 0) &&
                (video_identification_acts.Count == 0) )
                return pending_acts;

            foreach(Simple_Activity act in nav_acts)
            {
                if(act.id.Equals(current_activity_id) == true)
                    continue;
                pending_acts.Add(act);
            }

            // other_acts is the same list object as playback_acts, so AddRange appends the
            // video-identification activities to that returned list.
            ArrayList other_acts = playback_acts;
            other_acts.AddRange(video_identification_acts);
            foreach(Simple_Activity act in other_acts)
            {
                if(act.id.Equals(current_activity_id) == true)
                    continue;

                // Searches everything collected so far, so duplicates within the playback and
                // video lists are dropped too; an entry counts as a duplicate only when both id
                // and timestamp match.
                bool already_found = false;
                foreach(Simple_Activity pend in pending_acts)
                {
                    if(pend.id.Equals(act.id) == false)
                        continue;

                    if(pend.timestamp.Equals(act.timestamp) == false)
                        continue;

                    already_found = true;
                    break;
                }
                if(already_found == false)
                    pending_acts.Add(act);
            }
            return pending_acts;
        }

        /// <summary>
        /// An empty payload counts as sent without any request. A null response means failure, as
        /// does a response key equal to NOK; any other reply, including one without that key,
        /// counts as success.
        /// </summary>
        private bool SendStatsToServer(JsonObject stats)
        {
            if(stats.Count == 0)
                return true;

            Uri stat_uri = new Uri(server.StatisticsUri);
            BrarodexRequest request = new BrarodexRequest(RequestMethodType.POST, stat_uri, null, stats);
            JsonObject ret = request.GetResponseObject();
            if(ret == null)
                return false;

            if( (ret.ContainsKey("response") == true) &&
                (ret["response"].Equals("NOK") == true) )
                return false;

            return true;
        }

        private void DeleteActivityStats(int activity_id, DateTime activity_timestamp)
        {
            // Removes the pair's rows from every table, including video-identification events,
            // which PrepareStatistics does not include in the payload.
            DBPlaybackEvent.deleteEvents(activity_id, activity_timestamp);
            DBNavigationEvent.deleteEvents(activity_id, activity_timestamp);
            DBVideoIdentificationEvent.deleteEvents(activity_id, activity_timestamp);
        }

        /// <summary>
        /// Keys are added only for non-empty parts, so an activity with nothing to report yields an
        /// empty object.
        /// </summary>
        private JsonObject PrepareStatistics(StatsProcesingType type, int activity_id, DateTime activity_timestamp)
        {
            Hyena.Log.InformationFormat("Preparing statistics for <ActivityID={0}, ActivityTimestamp={1}>", activity_id, activity_timestamp.ToString());

            JsonObject stats = new JsonObject();
            JsonArray navigation_stat = PrepareNavigationStatistics(type, activity_id, activity_timestamp);
            if(navigation_stat.Count > 0)
                stats.Add("usages", navigation_stat);
            JsonArray playback_stat = PreparePlaybackStatistics(activity_id, activity_timestamp);
            if(playback_stat.Count > 0)            
                stats.Add("playbacks", playback_stat);

            return stats;
        }

        private JsonArray PrepareNavigationStatistics(StatsProcesingType type, int activity_id, DateTime activity_timestamp)
        {
            // Fills the shared navigation_events list, which ProcessNavigationEvents and
            // FindEventExitTime then read by index.
            navigation_events = DBNavigationEvent.getEvents(activity_id, activity_timestamp);
            if(navigation_events.Count <= 0)
                return new JsonArray();

            DateTime closing_time;
            if(type == StatsProcesingType.pending)
            {
                // Treats the list's last element as the final event; its start plus one second
                // ends any navigation that nothing later closes. Example: a last start of 10:00:00
                // gives a closing time of 10:00:01.
                DBNavigationEvent last_event = (DBNavigationEvent) navigation_events[navigation_events.Count - 1];
                closing_time = last_event.Start.AddSeconds(1.0);
            }
            else
                closing_time = DateTime.Now;

            JsonArray cases = new JsonArray();
            cases.AddRange(ProcessNavigationEvents(closing_time));
            return CreateJsonNavigationStatistics(cases, activity_id, activity_timestamp, closing_time);
        }

        private JsonArray CreateJsonNavigationStatistics(JsonArray cases, int activity_id, DateTime activity_timestamp, DateTime closing_time)
        {
            if(cases.Count == 0)
                return new JsonArray();

            JsonArray stats = new JsonArray();

            // Builds a single usage object that holds all of the activity's aggregated cases.
            JsonObject navigation_stat = new JsonObject();
            navigation_stat.Add("type", "usage");
            navigation_stat.Add("activity", activity_id);
            navigation_stat.Add("instance", BrarodexConfigurationClient.InstanceSchema.Get());
            // new DateTime(1970,1,1) has unspecified kind, which ToLocalTime treats as UTC, so
            // localEpoch is the Unix epoch in local time and the difference gives Unix seconds,
            // truncated to int. Example: in UTC+1 localEpoch is 01:00 on that day, and an activity
            // starting at 01:01:40 local gives 100.
            DateTime localEpoch = new DateTime(1970, 1, 1).ToLocalTime();
            navigation_stat.Add("timestamp", (int)(activity_timestamp - localEpoch).TotalSeconds);
            // Seconds from the activity start to closing_time; for pending statistics that is one
            // second past the last navigation start.
            navigation_stat.Add("time_usage", (int)(closing_time - activity_timestamp).TotalSeconds);
            navigation_stat.Add("time_idle", 0);
            navigation_stat.Add("cases", cases);

            stats.Add(navigation_stat);
            return stats;
        }

        private JsonArray PreparePlaybackStatistics(int activity_id, DateTime activity_timestamp)
        {
            playback_events = DBPlaybackEvent.getEvents(activity_id, activity_timestamp);
            if(playback_events.Count <= 0)
                return new JsonArray();

            JsonArray stats = new JsonArray();
            // Each stored playback becomes its own object; unlike navigation events, playbacks are
            // not merged.
            for(int i=0 ; i<playback_events.Count ; i++)
            {
                JsonObject playback_stat = new JsonObject();
                playback_stat.Add("type", "playback");
                playback_stat.Add("activity", activity_id);
                playback_stat.Add("instance", BrarodexConfigurationClient.InstanceSchema.Get());

                DBPlaybackEvent evnt = (DBPlaybackEvent) playback_events[i];

                playback_stat.Add("media_type", evnt.Type);
                playback_stat.Add("duration", evnt.Duration);
                playback_stat.Add("entry", evnt.Title);

                JsonArray tags = new JsonArray();
                // Tags that TagsToString saved as N/A come back here as a single tag with code
                // N/A.
                string[] tags_array = TagsToArray(evnt.Tags);
                for(int j = 0 ; j < tags_array.Length ; j++)
                {
                    JsonObject tag = new JsonObject();
                    tag.Add("code", tags_array[j]);
                    tags.Add(tag);
                }
                playback_stat.Add("tags", tags);

                playback_stat.Add("artist", evnt.Artist);
                playback_stat.Add("collection", evnt.Collection);
                playback_stat.Add("year", evnt.Year);
                playback_stat.Add("language", evnt.Language);
                playback_stat.Add("source", evnt.Source);
                stats.Add(playback_stat);
            }

            playback_events.Clear();
            return stats;
        }

        /// <summary>
        /// Splits on commas and trims each part: "rock, pop" gives ["rock","pop"], and null or
        /// empty gives an empty array. Empty parts, as in "a,,b", are kept as empty strings.
        /// </summary>
        private string[] TagsToArray(string tags)
        {
            if(String.IsNullOrEmpty(tags) == true)
                return new string[0];

            string[] ret = tags.Split(',');
            for(int i = 0 ; i < ret.Length ; i++)
                ret[i] = ret[i].Trim();
            return ret;
        } 

        public void RegisterNavigation(Source source)
        {
            // Every navigation path is stored under the Brarodex/ prefix.
            RegisterNavigationEvent("Brarodex/" + ReverseTranslationLookup.getSourceNameOrType(source), StatEventValue.start, DateTime.Now);
        }

        /// <summary>
        /// Only entering a path is stored, under the current activity: when it was left follows
        /// from the next events when the statistics are prepared.
        /// </summary>
        public void RegisterNavigationEvent(string navigation_path, StatEventValue event_value, DateTime date)
        {
            // Events other than start, and any event while no activity object exists, are dropped.
            if(event_value != StatEventValue.start || BrarodexService.Activity == null)
                return;
            new DBNavigationEvent(navigation_path, date, BrarodexService.Activity.CurrentActivity,
                                  BrarodexService.Activity.ActivityLocalTimestamp).Save();
        }

        /// <summary>
        /// Walks the events in list order, giving each an end time, then sums whole seconds per
        /// navigation path. Earlier events get their end set before later ones, which
        /// FindEventExitTime relies on when it looks back at parents.
        /// </summary>
        private JsonArray ProcessNavigationEvents(DateTime closing_time)
        {
            if(navigation_events.Count == 0)
                return new JsonArray();

            JsonArray cases = new JsonArray();
            for(int i=0 ; i<navigation_events.Count ; i++)
            {
                DBNavigationEvent evnt = (DBNavigationEvent) navigation_events[i];
                evnt.End = FindEventExitTime(evnt, i);

                // Ticks 0 means that neither a parent end nor a later leaving event was found, so
                // the path was still open when processing closed.
                if(evnt.End.Ticks == 0)
                    evnt.End = closing_time;

                int duration = (int) (evnt.End - evnt.Start).TotalSeconds;
                // Durations truncate to whole seconds, so an event lasting under one second, or
                // one ending before it starts, is skipped and adds no case.
                if(duration <= 0)
                {
                    Hyena.Log.WarningFormat("Negative usage time for navigation event: <{0}, {1}, {2}>", evnt.NavPath, evnt.Start, evnt.End);
                    continue;
                }

                // Repeated visits to one path within an activity share one case, and their times
                // are added; for example, visits of 30 s and 45 s give a usage_time of 75.
                int findex = FindUsageForNavPath(evnt.NavPath, cases);
                if(findex >= 0)
                {
                    JsonObject usage = (JsonObject) cases[findex];
                    usage["usage_time"] = ((int)usage["usage_time"]) + duration;
                }
                else
                {
                    JsonObject usage = new JsonObject();
                    usage.Add("usage_type", 2);
                    usage.Add("media_type", 0);
                    usage.Add("usage_args", evnt.NavPath);
                    usage.Add("usage_time", duration);
                    cases.Add(usage);
                }
            }
            navigation_events.Clear();
            return cases;
        }

        /// <summary>
        /// Ends an event at the earlier of two times. Looking back, it follows earlier events whose
        /// path is contained in this one and takes the first such end that falls after this start.
        /// Looking forward, it skips deeper paths and takes the start of the first event that
        /// leaves this path or re-enters it. Example: Music at 10:00, Music/Album at 10:01, Video
        /// at 10:05 gives both Music and Album an end of 10:05. A default DateTime (Ticks 0) is
        /// returned when neither direction finds a time.
        /// </summary>
        private DateTime FindEventExitTime(DBNavigationEvent ev, int index_ev)
        {
            DateTime parent_time = new DateTime();
            DateTime child_time = new DateTime();

            for(int i = index_ev-1 ; i >= 0 ; i--)
            {
                DBNavigationEvent parent = (DBNavigationEvent) navigation_events[i];
                // Contains is a substring test rather than a prefix test, and the walk stops at
                // the first earlier event that does not match.
                if(ev.NavPath.Contains(parent.NavPath) == false)
                    break;
                if(parent.End > ev.Start)
                {
                    parent_time = parent.End;
                    break;
                }
            }
            for(int i = index_ev+1 ; i < navigation_events.Count ; i++)
            {
                DBNavigationEvent child = (DBNavigationEvent) navigation_events[i];
                if( (child.NavPath.Contains(ev.NavPath) == false) || (child.NavPath.Equals(ev.NavPath) == true) )
                {
                    child_time = child.Start;
                    break;
                }
            }

            // Ticks 0 marks a time that was not found; the earlier of the two is chosen only when
            // both were found.
            if(parent_time.Ticks == 0)
                return child_time;
            if(child_time.Ticks == 0)
                return parent_time;

            if(parent_time < child_time)
                return parent_time;
            return child_time;
        }
        /// <summary>
        /// Returns the index of the case whose usage_args equals path under culture-sensitive
        /// String.Compare, or -1; the search is linear in the number of distinct paths.
        /// </summary>
        private int FindUsageForNavPath(string path, JsonArray events)
        {
            for(int i = 0 ; i < events.Count ; i++)
            {
                JsonObject evnt = (JsonObject) events[i];
                if(String.Compare((string)evnt["usage_args"], path) == 0)
                    return i;
            }
            return -1;
        }

        public void RegisterPlaybackEvent(string media_type, int duration, PlaybackDetails details)
        {
            // Events arriving outside a registered activity are logged and dropped instead of
            // being saved without an activity.
            if(BrarodexService.Activity.IsActivityRegistered() == false)
            {
                Hyena.Log.Warning("Playback event sent, but the activity is not registered - ignoring the event");
                return;
            }

            // Any exception while reading details or saving, for example from null details or null
            // tags, is logged and the event is lost.
            try {
            DBPlaybackEvent playback_event = new DBPlaybackEvent();
            playback_event.Type = media_type;
            playback_event.Duration = duration;
            playback_event.Artist = details.artist;
            playback_event.Collection = details.collection;
            playback_event.Title = details.entry;
            playback_event.Year = details.year;
            playback_event.Language = details.language;
            playback_event.Source = details.source;
            // Tags are stored as one comma-joined string, and TagsToArray splits them again when
            // statistics are prepared.
            playback_event.Tags = TagsToString(details.tags);
            playback_event.ActivityID = BrarodexService.Activity.CurrentActivity;
            playback_event.ActivityTimestamp = BrarodexService.Activity.ActivityLocalTimestamp;
            playback_event.Save();
            } catch(Exception e) { Hyena.Log.InformationFormat("Cannot save playback event in database: {0}", e.Message); }
        }

        /// <summary>
        /// Joins tags with commas and no spaces: ["rock","pop"] gives "rock,pop". An empty array,
        /// or one whose only tag is empty, gives N/A.
        /// </summary>
        private string TagsToString(string[] tags_list)
        {
            string tags = "";
            for(int i=0 ; i < tags_list.Length ; i++)
            {
                if(i > 0)
                    tags += ",";

                tags += tags_list[i];
            }
            if(tags == "")
                return "N/A";
            return tags;
        }

        public void RegisterVideoIdentificationEvent(bool success, string url, string title, string former_title)
        {
            if(BrarodexService.Activity.IsActivityRegistered() == false)
            {
                Hyena.Log.Warning("VideoIdentification event sent, but the activity is not registered - ignoring the event");
                return;
            }

            try {
            DBVideoIdentificationEvent identification_event = new DBVideoIdentificationEvent();
            identification_event.Success = success;
            identification_event.FileUrl = url;
            // Null or empty titles are stored as N/A; the URL is stored exactly as given.
            identification_event.Title = String.IsNullOrEmpty(title) == true ? "N/A" : title;
            identification_event.FormerTitle = String.IsNullOrEmpty(former_title) == true ? "N/A" : former_title;
            identification_event.ActivityID = BrarodexService.Activity.CurrentActivity;
            identification_event.ActivityTimestamp = BrarodexService.Activity.ActivityLocalTimestamp;
            identification_event.Save();
            } catch(Exception e) { Hyena.Log.InformationFormat("Cannot save VideoIdentification event in database: {0}", e.Message); }
        }

    }
}
