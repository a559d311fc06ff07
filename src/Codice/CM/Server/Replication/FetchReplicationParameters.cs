/*
 * Works out the ReplicationParameters for fetching a remote branch into a local repository. A
 * clone gets ACL-only parameters. Otherwise the source branch changesets are fetched remotely, and
 * the local changesets on the same branch guid are read. PackageChangesetsCalculator then finds
 * what is missing before CommonReplicationParameters builds the result. The cancel token is
 * checked after each slow step, and a cancel returns null instead of parameters.
 */
using System;

using log4net;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication
{
    internal static class FetchReplicationParameters
    {
        internal static ReplicationParameters Get(
            uint localOrgId,
            RepId localRepId,
            string remoteOrganization,
            RepId remoteRepId,
            BranchInfo srcBranchInfo,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            bool bFetchAcls,
            IReplicationHandler replicationHandler,
            CancelToken cancelToken)
        {
            if (CommonReplicationParameters.IsCloneOperation(srcBranchInfo))
                return CommonReplicationParameters.BuildForClone(bFetchAcls);

            ReplicatedBranchChangesets srcChangesets =
                CommonReplicationParameters.GetRemoteCsets(
                    remoteOrganization,
                    remoteRepId,
                    srcBranchInfo.GUID,
                    remoteCredentials,
                    replicationHandler);

            // Here and below, null means the operation was canceled, not that it failed.
            if (cancelToken.IsCanceled())
                return null;

            return DoGetReplicationParameters(
                localOrgId,
                localRepId,
                srcBranchInfo.GUID,
                bFetchAcls,
                srcChangesets,
                cancelToken);
        }

        static ReplicationParameters DoGetReplicationParameters(
            uint orgId,
            RepId repId,
            Guid brId,
            bool bFetchAcls,
            ReplicatedBranchChangesets srcChangesets,
            CancelToken cancelToken)
        {
            // The local branch is looked up by the source branch's guid.
            ReplicatedChangesetInfo[] dstChangesets = DataQueryFactory.Get().GetReplicatedChangesetsOnBranch(
                orgId, repId, brId);

            if (cancelToken.IsCanceled())
                return null;

            MissingReplicationChangesets missingChangesets = PackageChangesetsCalculator.CalculateMissingChangesets(
                srcChangesets.ChangesetsOnBranch, dstChangesets);

            // The parent lookup is deferred because Build calls this delegate only when no common
            // changeset exists. Incremental packages therefore skip the database queries below.
            Func<long> calculateParentChangesetId =
                delegate()
                {
                    return CalculateParentChangesetId(
                        orgId, repId,
                        srcChangesets.ParentChangeset);
                };

            return CommonReplicationParameters.Build(
                missingChangesets, bFetchAcls, calculateParentChangesetId);
        }

        /// <summary>
        /// Returns the source parent's changeset id only when the same changeset, matched by guid,
        /// exists locally and is complete. Any step that fails gives NO_CHANGESET_ID. The id
        /// returned is the source's, not the local one.
        /// </summary>
        static long CalculateParentChangesetId(
            uint orgId,
            RepId repId,
            ReplicatedChangesetInfo srcParentChangeset)
        {
            if (srcParentChangeset == null)
                return ChangesetInfo.NO_CHANGESET_ID;

            long parentObjId = DataQueryFactory.Get().GetObjectIdFromGuid(orgId, repId, srcParentChangeset.GUID, ObjectType.ChangeSet);

            // Only the exact NO_CHANGESET_ID value counts as not found here.
            if (parentObjId == ChangesetInfo.NO_CHANGESET_ID)
                return ChangesetInfo.NO_CHANGESET_ID;

            ChangesetInfo dstParentChangeset = DataQueryFactory.Get().FindChangesetByObjectId(orgId, repId, parentObjId);

            if (dstParentChangeset == null)
                return ChangesetInfo.NO_CHANGESET_ID;

            // Cannot use the parent if it's not complete
            if (!dstParentChangeset.bIsComplete)
                return ChangesetInfo.NO_CHANGESET_ID;

            return srcParentChangeset.ChangesetId;
        }
    }
}
