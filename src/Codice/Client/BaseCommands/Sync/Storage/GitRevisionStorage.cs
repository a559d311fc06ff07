/*
 * Keeps a two-way mapping between numeric revision ids and 20-byte SHA values on disk, alongside a
 * generic paged key-value store that persists entries as append-only page files.
 * GitRevisionStorage decodes and encodes hex strings with ShaConverter, queries an id-to-SHA store
 * and a SHA-to-id store, and remembers misses in memory so repeated lookups of absent keys skip
 * the stores. KeyValueStorage holds loaded and newly set entries in one dictionary and loads a
 * page file on the first miss for a key in that page. It buffers writes in memory until
 * FlushCaches appends them to the page files.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class GitRevisionStorage
    {
        /// <summary>
        /// Answers the SHA for a revision id, or ForeignRevision.NO_REVISION when none is stored. A
        /// miss is recorded in mMissingRevsIds, so asking again for the same id returns at once
        /// until SaveRevisionMapping or FlushCaches drops that record. The id is cast to int for
        /// the store key.
        /// </summary>
        internal string GetForeignRevision(long id)
        {
            if (mMissingRevsIds.ContainsKey(id))
                return ForeignRevision.NO_REVISION;

            byte[] retSha;
            if (!mIdShaStorage.Get((int)id, out retSha))
            {
                mMissingRevsIds.Add(id, null);
                return ForeignRevision.NO_REVISION;
            }

            return ShaConverter.GetSha(retSha);
        }

        /// <summary>
        /// Returns the revision id stored for a SHA, or -1 when none exists, remembering misses in
        /// mMissingShas. The hex string is decoded into the shared mConversionBuffer rather than a
        /// new array, and that buffer is overwritten on every call.
        /// </summary>
        internal long GetRevisionId(string sha)
        {
            if (mMissingShas.ContainsKey(sha))
                return -1;

            ShaConverter.GetBytes(sha, mConversionBuffer);

            int retId;
            if (!mShaIdStorage.Get(mConversionBuffer, out retId))
            {
                mMissingShas.Add(sha, null);
                return -1;
            }

            return retId;
        }

        /// <summary>
        /// Reports true once the id-to-SHA store caches more than MAX_LOADED_MAPPINGS entries, the
        /// point at which FlushCaches is expected. Only that store's count is checked, and a null
        /// store always gives false.
        /// </summary>
        internal bool NeedToFlushCaches()
        {
            if (mIdShaStorage == null)
                return false;

            return mIdShaStorage.CacheCount > MAX_LOADED_MAPPINGS;
        }

        private GitRevisionStorage(
            BytesIdStorage shaIdStorage,
            IntBytesStorage idShaStorage)
        {
            mShaIdStorage = shaIdStorage;
            mIdShaStorage = idShaStorage;
        }

        /// <summary>
        /// Creates the two stores in the sha-index and id-index subfolders of storagePath, each
        /// spread over CACHED_PAGES page files.
        /// </summary>
        public static GitRevisionStorage Build(string storagePath)
        {
            BytesIdStorage shaIdStorage = new BytesIdStorage(
                Path.Combine(storagePath, SHA_INDEX), CACHED_PAGES);

            IntBytesStorage idShaStorage = new IntBytesStorage(
                Path.Combine(storagePath, ID_INDEX), CACHED_PAGES);

            return new GitRevisionStorage(shaIdStorage, idShaStorage);
        }

        /// <summary>
        /// Writes pending mappings in both stores, then forgets every remembered miss so later
        /// lookups go back to the stores.
        /// </summary>
        public void FlushCaches()
        {
            mShaIdStorage.FlushCaches();
            mIdShaStorage.FlushCaches();

            mMissingRevsIds.Clear();
            mMissingShas.Clear();
        }

        /// <summary>
        /// Removes the miss records for this id and SHA first; otherwise later lookups would keep
        /// answering NO_REVISION or -1 for a mapping that now exists.
        /// </summary>
        public void SaveRevisionMapping(long revId, string sha)
        {
            mMissingRevsIds.Remove(revId);
            mMissingShas.Remove(sha);

            var shaBytes = ShaConverter.GetBytes(sha);

            mIdShaStorage.Set((int)revId, shaBytes);

            // The id-to-SHA entry above is always overwritten, but the SHA-to-id entry is written
            // only when the SHA is absent, so the first id saved for a SHA stays the one
            // GetRevisionId returns. Contains may load the SHA's page from disk to decide.
            if (mShaIdStorage.Contains(shaBytes))
                return;

            mShaIdStorage.Set(shaBytes, (int)revId);
        }

        const string ID_INDEX = "id-index";
        const string SHA_INDEX = "sha-index";

        const int CACHED_PAGES = 5000;

        // After storing about 2000000 relations repository clone gets too slow
        // From that moment flush all caches and start storing relations in a "fresh" system.
        const int MAX_LOADED_MAPPINGS = 2000000;

        BytesIdStorage mShaIdStorage;
        IntBytesStorage mIdShaStorage;

        /// <summary>
        /// Holds the decoded 20-byte form of a SHA during GetRevisionId.
        /// </summary>
        byte[] mConversionBuffer = new byte[ShaConverter.RAW_SIZE];

        /// <summary>
        /// Keys known to be absent from the stores; the values are always null, so these
        /// dictionaries act as sets.
        /// </summary>
        Dictionary<long, object> mMissingRevsIds = new Dictionary<long, object>();
        Dictionary<string, object> mMissingShas = new Dictionary<string, object>();
    }

    /// <summary>
    /// Dictionary cache over a folder of page files, where each key belongs to page
    /// GetPageNumber(key), stored in a file named by that number.
    /// </summary>
    internal class KeyValueStorage<TKey, TValue>
    {
        /// <summary>
        /// Counts loaded entries and queued writes together, since both live in mCache.
        /// </summary>
        internal int CacheCount { get { return mCache.Count; } }

        /// <summary>
        /// Creates the folder when it does not exist. The cache uses the comparer from the
        /// operations when one is given; otherwise it uses default equality, which for array keys
        /// compares references.
        /// </summary>
        internal KeyValueStorage(
            string folder,
            ITypeOperations operations,
            int numberOfPages)
        {
            mNumberOfPages = numberOfPages;
            mPersistentFolder = folder;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            mOperations = operations;

            var comparer = mOperations.GetComparer();
            if (comparer != null)
                mCache = new Dictionary<TKey, TValue>(comparer);
            else
                mCache = new Dictionary<TKey, TValue>();
        }

        /// <summary>
        /// On a cache miss, loads the key's page and looks again. When that page is already loaded
        /// or has no file, LoadPage does nothing and the result is false without reading disk.
        /// </summary>
        internal bool Get(TKey key, out TValue value)
        {
            if (mCache.TryGetValue(key, out value))
                return true;

            LoadPage(key);

            // Once we load data into cache then check again for the key.
            return mCache.TryGetValue(key, out value);
        }

        internal bool Contains(TKey key)
        {
            if (mCache.ContainsKey(key))
                return true;

            LoadPage(key);

            // Once we load data into cache then check again for the key.
            return mCache.ContainsKey(key);
        }

        /// <summary>
        /// Makes the value visible to Get at once through the cache and queues it for the next
        /// FlushCaches. Setting a key again replaces both the cached and the queued value.
        /// </summary>
        internal void Set(TKey key, TValue value)
        {
            mCache[key] = value;
            mEntriesToWrite[key] = value;
        }

        /// <summary>
        /// Appends all queued entries to their page files, then drops the cache unless some page is
        /// loaded and fewer than EXCEED_ENTRIES_THRESHOLD entries are cached. For example, with
        /// pages loaded and 300000 entries the cache is kept; with 600000 entries, or with no page
        /// loaded, it is cleared and later lookups reload pages from disk.
        /// </summary>
        internal void FlushCaches()
        {
            WriteNewEntries();

            // If any page has been loaded, keep using the cache until it reaches 500000 entries.
            if (mLoadedPages.Count > 0 && mCache.Count < EXCEED_ENTRIES_THRESHOLD)
                return;

            mCache.Clear();
            mLoadedPages.Clear();
        }

        /// <summary>
        /// Reads every file in the folder into the cache and marks each as loaded. File names are
        /// parsed as page numbers, so a name that is not a number from 0 to 65535 makes
        /// ushort.Parse throw.
        /// </summary>
        internal void LoadAll()
        {
            var allFiles = Directory.GetFiles(mPersistentFolder);

            foreach (var pageFile in allFiles)
            {
                LoadPageFile(pageFile);
                mLoadedPages.Add(ushort.Parse(Path.GetFileName(pageFile)));
            }
        }

        /// <summary>
        /// Returns the live cache dictionary, so changes made through it affect this store.
        /// </summary>
        internal Dictionary<TKey, TValue> GetInternalCache()
        {
            return mCache;
        }

        string GetPageFile(ushort key)
        {
            return mPersistentFolder + Path.DirectorySeparatorChar + key;
        }

        /// <summary>
        /// Loads each page at most once until mLoadedPages is cleared. A page without a file is not
        /// marked loaded, so its file is checked again on each miss.
        /// </summary>
        void LoadPage(TKey keyToLoad)
        {
            ushort page = GetPageNumber(keyToLoad);
            if (mLoadedPages.Contains(page))
                return;

            // File is considered a page using the number returned by GetPageNumber.
            string pageFile = GetPageFile(page);
            if (!File.Exists(pageFile))
                return;

            // Above MAX_ENTRIES_THRESHOLD the cache is emptied before more is loaded, but the
            // queued writes are put back, because they are not on disk yet and Get reads only the
            // cache.
            if (mCache.Count > MAX_ENTRIES_THRESHOLD)
            {
                mLoadedPages.Clear();

                // Clear the cache, but leave only the entries that should be written to disk.
                mCache.Clear();
                foreach (var entryToWrite in mEntriesToWrite)
                    mCache[entryToWrite.Key] = entryToWrite.Value;
            }

            LoadPageFile(pageFile);
            mLoadedPages.Add(page);
        }

        /// <summary>
        /// Reads key-value records until the stream ends. When a key appears more than once, the
        /// record read last wins, so entries appended later override earlier ones.
        /// </summary>
        void LoadPageFile(string pageFile)
        {
            using (var fs = StreamBuilder.BuildReadFileStream(pageFile))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    while (fs.Position != fs.Length)
                    {
                        TValue value;
                        var key = mOperations.Read(br, out value);
                        mCache[key] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Groups queued entries by page so each page file is opened once, appends them, then
        /// empties the queue.
        /// </summary>
        void WriteNewEntries()
        {
            Dictionary<ushort, Dictionary<TKey, TValue>> entriesToWritePerPage =
                new Dictionary<ushort, Dictionary<TKey, TValue>>();

            foreach (var pair in mEntriesToWrite)
            {
                ushort page = GetPageNumber(pair.Key);

                Dictionary<TKey, TValue> entriesPerPage;
                if (!entriesToWritePerPage.TryGetValue(page, out entriesPerPage))
                {
                    entriesPerPage = new Dictionary<TKey, TValue>();
                    entriesToWritePerPage.Add(page, entriesPerPage);
                }

                entriesPerPage.Add(pair.Key, pair.Value);
            }

            foreach (var entryPerPage in entriesToWritePerPage)
            {
                // File is considered a page using the number returned by GetPageNumber
                string pageFile = GetPageFile(entryPerPage.Key);
                WriteNewEntries(pageFile, entryPerPage.Value);
            }

            mEntriesToWrite.Clear();
        }

        void WriteNewEntries(string pageFile, Dictionary<TKey, TValue> entries)
        {
            using (var fs = StreamBuilder.BuildWritingFileStream(
                pageFile,
                FileMode.Append))
            {
                var bw = new Codice.CM.Common.Serialization.PlasticBinaryWriter(fs);
                fs.Position = fs.Length;

                foreach (KeyValuePair<TKey, TValue> pair in entries)
                    mOperations.Write(bw, pair.Key, pair.Value);

                bw.Close();
            }
        }

        /// <summary>
        /// Reduces the operations' page number into the range 0 to mNumberOfPages-1; for example,
        /// 12345 with 5000 pages gives page 2345.
        /// </summary>
        ushort GetPageNumber(TKey key)
        {
            return (ushort)(mOperations.GetPageNumber(key) % mNumberOfPages);
        }

        /// <summary>
        /// Type-specific part of the store. Read must decode exactly what Write produced,
        /// GetPageNumber must give equal keys the same value, and GetComparer may return null to
        /// use default equality.
        /// </summary>
        internal interface ITypeOperations
        {
            void Write(Codice.CM.Common.Serialization.PlasticBinaryWriter writer, TKey key, TValue value);
            TKey Read(BinaryReader reader, out TValue value);
            ushort GetPageNumber(TKey key);
            IEqualityComparer<TKey> GetComparer();
        }

        Dictionary<TKey, TValue> mCache;
        Dictionary<TKey, TValue> mEntriesToWrite = new Dictionary<TKey, TValue>();
        ITypeOperations mOperations;
        readonly string mPersistentFolder;
        /// <summary>
        /// Page numbers whose files have already been read into mCache.
        /// </summary>
        readonly HashSet<ushort> mLoadedPages = new HashSet<ushort>();
        readonly int mNumberOfPages;

        // Once the cache reaches about 5 million entries, start removing entries when new ones are loaded
        // to prevent continuous increases of memory.
        const int EXCEED_ENTRIES_THRESHOLD = 500000;
        const int MAX_ENTRIES_THRESHOLD = 5000000;
    }
}
