/*
 * Computes what a workspace repository has pending to publish: the differences between the
 * changeset it was last synced at and the current head of its main branch. It reads the main
 * branch head, then reads the last synced changeset id from a sync attribute. It rejects the
 * request if that attribute is missing or if no newer changeset exists, and otherwise diffs the
 * whole tree between the two changesets.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.CM.Server.Diff;
using Codice.LogWrapper;
using System;

namespace Codice.CM.Server.CloudWorkspace
{
    internal static class GetWorkspaceDiffsPendingToPublish
    {
        internal static List<Difference> Get(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine,
            out long headCsetId)
        {
            IDataQuery dataQuery = DataQueryFactory.Get();

            BranchInfo branchInfo = dataQuery.GetBranchInfoFromGuid(orgId, repId, InternalGuids.MainBranch, Guid.Empty);
            headCsetId = branchInfo.Changeset;

            // A repository without the sync attribute has no base to diff from, so it is reported
            // as not properly linked.
            if (!WorkbenchSyncChangesetAttribute.TryGetCsetId(orgId, repId, out long lastSyncedCsetId))
            {
                mLog.ErrorFormat("The workspace sync attribute was not found ({0}@{1}).", repId, orgId);
                throw new CmException("WORKSPACE_NOT_PROPERLY_LINKED");
            }

            // Equal ids mean nothing was committed since the last sync; for example, synced 12 and
            // head 12 throws instead of returning an empty list.
            if (lastSyncedCsetId == branchInfo.Changeset)
            {
                mLog.ErrorFormat("There are not new changesets to publish ({0}@{1}@{2}).", lastSyncedCsetId, repId, orgId);
                throw new CmException("WORKSPACE_NO_CONTENT_TO_PUBLISH");
            }

            ChangesetInfo headCset = dataQuery.FindChangesetByNumber(orgId, repId, headCsetId, Guid.Empty);
            // The diff runs from the repository root "/" with no modifiers, so it covers every
            // path changed between the synced changeset and the head.
            DiffOperation.Result headDiff = DiffOperation.Diff(orgId, repId,
                lastSyncedCsetId, headCset, null, null,
                "/", DiffModifiers.None, null, null, Guid.Empty,
                user, clientMachine);

            return headDiff.DiffResult.Diffs;
        }

        static readonly ILog mLog = LogManager.GetLogger("Workspace");
    }
}
