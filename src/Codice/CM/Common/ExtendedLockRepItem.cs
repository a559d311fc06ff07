using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// An item to lock with the revision it was loaded from and, when it was copied,
    /// the revision it replaces (-1 when none).
    /// </summary>
    [Serializable]
    public class ExtendedLockRepItem
    {
        public ExtendedLockRepItem(long itemId, long loadedRevId, long copiedRevId, string cmPath)
        {
            ItemId = itemId;
            LoadedRevId = loadedRevId;
            CopiedRevId = copiedRevId;
            CmPath = cmPath;
        }

        public long ItemId;
        public long LoadedRevId;
        public long CopiedRevId;
        public string CmPath;
    }
}
