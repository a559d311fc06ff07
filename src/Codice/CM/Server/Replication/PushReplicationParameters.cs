/*
 * Builds the parameters for pushing one branch. A clone goes straight to a clone setup. Otherwise
 * the remote branch's changesets are fetched and compared with the local changesets, and with
 * merge links when conflicts are checked, to find what is missing. Matching the parent changeset
 * on the remote side is deferred to a callback. Cancellation is polled after each expensive step,
 * and a canceled run yields null instead of parameters.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.Replication
{
    internal static class PushReplicationParameters
    {
        /// <summary>
        /// Order matters: remote changesets are fetched before the calculator is built, because it
        /// compares both sides, and push restrictions are checked only after the missing changesets
        /// are calculated. Callers must handle a null result on cancellation.
        /// </summary>
        internal static ReplicationParameters Get(
            uint localOrgId,
            RepId localRepId,
            string remoteOrganization,
            RepId remoteRepId,
            BranchInfo branchInfo,
            Guid trId,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            bool bFetchAcls,
            bool bCheckConflicts,
            IReplicationHandler replicationHandler,
            CancelToken cancelToken)
        {
            // A clone needs no comparison against the destination, so no remote call or local
            // query is made.
            if (CommonReplicationParameters.IsCloneOperation(branchInfo))
                return CommonReplicationParameters.BuildForClone(bFetchAcls);

            ReplicatedBranchChangesets dstBranch = CommonReplicationParameters.GetRemoteCsets(
                remoteOrganization, remoteRepId, branchInfo.GUID, remoteCredentials, replicationHandler);

            if (cancelToken.IsCanceled())
                return null;

            PackageChangesetsCalculator packageCsetsCalculator = BuildPackageChangesetCalculator(
                localOrgId, localRepId, branchInfo.GUID, dstBranch, bCheckConflicts, cancelToken);

            // BuildPackageChangesetCalculator itself returns null when canceled between its
            // queries; this check catches that before the calculator is used.
            if (cancelToken.IsCanceled())
                return null;

            MissingReplicationChangesets missing = packageCsetsCalculator.CalculateMissingChangesets();

            // Local merge links were loaded only under bCheckConflicts, so push restrictions are
            // checked under the same flag.
            if (bCheckConflicts)
            {
                BranchInfo dstBranchInfo = DataQueryFactory.Get().GetBranchInfo(
                    localOrgId, localRepId, branchInfo.Id, trId);
                packageCsetsCalculator.CheckPushRestrictions(branchInfo.Name, dstBranchInfo.Changeset);
            }

            // The parent changeset is read eagerly from the local side, while the remote lookup
            // sits in the lambda and runs only if Build invokes it.
            ReplicatedChangesetInfo srcParentChangeset = DataQueryFactory.Get().GetParentChangesetForBranch(
                localOrgId, localRepId, branchInfo.GUID);

            Func<long> calculateParentChangesetId = () =>
            {
                return CalculateParentChangesetId(
                    remoteOrganization, remoteRepId, srcParentChangeset, remoteCredentials, replicationHandler);
            };

            return CommonReplicationParameters.Build(missing, bFetchAcls, calculateParentChangesetId);
        }

        /// <summary>
        /// Loads the local changesets on the branch, and the local merge links only when conflicts
        /// are checked (null otherwise), then pairs them with the destination lists; returns null
        /// if canceled between queries.
        /// </summary>
        static PackageChangesetsCalculator BuildPackageChangesetCalculator(
            uint orgId,
            RepId repId,
            Guid brGuid,
            ReplicatedBranchChangesets dstChangesets,
            bool bCheckConflicts,
            CancelToken cancelToken)
        {
            ReplicatedChangesetInfo[] localChangesets = DataQueryFactory.Get().GetReplicatedChangesetsOnBranch(
                orgId, repId, brGuid);

            if (cancelToken.IsCanceled())
                return null;

            MergeLink[] localMergelinks = null;

            if (bCheckConflicts)
                localMergelinks = DataQueryFactory.Get().GetMergeLinksOnBranch(orgId, repId, brGuid);

            if (cancelToken.IsCanceled())
                return null;

            return new PackageChangesetsCalculator(
                localChangesets,
                dstChangesets.ChangesetsOnBranch,
                localMergelinks,
                dstChangesets.MergeLinks);
        }

        /// <summary>
        /// Yields -1 when there is no local parent, when the destination cannot resolve it, or when
        /// the destination copy is not complete; otherwise it returns the local parent's changeset
        /// id. Example: a parent found remotely but incomplete gives -1.
        /// </summary>
        static long CalculateParentChangesetId(
            string remoteOrganization,
            RepId repId,
            ReplicatedChangesetInfo srcParentChangeset,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            IReplicationHandler replicationHandler)
        {
            if (srcParentChangeset == null)
                return -1;

            // The lookup runs through RunAndRefreshCredentials under the implicit transaction and
            // matches the parent by its GUID.
            ReplicatedChangesetInfo dstParentChangeset =
                RunRemoteCall.RunAndRefreshCredentials(
                    remoteOrganization,
                    remoteCredentials,
                    Constants.IMPLICIT_TRANSACTION,
                    () => replicationHandler.ResolveChangeset(repId, srcParentChangeset.GUID));

            if (dstParentChangeset == null)
                return -1;

            if (!dstParentChangeset.bIsComplete)
                return -1;

            return srcParentChangeset.ChangesetId;
        }
    }
}
