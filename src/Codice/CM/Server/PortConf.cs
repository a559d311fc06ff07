/*
 * Holds two small configuration types. PortConf keeps a port as text and records whether it was
 * changed through its setter. FrontendConfig reads frontend and backend values from
 * ServerConfigData lazily, parsing each one once and caching it in a field that starts at -1.
 */
using Codice.CM.Server.Configuration;

namespace Codice.CM.Server
{
    public class PortConf
    {
        public PortConf(int port)
        {
            mNumber = port.ToString();
        }

        public PortConf(string port)
        {
            mNumber = port;
        }

        /// <summary>
        /// Text that is not a number, such as an empty string, reads as -1.
        /// </summary>
        public int Number
        {
            get
            {
                int val;
                if (int.TryParse(mNumber, out val))
                    return val;

                return -1;
            }
            set
            {
                // Only the setter marks the port modified; neither constructor does.
                mbWasModified = true;
                mNumber = value.ToString();
            }
        }

        public bool WasModified()
        {
            return mbWasModified;
        }

        string mNumber;
        bool mbWasModified;
    }

    class FrontendConfig
    {
        internal FrontendConfig(ServerConfigData data)
        {
            mData = data;
        }

        internal long GetFrontendCheckInterval()
        {
            return GetVal(ref mFrontendCheckInterval, mData.FrontendCheckInterval);
        }

        internal long GetFrontendSpawnTimeout()
        {
            return GetVal(ref mFrontendSpawnTimeout, mData.FrontendSpawnTimeout);
        }

        internal long GetFrontendSpawnAttempts()
        {
            return GetVal(ref mFrontendSpawnAttempts, mData.FrontendSpawnAttempts);
        }

        internal long GetFrontendMaxBackends()
        {
            return GetVal(ref mFrontendMaxBackends, mData.FrontendMaxBackends);
        }

        internal long GetBackendMaxMemory()
        {
            return GetVal(ref mBackendMaxMemory, mData.BackendMaxMemory);
        }

        /// <summary>
        /// A value of -1 means not yet computed. Null or empty config text caches 0; otherwise the
        /// number is multiplied by 1000, so "30" gives 30000. If long.Parse throws on non-numeric
        /// text, the field stays -1 and the next call parses again.
        /// </summary>
        static long GetVal(ref long value, string defaultValue)
        {
            if (value != -1)
                return value;

            string sVal = defaultValue;
            if (sVal == null || sVal == string.Empty)
                value = 0;
            else
                value = long.Parse(sVal) * 1000;

            return value;
        }

        readonly ServerConfigData mData;
        long mFrontendCheckInterval = -1;
        long mFrontendSpawnTimeout = -1;
        long mFrontendSpawnAttempts = -1;
        long mFrontendMaxBackends = -1;
        long mBackendMaxMemory = -1;
    }
}
