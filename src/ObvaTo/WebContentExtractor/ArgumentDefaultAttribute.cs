using System;

namespace ObvaTo.WebContentExtractor
{
	/// <summary>
	/// The value an extraction argument takes when the caller gives none.
	/// </summary>
	[AttributeUsage (AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class ArgumentDefaultAttribute : Attribute
	{
		public ArgumentDefaultAttribute (string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }
		public string Value { get; private set; }
	}
}
