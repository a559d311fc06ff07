/*
 * Runs git as a child process with a controlled environment and turns failures into
 * GitProcessException. RunAsync runs a command to completion, draining stdout and stderr
 * concurrently while waiting for exit, and optionally captures stdout. StartAsync instead returns
 * a GitProcessHandle whose stdin and stdout streams belong to the caller; only stderr is drained
 * in the background, and the caller then awaits WaitForCompletionAsync and disposes the handle. On
 * cancellation the process tree is killed. Arguments and stderr are passed through
 * RemoveUrlCredentials.FromText before they reach log text or exception messages.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Codice.CM.Server.Git;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    /// <summary>
    /// Immutable description of one git invocation. Null Credentials adds no Authorization header,
    /// and null ExtraEnv adds no variables.
    /// </summary>
    internal sealed class GitCommand
    {
        internal readonly string WorkingDirectory;
        internal readonly IReadOnlyList<string> Args;
        internal readonly GitCredentials? Credentials;
        internal readonly IReadOnlyDictionary<string, string> ExtraEnv;
        internal readonly string AllowedProtocols;

        internal GitCommand(
            string workingDirectory,
            IReadOnlyList<string> args,
            GitCredentials? credentials = null,
            IReadOnlyDictionary<string, string> extraEnv = null,
            string allowedGitProtocols = null)
        {
            WorkingDirectory = workingDirectory;
            Args = args;
            Credentials = credentials;
            ExtraEnv = extraEnv;
            AllowedProtocols = allowedGitProtocols;
        }
    }

    /// <summary>
    /// RunAsync builds this only after a zero exit, so ExitCode is 0 in every result it returns;
    /// StdoutBytes is empty when stdout was not captured.
    /// </summary>
    internal sealed class GitRunResult
    {
        internal readonly int ExitCode;
        internal readonly byte[] StdoutBytes;
        internal readonly string StderrText;

        internal GitRunResult(int exitCode, byte[] stdoutBytes, string stderrText)
        {
            ExitCode = exitCode;
            StdoutBytes = stdoutBytes;
            StderrText = stderrText;
        }
    }

    /// <summary>
    /// Carries the exit code and raw stderr, while Message holds "git &lt;args&gt; exited with code
    /// N" plus any fatal/error reason.
    /// </summary>
    internal sealed class GitProcessException : Exception
    {
        internal readonly int ExitCode;
        internal readonly string StderrText;

        internal GitProcessException(IReadOnlyList<string> args, int exitCode, string stderrText)
            : base(BuildMessage(args, exitCode, stderrText))
        {
            ExitCode = exitCode;
            StderrText = stderrText;
        }

        /// <summary>
        /// The ": reason" suffix is omitted when stderr has no fatal: or error: lines.
        /// </summary>
        static string BuildMessage(IReadOnlyList<string> args, int exitCode, string stderrText)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("git ");
            sb.Append(GitProcessRunner.BuildSafeArgsText(args));
            sb.Append(" exited with code ");
            sb.Append(exitCode);

            string reason = GitProcessRunner.GetFailureReason(stderrText);
            if (!string.IsNullOrEmpty(reason))
            {
                sb.Append(": ");
                sb.Append(reason);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Owns a started git process and its pooled stderr buffer until DisposeAsync. The caller must
    /// read StandardOutput itself, because only stderr is drained here.
    /// </summary>
    internal sealed class GitProcessHandle : IAsyncDisposable
    {
        internal readonly Stream StandardInput;
        internal readonly Stream StandardOutput;

        readonly Process mProcess;
        readonly IReadOnlyList<string> mArgs;
        readonly BufferPoolMemoryStream mStderrBuffer;
        readonly Task mStderrDrainTask;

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

        /// <summary>
        /// A cancelled token kills the process, which lets WaitForExitAsync finish;
        /// ThrowIfCancellationRequested then reports the run as cancelled even if the kill produced
        /// a zero exit code. Otherwise the method returns 0 or throws GitProcessException.
        /// </summary>
        internal async Task<int> WaitForCompletionAsync(
            CancellationToken ct = default)
        {
            using (CancellationTokenRegistration killReg = ct.Register(KillCallback))
            {
                await Task.WhenAll(
                    mStderrDrainTask,
                    mProcess.WaitForExitAsync())
                        .ConfigureAwait(false);

                ct.ThrowIfCancellationRequested();

                int exitCode = mProcess.ExitCode;
                if (exitCode != 0)
                {
                    string stderrText = GitProcessRunner.DecodeText(mStderrBuffer);
                    GitProcessRunner.LogProcessFailure(mArgs, exitCode, stderrText);
                    throw new GitProcessException(mArgs, exitCode, stderrText);
                }

                return exitCode;
            }
        }

        /// <summary>
        /// The process is killed first so the stderr pipe reaches end of stream and the drain task
        /// can finish; awaiting that task before disposing the buffer keeps the drain from writing
        /// into a disposed stream. Drain errors are ignored during disposal.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            GitProcessRunner.TryKillProcess(mProcess);

            try
            {
                await mStderrDrainTask.ConfigureAwait(false);
            }
            catch
            {
                /* ignore */
            }

            mStderrBuffer.Dispose();
            mProcess.Dispose();
        }

        void KillCallback()
        {
            GitProcessRunner.TryKillProcess(mProcess);
        }
    }

    internal static class GitProcessRunner
    {
        /// <summary>
        /// Stdout and stderr are drained at the same time as the exit is awaited, so neither pipe
        /// can fill up while the process waits on the other. The cancellation registration is
        /// declared last, so it is disposed before the process and buffers.
        /// </summary>
        internal static async Task<GitRunResult> RunAsync(
            GitCommand cmd,
            FlexibleBufferPool bufferPool,
            bool captureStdout = false,
            CancellationToken ct = default)
        {
            using (Process process = StartProcess(cmd, false))
            using (BufferPoolMemoryStream stderrBuffer = new BufferPoolMemoryStream(bufferPool, DEFAULT_STDERR_INITIAL_CAPACITY))
            using (BufferPoolMemoryStream? stdoutBuffer = captureStdout
                ? new BufferPoolMemoryStream(bufferPool, DEFAULT_STDOUT_CAPTURE_INITIAL_CAPACITY)
                : null)
            using (CancellationTokenRegistration killReg = ct.Register(() => TryKillProcess(process)))
            {
                // When stdout is not captured, it is still read, but into Stream.Null, so its
                // output is discarded.
                Stream destination = stdoutBuffer ?? Stream.Null;

                Task stderrDrainTask = DrainStreamAsync(process.StandardError.BaseStream, stderrBuffer, bufferPool);
                Task stdoutDrainTask = DrainStreamAsync(process.StandardOutput.BaseStream, destination, bufferPool);

                await Task.WhenAll(
                    stderrDrainTask,
                    stdoutDrainTask,
                    process.WaitForExitAsync())
                        .ConfigureAwait(false);

                // Checked after every task has completed, so a cancelled run throws even if the
                // killed process reported a normal exit.
                ct.ThrowIfCancellationRequested();

                int exitCode = process.ExitCode;
                string stderrText = DecodeText(stderrBuffer);

                if (exitCode != 0)
                {
                    LogProcessFailure(cmd.Args, exitCode, stderrText);
                    throw new GitProcessException(cmd.Args, exitCode, stderrText);
                }

                // The returned array must stay valid after stdoutBuffer is disposed at the end of
                // the using block.
                byte[] stdoutBytes = stdoutBuffer != null
                    ? stdoutBuffer.GetContentCopy()
                    : Array.Empty<byte>();

                return new GitRunResult(exitCode, stdoutBytes, stderrText);
            }
        }

        /// <summary>
        /// Checks ct only before setting up stderr draining; cancellation after that goes through
        /// the token given to WaitForCompletionAsync. On success the handle owns the process and
        /// buffer. If setup throws, the process is killed, its stderr drain is awaited, and
        /// everything is disposed before rethrowing.
        /// </summary>
        internal static async Task<GitProcessHandle> StartAsync(
            GitCommand cmd,
            FlexibleBufferPool bufferPool,
            bool redirectStdin = false,
            CancellationToken ct = default)
        {
            Process process = StartProcess(cmd, redirectStdin);

            BufferPoolMemoryStream? stderrBuffer = null;
            Task? stderrDrainTask = null;

            try
            {
                ct.ThrowIfCancellationRequested();

                stderrBuffer = new BufferPoolMemoryStream(bufferPool, DEFAULT_STDERR_INITIAL_CAPACITY);

                stderrDrainTask = DrainStreamAsync(
                    process.StandardError.BaseStream,
                    stderrBuffer,
                    bufferPool);

                Stream? stdinStream = redirectStdin
                    ? process.StandardInput.BaseStream
                    : null;

                Stream stdoutStream = process.StandardOutput.BaseStream;

                return new GitProcessHandle(
                    process,
                    cmd.Args,
                    stdinStream,
                    stdoutStream,
                    stderrBuffer,
                    stderrDrainTask);
            }
            catch
            {
                TryKillProcess(process);

                if (stderrDrainTask != null)
                {
                    try { await stderrDrainTask.ConfigureAwait(false); } catch { /* ignore */ }
                }

                stderrBuffer?.Dispose();
                process.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Runs "git" found through the inherited PATH, with arguments added through ArgumentList
        /// so no quoting is needed. The environment is rebuilt from scratch: an allowlist of
        /// inherited variables, then ExtraEnv, then fixed values. Because the fixed values are
        /// written last, ExtraEnv cannot override HOME, the locale, or the GIT_CONFIG_* settings.
        /// </summary>
        internal static ProcessStartInfo BuildProcessStartInfo(
            GitCommand cmd,
            bool redirectStdin)
        {
            ProcessStartInfo psi = new ProcessStartInfo();

            psi.FileName = "git";
            psi.WorkingDirectory = cmd.WorkingDirectory;
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardInput = redirectStdin;

            for (int i = 0; i < cmd.Args.Count; i++)
            {
                psi.ArgumentList.Add(cmd.Args[i]);
            }

            // Removes every variable inherited from the server process; only names in
            // InheritedEnvironmentVariables are copied back.
            psi.EnvironmentVariables.Clear();

            foreach (string inheritedVariable in InheritedEnvironmentVariables)
            {
                string inheritedValue = Environment.GetEnvironmentVariable(inheritedVariable);
                // Unset and empty variables are skipped rather than copied as empty values.
                if (string.IsNullOrEmpty(inheritedValue))
                {
                    continue;
                }

                psi.EnvironmentVariables[inheritedVariable] = inheritedValue;
            }

            if (cmd.ExtraEnv != null)
            {
                foreach (KeyValuePair<string, string> kv in cmd.ExtraEnv)
                {
                    psi.EnvironmentVariables[kv.Key] = kv.Value;
                }
            }

            // Pointing HOME and the config files at the null device stops git from reading user,
            // global or system configuration; the C locale keeps messages in untranslated English.
            psi.EnvironmentVariables["HOME"] = NullDevicePath;
            psi.EnvironmentVariables["USERPROFILE"] = NullDevicePath;
            psi.EnvironmentVariables["LC_ALL"] = "C";
            psi.EnvironmentVariables["LANG"] = "C";

            psi.EnvironmentVariables["GIT_CONFIG_NOSYSTEM"] = "1";
            psi.EnvironmentVariables["GIT_CONFIG_SYSTEM"] = NullDevicePath;
            psi.EnvironmentVariables["GIT_CONFIG_GLOBAL"] = NullDevicePath;
            psi.EnvironmentVariables["GIT_ATTR_NOSYSTEM"] = "1";
            psi.EnvironmentVariables["GIT_TERMINAL_PROMPT"] = "0";

            // Removed in case ExtraEnv supplied it, so no configuration can reach git through that
            // variable.
            psi.EnvironmentVariables.Remove("GIT_CONFIG_PARAMETERS");

            // Example: without credentials GIT_CONFIG_COUNT is 3, with credential.helper at index
            // 0, core.hooksPath at 1 and core.logAllRefUpdates at 2; with credentials it is 4, and
            // http.extraHeader is at index 3. The empty credential.helper value clears any
            // configured helpers, and the hooks path on the null device stops hooks from running.
            List<KeyValuePair<string, string>> configEntries =
                new List<KeyValuePair<string, string>>(4);

            configEntries.Add(new KeyValuePair<string, string>("credential.helper", string.Empty));
            configEntries.Add(new KeyValuePair<string, string>("core.hooksPath", NullDevicePath));
            configEntries.Add(new KeyValuePair<string, string>("core.logAllRefUpdates", "false"));

            if (cmd.Credentials.HasValue)
            {
                configEntries.Add(new KeyValuePair<string, string>(
                    "http.extraHeader",
                    "Authorization: " + BuildGitBasicAuth.Build(cmd.Credentials.Value)));
            }

            psi.EnvironmentVariables["GIT_CONFIG_COUNT"] = configEntries.Count.ToString(
                CultureInfo.InvariantCulture);

            for (int i = 0; i < configEntries.Count; i++)
            {
                string n = i.ToString(CultureInfo.InvariantCulture);
                psi.EnvironmentVariables["GIT_CONFIG_KEY_" + n] = configEntries[i].Key;
                psi.EnvironmentVariables["GIT_CONFIG_VALUE_" + n] = configEntries[i].Value;
            }

            psi.EnvironmentVariables["GIT_ALLOW_PROTOCOL"] = cmd.AllowedProtocols;

            return psi;
        }

        /// <summary>
        /// Logs nothing when stderr is empty.
        /// </summary>
        internal static void LogProcessFailure(
            IReadOnlyList<string> args,
            int exitCode,
            string stderrText)
        {
            if (string.IsNullOrEmpty(stderrText))
                return;

            mLog.Error(BuildFailureLogText(args, exitCode, stderrText));
        }

        internal static string BuildFailureLogText(
            IReadOnlyList<string> args,
            int exitCode,
            string stderrText)
        {
            return $"git {BuildSafeArgsText(args)} exited with code {exitCode}: " +
                $"{RemoveUrlCredentials.FromText(stderrText)}";
        }

        /// <summary>
        /// Keeps only lines starting with "fatal:" or "error:" (any case), trims them, joins them
        /// with spaces, and stops at 500 characters. For example, "hint: x\nfatal: not found\n"
        /// yields "fatal: not found". An empty result means no such lines were found.
        /// </summary>
        internal static string GetFailureReason(string stderrText)
        {
            if (string.IsNullOrEmpty(stderrText))
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            foreach (string line in stderrText.Split('\n'))
            {
                string trimmed = line.Trim();
                if (!trimmed.StartsWith("fatal:", StringComparison.OrdinalIgnoreCase) &&
                        !trimmed.StartsWith("error:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (sb.Length > 0)
                    sb.Append(' ');

                sb.Append(RemoveUrlCredentials.FromText(trimmed));

                // Stops once the limit is reached; the last line appended can overshoot the limit,
                // so the text is cut to exactly 500 characters below.
                if (sb.Length >= MAX_FAILURE_REASON_LENGTH)
                    break;
            }

            if (sb.Length > MAX_FAILURE_REASON_LENGTH)
                return sb.ToString(0, MAX_FAILURE_REASON_LENGTH);

            return sb.ToString();
        }

        /// <summary>
        /// Joins the arguments with single spaces after passing each one through
        /// RemoveUrlCredentials.FromText, so the text can be used in logs and exception messages.
        /// </summary>
        internal static string BuildSafeArgsText(IReadOnlyList<string> args)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < args.Count; i++)
            {
                if (i > 0)
                    sb.Append(' ');

                sb.Append(RemoveUrlCredentials.FromText(args[i]));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Decodes only the first Length bytes, because the pooled buffer returned by
        /// GetInternalBuffer can be longer than what was written. An empty stream gives an empty
        /// string.
        /// </summary>
        internal static string DecodeText(BufferPoolMemoryStream stream)
        {
            int logicalLength = (int)stream.Length;
            if (logicalLength == 0)
            {
                return string.Empty;
            }

            byte[] source = stream.GetInternalBuffer(true);

            return Encoding.UTF8.GetString(source, 0, logicalLength);
        }

        /// <summary>
        /// Kill(true) ends the whole process tree. The method never throws, because it runs inside
        /// cancellation callbacks and disposal; errors such as a process exiting during the check
        /// are logged at debug level and swallowed.
        /// </summary>
        internal static void TryKillProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Failed to kill git process: {0}", ex.Message);
            }
        }

        /// <summary>
        /// If Start throws (for example, when git cannot be found), the Process object is disposed
        /// before the exception is rethrown.
        /// </summary>
        static Process StartProcess(GitCommand cmd, bool redirectStdin)
        {
            ProcessStartInfo psi = BuildProcessStartInfo(cmd, redirectStdin);

            Process process = new Process();

            try
            {
                process.StartInfo = psi;
                process.Start();

                return process;
            }
            catch
            {
                process.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Copies from source to destination until a read returns 0 bytes (end of stream), using
        /// one pooled buffer that is returned in finally even if a read or write fails.
        /// </summary>
        static async Task DrainStreamAsync(
            Stream source,
            Stream destination,
            FlexibleBufferPool bufferPool)
        {
            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(DEFAULT_DRAIN_BUFFER_SIZE);

            try
            {
                while (true)
                {
                    int bytesRead = await source.ReadAsync(
                        buffer.AsMemory(0, buffer.Length))
                            .ConfigureAwait(false);

                    if (bytesRead == 0)
                        return;

                    await destination.WriteAsync(
                        buffer.AsMemory(0, bytesRead))
                            .ConfigureAwait(false);
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Upper bound on the characters GetFailureReason returns.
        /// </summary>
        const int MAX_FAILURE_REASON_LENGTH = 500;
        const int DEFAULT_DRAIN_BUFFER_SIZE = 8192;
        const int DEFAULT_STDERR_INITIAL_CAPACITY = 4096;
        const int DEFAULT_STDOUT_CAPTURE_INITIAL_CAPACITY = 65536;

        /// <summary>
        /// The null device for the current OS; it is used for HOME, USERPROFILE, core.hooksPath and
        /// the config file paths.
        /// </summary>
        static readonly string NullDevicePath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "NUL"
            : "/dev/null";

        /// <summary>
        /// The only variables passed through from the server process: executable lookup, temp
        /// folders, Windows system locations, TLS certificate paths and proxy settings. Proxy names
        /// appear in both cases because variable names are case-sensitive on Unix.
        /// </summary>
        static readonly string[] InheritedEnvironmentVariables = new[]
        {
            "PATH",
            "LD_LIBRARY_PATH",
            "GIT_EXEC_PATH",
            "TMPDIR",
            "TEMP",
            "TMP",
            "SystemRoot",
            "SystemDrive",
            "windir",
            "COMSPEC",
            "PATHEXT",
            "ProgramData",
            "ALLUSERSPROFILE",
            "APPDATA",
            "LOCALAPPDATA",
            "ProgramFiles",
            "ProgramFiles(x86)",
            "PROCESSOR_ARCHITECTURE",
            "OS",
            "SSL_CERT_FILE",
            "SSL_CERT_DIR",
            "GIT_SSL_CAINFO",
            "GIT_SSL_CAPATH",
            "CURL_CA_BUNDLE",
            "HTTP_PROXY",
            "http_proxy",
            "HTTPS_PROXY",
            "https_proxy",
            "ALL_PROXY",
            "all_proxy",
            "NO_PROXY",
            "no_proxy"
        };
        static readonly ILog mLog = LogManager.GetLogger("GitProcessRunner");
    }
}
