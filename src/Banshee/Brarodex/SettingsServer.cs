/*
 * Reads the home location code and the immersed-startup flag from entries shared with
 * BrarodexContentSource. It also reports the home location code to the "HomeLocationCode" service.
 */
using Hyena.Json;
using Banshee.BrarodexContent;
using Banshee.Configuration;

namespace Banshee.Brarodex
{
    public class SettingsServer : DataSender
    {
	SchemaEntry<int> UserHomeLocationSchema;
	SchemaEntry<bool> ImmersedSchema;

	public SettingsServer ()
	{
	    UserHomeLocationSchema = BrarodexContentSource.UserHomeLocationSchema;
	    ImmersedSchema = BrarodexContentSource.ImmersedSchema;
	}
	
	public bool ImmersedAutoStartup {
	    get { return ImmersedSchema.Get();}
	}
	
	public int HomeLocationCode
	{
	    get { return UserHomeLocationSchema.Get ();}
	}

	public int GetHomeLocationCode ()
	{
	    int ret = HomeLocationCode;
	    
	    JsonObject obj = new JsonObject ();
	    // The payload is {"code": n}. The same value is sent and returned.
	    obj.Add("code",ret);
	    
	    SendData ("HomeLocationCode", obj);
	    return ret;
	}
    }  
}
