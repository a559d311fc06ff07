/*
 * Hands out ids for repository objects, ACLs, changesets and shelves, keeping each counter in
 * memory after the first read of its id file. Later calls for that key never read the file again;
 * they only write the new value back. All state, the repositories counter and four dictionaries
 * keyed by organization and repository, is guarded by one lock that covers both the in-memory
 * update and the file write. Bulk object-id allocation is the exception: it advances only the
 * memory copy until MakePersistentRepositoryObjectIdAfterBulkOperation writes it out.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;

namespace DatalayerFs
{
    internal class Sequences : ISequences
    {
        internal Sequences(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        public int GetNextRepositoriesObjectId()
        {
            return GetNextRepositoriesObjectIds(1);
        }

        public int GetNextRepositoriesObjectIds(int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoriesObjectIdFile();

            lock (mLock)
            {
                // -1 marks the repositories counter as not yet loaded; once it is loaded, the file
                // is not read again.
                if (mRepositoriesObjId == -1)
                    mRepositoriesObjId = ReadId(idFile);

                int currentValue = mRepositoriesObjId;

                // A stored 10 with count 3 returns 10 and leaves 13 both in memory and in the
                // file.
                mRepositoriesObjId = mRepositoriesObjId + count;

                WriteId(mRepositoriesObjId, idFile);

                return currentValue;
            }
        }

        public int GetNextRepositoryObjectId(uint orgId, RepId repId)
        {
            return GetNextRepositoryObjectIds(orgId, repId, 1);
        }

        public int GetNextRepositoryObjectIds(uint orgId, RepId repId, int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoryObjectIdFile(orgId, repId);

            lock (mLock)
            {
                return UpdateStoredId(orgId, repId,
                    count, mRepositoryObjIds, idFile);
            }
        }

        public int GetNextRepositoryObjectIdForBulkOperation(uint orgId, RepId repId)
        {
            // Shares mRepositoryObjIds with GetNextRepositoryObjectIds, so ids from both paths
            // come from one counter.
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            lock (mLock)
            {
                int value;
                if (!mRepositoryObjIds.TryGetValue(key, out value))
                {
                    value = ReadId(mStorageFiles
                        .GetRepositoryObjectIdFile(orgId, repId));

                    // For compatibility with GetNextRepositoryObjectIds where the
                    // local ID is stored and on the bulk operation the size is
                    // unknown and we are not sure it will end up writing the new ID.
                    mRepositoryObjIds.Add(key, value);
                }

                // Only the memory copy moves; the file keeps its old value until
                // MakePersistentRepositoryObjectIdAfterBulkOperation, or until the next non-bulk
                // call writes the cached value including these increments.
                mRepositoryObjIds[key] = value + 1;

                return value;
            }
        }

        public void MakePersistentRepositoryObjectIdAfterBulkOperation(uint orgId, RepId repId)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            lock (mLock)
            {
                // A key never loaded into memory has nothing new to persist.
                if (!mRepositoryObjIds.ContainsKey(key))
                    return;

                WriteId(mRepositoryObjIds[key], mStorageFiles
                    .GetRepositoryObjectIdFile(orgId, repId));
            }
        }

        public int GetNextRepositoryAclId(uint orgId, RepId repId)
        {
            return GetNextRepositoryAclIds(orgId, repId, 1);
        }

        public int GetNextRepositoryAclIds(uint orgId, RepId repId, int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoryAclIdFile(orgId, repId);

            lock (mLock)
            {
                return UpdateStoredId(orgId, repId,
                    count, mRepositoryAclIds, idFile);
            }
        }

        public int GetNextChangesetId(uint orgId, RepId repId)
        {
            return GetNextChangesetIds(orgId, repId, 1);
        }

        public int GetNextChangesetIds(uint orgId, RepId repId, int count)
        {
            LockedStorageFile idFile = mStorageFiles
                .GetRepositoryChangesetIdFile(orgId, repId);

            lock (mLock)
            {
                return UpdateStoredId(orgId, repId, count, mChangesetIds, idFile);
            }
        }

        public void NotifyLastUsedChangesetId(uint orgId, RepId repId, int csetId)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            lock (mLock)
            {
                int currentValue;
                // When a value is cached, the counter only moves forward: with 40 cached, csetId
                // 45 stores 46 and csetId 39 changes nothing. For an uncached key the file is not
                // read, so csetId + 1 is written without a comparison.
                if (mChangesetIds.TryGetValue(key, out currentValue) && currentValue > csetId)
                    return;

                mChangesetIds[key] = csetId + 1;

                WriteId(csetId + 1, mStorageFiles
                    .GetRepositoryChangesetIdFile(orgId, repId));
            }
        }

        public int GetNextShelveId(uint orgId, RepId repId)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            LockedStorageFile idFile = mStorageFiles
                .GetRepositoryShelveIdFile(orgId, repId);

            lock (mLock)
            {
                int currentValue;
                if (!mShelveIds.TryGetValue(key, out currentValue))
                {
                    currentValue = ReadId(idFile);
                    mShelveIds.Add(key, currentValue);
                }

                // Shelve ids count downwards: a stored 7 returns 7 and leaves 6.
                int newValue = currentValue - 1;
                mShelveIds[key] = newValue;

                WriteId(newValue, idFile);

                return currentValue;
            }
        }

        /// <summary>
        /// Reads one Int32 from wherever the acquired reader starts; the reader is released even if
        /// the read throws.
        /// </summary>
        internal static int ReadId(LockedStorageFile file)
        {
            long len;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out len);

            try
            {
                return reader.ReadInt32();
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        internal static void WriteId(int id, LockedStorageFile file)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();

            try
            {
                // Writes the four bytes of the id at offset 10.
                writer.Seek(10, SeekOrigin.Begin);
                writer.WriteInt32(id);
            }
            finally
            {
                file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        /// <summary>
        /// Loads the key from the file on first use, then returns the current value and stores
        /// current + count in both the dictionary and the file; the caller owns ids from the result
        /// up to result + count - 1. Callers must hold mLock, since the dictionaries are plain
        /// Dictionary instances.
        /// </summary>
        static int UpdateStoredId(
            uint orgId,
            RepId repId,
            int count,
            Dictionary<OrgIdAndRepIdCacheKey, int> idCache,
            LockedStorageFile idFile)
        {
            OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

            int currentValue;
            if (!idCache.TryGetValue(key, out currentValue))
            {
                currentValue = ReadId(idFile);
                idCache.Add(key, currentValue);
            }

            int newValue = currentValue + count;

            idCache[key] = newValue;

            WriteId(newValue, idFile);

            return currentValue;
        }

        StorageFiles mStorageFiles;

        int mRepositoriesObjId = -1;
        /// <summary>
        /// Per-repository counters, each filled from its file on first use and never removed.
        /// </summary>
        Dictionary<OrgIdAndRepIdCacheKey, int> mRepositoryObjIds = new Dictionary<OrgIdAndRepIdCacheKey, int>(
                    new OrgIdAndRepIdCacheKeyEqualityComparer());
        Dictionary<OrgIdAndRepIdCacheKey, int> mRepositoryAclIds = new Dictionary<OrgIdAndRepIdCacheKey, int>(
                    new OrgIdAndRepIdCacheKeyEqualityComparer());
        Dictionary<OrgIdAndRepIdCacheKey, int> mChangesetIds = new Dictionary<OrgIdAndRepIdCacheKey, int>(
                    new OrgIdAndRepIdCacheKeyEqualityComparer());
        Dictionary<OrgIdAndRepIdCacheKey, int> mShelveIds = new Dictionary<OrgIdAndRepIdCacheKey, int>(
                    new OrgIdAndRepIdCacheKeyEqualityComparer());

        /// <summary>
        /// A single lock for every counter here, held across the file writes as well.
        /// </summary>
        object mLock = new object();
    }
}
