using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Tells whether a merge-to can go on with the conflicts it found. Directory and read-only
    /// xlink conflicts must already be resolved. File and writable xlink conflicts are merged on
    /// the server when it solves conflicts; otherwise each file conflict needs a previous solution
    /// for its destination item, and each writable xlink conflict must be resolved.
    /// </summary>
    public static class MergeToUnsolvedConflictsChecker
    {
        public static bool HasConflictsThatCannotBeSolved(
            MergeTreeResult conflicts,
            MergeConflictArray previousSolvedConflicts,
            bool bSolveConflictsInServer)
        {
            if (conflicts == null)
                return false;

            if (HasUnresolved(conflicts.GetAllDirectoryConflictsWithoutXlinkConflicts()) ||
                HasUnresolved(conflicts.ReadonlyXlinkConflicts))
                return true;

            if (bSolveConflictsInServer)
                return false;

            if (HasUnresolved(conflicts.WritableXlinkConflicts))
                return true;

            foreach (FileConflict fileConflict in conflicts.FileConflicts)
            {
                if (!IsSolvedBefore(fileConflict, previousSolvedConflicts))
                    return true;
            }

            return false;
        }

        static bool HasUnresolved(IList directoryConflicts)
        {
            foreach (DirectoryConflict conflict in directoryConflicts)
            {
                if (!conflict.IsResolved())
                    return true;
            }

            return false;
        }

        static bool IsSolvedBefore(
            FileConflict fileConflict, MergeConflictArray previousSolvedConflicts)
        {
            if (previousSolvedConflicts == null)
                return false;

            foreach (MergeConflict solved in previousSolvedConflicts)
            {
                if (solved is FileConflict &&
                    Equals(solved.GetDstItemId(), fileConflict.GetDstItemId()))
                    return true;
            }

            return false;
        }
    }
}
