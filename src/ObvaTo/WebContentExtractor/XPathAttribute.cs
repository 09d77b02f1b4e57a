using System;

namespace ObvaTo.WebContentExtractor
{
	/// <summary>
	/// Names the XPath that fills a field or property of a record, relative to the record's node
	/// (or to the document for an Extractable). The optional default is stored when the XPath
	/// finds nothing or its text does not convert to the member's type.
	/// </summary>
	[AttributeUsage (AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class XPathAttribute : Attribute
	{
		public XPathAttribute (string xpath)
		{
			XPath = xpath;
		}

		public XPathAttribute (string xpath, object default_value)
		{
			XPath = xpath;
			Default = default_value;
			HasDefault = true;
		}

		public string XPath { get; private set; }
		public object Default { get; private set; }
		public bool HasDefault { get; private set; }
	}
}
