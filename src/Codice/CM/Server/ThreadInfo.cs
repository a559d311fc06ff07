/*
 * Returns the managed thread id of whichever thread calls it.
 */
using System.Threading;

namespace Codice.CM.Server
{
    public class ThreadInfo
    {
        public static int GetCurrentThreadId()
        {
            return Thread.CurrentThread.ManagedThreadId;
        }
    }
}
