/*
 * Decides whether a difference really changes content, or whether two differences end at the same
 * content. Xlink differences compare their xlinks through XlinkChangedChecker. All other
 * differences compare revisions: the same object, then the same id, then an equal hash counts as
 * the same.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal static class SameContentChecker
    {
        internal static bool IsContentChanged(Difference diff)
        {
            // A difference not flagged as a content change is never reported. A flagged one whose
            // revision matches its base, for example by sharing its hash, is filtered out too.
            if (!diff.IsContentChanged)
                return false;

            return !IsSameContent(diff);
        }

        internal static bool IsSameContent(
            Difference srcDiff, Difference dstDiff)
        {
            if (srcDiff == null || dstDiff == null)
                return false;

            // Only srcDiff decides whether the xlink comparison is used.
            if (XlinkChecker.IsXlinkDiff(srcDiff))
                return IsSameXlink(
                    XlinkChecker.GetXlinkFromDiff(srcDiff),
                    XlinkChecker.GetXlinkFromDiff(dstDiff));

            return IsSameRevision(srcDiff.RevInfo, dstDiff.RevInfo, false);
        }

        private static bool IsSameContent(Difference diff)
        {
            if (diff == null)
                return false;

            if (XlinkChecker.IsXlinkDiff(diff))
            {
                DiffXlinkChanged xlinkDiff = (DiffXlinkChanged)diff;
                return IsSameXlink(xlinkDiff.Xlink, xlinkDiff.BaseXlink);
            }

            return IsSameRevision(diff.RevInfo, diff.Base, true);
        }

        private static bool IsSameRevision(
           RevisionInfo rev1, RevisionInfo rev2, bool bCheckLocalChanges)
        {
            if (rev1 == null || rev2 == null)
                return false;

            if (rev1 == rev2)
                return true;

            if (bCheckLocalChanges)
            {
                // When a difference is checked against its own base, a locally changed revision on
                // either side always counts as different, even if ids or hashes match. Comparing
                // two differences skips this rule.
                if (rev1 is LocallyChangedRevisionInfo ||
                    rev2 is LocallyChangedRevisionInfo)
                    return false;
            }

            if (rev1.Id == rev2.Id)
                return true;

            return rev1.Hash.Equals(rev2.Hash);
        }

        private static bool IsSameXlink(Xlink xlink1, Xlink xlink2)
        {
            if (xlink1 == null || xlink2 == null)
                return false;

            return !XlinkChangedChecker.IsChanged(xlink1, xlink2);
        }
    }
}
