/*
 * Writes files into git's object store and returns their SHAs by running git hash-object -w
 * --stdin-paths. Paths are written to stdin one per line while stdout is copied into memory at the
 * same time. Once all paths are written, stdin is closed, and then the copy and the exit are
 * awaited. The output is split into lines, and their count must match the number of paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitHashObject
    {
        internal static async Task<List<string>> RunBatchAsync(
            string workingDirectory,
            List<string> diskPaths,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            if (diskPaths.Count == 0)
            {
                // An empty path list starts no process.
                return new List<string>(0);
            }

            List<string> arguments = new List<string>(3);
            arguments.Add("hash-object");
            arguments.Add("-w");
            arguments.Add("--stdin-paths");

            GitCommand gitCommand = new GitCommand(
                workingDirectory,
                arguments,
                allowedGitProtocols: allowedGitProtocols);

            GitProcessHandle handle = await GitProcessRunner.StartAsync(
                gitCommand, bufferPool, true, ct).ConfigureAwait(false);
            try
            {
                // The capacity allows 41 bytes per path, a 40-character SHA plus a newline. The
                // stream grows if more is needed.
                MemoryStream stdoutBuffer = new MemoryStream(diskPaths.Count * 41);

                // Writing and draining run concurrently, so git is never blocked on a full stdout
                // pipe while paths are still being written.
                Task writeTask = WritePathsAsync(handle.StandardInput, diskPaths, bufferPool, ct);
                Task drainTask = handle.StandardOutput.CopyToAsync(stdoutBuffer, ct);

                await writeTask.ConfigureAwait(false);
                // Closing stdin tells git the list is complete. Git then finishes its output and
                // stdout reaches its end.
                handle.StandardInput.Close();
                await drainTask.ConfigureAwait(false);
                await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);

                return ParseShaLines(stdoutBuffer.ToArray(), diskPaths.Count);
            }
            finally
            {
                await handle.DisposeAsync().ConfigureAwait(false);
            }
        }

        private static async Task WritePathsAsync(
            Stream stdin,
            List<string> diskPaths,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(4 * 1024);
            try
            {
                for (int i = 0; i < diskPaths.Count; i++)
                {
                    // One extra byte is for the newline. For example, "a/é.txt" encodes to 8 bytes
                    // in UTF-8, so 9 are needed.
                    int byteCount = Encoding.UTF8.GetByteCount(diskPaths[i]) + 1;
                    // A path too long for the buffer swaps it for a pool buffer of at least
                    // byteCount bytes. The finally returns whichever buffer is held.
                    if (byteCount > buffer.Length)
                    {
                        bufferPool.ReturnBuffer(buffer);
                        buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(byteCount);
                    }

                    int pathLength = Encoding.UTF8.GetBytes(diskPaths[i], 0, diskPaths[i].Length, buffer, 0);
                    buffer[pathLength] = (byte)'\n';
                    // There is one write per path, and the buffer is then reused for the next
                    // path.
                    await stdin.WriteAsync(buffer, 0, pathLength + 1, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(buffer);
            }
        }

        private static List<string> ParseShaLines(byte[] stdoutBytes, int expectedCount)
        {
            List<string> result = new List<string>(expectedCount);
            ReadOnlySpan<byte> remaining = stdoutBytes.AsSpan();

            while (remaining.Length > 0)
            {
                // Lines are split on newlines. A last line with no newline is still taken.
                int newlineIndex = remaining.IndexOf((byte)'\n');
                ReadOnlySpan<byte> shaLine = (newlineIndex == -1)
                    ? remaining
                    : remaining.Slice(0, newlineIndex);

                // Empty lines are ignored, and spaces at either end of a line are trimmed.
                if (shaLine.Length > 0)
                {
                    result.Add(Encoding.ASCII.GetString(shaLine.Trim((byte)' ')));
                }

                if (newlineIndex == -1)
                {
                    break;
                }
                remaining = remaining.Slice(newlineIndex + 1);
            }

            // A count mismatch throws, because callers match the results to the paths by position.
            if (result.Count != expectedCount)
            {
                throw new InvalidOperationException(
                    $"hash-object returned {result.Count} SHAs but expected {expectedCount}");
            }

            return result;
        }
    }
}
