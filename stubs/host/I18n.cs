// Stand-in for the host framework's translation helper (Banshee.I18n.Catalog): the texts go
// through Mono's gettext catalog, as Mono.Unix.Catalog's do.
namespace Banshee.I18n
{
	public static class Catalog
	{
		public static string GetString (string message)
		{
			return Mono.Unix.Catalog.GetString (message);
		}
	}
}
