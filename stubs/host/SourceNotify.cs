// Stand-in for the host framework's source notification (Banshee.Sources.Source.NotifyUser): a
// source with news for the user says so, and the views showing it update.
using Hyena;

namespace Banshee.Sources
{
	public partial class Source
	{
		public void NotifyUser ()
		{
			Log.InformationFormat ("Source {0} has news for the user", Name);
			OnUpdated ();
		}
	}
}
