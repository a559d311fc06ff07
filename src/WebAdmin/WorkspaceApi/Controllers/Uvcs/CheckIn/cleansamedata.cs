/*
 * Removes SameData changes from a changed tree before a checkin. Clean runs SameDataFilter with a
 * SameDataInfo collector. If any change was filtered, it undoes the locks on the affected
 * checked-out file revisions, updates the connection's workspace trees using the original
 * revisions found, and persists the metadata, storing the returned id. The filtered tree is
 * returned in every case.
 */
namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    using System;
    using System.Collections.Generic;

    using Codice.CM.Common;
    using Codice.CM.Common.Checkin.Partial;
    using Codice.CM.Common.Checkin.Partial.SameData;
    using Codice.CM.Common.Mount;
    using Codice.CM.Common.Tree;

    using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

    static class CleanSameData
    {
        internal static WorkspaceTreeChangedNode Clean(
            uint cloudOrgId,
            RepId cloudWkRepId,
            WorkspaceTreeChangedNode chgTree,
            BranchInfo workingBranch,
            WorkspaceUvcsConnectionMetadata uvcsConnection,
            Guid updateMetadataTrId,
            SEID user)
        {
            SameDataInfo info = new SameDataInfo();

            // An empty xlink map is passed, and any xlinked change makes AddFilteredXlinkChange
            // throw.
            WorkspaceTreeChangedNode newChgTree = SameDataFilter.FilterSameData(
                chgTree, new Dictionary<MountPointId, Xlink>(), info, null);

            if (info.IsEmpty)
                return newChgTree;

            ReleaseLocks(
                uvcsConnection.Metadata.Server,
                uvcsConnection.Metadata.RepositoryId,
                uvcsConnection.Id,
                workingBranch,
                info.CoFileRevisions);

            UpdateWorkspaceTrees.UpdateTrees(uvcsConnection, info, info.OriginalRevisionsFinder);

            uvcsConnection.Metadata.Id = UpdateUvcsConnectionMetadata.WithTransactionId(
                cloudOrgId,
                cloudWkRepId,
                uvcsConnection.Id,
                uvcsConnection.Metadata,
                updateMetadataTrId,
                user);

            return newChgTree;
        }

        /// <summary>
        /// Undoes, rather than checks in, the locks of file revisions whose change was dropped.
        /// Returns early when there are none, no lock rule applies or no locks are found.
        /// </summary>
        static void ReleaseLocks(
            string server, RepId repId, Guid wkGuid, BranchInfo coBranch, List<RevisionInfo> coFileRevisions)
        {
            if (coFileRevisions.Count == 0)
                return;

            LockRule rule = GetLockRule.FromCheckoutBranch(server, repId, coBranch);

            if (rule == null) // Lock support not configured using pavacl
                return;

            List<LockRepItem> locks = FindLocks.GetLocksToUndo(server, repId, coFileRevisions, coBranch.Id);

            if (locks.Count == 0)
                return;

            GetTargetHandler.GetItemHandler(server).EditLockedItems(
                repId, coBranch.Id, locks.ToArray(), wkGuid, EditLockType.Undo);
        }

        /// <summary>
        /// Collects the filtered changes keyed by item id and answers IChangesFinder queries from
        /// them, so UpdateTrees sees the filtered items as changed, together with their checkin
        /// data.
        /// </summary>
        class SameDataInfo : IChangesFinder, ISameDataInfoFiller<WorkspaceTreeChangedNode>
        {
            internal bool IsEmpty { get { return mFilteredChanges.Count == 0; } }

            public void AddFilteredChange(
                MountPointId mountId, long itemId, WorkspaceTreeChangedNode chg)
            {
                // Dictionary.Add throws on a second change with the same item id, and the cast
                // requires CloudWorkspaceCheckinItemData.
                this.mFilteredChanges.Add(itemId, ((CloudWorkspaceCheckinItemData)chg.CheckinData));

                if (!chg.CheckedOut)
                    return;

                // For checked-out items, the original revision is the replaced revision when the
                // node was replaced, and otherwise its own revision.
                OriginalRevisionsFinder.UpdateResultRevision(chg.RevInfo.ItemId,
                    chg.Replaced ? chg.ReplacedRevInfo : chg.RevInfo);

                // Directories are left out, so only file revisions reach CoFileRevisions for lock
                // undo.
                if (chg.IsDirectory())
                    return;

                CoFileRevisions.Add(chg.RevInfo);
            }

            public void AddFilteredXlinkChange(
                MountPointId mountId, System.Guid xlinkId, WorkspaceTreeChangedNode chgNode)
            {
                throw new System.NotSupportedException("Xlinks are not supported yet");
            }

            CheckinItemData IChangesFinder.GetCiData(MountPointId mountId, object itemId)
            {
                return (mFilteredChanges.TryGetValue(itemId, out CloudWorkspaceCheckinItemData item) ?
                    item : null);
            }

            bool IChangesFinder.IsItemChanged(MountPointId mountId, object itemId)
            {
                return mFilteredChanges.ContainsKey(itemId);
            }

            internal readonly IResultFinder OriginalRevisionsFinder = new ResultFinder();
            internal readonly List<RevisionInfo> CoFileRevisions = new List<RevisionInfo>();

            readonly Dictionary<object, CloudWorkspaceCheckinItemData> mFilteredChanges =
                new Dictionary<object, CloudWorkspaceCheckinItemData>();
        };
    }
}
