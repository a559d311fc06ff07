/*
 * Decides at construction which merge records link a source changeset to a destination changeset,
 * and fetches them later on demand. If the destination's parent is the source, the destination
 * changeset's merges are used. Otherwise the branch's merges are used, but only when the
 * destination is the head of its branch and that branch's parent changeset is the source. In every
 * other case GetMerges returns an empty array.
 */
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Diff
{
    internal class DiffMerges
    {
        internal DiffMerges(uint orgId, RepId repId,
            ChangesetInfo src, ChangesetInfo dst, System.Guid trId)
        {
            mRepId = repId;

            // The dst might be a child, the actual changeset from
            // the branch...  because the branch can be created
            // after the parent
            if (src.ChangesetId == dst.ParentId)
            {
                mChangesetId = dst.ChangesetId;
                return;
            }
            BranchInfo branchForSource = DataQueryFactory.Get().GetBranchInfo(
                orgId, repId, dst.BranchId, trId);
            if (branchForSource == null)
                return;
            if (branchForSource.Changeset != dst.ChangesetId)
                return;
            System.Guid branchGuid = DataQueryFactory.Get().GetGuidFromObjectId(
                orgId, repId, dst.BranchId, ObjectType.Branch);
            ChangesetInfo csInfo = DataQueryFactory.Get().GetParentChangesetForBranch(
                orgId, repId, branchGuid);
            if (csInfo == null)
                return;
            if (src.ChangesetId != csInfo.ChangesetId)
                return;

            mBranchId = dst.BranchId;
        }

        internal RevisionMerge[] GetMerges(uint orgId)
        {
            if (mBranchId == -1 && mChangesetId == -1)
                return new RevisionMerge[0];

            if (mBranchId == -1)
                return DataQueryFactory.Get().GetRevisionMerges(orgId, mRepId, mChangesetId, ObjectType.ChangeSet);

            return DataQueryFactory.Get().GetRevisionMerges(orgId, mRepId, mBranchId, ObjectType.Branch);
        }

        RepId mRepId;

        /// <summary>
        /// -1 means not chosen; the constructor sets at most one of the two ids, and the changeset
        /// id is checked first.
        /// </summary>
        long mBranchId = -1;
        long mChangesetId = -1;
    }
}
