/*
 * Runs `git write-tree --missing-ok` in the working directory and returns the id of the tree git
 * writes from the current index. The id is decoded from standard output as ASCII.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Server.Git;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitWriteTree
    {
        internal static async Task<string> RunAsync(
            string workingDirectory,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // --missing-ok lets git write the tree even when the index refers to blobs absent from
            // the object database.
            var arguments = new List<string>(1)
            {
                WRITE_TREE,
                MISSING_OK
            };

            GitCommand gitCommand = new GitCommand(
                workingDirectory,
                arguments,
                allowedGitProtocols: allowedGitProtocols);

            GitRunResult result = await GitProcessRunner.RunAsync(
                gitCommand,
                bufferPool,
                true,
                ct).ConfigureAwait(false);

            // Trim removes the newline git prints after the id, leaving the bare hex string.
            return Encoding.ASCII.GetString(result.StdoutBytes).Trim();
        }

        const string WRITE_TREE = "write-tree";
        const string MISSING_OK = "--missing-ok";
    }
}
