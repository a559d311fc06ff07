/*
 * Filters branch rows by owner through a set of SEID ids. Build runs the owner-name test through
 * SeidQuery once for the repository, and the instance keeps the resulting set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Owner names are tested once at build time; the branches then match by owner id alone.
    /// </summary>
    internal class FindByBranchOwner : IFindCondition<BranchRow>
    {
        /// <summary>
        /// The constructor is private, so instances come only from Build, which passes in the set
        /// it has already resolved.
        /// </summary>
        FindByBranchOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            return new FindByBranchOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            // If no owner name passed the test, the set is empty, and every branch is rejected.
            return mOwnerIds.Contains(current.OwnerId);
        }

        readonly HashSet<int> mOwnerIds;
    }
}
