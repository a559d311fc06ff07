/*
 * Supplies what a replication sync reads from one repository. It gives branch heads matching a
 * filter and tells which of the given changeset GUIDs exist. It also returns candidates for listed
 * branches that exclude one replication source, new-object info for a request, and the repository
 * info.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    public interface IReplicationSyncProvider
    {
        List<BranchHead> GetBranchesHeads(
           BranchesFilter filter);

        List<Guid> GetExistingCsets(
            List<Guid> csGuids);

        List<BranchCandidates> GetBranchesCandidates(
            List<Guid> branches,
            Guid excludedReplicationSource);

        /// <summary>
        /// Takes and returns lists of the same element type, so it can run on the output of
        /// GetBranchesCandidates.
        /// </summary>
        List<BranchCandidates> FilterCandidates(
            List<BranchCandidates> branchesCandidates);

        SyncNewObjectsInfoResponse GetNewObjectsInfo(
            SyncNewObjectsInfoRequest request);

        RepositoryInfo GetRepositoryInfo();
    }
}
