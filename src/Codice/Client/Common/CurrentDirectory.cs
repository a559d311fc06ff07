/*
 * Keeps a process-wide cached copy of the working directory, read from
 * Environment.CurrentDirectory on first use. Set updates both the cache and the process directory.
 * Get returns only the cache, so changes made elsewhere directly through
 * Environment.CurrentDirectory are not seen.
 */
using System;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.Common
{
    public class CurrentDirectory
    {
        public static string Get()
        {
            return Init().mCurrentPath;
        }

        public static void Set(string path)
        {
            CurrentDirectory local = Init();
            local.mCurrentPath = path;

            System.Environment.CurrentDirectory = path;
        }

        static CurrentDirectory Init()
        {
            if (mInstance != null)
                return mInstance;

            mInstance = new CurrentDirectory();
            mInstance.mCurrentPath = System.Environment.CurrentDirectory;
            return mInstance;
        }

        static CurrentDirectory mInstance;
        string mCurrentPath;
    }
}
