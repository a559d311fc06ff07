/*
 * Starts an external program, and if the first start throws, retries with the program's path
 * joined to the application directory. The caller either gets true as soon as the process starts,
 * or waits for it to exit and gets true only for exit code 0.
 */
using System.Diagnostics;
using System.IO;

using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class ProcessExecutor
    {
        public static bool Execute(
            string program,
            string args,
            bool bWait,
            bool bNoWindow)
        {
            Process process = new Process();

            process.StartInfo.FileName = program;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = bNoWindow;
            // Editing EnvironmentVariables needs UseShellExecute set to false, as above. The child
            // is given an empty MONO_PATH instead of the parent's value.
            process.StartInfo.EnvironmentVariables["MONO_PATH"] = string.Empty;

            try
            {
                process.Start();
            }
            catch
            {
                // If this second start also throws, the exception reaches the caller.
                process.StartInfo.FileName = Path.Combine(ApplicationLocation.GetAppPath(), program);
                process.Start();
            }

            try
            {
                if (!bWait)
                    return true;

                process.WaitForExit();
                return (process.ExitCode == 0);
            }
            finally
            {
                // Runs on both return paths and releases the Process object; when not waiting, the
                // child process keeps running.
                process.Close();
            }
        }
    }
}
