using System.Threading;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Lets a thread wait until a known number of worker threads have finished.
    /// </summary>
    public class RunningThreadsBarrier
    {
        public RunningThreadsBarrier(int numThreads)
        {
            mPendingThreads = new CountdownEvent(numThreads);
        }

        /// <summary>
        /// Starts a new round: the barrier waits again for as many threads as it was built for.
        /// </summary>
        public void Reset()
        {
            mPendingThreads.Reset();
        }

        public void AddFinishedThread()
        {
            mPendingThreads.Signal();
        }

        public void WaitForThreadsFinish()
        {
            mPendingThreads.Wait();
        }

        readonly CountdownEvent mPendingThreads;
    }
}
