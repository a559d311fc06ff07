/*
 * Loads the tube user name, password and server name from a text file beside the application, and
 * holds the file path that the writer also uses. The first line must be user:password, and an
 * optional second line names the server; without it the default name is used. A missing file, an
 * empty file or a first line with no colon each returns null and logs an entry, with no exception
 * thrown.
 */
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Tube
{
    public static class PlasticTubeConfigurationReader
    {
        public static PlasticTubeConfiguration ReadConfiguration()
        {
            string filePath = GetTubeConfigurationFilePath();

            if (!File.Exists(filePath))
            {
                mLog.Debug("'tube.conf' file does't exists");
                return null;
            }

            string[] lines = File.ReadAllLines(filePath);

            if (lines.Length < 1)
            {
                mLog.Error("Wrong 'tube.conf' format (wrong number of lines)");
                return null;
            }

            // The line is split at the first colon only, so a password may itself contain ':'.
            var authTokens = lines[0].Split(new char[] { ':' }, 2);

            if (authTokens.Length < 2)
            {
                mLog.Error("Wrong 'tube.conf' format (wrong auth spec user:passwd)");
                return null;
            }

            string userName = authTokens[0];
            string password = authTokens[1];
            // Example: a file holding only "u:p" gives server "tube.example"; "u:p" followed by
            // "host" gives "host". Any lines after the second are ignored.
            string server = (lines.Length == 1) ? "tube.example" : lines[1];

            var result = new PlasticTubeConfiguration(userName, password, server);

            return result;
        }

        public static void SetTubeConfigurationFilePath(string path)
        {
            mTubeConfPath = path;
        }

        /// <summary>
        /// The path is worked out lazily. The first call without an override fixes it under the
        /// application directory and caches it, so a later SetTubeConfigurationFilePath is needed
        /// to change it.
        /// </summary>
        internal static string GetTubeConfigurationFilePath()
        {
            if (mTubeConfPath == null)
            {
                string plasticdLocation = ApplicationLocation.GetAppPath();
                mTubeConfPath = Path.Combine(plasticdLocation, TUBE_CONF_FILE);
            }
            return mTubeConfPath;
        }

        static string mTubeConfPath = null;

        const string TUBE_CONF_FILE = "tube.conf";

        static ILog mLog = LogManager.GetLogger("Tube");
    }
}
