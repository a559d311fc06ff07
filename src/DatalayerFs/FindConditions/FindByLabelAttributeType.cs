using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Resolves the attribute condition once into the ids of the objects that carry a matching
    /// attribute; label rows then match by id alone.
    /// </summary>
    internal static class FindByLabelAttributeType
    {
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> attIdCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> labelIds = AttributeRealizationQuery.FindObjectIdsWithAttribute(
                orgId, repId, attIdCondition, storageFiles);

            return new FindByLabelIds(labelIds);
        }
    }
}
