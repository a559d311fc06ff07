/*
 * Pairs the two halves of moves in a changed tree by item id and mount point. Moved-source and
 * moved-destination nodes are kept in separate maps keyed by mount and item id. A lookup with a
 * destination node finds the source of the same item in the same mount, and a lookup with a source
 * finds the destination. Lookups return false at once for nodes lacking the matching move flag.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Tree
{
    public class MovedReferenceCache<T> where T : ChangedNode
    {
        public MovedReferenceCache()
        {
            System.Collections.Generic.IEqualityComparer<MountItemId> mountItemIdEqualityComparer =
                 new MountItemIdEqualityComparer();
            mSourceByMountItemId = new System.Collections.Generic.Dictionary<MountItemId, T>(mountItemIdEqualityComparer);
            mDestinationByMountItemId = new System.Collections.Generic.Dictionary<MountItemId, T>(mountItemIdEqualityComparer);
        }

        public bool IsEmpty()
        {
            return mSourceByMountItemId.Count == 0 && mDestinationByMountItemId.Count == 0;
        }

        public bool ContainsSource(MountPointId mountId, T dstNode)
        {
            if (!dstNode.MovedDst)
                return false;

            return mSourceByMountItemId.ContainsKey(new MountItemId(mountId, dstNode.RevInfo.ItemId));
        }

        /// <summary>
        /// Looks in the source map with the destination's own item id, so both halves of a move
        /// must share the item id and mount for the pair to be found; srcNode is default when
        /// nothing is found.
        /// </summary>
        public bool TryGetSource(MountPointId mountId, T dstNode, out T srcNode)
        {
            if (!dstNode.MovedDst)
            {
                srcNode = default(T);
                return false;
            }

            return mSourceByMountItemId.TryGetValue(
                new MountItemId(mountId, dstNode.RevInfo.ItemId), out srcNode);
        }

        public bool TryGetDestination(MountPointId mountId, T srcNode, out T dstNode)
        {
            if (!srcNode.MovedSrc)
            {
                dstNode = default(T);
                return false;
            }

            return mDestinationByMountItemId.TryGetValue(
                new MountItemId(mountId, srcNode.RevInfo.ItemId), out dstNode);
        }

        /// <summary>
        /// A node flagged as a moved source is stored only as a source, even if it is also flagged
        /// as a destination. Nodes with neither flag are ignored, and a second node with the same
        /// mount and item replaces the first.
        /// </summary>
        public void AddMovedNode(
            MountPointId mountId, T mvNode)
        {
            if (mvNode.MovedSrc)
            {
                mSourceByMountItemId[new MountItemId(mountId, mvNode.RevInfo.ItemId)]
                    = mvNode;
                return;
            }

            if (!mvNode.MovedDst)
                return;

            mDestinationByMountItemId[new MountItemId(mountId, mvNode.RevInfo.ItemId)]
                = mvNode;
        }

        /// <summary>
        /// Key combining mount point and item id, so the same item id under two mounts gives two
        /// separate entries.
        /// </summary>
        struct MountItemId
        {
            internal readonly MountPointId MountId;
            internal readonly long ItemId;

            internal MountItemId(MountPointId mountId, long itemId)
            {
                MountId = mountId;
                ItemId = itemId;
            }
        }

        /// <summary>
        /// Hashes on the item id alone and compares mount ids only when the item ids match, so
        /// equal items under different mounts share a bucket but remain separate entries.
        /// </summary>
        sealed class MountItemIdEqualityComparer : System.Collections.Generic.IEqualityComparer<MountItemId>
        {
            bool System.Collections.Generic.IEqualityComparer<MountItemId>.Equals(MountItemId x, MountItemId y)
            {
                if (x.ItemId != y.ItemId)
                    return false;

                return x.MountId.Equals(y.MountId);
            }

            int System.Collections.Generic.IEqualityComparer<MountItemId>.GetHashCode(MountItemId obj)
            {
                return obj.ItemId.GetHashCode();
            }
        }

        readonly System.Collections.Generic.Dictionary<MountItemId, T> mSourceByMountItemId;
        readonly System.Collections.Generic.Dictionary<MountItemId, T> mDestinationByMountItemId;
    }
}
