/*
 * Runs the creation of a replication package for a repository as a ReplicationOperation, and lets
 * callers read the package in segments. The constructor builds a cloner when the branch id is
 * NO_CHANGESET_ID, and a branch replicator otherwise. Execute builds the package, while status and
 * cancellation are passed on to that replicator. GetPackage reads byte ranges from the replicator
 * and records whether the last segment was reached.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;

using Codice.CM.Data;
using Codice.CM.Server.Replication.Clone;
using SecurityManager;

namespace Codice.CM.Server.Replication
{
    public class FetchPackageOperation : ReplicationOperation
    {
        internal FetchPackageOperation(
            uint orgId,
            RepositoryInfo repInfo,
            long brId,
            Guid trId,
            ReplicationParameters replicationParams,
            int packageVersion)
        {
            // Partial replication packages are rejected before any field is set.
            if (replicationParams.IsPartialReplicationPackage())
                throw new Exception("Partial replication is not supported yet");

            mOrgId = orgId;
            mBrId = brId;
            mRepInfo = repInfo;
            mTrId = trId;

            // Using NO_CHANGESET_ID as the branch id selects cloning instead of replicating a
            // single branch.
            if (mBrId == ChangesetInfo.NO_CHANGESET_ID)
            {
                mReplicator = Cloner.Build(
                        orgId,
                        repInfo,
                        trId,
                        SecurityFactory.GetNameFromSeid(orgId),
                        replicationParams,
                        packageVersion);

                return;
            }

            mReplicator = Codice.CM.Server.Replication.Replicator.Build(
                orgId,
                repInfo,
                mBrId,
                trId,
                SecurityFactory.GetNameFromSeid(orgId),
                replicationParams,
                packageVersion);
        }

        public override ReplicationOperationBasicInfo GetReplicationOperationInfo()
        {
            ReplicationOperationBasicInfo opInfo = new ReplicationOperationBasicInfo();

            opInfo.repInfo = mRepInfo;

            if (mBrId == ChangesetInfo.NO_CHANGESET_ID)
                return opInfo;

            // If the branch is not found, only the repository info is returned. Otherwise the
            // stored branch name is replaced by the name BranchHandler builds from that name and
            // the parent branch id.
            opInfo.brInfo = DataQueryFactory.Get().GetBranchInfo(mOrgId, mRepInfo.Id, mBrId, mTrId);

            if (opInfo.brInfo == null)
                return opInfo;

            opInfo.brInfo.Name = BranchHandler.GetBranchName(
                mOrgId, mRepInfo.Id, opInfo.brInfo.Name, opInfo.brInfo.ParentBranchId);

            return opInfo;
        }

        public override RepId GetOperationRepId()
        {
            return mRepInfo.Id;
        }

        internal override void Execute()
        {
            mReplicator.CreatePackage(mTrId);

            SetAsFinished();
        }

        protected override ReplicationStatus DoGetStatus()
        {
            return mReplicator.GetStatus();
        }

        internal override void Cancel()
        {
            mReplicator.Cancel();
            // Blocks until the replicator has actually stopped.
            mReplicator.WaitForCancel();
        }

        internal byte[] GetPackage(long offset, int size)
        {
            byte[] package = mReplicator.GetPackage(offset, size);

            // IsLastSegment reflects only the most recent GetPackage call, and it is false before
            // the first one.
            mbIsLastSegment = mReplicator.IsLastSegment();

            return package;
        }

        public bool IsLastSegment
        {
            get { return mbIsLastSegment; }
        }

        uint mOrgId;
        Guid mTrId;
        long mBrId;

        RepositoryInfo mRepInfo;

        IReplicator mReplicator;

        bool mbIsLastSegment;
    }
}
