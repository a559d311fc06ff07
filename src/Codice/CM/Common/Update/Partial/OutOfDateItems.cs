/*
 * Gathers the items a partial update finds out of date, grouped per mount, together with a flat
 * list of file conflicts. The Add methods route each diff into the mount's OutOfDateItemsByMount,
 * which GetOutOfDateItemsByMount creates on first use, so a mount appears in the dictionary as
 * soon as anything is reported for it. The Remove methods take items out again by mount id and
 * item id. GetOutOfDateItemsByMountList hands the grouped diffs back in a fixed mount order and
 * skips mounts that hold no diffs. Callers such as PartialUpdateFilter change the returned lists
 * in place.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;

namespace Codice.CM.Common.Update.Partial
{
    public class OutOfDateItems
    {
        /// <summary>
        /// True when there is a file conflict or any mount holds at least one diff; a mount only
        /// flagged by AddAddedMount, with no diffs, does not count.
        /// </summary>
        public bool HasOutOfDateItems()
        {
            if (mFileConflicts.Count > 0)
                return true;

            foreach (OutOfDateItemsByMount mountItems in mMounts.Values)
            {
                if (mountItems.HasChanges())
                    return true;
            }

            return false;
        }

        public bool HasConflicts()
        {
            return mFileConflicts.Count > 0;
        }

        public List<GluonFileConflict> GetFileConflicts()
        {
            // Returns the live list, not a copy; PartialUpdateFilter removes unselected conflicts
            // from it directly.
            return mFileConflicts;
        }

        public List<OutOfDateItemsByMount> GetOutOfDateItemsByMountList(System.StringComparer pathSorter)
        {
            List<MountPointWithPath> sortedMounts = new List<MountPointWithPath>(mMounts.Count);

            // Existing mounts come first in reverse comparer order, then added mounts in comparer
            // order; e.g. if the comparer puts /a before /a/b, existing mounts come as /a/b, /a
            // and added mounts as /a, /a/b.
            sortedMounts.AddRange(GetSortedExistingMounts(mMounts, pathSorter));
            sortedMounts.AddRange(GetSortedNewMounts(mMounts, pathSorter));

            List<OutOfDateItemsByMount> result = new List<OutOfDateItemsByMount>(mMounts.Count);
            foreach (MountPointWithPath mount in sortedMounts)
            {
                // Every sorted key was taken from mMounts, so this lookup cannot miss; mounts
                // without diffs, including added mounts with nothing inside, are then left out.
                OutOfDateItemsByMount item = mMounts[mount];

                if (item.HasChanges())
                    result.Add(item);
            }

            return result;
        }

        public void AddChanged(
            MountPointWithPath mount,
            DiffChanged changed)
        {
            GetOutOfDateItemsByMount(mount).Changed.Add(changed);
        }

        public void AddAdded(
            MountPointWithPath mount,
            DiffChanged added)
        {
            GetOutOfDateItemsByMount(mount).Added.Add(added);
        }

        public void AddDeleted(
            MountPointWithPath mount, 
            DiffChanged deleted)
        {
            GetOutOfDateItemsByMount(mount).Deleted.Add(deleted);
        }

        public void AddMoved(
            MountPointWithPath mount,
            DiffMoved moved)
        {
            GetOutOfDateItemsByMount(mount).Moved.Add(moved);
        }

        public void AddAddedMount(MountPointWithPath mount)
        {
            // Only creates or flags the entry; without diffs the mount still reports no changes
            // and is left out of listings.
            GetOutOfDateItemsByMount(mount).IsAddedMount = true;
        }

        public void AddFileConflict(
            MountPointWithPath mount,
            RevisionInfo headRev,
            RevisionInfo baseRev,
            string cmPath
            )
        {
            mFileConflicts.Add(new GluonFileConflict(mount, headRev, baseRev, cmPath));
        }

        /// <summary>
        /// Removes every changed diff with this item id from each mount whose Id matches; the loop
        /// checks all mounts rather than stopping at the first match, and walks each list backwards
        /// so RemoveAt does not skip entries.
        /// </summary>
        public void RemoveChanged(
            MountPointId mountId,
            object itemId)
        {
            foreach (OutOfDateItemsByMount outOfDateItemsByMount in mMounts.Values)
            {
                if (!outOfDateItemsByMount.Mount.Id.Equals(mountId))
                    continue;

                for (int i = outOfDateItemsByMount.Changed.Count - 1; i >= 0; i--)
                {
                    if (!outOfDateItemsByMount.Changed[i].ItemId.Equals(itemId))
                        continue;

                    outOfDateItemsByMount.Changed.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Unlike RemoveChanged, removes at most one conflict, the last matching one in the list,
        /// compared by Source.ItemId, then stops.
        /// </summary>
        internal void RemoveFileConflict(MountPointId mountId, long itemId)
        {
            for (int i = mFileConflicts.Count - 1; i >= 0; i--)
            {
                GluonFileConflict item = mFileConflicts[i];
         
                if (!item.Mount.Id.Equals(mountId))
                    continue;

                if (item.Source.ItemId != itemId)
                    continue;

                mFileConflicts.RemoveAt(i);
                break;
            }
        }

        static IEnumerable<MountPointWithPath> GetSortedNewMounts(
            Dictionary<MountPointWithPath, OutOfDateItemsByMount> mounts, System.StringComparer pathSorter)
        {
            List<MountPointWithPath> sortedMounts = new List<MountPointWithPath>();
            foreach (var kvp in mounts)
            {
                if (!kvp.Value.IsAddedMount)
                    continue;

                sortedMounts.Add(kvp.Key);
            }

            // Zero or one mount needs no sorting.
            if (sortedMounts.Count <= 1)
                return sortedMounts;

            sortedMounts.Sort(new MountPointCmPathComparer(pathSorter));

            return sortedMounts;
        }

        static IEnumerable<MountPointWithPath> GetSortedExistingMounts(
            Dictionary<MountPointWithPath, OutOfDateItemsByMount> mounts, System.StringComparer pathSorter)
        {
            List<MountPointWithPath> sortedMounts = new List<MountPointWithPath>();
            foreach (var kvp in mounts)
            {
                if (kvp.Value.IsAddedMount)
                    continue;

                sortedMounts.Add(kvp.Key);
            }

            if (sortedMounts.Count <= 1)
                return sortedMounts;

            sortedMounts.Sort(new MountPointCmPathComparer(pathSorter));
            sortedMounts.Reverse();

            return sortedMounts;
        }

        /// <summary>
        /// Gets or lazily creates the entry for the mount, so every Add method works even for a
        /// mount not seen before.
        /// </summary>
        OutOfDateItemsByMount GetOutOfDateItemsByMount(MountPointWithPath mount)
        {
            OutOfDateItemsByMount result;
            if (mMounts.TryGetValue(mount, out result))
                return result;

            result = new OutOfDateItemsByMount();
            result.Mount = mount;

            mMounts.Add(mount, result);
            return result;
        }

        Dictionary<MountPointWithPath, OutOfDateItemsByMount> mMounts =
            new Dictionary<MountPointWithPath, OutOfDateItemsByMount>();

        List<GluonFileConflict> mFileConflicts = new List<GluonFileConflict>();
    }

    /// <summary>
    /// Diffs for one mount, split by kind; IsAddedMount decides which sorted group the mount lands
    /// in when listed.
    /// </summary>
    public class OutOfDateItemsByMount
    {
        public MountPointWithPath Mount;
        public bool IsAddedMount;
        public List<DiffChanged> Changed = new List<DiffChanged>();
        public List<DiffChanged> Deleted = new List<DiffChanged>();
        public List<DiffChanged> Added = new List<DiffChanged>();
        public List<DiffMoved> Moved = new List<DiffMoved>();

        internal bool HasChanges()
        {
            return Changed.Count != 0 || Deleted.Count != 0 || Added.Count != 0 || Moved.Count != 0;
        }
    }
}
