/*
 * Provides location and lookup helpers over plain HTTP requests: GetLocations and SendFilmFilters
 * send fixed option lists through SendData, GetExternalIp reads this machine's public address from
 * an XML reply, and GetLocationIp feeds that address to a second service to get a "City, Country"
 * string, which ContentProviderServer uses to find a weather location. Each network method prints
 * the exception message and rethrows, so callers decide how failures are handled.
 */
using Banshee.Cddb;
using System;
using System.IO;
using Hyena;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Hyena.Json;
using System.Timers;
using System.Security.Cryptography;
using System.Collections.Generic;
using Banshee.ServiceStack;
using Banshee.MediaEngine;
using ObvaTo;
using ObvaTo.WebContentExtractor;


namespace Banshee.Brarodex

{
	public class UtilDatabaseServer : CommonDatabaseExportJson
	{
		private const string ApiUrl = "http://ipinfodb.com/ip_query.php?ip={0}";

		//CONSTRUCTORS
		public UtilDatabaseServer()
		{}
		
		//FILTERS RESPONSE
		private static object filters_query_mutex = new object ();
		
		public int GetLocations (string service_name)
		{
			// Each entry pairs a display Title with the Value id sent back for that location;
			// query_id is always 0 for these fixed lists.
			Dictionary<string, object>[] locations={
					new Dictionary<string, object>{ {"Title", "Barcelona, SP"}, {"Value", "753692"}},  
					new Dictionary<string, object>{ {"Title", "Londres, GB"}, {"Value", "44418"}},  
					new Dictionary<string, object>{ {"Title", "New York, US"}, {"Value", "2459115"}},  
					new Dictionary<string, object>{ {"Title", "Tokyo, JP"}, {"Value", "1118370"}}  };

			
			JsonObject response = new JsonObject ();
			response.Add ("elements", toJsonObject(locations));
			response.Add ("query_id", 0);
			return SendData (service_name, response);
		}

		public int SendFilmFilters (string service_name)
		{
			// Each filter pairs a string id with its label; as with GetLocations, the reply
			// carries query_id 0.
			Dictionary<string, object>[] filters={
					new Dictionary<string, object>{ {"id", "0"}, {"label", "ACTOR"}},  
					new Dictionary<string, object>{ {"id", "1"}, {"label", "DIRECTOR"}},  
					new Dictionary<string, object>{ {"id", "2"}, {"label", "GENRE"}},  
					new Dictionary<string, object>{ {"id", "3"}, {"label", "YEAR"}}  };

			
			JsonObject response = new JsonObject ();
			response.Add ("elements", toJsonObject(filters));
			response.Add ("query_id", 0);
			return SendData (service_name, response);
		}	
		
		//MEDIA ART
		private static string root_path = System.IO.Path.Combine (Hyena.XdgBaseDirectorySpec.GetUserDirectory("XDG_CACHE_HOME", ".cache"), "media-art");

		/// <summary>
		/// Returns the ip_address text from the reply, or null when the root element is not
		/// dnstools; a failed request or malformed XML is printed and rethrown.
		/// </summary>
		public string GetExternalIp()
		{
			string ApiUrl = "http://www.domaintools.com/research/my-ip/myip.xml";
			String external_ip ="";
			var strApi = String.Format(ApiUrl);
			var api = WebRequest.Create(strApi) as HttpWebRequest;
			try
			{
				external_ip = string.Empty;
				using (var response = api.GetResponse() as HttpWebResponse)
				using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
				{
					external_ip = reader.ReadToEnd();
				}
				return ProcessResponseIP(external_ip);
			}
			catch(Exception e)
			{
				Console.Write(e.Message);
				throw;
			}
		}
		
		private string ProcessResponseIP(string strResp)
			{
				StringReader xmlSR = new StringReader(strResp);
				var xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(strResp);
				// Selects only a root element named dnstools, so at most one node is visited and
				// its ip_address child is returned.
				XmlNodeList nl = xmlDoc.SelectNodes("/dnstools");
				foreach (XmlNode n in nl)
				{
					String ip = n["ip_address"].InnerText;
					return ip;
				}
				return null;
			}			
		
		public string GetLocationIp(string service_name)
		{
			string external_ip= GetExternalIp();
			// An empty or null address returns null before any location lookup, which
			// FindCurrentCityCode turns into -1.
			if(string.IsNullOrEmpty(external_ip))
			{
				return null;
			}
			string ApiUrl = "http://api.ipinfodb.com/v3/ip-city/?key=YOUR_IPINFODB_API_KEY"
				+"&format=xml&ip=" + external_ip;
			var api = WebRequest.Create(ApiUrl) as HttpWebRequest;
			try
			{
				using (var response = api.GetResponse() as HttpWebResponse)
				using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
				{
					string strResp = reader.ReadToEnd();
					return ProcessResponse(strResp);
				}
			}
			catch(Exception e)
			{
				Console.Write(e.Message);
				throw;
			}
		}
		
		/// <summary>
		/// Returns "City, Country" only when the Response root reports statusCode OK, e.g. cityName
		/// Barcelona and countryName Spain give "Barcelona, Spain"; any other status or root
		/// element gives null.
		/// </summary>
		private string ProcessResponse(string strResp)
		{
			StringReader xmlSR = new StringReader(strResp);
			var xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(strResp);
			XmlNodeList nl = xmlDoc.SelectNodes("/Response");
			foreach (XmlNode n in nl)
			{
				String status = n["statusCode"].InnerText;
				if(status=="OK")
				{
					String countryName = n["countryName"].InnerText;
					String cityName = n["cityName"].InnerText;
					Console.WriteLine("Locale: {0}, {1}", cityName, countryName);
					return cityName+", "+countryName;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Requests numdays of forecast for city_name and returns the dictionary built by
		/// WeatherResponse; it returns null when the external IP lookup gives an empty address,
		/// checked before the weather request is made.
		/// </summary>
		public Dictionary<string, string> GetWeather(string city_name, int numdays)
		{
			string external_ip= GetExternalIp();
			string ApiUrl = "http://www.worldweatheronline.com/feed/weather.ashx?q="+city_name.ToString()
							+"&format=xml&num_of_days="+numdays.ToString()+"&key=YOUR_WORLDWEATHERONLINE_API_KEY";
			string external_weather= "";
			
			if(string.IsNullOrEmpty(external_ip))
			{
				return null;
			}
			
			var strApi = String.Format(ApiUrl);
			var api = WebRequest.Create(strApi) as HttpWebRequest;
			try
			{
				external_weather = string.Empty;
				using (var response = api.GetResponse() as HttpWebResponse)
				using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
				{
					external_weather = reader.ReadToEnd();
				}
				return WeatherResponse(external_weather);
			}
			catch(Exception e)
			{
				Console.Write(e.Message);
				throw;
			}
		}
		
		private Dictionary<string, string> WeatherResponse(string strResp)
		{
			StringReader xmlSR = new StringReader(strResp);
			var xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(strResp);
			Dictionary<string, string>weather= new Dictionary<string, string>();
			weather.Add("title", "barcelonaaa");
			weather.Add("Visibility", "10km");
			weather.Add("humidity", "15%");
			weather.Add("temperature", "28");
			string[] forecast= {"{[atmosphere.visibility, 0]}",
			  "{[atmosphere.pressure, 11]}", "{[atmosphere.humidity, 13]}"};
			
			return weather;
		}
	}
}
