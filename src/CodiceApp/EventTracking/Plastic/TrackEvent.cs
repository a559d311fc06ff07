/*
 * Records an event on a pool thread from lazily supplied data. Async returns at once if storing is
 * disabled or either callback is null; otherwise it queues DoTrackEvent with an EventState that
 * holds the callbacks. On the pool thread, the organization callback runs first. If it yields no
 * organization name, nothing is stored and the event callback is never invoked. Otherwise the
 * organization fields and the event's extra info go through BuildEvent to StoreEvent.Sync, which
 * writes on that same pool thread, and any exception, including one from a callback, is logged.
 */
using System;

using Codice.Client.Common.Threading;

using Codice.LogWrapper;

namespace CodiceApp.EventTracking.Plastic
{
    public static class TrackEvent
    {
        /// <summary>
        /// Inside this class, this delegate hides System.Func&lt;T&gt;, so the parameters below use
        /// this type.
        /// </summary>
        public delegate T Func<T>();

        public static void Async(
            EventType eventType,
            Func<EventCloudOrganizationInfo> GetCloudOrganization,
            Func<EventWithExtraInfo> GetEvent)
        {
            if (StoreEvent.IsDisabled)
                return;

            if (GetCloudOrganization == null || GetEvent == null)
                return;

            PlasticThreadPool.Run(
                DoTrackEvent, new EventState(eventType, GetCloudOrganization, GetEvent));
        }

        class EventState
        {
            internal readonly Func<EventCloudOrganizationInfo> GetCloudOrganization;
            internal readonly Func<EventWithExtraInfo> GetEvent;
            internal readonly EventType EventType;

            internal EventState(
                EventType eventType,
                Func<EventCloudOrganizationInfo> cloudOrganization,
                Func<EventWithExtraInfo> eventWithExtraInfo)
            {
                EventType = eventType;
                GetCloudOrganization = cloudOrganization;
                GetEvent = eventWithExtraInfo;
            }
        }

        static void DoTrackEvent(object state)
        {
            try
            {
                EventCloudOrganizationInfo cloudContext = ((EventState)state).GetCloudOrganization.Invoke();

                if (cloudContext == null || string.IsNullOrEmpty(cloudContext.Name))
                    return;

                EventWithExtraInfo currentEvent = ((EventState)state).GetEvent.Invoke();

                // With ServerType "s", Name "org", User "u" and ExtraInfo "k=v", this gives
                // "server=s:organization=org:user=u:k=v". BuildEvent then prepends the product and
                // platform fields.
                var extraInfo = $"server={cloudContext.ServerType}:organization={cloudContext.Name}:user={cloudContext.User}:{currentEvent.ExtraInfo}";
                EventType type = ((EventState)state).EventType;

                StoreEvent.Sync(BuildEvent.FromEventData(currentEvent.EventName, type, extraInfo));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Event tracking failed: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("TrackEvent");
    }
}
