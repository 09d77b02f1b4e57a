/*
 * Maps a person's name, id and character to XPath expressions, and each property reads and writes
 * the matching inherited member directly.
 */
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Library;
using Banshee.MediaEngine;
using Hyena.Data.Sqlite;

using ObvaTo;
using ObvaTo.WebContentExtractor;

namespace ObvaTo.IMDB
{
	public class ExtractorDBPersonInfo : DatabasePersonInfo
	{
        [XPath("_:Name/text()")]
        public string X_Name
        {
            get { return Name; }
            set { Name = value; }
        }

        /// <summary>
        /// The NameId node is stored in the inherited TheMovieDbId member.
        /// </summary>
        [XPath("_:NameId/text()")]
        public string X_Id
        {
            get { return TheMovieDbId; }
            set { TheMovieDbId = value; }
        }

        [XPath("_:Character/text()")]
        public string X_Character
        {
            get { return Character; }
            set { Character = value; }
        }

	}
}
