/*
 * Creates a commit object from an existing tree and a single parent by running git commit-tree,
 * and returns the new commit's SHA read from standard output. The author and committer identity is
 * passed through -c overrides, with the same userName used as both name and email.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;
using System.Text;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitCommitTree
    {
        internal static async Task<string> RunAsync(
            string workingDirectory,
            string treeSha,
            string parentSha,
            string message,
            string userName,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            // Eleven slots: two -c pairs, commit-tree, the tree SHA, the -p pair and the -m pair.
            List<string> arguments = new List<string>(11);
            arguments.Add("-c");
            arguments.Add("user.name=" + userName);
            arguments.Add("-c");
            arguments.Add("user.email=" + userName);
            arguments.Add("commit-tree");
            arguments.Add(treeSha);
            arguments.Add("-p");
            arguments.Add(parentSha);
            arguments.Add("-m");
            arguments.Add(message);
            GitCommand gitCommand = new GitCommand(
                workingDirectory,
                arguments,
                allowedGitProtocols: allowedGitProtocols);
            GitRunResult result = await GitProcessRunner.RunAsync(gitCommand, bufferPool, true, ct)
                .ConfigureAwait(false);
            // Git prints the hex SHA followed by a newline. Trim drops the newline, and ASCII
            // decoding loses nothing because the output is hex.
            return Encoding.ASCII.GetString(result.StdoutBytes).Trim();
        }
    }
}
