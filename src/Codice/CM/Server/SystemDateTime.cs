/*
 * Produces server timestamps from the current UTC time or from given ticks, shifting them ten
 * years back when PastMode is activated.
 */
using System;

namespace Codice.CM.Server
{
    public class SystemDateTime
    {
        public static DateTime GetDateTime(long utcTicks)
        {
            return GetDateTime(new DateTime(utcTicks));
        }

        public static DateTime GetDateTime()
        {
            DateTime datetime = DateTime.UtcNow;
            return GetDateTime(datetime);
        }

        public static DateTime GetDateTime(DateTime dt)
        {
            // MinValue is left unshifted, because adding negative years to it would throw
            // ArgumentOutOfRangeException.
            if (PastMode.Activated() && dt != DateTime.MinValue)
            {
                dt = dt.AddYears(YEARS_TO_THE_PAST);
            }

            // Rebuilding the value drops sub-second precision but keeps Kind, so 12:30:45.678
            // becomes 12:30:45.000.
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, 0, dt.Kind);
        }

        public static long GetFullTimestamp()
        {
            DateTime dt = DateTime.UtcNow;
            if (PastMode.Activated())
            {
                dt = dt.AddYears(YEARS_TO_THE_PAST);
            }

            // Unlike GetDateTime, this keeps full tick precision.
            return dt.Ticks;
        }

        public static DateTime MinValue
        {
            get
            {
                return DateTime.MinValue;
            }
        }

        public static DateTime MaxValue
        {
            get
            {
                // This is derived from the current, possibly shifted, time, so its value moves as
                // time passes.
                return GetDateTime().AddYears(1000);
            }
        }

        const int YEARS_TO_THE_PAST = -10;
    }
}
