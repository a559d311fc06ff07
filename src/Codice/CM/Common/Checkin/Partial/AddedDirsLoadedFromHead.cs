/*
 * Tracks, per mount point, which locally added directories were matched to directories loaded from
 * the head tree, keyed by the added item id. AddedDirsLoadedFromHead creates one
 * MountAddedDirsLoadedFromHead per mount on first request and reports only mounts whose maps hold
 * entries. Each per-mount map copies the head directory's result revision and filesystem
 * protection onto the added item id in an IResultFinder, without overwriting entries already
 * there, and translates added ids to head item ids for HeadNodeCachedFinder.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public class AddedDirsLoadedFromHead
    {
        /// <summary>
        /// True when no mount is registered or every registered mount's map is empty, so mounts
        /// created by GetMountAddedDirsLoadedFromHead but never filled don't count.
        /// </summary>
        public bool IsEmpty()
        {
            if (mAddedDirsLoadedFromHeadByMountId.Count == 0)
                return true;

            foreach (MountAddedDirsLoadedFromHead mountAddedDirsFromHead in mAddedDirsLoadedFromHeadByMountId.Values)
            {
                if (!mountAddedDirsFromHead.IsEmpty)
                    return false;
            }

            return true;
        }

        public MountAddedDirsLoadedFromHead GetMountAddedDirsLoadedFromHead(MountPointId mountId)
        {
            MountAddedDirsLoadedFromHead result;
            // Get-or-create: the new instance is stored before returning, so entries the caller
            // adds to it are kept here.
            if (!mAddedDirsLoadedFromHeadByMountId.TryGetValue(mountId, out result))
            {
                result = new MountAddedDirsLoadedFromHead();
                mAddedDirsLoadedFromHeadByMountId.Add(mountId, result);
            }
            return result;
        }

        public void RemoveMountAddedDirsLoadedFromHead(MountPointId mountId)
        {
            mAddedDirsLoadedFromHeadByMountId.Remove(mountId);
        }

        /// <summary>
        /// Mounts with empty maps are skipped, so the list can be empty while the dictionary is
        /// not.
        /// </summary>
        public List<MountPointId> GetMountPointsWithAddedDirsLoadedFromHead()
        {
            List<MountPointId> result = new List<MountPointId>();
            foreach (KeyValuePair<MountPointId, MountAddedDirsLoadedFromHead>
                mountAddedDirPair in mAddedDirsLoadedFromHeadByMountId)
            {
                if (!mountAddedDirPair.Value.IsEmpty)
                    result.Add(mountAddedDirPair.Key);
            }

            return result;
        }

        Dictionary<MountPointId, MountAddedDirsLoadedFromHead> mAddedDirsLoadedFromHeadByMountId =
            new Dictionary<MountPointId, MountAddedDirsLoadedFromHead>();
    }

    public class MountAddedDirsLoadedFromHead
        : HeadNodeCachedFinder.IReusedLocalAddedItemIdTranslator
    {
        public bool IsEmpty
        {
            get
            {
                return mLoadedHeadDirByAddedItemId.Count == 0;
            }
        }

        public void AddLoadedDirectoryFromHead(
            long addedItemId, TreeNode headNode)
        {
            // Dictionary.Add throws ArgumentException if the same added item id is registered
            // twice.
            mLoadedHeadDirByAddedItemId.Add(addedItemId, headNode);
        }

        /// <summary>
        /// For each added id, the head directory's revision and protection come from the finder
        /// when it has them for the head item id, otherwise from the head node itself. They are
        /// written under the added id only where the finder lacks an entry; e.g. added id 7 mapped
        /// to head item 42: a finder revision for 42 is copied to 7 unless 7 already has one.
        /// </summary>
        public void UpdateResultFinderWithReusedItems(
            IResultFinder resultFinder)
        {
            foreach (KeyValuePair<long, TreeNode> loadedDir in mLoadedHeadDirByAddedItemId)
            {
                long addedItemId = loadedDir.Key;
                long loadedDirItemId = loadedDir.Value.RevInfo.ItemId;

                RevisionInfo revInfo;
                if (!resultFinder.TryGetResultRevision(loadedDirItemId, out revInfo))
                    revInfo = loadedDir.Value.RevInfo;

                int itemFsProtection;
                if (!resultFinder.TryGetResultFsProtection(loadedDirItemId, out itemFsProtection))
                    itemFsProtection = loadedDir.Value.ItemFSProtection;

                if (!resultFinder.ContainsRevisionForItem(addedItemId))
                    resultFinder.UpdateResultRevision(addedItemId, revInfo);

                if (!resultFinder.ContainsFsProtectionForItem(addedItemId))
                    resultFinder.UpdateResultFsProtection(addedItemId, itemFsProtection);
            }
        }

        /// <summary>
        /// Several added ids mapped to the same head item collapse into one entry.
        /// </summary>
        internal HashSet<long> GetReusedHeadItemIds()
        {
            return new HashSet<long>(
                mLoadedHeadDirByAddedItemId.Values.Select(
                    dir => dir.RevInfo.ItemId));
        }

        bool HeadNodeCachedFinder.IReusedLocalAddedItemIdTranslator.TryGetReusedHeadItemId(
            long localAddedId, out long headItemId)
        {
            if (mLoadedHeadDirByAddedItemId.TryGetValue(localAddedId, out TreeNode node))
            {
                headItemId = node.RevInfo.ItemId;
                return true;
            }

            // On failure headItemId is -1; callers should rely on the return value.
            headItemId = -1;
            return false;
        }

        Dictionary<long, TreeNode> mLoadedHeadDirByAddedItemId =
            new Dictionary<long, TreeNode>();
    }
}
