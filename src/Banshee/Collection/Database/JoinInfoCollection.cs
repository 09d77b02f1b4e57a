using System;
using System.Collections.Generic;

namespace Banshee.Collection.Database
{
	/// <summary>
	/// The rows a join query returned, read to the end before the caller gets them, so the caller
	/// may change or delete those rows while it walks the collection.
	/// </summary>
	public class JoinInfoCollection<T> : List<T>
	{
		public JoinInfoCollection ()
		{
		}

		public JoinInfoCollection (IEnumerable<T> items) : base (items)
		{
		}
	}
}
