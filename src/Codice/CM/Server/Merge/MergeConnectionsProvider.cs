/*
 * Builds, once per merge request, the in-memory merge graph used for ancestor and connectivity
 * queries. The first request for a provider loads stored connections and feeds the same data to a
 * common-ancestor provider and a connected-revisions provider. If the request carries pending
 * merge links from an uncommitted merge, a virtual local changeset is added as a child of the
 * destination. The source's dstCsetId is overwritten with its id, and each relevant pending link
 * is attached to it. Every changeset and link added later is written to both providers so they
 * stay in step.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    public class MergeConnectionsProvider
    {
        /// <summary>
        /// Source of stored data: the merge connection graph for a repository and the parent of a
        /// single changeset.
        /// </summary>
        public interface IStoredConnectionsProvider
        {
            MergeConnectionsData GetMergeConnections(
                uint orgId,
                RepId repId,
                MergeOptions options);

            long GetParentCsetId(
                uint orgId,
                RepId repId,
                long csetId,
                System.Guid trId);
        }

        public MergeConnectionsProvider(
            uint orgId,
            MergeSource source,
            IStoredConnectionsProvider dataProvider)
        {
            mOrgId = orgId;
            mMergeSource = source;
            mDataProvider = dataProvider;
        }

        internal ICommonAncestorProvider<long> GetCommonAncestorProvider()
        {
            Initialize();
            return mCommonAncestorProvider;
        }

        internal IMergeConnectedRevisionsProvider<long> GetConnectedRevisionsProvider()
        {
            Initialize();
            return mConnectedRevisionsProvider;
        }

        /// <summary>
        /// Before initialization the parent of one changeset is read from the store without loading
        /// the graph. Afterwards it comes from the in-memory provider, which also knows the virtual
        /// changesets.
        /// </summary>
        internal long GetParent(long csetId, System.Guid trId)
        {
            if (mbInitialized)
                return mCommonAncestorProvider.GetParentId(csetId);

            return mDataProvider.GetParentCsetId(
                mOrgId, mMergeSource.repInfo.Id, csetId, trId);
        }

        /// <summary>
        /// Creates a virtual changeset whose only parent is ancestor0. ancestor1 contributes only
        /// to its depth value, which is the greater of the two ancestors' depth criteria.
        /// </summary>
        internal long AddVirtualAncestorCset(long ancestor0, long ancestor1)
        {
            Initialize();

            MergeChangeset virtualCset = new MergeChangeset();

            virtualCset.ParentId = ancestor0;
            virtualCset.UtcTicks = System.Math.Max(
                mCommonAncestorProvider.GetDepthCriterion(ancestor0),
                mCommonAncestorProvider.GetDepthCriterion(ancestor1));

            return AddCset(virtualCset);
        }

        internal void AddMergeLink(MergeLink merge)
        {
            Initialize();
            AddNormalMergeLink(merge);
        }

        /// <summary>
        /// Runs at most once. Pending merges are grafted only after both providers exist, because
        /// AddCset and the link methods write into both.
        /// </summary>
        void Initialize()
        {
            if (mbInitialized)
                return;

            MergeConnectionsData mergeData = GetMergeConnections();

            mCommonAncestorProvider = new CommonAncestorBlockDataProvider(mergeData);
            mConnectedRevisionsProvider = new ConnectedRevisionsDataProvider(mergeData);

            AddPendingMergesToCheckin(mergeData.Changesets);

            mbInitialized = true;
        }

        MergeConnectionsData GetMergeConnections()
        {
            return mDataProvider.GetMergeConnections(
                mOrgId, mMergeSource.repInfo.Id, mMergeSource.mergeOptions);
        }

        /// <summary>
        /// The virtual local changeset is created before the loop so BuildLocalLink points every
        /// pending link at it. Merge types not listed in the switch are ignored.
        /// </summary>
        void AddPendingMergesToCheckin(System.Collections.IList changesets)
        {
            if (!InProgressMerges())
                return;

            mMergeSource.dstCsetId = AddVirtualLocalCset();

            IntervalExploder intervalExploder = null;

            foreach (PendingMergeLink link in mMergeSource.pendingMergeLinks.Data)
            {
                if (!IsLinkNeeded(link))
                    continue;

                switch (link.MergeType)
                {
                case MergeType.IntervalCherrypick:
                case MergeType.IntervalCherrypickSubtractive:
                    // The exploder is built lazily and reused for every interval link.
                    if (intervalExploder == null)
                        intervalExploder = new IntervalExploder(changesets);
                    AddExplodedIntervalLink(intervalExploder,
                        link);
                    break;

                case MergeType.CherrypickSubtractive:
                    AddCherryPickSubtractiveLink(BuildLocalLink(
                        link.SourceChangesetId));
                    break;

                case MergeType.Cherrypicking:
                    AddCherryPickMergeLink(BuildLocalLink(
                        link.SourceChangesetId));
                    break;

                case MergeType.Merge:
                    AddNormalMergeLink(BuildLocalLink(
                        link.SourceChangesetId));
                    break;
                }
            }
        }

        bool InProgressMerges()
        {
            return mMergeSource.pendingMergeLinks != null &&
                   mMergeSource.pendingMergeLinks.Data.Length != 0;
        }

        /// <summary>
        /// Reads the branch of the current dstCsetId, so it must run before the caller overwrites
        /// that field with the returned virtual id. The timestamp is the current time in ticks.
        /// </summary>
        long AddVirtualLocalCset()
        {
            MergeChangeset virtualLocalCset = new MergeChangeset();

            virtualLocalCset.BranchId =
                mCommonAncestorProvider.GetBranchId(mMergeSource.dstCsetId);
            virtualLocalCset.ParentId = mMergeSource.dstCsetId;
            virtualLocalCset.UtcTicks = (ulong)
                SystemDateTime.GetDateTime().Ticks;

            return AddCset(virtualLocalCset);
        }

        /// <summary>
        /// Id and CsetId get the same virtual value.
        /// </summary>
        long AddCset(MergeChangeset cset)
        {
            cset.Id = GetNextVirtualCset();
            cset.CsetId = cset.Id;
            mCommonAncestorProvider.AddCset(cset);
            mConnectedRevisionsProvider.AddCset(cset);
            return cset.CsetId;
        }

        /// <summary>
        /// Normal merge links are always kept, and every link is kept when the current operation is
        /// subtractive. Otherwise subtractive links are dropped, and cherry-pick links are kept
        /// only for a cherry-pick operation. Example: a pending Cherrypicking link is ignored when
        /// calculating a plain merge but used when calculating another cherry-pick.
        /// </summary>
        bool IsLinkNeeded(PendingMergeLink link)
        {
            if (link.MergeType == MergeType.Merge)
                return true;

            if (MergeOptionsChecker.IsSubstractive(mMergeSource.mergeOptions))
                return true;

            if (link.MergeType == MergeType.IntervalCherrypickSubtractive ||
                link.MergeType == MergeType.CherrypickSubtractive)
                return false;

            return MergeOptionsChecker.IsCherrypick(mMergeSource.mergeOptions);
        }

        /// <summary>
        /// Expands the interval between the link's base and source into individual changesets; a
        /// null expansion adds nothing. Only interval cherry-pick types reach this method, so
        /// anything other than IntervalCherrypick is added as subtractive.
        /// </summary>
        void AddExplodedIntervalLink(
            IntervalExploder exploder,
            PendingMergeLink pendingLink)
        {
            System.Collections.Generic.List<long> explodedIntervalCsets =
                exploder.GetIntervalChangesets(
                    pendingLink.BaseChangesetId,
                    pendingLink.SourceChangesetId);

            if (explodedIntervalCsets == null)
                return;

            if (pendingLink.MergeType == MergeType.IntervalCherrypick)
            {
                foreach (long cset in explodedIntervalCsets)
                {
                    AddCherryPickMergeLink(BuildLocalLink(cset));
                }
                return;
            }

            foreach (long cset in explodedIntervalCsets)
            {
                AddCherryPickSubtractiveLink(BuildLocalLink(cset));
            }
        }

        MergeLink BuildLocalLink(long srcCsetId)
        {
            MergeLink link = new MergeLink();
            link.SrcCsetId = srcCsetId;
            link.DstCsetId = mMergeSource.dstCsetId;
            return link;
        }

        void AddNormalMergeLink(MergeLink lnk)
        {
            mCommonAncestorProvider.AddMergeLink(lnk);
            mConnectedRevisionsProvider.AddMergeLink(lnk);
        }

        void AddCherryPickMergeLink(MergeLink lnk)
        {
            mCommonAncestorProvider.AddCherryPickMergeLink(lnk);
            mConnectedRevisionsProvider.AddCherryPickMergeLink(lnk);
        }

        void AddCherryPickSubtractiveLink(MergeLink lnk)
        {
            mCommonAncestorProvider.AddCherryPickSubtractiveLink(lnk);
            mConnectedRevisionsProvider.AddCherryPickSubtractiveLink(lnk);
        }

        /// <summary>
        /// Pre-decrement, so the first virtual id is long.MaxValue - 1 and the next is
        /// long.MaxValue - 2.
        /// </summary>
        long GetNextVirtualCset() { return --mVirtualCsetId; }

        bool mbInitialized = false;
        uint mOrgId;
        MergeSource mMergeSource;
        long mVirtualCsetId = long.MaxValue;
        IStoredConnectionsProvider mDataProvider;
        ICommonAncestorProvider<long> mCommonAncestorProvider;
        IMergeConnectedRevisionsProvider<long> mConnectedRevisionsProvider;
    }
}
