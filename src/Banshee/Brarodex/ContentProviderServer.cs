/*
 * Serves weather and extractor data to the client. WeatherInformation fetches a JSON forecast for
 * the configured home location, ProcessConditions reshapes it, and GetCondition turns each entry
 * into display fields plus weather intensities keyed on its numeric code, with temperatures
 * converted for the current region. FindCurrentCityCode chains UtilDatabaseServer's IP-based
 * location lookup with a GeographySearch to get a place id. Retrieve runs a named extractor
 * service under a static lock shared by all instances.
 */
using System;
using System.IO;

using Banshee.ServiceStack;
using Hyena.Json;
using Hyena;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

using ObvaTo;                            // only for log / exception handling               
using ObvaTo.WebContentExtractor;         // For Extractable obj & StringDict
using Banshee.BrarodexContent;

namespace Banshee.Brarodex {

	public class ContentProviderServer : CommonDatabaseExportJson
	{
		// STATIC
		static private string city_name="";
		
		// MUTEXES
		// Basic mutex to avoid two services running at the same time
		// This is required since we are using static members for the services
		static private object retrieve_mutex = new object ();
		
		// CONSTRUCTORS
		public ContentProviderServer()
		{}
		
		public void Close()
		{}
		
		/// <summary>
		/// Returns the id of the first place found for the IP-derived location, or -1 when the
		/// location is unknown, nothing matches, or anything throws, including network errors
		/// rethrown by GetLocationIp. If int.Parse rejects the id, city_name still keeps the
		/// matched name.
		/// </summary>
		public int FindCurrentCityCode()
		{
			try {
				city_name="";
				UtilDatabaseServer localizer= new UtilDatabaseServer();
				String city=localizer.GetLocationIp("WeatherLoc");
				if(city==null)
				{
					return -1;
				}
				GeographySearch geoS =new GeographySearch ();
				geoS.Extract(geoS.Arg ("query", city));
				if((geoS.places.Length)==0)
				{
					return -1;
				}
				foreach (Place pl in geoS.places)
				{	
				    city_name=pl.name;
					return int.Parse(pl.id);
				}
			} catch (Exception e)  {
				Console.WriteLine(e);
			}
			
			return -1;
		}
		
		public int WeatherInformation(JsonObject param)
		{
			// A null param sends an empty WeatherUpdate and returns 0 with no network request;
			// otherwise request and parsing failures are printed and rethrown.
			if(param==null)
			{
				SendData ("WeatherUpdate", new JsonObject ());
				return 0;
			}

			// The weather of the home location; with none set (-1), the service's default place.
			int home_location = BrarodexContentSource.UserHomeLocationSchema.Get ();
			// For example, home location 44418 appends ?w=44418, while any negative value requests
			// the bare forecast path.
			var api = WebRequest.Create("https://weather-service.example/weather/forecast/" + (home_location < 0 ? "" : "?w=" + home_location)) as HttpWebRequest;
			try
			{
				using (var response = api.GetResponse() as HttpWebResponse)
				using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
				{
					XmlDocument xmlDoc = new XmlDocument();
					Hyena.Json.Deserializer desJson = new Hyena.Json.Deserializer(reader);
					// A reply that is valid JSON but not an object becomes null here.
					JsonObject myweather = desJson.Deserialize() as JsonObject;
					JsonObject weather_in_json = ProcessConditions(myweather);
					SendData ("WeatherUpdate", weather_in_json);
					return 0;
				}
			}
			catch(Exception e)
			{
				Console.Write(e.Message);
				throw;
			}		
		}
		
		/// <summary>
		/// Returns the service object after a successful Extract, or null when the name is invalid,
		/// no such service exists, or Extract throws.
		/// </summary>
		public Extractable Retrieve (string service_name, JsonObject arguments)
		{
			// Lookup, argument copying and Extract all run inside the lock, so a slow extraction
			// holds up every other Retrieve caller.
			lock (retrieve_mutex) {
				Log.InformationFormat ("Service \"{0}\"", service_name);
				Extractable service = null;
				try {
					service = BrarodexService.Providers.FindService (service_name);
				} catch (InvalidNameException) {
					return null;
				} catch (ServiceNotFoundException) {
					return null;
				}
				
				StringDict service_args = new StringDict ();
				foreach (KeyValuePair<string, object> argument in arguments) {
					// Values are flattened with ToString, so a number such as 5 arrives as "5".
					service_args.Add (argument.Key, argument.Value.ToString ());
				}
				
				try {
					service.Extract (service_args);
				} catch (Exception) {
					return null;
				}
				return service;
			}
		}
		
		/// <summary>
		/// Expects rss.channel with item, wind, astronomy and location children; item.forecast
		/// becomes the conditions list and item.condition the current_condition entry, which also
		/// gets the channel's wind speed. A missing key or a node of another type throws, which
		/// WeatherInformation reports and rethrows.
		/// </summary>
		public JsonObject ProcessConditions(JsonObject weather) {
			JsonObject result = new JsonObject ();
			weather= (JsonObject) ((JsonObject) weather["rss"])["channel"];
			ArrayList conditions = new ArrayList();
			JsonArray forecasts = (JsonArray) ((JsonObject)weather["item"])["forecast"];
			foreach (JsonObject forecast in forecasts) {
				conditions.Add(GetCondition(forecast));
			}
			result.Add("conditions", conditions);
			result.Add("current_condition", GetCondition((JsonObject) ((JsonObject)weather["item"])["condition"]));
			((JsonObject)result["current_condition"]).Add ("wind_speed", ((JsonObject)weather["wind"])["speed"]);
			result.Add("sunrise", ((JsonObject)weather["astronomy"])["sunrise"]);
			result.Add("sunset", ((JsonObject)weather["astronomy"])["sunset"]);
			result.Add("city", ((JsonObject)weather["location"])["city"]);
			return result;
		}

		/// <summary>
		/// Parses the value as an integer and returns it unchanged in metric regions, or as
		/// Fahrenheit otherwise, e.g. "25" becomes 77.0. Text that is not a whole number, such as
		/// "21.5", counts as 0 and gives 32.0 outside metric regions. The result is a boxed int in
		/// one case and a double in the other.
		/// </summary>
		private object ConvertTemperatureFromCelcius (object temperature)					  
		{
			
			int temperature_int = 0;
			int.TryParse(temperature.ToString(), out temperature_int);
			
			if (RegionInfo.CurrentRegion.IsMetric == false) {
				return temperature_int * 9.0 / 5.0 + 32;
			}
			else {
				return temperature_int;
			}
		}
		
		/// <summary>
		/// Tests the same region flag as ConvertTemperatureFromCelcius, so the label always matches
		/// the converted values.
		/// </summary>
		private string GetTemperatureFormat() {
			if (RegionInfo.CurrentRegion.IsMetric == false) {
				return "F";
			} 
			else {
				return "C";
			}
		}
		/// <summary>
		/// Copies the entry's text, and where present its low/high, day/date, wind and temp fields,
		/// into a new object, then adds weather intensities chosen by the code. Codes without a
		/// case, and 3200, add none; a code that fails to parse counts as 0 and takes that branch.
		/// </summary>
		private JsonObject GetCondition (JsonObject forecast)
		{
			int forecast_code = 0;
			int.TryParse(forecast["code"].ToString(), out forecast_code);
			JsonObject data = new JsonObject ();
			data.Add ("condition_name", forecast["text"]);
			if (forecast.ContainsKey ("low")) {
				data.Add ("temperature_minimum", ConvertTemperatureFromCelcius(forecast["low"]));
				data.Add ("temperature_maximum", ConvertTemperatureFromCelcius(forecast["high"]));
			}
			if (forecast.ContainsKey ("day")) {
				data.Add ("day", forecast["day"]);
				// Keeps only the text before the first space of the date.
				data.Add ("date", forecast["date"].ToString().Split (' ')[0]);
			}
			
			if (forecast.ContainsKey ("wind")) {
				data.Add ("wind", forecast["wind"]);
			}
			
			if (forecast.ContainsKey ("temp")) {
				data.Add ("temperature", ConvertTemperatureFromCelcius(forecast["temp"]));
			}			
			
			data.Add ("temperature_format", GetTemperatureFormat());
			
			// Each case adds some of clouds, wind, rain, snow, hail, thunders and fog with a
			// numeric strength; cases such as 21 or 31 add nothing, leaving only the copied
			// fields.
			switch(forecast_code){
				//tornado
			case 0:
				data.Add ("clouds", 1);
				data.Add ("wind",2.0);
				break;
				//tropical storm
			case 1:
				data.Add ("clouds", 1);
				data.Add ("wind", 1.5);
				data.Add ("rain", 2);		
				break;
				//hurricane
			case 2:
				data.Add ("clouds", 1);
				data.Add ("wind", 2.0);
				break;
				//severe thunderstorms
			case 3:
				data.Add ("thunders", 2);
				data.Add ("rain", 1);
				data.Add ("clouds", 1);		
				data.Add ("wind",1.0);
				break;
			case 4:
				data.Add ("thunders", 1.0);
				data.Add ("rain", 1);
				data.Add ("clouds", 1);
				data.Add ("wind",1.0);
				break;			
			case 5:
				data.Add ("clouds", 1);
				data.Add ("rain", 1.0);
				data.Add ("snow", 1.0);
				break;			
			case 6:
				data.Add ("clouds", 1);
				data.Add ("rain", 1.0);
				data.Add ("hail", 1.0);
				break;			
			case 7:
				data.Add ("clouds", 1);
				data.Add ("snow", 1.0);
				data.Add ("hail", 1.0);
				break;			
			case 8:
				data.Add ("clouds", 1);
				data.Add ("snow", 0.25);
				break;			
			case 9:
				data.Add ("clouds", 1);
				data.Add ("rain", 0.25);
				break;
			case 10:
				data.Add ("clouds", 1);
				data.Add ("snow", 0.25);
				data.Add ("rain", 1.0);
				break;
			case 11:
				data.Add ("clouds", 1);
				data.Add ("rain", 0.5);
				data.Add ("wind", 0.25);
				break;			
			case 12:
				data.Add ("clouds", 1);
				data.Add ("rain", 0.5);
				data.Add ("wind", 0.25);
				break;
				//snow flurries
			case 13:
				data.Add ("clouds", 1);
				data.Add ("snow", 0.25);
				break;
			case 14:
				data.Add ("clouds", 1);
				data.Add ("snow", 0.5);
				break;			
			case 15:
				data.Add ("clouds", 1);
				data.Add ("snow", 1.0);
				data.Add ("wind", 1.0);
				break;
			case 16:
				data.Add ("clouds", 1);
				data.Add ("snow", 1);
				data.Add ("wind", 0.5);
				break;			
			case 17:
				data.Add ("clouds", 1);
				data.Add ("hail", 1.0);
				data.Add ("wind", 0.5);
				break;
			case 18:
				data.Add ("clouds", 1);
				data.Add ("hail", 1);
				data.Add ("wind", 1);
				break;			
			case 19:
				data.Add ("fog", 0.25);
				data.Add ("wind", 0.5);
				break;
			case 20:
				data.Add ("fog", 0.5);
				break;
			case 21:
				break;			
			case 22:
				data.Add ("fog", 0.5);
				break;			
			case 23:
				data.Add ("clouds", 1);
				data.Add ("wind", 1);
				break;
			case 24:
				data.Add ("wind", 0.5);
				break;
			case 25:
				data.Add ("wind", 0.25);
				break;			
			case 26:
				data.Add ("clouds", 0.5);
				break;			
			case 27:
				data.Add ("clouds", 0.75);
				break;			
			case 28:
				data.Add ("clouds", 0.75);
				break;			
			case 29:
				data.Add ("clouds", 0.5);
				break;
			case 30:
				data.Add ("clouds", 0.5);
				break;
			case 31:
				break;
			case 32:
				break;
			case 33:
				data.Add ("clouds", 0.25);
				break;			
			case 34:
				data.Add ("clouds", 0.25);
				break;
			case 35:
				data.Add ("clouds", 1);
				data.Add ("hail", 1);
				data.Add ("rain", 1);
				break;
			case 36:
				break;
			case 37:
				data.Add ("thunders", 0.25);
				data.Add ("rain", 1);
				data.Add ("clouds", 1);		
				data.Add ("wind",1.0);
				break;
			case 38:
				data.Add ("thunders", 0.5);
				data.Add ("rain", 1);
				data.Add ("clouds", 1);		
				data.Add ("wind",1.0);
				break;			
			case 39:
				data.Add ("thunders", 0.5);
				data.Add ("rain", 1);
				data.Add ("clouds", 1);		
				data.Add ("wind",1.0);
				break;			
			case 40:
				data.Add ("clouds", 1);		
				data.Add ("rain", 0.25);
				data.Add ("wind", 0.25);
				break;
			case 41:
				data.Add ("clouds", 1);
				data.Add ("snow", 2);
				break;			
			case 42:
				data.Add ("clouds", 1);
				data.Add ("snow", 0.25);
				break;			
			case 43:
				data.Add ("clouds", 1);
				data.Add ("snow", 2);
				break;
			case 44:
				data.Add ("clouds", 0.5);
				break;				
			case 45:
				data.Add ("thunders", 0.5);
				data.Add ("clouds", 1);		
				data.Add ("rain", 0.5);
				data.Add ("wind",0.25);			
				break;
			case 46:
				data.Add ("clouds", 1);
				data.Add ("snow", 0.25);
				break;
			case 47:
				data.Add ("thunders", 0.25);
				data.Add ("clouds", 1);		
				data.Add ("rain", 0.5);
				data.Add ("wind", 0.25);
				break;
				//Not available
			case 3200:
				break;			
			default:
				break;
			}

			return data;
		}
	}
}
