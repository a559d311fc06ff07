using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    /// <summary>
    /// The items of the tree being pulled that already stand for a plastic item, so that the
    /// matchers don't give one plastic item to two git paths. Items are told apart by item id; a
    /// null revision is never loaded.
    /// </summary>
    internal class PlasticLoadedItemsChecker
    {
        internal void AddLoadedItem(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return;

            mLoadedItemIds.Add(revInfo.ItemId);
        }

        internal bool IsItemAlreadyLoaded(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return false;

            return mLoadedItemIds.Contains(revInfo.ItemId);
        }

        readonly HashSet<long> mLoadedItemIds = new HashSet<long>();
    }
}
