/*
 * Finds the common ancestors of two changesets in a graph of parent links and merge links supplied
 * by the provider. It walks upward from both changesets, always expanding the deepest pending node
 * first. Each node is tagged with flags that record which side reached it. A node reached from
 * both sides becomes Common, and its parents are tagged Stale so that nodes above it are not
 * reported. When the walk ends, the Common nodes are collected. The list is then reduced by
 * dropping any entry that is itself a common ancestor of another entry, using recursive calls to
 * the same search.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server.Merge
{
    public class RecursiveCommonAncestor<T> : ICommonAncestor<T>
    {
        protected ICommonAncestorProvider<T> mProvider;

        public RecursiveCommonAncestor(ICommonAncestorProvider<T> provider)
        {
            mProvider = provider;
        }

        /// <summary>
        /// Returns the first entry of the filtered list, or the provider's null id when no common
        /// ancestor exists.
        /// </summary>
        public T GetCommonAncestor(T src, T dst)
        {
            List<T> commonAncestors = GetCommonAncestors(src, dst);

            if (commonAncestors == null || commonAncestors.Count == 0)
                return mProvider.GetNullId();

            return commonAncestors[0];
        }

        public List<T> GetCommonAncestors(T src, T dst)
        {
            // If either changeset does not exist, the result is an empty list.
            if (!mProvider.ExistsCset(src) || !mProvider.ExistsCset(dst))
                return new List<T>();

            Dictionary<T, GraphNode<T>> visited = new Dictionary<T, GraphNode<T>>();
            Dictionary<T, GraphNode<T>> pendings = new Dictionary<T, GraphNode<T>>();

            pendings.Add(
                src,
                new GraphNode<T>(src, mProvider.GetDepthCriterion(src), NodePath.Source));

            pendings.Add(
                dst,
                new GraphNode<T>(dst, mProvider.GetDepthCriterion(dst), NodePath.Destination));

            // Depth starts at zero, so the first check succeeds as long as any pending node is not
            // stale.
            ulong depth = ulong.MinValue;

            // find all the ancestors for the src and dst paths in the csets graph
            while (HasOpenPaths(pendings, depth))
            {
                // HasOpenPaths returns true only after it sees a non-stale node, so this never
                // yields null inside the loop.
                GraphNode<T> current = GetDeepest(pendings);
                depth = current.Depth;

                // Parents are queued before the node moves to visited. A parent that is itself
                // still pending only has its flags merged.
                AddParents(current, pendings, visited);

                pendings.Remove(current.ChangesetId);
                visited[current.ChangesetId] = current;
            }

            // check which nodes are ancestors for the src and dst paths simultaneously
            List<T> result = GetCommonAncestors(visited);
            FilterUnneededAncestors(result);

            return result;
        }

        public T GetParent(T srcCsetId)
        {
            if (!mProvider.ExistsCset(srcCsetId))
                return mProvider.GetNullId();

            return mProvider.GetParentId(srcCsetId);
        }

        /// <summary>
        /// Picks the non-stale pending node with the largest depth criterion. When depths are
        /// equal, the node enumerated first wins.
        /// </summary>
        GraphNode<T> GetDeepest(Dictionary<T, GraphNode<T>> pendings)
        {
            GraphNode<T> current = null;

            foreach (GraphNode<T> node in pendings.Values)
            {
                if ((node.Paths & NodePath.Stale) == NodePath.Stale)
                    continue;

                if (current == null)
                {
                    current = node;
                    continue;
                }

                if (node.Depth > current.Depth)
                    current = node;
            }

            return current;
        }

        /// <summary>
        /// The walk continues while a non-stale pending node is at least as deep as the last one
        /// processed, or while non-stale pending nodes still carry both Source and Destination. For
        /// example, after processing depth 10, pending Source at 7 and Destination at 5 keeps the
        /// walk going, but Source-only nodes at 7 end it.
        /// </summary>
        bool HasOpenPaths(Dictionary<T, GraphNode<T>> pendings, ulong depth)
        {
            if (pendings.Count == 0)
                return false;

            bool foundSrc = false;
            bool foundDst = false;

            foreach (GraphNode<T> node in pendings.Values)
            {
                if ((node.Paths & NodePath.Stale) == NodePath.Stale)
                    continue;

                if (node.Depth >= depth)
                    return true;

                foundSrc = foundSrc || (node.Paths & NodePath.Source) == NodePath.Source;
                foundDst = foundDst || (node.Paths & NodePath.Destination) == NodePath.Destination;

                if (foundSrc && foundDst)
                    return true;
            }

            return false;
        }

        void AddParents(
            GraphNode<T> node,
            Dictionary<T, GraphNode<T>> pendings,
            Dictionary<T, GraphNode<T>> visited)
        {
            // A Common node passes Stale to its parents instead of its own flags, so its ancestors
            // are walked but are never reported as common.
            NodePath currentPath =
                node.Paths == NodePath.Common ? NodePath.Stale : node.Paths;

            T parentCsetId = mProvider.GetParentId(node.ChangesetId);

            AddAncestor(parentCsetId, currentPath, pendings, visited);

            IList mergeLinks = mProvider.FindMergeLinksToChangeset(node.ChangesetId);

            if (mergeLinks == null)
                return;

            // Merge links add extra parents. A link whose source is the regular parent is skipped
            // so that the parent is not added twice.
            foreach (MergeLink mergeLink in mergeLinks)
            {
                T mergeLinkParent = mProvider.GetLinkSource(mergeLink);

                if (parentCsetId.Equals(mergeLinkParent))
                    continue;

                AddAncestor(mergeLinkParent, currentPath, pendings, visited);
            }
        }

        /// <summary>
        /// Ids that do not exist are ignored. A pending node gains the new flags. A visited node is
        /// queued again only if the new flags add something. A node not seen before is created with
        /// the new flags.
        /// </summary>
        void AddAncestor(
            T csetId,
            NodePath paths,
            Dictionary<T, GraphNode<T>> pendings,
            Dictionary<T, GraphNode<T>> visited)
        {
            if (!mProvider.ExistsCset(csetId))
                return;

            if (pendings.ContainsKey(csetId))
            {
                pendings[csetId].Paths |= paths;
                return;
            }

            GraphNode<T> node;

            if (visited.ContainsKey(csetId))
            {
                node = visited[csetId];

                if (!NeedToBeProcessedAgain(node.Paths, paths))
                    return;

                // The same GraphNode object is reused, so flags gathered earlier are kept when the
                // node is processed again.
                node.Paths |= paths;
            }
            else
            {
                node = new GraphNode<T>(
                    csetId, mProvider.GetDepthCriterion(csetId), paths);
            }

            pendings[node.ChangesetId] = node;
        }

        /// <summary>
        /// A stale node is never processed again. Otherwise it is processed again when newPath
        /// holds bits that oldPath lacks. For example, old Source (0x02) with new Destination
        /// (0x01) gives 0x00, which is not 0x01, so it returns true. Old Common with new Source
        /// returns false.
        /// </summary>
        bool NeedToBeProcessedAgain(NodePath oldPath, NodePath newPath)
        {
            if ((oldPath & NodePath.Stale) == NodePath.Stale)
                return false;

            return !((oldPath & newPath) == newPath);
        }

        List<T> GetCommonAncestors(Dictionary<T, GraphNode<T>> visited)
        {
            if (visited.Count == 0)
                return new List<T>();

            List<T> ancestors = new List<T>();

            foreach (GraphNode<T> node in visited.Values)
            {
                // Only flags equal to exactly Common count. A node that also carries Stale, such
                // as 0x07, is excluded.
                if (node.Paths == NodePath.Common)
                    ancestors.Add(node.ChangesetId);
            }

            return ancestors;
        }

        /// <summary>
        /// For each pair of candidates, the common ancestors of the pair are computed. Any
        /// candidate found among them is an ancestor of the other candidate, so it is replaced with
        /// the null id. For example, with [A, B] where B is an ancestor of A, B is nulled. Entries
        /// are replaced rather than removed so that the loop indexes stay valid, and the nulls are
        /// removed at the end.
        /// </summary>
        void FilterUnneededAncestors(List<T> ancestors)
        {
            if (ancestors == null || ancestors.Count <= 1)
                return;

            for (int i = 0; i < ancestors.Count - 1; i++)
            {
                T ancestor1 = ancestors[i];

                if (mProvider.IsNullId(ancestor1))
                    continue;

                for (int j = i + 1; j < ancestors.Count; j++)
                {
                    if (mProvider.IsNullId(ancestors[j]))
                        continue;

                    List<T> commonToBoth = GetCommonAncestors(ancestor1, ancestors[j]);

                    if (commonToBoth == null || commonToBoth.Count == 0)
                        continue;

                    for (int k = 0; k < commonToBoth.Count; k++)
                    {
                        if (mProvider.IsSameId(ancestors[i], commonToBoth[k]))
                            ancestors[i] = mProvider.GetNullId();

                        if (mProvider.IsSameId(ancestors[j], commonToBoth[k]))
                            ancestors[j] = mProvider.GetNullId();
                    }
                }
            }

            RemoveNullAncestors(ancestors);
        }

        void RemoveNullAncestors(List<T> ancestors)
        {
            if (ancestors == null)
                return;

            // The list is walked backwards so that RemoveAt does not shift entries that have not
            // been checked yet.
            for (int i = ancestors.Count - 1; i >= 0; i--)
            {
                if (mProvider.IsNullId(ancestors[i]))
                    ancestors.RemoveAt(i);
            }
        }

        /// <summary>
        /// One changeset in the walk. Its depth is fixed when it is created, while its side flags
        /// grow as more paths reach it.
        /// </summary>
        class GraphNode<U>
        {
            U mChangesetId;
            ulong mDepth;
            NodePath mPaths;

            public U ChangesetId { get { return mChangesetId; } }
            public ulong Depth { get { return mDepth; } }
            public NodePath Paths { get { return mPaths; } set { mPaths = value; } }

            public GraphNode(U csetId, ulong depth, NodePath paths)
            {
                mChangesetId = csetId;
                mDepth = depth;
                mPaths = paths;
            }
        }

        /// <summary>
        /// Bit flags combined with OR. Common is Destination | Source, and Stale is a separate bit
        /// that can be added to either.
        /// </summary>
        [Flags]
        enum NodePath : byte
        {
            Destination = 0x01,
            Source = 0x02,
            Common = 0x03,
            Stale = 0x04
        }
    }
}
