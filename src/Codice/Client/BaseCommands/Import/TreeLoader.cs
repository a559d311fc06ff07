/*
 * Loads recursive changeset trees from the server through IPlasticOperations and caches them in
 * two dictionaries. Whole trees are keyed by changeset, and directory subtrees are keyed by
 * revision id. When a tree is saved, any directory whose revision id is already cached takes the
 * cached node's children, so identical subtrees are shared between changesets. Both caches are
 * cleared together once 2000 trees are held.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Import
{
    public class TreeLoader : ITreeLoader
    {
        public interface IPlasticOperations
        {
            TreeNode GetChangesetTree(long csetId, string cmPath, TreeOptions options);
        }

        internal TreeLoader(IPlasticOperations plasticOperations)
        {
            mPlasticOperations = plasticOperations;
            mSubtreeCache = new Dictionary<long, TreeNode>();
            mTreeCache = new Dictionary<long, TreeNode>();
        }

        public TreeNode LoadTree(long csId)
        {
            // A cache hit returns the shared instance. Callers that modify it affect every later
            // lookup.
            if (mTreeCache.TryGetValue(csId, out TreeNode tree))
            {
                return tree;
            }

            try
            {
                tree = LoadTreeFromServer(csId);

                SaveTree(tree);

                return tree;
            }
            catch (Exception)
            {
                mLog.ErrorFormat(
                    "Error retrieving tree for cs:{0}",
                    csId);
                return null;
            }
        }

        internal TreeNode GetWorkingTree(long csId)
        {
            if (mTreeCache.TryGetValue(csId, out TreeNode tree))
            {
                return tree;
            }

            // A tree fetched here is neither cached nor linked to cached subtrees unless the
            // caller later passes it to SaveTree.
            return LoadTreeFromServer(csId);
        }

        internal void SaveTree(TreeNode tree)
        {
            // Both caches are dropped together so that the subtree cache never refers only to
            // trees that were evicted. The cache then rebuilds from empty.
            if (mTreeCache.Count >= MAX_QUEUED_TREES)
            {
                mTreeCache.Clear();
                mSubtreeCache.Clear();
            }

            SetLoadedNodeReferences(tree);

            mTreeCache[tree.RevInfo.Changeset] = tree;
        }

        TreeNode LoadTreeFromServer(long csId)
        {
            int before = Environment.TickCount;

            try
            {
                TreeOptions options = TreeOptions.Recursive | TreeOptions.DontAllowPrune;
                return mPlasticOperations.GetChangesetTree(csId, "/", options);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error retrieving tree for cs:{0}. {1}",
                    csId, ex.Message);
                throw;
            }
            finally
            {
                var elapsed = Environment.TickCount - before;
                mLog.DebugFormat("Retrieved cset:{0} in {1}ms", csId, elapsed);
            }
        }

        void SetLoadedNodeReferences(TreeNode tree)
        {
            if (!tree.HasChildren)
                return;

            TreeNode cachedSubTree = null;
            // When the same directory revision was seen before, its cached children replace this
            // node's children without cloning the list. Recursion stops there because the cached
            // subtree was already processed.
            if (mSubtreeCache.TryGetValue(tree.RevInfo.Id, out cachedSubTree)) {
                TreeFastImportNode.SetChildren(tree, cachedSubTree, false);
                return;
            }

            // The node is registered before its children are visited, so later trees with this
            // revision reuse this node. Files are skipped, and only directories recurse.
            mSubtreeCache[tree.RevInfo.Id] = tree;

            foreach (TreeNode child in tree.Children)
            {
                if (!child.IsDirectory())
                {
                    continue;
                }

                SetLoadedNodeReferences(child);
            }
        }

        readonly Dictionary<long, TreeNode> mTreeCache;
        readonly Dictionary<long, TreeNode> mSubtreeCache;

        readonly IPlasticOperations mPlasticOperations;

        static readonly ILog mLog = LogManager.GetLogger("import");

        const int MAX_QUEUED_TREES = 2000;
    }
}
