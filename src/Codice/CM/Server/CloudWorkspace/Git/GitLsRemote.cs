/*
 * Asks a remote for the commit SHA of one branch with git ls-remote, without needing a local
 * repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    static class GitLsRemote
    {
        internal static async Task<string> RunAsync(
            string gitUrl,
            string branch,
            GitCredentials? credentials,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(4);
            args.Add("ls-remote");
            args.Add("--");
            args.Add(gitUrl);
            args.Add("refs/heads/" + branch);
            // The temporary directory only serves to give git a working directory.
            GitCommand command = new GitCommand(Path.GetTempPath(), args, credentials);

            GitRunResult result = await GitProcessRunner.RunAsync(command, bufferPool, captureStdout: true, ct).ConfigureAwait(false);
            string output = Encoding.ASCII.GetString(result.StdoutBytes).Trim();
            // Each output line is SHA TAB ref, and the text before the first tab is returned.
            // Empty output, when no such branch exists, throws.
            int tabIdx = output.IndexOf('\t');
            if (tabIdx < 0)
                throw new FormatException("Unexpected ls-remote output: " + output);
            return output.Substring(0, tabIdx);
        }
    }
}
