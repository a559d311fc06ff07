/*
 * Answers per-mount membership questions over the selected item ids handed to the constructor,
 * keeping a reference to that dictionary rather than copying it.
 */
using System.Collections.Generic;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Update
{
    public class SelectedItemsCache
    {
        public SelectedItemsCache(Dictionary<MountPointId, HashSet<object>> cache)
        {
            mCache = cache;
        }

        /// <summary>
        /// Empty means no mounts at all, or mounts whose id sets are all empty.
        /// </summary>
        public bool IsEmpty()
        {
            if (mCache.Count == 0)
                return true;

            foreach (HashSet<object> mountObjectIds in mCache.Values)
            {
                if (mountObjectIds.Count > 0)
                    return false;
            }
            return true;
        }

        public bool IsSelected(MountPointId mountId, object id)
        {
            HashSet<object> mountIds;
            if (!mCache.TryGetValue(mountId, out mountIds))
                return false;
            return mountIds.Contains(id);
        }

        /// <summary>
        /// Returns null, not an empty set, for a mount with no entry, and otherwise the stored set
        /// itself.
        /// </summary>
        public HashSet<object> GetSelectedItemsByMount(MountPointId mountId)
        {
            HashSet<object> ids;
            if (!mCache.TryGetValue(mountId, out ids))
                return null;
            return ids;
        }

        Dictionary<MountPointId, HashSet<object>> mCache;
    }
}
