using System;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Keeps the first exception reported by any of several worker threads.
    /// </summary>
    public class ThreadSafeException
    {
        public void SetFirstException(Exception ex)
        {
            lock (mLock)
            {
                if (mException == null)
                    mException = ex;
            }
        }

        public Exception GetException()
        {
            lock (mLock)
            {
                return mException;
            }
        }

        Exception mException;
        readonly object mLock = new object();
    }
}
