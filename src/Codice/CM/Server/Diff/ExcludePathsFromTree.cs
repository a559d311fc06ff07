using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Server.UnityProject;

namespace Codice.CM.Server.Diff
{
    //This is a fast implementation to walk the resulting tree and exclude the specified excluded paths.
    static class ExcludePathsFromTree
    {
        internal static TreeNode Exclude(
            TreeNode tree, DiffExcludedPaths excludedPaths)
        {
            if (!tree.HasChildren)
                return tree;

            // Clones are tracked by identity, so only the clones themselves count as writable,
            // never a shared source node that happens to compare equal to one.
            HashSet<TreeNode> clonedNodes = new HashSet<TreeNode>(
                ReferenceEqualityComparer.Instance);

            PathNode projectRootNode = new PathNode(tree, null);
            ExcludePaths(
                projectRootNode,
                excludedPaths.RelativeToRoot,
                excludedPaths.Comparison,
                clonedNodes);

            if (excludedPaths.RelativeToUnityProjectRoots.Count == 0)
                return projectRootNode.Node;

            // This pass runs on the root-trimmed tree and shares clonedNodes, so nodes cloned by
            // the first pass are edited in place rather than cloned again.
            return ExcludeFromUnityProjects(projectRootNode.Node, excludedPaths, clonedNodes);
        }

        // Explicit stack instead of a recursive "find Unity project roots" traversal.
        // This traversal can find a project root and then still need to walk inside
        // that project for further roots.
        // Keep one DirFrame per active directory in the depth-first traversal stack.
        // When dirs[depth] is the active directory, dirs[depth + 1] contains the
        // project modifications for its already selected child sub-tree.
        static TreeNode ExcludeFromUnityProjects(
            TreeNode root, DiffExcludedPaths excludedPaths, HashSet<TreeNode> clonedNodes)
        {
            List<DirFrame> dirs = new List<DirFrame>();
            int depth = 0;
            EnterDir(dirs, depth, root, excludedPaths, clonedNodes);
            while (true)
            {
                DirFrame dir = dirs[depth];
                if (TryGetNextDirToSearch(dir, excludedPaths.Comparison, out TreeNode childDir))
                {
                    depth++;
                    EnterDir(dirs, depth, childDir, excludedPaths, clonedNodes);
                    continue;
                }
                if (depth == 0)
                    return dir.Current;
                depth--;
                KeepChildChanges(dirs[depth], dir.Current, clonedNodes);
            }
        }

        static void EnterDir(
            List<DirFrame> frames,
            int depth,
            TreeNode dir,
            DiffExcludedPaths excludedPaths,
            HashSet<TreeNode> clonedNodes)
        {
            // Frames are reused across siblings. The list only grows when the traversal goes
            // deeper than it has gone before.
            if (depth == frames.Count)
                frames.Add(new DirFrame());
            if (!IsUnityProjectRoot(dir, excludedPaths.Comparison))
            {
                frames[depth].Enter(dir, false);
                return;
            }
            // The project's exclusions are applied before its children are scanned, so excluded
            // folders are never searched for nested projects.
            frames[depth].Enter(ExcludeFromUnityProject(dir, excludedPaths, clonedNodes), true);
        }

        static bool TryGetNextDirToSearch(
            DirFrame dir,
            StringComparison comparison,
            [NotNullWhen(true)] out TreeNode? childDir)
        {
            while (dir.NextChildIndex < dir.Current.ChildrenCount)
            {
                TreeNode child = dir.Current.GetChild(dir.NextChildIndex);
                dir.NextChildIndex++;
                // Nodes without children can't hold a project root, so they aren't entered.
                if (!child.HasChildren)
                    continue;
                // Inside a project root, imported and tool-written folders are skipped. Elsewhere
                // every directory is searched, because a project may sit at any depth.
                if (!dir.IsUnityProjectRoot || !IsFolderNotSearched(child, comparison))
                {
                    childDir = child;
                    return true;
                }
            }
            childDir = null;
            return false;
        }

        static bool IsFolderNotSearched(TreeNode dir, StringComparison comparison)
        {
            return UnityProjectRootFolders.IsImportedFolder(dir.Name, comparison)
                || UnityProjectRootFolders.IsToolWrittenFolder(dir.Name, comparison);
        }

        //Puts the traversed directory back into its parent when its traversal
        //produced a different node.
        static void KeepChildChanges(
            DirFrame parent, TreeNode child, HashSet<TreeNode> clonedNodes)
        {
            // NextChildIndex was advanced past this child before descending, so the child sits one
            // slot back. Only nodes below the parent changed, so the index still points at the
            // same slot.
            int childIndex = parent.NextChildIndex - 1;
            // The same node coming back means nothing below changed, and the parent can stay
            // shared.
            if (parent.Current.GetChild(childIndex) == child)
                return;

            parent.Current = CloneIfNotWritable(parent.Current, clonedNodes);
            TreeNodeServer.UpdateChild(parent.Current, child, childIndex);
        }

        static TreeNode ExcludeFromUnityProject(
            TreeNode projectRoot, DiffExcludedPaths excludedPaths, HashSet<TreeNode> clonedNodes)
        {
            PathNode projectNode = new PathNode(projectRoot, null);
            ExcludePaths(
                projectNode, excludedPaths.RelativeToUnityProjectRoots, excludedPaths.Comparison, clonedNodes);
            return projectNode.Node;
        }

        static bool IsUnityProjectRoot(TreeNode dir, StringComparison comparison)
        {
            for (int i = 0; i < dir.ChildrenCount; ++i)
            {
                TreeNode child = dir.GetChild(i);
                if (!child.HasChildren)
                    continue;
                if (IsProjectSettingsMarkerDir(child, comparison))
                    return true;
            }
            return false;
        }

        static bool IsProjectSettingsMarkerDir(TreeNode node, StringComparison comparison)
        {
            // All three must match. A folder named ProjectSettings without both files doesn't mark
            // a project.
            return node.Name.Equals("ProjectSettings", comparison)
                && node.GetChildByName("ProjectVersion.txt", comparison) != null
                && node.GetChildByName("ProjectSettings.asset", comparison) != null;
        }

        static void ExcludePaths(
            PathNode subtree,
            IReadOnlyList<string> paths,
            StringComparison comparison,
            HashSet<TreeNode> clonedNodes)
        {
            foreach (string path in paths)
                ExcludePath(subtree, path, comparison, clonedNodes);
        }

        // Finds the nodes to remove. If one is found, it's removed, so the parent
        // must also be modified, so the tree is modified from the leaves, up to the
        // root. This modification is skipped if the node or any of its ancestors
        // are already writable (i.e. cloned or ChangeNodes).
        static void ExcludePath(
            PathNode subtree, string path, StringComparison comparison, HashSet<TreeNode> clonedNodes)
        {
            // Matching fans out. Under a case-insensitive comparison one segment can match several
            // siblings, and all of them are removed.
            List<PathNode> matches = new List<PathNode> { subtree };
            foreach (Range segment in Codice.Utils.MemoryExtensions.Split(path.AsSpan(), '/'))
            {
                List<PathNode> nextMatches = FindChildren(matches, path.AsSpan(segment), comparison);
                // If any segment matches nothing, the path isn't in this tree and nothing is
                // removed.
                if (nextMatches.Count == 0)
                    return;
                matches = nextMatches;
            }

            foreach (PathNode match in matches)
            {
                // A match with no parent is the subtree root itself, which has nothing to be
                // removed from.
                if (match.Parent != null)
                    GetWritableNode(match.Parent, clonedNodes).RemoveChildByReference(match.Node);
            }
        }

        static List<PathNode> FindChildren(
            List<PathNode> parents, ReadOnlySpan<char> name, StringComparison comparison)
        {
            List<PathNode> matches = new List<PathNode>();

            foreach (PathNode parent in parents)
            {
                for (int i = 0; i < parent.Node.ChildrenCount; ++i)
                {
                    TreeNode child = parent.Node.GetChild(i);
                    if (name.Equals(child.Name.AsSpan(), comparison))
                        matches.Add(new PathNode(child, parent));
                }
            }
            return matches;
        }

        //Walk upwards until we find the highest writable (already cloned or ChangedNode)
        //parent. Then walk back down, doing shallow clones of any non-writable node on the
        //path to `node`.
        static TreeNode GetWritableNode(PathNode pathNode, HashSet<TreeNode> clonedNodes)
        {
            Stack<PathNode> nonWritableParents = new Stack<PathNode>();
            PathNode? parent = pathNode;
            // Stop at the first writable ancestor. Everything above it already leads to writable
            // nodes.
            while (parent != null && !IsWritable(parent.Node, clonedNodes))
            {
                nonWritableParents.Push(parent);
                parent = parent.Parent;
            }

            while (nonWritableParents.Count > 0)
            {
                // Popping clones from the top down, so each clone is linked into a parent that is
                // already writable.
                PathNode pathNodeToClone = nonWritableParents.Pop();
                TreeNode clone = CloneIfNotWritable(pathNodeToClone.Node, clonedNodes);
                if (pathNodeToClone.Parent != null)
                    TreeNodeServer.ReplaceChildByReference(
                        pathNodeToClone.Parent.Node, clone, pathNodeToClone.Node);
                // Updating the PathNode lets later paths that share this prefix, including the
                // subtree root held by the caller, see the clone.
                pathNodeToClone.Node = clone;
            }
            return pathNode.Node;
        }

        //Shallow-clones a node whose children are about to change (removal or
        //replacement), so the shared tree isn't modified in place. ChangedNodes
        //and already cloned nodes are modified directly.
        static TreeNode CloneIfNotWritable(TreeNode node, HashSet<TreeNode> clonedNodes)
        {
            if (IsWritable(node, clonedNodes))
                return node;

            TreeNode clone = CloneTree.ShallowCloneNode<TreeNode>(node);
            // The clone takes the source's children, so later removals and replacements change the
            // clone and leave the source node as it was.
            TreeNodeServer.SetChildren(clone, node, bCloneList: true);
            clonedNodes.Add(clone);
            return clone;
        }

        static bool IsWritable(TreeNode node, HashSet<TreeNode> clonedNodes)
        {
            // ChangedNodes already belong to this diff result, so they are edited directly instead
            // of being cloned.
            return node is ChangedNode || clonedNodes.Contains(node);
        }

        //Each node knows its parent, so the traversal doesn't need a parallel parent stack.
        //Nodes are shared with the source trees until ExcludePath copies the path to the
        //modified node.
        class PathNode
        {
            internal TreeNode Node;
            internal readonly PathNode? Parent;

            internal PathNode(TreeNode node, PathNode? parent)
            {
                Node = node;
                Parent = parent;
            }
        }

        //One level of the directory search traversal. `Current` mutates as changed paths
        //get filtered, and the parent keeps scanning from `NextChildIndex` using the
        //updated node.
        class DirFrame
        {
            internal TreeNode Current = null!;
            internal bool IsUnityProjectRoot;
            internal int NextChildIndex;

            internal void Enter(TreeNode current, bool bIsUnityProjectRoot)
            {
                Current = current;
                IsUnityProjectRoot = bIsUnityProjectRoot;
                NextChildIndex = 0;
            }
        }
    }
}
