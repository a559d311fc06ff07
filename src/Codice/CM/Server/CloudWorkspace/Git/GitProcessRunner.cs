/*
 * Defines the pieces that describe and control a git subprocess. GitCommand carries the working
 * directory, arguments, optional credentials and extra environment. GitRunResult holds a finished
 * run's exit code and output, and GitProcessException reports a non-zero exit. GitProcessHandle
 * wraps a started process whose stderr is drained into a pooled buffer in the background; callers
 * use its stdin and stdout streams, await WaitForCompletionAsync, and dispose it afterwards.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    readonly struct GitCredentials
    {
        internal readonly string Token;
        internal GitCredentials(string token) { Token = token; }
    }

    sealed class GitCommand
    {
        internal readonly string WorkingDirectory;
        internal readonly IReadOnlyList<string> Args;
        internal readonly GitCredentials? Credentials;
        /// <summary>
        /// This is null when no extra environment variables are set.
        /// </summary>
        internal readonly IReadOnlyDictionary<string, string> ExtraEnv;

        internal GitCommand(
            string workingDirectory,
            IReadOnlyList<string> args,
            GitCredentials? credentials = null,
            IReadOnlyDictionary<string, string> extraEnv = null)
        {
            WorkingDirectory = workingDirectory;
            Args = args;
            Credentials = credentials;
            ExtraEnv = extraEnv;
        }
    }

    sealed class GitRunResult
    {
        internal GitRunResult(int exitCode, byte[] stdoutBytes, string stderrText)
        {
            ExitCode = exitCode;
            StdoutBytes = stdoutBytes;
            StderrText = stderrText;
        }

        internal readonly int ExitCode;
        internal readonly byte[] StdoutBytes;
        internal readonly string StderrText;
    }

    /// <summary>
    /// Thrown when a git subprocess exits with a non-zero status. The exit code
    /// and the captured stderr both travel on the exception.
    /// </summary>
    sealed class GitProcessException : Exception
    {
        internal GitProcessException(IReadOnlyList<string> args, int exitCode, string stderrText)
            : base(BuildMessage(args, exitCode, stderrText))
        {
            ExitCode = exitCode;
            StderrText = stderrText;
        }

        internal readonly int ExitCode;
        internal readonly string StderrText;

        /// <summary>
        /// Example: args rev-parse HEAD, exit code 128 and stderr 'fatal: x' give 'git rev-parse
        /// HEAD exited with code 128: fatal: x'; an empty stderr omits the colon and text.
        /// </summary>
        static string BuildMessage(IReadOnlyList<string> args, int exitCode, string stderrText)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("git");
            for (int i = 0; i < args.Count; i++)
            {
                sb.Append(' ');
                sb.Append(args[i]);
            }
            sb.Append(" exited with code ");
            sb.Append(exitCode);
            if (!string.IsNullOrEmpty(stderrText))
            {
                sb.Append(": ");
                sb.Append(stderrText);
            }
            return sb.ToString();
        }
    }

    sealed class GitProcessHandle : IAsyncDisposable
    {
        internal GitProcessHandle(
            Process process,
            IReadOnlyList<string> args,
            Stream standardInput,
            Stream standardOutput,
            BufferPoolMemoryStream stderrBuffer,
            Task stderrDrainTask)
        {
            mProcess = process;
            mArgs = args;
            StandardInput = standardInput;
            StandardOutput = standardOutput;
            mStderrBuffer = stderrBuffer;
            mStderrDrainTask = stderrDrainTask;
        }

        internal readonly Stream StandardInput;
        internal readonly Stream StandardOutput;

        internal async Task<int> WaitForCompletionAsync(CancellationToken ct = default)
        {
            using CancellationTokenRegistration killReg = ct.Register(KillCallback);

            // Waiting for the stderr drain as well as the exit ensures the buffer holds the
            // complete stderr before it is decoded.
            await Task.WhenAll(mStderrDrainTask, mProcess.WaitForExitAsync()).ConfigureAwait(false);
            // A cancelled wait surfaces as OperationCanceledException rather than as the exit code
            // of the killed process.
            ct.ThrowIfCancellationRequested();

            int exitCode = mProcess.ExitCode;
            if (exitCode != 0)
            {
                string stderr = GitProcessRunner.DecodeText(mStderrBuffer);
                throw new GitProcessException(mArgs, exitCode, stderr);
            }
            return exitCode;
        }

        public async ValueTask DisposeAsync()
        {
            // Disposal requests a kill whether or not the process has finished, so a handle
            // abandoned on error does not leave git running.
            GitProcessRunner.TryKillProcess(mProcess);
            // The drain task is awaited, with its errors ignored, before the buffer it writes into
            // is disposed.
            try { await mStderrDrainTask.ConfigureAwait(false); } catch { }
            mStderrBuffer.Dispose();
            mProcess.Dispose();
        }

        void KillCallback()
        {
            GitProcessRunner.TryKillProcess(mProcess);
        }

        readonly Process mProcess;
        readonly IReadOnlyList<string> mArgs;
        readonly BufferPoolMemoryStream mStderrBuffer;
        readonly Task mStderrDrainTask;
    }
}
