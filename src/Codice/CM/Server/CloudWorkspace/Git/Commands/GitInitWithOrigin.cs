/*
 * Creates an empty repository at targetPath and registers url as its origin remote, running git
 * init and then git remote add. Nothing is fetched, and no credentials or extra environment are
 * passed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitInitWithOrigin
    {
        internal static async Task RunAsync(
            string targetPath,
            string url,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            // In the second step, "--" keeps the remote name and the url from being read as
            // options.
            List<List<string>> argumentsByStep = new List<List<string>>()
            {
                new List<string>(1) { "init" },
                new List<string>(5) { "remote", "add", "--", "origin", url },
            };

            foreach (List<string> arguments in argumentsByStep)
            {
                GitCommand gitCommand = new GitCommand(
                    targetPath,
                    arguments,
                    allowedGitProtocols: allowedGitProtocols);

                // Each step is awaited before the next, because remote add needs the repository
                // that init creates.
                await GitProcessRunner.RunAsync(gitCommand, bufferPool, false, ct).ConfigureAwait(false);
            }
        }
    }
}
