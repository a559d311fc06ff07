using System.Collections.Specialized;

namespace Codice.Utils
{
    /// <summary>
    /// URL encoding helpers for code that cannot take System.Web as a whole; they hand on to
    /// System.Web.HttpUtility.
    /// </summary>
    public static class HttpUtility
    {
        public static string UrlEncode(string str)
        {
            return System.Web.HttpUtility.UrlEncode(str);
        }

        public static string UrlPathEncode(string str)
        {
            return System.Web.HttpUtility.UrlPathEncode(str);
        }

        /// <summary>
        /// The collection's ToString gives the pairs back as an encoded query string.
        /// </summary>
        public static NameValueCollection ParseQueryString(string query)
        {
            return System.Web.HttpUtility.ParseQueryString(query);
        }
    }
}
