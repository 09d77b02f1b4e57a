/*
 * Wraps HtmlAgilityPack behind the IDocument, INode and ISelection interfaces so that XPath-like
 * expressions can be run over parsed HTML. Expressions ending in "@name" read one attribute value
 * and return a single text selection. Any other expression returns the matching nodes, each
 * wrapped as an element or text node. Parse must run before Select or Value on a document.
 */
using System;

using System.Collections.Generic;

using System.Text.RegularExpressions;

using HtmlAgilityPack;


namespace ObvaTo.WebContentExtractor
{
	internal class BaseSelectable
	{
		private bool IsAttribute (string expression, out string path, out string leaf)
		{
			Match match = Regex.Match (expression, @"\@([0-9a-zA-Z_]+)$");
			if (match.Groups.Count > 1) {
				leaf = match.Groups[0].Value;
				path = leaf == expression ? null : expression.Substring (0, expression.Length - leaf.Length - 1);
				return true;
			}
			path = leaf = null;
			return false;
		}
		public ISelection BaseSelect (HtmlAgilityPack.HtmlNode node, string expression)
		{
			if (node == null) {
				return null;
			}
			string attr_path, attr_leaf;
			if (IsAttribute (expression, out attr_path, out attr_leaf)) {
				Hyena.Log.DebugFormat ("XPath attr. Expr:{0} Path:{1} Leaf:{2}", expression, attr_path, attr_leaf);
				IList<HtmlNode> nodes;
				// With a path, only the first matching node's attribute is read. If nothing
				// matches, the selection holds a null value.
				if (attr_path != null) {
					nodes = node.SelectNodes (attr_path);
					if (nodes == null || nodes.Count == 0) {
						return new HtmlExtractorTextSelection (null);
					}
					node = nodes[0];
				}
				// The leaf still carries its "@", so it is dropped before the attribute lookup.
				HtmlAgilityPack.HtmlAttribute attr = node.Attributes[attr_leaf.Substring (1)];
				return new HtmlExtractorTextSelection (attr == null ? null : attr.Value);
			}
			return new HtmlExtractorSelection (node.SelectNodes (expression));
		}
	}
	
	
	internal class HtmlExtractorDocument : BaseSelectable, IDocument, INode
	{
		private HtmlDocument doc;
		public bool Parse (string data)
		{
			doc = new HtmlAgilityPack.HtmlDocument ();
			try {
				// Load failures are turned into a false result, but doc stays assigned.
				doc.Load (new System.IO.StringReader (data));
			} catch (Exception) {
				return false;
			}
			
			return true;
		}
		
		public ISelection Select (string expression)
		{
			return BaseSelect (doc.DocumentNode, expression);
		}
		
		public string Value {
			get { return doc.DocumentNode.InnerText; }
		}
	}
	
	internal class HtmlExtractorSelection : ISelection
	{
		private System.Collections.Generic.IEnumerator<HtmlNode> data;
		private int count;
		/// <summary>
		/// Count is fixed here from the list size, whatever MoveNext later does.
		/// </summary>
		public HtmlExtractorSelection (IList<HtmlNode> d)
		{
			data = d == null ? null : d.GetEnumerator ();
			count = d == null ? 0 : d.Count;
		}
		
		/// <summary>
		/// HTML text nodes come back as plain text nodes, and all other nodes as selectable element
		/// nodes.
		/// </summary>
		public INode Current {
			get { return data.Current is HtmlTextNode
						? (INode) new HtmlExtractorTextNode (data == null ? null : ((HtmlTextNode) data.Current).Text)
						: (INode) new HtmlExtractorNode (data == null ? null : data.Current);
			}
		}
		
		public int Count {
			get { return count; }
		}
		
		public bool MoveNext ()
		{
			return data != null && data.MoveNext ();
		}
	}
	
	internal class HtmlExtractorNode : BaseSelectable, INode
	{
		private HtmlNode node;
		public HtmlExtractorNode (HtmlNode node) { this.node = node; }
		
		public ISelection Select (string expression)
		{
			return BaseSelect (node, expression);
		}
		
		public string Value {
			get { return node.InnerText; }
		}
	}
	
	/// <summary>
	/// Always reports a Count of 1, yet MoveNext never advances, so the value is read through
	/// Current directly.
	/// </summary>
	internal class HtmlExtractorTextSelection : ISelection
	{
		private string val;
		
		public HtmlExtractorTextSelection (string val) { this.val = val; }
		public INode Current {
			get { return new HtmlExtractorTextNode (val); }
		}
		
		public int Count {
			get { return 1; }
		}
		
		public bool MoveNext () { return false;  }
	}
	
	internal class HtmlExtractorTextNode : INode
	{
		private string val;
		public HtmlExtractorTextNode (string val) { this.val = val; }
		
		public ISelection Select (string expression) { return null; }
		public string Value {
			get { return val; }
		}
	}
}
