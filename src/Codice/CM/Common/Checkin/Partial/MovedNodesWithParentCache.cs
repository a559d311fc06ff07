/*
 * Walks a changed-node tree breadth first and indexes every moved child by its item id. For each
 * id it pairs the move-source node with the move-destination node, keeping the parent each one was
 * found under. Build runs the walk once. GetSource and GetDestination then read one side of a
 * pair, and Remove drops the whole pair. Lookups use the dictionary indexer, so an id that was
 * never recorded, or was already removed, throws. A side the walk never met stays null.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    /// <summary>
    /// Provides a cache of moved nodes pairs (source and destination), where the item id has been used as key
    /// </summary>
    public class MovedNodesWithParentCache<T> where T : ChangedNode
    {
        public static MovedNodesWithParentCache<T> Build(T mountChgTree)
        {
            return new MovedNodesWithParentCache<T>(BuildCache(mountChgTree));
        }

        public NodeWithParent<T> GetSource(long itemId)
        {
            return mCache[itemId].Source;
        }

        public NodeWithParent<T> GetDestination(long itemId)
        {
            return mCache[itemId].Destination;
        }

        public void Remove(long itemId)
        {
            mCache.Remove(itemId);
        }

        private MovedNodesWithParentCache(Dictionary<long, MovedPair> cache)
        {
            mCache = cache;
        }

        private static Dictionary<long, MovedPair> BuildCache(T mountChgTree)
        {
            // A null or childless root yields an empty cache rather than failing.
            if ((mountChgTree == null) || !mountChgTree.HasChildren)
                return new Dictionary<long, MovedPair>(0);

            Dictionary<long, MovedPair> result = new Dictionary<long, MovedPair>();
            Queue<T> pendingParents = new Queue<T>();
            pendingParents.Enqueue(mountChgTree);
            while (pendingParents.Count > 0)
            {
                T parent = pendingParents.Dequeue();
                foreach (T child in parent.Children)
                {
                    if (child.Moved)
                    {
                        MovedPair pair;
                        if (!result.TryGetValue(child.RevInfo.ItemId, out pair))
                        {
                            pair = new MovedPair();
                            result.Add(child.RevInfo.ItemId, pair);
                        }
                        // Source nodes are never descended into, because continue skips the
                        // enqueue below; only destination nodes and unmoved nodes have their
                        // children visited.
                        if (child.MovedSrc)
                        {
                            pair.Source = new NodeWithParent<T>(child, parent);
                            continue;
                        }
                        else
                        {
                            pair.Destination = new NodeWithParent<T>(child, parent);
                        }
                    }

                    if (!child.HasChildren)
                        continue;
                    // Xlinked children are not walked into, so moves inside an xlink's subtree are
                    // not indexed.
                    if (child.Xlinked && (child != mountChgTree))
                        continue;
                    pendingParents.Enqueue(child);
                }
            }
            return result;
        }

        /// <summary>
        /// Both fields start null and are filled independently, in whichever order the walk meets
        /// the two sides.
        /// </summary>
        private class MovedPair
        {
            internal NodeWithParent<T> Source;
            internal NodeWithParent<T> Destination;
        }

        readonly Dictionary<long, MovedPair> mCache;
    }
}
