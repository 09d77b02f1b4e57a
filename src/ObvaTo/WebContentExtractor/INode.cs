/*
 * Defines a node that has a text value and selects further nodes by expression.
 */
namespace ObvaTo.WebContentExtractor
{
	interface INode
	{
		ISelection Select (string expression);
		string Value { get; }
	}
}
