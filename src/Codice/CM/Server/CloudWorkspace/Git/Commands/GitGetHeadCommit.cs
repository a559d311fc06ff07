/*
 * Returns the SHA of the commit that HEAD points to by running git rev-parse HEAD in the
 * repository. The output is decoded as ASCII and trimmed of git's trailing newline.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;
using System.Text;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitGetHeadCommit
    {
        internal static async Task<string> RunAsync(
            string gitRepositoryPath,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            List<string> arguments = new List<string>(2);
            arguments.Add("rev-parse");
            arguments.Add("HEAD");

            GitCommand gitCommand = new GitCommand(
                gitRepositoryPath,
                arguments,
                allowedGitProtocols: allowedGitProtocols);

            GitRunResult result = await GitProcessRunner.RunAsync(gitCommand, bufferPool, true, ct)
                .ConfigureAwait(false);
            // The output is a hex SHA, so ASCII decoding loses nothing.
            return Encoding.ASCII.GetString(result.StdoutBytes).Trim();
        }
    }
}
