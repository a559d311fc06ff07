/*
 * Resolves a revision to its object id by running git rev-parse and capturing stdout.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class GitRevParse
    {
        internal static async Task<string> RunAsync(
            string workingDirectory,
            string rev,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            var args = new List<string>(2)
            {
                "rev-parse",
                rev,
            };

            var cmd = new GitCommand(workingDirectory, args);
            GitRunResult result = await GitProcessRunner.RunAsync(
                cmd, bufferPool, true, ct).ConfigureAwait(false);
            // Trim strips the newline git prints after the id, so "<id>\n" becomes just the id;
            // hex ids decode the same way as ASCII.
            return Encoding.ASCII.GetString(result.StdoutBytes).Trim();
        }
    }
}
