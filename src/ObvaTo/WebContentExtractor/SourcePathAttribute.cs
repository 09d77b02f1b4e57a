using System;

namespace ObvaTo.WebContentExtractor
{
	/// <summary>
	/// The local file an Extractable is read from; each @@NAME@@ in the path is replaced by the
	/// extraction argument NAME. The file is read as XML unless another format is given.
	/// </summary>
	[AttributeUsage (AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	public class SourcePathAttribute : Attribute
	{
		public SourcePathAttribute (string path) : this (path, SourceDocFormat.XML)
		{
		}

		public SourcePathAttribute (string path, SourceDocFormat format)
		{
			Path = path;
			Format = format;
		}

		public string Path { get; private set; }
		public SourceDocFormat Format { get; private set; }
	}
}
