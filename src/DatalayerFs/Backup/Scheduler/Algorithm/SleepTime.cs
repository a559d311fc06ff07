/*
 * Milliseconds from a UTC instant to the next midnight, so 23:30:00 gives 1,800,000.
 */
using System;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class SleepTime
    {
        public static int MillisecondsUntilNextDay(DateTime utcNow)
        {
            var tomorrow = utcNow.AddDays(1).Date;
            return (int)((tomorrow - utcNow).TotalMilliseconds);
        }
    }
}
