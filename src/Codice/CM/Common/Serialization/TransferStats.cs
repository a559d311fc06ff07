/*
 * Keeps process-wide totals of bytes sent and received and formats them as readable text. Any
 * thread can add to the totals under one shared lock. Both getters copy the two counters inside
 * that same lock, so a caller never sees one counter updated without the other.
 */
namespace Codice.CM.Common.Serialization
{
    public static class TransferStats
    {
        public static void AddSent(long bytes)
        {
            lock (mLock)
            {
                mSentBytes += bytes;
            }
        }

        public static void AddReceived(long bytes)
        {
            lock (mLock)
            {
                mReceivedBytes += bytes;
            }
        }

        public static string GetStats()
        {
            long sent, received;

            lock (mLock)
            {
                sent = mSentBytes;
                received = mReceivedBytes;
            }
            return "Sent " + GetDesc(sent) + ". " +
                   "Received " + GetDesc(received);
        }

        public static void GetStats(out long sent, out long received)
        {
            lock (mLock)
            {
                sent = mSentBytes;
                received = mReceivedBytes;
            }
        }

        /// <summary>
        /// Picks the first unit the value falls under, dividing by 1024 per step in float with two
        /// decimals: 1536 gives 1.50 Kb and 3221225472 gives 3.00 Gb.
        /// </summary>
        public static string GetDesc(long bytes)
        {
            if (bytes < 1024)
            {
                return string.Format("{0} bytes", bytes);
            }

            float fBytes = bytes;

            if (bytes < (1024 * 1024))
            {
                return string.Format("{0:f2} Kb", fBytes / 1024);
            }

            if (bytes < (1024 * 1024 * 1024))
            {
                return string.Format("{0:f2} Mb", fBytes / 1024 / 1024);
            }

            return string.Format("{0:f2} Gb", fBytes / 1024 / 1024 / 1024);
        }

        static long mSentBytes = 0;
        static long mReceivedBytes = 0;
        static object mLock = new object();
    }
}
