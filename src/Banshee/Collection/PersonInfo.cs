/*
 * Holds a person's name, TheMovieDb identifier, role and character as unvalidated get/set
 * properties on a CacheableItem; the parameterless constructor leaves all four null. Name and
 * TheMovieDbId are virtual, while Role and Character are not.
 */
using Banshee.Base;

namespace Banshee.Collection
{
    public class PersonInfo : CacheableItem
    {
        private string name;
        private string themoviedb_id;
        private string role;
        private string character;

        public PersonInfo ()
        {
        }

        public PersonInfo (string name)
        {
            this.name = name;
        }

        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual string TheMovieDbId
        {
            get { return themoviedb_id; }
            set { themoviedb_id = value; }
        }

        public string Role
        {
            get { return role; }
            set { role = value; }
        }

        public string Character
        {
            get { return character; }
            set { character = value; }
        }
    }
}
