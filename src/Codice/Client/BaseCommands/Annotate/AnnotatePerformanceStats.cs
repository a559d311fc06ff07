/*
 * Brackets an annotate with the shared StatTimer counters. Init runs before the annotate to clear
 * and start them and to note the start time. PrintStats runs after it to report the totals and
 * each step's timer through the notifier, and then switches StatTimer off.
 */
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Annotate
{
    /// <summary>
    /// When enabled, resets the timers before an annotate and prints what each step took after it.
    /// Disabled, it does nothing.
    /// </summary>
    internal class AnnotatePerformanceStats
    {
        internal AnnotatePerformanceStats(ICmdNotifier notifier, bool bEnabled)
        {
            mNotifier = notifier;
            mbEnabled = bEnabled;
        }

        internal void Init()
        {
            if (!mbEnabled)
                return;

            // Resetting before Enable keeps counts from an earlier run out of this report.
            StatTimer.Reset();
            StatTimer.Enable();
            mStartTime = StatTimer.GetTime();
        }

        internal void PrintStats(bool bIsDirectory)
        {
            // Without a notifier there is nowhere to print, so nothing is reported.
            if (!mbEnabled || mNotifier == null)
                return;

            mNotifier.NotifyMessage(string.Format(
                "Annotate total time: {0} ms", StatTimer.GetElapsedTime(mStartTime)));
            mNotifier.NotifyMessage(string.Format(
                "Revisions: {0}", StatTimer.GetAmount(StatTimer.KnownAmounts.NumRevisions)));
            mNotifier.NotifyMessage(string.Format(
                "Downloaded data: {0} bytes",
                StatTimer.GetAmount(StatTimer.KnownAmounts.DownloadedDataSize)));

            Print(StatTimer.KnownTimers.timerObtainAncestors);

            // Directory and file annotates time different steps, so only the timers of the
            // matching path are printed.
            if (bIsDirectory)
            {
                Print(StatTimer.KnownTimers.timerOriginalEntries);
                Print(StatTimer.KnownTimers.timerTerminalEntries);
            }
            else
            {
                Print(StatTimer.KnownTimers.timerGetObjectData);
                Print(StatTimer.KnownTimers.timerReadFile);
                Print(StatTimer.KnownTimers.timerMapping);
            }

            Print(StatTimer.KnownTimers.timerDifferences);
            Print(StatTimer.KnownTimers.timerNewEntries);

            StatTimer.Disable();
        }

        void Print(StatTimer.KnownTimers timer)
        {
            // The enum name serves as the label, for example "timerDifferences: 12 ms (3 hits)".
            mNotifier.NotifyMessage(string.Format("{0}: {1} ms ({2} hits)",
                timer, StatTimer.GetTimer(timer), StatTimer.GetHitCount(timer)));
        }

        readonly ICmdNotifier mNotifier;
        readonly bool mbEnabled;
        /// <summary>
        /// Set in Init from StatTimer.GetTime; PrintStats measures the elapsed time from it.
        /// </summary>
        int mStartTime;
    }
}
