namespace Codice.CM.Common.Matcher
{
    /// <summary>
    /// Checks a path against the starts-with (directory) rules of the exception and the include
    /// sets. The most specific rule wins: an exception directory only excludes the path when no
    /// longer include directory rule also contains it.
    /// </summary>
    internal class DirectoryPathMatcher
    {
        internal DirectoryPathMatcher(
            string serverPath,
            Rules exceptionRules,
            Rules allowedRules)
        {
            mExceptionMatchLength = exceptionRules
                .GetDistributedStartsWithPaths().GetLongestMatchLength(serverPath);
            mAllowedMatchLength = allowedRules
                .GetDistributedStartsWithPaths().GetLongestMatchLength(serverPath);
        }

        internal bool ExceptionDirectoryPathMatches()
        {
            if (mExceptionMatchLength < 0)
                return false;

            return mExceptionMatchLength >= mAllowedMatchLength;
        }

        internal bool RegularDirectoryPathMatches()
        {
            return mAllowedMatchLength >= 0;
        }

        readonly int mExceptionMatchLength;
        readonly int mAllowedMatchLength;
    }
}
