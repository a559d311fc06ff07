/*
 * Keeps running totals of the time spent in each find-merge phase and reports them through the
 * shared performance-counter registry, where it registers under "FindMerge" when constructed.
 * Callers add elapsed time to one of the twelve internal fields through Increment. The registry
 * can zero all fields with Clean, or read them back with GetValues (labelled strings) or Print (a
 * text table). Both readers show each value divided by 1000 with an "s" suffix, so values are
 * treated as milliseconds. Every read and write uses Interlocked, so each 64-bit update or read is
 * atomic even while other threads are adding to the same field.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;

namespace Codice.CM.Server
{
    public class FindMergePerformance : IPerformanceCounter
    {
        /// <summary>
        /// Registration happens inside the constructor, so the instance is reachable from the
        /// registry as soon as it exists; nothing in this class unregisters it.
        /// </summary>
        internal FindMergePerformance()
        {
            PerformanceCounters.Get().Register("FindMerge", this);
        }

        /// <summary>
        /// Atomically adds incr to whichever field the caller passes by ref, for example
        /// Increment(elapsedMs, ref perf.mDiffTime). A plain += could lose an update when two
        /// threads add to the same field at once.
        /// </summary>
        internal void Increment(long incr, ref long value)
        {
            Interlocked.Add(ref value, incr);
        }

        /// <summary>
        /// Each field is reset by its own atomic exchange, so the reset is not one snapshot across
        /// all twelve: an Increment that lands between two exchanges survives in a field that was
        /// already cleared.
        /// </summary>
        void IPerformanceCounter.Clean()
        {
            Interlocked.Exchange(ref mDiffTime, 0);
            Interlocked.Exchange(ref mFindFileConflictsTime, 0);
            Interlocked.Exchange(ref mFindDivergentMoveConflictsTime, 0);
            Interlocked.Exchange(ref mFindCycleMoveConflictsTime, 0);
            Interlocked.Exchange(ref mFindEvilTwinConflictsTime, 0);
            Interlocked.Exchange(ref mFindMovedEvilTwinsConflictsTime, 0);
            Interlocked.Exchange(ref mFindAddMoveConflictsTime, 0);
            Interlocked.Exchange(ref mFindChangeDeleteConflictsTime, 0);
            Interlocked.Exchange(ref mFindLoadedTwiceConflictsTime, 0);
            Interlocked.Exchange(ref mCalculateOpsToApplyTime, 0);
            Interlocked.Exchange(ref mFilterOperationsToApplyTime, 0);
            Interlocked.Exchange(ref mTotalFindMergeOperationTime, 0);
        }

        /// <summary>
        /// Values are preformatted strings, not numbers, so consumers get the same seconds text as
        /// Print; the keys are the labels as spelled here.
        /// </summary>
        Dictionary<string, Object> IPerformanceCounter.GetValues()
        {
            Dictionary<string, Object> cnv = new Dictionary<string, Object>();
            cnv.Add("Diff", GetTimeString(Interlocked.Read(ref mDiffTime)));
            cnv.Add("FindFileConflicts", GetTimeString(Interlocked.Read(ref mFindFileConflictsTime)));
            cnv.Add("FindDivergentMoveConflicts", GetTimeString(Interlocked.Read(ref mFindDivergentMoveConflictsTime)));
            cnv.Add("FindCycleMoveConflicts", GetTimeString(Interlocked.Read(ref mFindCycleMoveConflictsTime)));
            cnv.Add("FindEvilTwinConflicts", GetTimeString(Interlocked.Read(ref mFindEvilTwinConflictsTime)));
            cnv.Add("FindMovedEvilTwinsConflicts", GetTimeString(Interlocked.Read(ref mFindMovedEvilTwinsConflictsTime)));
            cnv.Add("FindAddMoveConflicts", GetTimeString(Interlocked.Read(ref mFindAddMoveConflictsTime)));
            cnv.Add("FindChangeDeleteConflicts", GetTimeString(Interlocked.Read(ref mFindChangeDeleteConflictsTime)));
            cnv.Add("FindLoadedTwiceConflicts", GetTimeString(Interlocked.Read(ref mFindLoadedTwiceConflictsTime)));
            cnv.Add("CalculateOpstToApply", GetTimeString(Interlocked.Read(ref mCalculateOpsToApplyTime)));
            cnv.Add("FilterOperationsToApply", GetTimeString(Interlocked.Read(ref mFilterOperationsToApplyTime)));
            cnv.Add("TotalFindMergeOperation", GetTimeString(Interlocked.Read(ref mTotalFindMergeOperationTime)));
            // TotalLogSum is derived from the eleven phase fields and leaves out
            // mTotalFindMergeOperationTime, so the two totals are kept independently and can
            // differ.
            cnv.Add("TotalLogSum", GetTimeString(GetTotalLogSum()));

            return cnv;
        }

        string IPerformanceCounter.Print()
        {
            StringBuilder sb = new StringBuilder();
            // {0,-24} left-aligns the label in 24 characters and {1,8:0.0} right-aligns seconds in
            // 8 characters with one decimal; 12345 ms prints as "    12.3 s". Longer labels such
            // as FindMovedEvilTwinsConflicts (27 characters) are not cut and push the tab along.
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "Diff", Interlocked.Read(ref mDiffTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "FindFileConflicts", Interlocked.Read(ref mFindFileConflictsTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "FindDivergentMoveConflicts", Interlocked.Read(ref mFindDivergentMoveConflictsTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "FindCycleMoveConflicts", Interlocked.Read(ref mFindCycleMoveConflictsTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "FindEvilTwinConflicts", Interlocked.Read(ref mFindEvilTwinConflictsTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "FindMovedEvilTwinsConflicts", Interlocked.Read(ref mFindMovedEvilTwinsConflictsTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "FindAddMoveConflicts", Interlocked.Read(ref mFindAddMoveConflictsTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "FindChangeDeleteConflicts", Interlocked.Read(ref mFindChangeDeleteConflictsTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "FindLoadedTwiceConflicts", Interlocked.Read(ref mFindLoadedTwiceConflictsTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "CalculateOpstToApply", Interlocked.Read(ref mCalculateOpsToApplyTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "FilterOperationsToApply", Interlocked.Read(ref mFilterOperationsToApplyTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "TotalFindMergeOperation", Interlocked.Read(ref mTotalFindMergeOperationTime) / 1000f));
            sb.Append(String.Format("{0,-24}\t{1,8:0.0} s\n", "TotalLogSum", GetTotalLogSum() / 1000f));
            return sb.ToString();
        }

        /// <summary>
        /// Adds the eleven phase fields, excluding the overall total. Each field is read on its
        /// own, so concurrent increments between reads can make the sum mix older and newer values.
        /// </summary>
        private long GetTotalLogSum()
        {
            return Interlocked.Read(ref mDiffTime) +
                   Interlocked.Read(ref mFindFileConflictsTime) +
                   Interlocked.Read(ref mFindDivergentMoveConflictsTime) +
                   Interlocked.Read(ref mFindCycleMoveConflictsTime) +
                   Interlocked.Read(ref mFindEvilTwinConflictsTime) +
                   Interlocked.Read(ref mFindMovedEvilTwinsConflictsTime) +
                   Interlocked.Read(ref mFindAddMoveConflictsTime) +
                   Interlocked.Read(ref mFindChangeDeleteConflictsTime) +
                   Interlocked.Read(ref mFindLoadedTwiceConflictsTime) +
                   Interlocked.Read(ref mCalculateOpsToApplyTime) +
                   Interlocked.Read(ref mFilterOperationsToApplyTime);
        }

        /// <summary>
        /// Converts milliseconds to seconds by float division and right-aligns them in 8
        /// characters; 1500 becomes "     1.5 s".
        /// </summary>
        private static string GetTimeString(long time)
        {
            return String.Format("{0,8:0.0} s", time / 1000f);
        }

        /// <summary>
        /// The fields are internal so callers can pass them by ref to Increment; each holds
        /// milliseconds and only grows until Clean sets it back to zero.
        /// </summary>
        internal long mDiffTime;
        internal long mFindFileConflictsTime;
        internal long mFindDivergentMoveConflictsTime;
        internal long mFindCycleMoveConflictsTime;
        internal long mFindEvilTwinConflictsTime;
        internal long mFindMovedEvilTwinsConflictsTime;
        internal long mFindAddMoveConflictsTime;
        internal long mFindChangeDeleteConflictsTime;
        internal long mFindLoadedTwiceConflictsTime;
        internal long mCalculateOpsToApplyTime;
        internal long mFilterOperationsToApplyTime;
        internal long mTotalFindMergeOperationTime;
    }
}
