/*
 * Maps each server and repository pair to its DownloadQueue, and separately records the pairs
 * whose queue failed to build, together with that error. One lock guards both dictionaries. A
 * lookup of a failed pair throws the stored error instead of returning. Additions are first-wins:
 * a second queue or error for the same pair is rejected with false.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    /// <summary>
    /// The download queues of a FileDownloader, one per server and repository pair. A pair whose
    /// queue could not be built is remembered with its error, which is thrown again on lookup.
    /// </summary>
    public class DownloadQueuesCache
    {
        public bool TryGetQueue(string server, RepId repId, out DownloadQueue queue)
        {
            QueueKey key = new QueueKey(server, repId);

            lock (mLock)
            {
                Exception buildError;
                // A recorded failure takes precedence over any queue stored under the same key.
                if (mNotAvailable.TryGetValue(key, out buildError))
                    throw buildError;

                return mQueues.TryGetValue(key, out queue);
            }
        }

        public bool TryAddQueue(string server, RepId repId, DownloadQueue queue)
        {
            QueueKey key = new QueueKey(server, repId);

            lock (mLock)
            {
                // The first queue stored wins, and a false result tells the caller its own queue
                // was not kept.
                if (mQueues.ContainsKey(key))
                    return false;

                mQueues.Add(key, queue);
                return true;
            }
        }

        public bool TryAddNotAvailableQueue(string server, RepId repId, Exception buildError)
        {
            QueueKey key = new QueueKey(server, repId);

            lock (mLock)
            {
                if (mNotAvailable.ContainsKey(key))
                    return false;

                mNotAvailable.Add(key, buildError);
                return true;
            }
        }

        public List<DownloadQueue> GetAvailableQueuesCopy()
        {
            lock (mLock)
            {
                // A copy is returned so callers can iterate without holding the lock.
                return new List<DownloadQueue>(mQueues.Values);
            }
        }

        struct QueueKey : IEquatable<QueueKey>
        {
            internal QueueKey(string server, RepId repId)
            {
                mServer = server;
                mRepId = repId;
            }

            public bool Equals(QueueKey other)
            {
                // Server names compare ignoring case, so "SRV" and "srv" with the same RepId share
                // one queue.
                return string.Equals(mServer, other.mServer, StringComparison.OrdinalIgnoreCase)
                    && mRepId.Equals(other.mRepId);
            }

            public override bool Equals(object obj)
            {
                return obj is QueueKey && Equals((QueueKey)obj);
            }

            public override int GetHashCode()
            {
                // The hash uses the same case-insensitive comparer, so keys that are equal always
                // hash alike. A null server is hashed as empty.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(mServer ?? string.Empty)
                    ^ mRepId.GetHashCode();
            }

            readonly string mServer;
            readonly RepId mRepId;
        }

        readonly object mLock = new object();
        readonly Dictionary<QueueKey, DownloadQueue> mQueues =
            new Dictionary<QueueKey, DownloadQueue>();
        readonly Dictionary<QueueKey, Exception> mNotAvailable =
            new Dictionary<QueueKey, Exception>();
    }
}
