/*
 * Runs the command through ProcessWithAsyncReader on a worker thread and reports back to the
 * caller's thread. A failure on the worker is rethrown by Wait as an InvalidOperationException.
 * Start must come before Wait, because Wait joins the thread that Start creates. Output, Error and
 * ExitCode are written by the worker, with ExitCode written last.
 */
using System;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.Utils
{
    /// <summary>
    /// Runs a command on its own thread: Start launches it and Wait waits for it. With a
    /// timeout, Wait gives up after that many milliseconds and the exit code is -1.
    /// </summary>
    class ThreadRunner
    {
        internal ThreadRunner(
            string[] command, string workingDirectory, bool bNoOutput, string input)
            : this(command, workingDirectory, bNoOutput, null, input, Timeout.Infinite)
        {
        }

        internal ThreadRunner(string[] command, string workingDirectory, int milliseconds)
            : this(command, workingDirectory, false, null, string.Empty, milliseconds)
        {
        }

        internal ThreadRunner(
            string[] command, string workingDirectory, string regexForDuplicates)
            : this(command, workingDirectory, false, regexForDuplicates, string.Empty,
                Timeout.Infinite)
        {
        }

        internal string Output { get; private set; }
        internal string Error { get; private set; }
        internal int ExitCode { get; private set; }

        internal void Start()
        {
            mThread = new Thread(Run);
            // A background thread does not keep the process alive, so a command still running
            // after a timeout cannot block the program from exiting.
            mThread.IsBackground = true;
            mThread.Start();
        }

        internal void Wait()
        {
            // With Timeout.Infinite, from two of the constructors, Join waits with no limit.
            if (mThread.Join(mTimeoutMilliseconds))
            {
                // The stored exception is only looked at once the thread has ended, so a timed-out
                // run that fails later is not reported here.
                if (mException != null)
                    throw new InvalidOperationException(
                        "The command could not be run: " + mException.Message, mException);
                return;
            }

            mLog.WarnFormat("The command {0} did not finish in {1} ms",
                mCommand[0], mTimeoutMilliseconds);
            // The worker thread is not stopped here; -1 is what tells callers the command timed
            // out.
            ExitCode = TIMED_OUT_EXIT_CODE;
        }

        void Run()
        {
            ProcessWithAsyncReader process = new ProcessWithAsyncReader(
                mCommand, mWorkingDirectory, mbNoOutput, mRegexForDuplicates, null, mInput);

            try
            {
                process.Start();
                int exitCode = process.WaitForExit();
                Output = process.GetOutput();
                Error = process.GetError();
                // ExitCode is set only after GetOutput and GetError succeed, so a failure while
                // collecting them leaves it at 0 and goes to mException instead.
                ExitCode = exitCode;
            }
            catch (Exception ex)
            {
                // The exception is stored rather than rethrown, because an unhandled exception on
                // a thread ends the whole process; Wait rethrows it on the caller's thread.
                mException = ex;
            }
            finally
            {
                process.Close();
            }
        }

        ThreadRunner(
            string[] command, string workingDirectory, bool bNoOutput,
            string regexForDuplicates, string input, int timeoutMilliseconds)
        {
            mCommand = command;
            mWorkingDirectory = workingDirectory;
            mbNoOutput = bNoOutput;
            mRegexForDuplicates = regexForDuplicates;
            mInput = input;
            mTimeoutMilliseconds = timeoutMilliseconds;
        }

        const int TIMED_OUT_EXIT_CODE = -1;

        readonly string[] mCommand;
        readonly string mWorkingDirectory;
        readonly bool mbNoOutput;
        readonly string mRegexForDuplicates;
        readonly string mInput;
        readonly int mTimeoutMilliseconds;

        Thread mThread;
        /// <summary>
        /// Written by the worker thread and read by Wait on the caller's thread.
        /// </summary>
        volatile Exception mException;

        static readonly ILog mLog = LogManager.GetLogger("CmdRunner");
    }
}
