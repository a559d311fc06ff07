/*
 * Reads a revision's stored content from the database one segment at a time and either writes it
 * to a stream or temporary file or returns it segment by segment through SegmentReader. Every path
 * goes through ReadSegmentData, which reads the segment with a blob query and falls back to an
 * external-data request when the first request leaves it unsolved. It also turns archived, purged
 * or undecryptable content into CmException keys. Compressed segments are expanded before they are
 * written or returned. Buffers come from FlexibleBufferPool and go back in finally blocks or on
 * Dispose, and a temporary-file writer deletes its file on any failure before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Compression = Codice.CM.Common.Compression;
using Codice.CM.Data;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Server
{
    public static class DataFromDB
    {
        /// <summary>
        /// Pull-style reader over one revision: each ReadNext returns the next segment's plain
        /// bytes as a view over buffers the reader owns and reuses, so callers must consume it
        /// before calling ReadNext again or disposing.
        /// </summary>
        internal sealed class SegmentReader : IDisposable
        {
            internal static SegmentReader Open(
                uint orgId,
                RepId repId,
                long revId,
                long revisionSize,
                FlexibleBufferPool bufferPool)
            {
                // The read buffer is the revision size capped at 4 MB; a 1,000-byte revision
                // requests 1,000 bytes and a 10 MB revision requests 4 MB.
                int bufferSize = (int)Math.Min(revisionSize, 4 * MB);

                PacketFileReader.FileData fileData = new PacketFileReader.FileData();
                // An empty revision gets an empty array, so no pool buffer is requested for it.
                fileData.Data = (bufferSize == 0)
                    ? Array.Empty<byte>()
                    : bufferPool.TakeBufferUsingConfiguredWaitTime(bufferSize);

                return new SegmentReader(orgId, repId, revId, revisionSize, bufferSize,
                    fileData, bufferPool);
            }

            internal ReadOnlyMemory<byte> ReadNext(SEID user, out bool bLast)
            {
                ObjectDisposedException.ThrowIf(mbDisposed, this);

                // Once the last segment has been returned, further calls fail instead of asking
                // the database for a segment past the end.
                if (mbEof)
                    throw new InvalidOperationException(
                        $"Revision {mRevId} was already read to the end");

                // The counter advances before the read, so a failed read still moves to the next
                // segment number.
                ulong segment = mNextSegment++;

                try
                {
                    int size;
                    EnumCompressionType compression;
                    // ReadSegmentData returns false only for segment 0 of a revision recorded as
                    // empty, so an empty revision yields one empty result with bLast set.
                    if (!ReadSegmentData(
                            mOrgId, mRepId, mRevId, segment, ref mFileData, null,
                            user, out size, out compression))
                    {
                        mbEof = bLast = true;
                        return ReadOnlyMemory<byte>.Empty;
                    }

                    mbEof = bLast = mFileData.bLastSegment;

                    // Uncompressed data is returned straight from the read buffer without copying.
                    if (compression == EnumCompressionType.None)
                        return mFileData.Data.AsMemory(0, size);

                    // The decompression buffer is taken on the first compressed segment only and
                    // is reused for later ones.
                    if (mUncompressed == null)
                        mUncompressed = mBufferPool.TakeBufferUsingConfiguredWaitTime(mBufferSize);

                    int uncompressedSize = Compression.Uncompress(
                        compression, mFileData.Data, size, mUncompressed);

                    return mUncompressed.AsMemory(0, uncompressedSize);
                }
                catch (Exception ex) when (ex is not CmException)
                {
                    throw new InvalidOperationException(
                        $"There was an error reading or decompressing revision {mRevId} " +
                        $"segment {segment}: {ex.Message}", ex);
                }
            }

            /// <summary>
            /// Safe to call twice; mUncompressed is still null here if no compressed segment was
            /// read.
            /// </summary>
            public void Dispose()
            {
                if (mbDisposed)
                    return;

                mbDisposed = true;

                mBufferPool.ReturnBuffer(mFileData.Data);
                mFileData.Data = null;

                mBufferPool.ReturnBuffer(mUncompressed);
                mUncompressed = null;
            }

            SegmentReader(
                uint orgId,
                RepId repId,
                long revId,
                long revisionSize,
                int bufferSize,
                PacketFileReader.FileData fileData,
                FlexibleBufferPool bufferPool)
            {
                mOrgId = orgId;
                mRepId = repId;
                mRevId = revId;
                mRevisionSize = revisionSize;
                mBufferSize = bufferSize;
                mFileData = fileData;
                mBufferPool = bufferPool;
            }

            PacketFileReader.FileData mFileData;
            byte[] mUncompressed;
            /// <summary>
            /// Starts at 0 and is advanced by every ReadNext call.
            /// </summary>
            ulong mNextSegment;
            bool mbEof;
            bool mbDisposed;
            readonly uint mOrgId;
            readonly RepId mRepId;
            readonly long mRevId;
            readonly long mRevisionSize;
            readonly int mBufferSize;
            readonly FlexibleBufferPool mBufferPool;
        }

        /// <summary>
        /// Writes the whole revision without a decryptor to a new temporary path; the caller owns
        /// the returned file and must delete it.
        /// </summary>
        public static string WriteToTemporaryFile(
            uint orgId,
            RepId repId,
            long revId,
            SEID user)
        {
            string path = TempPath.GetTempFilePath();
            DecryptAndWriteToTemporaryFile(orgId, repId, revId, path, null, user);
            return path;
        }

        public static string DecryptAndWriteToTemporaryFileWithExtension(
            uint orgId,
            RepId repId,
            long revId,
            string extension,
            IDataDecryptor decryptor,
            SEID user)
        {
            string path = TempPath.GetTempFilePathWithExtension(extension);
            DecryptAndWriteToTemporaryFile(orgId, repId, revId, path, decryptor, user);
            return path;
        }

        /// <summary>
        /// FileMode.Create truncates any existing file, and FileShare.Read lets other readers open
        /// it while it is being written. On any failure the partly written file is deleted and the
        /// exception rethrown.
        /// </summary>
        public static void DecryptAndWriteToTemporaryFile(
            uint orgId,
            RepId repId,
            long revId,
            string path,
            IDataDecryptor decryptor,
            SEID user)
        {
            try
            {
                using (FileStream fsOut = new FileStream(
                           path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    DecryptAndWriteToStream(orgId, repId, revId, fsOut, decryptor, user);
                }
            }
            catch (Exception)
            {
                DeleteTemporaryFile(path);
                throw;
            }
        }

        /// <summary>
        /// Writes exactly one segment, decompressed, and does not check whether that segment is the
        /// last.
        /// </summary>
        public static string WriteSegmentToTemporaryFile(
            uint orgId,
            RepId repId,
            long revId,
            ulong segment,
            SEID user)
        {
            string path = TempPath.GetTempFilePathWithExtension(string.Empty);

            try
            {
                using (FileStream fsOut = new FileStream(
                           path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    WriteSegmentToStream(orgId, repId, revId, segment, fsOut, user);
                }
            }
            catch (Exception)
            {
                DeleteTemporaryFile(path);
                throw;
            }

            return path;
        }

        /// <summary>
        /// The stream is written to but not disposed; the caller keeps ownership of it.
        /// </summary>
        public static void WriteToStream(
            uint orgId,
            RepId repId,
            long revId,
            Stream stream,
            SEID user)
        {
            DecryptAndWriteToStream(orgId, repId, revId, stream, null, user);
        }

        /// <summary>
        /// Writes a byte range that spans segments. For example, with segments 2 to 4, an offset of
        /// 100 and a last size of 500, segment 2 writes 4 MB minus 100 bytes starting at byte 100,
        /// segment 3 writes 4 MB and segment 4 writes 500 bytes. If the first segment is greater
        /// than the last, the file stays empty.
        /// </summary>
        public static string WriteRangeToTemporaryFile(
            uint orgId,
            RepId repId,
            long revId,
            ulong firstSegment,
            ulong lastSegment,
            int firstSegmentOffset,
            int lastSegmentDataSize,
            SEID user)
        {
            string path = TempPath.GetTempFilePath();

            try
            {
                using (FileStream fsOut = new FileStream(
                           path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    PacketFileReader.FileData fileData = new PacketFileReader.FileData();
                    // One 4 MB buffer is reused for every segment in the range.
                    fileData.Data = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                        MB * 4);

                    try
                    {
                        for (ulong segment = firstSegment; segment <= lastSegment; segment++)
                        {
                            // The offset applies only to the first segment; when first and last
                            // are the same segment, both the offset and lastSegmentDataSize apply
                            // to it.
                            int offset = (segment == firstSegment) ? firstSegmentOffset : 0;

                            int? segLastPlainDataSize = segment == lastSegment
                                ? lastSegmentDataSize
                                : (4 * MB) - offset;

                            ReadSegmentIntoStream(
                                orgId, repId, revId, segment, offset, segLastPlainDataSize,
                                ref fileData, null, fsOut, user);
                        }
                    }
                    finally
                    {
                        FlexibleBufferPool.Shared.ReturnBuffer(fileData.Data);
                    }
                }
            }
            catch (Exception)
            {
                DeleteTemporaryFile(path);
                throw;
            }

            return path;
        }

        /// <summary>
        /// Loops from segment 0 until a read marks fileData as the last segment, either through
        /// ReadFileData or through the empty-revision path in ReadSegmentData. The buffer is 5 MB
        /// when a decryptor is given and 4 MB otherwise.
        /// </summary>
        static void DecryptAndWriteToStream(
            uint orgId,
            RepId repId,
            long revId,
            Stream stream,
            IDataDecryptor decryptor,
            SEID user)
        {
            PacketFileReader.FileData fileData = new PacketFileReader.FileData();
            fileData.Data = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                decryptor != null ? 5 * MB : 4 * MB);

            try
            {
                ulong segment = 0;

                while (!fileData.bLastSegment)
                {
                    ReadSegmentIntoStream(
                        orgId, repId, revId, segment++, 0, null, ref fileData, decryptor,
                        stream, user);
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(fileData.Data);
            }
        }

        static void WriteSegmentToStream(
            uint orgId,
            RepId repId,
            long revId,
            ulong segment,
            Stream stream,
            SEID user)
        {
            PacketFileReader.FileData fileData = new PacketFileReader.FileData();
            fileData.Data = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                4 * MB);

            try
            {
                ReadSegmentIntoStream(
                    orgId, repId, revId, segment, 0, null, ref fileData, null,
                    stream, user);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(fileData.Data);
            }
        }

        /// <summary>
        /// When ReadSegmentData reports an empty revision, nothing is written to the stream.
        /// </summary>
        static void ReadSegmentIntoStream(
            uint orgId,
            RepId repId,
            long revId,
            ulong segment,
            int offset,
            int? plainDataSize,
            ref PacketFileReader.FileData fileData,
            IDataDecryptor decryptor,
            Stream stream,
            SEID user)
        {
            int size;
            EnumCompressionType compression;

            if (!ReadSegmentData(orgId, repId, revId, segment, ref fileData,
                decryptor, user, out size, out compression))
                return;

            WriteDataToStream(
                fileData.Data, size, offset, plainDataSize,
                compression, stream);
        }

        /// <summary>
        /// Returns true with the raw, possibly compressed, bytes in fileData.Data and their length
        /// in size. Returns false only for segment 0 of an empty non-symlink revision, after
        /// marking it as the last segment. Every other missing or unusable segment throws.
        /// </summary>
        static bool ReadSegmentData(
            uint orgId,
            RepId repId,
            long revId,
            ulong segment,
            ref PacketFileReader.FileData fileData,
            IDataDecryptor decryptor,
            SEID user,
            out int size,
            out EnumCompressionType compression)
        {
            // A fresh builder per call; its packet buffer is released in the finally below, after
            // fileData has been filled.
            DataPacketBuilder builder = new DataPacketBuilder();

            try
            {
                DataPacket packet = ReadDataFromDB(
                    orgId, repId, revId, segment, builder, user);

                // Encrypted content that cannot be decrypted raises CANNOT_DECRYPT_DATA; the catch
                // below turns that into SERVER_ENCRYPTION_NEEDED, naming the organization's
                // server.
                packet.EnableFailOnNotDecryptedData();
                packet.SetCryptoInfo(decryptor, null);

                // The outputs get their defaults before any path can return.
                size = 0;
                compression = EnumCompressionType.None;

                PacketFileReader reader = packet.GetReader();

                try
                {
                    if (reader.Eof())
                    {
                        // A segment with no data is acceptable only as segment 0 of a revision
                        // recorded with size 0 that is not a symlink; a zero-size symlink or any
                        // later segment gives READ_BLOB_ERROR.
                        if (segment == 0 && IsEmptyFile(orgId, repId, revId))
                        {
                            fileData.bLastSegment = true;
                            return false;
                        }

                        throw new CmException("READ_BLOB_ERROR", revId, segment, repId);
                    }

                    size = reader.ReadFileData(ref fileData);
                }
                finally
                {
                    // The reader is closed even when ReadFileData throws.
                    reader.CloseRead();
                }

                compression = (EnumCompressionType)fileData.compression;

                // NoneExternal marks content kept outside the database; it is never returned, and
                // the error tells purged data apart from archived data.
                if (compression == EnumCompressionType.NoneExternal)
                {
                    if (ExternalDataInfo.IsPurgedExternalData(
                            fileData.Data, size))
                        throw new CmException(
                            "CANNOT_RETRIEVE_PURGED_DATA", revId, repId);

                    throw new CmException(
                        "CANNOT_RETRIEVE_ARCHIVED_DATA", revId, repId);
                }

                return true;
            }
            catch (CmException ex) when (
                ex.KeyMessage == "CANNOT_DECRYPT_DATA")
            {
                throw new CmException(
                    "SERVER_ENCRYPTION_NEEDED",
                    ServerSettings
                        .Get()
                        .GetFullServerForOrganization(orgId));
            }
            finally
            {
                builder.Packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Asks for the segment as regular data first. If the request stays unsolved, the unsolved
        /// entry is dropped and the same builder is asked again for external data. EndWrite runs in
        /// every case so the packet can then be read.
        /// </summary>
        static DataPacket ReadDataFromDB(
            uint orgId,
            RepId repId,
            long revId,
            ulong segment,
            DataPacketBuilder builder,
            SEID user)
        {
            DataRequest request = new DataRequest();
            request.objId = revId;
            request.segment = segment;
            request.type = EnumDataType.enData;

            try
            {
                DataQueryFactory.GetBlobQuery().ReadDataForObjects(
                    orgId, repId, new DataRequest[] { request }, builder, user);

                if (builder.Unsolved.Count == 0)
                    return builder.Packet;

                builder.DeleteUnsolved(request.objId, request.segment);

                request.type = EnumDataType.enExternal;

                DataQueryFactory.GetBlobQuery().ReadDataForObjects(
                    orgId, repId, new DataRequest[] { request }, builder, user);

                return builder.Packet;
            }
            finally
            {
                builder.GetWriter().EndWrite();
            }
        }

        /// <summary>
        /// Copies plain data straight from the buffer, or decompresses it into a scratch buffer
        /// first. Without plainDataSize it writes the whole segment; callers pass a nonzero offset
        /// only together with plainDataSize.
        /// </summary>
        static void WriteDataToStream(
            byte[] buffer,
            int size,
            int offset,
            int? plainDataSize,
            EnumCompressionType compression,
            Stream stream)
        {
            if (compression == EnumCompressionType.None)
            {
                stream.Write(buffer, offset, plainDataSize.GetValueOrDefault(size));
                return;
            }

            // A 5 MB scratch buffer is taken for each compressed segment and returned once that
            // segment has been written.
            byte[] decompressBuffer =
                FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(MB * 5);

            try
            {
                int decompressSize = Compression.Uncompress(
                    compression, buffer, size, decompressBuffer);

                stream.Write(decompressBuffer, offset, plainDataSize.GetValueOrDefault(decompressSize));
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(decompressBuffer);
            }
        }

        /// <summary>
        /// A null revision info counts as not empty, so a missing first segment of an unknown
        /// revision ends in READ_BLOB_ERROR.
        /// </summary>
        static bool IsEmptyFile(uint orgId, RepId repId, long revId)
        {
            List<long> revIds = new List<long> { revId };

            RevisionInfo revInfo = DataQueryFactory.Get().GetRevisionInfos(orgId, repId, revIds)[0];

            return revInfo != null &&
                    revInfo.Size == 0 &&
                    revInfo.Type != EnumRevisionType.enSymLink;
        }

        /// <summary>
        /// Delete errors are swallowed so the caller's rethrow keeps the original exception.
        /// </summary>
        static void DeleteTemporaryFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception) { }
        }

        const int MB = 1024 * 1024;
    }
}
