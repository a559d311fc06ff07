/*
 * Lists index entries matching a pathspec with git ls-files --stage -z and parses the captured
 * output into GitIndexEntry rows of mode, SHA and path, all kept as strings.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    static class GitLsFilesStage
    {
        internal static async Task<List<GitIndexEntry>> RunAsync(
            string workingDirectory,
            string pathSpec,
            FlexibleBufferPool bufferPool,
            CancellationToken ct = default)
        {
            List<string> args = new List<string>(4);
            args.Add("ls-files");
            args.Add("--stage");
            args.Add("-z");
            // The -- makes git read pathSpec as a path even if it begins with a dash.
            args.Add("--");
            args.Add(pathSpec);
            GitCommand command = new GitCommand(workingDirectory, args);

            GitRunResult result = await GitProcessRunner.RunAsync(command, bufferPool, captureStdout: true, ct).ConfigureAwait(false);
            return ParseOutput(result.StdoutBytes);
        }

        static List<GitIndexEntry> ParseOutput(byte[] stdoutBytes)
        {
            List<GitIndexEntry> rows = new List<GitIndexEntry>();
            // The whole output is decoded once and then split on NUL characters.
            string text = Encoding.UTF8.GetString(stdoutBytes);
            if (string.IsNullOrEmpty(text))
                return rows;

            int lineStart = 0;
            while (lineStart < text.Length)
            {
                int lineEnd = text.IndexOf('\0', lineStart);
                if (lineEnd == -1)
                    lineEnd = text.Length;

                // Empty segments, such as the one after a trailing NUL, produce no row.
                if (lineEnd > lineStart)
                {
                    // Each entry is laid out as mode SP sha SP stage TAB path; for example,
                    // '100644 <sha> 0\tsrc/a.cs' gives mode 100644 and path src/a.cs, and the
                    // stage number between the second space and the tab is not kept.
                    int firstSpace = text.IndexOf(' ', lineStart);
                    int secondSpace = text.IndexOf(' ', firstSpace + 1);
                    int tab = text.IndexOf('\t', secondSpace + 1);

                    string mode = text.Substring(lineStart, firstSpace - lineStart);
                    string sha = text.Substring(firstSpace + 1, secondSpace - firstSpace - 1);
                    // The path runs up to the NUL, taken as-is; with -z, git does not quote
                    // paths.
                    string path = text.Substring(tab + 1, lineEnd - tab - 1);

                    rows.Add(new GitIndexEntry(mode, sha, path));
                }

                // Moves past the NUL; when no NUL remained, lineEnd equals text.Length and the
                // loop ends.
                lineStart = lineEnd + 1;
            }

            return rows;
        }
    }

    readonly struct GitIndexEntry
    {
        internal readonly string Mode;
        internal readonly string Sha;
        internal readonly string Path;

        internal GitIndexEntry(string mode, string sha, string path)
        {
            Mode = mode;
            Sha = sha;
            Path = path;
        }
    }
}
