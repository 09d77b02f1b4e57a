/*
 * Defines a node that loads itself from raw text; Parse returns whether loading succeeded.
 */
using HtmlAgilityPack;

namespace ObvaTo.WebContentExtractor
{
	interface IDocument : INode
	{
		bool Parse (string data);
	}
}
