/*
 * Matches review rows by owner name in two stages. Build first turns the name predicate into the
 * set of matching owner ids through SeidQuery, and Matches then only checks each row's OwnerId
 * against that precomputed set.
 */
using Codice.CM.Common;
using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

using System;
using System.Collections.Generic;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewOwner : IFindCondition<ReviewRow>
    {
        internal static IFindCondition<ReviewRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            // Names are resolved once here; when the returned set is empty, Matches returns false
            // for every row.
            HashSet<int> ownerIds = SeidQuery.FindRepositorySeidIdsForName(
                orgId, repId, ownerNameCondition, storageFiles);
            return new FindByReviewOwner(ownerIds);
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        FindByReviewOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        HashSet<int> mOwnerIds;
    }
}
