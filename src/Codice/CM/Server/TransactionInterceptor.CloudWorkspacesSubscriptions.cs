/*
 * Wraps the cloud workspace, connection, publish/pull and subscription calls so that each one runs
 * inside a transaction. A call opens it with OnInit or OnInitRepId. Calls that modify workspaces,
 * connections or subscriptions then ask CheckReadonlyModes whether to abort. Next the work is
 * delegated to mCloudWorkspaceHandler or mSubscriptionHandler, and the call finishes with
 * OnSuccess, or with OnError, whose returned exception is thrown. Calls without a caller-supplied
 * transaction pass Constants.IMPLICIT_TRANSACTION and keep the Guid the init call returns, while
 * calls that take trId reuse it. Static helpers resolve repository ids from transaction ids, label
 * the thread's call log and build the names given to the read-only check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;
using Codice.CM.Interfaces;
using Codice.CM.Server.Lock;
using Codice.LogWrapper;
using Codice.Utils;

using Newtonsoft.Json;

using PlasticPipe.Server;

namespace Codice.CM.Server
{
    public partial class TransactionInterceptor : BaseInterceptor, IServerItemHandler, IServerRepositoryHandler,
        IServerBranchHandler, IServerMarkerHandler, IServerLinkHandler, IServerSecurityHandler,
        IServerInfoHandler, IServerReplicationHandler, IServerAttributeHandler, IServerTriggerHandler,
        IServerReviewHandler, IServerLockHandler, IServerCloudWorkspaceHandler, IServerSubscriptionHandler, IInitServices
    {
        private static readonly ILog mOperationsLog = LogManager.GetLogger("Operations");
        /// <summary>
        /// Shared by the ConcurrentTimer fields below, so their timings are written to the
        /// "Performance" logger.
        /// </summary>
        private static readonly ILog mPerformanceLog = LogManager.GetLogger("Performance");

        /// <summary>
        /// Maps a transaction id, seen from a given client machine, to the repository it belongs
        /// to; GetRepIdFromTransactionId delegates to the registered implementation.
        /// </summary>
        public interface ITransactionIdToRepIdResolver
        {
            RepId Resolve(Guid trId, string clientMachine);
        }

        /// <summary>
        /// Runs the benchmark upload through mInfoHandler inside an implicit transaction; it does
        /// no read-only check, so it is not blocked when write operations are being aborted.
        /// </summary>
        public void NetworkBenchmarkUpload(
            uint orgId,
            DataPacket dataPacket,
            SEID user,
            string clientMachine)
        {
            // With IMPLICIT_TRANSACTION the real transaction id comes back from OnInit, and that
            // returned id, not the constant, must be passed to OnSuccess and OnError.
            Guid id = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                mInfoHandler.NetworkBenchmarkUpload(
                    orgId, dataPacket, user,
                    clientMachine);

                OnSuccess(id);
            }
            catch (Exception ex)
            {
                // OnError receives the transaction id so it can close the transaction, and it may
                // return a different exception than the one caught, which is why ex is reassigned
                // before throwing.
                ex = OnError(ex, id);
                throw ex;
            }
        }

        #region Cloud Workspaces

        /// <summary>
        /// Creates a workspace under a caller-supplied transaction: trId is passed to OnInit, to
        /// the handler and to OnSuccess/OnError, so the caller's transaction stays the one being
        /// finished here.
        /// </summary>
        RepId IServerCloudWorkspaceHandler.CreateWorkspace(
            uint orgId,
            string name,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The Guid returned by OnInit is ignored because the caller's trId already identifies
            // the transaction.
            OnInit(orgId, trId);

            try
            {
                // The backup-name delegate is not evaluated here; it runs only if the check
                // invokes it, and for RepId.Invalid it yields "repositories" without any
                // repository lookup.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                // Runs only after the read-only check returned without throwing; a throw from the
                // check goes through OnError like any handler failure.
                RepId result = mCloudWorkspaceHandler.CreateWorkspace(
                    orgId, name, author, trId,
                    user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes a workspace in an implicit transaction, with the same read-only check as
        /// creation; repId reaches only the handler, while the check is scoped with RepId.Invalid.
        /// </summary>
        void IServerCloudWorkspaceHandler.DeleteWorkspace(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                mCloudWorkspaceHandler.DeleteWorkspace(orgId, repId, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Read-only listing: it skips the read-only check and forwards offset and count unchanged,
        /// leaving any paging limits to the handler.
        /// </summary>
        CloudWorkspaceList IServerCloudWorkspaceHandler.ListWorkspaces(
            uint orgId, ListCloudWorkspacesOptions options, int offset, int count, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CloudWorkspaceList result = mCloudWorkspaceHandler.ListWorkspaces(
                    orgId, options, offset, count, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Shares items of a workspace with the given users inside the caller's transaction, after
        /// the read-only check; the check's name delegate uses callingUser, the caller's identity,
        /// not the users being granted access.
        /// </summary>
        void IServerCloudWorkspaceHandler.ShareWorkspace(
            uint orgId,
            RepId repId,
            string name,
            List<SEID> users,
            List<long> sharedItemIds,
            Guid trId,
            SEID callingUser,
            string clientMachine)
        {
            OnInit(orgId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, callingUser, clientMachine, mRepHandler));

                mCloudWorkspaceHandler.ShareWorkspace(
                    orgId, repId, name, users, sharedItemIds, trId,
                    callingUser, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Mirror of ShareWorkspace that removes shares for the listed users and item ids, under
        /// the caller's transaction and the same read-only check.
        /// </summary>
        void IServerCloudWorkspaceHandler.DeleteWorkspaceShare(
            uint orgId,
            RepId repId,
            List<SEID> users,
            List<long> sharedItemIds,
            Guid trId,
            SEID callingUser,
            string clientMachine)
        {
            OnInit(orgId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, callingUser, clientMachine, mRepHandler));

                mCloudWorkspaceHandler.DeleteWorkspaceShare(
                    orgId, repId, users, sharedItemIds, trId,
                    callingUser, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Read-only query for every share visible to the calling user; it opens an implicit
        /// transaction but performs no read-only check.
        /// </summary>
        List<WorkspaceShareInfo> IServerCloudWorkspaceHandler.GetWorkspaceSharesForCallingUser(
            uint orgId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                List<WorkspaceShareInfo> result = mCloudWorkspaceHandler.GetWorkspaceSharesForCallingUser(
                    orgId, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Read-only query for the calling user's share on one repository; any failure in the
        /// handler, including a missing share, surfaces through OnError.
        /// </summary>
        WorkspaceShareInfo IServerCloudWorkspaceHandler.GetWorkspaceShareForCallingUser(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            Guid trId = OnInit(orgId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                WorkspaceShareInfo result = mCloudWorkspaceHandler.GetWorkspaceShareForCallingUser(
                    orgId, repId, user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Creates a connection inside the caller's transaction; OnInitRepId ties the transaction
        /// to repId, and the Guid returned by the handler is handed back as the result.
        /// </summary>
        Guid IServerCloudWorkspaceHandler.CreateUvcsConnection(
            uint orgId,
            RepId repId,
            string name,
            string path,
            string targetServer,
            RepId targetRepId,
            int targetId,
            UvcsConnectionTargetType targetType,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // As with OnInit, the id returned here is ignored in favour of the caller's trId.
            OnInitRepId(orgId, repId, trId);

            try
            {
                // Even though repId is known here, the check is scoped to RepId.Invalid, as in
                // every cloud workspace write in this file.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                Guid result = mCloudWorkspaceHandler.CreateUvcsConnection(
                    orgId, repId, name, path, targetServer, targetRepId, targetId, targetType, author, trId,
                    user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Removes the connection identified by id within repId inside an implicit transaction
        /// bound to that repository.
        /// </summary>
        void IServerCloudWorkspaceHandler.DeleteUvcsConnection(
            uint orgId,
            RepId repId,
            Guid id,
            SEID user,
            string clientMachine)
        {
            // OnInitRepId returns the implicit transaction id, which is then used for the
            // read-only check, OnSuccess and OnError.
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                mCloudWorkspaceHandler.DeleteUvcsConnection(orgId, repId, id, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Changes a connection's name and path in an implicit transaction; the connection id and
        /// repId are passed through unchanged.
        /// </summary>
        void IServerCloudWorkspaceHandler.UpdateUvcsConnectionLocation(
            uint orgId,
            RepId repId,
            Guid id,
            string name,
            string path,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                mCloudWorkspaceHandler.UpdateUvcsConnectionLocation(orgId, repId, id, name, path,
                    user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Read-only listing of the connections of repId; it opens a repository-bound implicit
        /// transaction and skips the read-only check.
        /// </summary>
        List<UvcsConnectionInfo> IServerCloudWorkspaceHandler.GetUvcsConnections(
            uint orgId, RepId repId,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                List<UvcsConnectionInfo> result = mCloudWorkspaceHandler.GetUvcsConnections(
                    orgId, repId,
                    user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Read-only fetch of one connection's metadata, looked up by repId and connectionId.
        /// </summary>
        UvcsConnectionMetadata IServerCloudWorkspaceHandler.GetUvcsConnectionMetadata(
            uint orgId, RepId repId, Guid connectionId,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                UvcsConnectionMetadata result = mCloudWorkspaceHandler.GetUvcsConnectionMetadata(
                    orgId, repId, connectionId,
                    user, clientMachine);

                OnSuccess(trId);

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Writes metadata for a connection inside the caller's transaction and returns the
        /// handler's integer result unchanged.
        /// </summary>
        int IServerCloudWorkspaceHandler.UpdateUvcsConnectionMetadata(
            uint orgId,
            RepId repId,
            Guid connectionId,
            UvcsConnectionMetadata metadata,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            OnInitRepId(orgId, repId, trId);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                int result = mCloudWorkspaceHandler.UpdateUvcsConnectionMetadata(
                    orgId, repId, connectionId,
                    metadata, trId,
                    user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Creates a Git connection in an implicit transaction; gitToken and gitTokenUser are
        /// passed to the handler as given and are never logged or stored here.
        /// </summary>
        void IServerCloudWorkspaceHandler.CreateGitConnection(
            uint orgId,
            RepId repId,
            string gitServerUrl,
            string gitBranchName,
            string gitToken,
            string gitTokenUser,
            Guid gitAccessId,
            SEID author,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                mCloudWorkspaceHandler.CreateGitConnection(
                    orgId, repId, gitServerUrl, gitBranchName, gitToken,
                    gitTokenUser, gitAccessId, author, user, clientMachine);

                OnSuccess(trId);
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Publishes Git changes with cancellation support; the token goes to the handler, and a
        /// cancellation is handled apart from other failures.
        /// </summary>
        PublishResult IServerCloudWorkspaceHandler.PublishGitChanges(
            uint orgId,
            RepId repId,
            string gitToken,
            string gitTokenUser,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                PublishResult result = mCloudWorkspaceHandler.PublishGitChanges(
                    orgId, repId, gitToken,
                    gitTokenUser, comment, bPublishOnSubbranch, subbranchName,
                    user, clientMachine, ct);

                OnSuccess(trId);

                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                TransactionManager.Get().Implicit.Rollback(trId);
                throw;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Same flow as PublishGitChanges without Git credentials: a read-only check, delegation
        /// with ct, and a rollback on cancellation.
        /// </summary>
        PublishResult IServerCloudWorkspaceHandler.PublishUvcsChanges(
            uint orgId,
            RepId repId,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                PublishResult result = mCloudWorkspaceHandler.PublishUvcsChanges(
                    orgId, repId, comment, bPublishOnSubbranch, subbranchName,
                    user, clientMachine, ct);

                OnSuccess(trId);

                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                TransactionManager.Get().Implicit.Rollback(trId);
                throw;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Pulls Git changes with the given merge resolution, or discards the pending publish when
        /// bDiscardPendingPublish is set; the cancellation handling matches the publish methods.
        /// </summary>
        PullResult IServerCloudWorkspaceHandler.PullGitChanges(
            uint orgId,
            RepId repId,
            string gitToken,
            string gitTokenUser,
            WorkbenchMergeResolution resolution,
            bool bDiscardPendingPublish,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                PullResult result = mCloudWorkspaceHandler.PullGitChanges(
                    orgId, repId, gitToken, gitTokenUser, resolution, bDiscardPendingPublish,
                    user, clientMachine, ct);

                OnSuccess(trId);

                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                TransactionManager.Get().Implicit.Rollback(trId);
                throw;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Uvcs counterpart of PullGitChanges; it passes the resolution and bDiscardPendingPublish,
        /// with no credentials, and rolls back on cancellation.
        /// </summary>
        PullResult IServerCloudWorkspaceHandler.PullUvcsChanges(
            uint orgId,
            RepId repId,
            WorkbenchMergeResolution resolution,
            bool bDiscardPendingPublish,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);

            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, RepId.Invalid, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                PullResult result = mCloudWorkspaceHandler.PullUvcsChanges(
                    orgId, repId, resolution, bDiscardPendingPublish,
                    user, clientMachine, ct);

                OnSuccess(trId);

                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                TransactionManager.Get().Implicit.Rollback(trId);
                throw;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }
        #endregion

        #region Subscriptions

        /// <summary>
        /// Creates a repository subscription of the given type in an implicit transaction bound to
        /// repId.
        /// </summary>
        SubscriptionInfo IServerSubscriptionHandler.CreateSubscription(
            uint orgId,
            RepId repId,
            SubscriptionType type,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                // Unlike the cloud workspace methods, subscription writes pass the real repId to
                // the read-only check, so the name delegate can resolve the repository's name
                // through mRepHandler.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                SubscriptionInfo result = mSubscriptionHandler.CreateSubscription(orgId, repId, type, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Read-only subscription lookup: it opens a repository-bound implicit transaction and
        /// skips the read-only check.
        /// </summary>
        SubscriptionInfo IServerSubscriptionHandler.GetSubscription(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                SubscriptionInfo result = mSubscriptionHandler.GetSubscription(orgId, repId, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Changes the subscription type for repId after a read-only check scoped to that
        /// repository.
        /// </summary>
        SubscriptionInfo IServerSubscriptionHandler.UpdateSubscription(
            uint orgId,
            RepId repId,
            SubscriptionType type,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                SubscriptionInfo result = mSubscriptionHandler.UpdateSubscription(orgId, repId, type, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Read-only fetch of one subscription for the object identified by objectType and
        /// objectId.
        /// </summary>
        ObjectSubscriptionInfo IServerSubscriptionHandler.GetObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                ObjectSubscriptionInfo result = mSubscriptionHandler.GetObjectSubscription(orgId, repId, objectType, objectId, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Read-only fetch of all subscriptions attached to one object; the list comes straight
        /// from the handler.
        /// </summary>
        List<ObjectSubscriptionInfo> IServerSubscriptionHandler.GetObjectSubscriptions(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                List<ObjectSubscriptionInfo> result = mSubscriptionHandler.GetObjectSubscriptions(orgId, repId, objectType, objectId, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Creates a subscription on one object with a reason, after a repository-scoped read-only
        /// check.
        /// </summary>
        ObjectSubscriptionInfo IServerSubscriptionHandler.CreateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                ObjectSubscriptionInfo result = mSubscriptionHandler.CreateObjectSubscription(orgId,
                    repId, objectType, objectId, reason, user, clientMachine);

                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }

        /// <summary>
        /// Changes the reason of an existing object subscription after a repository-scoped
        /// read-only check.
        /// </summary>
        ObjectSubscriptionInfo IServerSubscriptionHandler.UpdateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user,
            string clientMachine)
        {
            Guid trId = OnInitRepId(orgId, repId, Constants.IMPLICIT_TRANSACTION);
            try
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(orgId, repId, trId,
                    CallLog.GetMethodCallRegisteredOnCurrentThread(),
                    (repo) => GetBackupDatabaseName(orgId, repo, user, clientMachine, mRepHandler));

                ObjectSubscriptionInfo result = mSubscriptionHandler.UpdateObjectSubscription(orgId, repId, objectType, objectId, reason, user, clientMachine);
                OnSuccess(trId);
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex, trId);
                throw ex;
            }
        }
        #endregion

        #region legacy IDL operations

        /// <summary>
        /// Per-instance timers tagged with an operation name, so each interceptor instance keeps
        /// its own measurements in the performance log.
        /// </summary>
        private ConcurrentTimer mTryCheckInTimer = new ConcurrentTimer(
            "TryCheckIn", mPerformanceLog);

        private ConcurrentTimer mSetObjectData = new ConcurrentTimer(
            "SetObjectData", mPerformanceLog);

        private ConcurrentTimer mGetObjectDataTimer = new ConcurrentTimer(
            "GetObjectData", mPerformanceLog);

        #endregion

        /// <summary>
        /// Returns RepId.Invalid while no resolver has been registered; otherwise the result is
        /// whatever the resolver returns for this transaction and client machine.
        /// </summary>
        RepId GetRepIdFromTransactionId(Guid trId, string clientMachine)
        {
            if (mTransactionResolver == null)
                return RepId.Invalid;

            return mTransactionResolver.Resolve(trId, clientMachine);
        }

        /// <summary>
        /// Stores the resolver in static state, so it applies to every interceptor in the process;
        /// a later call replaces the earlier resolver, and passing null brings back the
        /// RepId.Invalid fallback.
        /// </summary>
        public static void RegisterTransactionResolver(
            ITransactionIdToRepIdResolver resolver)
        {
            mTransactionResolver = resolver;
        }

        /// <summary>
        /// Adds the user and the organization to the call record of the current thread, if one
        /// exists.
        /// </summary>
        static void SetCallerInfoOnCallLog(uint orgId, SEID user)
        {
            PlasticMethodCall methodCallInfo;

            // Threads with no registered method call are left alone rather than treated as an
            // error.
            if (!CallLog.TryGetMethodCallRegisteredOnCurrentThread(out methodCallInfo))
                return;

            methodCallInfo.SetCurrentUserFromSeid(user);
            // The organization name is looked up through the configured organizations provider,
            // and the numeric orgId is stored with it.
            methodCallInfo.SetOrganization(
                Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), orgId), orgId);
        }

        /// <summary>
        /// Builds the database name given to the read-only check. RepId.Invalid gives
        /// "repositories", a null handler gives repId.ToString(), and otherwise the repository's
        /// name is used. For example, if GetRepositoryInfo throws or returns null, the result falls
        /// back to repId.ToString().
        /// </summary>
        static string GetBackupDatabaseName(
            uint orgId, RepId repId, SEID user, string clientMachine, IServerRepositoryHandler repositoryHandler)
        {
            // Server-wide operations use RepId.Invalid, so no repository lookup is attempted for
            // them.
            if (repId.Equals(RepId.Invalid))
                return "repositories";

            if (repositoryHandler == null)
                return repId.ToString();

            try
            {
                RepositoryInfo repInfo = repositoryHandler.GetRepositoryInfo(
                    orgId, repId, user, clientMachine);

                return repInfo == null ? repId.ToString() : repInfo.Name;
            }
            catch
            {
                return repId.ToString();
            }
        }

        /// <summary>
        /// Turns an organization id into a display name. Id 0 gives an empty string, and an id the
        /// provider does not know, or any id when no provider is configured, gives its decimal
        /// text. For example, orgId 42 with no provider yields "42".
        /// </summary>
        static string GetOrganizationName(uint orgId)
        {
            if (orgId == 0)
                return string.Empty;

            IGetOrganizationName getOrgNameHandler = Organizations.GetIfConfigured();

            string orgName;

            // A provider that is configured but fails the lookup falls through to the numeric
            // text, the same as having no provider at all.
            if (getOrgNameHandler != null &&
                getOrgNameHandler.TryGetOrganizationName(orgId, out orgName))
                return orgName;

            return orgId.ToString();
        }
    }
}
