/*
 * Collects the organization ids to back up by merging daily active-organization files across a
 * window ending today. When too few daily files are found, it returns every known organization
 * instead.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Cloud;
using Codice.CM.Server;

namespace DatalayerFs.Backup.Scheduler
{
    internal static class GetOrganizationsToBackup
    {
        internal static List<uint> Get(DateTime utcToday, int activityWindowSizeDays)
        {
            HashSet<uint> result = new HashSet<uint>();
            int numberOfActiveOrganizationsFilesInWindow = 0;

            // Inclusive bound, so a window of 3 reads 4 days: today plus 3 earlier days.
            for ( int i = 0; i <= activityWindowSizeDays; i++)
            {
               List<uint> activeOrgsForDay = 
                    ActiveOrganizationsFile.ReadActiveOrganizations(
                        CloudConfigFolder.GetActiveOrganizationsFilePathForDate(
                            utcToday.AddDays(-i), false));

                // A null day is skipped and not counted toward the file total.
                if (activeOrgsForDay == null)
                    continue;

                numberOfActiveOrganizationsFilesInWindow++;

                result.UnionWith(activeOrgsForDay);
            }

            // Integer division: a window of 5 gives a threshold of 2.
            if (numberOfActiveOrganizationsFilesInWindow < activityWindowSizeDays / 2)
            {
                return Organizations.Get().GetAllOrganizationIds();
            }

            // Drops active ids that are not in the current organization list.
            result.IntersectWith(Organizations.Get().GetAllOrganizationIds());
                        
            return new List<uint>(result);
        }
    }
}
