using System;

using Hyena;

namespace Banshee.Brarodex
{
    /// <summary>
    /// Turns event times into the value that the database model providers store for a DateTime
    /// column: whole seconds since the Unix epoch, the local time taken as local. Lookups and
    /// deletions by timestamp must use it, or they match no row.
    /// </summary>
    public static class DBTimeConverter
    {
        /// <summary>
        /// Fractions of a second are dropped, as they are when the time is saved. Example: local
        /// 1970-01-01 00:01:40.5 gives 100.
        /// </summary>
        public static long ToEpochTime(DateTime time)
        {
            return DateTimeUtil.FromDateTime(time);
        }

        public static DateTime FromEpochTime(long epoch_time)
        {
            return DateTimeUtil.ToDateTime(epoch_time);
        }
    }
}
