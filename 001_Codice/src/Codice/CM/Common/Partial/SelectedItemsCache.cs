using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Partial
{
    /// <summary>
    /// The item ids a partial update was asked for, per mount.
    /// </summary>
    public class SelectedItemsCache
    {
        public SelectedItemsCache(Dictionary<MountPointId, HashSet<object>> selectedItemsByMount)
        {
            mSelectedItemsByMount = selectedItemsByMount;
        }

        public bool IsSelected(MountPointId mountId, object itemId)
        {
            HashSet<object> selectedItems = GetSelectedItemsByMount(mountId);
            return selectedItems != null && selectedItems.Contains(itemId);
        }

        /// <summary>
        /// Null when nothing was selected under the mount.
        /// </summary>
        public HashSet<object> GetSelectedItemsByMount(MountPointId mountId)
        {
            if (mountId == null)
                return null;

            HashSet<object> result;
            mSelectedItemsByMount.TryGetValue(mountId, out result);
            return result;
        }

        readonly Dictionary<MountPointId, HashSet<object>> mSelectedItemsByMount;
    }
}
