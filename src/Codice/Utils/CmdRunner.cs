/*
 * Runs external commands given as string arrays, where the first element is the executable and the
 * rest are its arguments. Every overload funnels into either Runner, which runs on the calling
 * thread, or ThreadRunner, which is started and then waited on. Both report their results through
 * ProcessResult. Overloads with no working directory use the temp folder. Most paths log the
 * command and the elapsed time. ExecuteCommandInThreadWithRetries adds a retry loop with a cubic
 * back-off on top of CommandResultParser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Codice.LogWrapper;
namespace Codice.Utils
{
    public class ProcessResult
    {
        public ProcessResult(string output, string error, int errorcode)
        {
            // Null output or error become empty strings, so callers such as CommandResultParser
            // can compare against string.Empty without null checks.
            Output = (output != null) ? output : string.Empty;
            Error = (error != null) ? error : string.Empty;
            ErrorCode = errorcode;
        }

        public string Output;
        public string Error;
        public int ErrorCode;
    }

    public static class CmdRunner
    {
        public static bool TestExecutable(string[] command)
        {
            return TestExecutable(command, Environment.CurrentDirectory);
        }

        /// <summary>
        /// Only checks that the command can be launched: the process is never waited on, and a
        /// nonzero exit does not count. Any exception from starting or killing it gives false.
        /// </summary>
        public static bool TestExecutable(string[] command, string path)
        {
            Process proc = ProcessWithAsyncReader.GetCommonProcess(command, path);

            try
            {
                proc.Start();

                // A process that is still running is killed at once, since only its launch is
                // being tested.
                if (!proc.HasExited)
                {
                    proc.Kill();
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on both the success path and the failure path, so the Process is released
                // even when Start throws.
                proc.Close();
                proc.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Appends a space after each part, so {"cm","status"} gives "cm status " with a trailing
        /// space; null gives an empty string. It is used here only for log messages.
        /// </summary>
        public static string GetCommandText(string[] command)
        {
            if (command == null)
                return string.Empty;

            string result = string.Empty;
            foreach (string part in command)
                result += part + " ";

            return result;
        }

        public static int ExecuteCommand(string[] command)
        {
            // Unlike TestExecutable, the default working directory here is the temp folder, not
            // the current directory.
            return ExecuteCommand(command, Path.GetTempPath());
        }

        public static int ExecuteCommand(string[] command, string workingDirectory)
        {
            return ExecuteCommand(command, workingDirectory, false);
        }

        static int ExecuteCommand(
            string[] command, string workingDirectory, bool bNoOutput)
        {
            mLog.DebugFormat("Going to execute {0}", GetCommandText(command));

            // Stays "unknown" if Runner throws, so the log in the finally block still prints while
            // the exception propagates.
            string stOut = "unknown";
            int startTime = Environment.TickCount;

            try
            {
                Runner runner = new Runner(
                    command,
                    workingDirectory,
                    bNoOutput,
                    string.Empty);

                runner.Run();
                stOut = string.Format("{0}", runner.ExitCode);
                return runner.ExitCode;
            }
            finally
            {
                // Logged on both success and failure, with the elapsed milliseconds taken from
                // Environment.TickCount.
                mLog.DebugFormat("Executed in {0} ms (exit code:{1})",
                    Environment.TickCount - startTime, stOut);
            }
        }

        public static ProcessResult ExecuteCommandWithResult(string[] command)
        {
            return ExecuteCommandWithResult(command, Path.GetTempPath());
        }

        public static ProcessResult ExecuteCommandWithResult(
            string[] command, string workingDirectory)
        {
            return ExecuteCommandWithResult(command, workingDirectory, string.Empty);
        }

        public static ProcessResult ExecuteCommandWithResult(
            string[] command,
            string workingDirectory,
            string input)
        {
            mLog.DebugFormat("Going to execute {0}", GetCommandText(command));

            int startTime = Environment.TickCount;

            try
            {
                Runner runner = new Runner(command, workingDirectory, false, input);
                runner.Run();
                return new ProcessResult(runner.Output, runner.Error, runner.ExitCode);
            }
            finally
            {
                mLog.DebugFormat("Executed in {0} ms", Environment.TickCount - startTime);
            }
        }

        public static ProcessResult ExecuteCommandWithFileOutputAndResult(
           string[] command, string outputFilename)
        {
            return ExecuteCommandWithFileOutputAndResult(command, Path.GetTempPath(), outputFilename);
        }

        public static int ExecuteCommandWithFileOutput(
            string[] command, string outputFilename)
        {
            return ExecuteCommandWithFileOutput(command, Path.GetTempPath(), outputFilename);
        }

        public static int ExecuteCommandWithFileOutput(
           string[] command, string workingDirectory, string outputFilename)
        {
            return ExecuteCommandWithFileOutputAndResult(command, workingDirectory, outputFilename).ErrorCode;
        }

        public static ProcessResult ExecuteCommandWithFileOutputAndResult(
            string[] command, string workingDirectory, string outputFilename)
        {
            // The (string)null cast selects the Runner constructor that takes a string in that
            // position, together with the output file name. Unlike the other overloads, this path
            // writes no timing log.
            Runner runner = new Runner(command, workingDirectory, (string)null, outputFilename);
            runner.Run();
            return new ProcessResult(runner.Output, runner.Error, runner.ExitCode);
        }

        public static int ExecuteCommandInThread(string[] command)
        {
            return ExecuteCommandInThread(command, Path.GetTempPath(), false);
        }

        public static int ExecuteCommandInThread(
            string[] command, string workingDirectory, bool bNoOutput)
        {
            // Start followed by Wait blocks the caller until the thread runner has finished, so
            // the exit code is ready when it is read.
            ThreadRunner runner = new ThreadRunner(
                command,
                workingDirectory,
                bNoOutput,
                string.Empty);

            runner.Start();
            runner.Wait();

            return runner.ExitCode;
        }

        public static int ExecuteCommandWithTimeout(string[] command, string path, int milisecs)
        {
            ThreadRunner runner = new ThreadRunner(command, path, milisecs);

            runner.Start();
            runner.Wait();
            return runner.ExitCode;
        }

        public static ProcessResult ExecuteCommandInThreadWithResult(string[] command)
        {
            return ExecuteCommandInThreadWithResult(command, Path.GetTempPath());
        }

        public static ProcessResult ExecuteCommandInThreadWithResult(
            string[] command, string workingDirectory)
        {
            return ExecuteCommandInThreadWithResult(command, workingDirectory, string.Empty);
        }

        public static ProcessResult ExecuteCommandInThreadWithResult(
            string[] command,
            string workingDirectory,
            string input)
        {
            ThreadRunner runner = new ThreadRunner(command, workingDirectory, false, input);
            runner.Start();
            runner.Wait();
            return new ProcessResult(runner.Output, runner.Error, runner.ExitCode);
        }

        public static string ExecuteCommandInThreadWithStringResultCheckDuplicates(
             string[] command, string path, string RegexForDuplicates, ref int cmdResult)
        {
            // RegexForDuplicates is handed to the runner. The exit code comes back through
            // cmdResult, and the captured output is the return value.
            ThreadRunner runner = new ThreadRunner(command, path, RegexForDuplicates);

            runner.Start();
            runner.Wait();
            cmdResult = runner.ExitCode;
            return runner.Output;
        }

        /// <summary>
        /// Retries on any exception, including a nonzero exit turned into an exception by
        /// CheckCommandResult. That allows up to MAX_RETRIES + 1 = 6 attempts. After failures 1 to
        /// 5 it sleeps 100, 800, 2700, 6400 and 12500 ms (22.5 s in total), and the sixth failure
        /// is rethrown.
        /// </summary>
        public static string ExecuteCommandInThreadWithRetries(string[] command)
        {
            int retries = 0;

            while (true)
            {
                try
                {
                    ProcessResult result = ExecuteCommandInThreadWithResult(command);
                    CommandResultParser.CheckCommandResult(command, result);
                    return result.Output;
                }
                catch (Exception ex)
                {
                    if (retries >= MAX_RETRIES)
                    {
                        // A bare throw keeps the original exception and its stack trace.
                        throw;
                    }

                    retries++;
                    mLog.Warn(ex.Message + "(TRY: " + retries + ")" +
                        ex.StackTrace);
                    Thread.Sleep(GetWaitTime(retries));
                    continue;
                }
            }
        }

        public const int MAX_RETRIES = 5;

        /// <summary>
        /// Wait is 100 × retries³ ms, e.g. 3 gives 2700. Zero is treated as 1, so the wait is never
        /// 0 ms.
        /// </summary>
        public static int GetWaitTime(int retries)
        {
            if (retries == 0)
                retries++;
            return 100 * (retries * retries * retries);
        }

        static readonly ILog mLog = LogManager.GetLogger("CmdRunner");
    }
}
