/*
 * Gives the operating system's id for the current process.
 */
using System;

namespace CodiceApp.EventTracking
{
    public static class ApplicationPid
    {
        public static int GetPid()
        {
            return Environment.ProcessId;
        }
    }
}
