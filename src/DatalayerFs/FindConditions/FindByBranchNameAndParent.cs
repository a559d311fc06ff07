/*
 * Exact-match branch filters: by name under a given parent, by parent id and by changeset id. The
 * name filter reads names on demand through a reader passed in by the caller, while the other two
 * compare a single row field.
 */
using Codice.CM.Common.Serialization;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    internal class FindByBranchNameAndParent : IFindCondition<BranchRow>
    {
        internal FindByBranchNameAndParent(
            string name, int parentId, PlasticBinaryReader namesReader)
        {
            mTargetName = name;
            mTargetParentId = parentId;
            // The reader is kept for every Matches call; this class never disposes it.
            mNamesReader = namesReader;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            // The parent check is a plain field compare and runs first, so a name is read through
            // mNamesReader only for rows under the target parent.
            if (current.ParentId != mTargetParentId)
                return false;

            // Reads the row's name at its offset and compares it with ordinary string equality, so
            // case matters.
            return mTargetName == NameReader.ReadName(current.NameOffset, mNamesReader);
        }

        string mTargetName;
        int mTargetParentId;
        PlasticBinaryReader mNamesReader;
    }

    internal class FindByBranchParentId : IFindCondition<BranchRow>
    {
        internal FindByBranchParentId(int parentId)
        {
            mTargetParentId = parentId;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return current.ParentId == mTargetParentId;
        }

        int mTargetParentId;
    }

    internal class FindByBranchChangesetId : IFindCondition<BranchRow>
    {
        internal FindByBranchChangesetId(int csetId)
        {
            mTargetChangesetId = csetId;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return current.ChangesetId == mTargetChangesetId;
        }

        int mTargetChangesetId;
    }
}
