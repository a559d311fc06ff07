/*
 * Locates event files and opens them with retries. Each process writes its own file, named from
 * EVENTS_FILE_NAME, its process id and EVENTS_FILE_EXT, inside the events directory of the storage
 * path. The list method matches all such files with a wildcard pattern. ApplicationConfig builds
 * the actual paths, and GetFileStream opens a file exclusively, retrying on any exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace CodiceApp.EventTracking
{
    public static class EventStorage
    {
        public const string EVENTS_DIRECTORY = "events";

        const string EVENTS_FILE_NAME = "events.";
        const string EVENTS_FILE_EXT = ".dat";

        public static string GetEventsFilePath(string eventStoragePath)
        {
            return ApplicationConfig.GetConfigFileName(
                eventStoragePath, EVENTS_DIRECTORY, GetEventsFileName());
        }

        public static List<string> GetEventsFilePathList(string eventStoragePath)
        {
            return ApplicationConfig.GetConfigFileNameList(
                eventStoragePath, EVENTS_DIRECTORY, GetEventsFilePattern());
        }

        public static FileStream GetFileStream(
            string filePath, FileAccess access, int maxRetries)
        {
            // Attempts are numbered 1 to maxRetries. Every failure except the last is logged and
            // followed by a RETRY_WAIT sleep, and the last one rethrows. For example, with
            // maxRetries 10 there are up to 10 opens and 9 sleeps, about 180 ms of waiting.
            for (int considerations = 1; considerations <= maxRetries; considerations++)
            {
                try
                {
                    // FileShare.None makes the open exclusive, so the sender and the writer never
                    // hold the file at the same time. OpenOrCreate creates the file if it is
                    // missing.
                    return new FileStream(
                        filePath, FileMode.OpenOrCreate, access, FileShare.None);
                }
                catch (System.Exception ex)
                {
                    if (considerations == maxRetries)
                        throw;

                    mLog.DebugFormat(
                        "The events storage for '{0}' cannot be accessed (retry: {1}). Error: {2}",
                        filePath, considerations, ex.Message);

                    Thread.Sleep(RETRY_WAIT);
                }
            }
            // Reached only when maxRetries is below 1, in which case no open is attempted.
            return null;
        }

        static string GetEventsFileName()
        {
            // If ApplicationPid.GetPid() returns 1234, the name is events.1234.dat.
            return EVENTS_FILE_NAME + ApplicationPid.GetPid() + EVENTS_FILE_EXT;
        }

        static string GetEventsFilePattern()
        {
            return EVENTS_FILE_NAME + "*" + EVENTS_FILE_EXT;
        }

        /// <summary>
        /// Milliseconds, passed to Thread.Sleep between attempts.
        /// </summary>
        const int RETRY_WAIT = 20;

        static readonly ILog mLog = LogManager.GetLogger("EventStorage");
    }
}
