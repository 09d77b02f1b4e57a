/*
 * Turns an incoming XML-RPC call into a call on BrarodexExportableService. The request struct is
 * converted to Hyena JSON. Its "service_name" entry picks a public instance method by name, and
 * its "args" entry becomes that method's single argument. The method then runs on a spawned
 * thread. XmlRpcServer owns one static HttpListener on loopback port 9996. Each accepted request
 * gets a fresh BrarodexRPCService. The accept loop re-arms after every request until Close sets
 * the shared disposed flag.
 */
using Hyena;
using Hyena.Services;
using Hyena.Services.Base;
using Hyena.Json;

using System;
using CookComputing.XmlRpc;
using System.Reflection;
using System.Threading;

namespace Banshee.Brarodex {
	public class BrarodexRPCService : XmlRpcListenerService
	{
	    bool closed = false;
	    BrarodexExportableService service;
	    
		public BrarodexRPCService()
		{
		    service = new BrarodexExportableService ();
		}
		
		[XmlRpcMethod("brarodex")]
		public int HandleMessage (XmlRpcStruct message)
		{

			// Only the lookup and the thread start happen inside the lock; the invoked method runs
			// later on its own thread, outside it.
			lock(this) {
				if (closed)
					return 0;	
		        
		        	JsonObject message_json = toJsonObject (message);
		        
		        	string method_name = message_json["service_name"] as string;
		        	
				if (method_name != null) 
				{
					try {			
						ThreadStart thread = null;
						
					
						//Loop through BrarodexExportableService from the local type to look for the method to invoke
						Type type = service.GetType ();

					    
						MethodInfo method_info = type.GetMethod (method_name, BindingFlags.Instance| 
							                                                      BindingFlags.Public );
					
						//Found the method call to BrarodexExportableService and return
					        //Async invokation
						if (method_info != null)
						{		
						    thread = delegate {
							try {
							    // The converted "args" value (a JsonObject, a JsonArray or a
							    // scalar) is the only argument, so the target method must take one
							    // compatible parameter. Errors are only logged, because no caller
							    // waits for the result.
							    method_info.Invoke (service, new object[]{message_json["args"]});
							} catch (Exception e) {
							    Hyena.Log.ErrorFormat ("Error: {0}", e);
							}
						    };
						    
						    ThreadAssist.Spawn (thread);
						}
					} //No method found with this name -> FAIL 
					catch (Exception ) 
					{ } //Exception thrown while executing the method -> FAIL						
				} //Method name not found -> FAIL
		     }
		    // Always 0, so the caller cannot tell whether a method was found, succeeded or has
		    // finished.
		    return 0;
		}

		//This methond type datatype as described in the documentation
		public object toJsonObject (object input)
		{
			// Dispatches on runtime type. For example, {args: [1, {a: 2}]} becomes a JsonObject
			// whose args is a JsonArray holding 1 and a nested JsonObject; strings, ints and other
			// scalars are returned unchanged.
			if (input is XmlRpcStruct)
				return toJsonObject (input as XmlRpcStruct);

			if (input is Array)
				return toJsonObject (input as Array);		
				
			return input; //For all remaing types
		}
		
		public JsonObject toJsonObject (XmlRpcStruct input)
		{
			JsonObject output = new JsonObject ();
		
			//Loop through dict to convert all datatypes
			foreach (System.Collections.DictionaryEntry item in input)
				output.Add (item.Key as string, toJsonObject (item.Value));
			
			return output;
		}
		
		public JsonArray toJsonObject (Array input)
		{
			JsonArray output = new JsonArray ();

			//Loop through array to convert all datatypes
			foreach (object item in input)
				output.Add (toJsonObject (item));
			
			return output;
		}
		
	}
	  

       public class XmlRpcServer
       {
	 
	   static System.Net.HttpListener local_listener;
	   static bool disposed = false;
	   
	   public XmlRpcServer()
	   {
	       try 
	       {
		    local_listener = new System.Net.HttpListener();
		    local_listener.Prefixes.Add("http://127.0.0.1:9996/");
	            local_listener.Prefixes.Add("http://localhost:9996/");
		    local_listener.Start();

		    // Starts the asynchronous accept loop. If starting fails, for example because the port
		    // is taken, the error is only logged and nothing listens.
		    local_listener.BeginGetContext(new AsyncCallback(ProcessRequest), local_listener);
		    Hyena.Log.Information("RPC XML Started listening on localhost port 9996");
	       }
	       catch (Exception e)
	       {
		    Hyena.Log.ErrorFormat("Error: {0}", e);
	       }
	   }

	   public bool PrintJson
	   {
	       get { return true; }
	   }
	   
           public void Close()
	   {
		// Set before Stop so that ProcessRequest's finally block no longer re-arms
		// BeginGetContext.
		disposed = true;
		  local_listener.Stop();
	   }

	   private void ProcessRequest(IAsyncResult result)
	   {
	       try {
			System.Net.HttpListener listener = (System.Net.HttpListener) result.AsyncState;

			System.Net.HttpListenerContext context = listener.EndGetContext(result);
			
			if (context != null)
			{
			    XmlRpcListenerService service = new BrarodexRPCService();
			    service.ProcessRequest(context);
			}
	       }
	       catch (Exception e) 
	       {
		    Hyena.Log.ErrorFormat("Error: {0}", e);
	       }
	       finally
		{
			if (!disposed)
		     local_listener.BeginGetContext(new AsyncCallback(ProcessRequest), local_listener);
		}
	 
	   }

	   internal void SendString(string text)
	   {
		// Breaks the text after commas and around braces for the log, so {"a":1,"b":2} is logged
		// as the lines {, "a":1, "b":2 and }.
		text = text.Replace(",", ",\n");
	        text = text.Replace("}", "\n}");
            	text = text.Replace("{", "{\n");
	        
		Hyena.Log.Information (text);
	   }
       }
}
