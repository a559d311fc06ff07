namespace Codice.CM.Common
{
    /// <summary>
    /// Tells whether a MergeOptions value carries a given flag.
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

        public static bool IsInterval(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Interval);
        }

        public static bool IsCherrypick(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Cherrypick);
        }

        public static bool IsSubstractive(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Subtractive);
        }

        public static bool IsForced(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Forced);
        }
    }
}
