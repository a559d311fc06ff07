/*
 * Wraps the replication, server-info and trigger operations of the server handler interfaces. Each
 * method delegates to an inner handler (mReplicationHandler, mInfoHandler or mTriggerHandler).
 * When that call throws CmSecurityException or CmSecurityAclException, the method reports it
 * through OnRepositorySecurityException, OnServerSecurityException or OnSecurityException and then
 * rethrows. StartFetch and StartPush also run before-triggers and register the returned
 * transaction id when several server instances run together. Finish, ReplicationSetObjectData and
 * ExecuteAfterTrigger ask the other instances to handle an operation this instance does not own,
 * and handle it locally if none claims it. ContactServer, SetServerEncryption and
 * InstallServerCertificate send the change to every other instance and then apply it locally.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.Server;
using PlasticPipe.Certificates;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using Codice.CM.Server.Configuration;
using Codice.CM.Server.Replication;
using Codice.Utils;


namespace Codice.CM.Server
{
    public partial class TriggerInterceptor : BaseInterceptor,
        IServerItemHandler, IServerRepositoryHandler, IServerBranchHandler,
        IServerMarkerHandler, IServerLinkHandler, IServerSecurityHandler,
        IServerInfoHandler, IServerReplicationHandler, IServerAttributeHandler,
        IServerTriggerHandler, IServerReviewHandler, IServerLockHandler,
        IInternalServerHandler, IForwardHandler, IServerCloudWorkspaceHandler,
        IServerSubscriptionHandler
    {
        #region IServerReplicationHandler Members


        /// <summary>
        /// Starts a fetch into the local repository dstRepId. The steps run in order: retry
        /// detection, write-before triggers, the inner fetch, then multi-instance registration. A
        /// trigger that throws stops the fetch before it starts. The id returned by the inner
        /// handler is the one registered and given back to the caller.
        /// </summary>
        public Guid StartFetch(
            uint orgId,
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // The user is read with a null-conditional before the try, so both catch blocks have a
            // value to report even if the failure happens early.
            SEID user = credentials?.User;
            try
            {
                PlasticMethodCall callInfo;
                // The Boolean result is ignored; callInfo holds whatever the lookup produced and
                // is passed to both the retry check and the triggers.
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out callInfo);

                // If this trId was already launched as a RemoteFetchOperation, the call is treated
                // as a client retry. The original trId is returned, and the triggers and the fetch
                // are not run a second time.
                if (IsRetryCallAndOperationAlreadyLaunched(
                        trId, typeof(RemoteFetchOperation),
                        "RemoteFetchOperation",
                        callInfo))
                {
                    // The id is registered again on the retry path, so this instance still
                    // recognises it when later Finish or ReplicationSetObjectData calls arrive.
                    if (ServerConf.Get().IsMultiInstanceServer())
                        MultiIntanceRunningOperation.RegisterOperation(trId);

                    return trId;
                }

                // Describes the remote source repository so the triggers can see where the data
                // comes from.
                ReplicationOperationInfo repSourceInfo = BuildRepSourceInfo(srcRepInfo);

                // Only the destination id is passed in, so the full destination RepositoryInfo is
                // looked up through the "RepositoryHandler" service. A fetch writes into that
                // repository, which is why the write-before triggers are the ones run.
                IServerRepositoryHandler repHandler = (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                    "RepositoryHandler");

                TriggerManager.RunReplicationWriteBeforeTriggers(
                    orgId,
                    srcBranchInfo,
                    repHandler.GetRepositoryInfo(orgId, dstRepId, credentials.User, clientMachine),
                    repSourceInfo,
                    trId,
                    user,
                    clientMachine,
                    callInfo);

                // trId is overwritten with the inner handler's result. From here on, the new value
                // is the one that is registered and returned.
                trId = mReplicationHandler.StartFetch(
                    orgId,
                    srcRepInfo,
                    srcBranchInfo,
                    dstRepId,
                    srcAuth,
                    options,
                    translationMode,
                    translationTable,
                    trId,
                    credentials,
                    clientMachine,
                    clientVersion);

                // Registration makes IsKnownOperation true for this id on this instance. Finish,
                // ReplicationSetObjectData and the forwarded Try* calls use that check to decide
                // which instance owns the transfer.
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.RegisterOperation(trId);

                return trId;
            }
            catch (CmSecurityAclException e)
            {
                // The ACL exception carries its own RepId, so the failure is reported against that
                // repository rather than the destination.
                OnRepositorySecurityException(orgId, e.RepId, e, user, clientMachine);
                throw;
            }
            catch (CmSecurityException e)
            {
                // Any other security failure is reported against the destination repository.
                OnRepositorySecurityException(orgId, dstRepId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Starts a push from the local repository srcRepId. It follows the same sequence as
        /// StartFetch. The push reads the local branch, so read-before triggers run, and they
        /// receive dstRepInfo directly with no repository lookup.
        /// </summary>
        public Guid StartPush(
            uint orgId,
            RepId srcRepId,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            Codice.CM.Common.Replication.EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            SEID user = credentials?.User;
            try
            {
                PlasticMethodCall callInfo;
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(out callInfo);

                if (IsRetryCallAndOperationAlreadyLaunched(
                        trId, typeof(RemotePushOperation),
                        "RemotePushOperation", callInfo))
                {
                    // Same retry short-cut as in StartFetch, but matched against
                    // RemotePushOperation.
                    if (ServerConf.Get().IsMultiInstanceServer())
                        MultiIntanceRunningOperation.RegisterOperation(trId);

                    return trId;
                }

                TriggerManager.RunReplicationReadBeforeTriggers(
                    orgId,
                    srcBranchInfo,
                    dstRepInfo,
                    trId,
                    user,
                    clientMachine,
                    callInfo);

                // The returned id replaces trId before registration and return, as in StartFetch.
                trId = mReplicationHandler.StartPush(
                    orgId,
                    srcRepId,
                    srcBranchInfo,
                    dstRepInfo,
                    dstAuth,
                    bFetchAcLs,
                    bCheckConflicts,
                    translationMode,
                    translationTable,
                    trId,
                    credentials,
                    clientMachine,
                    clientVersion);

                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.RegisterOperation(trId);

                return trId;
            }
            catch (CmSecurityAclException e)
            {
                OnRepositorySecurityException(orgId, e.RepId, e, user, clientMachine);
                throw;
            }
            catch (CmSecurityException e)
            {
                // A non-ACL security failure during a push is attributed to the destination
                // repository's id.
                OnRepositorySecurityException(orgId, dstRepInfo.Id, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Delegates unchanged. A non-ACL security failure is reported against the source
        /// repository, because the pending changesets are computed from it.
        /// </summary>
        public PendingChangesets GetPendingChangesets(
            uint orgId,
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetPendingChangesets(
                    orgId,
                    srcRepId,
                    srcBranch,
                    dstRepInfo,
                    dstAuth,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityAclException e)
            {
                OnRepositorySecurityException(orgId, e.RepId, e, user, clientMachine);
                throw;
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, srcRepId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// On a multi-instance server, if this instance did not register trId, each other instance
        /// is asked in turn. The first whose TryFinish returns true has finished the operation, and
        /// the loop stops. If none claims it, or the server runs as a single instance, the
        /// operation is finished locally.
        /// </summary>
        void IServerReplicationHandler.Finish(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer() &&
                !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                IEnumerable<IForwardHandler> forwardsHandlers =
                    ServiceGarage.Get().GetForwardServiceFromOtherInstances();

                foreach (IForwardHandler forwardHandler in forwardsHandlers)
                {
                    if (forwardHandler.TryFinish(trId))
                        return;
                }
            }

            DoFinish(orgId, trId, user, clientMachine, mReplicationHandler);
        }

        /// <summary>
        /// Runs on the instance that receives the forwarded call. Only the transaction id travels,
        /// so the organization, user and machine are read from the current call context. The method
        /// returns false without acting when the id is not registered here, which lets the caller
        /// try the next instance.
        /// </summary>
        bool IForwardHandler.TryFinish(Guid tr)
        {
            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            if (!MultiIntanceRunningOperation.IsKnownOperation(tr))
                return false;

            DoFinish(orgId, tr, user, clientMachine, mReplicationHandler);

            return true;
        }

        /// <summary>
        /// Uses the same routing as Finish. The data packet goes to whichever instance owns the
        /// transaction, falling back to the local handler when no other instance accepts it.
        /// </summary>
        void IServerReplicationHandler.ReplicationSetObjectData(
            uint orgId,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists,
            Guid tr,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer() &&
                !MultiIntanceRunningOperation.IsKnownOperation(tr))
            {
                IEnumerable<IForwardHandler> forwardsHandlers =
                    ServiceGarage.Get().GetForwardServiceFromOtherInstances();

                foreach (IForwardHandler forwardHandler in forwardsHandlers)
                {
                    if (forwardHandler.TryReplicationSetObjectData(tr, repId, data, bCheckDataExists))
                        return;
                }
            }

            DoReplicationSetObjectData(orgId, repId, data, bCheckDataExists, tr,
                user, clientMachine, mReplicationHandler);
        }

        /// <summary>
        /// The ownership check comes first, so call-context values are only read when this instance
        /// will actually store the data.
        /// </summary>
        bool IForwardHandler.TryReplicationSetObjectData(
            Guid tr, RepId repId, DataPacket data, bool bCheckDataExists)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(tr))
                return false;

            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            DoReplicationSetObjectData(orgId, repId, data, bCheckDataExists, tr,
                user, clientMachine,
                mReplicationHandler);

            return true;
        }

        /// <summary>
        /// Every security exception is reported against the requested repId; this method has no
        /// separate ACL branch.
        /// </summary>
        public System.Collections.IList GetReplicationSourcesForObjects(
            uint orgId,
            RepId repId,
            System.Collections.IList objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetReplicationSourcesForObjects(orgId, repId, objIds,
                    trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// No repository is passed in. An ACL failure uses the exception's RepId, and any other
        /// security failure is reported as a server-level one.
        /// </summary>
        public List<RevisionInfo> GetPushedFileRevisions(
            uint orgId,
            Guid tr,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetPushedFileRevisions(orgId, tr, user, clientMachine);
            }
            catch (CmSecurityAclException e)
            {
                OnRepositorySecurityException(orgId, e.RepId, e, user, clientMachine);
                throw;
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Plain delegation. Security failures are reported against repId.
        /// </summary>
        public List<BranchHead> GetBranchesHeads(
            uint orgId,
            RepId repId,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetBranchesHeads(orgId, repId, filter,
                    trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Returns the subset of csGuids that the handler finds; the list is passed through without
        /// changes here.
        /// </summary>
        public List<Guid> GetExistingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetExistingCsets(orgId, repId, csGuids,
                    trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Delegates with the excluded replication source passed through. Security failures are
        /// reported against repId.
        /// </summary>
        public List<BranchCandidates> GetBranchesCandidates(
            uint orgId,
            RepId repId,
            List<Guid> branches,
            Guid excludedReplicationSource,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetBranchesCandidates(orgId, repId, branches,
                    excludedReplicationSource,
                    trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Passes the candidate list to the inner handler for filtering and returns its result.
        /// </summary>
        public List<BranchCandidates> FilterBranchesCandidates(
            uint orgId,
            RepId repId,
            List<BranchCandidates> branchesCandidates,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.FilterBranchesCandidates(orgId, repId,
                    branchesCandidates, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Plain delegation. Security failures are reported against repId.
        /// </summary>
        public SyncNewObjectsInfoResponse GetNewObjectsInfo(
            uint orgId,
            RepId repId,
            SyncNewObjectsInfoRequest request,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetNewObjectsInfo(orgId, repId, request, trId,
                    user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// An ACL failure uses the exception's RepId. Any other security failure is attributed to
        /// the local repository repInfo, not to the remote one.
        /// </summary>
        public ReplicationSyncStatus GetReplicationSyncStatus(
            uint orgId,
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetReplicationSyncStatus(orgId, repInfo, remoteRepInfo,
                    remoteAuth, filter,
                    trId, user, clientMachine);
            }
            catch (CmSecurityAclException e)
            {
                OnRepositorySecurityException(orgId, e.RepId, e, user, clientMachine);
                throw;
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repInfo.Id, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Only a transaction id is available here, so the repository used for reporting has to be
        /// recovered.
        /// </summary>
        public List<PushedFile> GetPushedFiles(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mReplicationHandler.GetPushedFiles(orgId, trId, user, clientMachine);
            }
            catch (CmSecurityAclException e)
            {
                OnSecurityException(orgId, e.RepId, null, e, user, clientMachine);
                throw;
            }
            catch (CmSecurityException e)
            {
                // The replicator daemon is asked which operation trId belongs to. If the operation
                // or its repository info is unknown, RepId.Invalid and a null repository type are
                // reported instead.
                ReplicatorDaemon.OpInfoForTrigger opInfo = ReplicatorDaemon.Get().
                    GetOperationInformationForTrigger(trId, clientMachine);

                OnSecurityException(orgId,
                    opInfo?.BasicInfo.repInfo?.Id ?? RepId.Invalid,
                    opInfo?.BasicInfo.repInfo?.Type,
                    e, user, clientMachine);

                throw;
            }
        }

        /// <summary>
        /// On a multi-instance server with a non-empty server name, the call is sent to every other
        /// instance and their results are not checked. It then always runs locally, including when
        /// server is null or empty.
        /// </summary>
        void IServerReplicationHandler.ContactServer(
            uint orgId,
            string server,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer() &&
                !string.IsNullOrEmpty(server))
            {
                IEnumerable<IForwardHandler> forwardsHandlers =
                    ServiceGarage.Get().GetForwardServiceFromOtherInstances();

                foreach (IForwardHandler forwardHandler in forwardsHandlers)
                {
                    forwardHandler.ContactServer(server);
                }
            }

            DoContactServer(orgId, server, trId, user, clientMachine, mReplicationHandler);
        }

        /// <summary>
        /// Forwarded form of ContactServer. The transaction id, organization, user and machine all
        /// come from the call context of the forwarded call.
        /// </summary>
        void IForwardHandler.ContactServer(string server)
        {
            uint orgId = GetCurrentOrganizationIdFromCallContext();
            Guid trId = CmCallContext.Current.GetCurrentTransaction();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            DoContactServer(orgId, server, trId, user, clientMachine, mReplicationHandler);
        }

        #endregion

        #region IServerInfoHandler Members

        /// <summary>
        /// The info members below have no repository argument, so their security failures are
        /// reported as server-level.
        /// </summary>
        public object GetServerInstanceId(uint orgId, SEID user, string clientMachine)
        {
            try
            {
                return mInfoHandler.GetServerInstanceId(orgId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        public long GetUtcTimestamp(uint orgId, SEID user, string clientMachine)
        {
            try
            {
                return mInfoHandler.GetUtcTimestamp(orgId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        public LicenseData GetLicenseData(uint orgId, SEID user, string clientMachine)
        {
            try
            {
                return mInfoHandler.GetLicenseData(orgId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The cloud check happens before the try. Its NotSupportedException is therefore not a
        /// security exception and is not reported.
        /// </summary>
        public void UpdateLicense(uint orgId, byte[] licenseData, SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsCloud2())
                throw new NotSupportedException("The license cannot be updated in Plastic Cloud");

            try
            {
                mInfoHandler.UpdateLicense(orgId, licenseData, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The packet size is passed to the inner handler unchecked; any limits are up to that
        /// handler.
        /// </summary>
        public DataPacket NetworkBenchmarkDownload(
            uint orgId,
            int packetSizeInMBytes,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mInfoHandler.NetworkBenchmarkDownload(orgId, packetSizeInMBytes, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        public void NetworkBenchmarkUpload(
            uint orgId,
            DataPacket dataPacket,
            SEID user,
            string clientMachine)
        {
            try
            {
                mInfoHandler.NetworkBenchmarkUpload(orgId, dataPacket, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Rejected in the cloud configuration. Otherwise the encryption setting, including the
        /// password, is pushed to every other instance and then applied locally, so all instances
        /// use the same setting for that server.
        /// </summary>
        void IServerInfoHandler.SetServerEncryption(
            uint orgId,
            string server,
            EnumCompressionType encryption,
            string password,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsCloud2())
                throw new NotSupportedException("A remote server encryption cannot be configured in Plastic Cloud.");

            if (ServerConf.Get().IsMultiInstanceServer())
            {
                IEnumerable<IForwardHandler> forwardsHandlers =
                    ServiceGarage.Get().GetForwardServiceFromOtherInstances();

                foreach (IForwardHandler forwardHandler in forwardsHandlers)
                {
                    forwardHandler.SetServerEncryption(server, encryption, password);
                }
            }

            DoSetServerEncryption(orgId, server, encryption, password, user, clientMachine, mInfoHandler);
        }

        /// <summary>
        /// Uses the same pattern as SetServerEncryption: the cloud check, then every other instance
        /// installs the certificate, then the local instance does.
        /// </summary>
        void IServerInfoHandler.InstallServerCertificate(
            uint orgId,
            PlasticCertInfo cert,
            bool addToStore,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsCloud2())
                throw new NotSupportedException("A remote server certificate cannot be configured in Plastic Cloud");

            if (ServerConf.Get().IsMultiInstanceServer())
            {
                IEnumerable<IForwardHandler> forwardsHandlers =
                    ServiceGarage.Get().GetForwardServiceFromOtherInstances();

                foreach (IForwardHandler forwardHandler in forwardsHandlers)
                {
                    forwardHandler.InstallServerCertificate(cert, addToStore);
                }
            }

            DoInstallServerCertificate(orgId, cert, addToStore, user, clientMachine, mInfoHandler);
        }

        /// <summary>
        /// The cloud check is repeated because this entry point can be reached directly through
        /// IForwardHandler, bypassing the checks in the public method.
        /// </summary>
        void IForwardHandler.SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password)
        {
            if (ServerConf.Get().IsCloud2())
                throw new NotSupportedException("A remote server encryption cannot be configured in Plastic Cloud.");

            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            DoSetServerEncryption(orgId, server, encryption, password, user, clientMachine, mInfoHandler);
        }

        /// <summary>
        /// Forwarded certificate install. It repeats the cloud check and takes its context values
        /// from the call context.
        /// </summary>
        void IForwardHandler.InstallServerCertificate(
            PlasticCertInfo cert,
            bool addToStore)
        {
            if (ServerConf.Get().IsCloud2())
                throw new NotSupportedException("A remote server certificate cannot be configured in Plastic Cloud");

            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            DoInstallServerCertificate(orgId, cert, addToStore, user, clientMachine, mInfoHandler);
        }

        /// <summary>
        /// Admin commands are refused in the cloud configuration before anything reaches the inner
        /// handler.
        /// </summary>
        public string ExecuteAdminCommand(uint orgId, string command, SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsCloud2())
                throw new NotSupportedException("Admin commands not available in Plastic Cloud 2");

            try
            {
                return mInfoHandler.ExecuteAdminCommand(orgId, command, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        public WebadminAddress GetWebadminPortAndProtocol(uint orgId, SEID user, string clientMachine)
        {
            try
            {
                return mInfoHandler.GetWebadminPortAndProtocol(orgId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        public string GetCustomClientMessage(uint orgId, SEID user, string clientMachine)
        {
            try
            {
                return mInfoHandler.GetCustomClientMessage(orgId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// In the cloud configuration only triggers that pass IsValidTriggerForCloud2 are accepted.
        /// A security failure has no repository id, so it is reported with RepId.Invalid and the
        /// trigger's repository type, which is null when trigger is null.
        /// </summary>
        public TriggerInfo CreateTrigger(uint orgId, TriggerInfo trigger, Guid trId, SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsCloud2() && !IsValidTriggerForCloud2(trigger))
                throw new NotSupportedException("Plastic Cloud only supports webtriggers for security reasons");

            try
            {
                return mTriggerHandler.CreateTrigger(orgId, trigger, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, trigger?.RepositoryType, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Unlike create and update, deletion has no cloud restriction.
        /// </summary>
        public void DeleteTrigger(uint orgId, TriggerInfo trigger, Guid trId, SEID user, string clientMachine)
        {
            try
            {
                mTriggerHandler.DeleteTrigger(orgId, trigger, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, trigger?.RepositoryType, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Uses the same cloud validation as CreateTrigger, because an update could otherwise turn
        /// an allowed trigger into a disallowed one.
        /// </summary>
        public void UpdateTrigger(uint orgId, TriggerInfo trigger, Guid trId, SEID user, string clientMachine)
        {
            if (ServerConf.Get().IsCloud2() && !IsValidTriggerForCloud2(trigger))
                throw new NotSupportedException("Plastic Cloud only supports webtriggers for security reasons");

            try
            {
                mTriggerHandler.UpdateTrigger(orgId, trigger, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, trigger?.RepositoryType, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Only the numeric id is known here. The catch loads the trigger through the data query
        /// factory to find its repository type for the report, and a null type is used if the
        /// trigger is not found.
        /// </summary>
        public TriggerInfo GetTriggerById(uint orgId, long id, Guid trId, SEID user, string clientMachine)
        {
            try
            {
                return mTriggerHandler.GetTriggerById(orgId, id, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                TriggerInfo ti = Codice.CM.Data.DataQueryFactory.Get().GetTrigger(orgId, id);

                OnSecurityException(orgId, RepId.Invalid, ti?.RepositoryType, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The repository type comes from the caller, so no lookup is needed when reporting a
        /// failure.
        /// </summary>
        public TriggerInfo GetTrigger(
    uint orgId, EnumTriggerType type,
    EnumTriggerEventType subtype,
    int position,
    RepositoryType repositoryType,
    Guid trId,
    SEID user,
    string clientMachine)
        {
            try
            {
                return mTriggerHandler.GetTrigger(
                    orgId, type, subtype, position, repositoryType, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, repositoryType, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Plain delegation with server-level reporting scoped by repositoryType.
        /// </summary>
        public TriggerInfo[] GetTriggerList(
            uint orgId,
            EnumTriggerType type, EnumTriggerEventType subtype,
            RepositoryType repositoryType,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mTriggerHandler.GetTriggerList(
                    orgId, type, subtype, repositoryType, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, repositoryType, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Same as GetTriggerList but without type or subtype filters.
        /// </summary>
        public TriggerInfo[] GetFullTriggerList(
            uint orgId, RepositoryType repositoryType,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                return mTriggerHandler.GetFullTriggerList(
                    orgId, repositoryType, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, repositoryType, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// On a multi-instance server, this instance runs the after-trigger only if triggerTrId is
        /// in its PendingTriggerCache. Otherwise the other instances are tried in turn, stopping at
        /// the first that accepts. If none accepts, the local handler runs anyway.
        /// </summary>
        public void ExecuteAfterTrigger(
            uint orgId,
            Guid triggerTrId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (ServerConf.Get().IsMultiInstanceServer() &&
                !PendingTriggerCache.Get().Contains(triggerTrId))
            {
                IEnumerable<IForwardHandler> forwardsHandlers =
                    ServiceGarage.Get().GetForwardServiceFromOtherInstances();

                foreach (IForwardHandler forwardHandler in forwardsHandlers)
                {
                    if (forwardHandler.TryExecuteAfterTrigger(triggerTrId))
                        return;
                }
            }

            try
            {
                mTriggerHandler.ExecuteAfterTrigger(
                    orgId,
                    triggerTrId,
                    trId,
                    user,
                    clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Returns false when this instance has no pending trigger for triggerTrId. Otherwise it
        /// runs the trigger with the organization, transaction and user taken from the forwarded
        /// call's context, and returns true only if no exception escapes.
        /// </summary>
        bool IForwardHandler.TryExecuteAfterTrigger(Guid triggerTrId)
        {
            if (!PendingTriggerCache.Get().Contains(triggerTrId))
                return false;

            uint orgId = GetCurrentOrganizationIdFromCallContext();
            SEID user = CmCallContext.Current.GetUser();
            string clientMachine = CmCallContext.Current.GetMachineName();

            try
            {
                mTriggerHandler.ExecuteAfterTrigger(
                    GetCurrentOrganizationIdFromCallContext(),
                    triggerTrId,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(orgId, e, user, clientMachine);
                throw;
            }

            return true;
        }

        #endregion

    }
}
