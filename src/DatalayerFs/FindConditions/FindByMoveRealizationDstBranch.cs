using System;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByMoveRealizationDstBranch
    {
        /// <summary>
        /// The branch is turned into revision ids once, when the filter is built. Rows then
        /// match only by destination revision id.
        /// </summary>
        internal static IFindCondition<MoveRealizationRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> brIdCondition,
            StorageFiles storageFiles)
        {
            return new FindByMoveRealizationDstRevIds(
                RevisionQuery.FindRevisionIdsForBranch(orgId, repId, brIdCondition, storageFiles));
        }
    }
}
