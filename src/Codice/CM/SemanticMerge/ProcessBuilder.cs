/*
 * Builds a Process without starting it: no window, no shell, and all three standard streams
 * redirected so the caller can read them.
 */
using System.Diagnostics;

namespace Codice.CM.SemanticMerge
{
    internal static class ProcessBuilder
    {
        internal static Process Build(
            string cmd,
            string workingdir,
            string arguments)
        {
            Process process = new Process();

            process.StartInfo.FileName = cmd;
            process.StartInfo.WorkingDirectory = workingdir;
            process.StartInfo.Arguments = arguments; 

            process.StartInfo.CreateNoWindow = true;

            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardError = true;

            // .NET requires UseShellExecute to be false for stream redirection and for setting
            // EnvironmentVariables.
            process.StartInfo.UseShellExecute = false;

            // The child process gets an empty MONO_PATH instead of the parent's value.
            process.StartInfo.EnvironmentVariables["MONO_PATH"] = string.Empty;

            return process;
        }
    }
}
