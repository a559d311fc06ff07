/*
 * Shared string constants: the root path and its separator as both a char and a string, the
 * link-type names for merge, cherry-pick and interval links and their subtractive forms, and a
 * marker for deleted repositories. RootDir, CMSeparator and CMSeparatorStr are each a single
 * slash.
 */
namespace Codice.CM.Common
{
    public static class InternalNames
    {
        public const string RootDir = "/";
        public const char CMSeparator = '/';

        public const string CMSeparatorStr = "/";

        public const string MergeLink = "merge";
        public const string CherryPickLink = "cherrypick";
        public const string IntervalCherryPickLink = "intervalcherrypick";
        public const string CherryPickSubtractiveLink = "cherrypicksubtractive";
        public const string IntervalCherryPickSubtractiveLink = "intervalcherrypicksubtractive";
        public const string IntervalLink = "interval";
        public const string DeletedRepositoryMark = "__DELETED__";
    }
}
