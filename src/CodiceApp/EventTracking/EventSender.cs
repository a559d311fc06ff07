/*
 * Uploads stored event files through an IRestApi and then empties or removes them.
 * SendAllEventsWithRetries walks every events file in the storage directory. The other two entry
 * points handle only the current process's file and differ only in how many times the file open is
 * attempted. DoSendEvents opens the file exclusively through EventStorage.GetFileStream and hands
 * the stream to PutEvents. On success it truncates the current process's file and deletes any
 * other file; a false result leaves the file as it is, and an exception is logged at debug level
 * before the file is deleted.
 */
using System.IO;

using Codice.LogWrapper;
using Newtonsoft.Json;

namespace CodiceApp.EventTracking
{
    public static class EventSender
    {
        public interface IRestApi
        {
            bool PutEvents(Stream eventsStream);
        }

        static readonly ILog mLog = LogManager.GetLogger("EventSender");

        /// <summary>
        /// GetFileStream counts attempts, not extra retries: 1 means a single open with no wait,
        /// and 15 means up to 15 opens with 14 waits between them.
        /// </summary>
        const int READER_NO_RETRIES = 1;
        const int READER_MAX_RETRIES = 15;
        public static void SendAllEventsWithRetries(
            IRestApi restApi,
            string eventStoragePath)
        {
            string currentEventsFilePath = EventStorage.GetEventsFilePath(eventStoragePath);
            foreach (string eventsFilePath in EventStorage.GetEventsFilePathList(eventStoragePath))
            {
                // Plain ordinal comparison of full paths. The current process's file is truncated
                // rather than deleted after a successful send, because StoreEvent keeps appending
                // to that same path.
                bool bIsCurrentEventsFile = string.Equals(eventsFilePath, currentEventsFilePath);
                DoSendEvents(restApi, eventsFilePath, bIsCurrentEventsFile, READER_MAX_RETRIES);
            }
        }

        public static void SendEventsWithRetries(
            IRestApi restApi,
            string eventStoragePath)
        {
            DoSendEvents(
                restApi,
                EventStorage.GetEventsFilePath(eventStoragePath),
                true, READER_MAX_RETRIES);
        }

        public static void SendEventsWithoutRetries(
            IRestApi restApi,
            string eventStoragePath)
        {
            DoSendEvents(
                restApi,
                EventStorage.GetEventsFilePath(eventStoragePath), true, READER_NO_RETRIES);
        }

        static void DoSendEvents(
            IRestApi restApi,
            string eventsFilePath,
            bool isCurrentEventsFile,
            int readerMaxRetries)
        {
            // GetFileStream opens with OpenOrCreate, so without this check a send would create an
            // empty events file.
            if (!File.Exists(eventsFilePath))
                return;

            try
            {
                using (FileStream eventsFileStream = EventStorage.GetFileStream(
                    eventsFilePath, FileAccess.ReadWrite, readerMaxRetries))
                {
                    // A false result from PutEvents returns without touching the file, so its
                    // events stay stored for a later send.
                    if (!restApi.PutEvents(eventsFileStream))
                        return;

                    if (isCurrentEventsFile)
                    {
                        // The file is emptied while the exclusive handle is still held, so no
                        // writer can append between the upload and the truncation.
                        eventsFileStream.SetLength(0);
                        return;
                    }
                }
            }
            catch (System.Exception ex)
            {
                mLog.DebugFormat(
                    "The events for '{0}' cannot be sent. Error: {1}",
                    eventsFilePath, ex.Message);
            }

            // Reached only after a successful send of another process's file, or after an
            // exception from opening or sending any file.
            TryDeleteEventsFile(eventsFilePath);
        }

        static void TryDeleteEventsFile(string eventsFilePath)
        {
            try
            {
                File.Delete(eventsFilePath);
            }
            catch (System.Exception ex)
            {
                mLog.DebugFormat(
                    "The events file '{0}' cannot be deleted. Error: {1}",
                    eventsFilePath, ex.Message);
            }
        }
    }
}
