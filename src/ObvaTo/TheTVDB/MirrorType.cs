/*
 * Gives the mirror kinds separate bit values, so one integer can hold several.
 */
namespace ObvaTo.TheTVDB
{
	public enum MirrorType
	{
		XML     = 1,
		BANNER  = 2,
		ZIP     = 4
	}
}
