/*
 * Wraps a SemaphoreSlim that lets at most limit holders in at once, and logs any wait of 100 ms or
 * more with the waiter's and the throttle's names. Each completed WaitAsync must be matched by
 * exactly one Release. The raw semaphore is also exposed through Semaphore for code that takes and
 * releases it directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    public sealed class DevOpsThrottle
    {
        private static readonly ILog mLog = LogManager.GetLogger("Throttle");

        private readonly string mName;

        private readonly SemaphoreSlim mSemaphoreSlim;

        internal SemaphoreSlim Semaphore
        {
            get => mSemaphoreSlim;
        }

        internal DevOpsThrottle(string name, int limit)
        {
            mSemaphoreSlim = new SemaphoreSlim(limit);

            mName = name;
        }

        internal async Task WaitAsync(string waiterName)
        {
            await WaitAsync(waiterName, CancellationToken.None);
        }

        internal async Task WaitAsync(string waiterName, CancellationToken ct)
        {
            int ini = Environment.TickCount;

            // If ct is cancelled, the exception propagates and no slot is taken, so the caller
            // must not call Release.
            await mSemaphoreSlim.WaitAsync(ct);

            // Environment.TickCount counts milliseconds, and the int subtraction still gives the
            // right span when the counter wraps, as long as the wait is shorter than about 24.8
            // days.
            int waitedTime = Environment.TickCount - ini;

            if (waitedTime < 100)
                return;

            mLog.InfoFormat(
                $"The method {waiterName} waited {waitedTime} ms for the [{mName}] throttle.");
        }

        public void Release()
        {
            mSemaphoreSlim.Release();
        }

        internal void DisposeThrottle()
        {
            mSemaphoreSlim.Dispose();
        }
    }
}
