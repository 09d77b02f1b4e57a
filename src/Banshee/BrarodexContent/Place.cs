/*
 * Maps one place element of a geography search answer onto fields by XPath and builds display
 * strings from its administrative regions and localities. regions and cities are computed on first
 * read and then cached. They list the most specific level first and skip any level whose name is
 * null. full_region and full_city join those names with commas.
 */
using System.Collections.Generic;
using System.Linq;
using ObvaTo.WebContentExtractor;

namespace Banshee.BrarodexContent
{
	public class Place
	{
		[XPath ("_:woeid/text()")]
		public string id;
		[XPath ("_:name/text()")]
		public string name;
		[XPath ("_:country/text()")]
		public string country;

		[XPath ("_:admin1")]
		private Region region1;
		[XPath ("_:admin2")]
		private Region region2;
		[XPath ("_:admin3")]
		private Region region3;

		private Region[] _regions;
		public Region[] regions {
			get {
				if (_regions == null){
					var data = new List<Region>();
					if (region3.name != null){
						data.Add (region3);
					}
					if (region2.name != null){
						data.Add (region2);
					}
					if (region1.name != null){
						data.Add (region1);
					}
					_regions = data.ToArray();
				}
				return _regions;
			}
		}
		
		public string full_region {
			get {
				string results = "";
				// For example, an unnamed admin3, admin2 named B and admin1 named A give 'B, A';
				// with no level named, the result is empty.
				for (int itr = 0; itr < regions.Length; itr++){
					results += (itr == 0 ? "" : ", ")+ regions[itr].name;
				}
				return results;
			}
		}

		[XPath ("_:locality1")]
		private Region city1;
		[XPath ("_:locality2")]
		private Region city2;

		private Region[] _cities;
		public Region[] cities {
			get {
				if (_cities == null){
					var data = new List<Region>();
					if (city2.name != null){
						data.Add (city2);
					}
					if (city1.name != null){
						data.Add (city1);
					}
					_cities = data.ToArray();
				}
				return _cities;
			}
		}
		public string full_city {
			get {
				string results = "";
				for (int itr = 0; itr < cities.Length; itr++){
					results += (itr == 0 ? "" : ", ")+ cities[itr].name;
				}
				return results;
			}
		}
	}

	public class Region
	{
		[XPath ("text()")]
		public string name;
	}
}
