// Stand-in for the host framework's duration wording (Banshee.Sources.DurationStatusFormatters): a
// span of time in words, rounded to its largest unit.
using System;

using Mono.Unix;

namespace Banshee.Sources
{
	public static class DurationStatusFormatters
	{
		public static string ApproximateVerboseFormatter (TimeSpan span)
		{
			if (span.TotalDays >= 1)
				return String.Format (Catalog.GetPluralString ("{0} day", "{0} days", (int) span.TotalDays), (int) span.TotalDays);
			if (span.TotalHours >= 1)
				return String.Format (Catalog.GetPluralString ("{0} hour", "{0} hours", (int) span.TotalHours), (int) span.TotalHours);
			if (span.TotalMinutes >= 1)
				return String.Format (Catalog.GetPluralString ("{0} minute", "{0} minutes", (int) span.TotalMinutes), (int) span.TotalMinutes);
			return String.Format (Catalog.GetPluralString ("{0} second", "{0} seconds", (int) span.TotalSeconds), (int) span.TotalSeconds);
		}
	}
}
