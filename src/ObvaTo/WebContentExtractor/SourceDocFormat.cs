/*
 * Names the source document formats; HTMLDocFormat is an alias with the same value as HTML.
 */
namespace ObvaTo.WebContentExtractor
{
	public enum SourceDocFormat
	{
		XML,
		HTML,
		HTMLDocFormat = HTML
	}
}
