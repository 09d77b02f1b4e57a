// Stand-in for the host framework's source views (Banshee.Sources.Gui): a source may name a view
// of its own ("Nereid.SourceContents"), which the main window shows in place of its track list.
namespace Banshee.Sources
{
	public interface ISource
	{
	}

	public partial class Source : ISource
	{
	}
}

namespace Banshee.Sources.Gui
{
	public interface ISourceContents
	{
		bool SetSource (ISource source);
		void ResetSource ();
		ISource Source { get; }
		Gtk.Widget Widget { get; }
	}

	// A view created the first time it is needed.
	public class LazyLoadSourceContents<T> : ISourceContents where T : ISourceContents, new ()
	{
		private T contents;
		private bool created;

		private T Contents {
			get {
				if (!created) {
					contents = new T ();
					created = true;
				}
				return contents;
			}
		}

		public bool SetSource (ISource source)
		{
			return Contents.SetSource (source);
		}

		public void ResetSource ()
		{
			if (created)
				contents.ResetSource ();
		}

		public ISource Source {
			get { return created ? contents.Source : null; }
		}

		public Gtk.Widget Widget {
			get { return Contents.Widget; }
		}
	}
}
