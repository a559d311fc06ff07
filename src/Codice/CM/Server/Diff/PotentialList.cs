/*
 * Holds TreeNodeWithPath entries in insertion order, keyed by item id, with removal done lazily.
 * mItemIndex maps each live item id to its slot in mList. Removed entries stay in mList as stale
 * slots until compaction. GetAndRemoveFirst pops the earliest live entry, using mStartIndex as a
 * cursor. CompressData rebuilds the list when the live entries are at most a tenth of the slots,
 * and clears it when none remain.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Diff
{
    internal class PotentialList
    {
        internal bool Empty { get { return mItemIndex.Count == 0; } }

        internal PotentialList()
        {
            mItemIndex = new Dictionary<object, int>();
        }

        internal void Add(TreeNodeWithPath node)
        {
            // Adding an id that is already present points the id at the new slot and leaves the
            // old slot stale, so the entry moves to the end of the order.
            mItemIndex[node.Node.ItemId] = mList.Count;
            mList.Add(node);
        }

        internal void Remove(TreeNodeWithPath node)
        {
            mItemIndex.Remove(node.Node.ItemId);
            // Removing an id that is not present changes nothing except that compaction may still
            // run.
            CompressData();
        }

        internal TreeNodeWithPath GetAndRemoveFirst()
        {
            if (mItemIndex.Count == 0)
                return null;

            TreeNodeWithPath result = GetFirstValidEntry();

            if (result != null)
                mItemIndex.Remove(result.Node.ItemId);

            // When compaction runs it resets the cursor to 0, so the cursor must not be advanced;
            // otherwise the cursor moves past the slot just taken.
            if (CompressData())
                return result;

            mStartIndex++;

            return result;
        }

        internal bool ContainsNode(TreeNode node)
        {
            return mItemIndex.ContainsKey(node.ItemId);
        }

        internal TreeNodeWithPath FindNode(TreeNode nodeToFind)
        {
            int index;

            if (!mItemIndex.TryGetValue(nodeToFind.ItemId, out index))
                return null;

            return mList[index];
        }

        internal List<TreeNodeWithPath> GetClonedList()
        {
            // Equal counts mean there are no stale slots, so the list can be copied as it is.
            if (mItemIndex.Count == mList.Count)
                return new List<TreeNodeWithPath>(mList);

            List<TreeNodeWithPath> result = new List<TreeNodeWithPath>();
            IList<int> validIndexes = GetValidIndexes();

            foreach(int index in validIndexes)
            {
                result.Add(mList[index]);
            }

            return result;
        }

        TreeNodeWithPath GetFirstValidEntry()
        {
            if (mItemIndex.Count == 0)
                return null;

            if (mStartIndex < mList.Count)
            {
                TreeNodeWithPath firstNode = mList[mStartIndex];

                int index;

                if (!mItemIndex.TryGetValue(firstNode.Node.ItemId, out index))
                    index = -1;

                // The slot at the cursor is live only if the dictionary maps its id back to this
                // same index; a slot whose id was later added again fails this test.
                if (index == mStartIndex)
                    return firstNode;
            }
            else
            {
                // Setting the cursor to -1 makes UpdateStartIndex treat index 0 as the slot to
                // stop at early.
                mStartIndex = -1;
            }

            UpdateStartIndex();

            return mList[mStartIndex];
        }

        /// <summary>
        /// Scans every live index for the smallest one, and stops early when it finds the slot
        /// right after the cursor.
        /// </summary>
        void UpdateStartIndex()
        {
            int nextIndex = mStartIndex + 1;
            int result = int.MaxValue;

            foreach (int index in mItemIndex.Values)
            {
                if (index >= result)
                    continue;

                result = index;

                if (result == nextIndex)
                    break;
            }

            mStartIndex = result;
        }

        IList<int> GetValidIndexes()
        {
            List<int> result = new List<int>(mItemIndex.Values);
            result.Sort();
            return result;
        }

        bool CompressData()
        {
            if (mItemIndex.Count == 0)
            {
                mList.Clear();
                mStartIndex = 0;
                return true;
            }

            // For example, 5 live entries among 50 slots gives 50, which is not greater than 50,
            // so the list is compacted; 6 live entries give 60, so it is not.
            if (mItemIndex.Count * COMPRESS_FACTOR > mList.Count)
                return false;

            IList<int> validIndexes = GetValidIndexes();
            List<TreeNodeWithPath> compressedList = new List<TreeNodeWithPath>();

            foreach (int index in validIndexes)
            {
                TreeNodeWithPath node = mList[index];
                // Slots are visited in sorted order, so order is kept while each id is renumbered
                // to its new position.
                mItemIndex[node.Node.ItemId] = compressedList.Count;
                compressedList.Add(node);
            }

            mList = compressedList;
            mStartIndex = 0;
            return true;
        }

        Dictionary<object, int> mItemIndex;
        int mStartIndex;
        List<TreeNodeWithPath> mList = new List<TreeNodeWithPath>();

        const int COMPRESS_FACTOR = 10;
    }
}
