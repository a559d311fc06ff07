/*
 * Process-wide performance statistics. For each KnownTimers slot it keeps the total elapsed
 * milliseconds and a hit count, and for each KnownAmounts slot a running total. A caller takes a
 * start tick, does the work and passes the tick to UpdateTimer, which adds the elapsed time and
 * increments the count with Interlocked operations. Counting is on by default. When disabled, the
 * update methods do nothing and GetTime and GetElapsedTime return 0, while the getters still
 * return the stored values; Reset sets every slot back to zero.
 */
using System;
using System.Threading;

namespace Codice.Client.BaseCommands
{
    public class StatTimer
    {
        public static int GetTime()
        {
            if (!mbEnabled)
                return 0;

            return Environment.TickCount;
        }

        public static int GetElapsedTime(int initialTicks)
        {
            if (!mbEnabled)
                return 0;

            // Environment.TickCount wraps around, and the default unchecked int subtraction still
            // gives the right difference. For example, a start of int.MaxValue - 10 and a current
            // value of int.MinValue + 5 give 16.
            return Environment.TickCount - initialTicks;
        }

        public static void UpdateTimer(
            KnownTimers timer,
            int ticks)
        {
            if (!mbEnabled)
                return;

            int iTimer = (int)timer;

            // Example: a start tick of 1000 read at 1250 adds 250 to the slot and 1 to its hit
            // count. Interlocked keeps concurrent updates from being lost.
            Interlocked.Add(ref mTimers[iTimer], Environment.TickCount - ticks);
            Interlocked.Increment(ref mCounters[iTimer]);
        }

        public static void AddAmount(
            KnownAmounts amount,
            long amountValue)
        {
            if (!mbEnabled)
                return;

            int iAmount = (int)amount;

            Interlocked.Add(ref mAmounts[iAmount], amountValue);
        }

        /// <summary>
        /// Plain reads with no lock; the value may already be out of date by the time the caller
        /// uses it.
        /// </summary>
        public static int GetTimer(KnownTimers timer)
        {
            return mTimers[(int)timer];
        }

        public static int GetHitCount(KnownTimers timer)
        {
            return mCounters[(int)timer];
        }

        public static long GetAmount(KnownAmounts amount)
        {
            return mAmounts[(int)amount];
        }

        /// <summary>
        /// Walks the declared enum values and zeroes each slot separately, so an update from
        /// another thread can land between two slots being cleared.
        /// </summary>
        public static void Reset()
        {
            Array timers = Enum.GetValues(typeof(KnownTimers));

            foreach (KnownTimers knownTimer in timers)
            {
                int timer = (int)knownTimer;
                Interlocked.Exchange(ref mTimers[timer], 0);
                Interlocked.Exchange(ref mCounters[timer], 0);
            }

            Array amounts = Enum.GetValues(typeof(KnownAmounts));

            foreach (KnownAmounts knownAmount in amounts)
            {
                int amount = (int)knownAmount;
                Interlocked.Exchange(ref mAmounts[amount], 0);
            }
        }

        public static void Enable()
        {
            mbEnabled = true;
        }

        public static void Disable()
        {
            mbEnabled = false;
        }

        /// <summary>
        /// The values are array indices. The arrays are sized by the number of names, so the values
        /// must run from 0 with no gaps: 64 timers use indices 0 to 63.
        /// </summary>
        public enum KnownTimers
        {
            timerSolveSelector = 0,
            timerGetWkContent = 1,
            timerUpdWkInfo = 2,
            timerDownload = 3,
            timerGetObjectData = 4,
            timerGetObjectsData = 5,
            timerWrite = 6,
            timerGetContentForPath = 7,
            timerRenames = 8,
            timerMoves = 9,
            timerSetRevisionData = 10,
            timerObtainLocalCO = 11,
            timerDeleteWkRev = 12,
            timerUpdateWkContent = 13,
            timerCheckDirectoryOnDisk = 14,
            timerNotifyUpdated = 15,
            timerGetWkRevForItem = 16,
            timerSetItemAsDeleted = 17,
            timerGetItemHandler = 18,
            timerFileExists = 19,
            timerDirectoryExists = 20,
            timerBigFile = 21,
            timerSmallFile = 22,
            timerGenMessages = 23,
            timerAdjustFile = 24,
            timerCreateWriteFileStream = 25,
            timerUncompressSmall = 26,
            timerUncompressBig = 27,
            timerWriteBig = 28,
            timerWriteSmall = 29,
            timerReadFile = 30,
            timerCompress = 31,
            timerGetCompressType = 32,
            timerDifferences = 33,
            timerMapping = 34,
            timerNewEntries = 35,
            timerOriginalEntries = 36,
            timerTerminalEntries = 37,
            timerObtainAncestors = 38,
            timerReadFiles = 39,
            timerGetFsNodes = 40,
            timerCalcHash = 41,
            timerSetNonReadOnly = 42,
            timerSetReadOnly = 43,
            timerCheckChanged = 44,
            timerChangedCalcHash = 45,
            timerCheckChanges = 46,
            timerPreservedFile = 47,
            timerPreservedCalcHash = 48,
            timerSetItemFSProtection = 49,
            timerTimeStamp = 50,
            timerUpdateProcess = 51,
            timerUpdateContent = 52,
            timerUpdateFile = 53,
            timerUpdateDir = 54,
            timerFinalUpdActions = 55,
            timerSaveWk = 56,
            timerProcessChange = 57,
            timerGetChangeTypes = 58,
            timerGetIgnoredTypes = 59,
            timerGetCloakedTypes = 60,
            timerGetHiddenTypes = 61,
            timerIsBinaryPath = 62,
            timerIsBinaryTypePredictor = 63
        }

        /// <summary>
        /// Indices into mAmounts, following the same no-gap rule as KnownTimers.
        /// </summary>
        public enum KnownAmounts
        {
            NumRevisions = 0,
            DownloadedDataSize = 1
        }

        /// <summary>
        /// All three arrays are sized once from the enum name counts: 64 timer slots, 64 counters
        /// and 2 amount slots.
        /// </summary>
        static readonly int[] mTimers = new int[Enum.GetNames(typeof(KnownTimers)).Length];
        static readonly int[] mCounters = new int[Enum.GetNames(typeof(KnownTimers)).Length];
        static readonly long[] mAmounts = new long[Enum.GetNames(typeof(KnownAmounts)).Length];

        /// <summary>
        /// Volatile, so a change made by Enable or Disable is seen by other threads without a lock.
        /// </summary>
        static volatile bool mbEnabled = true;
    }
}
