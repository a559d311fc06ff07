/*
 * Supplies the revision and merge data used to annotate branch differences, plus the set of
 * revisions that were sources of Replaced merges and the timestamp of the branch. Build is the
 * only way to get an instance: it loads the item's revisions, then the replaced set, then the
 * branch timestamp. Loading stops early when a step finds nothing to do.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    internal class BranchDifferencesAnnotateDataProvider :
        BranchDifferencesAnnotateGraphBuilder.IDataProvider
    {
        /// <summary>
        /// Private so that instances are only created through Build, which always runs Initialize.
        /// </summary>
        BranchDifferencesAnnotateDataProvider()
        {
        }

        internal static BranchDifferencesAnnotateDataProvider Build(
            uint orgId, RepId repId, long itemId, long brId, Guid trId)
        {
            long ticks = Environment.TickCount;

            CmAssert.CheckForNullParams(repId, itemId);

            BranchDifferencesAnnotateDataProvider result = new BranchDifferencesAnnotateDataProvider();

            result.Initialize(orgId, repId, itemId, brId, trId);

            mAnnotateLog.DebugFormat(
                "Branch differences Annotate: {0} ms retrieving data for rep:{1} br:{2} item:{3}",
                Environment.TickCount - ticks, repId, brId, itemId);

            return result;
        }

        public RevisionInfo GetRevision(long revId)
        {
            return mAncestorsProvider.GetRevision(revId);
        }

        public List<long> GetMergeSources(long revId)
        {
            return mAncestorsProvider.GetMergeSources(revId);
        }

        /// <summary>
        /// True when the revision was the source of a Replaced merge on this item.
        /// </summary>
        public bool IsReplacedRevision(long revId)
        {
            return mReplaced.ContainsKey(revId);
        }

        /// <summary>
        /// Compares the revision timestamp with the branch timestamp. When the branch timestamp was
        /// never loaded it stays at default(DateTime), the minimum value, so every revision passes.
        /// </summary>
        public bool IsReplacedAncestorNeeded(RevisionInfo rev)
        {
            return rev.UtcTimeStamp >= mMinRelevantUtcDate;
        }

        /// <summary>
        /// The order matters: replaced info is only queried when the item has revisions, and the
        /// branch is only read when some revision was replaced.
        /// </summary>
        void Initialize(uint orgId, RepId repId, long itemId, long brId, Guid trId)
        {
            mAncestorsProvider = RevisionAncestorsDataProviderBuilder.Build(orgId, repId, itemId);

            if (mAncestorsProvider.NumRevisions == 0)
                return;

            InitializeReplacedInfo(orgId, repId, itemId);

            if (mReplaced.Count == 0)
                return;

            InitalizeMinRelevantDate(orgId, repId, brId, trId);
        }

        void InitializeReplacedInfo(uint orgId, RepId repId, long itemId)
        {
            RevisionMerge[] revMerges = DataQueryFactory.Get().GetRevisionMerges(
                orgId, repId, itemId, ObjectType.Item, MergeChangeType.Replaced);

            foreach(RevisionMerge revMerge in revMerges)
            {
                // The dictionary is used as a set; the indexer assignment lets the same source
                // revision appear in several merges without throwing.
                mReplaced[revMerge.SrcRevId] = null;
            }
        }

        void InitalizeMinRelevantDate(uint orgId, RepId repId, long brId, Guid trId)
        {
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchInfo(orgId, repId, brId, trId);

            // Throws when the branch does not exist, so a missing branch stops the build.
            if (brInfo == null)
                throw new CmException("BR_NOT_FOUND", brId);

            mMinRelevantUtcDate = brInfo.UtcTimeStamp;
        }

        RevisionAncestorsDataProvider mAncestorsProvider;

        /// <summary>
        /// Keys are replaced source revision ids; values are always null.
        /// </summary>
        Dictionary<long, object> mReplaced = new Dictionary<long, object>();
        DateTime mMinRelevantUtcDate;

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
