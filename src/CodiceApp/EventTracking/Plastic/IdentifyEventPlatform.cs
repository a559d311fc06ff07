/*
 * Maps the operating system the process runs on to an EventPlatform, checking Windows, then macOS,
 * then Linux. Any other system gives Unknown.
 */
using System.Runtime.InteropServices;

namespace CodiceApp.EventTracking.Plastic
{
    public static class IdentifyEventPlatform
    {
        public static EventPlatform Get()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return EventPlatform.Windows;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return EventPlatform.MacOS;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return EventPlatform.Linux;

            return EventPlatform.Unknown;
        }
    }
}
