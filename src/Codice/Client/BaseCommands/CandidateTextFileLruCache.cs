using System.Collections.Generic;
using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Size-bounded LRU cache of text files. Next points toward older entries, so the LRU entry is
    /// the tail and has no Next.
    /// </summary>
    public class CandidateTextFileLruCache
    {
        public CandidateTextFileLruCache(int maxAllowedItemSize, int maxTotalCachedSize)
        {
            // A single item must always fit within the total, or an insert could never succeed.
            if (maxAllowedItemSize > maxTotalCachedSize)
            {
                throw new System.NotSupportedException(string.Format(
                    "The total size {0} cannot be smaller that the biggest allowed item size {1}",
                    maxTotalCachedSize,
                    maxAllowedItemSize));
            }

            mMaxAllowedItemSize = maxAllowedItemSize;
            mMaxTotalCachedSize = maxTotalCachedSize;
        }

        public bool TryGetTextFile(string path, out IFileDiffComparable file)
        {
            if (!mIndex.TryGetValue(path, out CacheEntry entry))
            {
                file = null;
                return false;
            }

            MoveToLastUsed(entry);

            file = entry.File;
            return true;
        }

        public void SetTextFile(string path, IFileDiffComparable file)
        {
            // Files bigger than mMaxAllowedItemSize are silently not cached.
            if (file.Size > mMaxAllowedItemSize)
            {
                return;
            }

            //it'll be added so we can increment now
            mCurrentCachedSize += file.Size;

            CacheEntry entry;

            if (mIndex.TryGetValue(path, out entry))
            {
                //it's an update, we have to restore the value added
                //NOTE that it won't necessarily be the same file so that value is mandatory
                mCurrentCachedSize -= entry.File.Size;

                entry.File = file;
                MoveToLastUsed(entry);

                // An update may replace a small file with a larger one, so the total can go over
                // the limit here too.
                if (mCurrentCachedSize <= mMaxTotalCachedSize)
                {
                    return;
                }

                ReduceCacheSize();
                return;
            }

            if (mCurrentCachedSize <= mMaxTotalCachedSize)
            {
                //there's room for the new file without removing the least recently used
                entry = new CacheEntry();
            }
            else
            {
                //this entry will be removed but instead of creating a new
                //one we recycle it to save resources
                entry = mLeastRecentlyUsed;
                // The entry must be captured before ReduceCacheSize moves mLeastRecentlyUsed away
                // from it.
                ReduceCacheSize();
                //clean up some leftovers
                //any other property with no value was already resetted
                entry.Previous = null;
                entry.Next = null;
            }

            entry.Path = path;
            entry.File = file;

            mIndex.Add(path, entry);
            MoveToLastUsed(entry);

            // The LRU pointer is set only when the cache was empty before this insert, or was
            // emptied by eviction.
            if (mLeastRecentlyUsed != null)
            {
                return;
            }

            mLeastRecentlyUsed = mLastUsed;
        }

        void ReduceCacheSize()
        {
            // Eviction stops once the total fits or the list is empty.
            while (mCurrentCachedSize > mMaxTotalCachedSize)
            {
                mCurrentCachedSize -= mLeastRecentlyUsed.File.Size;
                mIndex.Remove(mLeastRecentlyUsed.Path);
                mLeastRecentlyUsed = mLeastRecentlyUsed.Previous;
                if (mLeastRecentlyUsed == null)
                {
                    mLastUsed = null;
                    break;
                }
                mLeastRecentlyUsed.Next = null; //the LRU is always the first, so it has no next
                //the entry that's no longer used will be reused later to avoid
                //always having to create a new one
            }
        }

        void MoveToLastUsed(CacheEntry entry)
        {
            if (entry == mLastUsed)
            {
                return;
            }

            // Unlinks entry from its neighbours before putting it at the head. This also works for
            // a new entry with no links.
            var next = entry.Next;
            var previous = entry.Previous;

            if (next != null)
            {
                next.Previous = entry.Previous;
            }

            if (previous != null)
            {
                previous.Next = entry.Next;
            }

            //it's not in use anymore so its previous will be empty
            entry.Previous = null;
            //and since it'll be the last used, no next
            entry.Next = mLastUsed;

            if (mLastUsed != null)
            {
                mLastUsed.Previous = entry;
            }

            mLastUsed = entry;

            // If the LRU entry was moved to the head, the LRU becomes its more recent neighbour.
            if (mLeastRecentlyUsed != entry)
            {
                return;
            }

            mLeastRecentlyUsed = previous;
        }

        class CacheEntry
        {
            internal CacheEntry Previous;
            internal CacheEntry Next;

            internal IFileDiffComparable File;
            internal string Path;
        }

        int mMaxAllowedItemSize;
        int mMaxTotalCachedSize;
        int mCurrentCachedSize;
        CacheEntry mLeastRecentlyUsed;
        CacheEntry mLastUsed;

        Dictionary<string, CacheEntry> mIndex = new Dictionary<string, CacheEntry>();
    }
}
