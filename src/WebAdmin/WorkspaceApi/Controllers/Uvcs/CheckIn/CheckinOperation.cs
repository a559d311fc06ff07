/*
 * Checks in a cloud workspace's pending changes to a connected UVCS repository. RunCheckin narrows
 * the connection's changed tree to the requested paths, attaches item data from the cloud
 * workspace tree and drops SameData changes. Standard workspaces then validate and commit against
 * their loaded changeset. Other workspace types rebuild the changes on the branch head and commit
 * a partial checkin, retrying up to three times when the head moves. Both paths upload file data,
 * commit, release locks and persist the updated connection metadata, then swap workspace data for
 * UVCS blob mappings. A shared set of uploaded revision ids lets retries skip data already sent
 * and lets a failure delete the copied data.
 */
namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using Codice.CM.Common;
    using Codice.CM.Common.Checkin;
    using Codice.CM.Common.Checkin.Partial;
    using Codice.CM.Common.Checkin.Partial.SameData;
    using Codice.CM.Common.Mount;
    using Codice.CM.Common.Serialization;
    using Codice.CM.Common.Tree;
    using Codice.CM.Common.Workspaces;
    using Codice.CM.Interfaces;
    using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

    /// <summary>
    /// Provides the functionality to run a semi-partial checkin (to match the cloud checkin behavior).
    /// </summary>
    /// <remarks>
    /// This semi-partial checkin just performs a partial checkin on the UVCS head if possible. First, it checks for
    /// sameData replacing any SameData file by its original revision.
    ///
    ///   3 tries will be done:
    ///     - Go to the UVCS head. Get the head changeset tree and (try to) generate the tree equivalent to it from the cloud
    ///       workspace tree.
    ///       - If that's the case, run the partial checkin if possible and return the result. Note the code checks if the head
    ///         is the same as during the whole process, producing new retries if not.
    ///  </remarks>
    public static class CheckinOperation
    {
        /// <summary>
        /// Returns without doing anything when the connection has no changed tree, or when nothing
        /// requested survives filtering or SameData cleanup. bIgnoreCase selects ordinal
        /// case-insensitive or case-sensitive matching for both path lookup and name comparison. An
        /// exception from either checkin path is rethrown after the data still tracked as uploaded
        /// has been deleted from UVCS.
        /// </summary>
        public static void RunCheckin(
            uint cloudOrgId,
            RepId cloudWkRepId,
            List<string> itemsToCheckIn,
            string comment,
            TreeNode cloudWkTree,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            BranchInfo coBranch,
            bool bIgnoreCase,
            Guid updateMetadataTrId,
            SEID user)
        {
            // No pending changes are recorded on the connection, so there is nothing to check in.
            if (uvcsConnection.Metadata.ChangedTree == null ||
                !uvcsConnection.Metadata.ChangedTree.HasChildren)
                return;

            StringComparer comparer = bIgnoreCase ?
                StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

            StringComparison nameComparison = bIgnoreCase ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // Keeps only the entries of the connection's changed tree that match the paths in
            // itemsToCheckIn.
            WorkspaceTreeChangedNode chgTree = BuildWorkspaceChangedTree.ForCmPaths<WorkspaceTreeChangedNode>(
                itemsToCheckIn, false, uvcsConnection.Metadata.ChangedTree, false, null, comparer, nameComparison);

            if (chgTree == null || !chgTree.HasChildren)
                return;

            // Fills move references in place on chgTree, which every later step receives.
            FillMoveReferences.Fill(chgTree);

            // The hash algorithm filter is built once for the cloud workspace repository and used
            // only while filling item data.
            HashAlgorithmFilter algorithmFilter = Codice.CM.Server.Checkin.BuildHashAlgorithmFilter.Build(
                cloudOrgId, cloudWkRepId, user);

            // Attaches item data from the cloud workspace tree to chgTree's nodes.
            // GetCheckinItemDataToUpload later reads it back as CloudWorkspaceCheckinItemData.
            FillCheckinItemData.FromCloudWorkspaceTree(cloudOrgId, cloudWkRepId,
                chgTree, cloudWkTree, comparer, algorithmFilter, user);

            // Cleanup may return a smaller tree and may already have persisted new connection
            // metadata, so the emptiness check is repeated below.
            chgTree = CleanSameData.Clean(cloudOrgId, cloudWkRepId,
                chgTree, coBranch, uvcsConnection, updateMetadataTrId, user);

            if (chgTree == null || !chgTree.HasChildren)
                return;

            // Built once from the final local tree and shared by every retry and by the metadata
            // updates.
            CheckinChangesFinder<WorkspaceTreeChangedNode> localChgFinder =
                CheckinChangesFinder<WorkspaceTreeChangedNode>.Build(chgTree);

            // We keep track of them (locally) to avoid uploading them twice
            var alreadyUploadedRevisionIds = new HashSet<long>();

            try
            {
                // Standard workspaces check in against their loaded changeset with no retries.
                // Every other type goes through the head-based partial checkin.
                if (uvcsConnection.Metadata.WorkspaceType == Codice.CM.Common.Workspaces.UvcsConnectionWorkspaceType.Standard)
                {
                    StandardCheckin(cloudOrgId, cloudWkRepId, chgTree, comment, coBranch, uvcsConnection,
                        localChgFinder, alreadyUploadedRevisionIds, updateMetadataTrId, user);
                    return;
                }

                PartialCheckinOnHeadTreeWithRetries(cloudOrgId, cloudWkRepId, chgTree, comment, coBranch,
                    uvcsConnection, localChgFinder, nameComparison,
                    alreadyUploadedRevisionIds, updateMetadataTrId, user);
            }
            catch
            {
                // Deletes the UVCS data copied so far. PerformCheckinToUvcsRepo clears the set as
                // soon as a commit succeeds, so this never deletes data that a committed changeset
                // uses.
                CopyDataFromWorkspaceToUvcs.DeleteCopiedFilesData(
                    uvcsConnection.Metadata.Server,
                    uvcsConnection.Metadata.RepositoryId,
                    alreadyUploadedRevisionIds.ToList(),
                    GetTargetHandler.GetItemHandler(uvcsConnection.Metadata.Server));
                throw;
            }
        }

        /// <summary>
        /// Each of up to three attempts reads the branch head, merges the local changes onto the
        /// head tree, checks permissions, uploads data, confirms the head is unchanged and commits
        /// on it. An attempt restarts when the merged tree can't be generated, the permission check
        /// fails, the head moves during upload or the commit needs a merge. After the third failed
        /// attempt it throws GAME_UI_CI_HEAD_OUT_OF_DATE_ERROR, naming the repository and server.
        /// </summary>
        static void PartialCheckinOnHeadTreeWithRetries(
            uint cloudOrgId,
            RepId cloudWkRepId,
            WorkspaceTreeChangedNode chgTree,
            string comment,
            BranchInfo coBranch,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            CheckinChangesFinder<WorkspaceTreeChangedNode> localChgFinder,
            StringComparison nameComparison,
            HashSet<long> alreadyUploadedRevisionIds,
            Guid updateMetadataTrId,
            SEID user)
        {
            for (int i = 0; i < 3; i++)
            {
                // It's important to read the head outside the transaction so subsequent checkins can't commit a
                // different tree using the same head and also to keep it consistent with the workingTree generated instead of
                // getting a different changeset for the comment and the workingTree in the case of a race condition
                long headCsetId = GetUvcsHead(
                    uvcsConnection.Metadata.Server,
                    uvcsConnection.Metadata.RepositoryId,
                    coBranch.Id);

                // Collects the added directories reused from the head while the merged tree is
                // generated. They are passed on to the connection update.
                AddedDirsLoadedFromHead mergeData = new AddedDirsLoadedFromHead();

                // A false result means no tree could be generated for this head, so the loop
                // retries with a freshly read head.
                if (!GenerateHeadChangedTree.Try(
                        uvcsConnection.Metadata.Server,
                        uvcsConnection.Metadata.RepositoryId,
                        headCsetId,
                        chgTree,
                        mergeData,
                        localChgFinder,
                        nameComparison,
                        out WorkspaceTreeChangedNode headChgTree))
                    continue;

                // Success with a null tree means nothing is left to commit on this head. Any
                // directories reused from the head are still written back to the connection.
                if (headChgTree == null)
                {
                    if (mergeData.IsEmpty())
                        return;

                    UpdateReusedDirsOnUvcsConnection(
                        cloudOrgId,
                        cloudWkRepId,
                        uvcsConnection,
                        mergeData.GetMountAddedDirsLoadedFromHead(MountPointId.WORKSPACE_ROOT),
                        localChgFinder,
                        updateMetadataTrId,
                        user);
                    return;
                }

                // Any error type other than None starts another attempt. Three failures end with
                // the head-out-of-date exception.
                if (!TryPartialCheckin(
                        uvcsConnection.Metadata.Server,
                        uvcsConnection.Metadata.RepositoryId,
                        headCsetId,
                        coBranch.Id,
                        headChgTree,
                        comment))
                    continue;

                // Data is uploaded before the head is rechecked. Its ids stay in the shared set,
                // so a later attempt uploads only data not yet sent.
                List<CloudWorkspaceCheckinItemData> uploadedCiData = UploadUvcsData(
                    cloudOrgId,
                    cloudWkRepId,
                    headChgTree,
                    uvcsConnection.Metadata.Server,
                    uvcsConnection.Metadata.RepositoryId,
                    alreadyUploadedRevisionIds,
                    user);

                // The head moved during upload, for example it was read as 40 and is now 41. The
                // merged tree is stale, so the loop retries from the new head.
                if (headCsetId != GetUvcsHead(
                        uvcsConnection.Metadata.Server,
                        uvcsConnection.Metadata.RepositoryId,
                        coBranch.Id))
                    continue;

                try
                {
                    PerformCheckinToUvcsRepo(
                        cloudOrgId,
                        cloudWkRepId,
                        chgTree,
                        headChgTree,
                        headCsetId,
                        comment,
                        coBranch,
                        uvcsConnection,
                        localChgFinder,
                        alreadyUploadedRevisionIds,
                        mergeData.GetMountAddedDirsLoadedFromHead(MountPointId.WORKSPACE_ROOT),
                        updateMetadataTrId,
                        user);
                }
                catch (CmMergeNeededException)
                {
                    // A merge is not supported, so race condition so retry
                    // Better this way than locking the connection or forcing dirty tree generations
                    continue;
                }

                // Data is used at the real UVCS repo and in the cloud workspace list.
                // Probably no one else will refer to this file revision data (diffs are generated
                // using the changeset trees instead a file revision to changeset relation).
                // A cleanup job should get rid of these leaked records in the future.
                TryReplaceWorkspaceDataByUvcsBlobMappings(
                    cloudOrgId,
                    cloudWkRepId,
                    uvcsConnection.Metadata.Server,
                    uvcsConnection.Metadata.RepositoryId,
                    uploadedCiData);

                return;
            }

            // Reached only when all three attempts ended with continue.
            throw new CmException(
                "GAME_UI_CI_HEAD_OUT_OF_DATE_ERROR",
                GetUvcsRepositoryName.Get(
                    uvcsConnection.Metadata.Server,
                    uvcsConnection.Metadata.RepositoryId) + "@" + uvcsConnection.Metadata.Server);
        }

        /// <summary>
        /// Commits against the connection's loaded changeset instead of the head, with no retry.
        /// The commit and upload use a clone that keeps move references, while chgTree itself is
        /// still passed on for lock release and connection updates.
        /// </summary>
        static void StandardCheckin(
            uint cloudOrgId,
            RepId cloudWkRepId,
            WorkspaceTreeChangedNode chgTree,
            string comment,
            BranchInfo coBranch,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            CheckinChangesFinder<WorkspaceTreeChangedNode> localChgFinder,
            HashSet<long> alreadyUploadedRevisionIds,
            Guid updateMetadataTrId,
            SEID user)
        {
            ChangedNode headChgTree = CloneChangedNodeWithMoveReferences.Clone(chgTree);

            // Runs the server-side validations without making changes, before any data is
            // uploaded.
            TryCheckin(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                uvcsConnection.Metadata.LoadedChangesetId,
                coBranch.Id,
                headChgTree,
                comment);

            List<CloudWorkspaceCheckinItemData> uploadedCiData = UploadUvcsData(
                cloudOrgId,
                cloudWkRepId,
                headChgTree,
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                alreadyUploadedRevisionIds,
                user);

            // An empty reused-directories set is passed because no head tree was merged here.
            PerformCheckinToUvcsRepo(
                cloudOrgId,
                cloudWkRepId,
                chgTree,
                headChgTree,
                uvcsConnection.Metadata.LoadedChangesetId,
                comment,
                coBranch,
                uvcsConnection,
                localChgFinder,
                alreadyUploadedRevisionIds,
                new MountAddedDirsLoadedFromHead(),
                updateMetadataTrId,
                user);

            // Data is used at the real UVCS repo and in the cloud workspace list.
            // Probably no one else will refer to this file revision data (diffs are generated
            // using the changeset trees instead a file revision to changeset relation).
            // A cleanup job should get rid of these leaked records in the future.
            TryReplaceWorkspaceDataByUvcsBlobMappings(
                cloudOrgId,
                cloudWkRepId,
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                uploadedCiData);
        }

        /// <summary>
        /// Commits headChgTree with targetCsetId as its parent, then releases locks on the
        /// checked-out files and writes the new trees and changeset into the connection metadata.
        /// If the commit throws, including CmMergeNeededException, the uploaded set is left
        /// untouched so the caller can retry or clean up.
        /// </summary>
        static void PerformCheckinToUvcsRepo(
            uint cloudOrgId,
            RepId cloudWkRepId,
            WorkspaceTreeChangedNode chgTree,
            ChangedNode headChgTree,
            long targetCsetId,
            string comment,
            BranchInfo coBranch,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            CheckinChangesFinder<WorkspaceTreeChangedNode> localChgFinder,
            HashSet<long> alreadyUploadedRevisionIds,
            MountAddedDirsLoadedFromHead mountAddedDirsLoadedFromHead,
            Guid updateMetadataTrId,
            SEID user)
        {
            CheckInResult ciResult = CheckinOnUvcs(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                targetCsetId,
                coBranch.Id,
                headChgTree,
                comment);

            // After the commit the uploaded data belongs to the new changeset. Clearing the set
            // stops RunCheckin's failure handler from deleting it if lock release or the metadata
            // update throws.
            alreadyUploadedRevisionIds.Clear();

            ReleaseLocks(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                uvcsConnection.Id,
                coBranch,
                chgTree,
                ciResult.Tree);

            UpdateUvcsConnection(
                cloudOrgId,
                cloudWkRepId,
                uvcsConnection,
                targetCsetId,
                ciResult,
                headChgTree,
                mountAddedDirsLoadedFromHead,
                localChgFinder,
                updateMetadataTrId,
                user);
        }

        /// <summary>
        /// Copies the file data of headChgTree items not uploaded yet to UVCS, and returns the list
        /// it attempted.
        /// </summary>
        static List<CloudWorkspaceCheckinItemData> UploadUvcsData(
            uint cloudOrgId,
            RepId cloudWkRepId,
            ChangedNode headChgTree,
            string uvcsServer,
            RepId uvcsRepId,
            HashSet<long> alreadyUploadedRevisionIds,
            SEID user)
        {
            List<CloudWorkspaceCheckinItemData> ciDataToUpload = GetCheckinItemDataToUpload(
                headChgTree, alreadyUploadedRevisionIds);

            try
            {
                CopyDataFromWorkspaceToUvcs.Copy(
                    cloudOrgId,
                    cloudWkRepId,
                    ciDataToUpload,
                    uvcsServer,
                    uvcsRepId,
                    GetTargetHandler.GetItemHandler(uvcsServer),
                    user);
                // The finally block records these ids on this successful path as well.
                return ciDataToUpload;
            }
            finally
            {
                // Adding in the finally block in case the copy fails and some items are missing and some others are not
                for (int i = 0; i < ciDataToUpload.Count; i++)
                {
                    alreadyUploadedRevisionIds.Add(ciDataToUpload[i].CloudWorkspaceFileRevisionId);
                }
            }
        }

        /// <summary>
        /// Registers blob mappings from each cloud workspace revision to its new UVCS id, pairing
        /// the two lists by position, then deletes the workspace copies of that data. Any failure
        /// is only logged, because the changeset is already committed.
        /// </summary>
        static void TryReplaceWorkspaceDataByUvcsBlobMappings(
            uint cloudOrgId,
            RepId cloudWkRepId,
            string uvcsServer,
            RepId uvcsRepId,
            List<CloudWorkspaceCheckinItemData> uploadedCiData)
        {
            try
            {
                List<long> uploadedWorkspaceRevIds = uploadedCiData
                    .Select(ciData => ciData.CloudWorkspaceFileRevisionId).ToList();

                // Register the blob mappings using the workspace records. In this approach (merge ciTree+headTree)
                // merge revisions (different ids) could be posted twice.
                CopyDataFromWorkspaceToUvcs.RegisterUvcsBlobMappings(
                    cloudOrgId,
                    cloudWkRepId,
                    uvcsServer,
                    uvcsRepId,
                    uploadedWorkspaceRevIds,
                    uploadedCiData.Select(ciData => ciData.NewId).ToList());

                CopyDataFromWorkspaceToUvcs.DeleteWorkspaceFilesData(
                    cloudOrgId,
                    cloudWkRepId,
                    uploadedWorkspaceRevIds);
            }
            catch (Exception ex)
            {
                // Avoid any error after the checkin as the result is already committed
                mLog.WarnFormat(
                    "The workspace data could not be replaced by the UVCS blob mappings. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the changeset the branch currently points to. A missing branch raises
        /// BR_NOT_FOUND with the branch id, repository name and server.
        /// </summary>
        static long GetUvcsHead(string server, RepId repId, long brId)
        {
            BranchInfo brInfo = GetTargetHandler.GetBranchHandler(server).GetBranchInfo(repId, brId);

            if (brInfo != null)
                return brInfo.Changeset;

            // Should never happen!
            throw new CmException(
                "BR_NOT_FOUND", brId + "@" + GetUvcsRepositoryName.Get(server, repId) + "@" + server);
        }

        /// <summary>
        /// Returns true only when the partial permission check on the workspace root reports
        /// ErrorType.None.
        /// </summary>
        static bool TryPartialCheckin(
            string server, RepId repId, long headCsetId, long coBrId, ChangedNode chgTree, string comment)
        {
            // Partial permissions checker does permission checks, but additionally it reports back a missing item error if the parent is not loaded
            // For the semi partial checkin, we have the full tree, but in other scenarios missing items can happen.
            return Codice.CM.Common.Checkin.Partial.CheckinPermissionsChecker.CheckPermissions(
                Codice.CM.Common.Mount.MountPointId.WORKSPACE_ROOT, repId,
                chgTree, headCsetId, coBrId, comment, false, null, GetTargetHandler.GetItemHandler(server))
                    == Codice.CM.Common.Checkin.Partial.CheckinPermissionsChecker.ErrorType.None;
        }

        /// <summary>
        /// Sends the comment and the loaded changeset to the item handler's TryCheckIn. The result
        /// is not inspected, so only an exception thrown by that call affects the caller.
        /// </summary>
        static void TryCheckin(
            string server, RepId repId, long loadedCsetId, long coBrId, ChangedNode chgTree, string comment)
        {
            TryCheckinSource source = new TryCheckinSource();
            source.comment = comment;
            source.loadedChangesetId = loadedCsetId;

            // The tryCheckin will trigger the different validations without doing any change.
            GetTargetHandler.GetItemHandler(server).TryCheckIn(
                repId, coBrId, chgTree, source, TryCheckinOptions.None);
        }

        /// <summary>
        /// Commits headChgTree in a new transaction set on the current call context, with
        /// headCsetId as the parent changeset. Any failure rolls the transaction back and rethrows.
        /// After-triggers run only once the commit has succeeded, and only when the result reports
        /// one.
        /// </summary>
        static Codice.CM.Common.CheckInResult CheckinOnUvcs(
            string server,
            RepId repId,
            long headCsetId,
            long coBrId,
            ChangedNode headChgTree,
            string comment)
        {
            IRepositoryHandler repositoryHandler = GetTargetHandler.GetRepositoryHandler(server);

            Codice.CM.Common.CheckInResult ciResult;
            // A new id on every call, so each retry gets its own transaction.
            Guid trId = System.Guid.NewGuid();
            CmCallContext.Current.SetCurrentTransaction(trId);
            try
            {
                IItemHandler itemHandler = GetTargetHandler.GetItemHandler(server, out bool localServer);

                if (!localServer)
                    // Due to a native lib context issue, we need to clone.
                    headChgTree = CloneChangedNodeWithMoveReferences.Clone(headChgTree);

                ciResult = itemHandler.CheckIn(repId, coBrId, headChgTree,
                    new CheckinSource()
                    {
                        parentCset = headCsetId,
                        comment = comment,
                    },
                    CheckinOptions.None);

                repositoryHandler.RepCommitTransaction(trId);
            }
            catch
            {
                TryRollbackTransaction(server, repId, trId, repositoryHandler);
                throw;
            }

            if (!ciResult.HasAfterTrigger)
                return ciResult;

            GetTargetHandler.GetTriggerHandler(server).ExecuteAfterTrigger(trId);
            return ciResult;
        }

        /// <summary>
        /// Rollback errors are only logged, so the original checkin exception is the one rethrown.
        /// </summary>
        static void TryRollbackTransaction(
            string server, RepId repId, Guid trId, IRepositoryHandler repositoryHandler)
        {
            try
            {
                repositoryHandler.RepRollbackTransaction(trId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "An error occurred trying to rollback transaction {0} at {1}@{2}. Error:{3}",
                    trId, repId, server, ex.Message);
            }
        }

        /// <summary>
        /// Gathers the checked-out file revisions under chgTree. When the checkout branch has a
        /// lock rule, it asks the server to edit their locks as a Checkin against the committed
        /// tree. Returns early when there are no revisions, no rule or no locks.
        /// </summary>
        static void ReleaseLocks(
            string server, RepId repId, Guid wkGuid, BranchInfo coBranch,
            WorkspaceTreeChangedNode chgTree, TreeNode ciTree)
        {
            // The checkin must release the checked-out file revisions locked during the local cset
            // and lock the involved file revisions in the branch.
            List<RevisionInfo> coFileRevisions = new List<RevisionInfo>();
            FindLocks.FindCheckedOutFileRevisionsForSubTree(chgTree, coFileRevisions);

            if (coFileRevisions.Count == 0)
                return;

            LockRule rule = GetLockRule.FromCheckoutBranch(server, repId, coBranch);

            if (rule == null) // Lock support not configured using pavacl
                return;

            List<LockRepItem> locks = FindLocks.GetLocksToCheckIn(server, repId, coFileRevisions, ciTree, coBranch.Id);

            if (locks.Count == 0)
                return;

            GetTargetHandler.GetItemHandler(server).EditLockedItems(
                repId, coBranch.Id, locks.ToArray(), wkGuid, EditLockType.Checkin);
        }

        /// <summary>
        /// Used when the merged tree came back empty but directories were reused from the head.
        /// Only the workspace trees are updated, then the metadata is persisted.
        /// </summary>
        static void UpdateReusedDirsOnUvcsConnection(
            uint orgId,
            RepId cloudWkRepId,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            MountAddedDirsLoadedFromHead reusedDirs,
            IChangesFinder localChgFinder,
            Guid updateMetadataTrId,
            SEID user)
        {
            UpdateWorkspaceTrees.UpdateFromReusedDirs(
                uvcsConnection,
                reusedDirs,
                localChgFinder);

            // The id returned by the persist call replaces the in-memory metadata id.
            uvcsConnection.Metadata.Id = UpdateUvcsConnectionMetadata.WithTransactionId(
                orgId,
                cloudWkRepId,
                uvcsConnection.Id,
                uvcsConnection.Metadata,
                updateMetadataTrId,
                user);
        }

        /// <summary>
        /// Updates the workspace trees from the commit result and the reused directories, moves the
        /// loaded and target changesets forward where they apply, then persists the metadata.
        /// </summary>
        static void UpdateUvcsConnection(
            uint orgId,
            RepId cloudWkRepId,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            long headCsetId,
            CheckInResult ciResult,
            ChangedNode headChangedTree,
            MountAddedDirsLoadedFromHead reusedDirs,
            IChangesFinder localChgFinder,
            Guid updateMetadataTrId,
            SEID user)
        {
            UpdateWorkspaceTrees.UpdateFromCheckinResult(
                uvcsConnection,
                ciResult.Tree,
                headChangedTree,
                reusedDirs,
                localChgFinder);

            // Moves the loaded changeset forward only when the commit was made on it. If loaded is
            // 10, a commit on 10 that creates 11 sets it to 11, while a commit on head 12 leaves
            // it at 10. The id is narrowed to int.
            if (headCsetId == uvcsConnection.Metadata.LoadedChangesetId)
                uvcsConnection.Metadata.LoadedChangesetId = (int)ciResult.CreatedChangesetId;

            // Connections that target a changeset follow the newly created one.
            if (uvcsConnection.Metadata.TargetType == UvcsConnectionTargetType.Changeset)
                uvcsConnection.Metadata.TargetId = (int)ciResult.CreatedChangesetId;

            uvcsConnection.Metadata.Id = UpdateUvcsConnectionMetadata.WithTransactionId(
                orgId,
                cloudWkRepId,
                uvcsConnection.Id,
                uvcsConnection.Metadata,
                updateMetadataTrId,
                user);
        }

        /// <summary>
        /// Walks headChgTree breadth-first, collecting upload data. Deleted nodes and move sources
        /// are skipped along with their subtrees, and nodes with children are only descended into.
        /// Any other node contributes its data when it is CloudWorkspaceCheckinItemData with a
        /// positive revision id not already in the uploaded set, so the default -1 is excluded.
        /// </summary>
        static List<CloudWorkspaceCheckinItemData> GetCheckinItemDataToUpload(
            Codice.CM.Common.Tree.ChangedNode headChgTree, HashSet<long> alreadyUploadedRevisionIds)
        {
            var result = new List<CloudWorkspaceCheckinItemData>();

            if (!headChgTree.HasChildren)
                return result;

            Queue<Codice.CM.Common.Tree.ChangedNode> dirsToProcess = new Queue<ChangedNode>();
            dirsToProcess.Enqueue(headChgTree);

            while (dirsToProcess.Count > 0)
            {
                Codice.CM.Common.Tree.ChangedNode currentDir = dirsToProcess.Dequeue();

                foreach (Codice.CM.Common.Tree.ChangedNode child in currentDir.Children)
                {
                    if (child.Deleted || child.MovedSrc)
                        continue;

                    if (child.HasChildren)
                    {
                        dirsToProcess.Enqueue(child);
                        continue;
                    }

                    if (!(child.CheckinData is CloudWorkspaceCheckinItemData ciData) ||
                        ciData.CloudWorkspaceFileRevisionId <= 0 ||
                        alreadyUploadedRevisionIds.Contains(ciData.CloudWorkspaceFileRevisionId))
                        continue;

                    result.Add(ciData);
                }
            }

            return result;
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("WorkspaceApi");
    }
}
