/*
 * Holds the changesets to export, reordered so that each one comes after whichever of its parent
 * and merge sources are also in the list, and walks through them with a cursor. Merge links are
 * grouped by destination first, because the reordering finds predecessors through GetMerges.
 * Predecessors outside the list are skipped, and the given order is otherwise kept.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.GitRepo
{
    /// <summary>
    /// Hands out the changesets to export one by one, in the order given save that a changeset
    /// comes after its parent and its merge sources of the list (a commit needs their shas), with
    /// the sources of the merges that end in each of them.
    /// </summary>
    public class ChangesetList
    {
        public ChangesetList(IList<ChangesetInfo> changesets, IList<MergeLink> merges)
        {
            if (merges != null)
                AddMergeSources(merges);

            // Must run after AddMergeSources, because ParentsFirst reads the merge sources to
            // decide what must come first.
            mChangesets = ParentsFirst(changesets);
        }

        void AddMergeSources(IList<MergeLink> merges)
        {
            foreach (MergeLink merge in merges)
            {
                List<long> sources;
                // A destination with several merges keeps every source in link order; a repeated
                // link adds its source again.
                if (!mMergeSources.TryGetValue(merge.DstCsetId, out sources))
                {
                    sources = new List<long>();
                    mMergeSources.Add(merge.DstCsetId, sources);
                }

                sources.Add(merge.SrcCsetId);
            }
        }

        public int GetChangesetCount()
        {
            return mChangesets.Count;
        }

        public bool HasMoreChangeset()
        {
            return mNext < mChangesets.Count;
        }

        public ChangesetInfo NextChangeset()
        {
            // Call only while HasMoreChangeset is true; past the end the list indexer throws.
            return mChangesets[mNext++];
        }

        /// <summary>
        /// The source changesets of the merges into the given one; empty when none.
        /// </summary>
        public List<long> GetMerges(ChangesetInfo changeset)
        {
            List<long> result;
            // The stored list itself is returned, not a copy, so a caller that changes it changes
            // the merges seen later.
            if (mMergeSources.TryGetValue(changeset.ChangesetId, out result))
                return result;

            return new List<long>();
        }

        IList<ChangesetInfo> ParentsFirst(IList<ChangesetInfo> changesets)
        {
            Dictionary<long, ChangesetInfo> byId = new Dictionary<long, ChangesetInfo>();
            foreach (ChangesetInfo changeset in changesets)
                byId[changeset.ChangesetId] = changeset;

            List<ChangesetInfo> result = new List<ChangesetInfo>(changesets.Count);
            HashSet<long> added = new HashSet<long>();
            Stack<ChangesetInfo> pending = new Stack<ChangesetInfo>();

            // Depth-first with an explicit stack. For example, input [3, 2], where 3's parent is 2
            // and 2's parent 1 is not in the list: push 3, then push 2; 2 has nothing pending, so
            // it is added, then 3 is added. The second outer pass finds 2 already added and skips
            // it, giving [2, 3].
            foreach (ChangesetInfo changeset in changesets)
            {
                pending.Push(changeset);
                while (pending.Count > 0)
                {
                    ChangesetInfo current = pending.Peek();
                    // A changeset already added, because it was pushed twice or is duplicated in
                    // the input, is only popped.
                    ChangesetInfo before = added.Contains(current.ChangesetId) ?
                        null : FirstNotAdded(current, byId, added);

                    if (before != null)
                    {
                        pending.Push(before);
                        continue;
                    }

                    pending.Pop();
                    if (added.Add(current.ChangesetId))
                        result.Add(current);
                }
            }

            return result;
        }

        ChangesetInfo FirstNotAdded(
            ChangesetInfo changeset, Dictionary<long, ChangesetInfo> byId, HashSet<long> added)
        {
            // The list is copied because GetMerges returns the stored list, which Insert would
            // otherwise change. The parent is tried before the merge sources.
            List<long> before = new List<long>(GetMerges(changeset));
            before.Insert(0, changeset.ParentId);

            foreach (long id in before)
            {
                ChangesetInfo result;
                // Ids not in the list are ignored, so they never delay a changeset.
                if (!added.Contains(id) && byId.TryGetValue(id, out result))
                    return result;
            }

            return null;
        }

        readonly IList<ChangesetInfo> mChangesets;
        readonly Dictionary<long, List<long>> mMergeSources = new Dictionary<long, List<long>>();
        int mNext;
    }
}
