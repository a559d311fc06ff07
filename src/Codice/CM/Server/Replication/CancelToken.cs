/*
 * A thread-safe, one-way cancellation flag. Once Cancel has been called, IsCanceled returns true
 * for every later caller, and the flag is never reset.
 */
namespace Codice.CM.Server.Replication
{
    public class CancelToken
    {
        internal bool IsCanceled()
        {
            lock (mSyncLock)
            {
                return mbIsCancelled;
            }
        }

        internal void Cancel()
        {
            lock (mSyncLock)
            {
                mbIsCancelled = true;
            }
        }

        bool mbIsCancelled = false;
        object mSyncLock = new object();
    }
}
