/*
 * Defines a disposable contract that turns a raw name string into a cleaned one, given a context
 * string.
 */
using System;
using Hyena;
using Banshee.Configuration;

namespace ObvaTo
{
	
	interface ICleanNameAlgorithm : IDisposable
	{
		string CleanName (string dirty_string, string context);
	}
}
