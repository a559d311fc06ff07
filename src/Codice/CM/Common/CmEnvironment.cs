using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// The machine name this process reports in call contexts and logs. A server overrides it
    /// with its own identity at start (ServerSettings.Init).
    /// </summary>
    public static class CmEnvironment
    {
        public static string OverridenMachineName
        {
            get { return mOverridenMachineName; }
            set { mOverridenMachineName = value; }
        }

        public static string MachineName
        {
            get
            {
                if (!string.IsNullOrEmpty(mOverridenMachineName))
                    return mOverridenMachineName;

                return Environment.MachineName;
            }
        }

        static string mOverridenMachineName;
    }
}
