/*
 * Pushing happens in order on the thread that calls Execute. It builds the package locally with a
 * Cloner or Replicator, opens an import transaction on the destination and uploads the file in
 * chunks. It then asks the destination to import the package, polls until PushingFinished, sends
 * the data of the file revisions the destination reports and calls Finish. mReplicator is
 * published, as a volatile field, only while the package is built and uploaded, so status and
 * cancel reach it only then. Cancel sets mCancelToken, stops the replicator and cancels the
 * destination transaction while mRemoteTrId is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Replication.Clone;
using Codice.CM.Server.Replication.Data;
using Codice.LogWrapper;
using SecurityManager;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Sends a local branch (or, with a null branch, the whole repository) to a repository on
    /// another server: the package is built here, uploaded to the destination and imported there,
    /// and then the data of the file revisions the destination created is sent to it. The
    /// destination transaction is finished here; the local one is finished by the caller.
    /// </summary>
    public class RemotePushOperation : ReplicationOperation
    {
        public RemotePushOperation(
            uint orgId,
            RepId srcRepId,
            BranchInfo srcBrInfo,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            bool bFetchACLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            SEID user)
        {
            mOrgId = orgId;
            mSrcRepId = srcRepId;
            mSrcBrInfo = srcBrInfo;
            mDstRepInfo = dstRepInfo;
            mDstAuth = dstAuth;
            mbFetchACLs = bFetchACLs;
            mbCheckConflicts = bCheckConflicts;
            mTranslationMode = translationMode;
            mTranslationTable = translationTable;
            mTrId = trId;
            mUser = user;

            // DoGetStatus reports this until UpdateStatus runs or a replicator is published.
            mCurrentStatus.Status = EnumReplicationStatus.OperationStartingPush;
        }

        public override ReplicationOperationBasicInfo GetReplicationOperationInfo()
        {
            ReplicationOperationBasicInfo opInfo = new ReplicationOperationBasicInfo();
            // The source repository is always filled in. The branch is added only when one was
            // given and exists locally.
            opInfo.repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(mOrgId, mSrcRepId);

            if (mSrcBrInfo == null)
                return opInfo;

            long brId = GetLocalBranchId();
            if (brId == -1)
                return opInfo;

            opInfo.brInfo = DataQueryFactory.Get().GetBranchInfo(mOrgId, mSrcRepId, brId, mTrId);

            if (opInfo.brInfo == null)
                return opInfo;

            // The stored name is replaced with the name BranchHandler builds from it and the
            // parent branch id.
            opInfo.brInfo.Name = BranchHandler.GetBranchName(
                mOrgId, mSrcRepId, opInfo.brInfo.Name, opInfo.brInfo.ParentBranchId);

            return opInfo;
        }

        public override RepId GetOperationRepId()
        {
            return mSrcRepId;
        }

        internal override void Execute()
        {
            string remoteOrganization = ServerOrganizationParser.GetOrganizationFromServer(
                mDstRepInfo.Server);
            RunRemoteCall.RemoteCredentials remoteCredentials =
                new RunRemoteCall.RemoteCredentials(mDstAuth);

            IReplicationHandler remoteHandler =
                ServiceLocator.GetServiceLocallyOrRemotely<IReplicationHandler>(
                    mDstRepInfo.Server, "ReplicationHandler", null);

            // These are stored before anything else so CancelRemote, UploadPackage,
            // WaitForRemoteStatus and IntroduceData can reach the destination.
            mRemoteOrganization = remoteOrganization;
            mRemoteCredentials = remoteCredentials;
            mRemoteHandler = remoteHandler;

            UpdateStatus(EnumReplicationStatus.CalculatingInitialChangeset, 0);

            // This is null for a whole-repository push and throws BR_NOT_FOUND when the branch
            // GUID is unknown locally.
            BranchInfo localBranch = GetLocalBranch();

            ReplicationParameters replicationParams = PushReplicationParameters.Get(
                mOrgId, mSrcRepId, remoteOrganization, mDstRepInfo.Id, localBranch, mTrId,
                remoteCredentials, mbFetchACLs, mbCheckConflicts, remoteHandler, mCancelToken);

            if (replicationParams == null || mCancelToken.IsCanceled())
                return;

            // Once published, the replicator supplies DoGetStatus with progress while it builds
            // the package.
            IReplicator replicator = BuildReplicator(localBranch, replicationParams);
            mReplicator = replicator;

            // The package is built under the local transaction mTrId.
            replicator.CreatePackage(mTrId);

            if (mCancelToken.IsCanceled())
                return;

            // Timestamps are moved from this server's clock to the destination's.
            TimeSpan timeOffset = CalculateServersTimeOffset.Calculate(
                remoteOrganization, mDstRepInfo.Server, mDstAuth).Negate();

            try
            {
                // The import transaction is opened under the implicit transaction. Its id goes
                // into mRemoteTrId so later calls and CancelRemote can use it.
                mRemoteTrId = RunRemoteCall.RunAndRefreshCredentials(
                    remoteOrganization, remoteCredentials, Constants.IMPLICIT_TRANSACTION,
                    () => remoteHandler.StartImportPackage(mDstRepInfo.Id));

                UploadPackage(replicator.GetPackageFile());
            }
            finally
            {
                // The field is cleared before disposal so DoGetStatus, Cancel and Dispose stop
                // using the replicator. Disposal happens whether the upload finished or threw.
                mReplicator = null;
                replicator.DisposeReplicator();
            }

            if (mCancelToken.IsCanceled())
                return;

            Guid remoteTrId = mRemoteTrId;

            // The offset is sent as ticks. This call only starts the import, and the next line
            // polls for its end.
            RunRemoteCall.RunAndRefreshCredentials(
                remoteOrganization, remoteCredentials, remoteTrId,
                () => remoteHandler.ImportPackage(
                    mDstRepInfo.Id, mTranslationMode, mTranslationTable, timeOffset.Ticks));

            // importStatus is null after a cancel, and the check below keeps it from being used.
            ReplicationStatus importStatus = WaitForRemoteStatus(EnumReplicationStatus.PushingFinished);

            if (mCancelToken.IsCanceled())
                return;

            // The destination lists the file revisions it created. A null answer becomes an empty
            // list in ToRevisionList.
            IList pushedRevs = RunRemoteCall.RunAndRefreshCredentials(
                remoteOrganization, remoteCredentials, remoteTrId,
                () => remoteHandler.GetPushedFileRevisions(remoteTrId));

            IntroduceData(remoteTrId, ToRevisionList(pushedRevs), localBranch);

            if (mCancelToken.IsCanceled())
                return;

            // Finish is called only after all data has been sent. A cancel before this point
            // leaves the transaction for CancelRemote.
            RunRemoteCall.RunAndRefreshCredentials(
                remoteOrganization, remoteCredentials, remoteTrId,
                () => remoteHandler.Finish(remoteTrId));

            // Cleared so a Cancel after Finish does not try to cancel a finished transaction.
            mRemoteTrId = Guid.Empty;

            ReplicationStatus finalStatus = new ReplicationStatus();
            finalStatus.Status = EnumReplicationStatus.OperationFinished;
            finalStatus.Progress = 100;
            finalStatus.Info = importStatus.Info;
            SetStatus(finalStatus);

            SetAsFinished();
        }

        protected override ReplicationStatus DoGetStatus()
        {
            // The volatile field is copied once so the null check and GetStatus use the same
            // replicator.
            IReplicator replicator = mReplicator;
            if (replicator != null)
                return replicator.GetStatus();

            lock (mStatusLock)
            {
                return mCurrentStatus;
            }
        }

        internal override void Cancel()
        {
            // The local replicator is stopped and waited for before the destination transaction is
            // cancelled.
            mCancelToken.Cancel();

            IReplicator replicator = mReplicator;
            if (replicator != null)
            {
                replicator.Cancel();
                replicator.WaitForCancel();
            }

            CancelRemote();
        }

        BranchInfo GetLocalBranch()
        {
            if (mSrcBrInfo == null)
                return null;

            long brId = GetLocalBranchId();
            if (brId == -1)
                throw new CmException("BR_NOT_FOUND",
                    string.Format("Guid: {0}", mSrcBrInfo.GUID));

            BranchInfo result = DataQueryFactory.Get().GetBranchInfo(mOrgId, mSrcRepId, brId, mTrId);
            // The branch is read by its local id, and the GUID that was passed in is put on the
            // result.
            result.GUID = mSrcBrInfo.GUID;
            return result;
        }

        long GetLocalBranchId()
        {
            // Needs mSrcBrInfo to be non-null. Returns -1 when the repository has no branch with
            // that GUID.
            return DataQueryFactory.Get().GetObjectIdFromGuid(
                mOrgId, mSrcRepId, mSrcBrInfo.GUID, ObjectType.Branch);
        }

        IReplicator BuildReplicator(BranchInfo localBranch, ReplicationParameters replicationParams)
        {
            RepositoryInfo srcRepInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(
                mOrgId, mSrcRepId);

            // With no branch the whole repository is packaged by Cloner; otherwise Replicator
            // packages the branch by its local id. Both use the highest package version supported.
            if (localBranch == null)
            {
                return Cloner.Build(
                    mOrgId, srcRepInfo, mTrId,
                    SecurityFactory.GetNameFromSeid(mOrgId),
                    replicationParams, PackageConst.MAX_SUPPORTED_VERSION);
            }

            return Replicator.Build(
                mOrgId, srcRepInfo, localBranch.Id, mTrId,
                SecurityFactory.GetNameFromSeid(mOrgId),
                replicationParams, PackageConst.MAX_SUPPORTED_VERSION);
        }

        void UploadPackage(string packageFile)
        {
            Guid remoteTrId = mRemoteTrId;

            using (FileStream stream = new FileStream(
                packageFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The read buffer is reused, so each chunk is copied into an array of its exact
                // length before the lambda captures it.
                byte[] buffer = new byte[PACKAGE_CHUNK_SIZE];
                long offset = 0;

                while (!mCancelToken.IsCanceled())
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        break;

                    byte[] chunk = new byte[read];
                    Array.Copy(buffer, chunk, read);

                    long currentOffset = offset;
                    RunRemoteCall.RunAndRefreshCredentials(
                        mRemoteOrganization, mRemoteCredentials, remoteTrId,
                        () => mRemoteHandler.SendBigPackage(remoteTrId, currentOffset, chunk));

                    offset += read;
                    // Progress here is a percentage. A 10 MiB file reports 4194304*100/10485760 =
                    // 40, then 80, then 100.
                    UpdateStatus(EnumReplicationStatus.OperationStartingPush, offset * 100 / Math.Max(1, stream.Length));
                }

                mLog.DebugFormat("Package of {0} bytes sent to {1}", offset, mDstRepInfo.Server);
            }
        }

        /// <summary>
        /// Works like polling in the fetch operation but returns the matching status so its Info
        /// can be used. Returns null when cancelled.
        /// </summary>
        ReplicationStatus WaitForRemoteStatus(EnumReplicationStatus expected)
        {
            Guid remoteTrId = mRemoteTrId;

            while (!mCancelToken.IsCanceled())
            {
                ReplicationStatus remoteStatus = RunRemoteCall.RunAndRefreshCredentials(
                    mRemoteOrganization, mRemoteCredentials, remoteTrId,
                    () => mRemoteHandler.GetStatus(remoteTrId));

                if (remoteStatus.Status == expected)
                    return remoteStatus;

                if (remoteStatus.Status == EnumReplicationStatus.Error)
                {
                    if (remoteStatus.ErrorException != null)
                        throw remoteStatus.ErrorException;

                    throw new Exception(string.Format(
                        "The replication failed on {0}", mDstRepInfo.Server));
                }

                if (remoteStatus.Status == EnumReplicationStatus.OperationAbandoned)
                    throw new Exception(string.Format(
                        "The replication was abandoned on {0}", mDstRepInfo.Server));

                UpdateStatus(remoteStatus.Status, remoteStatus.Progress);

                Thread.Sleep(STATUS_POLL_INTERVAL);
            }

            return null;
        }

        void IntroduceData(Guid remoteTrId, List<RevisionInfo> fileRevs, BranchInfo localBranch)
        {
            // fileRevs always comes from ToRevisionList, so it is never null here.
            if (fileRevs.Count == 0)
                return;

            // Revision data is read from the local source repository on behalf of mUser. An empty
            // branch name stands for a whole-repository push.
            PushLocalDataReader reader = new PushLocalDataReader(
                mOrgId,
                mSrcRepId,
                localBranch == null ? string.Empty : localBranch.Name,
                null,
                null,
                fileRevs,
                mUser);

            // Data is written into the destination's open import transaction.
            RemoteDataWriter writer = new RemoteDataWriter(
                mRemoteOrganization, mDstRepInfo.Id, remoteTrId, mRemoteCredentials, mRemoteHandler);

            Codice.CM.Server.Replication.IntroduceData.Run(fileRevs, reader, writer, mLock, this);
        }

        void CancelRemote()
        {
            Guid remoteTrId = mRemoteTrId;
            if (remoteTrId == Guid.Empty || mRemoteHandler == null)
                return;

            try
            {
                RunRemoteCall.RunAndRefreshCredentials(
                    mRemoteOrganization, mRemoteCredentials, remoteTrId,
                    () => mRemoteHandler.Cancel(remoteTrId));
            }
            catch (Exception e)
            {
                // A failed remote cancel is only logged, so Cancel returns normally.
                mLog.WarnFormat("The push to {0} could not be cancelled: {1}",
                    mDstRepInfo.Server, e.Message);
            }
        }

        void UpdateStatus(EnumReplicationStatus status, long progress)
        {
            // Status and progress are written under the lock DoGetStatus takes.
            lock (mStatusLock)
            {
                mCurrentStatus.Status = status;
                mCurrentStatus.Progress = progress;
            }
        }

        static List<RevisionInfo> ToRevisionList(IList revs)
        {
            List<RevisionInfo> result = new List<RevisionInfo>();

            if (revs == null)
                return result;

            // The foreach casts each element, so an element that is not a RevisionInfo throws
            // InvalidCastException.
            foreach (RevisionInfo rev in revs)
                result.Add(rev);

            return result;
        }

        public override void Dispose()
        {
            // Disposes only a replicator that Execute has not already released.
            IReplicator replicator = mReplicator;
            if (replicator != null)
                replicator.DisposeReplicator();
        }

        readonly uint mOrgId;
        readonly RepId mSrcRepId;
        readonly BranchInfo mSrcBrInfo;
        readonly RepositoryInfo mDstRepInfo;
        readonly Credentials mDstAuth;
        readonly bool mbFetchACLs;
        readonly bool mbCheckConflicts;
        readonly EnumReplicationSEIDTranslationMode mTranslationMode;
        readonly SEIDTranslationTable mTranslationTable;
        readonly Guid mTrId;
        readonly SEID mUser;

        readonly CancelToken mCancelToken = new CancelToken();

        /// <summary>
        /// Volatile so Cancel, Dispose and status readers see the replicator as soon as Execute
        /// publishes or clears it.
        /// </summary>
        volatile IReplicator mReplicator;

        string mRemoteOrganization;
        RunRemoteCall.RemoteCredentials mRemoteCredentials;
        IReplicationHandler mRemoteHandler;
        /// <summary>
        /// Guid.Empty means no destination transaction is open.
        /// </summary>
        Guid mRemoteTrId = Guid.Empty;

        readonly ReplicationStatus mCurrentStatus = new ReplicationStatus();
        readonly object mStatusLock = new object();

        /// <summary>
        /// 4194304 bytes per upload request.
        /// </summary>
        const int PACKAGE_CHUNK_SIZE = 4 * 1024 * 1024;
        /// <summary>
        /// Milliseconds to sleep between status polls.
        /// </summary>
        const int STATUS_POLL_INTERVAL = 500;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
