/*
 * Indexes the adds and moves of a merge by location, which is a parent item id plus a path, and
 * also indexes the adds by item id, so a lookup is a single dictionary probe. Each move is indexed
 * by both its source and its destination. UpdateMoveWithTmps swaps one move for two and keeps both
 * move indexes in step. Lookups return null when nothing is stored.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Merge.Dependencies
{
    /// <summary>
    /// Finds the adds and moves of a merge by where they start or end: by parent item and path,
    /// and the adds also by item.
    /// </summary>
    internal class OperationsCache
    {
        internal OperationsCache(List<DiffChanged> added, List<DiffMoved> moved)
        {
            foreach (DiffChanged add in added)
            {
                // The indexer overwrites, so when two adds share a location or an item id, the
                // later one stays and no exception is thrown.
                mAddedByLocation[new Location(add.ParentItemId, add.Path)] = add;
                mAddedByItem[add.ItemId] = add;
            }

            foreach (DiffMoved move in moved)
                AddMove(move);
        }

        internal Difference GetAdded(long parentItemId, string path)
        {
            DiffChanged result;
            // On a miss TryGetValue leaves result null, and null is what the caller gets.
            mAddedByLocation.TryGetValue(new Location(parentItemId, path), out result);
            return result;
        }

        internal Difference GetAdded(object itemId)
        {
            DiffChanged result;
            mAddedByItem.TryGetValue(itemId, out result);
            return result;
        }

        internal DiffMoved GetMoveBySource(long srcParentItemId, string srcPath)
        {
            DiffMoved result;
            mMovesBySource.TryGetValue(new Location(srcParentItemId, srcPath), out result);
            return result;
        }

        internal DiffMoved GetMoveByDestination(long dstParentItemId, string dstPath)
        {
            DiffMoved result;
            mMovesByDestination.TryGetValue(new Location(dstParentItemId, dstPath), out result);
            return result;
        }

        internal void AddMove(DiffMoved move)
        {
            mMovesBySource[new Location(move.SrcParentItemId, move.SrcPath)] = move;
            mMovesByDestination[new Location(move.DstParentItemId, move.DstPath)] = move;
        }

        /// <summary>
        /// The move is replaced by the rename to a temporary name and the move from there to the
        /// final destination.
        /// </summary>
        internal void UpdateMoveWithTmps(
            DiffMoved move, DiffMoved determinateMove, DiffMoved finalDstMove)
        {
            // The original move leaves both indexes, then each replacement move is indexed by its
            // source and its destination.
            RemoveMove(move);
            AddMove(determinateMove);
            AddMove(finalDstMove);
        }

        void RemoveMove(DiffMoved move)
        {
            Location source = new Location(move.SrcParentItemId, move.SrcPath);
            DiffMoved cached;

            // An entry is removed only when it is this same move, so another move stored later at
            // that location stays indexed.
            if (mMovesBySource.TryGetValue(source, out cached) && cached == move)
                mMovesBySource.Remove(source);

            Location destination = new Location(move.DstParentItemId, move.DstPath);

            if (mMovesByDestination.TryGetValue(destination, out cached) && cached == move)
                mMovesByDestination.Remove(destination);
        }

        struct Location : System.IEquatable<Location>
        {
            internal Location(long parentItemId, string path)
            {
                ParentItemId = parentItemId;
                Path = path;
            }

            public bool Equals(Location other)
            {
                // Paths are compared ordinally, so "/a" and "/A" under the same parent are
                // different locations.
                return ParentItemId == other.ParentItemId &&
                    string.Equals(Path, other.Path, System.StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is Location && Equals((Location)obj);
            }

            public override int GetHashCode()
            {
                // Equal locations hash alike, because string hashing is ordinal, like the Equals
                // check.
                return System.HashCode.Combine(ParentItemId, Path);
            }

            internal readonly long ParentItemId;
            internal readonly string Path;
        }

        readonly Dictionary<Location, DiffChanged> mAddedByLocation =
            new Dictionary<Location, DiffChanged>();
        /// <summary>
        /// Keyed by object with the default comparer, so item ids match through their own Equals
        /// and GetHashCode.
        /// </summary>
        readonly Dictionary<object, DiffChanged> mAddedByItem =
            new Dictionary<object, DiffChanged>();
        readonly Dictionary<Location, DiffMoved> mMovesBySource =
            new Dictionary<Location, DiffMoved>();
        readonly Dictionary<Location, DiffMoved> mMovesByDestination =
            new Dictionary<Location, DiffMoved>();
    }
}
