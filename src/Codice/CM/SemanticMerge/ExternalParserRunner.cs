/*
 * Keeps one external parser process alive and exchanges one request line and one answer line with
 * it per parse, through its standard input and output. Start builds the process only when none is
 * running, Parse needs a running process, and End closes its input, waits, then kills it if it
 * lingers. All three hold the same lock, so requests from several threads don't interleave on the
 * streams and the process field isn't replaced during a request. A subclass supplies the command
 * through GetCmd and GetParserCmd.
 */
using System;
using System.Diagnostics;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Runs an external parser process and talks to it through its standard streams. For each
    /// file it writes one line "&lt;source file&gt;\t&lt;output file&gt;" and reads one answer line:
    /// "OK" when the tree was written to the output file, anything else is the error. See
    /// ExternalTreeReader for the output format. The process ends when its input closes.
    /// </summary>
    public abstract class ExternalParserRunner
    {
        protected abstract string GetCmd(ParserRunnerInfo runnerInfo);

        protected abstract string GetParserCmd(ParserRunnerInfo runnerInfo);

        public ExecutionResult Start(ParserRunnerInfo runnerInfo)
        {
            lock (mLock)
            {
                // A process that is still alive is reused, so repeated Start calls are cheap; one
                // that has exited is rebuilt through Initialize.
                if (IsRunning())
                    return ExecutionResult.Success();

                return Initialize(runnerInfo);
            }
        }

        protected virtual ExecutionResult Initialize(ParserRunnerInfo runnerInfo)
        {
            string cmd = GetCmd(runnerInfo);

            try
            {
                mProcess = ProcessBuilder.Build(
                    cmd,
                    Environment.CurrentDirectory,
                    GetParserCmd(runnerInfo));

                mProcess.Start();
                return ExecutionResult.Success();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("The parser '{0}' couldn't be started: {1}", cmd, ex.Message);
                // Clearing the field makes IsRunning false, so a later Parse answers ProcessError
                // instead of touching a process that never started.
                mProcess = null;

                return new ExecutionResult()
                {
                    Result = ExecutionResult.ResultType.ProcessError,
                    ErrorMessage = ex.Message
                };
            }
        }

        public ExecutionResult Parse(string sourceFile, string outputFile)
        {
            lock (mLock)
            {
                if (!IsRunning())
                {
                    return new ExecutionResult()
                    {
                        Result = ExecutionResult.ResultType.ProcessError,
                        ErrorMessage = "The external parser is not running."
                    };
                }

                // Flush sends the line at once; otherwise it could stay in the buffer while
                // ReadLine below waits for an answer that never comes.
                mProcess.StandardInput.WriteLine(sourceFile + "\t" + outputFile);
                mProcess.StandardInput.Flush();

                // Blocks until the parser answers; null means its output closed because the
                // process ended.
                string answer = mProcess.StandardOutput.ReadLine();

                // Success needs both the "OK" answer, with surrounding whitespace ignored, and the
                // output file on disk; for example, "OK" with no file is still an ExecutionError
                // whose message is "OK".
                if (answer != null && answer.Trim() == OK_ANSWER && File.Exists(outputFile))
                    return ExecutionResult.Success();

                // Any other answer becomes the error message as written; a null answer gets a
                // fixed message.
                return new ExecutionResult()
                {
                    Result = ExecutionResult.ResultType.ExecutionError,
                    ErrorMessage = answer ?? "The external parser ended unexpectedly."
                };
            }
        }

        public void End()
        {
            lock (mLock)
            {
                if (mProcess == null)
                    return;

                try
                {
                    if (!mProcess.HasExited)
                    {
                        // Closing the input tells the parser to finish; it gets END_TIMEOUT_MS,
                        // 5000 ms, to exit before being killed.
                        mProcess.StandardInput.Close();

                        if (!mProcess.WaitForExit(END_TIMEOUT_MS))
                            mProcess.Kill();
                    }
                }
                catch (Exception ex)
                {
                    // Failures while stopping are only logged; the finally block still disposes
                    // the process and clears the field, so a later Start builds a new one.
                    mLog.DebugFormat("Error ending the parser process: {0}", ex.Message);
                }
                finally
                {
                    mProcess.Dispose();
                    mProcess = null;
                }
            }
        }

        bool IsRunning()
        {
            // HasExited catches a parser that died between calls.
            return mProcess != null && !mProcess.HasExited;
        }

        Process mProcess;
        readonly object mLock = new object();

        const string OK_ANSWER = "OK";
        const int END_TIMEOUT_MS = 5000;

        static readonly ILog mLog = LogManager.GetLogger("ExternalParserRunner");
    }
}
