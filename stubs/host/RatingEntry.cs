// Stand-in for the host framework's rating widget (Banshee.Gui.Widgets.RatingEntry): Hyena's
// star rating entry.
namespace Banshee.Gui.Widgets
{
	public class RatingEntry : Hyena.Widgets.RatingEntry
	{
	}
}
