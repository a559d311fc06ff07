namespace Codice.CM.Common
{
    /// <summary>
    /// Tells which MergeOptions flags are set. A combined option counts as set only when all of
    /// its bits are.
    /// </summary>
    public static class MergeOptionsChecker
    {
        public static bool IsOptionSet(MergeOptions options, MergeOptions option)
        {
            return (options & option) == option;
        }

        public static bool IsManual(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Manual);
        }

        public static bool IsCherrypick(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Cherrypick);
        }

        public static bool IsSubstractive(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Subtractive);
        }

        public static bool IsInterval(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Interval);
        }

        public static bool IsForced(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Forced);
        }
    }
}
