/*
 * Caches the process working directory in a lazily created singleton: Get returns the cached path,
 * and Set updates both the cache and Environment.CurrentDirectory.
 */
using System;

namespace Codice.Client.Common
{
    public class CurrentDirectory
    {
        /// <summary>
        /// Returns the value captured at first use or by the last Set rather than reading the
        /// directory again, so changes to Environment.CurrentDirectory made elsewhere are not seen.
        /// </summary>
        public static string Get()
        {
            return Init().mCurrentPath;
        }

        public static void Set(string path)
        {
            Init().mCurrentPath = path;
            Environment.CurrentDirectory = path;
        }

        private static CurrentDirectory Init()
        {
            if (mInstance != null)
                return mInstance;

            mInstance = new CurrentDirectory();
            mInstance.mCurrentPath = Environment.CurrentDirectory;
            return mInstance;
        }

        private static CurrentDirectory mInstance;
        private string mCurrentPath;
    }
}
