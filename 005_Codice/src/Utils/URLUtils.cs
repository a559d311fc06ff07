/*
 * Percent-escapes a fixed set of URL characters through one shared instance, whose table is filled
 * once when the type creates it. It also reads a trimmed URL from a file beside the application.
 */
using System.Collections.Specialized;
using System.IO;

namespace Codice.Utils
{
    public class URLUtils
    {
        public static URLUtils Get()
        {
            return mInstance;
        }

        URLUtils()
        {
            InitUrlEncode();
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

            // Percent signs are escaped before the table is applied, so the % in codes the loop
            // adds is not escaped again: "a b%" becomes "a b%25" and then "a%20b%25".
            url = url.Replace("%", "%25");

            foreach (string c in mCharsToEscapeUrl.Keys)
            {
                url = url.Replace(c, mCharsToEscapeUrl[c]);
            }

            return url;
        }

        public string UnEscapeUrl(string url)
        {
            if (url == null || url == string.Empty)
                return url;

            // Codes are matched exactly as stored, case included. %25 is restored last, so a % it
            // produces cannot join the text after it into a code that the loop would decode again.
            foreach (string c in mCharsToEscapeUrl.Keys)
            {
                url = url.Replace(mCharsToEscapeUrl[c], c);
            }

            url = url.Replace("%25", "%");

            return url;
        }

        /// <summary>
        /// Returns an empty string when the file is missing or cannot be read.
        /// </summary>
        public static string GetUrlFromConfigFile(string filename)
        {
            string tempPath = Path.Combine(ApplicationLocation.GetAppPath(), filename);
            if (File.Exists(tempPath))
                return TryReadFile(tempPath);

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
                // ignore errors reading the url config files
                return string.Empty;
            }
        }

        /// <summary>
        /// This instance field is initialized before the constructor body runs, so InitUrlEncode
        /// can fill it; it maps each character to its percent code.
        /// </summary>
        StringDictionary mCharsToEscapeUrl = new StringDictionary();
        static URLUtils mInstance = new URLUtils();
    }
}
