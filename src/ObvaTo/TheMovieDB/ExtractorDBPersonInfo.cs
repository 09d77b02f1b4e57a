using ObvaTo.WebContentExtractor;

using Hyena;
using Banshee.Collection;
using Banshee.Collection.Database;

namespace ObvaTo.TheMovieDB
{
    /// <summary>
    /// One cast entry of a film, read from the attributes of its person node. The job ("Actor",
    /// "Director") becomes the Role.
    /// </summary>
    public class ExtractorDBPersonInfo : DatabasePersonInfo {
        [XPath("@name")]
        public string X_Name {
            get { return Name; }
            set { Name = value; }
        }

        [XPath("@job")]
        public string X_Role {
            get { return Role; }
            set { Role = value; }
        }

        [XPath("@character")]
        public string X_Character {
            get { return Character; }
            set { Character = value; }
        }

        [XPath("@id")]
        public string X_TheMovieDbId {
            get { return TheMovieDbId; }
            set { TheMovieDbId = value; }
        }
    }
}
