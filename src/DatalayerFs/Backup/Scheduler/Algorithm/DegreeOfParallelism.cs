/*
 * Picks a parallelism cap from a work count and a processor count, never above the processor
 * count.
 */
using System;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class DegreeOfParallelism
    {
        // See https://learn.microsoft.com/en-us/dotnet/api/system.threading.tasks.paralleloptions.maxdegreeofparallelism?view=net-8.0
        // for more information about MaxDegreeOfParallelism.
        public static int Get(int count, int processorCount)
        {
            if (count <= processorCount)
            {
                return 1;
            }

            // Example: 10 items on 4 processors gives 10/4 + 6 = 8, capped to 4.
            int maxDegreeOfParallelism = (count / processorCount) + (count - processorCount); 
            return Math.Min(maxDegreeOfParallelism, processorCount);
        }
    }
}
