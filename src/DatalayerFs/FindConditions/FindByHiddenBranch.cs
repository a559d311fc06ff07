/*
 * Builds the set of hidden branches. It looks up the internal hidden-branch attribute by its guid
 * and collects the ids of objects that carry it.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;

namespace DatalayerFs.FindConditions
{
    internal static class FindByHiddenBranch
    {
        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            int attId = AttributeQuery.FindAttributeIdByGuid(
                orgId, repId, InternalAttributes.HiddenBranch.Guid, storageFiles);
            // -1 means the repository has no such attribute; returning null tells
            // TryAddHiddenBranchesCondition that no branch can be hidden.
            if (attId == -1)
                return null;

            HashSet<int> branchIds = AttributeRealizationQuery.GetSourceObjectIdsForAttribute(
                orgId, repId, attId, storageFiles);

            return new FindByBranchIds(branchIds);
        }
    }
}
