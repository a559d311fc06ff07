/*
 * Moves a git ref to a given commit by running git update-ref in a working directory and awaiting
 * the process.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class GitUpdateRef
    {
        /// <summary>
        /// Points refName at sha; a git failure throws GitProcessException.
        /// </summary>
        internal static async Task RunAsync(
            string workingDirectory,
            string refName,
            string sha,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // Order matters because git update-ref takes the ref name first and then the new
            // value; the capacity of 3 matches the three entries.
            var args = new List<string>(3)
            {
                "update-ref",
                refName,
                sha,
            };

            var cmd = new GitCommand(workingDirectory, args);
            // ConfigureAwait(false) lets the code after the await run without the caller's
            // synchronization context.
            await GitProcessRunner.RunAsync(cmd, bufferPool, false, ct).ConfigureAwait(false);
        }
    }
}
