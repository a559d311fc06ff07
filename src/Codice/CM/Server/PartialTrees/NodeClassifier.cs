using System.Collections.Generic;

using Codice.CM.Common.Tree;

using ChangesetId = System.Int64;

namespace Codice.CM.Server.PartialTrees
{
    // This class is used to cache the directory tree information that will be replicated
    // the idea is to avoid calculating the SHAs of unalterable branches (filling ChangedNode objects with TreeNode children)
    // the id will be a reference to the TreeNode instead of being loaded (expensive in time and memory consunmption)

    // here we also filter those unneeded phantom nodes caused by the limited version handling of unchanged xlinked folders
    // the only way to avoid returning those phantom nodes is to filter them here and cache locally the truth about xlinks
    // because it was too expensive (in memory and time) to return the list of unchanged nodes as references

    // example:
    // cs:1 adds folder1 and adds folder2\xlink_dir (xlink_dir is an unchanged link to cs:0 that includes file1 and dir1) 
    // knowing the current cs:1 we don't store in the dictionary the unchanged childen (including folder2\xlink_dir) of folder2
    // because folder2 is not tagged as a reference (cs:1 is being filled and doesn't know anything about folder2 in the future)
    // so, the http parser will return those unchanged children with version 0 references
    // but hold on because the xlink node is not a phantom node. Reference is 0, not version: 0 (phantom nodes are version 0 as wel)

    // now we add another changeset cs:2 that wants to update folder2
    // if we cached the unchanged children (including the xlink_dir) of folder1 we would return folder2\xlink_dir to cs:2
    // but we cached the xlink and know it's a reference already included (and that cs:2 cannot reference behind cs:1...)
    // so, when the caller calls to AreChildrenNedeed(xlink_dir) it will return false (bechause +xlink_dir is not in the cache)

    // implied behaviour: if a xlink folder is unchanged and already cached, its children must be cached too to be usable in a replication
    // if the xlink is unchanged but not cached, the children must be returned as needed to be cached in the replicator cache
    // ANY LEGAL is an xlink or needed to be cached if unchanged
    internal class NodeClassifier
    {
        /// <summary>
        /// Keyed by RevInfo.Id. Holds the root and every non-xlink node of the parent tree.
        /// </summary>
        Dictionary<ChangesetId, TreeNode> mRevisionIds = new Dictionary<ChangesetId, TreeNode>();
        /// <summary>
        /// Directories that have an xlink node somewhere below them.
        /// </summary>
        Dictionary<ChangesetId, TreeNode> mXlinkDirectoryRevisionIds = new Dictionary<ChangesetId, TreeNode>();

        NodeClassifier()
        {
        }

        internal static NodeClassifier Build(TreeNode parentTree)
        {
            NodeClassifier result = new NodeClassifier();
            result.Initialize(parentTree);
            return result;
        }

        /// <summary>
        /// A node without RevInfo is never a reference.
        /// </summary>
        internal bool IsReference(TreeNode node)
        {
            if (node.RevInfo == null)
                return false;

            return mRevisionIds.ContainsKey(node.RevInfo.Id);
        }

        /// <summary>
        /// Children are needed for revisions absent from the parent tree, and for present ones only
        /// when an xlink lies below them. A node without RevInfo needs none.
        /// </summary>
        internal bool AreChildrenNeeded(TreeNode node)
        {
            if (node.RevInfo == null)
                return false;

            if (!mRevisionIds.ContainsKey(node.RevInfo.Id))
                return true;

            return mXlinkDirectoryRevisionIds.ContainsKey(node.RevInfo.Id);
        }

        /// <summary>
        /// Breadth-first over the parent tree. parentTree.RevInfo must not be null. The root uses
        /// Add, children use the indexer, so a repeated revision overwrites instead of throwing.
        /// </summary>
        void Initialize(
            TreeNode parentTree)
        {
            mRevisionIds.Add(
                parentTree.RevInfo.Id,
                parentTree);

            Dictionary<TreeNode, TreeNode> dirParents = new Dictionary<TreeNode, TreeNode>();

            Queue<TreeNode> paths = new Queue<TreeNode>();
            paths.Enqueue(parentTree);

            while (paths.Count > 0)
            {
                TreeNode currentTree = paths.Dequeue();

                if (!currentTree.HasChildren)
                    continue;

                foreach (TreeNode child in currentTree.Children)
                {
                    // Xlink nodes are not recorded. Instead, the directory holding them and all
                    // its ancestors are marked.
                    if (XlinkTreeNode.IsXlinkNode(child))
                    {
                        AddXlinksParents(currentTree, dirParents);
                        continue;
                    }

                    mRevisionIds[child.RevInfo.Id] = child;

                    if (!child.HasChildren)
                        continue;

                    // Only directories with children get a parent entry, which is enough for
                    // AddXlinksParents to climb to the root.
                    dirParents[child] = currentTree;
                    paths.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Example: root/a/b/xlink marks b, a and root. The climb stops at an already marked
        /// directory, because its ancestors were marked with it, and at the root, which has no
        /// parent entry.
        /// </summary>
        void AddXlinksParents(TreeNode dirNode, Dictionary<TreeNode, TreeNode> parents)
        {
            while (dirNode != null)
            {
                if (mXlinkDirectoryRevisionIds.ContainsKey(dirNode.RevInfo.Id))
                    return;

                mXlinkDirectoryRevisionIds.Add(dirNode.RevInfo.Id, dirNode);

                if (!parents.TryGetValue(dirNode, out dirNode))
                    return;
            }
        }
    }
}
