/*
 * Exception for an item found at two paths of one tree. It hands the key
 * "ITEM_LOADED_TWICE_ON_TREE", the item id and both paths to CmException, and keeps them so
 * callers can read them without parsing the message.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    [Serializable]
    public class CmItemLoadedTwiceOnTreeException : CmException
    {
        public CmItemLoadedTwiceOnTreeException(
            long itemId, string pathInConflict1, string pathInConflict2)
            : this(itemId.ToString(), pathInConflict1, pathInConflict2)
        {
        }

        /// <summary>
        /// Like the long overload, this turns the id into text with ToString and chains to the
        /// string constructor, which alone stores the fields; a null id throws here.
        /// </summary>
        public CmItemLoadedTwiceOnTreeException(
            object itemId, string pathInConflict1, string pathInConflict2)
            : this(itemId.ToString(), pathInConflict1, pathInConflict2)
        {
        }

        public CmItemLoadedTwiceOnTreeException(
            string itemId, string pathInConflict1, string pathInConflict2)
            : base("ITEM_LOADED_TWICE_ON_TREE", itemId, pathInConflict1, pathInConflict2)
        {
            mItemId = itemId;
            mPathInConflict1 = pathInConflict1;
            mPathInConflict2 = pathInConflict2;
        }

        public CmItemLoadedTwiceOnTreeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public string ItemId { get { return mItemId; } }
        public string PathInConflict1 { get { return mPathInConflict1; } }
        public string PathInConflict2 { get { return mPathInConflict2; } }

        readonly string mItemId;
        readonly string mPathInConflict1;
        readonly string mPathInConflict2;
    }
}
