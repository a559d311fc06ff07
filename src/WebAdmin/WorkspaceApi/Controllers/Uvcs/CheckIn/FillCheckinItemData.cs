/*
 * Fills check-in data for the nodes of a changed tree by walking it breadth-first beside the cloud
 * workspace tree, matching children by name with the given comparer. File data takes hash, size
 * and revision id from the workspace node or from the change itself. A hash not made with the
 * algorithm chosen for the path is recalculated from blob data. Deleted and moved-source nodes and
 * their subtrees are skipped.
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
            // The root gets directory data with protection -1, the value GetItemFsProtection
            // treats as unset.
            chgTree.CheckinData = new CloudWorkspaceCheckinItemData
            {
                Type = EnumRevisionType.enDirectory,
                ItemFSProtection = -1
            };

            var dirNodes = new Queue<DirNodes>();
            dirNodes.Enqueue(new DirNodes(chgTree, cloudWkTree, "/"));

            while (dirNodes.Count > 0)
            {
                DirNodes dirToProcess = dirNodes.Dequeue();

                var wkChildrenByName = BuildChildrenByNameIndex.ForWkNode(dirToProcess.WkNode, nameComparer);

                foreach (WorkspaceTreeChangedNode childChgNode in dirToProcess.ChgNode.Children)
                {
                    if (childChgNode.Deleted || childChgNode.MovedSrc)
                    {
                        continue;
                    }

                    TreeNode childWkNode;
                    if (!wkChildrenByName.TryGetValue(childChgNode.Name, out childWkNode))
                    {
                        // A live child with no same-named workspace node aborts the whole fill.
                        throw new CmException("ITEM_NOT_FOUND", childChgNode.ItemId);
                    }

                    // Example: root child "src" gives "/src" and is queued as "/src/", so its
                    // child "a.cs" gives "/src/a.cs".
                    var childCmPath = dirToProcess.CmPath + childChgNode.Name;

                    childChgNode.CheckinData = GetCheckinData(
                        orgId, repId, childChgNode, childWkNode, childCmPath, hashAlgorithmFilter, user);

                    // Files and empty directories end here; only nodes with children are queued.
                    if (!childChgNode.HasChildren)
                    {
                        continue;
                    }

                    dirNodes.Enqueue(new DirNodes(childChgNode, childWkNode, childCmPath + "/"));
                }
            }
        }

        /// <summary>
        /// Cases: no revision info gives empty data, and a directory gets type and protection. A
        /// file neither checked out nor copied gets only its type. A checked-out file takes its
        /// values from the workspace node, while a copied one takes them from the change and leaves
        /// CloudWorkspaceFileRevisionId at its default.
        /// </summary>
        static CheckinItemData GetCheckinData(
            uint orgId,
            RepId repId,
            WorkspaceTreeChangedNode chgNode,
            TreeNode wkNode,
            string nodePath,
            HashAlgorithmFilter hashAlgorithmFilter,
            SEID user)
        {
            var result = new CloudWorkspaceCheckinItemData();

            if (chgNode.RevInfo == null)
            {
                return result;
            }

            result.Type = chgNode.RevInfo.Type;

            if (chgNode.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                result.ItemFSProtection = GetItemFsProtection(chgNode, wkNode);
                return result;
            }

            if (!chgNode.CheckedOut && !chgNode.Copied)
            {
                return result;
            }

            if (chgNode.CheckedOut)
            {
                result.ItemFSProtection = GetItemFsProtection(chgNode, wkNode);

                result.Hash = wkNode.RevInfo.Hash;
                result.Size = wkNode.RevInfo.Size;
                result.CloudWorkspaceFileRevisionId = wkNode.RevInfo.Id;

                HashAlgorithmType hashAlgType = hashAlgorithmFilter.GetHashAlgorithmType(nodePath);

                // A hash already made with the path's algorithm is kept as is.
                if (result.Hash.HashAlgorithm == hashAlgType)
                {
                    return result;
                }

                ulong missingSegment;

                HashInfo recalculate = RecalculateExistingRevisionHash.TryRecalculate(
                    orgId, repId, wkNode.RevInfo.Id, wkNode.RevInfo.Size, hashAlgType, user, out missingSegment);

                // An empty hash means a segment was missing; its index comes back in
                // missingSegment and the check-in fails with it.
                if (!recalculate.IsEmpty)
                {
                    result.Hash = recalculate;
                    return result;
                }

                string errorMessage = string.Format(
                    "Missing segment {0} for revid:{1}#{2}@{3}",
                    missingSegment, wkNode.RevInfo.Id, repId, orgId);

                throw new Exception(errorMessage);
            }

            result.ItemFSProtection = chgNode.ItemFSProtection;
            result.Hash = chgNode.RevInfo.Hash;
            result.Size = chgNode.RevInfo.Size;

            return result;
        }

        /// <summary>
        /// A value of -1 on the workspace node means unset, so the change node's value is used
        /// instead.
        /// </summary>
        static int GetItemFsProtection(WorkspaceTreeChangedNode chgNode, TreeNode wkNode)
        {
            int wkItemFsProt = wkNode.ItemFSProtection;

            if (wkItemFsProt != -1)
            {
                return wkItemFsProt;
            }

            return chgNode.ItemFSProtection;
        }

        /// <summary>
        /// Keeps a changed directory, its matching workspace node and its path together in the
        /// queue.
        /// </summary>
        readonly struct DirNodes
        {
            internal readonly WorkspaceTreeChangedNode ChgNode;
            internal readonly TreeNode WkNode;
            internal readonly string CmPath;

            internal DirNodes(
                WorkspaceTreeChangedNode chgNode,
                TreeNode wkNode,
                string cmPath)
            {
                ChgNode = chgNode;
                WkNode = wkNode;
                CmPath = cmPath;
            }
        }
    }
}
