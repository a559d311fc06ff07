/*
 * Records mergebot branch processing as feature-use events for one organization and user fixed at
 * construction. Both interface methods share TrackProcessBranchEvent and differ only in the
 * resumed flag.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Update;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.Server;
using Codice.CM.Common.Tree.Partial;


namespace Codice.CM.Server.Devops
{
    public class TrackMergebotEvents : ITrackMergebotEvents
    {
        public TrackMergebotEvents(
            string organization,
            SEID user)
        {
            mOrganization = organization;
            mUser = user;
        }

        void ITrackMergebotEvents.TrackProcessBranchEvent(string mergebotType)
        {
            TrackProcessBranchEvent(mergebotType, false);
        }

        void ITrackMergebotEvents.TrackResumeBranchEvent(string mergebotType)
        {
            TrackProcessBranchEvent(mergebotType, true);
        }

        private void TrackProcessBranchEvent(string mergebotType, bool bIsResumed)
        {
            // The detail string joins the type and the flag; with mergebotType mybot and a resumed
            // branch it reads type=mybot:isResumed=True, because a bool prints as True or False.
            TrackEvent.TrackPlasticFeatureUseEvent(mOrganization, mUser, TrackedFeature, $"type={mergebotType}:isResumed={bIsResumed}");
        }

        private readonly string mOrganization;
        private readonly SEID mUser;
        private const string TrackedFeature = "process branch from mergebot";
    }
}
