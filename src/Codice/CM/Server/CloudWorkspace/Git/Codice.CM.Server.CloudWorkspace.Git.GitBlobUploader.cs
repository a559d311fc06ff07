/*
 * Streams Git blob contents into the blob store through one "git cat-file --batch" process. Hex
 * SHAs are written to its stdin while blob bodies are read from its stdout in the same order.
 * Empty and small blobs are gathered into batches that are saved on a background task, with at
 * most one batch in flight. Blobs larger than one segment are cut into segments and written one
 * after another. LFS pointer blobs are not stored and are reported as LFS revisions instead.
 * Pooled buffers belong to their ObjectData until FlushAsync or the error path returns them, and
 * the result holds one item per entry in entry order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.CM.Server.CloudWorkspace.Git.Lfs;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class GitBlobUploader
    {
        internal static async Task<List<GitCheckinItemData>> UploadAllAsync(
            string gitRepositoryPath,
            IReadOnlyList<GitTreeEntry> entries,
            IReadOnlyList<long> revIds,
            uint orgId,
            RepId repId,
            IBlobStore blobStore,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // revIds is matched to entries by index, so revIds[i] becomes the revision id of
            // entries[i].
            if (entries.Count != revIds.Count)
                throw new ArgumentException(
                    "revIds count must match entries count", nameof(revIds));

            List<GitCheckinItemData> result =
                new List<GitCheckinItemData>(entries.Count);

            // With no entries, git is never started.
            if (entries.Count == 0)
                return result;

            GitCommand command = new GitCommand(
                gitRepositoryPath,
                new List<string>(2) { "cat-file", "--batch" },
                null,
                null,
                allowedGitProtocols);

            GitProcessHandle handle = await GitProcessRunner
                .StartAsync(command, bufferPool, bStdOut: true, ct)
                .ConfigureAwait(false);

            Task? writerTask = null;
            try
            {
                // Writing runs alongside reading, so git is never stalled by a full pipe on one
                // side while the other side waits.
                writerTask = WriteShasAsync(handle.StandardInput, entries, ct);
                await ReadBlobsAsync(
                    handle.StandardOutput,
                    entries,
                    revIds,
                    orgId,
                    repId,
                    blobStore,
                    bufferPool,
                    result,
                    ct).ConfigureAwait(false);

                await writerTask.ConfigureAwait(false);
                // Cleared so the finally block does not await a writer that already finished.
                writerTask = null;
                await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // On failure the process is disposed first. The writer is then awaited with its
                // exception swallowed, so the original exception is the one that propagates.
                await handle.DisposeAsync().ConfigureAwait(false);
                if (writerTask != null)
                {
                    try { await writerTask.ConfigureAwait(false); }
                    catch { }
                }
            }

            return result;
        }

        /// <summary>
        /// Reuses one 41-byte line, so each entry's SHA must be exactly 40 bytes.
        /// </summary>
        static async Task WriteShasAsync(
            Stream stdin,
            IReadOnlyList<GitTreeEntry> entries,
            CancellationToken ct)
        {
            byte[] line = new byte[41]; // 40 hex chars + LF
            line[HEX_SHA_LENGTH] = LF;
            for (int i = 0; i < entries.Count; ++i)
            {
                Buffer.BlockCopy(entries[i].HexSha, 0, line, 0, HEX_SHA_LENGTH);
                await stdin.WriteAsync(line.AsMemory(0, line.Length), ct)
                    .ConfigureAwait(false);
            }
            await stdin.FlushAsync(ct).ConfigureAwait(false);
            // Closing stdin signals end of input to git, which lets the process finish once every
            // request is answered.
            stdin.Close();
        }

        /// <summary>
        /// For each entry it reads the header, flushes the batch if needed, reads the body, then
        /// consumes the trailing LF. Steps must stay in this order to keep in step with git's
        /// output.
        /// </summary>
        static async Task ReadBlobsAsync(
            Stream stdout,
            IReadOnlyList<GitTreeEntry> entries,
            IReadOnlyList<long> revIds,
            uint orgId,
            RepId repId,
            IBlobStore blobStore,
            FlexibleBufferPool bufferPool,
            List<GitCheckinItemData> result,
            CancellationToken ct)
        {
            GitCatFileBatchReader reader =
                new GitCatFileBatchReader(stdout, bufferPool);
            Batch batch = new Batch();

            // Fire-and-forget writes for small files and multipart data. The
            // next batch-flush awaits previousFlush so on-disk memory stays
            // bounded at one in-flight batch. The wait is instant when
            // CPU-bound work isn't the bottleneck.
            Task previousFlush = Task.CompletedTask;

            try
            {
                for (int i = 0; i < entries.Count; ++i)
                {
                    GitTreeEntry entry = entries[i];
                    long revId = revIds[i];

                    // The header gives the blob size in bytes, which decides below whether the
                    // blob is empty, small or big.
                    long blobSize = await reader.ReadHeaderAsync(entry.HexSha, ct)
                        .ConfigureAwait(false);

                    // The 40 hex chars decode to the 20-byte object id that is reported as the
                    // blob's hash.
                    HashInfo blobHash = new HashInfo(
                        HashAlgorithmType.GitSha1Oid, DecodeHexSha(entry.HexSha));

                    // Flush before starting a new blob when adding it would
                    // cross a batch threshold, so every moved ObjectData keeps
                    // data we own and can return to the pool.
                    if (ShouldFlushBatch(batch, blobSize))
                    {
                        // Awaiting the earlier flush before starting a new one keeps at most one
                        // batch in flight.
                        await previousFlush.ConfigureAwait(false);
                        ct.ThrowIfCancellationRequested();
                        List<ObjectData> toWrite = batch.Datas;
                        // A fresh list is swapped in so the flush task owns toWrite alone and
                        // later reads cannot change it.
                        batch.Datas = new List<ObjectData>(INITIAL_BATCH_CAPACITY);
                        batch.Size = 0;
                        previousFlush = FlushAsync(
                            toWrite, orgId, repId, blobStore, bufferPool);
                    }

                    GitCheckinItemData ciData = await ReadBlobAsync(
                        reader, batch, revId, blobSize, entry.Path, blobHash,
                        orgId, repId, blobStore, bufferPool, ct)
                        .ConfigureAwait(false);

                    // Consume the LF that follows every blob body.
                    await reader.ReadTrailingNewlineAsync(ct).ConfigureAwait(false);

                    result.Add(ciData);
                }

                await previousFlush.ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();

                // Nothing is left to store when the last blob was big or an LFS pointer, or when
                // no blob was read.
                if (batch.Datas.Count == 0)
                    return;

                List<ObjectData> finalFlush = batch.Datas;
                batch.Datas = new List<ObjectData>(0);
                await FlushAsync(
                    finalFlush, orgId, repId, blobStore, bufferPool).ConfigureAwait(false);
            }
            catch
            {
                // The in-flight flush returns its own buffers. Only the unflushed batch is
                // released here before rethrowing.
                try { await previousFlush.ConfigureAwait(false); }
                catch { }

                ReturnBuffersInBatch(batch.Datas, bufferPool);
                throw;
            }
            finally
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// An empty batch never flushes, and neither does a blob of at least MAX_SEGMENT_SIZE.
        /// Otherwise a flush happens when the bytes would pass 4 MiB or the count has reached 2000.
        /// Example: a batch of 3 MiB plus a 2 MiB blob gives 5 MiB, which is over 4 MiB, so it
        /// flushes.
        /// </summary>
        static bool ShouldFlushBatch(Batch batch, long blobSize)
        {
            if (batch.Datas.Count == 0)
                return false;

            if (blobSize >= MAX_SEGMENT_SIZE)
                return false;

            return batch.Size + blobSize > MAX_SEGMENT_SIZE ||
                   batch.Datas.Count >= FLUSH_COUNT_THRESHOLD;
        }

        static async Task<GitCheckinItemData> ReadBlobAsync(
            GitCatFileBatchReader reader,
            Batch batch,
            long revId,
            long blobSize,
            string path,
            HashInfo blobHash,
            uint orgId,
            RepId repId,
            IBlobStore blobStore,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            // A size of 0 goes to the empty path and 1 up to 4194304 bytes to the small path.
            // Larger sizes, for example 4194305, are segmented.
            if (blobSize == 0)
                return ReadEmptyBlob(batch, revId);

            if (blobSize <= MAX_SEGMENT_SIZE)
                return await ReadSmallBlobAsync(
                    reader, batch, revId, (int)blobSize,
                    path, blobHash, bufferPool, ct).ConfigureAwait(false);

            return await ReadBigBlobAsync(
                reader, revId, blobSize, path, blobHash,
                orgId, repId, blobStore, bufferPool, ct).ConfigureAwait(false);
        }

        static GitCheckinItemData ReadEmptyBlob(Batch batch, long revId)
        {
            // The empty array has DataLen 0, so ReturnBuffersInBatch skips it and never hands it
            // to the pool.
            batch.Datas.Add(BuildObjectData(revId, Array.Empty<byte>(), 0, 0, true, 0));
            return BuildCheckinItemData(revId, 0, EMPTY_BLOB_HASH_INFO);
        }

        static async Task<GitCheckinItemData> ReadSmallBlobAsync(
            GitCatFileBatchReader reader,
            Batch batch,
            long revId,
            int blobSize,
            string path,
            HashInfo blobHash,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            int dataLen = blobSize;
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(dataLen);
            try
            {
                await reader.ReadExactAsync(buffer, 0, dataLen, ct).ConfigureAwait(false);

                // An LFS pointer is reported with the pointer's oid and size. The buffer is not
                // stored and is returned by the finally block.
                if (GitParseLfsPointer.TryParseLfsPointer(buffer, 0, dataLen, out GitLfsPointer pointer))
                    return BuildLfsCheckinItemData(revId, pointer);

                short compressionType = 0;
                // Extensions treated as already compressed are not compressed again. On success,
                // TryCompressUsingBufferPool may swap both buffer and dataLen through the ref
                // arguments.
                if (!WellKnownCompressedFiles.IsAlreadyCompressed(Path.GetExtension(path)) &&
                    Compression.TryCompressUsingBufferPool(
                        EnumCompressionType.ZLib, ref buffer, ref dataLen, bufferPool))
                {
                    // The stored compression type is 2 when compression succeeded and 0 otherwise.
                    compressionType = 2;
                }

                batch.Datas.Add(BuildObjectData(revId, buffer, dataLen, 0, true, compressionType));
                // The batch size counts the stored, possibly compressed length, not blobSize.
                batch.Size += dataLen;
                buffer = null; // ownership transferred to pending data
                return BuildCheckinItemData(revId, blobSize, blobHash);
            }
            finally
            {
                if (buffer != null)
                    bufferPool.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Cuts the body into segments of MAX_SEGMENT_SIZE. Example: 10 MiB gives segments 0, 1 and
        /// 2 of 4, 4 and 2 MiB, and only the last has bLast set, because remaining reaches 0.
        /// </summary>
        static async Task<GitCheckinItemData> ReadBigBlobAsync(
            GitCatFileBatchReader reader,
            long revId,
            long blobSize,
            string path,
            HashInfo blobHash,
            uint orgId,
            RepId repId,
            IBlobStore blobStore,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            // The compression choice is made once per blob from its extension.
            EnumCompressionType compressionType =
                WellKnownCompressedFiles.IsAlreadyCompressed(Path.GetExtension(path)) ?
                    EnumCompressionType.None : EnumCompressionType.ZLib;

            long remaining = blobSize;
            ulong segment = 0UL;
            Task pendingWrite = Task.CompletedTask;

            while (remaining > 0)
            {
                int chunk = (int)Math.Min(MAX_SEGMENT_SIZE, remaining);
                byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(chunk);
                try
                {
                    await reader.ReadExactAsync(buffer, 0, chunk, ct).ConfigureAwait(false);
                    remaining -= chunk;

                    if (compressionType == EnumCompressionType.ZLib &&
                        !Compression.TryCompressUsingBufferPool(
                            compressionType, ref buffer, ref chunk, bufferPool))
                    {
                        // Once a segment fails to compress, it and every later segment are stored
                        // uncompressed. Each ObjectData records its own compression type.
                        compressionType = EnumCompressionType.None;
                    }

                    // Serialize writes: at most one concurrent flush per blob.
                    await pendingWrite.ConfigureAwait(false);

                    // Cancellation is checked only after the previous write finished, so no write
                    // is left running when this throws.
                    ct.ThrowIfCancellationRequested();

                    List<ObjectData> toWrite = new List<ObjectData>(1);
                    toWrite.Add(BuildObjectData(
                        revId, buffer, chunk, segment, remaining == 0,
                        (short)compressionType));

                    buffer = null; // ownership transferred to toWrite
                    // The next chunk is read while this write runs.
                    pendingWrite = FlushAsync(
                        toWrite, orgId, repId, blobStore, bufferPool);
                }
                finally
                {
                    if (buffer != null)
                        bufferPool.ReturnBuffer(buffer);
                }

                ++segment;
            }

            // The item is returned only after the last segment is stored.
            await pendingWrite.ConfigureAwait(false);
            return BuildCheckinItemData(revId, blobSize, blobHash);
        }

        /// <summary>
        /// Runs the synchronous SaveFilesData on the thread pool. Buffers are returned whether the
        /// save succeeds or throws, so callers must not touch datas afterwards.
        /// </summary>
        static async Task FlushAsync(
            List<ObjectData> datas,
            uint orgId,
            RepId repId,
            IBlobStore blobStore,
            FlexibleBufferPool bufferPool)
        {
            try
            {
                await Task.Run(() =>
                    {
                        blobStore.SaveFilesData(orgId, repId, datas);
                    }).ConfigureAwait(false);
            }
            finally
            {
                ReturnBuffersInBatch(datas, bufferPool);
            }
        }

        static void ReturnBuffersInBatch(
            List<ObjectData> datas, FlexibleBufferPool bufferPool)
        {
            // batch.Datas entries own their Data byte[]. If they were already
            // moved into a pending task, the list is empty and this is a no-op.
            for (int i = 0; i < datas.Count; ++i)
            {
                // Entries with DataLen 0 hold the shared empty array and are skipped.
                if (datas[i].DataLen > 0)
                    bufferPool.ReturnBuffer(datas[i].Data);
            }
        }

        static ObjectData BuildObjectData(
            long revId,
            byte[] data,
            int dataLen,
            ulong segment,
            bool bLast,
            short compressionType)
        {
            // Every record is stored as DataInDB. Small and empty blobs use segment 0 with bLast
            // true.
            return new ObjectData
            {
                Data = data,
                DataLen = dataLen,
                CompressionType = compressionType,
                DataType = RevisionDataType.DataInDB,
                FIdObject = revId,
                Segment = segment,
                bLast = bLast,
            };
        }

        static GitCheckinItemData BuildCheckinItemData(
            long revId, long size, HashInfo hash)
        {
            return new GitCheckinItemData
            {
                NewId = revId,
                Hash = hash,
                Size = size,
                IsLfsStoredRevision = false,
            };
        }

        static GitCheckinItemData BuildLfsCheckinItemData(
            long revId, GitLfsPointer pointer)
        {
            return new GitCheckinItemData
            {
                NewId = revId,
                Hash = pointer.Oid,
                Size = pointer.Size,
                IsLfsStoredRevision = true,
            };
        }

        /// <summary>
        /// Turns 40 hex chars into 20 bytes, two chars per byte.
        /// </summary>
        static byte[] DecodeHexSha(byte[] hexSha)
        {
            byte[] result = new byte[hexSha.Length / 2];
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = (byte)((HexNibble(hexSha[i * 2]) << 4) |
                                   HexNibble(hexSha[i * 2 + 1]));
            }
            return result;
        }

        static byte HexNibble(byte c)
        {
            // Maps 'a'..'f' to 10..15 and digits to 0..9. Example: "7f" gives (7 << 4) | 15, which
            // is 127.
            return c >= 'a' ? (byte)(c - 'a' + 10) : (byte)(c - '0');
        }

        sealed class Batch
        {
            /// <summary>
            /// The sum of DataLen over Datas, used by ShouldFlushBatch.
            /// </summary>
            internal long Size;
            internal List<ObjectData> Datas =
                new List<ObjectData>(INITIAL_BATCH_CAPACITY);
        }

        const byte LF = 0x0a;
        const int HEX_SHA_LENGTH = 40;
        /// <summary>
        /// 4 MiB (4194304 bytes) is the cut between small and big blobs, the size of big-blob
        /// segments and the byte cap for batches.
        /// </summary>
        const int MAX_SEGMENT_SIZE = 4 * 1024 * 1024;
        const int FLUSH_BYTES_THRESHOLD = 4 * 1024 * 1024;
        const int FLUSH_COUNT_THRESHOLD = 2000;
        const int INITIAL_BATCH_CAPACITY = 256;
        /// <summary>
        /// The fixed hash reported for every zero-length blob instead of the entry's own decoded
        /// SHA.
        /// </summary>
        static readonly HashInfo EMPTY_BLOB_HASH_INFO = new HashInfo(
            HashAlgorithmType.GitSha1Oid,
            Convert.FromHexString("e69de29bb2d1d6434b8b29ae775ad8c2e48c5391"));
    }

    public class GitCheckinItemData : CheckinItemData
    {
        /// <summary>
        /// When true, Hash and Size come from the LFS pointer and describe the LFS object, not the
        /// stored blob.
        /// </summary>
        public bool IsLfsStoredRevision;
    }
}
