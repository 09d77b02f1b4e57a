/*
 * Creates an Extractable provider from a name such as 'Group.Class', looked up in the
 * Banshee.Brarodex.Providers namespace.
 */
using System;
using ObvaTo.WebContentExtractor;

namespace Banshee.Brarodex
{
	public class ProvidersManager
	{
		public Extractable FindService(string name) 
		{
			string[] classes = name.Split(".".ToCharArray(), 2);

			// Names without a dot are rejected; the split limit of two keeps any later dots in the
			// second part.
			if (classes.Length != 2) {
				throw new InvalidNameException();
			}

			Type searcher_service = Type.GetType(@"Banshee.Brarodex.Providers." + name);

			if (searcher_service == null)
			{
				throw new ServiceNotFoundException();
			}
			try {
				return (Extractable)Activator.CreateInstance(searcher_service);
			}
			catch (InvalidCastException)
			{
				throw new ServiceNotFoundException();
			}
		}
	}
}
