/*
 * Tells whether a link realization is one of the two interval cherry-pick kinds, judged by its
 * link name.
 */
using Codice.CM.Common;

namespace DatalayerFs.DataQueries
{
    internal static class IntervalMergeTypeChecker
    {
        internal static bool IsIntervalMergeType(LinkRealizationInfo linkReal)
        {
            return linkReal.LinkName == "intervalcherrypick"
                || linkReal.LinkName == "intervalcherrypicksubtractive";
        }
    }
}
