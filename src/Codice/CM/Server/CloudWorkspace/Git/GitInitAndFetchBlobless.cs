/*
 * Prepares a repository at targetPath that holds one commit: it runs git init, adds url as origin,
 * and fetches sha shallowly with no blobs, awaiting each step before starting the next.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    static class GitInitAndFetchBlobless
    {
        internal static async Task RunAsync(
            string targetPath,
            string url,
            string sha,
            GitCredentials? credentials,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            Dictionary<string, string> extraEnv = new Dictionary<string, string>(1);
            // Tells Git LFS not to download LFS file contents during these git commands.
            extraEnv[ENV_GIT_LFS_SKIP_SMUDGE] = "1";

            List<List<string>> commands = new List<List<string>>()
            {
                new List<string>(1) { "init" },
                new List<string>(4) { "remote", "add", "origin", url },
                new List<string>(5) { "fetch", "--filter=blob:none", "--depth=1", "origin", sha },
            };

            foreach (List<string> args in commands)
            {
                // All three commands share the same credentials and environment.
                GitCommand command = new GitCommand(targetPath, args, credentials, extraEnv);
                await GitProcessRunner.RunAsync(command, bufferPool, captureStdout: false, ct).ConfigureAwait(false);
            }
        }

        const string ENV_GIT_LFS_SKIP_SMUDGE = "GIT_LFS_SKIP_SMUDGE";
    }
}
