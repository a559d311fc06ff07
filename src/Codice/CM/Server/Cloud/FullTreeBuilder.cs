/*
 * Rebuilds a complete tree from a partial tree whose subtrees may be stored as reference nodes
 * that point to a revision id. Build resolves the references it can through the resolver and
 * records the rest as pending, along with the node they must hang from. AddPartialParentTree and
 * AddCompleteParentTree then search other trees breadth-first for nodes whose revision id matches
 * a pending reference, and graft them in. A partial parent's grafted nodes are scanned for further
 * references, which can add new pending entries. Tree is complete only once IsCompleted is true.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Server.Cloud
{
    public class FullTreeBuilder
    {
        public bool IsCompleted { get { return mReferences.Count == 0; } }

        public TreeNode Tree { get { return mTree; } }

        public static FullTreeBuilder Build(
            TreeNode partialTree,
            ReferenceTreeNodeResolver referenceResolver)
        {
            if (!ReferenceTreeNode.IsReference(partialTree))
            {
                FullTreeBuilder builder = new FullTreeBuilder(
                    partialTree, referenceResolver);
                builder.ProcessReferencesInside(partialTree);
                return builder;
            }

            // When the root itself is a reference, a successful resolve gives a builder whose tree
            // is not scanned for inner references. Otherwise the tree stays null until a parent
            // tree supplies the root.
            ReferenceTreeNode partialTreeRef = (ReferenceTreeNode)partialTree;

            TreeNode tree;
            if (referenceResolver != null && referenceResolver.TryResolveReference(
                    partialTreeRef, out tree))
            {
                return new FullTreeBuilder(tree, referenceResolver);
            }

            FullTreeBuilder result = new FullTreeBuilder(null, referenceResolver);
            // A null parent marks this entry as the root, which FixReference handles by assigning
            // mTree.
            result.mReferences.Add(partialTreeRef.RevId,
                new PendingReference(partialTreeRef, null));

            return result;
        }

        public void AddPartialParentTree(TreeNode parentTree)
        {
            // A parent tree whose root is itself a reference has nothing to search, so it is
            // ignored.
            if (ReferenceTreeNode.IsReference(parentTree))
                return;

            AddParentTree(parentTree, false);
        }

        /// <summary>
        /// The parent is taken as complete, so grafted nodes are not rescanned. Any reference still
        /// pending afterwards throws NotSupportedException. When the builder is already complete,
        /// no check is made.
        /// </summary>
        public void AddCompleteParentTree(TreeNode parentTree)
        {
            AddParentTree(parentTree, true);

            if (IsCompleted)
                return;

            throw new NotSupportedException(
                string.Format(
                    "The tree is not completed after add a complete parent (root rev id {0} cset {1}",
                    parentTree.RevInfo.Id,
                    parentTree.RevInfo.Changeset));
        }

        void AddParentTree(
            TreeNode parentTree,
            bool bIsCompletedParent)
        {
            if (IsCompleted)
                return;

            Queue<TreeNode> pendingNodes = new Queue<TreeNode>();
            pendingNodes.Enqueue(parentTree);

            while (pendingNodes.Count > 0)
            {
                TreeNode currentNode = pendingNodes.Dequeue();

                if (currentNode.RevInfo == null)
                    continue;

                if (ReferenceTreeNode.IsReference(currentNode))
                    continue;

                // On a match the node is grafted and its children are not searched, because the
                // whole subtree comes along with it.
                if (mReferences.ContainsKey(currentNode.RevInfo.Id))
                {
                    FixReference(currentNode);

                    if (!bIsCompletedParent)
                        ProcessReferencesInside(currentNode);

                    // The search ends as soon as nothing is pending. This can happen in the middle
                    // of the queue.
                    if (IsCompleted)
                        return;

                    continue;
                }

                if (!currentNode.HasChildren)
                    continue;

                foreach (TreeNode child in currentNode.Children)
                {
                    pendingNodes.Enqueue(child);
                }
            }
        }

        void FixReference(TreeNode node)
        {
            PendingReference reference = mReferences[node.RevInfo.Id];
            mReferences.Remove(node.RevInfo.Id);

            if (reference.Parent == null)
            {
                mTree = node;
                return;
            }

            // The grafted node takes the name and file-system protection of the reference it
            // replaces, so it matches that entry in the new parent. The node object from the
            // parent tree is modified in place.
            node.Name = reference.Reference.Name;
            node.ItemFSProtection = reference.Reference.ItemFSProtection;

            reference.Parent.AddChildWithoutChecks(node);
        }

        void ProcessReferencesInside(TreeNode subTree)
        {
            if (!subTree.HasChildren)
                return;

            Queue<TreeNode> nodesToProcess = new Queue<TreeNode>();
            nodesToProcess.Enqueue(subTree);

            while (nodesToProcess.Count > 0)
            {
                TreeNode currentNode = nodesToProcess.Dequeue();

                // Children are walked from last to first so that RemoveChildAt(i) does not shift
                // the indexes still to be visited.
                for (int i = currentNode.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode currentChild = currentNode.GetChild(i);

                    if (ReferenceTreeNode.IsReference(currentChild))
                    {
                        ReferenceTreeNode reference = (ReferenceTreeNode)currentChild;
                        // A revision id that is already pending is left untouched, which also
                        // keeps Dictionary.Add from throwing on a duplicate key.
                        if (!mReferences.ContainsKey(reference.RevId))
                        {
                            currentNode.RemoveChildAt(i);
                            TreeNode resolvedRef;
                            if (mReferenceResolver != null && mReferenceResolver.TryResolveReference(reference, out resolvedRef))
                            {
                                // The resolved subtree is not queued, so any references inside it
                                // are not looked at here.
                                currentNode.AddChildWithoutChecks(resolvedRef);
                            }
                            else
                            {
                                mReferences.Add(reference.RevId,
                                    new PendingReference(reference, currentNode));
                            }
                        }

                        continue;
                    }

                    if (currentChild.HasChildren)
                        nodesToProcess.Enqueue(currentChild);
                }
            }
        }

        FullTreeBuilder(
            TreeNode tree,
            ReferenceTreeNodeResolver referenceResolver)
        {
            mTree = tree;
            mReferenceResolver = referenceResolver;
        }

        class PendingReference
        {
            internal readonly ReferenceTreeNode Reference;
            internal readonly TreeNode Parent;

            internal PendingReference(
                ReferenceTreeNode reference,
                TreeNode parent)
            {
                Reference = reference;
                Parent = parent;
            }
        }

        /// <summary>
        /// Maps a revision id to the reference waiting for it. At most one entry exists per id, and
        /// an empty map is what IsCompleted tests.
        /// </summary>
        Dictionary<long, PendingReference> mReferences =
            new Dictionary<long, PendingReference>();

        TreeNode mTree;
        readonly ReferenceTreeNodeResolver mReferenceResolver;
    }
}
