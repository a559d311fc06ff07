/*
 * Publishes a workspace's changes to a branch of another repository. It checks that publishing is
 * allowed and diffs the workspace's base and head changesets. It then finds the last synced target
 * changeset by its stored GUID and builds a changed tree on top of that changeset's tree.
 * PublishChanges validates the checkin, copies file data and checks in inside one explicit
 * transaction that also holds the locks. It then points the workbench's blob mappings at the
 * copied data. The filesToUpload list is shared: BuildChangedTree receives it empty, and the copy,
 * cleanup and mapping steps consume it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.CloudWorkspace
{
    /// <summary>
    /// Publishes the changes between the workspace's base and head changesets to a target branch,
    /// or to a sub-branch of it, in the target repository.
    /// </summary>
    internal static class PublishUvcsWorkspaceChanges
    {
        /// <summary>
        /// Returns PublishResult.Empty when the diff is empty. Otherwise it returns a result
        /// carrying the GUID of the new target changeset, plus the sub-branch name when publishing
        /// on a sub-branch.
        /// </summary>
        internal static Common.Workspaces.PublishResult Publish(
            uint orgId,
            RepId repId,
            Guid connectionId,
            string targetServer,
            RepId targetRepId,
            int targetBranchId,
            string comment,
            bool bPublishOnSubbranch,
            string subbranchName,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // The out values are the base and head changeset ids in the workspace repository, and
            // the GUID string of the target changeset the workspace is synced with.
            CheckAllowedPublishOperation.Check(
                orgId, repId,
                out long baseCsetId, out string syncTargetCsetGuid, out long headCsetId);

            // The diff runs between the base and head changesets checked by
            // CheckAllowedPublishOperation.
            List<Common.Merge.Difference> diffs = Diff(
                orgId, repId, baseCsetId, headCsetId, user, clientMachine);

            // With no changes nothing is checked in. The sync attribute only moves to the new
            // head, so the next publish diffs from here.
            if (diffs.Count == 0)
            {
                // The early return skips every target-repository lookup, so an empty publish never
                // touches the target repository or branch.
                WorkbenchSyncChangesetAttribute.MoveExistingValue(
                    orgId, repId, headCsetId);

                return Common.Workspaces.PublishResult.Empty;
            }

            // The GUID is resolved in targetRepId, not repId. The resulting id is the base tree
            // for the changed tree, the parent of the new checkin and the starting changeset of a
            // new sub-branch, so all three line up.
            long syncTargetCsetId = GetChangesetId(
                orgId, targetRepId, syncTargetCsetGuid, user, clientMachine);

            // BuildChangedTree receives this list empty. Copy, DeleteCopiedFilesData and
            // ReplaceWorkbenchDataByUvcsBlobMappings later work on its contents, so the same
            // instance must flow through all of them.
            List<SourceFileData> filesToUpload = new List<SourceFileData>();
            ChangedNode changedTree = BuildChangedTree(
                orgId, targetRepId, syncTargetCsetId, diffs,
                filesToUpload, user, clientMachine);

            BranchInfo targetBranch = GetBranchHandler().GetBranchInfo(
                orgId, targetRepId, targetBranchId,
                Constants.IMPLICIT_TRANSACTION, user, clientMachine);

            // A null branch for the requested id is reported as BR_NOT_FOUND with that id. No
            // sub-branch has been created at this point.
            if (targetBranch == null)
                throw new CmException("BR_NOT_FOUND", new object[] { targetBranchId });

            // publishBranch stays the target branch unless a sub-branch is requested.
            // createdPublishBranch records whether this call created the branch, and that decides
            // cleanup below.
            BranchInfo publishBranch = targetBranch;
            bool createdPublishBranch = false;

            if (bPublishOnSubbranch)
            {
                // Without a given name a unique "pr-" name is generated from a GUID in its
                // 32-digit "N" form.
                publishBranch = GetOrCreateSubbranch(
                    orgId, repId, targetRepId, targetBranch,
                    subbranchName ?? "pr-" + Guid.NewGuid().ToString("N"),
                    syncTargetCsetId, user, clientMachine,
                    out createdPublishBranch);
            }

            long newTargetCsetId;
            try
            {
                // CmMergeNeededException is matched by the first catch clause, so the filtered
                // clause below never sees it.
                newTargetCsetId = PublishChanges(
                    orgId, repId, connectionId,
                    targetServer, targetRepId, syncTargetCsetId, publishBranch,
                    changedTree, filesToUpload, comment,
                    user, clientMachine, ct);
            }
            catch (CmMergeNeededException)
            {
                // A merge-needed failure is reported as the sub-branch being in use, or as
                // conflicts on the target branch. A branch this call created is not deleted in
                // that case.
                throw bPublishOnSubbranch ?
                    BuildBranchInUseException(
                        orgId, repId, publishBranch.BranchName) :
                    BuildFoundConflictsException(
                        orgId, repId, targetBranch.BranchName);
            }
            catch (Exception) when (createdPublishBranch)
            {
                // The filter lets this clause run only for a branch this call created. A reused
                // sub-branch or the target branch itself is never deleted here. A delete failure
                // is logged, and the original exception is rethrown.
                TryDeleteBranch(
                    orgId, targetRepId, publishBranch, user, clientMachine);
                throw;
            }

            // The new changeset is reloaded from the target repository to obtain its GUID, which
            // both the sync attribute and the returned result carry.
            ChangesetInfo newTargetCsetInfo = GetChangesetInfo(
                orgId, targetRepId, newTargetCsetId, user, clientMachine);

            // The workspace head is linked to the new target changeset GUID so that the next
            // publish starts from it.
            WorkbenchSyncChangesetAttribute.Set(
                orgId, repId, headCsetId, newTargetCsetInfo.GUID.ToString());

            // Publishing to a sub-branch leaves the connection's loaded changeset on the target
            // branch unchanged.
            if (bPublishOnSubbranch)
            {
                // The returned branch name is the full path, for example "/main/pr-…" when the
                // target is "/main".
                return Common.Workspaces.PublishResult.BuildOnSubbranch(
                    newTargetCsetInfo.GUID.ToString(), publishBranch.BranchName);
            }

            // Only publishes to the target branch itself move the connection's loaded changeset.
            UpdateLoadedChangeset(
                orgId, repId, connectionId, targetBranchId, newTargetCsetInfo);

            return Common.Workspaces.PublishResult.BuildOnTargetBranch(
                newTargetCsetInfo.GUID.ToString());
        }

        /// <summary>
        /// Builds the sub-branch path as the target branch name, "/", and the given name; for
        /// example, "/main" and "fix" give "/main/fix". It returns an existing branch at that path
        /// only if its Changeset equals syncTargetCsetId. Otherwise it creates one.
        /// createdPublishBranch is true only on creation.
        /// </summary>
        static BranchInfo GetOrCreateSubbranch(
            uint orgId,
            RepId repId,
            RepId targetRepId,
            BranchInfo targetBranch,
            string subbranch,
            long syncTargetCsetId,
            SEID user,
            string clientMachine,
            out bool createdPublishBranch)
        {
            string subbranchPath = targetBranch.BranchName + "/" + subbranch;

            BranchInfo existingBranch = GetBranchHandler().GetBranchInfoByName(
                orgId, targetRepId, subbranchPath,
                Constants.IMPLICIT_TRANSACTION, user, clientMachine);

            if (existingBranch != null)
            {
                // An existing sub-branch is reused only if it still starts at the sync changeset.
                // Otherwise it holds other work.
                if (existingBranch.Changeset != syncTargetCsetId)
                    throw BuildBranchInUseException(orgId, repId, subbranchPath);

                createdPublishBranch = false;
                return existingBranch;
            }

            // The new branch takes the short name rather than the full path. It sets the target
            // branch as parent and the sync changeset as its start, so its base matches the tree
            // the changes were built against.
            BranchInfo branchToCreate = new BranchInfo();
            branchToCreate.Name = subbranch;
            branchToCreate.Changeset = syncTargetCsetId;
            branchToCreate.ParentBranch = targetBranch.Id;
            branchToCreate.RepId = targetRepId;

            try
            {
                BranchInfo branch = GetBranchHandler().CreateBranch(
                    orgId, branchToCreate,
                    user, Constants.IMPLICIT_TRANSACTION,
                    user, clientMachine);

                createdPublishBranch = true;
                return branch;
            }
            catch (CmException e) when (e.KeyMessage == "BRANCH_ALREADY_EXISTS")
            {
                // The lookup found no branch but creation reports it exists, so another caller
                // created it in between. That case is reported the same as an in-use branch.
                throw BuildBranchInUseException(orgId, repId, subbranchPath);
            }
        }

        /// <summary>
        /// Runs in the implicit transaction and never throws, so the caller's rethrow keeps the
        /// original exception.
        /// </summary>
        static void TryDeleteBranch(
            uint orgId,
            RepId targetRepId,
            BranchInfo branch,
            SEID user,
            string clientMachine)
        {
            try
            {
                GetBranchHandler().DeleteBranch(
                    orgId, targetRepId, branch.Id,
                    DeleteBranchOptions.None,
                    Constants.IMPLICIT_TRANSACTION,
                    user, clientMachine);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error deleting the publish branch {0} (rep:{1}):{2}{3}{4}",
                    branch.BranchName, targetRepId,
                    e.Message, Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// The first message argument is the workspace repository's name (repId), not the target
        /// repository's.
        /// </summary>
        static CmException BuildFoundConflictsException(
            uint orgId, RepId repId, string targetBranch)
        {
            return new CmException(
                "WORKBENCH_PUBLISH_FOUND_CONFLICTS",
                new object[] { GetWorkbenchName(orgId, repId), targetBranch });
        }

        static CmException BuildBranchInUseException(
            uint orgId, RepId repId, string subbranch)
        {
            return new CmException(
                "WORKBENCH_PUBLISH_BRANCH_IN_USE",
                new object[] { GetWorkbenchName(orgId, repId), subbranch });
        }

        /// <summary>
        /// Performs a fresh repository query on each call. It is used only while building an
        /// exception.
        /// </summary>
        static string GetWorkbenchName(uint orgId, RepId repId)
        {
            return Data.RepositoryQueryFactory.Get()
                .GetRepositoryInfo(orgId, repId).Name;
        }

        /// <summary>
        /// Loads the head changeset, throwing CHANGESET_DOESNTEXIST if it is missing. It then diffs
        /// from the base changeset over the whole tree "/" with ReturnForApplying and returns only
        /// the list of differences.
        /// </summary>
        static List<Common.Merge.Difference> Diff(
            uint orgId,
            RepId repId,
            long baseCsetId,
            long headCsetId,
            SEID user,
            string clientMachine)
        {
            ChangesetInfo cset = GetChangesetInfo(
                orgId, repId, headCsetId, user, clientMachine);

            return DiffOperation.Diff(
                orgId, repId, baseCsetId, cset,
                null, null,
                "/", DiffModifiers.ReturnForApplying, null, null,
                Constants.IMPLICIT_TRANSACTION,
                user, clientMachine).DiffResult.Diffs;
        }

        /// <summary>
        /// TryCheckin validates the checkin before any file data is copied. Copied data is deleted
        /// if the copy or the checkin fails.
        /// </summary>
        static long PublishChanges(
            uint orgId,
            RepId repId,
            Guid connectionId,
            string targetServer,
            RepId targetRepId,
            long syncTargetCsetId,
            BranchInfo publishBranch,
            ChangedNode changedTree,
            List<SourceFileData> filesToUpload,
            string comment,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // TryCheckin sits outside the try because nothing has been copied yet, so a failure
            // here needs no cleanup.
            TryCheckin(orgId, targetRepId, publishBranch, syncTargetCsetId,
                changedTree, comment, user, clientMachine);

            long newTargetCsetId;
            try
            {
                CopyDataFromWorkbenchToUvcs.Copy(
                    orgId, repId, filesToUpload,
                    targetRepId, user, clientMachine, ct);

                // This is the last cancellation point. ct is not passed to Checkin, so once its
                // transaction starts the publish either commits or rolls back.
                ct.ThrowIfCancellationRequested();

                newTargetCsetId = Checkin(orgId, repId, connectionId,
                    targetRepId, publishBranch, syncTargetCsetId,
                    changedTree, comment, user, clientMachine);
            }
            catch
            {
                // Runs for failures of both the copy and the checkin, including cancellation, so
                // copied data is never left behind by a failed publish.
                CopyDataFromWorkbenchToUvcs.DeleteCopiedFilesData(
                    orgId, targetRepId, filesToUpload, user, clientMachine);
                throw;
            }

            // Blob mappings are replaced only after the checkin has committed, so a failure never
            // leaves the workbench pointing at data that was deleted.
            CopyDataFromWorkbenchToUvcs.
                ReplaceWorkbenchDataByUvcsBlobMappings(
                    orgId, repId, targetServer, targetRepId, filesToUpload);

            return newTargetCsetId;
        }

        /// <summary>
        /// Loads the complete recursive tree of the sync target changeset from the target
        /// repository. It then applies the diffs to that tree, passing the filesToUpload list along
        /// for the later upload steps.
        /// </summary>
        static ChangedNode BuildChangedTree(
            uint orgId,
            RepId targetRepId,
            long syncTargetCsetId,
            List<Common.Merge.Difference> diffs,
            List<SourceFileData> filesToUpload,
            SEID user,
            string clientMachine)
        {
            TreeNode rootNode = GetItemHandler().GetChangesetTree(
                orgId, targetRepId, syncTargetCsetId, "/",
                TreeOptions.Recursive,
                Constants.IMPLICIT_TRANSACTION, user, clientMachine);

            // A null tree means the sync target changeset does not exist in the target repository.
            if (rootNode == null)
                throw new CmException("CHANGESET_DOESNTEXIST", new object[] { syncTargetCsetId });

            return BuildChangedTreeFromDiffs.Build(rootNode, diffs, filesToUpload);
        }

        /// <summary>
        /// A dry run in the implicit transaction, with the loaded changeset set to the sync target.
        /// Its result is discarded, so only the exception it may throw matters.
        /// </summary>
        static void TryCheckin(
            uint orgId,
            RepId targetRepId,
            BranchInfo publishBranch,
            long syncTargetCsetId,
            ChangedNode changedTree,
            string comment,
            SEID user,
            string clientMachine)
        {
            TryCheckinSource source = new TryCheckinSource();
            source.loadedChangesetId = syncTargetCsetId;
            source.comment = comment;

            GetItemHandler().TryCheckIn(
                orgId, targetRepId, publishBranch.Id, changedTree,
                source, TryCheckinOptions.None,
                Constants.IMPLICIT_TRANSACTION, user, clientMachine);
        }

        /// <summary>
        /// Locking, checkin, lock release and commit share the explicit transaction trId. On
        /// success it returns the id of the changeset the checkin created.
        /// </summary>
        static long Checkin(
            uint orgId,
            RepId repId,
            Guid connectionId,
            RepId targetRepId,
            BranchInfo publishBranch,
            long syncTargetCsetId,
            ChangedNode changedTree,
            string comment,
            SEID user,
            string clientMachine)
        {
            // The parent changeset is the sync target, matching the tree that BuildChangedTree
            // modified and the loaded changeset used by TryCheckin.
            CheckinSource source = new CheckinSource();
            source.parentCset = syncTargetCsetId;
            source.comment = comment;

            // The array starts empty so TryUndoLocks has a valid array even if Lock itself throws.
            ExtendedLockRepItem[] lockedItems = Array.Empty<ExtendedLockRepItem>();

            // The transaction is created before the try, so a failure to create it propagates
            // without a rollback attempt.
            Guid trId = TransactionManager.Get().Explicit.Create();

            CheckInResult checkinResult;

            try
            {
                // Lock receives the workspace repository and the connection id as well as the
                // target. Its returned array is kept for both Release and Undo.
                lockedItems = LockItemsToPublish.Lock(
                    orgId, repId, targetRepId, publishBranch,
                    connectionId, changedTree, trId, user, clientMachine);

                checkinResult = GetItemHandler().CheckIn(
                    orgId, targetRepId, publishBranch.Id,
                    changedTree, source,
                    CheckinOptions.None,
                    user, trId, user, clientMachine);

                // Locks are released inside the same transaction, using the tree of the new
                // checkin, so they commit or roll back together with it.
                LockItemsToPublish.Release(
                    orgId, targetRepId, publishBranch, connectionId,
                    lockedItems, checkinResult.Tree, trId, user, clientMachine);

                GetRepositoryHandler().RepCommitTransaction(
                    orgId, trId, user, clientMachine);
            }
            catch
            {
                // Locks are undone before the rollback. Both steps only log their own failures so
                // that the original exception is rethrown.
                TryUndoLocks(
                    orgId, targetRepId, publishBranch,
                    connectionId, lockedItems, trId, user, clientMachine);
                // Rollback runs after the lock undo so that the undo can still act inside the open
                // transaction.
                TryRollbackTransaction(orgId, trId, user, clientMachine);
                throw;
            }

            // Triggers run after the commit. Their failure is logged and does not fail the
            // publish.
            TryRunAfterTriggers(orgId, trId, user, clientMachine);

            // checkinResult is always assigned here, because every failure inside the try
            // rethrows.
            return checkinResult.CreatedChangesetId;
        }

        /// <summary>
        /// Uses the committed transaction id together with IMPLICIT_TRANSACTION. It is called only
        /// after RepCommitTransaction succeeds.
        /// </summary>
        static void TryRunAfterTriggers(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                GetTriggerHandler().ExecuteAfterTrigger(
                    orgId, trId, Constants.IMPLICIT_TRANSACTION,
                    user, clientMachine);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error running the after triggers of the publish. Error:{0}{1}{2}",
                    e.Message, Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Logs and swallows any rollback error so that it cannot replace the exception being
        /// rethrown by Checkin.
        /// </summary>
        static void TryRollbackTransaction(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                GetRepositoryHandler().RepRollbackTransaction(
                    orgId, trId, user, clientMachine);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error rolling back the transaction {0}:{1}{2}{3}",
                    trId, e.Message,
                    Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// lockedItems may be the empty array when Lock threw before returning. Any undo failure is
        /// only logged.
        /// </summary>
        static void TryUndoLocks(
            uint orgId,
            RepId targetRepId,
            BranchInfo publishBranch,
            Guid connectionId,
            ExtendedLockRepItem[] lockedItems,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                LockItemsToPublish.Undo(
                    orgId, targetRepId, publishBranch, connectionId,
                    lockedItems, trId, user, clientMachine);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error undoing the publish locks of branch {0} (rep:{1}):{2}{3}{4}",
                    publishBranch.BranchName, targetRepId,
                    e.Message, Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Looks up a changeset by numeric id and reports a missing one as CHANGESET_DOESNTEXIST
        /// with that id.
        /// </summary>
        static ChangesetInfo GetChangesetInfo(
            uint orgId,
            RepId repId,
            long csetId,
            SEID user,
            string clientMachine)
        {
            ChangesetInfo csetInfo = GetItemHandler().GetChangesetInfo(
                orgId, repId, csetId,
                Constants.IMPLICIT_TRANSACTION, user, clientMachine);

            if (csetInfo == null)
                throw new CmException("CHANGESET_DOESNTEXIST", new object[] { csetId });

            return csetInfo;
        }

        /// <summary>
        /// Looks up a changeset by GUID. A missing one is reported with the GUID string rather than
        /// an id.
        /// </summary>
        static long GetChangesetId(
            uint orgId,
            RepId repId,
            string csetGuid,
            SEID user,
            string clientMachine)
        {
            // Guid.Parse throws FormatException if the stored sync GUID is not a valid GUID.
            ChangesetInfo csetInfo = GetItemHandler().GetChangesetInfo(
                orgId, repId, Guid.Parse(csetGuid),
                Constants.IMPLICIT_TRANSACTION, user, clientMachine);

            if (csetInfo == null)
                throw new CmException("CHANGESET_DOESNTEXIST", new object[] { csetGuid });

            return csetInfo.ChangesetId;
        }

        /// <summary>
        /// Records the connection target as a Branch along with the new changeset id and the
        /// current server time. Convert.ToInt32 throws OverflowException for ids above
        /// Int32.MaxValue.
        /// </summary>
        static void UpdateLoadedChangeset(
            uint orgId,
            RepId repId,
            Guid connectionId,
            int targetBranchId,
            ChangesetInfo newTargetCset)
        {
            Data.WorkspaceStoreFactory.Get().UpdateUvcsConnectionTarget(
                orgId, repId, connectionId,
                targetBranchId, Common.Workspaces.UvcsConnectionTargetType.Branch,
                Convert.ToInt32(newTargetCset.ChangesetId),
                SystemDateTime.GetDateTime());
        }

        /// <summary>
        /// Handlers are resolved by service name from ServiceGarage on every call. The cast throws
        /// InvalidCastException if the service has a different type.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get()
                .FindExternalService("ItemHandler");
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get()
                .FindExternalService("RepositoryHandler");
        }

        static IServerTriggerHandler GetTriggerHandler()
        {
            return (IServerTriggerHandler)ServiceGarage.Get()
                .FindExternalService("TriggerHandler");
        }

        static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get()
                .FindExternalService("BranchHandler");
        }

        /// <summary>
        /// A single logger named "UvcsWorkspace" is shared by every method for the logged cleanup
        /// and trigger failures.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("UvcsWorkspace");
    }
}
