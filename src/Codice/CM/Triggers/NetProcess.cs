/*
 * Runs a trigger's executable as a hidden child process, writes the given lines to its standard
 * input, collects its standard output and returns the exit code and output as a Result. Execute
 * builds the process, passes it to TryExecute and closes it in a finally block. TryExecute
 * attaches the output reader, starts the process, begins asynchronous reads, writes input, closes
 * standard input, waits up to the timeout, then waits for the reader's end-of-output signal before
 * building the text. A start failure gives DidNotRun only for a Win32Exception with bFailOnMissing
 * false; timeouts and unreadable output throw CmException.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Triggers
{
    internal static class NetProcess
    {
        internal static Result Execute(
            string executable,
            string parameters,
            TriggerInfo trigger,
            IList input,
            IDictionary environmentVariables,
            bool bFailOnMissing,
            int timeoutMilliseconds)
        {
            // Stays null if BuildProcess throws, so the finally block only closes a process that
            // was actually created.
            Process p = null;
            try
            {
                p = BuildProcess(executable, parameters, environmentVariables);
                return TryExecute(p, input, trigger, bFailOnMissing, timeoutMilliseconds);
            }
            finally
            {
                if (p != null)
                    TryCloseProcess(p);
            }
        }

        private static Process BuildProcess(string executable, string parameters, IDictionary environmentVariables)
        {
            Process p = new Process();

            p.StartInfo.FileName = executable;
            p.StartInfo.Arguments = parameters;

            // UseShellExecute must be false for the stream redirection and the custom environment
            // variables below to be allowed.
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;

            // Triggers must run without the mono path set by default
            p.StartInfo.EnvironmentVariables["MONO_PATH"] = string.Empty;

            // A bare executable name such as "hook.sh" has an empty directory, so the working
            // directory is then left as inherited.
            string executableDir = Path.GetDirectoryName(executable);
            if (!string.IsNullOrEmpty(executableDir) && Directory.Exists(executableDir))
            {
                p.StartInfo.WorkingDirectory = executableDir;
            }

            // Applied after MONO_PATH is cleared, so a caller entry named MONO_PATH wins;
            // environmentVariables must not be null, and every key and value must be a string or
            // the cast throws.
            foreach (DictionaryEntry envVar in environmentVariables)
            {
                p.StartInfo.EnvironmentVariables[(string)envVar.Key] = (string)envVar.Value;
            }

            return p;
        }

        private static Result TryExecute(
            Process process,
            IList input,
            TriggerInfo trigger,
            bool bFailOnMissing,
            int timeoutMilliseconds)
        {
            // Lives only for this call; it is closed in the finally block below together with
            // detaching its handlers.
            OutputAsyncReader outputReader = new OutputAsyncReader();

            try
            {
                // Handlers are attached before Start and before BeginOutputReadLine, so no line
                // arrives without a subscriber.
                process.OutputDataReceived += new DataReceivedEventHandler(outputReader.OnOutputReceived);
                process.ErrorDataReceived += new DataReceivedEventHandler(outputReader.OnErrorReceived);

                try
                {
                    process.Start();
                }
                catch (Exception e)
                {
                    string excepionMessage = Localization.GetCorrectExceptionMessage(e.Message);
                    NetProcessLogging.LogExceptionFormat(e,
                        "Error executing trigger {0} ({1}): {2}",
                        trigger.Name,
                        trigger.Path,
                        excepionMessage);
                    // With bFailOnMissing false, a Win32Exception from Start is logged with the
                    // command line and reported as a non-run instead of an error.
                    if (!ShouldThrow(e, bFailOnMissing))
                    {
                        NetProcessLogging.LogTriggerExecutionSkipped(process.StartInfo.FileName, process.StartInfo.Arguments);
                        return Result.DidNotRun();
                    }
                    throw new CmException(ERROR_TRIGGER_CM_EXCEPTION,
                        trigger.EventType.ToString(),
                        trigger.Type.ToString(),
                        trigger.Name,
                        excepionMessage);
                }

                // Reading starts before any input is written, so output is consumed while the
                // child runs instead of piling up in the pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Write errors, for example when the child has already exited, are logged and
                // swallowed; execution continues to the wait.
                TryWriteInput(process, input);

                // Closing standard input gives the child end-of-file, so a script that reads until
                // end of input can finish.
                if (!process.HasExited)
                    TryCloseStdInput(process);

                // On timeout Kill(true) ends the process and its descendants, then the trigger
                // fails with a CmException naming the timeout.
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    process.Kill(true);
                    mLog.ErrorFormat("Trigger timed out {0}-{1} {2} after {3} ms.", trigger.EventType.ToString(), trigger.Type.ToString(), trigger.Name, timeoutMilliseconds);
                    throw new CmException(ERROR_TRIGGER_CM_EXCEPTION,
                        trigger.EventType.ToString(),
                        trigger.Type.ToString(),
                        trigger.Name,
                        string.Format("Timeout after {0} ms", timeoutMilliseconds));
                }

                // Once exited, the asynchronous reads are cancelled and the reader waits at most
                // one second for its end-of-output signal; the wait result is not checked, so
                // output is built from whatever lines arrived.
                if (process.HasExited)
                {
                    // NOTE: When HasExited is true, the output should be already received
                    process.CancelOutputRead();
                    process.CancelErrorRead();

                    // NOTE: We must wait to ensure all the outputs have been read
                    outputReader.Wait(1000);
                }
                else
                {
                    outputReader.Wait(timeoutMilliseconds);
                }

                string output;
                // Fails only when an output handler hit an exception, which also discarded the
                // collected text.
                if (!outputReader.TryBuildOutput(out output))
                {
                    throw new CmException(ERROR_TRIGGER_CM_EXCEPTION,
                        trigger.EventType.ToString(),
                        trigger.Type.ToString(),
                        trigger.Name,
                        "Unable to read triggered process output");
                }

                return Result.Finished(process.ExitCode, output);
            }
            finally
            {
                // Delegates compare equal by target and method, so these new instances remove the
                // handlers added above.
                process.OutputDataReceived -= new DataReceivedEventHandler(outputReader.OnOutputReceived);
                process.ErrorDataReceived -= new DataReceivedEventHandler(outputReader.OnErrorReceived);

                outputReader.Close();
            }
        }

        /// <summary>
        /// With bFailOnMissing true, every start failure throws; otherwise only exceptions other
        /// than Win32Exception do.
        /// </summary>
        static bool ShouldThrow(Exception ex, bool bFailOnMissing)
        {
            if (bFailOnMissing)
                return true;

            return !(ex is Win32Exception);
        }

        static void TryWriteInput(Process p, IList input)
        {
            try
            {
                WriteInput(p, input);
            }
            catch (Exception e)
            {
                NetProcessLogging.LogException(e, "Error writing input to trigger process");
            }
        }

        static void WriteInput(Process p, IList input)
        {
            // Null or empty input still sends one empty line, so a child waiting for a line is not
            // left blocked.
            if (input == null || input.Count == 0)
            {
                p.StandardInput.WriteLine();
                return;
            }

            // A non-string element throws InvalidCastException here; lines before it have already
            // been written and TryWriteInput logs the error.
            foreach (string inputLine in input)
                p.StandardInput.WriteLine(inputLine);
        }

        static void TryCloseStdInput(Process p)
        {
            try
            {
                p.StandardInput.Flush();
                p.StandardInput.Close();
            }
            catch (Exception e)
            {
                NetProcessLogging.LogException(e, "Error closing standard input");
            }
        }

        static void TryCloseProcess(Process p)
        {
            try
            {
                p.Close();
            }
            catch (Exception e)
            {
                NetProcessLogging.LogException(e, "Error closing the trigger process");
            }
        }

        /// <summary>
        /// Immutable outcome; DidNotRun gives ProcessRan false, ExitCode -1 and empty Output, while
        /// Finished carries the real exit code and text.
        /// </summary>
        public class Result
        {
            public readonly bool ProcessRan;
            public readonly int ExitCode;
            public readonly string Output;

            public static Result DidNotRun()
            {
                return new Result(false, -1, string.Empty);
            }

            public static Result Finished(int exitCode, string output)
            {
                return new Result(true, exitCode, output);
            }

            private Result(bool processRan, int exitCode, string output)
            {
                ProcessRan = processRan;
                ExitCode = exitCode;
                Output = output;
            }
        }

        /// <summary>
        /// Gathers standard output lines in a StringBuilder and signals mOutputReadEvent when the
        /// stream ends; after any handler error it sets mbFailed, drops the builder and ignores
        /// further lines.
        /// </summary>
        class OutputAsyncReader
        {
            internal void OnOutputReceived(object sender, DataReceivedEventArgs args)
            {
                if (mbFailed)
                    return;

                try
                {
                    // A null Data value marks the end of the redirected stream, which releases
                    // Wait.
                    if (args.Data == null)
                    {
                        mOutputReadEvent.Set();
                        return;
                    }

                    if (mOutputBuilder == null)
                        return;

                    mOutputBuilder.AppendLine(args.Data);
                }
                catch (Exception ex)
                {
                    mbFailed = true;
                    NetProcessLogging.LogException(ex, "Failed receiving output from triggered process");
                    mOutputBuilder = null;
                }
            }

            /// <summary>
            /// Standard error lines are discarded; the handler exists only so the error stream is
            /// read and drained.
            /// </summary>
            internal void OnErrorReceived(object sender, DataReceivedEventArgs args)
            {
                //No process standard error output should break the delegate executions
            }

            /// <summary>
            /// Returns at once after a failure, since no end-of-output signal is guaranteed then.
            /// </summary>
            internal void Wait(int timeout)
            {
                if (mbFailed)
                    return;

                // NOTE: We expect the exit event of the process to happen before this timeout is elapsed
                mOutputReadEvent.WaitOne(timeout);
            }

            /// <summary>
            /// Output is the appended lines each followed by Environment.NewLine; an empty string
            /// when the child wrote nothing.
            /// </summary>
            internal bool TryBuildOutput(out string output)
            {
                if (mbFailed)
                {
                    output = null;
                    return false;
                }

                output = mOutputBuilder.ToString();
                return true;
            }

            /// <summary>
            /// Disposes the event; Wait must not be called afterwards.
            /// </summary>
            public void Close()
            {
                mOutputReadEvent.Close();
                mOutputReadEvent = null;
            }

            bool mbFailed;
            StringBuilder mOutputBuilder = new StringBuilder();
            /// <summary>
            /// Starts unsignalled and is set once, by the null-data callback.
            /// </summary>
            AutoResetEvent mOutputReadEvent = new AutoResetEvent(false);
        }

        static class NetProcessLogging
        {
            internal static void LogTriggerExecutionSkipped(
                string executable,
                string arguments)
            {
                // Logs the full command line so the skipped trigger can be rerun by hand; null
                // arguments print as empty.
                mLog.WarnFormat(
                    "Trigger execution failed (most probably because the executable could not be found), but the error won't be propagated. Command line to manually run the process:{0}{1} {2}",
                    Environment.NewLine,
                    executable,
                    arguments == null ? string.Empty : arguments);
            }

            internal static void LogExceptionFormat(
                Exception ex,
                string message,
                params object[] args)
            {
                string messageToLog = string.Format(message, args);
                LogException(ex, messageToLog);
            }

            /// <summary>
            /// Message goes to the error level and the stack trace only to the debug level.
            /// </summary>
            internal static void LogException(Exception ex, string message)
            {
                mLog.ErrorFormat("{0}: {1}", message, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        private const string ERROR_TRIGGER_CM_EXCEPTION = "ERROR_TRIGGER_EXCEPTION";

        /// <summary>
        /// Shared "Trigger" logger used by the process code and NetProcessLogging.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Trigger");
    }
}
