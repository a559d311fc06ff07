/*
 * Strips user info between :// and @ from URLs inside text. For a single href it also cuts off the
 * query and fragment.
 */
using System.Text.RegularExpressions;

namespace Codice.CM.Server.Git
{
    internal static class RemoveUrlCredentials
    {
        internal static string FromText(string text)
        {
            return mUserInfoRegex.Replace(text, "://");
        }

        internal static string FromHref(string href)
        {
            // Null or empty input yields an empty string instead of throwing.
            if (string.IsNullOrEmpty(href))
            {
                return string.Empty;
            }

            string noUserInfo = FromText(href);

            int queryOrFragmentStart = noUserInfo.IndexOfAny(
                mQueryOrFragmentStart);

            if (queryOrFragmentStart != -1)
            {
                return noUserInfo.Substring(
                    0, queryOrFragmentStart);
            }

            return noUserInfo;
        }

        static readonly char[] mQueryOrFragmentStart = new[] { '?', '#' };

        static readonly Regex mUserInfoRegex = new(
            "://[^/\\s'\"@]*@",
            RegexOptions.Compiled);
    }
}
