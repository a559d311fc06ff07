/*
 * Blocks until at most one instance is reported running, checking every WAIT_MILLISECONDS through
 * the caller's IGetRunningInstances. The synchronous form also gives up on a timeout or on
 * cancellation. The async form has no timeout and stops only on cancellation. Both return true
 * once the count is one or less, zero included.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Codice.CM.Server
{
    public static class WaitForSingleRunningInstance
    {
        public interface IGetRunningInstances
        {
            int Get();
        }

        internal static bool TryWait(
            TimeSpan timeout,
            IGetRunningInstances getRunningInstances,
            CancellationToken cancellationToken)
        {
            int startTime = Environment.TickCount;

            while (getRunningInstances.Get() > 1)
            {
                if (timeout != Timeout.InfiniteTimeSpan
                    && (Environment.TickCount - startTime) > timeout.TotalMilliseconds)
                    return false;

                if (cancellationToken.IsCancellationRequested)
                    return false;

                // Waiting on the token's handle instead of sleeping lets a cancellation end the
                // pause early. The next pass then returns false.
                cancellationToken.WaitHandle.WaitOne(WAIT_MILLISECONDS);
            }

            return true;
        }

        internal static async Task<bool> TryWaitAsync(
            IGetRunningInstances getRunningInstances,
            CancellationToken cancellationToken)
        {
            while (getRunningInstances.Get() > 1)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                try
                {
                    // A cancellation during the delay throws, and the catch turns it into false.
                    await Task.Delay(WAIT_MILLISECONDS, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }

            return true;
        }

        const int WAIT_MILLISECONDS = 50;
    }
}
