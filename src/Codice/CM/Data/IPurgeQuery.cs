/*
 * Reads purge records of an organization by purge Guid, as basic info or as a report. It also
 * gives a total count and a history page chosen by startIndex, limit and sort order, which pairs
 * with GetPurgeCount for paging.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Server.Purge;

namespace Codice.CM.Data
{
    public interface IPurgeQuery
    {
        PurgeBasicInfo GetPurgeBasicInfo(uint orgId, Guid purgeId);

        int GetPurgeCount(uint orgId);

        List<PurgeHistoryEntry> GetPurgeHistory(
            uint orgId, int startIndex, int limit, OrderType sort, PurgeHistoryOptions options);

        PurgeReport GetPurgeReport(uint orgId, Guid purgeId, PurgeReportOptions options);
    }
}
