/*
 * Carries per-item checkin results: CheckinItemData holds an item's type, new id, hash, size and
 * protection value, and CheckinException links an item id to its CmException.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common.Tree
{
    [Serializable]
    public class CheckinItemData
    {
        public EnumRevisionType Type;
        public long NewId = -1;
        public string Hash = string.Empty;
        public long Size = 0;
        public int ItemFSProtection = -1;
    }

    [Serializable]
    public class CheckinException
    {
        /// <summary>
        /// Typed as object, so any kind of id can be stored and readers must cast it back.
        /// </summary>
        public object ItemId;
        public CmException Exception;

        public CheckinException(
            object itemId,
            CmException ex)
        {
            ItemId = itemId;
            Exception = ex;
        }
    }
}
