/*
 * Accumulates elapsed milliseconds and counts for each sync phase in one shared instance. Callers
 * capture Environment.TickCount before a phase and pass it to UpdateTimer afterwards. The elapsed
 * time is added to that phase's running total. GetDeltaTime returns the amount added by the most
 * recent update, and GetStatistics formats the totals of the phases that have been timed.
 */
using System.Collections.Generic;
using System.Text;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    public class SyncTimer
    {
        public enum SyncTimerTypes
        {
            ConnectForeignSCM,
            GetForeignChangesets,
            PullCommits,
            ApplyChanges,
            CheckInChanges,
            CalculateDiff,
            UploadData,
            GetExternalData,
            GetTrees,
            GetForeignTrees,
            UpdateTree,
            PushCommits,
            GetPartialTrees,
            BuildForeignTrees,
            BlobObjects,
            DownloadRevisionData,
            BuildForeignXlinks,
            MapRevisions,
            MapChangeset,
            SetAttributes
        }

        public class TimerData
        {
            public int PreviousTime;
            public int Time;
            public int Count;
        }

        /// <summary>
        /// The instance is created on first use and kept for the life of the process, so totals
        /// build up across calls.
        /// </summary>
        public static SyncTimer Get()
        {
            if (mInstance == null)
                mInstance = new SyncTimer();

            return mInstance;
        }

        public void UpdateTimer(SyncTimerTypes timer, int ini)
        {
            UpdateTimer(timer, ini, 1);
        }

        /// <summary>
        /// ini must be a value taken from Environment.TickCount. The first update of a phase
        /// creates its entry with zeros.
        /// </summary>
        public void UpdateTimer(SyncTimerTypes timer, int ini, int count)
        {
            int delta = System.Environment.TickCount - ini;

            TimerData data;

            if (!mValues.TryGetValue(timer, out data))
            {
                data = new TimerData();

                mValues[timer] = data;
            }

            // The total is saved before adding the new time. From Time 100 and a delta of 40,
            // PreviousTime becomes 100 and Time becomes 140, so GetDeltaTime returns 40.
            data.PreviousTime = data.Time;
            data.Count += count;
            data.Time += delta;
        }

        public int GetDeltaTime(SyncTimerTypes timer)
        {
            TimerData data;

            // A phase that was never updated reports 0.
            if (!mValues.TryGetValue(timer, out data))
                return 0;

            return data.Time - data.PreviousTime;
        }

        public void Print()
        {
            mLog.InfoFormat(GetStatistics());
        }

        public string GetStatistics()
        {
            StringBuilder stats = new StringBuilder();
            TimerData data;

            // Lines follow the enum's declaration order, and phases with no entry are left out.
            foreach (SyncTimerTypes key in System.Enum.GetValues(typeof(SyncTimerTypes)))
            {
                if (!mValues.TryGetValue(key, out data))
                    continue;

                stats.AppendFormat("{0}: {1}ms ({2}) \n", key.ToString(), data.Time, data.Count);
            }

            return stats.ToString();
        }

        private Dictionary<SyncTimerTypes, TimerData> mValues =
            new Dictionary<SyncTimerTypes, TimerData>();

        private static readonly ILog mLog = LogManager.GetLogger("sync");

        private static SyncTimer mInstance;
    }
}
