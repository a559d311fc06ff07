/*
 * Creates a repository at targetPath, adds url as its origin remote, and fetches the given
 * refspecs at depth 1 without blobs. The three git steps run in order, and all of them share the
 * same credentials and extra environment. Each step is awaited before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Git;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitInitAndFetchBlobless
    {
        /// <summary>
        /// Setting GIT_LFS_SKIP_SMUDGE to 1 makes Git LFS leave pointer files in place instead of
        /// downloading their content.
        /// </summary>
        private const string ENV_GIT_LFS_SKIP_SMUDGE = "GIT_LFS_SKIP_SMUDGE";

        internal static async Task RunAsync(
            string targetPath,
            string url,
            IReadOnlyList<string> refSpecs,
            GitCredentials? credentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default(CancellationToken))
        {
            Dictionary<string, string> extraEnv = new Dictionary<string, string>(1)
            {
                { ENV_GIT_LFS_SKIP_SMUDGE, "1" },
            };

            // Five fixed arguments plus one slot per refspec.
            List<string> fetchArguments = new List<string>(5 + refSpecs.Count);
            fetchArguments.Add("fetch");
            // blob:none together with depth 1 brings the tip commits and their trees but no file
            // contents.
            fetchArguments.Add("--filter=blob:none");
            fetchArguments.Add("--depth=1");
            fetchArguments.Add("--");
            fetchArguments.Add("origin");
            for (int i = 0; i < refSpecs.Count; i++)
            {
                fetchArguments.Add(refSpecs[i]);
            }

            // The order matters: remote add needs the repository created by init, and fetch needs
            // the origin remote.
            List<List<string>> argumentsByStep = new List<List<string>>()
            {
                new List<string>(1) { "init" },
                new List<string>(5) { "remote", "add", "--", "origin", url },
                fetchArguments,
            };

            foreach (List<string> arguments in argumentsByStep)
            {
                GitCommand gitCommand = new GitCommand(
                    targetPath,
                    arguments,
                    credentials,
                    extraEnv,
                    allowedGitProtocols);

                await GitProcessRunner.RunAsync(gitCommand, bufferPool, false, ct).ConfigureAwait(false);
            }
        }
    }
}
