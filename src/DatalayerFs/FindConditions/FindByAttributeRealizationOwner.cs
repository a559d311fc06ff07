/*
 * Filters attribute realization rows by owner. Build resolves owner names to a set of numeric ids
 * once, and Matches then tests each row's OwnerId against that set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByAttributeRealizationOwner : IFindCondition<AttributeRealizationRow>
    {
        /// <summary>
        /// Private, so instances come only from Build, which supplies the precomputed id set.
        /// </summary>
        private FindByAttributeRealizationOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<AttributeRealizationRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            // The name predicate runs when the condition is built, not per row, so later matching
            // is a hash lookup.
            return new FindByAttributeRealizationOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<AttributeRealizationRow>.Matches(ref AttributeRealizationRow current)
        {
            // An empty id set makes every row fail.
            return mOwnerIds.Contains(current.OwnerId);
        }

        HashSet<int> mOwnerIds;
    }
}
