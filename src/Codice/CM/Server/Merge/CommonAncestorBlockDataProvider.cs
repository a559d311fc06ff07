/*
 * Answers the graph questions a common-ancestor search asks about changesets held in memory:
 * whether one exists, and what its parent, branch and depth are, plus which merge links arrive at
 * it. The constructor indexes a MergeConnectionsData into two dictionaries, one of changesets by
 * id and one of merge links by destination id. AddCset and AddMergeLink extend the same
 * dictionaries afterwards, so later queries see both initial and added data. The id -1 stands for
 * no changeset and 0 for the root; the lookups check -1 first and treat an unknown id like -1.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    public class CommonAncestorBlockDataProvider : ICommonAncestorProvider<long>,
        IDynamicMergeInfoProvider
    {
        #region Public methods

        /// <summary>
        /// A null data leaves both dictionaries empty, so every lookup reports a missing changeset
        /// until AddCset is called.
        /// </summary>
        public CommonAncestorBlockDataProvider(MergeConnectionsData data)
        {
            mData = data;
            mChangesets = new Dictionary<long, MergeChangeset>();
            mLinksTo = new Dictionary<long, List<MergeLink>>();

            if (mData != null)
                CreateHashes();
        }

        #endregion

        #region ICommonAncestorProvider<long> methods

        public bool ExistsCset(long csetId)
        {
            if (csetId == -1)
                return false;

            MergeChangeset cset = GetChangesetFromCache(csetId);

            if (cset == null)
                return false;

            return true;
        }

        public long GetParentId(long csetId)
        {
            if (csetId == -1)
                return -1;

            MergeChangeset cset = GetChangesetFromCache(csetId);

            if (cset == null)
                return -1;

            return cset.ParentId;
        }

        /// <summary>
        /// Depth is the changeset's UtcTicks, so later changesets are deeper. The root id 0 is
        /// fixed at 0 without a lookup, and -1 or an unknown id gives ulong.MaxValue so it sorts
        /// after every known changeset.
        /// </summary>
        public ulong GetDepthCriterion(long csetId)
        {
            if (csetId == -1)
                return ulong.MaxValue;

            if (csetId == 0)
                return (ulong)0;

            MergeChangeset cset = GetChangesetFromCache(csetId);

            if (cset == null)
                return ulong.MaxValue;

            return cset.UtcTicks;
        }

        /// <summary>
        /// Both ids must resolve; if either is -1 or unknown the answer is false, even when both
        /// are the same missing id.
        /// </summary>
        public bool IsSameBranch(long srcCsetId, long dstCsetId)
        {
            if (srcCsetId == -1 || dstCsetId == -1)
                return false;

            MergeChangeset srcCset = GetChangesetFromCache(srcCsetId);
            MergeChangeset dstCset = GetChangesetFromCache(dstCsetId);

            if (srcCset == null || dstCset == null)
                return false;

            return srcCset.BranchId == dstCset.BranchId;
        }

        public long GetBranchId(long csetId)
        {
            if (csetId == -1)
                return -1;

            MergeChangeset cset = GetChangesetFromCache(csetId);

            if (cset == null)
                return -1;

            return cset.BranchId;
        }

        #endregion

        #region IConnectedRevisionsProvider<long, MergeLink> methods

        /// <summary>
        /// Returns null rather than an empty list when no link points at the changeset, so callers
        /// must check for null.
        /// </summary>
        public List<MergeLink> FindMergeLinksToChangeset(long csetId)
        {
            if (csetId == -1)
                return null;

            List<MergeLink> list;

            mLinksTo.TryGetValue(csetId, out list);
            return list;
        }

        public long GetLinkSource(MergeLink link)
        {
            return link.SrcCsetId;
        }

        public long GetNullId()
        {
            return -1;
        }

        public bool IsNullId(long csetId)
        {
            return IsSameId(csetId, GetNullId());
        }

        public bool IsSameId(long csetIdA, long csetIdB)
        {
            return csetIdA == csetIdB;
        }

        #endregion

        #region IDynamicMergeInfoProvider methods

        public long GetRootId()
        {
            return (long)0;
        }

        public void AddMergeLink(MergeLink link)
        {
            AddNewMergeLink(link);
        }

        /// <summary>
        /// Unlike the constructor path, a duplicate CsetId here is not skipped: Dictionary.Add
        /// throws ArgumentException.
        /// </summary>
        public void AddCset(MergeChangeset cset)
        {
            mChangesets.Add(cset.CsetId, cset);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Changesets are indexed before links, but AddNewMergeLink does not consult the changeset
        /// table, so links to unknown destinations are still stored.
        /// </summary>
        void CreateHashes()
        {
            if (mData.Changesets != null)
            {
                foreach (MergeChangeset cset in mData.Changesets)
                {
                    // The first changeset seen with an id wins; later ones with the same id are
                    // logged and dropped.
                    if (mChangesets.ContainsKey(cset.CsetId))
                    {
                        mLog.ErrorFormat(
                            "Duplicated csetId:{0} building the hashes in the CommonAncestorDataProvider",
                            cset.CsetId);

                        continue;
                    }

                    mChangesets.Add(cset.CsetId, cset);
                }
            }

            if (mData.Links == null)
                return;

            foreach (MergeLink link in mData.Links)
            {
                AddNewMergeLink(link);
            }
        }

        /// <summary>
        /// Creates the destination's list on first use; a link added twice appears twice in the
        /// list.
        /// </summary>
        void AddNewMergeLink(MergeLink link)
        {
            if (!mLinksTo.ContainsKey(link.DstCsetId))
                mLinksTo.Add(link.DstCsetId, new List<MergeLink>());

            mLinksTo[link.DstCsetId].Add(link);
        }

        #endregion

        #region Unimplemented mehtods

        public void AddCherryPickMergeLink(MergeLink link)
        {
        }

        public void AddCherryPickSubtractiveLink(MergeLink link)
        {
        }

        #endregion

        /// <summary>
        /// Virtual so a subclass can change where changesets come from; every query method above
        /// reads through it, while AddCset writes straight to the dictionary.
        /// </summary>
        protected virtual MergeChangeset GetChangesetFromCache(long csetId)
        {
            MergeChangeset cset;

            if (mChangesets.TryGetValue(csetId, out cset))
                return cset;

            return null;
        }

        MergeConnectionsData mData;
        Dictionary<long, MergeChangeset> mChangesets;
        Dictionary<long, List<MergeLink>> mLinksTo;
        static readonly ILog mLog = LogManager.GetLogger("FindMerge");
    }
}
