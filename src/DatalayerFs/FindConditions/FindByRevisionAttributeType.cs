/*
 * Builds a revision filter from an attribute-id predicate. The attribute realization data is
 * scanned once, when Build runs, for the ids of objects that carry a matching attribute. That id
 * set then backs a FindByRevisionIds condition.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;

namespace DatalayerFs.FindConditions
{
    internal static class FindByRevisionAttributeType
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> attIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> attributeIds = AttributeRealizationQuery.
                FindObjectIdsWithAttribute(orgId, repId,
                    attIdCondition, storageFiles);

            return new FindByRevisionIds(attributeIds);
        }
    }
}
