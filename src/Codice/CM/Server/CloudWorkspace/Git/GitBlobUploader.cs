using System;
using System.Buffers;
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
            // The lists are parallel: revIds[i] is the revision id stored for entries[i].
            if (entries.Count != revIds.Count)
                throw new ArgumentException(
                    "revIds count must match entries count", nameof(revIds));

            var result = new List<GitCheckinItemData>(entries.Count);

            if (entries.Count == 0)
                return result;

            // One cat-file --batch process streams every blob: one sha line in, a header, the
            // content and a newline out.
            GitCommand command = new(
                gitRepositoryPath,
                ["cat-file", "--batch"],
                null,
                null,
                allowedGitProtocols);

            GitProcessHandle handle = await GitProcessRunner.StartAsync(
                command, bufferPool, redirectStdin: true, ct)
                .ConfigureAwait(false);

            Task? writerTask = null;

            try
            {
                // Writing runs concurrently with reading so neither pipe fills up and stalls the
                // other side.
                writerTask = WriteShasAsync(handle.StandardInput, entries, ct);
                await ReadBlobsAsync(
                    handle.StandardOutput, entries, revIds,
                    orgId, repId, blobStore, bufferPool, result, ct)
                    .ConfigureAwait(false);
                // The writer is awaited and cleared before the exit wait, so the finally block
                // only deals with a writer left pending by an error.
                await writerTask.ConfigureAwait(false);
                writerTask = null;
                await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                await handle.DisposeAsync().ConfigureAwait(false);

                // On an error the writer may still be pending; disposing the process lets it finish. Its failure is expected here and ignored.
                if (writerTask != null)
                {
                    try { await writerTask.ConfigureAwait(false); }
                    catch { }
                }
            }

            return result;
        }

        private static async Task WriteShasAsync(
            Stream stdin,
            IReadOnlyList<GitTreeEntry> entries,
            CancellationToken ct)
        {
            // One reused line buffer: 40 hex characters followed by LF, 41 bytes.
            byte[] line = new byte[HEX_SHA_LENGTH + 1]; // 40 + \n = 41
            line[HEX_SHA_LENGTH] = LF;

            for (int i = 0; i < entries.Count; i++)
            {
                Buffer.BlockCopy(
                    entries[i].HexSha, 0,
                    line, 0,
                    HEX_SHA_LENGTH);

                await stdin
                    .WriteAsync(line.AsMemory(0, HEX_SHA_LENGTH + 1), ct)
                    .ConfigureAwait(false);
            }

            await stdin.FlushAsync(ct).ConfigureAwait(false);
            // Closing stdin is what tells cat-file there is no more input, so it can finish and
            // exit.
            stdin.Close();
        }

        private static async Task ReadBlobsAsync(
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
            GitCatFileBatchReader reader = new(stdout, bufferPool);
            Batch batch = new();
            Task previousFlush = Task.CompletedTask;

            try
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    GitTreeEntry entry = entries[i];
                    long revId = revIds[i];

                    // The header gives the blob size, so the flush decision below is made before
                    // any content is read.
                    long blobSize = await reader.ReadHeaderAsync(
                        entry.HexSha, ct).ConfigureAwait(false);

                    HashInfo blobHash = new(
                        HashAlgorithmType.GitSha1Oid,
                        DecodeHexSha(entry.HexSha));

                    // Flush the pending batch before reading a new blob when it is full.
                    if (ShouldFlushBatch(batch, blobSize))
                    {
                        // At most one batch flush is in flight; the previous one must finish
                        // before the next is started.
                        await previousFlush.ConfigureAwait(false);
                        ct.ThrowIfCancellationRequested();
                        // The full list is handed to the flush, which returns its buffers; the
                        // batch starts afresh.
                        List<ObjectData> submit = batch.Datas;
                        batch.Datas = new List<ObjectData>(INITIAL_BATCH_CAPACITY);
                        batch.Size = 0;
                        previousFlush = FlushAsync(
                            submit, orgId, repId, blobStore, bufferPool);
                    }

                    GitCheckinItemData ciData = await ReadBlobAsync(
                        reader, batch, revId, blobSize, entry.Path, blobHash,
                        orgId, repId, blobStore, bufferPool, ct)
                        .ConfigureAwait(false);

                    // Each blob's content is followed by a newline that must be consumed before
                    // the next header.
                    await reader.ReadTrailingNewlineAsync(ct).ConfigureAwait(false);

                    result.Add(ciData);
                }

                // Final flush of any inline batch left over.
                await previousFlush.ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();

                if (batch.Datas.Count == 0)
                    return;

                List<ObjectData> finalSubmit = batch.Datas;
                // The old list now belongs to the final flush, so the catch below cannot return
                // the same buffers twice.
                batch.Datas = new List<ObjectData>(0);
                await FlushAsync(
                    finalSubmit, orgId, repId, blobStore, bufferPool)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Drain any in-flight flush before returning the remaining buffers; its failure is ignored.
                try { await previousFlush.ConfigureAwait(false); }
                catch { }
                // Return any pooled rent buffers.
                ReturnBuffersInBatch(batch.Datas, bufferPool);
                // Buffers of rows already handed to a flush are returned by that flush, not here.
                throw;
            }
            finally
            {
                reader.Dispose();
            }
        }

        // Flush before starting the next blob when adding it would exceed the per-batch thresholds. Blobs of MAX_SEGMENT_SIZE or more never trigger it.
        private static bool ShouldFlushBatch(Batch batch, long blobSize)
        {
            // An empty batch never flushes, and blobs of MAX_SEGMENT_SIZE or more are saved in
            // segments outside the batch. Example: a 3 MB batch and a 2 MB blob exceed the 4 MB
            // threshold, so the batch is flushed first.
            if (batch.Datas.Count == 0 || blobSize >= MAX_SEGMENT_SIZE)
                return false;
            return batch.Size + blobSize > FLUSH_BYTES_THRESHOLD
                || batch.Datas.Count >= FLUSH_COUNT_THRESHOLD;
        }

        // Returns a fully-populated GitCheckinItemData for this blob. Blobs bigger than MAX_SEGMENT_SIZE are written in segments; smaller blobs are queued into the batch.
        private static async Task<GitCheckinItemData> ReadBlobAsync(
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
            if (blobSize == 0L)
                return ReadEmptyBlob(batch, revId);

            // A blob of exactly MAX_SEGMENT_SIZE is read as a small blob and goes into the batch
            // as one row.
            return blobSize <= MAX_SEGMENT_SIZE
                ? await ReadSmallBlobAsync(reader, batch, revId, (int)blobSize, path,
                    blobHash, bufferPool, ct).ConfigureAwait(false)
                : await ReadBigBlobAsync(reader, revId, blobSize, path, blobHash,
                    orgId, repId, blobStore, bufferPool, ct).ConfigureAwait(false);
        }

        // Append an empty record directly to batch.Datas without touching the stream.
        private static GitCheckinItemData ReadEmptyBlob(Batch batch, long revId)
        {
            // A zero-length row gets an empty array and no rented buffer, which
            // ReturnBuffersInBatch depends on.
            batch.Datas.Add(BuildObjectData(
                revId, [], 0, 0, true, 0));

            return BuildCheckinItemData(revId, 0, EMPTY_BLOB_HASH_INFO);
        }

        // LFS pointers produce an LFS checkin item. Otherwise contribute one ObjectData row to the batch; the batch is flushed by the caller.
        private static async Task<GitCheckinItemData> ReadSmallBlobAsync(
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
            // The rented buffer can be larger than dataLen; only dataLen bytes are valid.
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(dataLen);

            try
            {
                await reader
                    .ReadExactAsync(buffer, 0, dataLen, ct)
                    .ConfigureAwait(false);

                // Only blobs of MAX_SEGMENT_SIZE or less are checked for LFS pointers; larger ones
                // are always stored as content.
                if (GitParseLfsPointer.TryParseLfsPointer(
                        buffer, 0, dataLen, out GitLfsPointer pointer))
                {
                    // Raw blob returned to the pool in the finally block.
                    return BuildLfsCheckinItemData(revId, pointer);
                }

                short compressionType = 0;

                // On success the compression replaces buffer and dataLen with the compressed data;
                // on failure the raw data is kept and stored uncompressed.
                if (!WellKnownCompressedFiles.IsAlreadyCompressed(
                        Path.GetExtension(path)) &&
                    Compression.TryCompressUsingBufferPool(
                        EnumCompressionType.ZLib,
                        ref buffer, ref dataLen,
                        bufferPool))
                {
                    compressionType = (short)EnumCompressionType.ZLib;
                }

                // Batch.Size counts the stored, possibly compressed, length and not the blob size.
                batch.Datas.Add(BuildObjectData(
                    revId, buffer, dataLen, 0, true, compressionType));
                batch.Size += dataLen;
                // Ownership moved to batch.Datas; caller's flush returns it.
                buffer = null;

                // The checkin size is the original blob size even when the stored data is
                // compressed.
                return BuildCheckinItemData(revId, blobSize, blobHash);
            }
            finally
            {
                // Return only if the batch hand-off didn't happen.
                if (buffer != null)
                    bufferPool.ReturnBuffer(buffer);
            }
        }

        // Build a per-segment ObjectData and flush it right after each read, keeping at most one flush outstanding (pendingWrite) while the next segment is read.
        private static async Task<GitCheckinItemData> ReadBigBlobAsync(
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
            // One compression type applies to the whole blob, since all its segments must be
            // stored the same way.
            EnumCompressionType compressionType = WellKnownCompressedFiles
                .IsAlreadyCompressed(Path.GetExtension(path))
                    ? EnumCompressionType.None
                    : EnumCompressionType.ZLib;

            long remaining = blobSize;
            ulong segment = 0;
            // Overlap each segment's save with the next segment's read.
            Task pendingWrite = Task.CompletedTask;

            while (remaining > 0)
            {
                // Example: a 10 MB blob yields segments of 4, 4 and 2 MB numbered 0, 1 and 2, with
                // bLast set only on 2.
                int chunk = (int)Math.Min(MAX_SEGMENT_SIZE, remaining);
                byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(chunk);

                try
                {
                    await reader
                        .ReadExactAsync(buffer, 0, chunk, ct)
                        .ConfigureAwait(false);

                    remaining -= chunk;
                    bool bLast = remaining == 0;

                    // Degrade to uncompressed if ZLib refuses the segment.
                    if (compressionType == EnumCompressionType.ZLib &&
                        !Compression.TryCompressUsingBufferPool(
                            compressionType, ref buffer, ref chunk, bufferPool))
                    {
                        // Once compression fails, the remaining segments stay uncompressed too.
                        compressionType = EnumCompressionType.None;
                    }

                    // Wait for the previous flush so at most one is in flight.
                    await pendingWrite.ConfigureAwait(false);
                    // If cancelled, the buffer is still owned here and the finally block returns
                    // it.
                    ct.ThrowIfCancellationRequested();

                    List<ObjectData> submits = new(1);
                    submits.Add(BuildObjectData(
                        revId, buffer, chunk, segment, bLast,
                        (short)compressionType));

                    // Ownership moves to the flush (returned on success or failure).
                    buffer = null;

                    pendingWrite = FlushAsync(
                        submits, orgId, repId, blobStore, bufferPool);
                }
                finally
                {
                    // Only on throw: return the buffer to the pool.
                    if (buffer != null)
                        bufferPool.ReturnBuffer(buffer);
                }

                segment++;
            }

            // Wait for the last segment to be saved.
            await pendingWrite.ConfigureAwait(false);

            // Size is the full uncompressed blob size, not the sum of stored segment lengths.
            return BuildCheckinItemData(revId, blobSize, blobHash);
        }

        // Saves the rows on a pool thread and always returns their rented buffers.
        private static async Task FlushAsync(
            List<ObjectData> datas,
            uint orgId,
            RepId repId,
            IBlobStore blobStore,
            FlexibleBufferPool bufferPool)
        {
            try
            {
                // SaveFilesData is synchronous, so it runs on a pool thread to let the next blob
                // be read meanwhile.
                await Task.Run(() => blobStore.SaveFilesData(orgId, repId, datas))
                    .ConfigureAwait(false);
            }
            finally
            {
                // Always return buffers so a save failure can't strand rented buffers.
                ReturnBuffersInBatch(datas, bufferPool);
            }
        }

        // Return the rented buffer behind every ObjectData with data; zero-length entries don't rent.
        private static void ReturnBuffersInBatch(List<ObjectData> datas, FlexibleBufferPool bufferPool)
        {
            for (int j = 0; j < datas.Count; j++)
            {
                int len = datas[j].DataLen;
                // Rows with DataLen 0 carry no rented buffer, so passing them back to the pool
                // would be wrong.
                if (len > 0)
                    bufferPool.ReturnBuffer(datas[j].Data);
            }
        }

        private static ObjectData BuildObjectData(
            long revId,
            byte[] data,
            int dataLen,
            ulong segment,
            bool bLast,
            short compressionType)
        {
            return new ObjectData
            {
                Data = data,
                DataLen = dataLen,
                CompressionType = compressionType,
                DataType = RevisionDataType.DataInDB,
                FIdObject = revId,
                Segment = segment,
                bLast = bLast
            };
        }

        private static GitCheckinItemData BuildCheckinItemData(
            long revId, long size, HashInfo hash)
        {
            return new GitCheckinItemData
            {
                NewId = revId,
                Hash = hash,
                Size = size,
                IsLfsStoredRevision = false
            };
        }

        private static GitCheckinItemData BuildLfsCheckinItemData(
            long revId, GitLfsPointer pointer)
        {
            return new GitCheckinItemData
            {
                NewId = revId,
                Hash = pointer.Oid,
                Size = pointer.Size,
                IsLfsStoredRevision = true
            };
        }

        private static byte[] DecodeHexSha(byte[] hexSha)
        {
            byte[] raw = new byte[hexSha.Length / 2];
            for (int i = 0; i < raw.Length; i++)
            {
                // Only lowercase hex is decoded, as output by git: 'a'-'f' map to 10-15 and
                // '0'-'9' to 0-9.
                raw[i] = (byte)(
                    (HexNibble(hexSha[i * 2]) << 4) | HexNibble(hexSha[i * 2 + 1]));
            }
            return raw;
        }

        private static byte HexNibble(byte c)
        {
            return c >= (byte)'a'
                ? (byte)(c - (byte)'a' + 10)
                : (byte)(c - (byte)'0');
        }

        // SHA-1 of the zero-length blob; computed once.
        private static readonly HashInfo EMPTY_BLOB_HASH_INFO = new(
            HashAlgorithmType.GitSha1Oid,
            [
                0xe6, 0x9d, 0xe2, 0x9b, 0xb2, 0xd1, 0xd6, 0x43, 0x4b, 0x8b,
                0x29, 0xae, 0x77, 0x5a, 0xd8, 0xc2, 0xe4, 0x8c, 0x53, 0x91
            ]);

        private const byte LF = (byte)'\n';

        private const int HEX_SHA_LENGTH = 40;

        // Blobs up to this size are stored in one row; bigger ones are split in segments of this size.
        private const int MAX_SEGMENT_SIZE = 4 * 1024 * 1024;

        // Cap on buffered-but-unsaved bytes in a batch.
        private const int FLUSH_BYTES_THRESHOLD = MAX_SEGMENT_SIZE;

        // Initial capacity of the per-flush Batch.Datas list.
        private const int INITIAL_BATCH_CAPACITY = 256;

        // Cap on the number of ObjectData rows awaiting persistence in a batch.
        private const int FLUSH_COUNT_THRESHOLD = 2000;

        private sealed class Batch
        {
            internal List<ObjectData> Datas = new(INITIAL_BATCH_CAPACITY);
            internal long Size = 0;
        }
    }

    /// <summary>
    /// Marks revisions whose content lives in LFS storage rather than in the blob rows.
    /// </summary>
    public class GitCheckinItemData : CheckinItemData
    {
        public bool IsLfsStoredRevision = false;
    }
}
