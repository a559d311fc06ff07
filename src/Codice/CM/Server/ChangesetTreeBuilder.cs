/*
 * Turns a flat list of changesets into a single tree linked through ParentId, and finds the heads,
 * meaning the changesets that no other listed changeset has as its parent. BuildTree indexes every
 * changeset by id and links each node to its parent. Nodes whose parent is missing from the list
 * are grafted under the first such node, which becomes the returned root. The caches filled there
 * back GetHeadChangesets, ContainsChangeset and GetChangesetTreeNode, which report null or false
 * until BuildTree has run on a non-empty list.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public class ChangesetTreeBuilder
    {
        IList<ChangesetInfo> mChangesets = null;
        IList<ChangesetInfo> mHeadChangesets = null;
        Dictionary<long, ChangesetInfo> mChangesetCache = null;
        Dictionary<long, ChangesetTreeNode> mTreeCache = null;

        public static ChangesetTreeNode BuildTree(IList<ChangesetInfo> changesets)
        {
            var builder = new ChangesetTreeBuilder(changesets);

            return builder.BuildTree();
        }

        public ChangesetTreeBuilder(IList<ChangesetInfo> changesets)
        {
            mChangesets = changesets;
        }

        public ChangesetTreeNode BuildTree()
        {
            // Returns before the caches and the head list exist, so after a null or empty input
            // the lookups keep reporting nothing and GetHeadChangesets returns null.
            if (mChangesets == null || mChangesets.Count == 0)
                return null;

            mChangesetCache = new Dictionary<long, ChangesetInfo>();
            mTreeCache = new Dictionary<long, ChangesetTreeNode>();

            foreach (var changeset in mChangesets)
            {
                ChangesetTreeNode csetTreeNode = BuildChangesetTreeNodeFromInfo(changeset);

                // The throw happens after earlier entries were added, so both dictionaries are
                // left partly filled and the first entry with that id stays in them.
                if (mTreeCache.ContainsKey(changeset.ChangesetId))
                    throw new Exception(
                        "There are serveral changesets with the same changeset id");

                mTreeCache.Add(changeset.ChangesetId, csetTreeNode);

                mChangesetCache.Add(changeset.ChangesetId, changeset);
            }

            ChangesetTreeNode firstRoot = null;

            // Example: for 5 (parent 4), 6 (parent 5) and 9 (parent 7), node 5 becomes the root
            // because 4 is absent, 6 becomes a child of 5, and 9 is grafted under 5 because 7 is
            // absent. Which orphan becomes the root follows the enumeration order of mTreeCache.
            foreach (ChangesetTreeNode csetTreeNode in mTreeCache.Values)
            {
                ChangesetTreeNode parentNode;
                firstRoot = HandleTreeRootNodes(firstRoot, csetTreeNode, out parentNode);

                if (parentNode == null)
                    continue;

                AddChild(parentNode, csetTreeNode);
            }

            mHeadChangesets = new List<ChangesetInfo>();

            foreach (ChangesetTreeNode csetTreeNode in mTreeCache.Values)
            {
                // A node is a head while Children is still null. AddChild creates the list only
                // when it adds a child, so any node with a list has at least one child. In the
                // example above the heads are 6 and 9.
                if (csetTreeNode.Children != null)
                    continue;
                mHeadChangesets.Add(mChangesetCache[csetTreeNode.ChangesetId]);
            }

            return firstRoot;
        }

        public IList<ChangesetInfo> GetHeadChangesets()
        {
            return mHeadChangesets;
        }

        public bool ContainsChangeset(long csetNumber)
        {
            if (mChangesetCache == null)
                return false;

            return mChangesetCache.ContainsKey(csetNumber);
        }

        public ChangesetTreeNode GetChangesetTreeNode(long csetNumber)
        {
            if (mTreeCache == null)
                return null;

            if (!mTreeCache.ContainsKey(csetNumber))
                return null;

            return mTreeCache[csetNumber];
        }

        /// <summary>
        /// When the id is absent, TryGetValue sets parent to null, and that is what leaves the
        /// first orphan without a parent as the root. Every later orphan gets firstRoot as its
        /// parent.
        /// </summary>
        ChangesetTreeNode HandleTreeRootNodes(
            ChangesetTreeNode firstRoot,
            ChangesetTreeNode csetTreeNode, out ChangesetTreeNode parent)
        {
            if (mTreeCache.TryGetValue(csetTreeNode.ParentId, out parent))
            {
                return firstRoot;
            }

            if (firstRoot == null)
            {
                return csetTreeNode;
            }

            parent = firstRoot;
            return firstRoot;
        }

        void AddChild(ChangesetTreeNode parent, ChangesetTreeNode child)
        {
            if (parent.Children == null)
            {
                parent.Children = new List<ChangesetTreeNode>();
            }

            parent.Children.Add(child);
            child.Parent = parent;
        }

        static ChangesetTreeNode BuildChangesetTreeNodeFromInfo(ChangesetInfo cset)
        {
            ChangesetTreeNode result = new ChangesetTreeNode(cset);
            return result;
        }
    }
}
