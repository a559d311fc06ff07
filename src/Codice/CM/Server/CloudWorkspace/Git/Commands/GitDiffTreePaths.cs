/*
 * Collects the paths changed between two commits by running diff-tree -r -z --no-renames
 * --name-only, buffering the whole output and splitting it on NUL bytes into an ordinal HashSet.
 * Duplicate paths collapse into a single entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitDiffTreePaths
    {
        private const byte NUL = 0;

        // Returns the paths changed between baseSha and headSha. --no-renames reports a rename
        // as separate delete and add records, so both paths are included.
        internal static async Task<HashSet<string>> RunAsync(
            string gitRepositoryPath,
            string baseSha,
            string headSha,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            // Seven slots: five options and the two commits.
            List<string> arguments = new List<string>(7);
            arguments.Add("diff-tree");
            arguments.Add("-r");
            arguments.Add("-z");
            arguments.Add("--no-renames");
            arguments.Add("--name-only");
            arguments.Add(baseSha);
            arguments.Add(headSha);

            GitCommand gitCommand = new GitCommand(
                gitRepositoryPath,
                arguments,
                allowedGitProtocols: allowedGitProtocols);

            // The whole output is held in memory before parsing, unlike GitDiffTree, which streams
            // its output.
            GitRunResult result = await GitProcessRunner.RunAsync(gitCommand, bufferPool, true, ct)
                .ConfigureAwait(false);

            return ParsePaths(result.StdoutBytes);
        }

        internal static HashSet<string> ParsePaths(ReadOnlySpan<byte> output)
        {
            // Ordinal comparison keeps paths that differ only in case as separate entries.
            HashSet<string> changedPaths = new HashSet<string>(StringComparer.Ordinal);

            ReadOnlySpan<byte> remaining = output;
            while (remaining.Length > 0)
            {
                int nulIndex = remaining.IndexOf(NUL);
                // A final path with no trailing NUL is still taken, up to the end of the output.
                int pathLength = (nulIndex < 0) ? remaining.Length : nulIndex;

                // Empty segments, such as those between two adjacent NULs, are skipped.
                if (pathLength > 0)
                {
                    changedPaths.Add(Encoding.UTF8.GetString(remaining.Slice(0, pathLength)));
                }

                // Example: "a\0b\0" yields "a", then "b", and then the span is empty and the loop
                // ends.
                remaining = (pathLength == remaining.Length)
                    ? ReadOnlySpan<byte>.Empty
                    : remaining.Slice(pathLength + 1);
            }

            return changedPaths;
        }
    }
}
