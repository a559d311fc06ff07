/*
 * Keeps rolling request statistics for the server over the last minute and the last hour. Each
 * Track is a ring of time columns per row with a running total per row. Operation and the readers
 * first call ChangeToDifferentTime, which moves the current column forward by whole seconds or
 * minutes and subtracts the columns that fall out of the window from the totals. Add feeds every
 * call into six tracks keyed by call category and, when the method name is in the index built at
 * construction, into four more keyed by method. GetLastHourData, GetCurrentData and GetMethodList
 * read copies of those totals for a given utcNow, and GetLastHourData also folds in the elapsed
 * time of calls still running.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.PlasticProtocol.Messages;


namespace PlasticPipe.Server
{
    public class MonitorStats
    {
        /// <summary>
        /// Row index into the four-row tracks; the values must stay 0 to 3 because they are used
        /// directly as array rows.
        /// </summary>
        enum CallType
        {
            GetData = 0,
            InsertData = 1,
            LoadTree = 2,
            Other = 3
        }

        /// <summary>
        /// Sliding-window counter: a table of rows by time columns plus a running total per row,
        /// shared by all callers under one lock. The window spans timeColumns units, where a unit
        /// is whatever the two delegates treat as one step, so 60 columns with second-based
        /// delegates cover one minute.
        /// </summary>
        public class Track
        {
            /// <summary>
            /// dimensions sets the row count and so the valid operation indexes, 0 to dimensions -
            /// 1.
            /// </summary>
            public Track(
                int dimensions,
                int timeColumns,
                Func<DateTime, DateTime, bool> areSameTimeFunc,
                Func<DateTime, DateTime, int> unitsBetweenFunc)
            {
                mTrack = new int[dimensions, timeColumns];
                mTotals = new int[dimensions];
                mAreSameTimeFunc = areSameTimeFunc;
                mUnitsBetweenFunc = unitsBetweenFunc;
            }

            /// <summary>
            /// Moves the window to utcNow, then adds amount to the given row in the current column
            /// and to that row's total. For example, a 300 ms call on row 1 adds 300 to that column
            /// and to mTotals[1]. An operation index outside the row range throws.
            /// </summary>
            public void Operation(DateTime utcNow, int operation, int amount)
            {
                lock(mLock)
                {
                    ChangeToDifferentTime(utcNow);

                    mTrack[operation, mColumn] += amount;

                    mTotals[operation] += amount;
                }
            }

            /// <summary>
            /// Returns a copy of the per-row totals taken under the lock, so the caller can read it
            /// while other threads keep adding.
            /// </summary>
            internal int[] GetTotals(DateTime utcNow)
            {
                lock(mLock)
                {
                    ChangeToDifferentTime(utcNow);

                    int[] result = new int[mTotals.Length];

                    Array.Copy(mTotals, result, mTotals.Length);

                    return result;
                }
            }

            /// <summary>
            /// Sums every row's total, so rows holding 3, 0, 5 and 2 give 10.
            /// </summary>
            public int GetTotal(DateTime utcNow)
            {
                lock(mLock)
                {
                    ChangeToDifferentTime(utcNow);

                    int requestCount = 0;

                    for (int methodIndex = 0; methodIndex < mTotals.Length; methodIndex++)
                    {
                        requestCount += mTotals[methodIndex];
                    }

                    return requestCount;
                }
            }

            /// <summary>
            /// Moves the ring forward to utcNow's time unit; it must run under mLock before any
            /// read or write of the tables.
            /// </summary>
            void ChangeToDifferentTime(DateTime utcNow)
            {
                // The first call after construction only records the time, so the first amount
                // lands in column 0.
                if (mPrevTime == DateTime.MinValue)
                {
                    mPrevTime = utcNow;
                    return;
                }

                if (mAreSameTimeFunc(mPrevTime, utcNow))
                    return;

                // The difference counts the unit boundaries crossed, so crossing one always moves
                // at least one column. An earlier utcNow gives a negative value and moves nothing.
                int unitsBetween = mUnitsBetweenFunc(mPrevTime, utcNow);
                mPrevTime = utcNow;

                // More units than there are columns means nothing in the window is still valid, so
                // every column and total is zeroed and counting restarts at column 0; exactly the
                // column count goes through the loop below instead.
                if (unitsBetween > mTrack.GetLength(1))
                {
                    // too long since last time, need to clear all data
                    mColumn = 0;

                    for (int operation = 0; operation < mTrack.GetLength(0); operation++)
                    {
                        mTotals[operation] = 0;

                        for (int column = 0; column < mTrack.GetLength(1); column++)
                            mTrack[operation, column] = 0;
                    }

                    return;
                }

                // need to advance time
                for (int index = 0; index < unitsBetween; index++)
                {
                    // Each step enters the next column and wraps to 0 after the last; with 60
                    // columns, mColumn 58 and 3 units between, it ends at column 1.
                    mColumn++;

                    if (mColumn == mTrack.GetLength(1))
                    {
                        // Once the ring has wrapped, every column it enters still holds data from
                        // one full window ago; before that, the columns ahead are still zero from
                        // construction.
                        mbFull = true;

                        mColumn = 0;
                    }

                    if (mbFull)
                    {
                        // need to clean the column that goes wrong now
                        for (int operation = 0; operation < mTrack.GetLength(0); operation++)
                        {
                            // The old column's amounts leave the totals before the column is
                            // reused, and a total is never left below zero.
                            mTotals[operation] -= mTrack[operation, mColumn];

                            if (mTotals[operation] < 0)
                                mTotals[operation] = 0;

                            mTrack[operation, mColumn] = 0;
                        }
                    }
                }
            }

            /// <summary>
            /// Column that receives amounts for the current time unit.
            /// </summary>
            int mColumn;

            /// <summary>
            /// Rows are operations and columns are time units; mTotals[r] holds the sum of row r
            /// over all columns.
            /// </summary>
            int[,] mTrack;
            int[] mTotals;

            /// <summary>
            /// Set after the first wrap; from then on each column entered is emptied before use.
            /// </summary>
            bool mbFull;

            /// <summary>
            /// MinValue marks that no time has been seen yet.
            /// </summary>
            DateTime mPrevTime = DateTime.MinValue;

            Func<DateTime, DateTime, bool> mAreSameTimeFunc;
            Func<DateTime, DateTime, int> mUnitsBetweenFunc;

            readonly object mLock = new object();
        }

        /// <summary>
        /// Immutable snapshot built by GetLastHourData: average milliseconds and call counts per
        /// category, with the Request fields covering all categories together.
        /// </summary>
        public class Data
        {
            public readonly long RequestAvgTime;
            public readonly int RequestCalls;

            public readonly long GetDataAvgTime;
            public readonly int GetDataCalls;

            public readonly long InsertDataAvgTime;
            public readonly int InsertDataCalls;

            public readonly long LoadTreeAvgTime;
            public readonly int LoadTreeCalls;

            /// <summary>
            /// Processing milliseconds in the hour divided by the milliseconds in an hour.
            /// </summary>
            public readonly double LoadIndex;

            public Data(
                long requestAvgTime, int requestCalls,
                long getDataAvgTime, int getDataCalls,
                long insertDataAvgTime, int insertDataCalls,
                long loadTreeAvgTime, int loadTreeCalls,
                double loadIndex)
            {
                RequestAvgTime = requestAvgTime;
                RequestCalls = requestCalls;
                GetDataAvgTime = getDataAvgTime;
                GetDataCalls = getDataCalls;
                InsertDataAvgTime = insertDataAvgTime;
                InsertDataCalls = insertDataCalls;
                LoadTreeAvgTime = loadTreeAvgTime;
                LoadTreeCalls = loadTreeCalls;
                LoadIndex = loadIndex;
            }
        }

        /// <summary>
        /// Window totals summed over all call categories, filled by GetCurrentData; times are in
        /// the milliseconds passed to Add.
        /// </summary>
        public class CurrentData
        {
            public int LastHourRequestCount;
            public int LastMinuteRequestCount;

            public int LastHourProcTime;
            public int LastMinuteProcTime;

            public int LastHourNetworkTime;
            public int LastMinuteNetworkTime;
        }

        public class MethodList
        {
            public List<MethodInfo> Items;
        }

        /// <summary>
        /// One method's windowed counts and times from the per-method tracks; the averages stay 0
        /// when the matching count is 0.
        /// </summary>
        public class MethodInfo
        {
            public PlasticMethods MethodName;

            public int LastHourRequestCount;
            public int LastMinRequestCount;

            public int LastHourProcessTimeMsec;
            public int LastMinProcessTimeMsec;

            public double LastHourProcAvg;
            public double LastMinProcAvg;
        }

        /// <summary>
        /// Four rows, one per CallType, and 60 one-second columns, so these three tracks cover the
        /// last minute.
        /// </summary>
        readonly Track mLastMinuteCalls = new Track(
            4, 60,
            SameSecond,
            SecondsBetween);
        readonly Track mLastMinuteProcTime = new Track(
            4, 60,
            SameSecond,
            SecondsBetween);
        readonly Track mLastMinuteNetworkTime = new Track(
            4, 60,
            SameSecond,
            SecondsBetween);
        /// <summary>
        /// Same rows with 60 one-minute columns, covering the last hour.
        /// </summary>
        readonly Track mLastHourCalls = new Track(
            4, 60,
            SameMinute,
            MinutesBetween);
        readonly Track mLastHourProcTime = new Track(
            4, 60,
            SameMinute,
            MinutesBetween);
        readonly Track mLastHourNetworkTime = new Track(
            4, 60,
            SameMinute,
            MinutesBetween);

        /// <summary>
        /// Per-method tracks with one row per entry of mPlasticMethodsIndex; they are built in the
        /// constructor because their row count depends on that index.
        /// </summary>
        readonly Track mLastMinuteCallsPerMethod;
        readonly Track mLastMinuteProcTimePerMethod;

        readonly Track mLastHourCallsPerMethod;
        readonly Track mLastHourProcTimePerMethod;

        /// <summary>
        /// Maps each PlasticMethods value to its row in the per-method tracks.
        /// </summary>
        readonly Dictionary<PlasticMethods, int> mPlasticMethodsIndex;

        const int MillisecondsInAnHour = 3600000;

        /// <summary>
        /// The index has to exist first, since the per-method tracks take its count as their row
        /// count.
        /// </summary>
        public MonitorStats()
        {
            mPlasticMethodsIndex = GetPlasticMethodsIndex();

            mLastMinuteCallsPerMethod = new Track(
                mPlasticMethodsIndex.Count,
                60,
                SameSecond,
                SecondsBetween);
            mLastMinuteProcTimePerMethod = new Track(
                mPlasticMethodsIndex.Count,
                60,
                SameSecond,
                SecondsBetween);

            mLastHourCallsPerMethod = new Track(
                mPlasticMethodsIndex.Count,
                60,
                SameMinute,
                MinutesBetween);
            mLastHourProcTimePerMethod = new Track(
                mPlasticMethodsIndex.Count,
                60,
                SameMinute,
                MinutesBetween);
        }

        /// <summary>
        /// Records one finished call in every track with the same utcNow, and each Track advances
        /// its own window from it. Processing and network times are added as given, in
        /// milliseconds.
        /// </summary>
        public void Add(
            PlasticMethodCall methodCall,
            int procTimeMsec,
            int networkTimeMsec,
            DateTime utcNow)
        {
            CallType callType = GetCallType(methodCall.Name);
            int callTypeInt = (int)callType;

            mLastMinuteCalls.Operation(utcNow, callTypeInt, 1);
            mLastMinuteProcTime.Operation(utcNow, callTypeInt, procTimeMsec);

            mLastHourCalls.Operation(utcNow, callTypeInt, 1);
            mLastHourProcTime.Operation(utcNow, callTypeInt, procTimeMsec);

            mLastMinuteNetworkTime.Operation(utcNow, callTypeInt, networkTimeMsec);
            mLastHourNetworkTime.Operation(utcNow, callTypeInt, networkTimeMsec);

            int methodIndex;
            // A name with no entry in the index is still counted by category but not per method.
            if (!mPlasticMethodsIndex.TryGetValue(methodCall.Name, out methodIndex))
                return;

            mLastMinuteCallsPerMethod.Operation(utcNow, methodIndex, 1);
            mLastMinuteProcTimePerMethod.Operation(utcNow, methodIndex, procTimeMsec);

            mLastHourCallsPerMethod.Operation(utcNow, methodIndex, 1);
            mLastHourProcTimePerMethod.Operation(utcNow, methodIndex, procTimeMsec);
        }

        /// <summary>
        /// Combines the last hour's finished calls with the calls still running, each of which adds
        /// its elapsed time up to utcNow and one call to its category.
        /// </summary>
        public Data GetLastHourData(
            List<PlasticMethodCall> runningMethodCalls, DateTime utcNow)
        {
            int[] lastHourCalls = mLastHourCalls.GetTotals(utcNow);
            int[] lastHourProcTime = mLastHourProcTime.GetTotals(utcNow);

            int getDataCallsCount = lastHourCalls[(int)CallType.GetData];
            long getDataProcTimeMsec = lastHourProcTime[(int)CallType.GetData];

            int insertDataCallsCount = lastHourCalls[(int)CallType.InsertData];
            long insertDataProcTimeMsec = lastHourProcTime[(int)CallType.InsertData];

            int loadTreeCallsCount = lastHourCalls[(int)CallType.LoadTree];
            long loadTreeProcTimeMsec = lastHourProcTime[(int)CallType.LoadTree];

            int otherProcCallsCount = lastHourCalls[(int)CallType.Other];
            long otherProcTimeMsec = lastHourProcTime[(int)CallType.Other];

            foreach (PlasticMethodCall methodCall in runningMethodCalls)
            {
                if (IsGetDataCall(methodCall.Name))
                {
                    getDataProcTimeMsec += GetTime(methodCall, utcNow);
                    getDataCallsCount++;
                    continue;
                }

                if (IsInsertDataCall(methodCall.Name))
                {
                    insertDataProcTimeMsec += GetTime(methodCall, utcNow);
                    insertDataCallsCount++;
                    continue;
                }

                if (IsLoadTreeCall(methodCall.Name))
                {
                    loadTreeProcTimeMsec += GetTime(methodCall, utcNow);
                    loadTreeCallsCount++;
                    continue;
                }

                otherProcTimeMsec += GetTime(methodCall, utcNow);
                otherProcCallsCount++;
            }

            // The three named categories are folded into the Other figures, so from here these
            // hold the totals for all calls and become RequestAvgTime and RequestCalls.
            otherProcTimeMsec += getDataProcTimeMsec + insertDataProcTimeMsec + loadTreeProcTimeMsec;

            otherProcCallsCount +=
                getDataCallsCount + insertDataCallsCount + loadTreeCallsCount;


            // For example, 1,800,000 ms of processing in the hour gives a LoadIndex of 0.5.
            return new Data(
                GetAvgTime(otherProcTimeMsec, otherProcCallsCount), otherProcCallsCount,
                GetAvgTime(getDataProcTimeMsec, getDataCallsCount), getDataCallsCount,
                GetAvgTime(insertDataProcTimeMsec, insertDataCallsCount), insertDataCallsCount,
                GetAvgTime(loadTreeProcTimeMsec, loadTreeCallsCount), loadTreeCallsCount,
                otherProcTimeMsec / (double)MillisecondsInAnHour
            );
        }

        /// <summary>
        /// Each GetTotal first advances its track to utcNow, so columns older than the window are
        /// dropped before summing.
        /// </summary>
        public CurrentData GetCurrentData(DateTime utcNow)
        {
            CurrentData result = new CurrentData();

            result.LastHourRequestCount = mLastHourCalls.GetTotal(utcNow);
            result.LastMinuteRequestCount = mLastMinuteCalls.GetTotal(utcNow);

            result.LastHourProcTime = mLastHourProcTime.GetTotal(utcNow);
            result.LastMinuteProcTime = mLastMinuteProcTime.GetTotal(utcNow);

            result.LastHourNetworkTime = mLastHourNetworkTime.GetTotal(utcNow);
            result.LastMinuteNetworkTime = mLastMinuteNetworkTime.GetTotal(utcNow);

            return result;
        }

        /// <summary>
        /// One entry per PlasticMethods value, with the totals Add kept at that method's index.
        /// </summary>
        public MethodList GetMethodList(DateTime utcNow)
        {
            // Four separate copies, each taken under its own track's lock.
            int[] lastHourCalls = mLastHourCallsPerMethod.GetTotals(utcNow);
            int[] lastMinuteCalls = mLastMinuteCallsPerMethod.GetTotals(utcNow);

            int[] lastHourProcTime = mLastHourProcTimePerMethod.GetTotals(utcNow);
            int[] lastMinuteProcTime = mLastMinuteProcTimePerMethod.GetTotals(utcNow);

            MethodList result = new MethodList();
            result.Items = new List<MethodInfo>(lastHourCalls.Length);

            foreach (KeyValuePair<PlasticMethods, int> method in mPlasticMethodsIndex)
            {
                // Add keeps each method's totals at the method's index, not at its value.
                int idx = method.Value;
                PlasticMethods methodName = method.Key;

                MethodInfo methodInfo = new MethodInfo();

                methodInfo.MethodName = methodName;
                methodInfo.LastHourRequestCount = lastHourCalls[idx];
                methodInfo.LastMinRequestCount = lastMinuteCalls[idx];

                methodInfo.LastHourProcessTimeMsec = lastHourProcTime[idx];
                methodInfo.LastMinProcessTimeMsec = lastMinuteProcTime[idx];

                // Guards the division; with no calls the average keeps its default of 0.
                if (methodInfo.LastHourRequestCount > 0)
                {
                    methodInfo.LastHourProcAvg =
                        ((double)methodInfo.LastHourProcessTimeMsec) / ((double)methodInfo.LastHourRequestCount);
                }

                if (methodInfo.LastMinRequestCount > 0)
                {
                    methodInfo.LastMinProcAvg =
                        ((double)methodInfo.LastMinProcessTimeMsec) / ((double)methodInfo.LastMinRequestCount);
                }

                result.Items.Add(methodInfo);
            }

            return result;
        }

        /// <summary>
        /// Checks run in the order GetData, InsertData, LoadTree, and any name that matches none of
        /// them is Other.
        /// </summary>
        CallType GetCallType(PlasticMethods methodCallName)
        {
            if (IsGetDataCall(methodCallName))
                return CallType.GetData;

            if (IsInsertDataCall(methodCallName))
                return CallType.InsertData;

            if (IsLoadTreeCall(methodCallName))
                return CallType.LoadTree;

            return CallType.Other;
        }

        static bool IsGetDataCall(PlasticMethods methodCallName)
        {
            return
                methodCallName == PlasticMethods.GetObjectData ||
                methodCallName == PlasticMethods.GetObjectsData;
        }

        static bool IsInsertDataCall(PlasticMethods methodCallName)
        {
            return
                methodCallName == PlasticMethods.SetObjectData ||
                methodCallName == PlasticMethods.SetObjectsData ||
                methodCallName == PlasticMethods.ReplicationSetObjectData;
        }

        /// <summary>
        /// Seven tree-loading methods count as LoadTree.
        /// </summary>
        static bool IsLoadTreeCall(PlasticMethods methodCallName)
        {
            return
                methodCallName == PlasticMethods.GetChangesetTree ||
                methodCallName == PlasticMethods.GetChangesetCloakedTree ||
                methodCallName == PlasticMethods.GetChangesetTreeForRevision ||
                methodCallName == PlasticMethods.GetChangesetTreeForRevisionByRevSpec ||
                methodCallName == PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec ||
                methodCallName == PlasticMethods.GetPartialChangesetTree ||
                methodCallName == PlasticMethods.GetChangesetTreeForVirtualRevision;
        }

        /// <summary>
        /// Elapsed time up to endDateUtc, truncated to whole milliseconds by the int cast.
        /// </summary>
        static int GetTime(PlasticMethodCall methodCall, DateTime endDateUtc)
        {
            return (int)(methodCall.GetTime(endDateUtc).TotalMilliseconds);
        }

        /// <summary>
        /// Rounded mean: 1000 ms over 3 calls gives 333. With no calls it returns the total itself.
        /// </summary>
        static long GetAvgTime(long totalTime, long callsCount)
        {
            if (callsCount == 0)
                return totalTime;

            return (long)Math.Round(((double)totalTime) / ((double)callsCount));
        }

        /// <summary>
        /// Compares calendar fields down to the second and ignores fractions and Kind.
        /// </summary>
        static bool SameSecond(DateTime one, DateTime two)
        {
            return
                one.Year == two.Year &&
                one.Month == two.Month &&
                one.Day == two.Day &&
                one.Hour == two.Hour &&
                one.Minute == two.Minute &&
                one.Second == two.Second;
        }

        /// <summary>
        /// Floors both times to whole seconds before subtracting, so 10:00:05.9 to 10:00:06.1 gives
        /// 1 even though only 0.2 s passed.
        /// </summary>
        static int SecondsBetween(DateTime one, DateTime two)
        {
            return (int)((two.Ticks / TimeSpan.TicksPerSecond) - (one.Ticks / TimeSpan.TicksPerSecond));
        }

        static bool SameMinute(DateTime one, DateTime two)
        {
            return
                one.Year == two.Year &&
                one.Month == two.Month &&
                one.Day == two.Day &&
                one.Hour == two.Hour &&
                one.Minute == two.Minute;
        }

        /// <summary>
        /// Same flooring in minutes: 10:05:59 to 10:06:00 gives 1.
        /// </summary>
        static int MinutesBetween(DateTime one, DateTime two)
        {
            return (int)((two.Ticks / TimeSpan.TicksPerMinute) - (one.Ticks / TimeSpan.TicksPerMinute));
        }

        /// <summary>
        /// Gives each value the dictionary's count at the moment it is added, so the first value
        /// from Enum.GetValues gets 0, the next 1, and so on.
        /// </summary>
        static Dictionary<PlasticMethods, int> GetPlasticMethodsIndex()
        {
            Array methods = Enum.GetValues(typeof(PlasticMethods));
            Dictionary<PlasticMethods, int> result = new Dictionary<PlasticMethods, int>(methods.Length);

            foreach (PlasticMethods method in methods)
            {
                result[method] = result.Count;
            }

            return result;
        }
    }
}
