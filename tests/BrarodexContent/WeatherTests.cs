using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Brarodex.Tests
{
	// The front end's weather, read from the weather service's https:// address (the web services
	// stand-in, whose certificate the program's Mono store trusts) and sent back as conditions.
	public class WeatherTests
	{
		[Fact]
		public void WeatherInformationSendsTheServicesWeatherAsConditionsOfTheHomeLocation ()
		{
			using (ProgramRun run = new ProgramRun ())
			using (WebServicesRun services = new WebServicesRun ().Certify (run, "weather-service.example").Start ()) {
				services.ProxyFor (run);
				// Celsius, as in a metric region.
				run.Environment["LC_ALL"] = "C";
				run.Start ();
				// Waiting for the main window means the program is up before the front end
				// connects to it.
				run.FindWindow ("gdkWindowToplevel", "Brarodex");
				using (ProgramRun front_end = new ProgramRun (run.Home).StartFrontEnd ()) {
					front_end.Send ("{\"service_name\":\"WeatherInformation\",\"args\":{}}");
					// The days run from today.
					string update = Regex.Replace (front_end.WaitFor ("WeatherUpdate"), "\"day\":\"\\w+\",\"date\":\"\\d+\"", "\"day\":0");
					// The expected reply is written with single quotes, which Replace turns into
					// double quotes. Each entry reads "day":0 because the Regex above collapses
					// every day name and date, so this holds on any date.
					Assert.Equal (("{'service_name':'WeatherUpdate','args':{'conditions':["
						+ "{'condition_name':'Sunny','temperature_minimum':14,'temperature_maximum':28,'day':0,'temperature_format':'C'},"
						+ "{'condition_name':'Partly Cloudy','temperature_minimum':15,'temperature_maximum':27,'day':0,'temperature_format':'C','clouds':0.5},"
						+ "{'condition_name':'Thunderstorms','temperature_minimum':13,'temperature_maximum':22,'day':0,'temperature_format':'C','thunders':1,'rain':1,'clouds':1,'wind':1},"
						+ "{'condition_name':'Mostly Sunny','temperature_minimum':12,'temperature_maximum':25,'day':0,'temperature_format':'C','clouds':0.25},"
						+ "{'condition_name':'Sunny','temperature_minimum':14,'temperature_maximum':29,'day':0,'temperature_format':'C'}],"
						+ "'current_condition':{'condition_name':'Sunny','temperature':24,'temperature_format':'C','wind_speed':'11'},"
						+ "'sunrise':'6:45 am','sunset':'9:40 pm','city':'Madrid'}}").Replace ('\'', '"'), update);
				}

				// With a home location set, its weather.
				run.Dispose ();
				// The setting is written between Dispose and Start, so the next run starts with
				// it.
				run.SetConfig ("plugins.brarodex_content/home_location", "44418");
				run.Start ();
				run.FindWindow ("gdkWindowToplevel", "Brarodex");
				using (ProgramRun front_end = new ProgramRun (run.Home).StartFrontEnd ()) {
					front_end.Send ("{\"service_name\":\"WeatherInformation\",\"args\":{}}");
					Assert.Contains ("\"city\":\"London\"", front_end.WaitFor ("WeatherUpdate"));
				}
			}
		}
	}
}
