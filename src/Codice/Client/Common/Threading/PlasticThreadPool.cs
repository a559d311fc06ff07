using System.Threading;

namespace Codice.Client.Common.Threading
{
    /// <summary>
    /// Runs background work on the process thread pool.
    /// </summary>
    public static class PlasticThreadPool
    {
        public static void Run(WaitCallback callback, object state)
        {
            ThreadPool.QueueUserWorkItem(callback, state);
        }
    }
}
