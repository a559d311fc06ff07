using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Recognizes the file changes that a merge from a shelve brings: their revisions live on no
    /// branch (BranchId -1) until they are promoted to real revisions of the destination.
    /// </summary>
    internal static class ShelveCopiedChecker
    {
        /// <summary>
        /// A file added by the shelve.
        /// </summary>
        internal static bool IsShelveAddedFile(Difference diff)
        {
            if (diff == null || diff.Status != Difference.DiffNodeStatus.Added)
                return false;

            return IsShelveFileRevision(diff.RevInfo);
        }

        /// <summary>
        /// A file whose source side is a shelve revision.
        /// </summary>
        internal static bool IsShelveCopiedFile(FileConflict fileConflict)
        {
            if (fileConflict == null || fileConflict.SrcDiff == null)
                return false;

            return IsShelveFileRevision(fileConflict.SrcDiff.RevInfo);
        }

        /// <summary>
        /// A shelve file whose resolution takes the shelve revision itself as the result, so it is
        /// promoted to a new revision, instead of a resolution built on the destination revision.
        /// </summary>
        internal static bool IsPromotedShelveCopiedFile(IntermediateFileConflict fileConflict)
        {
            if (!IsShelveCopiedFile(fileConflict))
                return false;

            RevisionInfo result = fileConflict.ResultRevision;
            if (result == null)
                return false;

            return result.BranchId == -1 &&
                result.ItemId == fileConflict.SrcDiff.RevInfo.ItemId;
        }

        static bool IsShelveFileRevision(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return false;

            if (revInfo.BranchId != -1)
                return false;

            return revInfo.Type != EnumRevisionType.enDirectory;
        }
    }
}
