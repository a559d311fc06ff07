/*
 * Tracks cached segment files by server, repository, revision and segment, keeping each one's
 * last-use time and size, a running total of bytes and the newest use time seen. Updates are
 * lock-free through ConcurrentDictionary and Interlocked, and every replacement removes an entry,
 * rechecks its time and re-adds it if it was used in the meantime, so the newest use wins. Free
 * evicts oldest-first entries and returns them, and CombineContent merges an LRU built from disk.
 * The byte total is adjusted by each entry's size on every successful add or remove, so it follows
 * the dictionary's contents.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

using System;
using System.Linq;
using System.Threading;

namespace Codice.CM.PlasticCacheServer
{
    public class ProxyLeastRecentlyUsed
    {
        public DateTime LastUtcUse { get { return new DateTime(Interlocked.Read(ref mLastUtcUseTicks), DateTimeKind.Utc); } }

        /// <summary>
        /// Same size just moves the time forward. A different size replaces the entry unless the
        /// stored one is newer; if it was refreshed between the check and the removal it is put
        /// back. Example: stored size 100 at tick 5, Use at tick 7 with size 120 removes it (total
        /// -100) and adds a new entry (total +120). If another thread adds the key first, GetOrAdd
        /// returns its entry, which only gets its time bumped and no size is added.
        /// </summary>
        public void Use(string server, RepId repId, long revId, long segment, DateTime utcNow, long sizeInBytes)
        {
            Key key = new Key(server, repId, revId, segment);
            long utcUseTicks = utcNow.Ticks;
            UpdateLastUtcUseTicksIfNewer(ref mLastUtcUseTicks, utcUseTicks);
            if (mData.TryGetValue(key, out Entry entry))
            {
                if (entry.SizeInBytes == sizeInBytes)
                {
                    entry.Update(utcUseTicks);
                    return;
                }

                // entry has older size than current => remove if it is older than utcUseTicks and
                // continue to add again (with new size) if not used in the meantime
                if (entry.LastUtcUseTicks > utcUseTicks)
                {
                    return;
                }

                if (mData.TryRemove(key, out entry))
                {
                    if (entry.LastUtcUseTicks >= utcUseTicks)
                    {
                        mData.TryAdd(entry.Key, entry);
                        return;
                    }

                    Interlocked.Add(ref mDataTotalBytes, -entry.SizeInBytes);
                }
            }

            Entry newEntry = new Entry(key, utcUseTicks, sizeInBytes);
            entry = mData.GetOrAdd(key, newEntry);
            if (entry != newEntry)
            {
                entry.Update(utcUseTicks);
                return;
            }

            Interlocked.Add(ref mDataTotalBytes, entry.SizeInBytes);
        }

        public bool Contains(
            string server,
            RepId repId,
            long revId,
            long segment)
        {
            var key = new Key(server, repId, revId, segment);
            return mData.ContainsKey(key);
        }

        /// <summary>
        /// Snapshots entries oldest first and removes them until at least sizeInBytes are freed, so
        /// it can overshoot: asking for 150 from entries of 100 and 100 frees 200. An entry whose
        /// time changed since the snapshot was used meanwhile and is re-added instead. Only the
        /// index changes; the returned entries tell the caller what to delete. Zero or negative
        /// sizes free nothing.
        /// </summary>
        public List<Entry> Free(long sizeInBytes)
        {
            if (sizeInBytes <= 0)
            {
                return new List<Entry>(0);
            }

            List<Entry> entriesLru = mData.Values.OrderBy(e => e.LastUtcUseTicks).ToList();

            long utcNow = DateTime.UtcNow.Ticks;
            long freed = 0;
            List<Entry> freedEntries = new List<Entry>();
            foreach (Entry e in entriesLru)
            {
                if (!mData.TryRemove(e.Key, out Entry entry))
                {
                    continue;
                }

                if (entry.LastUtcUseTicks != e.LastUtcUseTicks)
                {
                    mData.TryAdd(entry.Key, entry);
                    continue;
                }

                freedEntries.Add(e);

                freed += e.SizeInBytes;
                if (freed >= sizeInBytes)
                {
                    break;
                }
            }

            if (freedEntries.Count == 0)
                return freedEntries;

            // The newest-use time is advanced to the eviction time only when something was
            // actually freed.
            UpdateLastUtcUseTicksIfNewer(ref mLastUtcUseTicks, utcNow);
            Interlocked.Add(ref mDataTotalBytes, -freed);

            return freedEntries;
        }

        /// <summary>
        /// Merges an LRU read from disk. Entries used before baseDate and absent from the disk
        /// content are dropped, unless refreshed past baseDate in the meantime. Then each disk
        /// entry is skipped if the in-memory one is as new, bumps the time if the size matches,
        /// replaces it if the size differs, or is added if absent. Size changes collect in
        /// diskUsedSizeInBytes and are applied to the total once. Returns whether any entry
        /// changed; added disk entries are shared objects, not copies.
        /// </summary>
        public bool CombineContent(ProxyLeastRecentlyUsed diskLruContent, DateTime baseDate)
        {
            UpdateLastUtcUseTicksIfNewer(ref mLastUtcUseTicks, diskLruContent.LastUtcUse.Ticks);

            long diskUsedSizeInBytes = 0;
            bool hasEntryChanges = false;

            long baseDateTicks = baseDate.Ticks;

            // Dumping data Lru only removes files older than lastcleanup date
            // cache dumping can be run on background, hence, there is no guarantee
            // that the most recent files are in disk.
            IEnumerable<Entry> originalDataLruOldEntries =
                mData.Values.Where(e => e.LastUtcUseTicks < baseDateTicks).ToList();

            foreach (Entry entry in originalDataLruOldEntries)
            {
                if (!diskLruContent.mData.ContainsKey(entry.Key) &&
                    mData.TryRemove(entry.Key, out Entry e))
                {
                    if (e.LastUtcUseTicks > baseDateTicks)
                    {
                        mData.TryAdd(e.Key, e);
                    }
                    else
                    {
                        hasEntryChanges = true;
                        diskUsedSizeInBytes -= e.SizeInBytes;
                    }
                }
            }

            foreach (Entry entry in diskLruContent.mData.Values)
            {
                if (mData.TryGetValue(entry.Key, out Entry currentEntry))
                {
                    if (currentEntry.LastUtcUseTicks >= entry.LastUtcUseTicks)
                    {
                        continue;
                    }

                    if (currentEntry.SizeInBytes == entry.SizeInBytes)
                    {
                        currentEntry.Update(entry.LastUtcUseTicks);
                        hasEntryChanges = true;
                        continue;
                    }

                    if (!mData.TryRemove(entry.Key, out currentEntry))
                    {
                        continue;
                    }

                    if (currentEntry.LastUtcUseTicks >= entry.LastUtcUseTicks)
                    {
                        mData.TryAdd(currentEntry.Key, currentEntry);
                        continue;
                    }

                    diskUsedSizeInBytes -= currentEntry.SizeInBytes;
                }

                currentEntry = mData.GetOrAdd(entry.Key, entry);
                if (currentEntry == entry)
                {
                    hasEntryChanges = true;
                    diskUsedSizeInBytes += entry.SizeInBytes;
                }
            }

            if (diskUsedSizeInBytes != 0)
                Interlocked.Add(ref mDataTotalBytes, diskUsedSizeInBytes);

            return hasEntryChanges;
        }

        internal void Remove(string server, RepId repId, long revId, long segment)
        {
            if (!mData.TryRemove(
                    new Key(server, repId, revId, segment), out Entry entry))
            {
                return;
            }

            Interlocked.Add(ref mDataTotalBytes, -entry.SizeInBytes);
        }

        internal void RemoveRevEntries(string server, RepId repId, HashSet<long> revIds)
        {
            // Scans every key, so the cost grows with the whole cache, not with the number of
            // revisions given.
            IEnumerable<Key> keysToDelete = mData.Keys.Where(
                     k => k.RepId.Equals(repId)
                         && revIds.Contains(k.RevId)
                         && k.Server.Equals(server)).ToList();

            if (keysToDelete.Count() == 0)
                return;

            long deletedBytes = 0;
            foreach (Key key in keysToDelete)
            {
                if (mData.TryRemove(key, out Entry entry))
                    deletedBytes += entry.SizeInBytes;
            }

            if (deletedBytes == 0)
                return;

            Interlocked.Add(ref mDataTotalBytes, -deletedBytes);
        }

        public List<Entry> GetEntries()
        {
            // Only these two readers take this lock; the mutating methods rely on
            // ConcurrentDictionary and Interlocked instead.
            lock (mData)
            {
                return mData.Values.OrderBy(e => e.LastUtcUseTicks).ToList();
            }
        }

        public long GetTotalSizeInBytes()
        {
            lock (mData)
            {
                return mDataTotalBytes;
            }
        }

        /// <summary>
        /// Compare-and-swap loop that only ever raises the stored value. Example: stored 10, new
        /// 12, while another thread writes 15; the exchange returns 15, the loop sees 12 is not
        /// above 15 and exits, leaving 15.
        /// </summary>
        static void UpdateLastUtcUseTicksIfNewer(ref long lastUtcTicks, long newLastUtcUseTicks)
        {
            long oldLastUtcTicks = Interlocked.Read(ref lastUtcTicks);
            while (newLastUtcUseTicks > oldLastUtcTicks)
            {
                long currentLastUtcTicks;
                currentLastUtcTicks = Interlocked.CompareExchange(
                     ref lastUtcTicks,
                     newLastUtcUseTicks,
                     oldLastUtcTicks);

                if (currentLastUtcTicks == oldLastUtcTicks)
                    break;

                oldLastUtcTicks = currentLastUtcTicks;
            }
        }

        readonly ConcurrentDictionary<Key, Entry> mData =
            new ConcurrentDictionary<Key, Entry>(new KeyEqualityComparer());

        long mDataTotalBytes;
        /// <summary>
        /// Starts at the minimum so the first recorded use always becomes the newest.
        /// </summary>
        long mLastUtcUseTicks = DateTime.MinValue.Ticks;

        /// <summary>
        /// Key and size never change; only the last-use time moves, and only forward, so a size
        /// change needs a new Entry. Use and CombineContent compare entries by reference to tell
        /// whether their own instance won GetOrAdd.
        /// </summary>
        public class Entry
        {
            public string Server { get { return Key.Server; } }
            public RepId RepId { get { return Key.RepId; } }
            public long RevId { get { return Key.RevId; } }
            public long Segment { get { return Key.Segment; } }

            internal long LastUtcUseTicks
            {
                get { return Interlocked.Read(ref mLastUtcUseTicks); }
            }

            internal Entry(Key key, long lastUtcUsedTicks, long sizeInbytes)
            {
                Key = key;
                mLastUtcUseTicks = lastUtcUsedTicks;
                SizeInBytes = sizeInbytes;
            }

            internal void Update(long lastUtcUsedTicks)
            {
                UpdateLastUtcUseTicksIfNewer(ref mLastUtcUseTicks, lastUtcUsedTicks);
            }

            internal readonly Key Key;
            internal readonly long SizeInBytes;

            long mLastUtcUseTicks;
        }

        internal readonly struct Key
        {
            public readonly string Server;
            public readonly RepId RepId;
            public readonly long RevId;
            public readonly long Segment;

            internal Key(string server, RepId repId, long revId, long segment)
            {
                Server = server;
                RepId = repId;
                RevId = revId;
                Segment = segment;
            }
        }

        /// <summary>
        /// Keys are equal when revision, segment, repository and server all match, the server by
        /// string.Equals.
        /// </summary>
        class KeyEqualityComparer : IEqualityComparer<Key>
        {
            bool IEqualityComparer<Key>.Equals(Key x, Key y)
            {
                if (x.RevId != y.RevId)
                {
                    return false;
                }

                if (x.Segment != y.Segment)
                {
                    return false;
                }

                if (!x.RepId.Equals(y.RepId))
                {
                    return false;
                }

                return x.Server.Equals(y.Server);
            }

            int IEqualityComparer<Key>.GetHashCode(Key obj)
            {
                // Each step multiplies the running hash by 33 (shift by 5 plus itself) and XORs in
                // the next field's hash.
                int hash = obj.RevId.GetHashCode();
                hash = ((hash << 5) + hash) ^ obj.Segment.GetHashCode();
                hash = ((hash << 5) + hash) ^ obj.RepId.GetHashCode();
                return ((hash << 5) + hash) ^ obj.Server.GetHashCode();
            }
        }
    }
}
