/*
 * Creates a commit object from an existing tree with a single parent by running git commit-tree,
 * and returns the new commit's SHA as text. The author identity is passed as per-invocation -c
 * overrides, and userName is used for both user.name and user.email.
 */
using System.Buffers.Text;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    static class GitCommitTree
    {
        internal static async Task<string> RunAsync(
            string workingDirectory,
            string treeSha,
            string parentSha,
            string message,
            string userName,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(11);
            args.Add("-c");
            args.Add("user.name=" + userName);
            args.Add("-c");
            args.Add("user.email=" + userName);
            args.Add("commit-tree");
            args.Add(treeSha);
            args.Add("-p");
            args.Add(parentSha);
            args.Add("-m");
            args.Add(message);

            GitCommand command = new GitCommand(workingDirectory, args);
            GitRunResult result = await GitProcessRunner.RunAsync(command, bufferPool, captureStdout: true, ct).ConfigureAwait(false);
            // commit-tree prints the new commit id followed by a newline, and Trim strips that
            // newline.
            return Encoding.ASCII.GetString(result.StdoutBytes).Trim();
        }
    }
}
