/*
 * Makes sure nodes in a changed tree carry OutOfDateCheckinItemData without overwriting data
 * already present. The root gets directory data with protection -1 when it has none. Children get
 * data built from their revision info, walked breadth-first. Deleted and move-source nodes are
 * skipped together with their subtrees.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    internal static class FillOutOfDateCheckinItemData
    {
        internal static void Fill(WorkspaceTreeChangedNode chgTree)
        {
            if (chgTree.CheckinData == null)
            {
                chgTree.CheckinData = new OutOfDateCheckinItemData
                {
                    Type = EnumRevisionType.enDirectory,
                    ItemFSProtection = -1
                };
            }

            Queue<WorkspaceTreeChangedNode> pendingNodesToFill = new();
            pendingNodesToFill.Enqueue(chgTree);

            while (pendingNodesToFill.Count > 0)
            {
                WorkspaceTreeChangedNode current = pendingNodesToFill.Dequeue();

                foreach (WorkspaceTreeChangedNode child in current.Children)
                {
                    if (child.Deleted || child.MovedSrc)
                        continue;

                    // Existing checkin data is kept as is, even when it is a different
                    // CheckinItemData type.
                    if (child.CheckinData == null)
                        child.CheckinData = GetCheckinData(child);

                    if (child.HasChildren)
                        pendingNodesToFill.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Builds data from the revision info. With no revision info the default object is
        /// returned. A directory gets its type and protection. A file gets only its type unless it
        /// is checked out or copied, in which case protection, hash and size are filled as well.
        /// </summary>
        static CheckinItemData GetCheckinData(WorkspaceTreeChangedNode chgNode)
        {
            OutOfDateCheckinItemData result = new OutOfDateCheckinItemData();

            if (chgNode.RevInfo == null)
                return result;

            result.Type = chgNode.RevInfo.Type;

            if (chgNode.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                result.ItemFSProtection = chgNode.ItemFSProtection;
                return result;
            }

            if (!chgNode.CheckedOut && !chgNode.Copied)
                return result;

            result.ItemFSProtection = chgNode.ItemFSProtection;
            result.Hash = chgNode.RevInfo.Hash;
            result.Size = chgNode.RevInfo.Size;

            return result;
        }
    }
}
