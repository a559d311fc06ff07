/*
 * Keeps changeset ids and foreign revision strings in two dictionaries. Initialize rebuilds them
 * from the append-only file. SaveMapping updates them and also queues each mapping until Flush
 * appends the queue to the file. Initialize must run before lookups if they are to see what is
 * already stored.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// Two-way mapping between changeset ids and foreign revisions, kept in one append-only file
    /// of the repository storage folder. New mappings are written in blocks of csetsWriteBlock; a
    /// block of 0 writes each mapping at once. When a changeset is mapped twice, the last mapping
    /// wins.
    /// </summary>
    internal class ChangesetStorage : IReadonlyChangesetStorage
    {
        internal ChangesetStorage(string folder, int csetsWriteBlock)
        {
            mFile = Path.Combine(folder, CHANGESETS_FILE);
            mCsetsWriteBlock = csetsWriteBlock;
        }

        internal void Initialize()
        {
            // Clearing first lets Initialize be called again to reload the file from scratch.
            mRevisionsByCset.Clear();
            mCsetsByRevision.Clear();

            if (!File.Exists(mFile))
                return;

            using (FileStream stream = StreamBuilder.BuildReadFileStream(mFile))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Each record is an Int64 id followed by a length-prefixed string, as Flush writes
                // them. Records replay in file order, so a later record overwrites an earlier one.
                while (stream.Position < stream.Length)
                {
                    long csetId = reader.ReadInt64();
                    string revision = reader.ReadString();

                    AddToCache(csetId, revision);
                }
            }
        }

        internal void SaveMapping(long csetId, string revision)
        {
            // The cache is updated before the write is queued, so lookups see the mapping while it
            // is still pending.
            AddToCache(csetId, revision);

            mPendingToWrite.Add(new KeyValuePair<long, string>(csetId, revision));

            // With a block of 3, the third call writes all three. With 0, the count is always at
            // least 0 after the Add, so every call flushes.
            if (mPendingToWrite.Count >= mCsetsWriteBlock)
                Flush();
        }

        internal bool HasChangesetMapping(long csetId)
        {
            return mRevisionsByCset.ContainsKey(csetId);
        }

        internal void Flush()
        {
            if (mPendingToWrite.Count == 0)
                return;

            using (FileStream stream = StreamBuilder.BuildWritingFileStream(mFile, FileMode.Append))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                foreach (KeyValuePair<long, string> mapping in mPendingToWrite)
                {
                    writer.Write(mapping.Key);
                    writer.Write(mapping.Value);
                }
            }

            // This is reached only after the writer is closed, so a write that throws leaves the
            // mappings queued.
            mPendingToWrite.Clear();
        }

        /// <summary>
        /// NO_REVISION when the changeset is not mapped.
        /// </summary>
        public string GetForeignRevision(long csetId)
        {
            string result;
            if (mRevisionsByCset.TryGetValue(csetId, out result))
                return result;

            return ForeignRevision.NO_REVISION;
        }

        public List<long> GetAllChangesetIdsMapped()
        {
            return new List<long>(mRevisionsByCset.Keys);
        }

        /// <summary>
        /// -1 when the revision is not mapped.
        /// </summary>
        public long GetChangesetId(string rev)
        {
            long result;
            // A null revision returns -1 without the lookup, since Dictionary throws on a null
            // key.
            if (rev != null && mCsetsByRevision.TryGetValue(rev, out result))
                return result;

            return -1;
        }

        void AddToCache(long csetId, string revision)
        {
            mRevisionsByCset[csetId] = revision;
            // A revision mapped to a second changeset points to the newer one, while the older
            // changeset keeps its own entry.
            mCsetsByRevision[revision] = csetId;
        }

        readonly string mFile;
        readonly int mCsetsWriteBlock;

        readonly Dictionary<long, string> mRevisionsByCset = new Dictionary<long, string>();
        readonly Dictionary<string, long> mCsetsByRevision = new Dictionary<string, long>();
        readonly List<KeyValuePair<long, string>> mPendingToWrite =
            new List<KeyValuePair<long, string>>();

        const string CHANGESETS_FILE = "changesets";
    }
}
