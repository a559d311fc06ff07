/*
 * Supplies checkin revision lookups from the data layer, reachable only through
 * CheckinTreeBuilder.IRevisionRetriever because the method is implemented explicitly.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Checkin
{
    internal class DatalayerRevisionRetriever : CheckinTreeBuilder.IRevisionRetriever
    {
        List<RevisionInfo> CheckinTreeBuilder.IRevisionRetriever.GetRevisionInfos(
            uint orgId, RepId repId, List<long> revIds)
        {
            return DataQueryFactory.Get().GetRevisionInfos(orgId, repId, revIds);
        }
    }
}
