/*
 * Registers this installation, and each usage session, with a remote statistics server. The
 * instance id stored through BrarodexConfigurationClient.InstanceSchema decides the path. With no
 * stored id, a new instance built from BrarodexInstance's public fields is posted first, and its
 * id is saved on success. Either way an activity referencing the id is then posted, and the
 * server's activity and instance data are kept. A timer resets the local activity timestamp at
 * every local midnight.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Banshee.Kernel;
using Banshee.Metadata;
using Banshee.ServiceStack;
using Banshee.Widgets;
using Banshee.Gui;
using Banshee.Preferences;
using Banshee.Sources;
using Banshee.Sources.Gui;
using Banshee.PlaybackController;
using Banshee.Collection;

using Hyena.Json;
using Hyena.Query;
using Hyena;

using Banshee.Base;
using Hyena.Widgets;
using Mono.Unix;
using Gdk;
using Gtk;
using Hyena.Gui;
using Brarodex;
using ObvaTo;
using Banshee.Brarodex;
using Hyena.Data.Sqlite;
using Microsoft.Win32;

namespace Banshee.Brarodex.Stats
{
    /// <summary>
    /// Filled from the server's activity JSON by ObvaTo.JsonToObjectUtil; an id of -1 means no
    /// activity is registered.
    /// </summary>
    public class BrarodexActivity
    {
        public string ip = "N/A";
        public string version = "N/A";
        public string activity_date = "N/A";
        /// <summary>
        /// Only id is reset, which is the field CurrentActivity and IsActivityRegistered read; ip,
        /// version and date keep their last values.
        /// </summary>
        public void Reset()
        {
            id = -1;
        }
        public int id = -1;
        public BrarodexInstance instance = new BrarodexInstance ();            
    }

    public enum StatEventValue
    {
        start, stop, pause
    }

    public class ActivityManager
    {
        private BrarodexServer server = new BrarodexServer();
        private BrarodexInstance current_instance = new BrarodexInstance ();
        private BrarodexActivity current_activity = new BrarodexActivity ();
		private DateTime activity_local_timestamp = new DateTime(); 
        
        public System.Threading.Timer timer;
        
        public ActivityManager()
        {
        	current_instance.iid = BrarodexConfigurationClient.InstanceSchema.Get();
            TimerCallback callback = ResetTimestamp;
            // The first tick is the next local midnight and later ticks follow every day; at 22:30
            // the first wait is 1 h 30 min.
            DateTime now = DateTime.Now;
            DateTime nextTick = now.Date.AddDays(1);
            TimeSpan wait_time = nextTick - now;
            if (wait_time.TotalSeconds < 1)
                wait_time.Add (TimeSpan.FromDays (1));
            timer = new System.Threading.Timer (callback, null, wait_time, TimeSpan.FromDays (1));
        }
        public int CurrentActivity
        {
            get { return current_activity.id; }
        }
        
        public string CurrentInstance
        {
            get { return current_instance.iid; }
        }
        
        public DateTime ActivityLocalTimestamp
        {
        	get {return activity_local_timestamp;}
        	set {activity_local_timestamp = value;}
        }

        public bool IsActivityRegistered()
        {
        	// Only a positive id counts as registered, so both the default -1 and 0 read as
        	// unregistered.
        	return current_activity.id > 0;
        }

		public void ResetTimestamp(object state) {
			activity_local_timestamp = DateTime.Now;
		}

        public bool RegisterActivity()
        {
			activity_local_timestamp = DateTime.Now;
			string iid = BrarodexConfigurationClient.InstanceSchema.Get();
			
			// An empty or missing stored id means no instance has been registered from this
			// machine yet.
			if (String.IsNullOrEmpty(iid))
			   return RegisterInstanceAndRegisterActivity();
			else 
			   return RegisterCurrentInstanceActivity();						
        }

        private bool RegisterCurrentInstanceActivity()
        {
        	 string iid = BrarodexConfigurationClient.InstanceSchema.Get();
			 string signup_version = BrarodexInstance.SignupVersion();
             Uri uri = new Uri(server.ActivityUri);
             
             JsonObject activity_data = ConstructActivityJsonObject 
													(iid, signup_version);
             JsonObject data = new JsonObject();
             data.Add ("activity", activity_data);
             BrarodexRequest activity_request = new BrarodexRequest(RequestMethodType.POST, uri, null, data);
             JsonObject activity_response = activity_request.GetResponseObject();
             
             if (activity_response != null && 
                 activity_response.ContainsKey ("response"))
             {
    	         // A NOK reply clears the stored instance id, so the next RegisterActivity goes
    	         // through instance registration again.
    	         if (activity_response["response"].Equals("NOK")) {
					BrarodexConfigurationClient.InstanceSchema.Set (null);
            		return false;
    	         }
    	         else if (activity_response.ContainsKey ("activity") 
                   && activity_response["response"].Equals("OK"))
                 {
                     try
                     {
                 	 // The response must nest activity and then instance as JSON objects; any
                 	 // other shape throws, is swallowed, and ends in false.
                 	 JsonObject activity_json = (JsonObject)activity_response["activity"];
                	   	JsonObject instance_json = (JsonObject)activity_json["instance"];
		               
			    		ObvaTo.JsonToObjectUtil.deserializeObject<BrarodexActivity>(activity_json, 
                            current_activity);

				    	ObvaTo.JsonToObjectUtil.deserializeObject<BrarodexInstance>
                            (instance_json, current_activity.instance);
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
            } 
            return false;
        }


        private bool RegisterInstanceAndRegisterActivity()
        {
        	// The stored id is cleared first and written back only after the server accepts the
        	// new instance, so a failed registration leaves no id stored.
        	BrarodexConfigurationClient.InstanceSchema.Set (null);
        	string iid = Guid.NewGuid().ToString();
			Uri uri = new Uri(server.InstanceUri);
            
            JsonObject instance_data = 
							  ConstructInstanceJsonObject(iid);
            JsonObject data = new JsonObject();
            data.Add ("instance", instance_data);
            BrarodexRequest activity_request = new BrarodexRequest(RequestMethodType.POST, uri, null, data);
            JsonObject activity_response = activity_request.GetResponseObject();
             
            if (activity_response != null && 
                activity_response.ContainsKey ("response") &&
                  activity_response.ContainsKey ("instance") &&
                    activity_response["response"].Equals("OK"))
                 {
                     try
                     {
                 	   JsonObject instance_json = (JsonObject)activity_response["instance"];
			    	   ObvaTo.JsonToObjectUtil.deserializeObject<BrarodexInstance>
                            (instance_json, current_instance);
                       BrarodexConfigurationClient.InstanceSchema.Set (iid);	       
	            	   // Continues into activity registration with the id just stored, so one call
	            	   // registers both the instance and the activity.
	            	   return RegisterCurrentInstanceActivity();
                    }
                    catch (Exception e)
                    {
                    	Hyena.Log.Debug (e.Message);
                    }
                }
                 
            return false;
        }   
        
        private JsonObject ConstructInstanceJsonObject(string instance_id)
        {
            JsonObject json = new JsonObject();
            
            BrarodexInstance instance = new BrarodexInstance ();
			instance.UpdateParams();
			instance.iid = instance_id;
								        
			// Every public field is sent under its own name, so adding a public field to
			// BrarodexInstance adds a key to the request.
			foreach(System.Reflection.FieldInfo field in 
                       typeof(BrarodexInstance).GetFields())
			{
				string field_name = field.Name;
				object field_value = field.GetValue(instance);				
				json.Add (field_name, field_value);
			}			
            
            return json;
        }
        
        /// <summary>
        /// Builds {instance: {iid: ...}, version: ...}.
        /// </summary>
        private JsonObject ConstructActivityJsonObject(object iid, object signup_version)
        {
            JsonObject json_data = new JsonObject();
            json_data.Add ("iid", iid);
			JsonObject json = new JsonObject();
            json.Add ("instance", json_data);           
            json.Add ("version", signup_version);
            return json;
        }
    }
}  //namespace Banshee.Brarodex.Stats
