/*
 * Keeps a 64-bit progress counter that threads update and read atomically through Interlocked, so
 * a read never sees a half-written value.
 */
using System.Threading;

namespace Codice.CM.Data.Replication
{
    public class ReplicatorProgress
    {
        public void Increment()
        {
            Interlocked.Increment(ref mProgress);
        }

        public void Reset()
        {
            Set(0);
        }

        public void Set(long value)
        {
            Interlocked.Exchange(ref mProgress, value);
        }

        public long GetValue()
        {
            return Interlocked.Read(ref mProgress);
        }

        long mProgress;
    }
}
