/*
 * Maps one row of the CorePlaylistEntries table to an object: each attributed property is a
 * column, and a single static provider, bound to the database connection when the type is first
 * used, reads and writes those rows. Save hands the whole instance to that provider.
 */
using System;

using Hyena;
using Hyena.Data;
using Hyena.Data.Sqlite;

using Banshee.Database;
using Banshee.ServiceStack;

namespace Banshee.Brarodex
{
	public class DatabasePlaylistEntryInfo : Banshee.Collection.CacheableItem
	{
		/// <summary>
		/// Backs DbId, the EntryID primary key column; it stays 0 on a new instance until something
		/// sets it.
		/// </summary>
		private int dbid;
		private int playlist_id;
		private int track_id;
		private int view_order;
		private int generated;
		/// <summary>
		/// Created during type initialization, so ServiceManager.DbConnection must already exist
		/// before any member of this class is first touched.
		/// </summary>
		static BansheeModelProvider<DatabasePlaylistEntryInfo> provider = new BansheeModelProvider<DatabasePlaylistEntryInfo> (ServiceManager.DbConnection, "CorePlaylistEntries");
		
		#region Constructors

		public DatabasePlaylistEntryInfo () { }
		
		#endregion
		
		#region Public Methods
		
		public void Save ()
		{
			Provider.Save (this);
		}
		
		#endregion
		
		// Model properties  
		  
		public static BansheeModelProvider<DatabasePlaylistEntryInfo> Provider 
		{ 
			get { return provider; } 
		}
		
		// EntryID
		[DatabaseColumn ("EntryID", Constraints = DatabaseColumnConstraints.PrimaryKey)]
		public int DbId 
		{ 
			get { return dbid; } 
			set { dbid = value; } 
		}
		
		// PlaylistID
		[DatabaseColumn (Constraints = DatabaseColumnConstraints.NotNull)]
		public int PlaylistID 
		{ 
			get { return playlist_id; } 
			set { playlist_id = value; } 
		}
		
		// TrackID
		[DatabaseColumn (Constraints = DatabaseColumnConstraints.NotNull)]
		public int TrackID 
		{ 
			get { return track_id; } 
			set { track_id = value; } 
		}

		// ViewOrder
		[DatabaseColumn (Constraints = DatabaseColumnConstraints.NotNull, DefaultValue = "0")]
		public int ViewOrder 
		{ 
			// Declared NOT NULL with a column default of 0, and a new instance also starts at 0,
			// so an unset order is stored as 0.
			get { return view_order; } 
			set { view_order = value; } 
		}
		
		// Generated
		[DatabaseColumn (Constraints = DatabaseColumnConstraints.NotNull, DefaultValue = "0")]
		public int Generated 
		{ 
			get { return generated; } 
			set { generated = value; } 
		}

		public override string ToString ()
		{
			return String.Format ("<DatabasePlaylistEntryInfo DbId={0} Order={1} Track={2} Playlist={3}>", DbId, ViewOrder,
					      TrackID, PlaylistID);
		}
	}
}
