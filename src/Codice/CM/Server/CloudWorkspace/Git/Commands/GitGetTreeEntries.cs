/*
 * Lists the leaf entries in the tree of HEAD by streaming git ls-tree -r -z output and parsing
 * each NUL-terminated entry into a GitTreeEntry holding its mode, hex SHA and path.
 * ReadEntriesAsync fills a pooled buffer from stdout. ConsumeEntries parses each complete entry
 * with ParseEntry and moves any partial tail to the buffer start, and the buffer doubles whenever
 * a single entry fills it. Submodule entries are logged and skipped, and the other entries keep
 * the order ls-tree gives them.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitGetTreeEntries
    {
        /// <summary>
        /// Modes are parsed from their decimal text, so the gitlink mode 160000 is compared as this
        /// decimal number.
        /// </summary>
        private const int GIT_MODE_SUBMODULE = 160000;
        private const byte SPACE = (byte)' ';
        private const byte TAB = (byte)'\t';
        private const byte NUL = 0;
        private const int READ_BUFFER_SIZE = 8 * 1024;

        internal static async Task<List<GitTreeEntry>> RunAsync(
            string gitRepositoryPath,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            // -r recurses into subtrees so only leaf entries are listed. -z ends each entry with a
            // NUL and leaves paths unquoted.
            List<string> arguments = new List<string>(4);
            arguments.Add("ls-tree");
            arguments.Add("-r");
            arguments.Add("-z");
            arguments.Add("HEAD");

            GitCommand gitCommand = new GitCommand(
                gitRepositoryPath,
                arguments,
                allowedGitProtocols: allowedGitProtocols);

            List<GitTreeEntry> entries = new List<GitTreeEntry>();
            // Stdout is read to its end before the exit is awaited, so git never blocks on a full
            // pipe. The handle is disposed even if parsing throws.
            GitProcessHandle handle = await GitProcessRunner.StartAsync(gitCommand, bufferPool, false, ct)
                .ConfigureAwait(false);
            try
            {
                await ReadEntriesAsync(handle.StandardOutput, entries, bufferPool, ct).ConfigureAwait(false);
                await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                await handle.DisposeAsync().ConfigureAwait(false);
            }

            return entries;
        }

        // entry: <mode> SP <type> SP <hexSha> TAB <path NUL>
        internal static GitTreeEntry ParseEntry(ReadOnlySpan<byte> entry)
        {
            // Example: "100644 blob <sha>\tsrc/a.txt" gives mode 100644, the SHA token and the
            // path "src/a.txt".
            int separator = entry.IndexOf(SPACE);
            if (separator < 0)
            {
                throw new FormatException("ls-tree entry missing mode separator");
            }
            // bytesConsumed must equal the token length, so a token with trailing characters such
            // as "100644x" is rejected.
            if (!Utf8Parser.TryParse(entry.Slice(0, separator), out int mode, out int bytesConsumed)
                || (bytesConsumed != separator))
            {
                throw new FormatException("ls-tree mode is not a valid integer");
            }

            // <type> is not needed - git ls-tree recurses into subtrees.
            ReadOnlySpan<byte> rest = entry.Slice(separator + 1);
            int typeSeparator = rest.IndexOf(SPACE);
            if (typeSeparator < 0)
            {
                throw new FormatException("ls-tree entry missing type separator");
            }
            rest = rest.Slice(typeSeparator + 1);

            int pathSeparator = rest.IndexOf(TAB);
            if (pathSeparator < 0)
            {
                throw new FormatException("ls-tree entry missing path separator");
            }

            byte[] hexSha = ReadGitHexSha.From(rest.Slice(0, pathSeparator), "ls-tree");
            // Everything after the first tab is the path, so a path that itself contains tabs
            // stays whole.
            string path = Encoding.UTF8.GetString(rest.Slice(pathSeparator + 1));
            return new GitTreeEntry(mode, hexSha, path);
        }

        private static async Task ReadEntriesAsync(
            System.IO.Stream stdout,
            List<GitTreeEntry> entries,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            // The buffer variable can be swapped for a larger one, so the finally returns
            // whichever buffer is current.
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(READ_BUFFER_SIZE);
            try
            {
                int dataLength = 0;
                while (true)
                {
                    int bytesRead = await stdout.ReadAsync(
                        buffer.AsMemory(dataLength, buffer.Length - dataLength), ct).ConfigureAwait(false);
                    if (bytesRead == 0)
                    {
                        // The end of the stream with no leftover bytes ends the read.
                        if (dataLength == 0)
                        {
                            break;
                        }

                        // A final entry written without a trailing NUL - never expected from ls-tree -z.
                        GitTreeEntry trailing = ParseEntry(buffer.AsSpan(0, dataLength));
                        if (trailing.Mode == GIT_MODE_SUBMODULE)
                        {
                            mLog.WarnFormat("Skipping submodule '{0}' (mode 160000).", trailing.Path);
                            continue;
                        }
                        entries.Add(trailing);
                        break;
                    }

                    dataLength += bytesRead;
                    // ConsumeEntries returns the length of the unfinished entry, which now sits at
                    // offset 0.
                    dataLength = ConsumeEntries(buffer, dataLength, entries);

                    // Example: a full 8192-byte buffer with no NUL is replaced by a 16384-byte
                    // buffer, and the 8192 bytes are copied across.
                    if (dataLength == buffer.Length)
                    {
                        // One entry spans the whole buffer - grow it and keep reading.
                        byte[] largerBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(buffer.Length * 2);
                        System.Buffer.BlockCopy(buffer, 0, largerBuffer, 0, dataLength);
                        bufferPool.ReturnBuffer(buffer);
                        buffer = largerBuffer;
                    }
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(buffer);
            }
        }

        private static int ConsumeEntries(byte[] buffer, int dataLength, List<GitTreeEntry> entries)
        {
            int entryStart = 0;
            int nulIndex;

            // Each NUL ends one entry, and the search covers only the bytes not yet consumed.
            while ((nulIndex = Array.IndexOf(buffer, NUL, entryStart, dataLength - entryStart)) >= 0)
            {
                // The span excludes the NUL. A malformed entry makes ParseEntry throw
                // FormatException, which ends the whole read.
                GitTreeEntry entry = ParseEntry(new ReadOnlySpan<byte>(buffer, entryStart, nulIndex - entryStart));
                entryStart = nulIndex + 1;

                if (entry.Mode == GIT_MODE_SUBMODULE)
                {
                    mLog.WarnFormat("Skipping submodule '{0}' (mode 160000).", entry.Path);
                    continue;
                }
                entries.Add(entry);
            }

            // Example: with 300 bytes and the last NUL at index 249, entryStart is 250, so 50
            // bytes move to offset 0 and 50 is returned.
            int remaining = dataLength - entryStart;
            if ((remaining > 0) && (entryStart > 0))
            {
                System.Buffer.BlockCopy(buffer, entryStart, buffer, 0, remaining);
            }
            return remaining;
        }

        private static readonly ILog mLog = LogManager.GetLogger("GitGetTreeEntries");
    }
}
