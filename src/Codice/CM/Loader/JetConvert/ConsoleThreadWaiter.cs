/*
 * Runs an operation on a background thread while the calling thread waits on it in 200 ms slices,
 * calling the tick action after each slice the thread survives, then runs the after action. Any
 * exception from the operation is stored in Exception instead of being thrown, so callers must
 * check it once Execute returns.
 */
using System;
using System.Threading;

namespace Codice.CM.Loader.JetConvert
{
    internal class ConsoleThreadWaiter
    {
        internal Exception Exception { get { return mException; } }

        internal void Execute(
            Action threadOperationDelegate,
            Action afterOperationDelegate,
            Action tickDelegate)
        {
            Thread currentThread = new Thread(() => ThreadWork(threadOperationDelegate));
            currentThread.IsBackground = true;
            currentThread.Start();

            while (currentThread.IsAlive)
            {
                // Join returns true as soon as the thread ends, so no tick runs after completion.
                if (currentThread.Join(200))
                    break;

                tickDelegate();
            }

            afterOperationDelegate();
        }

        void ThreadWork(Action threadOperationDelegate)
        {
            try
            {
                threadOperationDelegate();
            }
            catch (System.Exception e)
            {
                mException = e;
            }
        }

        System.Exception mException;
    }
}
