/*
 * Deletes a branch on the origin remote with git push -d, passing the optional credentials through
 * GitCommand; nothing is read back from git's output.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.CM.Server.Git;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    static class GitDeleteRemoteBranch
    {
        internal static async Task RunAsync(
            string workingDirectory,
            string remoteBranchName,
            GitCredentials? credentials,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(5);
            args.Add("push");
            args.Add("origin");
            args.Add("-d");
            // The -- separator keeps a branch name that starts with a dash from being read as a
            // push option.
            args.Add("--");
            args.Add(remoteBranchName);
            GitCommand command = new GitCommand(workingDirectory, args, credentials);

            await GitProcessRunner.RunAsync(command, bufferPool, captureStdout: false, ct).ConfigureAwait(false);
        }
    }
}
