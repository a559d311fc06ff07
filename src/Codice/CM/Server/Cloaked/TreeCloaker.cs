/*
 * Removes from a tree the nodes whose paths match cloaked rules. It returns the same tree, a
 * pruned tree built through TreeNodeCloner, or null. CloakTree gathers rules from the tree's
 * cloaked.conf unless the options say the client already sent them, builds a Filter, and prefixes
 * the path with the mount path. FindCloakedNodes then walks the tree breadth-first, recording each
 * node's parent by item id and pushing matched nodes on a stack. CloakNodes pops that stack,
 * deepest nodes first, and removes each matched node from the parent node returned by the cloner.
 * Elapsed time is logged on every exit.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Server.Cloaked
{
    internal static class TreeCloaker
    {
        internal static TreeNode CloakTree(
            uint orgId,
            RepId repId,
            TreeNode tree,
            string cmPath,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions options,
            Guid trId,
            SEID user)
        {
            if (tree == null)
                return tree;

            // Read before the try so the finally block can log the duration even on early returns
            // and exceptions.
            int time = System.Environment.TickCount;

            try
            {
                // Rules from the tree come first, and rules passed in by the caller are appended
                // after them.
                if (NeedLoadWkRules(options))
                    cloakedRules = LoadWkRules(
                        orgId,
                        repId,
                        tree,
                        cloakedRules,
                        IsCaseInsesitiveMatching(options),
                        user);

                if (cloakedRules == null || cloakedRules.Count == 0)
                    return tree;

                Filter cloakedFilter = BuildCloakedFilter(
                    cloakedRules,
                    IsCaseInsesitiveMatching(options));

                // Decided from the request path before the mount prefix is added: true only when
                // the request targets the tree root.
                bool bIsFullTree = cmPath == "/";

                // With mountPath "/lib", a cmPath of "/src" becomes "/lib/src" and a cmPath of "/"
                // becomes "/lib".
                if (mountPath != "/")
                {
                    cmPath = cmPath == "/" ?
                        mountPath :
                        mountPath + cmPath;
                }

                // A leaf requested as the full tree is never cloaked. A leaf at a sub-path is
                // dropped entirely if its own path matches.
                if (!tree.HasChildren)
                {
                    if (bIsFullTree)
                        return tree;

                    return PathMatcher.Match(cloakedFilter, cmPath) ?
                        null : tree;
                }

                // Filled by FindCloakedNodes. CloakNodes needs it to find each matched node's
                // parent.
                Dictionary<object, TreeNode> originalParentsByItemId =
                    new Dictionary<object, TreeNode>();

                Stack<TreeNode> cloakedNodes = FindCloakedNodes(
                    tree,
                    cmPath,
                    cloakedFilter,
                    originalParentsByItemId);

                if (cloakedNodes.Count == 0)
                    return tree;

                return CloakNodes(tree, bIsFullTree, cloakedNodes, originalParentsByItemId);
            }
            finally
            {
                mLog.InfoFormat("Rep:{0} - Cloak tree in {1} ms",
                    repId, System.Environment.TickCount - time);
            }
        }

        /// <summary>
        /// A matched node is removed only when it has no children, either originally or after
        /// earlier removals. Suppose the rules match "/a" and "/a/b" and b is a's only child. Then
        /// b is popped first and removed, and when a is popped its cloned node is empty, so a is
        /// removed too. A matched directory that still holds unmatched content stays.
        /// </summary>
        static TreeNode CloakNodes(
            TreeNode tree,
            bool bIsFullTree,
            Stack<TreeNode> cloakedNodes,
            Dictionary<object, TreeNode> originalParentsByItemId)
        {
            TreeNodeCloner nodeCloner = new TreeNodeCloner(
                originalParentsByItemId);

            while (cloakedNodes.Count > 0)
            {
                TreeNode toCloak = cloakedNodes.Pop();

                if (toCloak.HasChildren)
                {
                    // Earlier removals happen on the cloned node, so its child count is the
                    // current one.
                    if (nodeCloner.IsClonedNode(toCloak))
                        toCloak = nodeCloner.GetClonedNode(toCloak);

                    if (toCloak.HasChildren)
                        continue;
                }

                if (!originalParentsByItemId.TryGetValue(toCloak.ItemId, out var originalParentNode))
                {
                    throw new NotSupportedException($"Parent not found for {toCloak.ItemId}");
                }

                // A null parent means the root itself matched and is now empty. A sub-path request
                // then yields null, while a full tree returns that root node at once and the loop
                // stops.
                if (originalParentNode == null)
                {
                    if (!bIsFullTree)
                        return null;

                    return toCloak;
                }

                TreeNode parentNode = nodeCloner.GetClonedNode(originalParentNode);

                parentNode.RemoveChild(toCloak);
            }

            // If no node was ever cloned, nothing was removed, so the original tree is returned.
            if (!nodeCloner.IsClonedNode(tree))
                return tree;

            return nodeCloner.GetClonedNode(tree);
        }

        static Stack<TreeNode> FindCloakedNodes(
            TreeNode tree,
            string cmPath,
            Filter cloakedFilter,
            Dictionary<object, TreeNode> parentByItemId)
        {
            // The root is stored with a null parent, which CloakNodes treats as the root.
            parentByItemId[tree.ItemId] = null;
            Queue<DirInfo> dirs = new Queue<DirInfo>();
            // A root path of "/" becomes "" so that children get paths like "/name" instead of
            // "//name".
            dirs.Enqueue(new DirInfo(cmPath == "/" ? "" : cmPath, tree));
            Stack<TreeNode> cloakedNodes = new Stack<TreeNode>();

            // Pushed first, so the root is popped last, after all its descendants.
            if (PathMatcher.Match(cloakedFilter, cmPath))
                cloakedNodes.Push(tree);

            do
            {
                DirInfo currentDirInfo = dirs.Dequeue();

                // Children are visited in reverse index order. Only nodes that have children are
                // queued for a later visit.
                for (int i = currentDirInfo.Node.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode child = currentDirInfo.Node.GetChild(i);
                    parentByItemId[child.ItemId] = currentDirInfo.Node;

                    string childElementFullPath = currentDirInfo.CmPath + "/" + child.Name;

                    if (IsCloaked(childElementFullPath, child, cloakedFilter))
                        cloakedNodes.Push(child);

                    if (child.HasChildren)
                        dirs.Enqueue(new DirInfo(childElementFullPath, child));
                }
            } while (dirs.Count > 0);

            return cloakedNodes;
        }

        /// <summary>
        /// When the filter has exceptions, xlink nodes are never cloaked, whatever their path.
        /// </summary>
        static bool IsCloaked(string path, TreeNode node, Filter cloakedFilter)
        {
            if (!cloakedFilter.Exceptions.IsEmpty &&
                XlinkTreeNode.IsXlinkNode(node))
            {
                return false;
            }

            return PathMatcher.Match(cloakedFilter, path);
        }

        static Filter BuildCloakedFilter(List<string> cloakedRules, bool bIsCaseInsensitiveMatching)
        {
            // Case-insensitive matching uses OrdinalIgnoreCase for both the comparer and the
            // comparison. Otherwise both are ordinal.
            Filter cloakedFilter = bIsCaseInsensitiveMatching ?
                new Filter(StringComparer.OrdinalIgnoreCase, StringComparison.OrdinalIgnoreCase, true) :
                new Filter(StringComparer.Ordinal, StringComparison.Ordinal, false);

            foreach (string rule in cloakedRules)
            {
                cloakedFilter.AddRule(rule);
            }

            return cloakedFilter;
        }

        static bool NeedLoadWkRules(CloakedOptions options)
        {
            // Rules are read from the tree unless the WkCloakedRulesFromClient flag is set.
            return (options & CloakedOptions.WkCloakedRulesFromClient) == 0;
        }

        static bool IsCaseInsesitiveMatching(CloakedOptions options)
        {
            return (options & CloakedOptions.CaseInsensitiveMatching) == CloakedOptions.CaseInsensitiveMatching;
        }

        /// <summary>
        /// If no rules file result comes back, the caller's list is returned unchanged. If the
        /// caller's list is null, the loaded list is returned. Otherwise the caller's rules are
        /// appended after the loaded ones.
        /// </summary>
        static List<string> LoadWkRules(
            uint orgId,
            RepId repId,
            TreeNode tree,
            List<string> cloakedRules,
            bool bIsCaseInsensitiveMatching,
            SEID user)
        {
            List<string> result = RulesLoader.LoadRulesFromTree(
                orgId,
                repId,
                tree,
                "cloaked.conf",
                bIsCaseInsensitiveMatching ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal,
                user);

            if (result == null)
                return cloakedRules;

            if (cloakedRules == null)
                return result;

            result.AddRange(cloakedRules);
            return result;
        }

        /// <summary>
        /// Pairs a queued directory node with its full path, so each child's path can be built from
        /// its parent's path.
        /// </summary>
        class DirInfo
        {
            internal TreeNode Node { get { return mNode; } }
            internal string CmPath { get { return mCmPath; } }

            internal DirInfo(string cmPath, TreeNode node)
            {
                mCmPath = cmPath;
                mNode = node;
            }

            TreeNode mNode;
            string mCmPath;
        }

        static ILog mLog = LogManager.GetLogger("Cloaked");
    }
}
