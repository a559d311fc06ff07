/*
 * Runs the git executable as a child process in two ways. RunAsync waits for git to exit, collects
 * stderr (and stdout if asked) into pooled memory streams, and throws GitProcessException when the
 * exit code is not zero. StartAsync instead returns a GitProcessHandle with live stdin and stdout
 * streams and a background stderr drain. Both start git through StartProcess and
 * BuildProcessStartInfo, and a cancellation token kills the whole process tree through
 * TryKillProcess.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.Utils.Buffers;
using Codice.LogWrapper;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class GitProcessRunner
    {
        internal static async Task<GitRunResult> RunAsync(
            GitCommand cmd,
            FlexibleBufferPool bufferPool,
            bool captureStdout = false,
            CancellationToken ct = default)
        {
            using Process process = StartProcess(cmd, false);

            using BufferPoolMemoryStream stderrBuffer = new(bufferPool,
                DEFAULT_STDERR_INITIAL_CAPACITY);
                
            using BufferPoolMemoryStream? stdoutBuffer = captureStdout
                ? new(bufferPool, DEFAULT_STDOUT_CAPTURE_INITIAL_CAPACITY)
                : null;

            using CancellationTokenRegistration killReg = ct.Register(() =>
                TryKillProcess(process));

            // When stdout is not captured it is still read into Stream.Null, so the child never
            // blocks writing to a full stdout pipe.
            Stream stdoutDest = stdoutBuffer ?? Stream.Null;

            // Both pipes are drained at the same time as the exit wait; reading one to its end
            // before the other could stall git once the unread pipe fills.
            Task stderrTask = DrainStreamAsync(process.StandardError.BaseStream,
                stderrBuffer, bufferPool);

            Task stdoutTask = DrainStreamAsync(process.StandardOutput.BaseStream,
                stdoutDest, bufferPool);

            await Task.WhenAll(stderrTask, stdoutTask, process.WaitForExitAsync())
                .ConfigureAwait(false);

            // Checked before the exit code, so a run killed by the cancellation registration
            // surfaces as OperationCanceledException rather than as a GitProcessException for a
            // nonzero exit.
            ct.ThrowIfCancellationRequested();

            int exitCode = process.ExitCode;
            string stderrText = DecodeText(stderrBuffer);

            if (exitCode != 0)
                throw new GitProcessException(cmd.Args, exitCode, stderrText);

            // Copied out because the pooled stdout stream is disposed when the method returns.
            byte[] stdoutBytes = stdoutBuffer != null
                ? stdoutBuffer.GetContentCopy()
                : Array.Empty<byte>();

            return new(exitCode, stdoutBytes, stderrText);
        }

        internal static async Task<GitProcessHandle> StartAsync(
            GitCommand cmd,
            FlexibleBufferPool bufferPool,
            bool redirectStdin = false,
            CancellationToken ct = default)
        {
            // Started before the try, so the catch only cleans up a process that exists;
            // StartProcess already disposes the process itself if Start throws.
            Process process = StartProcess(cmd, redirectStdin);

            BufferPoolMemoryStream? stderrBuffer = null;
            Task? stderrDrainTask = null;

            try
            {
                // Cancellation is checked after the process has started, so a cancelled call still
                // kills and disposes the new git process in the catch.
                ct.ThrowIfCancellationRequested();

                stderrBuffer = new(bufferPool, DEFAULT_STDERR_INITIAL_CAPACITY);
                stderrDrainTask = DrainStreamAsync(
                    process.StandardError.BaseStream,
                    stderrBuffer,
                    bufferPool);

                Stream? stdinStream = redirectStdin
                    ? process.StandardInput.BaseStream
                    : null;

                Stream stdoutStream = process.StandardOutput.BaseStream;

                // On success the handle takes ownership of the process, the stderr buffer and the
                // drain task; nothing here disposes them.
                return new(process, cmd.Args, stdinStream, stdoutStream,
                    stderrBuffer, stderrDrainTask);
            }
            catch
            {
                TryKillProcess(process);

                // The drain is awaited before its buffer is disposed so the background task never
                // writes into a returned stream, and its own failure is swallowed so the original
                // exception is rethrown.
                if (stderrDrainTask != null)
                {
                    try
                    {
                        await stderrDrainTask.ConfigureAwait(false);
                    }
                    catch { }
                }

                stderrBuffer?.Dispose();

                process.Dispose();

                throw;
            }
        }

        internal static ProcessStartInfo BuildProcessStartInfo(
            GitCommand cmd,
            bool redirectStdin)
        {
            ProcessStartInfo psi = new();
            psi.FileName = "git";
            psi.WorkingDirectory = cmd.WorkingDirectory;
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardInput = redirectStdin;

            // ArgumentList passes each argument separately, so paths or refs that contain spaces
            // need no quoting.
            for (int i = 0; i < cmd.Args.Count; i++)
            {
                psi.ArgumentList.Add(cmd.Args[i]);
            }

            if (cmd.Credentials.HasValue)
            {
                // For a token T, the header value is "Authorization: Basic " followed by the
                // Base64 of "x-access-token:T". GIT_CONFIG_COUNT, GIT_CONFIG_KEY_0 and
                // GIT_CONFIG_VALUE_0 apply it as http.extraHeader through this child's environment
                // only, not through a config file or the argument list.
                string credentialsBase64 = Convert.ToBase64String(
                    Encoding.ASCII.GetBytes(
                        "x-access-token:" + cmd.Credentials.Value.Token));

                psi.EnvironmentVariables["GIT_CONFIG_COUNT"] = "1";
                psi.EnvironmentVariables["GIT_CONFIG_KEY_0"] = "http.extraHeader";
                psi.EnvironmentVariables["GIT_CONFIG_VALUE_0"] =
                    "Authorization: Basic " + credentialsBase64;
            }

            // Applied after the credentials, so an ExtraEnv entry with the same key overrides the
            // GIT_CONFIG_* values.
            if (cmd.ExtraEnv != null)
            {
                foreach (var kvp in cmd.ExtraEnv)
                {
                    psi.EnvironmentVariables[kvp.Key] = kvp.Value;
                }
            }

            return psi;
        }

        internal static string DecodeText(BufferPoolMemoryStream stream)
        {
            // Only the first Length bytes are decoded, because the pooled internal buffer can be
            // longer than the content written to it.
            int length = (int)stream.Length;

            if (length == 0)
                return string.Empty;

            byte[] buffer = stream.GetInternalBuffer(true);
            return Encoding.UTF8.GetString(buffer, 0, length);
        }

        internal static void TryKillProcess(Process process)
        {
            try
            {
                // Kill(true) ends the whole process tree; if the process exits between the check
                // and the kill, or the kill fails in some other way, the failure is only logged at
                // debug level.
                if (!process.HasExited)
                    process.Kill(true);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Failed to kill git process: {0}", ex.Message);
            }
        }

        static Process StartProcess(GitCommand cmd, bool redirectStdin)
        {
            ProcessStartInfo psi = BuildProcessStartInfo(cmd, redirectStdin);

            Process process = new();

            try
            {
                process.StartInfo = psi;
                process.Start();

                return process;
            }
            catch
            {
                // Disposed here because the caller never receives a process whose Start threw, for
                // example when git cannot be found.
                process.Dispose();
                throw;
            }
        }

        static async Task DrainStreamAsync(
            Stream source,
            Stream destination,
            FlexibleBufferPool bufferPool)
        {
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(
                DEFAULT_DRAIN_BUFFER_SIZE);

            try
            {
                for (;;)
                {
                    int bytesRead = await source.ReadAsync(buffer.AsMemory(0, buffer.Length))
                        .ConfigureAwait(false);

                    // A zero-byte read means the child has closed its end of the pipe.
                    if (bytesRead == 0)
                        break;

                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead))
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // Returned in finally, so the pooled buffer goes back to the pool even when a read
                // or write throws.
                bufferPool.ReturnBuffer(buffer);
            }
        }

        const int DEFAULT_DRAIN_BUFFER_SIZE = 8 * 1024;
        const int DEFAULT_STDERR_INITIAL_CAPACITY = 4 * 1024;
        const int DEFAULT_STDOUT_CAPTURE_INITIAL_CAPACITY = 64 * 1024;

        static readonly ILog mLog = LogManager.GetLogger("GitProcessRunner");
    }
}
