/*
 * Wraps a Process for CmdRunner. When output is wanted, stdout and stderr are redirected and each
 * line from the async events is written as bytes into a BlockingStream. Background threads decode
 * those streams into StringBuilders, or copy stdout to a file. The calls run in order: construct,
 * Start, WaitForExit, then GetOutput and GetError, which join the reader threads for up to 10 s.
 * An optional regex makes the stdout reader kill the process when a matching line repeats.
 * Non-empty input is written to stdin and then closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Codice.LogWrapper;
namespace Codice.Utils
{
    class ProcessWithAsyncReader
    {
        /// <summary>
        /// Size in chars of each block copied to the output file. 100 times this value is also the
        /// output length above which a log line is written.
        /// </summary>
        const long MAX_BUF_SIZE = 1024 * 1024;
        /// <summary>
        /// How long, in milliseconds, GetOutput and GetError wait for a reader thread before
        /// returning what has been gathered so far.
        /// </summary>
        const int MAX_TIME_WAITING_READERS = 10000;
        internal ProcessWithAsyncReader(
            string[] command, string path, bool bNotOutput,
            string regexForDuplicates, string outputFile, string input)
        {
            mInput = input;
            mbNoOutput = bNotOutput;
            mCommand = command;
            mProcess = GetCommonProcess(command, path);
            // Stdin is redirected only when there is non-empty input to write.
            mProcess.StartInfo.RedirectStandardInput = HasInput();

            // With no output wanted, no output is redirected or read, and GetOutput and GetError
            // return "".
            if (!mbNoOutput)
            {
                mProcess.StartInfo.UseShellExecute = false;
                mProcess.StartInfo.RedirectStandardOutput = true;
                mProcess.StartInfo.RedirectStandardError = true;

                Encoding encoding = CmdRunnerEncoding.Default;
                mProcess.StartInfo.StandardOutputEncoding = encoding;
                mProcess.StartInfo.StandardErrorEncoding = encoding;

                mMemoryOutput = new BlockingStream();
                mMemoryError = new BlockingStream();

                mOutput = new StringBuilder();
                mError = new StringBuilder();
                mRegexForDuplicates = regexForDuplicates;

                // Stdout goes to a file only when outputFile is given and no duplicate regex is
                // set. With a regex, stdout is always gathered in memory and the file is not
                // created.
                if (mRegexForDuplicates != null || outputFile == null || outputFile == string.Empty)
                {
                    mOutReaderThread = new Thread(this.ReadOutput);
                }
                else
                {
                    mOutFile = File.CreateText(outputFile);
                    mOutReaderThread = new Thread(this.ReadToFile);
                }

                // Background threads do not keep the host process alive if a reader never
                // finishes.
                mOutReaderThread.IsBackground = true;

                mErrReaderThread = new Thread(this.ReadError);
                mErrReaderThread.IsBackground = true;
                // The handlers fill the BlockingStreams that the reader threads consume.
                mProcess.OutputDataReceived += new DataReceivedEventHandler(this.ReadOutputHandler);
                mProcess.ErrorDataReceived += new DataReceivedEventHandler(this.ReadErrorHandler);
            }
        }

        internal void Start()
        {
            mProcess.Start();

            if (!mbNoOutput)
            {
                // Async line reading has to begin after Start, because the redirected streams
                // exist only once the process is running.
                mProcess.BeginOutputReadLine();
                mProcess.BeginErrorReadLine();
            }

            if (HasInput())
            {
                StreamWriter writer = GetEncodedWriter(mProcess.StandardInput);

                writer.Write(mInput);
                writer.Flush();
                // Closing the writer closes the child's stdin, so the child sees end of input.
                writer.Close();
            }

            if (mOutReaderThread != null)
                mOutReaderThread.Start();

            if (mErrReaderThread != null)
                mErrReaderThread.Start();
        }

        internal int WaitForExit()
        {
            mProcess.WaitForExit();

            return mProcess.ExitCode;
        }

        internal int WaitForExit(int milliseconds)
        {
            // A process still running at the timeout has no exit code: -1 reports the timeout,
            // as ThreadRunner does.
            if (!mProcess.WaitForExit(milliseconds))
                return -1;

            return mProcess.ExitCode;
        }

        internal void Close()
        {
            mProcess.Close();
        }

        internal string GetOutput()
        {
            // Waits up to 10 s for the reader. If it is still running after that, the text
            // returned may be incomplete.
            if (mOutReaderThread != null && mOutReaderThread.IsAlive)
            {
                mOutReaderThread.Join(MAX_TIME_WAITING_READERS);
            }

            // Returns "" when output went to a file or was not captured, and null when it was
            // captured but nothing arrived. ProcessResult turns that null into "".
            if (mOutFile != null || mOutput == null)
                return string.Empty;

            int length = mOutput.Length;
            if (length == 0)
                return null;

            // Logs the length when it exceeds 100 × MAX_BUF_SIZE, that is 104,857,600 chars.
            if (length > (100 * MAX_BUF_SIZE))
            {
                mLog.InfoFormat("The '{0}' cmd output length is {1}.",
                    string.Join(" " , mCommand), length);
            }

            // The reader thread appends under the same lock, so ToString never sees a half-written
            // line.
            lock(mLock)
            {
                return mOutput.ToString();
            }
        }

        internal string GetError()
        {
            if (mErrReaderThread != null && mErrReaderThread.IsAlive)
            {
                mErrReaderThread.Join(MAX_TIME_WAITING_READERS);
            }

            if (mError == null)
                return string.Empty;

            lock (mLock)
            {
                return mError.ToString();
            }
        }

        /// <summary>
        /// command[0] is the executable and the remaining elements are joined with spaces without
        /// quoting, so an element that contains a space becomes several arguments. An empty array
        /// throws at command[0]. MONO_PATH is set to empty in the child's environment.
        /// </summary>
        internal static Process GetCommonProcess(string[] command, string path)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = command[0];
            proc.StartInfo.WorkingDirectory = path;
            proc.StartInfo.Arguments = EscapeArgs(GetArguments(command));
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardInput = false;
            proc.StartInfo.RedirectStandardError = false;

            proc.StartInfo.EnvironmentVariables["MONO_PATH"] = string.Empty;

            return proc;
        }

        /// <summary>
        /// For example, {"cm", "status", "--all"} gives "status --all " with a trailing space; a
        /// single-element command gives "".
        /// </summary>
        static string GetArguments(string[] command)
        {
            string args = string.Empty;

            if (command.Length <= 1)
                return args;

            for (int i = 1; i < command.Length; ++i)
                args += command[i] + " ";

            return args;
        }

        /// <summary>
        /// Outside Windows every '#' is escaped as "\#", e.g. "br:/main#1" becomes "br:/main\#1".
        /// </summary>
        static string EscapeArgs(string args)
        {
            if (PlatformIdentifier.IsWindows())
                return args;

            // mono changes # => %23
            return args.Replace("#", "\\#");
        }

        void ReadOutputHandler(object proc, DataReceivedEventArgs outLine)
        {
            // Null Data is the event's end-of-stream signal; marking the stream ended lets the
            // reader's ReadLine return null and its loop stop.
            if (outLine.Data == null)
            {
                mMemoryOutput.SetEndOfStream();
                return;
            }

            Encoding encoding = Encoding.Default;

            // An empty line writes only the newline below, so blank lines are kept in the output.
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                byte[] lineBytes = encoding.GetBytes(outLine.Data);
                mMemoryOutput.Write(lineBytes, 0, lineBytes.Length);
            }

            byte[] newLineBytes = encoding.GetBytes(Environment.NewLine);
            mMemoryOutput.Write(newLineBytes, 0, newLineBytes.Length);
        }

        void ReadErrorHandler(object proc, DataReceivedEventArgs outLine)
        {
            if (outLine.Data == null)
            {
                mMemoryError.SetEndOfStream();
                return;
            }

            Encoding encoding = CmdRunnerEncoding.Default;

            if (!string.IsNullOrEmpty(outLine.Data))
            {
                byte[] lineBytes = encoding.GetBytes(outLine.Data);
                mMemoryError.Write(lineBytes, 0, lineBytes.Length);
            }

            byte[] newLineBytes = encoding.GetBytes(Environment.NewLine);
            mMemoryError.Write(newLineBytes, 0, newLineBytes.Length);
        }

        void ReadOutput()
        {
            // Duplicate checking applies only to stdout, and only when a regex was given.
            Read(mOutput, mMemoryOutput, mRegexForDuplicates != null);
        }

        void ReadError()
        {
            Read(mError, mMemoryError, false);
        }

        void Read(
            StringBuilder builder,
            BlockingStream stream,
            bool bCheckDuplicates)
        {
            StreamReader reader = GetEncodedReader(stream);

            List<string> baseLinesFoundSinceLastCheck = new List<string>();

            // Reads until end of stream. An exception is logged and stops reading, leaving the
            // text already appended.
            try
            {
                while (ReadLine(builder, reader, bCheckDuplicates, baseLinesFoundSinceLastCheck));
            }
            catch (Exception ex)
            {
                mLog.Error("There was an error reading from the proc reader:" + ex.Message);
            }
        }

        bool ReadLine(
            StringBuilder builder,
            StreamReader reader,
            bool bCheckDuplicates,
            List<string> baseSearchForDuplicates)
        {
            string line = reader.ReadLine();

            if (line == null)
                return false;

            if (bCheckDuplicates)
            {
                CheckForDuplicates(line, baseSearchForDuplicates);
            }

            lock (mLock)
            {
                builder.Append(line);
                builder.Append(Environment.NewLine);
            }

            return true;
        }

        void CheckForDuplicates(
            string line,
            List<string> baseSearchForDuplicates)
        {
            // Each matching line is remembered, and an identical matching line seen again kills
            // the process. With regex "^Retry", the lines "Retry 1", "Retry 2", "Retry 1" cause a
            // kill on the third line. Errors from Kill, for example when the process has already
            // exited, are ignored.
            if (Regex.IsMatch(line, mRegexForDuplicates))
            {
                if (baseSearchForDuplicates.Contains(line))
                {
                    try
                    {
                        mProcess.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
                baseSearchForDuplicates.Add(line);
            }
        }

        static StreamReader GetEncodedReader(BlockingStream reader)
        {
            return new StreamReader(reader, CmdRunnerEncoding.Default);
        }

        static StreamWriter GetEncodedWriter(StreamWriter writer)
        {
            // Writes to the same stdin stream but encodes the input with
            // CmdRunnerEncoding.Default.
            return new StreamWriter(writer.BaseStream, CmdRunnerEncoding.Default);
        }

        /// <summary>
        /// Copies decoded stdout to the file in blocks of up to MAX_BUF_SIZE chars. It keeps
        /// reading while each block comes back full, stops when a read returns 0, and otherwise
        /// sleeps 10 ms before reading again.
        /// </summary>
        void ReadToFile()
        {
            try
            {
                StreamReader reader = GetEncodedReader(mMemoryOutput);
                char[] buf = new char[MAX_BUF_SIZE];

                while (true)
                {
                    int nRead = 0;

                    do
                    {
                        nRead = reader.ReadBlock(buf, 0, buf.Length);
                        mOutFile.Write(buf, 0, nRead);
                    }
                    while (nRead == MAX_BUF_SIZE);

                    if (nRead == 0)
                        return;

                    Thread.Sleep(10);
                }
            }
            finally
            {
                // The file is closed whether the copy ends normally or by an exception.
                mOutFile.Close();
            }
        }

        bool HasInput()
        {
            return mInput != null && mInput != string.Empty;
        }

        static readonly ILog mLog = LogManager.GetLogger("CmdRunner");

        BlockingStream mMemoryOutput;
        BlockingStream mMemoryError;

        Thread mOutReaderThread;
        Thread mErrReaderThread;

        StringBuilder mOutput;
        StringBuilder mError;
        StreamWriter mOutFile;

        bool mbNoOutput;
        string mRegexForDuplicates;
        Process mProcess;
        string mInput;
        string[] mCommand;
        /// <summary>
        /// Guards both StringBuilders between the reader threads and GetOutput or GetError.
        /// </summary>
        object mLock = new object();
    }
}
