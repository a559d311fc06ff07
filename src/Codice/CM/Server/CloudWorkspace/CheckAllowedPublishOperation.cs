/*
 * Checks whether a publish can go ahead for an organization's repository and returns the main
 * branch head, the synced base changeset and its sync target. After logging, it throws a
 * CmException when the sync attribute is missing, when there are no new changesets, or when the
 * checkin gate is not enabled. The checks run in that order.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.CloudWorkspace
{
    internal static class CheckAllowedPublishOperation
    {
        internal static void Check(
            uint orgId, RepId repId,
            out long baseCsetId,
            out string syncTargetRev,
            out long headCsetId)
        {
            IDataQuery dataQuery = DataQueryFactory.Get();

            BranchInfo brBranchInfo = dataQuery.GetBranchInfoFromGuid(
                orgId, repId, InternalGuids.MainBranch, Constants.IMPLICIT_TRANSACTION);

            headCsetId = brBranchInfo.Changeset;

            if (!WorkbenchSyncChangesetAttribute.TryGet(
                    orgId, repId, out baseCsetId, out syncTargetRev, out System.DateTime dateSynced))
            {
                mLog.ErrorFormat("The workspace sync attribute was not found ({0}@{1}).", repId, orgId);
                throw new CmException("WORKSPACE_NOT_PROPERLY_LINKED");
            }

            // Publishing needs the main head to differ from the synced base; for example, base 10
            // and head 10 is refused.
            if (baseCsetId == brBranchInfo.Changeset)
            {
                mLog.ErrorFormat(
                    "There are not new changesets to publish ({0}@{1}@{2}).",
                    baseCsetId, repId, orgId);

                throw new CmException("WORKSPACE_NO_CONTENT_TO_PUBLISH");
            }

            if (!WorkbenchCheckinGateAttribute.IsEnabled(orgId, repId))
            {
                mLog.ErrorFormat("Checkin gate check failed ({0}@{1}).", repId, orgId);
                throw new CmException("WORKSPACE_CHECKIN_GATE_CHECK_FAILED");
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Workspace");
    }
}
