/*
 * Turns whole seconds since 1970-01-01 UTC into a UTC DateTime by adding them to that epoch;
 * negative values give earlier dates.
 */
using System;

namespace Codice.Client.Common.Fs
{
    internal static class UnixDateConverter
    {
        internal static DateTime GetUtcDateTimeFromTime(long secondsSinceUnixEpoch)
        {
            return mUnixEpoch.AddSeconds(secondsSinceUnixEpoch);
        }

        static readonly DateTime mUnixEpoch =
            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
