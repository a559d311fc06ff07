/*
 * Collects the changes of a cloud workspace tree whose directories are mapped to uvcs connections,
 * and returns them as one list of ChangeInfo. Search walks the cloud tree breadth-first to find
 * the mapped directories. SearchUvcsConnection then walks each mapped subtree side by side with
 * that connection's workspace tree and changed tree. It classifies every cloud child and appends
 * the results to the shared list. Entries flagged Deleted in the changed tree, and workspace
 * children left without a cloud counterpart, are reported separately. SearchMovedSourcePath lazily
 * indexes moved-source nodes by item id and is handed to the change builder.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Workspaces;
using Filter = Codice.CM.Common.Matcher.Filter;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Status
{
    public static class SearchChanges
    {
        /// <summary>
        /// Union of the ten change flags named here. Search keeps only the parts of each computed
        /// change type that are also set in searchTypes, so passing this mask keeps every one of
        /// these flags.
        /// </summary>
        public const ChangeTypes ALL_CHANGE_TYPES = ChangeTypes.Private | ChangeTypes.Added |
          ChangeTypes.Deleted | ChangeTypes.LocallyDeleted |
          ChangeTypes.Changed | ChangeTypes.CheckedOut |
          ChangeTypes.Copied | ChangeTypes.Replaced | ChangeTypes.Moved | ChangeTypes.Ignored;

        /// <summary>
        /// A single shared instance, exposed so callers have a rules object to pass as
        /// loadFilterRules.
        /// </summary>
        public static readonly BuildFilter.ILoadFilterRules DefaultLoadFilterRules = new LoadFilterRules();

        /// <summary>
        /// Results are appended to one list in the order the walks reach them. Connection roots are
        /// found by exact string lookup of cloud paths such as "/src" in
        /// uvcsConnectionMetadataByPath.
        /// </summary>
        public static List<ChangeInfo> Search(
            uint orgId,
            RepId cloudWkRepId,
            TreeNode cloudWkTree,
            Dictionary<string, UvcsConnectionMetadata> uvcsConnectionMetadataByPath,
            bool bIgnoreCase,
            ChangeTypes searchTypes,
            BuildFilter.ILoadFilterRules loadFilterRules,
            SEID user)
        {
            List<ChangeInfo> changes = new List<ChangeInfo>();

            // A connection mapped at "/" covers the whole tree. The root is searched once and the
            // method returns at once, so any other keys in the map are not consulted.
            if (uvcsConnectionMetadataByPath.ContainsKey("/"))
            {
                SearchUvcsConnection(
                    orgId, cloudWkRepId, cloudWkTree, "/", uvcsConnectionMetadataByPath["/"], bIgnoreCase, searchTypes, changes, loadFilterRules, user);
                return changes;
            }

            // An empty tree with no root mapping has nothing to compare, so the empty list is
            // returned.
            if (!cloudWkTree.HasChildren)
                return changes;

            Queue<PendingCloudWkDir> pendingCloudWkDirs = new Queue<PendingCloudWkDir>();
            // Paths grow as parent + "/" + name from an empty root path. The root's child "src"
            // becomes "/src" and its child "lib" becomes "/src/lib", which is the form the map
            // keys must take.
            pendingCloudWkDirs.Enqueue(new PendingCloudWkDir(string.Empty, cloudWkTree));

            while (pendingCloudWkDirs.Count > 0)
            {
                PendingCloudWkDir parentCloudWkDir = pendingCloudWkDirs.Dequeue();

                // Once a directory matches a connection, its whole subtree goes to
                // SearchUvcsConnection and is not walked further here, so keys nested below it are
                // never looked up.
                if (uvcsConnectionMetadataByPath.TryGetValue(parentCloudWkDir.Path, out UvcsConnectionMetadata uvcsMetadata))
                {
                    SearchUvcsConnection(
                        orgId, cloudWkRepId, parentCloudWkDir.Node, parentCloudWkDir.Path, uvcsMetadata, bIgnoreCase, searchTypes, changes, loadFilterRules, user);
                    continue;
                }

                foreach (TreeNode cloudWkChild in parentCloudWkDir.Node.Children)
                {
                    // Only nodes with children, or nodes mapped to a connection, are queued to be
                    // checked against the connection map.
                    if (!cloudWkChild.HasChildren
                        && !uvcsConnectionMetadataByPath.ContainsKey(parentCloudWkDir.Path + "/" + cloudWkChild.Name))
                        continue;

                    string childCloudWkPath = parentCloudWkDir.Path + "/" + cloudWkChild.Name;
                    pendingCloudWkDirs.Enqueue(new PendingCloudWkDir(childCloudWkPath, cloudWkChild));
                }
            }

            return changes;
        }

        /// <summary>
        /// Walks the cloud node, the connection's workspace node and its changed node in lockstep.
        /// Paths are relative to the connection root, starting from an empty string. The uvcs nodes
        /// may be null where the item has no counterpart on that side.
        /// </summary>
        static void SearchUvcsConnection(
            uint orgId,
            RepId cloudWkRepId,
            TreeNode cloudWkNode,
            string uvcsConnectionRootPath,
            UvcsConnectionMetadata uvcsMetadata,
            bool bIgnoreCase,
            ChangeTypes searchTypes,
            List<ChangeInfo> changes,
            BuildFilter.ILoadFilterRules loadFilterRules,
            SEID user)
        {
            // An empty cloud directory has nothing to match, so only the deletions recorded
            // directly under the changed tree's root are reported.
            if (!cloudWkNode.HasChildren)
            {
                if (uvcsMetadata.ChangedTree == null)
                    return;

                if (!uvcsMetadata.ChangedTree.HasChildren)
                    return;

                SearchForDeletedChildren(
                    uvcsConnectionRootPath, string.Empty, uvcsMetadata.Server, uvcsMetadata.RepositoryId, uvcsMetadata.ChangedTree, searchTypes, changes);
                return;
            }

            // The same case rule is used everywhere names are matched: the workspace child index,
            // changed-node lookups and both filters.
            StringComparison nameComparison = bIgnoreCase
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            StringComparer nameComparer = bIgnoreCase
                ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

            // The cloaked and ignore filters are built once per connection, from the rules for
            // these two file names, relative to the connection's cloud node.
            Filter cloakedFilter = BuildFilter.ForRules(loadFilterRules, orgId,
                cloudWkRepId, cloudWkNode, "cloaked.conf", nameComparison, bIgnoreCase, user);
            Filter ignoreFilter = BuildFilter.ForRules(loadFilterRules, orgId,
                cloudWkRepId, cloudWkNode, "ignore.conf", nameComparison, bIgnoreCase, user);

            // One searcher serves every change built for this connection, so its lazy index is
            // built at most once.
            SearchMovedSourcePath searcher = new SearchMovedSourcePath(uvcsMetadata.ChangedTree);

            Queue<PendingUvcsDir> pendingUvcsDirs = new Queue<PendingUvcsDir>();
            pendingUvcsDirs.Enqueue(new PendingUvcsDir(
                string.Empty,
                cloudWkNode,
                uvcsMetadata.Server,
                uvcsMetadata.RepositoryId,
                uvcsMetadata.WorkspaceTree,
                uvcsMetadata.ChangedTree));

            while (pendingUvcsDirs.Count > 0)
            {
                PendingUvcsDir parentDir = pendingUvcsDirs.Dequeue();

                // Workspace children are removed from this index as cloud children match them.
                // Whatever remains after the loop has no cloud counterpart and is reported as
                // locally deleted.
                Dictionary<string, TreeNode> uvcsWkChildrenByName =
                    BuildChildrenByNameIndex.ForWkNode(parentDir.UvcsWkNode, nameComparer);

                foreach (TreeNode cloudWkChild in parentDir.CloudWkNode.Children)
                {
                    // Hack to not execute cow updates and any other op on /.plastic dirs.
                    if (parentDir.CloudWkNode == cloudWkNode && cloudWkChild.Name == ".plastic")
                        continue;

                    TreeNode uvcsWkChild = null;
                    WorkspaceTreeChangedNode uvcsChangedChild = null;

                    // A name match of an incompatible kind counts as no match. For example, a
                    // cloud directory named like a uvcs file is classified with no workspace
                    // counterpart. The file stays in the index and is later reported as locally
                    // deleted.
                    if (uvcsWkChildrenByName.TryGetValue(cloudWkChild.Name, out uvcsWkChild)
                        && AreCompatibleTypes(cloudWkChild, uvcsWkChild))
                    {
                        // Removing the entry here keeps the matched item out of the locally
                        // deleted report after the loop.
                        uvcsWkChildrenByName.Remove(cloudWkChild.Name);

                        if (uvcsWkChild is XlinkTreeNode)
                            throw new NotSupportedException("Xlinks are not currently supported for cloud workspaces.");

                        // The changed node is only looked up for a matched pair; otherwise it
                        // stays null.
                        uvcsChangedChild = FindChangedNode.GetChildByName<WorkspaceTreeChangedNode>(
                            parentDir.UvcsChangedNode, cloudWkChild.Name.AsSpan(), nameComparison);
                    }
                    else
                    {
                        // TryGetValue may already have set uvcsWkChild before the type check
                        // failed, so it must be cleared to leave the cloud item without a
                        // counterpart.
                        uvcsWkChild = null;
                    }

                    // UvcsPath is relative to the connection root: "" + "/" + "src" gives "/src",
                    // and one level down "/src/a.cs".
                    string cloudWkFullPath = parentDir.UvcsPath + "/" + cloudWkChild.Name;

                    ChangeTypes changeType = CalculateChangeTypes.FromNode(
                        cloudWkFullPath, cloudWkChild, uvcsWkChild, uvcsChangedChild, cloakedFilter, ignoreFilter);

                    // Flags not requested in searchTypes are dropped. If none remain, no change is
                    // recorded, although the walk still continues below this item.
                    changeType = ChangeTypesOperator.GetCommon(changeType, searchTypes);

                    if (changeType != ChangeTypes.None)
                    {
                        changes.Add(BuildChange.FromType(
                            changeType,
                            uvcsConnectionRootPath,
                            cloudWkFullPath,
                            parentDir.UvcsServer,
                            parentDir.UvcsRepId,
                            cloudWkChild,
                            uvcsWkChild,
                            uvcsChangedChild,
                            searcher));
                    }

                    // A cloud item without children is not queued. Its uvcs counterparts' children
                    // can never be matched, so deleted entries and all workspace children below it
                    // are reported directly.
                    if (!cloudWkChild.HasChildren)
                    {
                        if (uvcsChangedChild != null && uvcsChangedChild.HasChildren)
                        {
                            SearchForDeletedChildren(
                                uvcsConnectionRootPath, cloudWkFullPath, parentDir.UvcsServer, parentDir.UvcsRepId,
                                uvcsChangedChild, searchTypes, changes);
                        }

                        if (uvcsWkChild != null && uvcsWkChild.HasChildren)
                        {
                            BuildLocallyDeletedChildren(
                                uvcsConnectionRootPath, cloudWkFullPath, parentDir.UvcsServer, parentDir.UvcsRepId,
                                uvcsWkChild.GetChildrenCopy(), uvcsChangedChild, nameComparison, searchTypes, changes);
                        }

                        continue;
                    }

                    // Directories with content are queued with their counterparts, which may be
                    // null when nothing matched.
                    pendingUvcsDirs.Enqueue(new PendingUvcsDir(
                        cloudWkFullPath, cloudWkChild, parentDir.UvcsServer, parentDir.UvcsRepId,
                        uvcsWkChild, uvcsChangedChild));
                }

                // Runs after every cloud child has been processed, so the leftover index values at
                // the next step are exactly the unmatched workspace children.
                SearchForDeletedChildren(
                    uvcsConnectionRootPath, parentDir.UvcsPath, parentDir.UvcsServer, parentDir.UvcsRepId,
                    parentDir.UvcsChangedNode, searchTypes, changes);

                BuildLocallyDeletedChildren(
                    uvcsConnectionRootPath, parentDir.UvcsPath, parentDir.UvcsServer, parentDir.UvcsRepId,
                    uvcsWkChildrenByName.Values, parentDir.UvcsChangedNode, nameComparison,
                    searchTypes, changes);
            }
        }

        /// <summary>
        /// A cloud directory matches only a directory and a cloud symlink only a symlink. Any other
        /// cloud item matches a uvcs node of any kind.
        /// </summary>
        static bool AreCompatibleTypes(TreeNode cloudWkChild, TreeNode uvcsWkChild)
        {
            if (cloudWkChild.IsDirectory())
                return uvcsWkChild.IsDirectory();

            if (cloudWkChild.IsSymlink())
                return uvcsWkChild.IsSymlink();

            return true;
        }

        /// <summary>
        /// Reports only the direct children flagged Deleted, without recursing. It returns early
        /// when Deleted is not requested or when the changed node is null or empty.
        /// </summary>
        static void SearchForDeletedChildren(
            string uvcsConnectionRootPath,
            string uvcsRelativePath,
            string uvcsServer,
            RepId uvcsRepId,
            WorkspaceTreeChangedNode uvcsChangedNode,
            ChangeTypes searchTypes,
            List<ChangeInfo> changes)
        {
            if (!ChangeTypesOperator.ContainsAny(searchTypes, ChangeTypes.Deleted))
                return;

            if (uvcsChangedNode == null)
                return;

            if (!uvcsChangedNode.HasChildren)
                return;

            foreach (WorkspaceTreeChangedNode changedChild in uvcsChangedNode.Children)
            {
                if (!changedChild.Deleted)
                    continue;

                changes.Add(BuildChange.FromDeleted(
                    uvcsConnectionRootPath, uvcsRelativePath + "/" + changedChild.Name,
                    uvcsServer, uvcsRepId, changedChild));
            }
        }

        /// <summary>
        /// Reports each given workspace child as locally deleted, together with its same-named
        /// changed node if one exists. It returns early when LocallyDeleted is not requested.
        /// </summary>
        static void BuildLocallyDeletedChildren(
            string uvcsConnectionRootPath,
            string uvcsPath,
            string uvcsServer,
            RepId uvcsRepId,
            ICollection<TreeNode> uvcsLocallyDeletedWkChildren,
            WorkspaceTreeChangedNode uvcsChangedNode,
            StringComparison nameComparison,
            ChangeTypes searchTypes,
            List<ChangeInfo> changes)
        {
            if (!ChangeTypesOperator.ContainsAny(searchTypes, ChangeTypes.LocallyDeleted))
                return;

            foreach (TreeNode uvcsLocallyDeletedWkChild in uvcsLocallyDeletedWkChildren)
            {
                WorkspaceTreeChangedNode uvcsChangedNodeChild =
                    FindChangedNode.GetChildByName<WorkspaceTreeChangedNode>(
                        uvcsChangedNode, uvcsLocallyDeletedWkChild.Name.AsSpan(), nameComparison);

                changes.Add(BuildChange.FromLocallyDeleted(
                    uvcsConnectionRootPath, uvcsPath + "/" + uvcsLocallyDeletedWkChild.Name,
                    uvcsServer, uvcsRepId, uvcsLocallyDeletedWkChild, uvcsChangedNodeChild));
            }
        }

        /// <summary>
        /// A cloud directory waiting to be checked against the connection map; Path has the same
        /// form as the map keys.
        /// </summary>
        readonly struct PendingCloudWkDir
        {
            internal readonly string Path;
            internal readonly TreeNode Node;

            internal PendingCloudWkDir(string path, TreeNode node)
            {
                Path = path;
                Node = node;
            }
        }

        /// <summary>
        /// The nodes at one relative path in the cloud, workspace and changed trees, with the
        /// connection's server and repository carried along for building changes.
        /// </summary>
        readonly struct PendingUvcsDir
        {
            internal readonly string UvcsPath;
            internal readonly TreeNode CloudWkNode;
            internal readonly string UvcsServer;
            internal readonly RepId UvcsRepId;
            internal readonly TreeNode UvcsWkNode;
            internal readonly WorkspaceTreeChangedNode UvcsChangedNode;

            internal PendingUvcsDir(
                string uvcsPath,
                TreeNode cloudWkNode,
                string uvcsServer,
                RepId uvcsRepId,
                TreeNode uvcsWkNode,
                WorkspaceTreeChangedNode uvcsChangedNode)
            {
                UvcsPath = uvcsPath;
                CloudWkNode = cloudWkNode;
                UvcsServer = uvcsServer;
                UvcsRepId = uvcsRepId;
                UvcsWkNode = uvcsWkNode;
                UvcsChangedNode = uvcsChangedNode;
            }
        }
    }

    /// <summary>
    /// Maps item ids of moved-source nodes in one changed tree to their full paths, building the
    /// index only on the first lookup.
    /// </summary>
    internal class SearchMovedSourcePath
    {
        readonly WorkspaceTreeChangedNode mUvcsChangedTree;

        internal SearchMovedSourcePath(WorkspaceTreeChangedNode uvcsChangedTree)
        {
            mUvcsChangedTree = uvcsChangedTree;
        }

        /// <summary>
        /// Returns null when no moved-source node shares the destination's item id. Otherwise the
        /// path is built from the parent links recorded during Initialize.
        /// </summary>
        internal string GetSourcePath(WorkspaceTreeChangedNode dstUvcsChangedNode)
        {
            if (mMovedSourceByItemId == null)
                Initialize();

            if (!mMovedSourceByItemId.TryGetValue(dstUvcsChangedNode.RevInfo.ItemId, out WorkspaceTreeChangedNode movedSourceNode))
                return null;

            return GetNodePath.GetFullCmPath(movedSourceNode, mParentCache);
        }

        /// <summary>
        /// Walks the changed tree breadth-first. A moved-source node is indexed with its parent
        /// link and not descended into. A non-moved node with children gets a parent link and is
        /// queued, and other leaves are skipped. Dictionary.Add throws if two moved sources share
        /// an item id.
        /// </summary>
        void Initialize()
        {
            // Allocated before the early return, so an empty tree leaves an empty, non-null index
            // and later calls do not rebuild it.
            mMovedSourceByItemId = new Dictionary<long, WorkspaceTreeChangedNode>();
            mParentCache = new ParentNodeCache<WorkspaceTreeChangedNode>();

            if (!mUvcsChangedTree.HasChildren)
                return;

            Queue<WorkspaceTreeChangedNode> pendingNodes = new Queue<WorkspaceTreeChangedNode>();
            pendingNodes.Enqueue(mUvcsChangedTree);

            while (pendingNodes.Count > 0)
            {
                WorkspaceTreeChangedNode parentNode = pendingNodes.Dequeue();

                foreach (WorkspaceTreeChangedNode childNode in parentNode.Children)
                {
                    if (childNode.MovedSrc)
                    {
                        mMovedSourceByItemId.Add(childNode.RevInfo.ItemId, childNode);
                        mParentCache.SetNodeParent(childNode, parentNode);
                        continue;
                    }

                    if (!childNode.HasChildren)
                        continue;

                    // we are only interested in directories (to check the moved src paths)
                    // they don't have rev ids and can't be annotated as src moves

                    mParentCache.SetNodeParent(childNode, parentNode);

                    if (childNode.Xlinked)
                        throw new NotSupportedException("Xlinks are not currently supported for cloud workspaces.");

                    pendingNodes.Enqueue(childNode);
                }
            }
        }

        /// <summary>
        /// Stays null until the first GetSourcePath call; null is the signal to run Initialize.
        /// </summary>
        Dictionary<long, WorkspaceTreeChangedNode> mMovedSourceByItemId;
        ParentNodeCache<WorkspaceTreeChangedNode> mParentCache;
    }
}
