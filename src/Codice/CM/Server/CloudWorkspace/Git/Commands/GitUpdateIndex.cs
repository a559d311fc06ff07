/*
 * Streams a batch of index changes into a running `git update-index -z --index-info` process
 * through its standard input, then waits for git to exit. Deletions are written first as records
 * built from a precomputed prefix, then each added entry as "<mode> <hash> 0\t<path>" ending in a
 * NUL byte. One pooled buffer holds one record at a time and is reused for every record. When a
 * record does not fit, the buffer is swapped for a larger one from the pool, and whichever buffer
 * is current is returned in the finally block. Standard input must be closed before waiting,
 * because git reads records until end of input.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Server.Git;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitUpdateIndex
    {
        internal static async Task RunBatchAsync(
            string workingDirectory,
            List<GitIndexEntry> entriesToAdd,
            List<string> filesToDelete,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // With -z, git splits records on NUL instead of newline, so paths containing tabs or
            // newlines pass through unquoted.
            var arguments = new List<string>(3)
            {
                UPDATE_INDEX,
                ZERO_TERMINATE,
                INDEX_INFO
            };

            GitCommand gitCommand = new GitCommand(
                workingDirectory,
                arguments,
                allowedGitProtocols: allowedGitProtocols);

            await using GitProcessHandle handle = await GitProcessRunner.StartAsync(
                gitCommand,
                bufferPool,
                true,
                ct).ConfigureAwait(false);

            // The buffer is sized for typical records. Longer paths trigger the swap below, so no
            // record is ever split across two writes.
            byte[] stdinBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(INITIAL_BUFFER_SIZE);
            try
            {
                foreach (string fileToDelete in filesToDelete)
                {
                    // "0 <zero-hash>\t<path>\0"
                    int requiredSize = DELETE_PREFIX.Length + Utf8NoBom.GetByteCount(fileToDelete) + 1;
                    // The old buffer goes back to the pool before a bigger one is taken, so at
                    // most one pool buffer is held at a time.
                    if (requiredSize > stdinBuffer.Length)
                    {
                        bufferPool.ReturnBuffer(stdinBuffer);
                        stdinBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(requiredSize);
                    }

                    // Fully copy the whole expression at once.
                    DELETE_PREFIX.CopyTo(stdinBuffer, 0);
                    int byteWritten = DELETE_PREFIX.Length;
                    // GetBytes returns the number of bytes it wrote, which advances the write
                    // offset past the path.
                    byteWritten += Utf8NoBom.GetBytes(fileToDelete, 0, fileToDelete.Length, stdinBuffer, byteWritten);
                    stdinBuffer[byteWritten++] = ZERO_BYTE;

                    // Only the first byteWritten bytes are sent. The rest of a reused or larger
                    // buffer may hold leftovers from earlier records.
                    await handle.StandardInput.WriteAsync(stdinBuffer, 0, byteWritten, ct).ConfigureAwait(false);
                }

                for (int i = 0; i < entriesToAdd.Count; i++)
                {
                    GitIndexEntry entry = entriesToAdd[i];

                    // "<mode> <hash> <stage>\t<path>\0"
                    int requiredSize = Utf8NoBom.GetByteCount(entry.Mode)
                        + 1 + entry.Sha.Length + 3 // " <hash> <stage symbol>"
                        + 1 + Utf8NoBom.GetByteCount(entry.Path) + 1;
                    // Example: mode "100644" (6 bytes), a 40-character sha and path "a/b.txt" (7
                    // bytes) give 6+1+40+3+1+7+1 = 59. That is at least the 58 bytes written
                    // below.
                    if (requiredSize > stdinBuffer.Length)
                    {
                        bufferPool.ReturnBuffer(stdinBuffer);
                        stdinBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(requiredSize);
                    }

                    int byteWritten = 0;
                    byteWritten += Utf8NoBom.GetBytes(entry.Mode, 0, entry.Mode.Length, stdinBuffer, byteWritten);
                    stdinBuffer[byteWritten++] = SPACE_BYTE;
                    // Sha.Length counts characters, and that equals the byte count only because a
                    // hex id is ASCII.
                    byteWritten += Utf8NoBom.GetBytes(entry.Sha, 0, entry.Sha.Length, stdinBuffer, byteWritten);
                    stdinBuffer[byteWritten++] = SPACE_BYTE;
                    // Stage 0 marks an ordinary, unconflicted entry.
                    stdinBuffer[byteWritten++] = STAGE_ZERO_BYTE;
                    stdinBuffer[byteWritten++] = TAB;
                    byteWritten += Utf8NoBom.GetBytes(entry.Path, 0, entry.Path.Length, stdinBuffer, byteWritten);
                    stdinBuffer[byteWritten++] = ZERO_BYTE;

                    await handle.StandardInput.WriteAsync(stdinBuffer, 0, byteWritten, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                // This returns the buffer currently held. Any earlier, smaller buffers were
                // already returned when they were swapped.
                bufferPool.ReturnBuffer(stdinBuffer);
            }

            // Closing stdin signals end of input. Waiting before this would leave git blocked
            // reading more records.
            handle.StandardInput.Close();
            await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);
        }

        const string UPDATE_INDEX = "update-index";
        const string ZERO_TERMINATE = "-z";
        const string INDEX_INFO = "--index-info";
        const int INITIAL_BUFFER_SIZE = 4096;
        const byte ZERO_BYTE = 0;
        const byte SPACE_BYTE = (byte)' ';
        const byte STAGE_ZERO_BYTE = (byte)'0';
        const byte TAB = (byte)'\t';

        /// <summary>
        /// Encoding.UTF8 emits a byte order mark only through GetPreamble, so GetBytes into an
        /// array writes no BOM.
        /// </summary>
        static readonly Encoding Utf8NoBom = Encoding.UTF8;

        // Precompute these rather than calculate at runtime.
        static readonly byte[] DELETE_PREFIX = Utf8NoBom.GetBytes("0 0000000000000000000000000000000000000000 0\t");
    }
}
