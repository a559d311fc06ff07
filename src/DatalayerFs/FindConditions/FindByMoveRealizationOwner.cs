/*
 * Filters move realization rows by owner. Build reads the repository's SEIDs once and turns the
 * owner name condition into a set of matching SEID ids. Matches then tests each row's owner id
 * against that set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByMoveRealizationOwner : IFindCondition<MoveRealizationRow>
    {
        FindByMoveRealizationOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<MoveRealizationRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            return new FindByMoveRealizationOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
        {
            // An empty id set, which Build yields when no name passes, rejects every row.
            return mOwnerIds.Contains(current.OwnerId);
        }

        readonly HashSet<int> mOwnerIds;
    }
}
