/*
 * Hands out numeric ids for repository objects, ACLs, changesets and shelves. Each counter is an
 * Int32 at byte offset 10 of its own id file; it is read, advanced and written back, and the code
 * keeps no copy of these counters apart from the object-id blocks. Every file-backed call goes
 * through Increment, which holds one edit writer across the read and the write and returns the
 * value that was there before. Single object ids for a repository come from IdsBuffer instead,
 * which reserves blocks of 100 in the file and serves them from memory, so those requests touch
 * the file once per block.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;

namespace DatalayerFs
{
    internal class MultiInstanceSequences : ISequences
    {
        internal MultiInstanceSequences(
            StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
            // One buffer set per instance, shared by the single-id and the bulk object-id calls.
            mObjectIdsBuffer = new IdsBuffer(storageFiles);
        }

        public int GetNextRepositoriesObjectId()
        {
            return GetNextRepositoriesObjectIds(1);
        }

        public int GetNextRepositoriesObjectIds(int count)
        {
            LockedStorageFile idFile = mStorageFiles.GetRepositoriesObjectIdFile();

            return Increment(idFile, count);
        }

        public int GetNextRepositoryObjectId(uint orgId, RepId repId)
        {
            return mObjectIdsBuffer.GetNextId(orgId, repId);
        }

        public int GetNextRepositoryObjectIds(uint orgId, RepId repId, int count)
        {
            // Goes straight to the file and bypasses IdsBuffer; the buffer moves the file past
            // each block it reserves, so the range returned here cannot overlap a block already
            // handed out.
            return Increment(mStorageFiles.GetRepositoryObjectIdFile(orgId, repId), count);
        }

        public int GetNextRepositoryObjectIdForBulkOperation(uint orgId, RepId repId)
        {
            return mObjectIdsBuffer.GetNextId(orgId, repId);
        }

        /// <summary>
        /// Nothing to write here: the id file already holds the end of every block IdsBuffer has
        /// reserved.
        /// </summary>
        public void MakePersistentRepositoryObjectIdAfterBulkOperation(uint orgId, RepId repId)
        {
        }

        public int GetNextRepositoryAclId(uint orgId, RepId repId)
        {
            return GetNextRepositoryAclIds(orgId, repId, 1);
        }

        public int GetNextRepositoryAclIds(uint orgId, RepId repId, int count)
        {
            return Increment(mStorageFiles.GetRepositoryAclIdFile(orgId, repId), count);
        }

        public int GetNextChangesetId(uint orgId, RepId repId)
        {
            return GetNextChangesetIds(orgId, repId, 1);
        }

        public int GetNextChangesetIds(uint orgId, RepId repId, int count)
        {
            return Increment(mStorageFiles.GetRepositoryChangesetIdFile(orgId, repId), count);
        }

        public void NotifyLastUsedChangesetId(uint orgId, RepId repId, int csetId)
        {
            LockedStorageFile idFile = mStorageFiles
                .GetRepositoryChangesetIdFile(orgId, repId);

            PlasticBinaryWriter writer = idFile.AcquireBinaryWriterForEditFixedLengthFields();

            try
            {
                // The read and the write below go through the same writer, so the comparison and
                // the update see one state of the file.
                int currentValue = Read(writer.GetInnerStream());

                // Only moves the counter forward: with 40 stored, csetId 45 stores 46 and csetId
                // 39 leaves 40; a csetId equal to the stored value still writes csetId + 1.
                if (currentValue > csetId)
                    return;

                writer.Seek(10, System.IO.SeekOrigin.Begin);
                writer.WriteInt32(csetId + 1);
            }
            finally
            {
                idFile.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        public int GetNextShelveId(uint orgId, RepId repId)
        {
            // A count of -1 makes shelve ids count downwards: a stored 7 returns 7 and leaves 6.
            return Increment(mStorageFiles
                .GetRepositoryShelveIdFile(orgId, repId), -1);
        }

        /// <summary>
        /// Returns the value before the addition, so a caller asking for count ids owns the range
        /// from the result up to result + count - 1; for example, a stored 20 with count 5 returns
        /// 20 and stores 25.
        /// </summary>
        static int Increment(LockedStorageFile file, int count)
        {
            PlasticBinaryWriter writer = file.AcquireBinaryWriterForEditFixedLengthFields();

            try
            {
                int currentValue = Read(writer.GetInnerStream());

                writer.Seek(10, System.IO.SeekOrigin.Begin);
                writer.WriteInt32(currentValue + count);

                return currentValue;
            }
            finally
            {
                file.ReleaseBinaryWriterForEditFixedLengthFields(writer);
            }
        }

        /// <summary>
        /// Positions the reader at offset 10, the same place Increment and
        /// NotifyLastUsedChangesetId write to.
        /// </summary>
        static int Read(System.IO.Stream stream)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            try
            {
                reader.Seek(10, System.IO.SeekOrigin.Begin);
                return reader.ReadInt32();
            }
            finally
            {
                reader.Close(true);
            }
        }

        StorageFiles mStorageFiles;
        IdsBuffer mObjectIdsBuffer;

        /// <summary>
        /// Per-repository block allocator for object ids; the outer lock only guards the
        /// dictionary, and each IdBuffer has its own lock, so repositories do not wait on each
        /// other while taking ids.
        /// </summary>
        class IdsBuffer
        {
            internal IdsBuffer(StorageFiles storageFiles)
            {
                mStorageFiles = storageFiles;
            }

            internal int GetNextId(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey key = new OrgIdAndRepIdCacheKey(orgId, repId);

                IdBuffer buffer;

                lock (mLock)
                {
                    if (!mBuffers.TryGetValue(key, out buffer))
                    {
                        buffer = new IdBuffer();

                        // The first use of a key reserves its block while still holding the
                        // dictionary lock, so two threads cannot both load the same key.
                        LoadIds(orgId, repId, buffer);

                        mBuffers.Add(key, buffer);
                    }
                }

                lock (buffer.mLock)
                {
                    // Traced: a block loaded from a file holding 500 has CurrentValue 500 and
                    // LastValue 599; calls return 500 to 598 by post-increment, and the call that
                    // finds 599 returns it and reserves the next block, so each block yields
                    // exactly 100 ids.
                    if (buffer.CurrentValue < buffer.LastValue)
                        return buffer.CurrentValue++;
                    else
                    {
                        int result = buffer.CurrentValue;

                        LoadIds(orgId, repId, buffer);

                        return result;
                    }
                }
            }

            /// <summary>
            /// Reserves BUFFER_SIZE ids in the file and sets LastValue to the inclusive last id of
            /// that block.
            /// </summary>
            void LoadIds(uint orgId, RepId repId, IdBuffer buffer)
            {
                buffer.CurrentValue = MultiInstanceSequences.Increment(
                    mStorageFiles.GetRepositoryObjectIdFile(orgId, repId), BUFFER_SIZE);

                buffer.LastValue = buffer.CurrentValue + BUFFER_SIZE - 1;
            }

            private class IdBuffer
            {
                internal int CurrentValue;
                internal int LastValue;

                internal object mLock = new object();
            }

            const int BUFFER_SIZE = 100;

            StorageFiles mStorageFiles;
            object mLock = new object();
            Dictionary<OrgIdAndRepIdCacheKey, IdBuffer> mBuffers = new Dictionary<OrgIdAndRepIdCacheKey, IdBuffer>(
                new OrgIdAndRepIdCacheKeyEqualityComparer());
        }
    }
}
