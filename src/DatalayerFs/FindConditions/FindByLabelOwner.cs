/*
 * Label filter that resolves the owner name condition once, through SeidQuery, into the set of
 * owner ids whose name passes. Each label row then matches by one set lookup on its OwnerId. The
 * constructor is private, so callers outside the class can only get an instance from Build.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.DataQueries;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Owner names are tested once at build time; the labels then match by owner id alone.
    /// </summary>
    internal class FindByLabelOwner : IFindCondition<LabelRow>
    {
        FindByLabelOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            // The name test runs here, at build time, and is never repeated for each row.
            return new FindByLabelOwner(
                SeidQuery.FindRepositorySeidIdsForName(
                    orgId, repId, ownerNameCondition, storageFiles));
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        readonly HashSet<int> mOwnerIds;
    }
}
