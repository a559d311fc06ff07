/*
 * Builds a revision filter from an attribute-value predicate. The ids of objects whose attribute
 * value passes the predicate are gathered once, when Build runs. That set then backs a
 * FindByRevisionIds condition used against revision rows.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;

namespace DatalayerFs.FindConditions
{
    internal static class FindByRevisionAttributeValue
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> attributeIds = AttributeRealizationQuery.
                FindObjectIdsWithAttributeValue(orgId, repId,
                    attValueCondition, storageFiles);

            return new FindByRevisionIds(attributeIds);
        }
    }
}
