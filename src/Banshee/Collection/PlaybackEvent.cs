/*
 * Plain data holder for one playback event. It records what was played (type, duration, artist,
 * collection, title, year, language, source, tags) and the activity it belongs to, with that
 * activity's timestamp. All properties are virtual, so DBPlaybackEvent can override them to attach
 * database column attributes while the values stay in these fields.
 */
using System;

namespace Banshee.Collection
{
 public class PlaybackEvent
    {
     private String media_type;
     private int duration;
     private String artist;
     private String collection;
     private String entry;
     private int year;
     private String language;
     private String source;
     private String tags;
     private int activity;
     /// <summary>
     /// Left at the DateTime default, whose zero ticks the database lookups read as "no specific
     /// timestamp".
     /// </summary>
     private DateTime activity_timestamp;

     public virtual String Type 
     { 
         get { return media_type; }
         set { media_type = value; }
     }

     public virtual int Duration 
     { 
         get { return duration; }
         set { duration = value; }
     }

     public virtual String Artist
     {
         get { return artist; }
         set { artist = value; }
     }

     public virtual String Collection
     {
         get { return collection; }
         set { collection = value; }
     }

     /// <summary>
     /// Title is stored in the field named entry.
     /// </summary>
     public virtual String Title
     {
         get { return entry; }
         set { entry = value; }
     }

     public virtual int Year
     {
         get { return year; }
         set { year = value; }
     }

     public virtual String Language
     {
         get { return language; }
         set { language = value; }
     }

     public virtual String Source
     {
         get { return source; }
         set { source = value; }
     }

     public virtual String Tags
     {
         get { return tags; }
         set { tags = value; }
     }

     public virtual int ActivityID
     {
         get { return activity; }
         set { activity = value; }
     }

     public virtual DateTime ActivityTimestamp
     {
         get { return activity_timestamp; }
         set { activity_timestamp = value; }
     }

     /// <summary>
     /// ActivityID starts at -1. When an unset id like this reaches DBPlaybackEvent.findEvents,
     /// that method returns all events rather than one activity's.
     /// </summary>
     public PlaybackEvent()
     {
         this.activity = -1;
     }

    }
}
