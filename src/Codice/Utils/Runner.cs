namespace Codice.Utils
{
    /// <summary>
    /// Runs a command to its end on the calling thread and keeps its exit code and, unless no
    /// output was wanted, what it wrote: stdout goes to memory or, when an output file is given,
    /// to that file.
    /// </summary>
    class Runner
    {
        internal Runner(
            string[] command, string workingDirectory, bool bNoOutput, string input)
            : this(command, workingDirectory, bNoOutput, null, null, input)
        {
        }

        internal Runner(
            string[] command, string workingDirectory,
            string regexForDuplicates, string outputFile)
            : this(command, workingDirectory, false, regexForDuplicates, outputFile, string.Empty)
        {
        }

        internal string Output { get; private set; }
        internal string Error { get; private set; }
        internal int ExitCode { get; private set; }

        internal void Run()
        {
            ProcessWithAsyncReader process = new ProcessWithAsyncReader(
                mCommand, mWorkingDirectory, mbNoOutput,
                mRegexForDuplicates, mOutputFile, mInput);

            try
            {
                process.Start();
                ExitCode = process.WaitForExit();
                Output = process.GetOutput();
                Error = process.GetError();
            }
            finally
            {
                process.Close();
            }
        }

        Runner(
            string[] command, string workingDirectory, bool bNoOutput,
            string regexForDuplicates, string outputFile, string input)
        {
            mCommand = command;
            mWorkingDirectory = workingDirectory;
            mbNoOutput = bNoOutput;
            mRegexForDuplicates = regexForDuplicates;
            mOutputFile = outputFile;
            mInput = input;
        }

        readonly string[] mCommand;
        readonly string mWorkingDirectory;
        readonly bool mbNoOutput;
        readonly string mRegexForDuplicates;
        readonly string mOutputFile;
        readonly string mInput;
    }
}
