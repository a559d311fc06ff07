using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// The names of the links that record merges, one per MergeType. The "interval" link, which
    /// only marks where an interval starts, is not one of them.
    /// </summary>
    public static class MergeLinkNames
    {
        public static bool Contains(string linkName)
        {
            return linkName != null && mMergeTypeByName.ContainsKey(linkName);
        }

        public static bool TryGetMergeType(string linkName, out MergeType mergeType)
        {
            if (linkName == null)
            {
                mergeType = MergeType.Merge;
                return false;
            }

            return mMergeTypeByName.TryGetValue(linkName, out mergeType);
        }

        static readonly Dictionary<string, MergeType> mMergeTypeByName =
            new Dictionary<string, MergeType>
            {
                { "merge", MergeType.Merge },
                { "cherrypick", MergeType.Cherrypicking },
                { "intervalcherrypick", MergeType.IntervalCherrypick },
                { "cherrypicksubtractive", MergeType.CherrypickSubtractive },
                { "intervalcherrypicksubtractive", MergeType.IntervalCherrypickSubtractive },
            };
    }
}
