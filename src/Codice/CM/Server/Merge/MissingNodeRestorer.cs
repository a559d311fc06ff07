/*
 * Restores into a merge result tree the chain of directories that an item needs but the result
 * lacks, copying them from the ancestor tree or the source tree. Each of those trees gets its own
 * MissingTreeNodeFinder, or none when it is null, and restoring from a missing finder yields an
 * empty result. AddMissingNodes finds the nearest item still present in the result, then adds the
 * missing nodes top-down beneath it, renaming any that clash with an existing child. Each added
 * node is reported as an Added difference, and each renamed one also as a path-in-conflict
 * warning.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class MissingNodeRestorer
    {
        internal class RestoreResult
        {
            internal List<DiffChanged> Added;
            internal PathInConflictWarnings PathInConflictWarnings;

            internal RestoreResult()
            {
                Added = new List<DiffChanged>();
                PathInConflictWarnings = new PathInConflictWarnings();
            }
        }

        internal MissingNodeRestorer(TreeNode ancestorTree, TreeNode srcTree)
        {
            mAncestorMissingFinder = ancestorTree == null ? null : new MissingTreeNodeFinder(ancestorTree);
            mSourceMissingFinder = srcTree == null ? null : new MissingTreeNodeFinder(srcTree);
        }

        internal RestoreResult AddMissingNodesFromAncestor(
            TreeOperations treeOpeations, TreeNodeFinder resultNodeFinder, TreeNode resultTree, long itemIdToCheck)
        {
            // The ancestor variant records false as the operations-to-apply flag on its warnings;
            // the source variant below records true.
            return AddMissingNodes(
                mAncestorMissingFinder, treeOpeations, resultNodeFinder, resultTree, itemIdToCheck, false);
        }

        internal RestoreResult AddMissingNodesFromSource(
            TreeOperations treeOpeations, TreeNodeFinder resultNodeFinder, TreeNode resultTree, long itemIdToCheck)
        {
            return AddMissingNodes(
                mSourceMissingFinder, treeOpeations, resultNodeFinder, resultTree, itemIdToCheck, true);
        }

        private RestoreResult AddMissingNodes(
            MissingTreeNodeFinder missingFinder, TreeOperations treeOperations, TreeNodeFinder resultNodeFinder,
            TreeNode resultTree, long itemIdToCheck, bool bOperationsToApply)
        {
            RestoreResult result = new RestoreResult();

            if (missingFinder == null)
                return result;

            // An item already in the result needs nothing restored. Because of this check,
            // GetMissingNodes below never takes its null-returning branch.
            if (resultNodeFinder.ContainsItem(itemIdToCheck))
                return result;

            long commonItemId;
            List<TreeNode> missingNodes = missingFinder.GetMissingNodes(
                resultNodeFinder, itemIdToCheck, out commonItemId);
            string path = resultNodeFinder.GetItemPath(commonItemId);

            // The node at the common item's path serves as the parent of the first restored node.
            TreeNode parentNode = treeOperations.ProcessNodeToModify(path, resultTree, true);

            // Example: the common item sits at /x, the missing nodes are a then b, and /x already
            // has a child named a. On the first pass a gets an unused name, its diff is recorded
            // at /x/a, path moves to /x plus the new name, and a warning carries that path. On the
            // second pass b finds no clash and is recorded under the renamed directory.
            foreach (TreeNode missingNode in missingNodes)
            {
                string newName;
                bool bFixedNameBecauseOfCollision =
                    TryFixNameForMissingNode(missingNode, parentNode, out newName);

                // The diff keeps the node's own name; the chain goes on under its new name.
                string addedPath = MergePathOperations.CombineCmPath(path, missingNode.Name);
                path = MergePathOperations.CombineCmPath(path, newName);

                parentNode = treeOperations.AddMissingNode(newName, missingNode, parentNode);

                // The diff takes its revision and protection from the node that AddMissingNode
                // returned, not from the missing node, and its parent id is the previous level's
                // item.
                DiffChanged added = CreateDiffAdd(
                    /*revInfo: */parentNode.RevInfo,
                    /*itemFSProtection: */parentNode.ItemFSProtection,
                    /*path: */ addedPath,
                    /*parentItemId: */commonItemId);

                result.Added.Add(added);

                if (bFixedNameBecauseOfCollision)
                {
                    result.PathInConflictWarnings.Add(added, path, bOperationsToApply);
                }

                // The item just added becomes the parent id for the next level's difference.
                commonItemId = parentNode.RevInfo.ItemId;
            }

            return result;
        }

        private DiffChanged CreateDiffAdd(
            RevisionInfo revInfo, int itemFSProtection, string path, long parentItemId)
        {
            return new DiffChanged(
                revInfo,
                itemFSProtection,
                path,
                parentItemId,
                Difference.DiffNodeStatus.Added);
        }

        private bool TryFixNameForMissingNode(
            TreeNode node, TreeNode parent, out string newName)
        {
            // newName equals the node's name when there is no clash; any other value means a
            // collision had to be avoided.
            newName = MissingNodeConflictPath.GetNotUsedName(node.Name, parent);

            if (node.Name == newName)
                return false;

            // An xlink node cannot take a new name, so a clash on one aborts the whole restore
            // with NotSupportedException.
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                throw new NotSupportedException(
                    string.Format(
                        "The tree cannot be restored. " +
                        "An xlink cannot be renamed, so, a name collision [{0}]" +
                        "cannot be avoided.",
                        node.Name));
            }

            return true;
        }

        private class MissingNodeConflictPath
        {
            private MissingNodeConflictPath() {}

            internal static string GetNotUsedName(string name, TreeNode node)
            {
                return ConflictPath.GetNotUsedPath(name, new MissingNodeChecker(node));
            }

            internal class MissingNodeChecker : ConflictPath.ICheckPathInUse
            {
                internal MissingNodeChecker(TreeNode node)
                {
                    mNode = node;
                }

                public bool IsPathInUse(string path)
                {
                    // The checked path is a single child name, looked up directly among this
                    // node's children.
                    return mNode.GetChildByName(path) != null;
                }

                public string GetPathSeparator()
                {
                    return "/";
                }

                TreeNode mNode;
            }
        }

        private MissingTreeNodeFinder mSourceMissingFinder;
        private MissingTreeNodeFinder mAncestorMissingFinder;
    }
}
