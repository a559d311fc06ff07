/*
 * Reports whether the current process's name is exactly NAME, compared ordinally and case
 * sensitively.
 */
using System.Diagnostics;

namespace Codice.Client.Common
{
    public static class UnityCloudDriveProcess
    {
        public static bool IsCurrent()
        {
            return Process.GetCurrentProcess().ProcessName == NAME;
        }

        const string NAME = "unityvcstray";
    }
}
