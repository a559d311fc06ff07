/*
 * Resolves a revision expression to an object name by running git rev-parse through
 * GitProcessRunner.RunAsync with stdout captured and no credentials.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitRevParse
    {
        /// <summary>
        /// Returns the object name git prints, trimmed of its newline. An unknown revision throws
        /// GitProcessException.
        /// </summary>
        internal static async Task<string> RunAsync(
            string workingDirectory,
            string rev,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(2);
            args.Add("rev-parse");
            args.Add(rev);

            GitCommand cmd = new GitCommand(workingDirectory, args, null, null, allowedGitProtocols);

            // A nonzero exit throws before any decoding, so the returned text only comes from a
            // successful run.
            GitRunResult result = await GitProcessRunner.RunAsync(cmd, bufferPool, true, ct).ConfigureAwait(false);
            // ASCII decoding is enough for the hex object name. Trim also drops any surrounding
            // whitespace.
            return Encoding.ASCII.GetString(result.StdoutBytes).Trim();
        }
    }
}
