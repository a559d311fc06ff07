/*
 * Records, for the items chosen for a multi-file merge, the conflict or the one-sided source or
 * destination difference each came from, so callers can look an item up either way. A second call
 * with the same key replaces the first entry.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// Which merge conflicts and which one-sided differences belong to the items taking part in
    /// a multi-file merge.
    /// </summary>
    public class MergeItems
    {
        public void AddConflict(MergeConflict conflict, long itemId)
        {
            mConflictItems[conflict] = itemId;
        }

        public void AddSrcDifference(long itemId, Difference difference)
        {
            mSrcDifferences[itemId] = difference;
        }

        public void AddDstDifference(long itemId, Difference difference)
        {
            mDstDifferences[itemId] = difference;
        }

        public bool Contains(long itemId)
        {
            // A conflict item is found by scanning the values, so this check grows with the number
            // of conflicts.
            return mConflictItems.ContainsValue(itemId) ||
                mSrcDifferences.ContainsKey(itemId) ||
                mDstDifferences.ContainsKey(itemId);
        }

        public bool TryGetConflictItemId(MergeConflict conflict, out long itemId)
        {
            return mConflictItems.TryGetValue(conflict, out itemId);
        }

        public IEnumerable<KeyValuePair<long, Difference>> GetSrcDifferenceItems()
        {
            return mSrcDifferences;
        }

        public IEnumerable<KeyValuePair<long, Difference>> GetDstDifferenceItems()
        {
            return mDstDifferences;
        }

        /// <summary>
        /// Conflicts are told apart by reference, so two distinct conflict objects never share an
        /// entry even when they compare equal.
        /// </summary>
        readonly Dictionary<MergeConflict, long> mConflictItems =
            new Dictionary<MergeConflict, long>(ReferenceEqualityComparer.Instance);
        readonly Dictionary<long, Difference> mSrcDifferences = new Dictionary<long, Difference>();
        readonly Dictionary<long, Difference> mDstDifferences = new Dictionary<long, Difference>();
    }
}
