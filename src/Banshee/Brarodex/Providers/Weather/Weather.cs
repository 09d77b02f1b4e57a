/*
 * Plain data containers for a weather report: current conditions, wind, atmosphere, sun times,
 * location and a list of daily forecasts. Atmosphere.change is the only member with logic; it
 * turns a numeric pressure-trend code into a word.
 */
using Banshee.Base;

namespace Banshee.Brarodex.Providers.Weather
{
	public class Weather
	{
		public string title;
		public Current current;
		public Wind wind;
		public Atmosphere atmosphere;
		public Astronomy astronomy;
		public Location location;
		public Forecast[] forecasts;
	}

	public class Current
	{
		public int temperature;
		public string condition;
		public int condition_code;
	}
	
	public class Wind
	{
		public int chill;
		public int direction;
		public double speed;
	}

	public class Atmosphere
	{
		public int humidity;
		public double visibility;
		public double pressure;

		private string _change;
		public string change {
			get {
				return _change;
			}
			set {
				// "0" maps to steady, "1" to rising and "2" to falling. Any other value, including
				// null, maps to steady, so assigning back the word "rising" that the getter
				// returns stores "steady".
				switch(value)
				{
					case "0":
						_change = "steady";
						break;
					case "1":
						_change = "rising";
						break;
					case "2":
						_change = "falling";
						break;
					default:
						_change = "steady";
						break;
				}
			}
		}
	}
	public class Astronomy
	{
		public string sunrise;
		public string sunset;
	}
	public class Location
	{
		public double latitude;
		public double longitude;
	}
	public class Forecast
	{
		public string day;
		public string date;
		public int temperature_minimum;
		public int temperature_maximum;
		public string condition;
		public int condition_code;
	}
}   // namespace Banshee.Brarodex.Providers.Weather
