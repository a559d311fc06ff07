using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// An item to lock, unlock or edit the lock of: its id, the revision involved
    /// (-1 when none) and its path.
    /// </summary>
    [Serializable]
    public class LockRepItem
    {
        public LockRepItem(long itemId, string cmPath)
            : this(itemId, RepObjectInfo.UNASSIGNED_ID, cmPath)
        {
        }

        public LockRepItem(RevisionInfo revInfo, string cmPath)
            : this(revInfo.ItemId, revInfo.Id, cmPath)
        {
        }

        public LockRepItem(long itemId, long revId, string cmPath)
        {
            ItemId = itemId;
            RevId = revId;
            CmPath = cmPath;
        }

        public long ItemId;
        public long RevId;
        public string CmPath;
    }
}
