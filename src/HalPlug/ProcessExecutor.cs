using System.Diagnostics;

namespace Hal
{
    /// <summary>
    /// Runs a tool to its end. It succeeds when the tool exits with 0; the output form gives what
    /// the tool wrote, standard output then standard error.
    /// </summary>
    internal static class ProcessExecutor
    {
        internal static bool Execute(string program, string args)
        {
            string output;
            return Execute(program, args, out output);
        }

        internal static bool Execute(string program, string args, out string output)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = program;
                process.StartInfo.Arguments = args;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;

                process.Start();

                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                output += error.Result;

                return process.ExitCode == 0;
            }
        }
    }
}
