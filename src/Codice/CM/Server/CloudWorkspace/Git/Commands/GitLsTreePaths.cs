/*
 * Runs a recursive, name-only ls-tree on one commit and turns its raw stdout into the paths the
 * caller's filter keeps. RunAsync only builds and runs the command; ParsePaths walks the bytes one
 * NUL-ended entry at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    /// <summary>
    /// Lists the file paths of a commit's whole tree ("ls-tree -r") and keeps those the filter
    /// accepts. The filter sees the raw path bytes, so paths it rejects are never decoded.
    /// </summary>
    internal static class GitLsTreePaths
    {
        internal delegate bool PathFilter(ReadOnlySpan<byte> path);

        private const byte NUL = 0;

        internal static async Task<List<string>> RunAsync(
            string gitRepositoryPath,
            string commitSha,
            PathFilter filter,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            List<string> arguments = new List<string>(5);
            arguments.Add("ls-tree");
            arguments.Add("-r");
            // -z ends each path with NUL and leaves it unquoted, so paths with spaces, quotes or
            // newlines come through as their raw bytes.
            arguments.Add("-z");
            arguments.Add("--name-only");
            arguments.Add(commitSha);

            GitCommand gitCommand = new GitCommand(
                gitRepositoryPath,
                arguments,
                allowedGitProtocols: allowedGitProtocols);

            GitRunResult result = await GitProcessRunner.RunAsync(gitCommand, bufferPool, true, ct)
                .ConfigureAwait(false);

            return ParsePaths(result.StdoutBytes, filter);
        }

        internal static List<string> ParsePaths(ReadOnlySpan<byte> output, PathFilter filter)
        {
            List<string> paths = new List<string>();

            ReadOnlySpan<byte> remaining = output;
            while (remaining.Length > 0)
            {
                int nulIndex = remaining.IndexOf(NUL);
                // With no NUL left, the rest is one final path. For "a\0b", "a" comes first, then
                // "b".
                int pathLength = (nulIndex < 0) ? remaining.Length : nulIndex;

                ReadOnlySpan<byte> path = remaining.Slice(0, pathLength);
                // Empty entries, such as between two NULs in a row, are skipped without calling
                // the filter.
                if (pathLength > 0 && filter(path))
                {
                    paths.Add(Encoding.UTF8.GetString(path));
                }

                // The last entry ends the loop; otherwise the NUL is skipped as well. For "a\0",
                // Slice(2) leaves nothing.
                remaining = (pathLength == remaining.Length)
                    ? ReadOnlySpan<byte>.Empty
                    : remaining.Slice(pathLength + 1);
            }

            return paths;
        }
    }
}
