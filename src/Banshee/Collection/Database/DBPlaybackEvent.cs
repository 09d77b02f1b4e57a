/*
 * Stores playback events in the PlaybackEvents SQLite table through Hyena's model provider, which
 * maps the DatabaseColumn-marked members to columns. SQL commands are built once in static fields
 * from the provider's select, from and where fragments. getActivities lists the distinct
 * activity/timestamp pairs. getEvents loads every event, one activity's events, or one activity's
 * events at one timestamp. deleteEvents removes rows by activity, or by activity and timestamp.
 * Every static command reads provider, so provider has to be initialized before them.
 */
using System;

using Hyena.Data.Sqlite;
using Banshee.ServiceStack;
using Banshee.Database;
using Banshee.Collection;
using Banshee.Brarodex;
using Banshee.Data;
using System.Data;
using System.Collections;

namespace Banshee.Collection.Database
{
    public class DBPlaybackEvent : PlaybackEvent
    {
        #region Provider

        /// <summary>
        /// Static field initializers run in textual order, so this must stay above the command
        /// fields that read provider.From and provider.Select.
        /// </summary>
        static BansheeModelProvider<DBPlaybackEvent> provider = new BansheeModelProvider<DBPlaybackEvent>(
                         ServiceManager.DbConnection, "PlaybackEvents"
                     );

        public static BansheeModelProvider<DBPlaybackEvent> Provider
        {
            get { return DBPlaybackEvent.provider; }
        }

        #endregion

        /// <summary>
        /// The primary key lives in this private field, and DbId exposes it.
        /// </summary>
        [DatabaseColumn("EventID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
        private int dbid;

        public DBPlaybackEvent()
        { }

        public void Save()
        {
            DBPlaybackEvent.Provider.Save(this);
        }

        #region Activities

        /// <summary>
        /// Produces one row for each distinct (ActivityID, ActivityTimestamp) pair, so an activity
        /// recorded at two timestamps shows up twice. The provider's where fragment is not applied
        /// here.
        /// </summary>
        static HyenaSqliteCommand select_activities_command = new HyenaSqliteCommand (String.Format (@"SELECT DISTINCT PlaybackEvents.ActivityID, PlaybackEvents.ActivityTimestamp FROM {0}", provider.From));

        public static ArrayList getActivities()
        {
            ArrayList activities = new ArrayList();
            using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (select_activities_command))) {
                while (reader.Read ()) {
                    // Simple_Activity is a struct, since its fields are assigned without
                    // construction; each pair is boxed into the ArrayList.
                    Simple_Activity _pair;
                    _pair.id = reader.Get<int> (0);
                    _pair.timestamp = reader.Get<DateTime>(1);
                    activities.Add (_pair);
                }
            }
            return activities;
        }


        #endregion

        #region Events

        /// <summary>
        /// "1=1" stands in when the provider has no where fragment, so that "WHERE {2} AND ..." in
        /// the other commands stays valid SQL. This query returns every event, grouped by activity
        /// and then in timestamp order.
        /// </summary>
        static HyenaSqliteCommand default_select_command = new HyenaSqliteCommand (String.Format (@"SELECT {0} FROM {1} WHERE {2} 
                                            ORDER BY PlaybackEvents.ActivityID, PlaybackEvents.ActivityTimestamp ASC",
                                            provider.Select, provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where)); 
     
        /// <summary>
        /// The ? is bound to the activity id in findEvents.
        /// </summary>
        static HyenaSqliteCommand select_events_for_activity_command = new HyenaSqliteCommand (String.Format (@"SELECT {0} FROM {1} WHERE {2} AND PlaybackEvents.ActivityID = ?
                                            ORDER BY PlaybackEvents.ActivityTimestamp ASC",
                                            provider.Select, provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where)); 
        
        /// <summary>
        /// The timestamp parameter is passed as epoch time from DBTimeConverter, so it matches only
        /// if the column stores the same encoding.
        /// </summary>
        static HyenaSqliteCommand select_events_for_activity_and_timestamp_command = new HyenaSqliteCommand (String.Format (@"SELECT {0} FROM {1} WHERE {2} AND PlaybackEvents.ActivityID = ? AND PlaybackEvents.ActivityTimestamp = ?",
                                            provider.Select, provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where)); 

        public static ArrayList getEvents (int activity_id)
        {
            // new DateTime() has zero ticks, which findEvents reads as "any timestamp".
            return DBPlaybackEvent.getEvents (activity_id, new DateTime ());
        }

        public static ArrayList getEvents (int activity_id, DateTime timestamp)
        {
            ArrayList events = new ArrayList ();
            // Each row is turned into a DBPlaybackEvent by the provider, and the reader is
            // disposed once all rows are read.
            using (IDataReader reader = findEvents(activity_id, timestamp)) {
                while (reader.Read ())
                {
                    events.Add(provider.Load (reader));
                }
            }
            return events;
        }

        /// <summary>
        /// Chooses the query from the arguments. A negative id returns every event, which matches
        /// the -1 default ActivityID. Zero ticks returns all events of that activity. Any other
        /// timestamp returns only exact matches. For example, findEvents(3, new DateTime()) runs
        /// the per-activity command with 3.
        /// </summary>
        static IDataReader findEvents(int activity_id, DateTime activity_timestamp)
        {
            HyenaSqliteConnection connection = ServiceManager.DbConnection;
            if (activity_id < 0) {
                return connection.Query (default_select_command);
            } 

            if (activity_timestamp.Ticks == 0)
            {
                return connection.Query (select_events_for_activity_command, activity_id);
            } else {
                long _epoch_time = DBTimeConverter.ToEpochTime (activity_timestamp);
                return connection.Query (select_events_for_activity_and_timestamp_command, activity_id, _epoch_time);

            }
        }

        /// <summary>
        /// Removes every row of the activity, whatever its timestamp; the SQL is formatted on each
        /// call.
        /// </summary>
        public static void deleteEvents(int activity_id)
        {                                    
            string _command = string.Format(@"DELETE FROM {0} WHERE {1} AND PlaybackEvents.ActivityID = ?",
                                            provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where);
            ServiceManager.DbConnection.Execute(_command, activity_id);
        }

        /// <summary>
        /// Removes only rows whose stored timestamp equals the epoch conversion of
        /// activity_timestamp.
        /// </summary>
        public static void deleteEvents(int activity_id, DateTime activity_timestamp)
        {
            long _epoch_time = DBTimeConverter.ToEpochTime(activity_timestamp);
            string _command = string.Format(@"DELETE FROM {0} WHERE {1} AND PlaybackEvents.ActivityID = ? AND PlaybackEvents.ActivityTimestamp = ?",
                                            provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where);
            ServiceManager.DbConnection.Execute(_command, activity_id, _epoch_time);
        }
        #endregion

        #region Database columns

        /// <summary>
        /// DbId has no column attribute of its own; the mapping sits on the dbid field.
        /// </summary>
        public int DbId
        {
            get { return this.dbid; }
            set { dbid = value; }
        }

        /// <summary>
        /// Each override only passes through to the base property; it exists so that the
        /// DatabaseColumn attribute can mark the inherited value as a column.
        /// </summary>
        [DatabaseColumn]
        public override string Type
        {
            get { return base.Type; }
            set { base.Type = value; }
        }

        [DatabaseColumn]
        public override int Duration
        {
            get { return base.Duration; }
            set { base.Duration = value; }
        }

        [DatabaseColumn]
        public override string Artist
        {
            get { return base.Artist; }
            set { base.Artist = value; }
        }

        [DatabaseColumn]
        public override string Collection
        {
            get { return base.Collection; }
            set { base.Collection = value; }
        }

        [DatabaseColumn]
        public override string Title
        {
            get { return base.Title; }
            set { base.Title = value; }
        }

        [DatabaseColumn]
        public override int Year
        {
            get { return base.Year; }
            set { base.Year = value; }
        }

        [DatabaseColumn]
        public override string Language
        {
            get { return base.Language; }
            set { base.Language = value; }
        }

        [DatabaseColumn]
        public override string Source
        {
            get { return base.Source; }
            set { base.Source = value; }
        }

        [DatabaseColumn]
        public override string Tags
        {
            get { return base.Tags; }
            set { base.Tags = value; }
        }

        /// <summary>
        /// DatabaseColumnAttribute is the same attribute as DatabaseColumn, written out in full.
        /// </summary>
        [DatabaseColumnAttribute]
        public override int ActivityID
        {
            get { return base.ActivityID; }
            set { base.ActivityID = value; }
        }

        [DatabaseColumnAttribute]
        public override DateTime ActivityTimestamp
        {
            get { return base.ActivityTimestamp; }
            set { base.ActivityTimestamp = value; }
        }
        #endregion
    }
}
