/*
 * Classifies one merge request before any tree work. It decides whether the merge is unnecessary,
 * invalid or unconnected, and otherwise fills in the common ancestor changesets, using
 * CalculateConnections for connectivity, interval and ancestor queries. Normal and subtractive
 * merges take separate paths. The subtractive path leaves the source and first ancestor swapped in
 * both the MergeSource and the result. Each instance writes into a single MergeResult field and
 * times the work for debug logging.
 */
using Codice.CM.Common;
using Codice.LogWrapper;
using System.Collections.Generic;
using System.Linq;
using System;
using Codice.CM.Common.Merge;


namespace Codice.CM.Server.Merge
{
    public class MergeClassifier
    {
        public MergeClassifier(
            MergeType mergeType, CalculateConnections calc)
        {
            mMergeType = mergeType;
            mCalc = calc;
        }

        /// <summary>
        /// Returns the instance's MergeResult field, so calling Classify twice on one instance
        /// writes into the same object.
        /// </summary>
        public MergeResult Classify(MergeSource mergeInfo, Guid trId)
        {
            int iniTime = Environment.TickCount;
            ClassifyMergeCandidate(mergeInfo, trId);

            mCounter.Log();

            mLog.DebugFormat("ClassifyMergeCandidates {0} ms",
                Environment.TickCount - iniTime);

            return mMergeResult;
        }

        void ClassifyMergeCandidate(MergeSource mergeInfo, System.Guid trId)
        {
            int iniTime = Environment.TickCount;
            try
            {
                if (mMergeType == MergeType.CherrypickSubtractive ||
                    mMergeType == MergeType.IntervalCherrypickSubtractive)
                {
                    ClassifySubtractiveMergeCandidate(mergeInfo, trId);
                    return;
                }

                ClassifyNormalMergeCandidate(mergeInfo, trId);
            }
            finally
            {
                mCounter.Add(ref mCounter.ClassifyMergeCandidateTime, iniTime);
            }
        }

        /// <summary>
        /// Forced merges skip both "already connected" checks and go straight to interval
        /// validation and ancestor calculation.
        /// </summary>
        void ClassifyNormalMergeCandidate(MergeSource mergeSource, Guid trId)
        {
            bool forced = MergeOptionsChecker.IsForced(mergeSource.mergeOptions);

            if (!forced)
            {
                // dstCSet could be -1 when there has not been a checked in revision (i.e: a repo just created)
                if (DstAndSrcAreEqual(mergeSource))
                {
                    mMergeResult.ResultStatus = MergeResultStatus.MergeNotNeededAlreadyConnected;
                    return;
                }

                if (mCalc.Connected(mergeSource))
                {
                    mMergeResult.ResultStatus = MergeResultStatus.MergeNotNeededAlreadyConnected;
                    return;
                }
            }

            if (MergeOptionsChecker.IsInterval(mergeSource.mergeOptions))
            {
                if (!mCalc.IsValidInterval(mergeSource))
                {
                    mMergeResult.ResultStatus = MergeResultStatus.InvalidInterval;
                    return;
                }
            }

            List<long> ancestors = mCalc.CalculateCommonAncestors(mergeSource, trId);

            // An empty ancestor array is stored along with AncestorNotFound; MergeCalculator turns
            // this status into a NO_COMMON_ANCESTOR error.
            if (ancestors == null || ancestors.Count == 0)
            {
                mMergeResult.ResultStatus = MergeResultStatus.AncestorNotFound;
                mMergeResult.AncestorCsetIds = new long[0];
                return;
            }

            mMergeResult.AncestorCsetIds = ancestors.ToArray();
        }

        /// <summary>
        /// Unlike a normal merge, the interval is checked first, and the connection check runs even
        /// when forced. A source not connected to the destination yields NotConnected; that check
        /// is skipped only when source and destination are the same changeset.
        /// </summary>
        void ClassifySubtractiveMergeCandidate(MergeSource mergeSource, Guid trId)
        {
            if (MergeOptionsChecker.IsInterval(mergeSource.mergeOptions))
            {
                if (!mCalc.IsValidInterval(mergeSource))
                {
                    mMergeResult.ResultStatus = MergeResultStatus.InvalidInterval;
                    return;
                }
            }

            bool isForced = MergeOptionsChecker.IsForced(mergeSource.mergeOptions);

            bool isDstAndsrcAreEqual = DstAndSrcAreEqual(mergeSource);
            if (!isDstAndsrcAreEqual)
            {
                if (!mCalc.Connected(mergeSource))
                {
                    mMergeResult.ResultStatus = MergeResultStatus.NotConnected;
                    return;
                }
            }

            if (!isForced)
            {
                if (mCalc.IsAlreadySubtracted(mergeSource))
                {
                    mMergeResult.ResultStatus = MergeResultStatus.AlreadySubtracted;
                    return;
                }
            }

            mMergeResult.AncestorCsetIds = mCalc.CalculateCommonAncestors(
                mergeSource, trId).ToArray();

            // Example: ancestors {9} for source 10 leave mergeSource.srcCsetId as 9 and
            // AncestorCsetIds as {10}; MergeCalculator swaps them back after resolving.
            long srcCset = mergeSource.srcCsetId;

            mergeSource.srcCsetId = mMergeResult.AncestorCsetIds[0];
            mMergeResult.AncestorCsetIds[0] = srcCset;
        }

        /// <summary>
        /// A destination of -1 never counts as equal, even when the source is -1 too.
        /// </summary>
        private bool DstAndSrcAreEqual(MergeSource mergeSource)
        {
            if (mergeSource.dstCsetId != -1
                && mergeSource.srcCsetId == mergeSource.dstCsetId)
                return true;

            return false;
        }


        /// <summary>
        /// Accumulates elapsed Environment.TickCount milliseconds; Add adds the time since ini to
        /// the referenced field.
        /// </summary>
        class PerfCounters
        {
            internal int ClassifyMergeCandidateTime;
            internal void Log()
            {
                mLog.DebugFormat("  ClassifyMergeCandidateTime {0} ms",
                    ClassifyMergeCandidateTime);
            }
            internal void Add(ref int val, int ini) { val += Environment.TickCount - ini; }
        }

        MergeType mMergeType;
        CalculateConnections mCalc;
        MergeResult mMergeResult = new MergeResult();
        PerfCounters mCounter = new PerfCounters();

        static readonly ILog mLog = LogManager.GetLogger("FindMerge");
    }
}
