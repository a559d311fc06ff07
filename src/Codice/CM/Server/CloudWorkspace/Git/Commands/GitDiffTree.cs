/*
 * Lists the changes between two commits by streaming git diff-tree -r -z -M100% output and parsing
 * it into GitDiffEntry values sorted ordinally by path. ReadEntriesAsync pulls stdout into a
 * pooled buffer, and ConsumeEntries calls TryReadRecord repeatedly to cut out complete
 * NUL-terminated records, moving any partial record to the buffer start for the next read.
 * TryReadRecord first reads the status through StatusOf to learn whether the record has one path
 * or two. ParseEntry then decodes the header with ReadMode and ReadSha. Submodule entries are
 * logged and dropped, and unknown or unmerged statuses throw FormatException.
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
    internal static class GitDiffTree
    {
        /// <summary>
        /// Modes are parsed from their decimal text, so the octal gitlink mode 160000 is compared
        /// as the decimal number 160000.
        /// </summary>
        private const int GIT_MODE_SUBMODULE = 160000;
        private const char UNKNOWN_STATUS = 'X';
        private const char UNMERGED_STATUS = 'U';
        private const byte COLON = (byte)':';
        private const byte SPACE = (byte)' ';
        private const byte NUL = 0;
        /// <summary>
        /// Starting read buffer size. It doubles whenever a single record does not fit.
        /// </summary>
        private const int READ_BUFFER_SIZE = 8 * 1024;

        internal static Task<List<GitDiffEntry>> RunAsync(
            string gitRepositoryPath,
            string baseSha,
            string headSha,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            // Runs with no exclusions and case-sensitive matching.
            return RunAsync(
                gitRepositoryPath, baseSha, headSha, Array.Empty<string>(), false,
                allowedGitProtocols, bufferPool, ct);
        }

        /// <summary>
        /// Leaves out the excluded paths, given relative to the repository root, and everything
        /// below them; bIgnoreCase matches them ignoring case.
        /// </summary>
        internal static async Task<List<GitDiffEntry>> RunAsync(
            string gitRepositoryPath,
            string baseSha,
            string headSha,
            IReadOnlyList<string> excludedPaths,
            bool bIgnoreCase,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            // Seven covers the six fixed arguments plus the "--" separator.
            List<string> arguments = new List<string>(7 + excludedPaths.Count);
            arguments.Add("diff-tree");
            arguments.Add("-r");
            arguments.Add("-z");
            // -M100% reports only renames with identical content as R records with both paths. Any
            // other rename appears as a delete plus an add.
            arguments.Add("-M100%");
            arguments.Add(baseSha);
            arguments.Add(headSha);

            if (excludedPaths.Count > 0)
            {
                // Exclude-only pathspecs apply to the whole tree.
                string magic = bIgnoreCase ? ":(top,literal,icase,exclude)" : ":(top,literal,exclude)";

                // "--" ends the revisions, so the pathspecs that follow are never read as options
                // or commits.
                arguments.Add("--");

                // Example: excluding "docs" with bIgnoreCase adds
                // ":(top,literal,icase,exclude)docs", which drops docs, Docs/x and everything
                // below them.
                foreach (string excludedPath in excludedPaths)
                    arguments.Add(magic + excludedPath);
            }

            GitCommand gitCommand = new GitCommand(
                gitRepositoryPath,
                arguments,
                allowedGitProtocols: allowedGitProtocols);

            List<GitDiffEntry> entries = new List<GitDiffEntry>();
            // Output is streamed rather than collected, so a large diff is parsed in buffer-sized
            // pieces.
            GitProcessHandle handle = await GitProcessRunner.StartAsync(gitCommand, bufferPool, false, ct)
                .ConfigureAwait(false);
            try
            {
                await ReadEntriesAsync(handle.StandardOutput, entries, bufferPool, ct).ConfigureAwait(false);
                // Stdout is drained before the exit is awaited, because a process blocked on a
                // full pipe would never finish. The handle is disposed even if parsing or waiting
                // throws.
                await handle.WaitForCompletionAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                await handle.DisposeAsync().ConfigureAwait(false);
            }

            // Records arrive in git's order. An ordinal sort gives callers an order that does not
            // depend on culture.
            entries.Sort(ComparePath);
            return entries;
        }

        private static int ComparePath(GitDiffEntry x, GitDiffEntry y)
        {
            return string.CompareOrdinal(x.Path, y.Path);
        }

        // fields: mode + mode + sha + sha + status (+ optional score, e.g. for renames)
        internal static GitDiffEntry ParseEntry(
            ReadOnlySpan<byte> fields,
            ReadOnlySpan<byte> path,
            ReadOnlySpan<byte> srcPath)
        {
            // fields excludes the record's NUL, and a raw header must begin with ':'.
            if ((fields.Length == 0) || (fields[0] != COLON))
            {
                throw new FormatException("diff-tree entry does not start with ':'");
            }

            // Example: ":100644 100644 <sha1> <sha2> M" yields modes 100644 and 100644 and the two
            // hex SHAs, leaving rest as "M".
            ReadOnlySpan<byte> rest = fields.Slice(1);
            int oldMode = ReadMode(ref rest);
            int newMode = ReadMode(ref rest);
            byte[] oldHexSha = ReadSha(ref rest);
            byte[] newHexSha = ReadSha(ref rest);

            if (rest.Length == 0)
            {
                throw new FormatException("diff-tree entry missing status");
            }
            // Only the first byte is taken, so a scored status such as "R100" gives 'R'.
            char status = (char)rest[0];

            if ((status == UNKNOWN_STATUS) || (status == UNMERGED_STATUS))
            {
                throw new FormatException(
                    $"diff-tree reported status '{status}' for '{Encoding.UTF8.GetString(path)}'");
            }

            // An empty srcPath, as for one-path records, becomes a null SrcPath.
            return new GitDiffEntry(
                oldMode,
                newMode,
                oldHexSha,
                newHexSha,
                status,
                Encoding.UTF8.GetString(path),
                srcPath.IsEmpty ? null : Encoding.UTF8.GetString(srcPath));
        }

        /// <summary>
        /// Rename and copy records are followed by two NUL-terminated paths instead of one.
        /// </summary>
        private static bool CarriesTwoPaths(char status)
        {
            return (status == 'R') || (status == 'C');
        }

        /// <summary>
        /// Parses the decimal token before the next space and moves rest past that space. The whole
        /// token must parse, so "10a644" is rejected.
        /// </summary>
        private static int ReadMode(ref ReadOnlySpan<byte> rest)
        {
            int separator = rest.IndexOf(SPACE);
            if (separator < 0)
            {
                throw new FormatException("diff-tree entry missing mode separator");
            }

            if (!Utf8Parser.TryParse(rest.Slice(0, separator), out int mode, out int bytesConsumed)
                || (bytesConsumed != separator))
            {
                throw new FormatException("diff-tree mode is not a valid integer");
            }
            rest = rest.Slice(separator + 1);
            return mode;
        }

        /// <summary>
        /// Takes the token before the next space as the SHA, converts it through ReadGitHexSha.From
        /// with "diff-tree" as the source label, and moves rest past the space.
        /// </summary>
        private static byte[] ReadSha(ref ReadOnlySpan<byte> rest)
        {
            int separator = rest.IndexOf(SPACE);
            if (separator < 0)
            {
                throw new FormatException("diff-tree entry missing sha separator");
            }

            byte[] hexSha = ReadGitHexSha.From(rest.Slice(0, separator), "diff-tree");
            rest = rest.Slice(separator + 1);
            return hexSha;
        }

        private static async Task ReadEntriesAsync(
            System.IO.Stream stdout,
            List<GitDiffEntry> entries,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            // The buffer variable may be replaced by a larger pooled buffer, so the finally
            // returns whichever buffer is current.
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(READ_BUFFER_SIZE);
            try
            {
                int dataLength = 0;
                while (true)
                {
                    // New bytes are appended after any partial record kept from the previous pass.
                    int bytesRead = await stdout.ReadAsync(
                        buffer.AsMemory(dataLength, buffer.Length - dataLength), ct).ConfigureAwait(false);
                    // A zero-byte read means git has closed stdout.
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    dataLength += bytesRead;
                    // ConsumeEntries parses every complete record and returns the length of the
                    // unfinished tail, which it has moved to offset 0.
                    dataLength = ConsumeEntries(buffer, dataLength, entries);

                    // Example: if 8192 bytes hold no complete record, a 16384-byte buffer is
                    // taken, the 8192 bytes are copied into it, and the next read fills the second
                    // half.
                    if (dataLength == buffer.Length)
                    {
                        // One record spans the whole buffer - grow it and keep reading.
                        byte[] largerBuffer = bufferPool.TakeBufferUsingConfiguredWaitTime(buffer.Length * 2);
                        System.Buffer.BlockCopy(buffer, 0, largerBuffer, 0, dataLength);
                        // The old buffer goes back to the pool only after the copy. The finally
                        // block later returns the new one.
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

        private static int ConsumeEntries(byte[] buffer, int dataLength, List<GitDiffEntry> entries)
        {
            int recordStart = 0;

            // Each success moves recordStart past the record's last NUL. A false result means the
            // remaining bytes do not yet hold a full record.
            while (TryReadRecord(buffer, dataLength, recordStart,
                out GitDiffEntry entry, out int nextRecordStart))
            {
                recordStart = nextRecordStart;
                // A record is skipped if either side has the gitlink mode, so adding, removing or
                // replacing a submodule is dropped as well.
                if ((entry.OldMode == GIT_MODE_SUBMODULE) || (entry.NewMode == GIT_MODE_SUBMODULE))
                {
                    mLog.WarnFormat("Skipping submodule '{0}' (mode 160000).", entry.Path);
                }
                else
                {
                    entries.Add(entry);
                }
            }

            // Example: with dataLength 100 and the last complete record ending at 80, the 20
            // remaining bytes move to offset 0 and 20 is returned.
            int remaining = dataLength - recordStart;
            // No copy is needed when nothing was consumed, because the partial record already
            // starts at 0.
            if ((remaining > 0) && (recordStart > 0))
            {
                System.Buffer.BlockCopy(buffer, recordStart, buffer, 0, remaining);
            }
            return remaining;
        }

        // Parses one NUL-delimited record: `:oldmode newmode oldsha newsha status NUL path NUL`,
        // with rename and copy records adding a source path: `... status score NUL path1 NUL path2 NUL`.
        private static bool TryReadRecord(
            byte[] buffer,
            int dataLength,
            int recordStart,
            out GitDiffEntry entry,
            out int nextRecordStart)
        {
            // The outputs are reset so that a false result leaves the caller's position unchanged
            // and the record is retried after more data arrives.
            entry = default(GitDiffEntry);
            nextRecordStart = recordStart;

            int fieldsEnd = IndexOfNul(buffer, recordStart, dataLength);
            if (fieldsEnd < 0)
            {
                return false;
            }

            int pathEnd = IndexOfNul(buffer, fieldsEnd + 1, dataLength);
            if (pathEnd < 0)
            {
                return false;
            }

            ReadOnlySpan<byte> fields = new ReadOnlySpan<byte>(buffer, recordStart, fieldsEnd - recordStart);
            ReadOnlySpan<byte> path = new ReadOnlySpan<byte>(buffer, fieldsEnd + 1, pathEnd - fieldsEnd - 1);

            // The status is read before parsing so that a two-path record is not cut off after its
            // first path.
            if (!CarriesTwoPaths(StatusOf(buffer, recordStart, fieldsEnd)))
            {
                entry = ParseEntry(fields, path, ReadOnlySpan<byte>.Empty);
                nextRecordStart = pathEnd + 1;
                return true;
            }

            int srcPathEnd = IndexOfNul(buffer, pathEnd + 1, dataLength);
            if (srcPathEnd < 0)
            {
                return false;
            }

            // For renames and copies git writes the source path first. The second path is the
            // destination and becomes Path.
            ReadOnlySpan<byte> srcPath = path;
            path = new ReadOnlySpan<byte>(buffer, pathEnd + 1, srcPathEnd - pathEnd - 1);
            entry = ParseEntry(fields, path, srcPath);
            nextRecordStart = srcPathEnd + 1;
            return true;
        }

        // The last space-delimited field is the status (possibly followed by a rename score).
        private static char StatusOf(byte[] buffer, int recordStart, int fieldsEnd)
        {
            // Searches backwards over the header bytes only, starting just before its NUL. For a
            // header ending "R100", the last space comes before "R100", so the status byte is 'R'.
            int separator = Array.LastIndexOf(buffer, SPACE, fieldsEnd - 1, fieldsEnd - recordStart);
            if (separator < 0)
            {
                throw new FormatException("diff-tree entry missing status separator");
            }
            return (char)buffer[separator + 1];
        }

        private static int IndexOfNul(byte[] buffer, int start, int dataLength)
        {
            // Returns -1 when start is at or past the end of the data, which covers a header whose
            // NUL is the last byte read so far.
            return (start >= dataLength) ? -1 : Array.IndexOf(buffer, NUL, start, dataLength - start);
        }

        private static readonly ILog mLog = LogManager.GetLogger("GitDiffTree");
    }
}
