using System;
using System.IO;

using Codice.CM.Server;

namespace Codice.GitRepo.Config
{
    /// <summary>
    /// The git server settings: gitserver.conf beside the server's own settings. The git server
    /// is enabled when the file exists. The file is read again when it changes.
    /// </summary>
    public static class GitServerConf
    {
        public static bool IsEnabled()
        {
            return File.Exists(GetConfigFilePath());
        }

        public static GitServerConfData GetConfiguration()
        {
            string path = GetConfigFilePath();

            lock (mLock)
            {
                DateTime timestamp = File.Exists(path) ?
                    File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

                if (mData != null && timestamp == mTimestamp)
                    return mData;

                mData = GitServerConfData.Load(path, ServerPath.Get());
                mTimestamp = timestamp;
                return mData;
            }
        }

        static string GetConfigFilePath()
        {
            return Path.Combine(ServerPath.GetConfigFolder(), CONFIG_FILE_NAME);
        }

        static GitServerConfData mData;
        static DateTime mTimestamp;
        static readonly object mLock = new object();

        const string CONFIG_FILE_NAME = "gitserver.conf";
    }
}
