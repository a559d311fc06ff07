/*
 * Lists every file entry of the HEAD tree recursively with git ls-tree -r -z, streaming stdout
 * through a pooled buffer instead of capturing it whole. RunAsync starts the process.
 * ReadEntriesAsync refills the buffer and hands it to ConsumeEntries, which cuts out
 * NUL-terminated entries and parses each one with ParseEntry into a GitTreeEntry. Submodule
 * entries are logged and dropped. The process is awaited only after its output has been fully
 * read, and the handle is disposed whether or not reading succeeds.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    static class GitGetTreeEntries
    {
        internal static async Task<List<GitTreeEntry>> RunAsync(
            string gitRepositoryPath,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(4);
            args.Add("ls-tree");
            args.Add("-r");
            args.Add("-z");
            args.Add("HEAD");
            GitCommand command = new GitCommand(gitRepositoryPath, args);

            List<GitTreeEntry> entries = new List<GitTreeEntry>();
            // Stdout is not captured into memory; it is read incrementally from
            // handle.StandardOutput below.
            GitProcessHandle handle = await GitProcessRunner.StartAsync(command, bufferPool, captureStdout: false, ct).ConfigureAwait(false);
            try
            {
                // Output must be drained before waiting for exit, because a git process blocked on
                // a full stdout pipe would never exit.
                await ReadEntriesAsync(handle.StandardOutput, entries, bufferPool, ct).ConfigureAwait(false);
                await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // This also runs on failure, so a process abandoned mid-read is killed by the
                // handle's DisposeAsync.
                await handle.DisposeAsync().ConfigureAwait(false);
            }

            return entries;
        }

        // Entry shape: <mode-decimal> SP <type> SP <sha-40-hex> TAB <path>
        // Where <type> ∈ {blob, tree, commit}. Mode is variable-width decimal,
        // sha is exactly 40 hex chars, path is arbitrary bytes up to (but not
        // including) the NUL terminator that ls-tree writes between entries.
        internal static GitTreeEntry ParseEntry(ReadOnlySpan<byte> entry)
        {
            int firstSpace = entry.IndexOf(SPACE);
            if (firstSpace < 0)
                throw new FormatException("ls-tree entry missing mode separator");

            // The mode is read as decimal digits, so the text 100644 becomes the int 100644 rather
            // than its octal value; the submodule comparison relies on this.
            if (!Utf8Parser.TryParse(entry.Slice(0, firstSpace), out int mode, out int modeConsumed)
                || modeConsumed != firstSpace)
            {
                throw new FormatException("ls-tree mode is not a valid integer");
            }

            ReadOnlySpan<byte> rest = entry.Slice(firstSpace + 1);
            int secondSpace = rest.IndexOf(SPACE);
            if (secondSpace < 0)
                throw new FormatException("ls-tree entry missing type separator");

            // The type field is skipped without being checked; only the mode, SHA and path are
            // kept.
            ReadOnlySpan<byte> tail = rest.Slice(secondSpace + 1);
            int tab = tail.IndexOf(TAB);
            if (tab < 0)
                throw new FormatException("ls-tree entry missing path separator");

            // The SHA is kept as its ASCII hex bytes and is not decoded to binary, so a
            // 40-character id yields a 40-byte array.
            byte[] shaBytes = tail.Slice(0, tab).ToArray();
            string path = Encoding.UTF8.GetString(tail.Slice(tab + 1));

            return new GitTreeEntry(mode, shaBytes, path);
        }

        // ls-tree's -z separator is single-byte NUL, so the bufferwise scan can
        // hand entries straight to ParseEntry without copying. The buffer grows
        // when a single entry is longer than the buffer (e.g. a deep UTF-8 path).
        static async Task ReadEntriesAsync(Stream stdout, List<GitTreeEntry> entries, FlexibleBufferPool bufferPool, CancellationToken ct)
        {
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(READ_BUFFER_SIZE);
            try
            {
                int dataLength = 0;
                while (true)
                {
                    int read = await stdout.ReadAsync(buffer.AsMemory(dataLength, buffer.Length - dataLength), ct).ConfigureAwait(false);
                    if (read == 0)
                    {
                        // A clean end of stream means every entry was NUL-terminated and has
                        // already been consumed.
                        if (dataLength == 0)
                            return;
                        // Bytes left after the last NUL at end of stream are parsed as one final
                        // entry.
                        GitTreeEntry tail = ParseEntry(buffer.AsSpan(0, dataLength));
                        if (tail.Mode == GIT_MODE_SUBMODULE)
                        {
                            mLog.WarnFormat("Skipping submodule '{0}' (mode {1}).", tail.Path, tail.Mode);
                            continue;
                        }
                        entries.Add(tail);
                        return;
                    }

                    dataLength += read;
                    // ConsumeEntries parses all complete entries and returns how many leftover
                    // bytes now sit at the start of the buffer, so the next read appends after
                    // them.
                    dataLength = ConsumeEntries(buffer, dataLength, entries);

                    // Leftover data equal to the whole buffer means it contains no NUL, for
                    // example an 8192-byte buffer holding one partial entry; the buffer is then
                    // doubled to 16384 bytes and the data copied across.
                    if (dataLength == buffer.Length)
                    {
                        // buffer filled with no NUL → single entry too large; grow.
                        byte[] grown = bufferPool.TakeBufferUsingConfiguredWaitTime(buffer.Length * 2);
                        Buffer.BlockCopy(buffer, 0, grown, 0, dataLength);
                        // The old buffer goes back to the pool at once, and the finally block
                        // returns whichever buffer is current at exit.
                        bufferPool.ReturnBuffer(buffer);
                        buffer = grown;
                    }
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(buffer);
            }
        }

        static int ConsumeEntries(byte[] buffer, int dataLength, List<GitTreeEntry> entries)
        {
            int cursor = 0;
            while (true)
            {
                int nul = Array.IndexOf(buffer, NUL, cursor, dataLength - cursor);
                if (nul < 0)
                    break;

                GitTreeEntry entry = ParseEntry(new ReadOnlySpan<byte>(buffer, cursor, nul - cursor));
                // The cursor moves past the NUL before the submodule check, so skipped entries are
                // consumed too.
                cursor = nul + 1;

                if (entry.Mode == GIT_MODE_SUBMODULE)
                {
                    mLog.WarnFormat("Skipping submodule '{0}' (mode {1}).", entry.Path, entry.Mode);
                    continue;
                }

                entries.Add(entry);
            }

            int remaining = dataLength - cursor;
            // Example: with 100 bytes and the last NUL at index 89, the cursor ends at 90 and the
            // 10 partial bytes are moved to offset 0. When the cursor is 0, nothing was consumed
            // and the data is already in place.
            if (remaining > 0 && cursor > 0)
                Buffer.BlockCopy(buffer, cursor, buffer, 0, remaining);
            return remaining;
        }

        static readonly ILog mLog = LogManager.GetLogger("GitGetTreeEntries");

        /// <summary>
        /// This matches the decimal-parsed mode of a gitlink entry, which ls-tree prints as 160000.
        /// </summary>
        const int GIT_MODE_SUBMODULE = 160000;
        const byte SPACE = (byte)' ';
        const byte TAB = (byte)'\t';
        const byte NUL = (byte)0;
        const int READ_BUFFER_SIZE = 8192;
    }
}
