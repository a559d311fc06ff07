/*
 * Keeps an in-memory index of changesets by id and of merge links grouped by their destination
 * changeset. Build fills it from the raw lists. Callers can then look up changesets and merges,
 * remove changesets and mark some as ignored. An ignored changeset is left out as a merge source
 * by GetMergeLinksForChangesets.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common;

namespace Codice.CM.Server.Walker
{
    internal class ChangesetConnections
    {
        /// <summary>
        /// A null or empty changeset list gives an empty index, and the merges are not read in that
        /// case. A null merge list is accepted.
        /// </summary>
        internal static ChangesetConnections Build(IList csets, IList merges)
        {
            ChangesetConnections result = new ChangesetConnections();

            if (csets == null || csets.Count == 0)
                return result;

            result.Initialize(csets, merges);
            return result;
        }

        internal MergeChangeset GetChangeset(long csetId)
        {
            MergeChangeset result;

            if (mChangesets.TryGetValue(csetId, out result))
                return result;

            return null;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, or null when no merge targets csetId.
        /// </summary>
        internal List<MergeLink> GetMergesByDstCsetId(long csetId)
        {
            List<MergeLink> result;
            if (mMergesByDst.TryGetValue(csetId, out result))
                return result;

            return null;
        }

        internal bool IsMergeDestination(long csetId)
        {
            return mMergesByDst.ContainsKey(csetId);
        }

        /// <summary>
        /// Drops both the changeset and the merges into it. Merges where it is the source stay
        /// listed under their destinations.
        /// </summary>
        internal void RemoveChangeset(long csetId)
        {
            mMergesByDst.Remove(csetId);
            mChangesets.Remove(csetId);
        }

        internal void RegisterIgnoredChangesets(long startCset, List<long> children)
        {
            mIgnoredChangesets[startCset] = null;

            foreach (long id in children)
            {
                mIgnoredChangesets[id] = null;
            }
        }

        /// <summary>
        /// Keeps each link whose destination is in csets and whose source is not ignored. For
        /// example, with links 3→7 and 4→7, changeset 4 ignored and csets {7}, only 3→7 is
        /// returned. A repeated id in csets makes Dictionary.Add throw.
        /// </summary>
        internal List<MergeLink> GetMergeLinksForChangesets(IList<long> csets)
        {
            Dictionary<long, object> csetsIndex = new Dictionary<long, object>();
            foreach (long changeset in csets)
            {
                csetsIndex.Add(changeset, null);
            }

            List<MergeLink> result = new List<MergeLink>();

            foreach (List<MergeLink> merges in mMergesByDst.Values)
            {
                foreach (MergeLink mergeLink in merges)
                {
                    if (csetsIndex.ContainsKey(mergeLink.DstCsetId) &&
                        !mIgnoredChangesets.ContainsKey(mergeLink.SrcCsetId))
                        result.Add(mergeLink);
                }
            }

            return result;
        }

        /// <summary>
        /// Duplicate changeset ids in csets make Add throw. Merge links with source 0 are skipped
        /// and never indexed.
        /// </summary>
        void Initialize(IList csets, IList merges)
        {
            foreach (MergeChangeset mergeChangeset in csets)
            {
                mChangesets.Add(mergeChangeset.CsetId, mergeChangeset);
            }

            if (merges == null || merges.Count == 0)
                return;

            foreach (MergeLink merge in merges)
            {
                if (merge.SrcCsetId == 0)
                    continue;

                List<MergeLink> mergesToDest;

                if (!mMergesByDst.TryGetValue(merge.DstCsetId, out mergesToDest))
                {
                    mergesToDest = new List<MergeLink>();
                    mMergesByDst.Add(merge.DstCsetId, mergesToDest);
                }
                mergesToDest.Add(merge);
            }
        }

        Dictionary<long, List<MergeLink>> mMergesByDst =
            new Dictionary<long, List<MergeLink>>();

        Dictionary<long, MergeChangeset> mChangesets =
            new Dictionary<long, MergeChangeset>();

        Dictionary<long, object> mIgnoredChangesets =
            new Dictionary<long, object>();
    }
}
