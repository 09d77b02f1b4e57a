/*
 * Holds one video identification result: a success flag, the file URL, and the current and former
 * titles. It also holds the activity id and local activity timestamp that group it with other
 * events recorded in the same activity. The constructor sets every value, and each virtual
 * property reads and writes its field directly.
 */
using System;
using Banshee.Collection.Database;
using Banshee.Base;
using Banshee.ServiceStack;

using Hyena.Data;
using Hyena.Data.Sqlite;

namespace Banshee.Collection
{
public class VideoIdentificationEvent
{
    private bool success;
    private string url;
    private string title;
    private string former_title;
    private int activity;
    private DateTime activity_timestamp;

    public virtual bool Success
    {
        get { return success; }
        set { success = value;}
    }
    public virtual string FileUrl
    {
        get { return url; }
        set { url = value;}
    }
    public virtual string Title
    {
        get { return title; }
        set { title = value;}
    }
    public virtual string FormerTitle
    {
        get { return former_title; }
        set { former_title = value;}
    }
    public virtual int ActivityID
    {
        get { return activity; }
        set { activity = value;}
    }
    public virtual DateTime ActivityTimestamp
    {
        get { return activity_timestamp; }
        set { activity_timestamp = value;}
    }


    /// <summary>
    /// No argument is checked, so a null URL or title is stored as given.
    /// </summary>
    public VideoIdentificationEvent(bool succeed, string file_url, string current_title, string previous_title, int activity_id, DateTime act_timestamp)
    {
        success = succeed;
        url = file_url;
        title = current_title;
        former_title = previous_title;
        activity = activity_id;
        activity_timestamp = act_timestamp;
    }

}
}
