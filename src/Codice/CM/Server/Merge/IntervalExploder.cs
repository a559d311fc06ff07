/*
 * Expands an interval of changesets, given by its first and last ids, into the ids between them by
 * following ParentId links through a dictionary built once from a changeset list.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    internal class IntervalExploder
    {
        #region internal methods

        internal IntervalExploder(IList changesets)
        {
            BuildHash(changesets);
        }

        /// <summary>
        /// Walks back from endCsetId collecting ids until initCsetId, which is excluded. For
        /// parents 10 &lt;- 11 &lt;- 12, (10, 12) gives [12, 11] and (12, 12) gives an empty list.
        /// An unknown id, or a parent chain that leaves the table before reaching initCsetId, gives
        /// null.
        /// </summary>
        internal List<long> GetIntervalChangesets(
            long initCsetId, long endCsetId)
        {
            if (!mChangesets.ContainsKey(initCsetId))
                return null;

            if (!mChangesets.ContainsKey(endCsetId))
                return null;

            List<long> intervalChangesets = new List<long>();

            MergeChangeset currentCset = mChangesets[endCsetId];
            while (currentCset.CsetId != initCsetId)
            {
                intervalChangesets.Add(currentCset.CsetId);

                if (!mChangesets.TryGetValue(currentCset.ParentId, out currentCset))
                    return null;
            }

            return intervalChangesets;
        }

        #endregion

        #region private methods

        /// <summary>
        /// A null list leaves the table empty, so every query returns null; a duplicate CsetId
        /// throws from Dictionary.Add.
        /// </summary>
        void BuildHash(IList changesets)
        {
            mChangesets = new Dictionary<long, MergeChangeset>();

            if (changesets == null)
                return;

            foreach (MergeChangeset change in changesets)
            {
                mChangesets.Add(change.CsetId, change);
            }
        }

        #endregion

        Dictionary<long, MergeChangeset> mChangesets;
    }
}
