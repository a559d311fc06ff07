/*
 * Stages a batch of index removals and additions in a single git update-index --index-info run.
 * Git is started with stdin redirected, and every removal line and then every addition line is
 * written through one reused pooled buffer. Stdin is then closed to mark the end of input, and the
 * handle waits for git to finish.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class GitUpdateIndex
    {
        internal static async Task RunBatchAsync(
            string workingDirectory,
            List<GitIndexEntry> entriesToAdd,
            List<string> filesToDelete,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            var args = new List<string>(2)
            {
                "update-index",
                "--index-info",
            };

            var cmd = new GitCommand(workingDirectory, args);

            await using GitProcessHandle handle = await GitProcessRunner.StartAsync(
                cmd, bufferPool, true, ct).ConfigureAwait(false);

            byte[] buffer = bufferPool.TakeBuffer(4096, 0);

            try
            {
                // Removals are written first, so a path that also appears in entriesToAdd is
                // re-added by a later line.
                for (int i = 0; i < filesToDelete.Count; i++)
                {
                    // The line is the prefix, then the path's UTF-8 bytes, then a newline; for
                    // path "a.txt" that is the prefix length + 5 + 1 bytes.
                    int byteCountNeeded = DELETE_PREFIX.Length +
                        Encoding.UTF8.GetByteCount(filesToDelete[i]) + 1;

                    if (byteCountNeeded > buffer.Length)
                    {
                        // The old buffer goes back to the pool before a larger one is taken, so
                        // only one buffer is held at a time and the finally returns whichever one
                        // is current.
                        bufferPool.ReturnBuffer(buffer);
                        buffer = bufferPool.TakeBuffer(byteCountNeeded, 0);
                    }

                    DELETE_PREFIX.CopyTo(buffer, 0);
                    int len = DELETE_PREFIX.Length;

                    len += Encoding.UTF8.GetBytes(
                        filesToDelete[i], 0, filesToDelete[i].Length, buffer, len);
                    buffer[len++] = (byte)'\n';

                    await handle.StandardInput.WriteAsync(buffer, 0, len, ct)
                        .ConfigureAwait(false);
                }

                for (int i = 0; i < entriesToAdd.Count; i++)
                {
                    GitIndexEntry ie = entriesToAdd[i];

                    // The layout is "mode SP sha SP 0 TAB path LF"; mode "100644", a 40-character
                    // sha and path "a/b.txt" need 6+1+40+3+7+1 = 58 bytes, where the 3 covers "
                    // 0\t". Sha.Length counts one byte per character, which holds for hex text.
                    int byteCountNeeded =
                        Encoding.UTF8.GetByteCount(ie.Mode) +
                        1 +
                        ie.Sha.Length +
                        3 +
                        Encoding.UTF8.GetByteCount(ie.Path) +
                        1;

                    if (byteCountNeeded > buffer.Length)
                    {
                        bufferPool.ReturnBuffer(buffer);
                        buffer = bufferPool.TakeBuffer(byteCountNeeded, 0);
                    }

                    int pos = 0;
                    pos += Encoding.UTF8.GetBytes(ie.Mode, 0, ie.Mode.Length, buffer, pos);
                    buffer[pos++] = (byte)' ';
                    pos += Encoding.UTF8.GetBytes(ie.Sha, 0, ie.Sha.Length, buffer, pos);
                    buffer[pos++] = (byte)' ';
                    buffer[pos++] = (byte)'0';
                    buffer[pos++] = (byte)'\t';
                    pos += Encoding.UTF8.GetBytes(ie.Path, 0, ie.Path.Length, buffer, pos);
                    buffer[pos++] = (byte)'\n';

                    await handle.StandardInput.WriteAsync(buffer, 0, pos, ct)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(buffer);
            }

            // Closing stdin gives git its end of input; without it git keeps reading and the
            // completion wait never finishes.
            handle.StandardInput.Close();

            await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Prefix for removal lines; --index-info treats a mode of 0 as removing the path that
        /// follows it.
        /// </summary>
        static readonly byte[] DELETE_PREFIX = Encoding.UTF8.GetBytes(
            "0 0000000000000000000000000000000000000000 0\t");
    }
}
