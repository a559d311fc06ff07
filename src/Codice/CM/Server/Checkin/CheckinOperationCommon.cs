/*
 * Static helpers for checkin code that read revision ids from ChangedNode entries and fail when a
 * looked-up revision is missing from the repository; a revision on branch -1 counts as a shelve
 * revision.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;


namespace Codice.CM.Server.Checkin
{
    internal static class CheckinOperationCommon
    {
        /// <summary>
        /// revisions and revIds must be parallel lists, and revIds must be at least as long. The
        /// first null revision throws REV_NOT_FOUND_IN_REP with the matching id.
        /// </summary>
        internal static void CheckRevisionsFoundInRep(
           RepId repId, System.Collections.IList revisions, System.Collections.IList revIds)
        {
            for (int i = 0; i < revisions.Count; i++)
            {
                if (revisions[i] == null)
                    throw new CmException("REV_NOT_FOUND_IN_REP", (long)revIds[i], repId);
            }
        }

        /// <summary>
        /// A shelve revision yields its parent id; any other revision yields its own id.
        /// </summary>
        internal static long GetParentId(ChangedNode changedNode)
        {
            if (IsShelveRevision(changedNode))
                return changedNode.RevInfo.ParentId;

            return changedNode.RevInfo.Id;
        }

        /// <summary>
        /// Returns -1 for copied or added nodes and for move destinations that have no move
        /// reference. A moved destination yields its reference's revision id.
        /// </summary>
        internal static long GetLoadedChangesetRevisionId(ChangedNode changedNode)
        {
            // If the node was copied or added, there's no need to write references
            if (changedNode.Copied ||
                changedNode.Added)
                return -1;

            if (!changedNode.MovedDst)
                return changedNode.RevInfo.Id;

            changedNode = changedNode.GetMoveReference();

            if (changedNode == null)
                return -1;

            return changedNode.RevInfo.Id;
        }

        internal static bool IsShelveRevision(ChangedNode changed)
        {
            return changed.RevInfo.BranchId == -1;
        }
    }
}
