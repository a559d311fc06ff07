using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.GitRepo
{
    /// <summary>
    /// Hands out the changesets to export one by one, in the order given, with the sources of the
    /// merges that end in each of them.
    /// </summary>
    public class ChangesetList
    {
        public ChangesetList(IList<ChangesetInfo> changesets, IList<MergeLink> merges)
        {
            mChangesets = changesets;

            if (merges == null)
                return;

            foreach (MergeLink merge in merges)
            {
                List<long> sources;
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
            return mChangesets[mNext++];
        }

        /// <summary>
        /// The source changesets of the merges into the given one; empty when none.
        /// </summary>
        public List<long> GetMerges(ChangesetInfo changeset)
        {
            List<long> result;
            if (mMergeSources.TryGetValue(changeset.ChangesetId, out result))
                return result;

            return new List<long>();
        }

        readonly IList<ChangesetInfo> mChangesets;
        readonly Dictionary<long, List<long>> mMergeSources = new Dictionary<long, List<long>>();
        int mNext;
    }
}
