using System;
using System.Data;
using System.Collections;

using Hyena.Data;
using Hyena.Data.Sqlite;

using Banshee.ServiceStack;
using Banshee.Database;
using Banshee.Brarodex;

namespace Banshee.Collection.Database
{
    /// <summary>
    /// One visit of a navigation path (a source, a view, a command) saved in the NavigationEvents
    /// table. Start is when the path was entered; End is filled in by the statistics while they
    /// are prepared and is not known when the event is saved.
    /// </summary>
    public class DBNavigationEvent
    {
        #region Provider

        static BansheeModelProvider<DBNavigationEvent> provider = new BansheeModelProvider<DBNavigationEvent>(
                         ServiceManager.DbConnection, "NavigationEvents", true
                     );

        public static BansheeModelProvider<DBNavigationEvent> Provider
        {
            get { return DBNavigationEvent.provider; }
        }

        #endregion

        [DatabaseColumn("EventID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
        private int dbid;

        private string nav_path;
        private DateTime start;
        private DateTime end;
        private int activity;
        private DateTime activity_timestamp;

        /// <summary>
        /// An activity id of -1 marks an event not yet tied to an activity, as for the other
        /// events.
        /// </summary>
        public DBNavigationEvent()
        {
            activity = -1;
        }

        public DBNavigationEvent(string navigation_path, DateTime start_time, int activity_id, DateTime act_timestamp)
        {
            nav_path = navigation_path;
            start = start_time;
            activity = activity_id;
            activity_timestamp = act_timestamp;
        }

        public void Save()
        {
            DBNavigationEvent.Provider.Save(this);
        }

        #region Activities

        /// <summary>
        /// One row per distinct activity id and timestamp pair.
        /// </summary>
        static HyenaSqliteCommand select_activities_command = new HyenaSqliteCommand (String.Format (@"SELECT DISTINCT NavigationEvents.ActivityID, NavigationEvents.ActivityTimestamp FROM {0}", provider.From));

        public static ArrayList getActivities()
        {
            ArrayList activities = new ArrayList();
            using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (select_activities_command))) {
                while (reader.Read ()) {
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
        /// Within an activity the events come in the order they started (then in the order they
        /// were saved), which the statistics need to find when each visit ended.
        /// </summary>
        static HyenaSqliteCommand default_select_command = new HyenaSqliteCommand (String.Format (@"SELECT {0} FROM {1} WHERE {2}
                                            ORDER BY NavigationEvents.ActivityID, NavigationEvents.ActivityTimestamp, NavigationEvents.Start, NavigationEvents.EventID ASC",
                                            provider.Select, provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where));

        static HyenaSqliteCommand select_events_for_activity_and_timestamp_command = new HyenaSqliteCommand (String.Format (@"SELECT {0} FROM {1} WHERE {2} AND NavigationEvents.ActivityID = ? AND NavigationEvents.ActivityTimestamp = ?
                                            ORDER BY NavigationEvents.Start, NavigationEvents.EventID ASC",
                                            provider.Select, provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where));

        public static ArrayList getEvents (int activity_id, DateTime timestamp)
        {
            ArrayList events = new ArrayList ();
            using (IDataReader reader = findEvents(activity_id, timestamp)) {
                while (reader.Read ())
                {
                    events.Add(provider.Load (reader));
                }
            }
            return events;
        }

        /// <summary>
        /// A negative id (events saved while no activity was registered) returns every event.
        /// </summary>
        static IDataReader findEvents(int activity_id, DateTime activity_timestamp)
        {
            HyenaSqliteConnection connection = ServiceManager.DbConnection;
            if (activity_id < 0) {
                return connection.Query (default_select_command);
            }

            long _epoch_time = DBTimeConverter.ToEpochTime (activity_timestamp);
            return connection.Query (select_events_for_activity_and_timestamp_command, activity_id, _epoch_time);
        }

        public static void deleteEvents(int activity_id, DateTime activity_timestamp)
        {
            long _epoch_time = DBTimeConverter.ToEpochTime(activity_timestamp);
            string _command = string.Format(@"DELETE FROM {0} WHERE {1} AND NavigationEvents.ActivityID = ? AND NavigationEvents.ActivityTimestamp = ?",
                                            provider.From, String.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where);
            ServiceManager.DbConnection.Execute(_command, activity_id, _epoch_time);
        }
        #endregion

        #region Database columns

        public int DbId
        {
            get { return this.dbid; }
            set { dbid = value; }
        }

        [DatabaseColumn]
        public string NavPath
        {
            get { return nav_path; }
            set { nav_path = value; }
        }

        [DatabaseColumn]
        public DateTime Start
        {
            get { return start; }
            set { start = value; }
        }

        [DatabaseColumn]
        public DateTime End
        {
            get { return end; }
            set { end = value; }
        }

        [DatabaseColumn]
        public int ActivityID
        {
            get { return activity; }
            set { activity = value; }
        }

        [DatabaseColumn]
        public DateTime ActivityTimestamp
        {
            get { return activity_timestamp; }
            set { activity_timestamp = value; }
        }
        #endregion
    }
}
