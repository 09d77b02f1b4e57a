/*
 * Two exception types that carry no message, inner exception or data beyond their type.
 */
using System;

using Mono.Unix;

namespace Banshee.RadioStationFetcher
{
	public class ParseException : Exception
	{
		public ParseException ()
		{
		}
	}

	public class InternetRadioExtensionNotFoundException : Exception
	{
		public InternetRadioExtensionNotFoundException ()
		{
		}
	}
}
