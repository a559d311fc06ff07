/*
 * Records which items were ignored for checkin and in which mounts, keyed by item id with a list
 * of mount ids for each. IsIgnored matches a changed node only when its item id was recorded for
 * the mount that the node resolves to through the parent node cache.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public class IgnoredChanges
    {
        internal bool IsEmpty
        {
            get { return mIgnoredItems.Count == 0; }
        }

        public void IgnoreItemsInDiscarededConflics(IList<CheckinConflict> discardedconflicts)
        {
            // A null list is accepted and adds nothing.
            if (discardedconflicts == null)
                return;

            foreach (CheckinConflict conflict in discardedconflicts)
            {
                AddIgnoredItem(conflict.Mount.Id, conflict.ItemId);
            }
        }

        public void AddIgnoredItem(MountPointId mountId, object itemId)
        {
            List<MountPointId> ignoredPlaces;
            if (!mIgnoredItems.TryGetValue(itemId, out ignoredPlaces))
            {
                ignoredPlaces = new List<MountPointId>();
                mIgnoredItems.Add(itemId, ignoredPlaces);
            }
            // Duplicates are not filtered, so a mount can appear several times for one item;
            // IsIgnored gives the same answer either way.
            ignoredPlaces.Add(mountId);
        }

        public bool IsIgnored<T>(T chg, ParentNodeCache<T> parentNodeCache)
            where T : ChangedNode
        {
            List<MountPointId> ignoredPlaces;
            if (!mIgnoredItems.TryGetValue(chg.ItemId, out ignoredPlaces))
                return false;

            // The item id alone is not enough: it must also have been recorded for the node's own
            // mount.
            MountPointId mountId = GetNodeMountPointId.GetMountPointId(chg, parentNodeCache);

            foreach (MountPointId ignoredMountId in ignoredPlaces)
            {
                if (ignoredMountId.Equals(mountId))
                    return true;
            }

            return false;
        }

        Dictionary<object, List<MountPointId>> mIgnoredItems =
            new Dictionary<object, List<MountPointId>>();
    }
}
