/*
 * Holds client settings for a process set up through InitForWebUI, which supplies a workspace
 * server and working mode; these two values also form the default server profile. Get creates an
 * empty instance on first use if none exists, and that instance has a null server. InitForWebUI
 * always replaces the instance. Every other setting is a fixed answer: the cache server is off,
 * upload reads use 4 workers and downloads use 6, and the optional file-system behaviors are
 * disabled. FIPS compliance is read from the server configuration.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.Client.Common
{
    public class ClientConfig : IGetDefaultServer
    {
        public static ClientConfig Get()
        {
            if (mInstance == null)
                mInstance = new ClientConfig();

            return mInstance;
        }

        //Public methods
        public static void InitForWebUI(
            string server,
            SEIDWorkingMode workingMode)
        {
            // Replaces any earlier instance, including one that Get created, so callers that kept
            // the old object still see its null server.
            mInstance = new ClientConfig
            {
                mWorkspaceServer = server,
                mWorkingMode = workingMode
            };
        }

        public string GetDefaultServer()
        {
            return GetWorkspaceServer();
        }

        public string GetWorkspaceServer()
        {
            return mWorkspaceServer;
        }

        public static bool IsConfigured()
        {
            return true;
        }

        public bool IsCacheServerDisabled()
        {
            return true;
        }

        public string GetCacheServer()
        {
            return null;
        }

        /// <summary>
        /// Has no effect, since IsCacheServerDisabled already returns true.
        /// </summary>
        public void DisableCacheServer()
        {
        }

        public int GetUploadReadPoolSize()
        {
            return 4;
        }

        public short GetDownloadPoolSize()
        {
            return 6;
        }

        public bool IsSymlinkSupportEnabledOnWindows()
        {
            return false;
        }

        public bool IgnoreFsProt()
        {
            return false;
        }

        public static bool IsFIPSCompliant()
        {
            return ServerConf.Get().IsFIPSCompliant();
        }

        /// <summary>
        /// Builds a new profile on each call from the current server and working mode, passing an
        /// empty string as the third argument.
        /// </summary>
        public ServerProfile GetDefaultProfile()
        {
            return new ServerProfile(
                mWorkspaceServer, mWorkingMode, string.Empty);
        }

        public EolConversion GetAutoEolConversion()
        {
            return EolConversion.None;
        }

        public bool CheckFileContentForChanged()
        {
            return false;
        }

        public bool CheckRevisionMetadataSize()
        {
            return false;
        }

        public bool DumpStackTrace()
        {
            return false;
        }

        public bool SetRevisionFileDate()
        {
            return false;
        }

        public bool SupportSmbWorkspaces()
        {
            return false;
        }

        public bool SetFilesAsReadOnly()
        {
            return false;
        }
        public bool GetCaseSensitiveFsOnMac()
        {
            return false;
        }

        static ClientConfig mInstance;

        string mWorkspaceServer;
        SEIDWorkingMode mWorkingMode;
    }
}
