namespace ObvaTo.WebContentExtractor
{
	/// <summary>
	/// Extraction arguments built by chained calls, as in record.Extract (record.Arg ("a", x).Arg ("b", y)).
	/// A name given twice keeps its last value.
	/// </summary>
	public class ExtractArguments
	{
		public StringDict args = new StringDict ();

		public ExtractArguments ()
		{
		}

		public ExtractArguments (string name, string val)
		{
			Arg (name, val);
		}

		public ExtractArguments Arg (string name, string val)
		{
			args[name] = val;
			return this;
		}
	}
}
