/*
 * Appends data blobs to a repository's numbered blob data files, then records where each blob
 * landed in an index file of fixed-size entries and, when a cache is given, in an in-memory cache
 * keyed by DataRequest. Both Write overloads run the same sequence: WriteDatas serializes each
 * item through an IDataWriter and returns its global offset, WriteIndexes appends one index entry
 * per item, and UpdateIndexCache stores the same offsets. The lists data and offsets, and revIds
 * and segments for archived entries, are parallel and matched by position throughout. The delete
 * methods work the other way round: they look up index entries, remove them, then drop the
 * matching cache keys.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using static Codice.CM.Common.Serialization.PacketFileReader;
using Codice.CM.Data;
using DatalayerFs.Caches;
using DatalayerFs;

namespace DatalayerFs.Serializers
{
    public static class BlobWriter
    {
        /// <summary>
        /// Writes ObjectData items. An empty list returns before any file is touched. A null cache
        /// skips only the cache step, which comes after the blob and index writes are done.
        /// </summary>
        public static void Write(
            uint orgId,
            RepId repId,
            IList<ObjectData> data,
            IMemoryMappedStorageFile indexFile,
            ThreadSafeCache<DataRequest, long> indexCache,
            StorageFiles storageFiles)
        {
            if (data.Count == 0)
                return;

            // Blobs are written first because the index entries and the cache values are the
            // offsets this call returns.
            List<long> dataOffsets = WriteDatas(orgId, repId, data, storageFiles, mObjectWriter);

            WriteIndexes(data, dataOffsets, indexFile);

            if (indexCache is null)
                return;

            UpdateIndexCache(data, dataOffsets, indexCache);
        }

        /// <summary>
        /// Runs the same sequence as the ObjectData overload, but for FileData serialized by
        /// PacketDataWriter; each entry is typed enExternal or enData by IsArchivedData, both in
        /// the index and in the cache key.
        /// </summary>
        internal static void Write(
            uint orgId,
            RepId repId,
            List<FileData> data,
            IMemoryMappedStorageFile indexFile,
            ThreadSafeCache<DataRequest, long> indexCache,
            StorageFiles storageFiles)
        {
            if (data.Count == 0)
                return;

            List<long> dataOffsets = WriteDatas(orgId, repId, data, storageFiles, mPacketWriter);

            WriteIndexes(data, dataOffsets, indexFile);

            if (indexCache is null)
                return;

            UpdateIndexCache(data, dataOffsets, indexCache);
        }

        /// <summary>
        /// Records archived entries that have no blob: each revIds[i] paired with segments[i]
        /// becomes an enExternal index entry with offset 0, and the cache gets the same key with
        /// value 0. segments needs at least as many items as revIds.
        /// </summary>
        public static void WriteArchivedIndexes(
            List<long> revIds,
            List<ulong> segments,
            IMemoryMappedStorageFile indexFile,
            ThreadSafeCache<DataRequest, long> indexCache)
        {
            if (revIds.Count == 0)
                return;

            WriteArchivedIndexesInFile(revIds, segments, indexFile);

            if (indexCache is null)
                return;

            UpdateIndexCacheForArchived(revIds, segments, indexCache);
        }

        /// <summary>
        /// Runs index lookup, then index delete, then cache purge; if an index step throws, the
        /// cache step is not reached and the cache keeps its entries.
        /// </summary>
        public static void DeleteDataForObjectIds(
            HashSet<int> objIds,
            IMemoryMappedStorageFile indexFile,
            ThreadSafeCache<DataRequest, long> indexCache)
        {
            List<long> indexOffsets = BlobReader.ReadOffsetsFromIndexByObjectId(
                objIds, indexFile);

            ObjectRemover.DeleteMany(indexOffsets, indexFile);

            DeleteFromCache(objIds, indexCache);
        }

        /// <summary>
        /// Matches on object id and segment pairs, where objIds[i] goes with segments[i]; only
        /// enExternal cache keys are removed.
        /// </summary>
        public static void DeleteArchivedDataForObjectIdAndSegments(
            List<long> objIds,
            List<ulong> segments,
            IMemoryMappedStorageFile indexFile,
            ThreadSafeCache<DataRequest, long> indexCache)
        {
            if (objIds.Count == 0)
                return;

            // Read data from index
            List<long> indexOffsets = BlobReader.ReadOffsetsFromIndexByObjectIdAndSegment(
                objIds, segments, indexFile);

            // Delete from index
            ObjectRemover.DeleteMany(indexOffsets, indexFile);

            DeleteArchivedFromCache(objIds, segments, indexCache);
        }

        /// <summary>
        /// Builds the cache key for a FileData with the same type rule WriteIndexes(FileData) uses,
        /// so a key built here matches the index entry written for that item.
        /// </summary>
        internal static DataRequest BuildDataRequest(FileData fileData)
        {
            DataRequest req = new DataRequest();
            req.objId = fileData.objId;
            req.segment = fileData.segment;
            req.type = fileData.IsArchivedData() ?
                EnumDataType.enExternal : EnumDataType.enData;
            return req;
        }

        /// <summary>
        /// Removes every cached key whose objId is in objIds, whatever its segment or type; a null
        /// cache does nothing.
        /// </summary>
        internal static void DeleteFromCache(
            HashSet<int> objIds,
            ThreadSafeCache<DataRequest, long> indexCache)
        {
            if(indexCache == null)
                return;

            // Keys are fetched once and tested in turn: with objIds {5} and keys (5, segment 0),
            // (5, segment 1) and (7, segment 0), the first two are removed.
            IList<DataRequest> cacheKeys = indexCache.GetAllKeys();

            foreach (DataRequest key in cacheKeys)
            {
                // Keys with objId -1 are passed over before the int cast and the set lookup.
                if (key.objId == -1)
                    continue;

                if (objIds.Contains((int)key.objId))
                {
                    indexCache.Remove(key);
                }
            }
        }

        /// <summary>
        /// Removes exact keys of type enExternal built from objIds[i] and segments[i]; one
        /// DataRequest is refilled for every pair.
        /// </summary>
        static void DeleteArchivedFromCache(
            List<long> objIds,
            List<ulong> segments,
            ThreadSafeCache<DataRequest, long> indexCache)
        {
            if (indexCache == null)
                return;

            DataRequest key = new DataRequest();
            key.type = EnumDataType.enExternal;

            for (int i = 0; i < objIds.Count; i++)
            {
                key.objId = (int)objIds[i];
                key.segment = segments[i];

                indexCache.Remove(key);
            }
        }

        /// <summary>
        /// Appends every item to the current last blob file and rolls over to the next numbered
        /// file whenever an item would not fit. Returns one global offset per item, in input order.
        /// </summary>
        static List<long> WriteDatas<T>(
            uint orgId,
            RepId repId,
            IList<T> data,
            StorageFiles storageFiles,
            IDataWriter<T> dataWriter)
        {
            List<long> dataOffsets = new List<long>(data.Count);
            // Writing resumes in the file recorded as last for this organization and repository.
            uint lastBlobFileNumber = storageFiles.
                GetRepositoryBlobDataLastFileNumber(orgId, repId);

            uint blobFileNumber = lastBlobFileNumber;
            LockedStorageFile blobFile = storageFiles.
                GetRepositoryBlobDataFile(orgId, repId, blobFileNumber);

            // A global offset is the file number times BlobDataFileSize plus the position in that
            // file. With a size of 1000, file 3 and position 120, the offset is 3120.
            long globalBlobFileOffset = lastBlobFileNumber * storageFiles.BlobDataFileSize;
            PlasticBinaryWriter writer = blobFile.AcquireBinaryWriterForAppend();

            try
            {
                for (int i = 0; i < data.Count; i++)
                {
                    T dataToWrite = data[i];

                    // 7 = Compression type (2) + last segment boolean (1) + Segment length (4)
                    int blobSize = 7 + dataWriter.GetDataSize(ref dataToWrite);

                    // Rolls over while the blob plus its header would end past BlobDataFileSize:
                    // with a size of 1000, position 950 and blobSize 80, 1030 > 1000, so file 3 is
                    // committed and writing moves to file 4.
                    while (writer.Position + blobSize > storageFiles.BlobDataFileSize)
                    {
                        blobFile.CommitForAppend(writer);
                        // Cleared after the commit so the catch block does not roll back a writer
                        // that has already been committed.
                        writer = null;

                        blobFileNumber++;
                        blobFile = storageFiles.GetRepositoryBlobDataFile(
                            orgId, repId, blobFileNumber);

                        writer = blobFile.AcquireBinaryWriterForAppend();
                        // The base offset must follow the new file number, or the offsets of later
                        // items would point into the previous file.
                        globalBlobFileOffset = blobFileNumber * storageFiles.BlobDataFileSize;
                    }
                    // The offset is taken before writing, so it points at the blob's header, not
                    // at its payload.
                    dataOffsets.Add(globalBlobFileOffset + writer.Position);
                    dataWriter.WriteData(ref dataToWrite, writer);
                }

                // This final commit covers the items written into the last file reached.
                blobFile.CommitForAppend(writer);
                // The stored last file number changes only after that commit, and only when a
                // rollover happened.
                if (lastBlobFileNumber != blobFileNumber)
                {
                    storageFiles.UpdateRepositoryBlobDataLastFileNumber(
                        orgId, repId, blobFileNumber);
                }
            }
            catch
            {
                // Only the file being written when the error occurred is rolled back. Files
                // committed during earlier rollovers keep their blobs, and the last file number is
                // not updated.
                if (writer != null)
                    blobFile.RollbackForAppend(writer);

                throw;
            }
            return dataOffsets;
        }

        /// <summary>
        /// Appends one BlobIndex per ObjectData into a single reserved range of the index file;
        /// entry i gets dataOffsets[i].
        /// </summary>
        static unsafe void WriteIndexes(
            IList<ObjectData> data,
            List<long> dataOffsets,
            IMemoryMappedStorageFile indexFile)
        {
            // Reserves 21 bytes per entry, and the loop writes one BlobIndex per entry, so this
            // figure has to equal that struct's size or the writes run outside the reserved range.
            long bytesToWrite = data.Count * (long)21;

            long localAppendOffset;
            byte* startPointer = indexFile.AcquireAppendPointer(bytesToWrite,
                out localAppendOffset);

            try
            {
                // AcquireAppendPointer returns a base pointer plus the offset of the reserved
                // range, so the first entry goes at their sum.
                BlobIndex* indexPointer = (BlobIndex*)(startPointer + localAppendOffset);
                BlobIndex index = new BlobIndex();

                for (int i = 0; i < data.Count; i++)
                {
                    ObjectData blobData = data[i];

                    index.ObjectId = (int)blobData.FIdObject;
                    index.Segment = (long)blobData.Segment;
                    // The type is stored as one byte taken from DataType through an Int16 cast.
                    index.Type = (byte)((Int16)blobData.DataType);
                    index.Offset = dataOffsets[i];

                    *indexPointer = index;
                    indexPointer++;
                }
            }
            catch
            {
                // Releasing with 0 reports no bytes written for a batch that failed part way.
                bytesToWrite = 0;
                throw;
            }
            finally
            {
                indexFile.ReleaseAppendPointer(bytesToWrite);
            }
        }

        /// <summary>
        /// Uses the same entry layout as the ObjectData overload; the type comes from
        /// IsArchivedData, as in BuildDataRequest(FileData).
        /// </summary>
        static unsafe void WriteIndexes(
            List<FileData> data,
            List<long> dataOffsets,
            IMemoryMappedStorageFile indexFile)
        {
            long bytesToWrite = data.Count * (long)21;

            long localAppendOffset;
            byte* startPointer = indexFile.AcquireAppendPointer(bytesToWrite,
                out localAppendOffset);

            try
            {
                BlobIndex* indexPointer = (BlobIndex*)(startPointer + localAppendOffset);
                BlobIndex index = new BlobIndex();

                for (int i = 0; i < data.Count; i++)
                {
                    FileData blobData = data[i];

                    index.ObjectId = (int)blobData.objId;
                    index.Segment = (long)blobData.segment;
                    index.Offset = dataOffsets[i];
                    index.Type = blobData.IsArchivedData() ?
                        (byte)EnumDataType.enExternal : (byte)EnumDataType.enData;

                    *indexPointer = index;
                    indexPointer++;
                }
            }
            catch
            {
                bytesToWrite = 0;
                throw;
            }
            finally
            {
                indexFile.ReleaseAppendPointer(bytesToWrite);
            }
        }

        /// <summary>
        /// Archived entries get Offset 0 and type enExternal, because no blob is written for them.
        /// </summary>
        static unsafe void WriteArchivedIndexesInFile(
            List<long> revIds,
            List<ulong> segments,
            IMemoryMappedStorageFile indexFile)
        {
            long bytesToWrite = revIds.Count * (long)21;

            long localAppendOffset;
            byte* startPointer = indexFile.AcquireAppendPointer(bytesToWrite,
                out localAppendOffset);

            try
            {
                BlobIndex* indexPointer = (BlobIndex*)(startPointer + localAppendOffset);
                BlobIndex index = new BlobIndex();

                for (int i = 0; i < revIds.Count; i++)
                {
                    index.ObjectId = (int)revIds[i];
                    index.Segment = (long)segments[i];
                    index.Offset = 0;
                    index.Type = (byte)EnumDataType.enExternal;

                    *indexPointer = index;
                    indexPointer++;
                }
            }
            catch
            {
                bytesToWrite = 0;
                throw;
            }
            finally
            {
                indexFile.ReleaseAppendPointer(bytesToWrite);
            }
        }

        /// <summary>
        /// Overwrites the 8 bytes at indexFileOffset, measured from the edit pointer, with
        /// newDataOffset; the caller must pass the exact byte position of that long.
        /// </summary>
        static unsafe void UpdateIndex(
            long indexFileOffset,
            long newDataOffset,
            IMemoryMappedStorageFile indexFile)
        {
            byte* startPointer = indexFile.AcquireEditPointer();

            try
            {
                long* dataOffsetPointer = (long*)(startPointer + indexFileOffset);
                *dataOffsetPointer = newDataOffset;
            }
            finally
            {
                indexFile.ReleaseEditPointer();
            }
        }

        static void UpdateIndexCache(
            IList<ObjectData> data,
            List<long> offsets,
            ThreadSafeCache<DataRequest, long> indexCache)
        {
            // Capacity for all the new keys is reserved before the loop of Set calls.
            indexCache.EnsureCapacityForAdding(offsets.Count);
            for (int i = 0; i < data.Count; i++)
            {
                DataRequest req = BuildDataRequest(data[i]);
                indexCache.Set(req, offsets[i]);
            }
        }

        static void UpdateIndexCacheForArchived(
            List<long> revIds,
            List<ulong> segments,
            ThreadSafeCache<DataRequest, long> indexCache)
        {
            indexCache.EnsureCapacityForAdding(revIds.Count);
            for (int i = 0; i < revIds.Count; i++)
            {
                DataRequest req = BuildArchivedDataRequest((int)revIds[i], segments[i]);
                indexCache.Set(req, 0);
            }
        }

        /// <summary>
        /// Builds the cache key for an ObjectData; its type goes through RevisionDataTypeConverter
        /// instead of the raw byte cast that the index entry uses.
        /// </summary>
        static DataRequest BuildDataRequest(ObjectData fileData)
        {
            DataRequest req = new DataRequest();
            req.objId = fileData.FIdObject;
            req.segment = fileData.Segment;
            req.type = RevisionDataTypeConverter.GetEnumDataType(fileData.DataType);
            return req;
        }

        static DataRequest BuildArchivedDataRequest(int revId, ulong segment)
        {
            DataRequest req = new DataRequest();
            req.objId = revId;
            req.segment = segment;
            req.type = EnumDataType.enExternal;
            return req;
        }

        /// <summary>
        /// Sets one cache entry per FileData, using the key from BuildDataRequest(FileData) and the
        /// offset at the same position.
        /// </summary>
        static void UpdateIndexCache(
            List<FileData> data,
            List<long> offsets,
            ThreadSafeCache<DataRequest, long> indexCache)
        {
            for (int i = 0; i < data.Count; i++)
            {
                DataRequest req = BuildDataRequest(data[i]);
                indexCache.Set(req, offsets[i]);
            }
        }

        /// <summary>
        /// These shared writer instances hold no fields, so both Write overloads reuse them across
        /// calls.
        /// </summary>
        static ObjectDataWriter mObjectWriter = new ObjectDataWriter();
        static PacketDataWriter mPacketWriter = new PacketDataWriter();

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");

        /// <summary>
        /// Serializes an ObjectData as compression type, last-segment flag, payload length and
        /// payload bytes.
        /// </summary>
        class ObjectDataWriter : IDataWriter<ObjectData>
        {
            int IDataWriter<ObjectData>.GetDataSize(ref ObjectData data)
            {
                return GetDataSize(data);
            }

            void IDataWriter<ObjectData>.WriteData(ref ObjectData data, PlasticBinaryWriter writer)
            {
                writer.WriteInt16(data.CompressionType);
                writer.WriteBool(data.bLast);

                // The length written here uses the same rule as GetDataSize in the size check of
                // WriteDatas, so the header and the rollover check agree.
                int dataSize = GetDataSize(data);
                writer.WriteInt32(dataSize);

                // A zero length writes only the 7-byte header, so null Data with DataLen -1 is
                // written without touching Data.
                if (dataSize == 0)
                    return;

                writer.WriteBytes(data.Data, 0, dataSize);
            }

            static int GetDataSize(ObjectData data)
            {
                // DataLen -1 means the whole buffer is used; any other value is taken as the
                // payload length. For example, DataLen 40 writes the first 40 bytes of Data.
                if (data.DataLen != -1)
                    return data.DataLen;

                if (data.Data != null)
                    return data.Data.Length;

                return 0;
            }
        }

        /// <summary>
        /// Uses the same framing for FileData, with the payload length always Data.Length, so Data
        /// must be non-null.
        /// </summary>
        class PacketDataWriter : IDataWriter<FileData>
        {
            int IDataWriter<FileData>.GetDataSize(ref FileData data)
            {
                return data.Data.Length;
            }

            void IDataWriter<FileData>.WriteData(ref FileData data, PlasticBinaryWriter writer)
            {
                writer.WriteInt16(data.compression);
                writer.WriteBool(data.bLastSegment);

                int dataSize = data.Data.Length;
                writer.WriteInt32(dataSize);

                if (dataSize == 0)
                    return;

                writer.WriteBytes(data.Data);
            }
        }

        /// <summary>
        /// GetDataSize must return exactly the number of payload bytes WriteData emits after the
        /// 7-byte header, or the file-size check in WriteDatas is off.
        /// </summary>
        interface IDataWriter<T>
        {
            int GetDataSize(ref T data);
            void WriteData(ref T data, PlasticBinaryWriter writer);
        }
    }
}
