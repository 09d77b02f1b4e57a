/*
 * Declares the shapes that a weather feed and a place lookup service are extracted into: each
 * Extractable class carries a source URL template, and each field is filled from the XPath on its
 * attribute. A field whose type is another class here is filled by running that class's XPaths
 * relative to the node the outer XPath selected, so Current reads the attributes of the condition
 * element. Templates hold @@name@@ tokens that line up with the ArgumentDefault names, which pair
 * each token with a fallback value.
 */
using ObvaTo.WebContentExtractor;

namespace Banshee.Brarodex.Providers.Yahoo
{
    [SourceURL("http://weather.yahooapis.com/forecastrss?w=@@location@@&u=c")]
    public class Weather : Extractable {
        /// <summary>
        /// item[1] limits every item path in this class to the first item of the channel.
        /// </summary>
        [XPath("/rss/channel/item[1]/title/text()")] public string title;
        [XPath("/rss/channel/item[1]/yweather:condition")] public Current current;
        [XPath("/rss/channel/yweather:wind")] public Wind wind;
        [XPath("/rss/channel/yweather:atmosphere")] public Atmosphere atmosphere;
        [XPath("/rss/channel/yweather:astronomy")] public Astronomy astronomy;
        /// <summary>
        /// Selects the whole first item; Location then reads the geo latitude and longitude text
        /// beneath it.
        /// </summary>
        [XPath("/rss/channel/item[1]")] public Location location;
        /// <summary>
        /// The array field gets one Forecast for every forecast element under that first item.
        /// </summary>
        [XPath("/rss/channel/item[1]/yweather:forecast")] public Forecast[] forecasts;
    }
    
    public class Current {
        [XPath("@temp")] public int temperature;
        [XPath("@text")] public string condition;
        [XPath("@code")] public int condition_code;
    }
     
    public class Wind {
        [XPath("@chill")] public int chill;
        [XPath("@direction")] public int direction;
        [XPath("@speed")] public double speed;
    }

    public class Atmosphere {
        [XPath("@humidity")] public int humidity;
        [XPath("@visibility")] public double visibility;
        [XPath("@pressure")] public double pressure;
        /// <summary>
        /// The setter turns the raw attribute into a word: "1" gives "rising", "2" gives "falling",
        /// and "0" or any other value, null included, gives "steady". The getter returns that word,
        /// or null if nothing was ever set.
        /// </summary>
        [XPath("@rising")] public string change {
            set {
                switch(value) {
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
            get {
                return _change;
            }
        }
        
        private string _change;
    }

    public class Astronomy {
        [XPath("@sunrise")] public string sunrise;
        [XPath("@sunset")] public string sunset;
    } 
    
    public class Location {
        [XPath("geo:lat/text()")] public double latitude; 
        [XPath("geo:long/text()")] public double longitude;
    }

    public class Forecast {
        [XPath("@day")] public string day;
        [XPath("@date")] public string date;
        [XPath("@low")] public int temperature_minimum;
        [XPath("@high")] public int temperature_maximum;
        [XPath("@text")] public string condition;
        [XPath("@code")] public int condition_code;
    }

    [SourceURL("http://where.yahooapis.com/v1/continents?format=xml&appid=YOUR_YAHOO_APP_ID")]
    public class GeographyContinents : Extractable {
        /// <summary>
        /// Every place element anywhere in the response becomes one Place.
        /// </summary>
        [XPath("//_:place")] public Place[] continents;
    }

    /// <summary>
    /// With no arguments the children request uses id 0, starts at 0 and asks for 10 places.
    /// </summary>
    [ArgumentDefault("id" , "0")]
    [ArgumentDefault("start" , "0")]
    [ArgumentDefault("count" , "10")]
    [SourceURL("http://where.yahooapis.com/v1/place/@@id@@/children;start=@@start@@;count=@@count@@?format=xml&appid=YOUR_YAHOO_APP_ID")]
    public class GeographyChildrenOfPlace : Extractable {
        [XPath("//_:place")] public Place[] places;        
    }

    public class Place {
        [XPath("_:woeid/text()")] public string id;
        [XPath("_:name/text()")] public string name;
        [XPath("_:placeTypeName/text()")] public string type;
    }

    /// <summary>
    /// The query defaults to empty and is placed inside quotes in the path; start and count default
    /// as in the children request.
    /// </summary>
    [ArgumentDefault("query" , "")]
    [ArgumentDefault("start" , "0")]
    [ArgumentDefault("count" , "10")]
    [SourceURL("http://where.yahooapis.com/v1/places.q('@@query@@');start=@@start@@;count=@@count@@?format=xml&appid=YOUR_YAHOO_APP_ID")]
    public class GeographySearch : Extractable {
        [XPath("//_:place")] public ExtendedPlace[] places;
    }

    public class ExtendedPlace : Place {
        [XPath("_:country/text()")] public string country;
        [XPath("_:country/@code")] public string country_code;
        /// <summary>
        /// Kept private; callers see the admin levels through regions, which drops any level whose
        /// name is null.
        /// </summary>
        [XPath("_:admin1")] private Region region1;
        [XPath("_:admin2")] private Region region2;
        [XPath("_:admin3")] private Region region3;
        /// <summary>
        /// Exposed through cities in the same way the admin levels are exposed through regions.
        /// </summary>
        [XPath("_:locality1")] private Region city1;
        [XPath("_:locality2")] private Region city2;
        [XPath("_:centroid")] public Coordinate center;
        [XPath("_:boundingBox")] public Rectangle bounding_box;

        /// <summary>
        /// Built once and cached. The levels present fill the array in order, so region2 alone is
        /// at index 0. A null Region object throws on .name.
        /// </summary>
        public Region[] regions {
            get {
                // Two passes: count the named levels, then fill an array of exactly that size.
                // Example: admin1 and admin3 named, admin2 not, gives size 2 holding region1 then
                // region3.
                if (_regions == null) {
                    int size = 0;
                    if (region1.name != null) size++;
                    if (region2.name != null) size++;
                    if (region3.name != null) size++;
                    _regions = new Region[size];
                    size = 0;
                    if (region1.name != null) _regions[size++] = region1;
                    if (region2.name != null) _regions[size++] = region2;
                    if (region3.name != null) _regions[size++] = region3;
                }
                return _regions;
            }
        }
        
        /// <summary>
        /// Same lazy pattern as regions, and the same order: city2 alone is at index 0.
        /// </summary>
        public Region[] cities  {
            get {
                if (_cities == null) {
                    int size = 0;
                    if (city1.name != null) size++;
                    if (city2.name != null) size++;
                    _cities = new Region[size];
                    size = 0;
                    if (city1.name != null) _cities[size++] = city1;
                    if (city2.name != null) _cities[size++] = city2;
                }
                return _cities;
            }
        }
        
        /// <summary>
        /// Caches for the two getters; once built they are never rebuilt, so later changes to the
        /// private levels are not seen.
        /// </summary>
        private Region[] _regions;
        private Region[] _cities;
    }

    public class Region {
        [XPath("@code")] public string code;
        [XPath("text()")] public string name;
        [XPath("@type")] public string type;
    }

    public class Coordinate {
        [XPath("_:latitude/text()")] public double latitude;
        [XPath("_:longitude/text()")] public double longitude;
    }

    public class Rectangle {
        /// <summary>
        /// Each corner is a nested Coordinate read relative to its own element.
        /// </summary>
        [XPath("_:southWest")] public Coordinate south_west;
        [XPath("_:northEast")] public Coordinate north_east;
    }
}
