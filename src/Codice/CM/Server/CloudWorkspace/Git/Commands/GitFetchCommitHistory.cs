/*
 * Fetches a commit from origin into a shallow history without trees, limited either to a number of
 * commits or to commits after a given time. Both entry points only build the shallow option and
 * then share FetchAsync, which runs git fetch --filter=tree:0 for the single commit with the given
 * credentials.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Git;
using Codice.Utils.Buffers;
using System.Globalization;
namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitFetchCommitHistory
    {
        internal static Task RunAsync(
            string workingDirectory,
            string commitSha,
            int depth,
            GitCredentials? credentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            return FetchAsync(
                workingDirectory,
                "--depth=" + depth.ToString(CultureInfo.InvariantCulture),
                commitSha,
                credentials,
                allowedGitProtocols,
                bufferPool,
                ct);
        }

        internal static Task RunSinceAsync(
            string workingDirectory,
            string commitSha,
            DateTime sinceUtc,
            GitCredentials? credentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            return FetchAsync(
                workingDirectory,
                "--shallow-since=" + sinceUtc.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                commitSha,
                credentials,
                allowedGitProtocols,
                bufferPool,
                ct);
        }

        private static async Task FetchAsync(
            string workingDirectory,
            string shallowArg,
            string commitSha,
            GitCredentials? credentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct)
        {
            List<string> arguments = new List<string>(6);
            arguments.Add("fetch");
            // tree:0 leaves all trees and blobs out of the fetch, so only commit objects arrive.
            arguments.Add("--filter=tree:0");
            arguments.Add(shallowArg);
            // "--" stops option parsing, so the remote and the commit are never taken as options,
            // even one starting with '-'.
            arguments.Add("--");
            arguments.Add("origin");
            arguments.Add(commitSha);

            GitCommand gitCommand = new GitCommand(
                workingDirectory,
                arguments,
                credentials,
                allowedGitProtocols: allowedGitProtocols);

            await GitProcessRunner.RunAsync(gitCommand, bufferPool, false, ct)
                .ConfigureAwait(false);
        }
    }
}
