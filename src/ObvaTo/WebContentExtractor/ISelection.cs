/*
 * Steps through the selected nodes one at a time and reports how many matched.
 */
using HtmlAgilityPack;

namespace ObvaTo.WebContentExtractor
{
	interface ISelection
	{
		int Count { get; }
		INode Current { get; }
		bool MoveNext ();
	}
}
