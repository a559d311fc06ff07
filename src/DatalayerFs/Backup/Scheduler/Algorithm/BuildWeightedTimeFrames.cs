/*
 * Turns several days of per-time-frame write counts into one weight per time frame. Each day is
 * weighted by its share of all activity, and a frame's weight is the sum of its count times that
 * day's weight across all days.
 */
using System.Collections.Generic;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class BuildWeightedTimeFrames
    {
        public static Dictionary<int, double> Build(List<Dictionary<int, uint>> dailyActivies)
        {
            if (dailyActivies.Count == 0)
            {
                return new Dictionary<int, double>();
            }

            double[] weights = CalculateDailyWeights(dailyActivies);
            Dictionary<int, double> result = new Dictionary<int, double>(dailyActivies[0].Keys.Count);

            // Time frames are taken from the first day, and every other day must hold the same
            // keys, or the indexer below throws KeyNotFoundException.
            foreach (int timeframe in dailyActivies[0].Keys)
            {
                double timeframeWeight = 0;

                for (int i = 0; i < dailyActivies.Count; i++)
                {
                    // Example: day totals of 30 and 10 give weights of 0.75 and 0.25, so a frame
                    // with 4 and 8 writes scores 4*0.75 + 8*0.25 = 5.
                    timeframeWeight += weights[i] == 0 ? 0 : dailyActivies[i][timeframe] * weights[i];
                }

                result[timeframe] = timeframeWeight;
            }

            return result;
        }

        private static double[] CalculateDailyWeights(List<Dictionary<int, uint>> dailyActivies)
        {
            double totalDaysActivity = 0;
            long[] dailyActivities = new long[dailyActivies.Count];

            for (int i = 0; i < dailyActivies.Count; i++)
            {
                long dailyActivity = CalculateDailyActivity(dailyActivies[i]);

                dailyActivities[i] = dailyActivity;
                totalDaysActivity += dailyActivity;
            }

            double[] weights = new double[dailyActivies.Count];

            for (int i = 0; i < dailyActivies.Count; i++)
            {
                // If all days total zero, every weight and so every frame score is 0, and no
                // division by zero happens.
                weights[i] = totalDaysActivity == 0 ? 0 : dailyActivities[i] / totalDaysActivity;
            }

            return weights;
        }

        private static long CalculateDailyActivity(Dictionary<int, uint> dailyActivity)
        {
            long result = 0;

            foreach (uint activity in dailyActivity.Values)
            {
                result += activity;
            }

            return result;
        }
    }
}
