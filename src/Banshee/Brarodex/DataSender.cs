/*
 * Sends data to a named service through BrarodexService.json_server. It also converts string-keyed
 * dictionaries, arrays of them and ArrayLists of them into JsonObject values. The typed overloads
 * cast their argument to object and pass it to the general overload, so every send goes through
 * one call.
 */
using System;
using System.Collections.Generic;

using Mono.Unix;
using Mono.Unix.Native;

using Banshee.ServiceStack;
using Banshee.Brarodex;
using Banshee.Configuration;
using Banshee.BrarodexContent;

using Hyena;
using Hyena.Json;
using Hyena.Services;
using Hyena.Services.Base;

using Banshee.Library;

namespace Banshee.Brarodex
{
    public class DataSender
    {
	public DataSender() 
	{
	}
	
	public int SendData (string service_name, object data)
	{
	    BrarodexService.json_server.SendMessage (service_name, data);
	    // The result is always 0, whatever the send does.
	    return 0;
	}
	
	public int SendData (string service_name, JsonObject[] data)
	{
	    // The cast to object makes the call bind to the object overload, not to this one, so it
	    // does not recurse.
	    object o = data;
	    return SendData (service_name, o);
	}
	
	public int SendData (string service_name, JsonObject data)
	{
	    object o = data;
	    return SendData (service_name, o);
	}
	
	internal JsonObject toJsonObject (Dictionary<string, object> iDict)
	{
		JsonObject obj = new JsonObject ();
		
		//Convert Dictionary in IDictionary (Maybe could be done better)
		foreach (KeyValuePair <string, object> el in iDict)
		    obj.Add (el.Key, el.Value);
		
		return obj;
	}
	
	internal JsonObject[] toJsonObject (Dictionary<string, object>[] iDict)
	{
		// The output has the same length as the input, so an empty input gives an empty array.
		JsonObject [] obj = new JsonObject [iDict.Length]; 
		
		//Convert Dictionary in IDictionary (Maybe could be done better)
		for (int i=0; i<iDict.Length; i++)
		    obj[i] = toJsonObject (iDict[i]);
		
		return obj;
	}
	    
	internal JsonObject[] toJsonObject (System.Collections.ArrayList iDict)
	{
		JsonObject [] obj = new JsonObject [iDict.Count]; 
		
		//Convert Dictionary in IDictionary (Maybe could be done better)
		int k = 0;
		// The foreach casts each element to Dictionary<string, object>, so an element of any other
		// type throws InvalidCastException.
		foreach ( Dictionary<string, object> el in iDict)
		{
		    obj[k] = toJsonObject (el);
		    k++;
		}
		
		return obj;
	}   
    }
}
