/*
 * Provides a process-wide URLUtils instance that percent-encodes and decodes a fixed set of
 * reserved URL characters by plain string replacement, plus a helper that reads a URL stored in a
 * text file next to the application. The single instance is built by a static field initializer,
 * and its private constructor fills the escape table that both conversion methods share.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace Codice.Utils
{
    public class URLUtils
    {
        URLUtils()
        {
            InitUrlEncode();
        }

        public static URLUtils Get()
        {
            return mInstance;
        }

        void InitUrlEncode()
        {
            mCharsToEscapeUrl.Add(",", "%2C");
            mCharsToEscapeUrl.Add(" ", "%20");
            mCharsToEscapeUrl.Add("<", "%3c");
            mCharsToEscapeUrl.Add(">", "%3e");
            mCharsToEscapeUrl.Add("#", "%23");
            mCharsToEscapeUrl.Add("{", "%7b");
            mCharsToEscapeUrl.Add("}", "%7d");
            mCharsToEscapeUrl.Add("^", "%5e");
            mCharsToEscapeUrl.Add("~", "%7e");
            mCharsToEscapeUrl.Add("[", "%5b");
            mCharsToEscapeUrl.Add("]", "%5d");
            mCharsToEscapeUrl.Add("`", "%60");
            mCharsToEscapeUrl.Add(";", "%3b");
            mCharsToEscapeUrl.Add("?", "%3f");
            mCharsToEscapeUrl.Add("@", "%40");
            mCharsToEscapeUrl.Add("=", "%3d");
            mCharsToEscapeUrl.Add("&", "%26");
            mCharsToEscapeUrl.Add("$", "%24");
            mCharsToEscapeUrl.Add("'", "%27");
            mCharsToEscapeUrl.Add("/", "%2F");
        }

        public string EscapeUrl(string url)
        {
            if (url == null || url == string.Empty)
                return url;

            // Percent signs are escaped first so that the %XX sequences produced by the loop are
            // not escaped again; "50% a" becomes "50%25%20a".
            url = url.Replace("%", "%25");
            foreach (string s in mCharsToEscapeUrl.Keys)
            {
                url = url.Replace(s, mCharsToEscapeUrl[s].ToString());
            }

            return url;
        }

        public string UnEscapeUrl(string url)
        {
            if (url == null || url == string.Empty)
                return url;

            foreach (string s in mCharsToEscapeUrl.Keys)
            {
                url = url.Replace(mCharsToEscapeUrl[s].ToString(),s);
            }
            // Decoding %25 last mirrors EscapeUrl, so a literal "%2C" that was encoded as "%252C"
            // comes back as "%2C" rather than a comma.
            url = url.Replace("%25", "%");

            return url;
        }

        /// <summary>
        /// Returns the trimmed contents of the named file in the application directory, or an empty
        /// string if it is missing or cannot be read.
        /// </summary>
        public static string GetUrlFromConfigFile(string filename)
        {
            string filePath = Path.Combine(ApplicationLocation.GetAppPath(), filename);

            if (File.Exists(filePath))
                return TryReadFile(filePath);

            return string.Empty;
        }

        static string TryReadFile(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        StringDictionary mCharsToEscapeUrl = new StringDictionary();

        static URLUtils mInstance = new URLUtils();
    }
}
