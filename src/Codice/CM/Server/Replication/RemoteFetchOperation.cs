/*
 * Fetching happens in four steps on the thread that calls Execute. First it gets the replication
 * parameters from the source. Then it downloads the package into a local file, imports that file
 * with a Pusher, and finally copies file data and, if asked, hydrates. Status and Cancel can be
 * called from other threads. Until mPusher is set they use mCurrentStatus under mStatusLock; after
 * that they hand over to the Pusher. Cancelling is cooperative: mCancelToken is checked between
 * steps and inside loops, and each early return leaves Execute without setting a final status or
 * calling SetAsFinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Replication.Data;
using Codice.CM.Server.Replication.Hydrate;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Brings a branch (or, with a null branch, a whole repository) from another server into a
    /// local repository: the source server builds the package, this one downloads it, imports it
    /// through a Pusher and then reads the data of the new file revisions from the source.
    /// It runs under the local transaction the fetch was started with.
    /// </summary>
    public class RemoteFetchOperation : ReplicationOperation
    {
        public RemoteFetchOperation(
            string organization,
            uint orgId,
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranch,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials localCredentials,
            string clientMachine)
        {
            mOrganization = organization;
            mOrgId = orgId;
            mSrcRepInfo = srcRepInfo;
            mSrcBranch = srcBranch;
            mDstRepId = dstRepId;
            mSrcAuth = srcAuth;
            mOptions = options;
            mTranslationMode = translationMode;
            mTranslationTable = translationTable;
            mTrId = trId;
            mLocalCredentials = localCredentials;
            mClientMachine = clientMachine;

            // DoGetStatus reports this until the first UpdateStatus call or until a Pusher exists.
            mCurrentStatus.Status = EnumReplicationStatus.OperationStartingFetch;
        }

        internal override bool IsAutoCompleteNeeded
        {
            // HasOption is true only when every bit of the flag is set in mOptions.
            get { return HasOption(FetchOptions.AutoCompleteTransaction); }
        }

        public override ReplicationOperationBasicInfo GetReplicationOperationInfo()
        {
            // The volatile field is read once into a local, so the null check and the call use the
            // same instance even if Execute assigns mPusher at the same moment.
            Pusher pusher = mPusher;
            if (pusher != null)
                return pusher.ReplicationOperationBasicInfo;

            // Before the import starts, only the destination repository is reported and no branch
            // is set.
            ReplicationOperationBasicInfo result = new ReplicationOperationBasicInfo();
            result.repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(mOrgId, mDstRepId);
            return result;
        }

        public override RepId GetOperationRepId()
        {
            return mDstRepId;
        }

        internal override void Execute()
        {
            // Every later remote call uses this organization, worked out from the source server
            // string.
            string remoteOrganization = ServerOrganizationParser.GetOrganizationFromServer(
                mSrcRepInfo.Server);
            RunRemoteCall.RemoteCredentials remoteCredentials =
                new RunRemoteCall.RemoteCredentials(mSrcAuth);

            IReplicationHandler remoteHandler =
                ServiceLocator.GetServiceLocallyOrRemotely<IReplicationHandler>(
                    mSrcRepInfo.Server, "ReplicationHandler", null);

            UpdateStatus(EnumReplicationStatus.CalculatingInitialChangeset, 0);

            ReplicationParameters replicationParams = FetchReplicationParameters.Get(
                mOrgId, mDstRepId, remoteOrganization, mSrcRepInfo.Id, mSrcBranch,
                remoteCredentials, HasOption(FetchOptions.FetchAcls), remoteHandler, mCancelToken);

            // When parameters are null or the fetch was cancelled, Execute stops here, before
            // anything is downloaded.
            if (replicationParams == null || mCancelToken.IsCanceled())
                return;

            // The clock difference to the source server is measured once and passed to the Pusher.
            TimeSpan timeOffset = CalculateServersTimeOffset.Calculate(
                remoteOrganization, mSrcRepInfo.Server, mSrcAuth);

            // The package path is keyed by the local transaction id, and DownloadPackage writes
            // its bytes under that same mTrId.
            string packageFile = ServerPackageIO.GetPackageFile(mTrId, true);

            try
            {
                DownloadPackage(remoteOrganization, remoteCredentials, remoteHandler, replicationParams);

                if (mCancelToken.IsCanceled())
                    return;

                // mPusher is assigned before Push runs, so DoGetStatus,
                // GetReplicationOperationInfo and Cancel reach the Pusher while it imports.
                mPusher = new Pusher(
                    mOrgId, mDstRepId, packageFile, mTranslationMode, mTranslationTable,
                    timeOffset, mTrId,
                    mLocalCredentials != null ? mLocalCredentials.User : null,
                    mClientMachine);

                mPusher.Push();
            }
            finally
            {
                // Deletion is attempted after a finished import, after a cancel return, and when
                // downloading or pushing throws.
                DeletePackage(packageFile);
            }

            if (mCancelToken.IsCanceled())
                return;

            // The Info of the push status is kept and copied into the final status.
            ReplicationStatus pushStatus = mPusher.GetStatus();

            if (!HasOption(FetchOptions.NoData))
            {
                // The Pusher is passed as the remote-to-local translator and no local-to-remote
                // translator is given, so revision ids from the source are mapped through the
                // imported package.
                IntroduceData(remoteOrganization, remoteCredentials, mPusher.GetSrcFileRevisions(),
                    null, mPusher);
            }

            // A cancel during IntroduceData skips hydration.
            if (HasOption(FetchOptions.Hydrate) && !mCancelToken.IsCanceled())
                Hydrate(remoteOrganization, remoteCredentials, remoteHandler);

            if (mCancelToken.IsCanceled())
                return;

            ReplicationStatus finalStatus = new ReplicationStatus();
            finalStatus.Status = EnumReplicationStatus.OperationFinished;
            finalStatus.Progress = 100;
            finalStatus.Info = pushStatus.Info;
            SetStatus(finalStatus);

            SetAsFinished();
        }

        protected override ReplicationStatus DoGetStatus()
        {
            Pusher pusher = mPusher;
            if (pusher != null)
                return pusher.GetStatus();

            lock (mStatusLock)
            {
                return mCurrentStatus;
            }
        }

        internal override void Cancel()
        {
            // The token is set first so that the download, poll and data loops stop at their next
            // check.
            mCancelToken.Cancel();

            // CancelRemote does something only while a source transaction id is recorded, which is
            // during DownloadPackage.
            CancelRemote();

            Pusher pusher = mPusher;
            if (pusher == null)
                return;

            pusher.Cancel();
            // Cancel does not return until the Pusher has stopped.
            pusher.WaitForCancel();
        }

        /// <summary>
        /// The source builds the package under a transaction of its own. Once it has finished,
        /// the package is read in chunks until the source answers null, which also ends the
        /// source transaction.
        /// </summary>
        void DownloadPackage(
            string remoteOrganization,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            IReplicationHandler remoteHandler,
            ReplicationParameters replicationParams)
        {
            // With no branch, Guid.Empty is sent as the branch to the source.
            Guid remoteBranch = mSrcBranch == null ? Guid.Empty : mSrcBranch.GUID;

            // The call starts under the implicit transaction. The id it returns names the source
            // transaction that all later status, chunk and cancel calls use.
            mRemoteTrId = RunRemoteCall.RunAndRefreshCredentials(
                remoteOrganization, remoteCredentials, Constants.IMPLICIT_TRANSACTION,
                () => remoteHandler.StartGetPackage(mSrcRepInfo, remoteBranch, replicationParams));

            // These fields are filled only after the source transaction exists, so
            // WaitForRemoteStatus and CancelRemote can reach it.
            mRemoteOrganization = remoteOrganization;
            mRemoteCredentials = remoteCredentials;
            mRemoteHandler = remoteHandler;

            WaitForRemoteStatus(EnumReplicationStatus.FetchingFinished);

            if (mCancelToken.IsCanceled())
                return;

            // Assuming full chunks, a 10 MiB package arrives as 4194304 bytes at offset 0, 4194304
            // at offset 4194304 and 2097152 at offset 8388608. The fourth request returns null,
            // leaving offset at 10485760.
            long offset = 0;

            while (!mCancelToken.IsCanceled())
            {
                // The lambda captures this copy, so advancing offset does not change the request
                // being made.
                long currentOffset = offset;
                byte[] chunk = RunRemoteCall.RunAndRefreshCredentials(
                    remoteOrganization, remoteCredentials, mRemoteTrId,
                    () => remoteHandler.GetBigPackage(mRemoteTrId, currentOffset, PACKAGE_CHUNK_SIZE));

                if (chunk == null)
                    break;

                ServerPackageIO.WritePackageBytes(mTrId, offset, chunk);
                offset += chunk.Length;

                // During the download, progress holds the number of bytes received, not a
                // percentage.
                UpdateStatus(EnumReplicationStatus.FetchingFinished, offset);
            }

            // The source transaction ends with the null answer. The id is cleared so a later
            // Cancel does not call the source for it.
            mRemoteTrId = Guid.Empty;

            mLog.DebugFormat("Package of {0} bytes downloaded from {1}", offset, mSrcRepInfo.Server);
        }

        /// <summary>
        /// Polls the source every STATUS_POLL_INTERVAL ms and copies each intermediate status and
        /// progress into mCurrentStatus. It returns when the expected status arrives or when
        /// cancelled, and throws on Error (rethrowing the source's exception if it sent one) or on
        /// OperationAbandoned.
        /// </summary>
        void WaitForRemoteStatus(EnumReplicationStatus expected)
        {
            while (!mCancelToken.IsCanceled())
            {
                ReplicationStatus remoteStatus = RunRemoteCall.RunAndRefreshCredentials(
                    mRemoteOrganization, mRemoteCredentials, mRemoteTrId,
                    () => mRemoteHandler.GetStatus(mRemoteTrId));

                if (remoteStatus.Status == expected)
                    return;

                if (remoteStatus.Status == EnumReplicationStatus.Error)
                {
                    if (remoteStatus.ErrorException != null)
                        throw remoteStatus.ErrorException;

                    throw new Exception(string.Format(
                        "The replication failed on {0}", mSrcRepInfo.Server));
                }

                if (remoteStatus.Status == EnumReplicationStatus.OperationAbandoned)
                    throw new Exception(string.Format(
                        "The replication was abandoned on {0}", mSrcRepInfo.Server));

                UpdateStatus(remoteStatus.Status, remoteStatus.Progress);

                Thread.Sleep(STATUS_POLL_INTERVAL);
            }
        }

        void IntroduceData(
            string remoteOrganization,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            List<RevisionInfo> fileRevs,
            IObjectTranslator localToRemote,
            IObjectTranslator remoteToLocal)
        {
            // A null or empty list needs no data and reads nothing from the source.
            if (fileRevs == null || fileRevs.Count == 0)
                return;

            IItemHandler remoteItemHandler =
                ServiceLocator.GetServiceLocallyOrRemotely<IItemHandler>(
                    mSrcRepInfo.Server, "ItemHandler", null);

            // A whole-repository fetch gives the reader an empty branch name.
            RemoteDataReader reader = new RemoteDataReader(
                remoteOrganization,
                mSrcRepInfo,
                mSrcBranch == null ? string.Empty : mSrcBranch.Name,
                remoteCredentials,
                null,
                null,
                remoteItemHandler,
                localToRemote);

            // Data is written into the destination repository under the local transaction mTrId.
            LocalDataWriter writer = new LocalDataWriter(mOrgId, mDstRepId, remoteToLocal, mTrId);

            Codice.CM.Server.Replication.IntroduceData.Run(fileRevs, reader, writer, mLock, this);
        }

        /// <summary>
        /// Brings the data the local branch lacks, for revisions it already has.
        /// </summary>
        void Hydrate(
            string remoteOrganization,
            RunRemoteCall.RemoteCredentials remoteCredentials,
            IReplicationHandler remoteHandler)
        {
            // Hydration needs a branch, so a whole-repository fetch skips it.
            if (mSrcBranch == null)
                return;

            // The branch is looked up locally by the source branch's GUID; -1 means the local
            // repository does not have it.
            long localBrId = DataQueryFactory.Get().GetObjectIdFromGuid(
                mOrgId, mDstRepId, mSrcBranch.GUID, ObjectType.Branch);

            if (localBrId == -1)
                return;

            BranchInfo localBranch = DataQueryFactory.Get().GetBranchInfo(
                mOrgId, mDstRepId, localBrId, mTrId);

            if (localBranch == null)
                return;

            // Status updates from the hydrate calculation are passed straight to SetStatus. A null
            // result ends hydration without copying any data.
            HydrateInfo hydrateInfo = HydrateOperation.CalculateHydrateInfo(
                mOrgId, mDstRepId, remoteOrganization, mSrcRepInfo, localBranch, mTrId,
                remoteCredentials, remoteHandler, mCancelToken,
                status => SetStatus(status));

            if (hydrateInfo == null)
                return;

            // Hydrate info supplies translators in both directions, unlike the plain fetch, which
            // passes only the Pusher.
            IntroduceData(
                remoteOrganization, remoteCredentials, hydrateInfo.RevisionsToHydrate,
                hydrateInfo.Translator.LocalToRemoteIdTranslator,
                hydrateInfo.Translator.RemoteToLocalIdTranslator);
        }

        void CancelRemote()
        {
            // The id is read into a local because DownloadPackage may clear it concurrently.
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
                // A failed remote cancel is only logged, so Cancel still goes on to stop the
                // Pusher.
                mLog.WarnFormat("The fetch on {0} could not be cancelled: {1}",
                    mSrcRepInfo.Server, e.Message);
            }
        }

        void UpdateStatus(EnumReplicationStatus status, long progress)
        {
            // Status and progress are written under the same lock DoGetStatus takes, so both
            // change together.
            lock (mStatusLock)
            {
                mCurrentStatus.Status = status;
                mCurrentStatus.Progress = progress;
            }
        }

        bool HasOption(FetchOptions option)
        {
            return (mOptions & option) == option;
        }

        static void DeletePackage(string packageFile)
        {
            try
            {
                // Errors are logged rather than thrown, so a delete failure in the finally block
                // does not replace an exception from downloading or pushing.
                if (File.Exists(packageFile))
                    File.Delete(packageFile);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("The package {0} could not be deleted: {1}", packageFile, e.Message);
            }
        }

        readonly string mOrganization;
        readonly uint mOrgId;
        readonly RepositoryInfo mSrcRepInfo;
        readonly BranchInfo mSrcBranch;
        readonly RepId mDstRepId;
        readonly Credentials mSrcAuth;
        readonly FetchOptions mOptions;
        readonly EnumReplicationSEIDTranslationMode mTranslationMode;
        readonly SEIDTranslationTable mTranslationTable;
        readonly Guid mTrId;
        readonly Credentials mLocalCredentials;
        readonly string mClientMachine;

        readonly CancelToken mCancelToken = new CancelToken();

        /// <summary>
        /// Volatile so that status and cancel threads see the Pusher as soon as Execute assigns it.
        /// </summary>
        volatile Pusher mPusher;

        string mRemoteOrganization;
        RunRemoteCall.RemoteCredentials mRemoteCredentials;
        IReplicationHandler mRemoteHandler;
        /// <summary>
        /// Guid.Empty means no source transaction is open.
        /// </summary>
        Guid mRemoteTrId = Guid.Empty;

        readonly ReplicationStatus mCurrentStatus = new ReplicationStatus();
        readonly object mStatusLock = new object();

        /// <summary>
        /// 4 * 1024 * 1024 = 4194304 bytes per download request.
        /// </summary>
        const int PACKAGE_CHUNK_SIZE = 4 * 1024 * 1024;
        /// <summary>
        /// Milliseconds to sleep between status polls.
        /// </summary>
        const int STATUS_POLL_INTERVAL = 500;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
