/*
 * Declares calls that record branch processing and resumption events, keyed by mergebot type.
 */
namespace Codice.CM.Server.Devops
{
    internal interface ITrackMergebotEvents
    {
        void TrackProcessBranchEvent(string mergebotType);

        void TrackResumeBranchEvent(string mergebotType);
    }
}
