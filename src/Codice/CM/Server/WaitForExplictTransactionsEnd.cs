/*
 * Waits, polling every 50 ms, until the explicit transactions that were running when the wait
 * began have all finished, or until the timeout passes. The caller's delegate returns the current
 * transaction GUIDs. It is called once to take a snapshot and then again on every poll.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Codice.CM.Server
{
    internal static class WaitForExplictTransactionsEnd
    {
        internal static bool TryWait(TimeSpan timeout, Func<List<Guid>> getRunningExplicitTransactions)
        {
            var recordedRunningTransactions = getRunningExplicitTransactions();

            if (recordedRunningTransactions.Count == 0)
                return true;

            int startTime = Environment.TickCount;

            do
            {
                List<Guid> transactionsToWait = getRunningExplicitTransactions();

                // There aren't running explicit transactions anymore
                if (transactionsToWait.Count == 0)
                    return true;

                // The recorded running transactions (when the method call happened) have finished
                if (!ContainsTransactionsToWait(transactionsToWait, recordedRunningTransactions))
                    return true;

                Thread.Sleep(50);
            }
            // InfiniteTimeSpan waits with no limit. Otherwise the elapsed TickCount milliseconds
            // are compared after each sleep, so the last poll can fall slightly past the timeout.
            while (timeout == Timeout.InfiniteTimeSpan
                || (Environment.TickCount - startTime) <= timeout.TotalMilliseconds);

            return false;
        }

        static bool ContainsTransactionsToWait(List<Guid> runningTransactions, List<Guid> transactionsToWait)
        {
            // Returns true as soon as any GUID appears in both lists, which means a snapshot
            // transaction is still running. Order and duplicates do not matter.
            foreach(Guid guid in runningTransactions)
            {
                foreach(Guid guid2 in transactionsToWait)
                {
                    if(guid == guid2)
                        return true;
                }
            }

            return false;
        }
    }
}
