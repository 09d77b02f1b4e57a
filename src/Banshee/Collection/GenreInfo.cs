/*
 * Holds a genre's name and its TheMovieDb identifier as a CacheableItem; both are plain settable
 * properties, and the parameterless constructor leaves them null.
 */
namespace Banshee.Collection
{
    public class GenreInfo : CacheableItem
    {
        private string name;
        private string themoviedb_id;

        public GenreInfo ()
        {
        }

        public GenreInfo (string name)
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
    }
}
