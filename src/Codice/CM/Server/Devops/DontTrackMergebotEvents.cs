/*
 * No-op mergebot event tracker: branch processing and resuming events are accepted and silently
 * discarded.
 */
namespace Codice.CM.Server.Devops
{
    class DontTrackMergebotEvents : ITrackMergebotEvents
    {
        void ITrackMergebotEvents.TrackProcessBranchEvent(string mergebotType)
        {
        }

        void ITrackMergebotEvents.TrackResumeBranchEvent(string mergebotType)
        {
        }
    }
}
