/*
 * Resolves a remote branch name to the object id it points at by running git ls-remote against a
 * URL, with optional credentials. FindAsync returns null when the remote reports no matching ref,
 * while RunAsync turns that null into a FormatException for callers that require the branch to
 * exist. Any non-zero git exit surfaces as GitProcessException from GitProcessRunner.RunAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text;

using Codice.CM.Server.Git;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal static class GitLsRemote
    {
        internal static async Task<string> RunAsync(
            string gitUrl,
            string branch,
            GitCredentials? credentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            string result = await FindAsync(
                gitUrl,
                branch,
                credentials,
                allowedGitProtocols,
                bufferPool,
                ct).ConfigureAwait(false);

            if (result == null)
            {
                throw new FormatException("Unexpected ls-remote output: ");
            }

            return result;
        }

        internal static async Task<string> FindAsync(
            string gitUrl,
            string branch,
            GitCredentials? credentials,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            // The branch is prefixed with refs/heads/ so the pattern targets branch heads rather
            // than tags, and "--" keeps a URL that starts with a dash from being read as an
            // option.
            List<string> args = new List<string>(4);
            args.Add("ls-remote");
            args.Add("--");
            args.Add(gitUrl);
            args.Add("refs/heads/" + branch);

            // Not meant to run against a git repo, but the process needs a
            // valid working directory.
            GitCommand cmd = new GitCommand(
                Path.GetTempPath(),
                args,
                credentials,
                null,
                allowedGitProtocols);

            GitRunResult result = await GitProcessRunner.RunAsync(
                cmd,
                bufferPool,
                true,
                ct).ConfigureAwait(false);

            // Output lines look like "<id>\t<ref>". Empty output after Trim means no matching ref;
            // with several matches only the first line's id is returned, since the cut is at the
            // first tab.
            string stdout = Encoding.ASCII.GetString(result.StdoutBytes).Trim();
            if (stdout.Length == 0)
            {
                return null;
            }

            int tab = stdout.IndexOf('\t');
            if (tab < 0)
            {
                throw new FormatException("Unexpected ls-remote output: " + stdout);
            }

            return stdout.Substring(0, tab);
        }
    }
}
