/*
 * Resolves HEAD of the given repository to a commit SHA with git rev-parse HEAD.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    static class GitGetHeadCommit
    {
        internal static async Task<string> RunAsync(
            string gitRepositoryPath,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(2);
            args.Add("rev-parse");
            args.Add("HEAD");
            GitCommand command = new GitCommand(gitRepositoryPath, args);

            GitRunResult result = await GitProcessRunner.RunAsync(command, bufferPool, captureStdout: true, ct).ConfigureAwait(false);
            // rev-parse prints the id plus a trailing newline, and Trim removes it so the result
            // is the bare hex string.
            return Encoding.ASCII.GetString(result.StdoutBytes).Trim();
        }
    }
}
