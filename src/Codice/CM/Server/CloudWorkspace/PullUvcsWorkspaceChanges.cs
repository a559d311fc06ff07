/*
 * Pulls new changesets from a branch of a target repository into a workspace repository as one new
 * checkin. Pull reads the target branch head and compares it with the changeset already loaded.
 * Unless pending publishes are discarded, it checks that the last published changeset is already
 * connected to that head. It then diffs the last published changeset against the head and hands
 * the differences to Apply. Apply builds a changed tree over the workspace tree at the sync
 * changeset, assigns new revision ids and saves revision-to-source blob mappings, and checks in
 * inside an explicit transaction; the mappings are deleted if the checkin throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Settings;
using Codice.LogWrapper;

namespace Codice.CM.Server.CloudWorkspace
{
    /// <summary>
    /// Pairs a source data id with the checkin item that BuildBlobMappings gives a new revision id;
    /// the assignment to CheckinData.NewId through this readonly struct compiles and reaches the
    /// shared item only because CheckinData is a reference.
    /// </summary>
    internal readonly struct SourceFileData
    {
        internal readonly long SourceDataId;
        internal readonly CheckinItemData CheckinData;

        internal SourceFileData(long sourceDataId, CheckinItemData checkinData)
        {
            SourceDataId = sourceDataId;
            CheckinData = checkinData;
        }
    }

    /// <summary>
    /// Encodes three pull outcomes with -1 sentinels: Empty (TargetChangesetId -1) means the head
    /// was already loaded; BuildWithoutChanges (ChangesetId -1) means the head moved but nothing
    /// was checked in; BuildWithChanges carries the new workspace changeset id.
    /// </summary>
    internal readonly struct UvcsPullResult
    {
        internal readonly int TargetChangesetId;
        internal readonly Guid TargetChangesetGuid;
        internal readonly long ChangesetId;

        internal bool IsEmpty { get { return TargetChangesetId == -1; } }
        internal bool HasChanges { get { return ChangesetId != -1; } }

        internal static readonly UvcsPullResult Empty = new UvcsPullResult(-1, Guid.Empty, -1);

        internal static UvcsPullResult BuildWithoutChanges(int targetChangesetId,
            Guid targetChangesetGuid)
        {
            return new UvcsPullResult(targetChangesetId, targetChangesetGuid, -1);
        }

        internal static UvcsPullResult BuildWithChanges(int targetChangesetId,
            Guid targetChangesetGuid,
            long changesetId)
        {
            return new UvcsPullResult(targetChangesetId, targetChangesetGuid, changesetId);
        }

        UvcsPullResult(
            int targetChangesetId,
            Guid targetChangesetGuid,
            long changesetId)
        {
            TargetChangesetId = targetChangesetId;
            TargetChangesetGuid = targetChangesetGuid;
            ChangesetId = changesetId;
        }
    }

    internal static class PullUvcsWorkspaceChanges
    {
        /// <summary>
        /// Example: loaded 10, head 14, last published 12 and no discard; 12 differs from 10, so 12
        /// must already be connected to 14, then the diff 12..14 is applied on top of syncCsetId.
        /// syncTargetCsetGuid must parse as a Guid, or Guid.Parse throws before any lookup.
        /// </summary>
        internal static UvcsPullResult Pull(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            int targetBranchId,
            int targetLoadedChangesetId,
            long syncCsetId,
            string syncTargetCsetGuid,
            bool bDiscardPendingPublish,
            SEID author,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // Used only to report the elapsed milliseconds in the log line.
            long ms = System.Environment.TickCount;

            ChangesetInfo brHeadCset = GetBranchHead(
                orgId, targetRepId, targetBranchId, user, clientMachine);

            // A head equal to the loaded changeset ends the pull before any other lookup, so the
            // published changeset is not even checked.
            if (brHeadCset.ChangesetId == targetLoadedChangesetId)
                return UvcsPullResult.Empty;

            // Convert.ToInt32 throws OverflowException if the head changeset id exceeds the int
            // range.
            int newTargetCsetId = Convert.ToInt32(brHeadCset.ChangesetId);

            ChangesetInfo targetChangeset = GetItemHandler().GetChangesetInfo(
                orgId,
                targetRepId,
                Guid.Parse(syncTargetCsetGuid),
                Constants.IMPLICIT_TRANSACTION,
                user,
                clientMachine);

            // A published GUID that the target repository no longer knows stops the pull with
            // WORKBENCH_UPDATE_PUBLISH_NOT_FOUND.
            if (targetChangeset == null)
                throw BuildPublishNotFoundException(orgId, repId, syncTargetCsetGuid);

            long lastPublishedCsetId = targetChangeset.ChangesetId;

            // The merge check is skipped when nothing was published since the load (last published
            // equals loaded) or when the caller discards pending publishes.
            if (lastPublishedCsetId != targetLoadedChangesetId
                && !bDiscardPendingPublish
                && !IsMerged(orgId,
                    targetRepId,
                    lastPublishedCsetId,
                    brHeadCset.ChangesetId,
                    user, clientMachine))
                throw BuildPublishNotMergedException(
                    orgId, repId, targetRepId, targetBranchId, lastPublishedCsetId,
                    user, clientMachine);

            // The diff runs from the last published changeset, not from the loaded one, to the
            // head, and is requested in the form used for applying, over secured trees.
            List<Difference> diffs = GetItemHandler().Diff(
                orgId,
                targetRepId,
                lastPublishedCsetId,
                brHeadCset.ChangesetId,
                DiffModifiers.ReturnForApplying | DiffModifiers.UseSecuredTrees,
                null,
                Constants.IMPLICIT_TRANSACTION,
                user,
                clientMachine).Diffs;

            // An empty diff still reports the new head, so the caller can record it as loaded
            // without a checkin.
            if (diffs.Count == 0)
                return UvcsPullResult.BuildWithoutChanges(
                    newTargetCsetId, brHeadCset.GUID);

            // Last cancellation point before Apply starts reading trees and storing data.
            ct.ThrowIfCancellationRequested();

            long checkedinCsetId = Apply(
                orgId, repId, targetServer, targetRepId, syncCsetId, diffs,
                author, user, clientMachine, ct);

            mLog.InfoFormat(
                "Pulled rep:{0} cset {1} into rep:{2} cset {3} ({4} changes) in {5} ms",
                targetRepId, brHeadCset.ChangesetId, repId, checkedinCsetId, diffs.Count,
                System.Environment.TickCount - ms);

            return UvcsPullResult.BuildWithChanges(
                newTargetCsetId, brHeadCset.GUID, checkedinCsetId);
        }

        /// <summary>
        /// Throws CmException BR_NOT_FOUND when the branch has no last changeset.
        /// </summary>
        static ChangesetInfo GetBranchHead(
            uint orgId, RepId repId, int brId,
            SEID user, string clientMachine)
        {
            ChangesetInfo result = GetItemHandler()
                .GetLastChangesetOnBranch(orgId,
                    repId,
                    brId,
                    Constants.IMPLICIT_TRANSACTION,
                    user,
                    clientMachine);

            if (result == null)
                throw new CmException("BR_NOT_FOUND", brId);

            return result;
        }

        /// <summary>
        /// Order matters: mappings are saved before the checkin, and the catch covers only Checkin,
        /// so a failure there removes the just-saved mappings and rethrows.
        /// </summary>
        static long Apply(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            long syncCsetId,
            List<Difference> diffs,
            SEID author,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // The base tree is the workspace repository's tree at syncCsetId from root "/", which
            // is also the parent of the new changeset.
            TreeNode baseTree = DataQueryFactory.Get().GetChangesetTree(
                 orgId, repId, syncCsetId, false, "/", Constants.IMPLICIT_TRANSACTION);

            List<SourceFileData> sourceFiles = new List<SourceFileData>();

            // Besides returning the changed tree, Build appends to sourceFiles the items whose
            // data comes from a source id.
            ChangedNode changedTree = BuildChangedTreeFromDiffs.Build(
                baseTree, diffs, sourceFiles);

            ct.ThrowIfCancellationRequested();

            List<WorkspaceUvcsBlobMapping> uvcsBlobMappings = BuildBlobMappings(
                orgId, repId, sourceFiles);

            SaveBlobMappings(orgId, repId, targetServer, targetRepId, uvcsBlobMappings);

            try
            {
                return Checkin(
                    orgId, repId, baseTree, syncCsetId, changedTree, author, user, clientMachine);
            }
            catch
            {
                DeleteBlobMappings(orgId, repId, uvcsBlobMappings);
                throw;
            }
        }

        /// <summary>
        /// Reserves one repository object id per source file in a single call and pairs them by
        /// index. Example: three files and ids [501, 502, 503] give file 0 revision 501, file 1
        /// revision 502, and so on. Each id and source data id goes through Convert.ToInt32, which
        /// throws on overflow.
        /// </summary>
        static List<WorkspaceUvcsBlobMapping> BuildBlobMappings(
            uint orgId, RepId repId, List<SourceFileData> sourceFiles)
        {
            List<WorkspaceUvcsBlobMapping> result =
                new List<WorkspaceUvcsBlobMapping>(sourceFiles.Count);

            // With no source files no ids are requested and an empty list is returned.
            if (sourceFiles.Count == 0)
                return result;

            List<long> newRevSetIds = DataQueryFactory.Get().GetNextRepositoryObjectIds(
                orgId, repId, sourceFiles.Count);

            for (int i = 0; i < sourceFiles.Count; i++)
            {
                int newRevId = Convert.ToInt32(newRevSetIds[i]);

                SourceFileData file = sourceFiles[i];

                // Writes the new revision id into the checkin item that the changed tree refers
                // to, so the checkin uses the same id as the mapping.
                file.CheckinData.NewId = newRevId;

                result.Add(new WorkspaceUvcsBlobMapping(
                    newRevId,
                    Convert.ToInt32(file.SourceDataId)));
            }

            return result;
        }

        static void SaveBlobMappings(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            List<WorkspaceUvcsBlobMapping> mappings)
        {
            // Skips the store call when there is nothing to save.
            if (mappings.Count == 0)
                return;

            WorkspaceStoreFactory.Get().SaveWorkspaceUvcsBlobMappings(
                orgId,
                repId,
                targetServer,
                targetRepId,
                mappings);
        }

        /// <summary>
        /// Deletes by workspace revision id, the same ids BuildBlobMappings assigned.
        /// </summary>
        static void DeleteBlobMappings(
            uint orgId, RepId repId, List<WorkspaceUvcsBlobMapping> mappings)
        {
            if (mappings.Count == 0)
                return;

            List<int> revIds = new List<int>(mappings.Count);

            for (int i = 0; i < mappings.Count; i++)
            {
                revIds.Add(mappings[i].WorkspaceRevId);
            }

            WorkspaceStoreFactory.Get().DeleteWorkspaceUvcsBlobMappings(
                orgId, repId, revIds);
        }

        /// <summary>
        /// Checks in the changed tree on the base tree's branch with the sync changeset as parent,
        /// as a logical change, inside its own explicit transaction. The transaction is committed
        /// on success and rolled back on any exception, which is rethrown. Returns the created
        /// changeset id.
        /// </summary>
        static long Checkin(
            uint orgId,
            RepId repId,
            TreeNode baseTree,
            long syncCsetId,
            ChangedNode changedTree,
            SEID author,
            SEID user,
            string clientMachine)
        {
            CheckinSource source = new CheckinSource();
            source.parentCset = syncCsetId;

            Guid txId = TransactionManager.Get().Explicit.Create();

            try
            {
                CheckinTreeResult result = CheckinOperation.Run(
                        orgId,
                        repId,
                        baseTree.RevInfo.BranchId,
                        changedTree,
                        source,
                        CheckinOptions.LogicalChange,
                        false,
                        false,
                        author,
                        txId,
                        user,
                        clientMachine,
                        StoreOrganizationSettingsService.Get());

                // Commit comes before reading the result, so the returned id belongs to a
                // committed changeset.
                TransactionManager.Get().Explicit.Commit(txId);

                return result.CreatedChangesetId;
            }
            catch
            {
                TransactionManager.Get().Explicit.Rollback(txId);
                throw;
            }
        }

        /// <summary>
        /// Computes only the common ancestor of a merge from csetId into headCsetId. It returns
        /// true only when the result says no merge is needed because the two are already connected;
        /// every other status, including a needed merge, gives false.
        /// </summary>
        static bool IsMerged(
            uint orgId,
            RepId repId,
            long csetId,
            long headCsetId,
            SEID user,
            string clientMachine)
        {
            MergeSource mergeSource = new MergeSource();
            mergeSource.repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);
            mergeSource.srcCsetId = csetId;
            mergeSource.dstCsetId = headCsetId;
            mergeSource.mergeOptions = MergeOptions.Recursive
                | MergeOptions.Merge
                | MergeOptions.GetOnlyCommonAncestor;

            MergeResult mergeResult = GetItemHandler().CalculateMerge(
                orgId,
                mergeSource,
                Constants.IMPLICIT_TRANSACTION,
                user,
                clientMachine);

            return mergeResult.ResultStatus == MergeResultStatus.MergeNotNeededAlreadyConnected;
        }

        /// <summary>
        /// The message carries the workspace repository name, the published changeset id and the
        /// target branch name.
        /// </summary>
        static CmException BuildPublishNotMergedException(
            uint orgId,
            RepId repId,
            RepId targetRepId,
            int targetBranchId,
            long publishedCsetId,
            SEID user,
            string clientMachine)
        {
            BranchInfo targetBranchInfo = GetBranchHandler().GetBranchInfo(orgId,
                targetRepId,
                targetBranchId,
                Constants.IMPLICIT_TRANSACTION,
                user,
                clientMachine);

            return new CmException(
                "WORKBENCH_UPDATE_PUBLISH_NOT_MERGED",
                RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId).Name,
                publishedCsetId,
                targetBranchInfo.BranchName);
        }

        static CmException BuildPublishNotFoundException(
            uint orgId,
            RepId repId,
            string publishedCsetGuid)
        {
            return new CmException(
                "WORKBENCH_UPDATE_PUBLISH_NOT_FOUND",
                RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId).Name,
                publishedCsetGuid);
        }

        /// <summary>
        /// Resolves the service by name on every call; the cast throws InvalidCastException if the
        /// registered service has another type.
        /// </summary>
        static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }

        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        /// <summary>
        /// Shared logger for pull timing messages.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("UvcsWorkspace");
    }
}
