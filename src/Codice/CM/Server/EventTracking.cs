/*
 * Sets up event tracking when the server starts. Unless the server is a cloud server or a
 * cloud-edition local server, event storing is disabled and null is returned. Otherwise it sets
 * static application, platform and server-type values on the event builders, ensures an events
 * subfolder exists, points the event store at the storage path, and launches a scheduler that
 * sends stored events through a REST API at the given interval. The running scheduler is returned
 * to the caller.
 */
using System;
using System.IO;
using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;
using Codice.CM.Server.Api;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server
{
    public static class EventTracking
    {
        public static EventSenderScheduler Configure(
            bool isCloudServer, bool isCloudEditionLocalServer, string eventStoragePath, TimeSpan interval)
        {
            if (!isCloudServer && !isCloudEditionLocalServer)
            {
                StoreEvent.Disable();
                mLog.Debug("Event tracking disabled.");

                return null;
            }

            mLog.Debug("Event tracking enabled.");

            BuildEventModel.CurrentApplication = Application.CmSrv;
            BuildEvent.CurrentPlatform = IdentifyEventPlatform.Get();
            BuildEvent.ServerType = GetServerType(isCloudEditionLocalServer);

            // A null or empty path falls back to the application folder.
            if (string.IsNullOrEmpty(eventStoragePath))
                eventStoragePath = ApplicationLocation.GetAppPath();

            // Only the events subfolder is created here; the store itself is given the parent
            // path.
            EnsureDirectoryExists(Path.Combine(eventStoragePath, "events"));

            StoreEvent.SetEventStoragePath(eventStoragePath);

            EventSenderScheduler eventSenderScheduler =
                new EventSenderScheduler(new RestApi(ApiUris.GetBaseUri()), eventStoragePath, (int)interval.TotalMilliseconds);
            eventSenderScheduler.Launch();

            return eventSenderScheduler;
        }

        static string GetServerType(bool isCloudEditionLocalServer)
        {
            // Returns local for a cloud-edition local server and onprem in every other enabled
            // case, including a plain cloud server.
            return isCloudEditionLocalServer ? "local" : ON_PREM_ALIAS;
        }

        static void EnsureDirectoryExists(string eventStorageDirectory)
        {
            if (Directory.Exists(eventStorageDirectory))
                return;

            // CreateDirectory also creates any missing parent folders.
            Directory.CreateDirectory(eventStorageDirectory);
        }

        const string ON_PREM_ALIAS = "onprem";
        static readonly ILog mLog = LogManager.GetLogger("EventTracking");
    }
}
