/*
 * Appends events to the current process's events file. Async queues SaveEvent on PlasticThreadPool
 * unless storing is disabled. Sync writes on the calling thread and does not check the disabled
 * flag. The storage root is mEventStoragePath when it is set, and the application path otherwise.
 * SaveEvent opens the file exclusively with up to WRITER_MAX_RETRIES attempts, appends one
 * serialized event, and logs any failure and drops the event.
 */
using System;
using System.IO;

using Codice.Client.Common.Threading;
using Codice.LogWrapper;
using Codice.Utils;

namespace CodiceApp.EventTracking
{
    public static class StoreEvent
    {
        public static bool IsDisabled { get { return mbIsDisabled; } }

        public static void Async(EventModel eventToSave)
        {
            if (mbIsDisabled)
                return;

            PlasticThreadPool.Run(SaveEvent, eventToSave);
        }

        public static void Sync(EventModel eventToSave)
        {
            // Writes even after Disable, so a caller that must respect the flag checks IsDisabled
            // first, as TrackEvent.Async does.
            SaveEvent(eventToSave);
        }

        public static void SetEventStoragePath(string eventStoragePath)
        {
            mEventStoragePath = eventStoragePath;
        }

        public static void Disable()
        {
            mbIsDisabled = true;
        }

        static void SaveEvent(object state)
        {
            EventModel eventToSave = (EventModel)state;

            // The path is resolved on every save, so a later SetEventStoragePath call affects the
            // saves that follow it.
            string filePath = EventStorage.GetEventsFilePath(
                mEventStoragePath ?? ApplicationLocation.GetAppPath());

            try
            {
                using (FileStream fs = EventStorage.GetFileStream(
                    filePath, FileAccess.Write, WRITER_MAX_RETRIES))
                {
                    using (BinaryWriter sw = new BinaryWriter(fs))
                    {
                        // A write-only OpenOrCreate stream starts at offset 0, so without this
                        // seek each event would overwrite the start of the events already stored.
                        sw.Seek(0, SeekOrigin.End);
                        EventModelSerialization.Serialize(eventToSave, sw);
                    }
                }
            }
            catch (System.Exception ex)
            {
                mLog.DebugFormat(
                    "The events for '{0}' cannot be saved. Error:{1}", filePath, ex.Message);
            }
        }

        static string mEventStoragePath;

        static bool mbIsDisabled = false;

        private static readonly ILog mLog = LogManager.GetLogger("StoreEvent");

        const int WRITER_MAX_RETRIES = 10;
    }
}
