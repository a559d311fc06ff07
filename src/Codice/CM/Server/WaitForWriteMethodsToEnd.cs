/*
 * Polls the running method calls every 50 ms until none of them is a write according to
 * WriteMethod.Is, or until the timeout passes. A null or empty list counts as no writes. There is
 * no snapshot, so a write that starts during the wait keeps the wait going.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PlasticPipe.Server;

namespace Codice.CM.Server
{
    internal static class WaitForWriteMethodsToEnd
    {
        internal static bool TryWait(
            TimeSpan timeout,
            Func<List<PlasticMethodCall>> getRunningActiveCalls)
        {
            int startTime = Environment.TickCount;

            do
            {
                List<PlasticMethodCall> activeCalls = getRunningActiveCalls();
                if (activeCalls == null)
                    return true;

                if (activeCalls.Count == 0)
                    return true;

                if (!ContainsWriteMethods(activeCalls))
                    return true;

                Thread.Sleep(50);
            }
            // InfiniteTimeSpan never times out. A false result means writes were still running
            // when time ran out.
            while (timeout == Timeout.InfiniteTimeSpan
                || (Environment.TickCount - startTime) <= timeout.TotalMilliseconds);

            return false;
        }

        static bool ContainsWriteMethods(List<PlasticMethodCall> calls)
        {
            foreach (PlasticMethodCall call in calls)
            {
                if (WriteMethod.Is(call.Name))
                    return true;
            }
            return false;
        }
    }
}
