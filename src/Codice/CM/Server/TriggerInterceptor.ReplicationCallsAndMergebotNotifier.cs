/*
 * Static helpers that the interceptor's replication and transaction calls go through: each
 * forwards the call to the next handler and, when a security exception escapes, reports it with
 * whatever repository data is known and then rethrows it unchanged. On a multi-instance server,
 * the transaction id is unregistered from the running-operation registry before committing,
 * rolling back, cancelling or finishing. Replication triggers are hooked into the flow: a
 * before-write step ahead of package imports, an after-read step on the last big-package segment
 * or when a push finishes, and an after-write step once a fetch or import finishes. The nested
 * notifier forwards branch attribute, changeset, code review and rename events to the mergebot
 * trigger service, only for VCS repositories and only when that service is available.
 */
using System;

using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Update;
using Codice.CM.Interfaces;
using Codice.CM.Server.Replication;
using Codice.LogWrapper;
using PlasticPipe.Server;
using Codice.CM.Server.Devops;

namespace Codice.CM.Server
{
    public partial class TriggerInterceptor : BaseInterceptor,
        IServerItemHandler,
        IServerRepositoryHandler,
        IServerBranchHandler,
        IServerMarkerHandler,
        IServerLinkHandler,
        IServerSecurityHandler,
        IServerInfoHandler,
        IServerReplicationHandler,
        IServerAttributeHandler,
        IServerTriggerHandler,
        IServerReviewHandler,
        IServerLockHandler,
        IInternalServerHandler,
        IForwardHandler,
        IServerCloudWorkspaceHandler,
        IServerSubscriptionHandler
    {
        /// <summary>
        /// Commits the transaction through the repository handler; security failures are reported
        /// at server level, with no repository id, before being rethrown so the caller still gets
        /// the original exception.
        /// </summary>
        static void DoRepCommitTransaction(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerRepositoryHandler repHandler)
        {
            try
            {
                // The multi-instance registration is removed before the commit runs, so it is
                // already gone even if the commit itself throws.
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.UnregisterOperation(trId);

                repHandler.RepCommitTransaction(orgId, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnServerSecurityException(orgId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Rolls back the transaction and first discards the pending trigger data kept under this
        /// transaction id, so queued trigger work for an abandoned transaction does not linger; the
        /// commit path shown here does not clean that cache.
        /// </summary>
        static void DoRepRollbackTransaction(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerRepositoryHandler repHandler)
        {
            try
            {
                PendingTriggerCache.Get().CleanPendingTriggerData(trId);

                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.UnregisterOperation(trId);

                repHandler.RepRollbackTransaction(orgId, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnServerSecurityException(orgId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Plain pass-through to the item handler; the only added behaviour is reporting security
        /// failures against the given repository before rethrowing.
        /// </summary>
        static ChangesetInfo DoGetChangesetInfoByNumber(
            uint orgId,
            RepId repId,
            long csno,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler)
        {
            try
            {
                return itemHandler.GetChangesetInfo(orgId, repId, csno, trId, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Imports a replication package, skipping the work when the call is a retry of an import
        /// already launched for this transaction id.
        /// </summary>
        static void DoImportPackage(
            uint orgId,
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timeSpan,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion,
            IServerReplicationHandler replicationHandler,
            PlasticMethodCall methodCall)
        {
            try
            {
                // A retried call whose ImportPackageOperation is already running returns here, so
                // the import, and its before-write trigger, is not started a second time.
                if (IsRetryCallAndOperationAlreadyLaunched(
                        trId, typeof(ImportPackageOperation), nameof(ImportPackageOperation), methodCall))
                    return;

                // The before-write trigger step runs ahead of the import, so it happens before any
                // replicated data is written into the repository.
                ProcessBeforeReplicationWrite(orgId, repId, trId, credentials.User, clientMachine);

                replicationHandler.ImportPackage(
                    orgId,
                    repId,
                    translationMode,
                    translationTable,
                    timeSpan,
                    trId,
                    credentials,
                    clientMachine,
                    clientVersion);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, credentials?.User, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Returns one segment of a big package; the after-read trigger step fires only once per
        /// transfer, when the daemon reports the segment just served is the last one.
        /// </summary>
        static byte[] DoGetBigPackage(
            uint orgId,
            long offset,
            int size,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerReplicationHandler replicationHandler)
        {
            // Declared outside the try so the security catch can reuse operation info that was
            // already fetched instead of looking it up again.
            ReplicatorDaemon.OpInfoForTrigger opInfoForTrigger = null;

            try
            {
                byte[] result = replicationHandler.GetBigPackage(orgId, offset, size, trId, user, clientMachine);

                // A null segment is returned as is, without checking for the last segment or
                // running triggers.
                if (result == null)
                    return null;

                // Intermediate segments go straight back to the caller; only the final segment
                // reaches the trigger step below.
                if (!ReplicatorDaemon.Get().PackageIsLastSegment)
                    return result;

                opInfoForTrigger =
                    ReplicatorDaemon.Get().GetOperationInformationForTrigger(trId, clientMachine);

                ProcessAfterReplicationRead(
                    orgId,
                    opInfoForTrigger,
                    trId,
                    user,
                    clientMachine);
                return result;
            }
            catch (CmSecurityAclException ex)
            {
                // ACL exceptions carry their own repository id, so they are reported with it and
                // with no repository type.
                OnSecurityException(orgId, ex.RepId, null, ex, user, clientMachine);
                throw;
            }
            catch (CmSecurityException ex)
            {
                // If the failure happened before the operation info was loaded, it is looked up
                // now; when none exists the report uses RepId.Invalid and a null repository type.
                if (opInfoForTrigger == null)
                    opInfoForTrigger =
                        ReplicatorDaemon.Get().GetOperationInformationForTrigger(trId, clientMachine);

                OnSecurityException(
                    orgId,
                    opInfoForTrigger?.BasicInfo.repInfo?.Id ?? RepId.Invalid,
                    opInfoForTrigger?.BasicInfo.repInfo?.Type,
                    ex,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Receives one segment of a big package; no trigger step runs on this path, and operation
        /// info is looked up only when a security failure has to be reported.
        /// </summary>
        static void DoSendBigPackage(
            uint orgId,
            long offset,
            byte[] data,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerReplicationHandler replicationHandler)
        {
            try
            {
                replicationHandler.SendBigPackage(orgId, offset, data, trId, user, clientMachine);
            }
            catch (CmSecurityAclException ex)
            {
                OnSecurityException(orgId, ex.RepId, null, ex, user, clientMachine);
                throw;
            }
            catch (CmSecurityException ex)
            {
                ReplicatorDaemon.OpInfoForTrigger opInfoForTrigger =
                    ReplicatorDaemon.Get().GetOperationInformationForTrigger(trId, clientMachine);

                OnSecurityException(
                    orgId,
                    opInfoForTrigger?.BasicInfo.repInfo?.Id ?? RepId.Invalid,
                    opInfoForTrigger?.BasicInfo.repInfo?.Type,
                    ex,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Pass-through for writing object data during replication, reporting security failures
        /// against the given repository.
        /// </summary>
        static void DoReplicationSetObjectData(
            uint orgId,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists,
            Guid tr,
            SEID user,
            string clientMachine,
            IServerReplicationHandler replicationHandler)
        {
            try
            {
                replicationHandler.ReplicationSetObjectData(orgId, repId, data, bCheckDataExists, tr, user, clientMachine);
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(orgId, repId, ex, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Returns the replication status; like the other replication wrappers, the repository for
        /// a security report comes from the exception for ACL failures and otherwise from the
        /// daemon's operation info for the transaction.
        /// </summary>
        static ReplicationStatus DoGetStatus(
            uint orgId,
            ReplicationStatus.RequestSource source,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerReplicationHandler replicationHandler)
        {
            try
            {
                return replicationHandler.GetStatus(orgId, source, trId, user, clientMachine);
            }
            catch (CmSecurityAclException ex)
            {
                OnSecurityException(orgId, ex.RepId, null, ex, user, clientMachine);
                throw;
            }
            catch (CmSecurityException ex)
            {
                ReplicatorDaemon.OpInfoForTrigger opInfoForTrigger =
                    ReplicatorDaemon.Get().GetOperationInformationForTrigger(trId, clientMachine);

                OnSecurityException(
                    orgId,
                    opInfoForTrigger?.BasicInfo.repInfo?.Id ?? RepId.Invalid,
                    opInfoForTrigger?.BasicInfo.repInfo?.Type,
                    ex,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Cancels a replication operation; unlike commit and rollback it uses
        /// UnregisterMainOrSubOperation, so the id is released whether it names a main operation or
        /// a sub-operation.
        /// </summary>
        static void DoCancel(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerReplicationHandler replicationHandler)
        {
            try
            {
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.UnregisterMainOrSubOperation(trId);

                replicationHandler.Cancel(orgId, trId, user, clientMachine);
            }
            catch (CmSecurityAclException ex)
            {
                OnSecurityException(orgId, ex.RepId, null, ex, user, clientMachine);
                throw;
            }
            catch (CmSecurityException ex)
            {
                ReplicatorDaemon.OpInfoForTrigger opInfoForTrigger =
                    ReplicatorDaemon.Get().GetOperationInformationForTrigger(trId, clientMachine);

                OnSecurityException(
                    orgId,
                    opInfoForTrigger?.BasicInfo.repInfo?.Id ?? RepId.Invalid,
                    opInfoForTrigger?.BasicInfo.repInfo?.Type,
                    ex,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Finishes a replication operation and runs the after-read or after-write trigger step
        /// that matches the operation type recorded by the daemon.
        /// </summary>
        static void DoFinish(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerReplicationHandler replicationHandler)
        {
            // Kept outside the try so the catch can take the repository id from it when it was
            // loaded before the failure.
            ReplicatorDaemon.OpInfoForTrigger opInfoForTrigger = null;

            try
            {
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.UnregisterMainOrSubOperation(trId);

                opInfoForTrigger =
                    ReplicatorDaemon.Get().GetOperationInformationForTrigger(trId, clientMachine);

                if (opInfoForTrigger == null &&
                    PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out PlasticMethodCall currentCall) &&
                    currentCall.IsMethodRetry)
                {
                    // The method was executed before, but the response could not be sent back.
                    // This happens with retry calls, where the operation finished, but the client didn't get the response.
                    // We shouldn't throw an error here because it would end up with the operation marked as failed in the client.
                    return;
                }

                // No operation info and not a retry: the finish is still forwarded, but no trigger
                // step runs.
                if (opInfoForTrigger == null)
                {
                    replicationHandler.Finish(orgId, trId, user, clientMachine);
                    return;
                }

                // For a push the after-read step runs before Finish; if it throws, Finish is not
                // called.
                if (opInfoForTrigger.Type == typeof(RemotePushOperation))
                {
                    ProcessAfterReplicationRead(
                        orgId,
                        opInfoForTrigger,
                        trId,
                        user,
                        clientMachine);
                }

                replicationHandler.Finish(orgId, trId, user, clientMachine);

                // For a fetch or an import the after-write step runs only after Finish returned
                // without throwing; other operation types get no trigger step here.
                if (opInfoForTrigger.Type == typeof(RemoteFetchOperation) ||
                    opInfoForTrigger.Type == typeof(ImportPackageOperation))
                {
                    ProcessAfterReplicationWrite(
                        orgId, opInfoForTrigger.Type, opInfoForTrigger.BasicInfo, trId, user, clientMachine);
                }
            }
            catch (CmSecurityAclException ex)
            {
                // Finish reports security failures as repository exceptions, without a repository
                // type, unlike the other replication wrappers.
                OnRepositorySecurityException(orgId, ex.RepId, ex, user, clientMachine);
                throw;
            }
            catch (CmSecurityException ex)
            {
                OnRepositorySecurityException(
                    orgId,
                    opInfoForTrigger?.BasicInfo.repInfo?.Id ?? RepId.Invalid,
                    ex,
                    user,
                    clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Logger named "Trigger"; the notifier below uses it to warn when a code review event
        /// cannot be sent.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Trigger");

        /// <summary>
        /// Outside a Cloud2 server any name is accepted; on Cloud2 the result is whatever
        /// RepositoryInfo.IsDeleted returns for the name, so a name is only accepted there when
        /// that check is true.
        /// </summary>
        static bool CanAddRepository(string repositoryName)
        {
            if (!ServerConf.Get().IsCloud2())
                return true;

            return RepositoryInfo.IsDeleted(repositoryName);
        }

        /// <summary>
        /// Maps the organization name carried by the current call context to its numeric id, using
        /// the configured organizations.
        /// </summary>
        static uint GetCurrentOrganizationIdFromCallContext()
        {
            return Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), CmCallContext.Current.GetOrganization());
        }

        /// <summary>
        /// ObjectInRepInfo is tested first, then RepositoryInfo itself; any other object type, or
        /// null, gives RepId.Invalid.
        /// </summary>
        static RepId GetRepIdFromObjectInfo(ObjectInfo obj)
        {
            ObjectInRepInfo objInRepInfo = obj as ObjectInRepInfo;
            if (objInRepInfo != null)
                return objInRepInfo.RepId;

            RepositoryInfo repInfo = obj as RepositoryInfo;
            if (repInfo != null)
                return repInfo.Id;

            return RepId.Invalid;
        }

        /// <summary>
        /// Only trigger objects carry a repository type here; every other object, and null, yields
        /// null.
        /// </summary>
        static RepositoryType? GetRepositoryTypeFromTriggerInfo(ObjectInfo obj)
        {
            TriggerInfo triggerInfo = obj as TriggerInfo;
            if (triggerInfo != null)
                return triggerInfo.RepositoryType;

            return null;
        }

        /// <summary>
        /// Each notification returns silently when no mergebot trigger service is available, when
        /// the service says it does not need that event for the organization, where such a check
        /// exists, or when the repository is not VCS.
        /// </summary>
        static class MergebotTriggerNotifier
        {
            /// <summary>
            /// Sends one event per branch; objectIds and attributeValues are read as parallel
            /// arrays, and the resolved branch at index i is paired with attributeValues[i]. For
            /// example, with objectIds {10, 11} and values {"a", "b"}, if only object 10 resolves
            /// to a branch, a single event for it with value "a" is sent.
            /// </summary>
            internal static void NotifyBranchAttributeChanged(
                uint orgId,
                RepId repId,
                long attributeId,
                long[] objectIds,
                string[] attributeValues,
                Guid trId,
                SEID user,
                string clientMachine)
            {
                IMergebotTriggerService mergebotService = ServiceGarage.Get().GetMergebotTriggerService();
                if (mergebotService == null)
                    return;

                if (!mergebotService.NeedNotifyBranchAttributeChanged(orgId))
                    return;

                // Repository info is loaded only after the cheaper service checks pass, since it
                // is needed both for the VCS test and for the repository name sent out.
                RepositoryInfo repInfo = TriggerInterceptor.DoGetRepositoryInfo(
                    orgId, repId, user, clientMachine);

                if (!NeedsNotification(repInfo))
                    return;

                string attributeName = TriggerInterceptor.GetAttributeName(
                    orgId, repId, attributeId, trId, user, clientMachine);

                TriggerInterceptor.BranchNotificationFields[] fullBranchNames =
                    TriggerInterceptor.GetFullBranchNames(
                        orgId, repId, objectIds, trId, user, clientMachine);

                for (int i = 0; i < fullBranchNames.Length; i++)
                {
                    // Entries that did not resolve to a branch come back as null and are skipped
                    // without shifting the pairing with attribute values.
                    if (fullBranchNames[i] == null)
                        continue;

                    // The branch id is narrowed to int for the service call.
                    ServiceGarage.Get().GetMergebotTriggerService().NotifyBranchAttributeChanged(
                        orgId,
                        repInfo.Name,
                        (int)fullBranchNames[i].Id,
                        fullBranchNames[i].FullName,
                        attributeName,
                        attributeValues[i],
                        fullBranchNames[i].Owner,
                        fullBranchNames[i].Comment);
                }
            }

            /// <summary>
            /// Unlike the other notifications there is no per-organization need check; any VCS
            /// repository with the service present gets the branch's full name sent.
            /// </summary>
            internal static void NotifyNewChangesets(
                uint orgId,
                RepId repId,
                long brId,
                Guid trId,
                SEID user,
                string clientMachine)
            {
                IMergebotTriggerService mergebotService = ServiceGarage.Get().GetMergebotTriggerService();
                if (mergebotService == null)
                    return;

                RepositoryInfo repInfo = TriggerInterceptor.DoGetRepositoryInfo(
                    orgId, repId, user, clientMachine);

                if (!NeedsNotification(repInfo))
                    return;

                mergebotService.NotifyNewChangesets(
                    orgId,
                    repInfo.Name,
                    TriggerInterceptor.GetFullBranchName(orgId, repId, brId, trId, user, clientMachine));
            }

            /// <summary>
            /// The target type is tested first, so reviews on anything other than a branch are
            /// dropped before any service or repository lookup.
            /// </summary>
            internal static void NotifyCodeReviewChangedFromReviewInfo(
                uint orgId,
                RepId repId,
                long reviewId,
                long targetId,
                ObjectType targetType,
                string title,
                int statusId,
                Guid trId,
                SEID user,
                string clientMachine)
            {
                if (targetType != ObjectType.Branch)
                    return;

                IMergebotTriggerService mergebotService = ServiceGarage.Get().GetMergebotTriggerService();
                if (mergebotService == null)
                    return;

                if (!mergebotService.NeedNotifyCodeReviewChanged(orgId))
                    return;

                RepositoryInfo repInfo = TriggerInterceptor.DoGetRepositoryInfo(
                    orgId, repId, user, clientMachine);

                if (!NeedsNotification(repInfo))
                    return;

                NotifyCodeReviewChanged(
                    orgId, repInfo, reviewId, targetId, title, statusId,
                    mergebotService, trId, user, clientMachine);
            }

            /// <summary>
            /// Same gating as the overload above, but the review must be loaded from the data layer
            /// to learn its target, title and status; that query runs only after the service and
            /// VCS checks pass.
            /// </summary>
            internal static void NotifyCodeReviewChangedFromReviewId(
                uint orgId,
                RepId repId,
                long reviewId,
                Guid trId,
                SEID user,
                string clientMachine)
            {
                IMergebotTriggerService mergebotService = ServiceGarage.Get().GetMergebotTriggerService();

                if (mergebotService == null)
                    return;

                if (!mergebotService.NeedNotifyCodeReviewChanged(orgId))
                    return;

                RepositoryInfo repInfo = TriggerInterceptor.DoGetRepositoryInfo(
                    orgId, repId, user, clientMachine);

                if (!NeedsNotification(repInfo))
                    return;

                ReviewInfo reviewInfo = Codice.CM.Data.DataQueryFactory.Get().GetReviewInfo(orgId, repId, reviewId);
                if (reviewInfo.TargetType != ObjectType.Branch)
                    return;

                NotifyCodeReviewChanged(
                    orgId, repInfo, reviewId, reviewInfo.TargetId, reviewInfo.Title, reviewInfo.StatusId,
                    mergebotService, trId, user, clientMachine);
            }

            /// <summary>
            /// The current name is taken from repInfo and sent alongside the new name, so this must
            /// be called with the repository info from before the rename.
            /// </summary>
            internal static void NotifyRepositoryRenamed(uint orgId, RepositoryInfo repInfo, string newName)
            {
                var mergebotService = ServiceGarage.Get().GetMergebotTriggerService();
                if (mergebotService == null)
                    return;

                if (!NeedsNotification(repInfo))
                    return;

                mergebotService.NotifyRepositoryRenamed(orgId, repInfo.Name, newName);
            }

            /// <summary>
            /// Only repositories of type VCS produce mergebot events; every other repository type
            /// is ignored.
            /// </summary>
            static bool NeedsNotification(RepositoryInfo repInfo)
            {
                return repInfo.Type == RepositoryType.VCS;
            }

            /// <summary>
            /// Resolves the review's target branch and sends its id, full name, owner and comment
            /// together with the review id, title and status.
            /// </summary>
            static void NotifyCodeReviewChanged(
                uint orgId,
                RepositoryInfo repInfo,
                long reviewId,
                long targetBranchId,
                string title,
                int statusId,
                IMergebotTriggerService mergebotService,
                Guid trId,
                SEID user,
                string clientMachine)
            {
                TriggerInterceptor.BranchNotificationFields[] fullBranchNames =
                    TriggerInterceptor.GetFullBranchNames(
                        orgId, repInfo.Id, new long[] { targetBranchId }, trId, user, clientMachine);

                // Exactly one branch is expected for the single id asked for; a null or
                // differently sized result is logged as a warning and the event is dropped rather
                // than thrown.
                if (fullBranchNames == null || fullBranchNames.Length != 1)
                {
                    mLog.WarnFormat(
                        "Unable to find a valid branch for code review [{0}] on rep [{1} ({2})]." +
                        "No code review event will be sent to the web socket trigger service.",
                        title,
                        repInfo.Name,
                        repInfo.Id.ToString());
                    return;
                }

                // Both the branch id and the review id are narrowed to int for the service call.
                mergebotService.NotifyCodeReviewStatusChanged(
                    orgId,
                    repInfo.Name,
                    (int)fullBranchNames[0].Id,
                    fullBranchNames[0].FullName,
                    fullBranchNames[0].Owner,
                    fullBranchNames[0].Comment,
                    (int)reviewId,
                    title,
                    statusId);
            }
        }

        /// <summary>
        /// Read-only holder for the branch fields sent in mergebot notifications, set once in the
        /// constructor; arrays of it come from GetFullBranchNames, where a null entry means the id
        /// did not resolve to a branch.
        /// </summary>
        class BranchNotificationFields
        {
            internal readonly long Id;
            internal readonly string FullName;
            internal readonly string Owner;
            internal readonly string Comment;

            internal BranchNotificationFields(long id, string fullName, string owner, string comment)
            {
                Id = id;
                FullName = fullName;
                Owner = owner;
                Comment = comment;
            }
        }
    }
}
