using System;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByMoveRealizationDstChangeset
    {
        /// <summary>
        /// The changeset is turned into revision ids once, when the filter is built. Rows then
        /// match only by destination revision id.
        /// </summary>
        internal static IFindCondition<MoveRealizationRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> csetIdCondition,
            StorageFiles storageFiles)
        {
            return new FindByMoveRealizationDstRevIds(
                RevisionQuery.FindRevisionIdsForChangeset(orgId, repId, csetIdCondition, storageFiles));
        }
    }
}
