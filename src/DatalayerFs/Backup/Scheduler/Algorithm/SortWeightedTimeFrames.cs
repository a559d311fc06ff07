/*
 * Orders time frames from best to worst backup slot. The lowest weight comes first, ties go to the
 * lower penalization, which grows with the weight of the frames that follow each one, and then to
 * the lower time frame number. Penalizations are computed once before sorting, so the comparer
 * only reads stored values.
 */
using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class SortWeightedTimeFrames
    {
        /// <summary>
        /// Pairs a time frame with its weight and its precomputed penalization for sorting.
        /// </summary>
        class WeightedTimeFrameWithPenalization
        {
            public int TimeFrame;
            public double Weight;
            public double Penalization;
        }

        class WeightedTimeFrameComparer : IComparer<WeightedTimeFrameWithPenalization>
        {
            int IComparer<WeightedTimeFrameWithPenalization>.Compare(WeightedTimeFrameWithPenalization x, WeightedTimeFrameWithPenalization y)
            {
                if (x.Weight < y.Weight)
                {
                    return -1;
                }

                if (x.Weight > y.Weight)
                {
                    return 1;
                }

                if (x.Weight == y.Weight)
                {
                    if (x.Penalization < y.Penalization)
                    {
                        return -1;
                    }

                    if (x.Penalization > y.Penalization)
                    {
                        return 1;
                    }
                }

                // Ensure that a repository always gets the same backup time per day
                return x.TimeFrame.CompareTo(y.TimeFrame);
            }
        }

        /// <summary>
        /// Row order, and so which frame counts as following another in the penalization, is the
        /// dictionary's key enumeration order.
        /// </summary>
        public static List<int> GetSortedTimeFrames(Dictionary<int, double> weightedTimeFrames)
        {
            List<WeightedTimeFrameWithPenalization> weightedTimeFrameWithPenalizations = (from k in weightedTimeFrames.Keys
                                                                                          select new WeightedTimeFrameWithPenalization()
                                                                                          {
                                                                                              TimeFrame = k,
                                                                                              Weight = weightedTimeFrames[k],
                                                                                              Penalization = 0.0f,
                                                                                          })
                                                                                          .ToList();

            CalculatePenalizations(weightedTimeFrameWithPenalizations);

            weightedTimeFrameWithPenalizations.Sort(new WeightedTimeFrameComparer());

            return (from t in weightedTimeFrameWithPenalizations
                    select t.TimeFrame)
                   .ToList();
        }

        /// <summary>
        /// For each row, adds up the weights of all rows after it, wrapping around, times
        /// multipliers from n-1 down to 0, so the nearest following frame weighs most and the row
        /// itself counts zero.
        /// </summary>
        static void CalculatePenalizations(List<WeightedTimeFrameWithPenalization> rows)
        {
            int[] penalizationMultipliers = new int[rows.Count];

            for (int i = 0; i < rows.Count; i++)
            {
                penalizationMultipliers[i] = rows.Count - i - 1;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                double result = 0;
                for (int j = 0; j < rows.Count; j++)
                {
                    // Start calculation with the time frame after the current one and, after reaching
                    // the last time frame, continue from the beginning of the list.
                    int rowIndex = (i + j + 1) % rows.Count; 
                    // Example with weights 1, 2, 3: the multipliers are 2, 1, 0, so row 0 gets 2*2
                    // + 3*1 = 7, row 1 gets 3*2 + 1*1 = 7 and row 2 gets 1*2 + 2*1 = 4.
                    result += penalizationMultipliers[j] * rows[rowIndex].Weight;
                }

                rows[i].Penalization = result;
            }
        }
    }
}
