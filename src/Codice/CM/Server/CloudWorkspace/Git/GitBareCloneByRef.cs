using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Server.CloudWorkspace.Git;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    /// <summary>
    /// Creates a minimal bare git repository with a single branch or tag.
    ///
    /// Command:
    ///   git clone --bare --branch &lt;refName&gt; --depth=1 &lt;url&gt; &lt;targetPath&gt;
    /// </summary>
    internal static class GitBareCloneByRef
    {
        /// <summary>
        /// The result is a bare repository at targetPath holding only the tip commit of refName.
        /// The call throws if git fails, because errors are not ignored.
        /// </summary>
        internal static async Task RunAsync(
            string targetPath,
            string url,
            string refName,
            GitCredentials? credentials,
            FlexibleBufferPool bufferPool,
            System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // --branch accepts either a branch or a tag name, and --depth=1 limits the fetch to
            // the single commit that ref points at.
            var args = new List<string>(7)
            {
                "clone",
                "--bare",
                "--branch", refName,
                "--depth=1",
                url,
                targetPath
            };

            // This stops Git LFS from downloading large-file contents during the clone, so only
            // the pointer files are stored.
            var env = new Dictionary<string, string>(1)
            {
                [ENV_GIT_LFS_SKIP_SMUDGE] = "1"
            };

            var command = new GitCommand(
                repoPath: targetPath,
                arguments: args,
                credentials: credentials,
                environmentVariables: env);

            await GitProcessRunner.RunAsync(command, bufferPool, ignoreError: false, ct: ct).ConfigureAwait(false);
        }

        private const string ENV_GIT_LFS_SKIP_SMUDGE = "GIT_LFS_SKIP_SMUDGE";
    }
}
