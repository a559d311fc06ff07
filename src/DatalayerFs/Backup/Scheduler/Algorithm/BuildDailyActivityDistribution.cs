/*
 * Builds a time-of-day histogram of repository writing activity by summing each row's count into a
 * fixed-size bucket of the day, so rows from different dates that fall at the same clock time add
 * up together. Build first creates a zero entry for every bucket, keyed by the bucket's start
 * minute since midnight, and then uses GetBucket to map each row's timestamp to one of those keys.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class BuildDailyActivityDistribution
    {
        public static Dictionary<int, uint> Build(
            List<RepositoryWritingActivityRow> rows,
            int timeFrameBucketSizeMinutes)
        {
            Dictionary<int, uint> activityDistribution =
                new Dictionary<int, uint>(rows.Count);

            // Initialize all buckets
            {
                // Buckets per day are 1440 divided by the size, truncated; for example, 60 gives
                // 24 keys (0, 60, …, 1380), and a size of zero throws DivideByZeroException.
                int totalBuckets = (int)TimeSpan.FromDays(1).TotalMinutes / timeFrameBucketSizeMinutes;
                for (int i = 0; i < totalBuckets; i++)
                    activityDistribution[i * timeFrameBucketSizeMinutes] = 0;
            }

            foreach (var row in rows)
            {
                // Timestamp is read as ticks and the result is tagged UTC, so buckets follow UTC
                // clock time, not local time.
                int timeOfDay = GetBucket(new DateTime(row.Timestamp, DateTimeKind.Utc), timeFrameBucketSizeMinutes);
                activityDistribution[timeOfDay] += row.Count;
            }

            return activityDistribution;
        }

        static int GetBucket(DateTime dateTime, int timeFrameMinutes)
        {
            // Seconds are truncated and the minute is rounded down to its bucket's start; for
            // example, 14:37 with 15-minute buckets gives 877, then index 58, then key 870.
            int minutesSinceMidnight = (int)(dateTime - dateTime.Date).TotalMinutes;

            // Calculate the bucket index and the start time of that bucket
            int bucketIndex = minutesSinceMidnight / timeFrameMinutes;
            return bucketIndex * timeFrameMinutes;
        }
    }
}
