/*
 * Runs the given Java executable with "-version" and waits up to five seconds for it to exit. The
 * major version parsed from its standard error is then compared with the required number. The
 * result is Yes or No from that comparison, or ProcessError when the run threw or timed out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.SemanticMerge
{
    internal static class JavaVersionChecker
    {
        private const int WAIT_TIME_SECONDS = 5;

        internal static VersionCheckResult Supports(string javaExe, int requiredVersion)
        {
            string output = RunJavaVersion(javaExe);

            if (output == null)
            {
                return VersionCheckResult.ProcessError;
            }

            mLog.DebugFormat(
                "Got the following output when running 'java -version':{0}{1}",
                Environment.NewLine, output);

            // ParseVersion gives -1 for output it cannot read, which yields No for any positive
            // requirement.
            return JavaVersionParser.ParseVersion(output) >= requiredVersion
                ? VersionCheckResult.Yes
                : VersionCheckResult.No;
        }

        private static string RunJavaVersion(string javaExe)
        {
            Process process = ProcessBuilder.Build(javaExe, ".", "-version");

            try
            {
                process.Start();

                // A process that does not exit in time is killed rather than left running.
                if (!WaitUntilProcessExit(process))
                {
                    process.Kill();
                    mLog.WarnFormat("Unable to retrieve the JVM version: java -version didn't exit after {0} seconds.", WAIT_TIME_SECONDS);
                    return null;
                }

                // java -version writes to standard error, so that stream is read, after the
                // process has exited.
                return GetJavaVersionString(process.StandardError);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to run java -version: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Polls HasExited every 100 ms against a millisecond tick count. Returns false once more
        /// than WAIT_TIME_SECONDS have passed.
        /// </summary>
        private static bool WaitUntilProcessExit(Process process)
        {
            int startTimeInTicks = Environment.TickCount;

            while (!process.HasExited)
            {
                if (Environment.TickCount - startTimeInTicks > WAIT_TIME_SECONDS * 1000)
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }

        private static string GetJavaVersionString(StreamReader outputStream)
        {
            System.Text.StringBuilder output = new System.Text.StringBuilder();

            string line;
            // AppendLine joins the lines with Environment.NewLine, the separator JavaVersionParser
            // splits on.
            while ((line = outputStream.ReadLine()) != null)
            {
                output.AppendLine(line);
            }

            return output.ToString();
        }

        internal enum VersionCheckResult
        {
            Yes,
            No,
            ProcessError,
        }

        private static readonly ILog mLog = LogManager.GetLogger("JavaVersionChecker");
    }
}
