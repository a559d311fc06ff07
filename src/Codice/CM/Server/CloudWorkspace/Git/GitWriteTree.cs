/*
 * Writes the current index as a tree object with git write-tree and returns the new tree's id.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class GitWriteTree
    {
        internal static async Task<string> RunAsync(
            string workingDirectory,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // --missing-ok lets the tree be written even when objects that the index refers to are
            // not in the object database.
            var args = new List<string>(1)
            {
                "write-tree",
                "--missing-ok",
            };

            var cmd = new GitCommand(workingDirectory, args);
            GitRunResult result = await GitProcessRunner.RunAsync(
                cmd, bufferPool, true, ct).ConfigureAwait(false);
            // ASCII decoding followed by Trim drops the trailing newline, leaving only the tree
            // id.
            return Encoding.ASCII.GetString(result.StdoutBytes).Trim();
        }
    }
}
