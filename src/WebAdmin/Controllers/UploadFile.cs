/*
 * Stores uploaded file content for a repository as numbered data segments of up to 4 MiB, tracked
 * by a file-to-upload record keyed by a Guid. TryStoreFile takes the whole stream in one call: it
 * reserves or reuses a revision id, writes every segment while hashing, verifies the client's
 * expected hash, then records the final size and hash. TryStoreSegment takes one segment per call
 * and records size, segment count and full hash only when the last segment arrives. Both entry
 * points run the read-only check first, then do their work inside an authenticated call for the
 * organization. EnsureFileToUploadExistsAfterCheckin deletes a new changeset whose referenced
 * uploads are absent or incomplete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.Utils;
using Codice.Utils.Buffers;
using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using Codice.CM.Common.Serialization;
using Compression = Codice.CM.Common.Compression;

namespace WebAdmin.Controllers
{
    public static class UploadFile
    {
        /// <summary>
        /// Returns the revision id that holds the data, or -1 when a non-empty expected hash
        /// differs from the computed integrity hash. In that case the stored data and the upload
        /// record are removed. Exceptions raised while storing propagate after DoTryStoreFile has
        /// cleaned up.
        /// </summary>
        public static int TryStoreFile(
            string organization,
            RepId repId,
            Guid dataId,
            Stream dataStream,
            long dataSize,
            HashInfo expectedHash,
            bool bSkipCompression,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The organization id is resolved before the authenticated call because the read-only
            // check below needs it.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // Runs before anything is read from the stream or stored.
            CheckReadonlyModes.AbortWriteOperationIfNeeded(
                orgId, repId, Guid.Empty, methodCall,
                _ => repId.ToString());

            return AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                delegate
                {
                    // The revision hash uses the repository's configured algorithm. The integrity
                    // hash uses the algorithm carried by the client's expected hash, so the
                    // comparison below works even when the two algorithms differ.
                    UploadFileResult result = DoTryStoreFile(
                        orgId,
                        repId,
                        dataId,
                        dataStream,
                        dataSize,
                        GetRepositoryHashingAlgorithm.Get(orgId, repId),
                        expectedHash.HashAlgorithm,
                        bSkipCompression,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        CmEnvironment.MachineName);

                    // An empty expected hash skips verification. The comparison uses
                    // IntegrityHashInfo rather than the revision hash so that both sides were
                    // computed with the client's algorithm.
                    if (!expectedHash.IsEmpty &&
                        !expectedHash.Equals(result.IntegrityHashInfo))
                    {
                        DeleteFileToUpload(
                            orgId,
                            repId,
                            dataId,
                            result.NewRevisionId,
                            Constants.IMPLICIT_TRANSACTION,
                            user,
                            CmEnvironment.MachineName);

                        return -1;
                    }

                    // Runs only after the hash check passes, so the record gets its size and hash
                    // only for verified content.
                    FinalizeFileToUpload(
                        orgId, repId, dataId, dataSize, result.RevisionHashInfo);

                    return result.NewRevisionId;
                });
        }

        /// <summary>
        /// Returns false when the segment's own hash does not match. Nothing is stored for that
        /// segment, although the upload record may already exist by then.
        /// </summary>
        public static bool TryStoreSegment(
            string organization,
            RepId repId,
            Guid dataId,
            ulong segment,
            bool bIsLast,
            Stream dataStream,
            int segmentSize,
            HashInfo segmentHash,
            HashInfo fullFileHash,
            bool bSkipCompression,
            SEID user,
            PlasticMethodCall methodCall,
            out int newRevId)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            CheckReadonlyModes.AbortWriteOperationIfNeeded(
                orgId, repId, Guid.Empty, methodCall,
                _ => repId.ToString());

            // An anonymous method cannot assign an out parameter, so the delegate fills this
            // local, which is copied out afterwards. It stays -1 if the delegate does not assign
            // it.
            int localNewRevId = -1;
            bool result = AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                delegate
                {
                    return DoTryStoreSegment(
                        orgId,
                        repId,
                        dataId,
                        segment,
                        bIsLast,
                        dataStream,
                        segmentSize,
                        segmentHash,
                        fullFileHash,
                        bSkipCompression,
                        Constants.IMPLICIT_TRANSACTION,
                        user,
                        CmEnvironment.MachineName,
                        out localNewRevId);
                });
            newRevId = localNewRevId;
            return result;
        }

        /// <summary>
        /// Rounds up. For example, 10485760 bytes gives 2.5, which becomes 3 segments; exactly
        /// 4194304 bytes gives 1, and 0 bytes gives 0. Decimal division keeps the quotient exact
        /// for large sizes.
        /// </summary>
        internal static ulong GetSegmentsCount(long size)
        {
            return (ulong)Math.Ceiling((decimal)size / SEGMENT_SIZE);
        }

        /// <summary>
        /// Stores a whole stream under a revision id the caller has already reserved, with no
        /// integrity hash, and returns only the revision hash. It neither creates nor removes any
        /// upload record.
        /// </summary>
        internal static HashInfo StoreFromDataStream(
            uint orgId,
            RepId repId,
            long newRevId,
            long dataSize,
            ulong segmentsCount,
            Stream dataStream,
            HashAlgorithmType hashAlgorithm,
            bool bSkipCompression,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            return StoreFromDataStream(orgId, repId, newRevId, segmentsCount, dataStream,
                hashAlgorithm, HashAlgorithmType.None, dataSize, bSkipCompression,
                trId, user, clientMachine).RevisionHashInfo;
        }

        /// <summary>
        /// Guids equal to Guid.Empty are skipped. Any other Guid with no record, or with a record
        /// not marked complete, causes the given changeset to be deleted and an exception listing
        /// those Guids to be thrown. Otherwise the method returns silently.
        /// </summary>
        internal static void EnsureFileToUploadExistsAfterCheckin(
            uint orgId,
            RepId repId,
            List<Guid> checkedInFileToUploadGuids,
            long createdCsetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            Dictionary<Guid, FileToUploadInfo> filesToUpload =
                DataQueryFactory.Get().GetFilesToUploadInfoIndexedById(
                    orgId, repId, checkedInFileToUploadGuids);

            List<Guid> missingGuids = new List<Guid>(0);
            foreach (Guid guid in checkedInFileToUploadGuids)
            {
                if (guid == Guid.Empty)
                {
                    continue;
                }

                if (!filesToUpload.TryGetValue(guid,
                    out FileToUploadInfo info)
                    || !info.IsComplete)
                {
                    missingGuids.Add(guid);
                }
            }

            if (missingGuids.Count == 0)
            {
                return;
            }

            // The changeset is deleted under the caller's transaction id before the throw, so the
            // check-in does not leave a changeset that references absent data.
            GetItemHandler().DeleteChangeset(
                orgId,
                repId,
                createdCsetId,
                trId,
                user,
                clientMachine);

            throw new Exception("Missing data " + string.Join(", ", missingGuids) + " (cleaned during check-in).");
        }

        /// <summary>
        /// Pairs the hash stored with the revision with the hash used to verify the client's
        /// expectation. The second may equal the first or be empty.
        /// </summary>
        private readonly struct StoreFromDataStreamResult
        {
            internal readonly HashInfo RevisionHashInfo;
            internal readonly HashInfo IntegrityHashInfo;

            internal StoreFromDataStreamResult(
                HashInfo revisionHashInfo,
                HashInfo integrityHashInfo)
            {
                RevisionHashInfo = revisionHashInfo;
                IntegrityHashInfo = integrityHashInfo;
            }
        }

        /// <summary>
        /// Reserves or reuses a revision id for dataId, then writes all segments. If storing
        /// throws, the written data and the upload record are removed before the exception is
        /// rethrown.
        /// </summary>
        private static UploadFileResult DoTryStoreFile(
            uint orgId,
            RepId repId,
            Guid dataId,
            Stream dataStream,
            long dataSize,
            HashAlgorithmType revisionHashAlgorithm,
            HashAlgorithmType integrityHashAlgorithm,
            bool bSkipCompression,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            ulong segmentsCount = GetSegmentsCount(dataSize);

            // When a record for dataId already exists, its revision id is reused, so a repeated
            // upload writes its segments to that same revision.
            int newRevId = SaveNewFileToUpload(
                orgId, repId, dataId, segmentsCount);

            StoreFromDataStreamResult storeResult;
            try
            {
                storeResult = StoreFromDataStream(
                    orgId,
                    repId,
                    newRevId,
                    segmentsCount,
                    dataStream,
                    revisionHashAlgorithm,
                    integrityHashAlgorithm,
                    dataSize,
                    bSkipCompression,
                    trId,
                    user,
                    clientMachine);
            }
            catch
            {
                DeleteFileToUpload(
                    orgId,
                    repId,
                    dataId,
                    newRevId,
                    trId,
                    user,
                    clientMachine);
                throw;
            }

            return new UploadFileResult(storeResult.RevisionHashInfo,
                                        storeResult.IntegrityHashInfo,
                                        newRevId);
        }

        /// <summary>
        /// Reads the stream one segment at a time into a pooled buffer and feeds each raw chunk to
        /// the hashers before compression. It then stores the chunk, compressed or not, as segment
        /// number n.
        /// </summary>
        private static StoreFromDataStreamResult StoreFromDataStream(
            uint orgId,
            RepId repId,
            long newRevId,
            ulong segmentsCount,
            Stream dataStream,
            HashAlgorithmType revisionHashAlgorithm,
            HashAlgorithmType integrityHashAlgorithm,
            long dataSize,
            bool bSkipCompression,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            FlexibleBufferPool bufferPool = FlexibleBufferPool.Shared;
            // Compression and resizing can replace this array, so the finally block returns
            // whatever dataBuffer refers to at that point.
            byte[] dataBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(SEGMENT_SIZE);
            try
            {
                // The second hasher exists only when an integrity algorithm is set and differs
                // from the revision algorithm; otherwise it is null.
                using (IHashingAlgorithm hashAlgorithm = CryptoServices.GetHashAlgorithmFromType(
                    revisionHashAlgorithm, dataSize))
                using (IHashingAlgorithm integrityHashAlgorithmInstance =
                    integrityHashAlgorithm == revisionHashAlgorithm ||
                    integrityHashAlgorithm == HashAlgorithmType.None
                        ? null
                        : CryptoServices.GetHashAlgorithmFromType(
                            integrityHashAlgorithm, dataSize))
                {
                    for (ulong segment = 0; segment < segmentsCount; segment++)
                    {
                        // Every segment except the last is full, and the last one takes the
                        // remainder. For example, with 10485760 bytes and 3 segments, segment 2
                        // reads 10485760 - 2 * 4194304 = 2097152 bytes.
                        int dataLength = (segment + 1 < segmentsCount)
                                         ? SEGMENT_SIZE
                                         : (int)(dataSize - (long)(segment * SEGMENT_SIZE));

                        // Compression can swap dataBuffer for a different pooled array, and a
                        // caller-supplied segmentsCount can make the last length exceed
                        // SEGMENT_SIZE, so capacity is rechecked on every pass.
                        if (dataBuffer.Length < dataLength)
                        {
                            bufferPool.ReturnBuffer(dataBuffer);
                            dataBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(dataLength);
                        }

                        // ReadSegment either fills exactly dataLength bytes or throws, so a stream
                        // that ends early aborts the whole store.
                        ReadSegment(dataStream, dataLength, dataBuffer);

                        // Hashing runs on the uncompressed bytes, so the resulting hashes do not
                        // depend on the compression setting.
                        hashAlgorithm.TransformBlock(
                            dataBuffer, 0, dataLength, null, 0);
                        if (integrityHashAlgorithmInstance != null)
                        {
                            integrityHashAlgorithmInstance.TransformBlock(
                                dataBuffer, 0, dataLength, null, 0);
                        }

                        var compressionType = bSkipCompression ?
                                              EnumCompressionType.None :
                                              EnumCompressionType.ZLib;
                        // This call can replace dataBuffer and dataLength by reference. The
                        // returned flag decides which CompressionType is recorded with the
                        // segment.
                        bool bIsCompressed = Compression.TryCompressUsingBufferPool(compressionType,
                            ref dataBuffer,
                            ref dataLength,
                            bufferPool);

                        bool bIsLast = (segment == segmentsCount - 1);

                        ObjectDataInfoWithSize objectData = BuildObjectDataInfo(
                            dataBuffer, dataLength, bIsCompressed, bIsLast);

                        GetItemHandler().SetObjectData(
                            orgId,
                            repId,
                            newRevId,
                            objectData,
                            segment,
                            trId,
                            user,
                            clientMachine);
                    }

                    // A zero-length final block only completes the hash; all of the data already
                    // went through TransformBlock.
                    hashAlgorithm.TransformFinalBlock(dataBuffer, 0, 0);
                    if (integrityHashAlgorithmInstance != null)
                    {
                        integrityHashAlgorithmInstance.TransformFinalBlock(dataBuffer, 0, 0);
                    }

                    HashInfo revisionHashInfo = new HashInfo(revisionHashAlgorithm, hashAlgorithm.Hash);
                    // None yields an empty integrity hash. An integrity algorithm equal to the
                    // revision algorithm reuses the revision hash instead of computing it a second
                    // time.
                    HashInfo integrityHashInfo = integrityHashAlgorithm == HashAlgorithmType.None
                        ? HashInfo.Empty
                        : integrityHashAlgorithmInstance == null
                            ? revisionHashInfo
                            : new HashInfo(integrityHashAlgorithm, integrityHashAlgorithmInstance.Hash);
                    return new StoreFromDataStreamResult(revisionHashInfo, integrityHashInfo);
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(dataBuffer);
            }
        }

        private readonly struct UploadFileResult
        {
            internal readonly HashInfo RevisionHashInfo;
            internal readonly HashInfo IntegrityHashInfo;
            internal readonly int NewRevisionId;

            internal UploadFileResult(HashInfo revisionHashInfo, HashInfo integrityHashInfo, int newRevisionId)
            {
                RevisionHashInfo = revisionHashInfo;
                IntegrityHashInfo = integrityHashInfo;
                NewRevisionId = newRevisionId;
            }
        }

        /// <summary>
        /// Gets or creates the record's revision id, reads segmentSize bytes, checks them against
        /// segmentHash, then compresses and stores them under the caller-given segment index. Only
        /// the last segment updates the record's total size, segment count and full hash.
        /// </summary>
        private static bool DoTryStoreSegment(
            uint orgId,
            RepId repId,
            Guid dataId,
            ulong segment,
            bool bIsLast,
            Stream dataStream,
            int segmentSize,
            HashInfo segmentHash,
            HashInfo fullFileHash,
            bool bSkipCompression,
            Guid trId,
            SEID user,
            string clientMachine,
            out int newRevId)
        {
            // The record is fetched or created before the hash check, so a rejected segment still
            // leaves the record and its revision id in place.
            newRevId = DataStoreFactory.Get().GetRevIdOrSaveNewFileToUploadInfo(
                    orgId, repId, dataId, SystemDateTime.GetFullTimestamp());

            FlexibleBufferPool bufferPool = FlexibleBufferPool.Shared;
            byte[] dataBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(SEGMENT_SIZE);
            try
            {
                ReadSegment(dataStream, segmentSize, dataBuffer);

                if (!IsValidContent(dataBuffer, segmentSize, segmentHash))
                {
                    return false;
                }

                int dataLength = segmentSize;
                var compressionType = bSkipCompression ?
                                      EnumCompressionType.None :
                                      EnumCompressionType.ZLib;
                bool bIsCompressed = Compression.TryCompressUsingBufferPool(
                    compressionType,
                    ref dataBuffer,
                    ref dataLength,
                    bufferPool);

                ObjectDataInfoWithSize objectData = BuildObjectDataInfo(
                    dataBuffer, dataLength, bIsCompressed, bIsLast);

                GetItemHandler().SetObjectData(
                    orgId, repId, newRevId, objectData, segment, Constants.IMPLICIT_TRANSACTION,
                    user, CmEnvironment.MachineName);
            }
            finally
            {
                bufferPool.ReturnBuffer(dataBuffer);
            }

            // Segments other than the last return here, leaving the record's totals untouched.
            if (!bIsLast)
            {
                return true;
            }

            // Assumes every earlier segment was full. For example, last index 2 with 2097152 bytes
            // gives 4194304 * 2 + 2097152 = 10485760 bytes and 3 segments. The long cast keeps the
            // multiplication in 64-bit.
            long totalSize = SEGMENT_SIZE * (long)segment + segmentSize;

            DataStoreFactory.Get().UpdateFileToUploadTotalSizeAndSegmentsCountAndHash(
                orgId, repId,
                dataId, totalSize, (int)segment + 1, fullFileHash,
                SystemDateTime.GetFullTimestamp());

            return true;
        }

        /// <summary>
        /// Records the final size and revision hash. The segment count was already stored when the
        /// record was created.
        /// </summary>
        private static void FinalizeFileToUpload(
            uint orgId,
            RepId repId,
            Guid dataId,
            long dataSize,
            HashInfo revisionHash)
        {
            DataStoreFactory.Get().UpdateFileToUploadTotalSizeAndHash(
                    orgId,
                    repId,
                    dataId,
                    dataSize,
                    revisionHash,
                    SystemDateTime.GetFullTimestamp());
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. A zero read before
        /// length bytes arrive means the stream has ended, and an IOException is thrown.
        /// </summary>
        private static void ReadSegment(Stream content, int length, byte[] dataBuffer)
        {
            int position = 0;

            while (position < length)
            {
                int read = content.Read(dataBuffer, position, length - position);

                if (read == 0)
                {
                    throw new IOException("Can't read content");
                }

                position += read;
            }
        }

        /// <summary>
        /// An empty hash accepts any content. Otherwise the bytes are hashed with the hash's own
        /// algorithm and compared byte for byte.
        /// </summary>
        private static bool IsValidContent(
            byte[] dataBuffer,
            int dataLength,
            HashInfo segmentHash)
        {
            if (segmentHash.IsEmpty)
            {
                return true;
            }

            byte[] actualSegmentHash = CryptoServices.ComputeHash(
                segmentHash.HashAlgorithm,
                dataBuffer,
                0,
                dataLength);

            return segmentHash.Hash.SequenceEqual(actualSegmentHash);
        }

        /// <summary>
        /// An existing record for dataId returns its revision id unchanged. Otherwise one new
        /// object id is allocated and recorded together with the expected segment count.
        /// </summary>
        internal static int SaveNewFileToUpload(
            uint orgId,
            RepId repId,
            Guid dataId,
            ulong segmentsCount)
        {
            FileToUploadInfo existingFileToUploadInfo =
                DataQueryFactory.Get().GetFileToUploadInfo(
                    orgId,
                    repId,
                    dataId);

            if (!existingFileToUploadInfo.IsEmpty)
            {
                return existingFileToUploadInfo.NewRevisionId;
            }

            // Convert.ToInt32 throws OverflowException if the reserved id does not fit in an int.
            int newRevId = Convert.ToInt32(
                DataQueryFactory.Get().GetNextRepositoryObjectIds(
                    orgId, repId, 1)[0]);

            DataStoreFactory.Get().SaveFileToUploadInfo(
                orgId,
                repId,
                newRevId,
                dataId,
                (int)segmentsCount,
                SystemDateTime.GetFullTimestamp());
            return newRevId;
        }

        /// <summary>
        /// Removes the revision's stored data first, then the upload record for dataId.
        /// </summary>
        private static void DeleteFileToUpload(
            uint orgId, RepId repId, Guid dataId, int newRevId,
            Guid trId, SEID user, String clientMachine)
        {
            GetItemHandler().RemoveFilesData(
                orgId, repId, new long[] { newRevId }, trId, user, clientMachine);

            DataStoreFactory.Get().DeleteFilesToUploadInfo(
                orgId, repId, new System.Collections.Generic.List<Guid>() { dataId });
        }

        /// <summary>
        /// Length is the stored length, which may be the compressed length, and the buffer itself
        /// may be longer than that.
        /// </summary>
        private static ObjectDataInfoWithSize BuildObjectDataInfo(
            byte[] dataBuffer,
            int segmentSize,
            bool bIsCompressed,
            bool bIsLast)
        {
            ObjectDataInfoWithSize result = new ObjectDataInfoWithSize();

            result.Data = dataBuffer;
            result.Length = segmentSize;
            result.CompressionType = bIsCompressed ?
                EnumCompressionType.ZLib : EnumCompressionType.None;
            result.DataType = EnumDataType.enData;
            result.bLastSegment = bIsLast;
            return result;
        }

        /// <summary>
        /// The item handler is looked up by name from the service registry on every call.
        /// </summary>
        private static IServerItemHandler GetItemHandler()
        {
            return ServiceGarage.Get().FindService<IServerItemHandler>(
                "ItemHandler");
        }

        /// <summary>
        /// Equals 4194304 bytes. All the segment arithmetic in this class assumes every segment
        /// except the last has exactly this size.
        /// </summary>
        const int SEGMENT_SIZE = 4 * 1024 * 1024;
    }
}
