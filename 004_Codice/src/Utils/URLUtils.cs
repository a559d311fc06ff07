/*
 * Percent-escapes and unescapes a fixed set of URL characters through one shared instance, which
 * is created when the type initializes and fills its table in the constructor. It also reads a
 * trimmed value from a file in the application directory.
 */
using System.Collections.Specialized;
using System.IO;

namespace Codice.Utils {

    public class URLUtils {
        private URLUtils() {
            InitUrlEncode();
        }

        public static URLUtils Get() {
            return mInstance;
        }

        /// <summary>
        /// Each code is made only of '%', digits and letters, and none of those characters is a
        /// key. Because of that, the order in which the dictionary hands back its keys does not
        /// change what EscapeUrl produces.
        /// </summary>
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

            // '%' has to go first, or the '%' inside the codes added next would be escaped again;
            // "a b%" becomes "a%20b%25".
            url = url.Replace("%", "%25");

            foreach (string charToEscape in mCharsToEscapeUrl.Keys)
                url = url.Replace(charToEscape, mCharsToEscapeUrl[charToEscape]);

            return url;
        }

        public string UnEscapeUrl(string url)
        {
            if (url == null || url == string.Empty)
                return url;

            // Undoes only the table below plus "%25", so any other percent sequence is left as it
            // is. "%25" goes last, so a restored percent sign is not decoded again with the
            // characters after it.
            foreach (string charToEscape in mCharsToEscapeUrl.Keys)
                url = url.Replace(mCharsToEscapeUrl[charToEscape], charToEscape);

            url = url.Replace("%25", "%");

            return url;
        }

        /// <summary>
        /// Returns an empty string when the file is missing or cannot be read, and the trimmed file
        /// text otherwise.
        /// </summary>
        public static string GetUrlFromConfigFile(string filename)
        {
            string path = Path.Combine(ApplicationLocation.GetAppPath(), filename);

            if (File.Exists(path))
                return TryReadFile(path);

            return string.Empty;
        }

        /// <summary>
        /// Any exception during the read is caught and becomes an empty string.
        /// </summary>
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

        /// <summary>
        /// Maps each character to escape to its percent code; EscapeUrl and UnEscapeUrl read it in
        /// opposite directions.
        /// </summary>
        StringDictionary mCharsToEscapeUrl = new StringDictionary();

        static URLUtils mInstance = new URLUtils();
    }
}
