/*
 * Loads the given tree-ish into the index with git read-tree and discards stdout; a nonzero exit
 * throws GitProcessException carrying git's stderr text.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class GitReadTree
    {
        internal static async Task RunAsync(
            string workingDirectory,
            string treeish,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            var args = new List<string>(2)
            {
                "read-tree",
                treeish,
            };

            var cmd = new GitCommand(workingDirectory, args);
            // Awaited only for completion; nothing in the result is used.
            await GitProcessRunner.RunAsync(cmd, bufferPool, false, ct).ConfigureAwait(false);
        }
    }
}
