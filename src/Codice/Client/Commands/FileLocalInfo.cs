/*
 * Records a local file's UTC timestamp, size and hash as values set once by the constructor and
 * exposed read-only. After construction, the nested Testing class is the only code that rewrites
 * them.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class FileLocalInfo
    {
        public DateTime UtcTimestamp
        {
            get { return mUtcTimestamp; }
        }

        public long Size { get { return mSize; } }
        public HashInfo Hash { get { return mHash; } }

        public FileLocalInfo(DateTime utcTimestamp, long size, HashInfo hash)
        {
            mUtcTimestamp = utcTimestamp;
            mSize = size;
            mHash = hash;
        }

        /// <summary>
        /// The -1 initializer is always overwritten, because the only constructor assigns mSize.
        /// </summary>
        long mSize = -1;
        DateTime mUtcTimestamp;
        HashInfo mHash;

        /// <summary>
        /// Writes the private fields directly, with no validation, so tests can alter an existing
        /// instance in place.
        /// </summary>
        public static class Testing
        {
            public static void UpdateTimestamp(
                FileLocalInfo localInfo, DateTime timestamp)
            {
                localInfo.mUtcTimestamp = timestamp;
            }

            public static void UpdateSize(
                FileLocalInfo localInfo, long size)
            {
                localInfo.mSize = size;
            }

            public static void UpdateHash(
                FileLocalInfo localInfo, HashInfo hash)
            {
                localInfo.mHash = hash;
            }
        }
    }
}
