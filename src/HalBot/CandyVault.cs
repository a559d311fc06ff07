/*
 * Runs the executable at the given path through ProcessExecutor with the task number, logs its
 * output at debug level and returns the executor's result.
 */
using Codice.LogWrapper;
using System.IO;
using Hal;

namespace HalBot
{
    internal static class CandyVault
    {
        internal static bool GrantCandyTo(string exePath, string taskNumber)
        {
            // A missing file returns false without starting any process.
            if (!File.Exists(exePath))
                return false;

            string output = string.Empty;
            bool res = ProcessExecutor.Execute(exePath, taskNumber, out output);
            mLog.Debug(output);
            return res;
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBot-CandyVault");
    }
}
