/*
 * Persists video identification events in the VideoIdentificationEvents table and reads them back
 * by activity. The overridden properties only add column attributes and keep their values in the
 * base class, while the private dbid field holds the EventID key. Static commands are built once
 * from the provider's select, from and where clauses; getEvents picks one through findEvents and
 * loads each row into an instance, getActivities lists the distinct activity and timestamp pairs,
 * and deleteEvents removes rows with SQL formatted from the arguments.
 */
using System;
using System.Data;
using System.Collections;

using Banshee.Database;

using Hyena.Data;
using Hyena.Data.Sqlite;

using Banshee.ServiceStack;


namespace Banshee.Collection.Database
{
	public class DBVideoIdentificationEvent : Banshee.Collection.VideoIdentificationEvent
	{		
		static BansheeModelProvider<DBVideoIdentificationEvent> provider = new BansheeModelProvider<DBVideoIdentificationEvent> (
                ServiceManager.DbConnection, "VideoIdentificationEvents");

        /// <summary>
        /// Each override exists to carry the column attribute; reads and writes go straight to the
        /// base property.
        /// </summary>
        [DatabaseColumn()]
        public override bool Success { get { return base.Success; } set { base.Success = value; } }

        [DatabaseColumn()]
        public override string FileUrl { get { return base.FileUrl; } set { base.FileUrl = value; } }

        [DatabaseColumn()]
        public override string Title { get { return base.Title; } set { base.Title = value; } }

        [DatabaseColumn()]
        public override string FormerTitle { get { return base.FormerTitle; } set { base.FormerTitle = value; } }

        [DatabaseColumn()]
        public override int ActivityID { get { return base.ActivityID; } set { base.ActivityID = value; } }

        [DatabaseColumn()]
        public override DateTime ActivityTimestamp { get { return base.ActivityTimestamp; } set { base.ActivityTimestamp = value; } }

        /// <summary>
        /// Marked as the EventID primary key column; DbId reads and writes it.
        /// </summary>
        [DatabaseColumn("EventID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
        private int dbid;

        static HyenaSqliteCommand select_activities_command = new HyenaSqliteCommand (String.Format (@"SELECT DISTINCT VideoIdentificationEvents.ActivityID, VideoIdentificationEvents.ActivityTimestamp FROM {0}",
                                                                                                     provider.From));



        /// <summary>
        /// An empty provider Where becomes "1=1" here and in the commands below, so the WHERE and
        /// any AND that follows stay valid SQL. Rows come back ordered by activity, then timestamp,
        /// success and file URL.
        /// </summary>
        static HyenaSqliteCommand default_select_command = new HyenaSqliteCommand (String.Format (@"SELECT {0} FROM {1} WHERE {2} 
                                            ORDER BY VideoIdentificationEvents.ActivityID, VideoIdentificationEvents.ActivityTimestamp, VideoIdentificationEvents.Success, VideoIdentificationEvents.FileUrl ASC",
                                                                                                                                   provider.Select, provider.From, string.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where
                                                                                                                                   ));

        static HyenaSqliteCommand select_events_for_activity_command = new HyenaSqliteCommand (String.Format (@"SELECT {0} FROM {1} WHERE {2} AND VideoIdentificationEvents.ActivityID = ? 
                                            ORDER BY VideoIdentificationEvents.ActivityTimestamp, VideoIdentificationEvents.Success, VideoIdentificationEvents.FileUrl ASC",
                                                                                                                               provider.Select, provider.From, string.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where
                                                                                                                               ));

        /// <summary>
        /// The two placeholders are bound in order: the activity id, then the timestamp as an epoch
        /// number.
        /// </summary>
        static HyenaSqliteCommand select_events_for_activity_and_timestamp_command = new HyenaSqliteCommand (String.Format (@"SELECT {0} FROM {1} WHERE {2} AND VideoIdentificationEvents.ActivityID = ? AND VideoIdentificationEvents.ActivityTimestamp = ? 
                                            ORDER BY VideoIdentificationEvents.Success, VideoIdentificationEvents.FileUrl ASC",
                                                                                                                                                        provider.Select, provider.From, string.IsNullOrEmpty (provider.Where) ? "1=1" : provider.Where
                                                                                                                                                        ));
	    /// <summary>
	    /// A new instance starts with Success true, empty strings, ActivityID 0 and a zero-tick
	    /// timestamp.
	    /// </summary>
	    public DBVideoIdentificationEvent() : base(true, "", "", "", 0, new DateTime(0)) {

	    }	

        public static BansheeModelProvider<DBVideoIdentificationEvent> Provider 
		{ 
			get { return provider; } 
		}

        public int DbId
        {
            get { return dbid; }
            set { dbid = value; }
        }
		
        public void Save()
        {
            Provider.Save (this);
        }
        
        /// <summary>
        /// Each row becomes a boxed Simple_Activity, so an activity recorded under two timestamps
        /// appears twice, once per pair. The command has no ORDER BY, so rows come back in whatever
        /// order the database returns them.
        /// </summary>
        public static ArrayList getActivities() {
            ArrayList result = new ArrayList();
            using(HyenaDataReader reader = new HyenaDataReader(ServiceManager.DbConnection.Query(select_activities_command)))
            {
                while (reader.Read())
                {
                    Simple_Activity activity;
                    activity.id = reader.Get<int> (0);
                    activity.timestamp = reader.Get<DateTime> (1);
                    result.Add(activity);
                }
            }
            return result;
        }

        public static ArrayList getEvents(int activity_id) { 
            // A zero-tick timestamp is the signal findEvents uses to skip the timestamp filter.
            return getEvents(activity_id, new DateTime(0));
        }
        
        /// <summary>
        /// Loads each row from findEvents into a new instance through the provider; the reader is
        /// disposed when the loop ends.
        /// </summary>
        public static ArrayList getEvents(int activity_id, DateTime timestamp) {
            ArrayList result = new ArrayList();
            using(IDataReader reader = DBVideoIdentificationEvent.findEvents(activity_id, timestamp)) {
                while (reader.Read()) {
                    result.Add(DBVideoIdentificationEvent.provider.Load(reader));
                }
            }
            return result;
        }
        
        /// <summary>
        /// Picks the query from its arguments. Example: (-1, any) returns every event; (3, new
        /// DateTime(0)) returns all events of activity 3; (3, t) with nonzero ticks returns only
        /// events whose stored timestamp equals t converted to epoch time.
        /// </summary>
        private static IDataReader findEvents(int activity_id, DateTime activity_timestamp) {
            HyenaSqliteConnection conn = ServiceManager.DbConnection;
            if(activity_id < 0) {
                return conn.Query(DBVideoIdentificationEvent.default_select_command);
            }
            
            if(activity_timestamp.Ticks == 0) {
                return conn.Query(DBVideoIdentificationEvent.select_events_for_activity_command, activity_id);
            }
            else {
                long timestamp = Banshee.Brarodex.DBTimeConverter.ToEpochTime(activity_timestamp);
                return conn.Query(DBVideoIdentificationEvent.select_events_for_activity_and_timestamp_command, activity_id, timestamp);
            }
        }

        /// <summary>
        /// Formats the id straight into the statement; unlike findEvents there is no negative-id
        /// case, so -1 deletes only rows whose ActivityID is -1.
        /// </summary>
        public static void deleteEvents(int activity_id) {
            string hql = string.Format("DELETE FROM {0} WHERE {1} AND VideoIdentificationEvents.ActivityID = {2}", 
                                       DBVideoIdentificationEvent.provider.From,
                                       string.IsNullOrEmpty (DBVideoIdentificationEvent.provider.Where) 
                                       ? "1=1" : DBVideoIdentificationEvent.provider.Where,
                                       activity_id
            );
                        
            ServiceManager.DbConnection.Execute (hql);
        }

        /// <summary>
        /// Always filters on the timestamp, even a zero-tick one, which is converted to epoch time
        /// like any other value.
        /// </summary>
        public static void deleteEvents(int activity_id, DateTime activity_timestamp) {
            long timestamp = Banshee.Brarodex.DBTimeConverter.ToEpochTime(activity_timestamp);
            
            string hql = string.Format("DELETE FROM {0} WHERE {1} AND VideoIdentificationEvents.ActivityID = {2} AND VideoIdentificationEvents.ActivityTimestamp = {3}", 
                                       DBVideoIdentificationEvent.provider.From,
                                       string.IsNullOrEmpty (DBVideoIdentificationEvent.provider.Where) 
                                       ? "1=1" : DBVideoIdentificationEvent.provider.Where,
                                       activity_id, timestamp
            );
                        
            ServiceManager.DbConnection.Execute (hql);
        }	
	}
}
