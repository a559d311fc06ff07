/*
 * Fills check-in data for every live node of a changed tree by matching it, level by level,
 * against the cloud workspace tree. A breadth-first queue pairs each changed directory with its
 * workspace counterpart and the path built so far. Children are matched by name using the supplied
 * comparer, and a missing match aborts with ITEM_NOT_FOUND. For each matched node, GetCheckinData
 * chooses what to copy from the workspace revision or the changed node, recalculating the hash
 * when the path's required algorithm differs.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Tree;
using Codice.Utils;

using WebAdmin.Controllers;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    internal static class FillCheckinItemData
    {
        internal static void FromCloudWorkspaceTree(
            uint orgId,
            RepId repId,
            WorkspaceTreeChangedNode chgTree,
            TreeNode cloudWkTree,
            StringComparer nameComparer,
            HashAlgorithmFilter hashAlgorithmFilter,
            SEID user)
        {
            // The root gets directory data with ItemFSProtection -1, the value GetItemFsProtection
            // treats as unset.
            chgTree.CheckinData = new CloudWorkspaceCheckinItemData
            {
                Type = EnumRevisionType.enDirectory,
                ItemFSProtection = -1
            };

            Queue<DirNodes> dirsQ = new Queue<DirNodes>();

            dirsQ.Enqueue(new DirNodes(chgTree, cloudWkTree, "/"));

            while (dirsQ.Count > 0)
            {
                DirNodes dir = dirsQ.Dequeue();

                Dictionary<string, TreeNode> childrenByName =
                    BuildChildrenByNameIndex.ForWkNode(dir.WkNode, nameComparer);

                foreach (WorkspaceTreeChangedNode chgChild in dir.ChgNode.Children)
                {
                    // Deleted nodes and move sources have no workspace counterpart to match, so
                    // they get no check-in data.
                    if (chgChild.Deleted || chgChild.MovedSrc)
                        continue;

                    if (!childrenByName.TryGetValue(chgChild.Name, out TreeNode wkChild))
                        throw new CmException("ITEM_NOT_FOUND", chgChild.ItemId);

                    // Paths grow from the root "/": a child "a" becomes "/a", and its child "b"
                    // becomes "/a/b" via the trailing slash added when "/a" is queued.
                    string cmPath = dir.CmPath + chgChild.Name;

                    chgChild.CheckinData = GetCheckinData(
                        orgId, repId, chgChild, wkChild,
                        cmPath, hashAlgorithmFilter, user);

                    if (chgChild.HasChildren)
                        dirsQ.Enqueue(new DirNodes(chgChild, wkChild, cmPath + "/"));
                }
            }
        }

        static CheckinItemData GetCheckinData(
            uint orgId,
            RepId repId,
            WorkspaceTreeChangedNode chgNode,
            TreeNode wkNode,
            string nodePath,
            HashAlgorithmFilter hashAlgorithmFilter,
            SEID user)
        {
            // Nodes without revision info, and files that are neither checked out nor copied, get
            // a default item apart from Type.
            CloudWorkspaceCheckinItemData result = new CloudWorkspaceCheckinItemData();

            if (chgNode.RevInfo == null)
                return result;

            result.Type = chgNode.RevInfo.Type;

            if (result.Type == EnumRevisionType.enDirectory)
            {
                result.ItemFSProtection = GetItemFsProtection(chgNode, wkNode);
                return result;
            }

            if (!chgNode.CheckedOut && !chgNode.Copied)
                return result;

            if (chgNode.CheckedOut)
            {
                result.ItemFSProtection = GetItemFsProtection(chgNode, wkNode);
                result.Hash = wkNode.RevInfo.Hash;
                result.Size = wkNode.RevInfo.Size;
                result.CloudWorkspaceFileRevisionId = wkNode.RevInfo.Id;

                // The hash stored in the workspace is kept only if it already uses the algorithm
                // the filter picks for this path.
                HashAlgorithmType algorithm =
                    hashAlgorithmFilter.GetHashAlgorithmType(nodePath);

                if (result.Hash.HashAlgorithm == algorithm)
                    return result;

                HashInfo newHashInfo = RecalculateExistingRevisionHash.TryRecalculate(
                    orgId, repId, wkNode.RevInfo.Id, wkNode.RevInfo.Size, algorithm,
                    user, out ulong missingSegment);

                // An empty hash means recalculation failed; missingSegment then names the segment
                // that could not be read, and the check-in is aborted.
                if (!newHashInfo.IsEmpty)
                {
                    result.Hash = newHashInfo;
                    return result;
                }

                string error = string.Format(
                    "Missing segment {0} for revid:{1}#{2}@{3}",
                    missingSegment, wkNode.RevInfo.Id, repId, orgId);

                throw new Exception(error);
            }

            // it's copied
            result.ItemFSProtection = chgNode.ItemFSProtection;
            result.Hash = chgNode.RevInfo.Hash; // hash algorithm already validated
            result.Size = chgNode.RevInfo.Size;
            return result;
        }

        /// <summary>
        /// -1 on the workspace node means no protection is stored there, so the changed node's
        /// value is used instead.
        /// </summary>
        static int GetItemFsProtection(
            WorkspaceTreeChangedNode chgNode,
            TreeNode wkNode)
        {
            if (wkNode.ItemFSProtection != -1)
                return wkNode.ItemFSProtection;

            return chgNode.ItemFSProtection;
        }

        /// <summary>
        /// One queue entry of the traversal: a changed directory, the matching workspace directory
        /// and its path ending in "/".
        /// </summary>
        readonly struct DirNodes
        {
            internal readonly WorkspaceTreeChangedNode ChgNode;
            internal readonly TreeNode WkNode;
            internal readonly string CmPath;

            internal DirNodes(
                WorkspaceTreeChangedNode chgNode, TreeNode wkNode, string cmPath)
            {
                ChgNode = chgNode;
                WkNode = wkNode;
                CmPath = cmPath;
            }
        }
    }
}
