using System;
using System.Runtime.InteropServices;

namespace Codice.Utils
{
    public static class OSVersionName
    {
        /// <summary>
        /// A readable description of the running system, e.g. "Linux 6.1.0 (X64), 8 processors".
        /// </summary>
        public static string GetOSVersionName()
        {
            return string.Format("{0} ({1}), {2} processors",
                RuntimeInformation.OSDescription.Trim(),
                RuntimeInformation.OSArchitecture,
                Environment.ProcessorCount);
        }
    }
}
