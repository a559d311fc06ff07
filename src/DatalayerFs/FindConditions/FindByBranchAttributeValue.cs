/*
 * Builds a branch filter from a condition on attribute values. AttributeRealizationQuery reads the
 * repository's attribute storage once and returns the ids of objects whose attribute value passes
 * the condition, and rows then match by branch id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.DataQueries;

namespace DatalayerFs.FindConditions
{
    internal static class FindByBranchAttributeValue
    {
        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> branchIds = AttributeRealizationQuery.FindObjectIdsWithAttributeValue(
                orgId, repId, attValueCondition, storageFiles);

            return new FindByBranchIds(branchIds);
        }
    }
}
