namespace Codice.CM.Common
{
    /// <summary>
    /// The kind of merge link a merge source creates, read from its options: an interval or a
    /// single changeset, added or subtracted, or a full merge when neither is asked.
    /// </summary>
    public static class MergeTypeTranslator
    {
        public static MergeType GetMergeType(MergeSource mergeSource)
        {
            MergeOptions options = mergeSource.mergeOptions;

            bool bInterval = MergeOptionsChecker.IsInterval(options);

            if (MergeOptionsChecker.IsSubstractive(options))
                return bInterval ?
                    MergeType.IntervalCherrypickSubtractive :
                    MergeType.CherrypickSubtractive;

            if (bInterval)
                return MergeType.IntervalCherrypick;

            if (MergeOptionsChecker.IsCherrypick(options))
                return MergeType.Cherrypicking;

            return MergeType.Merge;
        }
    }
}
