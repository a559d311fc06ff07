/*
 * Accumulates elapsed-time totals for the stages of a checkin and reports them to the performance
 * counter registry under "CheckinOperation". Callers add time to a field with Increment, which
 * uses atomic addition so concurrent checkins can share one instance. Clean resets every total to
 * zero. GetValues and Print expose the totals as seconds, dividing the stored values by 1000.
 * TotalLogSum adds up the stage totals so it can be compared with the separately measured
 * TotalCiOperation.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Codice.CM.Server
{
    public class CheckinPerformance : IPerformanceCounter
    {
        /// <summary>
        /// Registration happens in the constructor, so each instance becomes visible to the
        /// registry as soon as it is built.
        /// </summary>
        internal CheckinPerformance()
        {
            PerformanceCounters.Get().Register(
                "CheckinOperation", this);
        }

        /// <summary>
        /// Callers pass one of the fields below by ref, for example Increment(elapsed, ref
        /// counters.mCreateItemsTime). The value is added atomically.
        /// </summary>
        internal void Increment(long incr, ref long value)
        {
            Interlocked.Add(ref value, incr);
        }

        /// <summary>
        /// Resets every total with Interlocked.Exchange so it does not race with concurrent
        /// Increment calls. Each field is reset separately, so the reset is not atomic as a whole.
        /// </summary>
        void IPerformanceCounter.Clean()
        {
            Interlocked.Exchange(ref mGetServerTreeTime, 0);
            Interlocked.Exchange(ref mProcessChangesTime, 0);
            Interlocked.Exchange(ref mCreateItemsTime, 0);
            Interlocked.Exchange(ref mCreateRevisionsTime, 0);
            Interlocked.Exchange(ref mCreateChildrenItemsTime, 0);
            Interlocked.Exchange(ref mCreateMoveRealizationsTime, 0);
            Interlocked.Exchange(ref mUpdateLastChangesetForBranchTime, 0);
            Interlocked.Exchange(ref mCreateMergeLinksTime, 0);
            Interlocked.Exchange(ref mCreateRevisionMergesTime, 0);
            Interlocked.Exchange(ref mProcessMergeNeededExceptionsTime, 0);
            Interlocked.Exchange(ref mCacheCiTreeResult, 0);
            Interlocked.Exchange(ref mCreateChangeset, 0);
            Interlocked.Exchange(ref mCheckinChangesBoundaryStaff, 0);
            Interlocked.Exchange(ref mUpdateLockDestination, 0);
            Interlocked.Exchange(ref mBuildResultObject, 0);
            Interlocked.Exchange(ref mBuildCiOpObject, 0);
            Interlocked.Exchange(ref mTotalCiOperation, 0);
        }

        /// <summary>
        /// Builds the label-to-text map. Each value is read atomically and formatted in seconds by
        /// GetTimeString.
        /// </summary>
        Dictionary<string, object> IPerformanceCounter.GetValues()
        {
            Dictionary<string, object> values = new Dictionary<string, object>();

            values.Add("BuildCiOpObject",
                GetTimeString(Interlocked.Read(ref mBuildCiOpObject)));
            values.Add("GetServerTree",
                GetTimeString(Interlocked.Read(ref mGetServerTreeTime)));
            values.Add("CacheCiTreeResult",
                GetTimeString(Interlocked.Read(ref mCacheCiTreeResult)));
            values.Add("CheckinChangesBoundaryStaff",
                GetTimeString(Interlocked.Read(ref mCheckinChangesBoundaryStaff)));
            
            values.Add("ProcessChanges",
                GetTimeString(Interlocked.Read(ref mProcessChangesTime)));
            values.Add("CreateItems",
                GetTimeString(Interlocked.Read(ref mCreateItemsTime)));
            values.Add("CreateRevisions",
                GetTimeString(Interlocked.Read(ref mCreateRevisionsTime)));
            values.Add("CreateChildrenItems",
                GetTimeString(Interlocked.Read(ref mCreateChildrenItemsTime)));
            values.Add("CreateMoveRealizations",
                GetTimeString(Interlocked.Read(ref mCreateMoveRealizationsTime)));
            values.Add("CreateMergeLinks",
                GetTimeString(Interlocked.Read(ref mCreateMergeLinksTime)));
            values.Add("CreateRevisionMerges",
                GetTimeString(Interlocked.Read(ref mCreateRevisionMergesTime)));
            values.Add("CreateChangeset",
                GetTimeString(Interlocked.Read(ref mCreateChangeset)));
            values.Add("UpdateLastChangeset",
                GetTimeString(Interlocked.Read(ref mUpdateLastChangesetForBranchTime)));
            values.Add("ProcessExceptions",
                GetTimeString(Interlocked.Read(ref mProcessMergeNeededExceptionsTime)));
            values.Add("BuildResultObject",
                GetTimeString(Interlocked.Read(ref mBuildResultObject)));
            values.Add("UpdateLockDestination",
                GetTimeString(Interlocked.Read(ref mUpdateLockDestination)));
            values.Add("TotalCiOperation",
                GetTimeString(Interlocked.Read(ref mTotalCiOperation)));
            // Computed on each call from separate atomic reads, so it may not match a single
            // instant when checkins are running.
            values.Add("TotalLogSum",
                GetTimeString(GetTotalLogSum()));

            return values;
        }

        /// <summary>
        /// Writes one line per total: the label left-aligned in 24 characters, a tab, then seconds
        /// right-aligned in 8 characters with one decimal. A stored 2500 prints as "2.5 s" after
        /// padding.
        /// </summary>
        string IPerformanceCounter.Print()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "BuildCiOpObject",
                (Interlocked.Read(ref mBuildCiOpObject) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "GetServerTree",
                (Interlocked.Read(ref mGetServerTreeTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "CacheCiTreeResult",
                (Interlocked.Read(ref mCacheCiTreeResult) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "CheckinChangesBoundaryStaff",
                (Interlocked.Read(ref mCheckinChangesBoundaryStaff) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "ProcessChanges",
                (Interlocked.Read(ref mProcessChangesTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "CreateItems",
                (Interlocked.Read(ref mCreateItemsTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "CreateRevisions",
                (Interlocked.Read(ref mCreateRevisionsTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "CreateChildrenItems",
                (Interlocked.Read(ref mCreateChildrenItemsTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "CreateMoveRealizations",
                (Interlocked.Read(ref mCreateMoveRealizationsTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "CreateMergeLinks",
                (Interlocked.Read(ref mCreateMergeLinksTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "CreateRevisionMerges",
                (Interlocked.Read(ref mCreateRevisionMergesTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "CreateChangeset",
                (Interlocked.Read(ref mCreateChangeset) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "UpdateLastChangeset",
                (Interlocked.Read(ref mUpdateLastChangesetForBranchTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "ProcessExceptions",
                (Interlocked.Read(ref mProcessMergeNeededExceptionsTime) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "BuildResultObject",
                (Interlocked.Read(ref mBuildResultObject) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "UpdateLockDestination",
                (Interlocked.Read(ref mUpdateLockDestination) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "TotalCiOperation",
                (Interlocked.Read(ref mTotalCiOperation) / 1000f)));
            sb.Append(string.Format(
                "{0,-24}\t{1,8:0.0} s\n", "TotalLogSum",
                (GetTotalLogSum() / 1000f)));

            return sb.ToString();
        }

        /// <summary>
        /// Adds the 16 stage totals. mTotalCiOperation is the only field left out, so the
        /// difference between the two shows time not covered by any stage.
        /// </summary>
        private long GetTotalLogSum()
        {
            return
                Interlocked.Read(ref mBuildCiOpObject) +
                Interlocked.Read(ref mGetServerTreeTime) +
                Interlocked.Read(ref mCacheCiTreeResult) +
                Interlocked.Read(ref mCheckinChangesBoundaryStaff) +
                Interlocked.Read(ref mProcessChangesTime) +
                Interlocked.Read(ref mCreateItemsTime) +
                Interlocked.Read(ref mCreateRevisionsTime) +
                Interlocked.Read(ref mCreateChildrenItemsTime) +
                Interlocked.Read(ref mCreateMoveRealizationsTime) +
                Interlocked.Read(ref mCreateChangeset) +
                Interlocked.Read(ref mUpdateLastChangesetForBranchTime) +
                Interlocked.Read(ref mProcessMergeNeededExceptionsTime) +
                Interlocked.Read(ref mBuildResultObject) +
                Interlocked.Read(ref mUpdateLockDestination) +
                Interlocked.Read(ref mCreateMergeLinksTime) +
                Interlocked.Read(ref mCreateRevisionMergesTime);
        }

        /// <summary>
        /// Divides by 1000 as a float and formats with one decimal, right-aligned in 8 characters.
        /// For example, 1234 becomes "     1.2 s".
        /// </summary>
        private static string GetTimeString(long time)
        {
            return string.Format("{0,8:0.0} s",
                (time / 1000f));
        }

        /// <summary>
        /// Totals are read with Interlocked and must only be changed through Increment or
        /// Interlocked.
        /// </summary>
        internal long mGetServerTreeTime = 0;
        internal long mProcessChangesTime = 0;
        internal long mCreateItemsTime = 0;
        internal long mCreateRevisionsTime = 0;
        internal long mCreateChildrenItemsTime = 0;
        internal long mCreateMoveRealizationsTime = 0;
        internal long mUpdateLastChangesetForBranchTime = 0;
        internal long mCreateMergeLinksTime = 0;
        internal long mCreateRevisionMergesTime = 0;
        internal long mProcessMergeNeededExceptionsTime = 0;
        internal long mCacheCiTreeResult = 0;
        internal long mCreateChangeset = 0;
        internal long mCheckinChangesBoundaryStaff = 0;
        internal long mUpdateLockDestination = 0;

        /// <summary>
        /// These three are public while the others are internal, but they follow the same
        /// atomic-update rule.
        /// </summary>
        public long mBuildResultObject = 0;
        public long mBuildCiOpObject = 0;
        public long mTotalCiOperation = 0;
    }
}
