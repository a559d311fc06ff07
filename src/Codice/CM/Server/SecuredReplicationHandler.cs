/*
 * Puts security checks in front of another replication handler: each public method checks the
 * caller, then passes every argument unchanged to the handler stored by Chain. Calls with a
 * repository first run the project-repository check on it and then a permission check for that
 * repository or branch. The rest only check that the user can log in. Chain must run before use;
 * only some methods return null or nothing when no handler is stored. GetReplicationSyncStatus is
 * the only method that changes a result: it removes the branches the user cannot view, using one
 * bulk branch query and one batch permission check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server.Replication;
using Codice.LogWrapper;


namespace Codice.CM.Server
{
    /// <summary>
    /// Links in the replication chain. Each call runs login or permission checks for the
    /// organization and repository, then forwards to the chained handler. Calls that carry no
    /// repository only check that the user can log in.
    /// </summary>
    public class SecuredReplicationHandler : IChain, IServerReplicationHandler, ICmService
    {
        /// <summary>
        /// Shared by the two static branch-filter helpers, which log their elapsed time at debug
        /// level.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("SecuredReplicationHandler");
        /// <summary>
        /// The next handler in the chain; null until Chain stores one. Every method forwards to it
        /// once its checks pass.
        /// </summary>
        IServerReplicationHandler mChained = null;

        public void InitService()
        {
            // The service lifecycle is forwarded only when the chained handler is also an
            // ICmService. With nothing chained, this does nothing.
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        /// <summary>
        /// Mirrors InitService: shutdown is forwarded only to a chained handler that is also an
        /// ICmService.
        /// </summary>
        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        /// <summary>
        /// The interface name is compared exactly with ==, so the match is case-sensitive. When it
        /// matches and nothing is stored yet, dst is cast directly, so a dst of any other type
        /// throws InvalidCastException here.
        /// </summary>
        public void Chain(
            object dst,
            string interfaceName)
        {
            // Only the first handler chained under this interface name is kept. Later calls and
            // other interface names are ignored.
            if ("IServerReplicationHandler" == interfaceName && mChained == null)
                mChained = (IServerReplicationHandler)dst;
        }

        /// <summary>
        /// repInfo.Id is read before any check, so repInfo must be non-null. The chained call runs
        /// only if none of the three checks throws.
        /// </summary>
        public Guid StartGetPackage(
            uint orgId,
            RepositoryInfo repInfo,
            Guid branch,
            ReplicationParameters replicationParams,
            int maxPackageVersionSupported,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            // The checks run in order: project repository first, then view on the repository, then
            // replicate read on the branch. Only after all of them is the request forwarded.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repInfo.Id);

            // When credentials are null, the checks run with a null user.
            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repInfo.Id, Permissions.view,
                credentials == null ? null : credentials.User,
                clientMachine);

            // The replicate read check is scoped to the requested branch and also receives the
            // transaction id.
            ReplicationPermissionChecker.CheckReplicateReadPermission(
                orgId, repInfo.Id, branch, trId,
                credentials == null ? null : credentials.User,
                clientMachine);

            // Only the user is taken from the credentials for the checks; the whole Credentials
            // object, which may be null, is passed on.
            return mChained.StartGetPackage(
                orgId, repInfo, branch, replicationParams, maxPackageVersionSupported,
                trId, credentials, clientMachine, clientVersion);
        }

        /// <summary>
        /// The call carries no repository, so only the login check applies. The method call
        /// registered on the current thread is given to that check.
        /// </summary>
        public int GetMaxPackageVersionSupported(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // If the login check throws, the chained handler is never reached.
            SecurityManager.SecurityFactory.CheckUserCanLogin(
                orgId, user, PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.GetMaxPackageVersionSupported(orgId, trId, user, clientMachine);
        }

        /// <summary>
        /// The request source is not used for any check here; it only selects behaviour in the
        /// chained handler.
        /// </summary>
        public ReplicationStatus GetStatus(
            uint orgId,
            ReplicationStatus.RequestSource source,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            SecurityManager.SecurityFactory.CheckUserCanLogin(
                orgId, user, PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.GetStatus(orgId, source, trId, user, clientMachine);
        }

        /// <summary>
        /// Cancel uses only the login check; nothing here matches the transaction id against the
        /// user.
        /// </summary>
        public void Cancel(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            SecurityManager.SecurityFactory.CheckUserCanLogin(
                orgId, user, PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            mChained.Cancel(orgId, trId, user, clientMachine);
        }

        /// <summary>
        /// offset and size are not validated here; range handling is left to the chained handler.
        /// </summary>
        public byte[] GetBigPackage(
            uint orgId,
            long offset,
            int size,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            SecurityManager.SecurityFactory.CheckUserCanLogin(
                orgId, user, PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.GetBigPackage(orgId, offset, size, trId, user, clientMachine);
        }

        /// <summary>
        /// Same pattern as GetBigPackage: login check only, with offset and data forwarded
        /// untouched.
        /// </summary>
        public void SendBigPackage(
            uint orgId,
            long offset,
            byte[] data,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            SecurityManager.SecurityFactory.CheckUserCanLogin(
                orgId, user, PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            mChained.SendBigPackage(orgId, offset, data, trId, user, clientMachine);
        }

        /// <summary>
        /// Importing is guarded here by view permission through ReplicationPermissionChecker, the
        /// same check that ImportPackage uses.
        /// </summary>
        public Guid StartImportPackage(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // The project-repository check always runs before the permission check, so a project
            // repository is rejected whatever the user's permissions.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repId, Permissions.view, user, clientMachine);

            return mChained.StartImportPackage(orgId, repId, trId, user, clientMachine);
        }

        /// <summary>
        /// The translation mode, translation table and timespan are not checked here; only the
        /// repository and the user from the credentials are.
        /// </summary>
        public void ImportPackage(
            uint orgId,
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repId, Permissions.view,
                credentials == null ? null : credentials.User,
                clientMachine);

            mChained.ImportPackage(
                orgId, repId, translationMode, translationTable, timespan, trId, credentials,
                clientMachine, clientVersion);
        }

        /// <summary>
        /// Uses this class's own CheckRepositoryPermission helper, which asks the organization's
        /// checker directly, not ReplicationPermissionChecker.
        /// </summary>
        public Guid GetObjectGuid(
            uint orgId,
            RepId repId,
            long objId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            CheckRepositoryPermission(orgId, repId, Permissions.view, user, clientMachine);

            return mChained.GetObjectGuid(orgId, repId, objId, trId, user, clientMachine);
        }

        /// <summary>
        /// One view check covers the whole GUID list, so no GUID in it is checked on its own.
        /// </summary>
        public List<long> GetObjectIdsFromGuids(
            uint orgId,
            RepId repId,
            List<Guid> guids,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            CheckRepositoryPermission(orgId, repId, Permissions.view, user, clientMachine);

            return mChained.GetObjectIdsFromGuids(
                orgId, repId, guids, trId, user, clientMachine);
        }

        public ReplicatedBranchChangesets GetChangesetsOnBranch(
            uint orgId,
            RepId repId,
            Guid brId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // Branch changesets need read permission, not the view permission that most other
            // calls here ask for.
            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repId, Permissions.read, user, clientMachine);

            return mChained.GetChangesetsOnBranch(orgId, repId, brId, trId, user, clientMachine);
        }

        /// <summary>
        /// Like GetObjectGuid, it resolves the changeset after a single view check through the
        /// private helper. The changeset id is not checked on its own.
        /// </summary>
        public ReplicatedChangesetInfo ResolveChangeset(
            uint orgId,
            RepId repId,
            Guid csId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            CheckRepositoryPermission(orgId, repId, Permissions.view, user, clientMachine);

            return mChained.ResolveChangeset(orgId, repId, csId, trId, user, clientMachine);
        }

        /// <summary>
        /// Every check here targets the destination repository and the caller's credentials. The
        /// source repository, the source branch details and srcAuth are only forwarded.
        /// </summary>
        public Guid StartFetch(
            uint orgId,
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, dstRepId);

            // Only administrators may fetch with NoData. This is checked before any repository
            // permission.
            if ((options & FetchOptions.NoData) == FetchOptions.NoData)
            {
                // With null credentials, IsAdministrator receives a null user.
                if (!(SecurityManager.SecurityFactory.IsAdministrator(
                    orgId, credentials == null ? null : credentials.User)))
                {
                    // The message is a key string. The exception is thrown before any repository
                    // permission is checked.
                    throw new CmException("ONLY_ADMIN_CAN_FETCH_WITH_NO_DATA");
                }
            }

            // View permission is checked on the destination repository. The project-repository
            // check above also runs on the destination repository.
            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, dstRepId, Permissions.view,
                credentials == null ? null : credentials.User,
                clientMachine);

            // Hydrating also needs the hydrate permission for the source branch on the destination
            // repository.
            if ((options & FetchOptions.Hydrate) == FetchOptions.Hydrate)
            {
                // The full source BranchInfo is passed so the hydrate check can work on that
                // branch within the destination repository.
                ReplicationPermissionChecker.CheckHydratePermission(
                    orgId, dstRepId, srcBranchInfo,
                    trId,
                    credentials == null ? null : credentials.User,
                    clientMachine);
            }
            return mChained.StartFetch(
                orgId, srcRepInfo, srcBranchInfo, dstRepId, srcAuth, options, translationMode, translationTable,
                trId, credentials, clientMachine, clientVersion);
        }

        /// <summary>
        /// The checks cover only the source repository and branch. The destination info, dstAuth
        /// and both boolean flags are forwarded without inspection.
        /// </summary>
        public Guid StartPush(
            uint orgId,
            RepId srcRepId,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, srcRepId);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, srcRepId, Permissions.view,
                credentials == null ? null : credentials.User,
                clientMachine);

            // When there is no source branch, only view permission on the source repository is
            // checked before the push is forwarded.
            if (srcBranchInfo != null)
            {
                // The replicate read check uses the branch GUID from srcBranchInfo, which is why
                // the null check above is needed.
                ReplicationPermissionChecker.CheckReplicateReadPermission(
                    orgId, srcRepId, srcBranchInfo.GUID, trId,
                    credentials == null ? null : credentials.User,
                    clientMachine);
            }

            return mChained.StartPush(
                orgId, srcRepId, srcBranchInfo, dstRepInfo, dstAuth, bFetchAcLs, bCheckConflicts,
                translationMode, translationTable, trId, credentials, clientMachine, clientVersion);
        }

        /// <summary>
        /// Unlike StartPush, no view check is run on the source repository here. Replicate read on
        /// the source branch is the only permission check.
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
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, srcRepId);

            ReplicationPermissionChecker.CheckReplicateReadPermission(
                orgId, srcRepId, srcBranch, trId, user, clientMachine);

            return mChained.GetPendingChangesets(
                orgId, srcRepId, srcBranch, dstRepInfo, dstAuth, trId, user, clientMachine);
        }

        /// <summary>
        /// Ends the transaction after the login check only.
        /// </summary>
        public void Finish(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            SecurityManager.SecurityFactory.CheckUserCanLogin(
                orgId, user, PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            mChained.Finish(orgId, trId, user, clientMachine);
        }

        public void ReplicationSetObjectData(
            uint orgId,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists,
            Guid tr,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // Setting object data is guarded by the replicate write permission instead of view.
            ReplicationPermissionChecker.CheckReplicateWritePermission(
                orgId, repId, user, clientMachine);

            // bCheckDataExists is not checked here; it is only passed to the chained handler.
            mChained.ReplicationSetObjectData(orgId, repId, data, bCheckDataExists, tr, user, clientMachine);
        }

        /// <summary>
        /// objIds is a non-generic IList and is forwarded as is. One view check on the repository
        /// covers every object in it.
        /// </summary>
        public IList GetReplicationSourcesForObjects(
            uint orgId,
            RepId repId,
            IList objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repId, Permissions.view, user, clientMachine);

            return mChained.GetReplicationSourcesForObjects(
                orgId, repId, objIds, trId, user, clientMachine);
        }

        /// <summary>
        /// No repository is named, so only the login check applies before the pushed revisions for
        /// the transaction are returned.
        /// </summary>
        public List<RevisionInfo> GetPushedFileRevisions(
            uint orgId,
            Guid tr,
            SEID user,
            string clientMachine)
        {
            SecurityManager.SecurityFactory.CheckUserCanLogin(
                orgId, user, PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.GetPushedFileRevisions(orgId, tr, user, clientMachine);
        }

        public List<BranchHead> GetBranchesHeads(
            uint orgId,
            RepId repId,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // With nothing chained, this returns null before any check runs.
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repId, Permissions.view, user, clientMachine);

            return mChained.GetBranchesHeads(
                orgId, repId, filter, trId, user, clientMachine);
        }

        /// <summary>
        /// Same null guard as GetBranchesHeads: with nothing chained it returns null without
        /// running any check.
        /// </summary>
        public List<Guid> GetExistingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repId, Permissions.view, user, clientMachine);

            return mChained.GetExistingCsets(
                orgId, repId, csGuids, trId, user, clientMachine);
        }

        /// <summary>
        /// excludedReplicationSource has no check of its own; the only permission checked is view
        /// on the repository.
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
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repId, Permissions.view, user, clientMachine);

            return mChained.GetBranchesCandidates(
                orgId, repId, branches, excludedReplicationSource, trId, user, clientMachine);
        }

        /// <summary>
        /// The candidate list is checked only at repository level. Its entries are not filtered
        /// here, unlike the branches in GetReplicationSyncStatus.
        /// </summary>
        public List<BranchCandidates> FilterBranchesCandidates(
            uint orgId,
            RepId repId,
            List<BranchCandidates> branchesCandidates,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repId, Permissions.view, user, clientMachine);

            return mChained.FilterBranchesCandidates(
                orgId, repId, branchesCandidates, trId, user, clientMachine);
        }

        /// <summary>
        /// Returns null when nothing is chained. Otherwise the request is forwarded once view on
        /// the repository passes.
        /// </summary>
        public SyncNewObjectsInfoResponse GetNewObjectsInfo(
            uint orgId,
            RepId repId,
            SyncNewObjectsInfoRequest request,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repId, Permissions.view, user, clientMachine);

            return mChained.GetNewObjectsInfo(
                orgId, repId, request, trId, user, clientMachine);
        }

        /// <summary>
        /// The null guard comes before repInfo.Id is read, so with nothing chained a null repInfo
        /// does not matter. After it, repInfo must be non-null.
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
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repInfo.Id);

            ReplicationPermissionChecker.CheckRepositoryPermission(
                orgId, repInfo.Id, Permissions.view, user, clientMachine);

            // The remote repository info, remoteAuth and the filter are forwarded without checks
            // of their own.
            ReplicationSyncStatus result = mChained.GetReplicationSyncStatus(
                orgId, repInfo, remoteRepInfo, remoteAuth, filter, trId, user, clientMachine);

            // A null status is returned as is, without filtering.
            if (result == null)
                return null;

            // Removes, in place, every branch in result.Branches that the user cannot view. The
            // caller gets back only the visible branches.
            FilterBranchesWithPermission(orgId, repInfo.Id, result.Branches, Permissions.view, user, clientMachine);

            // This is the same ReplicationSyncStatus instance the chained handler returned, with
            // its Branches list changed in place.
            return result;
        }

        /// <summary>
        /// The null guard runs before the login check, so with nothing chained no login check is
        /// made.
        /// </summary>
        public List<PushedFile> GetPushedFiles(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            SecurityManager.SecurityFactory.CheckUserCanLogin(
                orgId, user, PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.GetPushedFiles(orgId, trId, user, clientMachine);
        }

        public void ContactServer(
            uint orgId,
            string server,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            // A null or empty server is forwarded without the login check. Any named server
            // requires that the user can log in.
            if (!string.IsNullOrEmpty(server))
            {
                SecurityManager.SecurityFactory.CheckUserCanLogin(
                    orgId, user, PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());
            }

            mChained.ContactServer(orgId, server, trId, user, clientMachine);
        }

        /// <summary>
        /// Example: for branches with GUIDs A, B, C, A where the user may view only A and C, the
        /// set is {A, C}. B is removed, and both A entries stay.
        /// </summary>
        static void FilterBranchesWithPermission(
            uint orgId,
            RepId repId,
            IList<PendingBranch> branches,
            Permissions permissions,
            SEID user,
            string clientMachine)
        {
            // A null or empty branch list is left untouched and triggers no query.
            if (branches == null || branches.Count == 0)
                return;

            long startTime = Environment.TickCount;

            // The set holds the distinct GUIDs the user has the given permission on; it is only
            // read by the loop below.
            HashSet<Guid> branchGuidsWithPermission = GetBranchesWithPermission(
                orgId, repId, branches, permissions, user, clientMachine);

            // Walks backwards so that RemoveAt only shifts entries the loop has already visited.
            // With five branches, removing index 3 leaves indexes 0 to 2 where the loop still
            // expects them.
            for (int i = branches.Count - 1; i >= 0; i--)
            {
                // Lookup in the HashSet keeps the loop linear in the number of branches.
                if (!branchGuidsWithPermission.Contains(branches[i].Branch.GUID))
                    branches.RemoveAt(i);
            }

            // Elapsed milliseconds from Environment.TickCount, used only for debug logging.
            mLog.DebugFormat("FilterBranchesWithPermission time {0} ms", Environment.TickCount - startTime);
        }

        /// <summary>
        /// Collects the distinct GUIDs, fetches their BranchInfos in one query, checks them all in
        /// one batch permission call, and then removes every GUID that was denied.
        /// </summary>
        static HashSet<Guid> GetBranchesWithPermission(
            uint orgId,
            RepId repId,
            IList<PendingBranch> branches,
            Permissions permissions,
            SEID user,
            string clientMachine)
        {
            long startTime = Environment.TickCount;

            // The set starts with every requested GUID and only shrinks, through the removals
            // after the permission check.
            HashSet<Guid> result = new HashSet<Guid>();

            // The set drops duplicate branch GUIDs and skips null entries, so each branch is
            // looked up and checked only once.
            foreach (PendingBranch branch in branches)
            {
                if (branch == null || branch.Branch == null)
                    continue;

                result.Add(branch.Branch.GUID);
            }

            // One query for all the distinct GUIDs, not one query per branch.
            List<BranchInfo> branchInfos = Data.DataQueryFactory.Get().GetBranchInfos(
                orgId, repId, result.ToList());

            // All three lists are built from the same branchInfos, so allowedList[i] answers for
            // branchInfos[i]. Any reordering or filtering of branchInfos must happen before all
            // three projections.
            List<bool> allowedList = SecurityManager.SecurityFactory.GetCheckPermission(orgId).
                CheckRepObjectsPermission(orgId, repId,
                    branchInfos.Select(b => b.Id).ToList(),
                    branchInfos.Select(b => b.Owner).ToList(),
                    branchInfos.Select(b => b.FIdAcl).ToList(),
                    permissions,
                    user,
                    clientMachine);


            // Example: for branchInfos [X, Y] and allowedList [true, false], only Y's GUID is
            // removed from the result.
            for (int i = 0; i < branchInfos.Count; i++)
            {
                if (!allowedList[i])
                    result.Remove(branchInfos[i].GUID);
            }

            // The logged name differs from the method name. Searching the logs for this method's
            // own name finds nothing.
            mLog.DebugFormat("GetBranchGuidsWithPermission time {0} ms", Environment.TickCount - startTime);

            return result;
        }

        /// <summary>
        /// This asks the organization's permission checker directly. When access is denied, it
        /// throws a security ACL exception that names the repository and the permission.
        /// </summary>
        static void CheckRepositoryPermission(
            uint orgId, 
            RepId repId, 
            Permissions permission, 
            SEID user,
            string clientMachine)
        {
            // Returns as soon as the checker grants the permission, so the throw below runs only
            // on denial.
            if (SecurityManager.SecurityFactory.GetCheckPermission(orgId).
                CheckRepositoryPermission(orgId, repId, permission, user, clientMachine))
                return;

            // The exception object comes from NewSecurityAclException and is thrown here.
            // permission.ToString() gives the enum member name, such as view.
            throw SecurityManager.SecurityHandler.NewSecurityAclException(
                new SOTRepository(repId),
                permission.ToString());
        }
    }
}
