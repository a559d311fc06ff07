/*
 * Holds a directory's child entries in an array and derives a Base64 MD5 fingerprint from them.
 * CalcHashCode first sorts the children by name, so the fingerprint does not depend on the order
 * they were added in. The sort is cached through mAreSorted, which AddItem and RemoveItem clear
 * whenever they replace the array with a resized copy. Each child contributes the bytes of
 * "Name,FileItemId,ItemFSProtection", and these are concatenated with no separator between
 * children.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace Codice.CM.Common
{
    [Serializable]
    public class DirectoryRevisionDataInfo : BaseObjectDataInfo
    {
        public DirectoryRevisionDataInfo(
            ChildItem[] data)
        {
            mItems = data;
        }

        protected override byte[] GetData()
        {
            return null;
        }

        protected override void SetData(
            byte[] data)
        {
        }

        /// <summary>
        /// Writes through this indexer do not clear mAreSorted; RemoveItem uses the setter to blank
        /// a slot before compacting.
        /// </summary>
        public ChildItem this[int index]
        {
            get { return (mItems[index]); }
            set { mItems[index] = value; }
        }

        public int Length
        {
            // A null array reports length 0, which lets AddItem start from an empty directory.
            get { return (mItems != null) ? mItems.Length : 0; }
        }

        public ChildItem[] Items
        {
            // Replaces the array without touching mAreSorted, so callers reset the flag
            // themselves.
            set { mItems = value; }
        }

        /// <summary>
        /// Each UTF-16 char is cast to a byte, keeping only its low 8 bits; e.g. "a,5,0" yields the
        /// five bytes 0x61 0x2C 0x35 0x2C 0x30.
        /// </summary>
        byte[] GetChildItemData(
            ChildItem item)
        {
            string sItemData;
            char[] vChars;
            byte[] vData;

            sItemData = string.Format(
                "{0},{1},{2}",
                item.Name,
                item.FileItemId,
                item.ItemFSProtection);

            vChars = sItemData.ToCharArray();

            vData = new byte[vChars.Length];

            for (int i = 0; i < vChars.Length; i++)
                vData[i] = (byte)vChars[i];

            return vData;
        }

        /// <summary>
        /// Returns an empty string for a null or empty array. It collects each child's bytes while
        /// summing their lengths, then copies them into one buffer of that total size before
        /// hashing. Sorting reorders mItems, so indexer positions can change after this call.
        /// </summary>
        public string CalcHashCode()
        {
            if (mItems == null || mItems.Length == 0)
                return string.Empty;

            SortChildren();

            ArrayList vChildDataList = new ArrayList();
            int iTotalLen = 0;

            for (int i = 0; i < mItems.Length; i++)
            {
                byte[] vItemData = GetChildItemData(mItems[i]);

                vChildDataList.Add(vItemData);

                iTotalLen += vItemData.Length;
            }

            byte[] vWholeData = new byte[iTotalLen];

            int iCurrentPos = 0;

            foreach (object childData in vChildDataList)
            {
                byte[] vChildData = (byte[])childData;

                vChildData.CopyTo(vWholeData, iCurrentPos);

                iCurrentPos += vChildData.Length;
            }

            MD5CryptoServiceProvider vCryptoProvider =
                new MD5CryptoServiceProvider();

            byte[] vHash = vCryptoProvider.ComputeHash(vWholeData);

            return Convert.ToBase64String(vHash);
        }

        /// <summary>
        /// Appends at the end without checking for an existing child of the same name.
        /// </summary>
        public void AddItem(
            ChildItem item)
        {
            mAreSorted = false;

            ChildItem[] vNewChildItems;

            // Both branches allocate Length + 1 slots, because Length is 0 when the array is null.
            if (Length == 0)
                vNewChildItems = new ChildItem[1];
            else
                vNewChildItems = new ChildItem[Length + 1];

            int iNextIndex = 0;

            if (Length > 0)
            {
                for (int i = 0; i < Length; i++)
                {
                    ChildItem vItem = this[i];

                    vNewChildItems[iNextIndex++] = vItem;
                }
            }

            vNewChildItems[iNextIndex] = item;

            Items = vNewChildItems;
        }

        /// <summary>
        /// Removes only the first child whose name matches exactly. It returns null, leaving the
        /// array untouched, when the directory is empty or no name matches.
        /// </summary>
        public ChildItem RemoveItem(
            string itemName)
        {
            if (Length == 0)
                return null;

            ChildItem vRemovedItem = null;

            for (int i = 0; i < Length; i++)
            {
                if (this[i].Name.Equals(itemName))
                {
                    vRemovedItem = this[i];
                    // Blanking the slot marks it, so the compaction loop below skips it.
                    this[i] = null;
                    break;
                }
            }

            if (vRemovedItem == null)
            {
                return null;
            }

            ChildItem[] vNewChildItems = new ChildItem[Length - 1];

            int iNextIndex = 0;

            for (int i = 0; i < Length; i++)
            {
                ChildItem vItem = this[i];

                if (vItem != null)
                    vNewChildItems[iNextIndex++] = vItem;
            }

            Items = vNewChildItems;
            mAreSorted = false;

            return vRemovedItem;
        }

        /// <summary>
        /// Sorts into a new array and records that fact, so repeated hash calls skip the sort until
        /// the children change.
        /// </summary>
        void SortChildren()
        {
            if (mAreSorted)
                return;

            ArrayList vSortedList = new ArrayList(mItems);

            vSortedList.Sort(new ChildrenComparer());

            mItems = (ChildItem[])vSortedList.ToArray(typeof(ChildItem));

            mAreSorted = true;
        }

        /// <summary>
        /// Orders children by Name with the culture-sensitive string.Compare.
        /// </summary>
        class ChildrenComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                return string.Compare(
                    ((ChildItem)x).Name,
                    ((ChildItem)y).Name);
            }
        }

        ChildItem[] mItems;
        bool mAreSorted = false;
    }
}
