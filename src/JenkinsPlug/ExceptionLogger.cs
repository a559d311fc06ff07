/*
 * Writes an exception as an error to the "jenkinsplug" log, using the text built by the Bamboo
 * plug's logger.
 */
using System;

using Codice.LogWrapper;

namespace JenkinsPlug
{
    internal static class ExceptionLogger
    {
        internal static void Log(Exception ex)
        {
            mLog.Error(BambooPlug.ExceptionLogger.GetMessageToLog(ex));
        }

        static readonly ILog mLog = LogManager.GetLogger("jenkinsplug");
    }
}
