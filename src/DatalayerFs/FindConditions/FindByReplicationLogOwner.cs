/*
 * Filters replication log rows by owner. Build resolves the name predicate once into the set of
 * matching seid ids for the repository, and Matches keeps a row only when its OwnerId is in that
 * set, so a name matching no seid gives a condition that rejects every row.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationLogOwner : IFindCondition<ReplicationLogRow>
    {
        public FindByReplicationLogOwner(HashSet<int> ownerIds)
        {
            mOwnerIds = ownerIds;
        }

        internal static IFindCondition<ReplicationLogRow> Build(
            uint orgId, RepId repId, Func<string, bool> seidNameCondition, StorageFiles storageFiles)
        {
            HashSet<int> ownerIds = SeidQuery.FindRepositorySeidIdsForName(
                orgId, repId, seidNameCondition, storageFiles);

            return new FindByReplicationLogOwner(ownerIds);
        }

        public bool Matches(
            ref ReplicationLogRow current)
        {
            return mOwnerIds.Contains(current.OwnerId);
        }

        private HashSet<int> mOwnerIds;
    }
}
