/*
 * Builds a branch filter from a condition on attribute ids. AttributeRealizationQuery reads the
 * repository's attribute storage once and returns the ids of objects carrying a matching
 * attribute, and rows then match by branch id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;

namespace DatalayerFs.FindConditions
{
    internal static class FindByBranchAttributeType
    {
        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> attIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> branchIds = AttributeRealizationQuery.FindObjectIdsWithAttribute(
                orgId, repId, attIdCondition, storageFiles);

            return new FindByBranchIds(branchIds);
        }
    }
}
