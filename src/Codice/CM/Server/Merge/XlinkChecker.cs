/*
 * Static helpers that recognise a changed difference as an xlink change and read its xlink; the
 * private constructor prevents instances.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class XlinkChecker
    {
        /// <summary>
        /// True only for a non-null xlink change without revision info whose xlink is writable.
        /// </summary>
        internal static bool IsWritableXlinkCopied(DiffChanged srcDiff)
        {
            if (srcDiff == null)
                return false;

            if (srcDiff.RevInfo != null)
                return false;

            DiffXlinkChanged srcXlinkDiff = srcDiff as DiffXlinkChanged;
            if (srcXlinkDiff == null)
                return false;

            return srcXlinkDiff.Xlink.Writable;
        }

        internal static bool IsXlinkDiff(Difference diff)
        {
            return diff is DiffXlinkChanged;
        }

        /// <summary>
        /// Returns null for any difference that is not an xlink change.
        /// </summary>
        internal static Xlink GetXlinkFromDiff(Difference diff)
        {
            DiffXlinkChanged xlinkDiff = diff as DiffXlinkChanged;
            if (xlinkDiff == null)
                return null;

            return xlinkDiff.Xlink;
        }

        XlinkChecker()
        {
        }
    }
}
