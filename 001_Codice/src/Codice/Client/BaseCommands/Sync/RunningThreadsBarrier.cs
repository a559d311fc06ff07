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
