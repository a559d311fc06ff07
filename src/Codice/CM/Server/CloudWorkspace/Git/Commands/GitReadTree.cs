/*
 * Replaces the index of the repository at workingDirectory with the contents of the given tree-ish
 * by running git read-tree, discarding stdout; a non-zero exit surfaces as GitProcessException.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitReadTree
    {
        internal static async Task RunAsync(
            string workingDirectory,
            string treeish,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(2);
            args.Add("read-tree");
            args.Add(treeish);

            GitCommand cmd = new GitCommand(workingDirectory, args, null, null, allowedGitProtocols);
            await GitProcessRunner.RunAsync(cmd, bufferPool, false, ct).ConfigureAwait(false);
        }
    }
}
