/*
 * Stores a person's name, an id, a role and a character as plain get/set properties on a
 * CacheableItem subclass.
 */
using Hyena.Data.Sqlite;
using Banshee.Collection;

namespace Banshee.VideoIdentifier
{
    public class PersonInfo : CacheableItem
    {
	#region Public properties

	private string name;
        /// <summary>
        /// Name and TheMovieDbId are virtual, so a subclass may override them; Role and Character
        /// are not.
        /// </summary>
        public virtual string Name {
            get { return name; }
            set { name = value; }
        }

	private string themoviedb_id;
	public virtual string TheMovieDbId {
	    get { return themoviedb_id; }
	    set { themoviedb_id = value; }
	}

	private string role; //i.e actor, writer, director, producer, etc..
	public string Role {
	    get { return role; }
	    set { role = value; }
	}

	private string character; //i.e actor,  the character they play
	public string Character {
	    get { return character; }
	    set { character = value; }
	}

	#endregion

	public PersonInfo ()
	{
	}

        /// <summary>
        /// Sets only the name; the id, role and character stay null.
        /// </summary>
        public PersonInfo (string name)
        {
            this.name = name;
        }
    }
}
