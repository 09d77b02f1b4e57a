using System;

namespace ObvaTo.WebContentExtractor
{
	/// <summary>
	/// The address an Extractable is fetched from over HTTP; each @@NAME@@ in it is replaced by
	/// the extraction argument NAME. The document is read as XML unless another format is given.
	/// </summary>
	[AttributeUsage (AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public class SourceURLAttribute : Attribute
	{
		public SourceURLAttribute (string url) : this (url, SourceDocFormat.XML)
		{
		}

		public SourceURLAttribute (string url, SourceDocFormat format)
		{
			URL = url;
			Format = format;
		}

		public string URL { get; private set; }
		public SourceDocFormat Format { get; private set; }
	}
}
