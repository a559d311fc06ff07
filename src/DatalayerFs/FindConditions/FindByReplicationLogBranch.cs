/*
 * Turns a branch-id predicate on replication log rows into a precomputed id set. Build collects
 * the object ids of changesets on matching branches. It adds the ids of the matching branches
 * themselves into the same set, then asks ReplicationLogQuery for the replication log ids tied to
 * those objects. FindByReplicationLogIds tests each scanned row's Id against that set, so all
 * storage reads happen once in Build and Matches does only a hash lookup.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.DataQueries;

namespace DatalayerFs.FindConditions
{
    internal static class FindByReplicationLogBranch
    {
        internal static IFindCondition<ReplicationLogRow> Build(
            uint orgId, RepId repId, Func<int, bool> brIdCondition, StorageFiles storageFiles)
        {
            HashSet<int> objIds = ChangesetQuery.FindChangesetObjIdsForBranch(
                orgId, repId, brIdCondition, storageFiles);

            // This fills objIds in place. It must run before the replication log lookup so that
            // branch ids are part of the search.
            AddBranchesByIdCondition(
                orgId, repId, brIdCondition, storageFiles, objIds);

            var replicationLogIds = ReplicationLogQuery.FindReplicationLogIdsForObjectIds(
                orgId, repId, objIds, storageFiles);

            return new FindByReplicationLogIds(replicationLogIds);
        }

        static void AddBranchesByIdCondition(
            uint orgId,
            RepId repId,
            Func<int, bool> brIdCondition,
            StorageFiles storageFiles,
            HashSet<int> objIds)
        {
            var findBranchCondition = new FindByBranchIdCondition(brIdCondition);

            var branchRows = BranchReader.Read(
                findBranchCondition, storageFiles.GetRepositoryBranchesFile(orgId, repId));

            foreach (BranchRow dbBranch in branchRows)
            {
                objIds.Add(dbBranch.Id);
            }
        }
    }

    internal class FindByReplicationLogIds : IFindCondition<ReplicationLogRow>
    {
        internal FindByReplicationLogIds(HashSet<int> replicationLogIds)
        {
            mReplicationLogIds = replicationLogIds;
        }

        bool IFindCondition<ReplicationLogRow>.Matches(
            ref ReplicationLogRow current)
        {
            return mReplicationLogIds.Contains(current.Id);
        }

        private HashSet<int> mReplicationLogIds;
    }
}
