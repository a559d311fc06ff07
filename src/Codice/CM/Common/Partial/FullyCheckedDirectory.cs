/*
 * Tracks directories marked as fully checked, each identified by a mount id plus an item id.
 * GetSorted gathers the mount ids involved, together with their ancestor mounts, and orders them
 * with parents before children. FullyCheckedDirectoriesCache answers membership queries from a
 * lookup built on first use. GluonFileConflict bundles a conflicting file's mount, source and base
 * revisions, and path.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Partial
{
    public class FullyCheckedDirectory
    {
        public readonly MountPointId MountId;
        public readonly long ItemId;

        public FullyCheckedDirectory(MountPointId mountId, long itemId)
        {
            MountId = mountId;
            ItemId = itemId;
        }
    }

    public class FullyCheckedDirectoryEqualityComparer : IEqualityComparer<FullyCheckedDirectory>
    {
        public bool Equals(FullyCheckedDirectory x, FullyCheckedDirectory y)
        {
            // object.Equals handles a null MountId on either side. Hashing on ItemId alone keeps
            // pairs that are equal in the same bucket.
            return x.ItemId == y.ItemId && object.Equals(x.MountId, y.MountId);
        }

        public int GetHashCode(FullyCheckedDirectory obj)
        {
            return obj.ItemId.GetHashCode();
        }
    }

    public static class GetRelatedMountIdsToFullyCheckedDirectories
    {
        public static List<MountPointId> GetSorted(
            List<FullyCheckedDirectory> fullyCheckedDirectories)
        {
            var mountIds = new HashSet<MountPointId>();

            foreach (FullyCheckedDirectory fullyCheckedDirectory in fullyCheckedDirectories)
            {
                MountPointId mountId = fullyCheckedDirectory.MountId;

                // A mount id seen before already had its ancestors added when it was first met, so
                // it is skipped.
                if (!mountIds.Add(fullyCheckedDirectory.MountId))
                    continue;

                // Climbing stops at a root or at the first parent already in the set, since that
                // parent's ancestors were added earlier. Example: with A (under root R) already
                // present, adding B under A adds B, then fails to add A and stops.
                while (!mountId.IsRoot && mountIds.Add(mountId.Parent))
                    mountId = mountId.Parent;
            }

            var sorted = new List<MountPointId>(mountIds);

            // MountPointIdComparer puts roots first and orders other ids by their parents, then by
            // GUID, so each parent precedes its xlinks.
            if (sorted.Count > 1)
                sorted.Sort(new MountPointIdComparer());

            return sorted;
        }
    }

    internal class FullyCheckedDirectoriesCache
    {
        internal FullyCheckedDirectoriesCache(
            List<FullyCheckedDirectory> fullyCheckedDirs)
        {
            mFullyCheckedDirs = fullyCheckedDirs;
        }

        internal bool IsFullyCheckedDirectory(
            MountPointId mountId,
            long itemId)
        {
            // The lookup is built lazily on the first query. A null list gives an empty lookup, so
            // every query then returns false.
            if (mFullyCheckedCache == null)
                mFullyCheckedCache = BuildFullyCheckedCache(mFullyCheckedDirs);

            // A mount with no recorded directories answers false without looking at item ids.
            if (!mFullyCheckedCache.TryGetValue(mountId, out HashSet<long> itemCache))
                return false;

            return itemCache.Contains(itemId);
        }

        static Dictionary<MountPointId, HashSet<long>> BuildFullyCheckedCache(
            List<FullyCheckedDirectory> fullyCheckedDirs)
        {
            var fullyCheckedCache = new Dictionary<MountPointId, HashSet<long>>();

            if (fullyCheckedDirs == null)
                return fullyCheckedCache;

            foreach (FullyCheckedDirectory fullyCheckedDir in fullyCheckedDirs)
            {
                HashSet<long> items;
                if (!fullyCheckedCache.TryGetValue(fullyCheckedDir.MountId, out items))
                {
                    items = new HashSet<long>();
                    fullyCheckedCache.Add(fullyCheckedDir.MountId, items);
                }

                items.Add(fullyCheckedDir.ItemId);
            }

            return fullyCheckedCache;
        }

        List<FullyCheckedDirectory> mFullyCheckedDirs;
        Dictionary<MountPointId, HashSet<long>> mFullyCheckedCache;
    }

    public class GluonFileConflict
    {
        public readonly MountPointWithPath Mount;
        public readonly RevisionInfo Source;
        public readonly RevisionInfo Base;
        public readonly string CmPath;

        /// <summary>
        /// Reads from Base, so Base must be set for ItemId to be used.
        /// </summary>
        public long ItemId { get { return Base.ItemId; } }

        public GluonFileConflict(
            MountPointWithPath mount,
            RevisionInfo srcRev,
            RevisionInfo baseRev,
            string cmPath)
        {
            Mount = mount;
            Source = srcRev;
            Base = baseRev;
            CmPath = cmPath;
        }
    }
}
