/*
 * Holds an in-memory changeset graph for ConnectedRevisions, indexed forward: changesets by id,
 * child ids by parent id, and merge, cherry-pick and subtractive cherry-pick links by source id.
 * The constructor builds all indexes from a MergeConnectionsData, and the
 * IDynamicMergeInfoProvider methods append to the same dictionaries, so searches see added
 * changesets and links without a rebuild. The id -1 is the null id: lookups return false, -1,
 * ulong.MaxValue or null for it, and nothing is indexed under it.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
	public class ConnectedRevisionsDataProvider : IMergeConnectedRevisionsProvider<long>,
        IDynamicMergeInfoProvider
    {
        #region Public methods

        /// <summary>
        /// data must not be null, since CreateHashes reads its members directly.
        /// </summary>
        public ConnectedRevisionsDataProvider(MergeConnectionsData data)
        {
            mData = data;
            CreateHashes();
        }

		#endregion

        #region IConnectedRevisionsProvider<long, MergeLink> methods

        public bool ExistsCset(long csetId)
        {
            if (csetId == -1)
                return false;

            // Checks the dictionary key only; the root id 0 is reported as existing only if a
            // changeset with id 0 was indexed.
            return mChangesets.ContainsKey(csetId);
        }

        public long GetParentId(long csetId)
        {
            if (csetId == -1)
                return -1;

            MergeChangeset cset;

            if (!mChangesets.TryGetValue(csetId, out cset))
                return -1;

            return cset.ParentId;
        }

        /// <summary>
        /// Virtual, like the confidence range, so a subclass can change the ordering that
        /// ConnectedRevisions uses. Depth is UtcTicks; id 0 is fixed at 0 and unknown ids give
        /// ulong.MaxValue.
        /// </summary>
        public virtual ulong GetDepthCriterion(long csetId)
        {
            if (csetId == -1)
                return ulong.MaxValue;

            if (csetId == 0)
                return (ulong)0;

            MergeChangeset cset;

            if (!mChangesets.TryGetValue(csetId, out cset))
                return ulong.MaxValue;

            return cset.UtcTicks;
        }

        //time in 100ns ticks
        public virtual ulong GetDepthConfidanceRange()
        {
            //864000000000 is 1 day (full day)
            return (ulong)864000000000;
        }

        /// <summary>
        /// Returns null, not an empty list, for a changeset with no children; callers test for null
        /// before iterating.
        /// </summary>
        public List<long> GetChildrenChangesetsOf(long csetId)
        {
            if (csetId == -1)
                return null;

            List<long> list = null;

            mChildren.TryGetValue(csetId, out list);
            return list;
        }

        public List<MergeLink> FindMergeLinksFromChangeset(long csetId)
        {
            if (csetId == -1)
                return null;

            List<MergeLink> list = null;
            mLinksFrom.TryGetValue(csetId, out list);

            return list;
        }

        public long GetLinkSource(MergeLink link)
        {
            return link.SrcCsetId;
        }

        public long GetLinkDestination(MergeLink link)
        {
            return link.DstCsetId;
        }

        public long GetNullId()
        {
            return -1;
        }

        /// <summary>
        /// As with the other lookups, null means no list was ever created for this source.
        /// </summary>
        public List<MergeLink> FindCherryPickingLinksFromChangeset(long csetId)
        {
            if (csetId == -1)
                return null;

            List<MergeLink> list = null;
            mCherryPickLinksFrom.TryGetValue(csetId, out list);

            return list;
        }

        public List<MergeLink> FindCherryPickingSubtractiveLinksFromChangeset(long csetId)
        {
            if (csetId == -1)
                return null;

            List<MergeLink> list = null;
            mCherryPickSubtractiveLinksFrom.TryGetValue(csetId, out list);

            return list;
        }

        public bool IsSameId(long csetIdA, long csetIdB)
        {
            return csetIdA == csetIdB;
        }

        public bool IsNullId(long csetId)
        {
            return IsSameId(GetNullId(), csetId);
        }

        #endregion

        #region IDynamicMergeInfoProvider methods

        public void AddMergeLink(MergeLink link)
        {
            AddList(
                mLinksFrom, link.SrcCsetId, link);
        }

        public void AddCherryPickMergeLink(MergeLink link)
        {
            AddList(
                mCherryPickLinksFrom, link.SrcCsetId, link);
        }

        public void AddCherryPickSubtractiveLink(MergeLink link)
        {
            AddList(
                mCherryPickSubtractiveLinksFrom, link.SrcCsetId, link);
        }

        /// <summary>
        /// Keeps both indexes in step, as the constructor's loop does; a duplicate CsetId makes
        /// Dictionary.Add throw before the child entry is written.
        /// </summary>
        public void AddCset(MergeChangeset cset)
        {
            mChangesets.Add(cset.CsetId, cset);
            AddList(mChildren, cset.ParentId, cset.CsetId);
        }

        #endregion

        #region private methods

        /// <summary>
        /// The children index comes from each changeset's ParentId, so a child can be listed under
        /// a parent that is not itself in the changeset table. Duplicate changeset ids in the data
        /// throw ArgumentException and stop construction.
        /// </summary>
        void CreateHashes()
        {
            mChangesets = new Dictionary<long, MergeChangeset>();
            mChildren = new Dictionary<long, List<long>>();

            if (mData.Changesets != null)
            {
                foreach (MergeChangeset cset in mData.Changesets)
                {
                    mChangesets.Add(cset.CsetId, cset);
                    AddList(mChildren, cset.ParentId, cset.CsetId);
                }
            }

            mLinksFrom = new Dictionary<long, List<MergeLink>>();
			mCherryPickLinksFrom = new Dictionary<long, List<MergeLink>>();
			mCherryPickSubtractiveLinksFrom = new Dictionary<long, List<MergeLink>>();

			if (mData.Links != null)
			{
				foreach (MergeLink link in mData.Links)
				{
					AddList(
						mLinksFrom, link.SrcCsetId, link);
				}
			}

			if (mData.CherryPickLinks != null)
			{
				foreach (MergeLink link in mData.CherryPickLinks)
				{
					AddList(
						mCherryPickLinksFrom, link.SrcCsetId, link);
				}
			}

			if (mData.CherryPickSubtractiveLinks != null)
			{
				foreach (MergeLink link in mData.CherryPickSubtractiveLinks)
				{
					AddList(
						mCherryPickSubtractiveLinksFrom, link.SrcCsetId, link);
				}
			}
        }

        /// <summary>
        /// Appends under key, creating the list on first use, and appends a repeated item again.
        /// Key -1 is ignored, so changesets whose parent is -1 are nobody's child and links whose
        /// source is -1 are dropped.
        /// </summary>
        void AddList<T>(Dictionary<long, List<T>> list, long key, T o)
        {
            if (key == -1)
                return;

            if (!list.ContainsKey(key))
                list[key] = new List<T>();

            List<T> lst = list[key];
            lst.Add(o);
        }

        #endregion

        MergeConnectionsData mData;

        Dictionary<long, MergeChangeset> mChangesets;
        Dictionary<long, List<MergeLink>> mLinksFrom;
        Dictionary<long, List<MergeLink>> mCherryPickLinksFrom;
        Dictionary<long, List<MergeLink>> mCherryPickSubtractiveLinksFrom;
        Dictionary<long, List<long>> mChildren;
    }
}
