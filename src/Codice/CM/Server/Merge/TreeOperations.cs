/*
 * Edits an in-memory merge result tree addressed by slash paths, copying nodes before it changes
 * them: ProcessNodeToModify swaps each node on the path below the root for a modifiable copy made
 * by the INodeCreator, and checks out the last one. Copies are cached by item id, so walking the
 * same path again reuses them instead of copying twice, and removals and replacements drop the
 * cache entry. Add, remove, replace and move all prepare the parent this way first and then change
 * its child list.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    internal class TreeOperations
    {
        /// <summary>
        /// Factory for the modifiable copy of a node that BuildChangedNode and AddNewNode put into
        /// the tree.
        /// </summary>
        internal interface INodeCreator
        {
            TreeNode InstanceNode(TreeNode node); 
        }

        internal TreeOperations(INodeCreator changedNodeCreator)
        {
            mClonedNodesCache = new Dictionary<long, TreeNode>();
            mChangedNodeCreator = changedNodeCreator;
        }

        /// <summary>
        /// Always throws, so callers stop here even without a return after the call.
        /// </summary>
        internal static void ThrowPathNotFoundError(string path)
        {
            throw new Exception(string.Format("The node {0} was not found", path));
        }

        /// <summary>
        /// The parent is made modifiable and checked out first. The incoming node is copied only
        /// when its name or protections differ from the target; a node with an empty name is
        /// changed in place instead, and a node that already matches is added as it is.
        /// </summary>
        internal void AddNode(
            string path, int fsProtections, TreeNode node, TreeNode root)
        {
            string srcParent = MergePathOperations.GetParent(path);

            TreeNode newParent = ProcessNodeToModify(srcParent, root, true);

            string name = MergePathOperations.GetName(path);

            if (NeedUpdateAddedNode(node, name, fsProtections))
            {
                if (node.Name != string.Empty)
                    node = BuildChangedNode(node);

                node.ItemFSProtection = fsProtections;

                node.Name = name;
            }

            AddChild(newParent, node);
        }

        /// <summary>
        /// With no child of that name in parentHashedChildrenToCheckAdd the new node is appended
        /// unchecked. Otherwise it takes the existing child's place, inheriting that child's
        /// children when it has any or the change is a copy.
        /// </summary>
        internal TreeNode AddNewNode(
            TreeNode parent,
            ChangedNode changed,
            Dictionary<string, TreeNode> parentHashedChildrenToCheckAdd)
        {
            TreeNode newNode = mChangedNodeCreator.InstanceNode(changed);

            if (changed.CheckedOut)
                CheckoutNode(newNode);

            if (!parentHashedChildrenToCheckAdd.TryGetValue(
                    changed.Name, out TreeNode existingNode))
            {
                parent.AddChildWithoutChecks(newNode);
                return newNode;
            }

            if (existingNode.HasChildren || changed.Copied)
                TreeNodeServer.SetChildren(newNode, existingNode, true);

            TreeNodeServer.ReplaceChildByReference(parent, newNode, existingNode);
            return newNode;
        }

        internal void AddChild(TreeNode parent, TreeNode child)
        {
            parent.AddChild(child);
        }

        internal void RemoveNode(
            string path, object itemId, TreeNode root)
        {
            string srcParent = MergePathOperations.GetParent(path);

            TreeNode srcParentNode = ProcessNodeToModify(srcParent, root, true);

            // -1 is what GetItemLoadedOnPath gives for an empty path; the child is then removed by
            // name instead of by item id.
            if (itemId.Equals(-1))
            {
                RemoveChild(srcParentNode, MergePathOperations.GetName(path));
                return;
            }

            RemoveChild(srcParentNode, itemId);
        }

        /// <summary>
        /// FindNode throws ITEM_NOT_FOUND_IN_TREE when no direct child has the id. Dropping the
        /// cache entry keeps a later BuildChangedNode for this item from returning the removed
        /// copy.
        /// </summary>
        internal TreeNode RemoveChild(
            TreeNode parent, object itemId)
        {
            TreeNode nodeToRemove = FindNode(parent, itemId, true);
            parent.RemoveChild(nodeToRemove);
            RemoveCachedNode(nodeToRemove);
            return nodeToRemove;
        }

        internal TreeNode RemoveChild(
            TreeNode parent, string name)
        {
            TreeNode nodeToRemove = parent.GetChildByName(name);

            if (nodeToRemove == null)
                throw new CmException("ITEM_NOT_FOUND_IN_TREE", name);

            parent.RemoveChild(nodeToRemove);
            RemoveCachedNode(nodeToRemove);
            return nodeToRemove;
        }

        internal void ReplaceNode(
            string path, RevisionInfo newRevInfo,
            int newItemFSProtection, TreeNode root)
        {
            ReplaceNode(path, newRevInfo, null, newItemFSProtection, root);
        }

        internal void ReplaceNode(
            string path, Xlink newXlink,
            int newItemFSProtection, TreeNode root)
        {
            ReplaceNode(path, null, newXlink, newItemFSProtection, root);
        }

        internal void ReplaceNode(
            string path,
            RevisionInfo newRevInfo,
            Xlink newXlink,
            int newItemFSProtection,
            TreeNode root)
        {
            // Directory revisions are only logged, so the call leaves the tree unchanged.
            if (newRevInfo != null && newRevInfo.Type == EnumRevisionType.enDirectory)
            {
                mLog.WarnFormat("Directory revision can't be replaced (Item:{0}).", path);
                return;
            }

            TreeNode oldNode = TreeWalker.GetNodeForPath(path, root);
            if (oldNode == null)
            {
                ThrowPathNotFoundError(path);
            }

            // With neither a revision nor an xlink the old revision is kept, so only the
            // protections change.
            if (newRevInfo == null && newXlink == null)
            {
                newRevInfo = oldNode.RevInfo;
            }

            TreeNode replacedNode = new TreeNode(
                oldNode.Name,
                newRevInfo,
                newItemFSProtection);

            if (newXlink != null)
                replacedNode = new XlinkTreeNode(replacedNode, newXlink);

            // The new node takes over the old node's children so the subtree below the path
            // survives.
            if (oldNode.HasChildren)
                TreeNodeServer.SetChildren(replacedNode, oldNode, true);

            // The parent chain is copied only after the checks above, so a rejected or missing
            // path leaves the tree as it was.
            string oldParent = MergePathOperations.GetParent(path);
            TreeNode oldParentNode = ProcessNodeToModify(oldParent, root, true);
            RemoveCachedNode(oldNode);

            TreeNodeServer.ReplaceChildByReference(
                oldParentNode, replacedNode, oldNode);
        }

        /// <summary>
        /// Both parents are copied and checked out before the node leaves its source. Example:
        /// moving item 7 from /a/x.txt to /b/y.txt removes 7 from the copy of /a, copies it again
        /// (its cache entry was just dropped unless it is an xlink) and adds it to the copy of /b
        /// as y.txt.
        /// </summary>
        internal void MoveNode(
            string srcPath, string dstPath, object itemId, TreeNode root)
        {
            string srcParent = MergePathOperations.GetParent(srcPath);
            string dstParent = MergePathOperations.GetParent(dstPath);

            TreeNode srcParentNode = ProcessNodeToModify(srcParent, root, true);
            TreeNode dstParentNode = ProcessNodeToModify(dstParent, root, true);

            TreeNode changedNode = RemoveChild(srcParentNode, itemId);

            changedNode = BuildChangedNode(changedNode);
            changedNode.Name = MergePathOperations.GetName(dstPath);

            AddChild(dstParentNode, changedNode);
        }

        internal bool IsPathLoaded(string path, TreeNode root)
        {
            return TreeWalker.GetNodeForPath(path, root) != null;
        }

        internal bool IsParentLoaded(string path, TreeNode root)
        {
            string parent = MergePathOperations.GetParent(path);
            return TreeWalker.GetNodeForPath(parent, root) != null;
        }

        internal bool IsRealItemNode(string path, object itemId, TreeNode root)
        {
            TreeNode node = TreeWalker.GetNodeForPath(path, root);
            if (node == null)
                return false;
            return node.ItemId.Equals(itemId);
        }

        /// <summary>
        /// A path with nothing loaded gives -1 as a boxed int, not null.
        /// </summary>
        internal object GetItemLoadedOnPath(string path, TreeNode root)
        {
            TreeNode itemNode = TreeWalker.GetNodeForPath(path, root);

            if (itemNode == null)
                return -1;

            return itemNode.ItemId;
        }

        /// <summary>
        /// Looks only at direct children, comparing item ids with Equals; with bFailOnError false a
        /// miss returns null instead of throwing.
        /// </summary>
        internal TreeNode FindNode(
            TreeNode parent, object itemId, bool bFailOnError)
        {
            if (!parent.HasChildren)
            {
                if (bFailOnError)
                    throw new CmException("ITEM_NOT_FOUND_IN_TREE", itemId);
                return null;
            }

            foreach (TreeNode child in parent.Children)
                if (child.ItemId.Equals(itemId))
                    return child;

            if (bFailOnError)
                throw new CmException("ITEM_NOT_FOUND_IN_TREE", itemId);

            return null;
        }

        /// <summary>
        /// Only a ChangedNode carries the flag; any other node is left as it is without error.
        /// </summary>
        internal void CheckoutNode(TreeNode node)
        {
            ChangedNode changed = node as ChangedNode;
            if (changed == null)
                return;

            changed.CheckedOut = true;
        }

        internal bool IsCheckedOut(TreeNode node)
        {
            // Only a ChangedNode whose CheckedOut flag is set counts as checked out.
            ChangedNode changed = node as ChangedNode;
            return changed != null && changed.CheckedOut;
        }

        /// <summary>
        /// A node with a revision is copied once per item id, and later calls return the cached
        /// copy without copying children again. Nodes without revision info are copied on every
        /// call and never cached.
        /// </summary>
        internal TreeNode BuildChangedNode(TreeNode node)
        {
            bool isRealNode = node.RevInfo != null;

            if (isRealNode &&  mClonedNodesCache.ContainsKey(node.RevInfo.ItemId))
                return mClonedNodesCache[node.RevInfo.ItemId];

            TreeNode result = mChangedNodeCreator.InstanceNode(node);

            if (isRealNode)
                mClonedNodesCache.Add(node.RevInfo.ItemId, result);

            if (!node.HasChildren)
                return result;

            TreeNodeServer.SetChildren(result, node, true);
            return result;
        }

        /// <summary>
        /// Copies the child of node whose item id matches the change, throwing if there is none,
        /// and carries over the checked-out flag; the copy is not put back into node.
        /// </summary>
        public TreeNode BuildResultNode(TreeNode node, ChangedNode changed)
        {
            TreeNode found = FindNode(node, changed.ItemId, true);

            found = BuildChangedNode(found);

            if (changed.CheckedOut)
                CheckoutNode(found);

            return found;
        }

        /// <summary>
        /// Example: "/src/lib" splits into "", "src", "lib", and index 0, the part before the
        /// leading slash, is skipped. src is copied and swapped into root; lib is copied, checked
        /// out when bCheckOut is set, swapped into the copy of src and returned. Intermediate
        /// copies are not checked out, and "/" returns root itself, uncopied.
        /// </summary>
        internal TreeNode ProcessNodeToModify(
            string path, TreeNode root, bool bCheckOut)
        {
            if (path == "/")
                return root;

            string[] nodeNames = path.Split('/');
            TreeNode parentNode = root;

            for (int i = 1; i < nodeNames.Length; i++)
            {
                bool isLastNode = i == nodeNames.Length - 1;

                TreeNode node = parentNode.GetChildByName(nodeNames[i]);

                if (node == null)
                    ThrowPathNotFoundError(path);

                TreeNode nodeToModify = BuildChangedNode(node);

                if (bCheckOut && !IsCheckedOut(nodeToModify) && isLastNode)
                    CheckoutNode(nodeToModify);

                TreeNodeServer.ReplaceChildByReference(
                    parentNode, nodeToModify, node);

                parentNode = nodeToModify;
            }

            return parentNode;
        }

        /// <summary>
        /// The copy starts with no children even if the source had some; the parent is marked
        /// checked out only when it is a ChangedNode.
        /// </summary>
        internal TreeNode AddMissingNode(
            string name, TreeNode missingNode, TreeNode parent)
        {
            TreeNode result = BuildChangedNode(missingNode);
            result.Name = name;
            result.ClearChildren();

            CheckoutNode(parent);
            parent.AddChild(result);
            return result;
        }

        /// <summary>
        /// Xlink nodes stay cached; for others the cast unboxes ItemId, so it must hold a long.
        /// </summary>
        void RemoveCachedNode(TreeNode node)
        {
            if (IsXlinkNode(node))
                return;

            mClonedNodesCache.Remove((long)node.ItemId);
        }

        bool IsXlinkNode(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
                return true;

            // A ChangedNode also counts as an xlink through its Xlinked flag.
            return (node is ChangedNode) ? ((ChangedNode)node).Xlinked : false;
        }

        bool NeedUpdateAddedNode(TreeNode node, string newName, int fsProtections)
        {
            return node.Name != newName ||
                   node.ItemFSProtection != fsProtections;
        }

        /// <summary>
        /// Item id to the copy made for it, shared by every operation on this instance.
        /// </summary>
        private Dictionary<long, TreeNode> mClonedNodesCache;
        private INodeCreator mChangedNodeCreator;

        static readonly ILog mLog = LogManager.GetLogger("MergeTreeOperations");
    }
}
