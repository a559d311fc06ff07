/*
 * Builds the ReplicationParameters shared by the replication flows, and fetches a source branch's
 * changesets through a remote call. A clone sets only the ACL flag. A branch replication also sets
 * the missing changesets and picks the base and start changesets, depending on whether source and
 * destination share an initial changeset. Both builders switch package creation off.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;

using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    internal static class CommonReplicationParameters
    {
        internal static ReplicationParameters BuildForClone(bool bFetchACLs)
        {
            ReplicationParameters repParams = new ReplicationParameters();
            repParams.FetchAcls = bFetchACLs;
            repParams.CreatePackage = false;

            return repParams;
        }

        internal static ReplicationParameters Build(
            MissingReplicationChangesets missingChangesets,
            bool bFetchACLs,
            Func<long> calculateParentChangesetId)
        {
            ReplicationParameters repParams = new ReplicationParameters();
            repParams.FetchAcls = bFetchACLs;
            repParams.CreatePackage = false;

            repParams.MissingCs = missingChangesets.MissingChangesets;

            // With a common changeset, base and start are both its id, for example 120 and 120.
            // Without one, base comes from the caller's delegate, which runs only on this path,
            // and start is -1.
            if (missingChangesets.InitialCommonChangeset != null)
            {
                //incremental package
                repParams.BaseChangeset = missingChangesets.InitialCommonChangeset.ChangesetId;
                repParams.StartChangeset = repParams.BaseChangeset;
            }
            else
            {
                //fresh package
                repParams.BaseChangeset = calculateParentChangesetId();
                repParams.StartChangeset = -1;
            }

            return repParams;
        }

        internal static ReplicatedBranchChangesets GetRemoteCsets(
            string remoteOrganization,
            RepId repId,
            Guid brId,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            IReplicationHandler replicationHandler)
        {
            // TickCount is in milliseconds; the difference is used only for the debug log below.
            int time = System.Environment.TickCount;

            ReplicatedBranchChangesets srcChangesets =
                RunRemoteCall.RunAndRefreshCredentials<ReplicatedBranchChangesets>(
                    remoteOrganization,
                    remoteCredentials,
                    Constants.IMPLICIT_TRANSACTION,
                    delegate()
                    {
                        return replicationHandler.GetChangesetsOnBranch(repId, brId);
                    });

            // A null changeset array is logged as a count of zero.
            mLog.DebugFormat("GetRemoteCsets {0} ms. BrId {1}. cset count {2}",
                System.Environment.TickCount - time,
                brId,
                srcChangesets.ChangesetsOnBranch == null ? 0 : srcChangesets.ChangesetsOnBranch.Length);

            return srcChangesets;
        }

        /// <summary>
        /// Having no source branch info is what marks an operation as a clone.
        /// </summary>
        internal static bool IsCloneOperation(BranchInfo branchInfo)
        {
            return branchInfo == null;
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
