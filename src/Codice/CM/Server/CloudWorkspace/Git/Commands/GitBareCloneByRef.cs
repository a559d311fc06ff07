/*
 * Runs a shallow bare git clone of a single ref into targetPath through GitProcessRunner.
 * GIT_LFS_SKIP_SMUDGE is set to 1, so Git LFS smudging is off and LFS-tracked files stay as
 * pointer files instead of being downloaded.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Server.Git;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitBareCloneByRef
    {
        internal static async Task RunAsync(
            string targetPath,
            string url,
            string refName,
            GitCredentials? credentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            System.Threading.CancellationToken ct = default)
        {
            // The "--" ends option parsing, so git reads url and targetPath as positional
            // arguments even if one starts with a dash. --depth=1 fetches only the tip commit of
            // the ref.
            var arguments = new List<string>(8)
            {
                "clone",
                "--bare",
                "--branch", refName,
                "--depth=1",
                "--",
                url,
                targetPath
            };

            var customEnv = new Dictionary<string, string>(1)
            {
                [ENV_GIT_LFS_SKIP_SMUDGE] = "1"
            };

            var command = new GitCommand(
                targetPath, arguments, credentials, customEnv, allowedGitProtocols);

            await GitProcessRunner.RunAsync(command, bufferPool, false, ct)
                .ConfigureAwait(false);
        }

        const string ENV_GIT_LFS_SKIP_SMUDGE = "GIT_LFS_SKIP_SMUDGE";
    }
}
