/*
 * Writes files on disk into the object database with git hash-object -w --stdin-paths and returns
 * their SHAs in input order. Paths are fed to stdin while stdout is copied into memory at the same
 * time. Stdin is then closed, the output drained and the exit awaited. Finally, the lines are
 * parsed and their count is checked against the input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    static class GitHashObject
    {
        internal static async Task<List<string>> RunBatchAsync(
            string workingDirectory,
            List<string> diskPaths,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // An empty list returns at once without starting git.
            if (diskPaths.Count == 0)
                return new List<string>(0);

            List<string> args = new List<string>(3);
            args.Add("hash-object");
            args.Add("-w");
            args.Add("--stdin-paths");
            GitCommand command = new GitCommand(workingDirectory, args);

            GitProcessHandle handle = await GitProcessRunner.StartAsync(command, bufferPool, true, ct).ConfigureAwait(false);
            try
            {
                // 41 ≈ 40 hex chars + LF; overshoots on small batches, doubles cleanly on big ones.
                MemoryStream stdoutBuffer = new MemoryStream(diskPaths.Count * 41);

                // Feeding and draining run concurrently, because writing every path before reading
                // would stall once git's stdout pipe filled while stdin was still being written.
                Task feedTask = WritePathsAsync(handle.StandardInput, diskPaths, bufferPool, ct);
                Task drainTask = handle.StandardOutput.CopyToAsync(stdoutBuffer, ct);

                await feedTask.ConfigureAwait(false);
                // Closing stdin after the last path tells git the list is complete; without it,
                // hash-object waits for more input and never exits.
                handle.StandardInput.Close();

                await drainTask.ConfigureAwait(false);
                await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);

                return ParseShaLines(stdoutBuffer.ToArray(), diskPaths.Count);
            }
            finally
            {
                if (handle != null)
                    await handle.DisposeAsync();
            }
        }

        // Reuse one pooled byte[] for the whole batch, swapping it for a larger
        // one only when a path doesn't fit.
        static async Task WritePathsAsync(Stream stdin, List<string> diskPaths, FlexibleBufferPool bufferPool, CancellationToken ct)
        {
            byte[] buffer = bufferPool.TakeBuffer(4096);
            try
            {
                for (int i = 0; i < diskPaths.Count; i++)
                {
                    // The +1 reserves room for the LF terminator; for example, a 7-character path
                    // with one two-byte UTF-8 character needs 8 + 1 = 9 bytes.
                    int neededBytes = System.Text.Encoding.UTF8.GetByteCount(diskPaths[i]) + 1;
                    if (neededBytes > buffer.Length)
                    {
                        bufferPool.ReturnBuffer(buffer);
                        buffer = bufferPool.TakeBuffer(neededBytes);
                    }

                    int byteCount = System.Text.Encoding.UTF8.GetBytes(diskPaths[i], 0, diskPaths[i].Length, buffer, 0);
                    // Each path is sent as one LF-terminated line, the form --stdin-paths reads.
                    buffer[byteCount] = (byte)'\n';
                    await stdin.WriteAsync(buffer, 0, byteCount + 1, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(buffer);
            }
        }

        // Throws if count doesn't match the input path list — partial output
        // indicates a stream-mode failure that would otherwise corrupt downstream
        // index entries.
        static List<string> ParseShaLines(byte[] stdoutBytes, int expectedCount)
        {
            List<string> result = new List<string>(expectedCount);

            ReadOnlySpan<byte> remaining = stdoutBytes;
            while (remaining.Length > 0)
            {
                int newlineIdx = remaining.IndexOf((byte)'\n');
                // A final line without an LF is still taken; empty lines are skipped and
                // surrounding spaces are trimmed.
                ReadOnlySpan<byte> line = newlineIdx == -1 ? remaining : remaining.Slice(0, newlineIdx);

                if (line.Length > 0)
                    result.Add(Encoding.ASCII.GetString(line.Trim((byte)' ')));

                if (newlineIdx == -1)
                    break;
                remaining = remaining.Slice(newlineIdx + 1);
            }

            // Results pair with diskPaths by position, so a short output cannot be matched up; for
            // example, 3 paths but only 2 lines throws.
            if (result.Count != expectedCount)
            {
                throw new InvalidOperationException(
                    $"hash-object returned {result.Count} SHAs but expected {expectedCount}");
            }

            return result;
        }
    }
}
