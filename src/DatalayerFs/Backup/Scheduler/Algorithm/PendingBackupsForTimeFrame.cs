/*
 * Collects the targets that are not in progress from every schedule slot at or before the given
 * time frame, so targets from earlier slots are still returned.
 */
using System.Collections.Generic;
using System.Linq;

using DatalayerFs.Backup.Scheduler.Storage;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class PendingBackupsForTimeFrame
    {
        public static List<BackupTarget> Get(Dictionary<int, List<BackupTarget>> schedule, int timeFrame)
        {
            return schedule.Keys
                           .Where(k => k <= timeFrame)
                           .Select(k => schedule[k])
                           .SelectMany(l => l)
                           .Where(t => !t.IsInProgress).ToList();
        }
    }
}
