/*
 * Fetches specific objects from origin by running git fetch --stdin and writing their hex SHAs to
 * its standard input, one per line. The lines are packed into a pooled 64 KB buffer, which is
 * flushed whenever the next line would not fit. Stdin is then closed so git sees the end of input
 * before the process is awaited.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Git;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitFetchObjects
    {
        private const int WRITE_BUFFER_SIZE = 64 * 1024;

        internal static async Task RunAsync(
            string workingDirectory,
            IReadOnlyList<byte[]> hexShas,
            GitCredentials? credentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            // An empty list starts no process.
            if (hexShas.Count == 0)
            {
                return;
            }

            List<string> arguments = new List<string>(3);
            arguments.Add("fetch");
            arguments.Add("--stdin");
            arguments.Add("origin");

            GitCommand gitCommand = new GitCommand(
                workingDirectory,
                arguments,
                credentials,
                allowedGitProtocols: allowedGitProtocols);

            GitProcessHandle handle = await GitProcessRunner.StartAsync(
                gitCommand, bufferPool, true, ct).ConfigureAwait(false);
            try
            {
                byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(WRITE_BUFFER_SIZE);
                try
                {
                    int filled = 0;
                    for (int i = 0; i < hexShas.Count; i++)
                    {
                        byte[] hexSha = hexShas[i];
                        // Each SHA needs its own length plus one byte for the newline. With
                        // 40-byte SHAs, a 65536-byte buffer holds 1598 lines (1598 × 41 = 65518)
                        // before a flush.
                        if (filled + hexSha.Length + 1 > buffer.Length)
                        {
                            await handle.StandardInput.WriteAsync(buffer, 0, filled, ct)
                                .ConfigureAwait(false);
                            filled = 0;
                        }

                        System.Buffer.BlockCopy(hexSha, 0, buffer, filled, hexSha.Length);
                        filled += hexSha.Length;
                        buffer[filled++] = (byte)'\n';
                    }

                    if (filled > 0)
                    {
                        await handle.StandardInput.WriteAsync(buffer, 0, filled, ct).ConfigureAwait(false);
                    }
                }
                finally
                {
                    bufferPool.ReturnBuffer(buffer);
                }

                // Closing stdin marks the end of the list. Without it git would keep waiting for
                // more lines and the wait below would not finish.
                handle.StandardInput.Close();
                await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                await handle.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
