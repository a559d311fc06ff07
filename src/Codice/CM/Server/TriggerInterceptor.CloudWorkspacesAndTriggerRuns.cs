/*
 * Wraps the cloud workspace, workbench Git and Uvcs connection, and subscription operations so
 * that a CmSecurityException from the wrapped handler first runs security triggers and then is
 * rethrown unchanged. Workspace and workbench operations also check server configuration or the
 * repository's type before delegating to mCloudWorkspaceHandler. Subscription operations delegate
 * to mSubscriptionHandler with no such gate. The static helpers run replication and checkin
 * triggers: they look up the triggers configured for the repository type, stop early when there
 * are none, read the method call registered on the current thread, and hand everything to
 * TriggerManager. After a checkin, triggers are registered in PendingTriggerCache rather than run
 * at once. Other helpers resolve handlers by name through ServiceGarage to turn ids into names for
 * trigger data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

using PlasticPipe.Server;
using PlasticPipe.Certificates;

using Codice.CM.Server;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Replication;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Triggers;
using Codice.LogWrapper;
using Codice.Utils;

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
        #region CloudServer

        /// <summary>
        /// Checks that the repository's type allows cloud workspaces before creating the
        /// connection. The check runs outside the try, so its NotSupportedException reaches the
        /// caller without firing security triggers.
        /// </summary>
        System.Guid IServerCloudWorkspaceHandler.CreateUvcsConnection(uint orgId, RepId repId, string name, string path,
            string targetServer, RepId targetRepId, int targetId, UvcsConnectionTargetType targetType,
            SEID author, System.Guid trId, SEID user, string clientMachine)
        {
            // The type is looked up once and used twice: for the enable check and for the type
            // reported to security triggers.
            RepositoryType repositoryType = RepositoryQueryFactory.Get().
                GetRepositoryTypeByRepId(orgId, repId);

            // An Unknown type passes this check without any configuration test, so creation still
            // reaches the handler when the repository type cannot be resolved.
            CheckCloudWorkspaceTypeIsEnabled(repositoryType);

            try
            {
                System.Guid resultId = mCloudWorkspaceHandler.CreateUvcsConnection(orgId, repId,
                    name, path, targetServer, targetRepId, targetId, targetType, author, trId,
                    user, clientMachine);

                return resultId;
            }
            catch (CmSecurityException e)
            {
                // An Unknown type is reported as WorkspaceStorage. For example, a denied create on
                // a repository whose type resolves to Unknown fires triggers for WorkspaceStorage.
                // Any other type is passed through as found.
                OnSecurityException(orgId, repId, repositoryType == RepositoryType.Unknown
                    ? RepositoryType.WorkspaceStorage : repositoryType, e, user, clientMachine);
                // The bare throw keeps the original exception and stack trace, so running the
                // triggers only adds a side effect and the denial still reaches the caller.
                throw;
            }
        }

        /// <summary>
        /// Unlike creation, deletion is gated only by the global workspaces flag and never looks up
        /// the repository type.
        /// </summary>
        void IServerCloudWorkspaceHandler.DeleteUvcsConnection(uint orgId, RepId repId, System.Guid id, SEID user, string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new System.NotSupportedException("Workspaces are not available on this server");

            try
            {
                mCloudWorkspaceHandler.DeleteUvcsConnection(orgId, repId, id, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                // Here the real repId reaches the security triggers, together with the fixed
                // WorkspaceStorage type.
                OnSecurityException(orgId, repId, RepositoryType.WorkspaceStorage, e, user, clientMachine);
                throw;
            }
        }

        void IServerCloudWorkspaceHandler.UpdateUvcsConnectionLocation(uint orgId, RepId repId, System.Guid id, string name,
            string path, SEID user, string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new System.NotSupportedException("Workspaces are not available on this server");

            try
            {
                mCloudWorkspaceHandler.UpdateUvcsConnectionLocation(orgId, repId, id, name, path, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                // Security triggers get RepId.Invalid here rather than the repId argument, so they
                // see only the organization and the WorkspaceStorage type. The same holds for the
                // list and metadata methods below.
                OnSecurityException(orgId, RepId.Invalid, RepositoryType.WorkspaceStorage, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Returns the handler's list as is, with no filtering or copying in this layer.
        /// </summary>
        List<UvcsConnectionInfo> IServerCloudWorkspaceHandler.GetUvcsConnections(uint orgId, RepId repId,
            SEID user, string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new System.NotSupportedException("Workspaces are not available on this server");

            try
            {
                List<UvcsConnectionInfo> connections =
                    mCloudWorkspaceHandler.GetUvcsConnections(orgId, repId, user, clientMachine);

                return connections;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, RepositoryType.WorkspaceStorage, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Same gate and error path as the list call; the metadata object comes straight from the
        /// handler.
        /// </summary>
        UvcsConnectionMetadata IServerCloudWorkspaceHandler.GetUvcsConnectionMetadata(uint orgId, RepId repId,
            System.Guid connectionId, SEID user, string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new System.NotSupportedException("Workspaces are not available on this server");

            try
            {
                return mCloudWorkspaceHandler.GetUvcsConnectionMetadata(orgId, repId,
                    connectionId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, RepositoryType.WorkspaceStorage, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// The int from the handler is returned unchanged, and the transaction id is forwarded for
        /// the handler to use.
        /// </summary>
        int IServerCloudWorkspaceHandler.UpdateUvcsConnectionMetadata(uint orgId, RepId repId, System.Guid connectionId,
            UvcsConnectionMetadata metadata, System.Guid trId, SEID user, string clientMachine)
        {
            if (!ServerConf.Get().AreWorkspacesEnabled())
                throw new System.NotSupportedException("Workspaces are not available on this server");

            try
            {
                return mCloudWorkspaceHandler.UpdateUvcsConnectionMetadata(orgId, repId,
                    connectionId, metadata, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, RepId.Invalid, RepositoryType.WorkspaceStorage, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Git connections are accepted only for Workbench repositories, or for repositories whose
        /// type is Unknown. The token and token user are forwarded to the handler untouched.
        /// </summary>
        void IServerCloudWorkspaceHandler.CreateGitConnection(
            uint orgId,
            RepId repId,
            string gitServerUrl,
            string gitBranchName,
            string gitToken,
            string gitTokenUser,
            System.Guid gitAccessId,
            SEID author,
            SEID user,
            string clientMachine)
        {
            RepositoryType repositoryType = RepositoryQueryFactory.Get().
                GetRepositoryTypeByRepId(orgId, repId);

            // Any type other than Workbench or Unknown is rejected here. Workbench also requires
            // workbenches to be enabled on the server.
            CheckWorkbenchTypeIsEnabled(repositoryType);

            try
            {
                mCloudWorkspaceHandler.CreateGitConnection(orgId, repId, gitServerUrl, gitBranchName,
                    gitToken, gitTokenUser, gitAccessId, author, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                // Always reports Workbench to security triggers, whatever type was looked up,
                // including Unknown.
                OnSecurityException(orgId, repId, RepositoryType.Workbench, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Follows the same check, delegate and report-on-denial pattern as CreateGitConnection.
        /// The cancellation token is only passed on, so cancellation is up to the handler.
        /// </summary>
        PublishResult IServerCloudWorkspaceHandler.PublishGitChanges(uint orgId, RepId repId, string gitToken,
            string gitTokenUser, string comment, bool bPublishOnSubbranch, string subbranchName,
            SEID user, string clientMachine, CancellationToken ct)
        {
            RepositoryType repositoryType = RepositoryQueryFactory.Get().
                GetRepositoryTypeByRepId(orgId, repId);

            CheckWorkbenchTypeIsEnabled(repositoryType);

            try
            {
                PublishResult result = mCloudWorkspaceHandler.PublishGitChanges(orgId, repId, gitToken,
                    gitTokenUser, comment, bPublishOnSubbranch, subbranchName, user, clientMachine, ct);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, repId, RepositoryType.Workbench, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Same as the Git publish path but without Git credentials; the subbranch flag and name go
        /// to the handler unchanged.
        /// </summary>
        PublishResult IServerCloudWorkspaceHandler.PublishUvcsChanges(uint orgId, RepId repId, string comment, bool bPublishOnSubbranch,
            string subbranchName, SEID user, string clientMachine, CancellationToken ct)
        {
            RepositoryType repositoryType = RepositoryQueryFactory.Get().
                GetRepositoryTypeByRepId(orgId, repId);

            CheckWorkbenchTypeIsEnabled(repositoryType);

            try
            {
                PublishResult result = mCloudWorkspaceHandler.PublishUvcsChanges(orgId, repId, comment,
                    bPublishOnSubbranch, subbranchName, user, clientMachine, ct);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, repId, RepositoryType.Workbench, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Pulls with the given merge resolution. Whether pending publishes are discarded is
        /// decided by the handler from bDiscardPendingPublish.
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
            RepositoryType repositoryType = RepositoryQueryFactory.Get().
                GetRepositoryTypeByRepId(orgId, repId);

            CheckWorkbenchTypeIsEnabled(repositoryType);

            try
            {
                PullResult result = mCloudWorkspaceHandler.PullGitChanges(orgId, repId, gitToken,
                    gitTokenUser, resolution, bDiscardPendingPublish, user, clientMachine, ct);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, repId, RepositoryType.Workbench, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Uvcs counterpart of PullGitChanges, with the same type gate and Workbench reporting on
        /// denial.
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
            RepositoryType repositoryType = RepositoryQueryFactory.Get().
                GetRepositoryTypeByRepId(orgId, repId);

            CheckWorkbenchTypeIsEnabled(repositoryType);

            try
            {
                PullResult result = mCloudWorkspaceHandler.PullUvcsChanges(orgId, repId,
                    resolution, bDiscardPendingPublish, user, clientMachine,ct);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(orgId, repId, RepositoryType.Workbench, e, user, clientMachine);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Subscription methods have no configuration gate. On denial they go through
        /// OnRepositorySecurityException, which reports the repId with no repository type.
        /// </summary>
        SubscriptionInfo IServerSubscriptionHandler.CreateSubscription(uint orgId, RepId repId, SubscriptionType type, SEID user, string clientMachine)
        {
            try
            {
                return mSubscriptionHandler.CreateSubscription(orgId, repId, type, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        SubscriptionInfo IServerSubscriptionHandler.GetSubscription(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            try
            {
                return mSubscriptionHandler.GetSubscription(orgId, repId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Runs the before-replicationwrite triggers for a transaction, taking the replicated
        /// branch and the source from the package file stored for that transaction id.
        /// </summary>
        static void ProcessBeforeReplicationWrite(
            uint orgId,
            RepId repId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            string packageFile = ServerPackageIO.GetPackageFile(trId, true);

            PlasticPipe.Server.PlasticMethodCall methodCall;
            // methodCall stays null when no call is registered on this thread. The null is
            // tolerated here and passed on to the trigger run.
            PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out methodCall);

            // When the package is missing, no triggers run and no exception is thrown. The error
            // is logged only when the call is not a retry of a registered method call.
            if (!File.Exists(packageFile))
            {
                if (methodCall != null && methodCall.IsMethodRetry)
                    return;

                mLog.ErrorFormat(
                    "Replication package for repository {0} and transation {1} cannot be found",
                    repId, trId);

                return;
            }

            // The repository type is looked up only after the package is known to exist, because
            // triggers are chosen per repository type.
            RepositoryType repType = RepositoryQueryFactory.Get().
                GetRepositoryTypeByRepId(orgId, repId);

            TriggerInfo[] triggers = DataQueryFactory.Get().
                GetTriggers(orgId, EnumTriggerType.replicationwrite, EnumTriggerEventType.before, repType);

            // Returning before creating the PackageReader avoids opening the package at all when
            // no trigger is configured.
            if (triggers == null || triggers.Length == 0)
                return;

            // The reader is created outside the try, and the finally closes it even if branch
            // calculation, repository lookup or a trigger run throws.
            PackageReader reader = new PackageReader(packageFile);

            try
            {
                IServerRepositoryHandler repositoryHandler = (IServerRepositoryHandler)
                    ServiceGarage.Get().FindExternalService("RepositoryHandler");

                // The repository info is fetched with the caller's user and machine, so a failure
                // there ends the trigger run and propagates after the reader is closed.
                TriggerManager.RunReplicationWriteBeforeTriggers(orgId,
                    ReplicatedBranchFromPackageCalculator.GetReplicatedBranch(reader),
                    repositoryHandler.GetRepositoryInfo(orgId, repId, user, clientMachine),
                    reader.GetSource(),
                    trId, user, clientMachine, methodCall);
            }
            finally
            {
                reader.Close();
            }
        }

        SubscriptionInfo IServerSubscriptionHandler.UpdateSubscription(uint orgId, RepId repId, SubscriptionType type, SEID user, string clientMachine)
        {
            try
            {
                return mSubscriptionHandler.UpdateSubscription(orgId, repId, type, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        ObjectSubscriptionInfo IServerSubscriptionHandler.GetObjectSubscription(uint orgId, RepId repId, ObjectType objectType, long reviewId, SEID user, string clientMachine)
        {
            try
            {
                return mSubscriptionHandler.GetObjectSubscription(orgId, repId, objectType, reviewId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        List<ObjectSubscriptionInfo> IServerSubscriptionHandler.GetObjectSubscriptions(uint orgId, RepId repId, ObjectType objectType, long reviewId, SEID user, string clientMachine)
        {
            try
            {
                return mSubscriptionHandler.GetObjectSubscriptions(orgId, repId, objectType, reviewId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        ObjectSubscriptionInfo IServerSubscriptionHandler.CreateObjectSubscription(uint orgId, RepId repId, ObjectType objectType, long reviewId, ObjectSubscriptionReason reason, SEID user, string clientMachine)
        {
            try
            {
                return mSubscriptionHandler.CreateObjectSubscription(orgId, repId, objectType, reviewId, reason, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Runs before-checkin triggers synchronously. HasAnyTrigger is checked first, so the
        /// changed-item list is never computed when no such trigger exists.
        /// </summary>
        void ProcessBeforeCheckin(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changes,
            string comment,
            PendingMergeLink[] pendingMergeLinks,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            TriggerInfo[] beforeTriggers = DataQueryFactory.Get().
                GetTriggers(orgId, EnumTriggerType.checkin, EnumTriggerEventType.before,
                    RepositoryQueryFactory.Get().GetRepositoryTypeByRepId(orgId, repId));

            if (!TriggerManager.HasAnyTrigger(beforeTriggers))
                return;

            PlasticPipe.Server.PlasticMethodCall methodCall;
            PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out methodCall);

            // The changed items are built with a null result tree, unlike ProcessAfterCheckin,
            // which passes result.Tree when a result exists. -1L and an empty string fill the two
            // arguments after the changed items.
            TriggerManager.RunCheckInTriggers(orgId, repId, brId,
                EnumTriggerEventType.before, beforeTriggers,
                OperationsInTree.GetChangedItems(orgId, repId, changes, null, trId,
                    OperationsInTree.DefaultGetBranchName),
                -1L, "", comment, pendingMergeLinks, trId, user, clientMachine,
                methodCall);
        }

        ObjectSubscriptionInfo IServerSubscriptionHandler.UpdateObjectSubscription(uint orgId, RepId repId, ObjectType objectType, long reviewId, ObjectSubscriptionReason reason, SEID user, string clientMachine)
        {
            try
            {
                return mSubscriptionHandler.UpdateObjectSubscription(orgId, repId, objectType, reviewId, reason, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnRepositorySecurityException(orgId, repId, e, user, clientMachine);
                throw;
            }
        }

        /// <summary>
        /// Returns false when there is neither an after-add nor an after-checkin trigger, and true
        /// otherwise. It does not run triggers; it registers them in PendingTriggerCache under the
        /// repository, branch and transaction.
        /// </summary>
        bool ProcessAfterCheckin(
            uint orgId,
            RepId repId,
            long brId,
            System.Guid trId,
            ChangedNode changedTree,
            CheckInResult result,
            string comment,
            PendingMergeLink[] pendingMergeLinks)
        {
            RepositoryType repType = RepositoryQueryFactory.Get().
                GetRepositoryTypeByRepId(orgId, repId);

            // Length is read directly on each lookup result, unlike ProcessBeforeReplicationWrite,
            // which also checks for null.
            bool bThereIsAnyAddTrigger = DataQueryFactory.Get().
                GetTriggers(orgId, EnumTriggerType.add, EnumTriggerEventType.after, repType).
                Length > 0;

            bool bThereIsAnyCheckInTrigger = DataQueryFactory.Get().
                GetTriggers(orgId, EnumTriggerType.checkin, EnumTriggerEventType.after, repType).
                Length > 0;

            if (!bThereIsAnyAddTrigger && !bThereIsAnyCheckInTrigger)
                return false;

            // The changed items are computed once and shared by both registrations. With a null
            // result, the tree is null, the changeset id is -1L and the changeset list is null.
            List<ChangedItem> changes = OperationsInTree.GetChangedItems(orgId, repId,
                changedTree, result != null ? result.Tree : null,
                trId, OperationsInTree.DefaultGetBranchName);

            if (bThereIsAnyCheckInTrigger)
            {
                // The whole change list goes to the checkin trigger. For example, three changes of
                // which one is an add are all registered here.
                PendingTriggerCache.Get().RegisterPendingCheckInTrigger(
                    repId, brId, trId, changes,
                    result != null ? result.CreatedChangesetId : -1L,
                    result != null ? result.CreatedChangesets : null,
                    comment, pendingMergeLinks);
            }

            if (!bThereIsAnyAddTrigger)
                return true;

            // Only Added items feed the add trigger. In the example of three changes with one add,
            // the add trigger gets a single item.
            List<ChangedItem> addedItems = changes.
                Where(item => item.ChangeType == ChangedItem.ChangeKind.Added).
                ToList();

            // Still returns true. For example, with only an add trigger configured and no added
            // items, nothing is registered yet the result is true, because it reflects configured
            // triggers rather than registrations.
            if (addedItems.Count == 0)
                return true;

            PendingTriggerCache.Get().RegisterPendingAddTrigger(
                repId, brId, trId, addedItems, comment);

            return true;
        }

        /// <summary>
        /// Builds replication operation data from a repository's info. The source Id is fixed at
        /// -1L, and the GUID, name and server are copied from the repository.
        /// </summary>
        static ReplicationOperationInfo BuildRepSourceInfo(RepositoryInfo srcRepInfo)
        {
            ReplicationSourceInfo srcInfo = new ReplicationSourceInfo();
            srcInfo.Id = -1L;
            srcInfo.GUID = srcRepInfo.GUID;
            srcInfo.RepositoryName = srcRepInfo.Name;
            srcInfo.Server = srcRepInfo.Server;

            ReplicationOperationInfo repSrcInfo = new ReplicationOperationInfo();
            repSrcInfo.RepId = srcRepInfo.Id;
            repSrcInfo.Source = srcInfo;
            return repSrcInfo;
        }

        /// <summary>
        /// A null opInfo means there is nothing to report, so no after-replicationread trigger
        /// runs.
        /// </summary>
        static void ProcessAfterReplicationRead(
            uint orgId,
            ReplicatorDaemon.OpInfoForTrigger opInfo,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (opInfo == null)
                return;

            PlasticPipe.Server.PlasticMethodCall methodCall;
            PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out methodCall);

            // Only the branch and repository info from BasicInfo reach the triggers.
            TriggerManager.RunReplicationReadAfterTriggers(orgId,
                opInfo.BasicInfo.brInfo,
                opInfo.BasicInfo.repInfo,
                trId, user, clientMachine, methodCall);
        }

        /// <summary>
        /// Runs the after-replicationwrite triggers with the branch, the repository and the
        /// replication log entry id taken from replInfo.
        /// </summary>
        static void ProcessAfterReplicationWrite(
            uint orgId,
            Type opType,
            ReplicationOperationBasicInfo replInfo,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            PlasticPipe.Server.PlasticMethodCall methodCall;
            PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out methodCall);

            TriggerManager.RunReplicationWriteAfterTriggers(orgId,
                replInfo.brInfo,
                replInfo.repInfo,
                replInfo.replicationLogEntryId,
                trId, user, clientMachine, methodCall);
        }

        /// <summary>
        /// Resolves the repository handler by its service name on every call, with no caching.
        /// </summary>
        static RepositoryInfo DoGetRepositoryInfo(uint orgId, RepId repId, SEID user, string clientMachine)
        {
            IServerRepositoryHandler repositoryHandler = (IServerRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");

            return repositoryHandler.GetRepositoryInfo(orgId, repId, user, clientMachine);
        }

        /// <summary>
        /// Returns the branch's Name, or an empty string when the handler returns no branch info.
        /// </summary>
        static string GetFullBranchName(uint orgId, RepId repId, long brId, System.Guid trId, SEID user, string clientMachine)
        {
            IServerBranchHandler branchHandler = (IServerBranchHandler)
                ServiceGarage.Get().FindExternalService("BranchHandler");

            BranchInfo branchInfo = branchHandler.GetBranchInfo(orgId, repId, brId, trId, user, clientMachine);
            if (branchInfo != null)
                return branchInfo.Name;

            return string.Empty;
        }

        /// <summary>
        /// Returns one slot per requested id, in the same order as brIds. A slot whose branch was
        /// not returned by the handler stays null.
        /// </summary>
        static BranchNotificationFields[] GetFullBranchNames(uint orgId, RepId repId, long[] brIds, System.Guid trId, SEID user, string clientMachine)
        {
            IServerBranchHandler branchHandler = (IServerBranchHandler)
                ServiceGarage.Get().FindExternalService("BranchHandler");

            List<BranchInfo> branchInfos = branchHandler.GetBranchInfos(orgId, repId,
                new List<long>(brIds), trId, user, clientMachine);

            // Null entries are skipped. If an id appears more than once, the later entry
            // overwrites the earlier one.
            Dictionary<long, BranchInfo> branchesById = new Dictionary<long, BranchInfo>();

            foreach (BranchInfo branchForInfo in branchInfos)
            {
                if (branchForInfo == null)
                    continue;

                branchesById[branchForInfo.Id] = branchForInfo;
            }

            // For example, brIds {5, 7, 9} with infos returned for 5 and 9 gives {fields for 5,
            // null, fields for 9}.
            BranchNotificationFields[] branchesForNotification = new BranchNotificationFields[brIds.Length];
            // Owner names are cached only for this call, so each distinct owner SEID is resolved
            // once per batch.
            Dictionary<SEID, string> ownerNamesBySeid = new Dictionary<SEID, string>();

            for (int i = 0; i < branchesForNotification.Length; i++)
            {
                BranchInfo branchInfo;
                if (!branchesById.TryGetValue(brIds[i], out branchInfo))
                    continue;

                branchesForNotification[i] = new BranchNotificationFields(
                    branchInfo.BranchId,
                    branchInfo.BranchName,
                    GetOwnerName(orgId, branchInfo.Owner, ownerNamesBySeid),
                    branchInfo.Comment);
            }

            return branchesForNotification;
        }

        /// <summary>
        /// A null owner gives an empty string and is not cached. Other owners are keyed by SEID,
        /// relying on its equality and hash code.
        /// </summary>
        static string GetOwnerName(uint orgId, SEID owner, Dictionary<SEID, string> cache)
        {
            if (owner == null)
                return string.Empty;

            string ownerName;
            if (cache.TryGetValue(owner, out ownerName))
                return ownerName;

            // A name resolver for the organization is obtained only on a cache miss.
            ownerName = SecurityManager.SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(owner);
            // Add cannot meet a duplicate key here, because this line is reached only after
            // TryGetValue missed.
            cache.Add(owner, ownerName);
            return ownerName;
        }

        /// <summary>
        /// Resolves the attribute handler by name and returns the attribute's Name, or an empty
        /// string when no info comes back.
        /// </summary>
        static string GetAttributeName(uint orgId, RepId repId, long attributeId, System.Guid trId, SEID user, string clientMachine)
        {
            IServerAttributeHandler attributeHandler = (IServerAttributeHandler)
                ServiceGarage.Get().FindExternalService("AttributeHandler");

            AttributeInfo attInfo = attributeHandler.GetAttributeInfo(
                orgId, repId, attributeId, trId, user, clientMachine);

            if (attInfo != null)
                return attInfo.Name;

            return string.Empty;
        }

        /// <summary>
        /// For server-level operations: security triggers get RepId.Invalid and no repository type.
        /// </summary>
        static void OnServerSecurityException(
            uint orgId,
            CmSecurityException e,
            SEID user,
            string clientMachine)
        {
            OnSecurityException(orgId,
                RepId.Invalid, null,
                e, user, clientMachine);
        }

        /// <summary>
        /// For repository operations: the real repId is passed to security triggers, but the
        /// repository type is null.
        /// </summary>
        static void OnRepositorySecurityException(
            uint orgId,
            RepId repId,
            CmSecurityException e,
            SEID user,
            string clientMachine)
        {
            PlasticPipe.Server.PlasticMethodCall methodCall;
            PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out methodCall);

            OnSecurityException(orgId,
                repId, null,
                e, user, clientMachine);
        }

        /// <summary>
        /// Decides by repository type. Unknown passes; Workbench needs workbenches enabled;
        /// WorkspaceStorage needs workspaces enabled; any other type is always rejected.
        /// </summary>
        static void CheckCloudWorkspaceTypeIsEnabled(RepositoryType repositoryType)
        {
            if (repositoryType == RepositoryType.Unknown)
                return;

            if (repositoryType == RepositoryType.Workbench)
            {
                if (!ServerConf.Get().AreWorkbenchesEnabled())
                    throw new System.NotSupportedException("Workbenches are not available on this server");

                return;
            }

            if (repositoryType == RepositoryType.WorkspaceStorage)
            {
                if (!ServerConf.Get().AreWorkspacesEnabled())
                    throw new System.NotSupportedException("Workspaces are not available on this server");

                return;
            }

            // The message embeds the type's name, so the caller can see which type was refused.
            throw new System.NotSupportedException(
                $"The repository type {repositoryType} does not support this operation");
        }

        /// <summary>
        /// Unknown passes. Any type other than Workbench is rejected before the configuration is
        /// read. Workbench passes only when workbenches are enabled.
        /// </summary>
        static void CheckWorkbenchTypeIsEnabled(RepositoryType repositoryType)
        {
            if (repositoryType == RepositoryType.Unknown)
                return;

            if (repositoryType != RepositoryType.Workbench)
            {
                throw new System.NotSupportedException(
                    $"The repository type {repositoryType} does not support this operation");
            }

            if (ServerConf.Get().AreWorkbenchesEnabled())
                return;

            throw new System.NotSupportedException("Workbenches are not available on this server");
        }

        /// <summary>
        /// All security reporting in this part goes through here. It reads the method call
        /// registered on the current thread and runs the security triggers, with a nullable
        /// repository type.
        /// </summary>
        static void OnSecurityException(
            uint orgId,
            RepId repId,
            RepositoryType? repositoryType,
            CmSecurityException e,
            SEID user,
            string clientMachine)
        {
            PlasticPipe.Server.PlasticMethodCall methodCall;
            PlasticPipe.Server.CallLog.TryGetMethodCallRegisteredOnCurrentThread(out methodCall);

            TriggerManager.RunSecurityTriggers(
                orgId,
                repId,
                repositoryType,
                e,
                user,
                clientMachine,
                methodCall);
        }

        /// <summary>
        /// Returns true only when the operation for this transaction and type is already queued in
        /// the replicator, and logs that at info level.
        /// </summary>
        static bool IsRetryCallAndOperationAlreadyLaunched(
            System.Guid trId,
            Type t,
            string log,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            // A registered non-retry call returns false at once. A null methodCall does not stop
            // here and goes on to the queue check.
            if (methodCall != null &&
                !methodCall.IsMethodRetry)
                return false;

            if (!ReplicatorDaemon.Get().OperationAlreadyQueued(trId, t))
                return false;

            mLog.InfoFormat("{0} operation tried to be retried but it was already enqueued", log);

            return true;
        }

        /// <summary>
        /// A branch id of -1L is treated as a shelve.
        /// </summary>
        static bool IsShelve(long brId)
        {
            return brId == -1L;
        }

        /// <summary>
        /// Checked in order: web triggers and client-side trigger types are always accepted. Other
        /// triggers are accepted only when regular triggers are enabled for the cloud server and
        /// the path qualifies as a regular cloud trigger.
        /// </summary>
        static bool IsValidTriggerForCloud2(TriggerInfo trigger)
        {
            if (TriggerProcess.IsWebTrigger(trigger.Path))
                return true;

            if (IsClientSideTrigger(trigger.Type))
                return true;

            if (!ServerConf.Get().EnableRegularTriggersInCloudServer())
                return false;

            return TriggerProcess.IsRegularTriggerForCloud(trigger.Path);
        }

        /// <summary>
        /// Exactly five trigger types count as client-side: checkout, uncheckout, editplastic,
        /// editmerge and editdiff.
        /// </summary>
        static bool IsClientSideTrigger(EnumTriggerType type)
        {
            if (type == EnumTriggerType.checkout ||
                type == EnumTriggerType.uncheckout ||
                type == EnumTriggerType.editplastic ||
                type == EnumTriggerType.editmerge ||
                type == EnumTriggerType.editdiff)
                return true;

            return false;
        }

        /// <summary>
        /// The replication handler is passed in rather than looked up. A security denial is
        /// reported as a server-level event and then rethrown.
        /// </summary>
        static void DoContactServer(
            uint orgId,
            string server,
            System.Guid trId,
            SEID user,
            string clientMachine,
            IServerReplicationHandler replicationHandler)
        {
            try
            {
                replicationHandler.ContactServer(orgId, server, trId, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(
                    orgId, e, user, clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Installs a certificate through the given info handler. A security denial fires
        /// server-level security triggers before being rethrown.
        /// </summary>
        static void DoInstallServerCertificate(
            uint orgId,
            PlasticCertInfo cert,
            bool addToStore,
            SEID user,
            string clientMachine,
            IServerInfoHandler infoHandler)
        {
            try
            {
                infoHandler.InstallServerCertificate(
                    orgId, cert, addToStore, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(
                    orgId, e, user, clientMachine);

                throw;
            }
        }

        /// <summary>
        /// Sets server encryption through the given info handler, with the same server-level
        /// security reporting on denial.
        /// </summary>
        static void DoSetServerEncryption(
            uint orgId,
            string server,
            EnumCompressionType encryption,
            string password,
            SEID user,
            string clientMachine,
            IServerInfoHandler infoHandler)
        {
            try
            {
                infoHandler.SetServerEncryption(
                    orgId, server, encryption, password, user, clientMachine);
            }
            catch (CmSecurityException e)
            {
                OnServerSecurityException(
                    orgId, e, user, clientMachine);

                throw;
            }

        }
    }
}
